/*
 * Runs each IP access use case once through TestHost, resolving it from a fresh scope as a host
 * would. It checks the answer and what the run leaves in the shared audit trail, notices and
 * administration store. Most tests first seed state through Administration or CheckIpListsNow,
 * because the countries list holds no ranges until CheckIpListsNow reads the file. The two reads
 * that show settings, ReadIpAccessPolicy and ReadIpLists, write no audit entry. Every other job
 * here writes one success entry naming itself and its subject.
 */
namespace Misadex.Application.IpAccess.Tests;

using System.Net;
using Misadex.Application.Audit;
using Misadex.Application.IpAccess.CheckIpListsNow;
using Misadex.Application.IpAccess.ListPersonAddresses;
using Misadex.Application.IpAccess.ReadAccessLog;
using Misadex.Application.IpAccess.ReadIpAccessPolicy;
using Misadex.Application.IpAccess.ReadIpLists;
using Misadex.Application.IpAccess.RemovePersonAddresses;
using Misadex.Application.IpAccess.SaveIpAccessPolicy;
using Misadex.Application.IpAccess.SavePersonAddresses;
using Misadex.IpAccess;
using Microsoft.Extensions.DependencyInjection;
using static TestHost;

/// <summary>One test a job, each run as a host runs it.</summary>
public sealed class JobTests
{
    [Fact]
    public async Task ReadIpAccessPolicyGivesThePolicyAndTheCallersStandingOnThePath()
    {
        var host = new TestHost();
        await host.UseCase<CheckIpListsNow>().ExecuteAsync();
        await host.Administration.SavePolicyAsync(new IpAccessPolicy { AllowedCountries = ["DE"], PathAddresses = { ["/admin"] = [Entry("198.51.100.7")] } }, "grace", default);
        // Counted after the setup, so the last assertion shows that the read alone added no entry.
        int audited = host.Audit.Entries.Count;

        var read = (await host.UseCase<ReadIpAccessPolicy>().ExecuteAsync(new("/admin"))).Value!;

        Assert.Equal(["DE"], read.Policy.AllowedCountries);
        // StoredPaths matches the configured paths, /admin and /reports, and not just the one path
        // the policy names.
        Assert.Equal(["/admin", "/reports"], read.StoredPaths);
        Assert.True(read.DownloadsLists);
        // The caller's standing is judged on the path passed in, /admin: its address comes from
        // the claim, its country is DE and its verdict is PathNotAllowed.
        Assert.Equal(new CallerAccess(IPAddress.Parse("192.0.2.10"), "DE", Verdict.PathNotAllowed), read.You);
        Assert.Equal(audited, host.Audit.Entries.Count);
    }

    [Fact]
    public async Task SaveIpAccessPolicyKeepsThePolicyAndGivesItBackAsKept()
    {
        var host = new TestHost();
        await host.UseCase<CheckIpListsNow>().ExecuteAsync();
        var policy = new IpAccessPolicy
        {
            AllowedCountries = [" de ", ""],
            AllowedAddresses = [Entry("198.51.100.7")],
            PathAddresses = { ["/admin"] = [Entry("192.0.2.10")] },
        };

        // Allowed only by its country, the caller would be locked out were the country not read as DE.
        var result = await host.UseCase<SaveIpAccessPolicy>().ExecuteAsync(new(policy, "/admin"));

        // The countries come back trimmed, upper-cased and without the blank: " de " and "" give
        // just DE.
        Assert.Equal(["DE"], result.Value!.AllowedCountries);
        Assert.Equal(policy.AllowedAddresses, result.Value.AllowedAddresses);
        Assert.Equal(policy.PathAddresses["/admin"], result.Value.PathAddresses["/admin"]);
        // The kept policy holds the same cleaned countries, not the raw input.
        Assert.Equal(["DE"], (await host.Administration.GetPolicyAsync(default)).AllowedCountries);
        // Only the last entry is checked, because the list check in the setup writes its own entry
        // first.
        Assert.Equal(new AuditEntry(true, "SaveIpAccessPolicy", AuditSubject.Of("IpAccessPolicy", "policy"), null), host.Audit.Entries[^1]);
    }

    [Fact]
    public async Task ListPersonAddressesGivesPeoplesKeptListsAudited()
    {
        var host = new TestHost();
        // Saving through Administration writes no audit entry, so the listing's entry is the only
        // one.
        await host.Administration.SavePersonAsync(new PersonAddresses { Person = "bob", Entries = [Entry("198.51.100.0/24")] }, "grace", default);

        var people = (await host.UseCase<ListPersonAddresses>().ExecuteAsync()).Value!.People;

        var bob = Assert.Single(people);
        // A first save gives version 1, and ChangedBy is the name passed to SavePersonAsync, not
        // the caller.
        Assert.Equal(("bob", 1, "grace"), (bob.Person, bob.Version, bob.ChangedBy));
        Assert.Equal([Entry("198.51.100.0/24")], bob.Entries);
        Assert.Equal([new AuditEntry(true, "ListPersonAddresses", AuditSubject.OfSet("PersonAddresses"), null)], host.Audit.Entries);
    }

