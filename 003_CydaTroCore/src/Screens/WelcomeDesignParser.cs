/*
 * Turns a guest design JSON string into ready-to-paint screen designs: the welcome screen assigned
 * to the device, at most one design per camera phase, and a countdown look. ParseSet is the single
 * entry point that parses the document, keeps the non-deleted screens, picks one screen per role
 * and hands each to Build. Build resolves the block list through BlocksFor, falling back to
 * LegacyBlocks for older screens, and reads each value through the Str, Num and Bool helpers,
 * which return the given fallback whenever a key is missing or has the wrong JSON kind. Parsing
 * failures and a missing brand object yield null rather than an exception.
 */
using System.Text.Json;
using System.Text.RegularExpressions;

namespace CydaTro.Core.Screens;

/// <summary>
/// Parses the guest design JSON into the welcome screen and the camera-phase screens.
/// A missing or odd value falls back to a default. JSON only; the caller already fetched
/// the HTTP response.
/// </summary>
public static class WelcomeDesignParser
{
    /// <summary>Camera phases that can have a screen of their own.</summary>
    public static readonly IReadOnlyList<string> PhaseRoles = ["choose", "preparing", "countdown", "review", "result"];

    /// <summary>Block types this runner paints; anything else is reported back and skipped.</summary>
    public static readonly IReadOnlySet<string> Supported = new HashSet<string>(StringComparer.Ordinal)
    {
        "logo", "eventLabel", "headline", "subline", "hint", "text", "instruction", "credit", "image",
        "startButton", "hotspot", "clock", "steps", "filmstrip", "icon", "paymentQr",
    };

    /// <summary>Ids the runner knows as icons.</summary>
    public static readonly IReadOnlySet<string> IconIds = new HashSet<string>(StringComparer.Ordinal)
    {
        "camera", "mouse-pointer-click", "circle-dot", "hand", "qr-code", "arrow-right", "arrow-down", "sparkles",
    };

    /// <summary>
    /// Keyed by the screen's fontId; FontStackFor uses the "instrument" entry for any unknown or
    /// null id.
    /// </summary>
    private static readonly Dictionary<string, string> FontStacks = new(StringComparer.Ordinal)
    {
        ["instrument"] = "\"Instrument Sans Variable\", \"Instrument Sans\", ui-sans-serif, system-ui, sans-serif",
        ["onest"] = "\"Onest Variable\", \"Onest\", ui-sans-serif, system-ui, sans-serif",
        ["display"] = "\"Bebas Neue\", \"Arial Narrow\", system-ui, sans-serif",
        ["figtree"] = "\"Figtree\", ui-sans-serif, system-ui, sans-serif",
        ["montserrat"] = "\"Montserrat\", ui-sans-serif, system-ui, sans-serif",
        ["oswald"] = "\"Oswald\", \"Arial Narrow\", system-ui, sans-serif",
        ["playfair"] = "\"Playfair Display\", Georgia, serif",
        ["cormorant"] = "\"Cormorant Garamond\", Georgia, serif",
        ["lobster"] = "\"Lobster\", \"Brush Script MT\", cursive",
        ["pacifico"] = "\"Pacifico\", \"Brush Script MT\", cursive",
        ["bungee"] = "\"Bungee\", Impact, system-ui, sans-serif",
        ["system"] = "ui-sans-serif, system-ui, -apple-system, \"Segoe UI\", sans-serif",
    };

    /// <summary>
    /// Named button colors; Build uses the "red" entry's value for any name that is not listed and
    /// is not "custom".
    /// </summary>
    private static readonly Dictionary<string, string> ButtonHex = new(StringComparer.Ordinal)
    {
        ["red"] = "#E5342E", ["blue"] = "#2E6BE5", ["green"] = "#2EA84A", ["yellow"] = "#E5C22E", ["black"] = "#111111",
        ["white"] = "#FFFFFF",
    };
    /// <summary>
    /// Dutch color words for the same keys as ButtonHex, spliced into the start instruction as
    /// "Druk op de {word} knop".
    /// </summary>
    private static readonly Dictionary<string, string> ButtonWords = new(StringComparer.Ordinal)
    {
        ["red"] = "rode", ["blue"] = "blauwe", ["green"] = "groene", ["yellow"] = "gele", ["black"] = "zwarte",
        ["white"] = "witte",
    };

