// Stand-in for the Misadex.IpAccess package's access log, with AccessLogStore, the store a host
// hands in, holding what it is given in memory (the example and the tests use it).
// No registry serves the package.
namespace Misadex.IpAccess;

/// <summary>Where the requests the policy turned away are kept.</summary>
public interface IAccessLogStore
{
    Task<IReadOnlyList<BlockedRequest>> LatestBlockedAsync(Verdict? verdict, string search, int limit, CancellationToken cancellationToken);

    Task<IReadOnlyList<PrivateRelayDay>> PrivateRelayDaysAsync(int days, CancellationToken cancellationToken);
}

/// <summary>A request turned away: when, from where, by whom, to what, and why.</summary>
public sealed record BlockedRequest(DateTime At, string Address, string Country, string? Person, string Path, Verdict Verdict);

/// <summary>How many requests came through a private relay on a day.</summary>
public sealed record PrivateRelayDay(DateOnly Day, int Requests);

/// <summary>The log held in memory.</summary>
public sealed class AccessLogStore(IEnumerable<BlockedRequest> blocked, IEnumerable<PrivateRelayDay> relayDays) : IAccessLogStore
{
    /// <summary>The newest requests of the verdict (any, where null) whose address, country, person or path holds the search, ignoring case.</summary>
    public Task<IReadOnlyList<BlockedRequest>> LatestBlockedAsync(Verdict? verdict, string search, int limit, CancellationToken cancellationToken) =>
        Task.FromResult<IReadOnlyList<BlockedRequest>>(
        [
            .. blocked.Where(request => verdict is null || request.Verdict == verdict)
                      .Where(request => new[] { request.Address, request.Country, request.Person, request.Path }
                                           .Any(text => text?.Contains(search, StringComparison.OrdinalIgnoreCase) == true))
                      .OrderByDescending(request => request.At)
                      .Take(limit),
        ]);

    /// <summary>The days of the last <paramref name="days"/> days, today (UTC) counted, newest first.</summary>
    public Task<IReadOnlyList<PrivateRelayDay>> PrivateRelayDaysAsync(int days, CancellationToken cancellationToken)
    {
        DateOnly today = DateOnly.FromDateTime(DateTime.UtcNow);

        return Task.FromResult<IReadOnlyList<PrivateRelayDay>>(
            [.. relayDays.Where(day => day.Day <= today && day.Day > today.AddDays(-days)).OrderByDescending(day => day.Day)]);
    }
}
