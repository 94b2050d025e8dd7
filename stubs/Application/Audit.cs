// Stand-in for the host application's Misadex.Application.Audit, with AuditTrail, the in-memory
// trail a host hands in (the example and the tests use it). No registry serves the host's own.
namespace Misadex.Application.Audit;

/// <summary>Records what was done, or refused, and to what.</summary>
public interface IAuditTrail
{
    Task PerformedAsync(string operation, AuditSubject subject, CancellationToken cancellationToken);

    Task RefusedAsync(string operation, AuditSubject subject, string code, CancellationToken cancellationToken);
}

/// <summary>What an operation acted on: one keyed thing of a type, or the whole set of that type.</summary>
public sealed record AuditSubject(string Type, string? Key)
{
    public static AuditSubject Of(string type, string key) => new(type, key);

    public static AuditSubject OfSet(string type) => new(type, null);
}

/// <summary>Marks a read that the audit trail records, with why.</summary>
[AttributeUsage(AttributeTargets.Class)]
public sealed class AuditedReadAttribute(string reason) : Attribute
{
    public string Reason { get; } = reason;
}

/// <summary>Marks a read that the audit trail leaves out, with why.</summary>
[AttributeUsage(AttributeTargets.Class)]
public sealed class UnauditedReadAttribute(string reason) : Attribute
{
    public string Reason { get; } = reason;
}

/// <summary>One entry of the trail; Code is null for an operation performed.</summary>
public sealed record AuditEntry(bool Performed, string Operation, AuditSubject Subject, string? Code);

/// <summary>The trail kept in memory, entries in the order they were made.</summary>
public sealed class AuditTrail : IAuditTrail
{
    readonly List<AuditEntry> entries = [];

    public IReadOnlyList<AuditEntry> Entries => entries;

    public Task PerformedAsync(string operation, AuditSubject subject, CancellationToken cancellationToken)
    {
        entries.Add(new AuditEntry(true, operation, subject, null));
        return Task.CompletedTask;
    }

    public Task RefusedAsync(string operation, AuditSubject subject, string code, CancellationToken cancellationToken)
    {
        entries.Add(new AuditEntry(false, operation, subject, code));
        return Task.CompletedTask;
    }
}
