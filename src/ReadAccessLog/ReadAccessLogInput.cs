using Misadex.IpAccess;

namespace Misadex.Application.IpAccess.ReadAccessLog;

/// <summary>
/// Defaults give 500 blocked requests and 30 private-relay days when the caller sets neither.
/// </summary>
public sealed record ReadAccessLogInput(
        Verdict? Verdict = null,
        string? Search = null,
        int Limit = 500,
        int PrivateRelayDays = 30)
{
    /// <summary>The most blocked requests one reading returns — a ceiling, so a busy day cannot balloon the page.</summary>
    public const int MaxLimit = 10_000;

    /// <summary>The most private-relay days one reading returns.</summary>
    public const int MaxPrivateRelayDays = 366;
}
