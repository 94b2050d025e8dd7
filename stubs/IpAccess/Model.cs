// Stand-in for the Misadex.IpAccess package's vocabulary: the options, the policy, people's lists,
// the verdicts and the problems an entry can have. No registry serves the package.
namespace Misadex.IpAccess;

/// <summary>What the policy says of a request.</summary>
public enum Verdict { Allow, NotAllowed, PathNotAllowed, PersonNotAllowed }

/// <summary>The public lists the package keeps.</summary>
public enum IpListKind { Countries }

/// <summary>How current a list is: when it was last downloaded, how many ranges it holds, and why the last try failed.</summary>
public sealed record IpListState(IpListKind Kind, DateTime? DownloadedAt, int Ranges, string? Failure);

/// <summary>Told what the package meets as it works, for whoever operates the service.</summary>
public interface IIpAccessObserver
{
    void ListUpdateFailed(IpListKind kind, string reason);

    void ListOutOfDate(IpListKind kind, DateTime? downloadedAt);

    void ListUpdated(IpListKind kind, DateTime downloadedAt);

    void Burst(string address, int count, TimeSpan window);
}

/// <summary>The section IpAccess of the host's settings.</summary>
public sealed class IpAccessOptions
{
    /// <summary>The claim of the sign-in that holds the client's address.</summary>
    public string? ClientIpClaimType { get; set; }

    /// <summary>The paths that may carry addresses of their own.</summary>
    public List<string> Paths { get; set; } = [];

    public IpListsOptions Lists { get; set; } = new();
}

/// <summary>The section IpAccess:Lists of the host's settings.</summary>
public sealed class IpListsOptions
{
    /// <summary>Whether the public lists are brought up to date at all.</summary>
    public bool Download { get; set; }

    /// <summary>Where the countries list is read from: a file of <c>pattern,CC</c> lines.</summary>
    public string? Countries { get; set; }
}

/// <summary>An address or network, with what it is for.</summary>
public sealed record IpEntry(string Ip, string? Description);

/// <summary>Who is let in: the allowed addresses and countries, and the addresses allowed on particular paths.</summary>
public sealed class IpAccessPolicy
{
    public List<IpEntry> AllowedAddresses { get; set; } = [];

    public List<string> AllowedCountries { get; set; } = [];

    public Dictionary<string, List<IpEntry>> PathAddresses { get; set; } = new();

    /// <summary>A copy sharing no list with this one, so a change to either leaves the other as it is.</summary>
    public IpAccessPolicy Copy() => new()
    {
        AllowedAddresses = [.. AllowedAddresses],
        AllowedCountries = [.. AllowedCountries],
        PathAddresses = PathAddresses.ToDictionary(path => path.Key, path => new List<IpEntry>(path.Value)),
    };
}

/// <summary>One person's own addresses; Version and ChangedBy tell a save whether someone changed the list meanwhile.</summary>
public sealed class PersonAddresses
{
    public string Person { get; set; } = "";

    public List<IpEntry> Entries { get; set; } = [];

    /// <summary>Whether the person is let in from these addresses alone.</summary>
    public bool OnlyFromTheseAddresses { get; set; }

    public int Version { get; set; }

    public string? ChangedBy { get; set; }
}

public enum EntryProblemKind { NotAPattern, NoDescription, DescriptionTooLong, Duplicate, NoAddresses, NotACountry, UnknownPath, ChangedMeanwhile, NoPolicy }

public enum PatternProblemKind { NotAnAddress, BadPrefix, Range, HostBits }

/// <summary>What is wrong with a pattern; MaxPrefix is the address's length in bits wherever the address itself parsed.</summary>
public sealed record PatternProblem(PatternProblemKind Kind, string? Suggestion = null, int? MaxPrefix = null);

/// <summary>A country by its two-letter code.</summary>
public sealed record Country(string Code);

/// <summary>Why an entry, a list or a save is refused; Ip is the entry's Ip as given, or what the kind says in its place.</summary>
public sealed record EntryProblem(EntryProblemKind Kind, string Ip)
{
    public string? Path { get; init; }

    public PatternProblem? Pattern { get; init; }

    public Country? SuggestedCountry { get; init; }
}

/// <summary>What the lists say of an address: its country, or "" where none is known.</summary>
public sealed record IpLookup(string Country);
