/*
 * Talks to an OpenRGB SDK server over an injected connection, either to check that a usable
 * controller exists or to set one colour on its LEDs. Every probe and every write attempt opens
 * its own connection. On that connection it runs a handshake (protocol version, server name,
 * client name, controller count and ids), reads each controller's data, and then calls Resolve to
 * pick a target. Resolve uses a configured key, then a stored binding, then a cached key, with the
 * device index as the fallback. Writes send a custom-mode packet, then an LED update, then wait
 * for an acknowledgement tied to the same device. Protocol, parsing and connection failures all
 * come back as a failed LightResult with a message instead of being thrown, while cancellation
 * through the caller's token still propagates.
 */
using System.Buffers.Binary;
using System.Text;

namespace CydaTro.Core.Lighting;

/// <summary>OpenRGB via zijn SDK-server. TORRINIA geeft uitsluitend terug wat OpenRGB bevestigt: de
/// gekozen controller, het aantal LEDs, de modus en de bevestiging van de schrijfopdracht.
/// Niet "LED bewezen".</summary>
public sealed class OpenRgbAdapter : ILightAdapter
{
    /// <summary>
    /// Result of HandshakeAsync: ControllerIds is filled only when the negotiated protocol reaches
    /// 6, otherwise it stays empty while Count still holds the number the server reported.
    /// </summary>
    public sealed record Session(uint Protocol, string? ServerName, uint Count, IReadOnlyList<uint> ControllerIds);

    /// <summary>
    /// Leds is the number of LEDs actually written: the configured count when it is positive,
    /// otherwise the controller's full count.
    /// </summary>
    public sealed record Target(OpenRgbControllerInfo Controller, OpenRgbMode Mode, int Leds);

    /// <summary>
    /// Invoked once per probe and once per write attempt, and each connection is disposed when that
    /// attempt ends, so nothing is carried between calls on the wire.
    /// </summary>
    private readonly Func<CancellationToken, Task<IOpenRgbConnection>> _connect;
    /// <summary>
    /// Passed with the key to OpenRgbSelection.Select and quoted in the message when no controller
    /// matches.
    /// </summary>
    private readonly int _deviceIndex;
    /// <summary>
    /// Zero or less means all of the controller's LEDs; a value above the controller's count makes
    /// Resolve fail.
    /// </summary>
    private readonly int _ledCount;
    private readonly string? _controllerKey;
    private readonly OpenRgbBindingStore? _bindingStore;

    public OpenRgbAdapter(
        Func<CancellationToken, Task<IOpenRgbConnection>> connect,
        int deviceIndex,
        int ledCount,
        string? controllerKey = null,
        OpenRgbBindingStore? bindingStore = null)
    {
        _connect = connect;
        _deviceIndex = deviceIndex;
        _ledCount = ledCount;
        _controllerKey = controllerKey;
        _bindingStore = bindingStore;
    }

    /// <summary>
    /// Set at most once, through CompareExchange, after a selection by number has proven to give a
    /// unique identity, and read with Volatile.Read so that concurrent calls reuse the first key
    /// stored.
    /// </summary>
    private string? _resolvedLegacyKey;

    public LightProviderKind Kind => LightProviderKind.OpenRgbSdk;

    public const uint RequestControllerCount = 0;
    public const uint RequestControllerData = 1;
    /// <summary>
    /// Limits a single controller-data reply, which is larger than the 64 KiB allowed for other
    /// replies.
    /// </summary>
    public const int MaxControllerDataBytes = 4 * 1024 * 1024;
    public const int MaxControllers = 64;

    /// <summary>Kale OpenRGB-bevestiging: toegepast op een controller, niet door een camera bewezen.</summary>
    public const string AcceptedEvidence =
        "Aanvaard door OpenRGB (SDK-bevestiging); de LED zelf is niet gemeten.";

