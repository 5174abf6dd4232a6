namespace CydaTro.Core.Hardware;

/// <summary>Toestand van de Bluetooth-radio van deze pc.</summary>
public enum BluetoothAdapterState
{
    On,
    NoAdapter,
    RadioOff,
    AccessDenied,
}

/// <summary>Hoe een invoerapparaat als knop gebruikt kan worden.</summary>
public enum InputDeviceSupport
{
    Unsupported,
    KeyboardLearnable,
    SerialViaConfig,
    JoystickViaConfig,
}

/// <summary>Bestemming van een ruwe toetsdruk volgens <see cref="ButtonMappingPolicy.Route"/>.</summary>
public enum RawKeyRoute
{
    Ignore,
    Learn,
    Test,
    CancelModes,
    Guest,
}

/// <summary>Soort event van de <see cref="JoystickPulseDetector"/>.</summary>
public enum JoystickPulseKind
{
    Pulse,
    TooShort,
    TooLong,
    Cooldown,
    Stuck,
    Interrupted,
}

/// <summary>Soort lokale invoer; <see cref="None"/> betekent geen lokale invoer.</summary>
public enum LocalInputType
{
    None,
    Button,
    Serial,
    Dtr,
    Cts,
    TerminalKey,
    HidButton,
    HidJoystick,
    NayaxHidPulse,
    Combined,
}

/// <summary>Gereedheid van de lokale invoer volgens <see cref="LocalInputContract.State"/>.</summary>
public enum LocalInputState
{
    Disabled,
    NoGo,
    Unconfirmed,
    Ready,
}

/// <summary>Wat een lokale invoer doet.</summary>
public enum LocalInputAction
{
    None,
    PaymentConfirmed,
    ReleaseBooth,
    TestTrigger,
}

/// <summary>Uitkomst van de laatst waargenomen lokale puls.</summary>
public enum LocalInputOutcome
{
    NotObserved,
    Validated,
    Rejected,
    Unknown,
}
