/*
 * Turns the Cash-Interface 2 section of a JSON configuration into an immutable Ci2Config record.
 * Ci2ConfigParser.Parse reads each property leniently, so a missing or wrongly typed value falls
 * back to a default. It then combines range and format checks into validity flags. These flags do
 * not reject the input; they only decide whether Enabled or KeystrokeEnabled is set, so bad input
 * still yields a record that is switched off. Ci2Sources classifies channel source names, and
 * Ci2Config.IsSafeCreditsPath checks the keystroke credits file path.
 */
using System.Globalization;
using System.Text.Json;
using System.Text.RegularExpressions;
using CydaTro.Core.Lighting;

namespace CydaTro.Core.Payments;

public static class Ci2Sources
{
	public const string Cash = "cash";

	public static readonly string[] Card = ["nayax", "payter", "generic_terminal"];

	/// <summary>
	/// Ordinal match against the three card names; null is never a card.
	/// </summary>
	public static bool IsCard(string? s) => s is not null && Card.Contains(s);

	/// <summary>
	/// Used to validate every channel_sources value: only "cash" or one of the card names passes.
	/// </summary>
	public static bool IsKnown(string? s) => s == Cash || IsCard(s);
}

/// <summary>
/// Cash-Interface 2 settings. Disabled by default. cents_per_unit
/// (1..10000, default 1) is the display scale for credited units.
/// </summary>
public sealed record Ci2Config
{
	public bool Enabled { get; init; }
	/// <summary>"direct" or "keystroke".</summary>
	public string Mode { get; init; } = "direct";
	public bool KeystrokeEnabled { get; init; }
	/// <summary>Where the keystroke path reads its value lines: "file",
	/// "key" or "terminal".</summary>
	public string KeystrokeSource { get; init; } = "file";
	public string? KeystrokeKey { get; init; }
	/// <summary>The HID device path used by the terminal source.</summary>
	public string? TerminalKeyboardPath { get; init; }
	public string KeystrokeTrigger { get; init; } = "session";
	public string? KeystrokeCreditsPath { get; init; }

	/// <summary>
	/// Accepts only drive-rooted paths ending in .txt, at most 240 characters and without ".."; for
	/// example C:\credits\out.txt passes, while \\host\out.txt and C:\a\..\b.txt fail.
	/// </summary>
	public static bool IsSafeCreditsPath(string p) =>
		!string.IsNullOrWhiteSpace(p) && p.Length <= 240
		&& Regex.IsMatch(p, @"^[A-Za-z]:\\[^<>:""|?*]+\.txt$", RegexOptions.IgnoreCase)
		&& !p.Contains("..", StringComparison.Ordinal);

	public string? Port { get; init; }
	/// <summary>
	/// The parser stores at least 1 here, even when the input was invalid.
	/// </summary>
	public int CentsPerUnit { get; init; } = 1;
	public IReadOnlyDictionary<string, int> ExpectedValues { get; init; } = new Dictionary<string, int>();
	public bool OperatorActivated { get; init; }
	/// <summary>Channel number → source class ("cash" | "nayax" |
	/// "payter" | "generic_terminal"). Empty when the section is
	/// absent.</summary>
	public IReadOnlyDictionary<int, string> ChannelSources { get; init; } = new Dictionary<int, string>();
	/// <summary>price_cents; 0 when absent.</summary>
	public int PriceCents { get; init; }

	/// <summary>True when any channel carries a card source.</summary>
	public bool HasCardChannels => ChannelSources.Values.Any(Ci2Sources.IsCard);
}

