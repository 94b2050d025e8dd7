// Stand-in for the host application's Misadex.Application.GrantedAccess, with CurrentPrincipal,
// the sign-in a host hands in (the example and the tests use it). No registry serves the host's own.
namespace Misadex.Application.GrantedAccess;

using System.Security.Claims;

/// <summary>The sign-in of the current request, where there is one.</summary>
public interface ICurrentPrincipal
{
    ClaimsPrincipal? Principal { get; }
}

/// <summary>Holds the sign-in it is given.</summary>
public sealed class CurrentPrincipal(ClaimsPrincipal? principal) : ICurrentPrincipal
{
    public ClaimsPrincipal? Principal => principal;
}
