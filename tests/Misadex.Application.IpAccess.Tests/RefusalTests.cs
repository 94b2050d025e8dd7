/*
 * Drives each use case into the refusals it gives and checks the single error's kind, code, field
 * and parameters. Each test also checks the audit entry the refusal writes and that the store
 * still holds what it held before. Permissions are split so that every use case meets a caller
 * holding only the wrong one. Policy and person saves are refused for bad input, lockout, an
 * unknown address and a conflict. Bad ranges and a switched-off download are refused as well.
 * AssertRefused reads the expected parameters as "key=value" pairs.
 */
namespace Misadex.Application.IpAccess.Tests;

using Misadex.Application.IpAccess.CheckIpListsNow;
using Misadex.Application.IpAccess.ListPersonAddresses;
using Misadex.Application.IpAccess.ReadAccessLog;
using Misadex.Application.IpAccess.ReadIpAccessPolicy;
using Misadex.Application.IpAccess.ReadIpLists;
using Misadex.Application.IpAccess.RemovePersonAddresses;
using Misadex.Application.IpAccess.SaveIpAccessPolicy;
using Misadex.Application.IpAccess.SavePersonAddresses;
using Misadex.Application.Results;
using Misadex.IpAccess;
using static TestHost;

/// <summary>The refusals the jobs rest on: each one answered, audited where the use case audits, and nothing kept.</summary>
public sealed class RefusalTests
{
    /// <summary>
    /// ReadIpAccessPolicy and ReadIpLists refuse without writing an audit entry, and every other
    /// use case records its refusal.
    /// </summary>
    [Theory]
    [InlineData("ReadIpAccessPolicy", false)]
    [InlineData("SaveIpAccessPolicy", true)]
    [InlineData("ListPersonAddresses", true)]
    [InlineData("SavePersonAddresses", true)]
    [InlineData("RemovePersonAddresses", true)]
    [InlineData("ReadIpLists", false)]
    [InlineData("CheckIpListsNow", true)]
    [InlineData("ReadAccessLog", true)]
    public async Task EachUseCaseRefusesACallerWithoutItsPermission(string useCase, bool audited)
    {
        // The caller holds the other permission, so a use case asking the wrong one would let it through.
        var host = new TestHost(held: [useCase == "ReadAccessLog" ? Administer : ReadLog]);

        // The default arm covers ReadAccessLog, the one use case here that ReadLog lets through
        // while Administer does not.
        IReadOnlyList<ResultError> errors = useCase switch
        {
            "ReadIpAccessPolicy" => (await host.UseCase<ReadIpAccessPolicy>().ExecuteAsync(new())).Errors,
            "SaveIpAccessPolicy" => (await host.UseCase<SaveIpAccessPolicy>().ExecuteAsync(new(new IpAccessPolicy()))).Errors,
            "ListPersonAddresses" => (await host.UseCase<ListPersonAddresses>().ExecuteAsync()).Errors,
            "SavePersonAddresses" => (await host.UseCase<SavePersonAddresses>().ExecuteAsync(new(new PersonAddresses { Person = "bob" }))).Errors,
            "RemovePersonAddresses" => (await host.UseCase<RemovePersonAddresses>().ExecuteAsync(new("bob"))).Errors,
            "ReadIpLists" => (await host.UseCase<ReadIpLists>().ExecuteAsync()).Errors,
            "CheckIpListsNow" => (await host.UseCase<CheckIpListsNow>().ExecuteAsync()).Errors,
            _ => (await host.UseCase<ReadAccessLog>().ExecuteAsync(new())).Errors,
        };

        var error = Assert.Single(errors);
        // The error carries the code handed to AddMisadexIpAccess, Host.NotPermitted, with the
        // kind Unauthorized.
        Assert.Equal((ResultErrorKind.Unauthorized, NotPermitted), (error.Kind, error.Code));
        (bool, string, string?)[] expected = audited ? [(false, useCase, NotPermitted)] : [];
        // A recorded refusal is marked not performed and keeps the same code.
        Assert.Equal(expected, host.Audit.Entries.Select(entry => (entry.Performed, entry.Operation, entry.Code)));
    }

