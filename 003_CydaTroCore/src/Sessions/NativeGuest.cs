using System.Text.Encodings.Web;
using System.Text.Json;

namespace CydaTro.Core.Sessions;

/// <summary>The deterministic per-session plan across the three-device lifecycle: guest →
/// ready-gate → operator start acknowledgement → execution. Every gate evaluates only this
/// exact value, so selection/acknowledgement/server truth cannot drift apart.
/// The photo count is frozen at an accepted server offer; before that it is an explicit
/// 0 ("pending"), never a value smuggled out of the price.</summary>
public sealed record NativeGuestPlan(
    string DescriptorId,
    string SessionId,
    string StartKey,
    string TenantId,
    string DeviceId,
    string EnrollmentId,
    string ConfigVersion,
    string ConfigHash,
    string GuestHash,
    string CaptureMode,
    NativeGuestSelection Selection,
    JsonElement Template,
    NativeGuestCatalog Catalog,
    int PhotoCount,
    string StartedAt,
    string? ServerHash = null,
    int? ServerPriceCents = null,
    string? OfferHash = null);

/// <summary>Survey predicate/validation truth per visibility + required semantics: hidden
/// fields never span conditions, answer types are enforced, and canonical answer bytes hash for
/// the attribution envelope.</summary>
public static class NativeGuestValidation
{
    /// <summary>Close visibility under conditions to a fixpoint: a field whose condition
    /// references a hidden question is hidden, transitively. Answers for fields that are never
    /// visible are removed — nothing from a hidden subtree may cross.</summary>
    public static Dictionary<string, JsonElement> VisibleAnswers(GuestSurvey survey,
        IReadOnlyDictionary<string, JsonElement> answers)
    {
        // Works on a copy, so the caller's dictionary is never modified.
        var visible = new Dictionary<string, JsonElement>(answers);
        // Removing one answer can hide a field whose condition names it, so passes repeat until
        // one removes nothing. Keys are only ever removed, so at most answers.Count + 1 passes
        // run.
        bool changed;
        do
        {
            changed = false;
            foreach (var field in survey.Fields)
            {
                if (Visible(field, visible)) continue;
                // Remove reports false for a hidden field that has no answer, so such a field does
                // not force another pass.
                changed |= visible.Remove(field.Id);
            }
        }
        while (changed);
        return visible;
    }

