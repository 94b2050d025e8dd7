using Misadex.Application.Audit;
using Misadex.Application.Results;
using Misadex.Application.Security;
using Misadex.IpAccess;

namespace Misadex.Application.IpAccess.ListPersonAddresses;

/// <summary>
/// Lists the country each person's own verified address resolves to, so an administrator has a starting point to
/// work from; this reads only, and changes nothing.
/// </summary>
/// <remarks>
/// <para>
/// It reads people's own verified addresses, which are often their homes. So it asks
/// <see cref="IpAccessRegistration.MayAdminister"/>, and is audited under <see cref="AuditedReadAttribute"/>.
/// </para>
/// </remarks>
[AuditedRead("Discloses people's own addresses, often their homes")]
public sealed class ListPersonAddresses(
        IpAccessRegistration registration,
        ICurrentUser currentUser,
        IpAccessAdministration administration,
        IAuditTrail auditTrail)
{
    private const string Operation = nameof(ListPersonAddresses);

    public async Task<Result<ListPersonAddressesOutput>> ExecuteAsync(CancellationToken cancellationToken = default)
    {
        // The subject names the whole set, not a person, so one entry covers the full listing.
        var subject = AuditSubject.OfSet(IpAccessSubject.PersonAddresses);

        // This asks the administer permission, not the access-log one, because the listing
        // discloses home addresses.
        if (!currentUser.HasPermission(registration.MayAdminister))
        {
            var error = ResultError.Unauthorized(
                    registration.NotPermittedCode,
                    "The current user does not hold the permission required to list people's addresses.");
            
            // The refusal is audited before it is returned, so a denied attempt leaves a trace as
            // well.
            await auditTrail.RefusedAsync(Operation, subject, error.Code, cancellationToken);
            return Result<ListPersonAddressesOutput>.Failure(error);
        }

        var people = await administration.ListPeopleAsync(cancellationToken);

        // The performed entry follows the read; if the listing throws, no entry is written.
        await auditTrail.PerformedAsync(Operation, subject, cancellationToken);
        return Result<ListPersonAddressesOutput>.Success(new ListPersonAddressesOutput(people));
    }
}
