/*
 * Internal string constants naming IP access policy, addresses, lists and log, visible only inside
 * this assembly.
 */
namespace Misadex.Application.IpAccess;

internal static class IpAccessSubject {
    internal const string Policy = "IpAccessPolicy";
    /// <summary>
    /// Differs from Policy in text and casing, so the two are not interchangeable.
    /// </summary>
    internal const string ThePolicy = "policy";
    internal const string PersonAddresses = "PersonAddresses";
    internal const string Lists = "IpList";
    internal const string AccessLog = "IpAccessLog";
}
