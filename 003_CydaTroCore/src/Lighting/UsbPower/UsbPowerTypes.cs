namespace CydaTro.Core.Lighting.UsbPower;

/// <summary>The `usb_power` stanza of the lighting config.</summary>
public sealed record UsbPowerSettings(bool Enabled, string Model, string? Serial)
{
    public const string SupportedModel = "ykush_xs";

    public static readonly UsbPowerSettings Off = new(false, SupportedModel, null);

    /// <summary>Short machine code for a config that cannot address a switch; null when it can.</summary>
    public string? Problem =>
        Model != SupportedModel ? "unsupported_model"
        : !YkushXsProtocol.ValidSerial(Serial) ? "serial_missing"
        : null;
}

public enum UsbPowerHealth { Disabled, Misconfigured, Fault, Unknown, On, Off }

/// <summary>What the switch last confirmed; ConfirmedOn is null while unknown.</summary>
public sealed record UsbPowerStatus(
    UsbPowerHealth Health,
    bool? ConfirmedOn,
    string? LastError,
    DateTimeOffset? LastConfirmedAt);

/// <summary>One HID report out, one report back.</summary>
public interface IUsbPowerTransport : IAsyncDisposable
{
    Task<byte[]> ExchangeAsync(byte[] report, CancellationToken ct);
}

/// <summary>
/// YKUSH XS HID reports: 65 bytes, report id 0 first, the command byte after it. A reply starts
/// with the report id too; byte 1 is 0x01 for an accepted command, and a status reply carries the
/// port state in byte 2 (0x11 on, 0x01 off).
/// </summary>
public static class YkushXsProtocol
{
    public const int ReportLength = 65;
    private const byte Accepted = 0x01;
    private const byte PortOn = 0x11;
    private const byte PortOff = 0x01;

    /// <summary>The serial the switch reports over USB: 1–32 ASCII letters or digits.</summary>
    public static bool ValidSerial(string? serial) =>
        serial is { Length: > 0 and <= 32 } && serial.All(char.IsAsciiLetterOrDigit);

    public static byte[] BuildReport(byte command)
    {
        var report = new byte[ReportLength];
        report[1] = command;
        return report;
    }

    public static bool IsAck(byte[]? reply) => reply is { Length: >= 2 } && reply[1] == Accepted;

    /// <summary>True on, false off, null for any other reply.</summary>
    public static bool? ParseStatus(byte[]? reply) =>
        !IsAck(reply) || reply!.Length < 3 ? null
        : reply[2] == PortOn ? true
        : reply[2] == PortOff ? false
        : null;
}