    /// <summary>
    /// Per experience id, a default label and icon; the label is used when an explicit experience
    /// omits "label", and the whole table (minus testimonial) is used when a screen has no
    /// "experiences" array.
    /// </summary>
    private static readonly Dictionary<string, (string, string)> ExperienceDefaults = new(StringComparer.Ordinal)
    {
        ["photo"] = ("Foto", "camera"), ["slomo"] = ("Slomo", "video"), ["gif"] = ("GIF", "image"),
        ["video"] = ("Video", "film"), ["boomerang"] = ("Boomerang", "refresh-cw"),
        ["testimonial"] = ("Getuigenis", "clapperboard"),
    };

    /// <summary>
    /// Accepts #RGB, #RRGGBB or #RRGGBBAA after trimming and returns the trimmed value, otherwise
    /// null; for example " #abc " gives "#abc" and "abc" gives null.
    /// </summary>
    internal static string ValidHexColor(string v) => Regex.IsMatch(v.Trim(), "^#(?:[0-9a-fA-F]{3}|[0-9a-fA-F]{6}|[0-9a-fA-F]{8})$") ? v.Trim() : null;
    /// <summary>
    /// Returns the trimmed value only for an https URL (case-insensitive scheme) or a path starting
    /// with '/', otherwise null.
    /// </summary>
    internal static string ValidImageUrl(string v) { v = v.Trim(); return v.StartsWith("https://", StringComparison.OrdinalIgnoreCase) || v.StartsWith('/') ? v : null; }

    /// <summary>Whether the camera plays behind the screen in this phase.</summary>
    public static bool CameraBehind(string role) => role is "preparing" or "countdown";

    /// <summary>Resolved font stack.</summary>
    public static string FontStackFor(string id) =>
        FontStacks.GetValueOrDefault(id ?? "", FontStacks["instrument"]);

    /// <summary>Start instruction for the given start control.</summary>
    public static string InstructionText(string control) => control switch
    {
        "button" => "Druk op de startknop om te beginnen.",
        "touch" => "Tik op het scherm om te beginnen.",
        _ => "Druk op de startknop of tik op het scherm.",
    };

    /// <summary>Nearest canvas format for a real panel.</summary>
    public static string FormatFor(double width, double height)
    {
        // Zero or negative sizes fall back to 1920x1080, which also avoids dividing by zero.
        var w = width > 0 ? width : 1920;
        var h = height > 0 ? height : 1080;
        // The nearest format is the one whose ratio is closest on a log scale, so being twice too
        // wide counts the same as being twice too tall. For 1280x1024 the ratio is 1.25;
        // |log(1.25/1.333)| is about 0.065 against 0.35 for 16:9, so "4:3" wins.
        var ratio = w / h;
        (string Id, double R)[] formats = [("16:9", 16 / 9.0), ("4:3", 4 / 3.0), ("3:4", 3 / 4.0), ("9:16", 9 / 16.0)];
        // OrderBy is stable, so on an exact tie the earlier entry in the list is chosen.
        return formats.OrderBy(f => Math.Abs(Math.Log(ratio / f.R))).First().Id;
    }

    /// <summary>The welcome screen only, for the given format.</summary>
    public static WelcomeDesign TryParse(string guestJson, string format,
        IReadOnlyCollection<string> availableModes = null, IReadOnlyCollection<string> startableModes = null) =>
        ParseSet(guestJson, format, availableModes, startableModes)?.Welcome;

