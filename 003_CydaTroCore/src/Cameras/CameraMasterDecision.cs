/*
 * Holds an Ok flag together with a CameraMasterRefusal reason.
 */
namespace CydaTro.Core.Cameras;

public readonly record struct CameraMasterDecision(
    bool Ok,
    CameraMasterRefusal Reason);
