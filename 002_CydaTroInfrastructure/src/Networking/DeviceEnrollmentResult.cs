namespace CydaTro.Infrastructure.Networking;

/// <summary>
/// Outcome of enrollment reconciliation.
/// </summary>
/// <param name="State">Current local enrollment state.</param>
/// <param name="FromServer">
/// True when the state came from the server.
/// </param>
public sealed record DeviceEnrollmentResult(
    LocalEnrollmentState State,
    bool FromServer);
