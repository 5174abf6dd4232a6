namespace CydaTro.Core.Runtime;

/// <summary>Adds update and desktop-pause blocks to the service action guard.</summary>
public static class ServiceUpdatePolicy
{
 /// <summary>
 /// Precedence runs from the base guard reason, then update_busy, then desktop_paused. Null means
 /// the action is allowed.
 /// </summary>
 public static string? Block(ServiceActionInput state,bool operationBusy,bool desktopPaused) =>
  ServiceActionPolicy.Block(state) is {} reason ? reason : operationBusy ? "update_busy" : desktopPaused ? "desktop_paused" : null;
}
