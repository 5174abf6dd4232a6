/*
 * Converts capture timestamps to local clock strings and maps template slots to photo indices.
 * Format returns an empty string on any failure. Analyze builds the slot map, and Build,
 * UniqueCount and PhotoForSlot work from that map.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;

namespace CydaTro.Core.Templates;

public static class CaptureTimeFormatter
{
    public static string Format(string? at, string? zone = null, string? format = null)
    {
        // Input must end in Z or an offset; otherwise it is rejected rather than read as local
        // time.
        if (at is null || !Regex.IsMatch(at, @"(Z|[+-][0-9]{2}:[0-9]{2})$", RegexOptions.IgnoreCase)) return "";
        if (!DateTimeOffset.TryParse(at, CultureInfo.InvariantCulture,
                DateTimeStyles.None, out var utc)) return "";
        try
        {
            var actual = string.IsNullOrWhiteSpace(zone) ? "Europe/Amsterdam" : zone;
            // Windows ids become IANA ids where possible; an unknown id lands in the catch and
            // yields an empty string.
            if (TimeZoneInfo.TryConvertWindowsIdToIanaId(actual, out var iana)) actual = iana;
            var tz = TimeZoneInfo.FindSystemTimeZoneById(actual);
            var local = TimeZoneInfo.ConvertTime(utc, tz);
            return local.ToString(format == "HH:mm:ss" ? "HH:mm:ss" : "HH:mm", CultureInfo.InvariantCulture);
        }
        catch (TimeZoneNotFoundException) { return ""; }
        catch (InvalidTimeZoneException) { return ""; }
    }
}

public static class SlotCaptureMap
{
    public sealed record Analysis(int[] Map, bool Sparse, int[] InvalidSlots);

    public static Analysis Analyze(IReadOnlyList<double?> tags)
    {
        var invalidSlots = new List<int>();
        var valid = new int?[tags.Count];
        for (var i = 0; i < tags.Count; i++)
        {
            var value = tags[i];
            if (!value.HasValue) continue;
            var tag = value.Value;
            // Negative, fractional or too large tags are recorded as invalid and, like null ones,
            // get fresh indices below.
            if (tag >= 0 && tag < 1000 && Math.Floor(tag) == tag) valid[i] = (int)tag;
            else invalidSlots.Add(i);
        }

        var ordered = valid.Where(x => x is not null).Select(x => x!.Value).Distinct().OrderBy(x => x).ToArray();
        // Sparse when the sorted distinct tags are not exactly 0, 1, 2 and so on, and then tags
        // are replaced by their rank. For [3, null, 7, 3], ordered is [3, 7] and map is [0, 2, 1,
        // 0].
        var sparse = ordered.Where((t, i) => t != i).Any();
        var rank = new Dictionary<int, int>();
        for (var i = 0; i < ordered.Length; i++) rank[ordered[i]] = sparse ? i : ordered[i];
        var next = ordered.Length;
        var map = new int[tags.Count];
        for (var i = 0; i < tags.Count; i++) map[i] = valid[i] is int tag ? rank[tag] : next++;
        return new Analysis(map, sparse, invalidSlots.ToArray());
    }

    public static int[] Build(IReadOnlyList<int?> photoTags) =>
        Analyze(photoTags.Select(t => t is { } value ? (double?)value : null).ToArray()).Map;

    public static int UniqueCount(IReadOnlyList<int?> photoTags)
    {
        var m = Build(photoTags);
        // The highest index plus one, so untagged slots count as separate photos: [0, 2, 1, 0]
        // gives 3.
        return m.Length == 0 ? 0 : m.Max() + 1;
    }

    public static int? PhotoForSlot(int[] map, int slotIndex, int photoCount)
    {
        if (slotIndex < 0 || slotIndex >= map.Length) return null;
        var p = map[slotIndex];
        // Null when the slot or its mapped index is out of range.
        return (p >= 0 && p < photoCount) ? p : null;
    }
}
