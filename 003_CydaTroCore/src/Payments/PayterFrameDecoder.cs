namespace CydaTro.Core.Payments;

/// <summary>
/// Payter PSP frames: <c>PRE|VER|0x3c|HDR|payload…|CHK</c>, total length = (VER + 3) bytes,
/// with a 1-byte checksum as the last byte. Resync byte by byte so a glitch doesn't
/// poison the stream.
/// </summary>
public sealed class PayterFrameDecoder
{
    private readonly List<byte> _buf = new();
    public int ChecksumErrors { get; private set; }

    public IReadOnlyList<PayterMessage> Push(ReadOnlySpan<byte> data)
    {
        _buf.AddRange(data.ToArray());
        var outList = new List<PayterMessage>();
        // Five bytes is the smallest frame: preamble, version, 0x3c, header and checksum with no
        // payload.
        while (_buf.Count >= 5)
        {
            var ver = _buf[1];
            if (ver < 2 || _buf[2] != 0x3c) { _buf.RemoveAt(0); continue; } // resync
            // VER counts the bytes after the first three, so VER 6 gives a 9-byte frame with a
            // 4-byte payload.
            var total = ver + 3;
            if (_buf.Count < total) break;
            var frame = _buf.GetRange(0, total).ToArray();
            if (PayterFrame.Checksum(frame.AsSpan(0, total - 1)) != frame[^1])
            {
                ChecksumErrors++;
                _buf.RemoveAt(0); // bad checksum: don't trust, resync
                continue;
            }
            outList.Add(new PayterMessage(
                Preamble: frame[0],
                Header: frame[3],
                Payload: frame[4..^1]));
            _buf.RemoveRange(0, total);
        }
        if (_buf.Count > 4096) _buf.Clear();
        return outList;
    }
}
