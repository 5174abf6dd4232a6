namespace CydaTro.Infrastructure.Storage;

/// <summary>
/// Exception that carries a Key, which is read-only after construction.
/// </summary>
public sealed class OutboxConflictException : Exception
{
    public string Key { get; }
}
