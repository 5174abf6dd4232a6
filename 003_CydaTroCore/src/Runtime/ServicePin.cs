using System.Security.Cryptography;
using System.Text;

namespace CydaTro.Core.Runtime;

// Servicemenu-PIN: controle tegen een PBKDF2-verifier (SHA-256), met een
// tijdelijke blokkering na MaxAttempts foute pogingen.
//
// De beslissingslogica hieronder is I/O-vrij en 1-op-1 testbaar.
public static class ServicePinGuard
{
    /// <summary>
    /// The lock runs from the failed try that triggers it; the counter restarts at zero, so the
    /// next try after it expires is counted as attempt 1.
    /// </summary>
    public static readonly TimeSpan Lockout = TimeSpan.FromMinutes(15);
    public const int MaxAttempts = 5;

    // Sessielease van de geverifieerde PIN: 5 min zonder aanraking.
    public static readonly TimeSpan SessionIdle = TimeSpan.FromMinutes(5);

    // Pure check tegen PBKDF2-verifier; corrupte verifier → geen match.
    public static bool Matches(ServicePinVerifier verifier, string pin)
    {
        // An empty or null PIN never matches, even for a verifier whose hash would fit it.
        if (!verifier.IsUsable || string.IsNullOrEmpty(pin))
            return false;
        byte[] expected;
        // A hash that isn't valid hex counts as no match instead of throwing.
        try { expected = Convert.FromHexString(verifier.Hash); }
        catch (FormatException) { return false; }
        // The salt string is used as its UTF-8 bytes; the 32-byte output must equal the stored
        // hash length, or FixedTimeEquals reports no match.
        var actual = Rfc2898DeriveBytes.Pbkdf2(
            Encoding.UTF8.GetBytes(pin), Encoding.UTF8.GetBytes(verifier.Salt),
            verifier.Iterations, HashAlgorithmName.SHA256, 32);
        return CryptographicOperations.FixedTimeEquals(actual, expected);
    }

    // Volledige PIN-beslissing: bij de laatste toegestane fout wordt de code
    // voor Lockout geblokkeerd.
    public static ServicePinOutcome Verify(
        ServicePinVerifier? verifier, ServicePinAttemptState state, string? pin, DateTimeOffset now)
    {
        // Geen usable verifier (ontbrekend/corrupt): weigeren, nooit toelaten,
        // en geen pogingteller ophogen.
        if (verifier is null || !verifier.IsUsable)
            return new(ServicePinResult.NotConfigured, state, 0, TimeSpan.Zero,
                "Er is nog geen servicecode ingesteld voor deze booth.");
        // Checked before the PIN, so even the correct code is refused while locked. An expired
        // lock falls through and is overwritten below.
        if (state.LockedUntil is { } until && now < until)
            return new(ServicePinResult.Locked, state, 0, until - now,
                "Te veel foute pogingen; de servicecode is tijdelijk geblokkeerd.");

        if (Matches(verifier, pin))
            return new(ServicePinResult.Ok, ServicePinAttemptState.Fresh, MaxAttempts,
                TimeSpan.Zero, Reason: null);

        // A negative stored count is clamped to 0. Example: 3 earlier fails give 4, WrongPin with
        // 1 left; 4 earlier fails give 5, Locked for 15 min.
        var failed = Math.Max(0, state.FailedAttempts) + 1;
        return failed >= MaxAttempts
            ? new(ServicePinResult.Locked,
                new ServicePinAttemptState(0, now + Lockout), 0, Lockout,
                "Te veel foute pogingen; de servicecode is tijdelijk geblokkeerd.")
            : new(ServicePinResult.WrongPin, new ServicePinAttemptState(failed, null),
                MaxAttempts - failed, TimeSpan.Zero, "Onjuiste servicecode.");
    }

    // Sessie nog geldig bij aanraking op `now`? Idle‑grens SessionIdle.
    public static bool SessionActive(DateTimeOffset? lastActivity, DateTimeOffset now)
        => lastActivity is { } at && now - at <= SessionIdle;
}

// PIN-invoerstate voor het Servicemenu-pinscherm. Pure Core.
//
// Submit is UITSLUITEND PIN-gestuurd: er is géén verzoek met lege invoer.
// Submit vuurt alleen met ≥1 ingetypt cijfer. Geen ingetypte PIN = geen verzoek,
// geen pogingteller, geen lockout.
public sealed class ServicePinKeypad
{
    public const int MaxLength = 12;
    private readonly StringBuilder _digits = new();

