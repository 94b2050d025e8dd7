namespace Misadex.Application.IpAccess;

using Misadex.Application.Security;

/// <summary>
/// How the package holds a rule to the host's permission model.
/// </summary>
/// <remarks>
/// <para>
/// Misadex.Application.Security has no permission to administer a list, and no page that reads
/// the access log: a host's permissions describe that host's operations, and adding to that
/// model belongs to a change at that level. So these two are what
/// the host supplies to the registration, each a permission it already models, and the code
/// a caller refused either of them receives.
/// </para>
/// </remarks>
public sealed record IpAccessRegistration(Permission MayAdminister, Permission MayReadAccessLog, string NotPermittedCode);
