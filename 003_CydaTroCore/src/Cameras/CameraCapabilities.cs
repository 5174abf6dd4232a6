/*
 * Models what a camera can do: each capability holds a status, its evidence source and a
 * human-readable detail, with lower-case wire strings for output. FromDcc builds a five-part set.
 * The transfer setting and focus modes reported by the body count as protocol evidence, and live
 * view and video come from an optional official catalog entry. Capture counts as confirmed only
 * when the body reports transfer to the PC and the catalog does not explicitly rule out control.
 * Without evidence, each part falls back to Unknown with an explanatory detail.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace CydaTro.Core.Cameras;

public sealed record CameraCapability(
    CameraCapabilityStatus Status,
    CapabilityEvidenceSource Source,
    string Detail)
{
    public static CameraCapability Unknown(string detail) =>
        new(CameraCapabilityStatus.Unknown, CapabilityEvidenceSource.None, detail);

    /// <summary>
    /// Any status outside the three listed maps to "unknown".
    /// </summary>
    public string Wire() => Status switch
    {
        CameraCapabilityStatus.Tested => "tested",
        CameraCapabilityStatus.Detected => "detected",
        CameraCapabilityStatus.Unsupported => "unsupported",
        _ => "unknown"
    };

    /// <summary>
    /// Same fallback here: unlisted sources, including None, map to "none".
    /// </summary>
    public string WireSource() => Source switch
    {
        CapabilityEvidenceSource.Protocol => "protocol",
        CapabilityEvidenceSource.OfficialCatalog => "official_catalog",
        CapabilityEvidenceSource.Tested => "tested",
        _ => "none"
    };
}

public sealed record CameraCapabilitySet(
    CameraCapability Capture,
    CameraCapability FileTransfer,
    CameraCapability LiveView,
    CameraCapability Video,
    CameraCapability Autofocus)
{
    public static CameraCapabilitySet AllUnknown(string detail) => new(
        CameraCapability.Unknown(detail),
        CameraCapability.Unknown(detail),
        CameraCapability.Unknown(detail),
        CameraCapability.Unknown(detail),
        CameraCapability.Unknown(detail));

    /// Leidt de capaciteiten af uit de overdracht- en focusinstellingen die de
    /// body meldt en uit wat de officiële digiCamControl-ondersteuningstabel
    /// zegt over exact dit model.
    public static CameraCapabilitySet FromDcc(
        string? transfer,
        IReadOnlyList<string>? focusModes,
        DccCatalogModel? catalog)
    {
        // For catalog-backed values, a missing catalog entry gives Unknown whatever the flag. True
        // gives Detected and false gives Unsupported, both with OfficialCatalog as the source, and
        // an unstated flag gives Unknown.
        CameraCapability FromCatalog(bool? value, string what) => catalog is null
            ? CameraCapability.Unknown(what + ": model niet in officiële tabel")
            : value switch
            {
                true => new(CameraCapabilityStatus.Detected, CapabilityEvidenceSource.OfficialCatalog,
                    what + ": vermeld in digiCamControl-tabel (" + catalog.Model + ")"),
                false => new(CameraCapabilityStatus.Unsupported, CapabilityEvidenceSource.OfficialCatalog,
                    what + ": niet ondersteund volgens digiCamControl-tabel"),
                null => CameraCapability.Unknown(what + ": niet vermeld")
            };

        // Overdracht en autofocus zijn dingen die we op de body zelf lezen:
        // dat blijft camera-protocol.
        var capture = transfer switch
        {
            "Save to PC only" or "Save to PC and camera" => new CameraCapability(
                CameraCapabilityStatus.Detected, CapabilityEvidenceSource.Protocol, "get transfer = " + transfer),
            "Save to camera only" => new CameraCapability(
                CameraCapabilityStatus.Unsupported, CapabilityEvidenceSource.Protocol,
                "get transfer = Save to camera only (booth krijgt geen bestand)"),
            null => CameraCapability.Unknown("overdracht niet uitgelezen"),
            var other => CameraCapability.Unknown("onbekende overdracht: " + other)
        };

        // Null and empty lists both stay Unknown. One matching mode is enough for Detected, and
        // the detail shows at most the first six modes.
        var af = focusModes is null
            ? CameraCapability.Unknown("focusmodus niet uitgelezen")
            : focusModes.Count == 0
                ? CameraCapability.Unknown("camera meldt geen focusmodi")
                : focusModes.Any(IsAutofocusMode)
                    ? new CameraCapability(CameraCapabilityStatus.Detected, CapabilityEvidenceSource.Protocol,
                        "list focusmode: " + string.Join(", ", focusModes.Take(6)))
                    : new CameraCapability(CameraCapabilityStatus.Unsupported, CapabilityEvidenceSource.Protocol,
                        "list focusmode bevat alleen handmatig");

        var live = FromCatalog(catalog?.LiveView, "live view");
        var video = FromCatalog(catalog?.RecordVideo, "video");

        // De body meldt overdracht naar de pc en de tabel sluit besturing
        // van dit model niet uit: dan geldt de opname als bevestigd.
        var transferByBody = capture.Status == CameraCapabilityStatus.Detected
                             && catalog?.Control != false;

        // Example: transfer "Save to PC only" with no catalog entry gives Detected. The same with
        // Control false gives Unknown, since only an Unsupported transfer is carried over as
        // Unsupported.
        var file = transferByBody
            ? new CameraCapability(CameraCapabilityStatus.Detected, CapabilityEvidenceSource.Protocol,
                "geselecteerd via DCC en overdracht naar pc bevestigd")
            : capture.Status == CameraCapabilityStatus.Unsupported
                ? new CameraCapability(CameraCapabilityStatus.Unsupported, CapabilityEvidenceSource.Protocol, capture.Detail)
                : CameraCapability.Unknown("opname niet bevestigd");

        // Positional order matters: the combined result fills Capture and the raw transfer reading
        // fills FileTransfer.
        return new CameraCapabilitySet(file, capture, live, video, af);
    }

    public static bool IsAutofocusMode(string mode)
    {
        var value = mode.ToLowerInvariant();
        // The manual checks run first, so a name containing both "manual" and "auto" is rejected;
        // "mf" must match exactly.
        if (value.Contains("manual") || value == "mf" || value.Contains("handmatig"))
            return false;
        // The substring tests are loose: "af-s" matches through "af" and "ai servo" matches
        // through "servo".
        return value.Contains("af") ||
               value.Contains("auto") ||
               value.Contains("servo") ||
               value.Contains("one-shot") ||
               value.Contains("one shot");
    }
}