    /// <summary>
    /// Every start-mode screen from guest.json in one parse: the welcome plus one design per
    /// camera phase.
    /// </summary>
    public static GuestDesignSet ParseSet(string guestJson, string format,
        IReadOnlyCollection<string> availableModes = null, IReadOnlyCollection<string> startableModes = null)
    {
        // Null, empty or whitespace input returns null without attempting a parse.
        if (string.IsNullOrWhiteSpace(guestJson))
        {
            return null;
        }
        try
        {
            // The document is disposed at the end of the try block; every JsonElement read from it
            // is consumed inside this block, and Build copies the values out into records before
            // returning.
            using var doc = JsonDocument.Parse(guestJson);
            var root = doc.RootElement;
            // Without an object-valued "brand" there is nothing to build, so the whole set is
            // null.
            if (root.ValueKind != JsonValueKind.Object || !root.TryGetProperty("brand", out var brand) || brand.ValueKind != JsonValueKind.Object)
            {
                return null;
            }
            // A missing "device" leaves a default element whose ValueKind is Undefined; later
            // reads check for Object before using it.
            root.TryGetProperty("device", out var device);
            var logoRaw = Str(brand, "logoUrl");
            var logo = logoRaw is { Length: > 0 } ? logoRaw : null;

            var screens = new List<JsonElement>();
            if (brand.TryGetProperty("screens", out var all) && all.ValueKind == JsonValueKind.Array)
            {
                foreach (var s in all.EnumerateArray())
                {
                    // Screens whose "deletedAt" is missing, empty or not a string are kept; any
                    // non-empty string marks the screen as deleted.
                    if (s.ValueKind == JsonValueKind.Object && Str(s, "deletedAt").Length == 0)
                    {
                        screens.Add(s);
                    }
                }
            }

            // Welcome stays null when the device names no screenId or when that id matches no kept
            // screen; phase screens are still built in that case.
            WelcomeDesign welcome = null;
            var screenId = device.ValueKind == JsonValueKind.Object ? Str(device, "screenId") : "";
            if (screenId.Length > 0)
            {
                // FirstOrDefault on a JsonElement sequence yields a default element when nothing
                // matches, which is why the next line tests ValueKind instead of null.
                var assigned = screens.FirstOrDefault(s => Str(s, "id") == screenId);
                if (assigned.ValueKind == JsonValueKind.Object)
                {
                    welcome = Build(assigned, "welcome", format, logo, availableModes, startableModes);
                }
            }

            var phaseScreens = new Dictionary<string, WelcomeDesign>(StringComparer.Ordinal);
            // settings and session fall back to default elements, so Str on them returns "" and
            // Countdown gets its non-object defaults.
            var settings = brand.TryGetProperty("settings", out var s2) && s2.ValueKind == JsonValueKind.Object ? s2 : default;
            var session = device.ValueKind == JsonValueKind.Object && device.TryGetProperty("sessionSettings", out var ss) && ss.ValueKind == JsonValueKind.Object ? ss : default;
            // Each role is resolved independently and a role with no screens gets no entry in the
            // dictionary.
            foreach (var role in PhaseRoles)
            {
                var roleScreens = screens.Where(s => Str(s, "role") == role).ToList();
                if (roleScreens.Count == 0)
                {
                    continue;
                }
                // Only the "result" role honours an explicit selection: the device session setting
                // wins, then the brand setting.
                var selectedId = role == "result" ? Str(session, "resultScreenId") : "";
                if (role == "result" && selectedId.Length == 0)
                {
                    selectedId = Str(settings, "resultScreenId");
                }
                // An explicit selection that matches no result screen leaves the role without a
                // design; it does not fall back to the selection rules below.
                if (selectedId.Length > 0)
                {
                    var by = roleScreens.FirstOrDefault(s => Str(s, "id") == selectedId);
                    if (by.ValueKind == JsonValueKind.Object)
                    {
                        phaseScreens[role] = Build(by, role, format, logo, availableModes, startableModes);
                    }
                    continue;
                }
                // Without a selection, a phase screen sharing the welcome screen's themePack is
                // preferred. The welcome's themePack is looked up again from the raw screens by
                // its id.
                var linked = welcome != null
                    ? screens.Where(s => Str(s, "id") == welcome.ScreenId).Select(s => Str(s, "themePack")).FirstOrDefault() ?? ""
                    : "";
                var og = linked.Length > 0
                    ? roleScreens.FirstOrDefault(s => Str(s, "themePack") == linked)
                    : default;
                // Next preference is the first screen that is not a version of another (empty
                // "versionOf"); a themePack match overrides it.
                var original = roleScreens.FirstOrDefault(s => Str(s, "versionOf").Length == 0);
                if (og.ValueKind == JsonValueKind.Object)
                {
                    original = og;
                }
                if (original.ValueKind != JsonValueKind.Object)
                {
                    // If every role screen is a version, the first one in document order is used.
                    original = roleScreens[0];
                }
                phaseScreens[role] = Build(original, role, format, logo, availableModes, startableModes);
            }
            return new GuestDesignSet(welcome, phaseScreens, Countdown(settings));
        }
        catch (JsonException)
        {
            // Malformed JSON returns null like every other unusable input; only JsonException is
            // caught here.
            return null;
        }
    }

