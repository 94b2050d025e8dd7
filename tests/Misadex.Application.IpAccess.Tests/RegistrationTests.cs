/*
 * Builds TestHost and checks that every use case resolves from a scope and that IpAccessNotices is
 * the single IIpAccessObserver. If the host registered its own observer first, that one stays the
 * only one. It also calls AddMisadexIpAccess with bad arguments on an empty collection to show
 * that it throws and adds nothing.
 */
namespace Misadex.Application.IpAccess.Tests;

using Misadex.IpAccess;
using Microsoft.Extensions.DependencyInjection;

public sealed class RegistrationTests
{
    [Fact]
    public void EveryUseCaseResolvesAndTheNoticesObserve()
    {
        var host = new TestHost();

        Assert.NotNull(host.UseCase<ReadIpAccessPolicy.ReadIpAccessPolicy>());
        Assert.NotNull(host.UseCase<SaveIpAccessPolicy.SaveIpAccessPolicy>());
        Assert.NotNull(host.UseCase<ListPersonAddresses.ListPersonAddresses>());
        Assert.NotNull(host.UseCase<SavePersonAddresses.SavePersonAddresses>());
        Assert.NotNull(host.UseCase<RemovePersonAddresses.RemovePersonAddresses>());
        Assert.NotNull(host.UseCase<ReadIpLists.ReadIpLists>());
        Assert.NotNull(host.UseCase<CheckIpListsNow.CheckIpListsNow>());
        Assert.NotNull(host.UseCase<ReadAccessLog.ReadAccessLog>());
        // Exactly one observer is registered, and it is IpAccessNotices.
        Assert.IsType<IpAccessNotices>(Assert.Single(host.Services.GetServices<IIpAccessObserver>()));
    }

    [Fact]
    public void AnObserverTheHostRegisteredStaysTheOnlyOne()
    {
        var own = new HostObserver();

        // The before callback runs ahead of AddMisadexIpAccess, so the host's observer is already
        // registered when the package registers its services.
        var host = new TestHost(before: services => services.AddSingleton<IIpAccessObserver>(own));

        Assert.Same(own, Assert.Single(host.Services.GetServices<IIpAccessObserver>()));
    }

    [Fact]
    public void ABadArgumentAddsNothing()
    {
        var services = new ServiceCollection();

        // A blank code and a null permission are each rejected.
        Assert.Throws<ArgumentException>(() => services.AddMisadexIpAccess(TestHost.Administer, TestHost.ReadLog, " "));
        Assert.Throws<ArgumentNullException>(() => services.AddMisadexIpAccess(null!, TestHost.ReadLog, "code"));
        // Both calls throw before anything is registered.
        Assert.Empty(services);
    }

    /// <summary>
    /// Its methods do nothing; the test compares only its identity.
    /// </summary>
    sealed class HostObserver : IIpAccessObserver
    {
        public void ListUpdateFailed(IpListKind kind, string reason) { }

        public void ListOutOfDate(IpListKind kind, DateTime? downloadedAt) { }

        public void ListUpdated(IpListKind kind, DateTime downloadedAt) { }

        public void Burst(string address, int count, TimeSpan window) { }
    }
}
