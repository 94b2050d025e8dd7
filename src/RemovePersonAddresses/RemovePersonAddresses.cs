/*
 * Checks run in a fixed order: permission, a non-blank person, that addresses are kept for that
 * person, then that the caller would not be locked out. The first failed check ends the call. Each
 * refusal is written to the audit trail with its error code before it is returned. Only once every
 * check passes is the person removed and the removal audited as performed. The lockout check is
 * made on the person standing with no addresses, and no policy is passed to it.
 */
using Misadex.Application.Audit;
using Misadex.Application.GrantedAccess;
using Misadex.Application.Results;
using Misadex.Application.Security;
using Misadex.IpAccess;
using Microsoft.Extensions.Options;

namespace Misadex.Application.IpAccess.RemovePersonAddresses;

/// <summary>
/// Removes the addresses kept to a person. The change must permit the caller the page it is removed from, as a
/// change to the policy must, so as not to lock the caller out of it.
/// </summary>
public sealed class RemovePersonAddresses
{
    private const string Operation = "RemovePersonAddresses";

    private readonly IpAccessRegistration _registration;
    private readonly ICurrentUser _currentUser;
    private readonly ICurrentPrincipal _principal;
    private readonly IOptions<IpAccessOptions> _options;
    private readonly IpAccessAdministration _administration;
    private readonly IAuditTrail _auditTrail;

    public RemovePersonAddresses(
        IpAccessRegistration registration,
        ICurrentUser currentUser,
        ICurrentPrincipal principal,
        IOptions<IpAccessOptions> options,
        IpAccessAdministration administration,
        IAuditTrail auditTrail)
    {
        _registration = registration;
        _currentUser = currentUser;
        _principal = principal;
        _options = options;
        _administration = administration;
        _auditTrail = auditTrail;
    }

    public async Task<Result> ExecuteAsync(
        RemovePersonAddressesInput input,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(input);

        // A null or whitespace-only person becomes empty, so "  " yields "" and the refusals below
        // still have a subject to audit.
        var person = input.Person?.Trim() ?? string.Empty;

        // With no person to name, the audit subject covers the set of people's addresses.
        // Otherwise it is the trimmed name, so " x " and "x" audit alike.
        var subject = person.Length > 0
            ? AuditSubject.Of(IpAccessSubject.PersonAddresses, person)
            : AuditSubject.OfSet(IpAccessSubject.PersonAddresses);

        // Permission is checked before the person, so a caller without it is refused as
        // unauthorized even when the person is blank.
        if (!_currentUser.HasPermission(_registration.MayAdminister))
        {
            return await RefusedAsync(
                subject,
                ResultError.Unauthorized(
                    _registration.NotPermittedCode,
                    "The current user does not hold the permission required to remove people's addresses."),
                cancellationToken);
        }

        if (person.Length == 0)
        {
            return await RefusedAsync(
                subject,
                ResultError.Validation(IpAccessFailures.PersonRequired, "No person is given whose addresses to remove.", "Person"),
                cancellationToken);
        }

        var existing = await _administration.GetPersonAsync(person, cancellationToken);
        // A null result means no addresses are kept for the person, and the call is refused as not
        // found.
        if (existing is null)
        {
            return await RefusedAsync(
                subject,
                ResultError.NotFound(IpAccessFailures.NotKept, $"No addresses are kept for '{person}'.", new Dictionary<string, object?>
                {
                    ["person"] = person,
                }),
                cancellationToken);
        }

        var signIn = TheCaller.SignInOf(_principal);
        var address = TheCaller.AddressOf(signIn, _options.Value);

        // The person as they would stand with no addresses kept.
        var personAddresses = new PersonAddresses { Person = person };

        // A non-null result is the error to refuse with.
        var lockout = await TheCaller.LockoutAsync(
            _administration,
            signIn,
            address,
            policy: null,
            personAddresses,
            input.Path,
            cancellationToken);
        if (lockout is not null)
        {
            return await RefusedAsync(subject, lockout, cancellationToken);
        }

        // The removal is audited as performed only after it completes, so a removal that throws
        // leaves no performed entry.
        await _administration.RemovePersonAsync(person, cancellationToken);
        await _auditTrail.PerformedAsync(Operation, subject, cancellationToken);

        return Result.Success();
    }

    /// <summary>
    /// Every refusal passes through here, so each one is audited with its error code.
    /// </summary>
    private async Task<Result> RefusedAsync(AuditSubject subject, ResultError error, CancellationToken cancellationToken)
    {
        await _auditTrail.RefusedAsync(Operation, subject, error.Code, cancellationToken);
        return Result.Failure(error);
    }
}
