using System.Collections.Generic;

using Misadex.IpAccess;

namespace Misadex.Application.IpAccess.ListPersonAddresses;

/// <param name="People">People with the addresses their verified addresses resolve to.</param>
public sealed record ListPersonAddressesOutput(IReadOnlyList<PersonAddresses> People);