    /// <summary>
    /// The first three refusals are input errors tied to a field, and " deu " is reported as DEU
    /// with DE suggested. The lockout and unknown-address refusals rest on the caller and name no
    /// field.
    /// </summary>
    [Theory]
    [InlineData("country", IpAccessFailures.NotACountry, "AllowedCountries", "country=DEU suggestion=DE")]
    [InlineData("range", IpAccessFailures.NotAPattern, "AllowedAddresses", "problem=Range maxPrefix=32")]
    [InlineData("path", IpAccessFailures.UnknownPath, "PathAddresses", "path=/elsewhere")]
    [InlineData("lockout", IpAccessFailures.WouldLockYouOut, null, "address=192.0.2.10 verdict=NotAllowed")]
    [InlineData("no address", IpAccessFailures.AddressUnknown, null, "verdict=NotAllowed")]
    public async Task SaveIpAccessPolicyRefusesAndKeepsNothing(string refusal, string code, string? field, string parameters)
    {
        // With no address the claim is left out, so the caller's address is unknown.
        var host = new TestHost(address: refusal == "no address" ? null : "192.0.2.10");
        var policy = refusal switch
        {
            "country" => new IpAccessPolicy { AllowedCountries = [" deu "] },
            "range" => new IpAccessPolicy { AllowedAddresses = [Entry("192.0.2.0/24")] },
            "path" => new IpAccessPolicy { PathAddresses = { ["/elsewhere"] = [Entry("192.0.2.10")] } },
            _ => new IpAccessPolicy { AllowedAddresses = [Entry("198.51.100.7")] },
        };

        var result = await host.UseCase<SaveIpAccessPolicy>().ExecuteAsync(new(policy));

        AssertRefused(result.Errors, code, field, parameters);
        Assert.Equal([(false, "SaveIpAccessPolicy", code)], host.Audit.Entries.Select(entry => (entry.Performed, entry.Operation, entry.Code)));
        var kept = await host.Administration.GetPolicyAsync(default);
        // None of the refused policy is kept: all three collections stay empty.
        Assert.True(kept.AllowedAddresses.Count + kept.AllowedCountries.Count + kept.PathAddresses.Count == 0);
    }

    /// <summary>
    /// The person's name picks the case and so steers the Entries and the OnlyFromTheseAddresses
    /// flag. The parameters "address=" expect that key to read as empty.
    /// </summary>
    [Theory]
    [InlineData("  ", ResultErrorKind.Validation, IpAccessFailures.PersonRequired, "Person", "")]
    [InlineData("no addresses", ResultErrorKind.Validation, IpAccessFailures.NoAddresses, "Entries", "address=")]
    [InlineData("long description", ResultErrorKind.Validation, IpAccessFailures.DescriptionTooLong, "Entries", "address=198.51.100.7 maxLength=100")]
    [InlineData("ada", ResultErrorKind.BusinessRule, IpAccessFailures.WouldLockYouOut, null, "verdict=PersonNotAllowed")]
    [InlineData("changed meanwhile", ResultErrorKind.Conflict, IpAccessFailures.ChangedMeanwhile, null, "changedBy=grace")]
    public async Task SavePersonAddressesRefusesAndKeepsNothingOfTheCallers(string person, ResultErrorKind kind, string code, string? field, string parameters)
    {
        var host = new TestHost();
        // Grace's list under "changed meanwhile" is the one the conflict case collides with, and
        // it is the only list expected afterwards.
        await host.Administration.SavePersonAsync(new PersonAddresses { Person = "changed meanwhile" }, "grace", default);
        var list = new PersonAddresses
        {
            Person = person,
            Entries = person switch
            {
                "no addresses" => [],
                "long description" => [new IpEntry("198.51.100.7", new string('x', 101))],
                _ => [Entry("198.51.100.7")],
            },
            // Only from 198.51.100.7 turns ada, at 192.0.2.10, away.
            OnlyFromTheseAddresses = person is "no addresses" or "ada",
        };

        var result = await host.UseCase<SavePersonAddresses>().ExecuteAsync(new(list));

        AssertRefused(result.Errors, code, field, parameters);
        // A blank name and bad entries are Validation errors, the lockout is a BusinessRule and
        // the clash is a Conflict that names grace.
        Assert.Equal(kind, result.Errors[0].Kind);
        Assert.Equal([(false, "SavePersonAddresses", code)], host.Audit.Entries.Select(entry => (entry.Performed, entry.Operation, entry.Code)));
        // Only grace's list remains, so no refused save replaced an existing list or added a new
        // one.
        Assert.Equal(["grace"], (await host.Administration.ListPeopleAsync(default)).Select(kept => kept.ChangedBy));
    }

