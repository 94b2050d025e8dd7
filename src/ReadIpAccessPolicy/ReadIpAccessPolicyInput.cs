namespace Misadex.Application.IpAccess.ReadIpAccessPolicy;

/// <param name="Path">
/// The path of the page the policy was read on, if any; the caller's own access is judged on it, since a path
/// may carry addresses of its own.
/// </param>
public sealed record ReadIpAccessPolicyInput(string? Path = null);
