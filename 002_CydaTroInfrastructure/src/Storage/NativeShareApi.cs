/*
 * Runs the native booth session flow for a session token: claim credit from a terminal or QR code,
 * capture each original, commit the handoff, then reserve the share result. Claiming and capturing
 * share one semaphore, so only one of them runs at a time; commit and result do not wait on it.
 * After each remote call the store re-checks that the session is still owned, so a token whose
 * owner has changed is never used further. Commits go to a new NativeSessionFinalizer, and
 * ResultAsync refuses any session that has no preparation or is not yet committed.
 */
using CydaTro.Core.Sync;
using CydaTro.Core.Templates;

namespace CydaTro.Infrastructure.Storage;

public sealed record NativeShareReply(string Status, string SessionId, string? Code = null);

public sealed class NativeSessionController(NativeSessionStore sessions, MediaHandoffStore handoff, INativeSessionApi api)
{
  /// <summary>
  /// A count of one makes the claim and capture methods run one at a time against the store.
  /// </summary>
  readonly SemaphoreSlim operation = new(1, 1);
  /// <summary>
  /// Returns null when there is no credit, or when ready() turns false at any checkpoint; ready()
  /// is checked again after each await.
  /// </summary>
  public async Task<NativeSessionToken?> ClaimTerminalAsync(NativeSessionScope scope, string intent, int price, Func<bool> ready, CancellationToken ct = default)
  {
    await operation.WaitAsync(ct);
    try
    {
      if (!ready()) return null;
      var retained = await sessions.RecoverAsync(scope, ct);
      // A retained session must belong to the same intent; a different intent throws instead of
      // reusing the old token.
      if (retained is not null && retained.IntentId != intent) throw new InvalidOperationException("native_intent_changed");
      // A retained credit is reused so a recovered session never asks the terminal for a second
      // credit.
      var credit = retained?.CreditId ?? await sessions.TerminalCreditAsync(scope, intent, price, ct);
      if (credit is null) return null;
      var token = retained ?? await sessions.PrepareQrAsync(scope, intent, ct, credit);
      await sessions.VerifyOwnerAsync(token, ct);
      if (!ready()) return null;
      if (token.State == "claim_pending")
      {
        var reply = await api.ClaimAsync(token, ct);
        await sessions.VerifyOwnerAsync(token, ct);
        // The reply must echo the exact credit and amount, e.g. credit "c1" at 500 needs CreditId
        // "c1" and AmountCents 500; a price of 0 passes only for intents starting with
        // "ci2:ci2ks-owner:".
        var settled = reply is
        {
          Ok: true,
          CreditId: var confirmedCredit,
          AmountCents: var confirmedAmount
        }
          && confirmedCredit == credit && confirmedAmount == price && price >= 0
          && (price > 0 || intent.StartsWith("ci2:ci2ks-owner:", StringComparison.Ordinal))
          && reply.Idempotency is "recorded" or "replayed";
        if (!settled) throw new InvalidOperationException(reply.Reason ?? "native_terminal_claim_unverified");
        token = await sessions.ConfirmQrAsync(token, credit, ct);
      }
      // Runs whether the claim was confirmed in this call or in an earlier one, as with a
      // recovered token that was already confirmed.
      await sessions.ConsumeTerminalReceiptAsync(token, ct);
      return ready() ? token : null;
    }
    finally { operation.Release(); }
  }

  /// <summary>
  /// No credit is prepared ahead; a token that is not "claim_pending" is returned without calling
  /// the API.
  /// </summary>
  public async Task<NativeSessionToken?> ClaimQrAsync(NativeSessionScope scope, string intent, Func<bool> ready,
    CancellationToken ct = default, int? exactAmountCents = null)
  {
    await operation.WaitAsync(ct);
    try
    {
      if (!ready()) return null;
      var token = await sessions.PrepareQrAsync(scope, intent, ct, null);
      await sessions.VerifyOwnerAsync(token, ct);
      if (!ready()) return null;
      if (token.State != "claim_pending") return token;
      var reply = await api.ClaimAsync(token, ct);
      await sessions.VerifyOwnerAsync(token, ct);
      if (!reply.Ok || reply.CreditId is not { Length: > 0 } || reply.Idempotency is not ("recorded" or "replayed"))
        throw new InvalidOperationException(reply.Reason ?? "native_claim_unverified");
      // When exactAmountCents is given it must be positive and equal to the reply, so a required
      // 300 against a reply of 250 throws.
      if (exactAmountCents is { } required && (required <= 0 || reply.AmountCents != required))
        throw new InvalidOperationException("native_claim_amount_mismatch");
      token = await sessions.ConfirmQrAsync(token, reply.CreditId, ct);
      return ready() ? token : null;
    }
    finally { operation.Release(); }
  }

