/*
 * Turns an optional JSON object into a payment-terminal config, checking it and putting the first
 * failed check's code in Problem rather than throwing. The parser reads each key and falls back to
 * the record's defaults when a key is missing or has the wrong JSON kind. It then runs its checks
 * in a fixed order, and Enabled comes out true only when the JSON says enabled and every check
 * passes.
 */
using System.Text.Json;
using CydaTro.Core.Lighting; // IsComPort

namespace CydaTro.Core.Payments;

/// <summary>
/// Integrated payment terminal. Default OFF — with no block, payments stay
/// unconfigured. Booth.json is untrusted UI input, so this re-validates
/// (host/port/serial/price) like every other admin block.
/// </summary>
public sealed record PayterConfig
{
    public bool Enabled { get; init; }
    /// <summary>"tcp" (PSP over COM-to-TCP: host:port) or "serial" (com_port direct).</summary>
    public string Transport { get; init; } = "tcp";
    public string? Host { get; init; }
    public int Port { get; init; } = 3201;
    public string? SerialPort { get; init; }
    public int BaudRate { get; init; } = 57600;
    public int PriceCents { get; init; } // per print; must be > 0 to be enabled
    public string Currency { get; init; } = "EUR";
    public int SessionTimeoutSeconds { get; init; } = 300;
    public string? TerminalId { get; init; }

    /// <summary>
    /// Null means the config is usable; otherwise it holds a short code such as "disabled" or
    /// "price_invalid".
    /// </summary>
    public string? Problem { get; init; }
}

public static class PayterConfigParser
{
    public static PayterConfig Parse(JsonElement? element, string boothCurrency = "EUR")
    {
        // A missing value, or a non-object such as an array, gives "not_configured" with Enabled
        // left false.
        if (element is not { ValueKind: JsonValueKind.Object } e)
            return new PayterConfig { Problem = "not_configured" };

        string? S(string k) => e.TryGetProperty(k, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;
        // Numbers that are not whole or do not fit in an int, such as 3.5 or 1e12, fall back to
        // the default d.
        int I(string k, int d) => e.TryGetProperty(k, out var v) && v.ValueKind == JsonValueKind.Number && v.TryGetInt32(out var n) ? n : d;

        var transport = S("transport") ?? "tcp";
        var cfg = new PayterConfig
        {
            Transport = transport,
            Host = S("host")?.Trim(),
            Port = I("port", 3201),
            SerialPort = S("serial_port"),
            BaudRate = I("baud_rate", 57600),
            PriceCents = I("price_cents", 0),
            Currency = (S("currency") ?? "EUR").ToUpperInvariant(),
            SessionTimeoutSeconds = I("session_timeout_seconds", 300),
            TerminalId = S("terminal_id"),
        };

        // Only a JSON true enables; the string "true" or the number 1 leaves the config disabled.
        var enabled = e.TryGetProperty("enabled", out var g) && g.ValueKind == JsonValueKind.True;
        string? problem = null;
        // Only the first failing check is reported, so a disabled block with a bad price still
        // reports "disabled". An unknown transport such as "usb" gets past both transport checks
        // and lands on "transport_unknown".
        if (!enabled) problem = "disabled";
        else if (transport == "tcp" && (string.IsNullOrWhiteSpace(cfg.Host) || cfg.Host.Length > 253 || cfg.Port is < 1 or > 65535))
            problem = "tcp_host_or_port_invalid";
        else if (transport == "serial" && !LightingValidation.IsComPort(cfg.SerialPort))
            problem = "serial_port_invalid";
        else if (transport is not ("tcp" or "serial"))
            problem = "transport_unknown";
        else if (cfg.BaudRate is < 1200 or > 921600)
            problem = "baud_rate_invalid";
        else if (cfg.PriceCents is < 1 or > 100000)
            problem = "price_invalid";
        else if (cfg.Currency != boothCurrency.ToUpperInvariant())
            problem = "currency_mismatch";
        else if (cfg.SessionTimeoutSeconds is < 60 or > 3600)
            problem = "session_timeout_invalid";

        // The currency check upper-cases both sides, so "eur" matches a booth set to "EUR".
        return cfg with { Enabled = problem is null, Problem = problem };
    }
}
