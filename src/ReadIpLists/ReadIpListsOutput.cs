using Misadex.IpAccess;

namespace Misadex.Application.IpAccess.ReadIpLists;

/// <param name="Lists">The public lists and their state.</param>
/// <param name="DownloadsLists">
/// Whether the lists are brought up to date at all; without this a list that has simply never been
/// downloaded would read as one that has just failed.
/// </param>
public sealed record ReadIpListsOutput(IReadOnlyList<IpListState> Lists, bool DownloadsLists);
