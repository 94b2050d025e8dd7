using Misadex.IpAccess;

namespace Misadex.Application.IpAccess.SaveIpAccessPolicy;

/// <param name="Policy">The policy to keep, in its new state.</param>
/// <param name="Path">
/// The path of the page the change is made from; a change that would lock the caller out of it is refused.
/// </param>
public sealed record SaveIpAccessPolicyInput(IpAccessPolicy Policy, string? Path = null);
