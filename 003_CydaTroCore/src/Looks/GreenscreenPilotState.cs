namespace CydaTro.Core.Looks;

/// <summary>Off: not in use. NotReady: asked for but blocks admission. Ready: active.</summary>
public enum GreenscreenPilotState
{
    Off,
    NotReady,
    Ready,
    /// <summary>The App's name for Off.</summary>
    Inactive = Off
}
