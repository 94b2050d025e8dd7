using Misadex.Application.Audit;
using Misadex.Application.Results;
using Misadex.Application.Security;
using Misadex.IpAccess;

namespace Misadex.Application.IpAccess.ReadIpLists;

/// <summary>
/// Reads which of the public lists is loaded and how current it is, for whoever maintains the policy.
/// </summary>
/// <remarks>
/// No person's data is in it, so, like the read in <see cref="ReadIpAccessPolicy.ReadIpAccessPolicy"/>, the
/// read is left out of the audit trail, which names the reads of people's data.
/// </remarks>
[UnauditedRead("The state of public lists; no person's data")]
public sealed class ReadIpLists
{
    private readonly IpAccessRegistration _registration;
    private readonly ICurrentUser _currentUser;
    private readonly IpAccessAdministration _administration;
    private readonly IpListOverview _overview;

    public ReadIpLists(
        IpAccessRegistration registration,
        ICurrentUser currentUser,
        IpAccessAdministration administration,
        IpListOverview overview)
    {
        _registration = registration;
        _currentUser = currentUser;
        _administration = administration;
        _overview = overview;
    }

    public async Task<Result<ReadIpListsOutput>> ExecuteAsync(CancellationToken cancellationToken = default)
    {
        // The permission is checked even though the read is not audited, and a refusal here is not
        // audited either.
        if (!_currentUser.HasPermission(_registration.MayAdminister))
        {
            return Result<ReadIpListsOutput>.Failure(ResultError.Unauthorized(
                _registration.NotPermittedCode,
                "The current user does not hold the permission required to read the state of the IP lists."));
        }

        var lists = await _overview.GetAsync(cancellationToken);

        // DownloadsLists is returned beside the lists so a list never downloaded is not shown as a
        // failed one.
        return Result<ReadIpListsOutput>.Success(new ReadIpListsOutput(lists, _administration.DownloadsLists));
    }
}