    /// <summary>Brand logo without building the screens.</summary>
    public static string BrandLogo(string guestJson)
    {
        if (string.IsNullOrWhiteSpace(guestJson))
        {
            return null;
        }
        try
        {
            using var doc = JsonDocument.Parse(guestJson);
            // Unlike ParseSet, brand need not be an object; Str returns "" for any other kind,
            // which becomes null below.
            if (doc.RootElement.ValueKind == JsonValueKind.Object && doc.RootElement.TryGetProperty("brand", out var brand))
            {
                var logo = Str(brand, "logoUrl");
                return logo is { Length: > 0 } ? logo : null;
            }
        }
        catch (JsonException)
        {
        }
        return null;
    }

    private static CountdownLook Countdown(JsonElement s)
    {
        // Brand settings that are not an object give the fixed defaults: "pop" animation, size 45,
        // no ring, empty texts and no colors, image or dim.
        if (s.ValueKind != JsonValueKind.Object)
        {
            return new CountdownLook("pop", 45, false, "", "", null, null, null, 0);
        }
        // NaN marks a missing or non-numeric size so it can be told apart from a real value.
        var size = Num(s, "countdownSize", double.NaN);
        var finalWord = Str(s, "countdownFinalWord").Trim();
        var message = Str(s, "countdownMessage").Trim();
        // The size is rounded then clamped to 20..70, so 12 becomes 20 and 80.4 becomes 70;
        // Math.Round rounds halves to even, so 44.5 becomes 44. Texts are trimmed then cut to 16
        // and 60 characters, colors and image go through the validators, and dim is rounded and
        // clamped to 0..90.
        return new CountdownLook(
            Str(s, "countdownAnimation", "pop"),
            double.IsFinite(size) ? Math.Clamp(Math.Round(size), 20, 70) : 45,
            s.TryGetProperty("countdownRing", out var ring) && ring.ValueKind == JsonValueKind.True,
            finalWord.Length > 16 ? finalWord[..16] : finalWord,
            message.Length > 60 ? message[..60] : message,
            ValidHexColor(Str(s, "countdownTextColor")),
            ValidHexColor(Str(s, "countdownBackgroundColor")),
            ValidImageUrl(Str(s, "countdownBackgroundImage")),
            Math.Clamp(Math.Round(Num(s, "countdownDim", 0)), 0, 90));
    }