    public const uint Ack = 10;
    public const uint RequestProtocolVersion = 40;
    public const uint SetClientName = 50;
    public const uint SetServerName = 51;
    public const uint UpdateLeds = 1050;
    public const uint SetCustomMode = 1100;
    public const uint ClientProtocolVersion = 6;
    public const int MaxReplyBytes = 64 * 1024;
    /// <summary>
    /// Frames a packet as a 16-byte header followed by the data: the ASCII "ORGB", then the device
    /// index, packet id and data length as little-endian u32. For example, 4 data bytes give a
    /// 20-byte packet with 4 at offset 12.
    /// </summary>
    public static byte[] Packet(uint deviceIndex, uint packetId, ReadOnlySpan<byte> data)
    {
        var packet = new byte[16 + data.Length];
        Encoding.ASCII.GetBytes("ORGB").CopyTo(packet, 0);
        BinaryPrimitives.WriteUInt32LittleEndian(packet.AsSpan(4), deviceIndex);
        BinaryPrimitives.WriteUInt32LittleEndian(packet.AsSpan(8), packetId);
        BinaryPrimitives.WriteUInt32LittleEndian(packet.AsSpan(12), (uint)data.Length);
        data.CopyTo(packet.AsSpan(16));
        return packet;
    }

    public static byte[] U32(uint v)
    {
        var b = new byte[4];
        BinaryPrimitives.WriteUInt32LittleEndian(b, v);
        return b;
    }

    /// <summary>SDK-payload v5+: u32 len, u16 aantal, daarna RGBX per LED.</summary>
    public static byte[] UpdateLedsPayload(Rgb color, int count)
    {
        // The length counts its own 4-byte field as well as the 2-byte count and 4 bytes per LED;
        // count 2 gives 4 + 2 + 8 = 14.
        var length = 6 + 4 * count;
        var payload = new byte[length];
        BinaryPrimitives.WriteUInt32LittleEndian(payload, (uint)length);
        BinaryPrimitives.WriteUInt16LittleEndian(payload.AsSpan(4), (ushort)count);
        for (var i = 0; i < count; i++)
        {
            var p = 6 + i * 4;
            payload[p] = color.R;
            payload[p + 1] = color.G;
            payload[p + 2] = color.B;
            // The fourth byte of each LED is written as zero.
            payload[p + 3] = 0;
        }

        return payload;
    }

    /// <summary>
    /// Reads the fixed header, rejects it unless it starts with "ORGB", and only then trusts the
    /// declared size, which must not exceed maxBytes, so the body allocation is bounded before
    /// anything is read.
    /// </summary>
    private static async Task<(uint DeviceIndex, uint PacketId, byte[] Data)> ReadPacketAsync(IOpenRgbConnection c, CancellationToken ct, int maxBytes = MaxReplyBytes)
    {
        var header = new byte[16];
        await c.ReadExactAsync(header, ct);
        if (Encoding.ASCII.GetString(header, 0, 4) != "ORGB")
        {
            throw new InvalidDataException("geen OpenRGB SDK");
        }

        var size = BinaryPrimitives.ReadUInt32LittleEndian(header.AsSpan(12));
        if (size > maxBytes)
        {
            throw new InvalidDataException("antwoord te groot");
        }

        var body = new byte[size];
        // A zero-length body needs no read and returns an empty array.
        if (size > 0)
        {
            await c.ReadExactAsync(body, ct);
        }

        return (BinaryPrimitives.ReadUInt32LittleEndian(header.AsSpan(4)),
            BinaryPrimitives.ReadUInt32LittleEndian(header.AsSpan(8)), body);
    }

    /// <summary>
    /// Discards up to 32 packets whose id differs or whose match predicate (device index, data)
    /// rejects them, and throws if none of them fit.
    /// </summary>
    private static async Task<byte[]> ExpectAsync(IOpenRgbConnection c, uint id, CancellationToken ct,
        Func<uint, byte[], bool>? match = null, int maxBytes = MaxReplyBytes)
    {
        // Andere pakketten van de server mogen we overslaan.
        for (var safety = 0; safety < 32; safety++)
        {
            var packet = await ReadPacketAsync(c, ct, maxBytes);
            if (packet.PacketId == id && (match is null || match(packet.DeviceIndex, packet.Data)))
            {
                return packet.Data;
            }
        }

        throw new InvalidDataException($"geen antwoord {id}");
    }