    /// <summary>
    /// A blank name fails validation, bob has no list to remove, and ada's own list is the one that
    /// keeps her in.
    /// </summary>
    [Theory]
    [InlineData(" ", ResultErrorKind.Validation, IpAccessFailures.PersonRequired, "Person", "")]
    [InlineData("bob", ResultErrorKind.NotFound, IpAccessFailures.NotKept, null, "person=bob")]
    [InlineData("ada", ResultErrorKind.BusinessRule, IpAccessFailures.WouldLockYouOut, null, "verdict=NotAllowed")]
    public async Task RemovePersonAddressesRefusesAndKeepsTheList(string person, ResultErrorKind kind, string code, string? field, string parameters)
    {
        // ada is let in by her own list alone, so removing it would turn her away.
        var host = new TestHost();
        await host.Administration.SavePersonAsync(new PersonAddresses { Person = "ada", Entries = [Entry("192.0.2.10")] }, "ada", default);
        await host.Administration.SavePolicyAsync(new IpAccessPolicy { AllowedAddresses = [Entry("198.51.100.7")] }, "ada", default);

        var result = await host.UseCase<RemovePersonAddresses>().ExecuteAsync(new(person));

        AssertRefused(result.Errors, code, field, parameters);
        Assert.Equal(kind, result.Errors[0].Kind);
        Assert.Equal([(false, "RemovePersonAddresses", code)], host.Audit.Entries.Select(entry => (entry.Performed, entry.Operation, entry.Code)));
        // ada's list is still kept after every refusal.
        Assert.NotNull(await host.Administration.GetPersonAsync("ada", default));
    }

    [Fact]
    public async Task ReadAccessLogRefusesBothRangesTogether()
    {
        var host = new TestHost();

        // Both Limit 0 and 367 relay days are out of range, and both errors are reported, Limit
        // first, rather than stopping at the first.
        var result = await host.UseCase<ReadAccessLog>().ExecuteAsync(new(Limit: 0, PrivateRelayDays: 367));

        Assert.Equal([(IpAccessFailures.OutOfRange, "Limit"), (IpAccessFailures.OutOfRange, "PrivateRelayDays")],
                     result.Errors.Select(error => (error.Code, error.Field)));
        // Two errors still give only one audit entry, carrying their shared code.
        Assert.Equal([(false, "ReadAccessLog", IpAccessFailures.OutOfRange)], host.Audit.Entries.Select(entry => (entry.Performed, entry.Operation, entry.Code)));
    }

    [Fact]
    public async Task CheckIpListsNowIsRefusedWhileDownloadingIsOff()
    {
        // With Download off, a manual check is refused and the refusal is audited.
        var host = new TestHost(download: false);

        var result = await host.UseCase<CheckIpListsNow>().ExecuteAsync();

        Assert.Equal(IpAccessFailures.ListsNotDownloaded, Assert.Single(result.Errors).Code);
        Assert.Equal([(false, "CheckIpListsNow", IpAccessFailures.ListsNotDownloaded)], host.Audit.Entries.Select(entry => (entry.Performed, entry.Operation, entry.Code)));
    }

    /// <summary>A single error of the code, beside the field, whose arguments read as given: "key=value key=value".</summary>
    static void AssertRefused(IReadOnlyList<ResultError> errors, string code, string? field, string parameters)
    {
        var error = Assert.Single(errors);
        // Field is compared too, so a null field in the data requires the error to name no field.
        Assert.Equal((code, field), (error.Code, error.Field));
        // Rebuilds "key=value" from the keys named in parameters and the error's own values. For
        // "country=DEU suggestion=DE" it passes only if the values read DEU and DE. Keys the data
        // does not name go unchecked, and an empty parameters string checks none.
        Assert.Equal(parameters, string.Join(" ", parameters.Split(' ', StringSplitOptions.RemoveEmptyEntries)
                                                            .Select(parameter => parameter.Split('=')[0])
                                                            .Select(key => $"{key}={error.Parameters[key]}")));
    }
}
