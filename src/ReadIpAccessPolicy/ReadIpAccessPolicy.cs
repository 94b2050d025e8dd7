using Misadex.Application.Audit;
using Misadex.Application.GrantedAccess;
using Misadex.Application.Results;
using Misadex.Application.Security;
using Misadex.IpAccess;
using Microsoft.Extensions.Options;

namespace Misadex.Application.IpAccess.ReadIpAccessPolicy;

/// <summary>
/// Reads the access policy, kept in the application's own database, as the current user holds permission to.
/// </summary>
/// <remarks>
/// No one's data is in it; what is in it is the application's settings. The audit trail names reads of people's
/// data, so this read is left out of it.
/// </remarks>
[UnauditedRead("The application's settings; no person's data")]
public sealed class ReadIpAccessPolicy
{
    private readonly IpAccessRegistration _registration;
    private readonly ICurrentUser _currentUser;
    private readonly ICurrentPrincipal _principal;
    private readonly IOptions<IpAccessOptions> _options;
    private readonly IpAccessAdministration _administration;
    private readonly IpLists _lists;

    public ReadIpAccessPolicy(
        IpAccessRegistration registration,
        ICurrentUser currentUser,
        ICurrentPrincipal principal,
        IOptions<IpAccessOptions> options,
        IpAccessAdministration administration,
        IpLists lists)
    {
        _registration = registration;
        _currentUser = currentUser;
        _principal = principal;
        _options = options;
        _administration = administration;
        _lists = lists;
    }

    public async Task<Result<ReadIpAccessPolicyOutput>> ExecuteAsync(
        ReadIpAccessPolicyInput input,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(input);

        // A refused read is not written to the audit trail, matching the unaudited read.
        if (!_currentUser.HasPermission(_registration.MayAdminister))
        {
            return Result<ReadIpAccessPolicyOutput>.Failure(ResultError.Unauthorized(
                _registration.NotPermittedCode,
                "The current user does not hold the permission required to read the IP access policy."));
        }

        var signIn = TheCaller.SignInOf(_principal);
        var address = TheCaller.AddressOf(signIn, _options.Value);
        var policy = await _administration.GetPolicyAsync(cancellationToken);
        // The caller's own access is judged on the policy as stored, with no person's addresses
        // replaced, and on the path given, since a path may carry addresses of its own.
        var access = await _administration.CheckOwnAccessAsync(signIn, address, policy, null, input.Path, cancellationToken);

        return Result<ReadIpAccessPolicyOutput>.Success(new ReadIpAccessPolicyOutput(
                policy,
                _administration.StoredPaths,
                _administration.DownloadsLists,
                new CallerAccess(address, _lists.Lookup(address).Country, access)));
    }
}