    /// <summary>Het protocol-deel van een verbinding; netwerk- en time-outfouten handelt de aanroeper af.</summary>
    public static async Task<Session> HandshakeAsync(IOpenRgbConnection c, CancellationToken ct)
    {
        // The version request goes to device index 0 and carries the client's version 6 as its
        // data.
        await c.WriteAsync(Packet(0, RequestProtocolVersion, U32(ClientProtocolVersion)), ct);
        var reply = await ExpectAsync(c, RequestProtocolVersion, ct, maxBytes: MaxReplyBytes);
        if (reply.Length < 4)
        {
            throw new InvalidDataException("protocolversie ontbreekt");
        }

        // Lager protocol dan 6 = geen bewijs.
        var protocol = Math.Min(ClientProtocolVersion, BinaryPrimitives.ReadUInt32LittleEndian(reply));
        string? serverName = null;
        // A server-name packet is awaited only once the protocol reaches 6.
        if (protocol >= ClientProtocolVersion)
        {
            var name = await ExpectAsync(c, SetServerName, ct, maxBytes: MaxReplyBytes);
            serverName = Encoding.UTF8.GetString(name).TrimEnd('\0');
        }

        // The client name is sent NUL-terminated and no reply is awaited for it.
        await c.WriteAsync(Packet(0, SetClientName, Encoding.ASCII.GetBytes("CydaTro\0")), ct);
        await c.WriteAsync(Packet(0, RequestControllerCount, ReadOnlySpan<byte>.Empty), ct);
        var countData = await ExpectAsync(c, RequestControllerCount, ct, maxBytes: MaxReplyBytes);
        if (countData.Length < 4)
        {
            throw new InvalidDataException("controlleraantal ontbreekt");
        }

        var count = BinaryPrimitives.ReadUInt32LittleEndian(countData);
        var ids = new List<uint>();
        if (protocol >= ClientProtocolVersion)
        {
            // The check is computed in 64 bits so a huge count from the server cannot wrap; a
            // count of 3 needs at least 16 bytes.
            if (countData.Length < 4L + 4L * count)
            {
                throw new InvalidDataException("controller-ID's ontbreken");
            }

            for (var i = 0; i < count; i++)
            {
                ids.Add(BinaryPrimitives.ReadUInt32LittleEndian(countData.AsSpan(4 + i * 4)));
            }
        }

        return new Session(protocol, serverName, count, ids);
    }

    public static async Task<IReadOnlyList<OpenRgbControllerInfo>> ReadControllersAsync(
        IOpenRgbConnection c, Session s, CancellationToken ct)
    {
        // Requires protocol 6 and at most 64 ids, then requests each controller in turn on the
        // same connection.
        if (s.Protocol < ClientProtocolVersion)
        {
            throw new InvalidDataException("controllerdata vereist SDK-protocol 6");
        }

        if (s.ControllerIds.Count > MaxControllers)
        {
            throw new InvalidDataException("te veel controllers");
        }

        var controllers = new List<OpenRgbControllerInfo>(s.ControllerIds.Count);
        foreach (var id in s.ControllerIds)
        {
            await c.WriteAsync(Packet(id, RequestControllerData, ReadOnlySpan<byte>.Empty), ct);
            // Matching on the device index keeps a reply for another controller from being parsed
            // as this one.
            var payload = await ExpectAsync(c, RequestControllerData,
                ct, (d, _) => d == id, MaxControllerDataBytes);
            controllers.Add(OpenRgbControllerDataParser.Parse(id, payload, s.Protocol));
        }

        return controllers;
    }

