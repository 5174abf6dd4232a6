namespace CydaTro.Core.Looks;

/// <summary>Counters of a <see cref="LatestFramePublisher{TContext, TInput, TOutput}"/> for its current context.</summary>
public sealed record FramePublisherState(int Waiting, int Stale, int SuperSuppressions, long Accepted, long Done);

/// <summary>
/// Single-worker latest-wins processor.
/// Input handoff is non-blocking: a new frame replaces the one not yet
/// owned by the worker. Output is context-checked inside the dispatched
/// callback before it is published, so a switched context cannot publish late.
/// </summary>
public sealed class LatestFramePublisher<TContext, TInput, TOutput>
    where TContext : class
    where TInput : class
    where TOutput : class
{
    private readonly Func<TContext, TInput, Task<TOutput>> process;
    private readonly Func<Action, Task> dispatch;
    private readonly Action<TContext, TOutput> publish;
    private readonly Action<Exception>? error;
    private readonly object gate = new();
    private TContext? context;
    private (TContext Context, TInput Input)? latest;
    private bool running;
    private int pending;
    private int maxPending;
    private long accepted;
    private long delivered;
    /// <summary>
    /// Starts completed, so WhenIdleAsync returns at once before any frame has been offered.
    /// </summary>
    private TaskCompletionSource idle = Completed();

    public LatestFramePublisher(
        Func<TContext, TInput, Task<TOutput>> process,
        Func<Action, Task> dispatch,
        Action<TContext, TOutput> publish,
        Action<Exception>? error = null)
    {
        this.process = process;
        this.dispatch = dispatch;
        this.publish = publish;
        this.error = error;
    }

    private static TaskCompletionSource Completed()
    {
        // Continuations run asynchronously because TrySetResult is called inside the gate;
        // awaiters must not run inline under the lock.
        var tcs = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        tcs.SetResult();
        return tcs;
    }

    public void SetContext(TContext? next)
    {
        lock (this.gate)
        {
            if (ReferenceEquals(this.context, next))
                return;
            this.context = next;
            // A frame still queued for the old context is dropped. Offering the same reference
            // again keeps it.
            this.latest = null;
            // The counters describe the current context only; frames still in flight stay counted
            // as in flight.
            this.accepted = 0;
            this.delivered = 0;
            this.maxPending = this.pending;
        }
    }

    /// <summary>
    /// Counters of the current context: Waiting is the frame queued for the worker (0 or 1),
    /// Stale the outputs handed to the dispatcher and not yet published, SuperSuppressions the most
    /// of those at once, Accepted the offers taken and Done the frames published.
    /// </summary>
    public FramePublisherState State
    {
        get
        {
            lock (this.gate)
                return new(this.latest is null ? 0 : 1, this.pending, this.maxPending, this.accepted, this.delivered);
        }
    }

    public bool IsCurrent(TContext? candidate)
    {
        lock (this.gate)
            return ReferenceEquals(this.context, candidate);
    }

    /// <summary>Returns false only when no context is current.</summary>
    public bool Offer(TInput input)
    {
        lock (this.gate)
        {
            if (this.context is null)
                return false;
            // This overwrites any frame the worker has not claimed yet. It is paired with the
            // context current at offer time.
            this.latest = (this.context, input);
            this.accepted++;
            if (!this.running)
            {
                // Running is set and cleared under the same lock that Drain uses to find the queue
                // empty, so there is at most one worker and no frame is left without one.
                this.running = true;
                this.idle = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
                _ = Task.Run(Drain);
            }
            return true;
        }
    }

    /// <summary>Completes after the current worker and any latest follow-up have finished.</summary>
    public Task WhenIdleAsync()
    {
        lock (this.gate)
            return this.idle.Task;
    }

    private async Task Drain()
    {
        while (true)
        {
            (TContext Context, TInput Input) item;
            TOutput output;
            lock (this.gate)
            {
                if (this.latest is not { } next)
                {
                    this.running = false;
                    this.idle.TrySetResult();
                    return;
                }
                item = next;
                this.latest = null;
            }
            try
            {
                if (!this.IsCurrent(item.Context))
                    continue;
                output = await this.process(item.Context, item.Input).ConfigureAwait(false);
                lock (this.gate)
                {
                    // Checked again after processing, since SetContext may have run during the
                    // await.
                    if (!ReferenceEquals(this.context, item.Context))
                        continue;
                    this.pending++;
                    this.maxPending = Math.Max(this.maxPending, this.pending);
                }
                try
                {
                    await this.dispatch(() =>
                    {
                        lock (this.gate)
                        {
                            // Checked a third time because the context can change between queuing
                            // the callback and its run on the dispatcher.
                            if (!ReferenceEquals(this.context, item.Context))
                                return;
                        }
                        this.publish(item.Context, output);
                        lock (this.gate)
                            this.delivered++;
                    }).ConfigureAwait(false);
                }
                finally
                {
                    // Decremented in finally so the count stays balanced when dispatch throws.
                    lock (this.gate)
                        this.pending--;
                }
            }
            catch (Exception ex) when (ex is not OutOfMemoryException)
            {
                // A failed frame still advances to the next latest frame.
                this.error?.Invoke(ex);
            }
        }
    }
}
