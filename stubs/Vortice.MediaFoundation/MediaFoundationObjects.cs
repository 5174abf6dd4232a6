// Stand-in for the Windows Media Foundation bindings (Vortice.MediaFoundation): only the types and
// members CydaTro.Hardware calls. Windows Media Foundation is the operating system's media host;
// on a real kiosk build the real bindings are used. Attribute stores, media types, samples and
// memory buffers work for real in memory; encoders, decoders and capture devices are the host's
// and are absent here.
using System.Collections;
using System.Runtime.InteropServices;

namespace Vortice.MediaFoundation;

/// <summary>A key/value store of Media Foundation attributes.</summary>
public interface IMFAttributes : IDisposable
{
    /// <summary>
    /// Nothing in this stub can store a string, so GetString always throws here; real Media
    /// Foundation returns strings that were set with SetString.
    /// </summary>
    void Set(Guid key, uint value);
    void Set(Guid key, ulong value);
    void Set(Guid key, Guid value);
    uint GetUInt32(Guid key);
    ulong GetUInt64(Guid key);
    Guid GetGUID(Guid key);
    string GetString(Guid key);
}

public interface IMFMediaType : IMFAttributes;

/// <summary>A device that can be activated into a media source.</summary>
public interface IMFActivate : IMFAttributes
{
    T ActivateObject<T>() where T : class;
}

public interface IMFMediaBuffer : IDisposable
{
    int CurrentLength { get; set; }
    void Lock(out nint buffer, out int maxLength, out int currentLength);
    void Unlock();
}

public interface IMFSample : IDisposable
{
    long SampleTime { get; set; }
    long SampleDuration { get; set; }
    void AddBuffer(IMFMediaBuffer buffer);
    IMFMediaBuffer ConvertToContiguousBuffer();
}

public interface IMFMediaSource : IDisposable
{
    void Shutdown();
}

public interface IMFSourceReader : IDisposable
{
    void SetCurrentMediaType(int streamIndex, IMFMediaType mediaType);
    IMFMediaType GetCurrentMediaType(int streamIndex);
    IMFMediaType GetNativeMediaType(int streamIndex, int mediaTypeIndex);
    IMFSample? ReadSample(int streamIndex, int controlFlags, out int actualStreamIndex, out SourceReaderFlag flags, out long timestamp);
}

public interface IMFSinkWriter : IDisposable
{
    int AddStream(IMFMediaType targetMediaType);
    void SetInputMediaType(int streamIndex, IMFMediaType inputMediaType, IMFAttributes? encodingParameters);
    void BeginWriting();
    void WriteSample(int streamIndex, IMFSample sample);
#pragma warning disable CS0465 // the Media Foundation method is named Finalize
    void Finalize();
#pragma warning restore CS0465
}

/// <summary>The activates of an enumeration; disposing it disposes each of them.</summary>
public sealed class IMFActivateCollection(IReadOnlyList<IMFActivate> items) : IReadOnlyList<IMFActivate>, IDisposable
{
    public int Count => items.Count;
    public IMFActivate this[int index] => items[index];
    public IEnumerator<IMFActivate> GetEnumerator() => items.GetEnumerator();
    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    public void Dispose()
    {
        foreach (var item in items) item.Dispose();
    }
}

internal class Attributes : IMFMediaType
{
    private readonly Dictionary<Guid, object> _values = [];

    public void Set(Guid key, uint value) => _values[key] = value;
    public void Set(Guid key, ulong value) => _values[key] = value;
    public void Set(Guid key, Guid value) => _values[key] = value;
    public uint GetUInt32(Guid key) => Get<uint>(key);
    public ulong GetUInt64(Guid key) => Get<ulong>(key);
    public Guid GetGUID(Guid key) => Get<Guid>(key);
    public string GetString(Guid key) => Get<string>(key);
    public void Dispose() => _values.Clear();

    private T Get<T>(Guid key) => _values.TryGetValue(key, out var value) && value is T typed
        ? typed
        : throw new KeyNotFoundException($"Media Foundation attribute {key} is not set as {typeof(T).Name}.");
}

/// <summary>A block of unmanaged memory, as MFCreateMemoryBuffer gives.</summary>
internal sealed class MemoryBuffer : IMFMediaBuffer
{
    private nint _data;
    private readonly int _max;
    private int _length;

    public MemoryBuffer(int maxLength)
    {
        _max = maxLength;
        _data = Marshal.AllocHGlobal(Math.Max(1, maxLength));
    }

    public int CurrentLength
    {
        get => _length;
        set => _length = value >= 0 && value <= _max ? value : throw new ArgumentOutOfRangeException(nameof(value));
    }

    public void Lock(out nint buffer, out int maxLength, out int currentLength)
    {
        ObjectDisposedException.ThrowIf(_data == 0, this);
        buffer = _data;
        maxLength = _max;
        currentLength = _length;
    }

    /// <summary>
    /// In this stub Unlock does nothing and Lock counts no locks; real Media Foundation pairs each
    /// Lock with an Unlock.
    /// </summary>
    public void Unlock() { }

    public void Dispose()
    {
        if (_data != 0) Marshal.FreeHGlobal(_data);
        _data = 0;
    }
}

internal sealed class Sample : IMFSample
{
    private readonly List<IMFMediaBuffer> _buffers = [];

    public long SampleTime { get; set; }
    public long SampleDuration { get; set; }

    public void AddBuffer(IMFMediaBuffer buffer) => _buffers.Add(buffer);

    /// <summary>
    /// This stub always copies into a new buffer and leaves the sample's buffer list unchanged.
    /// Real Media Foundation returns the only buffer itself, or, when there are several, replaces
    /// them in the sample with the joined copy.
    /// </summary>
    public IMFMediaBuffer ConvertToContiguousBuffer()
    {
        var joined = new MemoryBuffer(_buffers.Sum(b => b.CurrentLength));
        joined.Lock(out var target, out _, out _);
        var offset = 0;
        foreach (var buffer in _buffers)
        {
            buffer.Lock(out var source, out _, out var length);
            try
            {
                var bytes = new byte[length];
                Marshal.Copy(source, bytes, 0, length);
                Marshal.Copy(bytes, 0, target + offset, length);
                offset += length;
            }
            finally { buffer.Unlock(); }
        }
        joined.Unlock();
        joined.CurrentLength = offset;
        return joined;
    }

    public void Dispose() => _buffers.Clear();
}
