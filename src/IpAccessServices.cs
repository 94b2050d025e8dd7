namespace Misadex.Application.IpAccess;

using Misadex.Application.Security;
using Misadex.IpAccess;
using Microsoft.Extensions.DependencyInjection;

/// <summary>
/// Registers the use cases' services in the host's container.
/// </summary>
public static class IpAccessServices
{
   /// <summary>
   /// Registers every use case of this package.
   /// </summary>
   /// <remarks>
   /// <para>
   /// The host supplies the registration's decision: the permission that may administer a
   /// list, and the one that may read the log. Neither exists in Misadex.Application.Security, and
   /// adding one to that model belongs to a change at that level.
   /// </para>
   /// </remarks>
   public static IServiceCollection AddMisadexIpAccess(this IServiceCollection services, Permission mayAdminister, Permission mayReadAccessLog, string notPermittedCode)
   {
      // All arguments are checked up front, so a bad call fails before anything is added to the
      // container.
      ArgumentNullException.ThrowIfNull(services);
      ArgumentNullException.ThrowIfNull(mayAdminister);
      ArgumentNullException.ThrowIfNull(mayReadAccessLog);
      ArgumentException.ThrowIfNullOrWhiteSpace(notPermittedCode);

      // The single registration the use cases take their permissions and refusal code from.
      services.AddSingleton(new IpAccessRegistration(mayAdminister, mayReadAccessLog, notPermittedCode));

      services.AddScoped<ReadIpAccessPolicy.ReadIpAccessPolicy>();
      services.AddScoped<SaveIpAccessPolicy.SaveIpAccessPolicy>();
      services.AddScoped<ListPersonAddresses.ListPersonAddresses>();
      services.AddScoped<SavePersonAddresses.SavePersonAddresses>();
      services.AddScoped<RemovePersonAddresses.RemovePersonAddresses>();
      services.AddScoped<ReadIpLists.ReadIpLists>();
      services.AddScoped<CheckIpListsNow.CheckIpListsNow>();
      services.AddScoped<ReadAccessLog.ReadAccessLog>();

      // Only registrations made before this call are seen; an observer the host adds afterwards is
      // not counted here.
      UseNoticesAsTheObserver(services);

      return services;
   }

   /// <summary>
   /// Files the observer's reports as operational notices, unless the host registered an
   /// observer of its own.
   /// </summary>
   /// <remarks>
   /// The package's own observer replaces only Misadex.IpAccess's default registrations, so a host
   /// that already keeps its own keeps that and is never overridden.
   /// </remarks>
   static void UseNoticesAsTheObserver(IServiceCollection services)
   {
      // Copied into a list first, because the loop below removes from the collection being
      // searched.
      var registrations = services.Where(service => service.ServiceType == typeof(IIpAccessObserver))
                                  .ToList();

      // One host registration of any kind, keyed ones included, leaves every registration as it
      // stands, the package defaults too.
      bool hasItsOwn = registrations.Any(service => !IsThePackagesOwn(service));

      if (hasItsOwn)
      {
         return;
      }

      foreach (var service in registrations)
      {
         // The defaults are removed so that resolving the observer yields only IpAccessNotices,
         // not the defaults alongside it.
         services.Remove(service);
      }

      services.AddSingleton<IIpAccessObserver, IpAccessNotices>();
   }

   /// <summary>
   /// Whether a registration is the access package's own default rather than one a host made:
   /// one registered without a key whose implementation comes from Misadex.IpAccess's assembly.
   /// </summary>
   static bool IsThePackagesOwn(ServiceDescriptor service)
   {
      // Factory and instance registrations have no ImplementationType, so they count as a host's
      // own, as keyed ones do.
      return !service.IsKeyedService && service.ImplementationType?.Assembly == typeof(IIpAccessObserver).Assembly;
   }
}
