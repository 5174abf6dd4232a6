/*
 * Picks which driver paper to print on. SelectForTemplate converts a template size in millimetres
 * to hundredths of an inch and drops cut, blank, duplicate and multi-image papers. It then asks
 * Select for the closest paper by size, and if none fits, it retries a 50 × 150 mm strip against
 * the 4×6 profile. Select tries a case-insensitive name match first and then, unless an exact name
 * is required, scores sizes in both orientations within the Fits tolerance.
 */
using System.Text.RegularExpressions;
using CydaTro.Core.Printing;

namespace CydaTro.Hardware.Printing;

// A paper offered by the printer driver: its name and nominal size in
// hundredths of an inch.
public readonly record struct DriverPaper(string Name, int Width, int Height);

public static class DriverPaperMatcher
{
    // Papers sold as several images per sheet ("2-up", combo); such a paper is
    // never offered as the destination for a template.
    static readonly Regex MultiImagePaper = new(
        @"\b(?:\d+\s*-?\s*up|combo)\b",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    public static string? SelectForTemplate(IReadOnlyList<DriverPaper> papers, double widthMm, double heightMm)
    {
        // A side that is not finite, not positive or above 1000 mm gives null.
        if (!double.IsFinite(widthMm) || !double.IsFinite(heightMm) || widthMm <= 0 || widthMm > 1000 || heightMm <= 0 || heightMm > 1000)
            return null;

        var cutPapers = PrinterModelCatalog.CutCandidates(papers.Select(paper => paper.Name ?? string.Empty))
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        // Duplicates are compared on trimmed names, ignoring case, and the first occurrence is
        // kept.
        var regularPapers = papers
            .Where(paper => paper.Name is { } name
                && !string.IsNullOrWhiteSpace(name)
                && !cutPapers.Contains(name)
                && !MultiImagePaper.IsMatch(name))
            .DistinctBy(paper => paper.Name.Trim(), StringComparer.OrdinalIgnoreCase)
            .ToArray();

        // Template size in hundredths of an inch, each side rounded on its own.
        var widthHundredths = (int)Math.Round(widthMm / 25.4 * 100);
        // For example, 50 × 150 mm becomes 197 × 591 (196.85 and 590.55 rounded).
        var heightHundredths = (int)Math.Round(heightMm / 25.4 * 100);
        var exact = Select(regularPapers, string.Empty, false, (widthHundredths, heightHundredths));
        if (exact is { } index)
            return regularPapers[index].Name;

        // No paper matched the template's size: only a 50 × 150 mm strip falls
        // back to the 4×6 paper.
        var shortMm = Math.Min(widthMm, heightMm);
        var longMm = Math.Max(widthMm, heightMm);
        // Either orientation qualifies, with 3 mm of slack on each side.
        if (Math.Abs(shortMm - 50) > 3 || Math.Abs(longMm - 150) > 3)
            return null;

        var photoSize = PhotoPrinterProfiles.Size4x6;
        // The profile label is tried as a paper name first, then its size.
        return Select(regularPapers, photoSize.Label, false, (photoSize.WidthHundredthsInch, photoSize.HeightHundredthsInch)) is { } fallback
            ? regularPapers[fallback].Name
            : null;
    }

    public static int? Select(IReadOnlyList<DriverPaper> papers, string mediaName, bool requireExact, (int Width, int Height)? knownAliasSize)
    {
        var trimmed = mediaName.Trim();
        for (var index = 0; index < papers.Count; index++)
        {
            if (string.Equals(papers[index].Name?.Trim(), trimmed, StringComparison.OrdinalIgnoreCase))
                return index;
        }

        if (requireExact || knownAliasSize is null)
            return null;

        var target = knownAliasSize.Value;
        int? bestIndex = null;
        int bestScore = int.MaxValue;
        for (var index = 0; index < papers.Count; index++)
        {
            var paper = papers[index];
            // Each paper is tried as given and rotated, so an entry in the other orientation still
            // matches the target.
            foreach (var (expectedWidth, expectedHeight) in new[] { target, (target.Height, target.Width) })
            {
                if (!Fits(paper.Width, expectedWidth) || !Fits(paper.Height, expectedHeight))
                    continue;
                var score = Math.Abs(paper.Width - expectedWidth) + Math.Abs(paper.Height - expectedHeight);
                // Strict less-than keeps the earlier paper when scores are equal. For a target of
                // 400 × 600, a 402 × 610 paper scores 12.
                if (score < bestScore)
                {
                    bestScore = score;
                    bestIndex = index;
                }
            }
        }
        return bestIndex;
    }

    /// <summary>
    /// A paper may be up to 8 below or 30 above nominal, so for 600 it may run from 592 to 630.
    /// </summary>
    private static bool Fits(int actual, int nominal)
        => actual >= nominal - 8 && actual <= nominal + 30;
}
