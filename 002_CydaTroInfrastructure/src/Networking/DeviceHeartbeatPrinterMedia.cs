using System.Text.Json.Serialization;
using CydaTro.Core.Printing;

namespace CydaTro.Infrastructure.Networking;

/// <summary>
/// Per-printer vendor-interface media observation shipped on a device
/// heartbeat (model/remaining/unit/format/state, plus the reason the count
/// is absent) — a pure projection of a PrinterMediaReading.
/// </summary>
public sealed record DeviceHeartbeatPrinterMedia
{
    /// <summary>
    /// Queue, State, Source and ReadAt are required, so every observation names its printer,
    /// outcome and time even when the count is absent.
    /// </summary>
    [JsonPropertyName("queue")] public required string Queue { get; init; }
    /// <summary>read | vendor_interface_unavailable | unsupported_model | read_failed | deferred_print_active.</summary>
    [JsonPropertyName("state")] public required string State { get; init; }
    [JsonPropertyName("model")] public string? Model { get; init; }
    /// <summary>Only on a completed read — an absent-reason observation carries no count.</summary>
    [JsonPropertyName("remaining")] public int? Remaining { get; init; }
    /// <summary>Only on a completed read.</summary>
    [JsonPropertyName("unit")] public string? Unit { get; init; }
    [JsonPropertyName("format")] public string? Format { get; init; }
    [JsonPropertyName("source")] public required string Source { get; init; }
    /// <summary>Sanitized printer serial.</summary>
    [JsonPropertyName("serial")] public string? Serial { get; init; }
    [JsonPropertyName("read_at")] public required DateTimeOffset ReadAt { get; init; }
    [JsonPropertyName("raw_code")] public string? RawCode { get; init; }
    [JsonPropertyName("reason")] public string? Reason { get; init; }
    [JsonPropertyName("driver")] public string? Driver { get; init; }
    [JsonPropertyName("port")] public string? Port { get; init; }

    /// <summary>Wire name for a state; any unmapped state is reported as read_failed.</summary>
    public static string WireState(PrinterMediaState s) => s switch
    {
        PrinterMediaState.Read => "read",
        PrinterMediaState.VendorInterfaceUnavailable => "vendor_interface_unavailable",
        PrinterMediaState.UnsupportedModel => "unsupported_model",
        PrinterMediaState.DeferredPrintActive => "deferred_print_active",
        _ => "read_failed",
    };

    /// <summary>
    /// Builds the wire payload from the printing layer's reading: count and
    /// unit are carried only on Read; all other fields are copied as they are.
    /// </summary>
    public static DeviceHeartbeatPrinterMedia? From(PrinterMediaReading? m)
    {
        // A missing reading maps to a null payload, which is how the device record reports a tick
        // that collected no media.
        if (m is null)
        {
            return null;
        }

        // Remaining and Unit depend on the reading's own state, so a count left on a non-Read
        // reading never reaches the wire. WireState folds any state without its own arm, including
        // one added later, into read_failed.
        return new DeviceHeartbeatPrinterMedia
        {
            Queue = m.Queue,
            State = DeviceHeartbeatPrinterMedia.WireState(m.State),
            Model = m.ModelId,
            Remaining = m.State == PrinterMediaState.Read ? m.Remaining : null,
            Unit = m.State == PrinterMediaState.Read ? m.Unit : null,
            Format = m.MediaFormat,
            Source = m.Source,
            Serial = m.Serial,
            ReadAt = m.ReadAtUtc,
            RawCode = m.RawCode,
            Reason = m.Reason,
            Driver = m.Driver,
            Port = m.Port,
        };
    }
}
