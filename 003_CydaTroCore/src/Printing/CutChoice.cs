namespace CydaTro.Core.Printing;

/// <summary>
/// De drie beheerskeuzes voor snijden in "Camera & printer" en de vertaling naar
/// de printer-instellingen.
/// </summary>
public static class CutChoice
{
    /// <summary>
    /// Choices are plain ints; ToConfig and Help treat any other value like NoCut.
    /// </summary>
    public const int NoCut = 0;
    public const int BoothCuts = 1;
    public const int WindowsCuts = 2;

    /// <summary>
    /// Terugleesbare keuze.
    /// </summary>
    public static int FromConfig(string? cutMode, string? cutPaper, bool driverConfirmed)
    {
        if (CutOverridePolicy.IsNoCut(cutMode))
        {
            return NoCut;
        }
        // A chosen cut paper always reads back as BoothCuts, even when the driver is confirmed.
        // WindowsCuts needs no paper plus confirmation.
        return string.IsNullOrWhiteSpace(cutPaper) && driverConfirmed ? WindowsCuts : BoothCuts;
    }

    /// <summary>
    /// Vertaling naar (cutMode, splitLayoutEnabled, duplicateStripEnabled).
    /// </summary>
    public static (string CutMode, bool SplitLayout, bool DuplicateStrip) ToConfig(int choice) =>
        choice switch
        {
            BoothCuts => ("split", true, false),
            WindowsCuts => ("split", false, true),
            _ => ("off", false, false),
        };

    /// <summary>Korte uitleg onder de driestand.</summary>
    public static string Help(int choice) =>
        choice switch
        {
            BoothCuts => "Kies hieronder het snijpapier uit de printer (bijv. 2x6 x2). De booth zet dit bij elke print.",
            WindowsCuts => "Snijden staat al aan in Windows (Printers > Voorkeursinstellingen). De booth gebruikt die instelling en stuurt geen eigen snijpapier.",
            _ => "Elke print is één hele foto op het vel; er wordt niet gesneden.",
        };
}