    private static WelcomeDesign Build(JsonElement screen, string role, string format, string logo,
        IReadOnlyCollection<string> availableModes, IReadOnlyCollection<string> startableModes)
    {
        // startControl is read unvalidated; any value other than "button" or "touch" behaves like
        // "both" in the text choices below.
        var control = Str(screen, "startControl", "both");
        bool showLogo = Bool(screen, "showLogo", true), showTitle = Bool(screen, "showTitle", true),
            showInstruction = Bool(screen, "showInstruction", true), showStart = Bool(screen, "showStartButton", true),
            showSteps = Bool(screen, "showSteps", true), showFilmstrip = Bool(screen, "showFilmstrip", false);
        // touch is true for "touch" or "both", and it gates the start button, so a screen with
        // control "button" never shows a startButton block or the floating start.
        var touch = control is "touch" or "both";

        // Maps each block type to the screen-level toggle that can hide it; types with no toggle
        // are always shown.
        bool Shown(string type) => type switch
        {
            "logo" => showLogo,
            "headline" or "eventLabel" => showTitle,
            "hint" or "subline" or "instruction" => showInstruction,
            "steps" => showSteps,
            "filmstrip" => showFilmstrip,
            "startButton" => showStart && touch,
            _ => true,
        };

        // Non-object entries in the block list are dropped before parsing; the type comes from the
        // block's own "type" string.
        var parsed = BlocksFor(screen, format).Where(b => b.ValueKind == JsonValueKind.Object)
            .Select(b => Block(b, Str(b, "type"))).ToList();
        // Legacy layout is synthesised only when no blocks were found and the screen still carries
        // old-style content: headline or subline text, or an explicitly present and true showSteps
        // or showFilmstrip.
        if (parsed.Count == 0 && (Str(screen, "headline").Length > 0 || Str(screen, "subline").Length > 0
                || (Has(screen, "showSteps") && showSteps)
                || (Has(screen, "showFilmstrip") && showFilmstrip)))
        {
            parsed = LegacyBlocks(screen, showLogo, showSteps, showFilmstrip);
        }

        var blocks = new List<WelcomeBlock>();
        var unsupported = new SortedSet<string>(StringComparer.Ordinal);
        // Hidden blocks are dropped silently, while shown blocks of an unknown type are collected
        // once each, sorted ordinally, for reporting.
        foreach (var (block, visible) in parsed)
        {
            if (!visible || !Shown(block.Type))
            {
                continue;
            }
            if (!Supported.Contains(block.Type))
            {
                unsupported.Add(block.Type);
                continue;
            }
            blocks.Add(block);
        }
        // Sorts by z with the original index as tiebreaker, so blocks with equal z keep their
        // document order.
        blocks = blocks.Select((b, i) => (b, i)).OrderBy(x => x.b.Z).ThenBy(x => x.i).Select(x => x.b).ToList();

        var rawButton = Str(screen, "buttonColor", "red");
        var rawCustom = Str(screen, "buttonColorCustom");
        // "custom" with an empty buttonColorCustom falls back to the dark value; the custom value
        // is not validated here.
        var buttonColor = rawButton == "custom"
            ? (rawCustom.Length > 0 ? rawCustom : "#111111")
            : ButtonHex.GetValueOrDefault(rawButton, "#E5342E");
        // White and yellow buttons get dark text and every other choice, custom included, gets
        // white text.
        var buttonTextColor = rawButton is "white" or "yellow" ? "#111111" : "#FFFFFF";
        var portrait = format is "9:16" or "3:4";
        var behind = CameraBehind(role);
        // Phases with the camera behind get no background image or video. Portrait formats prefer
        // backgroundImagePortrait and fall back to backgroundImage when it is empty.
        var background = behind
            ? null
            : portrait && Str(screen, "backgroundImagePortrait") is { Length: > 0 } portraitImage ? portraitImage
            : Str(screen, "backgroundImage") is { Length: > 0 } image ? image : null;
        var videos = new List<string>();
        if (!behind)
        {
            // The single backgroundVideo comes first; entries of backgroundVideos are appended in
            // order, skipping empty URLs and URLs already in the list.
            if (screen.TryGetProperty("backgroundVideo", out var one) && one.ValueKind == JsonValueKind.Object
                && Str(one, "url") is { Length: > 0 } single)
            {
                videos.Add(single);
            }
            if (screen.TryGetProperty("backgroundVideos", out var many) && many.ValueKind == JsonValueKind.Array)
            {
                foreach (var entry in many.EnumerateArray())
                {
                    if (entry.ValueKind == JsonValueKind.Object && Str(entry, "url") is { Length: > 0 } url && !videos.Contains(url))
                    {
                        videos.Add(url);
                    }
                }
            }
        }

        var mentionButton = Bool(screen, "mentionButtonColor", true);
        // A custom color is named by its trimmed value itself, e.g. "Druk op de #FF0000 knop";
        // otherwise the Dutch word is used, or "" for an unknown name.
        var custom = rawButton == "custom" && rawCustom.Trim() is { Length: > 0 } hex ? hex : null;
        var word = custom ?? ButtonWords.GetValueOrDefault(rawButton, "");
        // With mentionButtonColor false or no word, the plain "Druk op de knop" is used. For
        // "blue" and control "both" the step reads "Druk op de blauwe knop of tik op het scherm".
        var instructionText = mentionButton && word.Length > 0
            ? $"Druk op de {word} knop"
            : "Druk op de knop";
        var startText = control == "button" ? instructionText
            : control == "touch" ? "Tik op het scherm"
            : $"{instructionText} of tik op het scherm";
        var qrActive = Bool(screen, "qrActive", true);
        var printActive = Bool(screen, "printActive", false);
        // Four cases: QR and print together, QR only (the default, since qrActive defaults to
        // true), print only, or neither.
        var deliveryText = (qrActive && printActive) ? "Scan de QR-code of pak je fotostrip"
            : qrActive ? "Scan na afloop de QR-code"
            : printActive ? "Pak je fotostrip" : "Geniet van het moment";

        // The middle step is flagged true and carries the start instruction; the other two are
        // fixed texts.
        WelcomeStep[] steps =
        [
            new WelcomeStep("1", "Ga klaarstaan en kijk naar de camera", false),
            new WelcomeStep("2", startText, true),
            new WelcomeStep("3", deliveryText, false),
        ];

        var experiences = new List<WelcomeExperience>();
        if (screen.TryGetProperty("experiences", out var raw) && raw.ValueKind == JsonValueKind.Array)
        {
            foreach (var e in raw.EnumerateArray())
            {
                if (e.ValueKind != JsonValueKind.Object)
                {
                    continue;
                }
                // Only an explicit false disables an experience; a missing or non-boolean
                // "enabled" keeps it.
                if (e.TryGetProperty("enabled", out var enabled) && enabled.ValueKind == JsonValueKind.False)
                {
                    continue;
                }
                var id = Str(e, "id", "photo");
                // Unknown ids use the id itself as label. The icon always falls back to "camera",
                // not to the table's icon.
                var fallback = ExperienceDefaults.TryGetValue(id, out var f) ? f : (id, "camera");
                // Every experience starts as startable; startableModes may clear that below.
                experiences.Add(new WelcomeExperience(id, Str(e, "label", fallback.Item1), Str(e, "icon", "camera"), Str(e, "hint", ""), true));
            }
        }
        else
        {
            // Default experiences when no array is given: every table entry except testimonial,
            // with the table's label and icon.
            experiences.AddRange(ExperienceDefaults.Where(kv => kv.Key != "testimonial")
                .Select(kv => new WelcomeExperience(kv.Key, kv.Value.Item1, kv.Value.Item2, "", true)));
        }

        // Availability decides what the attendant sees at all; the configured order stays.
        if (availableModes != null)
        {
            // A null availableModes means no filtering; an empty collection removes every
            // experience. Where() keeps the configured order.
            experiences = experiences.Where(e => availableModes.Contains(e.Id)).ToList();
        }
        if (startableModes != null)
        {
            // Only the Startable flag changes; unavailable modes were already removed above.
            experiences = experiences.Select(e => e with { Startable = startableModes.Contains(e.Id) }).ToList();
        }

        // A missing or non-object chooser makes every getter return its fallback.
        var ch = screen.TryGetProperty("chooser", out var chRaw) && chRaw.ValueKind == JsonValueKind.Object ? chRaw : default;
        double Cget(string k, double f) => ch.ValueKind == JsonValueKind.Object ? Num(ch, k, f) : f;
        string Ccget(string k, string f) => ch.ValueKind == JsonValueKind.Object ? Str(ch, k, f) : f;
        bool Cbget(string k, bool f) => ch.ValueKind == JsonValueKind.Object && ch.TryGetProperty(k, out var v)
            && v.ValueKind is JsonValueKind.True or JsonValueKind.False ? v.GetBoolean() : f;
        // columns is truncated to int, so 2.9 gives 2; the default 0 is passed through unchanged.
        var chooser = new WelcomeChooser(
            Ccget("headline", "Wat wil je maken?"),
            Ccget("cardShape", "square"), Ccget("cardStyle", "outline"), Ccget("cardBg", "transparent"),
            Ccget("cardTextColor", "#FFFFFF"), Ccget("borderColor", ""),
            (int)Cget("columns", 0), Cget("gap", 3.2), Cget("iconSize", 5.2), Cget("labelSize", 2),
            Cget("hintSize", 1.4), Cbget("showIcon", true), Cbget("showHint", false), Cbget("uppercase", true), Cget("dim", 85));

        var fs = screen.TryGetProperty("filmstripSettings", out var fsRaw) && fsRaw.ValueKind == JsonValueKind.Object ? fsRaw : default;
        var filmstrip = new WelcomeFilmstrip(
            fs.ValueKind == JsonValueKind.Object ? (int)Math.Clamp(Num(fs, "count", 6), 1, 20) : 6,
            fs.ValueKind == JsonValueKind.Object ? Num(fs, "angle", 6) : 6,
            fs.ValueKind == JsonValueKind.Object ? Num(fs, "opacity", 100) : 100,
            fs.ValueKind == JsonValueKind.Object && fs.TryGetProperty("grayscale", out var gs) && gs.ValueKind == JsonValueKind.True);

        // The dock value may be any JSON kind; Str returns "" for anything that is not an object,
        // so every color then takes its default.
        var dock = screen.TryGetProperty("paymentDockStyle", out var dockRaw) ? dockRaw : default;
        var dockDefault = WelcomePaymentDock.Default;
        string Hex(string key, string fallback)
        {
            var v = Str(dock, key);
            // Only the 7-character #RRGGBB form is accepted here; #RGB and #RRGGBBAA, which
            // ValidHexColor allows, fall back to the default.
            return v.Length == 7 && v[0] == '#' && v.Skip(1).All(Uri.IsHexDigit) ? v : fallback;
        }
        var paymentDock = new WelcomePaymentDock(
            Hex("backgroundColor", dockDefault.BackgroundColor),
            Hex("textColor", dockDefault.TextColor),
            Hex("borderColor", dockDefault.BorderColor));

        // Screens in a camera-behind phase get a transparent background color so the camera shows
        // through. The floating start is shown only when enabled, the start is shown and
        // touchable, and no startButton block already exists.
        return new WelcomeDesign(
            Str(screen, "id"), role, Str(screen, "layout", "standard"), FontStackFor(Str(screen, "fontId", "instrument")),
            Str(screen, "textColor", "#FFFFFF"), behind ? "transparent" : Str(screen, "backgroundColor", "#1F1B19"),
            background, Str(screen, "backgroundFit", "cover"), videos, Bool(screen, "showOverlay", true),
            Num(screen, "overlayOpacity", 35), control, Str(screen, "accentColor", "#E6532D"), buttonColor,
            buttonTextColor, Bool(screen, "showFloatingStart", false) && showStart && touch && !blocks.Any(b => b.Type == "startButton"),
            Str(screen, "headline"), Str(screen, "subline"), Str(screen, "eventLabel"), logo, blocks, steps, experiences, chooser, filmstrip,
            unsupported.ToArray()) { PaymentDock = paymentDock };
    }

