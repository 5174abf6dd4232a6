namespace CydaTro.Core.Screens;

/// <summary>
/// How the countdown looks: the animation, its size, optionally a ring, the
/// final word, and optionally a message. <c>BackgroundImage</c> is an asset path
/// that is carried with the design's assets.
/// </summary>
public sealed record CountdownLook(
    string Animation,
    double SizeVmin,
    bool Ring,
    string FinalWord,
    string Message,
    string TextColor,
    string BackgroundColor,
    string BackgroundImage,
    double Dim);
