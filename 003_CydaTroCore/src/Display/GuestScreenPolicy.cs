namespace CydaTro.Core.Display;

/// <summary>One connected screen as Windows lists it; Adapter and DeviceId are null when not found.</summary>
public sealed record ScreenInfo(string DeviceName, bool Primary, string? Adapter, string? DeviceId);

/// <summary>Which connected screen is the guest screen.</summary>
public static class GuestScreenPolicy
{
    /// <summary>
    /// The configured screen when it is connected; a booth with a single screen uses that one.
    /// Otherwise null: the configured guest screen is missing and the booth runs headless.
    /// </summary>
    public static int? SelectGuestOrHeadless(IReadOnlyList<ScreenInfo> screens, int requestedIndex)
    {
        if (requestedIndex >= 0 && requestedIndex < screens.Count) return requestedIndex;
        return screens.Count == 1 ? 0 : null;
    }

    /// <summary>Rotating a screen needs the exact configured screen, never a fallback: -1 when it is not connected.</summary>
    public static int SelectExactForRotation(IReadOnlyList<ScreenInfo> screens, int requestedIndex)
        => requestedIndex >= 0 && requestedIndex < screens.Count ? requestedIndex : -1;
}
