namespace Misadex.Application.IpAccess;

using Misadex.Application.Notices;
using Misadex.IpAccess;

/// <summary>
/// The operator's name for what Misadex.IpAccess reports as it works.
/// </summary>
/// <remarks>
/// <para>
/// A list that will not download, one that has nothing to apply, an address making many
/// requests: these are for the one operating the service, who is not the caller. They belong
/// on the notices the host already keeps. So the registration's default observer is one
/// that files each of them as an operational notice, and a host that registered
/// <see cref="IIpAccessObserver"/> itself replaces it.
/// </para>
/// <para>
/// A host that keeps no notices registers none, and these calls do nothing.
/// </para>
/// </remarks>
public sealed class IpAccessNotices : IIpAccessObserver
{
   /// <summary>
   /// Null where the host registered no notices; every call below then does nothing.
   /// </summary>
   readonly IOperationalNotices? notices;

   public IpAccessNotices(IOperationalNotices? notices = null)
   {
      this.notices = notices;
   }

   // ----- The notices this turns the observer's calls into ------------

   /// <summary><c>IpAccess</c>: the notices' own word for Misadex.IpAccess.</summary>
   public const string System = "IpAccess";

   // ======================================================================

   public void ListUpdateFailed(IpListKind kind, string reason)
   {
      // The reason is not put into the notice, which is built from the kind alone, so ListUpdated
      // can name the same notice to resolve it.
      notices?.Raise(UpdateFailed(kind));
   }

   public void ListOutOfDate(IpListKind kind, DateTime? downloadedAt)
   {
      notices?.Raise(OutOfDate(kind));
   }

   /// <summary>
   /// What can be said about a list downloaded a little while ago without shouting about it:
   /// that the last attempt worked, and so what is kept is no longer old.
   /// </summary>
   public void ListUpdated(IpListKind kind, DateTime downloadedAt)
   {
      // One successful download clears both the failure and the out-of-date notice for that kind.
      notices?.Resolve(UpdateFailed(kind), "The list was updated.");
      notices?.Resolve(OutOfDate(kind), "The list was updated and is not old.");
   }

   public void Burst(string address, int count, TimeSpan window)
   {
      // Only the address goes into the notice; the count and window are not recorded.
      notices?.Raise(Burst(address));
   }

   // ----- The notices, by name, so an operator's deployment can say the same about them ------

   public static OperationalNotice UpdateFailed(IpListKind kind) => new(System, "An IP list could not be updated", kind.ToString(), NoticePriority.High);

   public static OperationalNotice OutOfDate(IpListKind kind) => new(System, "An IP list is out of date", kind.ToString(), NoticePriority.Medium);

   public static OperationalNotice Burst(string address) => new(System, "Many requests from one address were turned away", address, NoticePriority.High);
}