    /// <summary>
    /// Returns either a target or a failure message, never both. A protocol below 6 fails before
    /// any controller is looked at, which is why callers can pass an empty list.
    /// </summary>
    public (Target? Target, string? Failure) Resolve(Session s, IReadOnlyList<OpenRgbControllerInfo> all)
    {
        // Schrijven vereist SDK-protocol 6; bij een lager protocol melden we het eerlijk
        // in plaats van te raden.
        if (s.Protocol < ClientProtocolVersion)
        {
            return (null, $"OpenRGB-server spreekt SDK-protocol {s.Protocol} zonder bevestiging; gebruik OpenRGB 1.0 of nieuwer.");
        }

        // Key precedence: the constructor's key, then the binding store, then the key cached by an
        // earlier call; null means selection by number alone.
        var key = _controllerKey ?? _bindingStore?.Load() ?? Volatile.Read(ref _resolvedLegacyKey);
        var (found, failure) = OpenRgbSelection.Select(all, key, _deviceIndex);
        // A controller found by number is only kept after its identity key, selected again on its
        // own, yields a controller; if it does not, the same ambiguity message as for a duplicate
        // identity is returned.
        if (found is not null && key is null)
        {
            // Migratie: een keuze op nummer wordt vastgelegd als identiteit, maar alleen
            // als die identiteit opnieuw eenduidig dezelfde controller oplevert.
            var stable = OpenRgbSelection.Select(all, found.Identity.Key, _deviceIndex).Item1 is not null;
            if (!stable)
            {
                return (null, "Twee controllers hebben dezelfde identiteit; TORRINIA kiest niet op de gok.");
            }

            // Binds and caches the new key, then re-selects with whichever key won the cache, so
            // concurrent first calls end up on the same key.
            _bindingStore?.Bind(found.Identity.Key);
            Interlocked.CompareExchange(ref _resolvedLegacyKey, found.Identity.Key, null);
            (found, failure) = OpenRgbSelection.Select(all, Volatile.Read(ref _resolvedLegacyKey), _deviceIndex);
        }
        if (found is null)
        {
            // Any failure other than NotFound or Ambiguous is reported as an index that is out of
            // range, quoting the controller count.
            var message = failure switch
            {
                OpenRgbSelectionError.NotFound => "De gekozen controller is niet (meer) gevonden in OpenRGB. Kies hem opnieuw in Beheer.",
                OpenRgbSelectionError.Ambiguous => "Twee controllers hebben dezelfde identiteit; TORRINIA kiest niet op de gok.",
                _ => $"OpenRGB kent {all.Count} controller(s); gekozen nummer {_deviceIndex} bestaat niet.",
            };
            return (null, message);
        }

        // A controller reporting no LEDs is rejected before its modes are examined.
        if (found.LedCount <= 0)
        {
            return (null, $"{found.Identity.Name}: OpenRGB meldt geen LEDs.");
        }

        // Kleuren per LED vereisen een directe modus; zonder zou de schrijfopdracht niets zichtbaars geven.
        var mode = found.DirectMode;
        if (mode is null)
        {
            return (null, $"{found.Identity.Name}: geen directe (per-LED) modus in OpenRGB.");
        }
        // For example, 10 configured LEDs against a controller with 8 fails here.
        if (_ledCount > found.LedCount)
        {
            return (null, $"Ingesteld aantal LEDs ({_ledCount}) is meer dan {found.Identity.Name} heeft ({found.LedCount}).");
        }

        // With _ledCount 0 and a controller with 8 LEDs, the target writes 8.
        return (new Target(found, mode, _ledCount > 0 ? _ledCount : found.LedCount), null);
    }

    /// <summary>
    /// Runs the same connection, handshake, read and resolve steps as a write, but sends no colour;
    /// on success the evidence names the controller, its LED count and its direct mode.
    /// </summary>
    public async Task<LightResult> ProbeAsync(CancellationToken ct)
    {
        var stopwatch = System.Diagnostics.Stopwatch.StartNew();
        try
        {
            await using var c = await _connect(ct);
            var session = await HandshakeAsync(c, ct);
            if (session.Protocol < ClientProtocolVersion)
            {
                var (_, failure) = Resolve(session, Array.Empty<OpenRgbControllerInfo>());
                return new LightResult(false, failure, stopwatch.Elapsed);
            }

            var controllers = await ReadControllersAsync(c, session, ct);
            var (target, failure2) = Resolve(session, controllers);
            return target is null
                ? new LightResult(false, failure2, stopwatch.Elapsed)
                : new LightResult(true, null, stopwatch.Elapsed)
                  {
                      Evidence = $"{target.Controller.Identity.Name}: {target.Controller.LedCount} LED(s), modus {target.Mode.Name}.",
                  };
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            // Reached when cancellation arrives while ct is not cancelled, which is reported as a
            // timeout; cancellation of ct itself passes through because the last handler excludes
            // OperationCanceledException.
            return new LightResult(false, "OpenRGB reageerde niet op tijd.", stopwatch.Elapsed);
        }
        catch (InvalidDataException e)
        {
            // Covers framing, size, missing-field and unmatched-reply errors raised while reading.
            return new LightResult(false, $"Antwoord is geen geldige OpenRGB SDK ({e.Message}).", stopwatch.Elapsed);
        }
        catch (Exception e) when (e is not OperationCanceledException)
        {
            // Any other failure, such as a connection error from the factory, is reported by
            // exception type only.
            return new LightResult(false, $"OpenRGB SDK-server niet bereikbaar ({e.GetType().Name}). Staat de SDK-server aan?", stopwatch.Elapsed);
        }
    }

