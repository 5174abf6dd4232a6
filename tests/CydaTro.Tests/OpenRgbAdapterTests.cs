/*
 * Checks the exact byte layout produced by the adapter's two static encoders: the packet header
 * and the LED update payload.
 */
using System.Buffers.Binary;
using System.Text;
using CydaTro.Core.Lighting;

namespace CydaTro.Tests;

public sealed class OpenRgbAdapterTests
{
    [Fact]
    public void Canonical_packet_header_encodes_every_field()
    {
        var payload = new byte[] { 1, 2, 3, 4 };

        // Device index 3 and packet id 1100 are distinct values, so each header field can be told
        // apart.
        var packet = OpenRgbAdapter.Packet(3, 1100, payload);

        Assert.Equal(Encoding.ASCII.GetBytes("ORGB"), packet[..4]);
        Assert.Equal(3u, BinaryPrimitives.ReadUInt32LittleEndian(packet.AsSpan(4)));
        Assert.Equal(1100u, BinaryPrimitives.ReadUInt32LittleEndian(packet.AsSpan(8)));
        Assert.Equal((uint)payload.Length, BinaryPrimitives.ReadUInt32LittleEndian(packet.AsSpan(12)));
        Assert.Equal(payload, packet[16..].ToArray());
    }

    [Fact]
    public void Update_leds_payload_is_a_little_endian_rgbx_mask()
    {
        var payload = OpenRgbAdapter.UpdateLedsPayload(new Rgb(1, 2, 3), 2);

        // 14 is the 4-byte length field, the 2-byte count and 2 LEDs of 4 bytes each.
        Assert.Equal(14u, BinaryPrimitives.ReadUInt32LittleEndian(payload));
        Assert.Equal(2, BinaryPrimitives.ReadUInt16LittleEndian(payload.AsSpan(4)));
        // Each LED repeats red, green, blue and then a zero byte.
        Assert.Equal(new byte[] { 1, 2, 3, 0, 1, 2, 3, 0 }, payload[6..]);
    }
}
