namespace Misadex.Application.IpAccess.Tests;

using System.Security.Claims;
using Misadex.Application.Audit;
using Misadex.Application.GrantedAccess;
using Misadex.Application.Notices;
using Misadex.Application.Security;
using Misadex.IpAccess;
using Microsoft.Extensions.DependencyInjection;

/// <summary>
/// A container joined as a host joins it: the host's stand-ins from stubs/, the package's
/// services, then AddMisadexIpAccess. The caller is "ada", at 192.0.2.10 unless told otherwise.
/// </summary>
sealed class TestHost
{
    internal static readonly Permission Administer = new("Administer");
    internal static readonly Permission ReadLog = new("ReadLog");
    internal const string NotPermitted = "Host.NotPermitted";
    internal const string AddressClaim = "client_ip";

    public AuditTrail Audit { get; } = new();

    public OperationalNotices Notices { get; } = new();

    public ServiceProvider Services { get; }

    /// <param name="held">The caller's permissions; both where null.</param>
    /// <param name="countries">The countries file; where null, one naming 192.0.2.0/24 DE and 198.51.100.0/24 FR.</param>
    public TestHost(Permission[]? held = null, string? address = "192.0.2.10", bool download = true, string? countries = null,
                    IAccessLogStore? log = null, Action<IServiceCollection>? before = null)
    {
        countries ??= CountriesFile("192.0.2.0/24,DE", "198.51.100.0/24,FR");

        var services = new ServiceCollection();
        before?.Invoke(services);
        services.Configure<IpAccessOptions>(options =>
        {
            options.ClientIpClaimType = AddressClaim;
            options.Paths = ["/admin", "/reports"];
            options.Lists.Download = download;
            options.Lists.Countries = countries;
        });
        services.AddSingleton<IpLists>();
        services.AddSingleton<IpListOverview>();
        services.AddSingleton<IpAccessAdministration>();

        List<Claim> claims = [new(ClaimTypes.Name, "ada")];
        if (address is not null)
        {
            claims.Add(new Claim(AddressClaim, address));
        }

        services.AddSingleton<ICurrentUser>(new CurrentUser("ada", new UserIdentity("user-1"), held ?? [Administer, ReadLog]));
        services.AddSingleton<ICurrentPrincipal>(new CurrentPrincipal(new ClaimsPrincipal(new ClaimsIdentity(claims, "test"))));
        services.AddSingleton<IAuditTrail>(Audit);
        services.AddSingleton<IOperationalNotices>(Notices);
        services.AddSingleton(log ?? new AccessLogStore([], []));
        services.AddMisadexIpAccess(Administer, ReadLog, NotPermitted);

        Services = services.BuildServiceProvider(new ServiceProviderOptions { ValidateScopes = true, ValidateOnBuild = true });
    }

    public IpAccessAdministration Administration => Services.GetRequiredService<IpAccessAdministration>();

    /// <summary>A use case from a scope of its own, as a host resolves one per request.</summary>
    public T UseCase<T>() where T : notnull => Services.CreateScope().ServiceProvider.GetRequiredService<T>();

    /// <summary>A countries file in a temporary folder, holding the lines given.</summary>
    public static string CountriesFile(params string[] lines)
    {
        string path = Path.Combine(Directory.CreateTempSubdirectory().FullName, "countries.csv");
        File.WriteAllLines(path, lines);
        return path;
    }

    public static IpEntry Entry(string ip) => new(ip, "office");
}
