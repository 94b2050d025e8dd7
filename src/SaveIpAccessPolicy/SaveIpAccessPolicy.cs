using System.Security.Claims;
using Misadex.Application.Audit;
using Misadex.Application.GrantedAccess;
using Misadex.Application.Results;
using Misadex.Application.Security;
using Misadex.IpAccess;
using Microsoft.Extensions.Options;

namespace Misadex.Application.IpAccess.SaveIpAccessPolicy;

/// <summary>
/// Saves the access policy, kept in the application's own database, which gates the sign-in: the addresses
/// and the countries allowed in, and the addresses allowed on particular paths.
/// </summary>
public sealed class SaveIpAccessPolicy
{
    /// <summary>
    /// The name recorded in the audit trail for both a completed save and a refused one.
    /// </summary>
    private const string Operation = "SaveIpAccessPolicy";

    private readonly IpAccessRegistration _registration;
    private readonly ICurrentUser _currentUser;
    private readonly ICurrentPrincipal _principal;
    private readonly IOptions<IpAccessOptions> _options;
    private readonly IpAccessAdministration _administration;
    private readonly IAuditTrail _auditTrail;

    public SaveIpAccessPolicy(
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

    /// <summary>
    /// Checks run in a fixed order: permission, then the entries, then the lockout, and only then
    /// the save. Every refusal on the way is audited under the same subject, so a malformed policy
    /// is never saved and never reaches the lockout check.
    /// </summary>
    public async Task<Result<IpAccessPolicy>> ExecuteAsync(
        SaveIpAccessPolicyInput input,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(input);
        ArgumentNullException.ThrowIfNull(input.Policy);

        var subject = AuditSubject.Of(IpAccessSubject.Policy, IpAccessSubject.ThePolicy);

        if (!_currentUser.HasPermission(_registration.MayAdminister))
        {
            return await RefusedAsync(
                subject,
                ResultError.Unauthorized(
                    _registration.NotPermittedCode,
                    "The current user does not hold the permission required to change the IP access policy."),
                cancellationToken);
        }

        // Entries are checked before the lockout so that a caller is told about a bad country or
        // address itself, not about a lockout judged on a policy that could not be kept.
        var problem = EntryProblemOf(input.Policy);
        if (problem is not null)
        {
            return await RefusedAsync(subject, problem, cancellationToken);
        }

        var signIn = TheCaller.SignInOf(_principal);
        var address = TheCaller.AddressOf(signIn, _options.Value);

        // The lockout is judged on the normalised copy, so " de " and "DE" count as the country
        // they will be kept as; the person's addresses are left as they stand.
        var lockout = await TheCaller.LockoutAsync(
            _administration,
            signIn,
            address,
            AsItWouldBeKept(input.Policy),
            null,
            input.Path,
            cancellationToken);
        if (lockout is not null)
        {
            return await RefusedAsync(subject, lockout, cancellationToken);
        }

        // A store can still refuse what passed the checks above; its problem is mapped to the form
        // field it belongs to.
        var fault = await _administration.SavePolicyAsync(
            input.Policy,
            TheCaller.ChangedBy(_currentUser),
            cancellationToken);
        if (fault is not null)
        {
            return await RefusedAsync(subject, IpAccessFailures.From(fault, FieldOf(fault)), cancellationToken);
        }

        await _auditTrail.PerformedAsync(Operation, subject, cancellationToken);
        // The policy is read back after saving rather than echoing the input, so the caller sees
        // it as it was kept, countries normalised.
        return Result<IpAccessPolicy>.Success(await _administration.GetPolicyAsync(cancellationToken));
    }

    /// <summary>
    /// A copy of the policy with its countries trimmed, upper-cased and blank ones left out, so that the
    /// lockout check is made on the policy as it would be kept.
    /// </summary>
    private static IpAccessPolicy AsItWouldBeKept(IpAccessPolicy policy)
    {
        // The input is copied so the caller's policy is left as given and the original is what
        // gets saved.
        var copy = policy.Copy();

        copy.AllowedCountries =
        [
            .. copy.AllowedCountries
                .Select(country => country.Trim().ToUpperInvariant())
                .Where(country => country.Length > 0)
        ];

        return copy;
    }

    /// <summary>
    /// The problem with an entry of the policy, met before the check against committing a rule that would lock
    /// the caller out of administering. An unknown country is refused first, then a malformed entry in the
    /// allowed addresses, then one in the addresses of a path.
    /// </summary>
    private static ResultError? EntryProblemOf(IpAccessPolicy policy)
    {
        // Countries are normalised here as in AsItWouldBeKept, so " xx " and "XX" are judged alike
        // and a blank entry is skipped rather than refused.
        var unknown = policy.AllowedCountries
            .Select(country => country.Trim().ToUpperInvariant())
            .FirstOrDefault(country => country.Length > 0 && !IpCountries.IsKnown(country));
        if (unknown is not null)
        {
            return IpAccessFailures.From(
                new EntryProblem(EntryProblemKind.NotACountry, unknown)
                {
                    SuggestedCountry = IpCountries.SuggestionFor(unknown),
                },
                "AllowedCountries");
        }

        // Ranges are refused both in the allowed addresses and on every path.
        var problem = IpAccessRules.CheckEntries(policy.AllowedAddresses, allowRanges: false);
        if (problem is not null)
        {
            return IpAccessFailures.From(problem, "AllowedAddresses");
        }

        foreach (var (path, entries) in policy.PathAddresses)
        {
            var fromPath = IpAccessRules.CheckEntries(entries, allowRanges: false);
            if (fromPath is not null)
            {
                // The path is carried on the problem so the message can say which path's list
                // holds the bad entry.
                return IpAccessFailures.From(fromPath with { Path = path }, "PathAddresses");
            }
        }

        return null;
    }

    /// <summary>
    /// The field on the policy form the message of a refused save belongs beside.
    /// </summary>
    private static string? FieldOf(EntryProblem problem) => problem.Kind switch
    {
        EntryProblemKind.NoPolicy => null,
        EntryProblemKind.NotACountry => nameof(IpAccessPolicy.AllowedCountries),
        EntryProblemKind.UnknownPath => nameof(IpAccessPolicy.PathAddresses),
        _ => problem.Path is null ? nameof(IpAccessPolicy.AllowedAddresses) : nameof(IpAccessPolicy.PathAddresses),
    };

    private async Task<Result<IpAccessPolicy>> RefusedAsync(
        AuditSubject subject,
        ResultError error,
        CancellationToken cancellationToken)
    {
        await _auditTrail.RefusedAsync(Operation, subject, error.Code, cancellationToken);
        return Result<IpAccessPolicy>.Failure(error);
    }
}
