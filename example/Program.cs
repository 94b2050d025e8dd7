// A host doing its part: it registers its own services and Misadex.IpAccess's, then the package,
// and runs each use case once from a scope, printing what comes back.
using System.Net;
using System.Security.Claims;
using System.Text.Json;
using System.Text.Json.Serialization;
using Misadex.Application.Audit;
using Misadex.Application.GrantedAccess;
using Misadex.Application.IpAccess;
using Misadex.Application.IpAccess.CheckIpListsNow;
using Misadex.Application.IpAccess.ListPersonAddresses;
using Misadex.Application.IpAccess.ReadAccessLog;
using Misadex.Application.IpAccess.ReadIpAccessPolicy;
using Misadex.Application.IpAccess.ReadIpLists;
using Misadex.Application.IpAccess.RemovePersonAddresses;
using Misadex.Application.IpAccess.SaveIpAccessPolicy;
using Misadex.Application.IpAccess.SavePersonAddresses;
using Misadex.Application.Notices;
using Misadex.Application.Security;
using Misadex.IpAccess;
using Microsoft.Extensions.DependencyInjection;

const string AddressClaim = "client_ip";
var administer = new Permission("Administer");
var readLog = new Permission("ReadAccessLog");
var audit = new AuditTrail();
var notices = new OperationalNotices();
DateTime now = DateTime.UtcNow;
DateOnly today = DateOnly.FromDateTime(now);

var services = new ServiceCollection();
services.Configure<IpAccessOptions>(options =>
{
    options.ClientIpClaimType = AddressClaim;
    // SavePolicyAsync refuses any PathAddresses key not listed here, so the "/admin" entry in the
    // saved policy depends on this.
    options.Paths = ["/admin", "/reports"];
    options.Lists.Download = true;
    // A missing or malformed file does not throw: DownloadAsync records the failure and tells the
    // observers.
    options.Lists.Countries = Path.Combine(AppContext.BaseDirectory, "countries.csv");
});
// These keep the policy, people's lists and downloaded ranges in fields, so as singletons a save
// stays visible to later reads.
services.AddSingleton<IpLists>();
services.AddSingleton<IpListOverview>();
services.AddSingleton<IpAccessAdministration>();

// The signed-in administrator, at a documentation address.
services.AddSingleton<ICurrentUser>(new CurrentUser("admin", new UserIdentity("user-1"), administer, readLog));
services.AddSingleton<ICurrentPrincipal>(new CurrentPrincipal(new ClaimsPrincipal(
    new ClaimsIdentity([new Claim(ClaimTypes.Name, "admin"), new Claim(AddressClaim, "192.0.2.10")], "example"))));
services.AddSingleton<IAuditTrail>(audit);
services.AddSingleton<IOperationalNotices>(notices);
// LatestBlockedAsync sorts newest first, so the /reports request (20 minutes ago) comes before the
// /admin one (50 minutes ago).
services.AddSingleton<IAccessLogStore>(new AccessLogStore(
    [
        new BlockedRequest(now.AddMinutes(-50), "198.51.100.7", "FR", null, "/admin", Verdict.NotAllowed),
        new BlockedRequest(now.AddMinutes(-20), "2001:db8::5", "NL", "bob", "/reports", Verdict.PersonNotAllowed),
    ],
    [new PrivateRelayDay(today, 12), new PrivateRelayDay(today.AddDays(-1), 30)]));
services.AddMisadexIpAccess(administer, readLog, "Example.NotPermitted");

using ServiceProvider provider = services.BuildServiceProvider();
using IServiceScope scope = provider.CreateScope();
// Without AddressAsText, IPAddress values would not serialise; the enum converter writes verdicts
// as names.
var json = new JsonSerializerOptions { Converters = { new JsonStringEnumConverter(), new AddressAsText() } };

void Show(string what, object outcome) => Console.WriteLine($"{what}:\n  {JsonSerializer.Serialize(outcome, json)}\n");
// Resolves from the one scope, so repeated calls get the same scoped instance.
T Use<T>() where T : notnull => scope.ServiceProvider.GetRequiredService<T>();

Show("Check the lists now", await Use<CheckIpListsNow>().ExecuteAsync());
Show("Read the lists", await Use<ReadIpLists>().ExecuteAsync());

var policy = new IpAccessPolicy
{
    AllowedCountries = ["DE"],
    PathAddresses = { ["/admin"] = [new IpEntry("192.0.2.10", "The administrator at the desk")] },
};
Show("Save a policy", await Use<SaveIpAccessPolicy>().ExecuteAsync(new SaveIpAccessPolicyInput(policy, "/admin")));
Show("Read the policy", await Use<ReadIpAccessPolicy>().ExecuteAsync(new ReadIpAccessPolicyInput("/admin")));

// Version is 0 because bob has no saved list yet; a save succeeds only when the stored version
// matches, and bob's list is then kept as version 1.
var bob = new PersonAddresses { Person = "bob", Entries = [new IpEntry("198.51.100.0/24", "Home network")] };
Show("Save bob's list", await Use<SavePersonAddresses>().ExecuteAsync(new SavePersonAddressesInput(bob)));
Show("List the people", await Use<ListPersonAddresses>().ExecuteAsync());
Show("Remove bob's list", await Use<RemovePersonAddresses>().ExecuteAsync(new RemovePersonAddressesInput("bob")));
Show("Read the access log", await Use<ReadAccessLog>().ExecuteAsync(new ReadAccessLogInput()));

Console.WriteLine("The audit trail:");
audit.Entries.ToList().ForEach(entry => Console.WriteLine($"  {entry}"));
// Raise skips a notice that is already open, so a repeated list failure is printed once.
Console.WriteLine($"Open notices: {(notices.Open.Count == 0 ? "none" : string.Join(", ", notices.Open))}");

/// <summary>Writes an address as its text; IPAddress's own properties don't serialise.</summary>
sealed class AddressAsText : JsonConverter<IPAddress>
{
    public override IPAddress Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options) => IPAddress.Parse(reader.GetString()!);

    public override void Write(Utf8JsonWriter writer, IPAddress value, JsonSerializerOptions options) => writer.WriteStringValue(value.ToString());
}
