/*
 * An operation outcome, whose Snapshot is null unless one is given.
 */
namespace CydaTro.Core.Network;

public sealed record NetworkOpResult(
    bool Ok,
    string Message,
    NetworkSnapshot? Snapshot = null);
