/*
 * Result record holding the checked IP list states as a read-only list.
 */
using System.Collections.Generic;
using Misadex.IpAccess;

namespace Misadex.Application.IpAccess.CheckIpListsNow;

public sealed record CheckIpListsNowOutput(IReadOnlyList<IpListState> Lists);