    /// <summary>Canonical byte representation a guest answer hashes over deterministically: an
    /// object graph is serialized with sorted keys, without whitespace or HTML escaping.</summary>
    public static string Hash(JsonElement value) =>
        Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(
            System.Text.Encoding.UTF8.GetBytes(Canonical(value)))).ToLowerInvariant();

    /// <summary>Canonical textual form following RFC 8785 (JCS) for this contract's answer
    /// values (strings, finite numbers, booleans, null, arrays, objects): object members are
    /// sorted by their UTF-16 code-unit sequence (StringComparer.Ordinal — never culture, never
    /// enumeration order), no insignificant whitespace, strings with the named-control,
    /// quote and backslash escapes, and numbers as ECMA-262 Number::toString would print them.
    /// Lone surrogates are written as \uXXXX escapes.</summary>
    private static string Canonical(JsonElement v) => v.ValueKind switch
    {
        JsonValueKind.Object => "{" + string.Join(",", v.EnumerateObject().OrderBy(p => p.Name, StringComparer.Ordinal)
            .Select(p => StringScalar(p.Name) + ":" + Canonical(p.Value))) + "}",
        JsonValueKind.Array => "[" + string.Join(",", v.EnumerateArray().Select(Canonical)) + "]",
        JsonValueKind.String => StringScalar(v.GetString() ?? ""),
        JsonValueKind.Number => NumberScalar(v.GetDouble()),
        _ => v.GetRawText(),
    };

    /// <summary>RFC 8785 string form per ECMA-262 JSON.quote: only the named control escapes
    /// are used (\b \f \n \r \t), \u00XX for the remaining C0 controls, `\"` and `\\` for their
    /// characters, \uXXXX for a surrogate that is not part of a valid pair, and everything else
    /// emitted verbatim — so DEL (U+007F) stays a literal char.</summary>
    private static string StringScalar(string text)
    {
        var b = new System.Text.StringBuilder("\"");
        for (var i = 0; i < text.Length; i++)
        {
            var c = text[i];
            switch (c)
            {
                case '"': b.Append("\\\""); continue;
                case '\\': b.Append("\\\\"); continue;
                case '\b': b.Append("\\b"); continue;
                case '\f': b.Append("\\f"); continue;
                case '\n': b.Append("\\n"); continue;
                case '\r': b.Append("\\r"); continue;
                case '\t': b.Append("\\t"); continue;
            }
            // C0 controls and lone surrogates are escaped; DEL and all other code units verbatim.
            var loneSurrogate = char.IsSurrogate(c)
                && (!char.IsHighSurrogate(c) || i + 1 >= text.Length || !char.IsLowSurrogate(text[i + 1]))
                && (!char.IsLowSurrogate(c) || i <= 0 || !char.IsHighSurrogate(text[i - 1]));
            if (c < 0x20 || loneSurrogate) b.Append("\\u").Append(((int)c).ToString("x4"));
            else b.Append(c);
        }
        return b.Append('"').ToString();
    }

    /// <summary>ECMA-262 Number::toString for a double, as RFC 8785 mandates: non-finite inputs
    /// print "null", zero (+0 and -0) prints "0" per the spec, and values within the positional
    /// range print without exponent (1e0→"1") while large and small magnitudes keep scientific
    /// form (1e21→"1e+21", 1e-7→"1e-7"). Shortest-round-trip digits (.NET "R") drive the
    /// rendering so the value round-trips exactly.</summary>
    private static string NumberScalar(double value)
    {
        if (!double.IsFinite(value)) return "null";
        // -0 == 0 is true, so "-0" is never printed.
        if (value == 0d) return "0";
        // Shortest round-trip digits in ECMA-262 exponential form: "-1.2345E-05" / "1E+21".
        var shortest = value.ToString("R", System.Globalization.CultureInfo.InvariantCulture)
            .ToLowerInvariant();
        // "1e+21" splits into "1" and "+21". A string without 'e' yields a single part.
        var split = shortest.Split('e');
        if (split.Length == 1) return shortest; // already positional
        // int.Parse accepts the sign and leading zeros, so "+21" gives 21 and "-05" gives -5.
        var decimalExponent = int.Parse(split[1], System.Globalization.CultureInfo.InvariantCulture);
        // Magnitudes in [1e-6, 1e21) print positionally, as ECMA-262 requires; everything else
        // keeps "e" form.
        if (Math.Abs(value) is >= 1e-6 and < 1e21)
        {
            // The sign is stripped first so the dot index counts mantissa digits only.
            var negative = split[0].StartsWith('-');
            var digits = negative ? split[0][1..] : split[0];
            var dot = digits.IndexOf('.');
            // "1.2345e-05": dot 1, exponent -5, decimalPoint -4, giving "0." + "0000" + "12345" =
            // "0.000012345". "1e+16": decimalPoint 17, giving "1" followed by 16 zeros.
            var decimalPoint = (dot < 0 ? digits.Length : dot) + decimalExponent;
            var noDot = digits.Replace(".", "");
            string positional = decimalPoint <= 0
                ? "0." + new string('0', -decimalPoint) + noDot
                : decimalPoint >= noDot.Length
                    ? noDot + new string('0', decimalPoint - noDot.Length)
                    : noDot[..decimalPoint] + "." + noDot[decimalPoint..];
            return negative ? "-" + positional : positional;
        }
        // Outside the range the exponent is re-rendered without padding, so "1e-07" becomes "1e-7"
        // and the mantissa keeps its sign and dot.
        var exponent = decimalExponent >= 0 ? "+" : "-";
        return split[0] + "e" + exponent + Math.Abs(decimalExponent).ToString(
            System.Globalization.CultureInfo.InvariantCulture);
    }

    // ---- pure mirrors of the web's GuestField predicates (only this exact plan is fixed) ----
    public static bool Visible(GuestField field, IReadOnlyDictionary<string, JsonElement> answers)
    {
        if (field.Condition is null) return true;
        // A missing answer satisfies a condition only when the expected value is empty.
        if (!answers.TryGetValue(field.Condition.FieldId, out var answer)) return field.Condition.Expected == "";
        // An array answer (multiple choice) satisfies the condition when any element's text equals
        // the expected value.
        if (answer.ValueKind == JsonValueKind.Array) return answer.EnumerateArray().Any(v => v.ToString() == field.Condition.Expected);
        // Booleans are lowercased so they compare as "true" or "false". Other kinds compare by
        // their ToString text.
        return (answer.ValueKind is JsonValueKind.True or JsonValueKind.False
            ? answer.ToString().ToLowerInvariant() : answer.ToString()) == field.Condition.Expected;
    }

    /// <summary>Null = valid. Validates one answer against its field's type + options.
    /// Headings/richtext are display-only and carry no answer; the returned strings match the
    /// web validator's output.</summary>
    public static string? AnswerRefusal(GuestField field, JsonElement? answer)
    {
        if (field.Type is "heading" or "richtext") return null;
        // Null, a blank string, an empty array and false all count as no answer. An unticked
        // required checkbox or consent therefore refuses as required.
        if (answer is null or { ValueKind: JsonValueKind.Null }
            || answer is { ValueKind: JsonValueKind.String } s && string.IsNullOrWhiteSpace(s.GetString())
            || answer is { ValueKind: JsonValueKind.Array } a && a.GetArrayLength() == 0
            || answer is { ValueKind: JsonValueKind.False })
            return field.Required ? "Dit veld is verplicht" : null;
        var value = answer!.Value;
        // False was already handled above, so in practice only true passes here.
        if (field.Type is "checkbox" or "marketing_consent")
            return value.ValueKind is JsonValueKind.True or JsonValueKind.False ? null : "Ongeldig antwoord";
        if (field.Type is "single_choice" or "image_choice" or "multi_choice")
        {
            if (field.Type == "multi_choice" && value.ValueKind != JsonValueKind.Array) return "Ongeldig antwoord";
            var values = value.ValueKind == JsonValueKind.Array
                ? value.EnumerateArray().Select(x => x.GetString()).ToArray()
                : new[] { value.GetString() };
            // Every selected value must equal some option value. Repeated selections are not
            // refused.
            return values.All(x => field.Options.Any(o => o.Value == x)) ? null : "Keuze niet beschikbaar";
        }
        if (value.ValueKind != JsonValueKind.String) return "Ongeldig antwoord";
        var text = value.GetString() ?? "";
        // Length is counted in UTF-16 code units.
        if (text.Length > 100000) return "Antwoord te lang";
        if (field.Type == "email" && !System.Text.RegularExpressions.Regex.IsMatch(text, @"^[^\s@]+@[^\s@]+\.[^\s@]+$")) return "Vul een geldig e-mailadres in";
        if (field.Type == "date" && !DateOnly.TryParseExact(text, "yyyy-MM-dd", out _)) return "Vul een geldige datum in";
        return null;
    }

    /// <summary>Validate a full answer set against the plan's assigned survey: unknown fields,
    /// invisible fields with answers, and (when `complete`) missing required visible answers all
    /// refuse, so no trusted-envelope path can carry a hidden subtree or an incomplete survey.</summary>
    public static void ValidateSurvey(GuestSurvey? survey, Dictionary<string, JsonElement> answers, bool complete)
    {
        if (survey is null)
        {
            // With no survey assigned, any answer at all refuses.
            if (answers.Count > 0) throw new InvalidOperationException("survey_not_assigned");
            return;
        }
        foreach (var (key, value) in answers)
        {
            // SingleOrDefault also throws when two fields share an id.
            var field = survey.Fields.SingleOrDefault(f => f.Id == key) ?? throw new InvalidOperationException("survey_field_unknown");
            // Visibility is judged against the submitted set itself, so an answer whose condition
            // is not met refuses.
            if (!Visible(field, answers) || AnswerRefusal(field, value) is not null)
                throw new InvalidOperationException("survey_answer_invalid");
        }
        // Visible unanswered fields go through AnswerRefusal with null. Only required ones refuse;
        // optional ones pass.
        if (complete && survey.Fields.Where(f => Visible(f, answers)).Any(f => AnswerRefusal(f, answers.TryGetValue(f.Id, out var v) ? v : null) is not null))
            throw new InvalidOperationException("survey_required");
    }
}
