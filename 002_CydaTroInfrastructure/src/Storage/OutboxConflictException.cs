/*
 * Exception for an outbox key that is already queued with a different payload; it keeps the
 * conflicting key.
 */
namespace CydaTro.Infrastructure.Storage;

public sealed class OutboxConflictException : Exception
{
    public OutboxConflictException(string key) : base($"outbox key '{key}' is already queued with another payload") => Key = key;

    public string Key { get; }
}
