namespace CydaTro.Hardware.Printing;

/// <summary>A rectangle on the printed page, in hundredths of an inch.</summary>
public readonly record struct PrintRectangleF(float X, float Y, float Width, float Height);