    [Fact]
    public async Task SavePersonAddressesKeepsTheListOneVersionOn()
    {
        var host = new TestHost();
        // OnlyFromTheseAddresses binds bob, not the caller ada, so this save cannot lock the
        // caller out.
        var list = new PersonAddresses { Person = " bob ", Entries = [Entry("198.51.100.0/24")], OnlyFromTheseAddresses = true };

        var result = await host.UseCase<SavePersonAddresses>().ExecuteAsync(new(list, "/admin"));

        Assert.True(result.IsSuccess);
        // The list is found under "BOB" although it was saved as " bob ", so the kept name is
        // matched without regard to case or padding.
        var kept = await host.Administration.GetPersonAsync("BOB", default);
        // ChangedBy is the calling user, ada, and a first save is version 1.
        Assert.Equal((1, "ada", true), (kept!.Version, kept.ChangedBy, kept.OnlyFromTheseAddresses));
        Assert.Equal([new AuditEntry(true, "SavePersonAddresses", AuditSubject.Of("PersonAddresses", "bob"), null)], host.Audit.Entries);
    }

    [Fact]
    public async Task RemovePersonAddressesForgetsTheList()
    {
        var host = new TestHost();
        await host.Administration.SavePersonAsync(new PersonAddresses { Person = "bob", Entries = [Entry("198.51.100.7")] }, "grace", default);

        var result = await host.UseCase<RemovePersonAddresses>().ExecuteAsync(new("bob", "/admin"));

        Assert.True(result.IsSuccess);
        Assert.Null(await host.Administration.GetPersonAsync("bob", default));
        Assert.Equal([new AuditEntry(true, "RemovePersonAddresses", AuditSubject.Of("PersonAddresses", "bob"), null)], host.Audit.Entries);
    }

    [Fact]
    public async Task ReadIpListsGivesTheStatesAndTheSwitch()
    {
        var host = new TestHost();

        var read = (await host.UseCase<ReadIpLists>().ExecuteAsync()).Value!;

        // Before any check the countries list has no download time, no ranges and no failure.
        Assert.Equal([new IpListState(IpListKind.Countries, null, 0, null)], read.Lists);
        // DownloadsLists follows the Download option, which TestHost turns on by default.
        Assert.True(read.DownloadsLists);
        // Reading the list states writes no audit entry.
        Assert.Empty(host.Audit.Entries);
    }

    [Fact]
    public async Task CheckIpListsNowReadsTheListsAndGivesTheirStates()
    {
        var host = new TestHost();

        var list = Assert.Single((await host.UseCase<CheckIpListsNow>().ExecuteAsync()).Value!.Lists);

        // The two lines of the default countries file give two ranges.
        Assert.Equal((IpListKind.Countries, 2, null), (list.Kind, list.Ranges, list.Failure));
        Assert.NotNull(list.DownloadedAt);
        Assert.Equal([new AuditEntry(true, "CheckIpListsNow", AuditSubject.OfSet("IpList"), null)], host.Audit.Entries);
    }

    [Fact]
    public async Task ReadAccessLogGivesBlockedRequestsByVerdictAndSearchAndTheRelayDays()
    {
        DateTime now = DateTime.UtcNow;
        DateOnly today = DateOnly.FromDateTime(now);
        // Of the three blocked requests only the last is both NotAllowed and from FR: the first is
        // from FR but PathNotAllowed, and the second is NotAllowed but from US. The relay days are
        // given out of order.
        var log = new AccessLogStore(
            [
                new(now.AddHours(-3), "198.51.100.7", "FR", "bob", "/admin", Verdict.PathNotAllowed),
                new(now.AddHours(-2), "203.0.113.5", "US", null, "/reports", Verdict.NotAllowed),
                new(now.AddHours(-1), "198.51.100.8", "FR", null, "/", Verdict.NotAllowed),
            ],
            [new(today.AddDays(-2), 9), new(today, 4), new(today.AddDays(-1), 2)]);
        var host = new TestHost(log: log);

        // The padded search " fr " still matches the FR entries, and PrivateRelayDays 2 asks for
        // today and yesterday.
        var read = (await host.UseCase<ReadAccessLog>().ExecuteAsync(new(Verdict.NotAllowed, " fr ", Limit: 10, PrivateRelayDays: 2))).Value!;

        Assert.Equal(["198.51.100.8"], read.Blocked.Select(request => request.Address));
        // Days come back newest first, and the day two back, with 9, falls outside the two days
        // asked for.
        Assert.Equal([new(today, 4), new(today.AddDays(-1), 2)], read.PrivateRelayDays);
        Assert.Equal([new AuditEntry(true, "ReadAccessLog", AuditSubject.OfSet("IpAccessLog"), null)], host.Audit.Entries);
    }

    [Fact]
    public async Task IpAccessNoticesRaiseFailuresAndBurstsAndAnUpdateResolvesBoth()
    {
        // Only the folder is created, so the first check fails to read the file.
        string countries = Path.Combine(Directory.CreateTempSubdirectory().FullName, "countries.csv");
        var host = new TestHost(countries: countries);

        var failed = (await host.UseCase<CheckIpListsNow>().ExecuteAsync()).Value!.Lists[0];
        Assert.NotNull(failed.Failure);
        // One failed read opens two notices for the countries list: an update failure and an
        // out-of-date notice.
        Assert.Equal([IpAccessNotices.UpdateFailed(IpListKind.Countries), IpAccessNotices.OutOfDate(IpListKind.Countries)], host.Notices.Open);

        // Once the file exists, a successful check closes both notices.
        File.WriteAllLines(countries, ["192.0.2.0/24,DE"]);
        await host.UseCase<CheckIpListsNow>().ExecuteAsync();
        Assert.Empty(host.Notices.Open);

        // The observer resolved here is IpAccessNotices, so a burst reported to it opens a notice
        // naming that address.
        host.Services.GetRequiredService<IIpAccessObserver>().Burst("203.0.113.5", 50, TimeSpan.FromMinutes(1));
        Assert.Equal([IpAccessNotices.Burst("203.0.113.5")], host.Notices.Open);
    }
}
