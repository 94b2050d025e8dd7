using Misadex.Application.Audit;
using Misadex.Application.Results;
using Misadex.Application.Security;
using Misadex.IpAccess;

namespace Misadex.Application.IpAccess.CheckIpListsNow;

/// <summary>
/// Checks the IP lists now, and returns the overview of the lists once the check has run.
/// </summary>
/// <remarks>
/// <para>
/// <b>Authorisation is part of execution.</b> A refusal returns its <c>error</c> and is recorded in the audit trail,
/// as is a check that ran.
/// </para>
/// </remarks>
public sealed class CheckIpListsNow(
        IpAccessRegistration registration,
        ICurrentUser currentUser,
        IpAccessAdministration administration,
        IpListOverview overview,
        IAuditTrail auditTrail)
{
    private const string Operation = nameof(CheckIpListsNow);

    public async Task<Result<CheckIpListsNowOutput>> ExecuteAsync(CancellationToken cancellationToken = default)
    {
        AuditSubject subject = AuditSubject.OfSet(IpAccessSubject.Lists);

        // Permission is checked first, so an unpermitted caller is refused even when downloading
        // is off.
        if (!currentUser.HasPermission(registration.MayAdminister))
        {
            return await RefusedAsync(
                    subject,
                    ResultError.Unauthorized(
                        registration.NotPermittedCode,
                        "The current user does not hold the permission required to check the IP lists."),
                    cancellationToken);
        }

        // A false result from the check is reported with the same switched-off error as
        // downloading being off. When downloading is off, the check is not run at all.
        if (!administration.DownloadsLists || !await administration.CheckListsNowAsync(cancellationToken))
        {
            return await RefusedAsync(
                    subject,
                    ResultError.BusinessRule(
                            IpAccessFailures.ListsNotDownloaded,
                            "Downloading the IP lists is switched off (IpAccess:Lists:Download)."),
                    cancellationToken);
        }

        // Audited as performed before the overview is fetched; if that fetch throws, the entry
        // still stands.
        await auditTrail.PerformedAsync(Operation, subject, cancellationToken);
        return Result<CheckIpListsNowOutput>.Success(new CheckIpListsNowOutput(await overview.GetAsync(cancellationToken)));
    }

    /// <summary>
    /// Every refusal passes through here, so each one is audited under its own error code.
    /// </summary>
    private async Task<Result<CheckIpListsNowOutput>> RefusedAsync(
            AuditSubject subject,
            ResultError error,
            CancellationToken cancellationToken)
    {
        await auditTrail.RefusedAsync(Operation, subject, error.Code, cancellationToken);
        return Result<CheckIpListsNowOutput>.Failure(error);
    }
}
