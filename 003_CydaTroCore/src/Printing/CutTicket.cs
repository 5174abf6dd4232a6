using System.Text.RegularExpressions;
using System.Xml.Linq;

namespace CydaTro.Core.Printing;

/// <summary>
/// One driver PrintTicket feature that toggles strip cutting, with its full
/// feature name, display name, its on and (if unique) off option names, and the
/// namespace prefixes those names use.
/// </summary>
public sealed record CutTicketFeature(
    string FeatureName,
    string DisplayName,
    string OnOption,
    string? OffOption,
    IReadOnlyDictionary<string, string> Namespaces);

public static class CutTicket
{
    public const string Psf = "http://schemas.microsoft.com/windows/2003/08/printing/printschemaframework";
    public const string Psk = "http://schemas.microsoft.com/windows/2003/08/printing/printschemakeywords";

    private static readonly XNamespace PsfNs = Psf;

    /// <summary>
    /// This is a substring match, so names such as "PageCutter" or "Trimming" qualify.
    /// </summary>
    private static readonly Regex CutWord = new(
        @"cut|cutter|split|snij|schnitt|coupe|trim", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
    /// <summary>
    /// An off word must stand alone or start the name. "Cut_None" and "Off" match; "Cutoff" does
    /// not.
    /// </summary>
    private static readonly Regex OffWord = new(
        @"(^|[^a-z])(off|none|no|nocut|disable|disabled|uit|aus|non)([^a-z]|$)|^(off|none|nocut|disabled?)",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    // Media/paper choosers are never the cut toggle, even when one of their
    // options mentions cutting; they are rejected by name.
    private static readonly string[] NotCutFeatures =
        ["PageMediaSize", "PageMediaType", "PageOutputColor", "JobInputBin", "PageInputBin"];

    /// <summary>
    /// Finds the cut toggle feature in a PrintCapabilities document. null is a
    /// real, legitimate answer. A candidate is a feature that is not a media
    /// chooser and whose name or display name contains a cut word; it qualifies
    /// when exactly one of its options is not recognized as "off". Its off option
    /// is kept only when exactly one option is recognized as "off". Exactly one
    /// qualifying feature -> that; zero or more than one -> null (never guess).
    /// </summary>
    public static CutTicketFeature? Parse(string? capabilitiesXml)
    {
        if (string.IsNullOrWhiteSpace(capabilitiesXml)) return null;
        XDocument doc;
        // Malformed XML gives null, the same answer as no cut feature found.
        try { doc = XDocument.Parse(capabilitiesXml); } catch { return null; }
        var root = doc.Root;
        if (root is null) return null;

        var features = new List<CutTicketFeature>();
        // Only direct children of the root are scanned here.
        foreach (var feature in root.Elements(PsfNs + "Feature"))
        {
            var name = (string?)feature.Attribute("name");
            if (string.IsNullOrWhiteSpace(name)) continue;
            var resolved = Resolve(feature, name);
            // A prefix with no declaration in scope makes the name unresolvable, so the feature is
            // skipped.
            if (resolved is null) continue;
            // Only the local name is compared, so a media chooser is excluded in any namespace.
            if (Array.IndexOf(NotCutFeatures, resolved.Value.Local) >= 0) continue;
            var display = DisplayName(feature) ?? resolved.Value.Local;
            if (!CutWord.IsMatch(resolved.Value.Local) && !CutWord.IsMatch(display)) continue;

            var options = feature.Elements(PsfNs + "Option")
                .Select(o => new { Name = (string?)o.Attribute("name"), Display = DisplayName(o) })
                .Where(o => !string.IsNullOrWhiteSpace(o.Name)).ToList();
            // An option is off if either its local name or its display name hits an off word. The
            // on list is exactly the complement.
            var offish = options.Where(o => OffWord.IsMatch(Local(o.Name!))
                || (o.Display is not null && OffWord.IsMatch(o.Display))).ToList();
            var onish = options.Where(o => !(OffWord.IsMatch(Local(o.Name!))
                || (o.Display is not null && OffWord.IsMatch(o.Display)))).ToList();
            // The pairing keys on the off word vs not-off, never the word "cut".
            // A cut choice with several non-off options has no single on ticket,
            // so it is skipped.
            if (onish.Count != 1) continue; // zero or ambiguous

            // Only prefixes used by the feature and its chosen options are kept, so the delta can
            // redeclare exactly those.
            var namespaces = new Dictionary<string, string>(StringComparer.Ordinal);
            AddNs(feature, name, namespaces);
            AddNs(feature, onish[0].Name!, namespaces);
            if (offish.Count == 1) AddNs(feature, offish[0].Name!, namespaces);
            features.Add(new CutTicketFeature(name, display, onish[0].Name!,
                offish.Count == 1 ? offish[0].Name! : null, namespaces));
        }

        // Two qualifying features, for example a "Cutter" and a "StripCut" toggle, give null.
        return features.Count == 1 ? features[0] : null;
    }

    /// <summary>
    /// A tiny PrintTicket delta that selects one feature's on or off option.
    /// Throws when the off option is asked for but the feature has none.
    /// </summary>
    public static string BuildDelta(CutTicketFeature feature, bool on)
    {
        // ?? binds tighter than ?:, so the throw can only come from the off branch.
        var optionName = on ? feature.OnOption : feature.OffOption
            ?? throw new InvalidOperationException($"Driverfeature '{feature.DisplayName}' heeft geen uit-optie.");
        var root = new XElement(PsfNs + "PrintTicket",
            new XAttribute(XNamespace.Xmlns + "psf", Psf), new XAttribute("version", "1"));
        foreach (var (prefix, uri) in feature.Namespaces)
        {
            // psf is already declared on the root.
            if (prefix == "psf") continue;
            root.Add(new XAttribute(XNamespace.Xmlns + prefix, uri));
        }
        root.Add(new XElement(PsfNs + "Feature",
            new XAttribute("name", feature.FeatureName),
            new XElement(PsfNs + "Option", new XAttribute("name", optionName))));
        // The result is a single line with no XML declaration.
        return new XDocument(root).ToString(SaveOptions.DisableFormatting);
    }

    /// <summary>
    /// True only when the PrintTicket readback selects the requested option for
    /// exactly the requested cut feature. The first occurrence of that feature
    /// decides; other features are ignored.
    /// </summary>
    public static bool Confirms(string? ticketXml, CutTicketFeature feature, bool on)
    {
        var want = on ? feature.OnOption : feature.OffOption;
        if (want is null || string.IsNullOrWhiteSpace(ticketXml)) return false;
        XDocument doc;
        try { doc = XDocument.Parse(ticketXml); } catch { return false; }
        // Both names resolve through the prefixes stored at parse time, so the readback is matched
        // by namespace URI and local name, not by prefix text.
        var wantFeature = ResolveWith(feature.Namespaces, feature.FeatureName);
        var wantOption = ResolveWith(feature.Namespaces, want);
        if (wantFeature is null || wantOption is null) return false;
        // Unlike Parse, this searches at any depth.
        foreach (var f in doc.Descendants(PsfNs + "Feature"))
        {
            var name = (string?)f.Attribute("name");
            if (name is null) continue;
            var resolved = Resolve(f, name);
            // The first feature that matches decides, even if a later duplicate would confirm.
            if (!Equals(resolved, wantFeature)) continue;
            return f.Elements(PsfNs + "Option").Any(o =>
                (string?)o.Attribute("name") is { } n && Resolve(o, n) is { } r && Equals(r, wantOption));
        }
        return false;
    }

    private static string Local(string qname)
    {
        var colon = qname.IndexOf(':');
        return colon < 0 ? qname : qname[(colon + 1)..];
    }

    private static (string Uri, string Local)? Resolve(XElement scope, string qname)
    {
        var colon = qname.IndexOf(':');
        // An unprefixed name takes the element's default namespace.
        if (colon <= 0) return (scope.GetDefaultNamespace().NamespaceName, qname);
        var uri = scope.GetNamespaceOfPrefix(qname[..colon]);
        return uri is null ? null : (uri.NamespaceName, qname[(colon + 1)..]);
    }

    private static (string Uri, string Local)? ResolveWith(IReadOnlyDictionary<string, string> map, string qname)
    {
        var colon = qname.IndexOf(':');
        if (colon <= 0) return null;
        return map.TryGetValue(qname[..colon], out var uri) ? (uri, qname[(colon + 1)..]) : null;
    }

    private static void AddNs(XElement scope, string qname, Dictionary<string, string> map)
    {
        var colon = qname.IndexOf(':');
        if (colon <= 0) return;
        var prefix = qname[..colon];
        var uri = scope.GetNamespaceOfPrefix(prefix);
        if (uri is not null) map[prefix] = uri.NamespaceName;
    }

    /// <summary>
    /// Only the first DisplayName property counts. If it has no Value, the result is null.
    /// </summary>
    private static string? DisplayName(XElement element) =>
        element.Elements(PsfNs + "Property")
            .FirstOrDefault(p => (string?)p.Attribute("name") is { } n && Local(n) == "DisplayName")
            ?.Element(PsfNs + "Value")?.Value.Trim();
}
