namespace CydaTro.Core.Tools;

/// <summary>
/// Afkomstcheck: proces-id, start-tijdstempel en pad van het uitvoerbare bestand samen.
/// </summary>
public sealed record OwnedProcess(int Pid, DateTime StartTimeUtc, string ExePath);
