// Stand-in for the Misadex.IpAccess package's public lists. The public lists can't be reached
// here, so "downloading" the countries list reads the file IpAccess:Lists:Countries names.
// No registry serves the package.
namespace Misadex.IpAccess;

using System.Net;
using Microsoft.Extensions.Options;

/// <summary>The public lists as last downloaded: which country an address is in.</summary>
public sealed class IpLists(IOptions<IpAccessOptions> options, IEnumerable<IIpAccessObserver> observers)
{
    /// <summary>How old a list may grow before it counts as out of date.</summary>
    static readonly TimeSpan OutOfDateAfter = TimeSpan.FromDays(7);

    IReadOnlyList<CountryRange> ranges = [];
    IpListState state = new(IpListKind.Countries, null, 0, null);

    public IReadOnlyList<IpListState> States => [state];

    /// <summary>The country of the narrowest range that holds the address; "" where none does or there is no address.</summary>
    public IpLookup Lookup(IPAddress? address) =>
        new(address is null ? "" : ranges.Where(range => range.Network.Holds(address)).MaxBy(range => range.Network.Prefix)?.Country ?? "");

    /// <summary>
    /// Reads the countries list anew. A failure keeps what was read before, and tells the
    /// observers; a list never read, or older than a week, is out of date as well.
    /// </summary>
    public async Task DownloadAsync(CancellationToken cancellationToken)
    {
        string? source = options.Value.Lists.Countries;
        List<CountryRange> read = [];
        string? failure = null;

        if (string.IsNullOrWhiteSpace(source))
        {
            failure = "No countries list is named (IpAccess:Lists:Countries).";
        }
        else if (!File.Exists(source))
        {
            failure = $"The countries list '{source}' does not exist.";
        }
        else
        {
            string[] lines = await File.ReadAllLinesAsync(source, cancellationToken);

            for (int i = 0; i < lines.Length && failure is null; i++)
            {
                string line = lines[i].Trim();

                if (line.Length == 0 || line.StartsWith('#'))
                {
                    continue;
                }

                string[] parts = line.Split(',');

                if (parts.Length == 2 && IpAccessRules.Parse(parts[0], allowRanges: true, out IpNetwork network) is null && IpCountries.IsKnown(parts[1].Trim()))
                {
                    read.Add(new CountryRange(network, parts[1].Trim()));
                }
                else
                {
                    failure = $"Line {i + 1} of '{source}' is not 'pattern,CC': {line}";
                }
            }
        }

        DateTime now = DateTime.UtcNow;

        if (failure is null)
        {
            ranges = read;
            state = new IpListState(IpListKind.Countries, now, read.Count, null);

            foreach (IIpAccessObserver observer in observers)
            {
                observer.ListUpdated(IpListKind.Countries, now);
            }

            return;
        }

        state = state with { Failure = failure };
        bool outOfDate = state.DownloadedAt is not { } at || now - at > OutOfDateAfter;

        foreach (IIpAccessObserver observer in observers)
        {
            observer.ListUpdateFailed(IpListKind.Countries, failure);

            if (outOfDate)
            {
                observer.ListOutOfDate(IpListKind.Countries, state.DownloadedAt);
            }
        }
    }

    sealed record CountryRange(IpNetwork Network, string Country);
}

/// <summary>The lists' states, for whoever maintains the policy.</summary>
public sealed class IpListOverview(IpLists lists)
{
    public Task<IReadOnlyList<IpListState>> GetAsync(CancellationToken cancellationToken) => Task.FromResult(lists.States);
}
