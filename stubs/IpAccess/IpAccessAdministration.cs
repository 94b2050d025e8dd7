// Stand-in for the Misadex.IpAccess package's administration. It keeps the policy and people's
// lists in memory, in place of the application's database; register it as a singleton.
// No registry serves the package.
namespace Misadex.IpAccess;

using System.Net;
using System.Security.Claims;
using Microsoft.Extensions.Options;

/// <summary>Keeps the policy and people's own lists, and judges a caller by them.</summary>
public sealed class IpAccessAdministration(IOptions<IpAccessOptions> options, IpLists lists)
{
    IpAccessPolicy policy = new();

    /// <summary>People's lists by their trimmed name, ignoring case.</summary>
    readonly Dictionary<string, PersonAddresses> people = new(StringComparer.OrdinalIgnoreCase);

    public bool DownloadsLists => options.Value.Lists.Download;

    public IReadOnlyList<string> StoredPaths => options.Value.Paths;

    /// <summary>Downloads the lists now; false where downloading is switched off.</summary>
    public async Task<bool> CheckListsNowAsync(CancellationToken cancellationToken)
    {
        if (!DownloadsLists)
        {
            return false;
        }

        await lists.DownloadAsync(cancellationToken);
        return true;
    }

    public Task<IpAccessPolicy> GetPolicyAsync(CancellationToken cancellationToken) => Task.FromResult(policy.Copy());

    /// <summary>Keeps a copy of the policy, countries trimmed and upper-cased; a path that is not stored is refused.</summary>
    public Task<EntryProblem?> SavePolicyAsync(IpAccessPolicy policy, string changedBy, CancellationToken cancellationToken)
    {
        if (policy.PathAddresses.Keys.FirstOrDefault(path => !StoredPaths.Contains(path)) is { } unknown)
        {
            return Task.FromResult<EntryProblem?>(new EntryProblem(EntryProblemKind.UnknownPath, "") { Path = unknown });
        }

        IpAccessPolicy kept = policy.Copy();
        kept.AllowedCountries = [.. kept.AllowedCountries.Select(country => country.Trim().ToUpperInvariant()).Where(country => country.Length > 0)];
        this.policy = kept;

        return Task.FromResult<EntryProblem?>(null);
    }

    /// <summary>
    /// The verdict on the caller: by their own list first, then by the path's addresses, then by
    /// the allowed addresses and countries; a policy allowing nothing in particular allows all.
    /// </summary>
    /// <param name="policy">The policy to judge by; null for the kept one.</param>
    /// <param name="person">A list to judge by in place of the kept one, where it is the caller's.</param>
    public Task<Verdict> CheckOwnAccessAsync(ClaimsPrincipal signIn, IPAddress? address, IpAccessPolicy? policy, PersonAddresses? person, string? path, CancellationToken cancellationToken)
    {
        policy ??= this.policy;
        string name = signIn.Identity?.Name?.Trim() ?? "";
        PersonAddresses? own = person is not null && string.Equals(person.Person.Trim(), name, StringComparison.OrdinalIgnoreCase)
                               ? person
                               : people.GetValueOrDefault(name);

        if (own is { OnlyFromTheseAddresses: true } && !IpAccessRules.Matches(address, own.Entries))
        {
            return Task.FromResult(Verdict.PersonNotAllowed);
        }

        if (path is not null && policy.PathAddresses.TryGetValue(path, out List<IpEntry>? onPath) && onPath.Count > 0 && !IpAccessRules.Matches(address, onPath))
        {
            return Task.FromResult(Verdict.PathNotAllowed);
        }

        bool allowed = policy.AllowedAddresses.Count == 0 && policy.AllowedCountries.Count == 0
                       || IpAccessRules.Matches(address, policy.AllowedAddresses)
                       || (own is not null && IpAccessRules.Matches(address, own.Entries))
                       || policy.AllowedCountries.Contains(lists.Lookup(address).Country, StringComparer.OrdinalIgnoreCase);

        return Task.FromResult(allowed ? Verdict.Allow : Verdict.NotAllowed);
    }

    /// <summary>Copies of people's lists, ordered by name.</summary>
    public Task<IReadOnlyList<PersonAddresses>> ListPeopleAsync(CancellationToken cancellationToken) =>
        Task.FromResult<IReadOnlyList<PersonAddresses>>([.. people.OrderBy(kept => kept.Key, StringComparer.OrdinalIgnoreCase).Select(kept => CopyOf(kept.Value))]);

    public Task<PersonAddresses?> GetPersonAsync(string person, CancellationToken cancellationToken) =>
        Task.FromResult(people.TryGetValue(person.Trim(), out PersonAddresses? kept) ? CopyOf(kept) : null);

    /// <summary>
    /// Keeps a copy of the list, one version on; refused where the version kept is not the one
    /// the caller read, a list created meanwhile included.
    /// </summary>
    public Task<EntryProblem?> SavePersonAsync(PersonAddresses addresses, string changedBy, CancellationToken cancellationToken)
    {
        string key = addresses.Person.Trim();
        PersonAddresses? kept = people.GetValueOrDefault(key);

        if ((kept?.Version ?? 0) != addresses.Version)
        {
            return Task.FromResult<EntryProblem?>(new EntryProblem(EntryProblemKind.ChangedMeanwhile, kept?.ChangedBy ?? ""));
        }

        PersonAddresses copy = CopyOf(addresses);
        copy.Version++;
        copy.ChangedBy = changedBy;
        people[key] = copy;

        return Task.FromResult<EntryProblem?>(null);
    }

    public Task RemovePersonAsync(string person, CancellationToken cancellationToken)
    {
        people.Remove(person.Trim());
        return Task.CompletedTask;
    }

    static PersonAddresses CopyOf(PersonAddresses addresses) => new()
    {
        Person = addresses.Person,
        Entries = [.. addresses.Entries],
        OnlyFromTheseAddresses = addresses.OnlyFromTheseAddresses,
        Version = addresses.Version,
        ChangedBy = addresses.ChangedBy,
    };
}
