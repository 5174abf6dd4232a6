namespace CydaTro.Hardware.Printing;

/// <summary>Een gevonden netwerkprinter en of er al een wachtrij voor bestaat.</summary>
public sealed record NetworkPrinterCandidate(string Uri, string Label, string MakeModel, string InstalledQueue, bool Installed);

/// <summary>
/// Outcome of an install attempt, carried by Ok, QueueName and Reason.
/// </summary>
public sealed record NetworkPrinterInstallResult(bool Ok, string QueueName, string Reason);
