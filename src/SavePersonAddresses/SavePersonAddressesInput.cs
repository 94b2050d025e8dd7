namespace Misadex.Application.IpAccess.SavePersonAddresses;

using Misadex.IpAccess;

/// <summary>
/// A person's whole list, with the path the editor saw the addresses against; the list's own
/// Person names whose list it is.
/// </summary>
/// <remarks>
/// The path is not part of the stored list and so not of the entry this is; it is the one the
/// caller's own access is checked against before the list is saved.
/// </remarks>
public sealed record SavePersonAddressesInput(PersonAddresses Addresses, string? Path = null);
