namespace CydaTro.Core.Lighting;

/// <summary>One LED device as the lighting controller drives it.</summary>
public interface ILightAdapter
{
    /// <summary>Checks that the device answers, without changing the light.</summary>
    Task<LightResult> ProbeAsync(CancellationToken ct);

    /// <summary>Shows <paramref name="color"/> at <paramref name="brightness"/> (0..255).</summary>
    Task<LightResult> SetColorAsync(Rgb color, int brightness, CancellationToken ct);
}

/// <summary>Byte stream to an OpenRGB SDK server.</summary>
public interface IOpenRgbConnection : IAsyncDisposable
{
    Task WriteAsync(ReadOnlyMemory<byte> data, CancellationToken ct);

    /// <summary>Fills the whole buffer or throws.</summary>
    Task ReadExactAsync(Memory<byte> buffer, CancellationToken ct);
}

/// <summary>WLED's JSON API: GET of a path, POST of a state document.</summary>
public interface IWledTransport
{
    Task<string> GetAsync(string path, CancellationToken ct);

    /// <summary>True when WLED accepted the state.</summary>
    Task<bool> PostStateAsync(string json, CancellationToken ct);
}
