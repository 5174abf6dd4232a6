/*
 * Describes one printer model: its identity, a regular expression for recognising it, where its
 * driver is found, how strips are cut and on what evidence, setup steps and source references.
 * Matches tests text against that expression and returns false for blank input without running it.
 * The two flags are fixed at false. Deconstruct yields the values in the same order the
 * constructor takes them.
 */
using System.Text.RegularExpressions;

namespace CydaTro.Core.Printing;

public sealed record PrinterModelEntry
{
    /// <summary>
    /// The last parameter is named SourceUrls but is stored in Sources. Both lists are kept as the
    /// references passed in, so later changes to those collections show through this entry.
    /// </summary>
    public PrinterModelEntry(
        string Id,
        string Vendor,
        string Model,
        Regex Pattern,
        string OfficialDriverPage,
        StripCutEvidence CutEvidence,
        CutMethod CutMethod,
        string CutNote,
        IReadOnlyList<string> SetupSteps,
        string DriverOsNote,
        IReadOnlyList<string> SourceUrls)
    {
        this.Id = Id;
        this.Vendor = Vendor;
        this.Model = Model;
        this.Pattern = Pattern;
        this.OfficialDriverPage = OfficialDriverPage;
        this.CutEvidence = CutEvidence;
        this.CutMethod = CutMethod;
        this.CutNote = CutNote;
        this.SetupSteps = SetupSteps;
        this.DriverOsNote = DriverOsNote;
        this.Sources = SourceUrls;
    }

    public string Id { get; init; }
    public string Vendor { get; init; }
    public string Model { get; init; }
    public Regex Pattern { get; init; }
    public string OfficialDriverPage { get; init; }
    public StripCutEvidence CutEvidence { get; init; }
    public CutMethod CutMethod { get; init; }
    public string CutNote { get; init; }
    public IReadOnlyList<string> SetupSteps { get; init; }
    public string DriverOsNote { get; init; }
    public IReadOnlyList<string> Sources { get; init; }

    /// <summary>
    /// These are fixed at false for every entry, and no constructor argument or init accessor can
    /// change them.
    /// </summary>
    public bool DriverBundled => false;
    public bool PhysicallyVerified => false;

    /// <summary>
    /// Null, empty or whitespace-only text returns false before Pattern is consulted. For example,
    /// "  " gives false even against a pattern that would match anything.
    /// </summary>
    public bool Matches(string? text)
    {
        return !string.IsNullOrWhiteSpace(text) && Pattern.IsMatch(text);
    }

    /// <summary>
    /// The output order mirrors the constructor. Deconstructing an entry and passing the parts back
    /// gives an entry that compares equal, because every property holds the same reference.
    /// </summary>
    public void Deconstruct(
        out string Id,
        out string Vendor,
        out string Model,
        out Regex Pattern,
        out string OfficialDriverPage,
        out StripCutEvidence CutEvidence,
        out CutMethod CutMethod,
        out string CutNote,
        out IReadOnlyList<string> SetupSteps,
        out string DriverOsNote,
        out IReadOnlyList<string> Sources)
    {
        Id = this.Id;
        Vendor = this.Vendor;
        Model = this.Model;
        Pattern = this.Pattern;
        OfficialDriverPage = this.OfficialDriverPage;
        CutEvidence = this.CutEvidence;
        CutMethod = this.CutMethod;
        CutNote = this.CutNote;
        SetupSteps = this.SetupSteps;
        DriverOsNote = this.DriverOsNote;
        Sources = this.Sources;
    }
}
