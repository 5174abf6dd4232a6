namespace CydaTro.Core.Screens;

/// <summary>
/// One placed block of the welcome screen. Position and size are percentages of the screen;
/// Opacity runs from 0 to 100.
/// </summary>
public sealed record WelcomeBlock(
    string Id, string Type, double X, double Y, double W, double H, double Z,
    string Text, string Src, string Align, double Size, string Color, string Background,
    double Radius, double Padding, double Rotation, double Opacity, string Fit,
    string ClockFormat, bool ClockSeconds, string ClockDate, string ClockPrefix)
{
    /// <summary>A start button or hotspot starts a guest session when tapped.</summary>
    public bool StartsSession => Type is "startButton" or "hotspot";

    /// <summary>Text blocks size to their content; every other block keeps its H.</summary>
    public bool FixedHeight => Type is not ("eventLabel" or "headline" or "subline" or "hint" or "text"
        or "instruction" or "credit" or "clock" or "steps");
}

/// <summary>One numbered step of the welcome steps row; Active marks the highlighted step.</summary>
public sealed record WelcomeStep(string Num, string Label, bool Active);