    /// <summary>
    /// Only the length shows, never the digits.
    /// </summary>
    public string Mask => new('●', _digits.Length);
    public int Length => _digits.Length;
    public string Status { get; private set; } = "Voer de servicecode in.";
    public bool Verifying { get; private set; }
    public bool Blocked { get; private set; }
    public bool StatusIsError { get; private set; }
    public bool CanSubmit => !Verifying && !Blocked && _digits.Length >= 1;
    public bool CanEdit => !Verifying;

    // Tippen van een cijfer zet de invoer; géén submit hier.
    public bool Press(char c)
    {
        // Non-digits and a 13th digit are ignored and return false.
        if (!CanEdit || c is < '0' or > '9' || _digits.Length >= MaxLength) return false;
        _digits.Append(c);
        // Typing clears an error message, but a blocked message stays visible.
        if (StatusIsError && !Blocked) { Status = "Voer de servicecode in."; StatusIsError = false; }
        return true;
    }

    public bool Backspace()
    {
        if (!CanEdit || _digits.Length == 0) return false;
        _digits.Length--;
        return true;
    }

    public bool ClearAll()
    {
        if (!CanEdit || _digits.Length == 0) return false;
        _digits.Clear();
        return true;
    }

    // Submit levert de code en wist het invoerveld (één keer indienen).
    // NOOIT met lege invoer: CanSubmit blokkeert; null = geen verzoek.
    public string? BeginSubmit()
    {
        if (!CanSubmit) return null;
        var code = _digits.ToString();
        // The field is cleared before the result arrives, so each retry has to be typed again.
        _digits.Clear();
        Verifying = true;
        Status = "Servicecode controleren…";
        StatusIsError = false;
        return code;
    }

    // Verwerk de uitslag. True = ontgrendelen (bij Ok). False = invoerveld klaar
    // voor een nieuwe poging, tenzij de invoer geblokkeerd is.
    // `Verifying` gaat ALTIJD weer uit (ook bij NotConfigured).
    public bool EndSubmit(ServicePinOutcome outcome)
    {
        Verifying = false;
        switch (outcome.Result)
        {
            case ServicePinResult.Ok:
                Status = "Servicemenu wordt geopend.";
                StatusIsError = false;
                return true;
            case ServicePinResult.NotConfigured:
                Blocked = true; // invoer uitschakelen
                Status = outcome.Reason
                    ?? (outcome.Cause is { } nc
                        ? ServicePinRefresh.CauseText(nc)
                        : "Servicecode niet beschikbaar.");
                break;
            case ServicePinResult.Locked:
                // Resterende wachttijd in hele minuten, minimaal 1.
                Blocked = true; // invoer uitschakelen
                // Rounded up so the wait is never understated: 14 min 1 s shows 15, and 0 s still
                // shows 1.
                var minutes = Math.Max(1, (int)Math.Ceiling(outcome.RetryAfter.TotalMinutes));
                Status = outcome.Reason ?? $"Te veel foute pogingen. Probeer het over {minutes} min opnieuw.";
                break;
            default: // WrongPin
                Status = outcome.Reason
                    ?? (outcome.AttemptsLeft > 0
                        ? $"Onjuiste servicecode. Nog {outcome.AttemptsLeft} poging(en)."
                        : "Onjuiste servicecode.");
                break;
        }
        // Every non-Ok result leaves an error message.
        StatusIsError = true;
        return false;
    }

    // Infra-fout/time-out: invoer wordt weer vrij en de melding wordt getoond.
    public void FailSubmit(string message)
    {
        // Blocked and the typed digits are left as they are.
        Verifying = false;
        Status = message;
        StatusIsError = true;
    }

    public void Reset()
    {
        _digits.Clear();
        Verifying = false;
    }
}

// Weigerreden voor de PIN-prompt; null = toegestaan.
public static class ServicePinPromptPolicy
{
    public static string? RefuseReason(
        ServiceMenuGrant? grant, bool promptCancelled, CydaTro.Core.Config.ConfigApplyGate gate)
    {
        // The first matching check wins, so a missing grant is reported before a cancel or a busy
        // booth.
        if (grant is null) return "not_verified";
        if (promptCancelled) return "cancelled";
        if (gate.GuestSessionActive) return "guest_session";
        if (gate.PaymentPending) return "payment";
        if (gate.NativeWorkBusy) return "owned_work";
        return null;
    }
}
