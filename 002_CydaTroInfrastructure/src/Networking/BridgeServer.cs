namespace CydaTro.Infrastructure.Networking;

/// <summary>Handles one bridge request and returns the response body.</summary>
public delegate Task<string> BridgeHandler(
    CydaTro.Core.Bridge.BridgeRequest request,
    CancellationToken cancellationToken);
