namespace Misadex.Application.IpAccess;

using System.Net;
using System.Security.Claims;
using Misadex.Application.Audit;
using Misadex.Application.GrantedAccess;
using Misadex.Application.Results;
using Misadex.Application.Security;
using Misadex.IpAccess;

/// <summary>
/// The one place that knows where the shared vocabulary keeps the caller's address and name,
/// so that the use cases that check it agree about them.
/// </summary>
internal static class TheCaller
{
   /// <summary>The sign-in where the host holds one, an empty identity otherwise.</summary>
   internal static ClaimsPrincipal SignInOf(ICurrentPrincipal principal) => principal.Principal ?? new ClaimsPrincipal(new ClaimsIdentity());

   /// <summary>
   /// The caller's address, from the claim the options name for it, or nothing where no claim
   /// is named, the caller has none, or the claim is not an address.
   /// </summary>
   internal static IPAddress? AddressOf(ClaimsPrincipal signIn, IpAccessOptions options)
   {
      string? type = options.ClientIpClaimType;

      // A null or empty claim type means no address is known; FindFirst is never called with it.
      if (type is not { Length: > 0 })
      {
         return null;
      }

      // Only the first claim of that type is read; any others are ignored.
      string? value = signIn.FindFirst(type)?.Value;

      // A value that does not parse gives null, which LockoutAsync turns into AddressUnknown
      // unless the verdict is Allow.
      return value is not null && IPAddress.TryParse(value, out IPAddress? address) ? address : null;
   }

   /// <summary>
   /// What records a change's author: the effective name, or the effective identity where
   /// there is no name.
   /// </summary>
   internal static string ChangedBy(ICurrentUser currentUser)
   {
      // An empty or null EffectiveName falls back to the identity's value, so a change's author is
      // never recorded as blank.
      return string.IsNullOrEmpty(currentUser.EffectiveName) ? currentUser.EffectiveIdentity.Value : currentUser.EffectiveName!;
   }

   /// <summary>
   /// The refusal that would lock the caller out of Misadex.IpAccess itself, if
   /// the change being made would, or null where it would not.
   /// </summary>
   internal static async Task<ResultError?> LockoutAsync(IpAccessAdministration administration, ClaimsPrincipal signIn, IPAddress? address, IpAccessPolicy? policy, PersonAddresses? person, string? path, CancellationToken cancellationToken)
   {
      Verdict verdict = await administration.CheckOwnAccessAsync(signIn, address, policy, person, path, cancellationToken);

      if (verdict == Verdict.Allow)
      {
         return null;
      }

      // With no address there is nothing to name, so the refusal is AddressUnknown; both refusals
      // carry the verdict as an argument.
      return address is null
             ? ResultError.BusinessRule(IpAccessFailures.AddressUnknown,
                                        $"The caller's current address is not known, and the change could lock them out ({verdict}).",
                                        new Dictionary<string, object?> { ["verdict"] = verdict })
             : ResultError.BusinessRule(IpAccessFailures.WouldLockYouOut,
                                        $"The change would turn the caller's current address, {address}, away ({verdict}).",
                                        new Dictionary<string, object?> { ["address"] = address.ToString(), ["verdict"] = verdict });
   }
}
