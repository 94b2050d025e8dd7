/*
 * Serves one reading of the access log in a fixed order: the caller's permission is checked first,
 * then both ranges in the input, and only then is the store queried. Every refusal, whether for
 * permission or for range, goes through RefusedAsync, so it is audited and returned as a failure.
 * A reading that succeeds is audited as performed only after both store reads return.
 */
using System.Collections.Generic;

using Misadex.Application.Audit;
using Misadex.Application.Results;
using Misadex.Application.Security;
using Misadex.IpAccess;

namespace Misadex.Application.IpAccess.ReadAccessLog;

/// <summary>The access log — the latest requests the policy has turned away, and the private-relay days. Who was refused, and from where: it is read only with the permission to read the access log.</summary>
[AuditedRead("Discloses who was turned away, and from where")]
public sealed class ReadAccessLog(
        IpAccessRegistration registration,
        ICurrentUser currentUser,
        IAccessLogStore store,
        IAuditTrail auditTrail)
{
    private const string Operation = nameof(ReadAccessLog);

    public async Task<Result<ReadAccessLogOutput>> ExecuteAsync(
            ReadAccessLogInput input,
            CancellationToken cancellationToken = default)
    {
        // A null input throws instead of returning a failed result, so no refusal is written to
        // the audit trail.
        ArgumentNullException.ThrowIfNull(input);

        AuditSubject subject = AuditSubject.OfSet(IpAccessSubject.AccessLog);

        if (!currentUser.HasPermission(registration.MayReadAccessLog))
        {
            ResultError denied = ResultError.Unauthorized(
                    registration.NotPermittedCode,
                    "The current user does not hold the permission required to read the IP access log.");
            
            return await RefusedAsync(subject, [denied], cancellationToken);
        }

        // Both range checks always run, so the caller gets every bad field at once: Limit 0 with
        // PrivateRelayDays 400 yields two errors.
        List<ResultError> errors = [];
        
        if (OutOfRange(input.Limit, ReadAccessLogInput.MaxLimit, nameof(input.Limit)) is { } limit)
        {
            errors.Add(limit);
        }
            
        if (OutOfRange(input.PrivateRelayDays, ReadAccessLogInput.MaxPrivateRelayDays, nameof(input.PrivateRelayDays)) is { } days)
        {
            errors.Add(days);
        }

        if (errors.Count > 0)
        {
            return await RefusedAsync(subject, errors, cancellationToken);
        }

        IReadOnlyList<BlockedRequest> blocked =
                await store.LatestBlockedAsync(input.Verdict, input.Search?.Trim() ?? "", input.Limit, cancellationToken);
        
        IReadOnlyList<PrivateRelayDay> relay =
                await store.PrivateRelayDaysAsync(input.PrivateRelayDays, cancellationToken);

        await auditTrail.PerformedAsync(Operation, subject, cancellationToken);
        return Result<ReadAccessLogOutput>.Success(new ReadAccessLogOutput(blocked, relay));
    }

    /// <summary>
    /// Both ends are inclusive: with max 10000, a Limit of 10000 passes, while 0 or 10001 gives
    /// "Limit is 0; it is from 1 to 10000."
    /// </summary>
    private static ResultError? OutOfRange(int value, int max, string field) =>
            value is < 1 || value > max
           ? ResultError.Validation(
                   IpAccessFailures.OutOfRange,
                   $"{field} is {value}; it is from 1 to {max}.",
                   field: field,
                   parameters: new Dictionary<string, object?>
                   {
                           ["value"] = value,
                           ["min"] = 1,
                           ["max"] = max
                   })
           : null;

    private async Task<Result<ReadAccessLogOutput>> RefusedAsync(
            AuditSubject subject,
            IReadOnlyList<ResultError> errors,
            CancellationToken cancellationToken)
    {
        // The audit trail keeps only the first error's code, though the failure returns them all.
        // This relies on every caller passing at least one error.
        await auditTrail.RefusedAsync(Operation, subject, errors[0].Code, cancellationToken);
        return Result<ReadAccessLogOutput>.Failure(errors);
    }
}
