using System.Threading;

namespace CydaTro.Core.Config;

/// <summary>
/// Acquittement de convergence d’un redémarrage demandé : tant qu’une demande reste pendante, la
/// convergence ne peut être ni abandonnée ni déclarée saine (économe : un événement, pas d’attente
/// active).
/// </summary>
public sealed class ConfigTransitionFence
{
    private readonly object _gate = new();
    private TaskCompletionSource? _pending;

    public bool Pending { get { lock (_gate) return _pending is not null; } }

    public void Begin()
    {
        // Repeated Begin calls before End share one pending source.
        lock (_gate) _pending ??= new(TaskCreationOptions.RunContinuationsAsynchronously);
    }

    public void End()
    {
        TaskCompletionSource? released;
        // Detach under the lock and complete outside it; asynchronous continuations keep waiters
        // from running inside End.
        lock (_gate) { released = _pending; _pending = null; }
        released?.TrySetResult();
    }

    /// <summary>True dès qu’aucune demande n’est pendante (immédiatement si déjà acquittée à l’entrée) ;
    /// false seulement si la borne expire. L’annulation propage pour ne pas bloquer la fermeture.</summary>
    public async Task<bool> WaitSettledAsync(TimeSpan timeout, CancellationToken ct)
    {
        Task? wait;
        lock (_gate) wait = _pending?.Task;
        if (wait is null) return true;
        var completed = await Task.WhenAny(wait, Task.Delay(timeout, ct)).ConfigureAwait(true);
        ct.ThrowIfCancellationRequested();
        // A new Begin may have started after the awaited one ended, so settled also requires
        // nothing pending now.
        return completed == wait && !Pending;
    }
}
