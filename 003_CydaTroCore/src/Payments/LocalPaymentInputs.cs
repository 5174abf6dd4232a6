namespace CydaTro.Core.Payments;

/// <summary>
/// Truth this station can prove about its own payment inputs. These inform the
/// local gate and the guest surface; the authoritative checkout request is still
/// re-validated by the Platform.
/// </summary>
public static class LocalPaymentInputs
{
    /// <summary>
    /// Whether the configured input can currently supply pulses. Serial needs the
    /// bridge connected; HID needs the listener connected and the route onto the
    /// selected path active.
    /// </summary>
    public static bool PaymentInputOnline(
        PaymentConnection connection,
        bool serialBridgeConnected,
        bool hidListenerConnected,
        bool hidRouteActive)
    {
        // Any connection value other than Serial or Hid counts as offline.
        return connection switch
        {
            PaymentConnection.Serial => serialBridgeConnected,
            PaymentConnection.Hid => hidListenerConnected && hidRouteActive,
            _ => false,
        };
    }

    // ---- synchronized local configuration -------------------------------

    /// <summary>
    /// How stale a successful Platform read of the payment configuration may be
    /// and still count as fresh. Twice the requested heartbeat plus a fixed
    /// allowance, so two consecutive missed polls never look authoritative.
    /// </summary>
    public static TimeSpan ConfigAgreementMaxAge(int heartbeatSeconds)
    {
        // The heartbeat is clamped to 10–300 s first. For example, 60 gives 150 s, 5 is clamped to
        // 10 and gives 50 s, and 1000 is clamped to 300 and gives 630 s.
        return TimeSpan.FromSeconds((Math.Clamp(heartbeatSeconds, 10, 300) * 2) + 30);
    }

    /// <summary>
    /// Age of the synchronized configuration, or <see langword="null"/> when it
    /// was never read from the Platform or its timestamp lies in the future.
    /// </summary>
    public static TimeSpan? ConfirmationAge(DateTimeOffset? confirmedAtUtc, DateTimeOffset nowUtc)
    {
        if (confirmedAtUtc is not { } at)
        {
            return null;
        }

        var age = nowUtc - at;
        // A timestamp in the future is treated as never confirmed rather than as age zero, so a
        // clock jump cannot make the configuration look fresh.
        return age < TimeSpan.Zero ? null : age;
    }

    /// <summary>
    /// Whether the local copy still agrees with the Platform. It must have come
    /// from a read and that read must still be young enough.
    /// </summary>
    public static bool ConfigAgrees(bool fromServer, DateTimeOffset? confirmedAtUtc, int heartbeatSeconds, DateTimeOffset nowUtc)
    {
        // A missing or future confirmation time fails agreement even when the copy came from the
        // server.
        return fromServer
            && ConfirmationAge(confirmedAtUtc, nowUtc) is { } age
            && age <= ConfigAgreementMaxAge(heartbeatSeconds);
    }
}
