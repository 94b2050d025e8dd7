namespace Misadex.Application.IpAccess.SavePersonAddresses;

using System.Security.Claims;
using Misadex.Application.Audit;
using Misadex.Application.GrantedAccess;
using Misadex.Application.Results;
using Misadex.Application.Security;
using Misadex.IpAccess;
using Microsoft.Extensions.Options;

/// <summary>
/// Writes one person's addresses, whether the list was absent before (a person's record
/// created on its first save) or changed.
/// </summary>
/// <remarks>
/// <para>
/// Its failure results carry the <c>changedBy</c> the REST layer puts into its conflict
/// response when the list was changed by someone else in the meantime.
/// </para>
/// <para>
/// The caller's own authority is checked here, as a mutation should be on the path that
/// performs it, and before the change is applied it is checked that it would not turn the
/// caller away: a change that would is refused whatever else it asks for.
/// </para>
/// </remarks>
public sealed class SavePersonAddresses(IpAccessRegistration registration,
                                        ICurrentUser currentUser,
                                        ICurrentPrincipal principal,
                                        IOptions<IpAccessOptions> options,
                                        IpAccessAdministration administration,
                                        IAuditTrail auditTrail)
{
   const string Operation = "SavePersonAddresses";

   public async Task<Result> ExecuteAsync(SavePersonAddressesInput input, CancellationToken cancellationToken = default)
   {
      ArgumentNullException.ThrowIfNull(input);
      ArgumentNullException.ThrowIfNull(input.Addresses);

      // Null or whitespace-only becomes empty. The trimmed name is used only for the subject and
      // this check; the list is saved with Person as given.
      string person = input.Addresses.Person?.Trim() ?? "";

      // Without a person the set is the subject, so even that refusal is audited.
      AuditSubject subject = person.Length > 0 ? AuditSubject.Of(IpAccessSubject.PersonAddresses, person) : AuditSubject.OfSet(IpAccessSubject.PersonAddresses);

      // Permission comes first, so a caller without it gets this refusal whatever the input holds.
      if (!currentUser.HasPermission(registration.MayAdminister))
      {
         return await RefusedAsync(subject, ResultError.Unauthorized(registration.NotPermittedCode, "The current user does not hold the permission required to change people's addresses."), cancellationToken);
      }

      if (person.Length == 0)
      {
         return await RefusedAsync(subject, ResultError.Validation(IpAccessFailures.PersonRequired, "No person is given whose addresses to save.", "Person"), cancellationToken);
      }

      // Entries are checked before the lockout check, so lockout is judged only on a list that
      // passes the rules.
      EntryProblem? entriesProblem = IpAccessRules.CheckEntries(input.Addresses.Entries, input.Addresses.OnlyFromTheseAddresses);

      if (entriesProblem is not null)
      {
         return await RefusedAsync(subject, IpAccessFailures.From(entriesProblem, "Entries"), cancellationToken);
      }

      ClaimsPrincipal signIn = TheCaller.SignInOf(principal);
      System.Net.IPAddress? address = TheCaller.AddressOf(signIn, options.Value);

      // No policy is given; only this person's list and the path the editor saw are checked
      // against the caller's access.
      Results.ResultError? locked = await TheCaller.LockoutAsync(administration, signIn, address, policy: null, input.Addresses, input.Path, cancellationToken);

      if (locked is not null)
      {
         return await RefusedAsync(subject, locked, cancellationToken);
      }

      // The save can still refuse after every check has passed, for example when the list was
      // changed meanwhile.
      EntryProblem? problem = await administration.SavePersonAsync(input.Addresses, TheCaller.ChangedBy(currentUser), cancellationToken);

      if (problem is not null)
      {
         // A change meanwhile names no field any more than the change itself does.
         string? field = problem.Kind == EntryProblemKind.ChangedMeanwhile ? null : "Entries";

         return await RefusedAsync(subject, IpAccessFailures.From(problem, field), cancellationToken);
      }

      // Success is audited only after the save reported no problem.
      await auditTrail.PerformedAsync(Operation, subject, cancellationToken);

      return Result.Success();
   }

   /// <summary>
   /// Records a refusal against the subject and returns it; every path out of here goes
   /// through this, so no refusal is left unrecorded.
   /// </summary>
   async Task<Result> RefusedAsync(AuditSubject subject, ResultError error, CancellationToken cancellationToken)
   {
      await auditTrail.RefusedAsync(Operation, subject, error.Code, cancellationToken);

      return Results.Result.Failure(error);
   }
}
