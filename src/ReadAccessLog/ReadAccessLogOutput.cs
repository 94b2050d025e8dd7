/*
 * Carries a successful access-log reading, holding the blocked requests and the private-relay
 * days.
 */
using System.Collections.Generic;

using Misadex.IpAccess;

namespace Misadex.Application.IpAccess.ReadAccessLog;

public sealed record ReadAccessLogOutput(
        IReadOnlyList<BlockedRequest> Blocked,
        IReadOnlyList<PrivateRelayDay> PrivateRelayDays);