    private static IEnumerable<JsonElement> BlocksFor(JsonElement screen, string format)
    {
        // An empty array counts as absent, so an empty per-format list never hides a fallback.
        static bool NonEmpty(JsonElement l) => l.ValueKind == JsonValueKind.Array && l.GetArrayLength() > 0;
        JsonElement? Own(string m)
        {
            return screen.TryGetProperty("blocksByFormat", out var by) && by.ValueKind == JsonValueKind.Object
                && by.TryGetProperty(m, out var l) && NonEmpty(l) ? l : null;
        }
        // Lookup order: the format's own list; for 3:4, the 9:16 list; for both portrait formats,
        // blocksPortrait; for 4:3, the 16:9 list; finally the generic "blocks" list, or nothing.
        var own = Own(format);
        if (own is { } handMade)
        {
            return handMade.EnumerateArray();
        }
        if (format is "9:16" or "3:4")
        {
            if (format == "3:4")
            {
                if (Own("9:16") is { } shared)
                {
                    return shared.EnumerateArray();
                }
            }
            // Legacy single portrait list last, so older hand layouts don’t win over 9:16.
            if (screen.TryGetProperty("blocksPortrait", out var fb) && NonEmpty(fb))
            {
                return fb.EnumerateArray();
            }
        }
        if (format == "4:3")
        {
            if (Own("16:9") is { } shared)
            {
                return shared.EnumerateArray();
            }
        }
        return screen.TryGetProperty("blocks", out var b) && b.ValueKind == JsonValueKind.Array
            ? b.EnumerateArray() : [];
    }

