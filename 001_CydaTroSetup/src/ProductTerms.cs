/*
 * Builds the plain-text terms once, on first access to Text, from an HTML page embedded in the
 * assembly. The result is the lead paragraph followed by every heading, paragraph and list item in
 * the legal section, separated by blank lines. A missing resource or section throws, and that
 * surfaces as a type initialization error.
 */
using System.Net;
using System.Text.RegularExpressions;

namespace CydaTro.Setup;

static partial class ProductTerms
{
    internal const string Url = "https://vendor.example/voorwaarden/";
    internal static string Text { get; } = Read();

    static string Read()
    {
        using var stream = typeof(ProductTerms).Assembly.GetManifestResourceStream(
            $"{typeof(ProductTerms).Namespace}.Terms.html")
            ?? throw new InvalidOperationException("The bundled Vendor.example terms are missing.");
        using var reader = new StreamReader(stream);
        var html = reader.ReadToEnd();
        var lead = Lead().Match(html);
        var legal = LegalSection().Match(html);
        // The backreference \k<tag> makes the closing tag match the opening one, so an h2 ends
        // only at </h2>.
        var paragraphs = Paragraphs().Matches(legal.Groups["body"].Value);
        if (!lead.Success || !legal.Success || paragraphs.Count == 0)
            throw new InvalidOperationException("The bundled Vendor.example terms are incomplete.");
        var lines = new List<string> { PlainText(lead.Groups["body"].Value) };
        foreach (Match paragraph in paragraphs)
            lines.Add(PlainText(paragraph.Groups["body"].Value));
        return string.Join(Environment.NewLine + Environment.NewLine, lines);
    }

    /// <summary>
    /// Tags are stripped before entities are decoded, so "&lt;b&gt;A &amp;amp; B&lt;/b&gt;" becomes
    /// "A &amp; B" and a decoded &amp;lt; is never removed as markup.
    /// </summary>
    static string PlainText(string html) => WebUtility.HtmlDecode(Tags().Replace(html, "")).Trim();

    [GeneratedRegex("<p class=\"lead\">(?<body>.*?)</p>", RegexOptions.Singleline)]
    private static partial Regex Lead();
    /// <summary>
    /// The lazy match ends at the first &lt;/div&gt; that is followed by &lt;/section&gt;.
    /// </summary>
    [GeneratedRegex("<div class=\"wrap legal\"[^>]*>(?<body>.*?)</div>\\s*</section>", RegexOptions.Singleline)]
    private static partial Regex LegalSection();
    [GeneratedRegex("<(?<tag>h[12]|p|li)\\b[^>]*>(?<body>.*?)</\\k<tag>>", RegexOptions.Singleline)]
    private static partial Regex Paragraphs();
    [GeneratedRegex("<[^>]+>")]
    private static partial Regex Tags();
}