  public async Task<NativeCapture> CaptureAsync(
    NativeSessionToken token, int slot, int round, string path,
    Func<string, CancellationToken, Task<string>> capture,
    Func<string, CancellationToken, Task<bool>> decode,
    CancellationToken ct = default)
  {
    await operation.WaitAsync(ct);
    try
    {
      var capturesFact = await sessions.CapturesAsync(token, ct);
      // Keeps capture idempotent per slot and round; SingleOrDefault throws if the store holds two
      // captures for the same pair.
      var existing = capturesFact.SingleOrDefault(c => c.Slot == slot && c.Round == round);
      // A new capture links to the latest earlier capture in the same slot, which makes a retake
      // point at the shot it replaces.
      var fact = existing ?? new NativeCapture(Guid.NewGuid().ToString(), slot, round, path, DateTimeOffset.UtcNow.ToString("O"),
        capturesFact.LastOrDefault(c => c.Slot == slot)?.CaptureId, null, null);
      if (existing is null)
      {
        // The plan is stored before the camera runs, so an interrupted capture still leaves a
        // record to recover from.
        await sessions.PlanCaptureAsync(token, fact, ct);
        ct.ThrowIfCancellationRequested();
        var captured = await capture(fact.Path, ct);
        if (captured != fact.Path) throw new IOException("native_capture_path_changed");
      }
      // Checked for new and recovered captures alike; a planned capture whose file is missing is
      // left for recovery.
      if (!File.Exists(fact.Path)) throw new IOException("native_capture_file_pending_recovery");
      var bytes = await File.ReadAllBytesAsync(fact.Path, ct);
      if (!CydaTro.Core.Cameras.CameraOriginal.Inspect(bytes, CydaTro.Core.Cameras.CameraBackend.Mac).Ok
          || !await decode(fact.Path, ct)) throw new IOException("native_capture_invalid_or_incomplete");
      var sha = MediaHandoffRules.Sha256Hex(bytes);
      // A recovered capture that already has a hash must match it and its byte count.
      if (fact.Sha256 is not null && (fact.Sha256 != sha || fact.Bytes != bytes.Length))
        throw new IOException("native_original_changed");
      // Flush(true) pushes the file to disk before the capture is confirmed.
      using (var image = new FileStream(fact.Path, FileMode.Open, FileAccess.ReadWrite, FileShare.Read))
        image.Flush(true);
      await sessions.ConfirmCaptureAsync(token, fact, sha, bytes.Length, ct);
      return fact with { Sha256 = sha, Bytes = bytes.Length };
    }
    finally { operation.Release(); }
  }

  /// <summary>
  /// Defaults to mode "photo" with no animation, derivatives or session GIF.
  /// </summary>
  public Task<HandoffResult> CommitAsync(NativeSessionToken token, IReadOnlyList<string> originals, string strip,
    string templateId, string templateName, int retakes, IReadOnlyList<CaptureTime> times, string zone,
    CancellationToken ct = default) =>
    new NativeSessionFinalizer(sessions, handoff).CommitAsync(token, originals, strip, templateId, templateName, retakes, ct, times, zone, null, "photo", null, null);

  public Task<HandoffResult> CommitAsync(NativeSessionToken token, IReadOnlyList<string> originals, string strip, string templateId, string templateName, int retakes, IReadOnlyList<CaptureTime> times, string zone, string? animation, string? mode, CancellationToken ct = default) =>
    new NativeSessionFinalizer(sessions, handoff).CommitAsync(token, originals, strip, templateId, templateName, retakes, ct, times, zone, animation, mode, null, null);

  public Task<HandoffResult> CommitAsync(NativeSessionToken token, IReadOnlyList<string> originals, string strip, string templateId, string templateName, int retakes, IReadOnlyList<CaptureTime> times, string zone, string? animation, string? mode, IReadOnlyList<(int Slot, string Path)>? derivatives, CancellationToken ct = default, string? sessionGifPath = null) =>
    new NativeSessionFinalizer(sessions, handoff).CommitAsync(token, originals, strip, templateId, templateName, retakes, ct, times, zone, animation, mode, derivatives, sessionGifPath);

  public async Task<NativeShareReply> ResultAsync(NativeSessionToken token, CancellationToken ct = default)
  {
    // Both checks must pass before any share is reserved remotely.
    if (await sessions.PreparationAsync(token, ct) is null) throw new InvalidOperationException("native_result_not_committed");
    await sessions.AssertCommittedAsync(token, ct);
    var result = await api.ReserveAsync(token, ct);
    await sessions.VerifyOwnerAsync(token, ct);
    // The reply must name this same session and be "reserved" or "published".
    if (result.SessionId != token.SessionId || result.Status is not ("reserved" or "published"))
      throw new InvalidOperationException("native_share_unconfirmed");
    return result;
  }
}

public sealed record NativePreparation(SessionPayload Session, IReadOnlyList<HandoffItemRef> Items, string ShareCode);