    /// <summary>
    /// Pairs a parsed block with its own visible flag, which Build checks before the screen-level
    /// toggles.
    /// </summary>
    private readonly record struct Parsed(WelcomeBlock Block, bool Visible);

    /// <summary>
    /// Missing numbers take layout defaults (a 60x20 box at 20,40, z 1); opacity is clamped to
    /// 0..100. A block is visible unless "visible" is exactly false.
    /// </summary>
    private static Parsed Block(JsonElement b, string type) => new(new WelcomeBlock(
        Str(b, "id"), type, Num(b, "x", 20), Num(b, "y", 40), Num(b, "w", 60), Num(b, "h", 20),
        Num(b, "z", 1), Str(b, "text"), Str(b, "src"), Str(b, "align", "center"), Num(b, "size", 5),
        Str(b, "color"), Str(b, "background"), Num(b, "radius", 2), Num(b, "padding", 1), Num(b, "rotation", 0),
        Math.Clamp(Num(b, "opacity", 100), 0, 100), Str(b, "fit", "contain"),
        Str(b, "clockFormat", "24h"),
        b.TryGetProperty("clockSeconds", out var cs) && cs.ValueKind == JsonValueKind.True,
        Str(b, "clockDate", "none"), Str(b, "clockPrefix")), !b.TryGetProperty("visible", out var v) || v.ValueKind != JsonValueKind.False);

