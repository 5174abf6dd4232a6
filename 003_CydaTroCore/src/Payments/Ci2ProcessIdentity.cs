/*
 * Identifies one process run by path, session, process ID and start time.
 */
namespace CydaTro.Core.Payments;

public readonly record struct Ci2ProcessIdentity(
    string Path,
    int SessionId,
    int Pid,
    DateTime StartUtc);
