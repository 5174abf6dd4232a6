namespace CydaTro.Core.Lighting;

/// <summary>Health of the LED controller as the service panel shows it.</summary>
public enum LightHealth { Disabled, Checking, Ready, Error }

/// <summary>Which LED hardware the lighting settings address.</summary>
public enum LightProviderKind { None, WledLan, WledSerial, OpenRgbSdk, BleGatt, UsbRelay }

/// <summary>Moments of a session that have their own light colour; config keys are the lowercased names.</summary>
public enum LightCue { Idle, Countdown, Capture, Success, Error, Processing }

/// <summary>Why no OpenRGB controller was chosen; None when one was.</summary>
public enum OpenRgbSelectionError { None, NotFound, Ambiguous, IndexOutOfRange }