    /// <summary>
    /// Turns an acknowledgement status into a message. Only 0 counts as success, and unknown codes
    /// are shown as their number; leds is used only in the status-5 text.
    /// </summary>
    public static string AckMessage(uint status, int leds) => status switch
    {
        0 => "ok",
        2 => "OpenRGB ondersteunt deze opdracht niet voor deze controller.",
        3 => "OpenRGB staat deze opdracht niet toe.",
        4 => "OpenRGB kent deze controller niet (meer); opnieuw zoeken.",
        5 => $"OpenRGB weigerde de kleuren: {leds} LED(s) is meer dan deze controller heeft.",
        _ => $"OpenRGB meldde fout {status}.",
    };

    /// <summary>SetCustomMode en UpdateLeds horen bij hetzelfde apparaat — een UpdateLeds-antwoord
    /// van een ander apparaat is geen bewijs. Eén herverbinding als OpenRGB de controller niet (meer) kent.</summary>
    public async Task<LightResult> SetColorAsync(Rgb color, int brightness, CancellationToken ct)
    {
        var stopwatch = System.Diagnostics.Stopwatch.StartNew();
        // At most two attempts, each with a new connection and a freshly read controller list.
        for (var attempt = 0; attempt < 2; attempt++)
        {
            try
            {
                await using var c = await _connect(ct);
                var session = await HandshakeAsync(c, ct);
                if (session.Protocol < ClientProtocolVersion)
                {
                    var (_, failure) = Resolve(session, Array.Empty<OpenRgbControllerInfo>());
                    return new LightResult(false, failure, stopwatch.Elapsed);
                }

                var controllers = await ReadControllersAsync(c, session, ct);
                var (target, failure2) = Resolve(session, controllers);
                if (target is null)
                {
                    return new LightResult(false, failure2, stopwatch.Elapsed);
                }

                var device = target.Controller.ControllerId;
                // The custom mode is sent before the LED update and both address the resolved
                // controller id; only the update's acknowledgement is awaited.
                await c.WriteAsync(Packet(device, SetCustomMode, ReadOnlySpan<byte>.Empty), ct);
                await c.WriteAsync(Packet(device, UpdateLeds,
                    UpdateLedsPayload(color.Scale(brightness), target.Leds)), ct);
                // Alleen een bevestiging voor onze controller telt mee; een antwoord van
                // een andere controller is geen bewijs dat deze schrijfpoging is geland.
                var reply = await ExpectAsync(c, Ack, ct, (d, b) =>
                    d == device && b.Length >= 8 && BinaryPrimitives.ReadUInt32LittleEndian(b) == UpdateLeds);
                // The acknowledgement data holds the acknowledged packet id (checked to be
                // UpdateLeds) and then a status; the match already required 8 bytes, so offset 4
                // is in range.
                var status = BinaryPrimitives.ReadUInt32LittleEndian(reply.AsSpan(4));
                // Status 4 on the first attempt retries with a new connection; on the second
                // attempt it is reported through AckMessage.
                if (status == 4 && attempt == 0)
                {
                    continue; // controllerlijst was verouderd: herlezen en één keer opnieuw
                }

                return status == 0
                    ? new LightResult(true, null, stopwatch.Elapsed) { Evidence = AcceptedEvidence }
                    : new LightResult(false, AckMessage(status, target.Leds), stopwatch.Elapsed);
            }
            catch (OperationCanceledException) when (!ct.IsCancellationRequested)
            {
                return new LightResult(false, "OpenRGB reageerde niet op tijd.", stopwatch.Elapsed);
            }
            catch (InvalidDataException e)
            {
                return new LightResult(false, $"Antwoord is geen geldige OpenRGB SDK ({e.Message}).", stopwatch.Elapsed);
            }
            catch (Exception e) when (e is not OperationCanceledException)
            {
                return new LightResult(false, $"OpenRGB SDK-server niet bereikbaar ({e.GetType().Name}).", stopwatch.Elapsed);
            }
        }

        return new LightResult(false, "OpenRGB wijzigde de controllerlijst tijdens het schrijven.", stopwatch.Elapsed);
    }
}