public static class Ci2ConfigParser
{
	public static Ci2Config Parse(JsonElement? element)
	{
		// Missing, null or non-object input yields the default record, which is disabled.
		if (element is not { ValueKind: JsonValueKind.Object } o)
		{
			return new Ci2Config();
		}
		var port = o.TryGetProperty("port", out var p) && p.ValueKind == JsonValueKind.String ? p.GetString() : null;
		// A missing or non-Int32 cents_per_unit becomes 0, which fails the later 1..10000 check
		// and disables the configuration.
		var perUnit = o.TryGetProperty("cents_per_unit", out var c) && c.ValueKind == JsonValueKind.Number && c.TryGetInt32(out var cv) ? cv : 0;
		var expected = new Dictionary<string, int>(StringComparer.Ordinal);
		if (o.TryGetProperty("expected_values", out var ev) && ev.ValueKind == JsonValueKind.Object)
		{
			// Entries with other names or with non-integer or negative values are skipped silently
			// rather than invalidating anything; for example COIN16 or BILL0 is ignored.
			foreach (var prop in ev.EnumerateObject())
			{
				// Only the 30 configurable channels are value-bearing.
				if (Regex.IsMatch(prop.Name, "^(COIN|BILL)([1-9]|1[0-5])$")
					&& prop.Value is { ValueKind: JsonValueKind.Number } v && v.TryGetInt32(out var n) && n >= 0)
				{
					expected[prop.Name] = n;
				}
			}
		}
		// Only a literal JSON true counts; the string "true" does not.
		var wantsEnabled = o.TryGetProperty("enabled", out var e) && e.ValueKind == JsonValueKind.True;
		// Optional channel number → source class; any invalid entry
		// invalidates the whole configuration.
		var channels = new Dictionary<int, string>();
		var channelsValid = true;
		if (o.TryGetProperty("channel_sources", out var cs) && cs.ValueKind == JsonValueKind.Object)
		{
			foreach (var prop in cs.EnumerateObject())
			{
				// A non-string value becomes null, fails IsKnown and so marks the channels
				// invalid.
				var sourceText = prop.Value is { ValueKind: JsonValueKind.String } sv ? sv.GetString() : null;
				// NumberStyles.None accepts "01" as channel 1 but rejects "+3" or " 3".
				if (int.TryParse(prop.Name, NumberStyles.None, CultureInfo.InvariantCulture, out var ch)
					&& ch is >= 1 and <= 30 && Ci2Sources.IsKnown(sourceText))
				{
					channels[ch] = sourceText!;
				}
				else
				{
					channelsValid = false;
				}
			}
		}
		var price = o.TryGetProperty("price_cents", out var pc) && pc.ValueKind == JsonValueKind.Number && pc.TryGetInt32(out var pv) ? pv : 0;
		var hasCard = channels.Values.Any(Ci2Sources.IsCard);
		var wantedMode = o.TryGetProperty("mode", out var modeProp) && modeProp.ValueKind == JsonValueKind.String
			? modeProp.GetString() : "direct";
		var keystroke = wantedMode == "keystroke";
		var wantedSource = o.TryGetProperty("keystroke_source", out var srcProp) && srcProp.ValueKind == JsonValueKind.String
			? srcProp.GetString() : "file";
		var wantedKey = o.TryGetProperty("keystroke_key", out var kProp) && kProp.ValueKind == JsonValueKind.String
			? kProp.GetString() : null;
		var wantedCredits = o.TryGetProperty("keystroke_credits_path", out var cProp) && cProp.ValueKind == JsonValueKind.String
			? cProp.GetString() : null;
		var terminalSource = wantedSource == "terminal";
		var wantedTerminalPath = o.TryGetProperty("terminal_keyboard_path", out var tProp) && tProp.ValueKind == JsonValueKind.String
			? tProp.GetString() : null;
		// Terminal validity is judged on its own terms: keystroke mode, a HID device path prefix,
		// an allowed key and a price of 1..100000. Port, cents_per_unit, expected values and
		// channel checks play no part in it.
		var terminalValid = keystroke && terminalSource && wantedTerminalPath is
			{ Length: > 0 and <= 512 } t
			&& t.StartsWith(@"\\?\HID#", StringComparison.OrdinalIgnoreCase)
			&& Ci2KeystrokeKey.IsAllowedKey(wantedKey) && price is >= 1 and <= 100_000;
		// In keystroke mode with source "terminal" this is false, so the terminal path depends
		// only on terminalValid.
		var keystrokeValid = (string.IsNullOrEmpty(wantedCredits) || Ci2Config.IsSafeCreditsPath(wantedCredits!))
			&& (!keystroke || wantedSource == "file" || (wantedSource == "key" && Ci2KeystrokeKey.IsAllowedKey(wantedKey)));
		// Mode is "direct" or "keystroke" by exact match; anything else
		// invalidates the configuration.
		var modeOk = wantedMode is "direct" or "keystroke";
		// Direct mode needs a COM port and keystroke mode does not; expected_values must be
		// non-empty, and any card channel requires a price.
		var valid = modeOk && (keystroke || LightingValidation.IsComPort(port))
			&& perUnit is >= 1 and <= 10_000 && expected.Count > 0 && channelsValid && keystrokeValid
			&& (!hasCard || price is >= 1 and <= 100_000);
		// Enabled needs direct mode and KeystrokeEnabled needs keystroke mode, so at most one is
		// true. For example, keystroke mode with a valid terminal setup is enabled even when
		// expected_values is empty. A terminal source always uses the "session" trigger.
		var entered = new Ci2Config
		{
			Enabled = wantsEnabled && valid && !keystroke,
			Mode = keystroke ? "keystroke" : "direct",
			KeystrokeEnabled = wantsEnabled && (terminalSource ? terminalValid : valid && keystroke),
			KeystrokeSource = terminalSource ? "terminal" : wantedSource == "key" ? "key" : "file",
			KeystrokeKey = wantedSource is "key" or "terminal" ? wantedKey : null,
			TerminalKeyboardPath = terminalValid ? wantedTerminalPath : null,
			KeystrokeCreditsPath = string.IsNullOrEmpty(wantedCredits) ? null : wantedCredits,
			KeystrokeTrigger = !terminalSource && o.TryGetProperty("keystroke_trigger", out var trigProp)
				&& trigProp.ValueKind == JsonValueKind.String && trigProp.GetString() == "print" ? "print" : "session",
			Port = port,
			CentsPerUnit = Math.Max(perUnit, 1),
			ExpectedValues = expected,
			OperatorActivated = o.TryGetProperty("operator_activated", out var oa)
				&& oa.ValueKind == JsonValueKind.True,
			ChannelSources = channels,
			PriceCents = Math.Max(price, 0),
		};
		return entered;
	}
}
