namespace Misadex.Application.IpAccess.RemovePersonAddresses;

/// <param name="Person">The person whose addresses to remove.</param>
/// <param name="Path">
/// The path of the page the change is made from; a change that would lock the caller out of it is refused.
/// </param>
public sealed record RemovePersonAddressesInput(string Person, string? Path = null);
