namespace CydaTro.Core.Runtime;

/// <summary>
/// Which optional <c>#serviceMenu</c> sections a booth's own configuration can use.
/// Hide-the-garbage contract: a section this booth cannot add, set or delete is NOT
/// ROUTED — no control, no upload field, no mutating handler — not "greyed out".
/// </summary>
/// <remarks>
/// Pure and host-agnostic so the gating can be pinned WITHOUT a WinForms host, and a test
/// can exercise every configuration.
/// <para><b>The menu and the payment preference are two different switches.</b> A booth can
/// legitimately route BCS to cash and Nayax to card, and the menu must still expose its cash
/// controls in that case - <see cref="AdminConfigKeys.PaymentCashInterface2Enabled"/> is
/// deliberately outside the routing ladder for exactly this reason.</para>
/// <para><b>Cash interface 2 must not depend on cash being ROUTED.</b> While the second
/// interface is UNPLUGGED it is unroutable, so the operator could otherwise never name the
/// wrong lane in the one menu built to name it.</para>
/// </remarks>
public static class ServiceMenuVisibility
{
    /// <param name="paymentProvider">Routed provider (<c>payment.provider</c>, the resolver's canonical form).</param>
    /// <param name="paymentConnection">Nayax link channel (<c>payment.nayax.connection</c>).</param>
    /// <param name="cashInterface2Enabled">
    /// The shell's <c>service.cashInterface2Enabled</c> value, NOT a routing predicate: the
    /// operator must be able to name the second interface while it is unplugged or occupied,
    /// because that is precisely when the setting has to be corrected.
    /// </param>
    /// <param name="lightingEnabled">The booth's attended-lighting switch (<c>lighting.enabled</c>).</param>
    /// <param name="lightingProviderBle">
    /// Whether the canonical lighting provider is BLE. Resolver <i>spelling</i>, never the
    /// legacy alias.
    /// </param>
    public static Sections Resolve(
        string? paymentProvider,
        string? paymentConnection,
        bool cashInterface2Enabled,
        bool lightingEnabled,
        bool lightingProviderBle)
    {
        // Nayax is only offered when it is the routed provider, its link channel is one of
        // the two known values and the second cash interface is not claimed. An unknown
        // connection value stays unroutable rather than being treated as pulse.
        var nayaxConnection = string.Equals(paymentConnection, "pulse", StringComparison.Ordinal)
                           || string.Equals(paymentConnection, "api", StringComparison.Ordinal);
        // The comparisons are ordinal and case-sensitive, so only lowercase "nayax", "pulse" and
        // "api" count. A null provider or connection always leaves the section hidden. Enabling
        // cash interface 2 hides the Nayax bridge even when Nayax is the routed provider, because
        // both claim the same slot.
        var nayaxDead = !string.Equals(paymentProvider, "nayax", StringComparison.Ordinal)
                     || !nayaxConnection
                     || cashInterface2Enabled;

        // The argument order follows the record's menu order. CashInterface2 is taken straight
        // from the switch, independent of any payment routing, so the operator can still reach it
        // while that interface is unroutable.
        return new Sections(
            NayaxBridge: !nayaxDead,
            CashInterface2: cashInterface2Enabled,
            // When the lighting switch is off the provider value is not resolved, so the
            // section must not offer Bluetooth.
            BluetoothLamps: lightingEnabled && lightingProviderBle,
            LedTest: lightingEnabled);
    }

    /// <summary>The optional sections, in menu order.</summary>
    public sealed record Sections(
        bool NayaxBridge,
        bool CashInterface2,
        bool BluetoothLamps,
        bool LedTest);
}
