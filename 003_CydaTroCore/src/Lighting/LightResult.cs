using System;

namespace CydaTro.Core.Lighting;

/// <summary>Outcome of presenting one LED cue.</summary>
/// <param name="Ok">Command transmitted (didn't throw)</param>
/// <param name="Error">Failure reason if not</param>
/// <param name="Elapsed">How long presenting took</param>
/// <param name="OnVsShutterMs">Measured LED-ON vs shutter-open timing (negative = LED on before shutter)</param>
public sealed record LightResult(
    bool Ok,
    string? Error,
    TimeSpan Elapsed,
    double? OnVsShutterMs = null)     // capture timing measurement, filled by orchestration
{
    /// <summary>Sensor/observer confirmation if available (e.g. light sensor value).</summary>
    public string? Evidence { get; init; }
}
