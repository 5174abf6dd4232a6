using System.Text.Json;

namespace CydaTro.Core.Cameras;

/// <summary>Eén berichtregel naar digiCamControl; geeft het antwoord terug of gooit
/// (TimeoutException bij een verlopen <paramref name="timeout"/>).</summary>
public interface IDccTransport
{
    Task<string> SendAsync(string message, TimeSpan timeout, CancellationToken ct);
}

/// <summary>De bestandskant van een DCC-opname.</summary>
public interface IDccFiles
{
    long? Length(string path);
    bool CanOpenExclusive(string path);
}

public enum DccResponseKind { Ok, Error, Malformed }

/// <summary>Een geparst DCC-antwoord; <see cref="Value"/> is de JSON-waarde van een OK-antwoord.</summary>
public sealed record DccResponse(DccResponseKind Kind, string? Message, JsonElement? Value)
{
    public bool IsOk => Kind == DccResponseKind.Ok;

    /// <summary>Een JSON-tekst als tekst; elke andere waarde als zijn ruwe JSON.</summary>
    public string? AsString() => Value is not { } v ? null
        : v.ValueKind == JsonValueKind.String ? v.GetString() : v.GetRawText();

    public IReadOnlyList<string> AsStringArray() => Value is { ValueKind: JsonValueKind.Array } v
        ? v.EnumerateArray().Select(e => e.ValueKind == JsonValueKind.String ? e.GetString() ?? "" : e.GetRawText()).ToList()
        : Array.Empty<string>();
}

/// <summary>
/// De berichtregels van DCCPipe: ';'-gescheiden <c>sleutel:waarde</c>-paren achter een
/// leidende ':' (bijv. <c>:;request:session</c>). Een waarde loopt tot de volgende ';', dus
/// een pad of serienummer mag geen ';' of regeleinde bevatten; alleen <c>value</c> staat
/// achteraan en loopt tot het regeleinde.
/// </summary>
public static class DccProtocol
{
    /// <summary>Een <c>dcc</c>-opdracht, bijv. <c>get camera</c> of <c>capture C:\map\stam</c>.</summary>
    public static string Dcc(string param) => ":;command:dcc;param:" + param;

    /// <summary>Een losse opdracht voor één camera (serienummer als parameter).</summary>
    public static string Command(string name, string serial) => ":;command:" + name + ";param:" + serial;

    /// <summary>Sleutel/waarde-paren van een antwoordregel; null zonder enig paar.</summary>
    public static IReadOnlyDictionary<string, string>? ParseMap(string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw)) return null;
        var map = new Dictionary<string, string>(StringComparer.Ordinal);
        var line = raw.Trim();
        for (var start = 0; start < line.Length;)
        {
            var end = line.IndexOf(';', start);
            var part = line[start..(end < 0 ? line.Length : end)];
            var colon = part.IndexOf(':');
            var key = colon > 0 ? part[..colon].Trim() : "";
            // "value" is the last pair and runs to the end, so a JSON value may hold ';'.
            if (key == "value") { map[key] = line[(start + colon + 1)..].Trim(); break; }
            if (key.Length > 0) map[key] = part[(colon + 1)..].Trim();
            if (end < 0) break;
            start = end + 1;
        }
        return map.Count == 0 ? null : map;
    }

    /// <summary>
    /// Antwoord op een <c>dcc</c>-opdracht: <c>response:ok</c> met een optionele JSON-<c>value</c>,
    /// of <c>response:error</c> met <c>message</c>. Al het andere is Malformed.
    /// </summary>
    public static DccResponse ParseDcc(string? raw)
    {
        var map = ParseMap(raw);
        var response = map?.GetValueOrDefault("response");
        if (response == "error")
            return new(DccResponseKind.Error, map!.GetValueOrDefault("message") ?? "onbekende fout", null);
        if (response != "ok")
            return new(DccResponseKind.Malformed, raw, null);
        return map!.TryGetValue("value", out var value)
            ? new(DccResponseKind.Ok, null, ParseValue(value))
            : new(DccResponseKind.Ok, null, null);
    }

    /// <summary>Bevestiging van een losse opdracht: dezelfde vorm als een dcc-antwoord.</summary>
    public static DccResponse ParseAck(string? raw) => ParseDcc(raw);

    /// <summary>
    /// Antwoord op <c>request:cameras</c>: <c>response:cameras;value:[{"serial":..,"model":..,"name":..}]</c>.
    /// Een ander antwoord gooit een FormatException.
    /// </summary>
    public static IReadOnlyList<DccCameraEntry> ParseCameras(string? raw)
    {
        var map = ParseMap(raw);
        if (map?.GetValueOrDefault("response") != "cameras" || !map.TryGetValue("value", out var value)
            || ParseValue(value) is not { ValueKind: JsonValueKind.Array } list)
            throw new FormatException("onverwacht antwoord op request:cameras");
        return list.EnumerateArray()
            .Where(e => e.ValueKind == JsonValueKind.Object)
            .Select(e => new DccCameraEntry(Field(e, "serial"), Field(e, "model"), Field(e, "name")))
            .ToList();
    }

    /// <summary>Een serienummer dat veilig in een opdrachtregel past: 1–64 ASCII-letters, cijfers, '-', '_' of '.'.</summary>
    public static bool IsSafeSerial(string? serial) =>
        serial is { Length: > 0 and <= 64 } && serial.All(c => char.IsAsciiLetterOrDigit(c) || c is '-' or '_' or '.');

    /// <summary>'set camera' kiest alleen een numeriek serienummer exact.</summary>
    public static bool IsDccSelectableSerial(string? serial) =>
        IsSafeSerial(serial) && serial!.All(char.IsAsciiDigit);

    /// <summary>Een waarde die geen geldige JSON is, geldt als tekst.</summary>
    private static JsonElement ParseValue(string value)
    {
        try
        {
            using var doc = JsonDocument.Parse(value);
            return doc.RootElement.Clone();
        }
        catch (JsonException)
        {
            return JsonSerializer.SerializeToElement(value);
        }
    }

    private static string Field(JsonElement e, string name) =>
        e.TryGetProperty(name, out var p) && p.ValueKind == JsonValueKind.String ? p.GetString() ?? "" : "";
}
