// Stand-in for the host application's Misadex.Application.Security, with CurrentUser, the
// signed-in user a host hands in (the example and the tests use it). No registry serves the host's own.
namespace Misadex.Application.Security;

/// <summary>A permission of the host's model, known by its name.</summary>
public sealed record Permission(string Name);

/// <summary>The stable identity of a user, for where there is no name to record.</summary>
public sealed record UserIdentity(string Value);

/// <summary>The user the current request acts for.</summary>
public interface ICurrentUser
{
    string? EffectiveName { get; }

    UserIdentity EffectiveIdentity { get; }

    bool HasPermission(Permission permission);
}

/// <summary>A user with a name, an identity and the permissions held.</summary>
public sealed class CurrentUser(string? name, UserIdentity identity, params IReadOnlyList<Permission> permissions) : ICurrentUser
{
    public string? EffectiveName => name;

    public UserIdentity EffectiveIdentity => identity;

    public bool HasPermission(Permission permission) => permissions.Contains(permission);
}
