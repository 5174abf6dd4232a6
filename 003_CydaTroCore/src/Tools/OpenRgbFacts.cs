namespace CydaTro.Core.Tools;

/// <summary>Geobserveerde feiten rond OpenRGB voor de beslisregel (§4.2).</summary>
public sealed record OpenRgbFacts
{
    /// <summary>Het vastgepinde meegeleverde pakket is geverifieerd (tarball + exe op disk).</summary>
    public bool? BundledVerified { get; init; }
    /// <summary>Microsoft VC++ 2015–2022 x64 runtime aanwezig (HKLM).</summary>
    public bool? VcRuntimePresent { get; init; }
    /// <summary>Een bestaande OpenRGB-installatie (registry).</summary>
    public bool? ExternalInstalled { get; init; }
    /// <summary>SDK-protocol dat een loopback-server aanbiedt; null = niets op 6742.</summary>
    public int? SdkProtocolOnLoopback { get; init; }
    /// <summary>TORRINIA zelf hield deze server actief.</summary>
    public bool OwnServerRunning { get; init; }
    /// <summary>Draaiende niet-OpenRGB-app (Razer Chroma/Synapse...) die de RGB-hardware bestuurt — alleen melden, geen killen.</summary>
    public string? ConflictingRgbTool { get; init; }
    /// <summary>
    /// Operator switch, copied into every returned status. When off, nothing is started and no WLED
    /// or RGB-app conflict is raised, but a server with too old a protocol is still refused.
    /// </summary>
    public bool Enabled { get; init; }
    /// <summary>WLED is de gekozen LED-aansturing: geen tweede eigenaar van dezelfde LED's.</summary>
    public bool WledActive { get; init; }
}
