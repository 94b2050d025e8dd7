/*
 * Carries the result of reading the IP access policy, with CallerAccess giving how that policy
 * treats the calling address itself.
 */
using System.Net;
using System.Collections.Generic;

using Misadex.IpAccess;

namespace Misadex.Application.IpAccess.ReadIpAccessPolicy;

public sealed record ReadIpAccessPolicyOutput(
        IpAccessPolicy Policy, 
        IReadOnlyList<string> StoredPaths, 
        bool DownloadsLists,
        CallerAccess You);

public sealed record CallerAccess(IPAddress Address, string Country, Verdict Verdict);
