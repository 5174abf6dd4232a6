namespace CydaTro.Core.Tools;

/// <summary>Toestand van een tool in de registry.</summary>
public enum ToolState
{
    Unknown,
    Unsupported,
    NotInstalled,
    Available,
    Detected,
    Ok,
    Disabled,
}

/// <summary>Uitkomst van <see cref="MaintenanceInflightPolicy.Evaluate"/>.</summary>
public enum MaintenanceInflightState
{
    None,
    Running,
    Finished,
    UncertainOverdue,
}

/// <summary>Uitkomst van het inwisselen van een onderhoudsticket.</summary>
public enum TicketRedeemResult
{
    Accepted,
    Unknown,
    AlreadyUsed,
    Expired,
    WrongAction,
    NotBound,
    WrongProcess,
    BadRequest,
}

/// <summary>Onderhoudsactie waarvoor een ticket en de guard gelden.</summary>
public enum VirtualDisplayAction
{
    Install,
    Remove,
    Repair,
    VcRuntimeInstall,
    RestartSpooler,
}

/// <summary>Uitkomst van een virtuele-schermactie.</summary>
public enum VirtualDisplayResultStatus
{
    Idle,
    Installing,
    Done,
    Blocked,
    Failed,
}

/// <summary>Uitkomst van de pakketverificatie.</summary>
public enum PackageVerdict
{
    Ok,
    Missing,
    HashMismatch,
    SignatureInvalid,
    WrongSigner,
}

/// <summary>Levensfase van de OpenRGB-server.</summary>
public enum OpenRgbRuntimeState
{
    Off,
    Starting,
    Ready,
    External,
    Backoff,
    GaveUp,
    NotAllowed,
}

/// <summary>Toestand van de VC++ x64-runtime volgens <see cref="VcRuntimePolicy"/>.</summary>
public enum VcRuntimeState
{
    Unknown,
    Unsupported,
    Missing,
    Inconsistent,
    TooOld,
    Present,
}

/// <summary>Uitkomst van een VC++-installatie.</summary>
public enum VcRedistResultStatus
{
    AlreadyOk,
    Done,
    RestartPendingNotUsable,
    Blocked,
    VerificationFailed,
    Failed,
}
