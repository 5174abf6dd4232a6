namespace CydaTro.Core.Cameras;

/// <summary>Een camera zoals DCC hem meldt via <c>request:cameras</c>.</summary>
public sealed record DccCameraEntry(string Serial, string Model, string Name);
