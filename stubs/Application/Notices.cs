// Stand-in for the host application's Misadex.Application.Notices, with OperationalNotices, the
// notices a host hands in (the example and the tests use it). No registry serves the host's own.
namespace Misadex.Application.Notices;

public enum NoticePriority { Medium, High }

/// <summary>Something the one operating the service should see; equal notices are the same notice.</summary>
public sealed record OperationalNotice(string System, string Title, string Subject, NoticePriority Priority);

/// <summary>The notices the operator keeps: raised while a thing is wrong, resolved when it is not.</summary>
public interface IOperationalNotices
{
    void Raise(OperationalNotice notice);

    void Resolve(OperationalNotice notice, string resolution);
}

/// <summary>The open notices, kept in memory in the order they were raised.</summary>
public sealed class OperationalNotices : IOperationalNotices
{
    readonly List<OperationalNotice> open = [];

    public IReadOnlyList<OperationalNotice> Open => open;

    /// <summary>Raises a notice unless the same one is open already, so a repeated failure stays one notice.</summary>
    public void Raise(OperationalNotice notice)
    {
        if (!open.Contains(notice))
        {
            open.Add(notice);
        }
    }

    public void Resolve(OperationalNotice notice, string resolution) => open.Remove(notice);
}