    /// <summary>Layout-only stand-in for legacy screens.</summary>
    private static WelcomeBlock Default(string type, double x, double y, double w, double h, double size, double z) =>
        new("legacy-" + type, type, x, y, w, h, z, "", "", "center", size, "", "", 2, 1, 0, 100, "contain",
            "24h", false, "none", "");

    /// <summary>
    /// Stacks the legacy elements top-down with fixed coordinates. Standard layout with a bottom
    /// strip: strip at y 78, logo at 5, eventLabel at 23, headline 29, subline 42, steps 50. Slider
    /// with a top strip: strip 42 high at 0, logo at 45, text from 63, steps capped at 66.
    /// </summary>
    private static List<Parsed> LegacyBlocks(JsonElement s, bool showLogo, bool showSteps, bool showFilmstrip)
    {
        var stripTop = showFilmstrip && Str(s, "filmstripPosition", "bottom") == "top";
        var layout = Str(s, "layout", "standard");
        var stripHeight = layout == "slider" ? 42d : 22;
        var top = stripTop ? stripHeight + 3 : 5;
        var blocks = new List<WelcomeBlock>();
        // z increases by one per added block, so later blocks paint above earlier ones.
        double z = 1;
        if (showFilmstrip)
        {
            blocks.Add(Default("filmstrip", 0, stripTop ? 0 : 100 - stripHeight, 100, stripHeight, 5, z++));
        }
        if (showLogo)
        {
            blocks.Add(Default("logo", 30, top, 40, 14, 7, z++));
        }
        // The minimal layout pins the text column at 38 regardless of logo or strip position.
        var y = layout == "minimal" ? 38 : top + 18;
        if (Str(s, "eventLabel").Length > 0)
        {
            blocks.Add(Default("eventLabel", 15, y, 70, 20, 2.6, z++));
        }
        // The y offsets advance even when a text is empty, so positions do not depend on which
        // texts are present.
        y += 6;
        if (Str(s, "headline").Length > 0)
        {
            blocks.Add(Default("headline", 10, y, 80, 20, 9, z++));
        }
        y += 13;
        if (Str(s, "subline").Length > 0)
        {
            blocks.Add(Default("subline", 12, y, 76, 20, 3.2, z++));
        }
        y += 8;
        if (showSteps)
        {
            blocks.Add(Default("steps", 8, Math.Min(y, 66), 84, 18, 5, z++));
        }
        return blocks.Select(b => new Parsed(b, true)).ToList();
    }

    /// <summary>
    /// Returns the fallback for a non-object element, a missing key or a value that is not a JSON
    /// string, so a number or null never becomes text.
    /// </summary>
    private static string Str(JsonElement e, string key, string fallback = "") =>
        e.ValueKind == JsonValueKind.Object && e.TryGetProperty(key, out var v) && v.ValueKind == JsonValueKind.String
            ? v.GetString() ?? fallback : fallback;

    /// <summary>
    /// Only finite JSON numbers are taken; strings, booleans and values that do not fit a double
    /// give the fallback.
    /// </summary>
    private static double Num(JsonElement e, string key, double fallback) =>
        e.ValueKind == JsonValueKind.Object && e.TryGetProperty(key, out var v)
            && v.ValueKind == JsonValueKind.Number && v.TryGetDouble(out var d) && double.IsFinite(d) ? d : fallback;

    /// <summary>
    /// Only literal true or false count; anything else, including the strings "true" and "false",
    /// gives the fallback.
    /// </summary>
    private static bool Bool(JsonElement e, string key, bool fallback) =>
        e.TryGetProperty(key, out var v) && v.ValueKind is JsonValueKind.True or JsonValueKind.False
            ? v.GetBoolean() : fallback;

    /// <summary>
    /// Treats a key as present when it exists with any value other than null, so an explicit false
    /// still counts as present.
    /// </summary>
    private static bool Has(JsonElement e, string key) =>
        e.TryGetProperty(key, out var v) && v.ValueKind is not (JsonValueKind.Null or JsonValueKind.Undefined);
}
