using System.Net.Sockets;
using CydaTro.Core.Runtime;

namespace CydaTro.Infrastructure.Networking;

/// <summary>The verdict the startup gate reads straight off the device-status call.</summary>
public enum StartupPreflightOutcome
{
    StartBooth,
    ShowPairing,
    ReEnroll,
    StartLocalFirstOffline,
    StartLocalFirstServerRefused,
    ContinueLoop
}

/// <summary>
/// Outcome of the bounded cold-start preflight. Only a status the server reported yields
/// `StartBooth`/`ShowPairing`/`ReEnroll`; an offline, timed-out or refused preflight falls back
/// to `StartLocalFirstOffline` / `StartLocalFirstServerRefused`; `ContinueLoop` keeps waiting.
/// </summary>
/// <param name="State">The applied server state; `null` when there was none.</param>
/// <param name="Reason">Why — `server_<status>`, `timeout`, `transport`, `http_<code>_<error>`,
/// `blocked`, `security_refusal`, `server_refusal_<code>`.</param>
public sealed record StartupPreflightResult(
    StartupPreflightOutcome Outcome,
    LocalEnrollmentState? State,
    string Reason);

public static class StartupPreflight
{
    /// <summary>Default bound for the preflight read.</summary>
    public static readonly TimeSpan DefaultTimeout = TimeSpan.FromSeconds(2);

    /// <summary>
    /// Runs the bounded preflight read. `timeout` bounds the whole synchronize call, not just
    /// the socket.
    /// </summary>
    public static async Task<StartupPreflightResult> RunAsync(
        Func<CancellationToken, Task<DeviceEnrollmentResult>> synchronize,
        EnrollmentStateStore store,
        TimeSpan timeout,
        CancellationToken cancellationToken)
    {
        // Linked to the caller's token so that either the caller or the deadline cancels the
        // synchronize call.
        var bounded = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        bounded.CancelAfter(timeout);
        Task<DeviceEnrollmentResult> operation;
        try
        {
            operation = synchronize(bounded.Token);
        }
        catch (Exception error)
        {
            // A synchronous throw becomes a faulted task, so it reaches the same catch blocks as
            // an asynchronous failure.
            operation = Task.FromException<DeviceEnrollmentResult>(error);
        }

        // A helper that ignores its token could outlive the deadline; on timeout `bounded`
        // is disposed only once the operation has finished.
        using var delayCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        // The separate delay enforces the deadline even when the helper ignores its token and
        // never completes.
        if (!ReferenceEquals(
                await Task.WhenAny(operation, Task.Delay(timeout, delayCts.Token)).ConfigureAwait(false),
                operation))
        {
            // Caller cancellation wins over the timeout and propagates instead of starting
            // offline.
            cancellationToken.ThrowIfCancellationRequested();
            bounded.Cancel();
            // The helper may still be using the bounded token, so it is disposed only after the
            // operation ends.
            operation.ContinueWith(
                t =>
                {
                    _ = t.Exception; // consume the fault a slow helper raises after the deadline
                    bounded.Dispose();
                },
                TaskScheduler.Default);
            return new StartupPreflightResult(StartupPreflightOutcome.StartLocalFirstOffline, null, "timeout");
        }

        // The operation won the race, so the pending delay timer is stopped.
        delayCts.Cancel();
        bounded.Dispose();
        try
        {
            var result = await operation.ConfigureAwait(false);
            // A locally sourced result still carries its state, so offline start keeps the last
            // known enrollment.
            if (!result.FromServer)
            {
                return new StartupPreflightResult(
                    StartupPreflightOutcome.StartLocalFirstOffline, result.State, "transport");
            }

            var status = result.State.Status;
            if (string.Equals(status, "enrolled", StringComparison.OrdinalIgnoreCase))
            {
                return new StartupPreflightResult(StartupPreflightOutcome.StartBooth, result.State, "server_enrolled");
            }

            if (string.Equals(status, "pending", StringComparison.OrdinalIgnoreCase))
            {
                return new StartupPreflightResult(StartupPreflightOutcome.ShowPairing, result.State, "server_pending");
            }

            if (ServerUnpairPolicy.IsReEnrollableStatus(status))
            {
                // This uses the caller's token because `bounded` is already disposed. The store is
                // marked unpaired before ReEnroll is reported.
                await store.MarkUnpairedAsync(cancellationToken).ConfigureAwait(false);
                return new StartupPreflightResult(
                    StartupPreflightOutcome.ReEnroll, Unpaired(), $"server_{status.ToLowerInvariant()}");
            }

            // An unrecognised status keeps waiting. Unlike the re-enroll reason, this one keeps
            // the server's casing.
            return new StartupPreflightResult(StartupPreflightOutcome.ContinueLoop, result.State, $"server_{status}");
        }
        catch (DeviceApiException error)
        {
            // The unpair check runs before the blocked check, so a body that qualifies for unpair
            // re-enrolls.
            if (ServerUnpairPolicy.ShouldBeginServerUnpair(error.StatusCode, error.ResponseBody))
            {
                await store.MarkUnpairedAsync(cancellationToken).ConfigureAwait(false);
                return new StartupPreflightResult(
                    StartupPreflightOutcome.ReEnroll,
                    Unpaired(),
                    $"http_{error.StatusCode}_{ServerUnpairPolicy.ErrorCode(error.ResponseBody) ?? "unpaired"}");
            }

            if (ServerUnpairPolicy.ErrorCode(error.ResponseBody) == "blocked")
            {
                return new StartupPreflightResult(StartupPreflightOutcome.ContinueLoop, null, "blocked");
            }

            var kind = ServerUnpairPolicy.Classify(error.StatusCode, error.ResponseBody);
            return new StartupPreflightResult(
                StartupPreflightOutcome.StartLocalFirstServerRefused,
                null,
                kind == CydaTro.Core.Runtime.DeviceRefusalKind.SecurityRefusal
                    ? "security_refusal"
                    : $"server_refusal_{error.StatusCode}");
        }
        catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
        {
            return new StartupPreflightResult(StartupPreflightOutcome.StartLocalFirstOffline, null, "timeout");
        }
        catch (Exception error)
        {
            // Only transport-class failures fall back to offline. Anything else propagates to the
            // caller.
            if (StartupFailureClassifier.IsTransport(error))
            {
                return new StartupPreflightResult(StartupPreflightOutcome.StartLocalFirstOffline, null, "transport");
            }

            throw;
        }
    }

    /// <summary>
    /// A fresh unpaired state carrying no identity fields, stamped now.
    /// </summary>
    private static LocalEnrollmentState Unpaired() =>
        new("unpaired", null, null, null, null, null, DateTimeOffset.UtcNow);
}
