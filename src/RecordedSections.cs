/*
 * Turns JSON section lists into a sorted, gap-free chapter map and maps playback positions in
 * seconds onto it. ParseTuneResponse pulls navigable items from a tune response and turns their
 * timestamps into offsets from the episode start. It then reserializes them, so Parse applies the
 * same validation to both inputs. At and Adjacent rely on Parse's sorted starts and derived ends.
 */
using System.Text.Json;

namespace FendeVio;

public sealed record RecordedSection(string Id, string Title, double Start, double End)
{
    /// <summary>
    /// A Start of 75 formats as "1:15 · Title" and 3725 as "1:02:05 · Title".
    /// </summary>
    public string Label => TimeSpan.FromSeconds(Start).ToString(Start >= 3600 ? @"h\:mm\:ss" : @"m\:ss") + " · " + Title;
    public override string ToString() => Label;
}

public sealed record RecordedSectionMap(string EntityId, double Duration, IReadOnlyList<RecordedSection> Sections);

public static class RecordedSections
{
    /// <summary>
    /// Missing, mistyped or non-finite values fall back to "" or 0 instead of failing.
    /// </summary>
    static string Text(JsonElement e, string k) => e.TryGetProperty(k, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() ?? "" : "";
    static double Number(JsonElement e, string k) =>
        e.TryGetProperty(k, out var v) && v.ValueKind == JsonValueKind.Number && v.TryGetDouble(out var n) && double.IsFinite(n) ? n : 0;

    public static RecordedSection? At(IReadOnlyList<RecordedSection> sections, double position)
    {
        if (!double.IsFinite(position))
            return null;
        // Ranges are half-open, so a position at or past the duration, before the first start, or
        // not finite yields null.
        return sections.LastOrDefault(s => s.Start <= position && position < s.End);
    }

    /// Direction is -1 or +1. Moving backward restarts the current section
    /// after a small threshold or selects the previous complete section near
    /// its start, matching the conventions of podcast/media players.
    public static RecordedSection? Adjacent(IReadOnlyList<RecordedSection> sections, double position, int direction)
    {
        if (sections.Count == 0 || !double.IsFinite(position))
            return null;
        // Finds the last section starting at or before the position, with a 1 ms tolerance; End is
        // ignored, and -1 means the position is before every start. With starts 0, 60 and 120,
        // position 65 gives index 1. Forward then returns the section at 120, backward restarts
        // the one at 60, and backward from 62 returns the one at 0.
        var cur = sections.ToList().FindLastIndex(s => s.Start <= position + .001);
        if (direction > 0)
            return cur + 1 < sections.Count ? sections[cur + 1] : null;
        if (cur < 0)
            return null;
        if (position > sections[cur].Start + 3)
            return sections[cur];
        return cur > 0 ? sections[cur - 1] : null;
    }

    public static RecordedSectionMap? Parse(JsonElement value)
    {
        if (value.ValueKind != JsonValueKind.Object)
            return null;
        var id = Text(value, "EntityId");
        var duration = Number(value, "Duration");
        // Duration must be positive and at most 604800 seconds, which is seven days.
        if (!Guid.TryParse(id, out _) || duration <= 0 || duration > 604800 ||
            !value.TryGetProperty("Sections", out var array) || array.ValueKind != JsonValueKind.Array)
            return null;
        // Only the first 1000 entries are read, and any supplied End values are discarded. Because
        // OrderBy is stable, DistinctBy keeps the first row given for a repeated start.
        var rows = array.EnumerateArray().Take(1000)
            .Where(e => e.ValueKind == JsonValueKind.Object && e.TryGetProperty("Start", out var s) &&
                        s.ValueKind == JsonValueKind.Number && s.TryGetDouble(out var n) && double.IsFinite(n))
            .Select(e => new RecordedSection(Text(e, "Id"), Text(e, "Title").Trim(), Number(e, "Start"), Number(e, "End")))
            .Where(s => s.Title.Length is > 0 and <= 500 && s.Start >= 0 && s.Start < duration)
            .OrderBy(s => s.Start).DistinctBy(s => s.Start).ToArray();
        // Duration 300 with starts 120, 0 and 60 yields [0,60), [60,120) and [120,300).
        var sections = rows.Select((s, i) => s with { End = i + 1 < rows.Length ? rows[i + 1].Start : duration }).ToArray();
        return sections.Length == 0 ? null : new RecordedSectionMap(id, duration, sections);
    }

    /// Builds a section map from the navigable items in the episode metadata
    /// of a tune response.
    public static RecordedSectionMap? ParseTuneResponse(JsonElement root, string expectedId)
    {
        if (root.ValueKind != JsonValueKind.Object || !Guid.TryParse(expectedId, out _))
            return null;
        var aod = Text(root, "id");
        // An absent root id is accepted; a present one must match exactly.
        if (aod.Length > 0 && aod != expectedId ||
            !root.TryGetProperty("streams", out var streams) || streams.ValueKind != JsonValueKind.Array)
            return null;
        // The first stream with a matching or id-less episode, a parseable start and an items
        // array decides the result; later streams are not tried.
        foreach (var stream in streams.EnumerateArray())
        {
            if (!stream.TryGetProperty("metadata", out var metadata) ||
                !metadata.TryGetProperty("aod", out var detail) ||
                !detail.TryGetProperty("episode", out var episode))
                continue;
            var episodeId = Text(episode, "id");
            if (episodeId.Length > 0 && episodeId != expectedId)
                continue;
            if (!DateTimeOffset.TryParse(Text(episode, "startTimestamp"), System.Globalization.CultureInfo.InvariantCulture,
                    System.Globalization.DateTimeStyles.AssumeUniversal, out var recordingStart) ||
                !detail.TryGetProperty("items", out var items) || items.ValueKind != JsonValueKind.Array)
                continue;
            var sections = new List<object>();
            foreach (var item in items.EnumerateArray())
            {
                // Item starts become seconds after the episode start, read as UTC when no offset
                // is given. Items before the recording start come out negative, and Parse drops
                // them.
                if (!item.TryGetProperty("cutFlags", out var flags) || flags.ValueKind != JsonValueKind.Array ||
                    !flags.EnumerateArray().Any(f => f.ValueKind == JsonValueKind.String && f.GetString() == "NAVIGABLE") ||
                    !DateTimeOffset.TryParse(Text(item, "startTimestamp"), System.Globalization.CultureInfo.InvariantCulture,
                        System.Globalization.DateTimeStyles.AssumeUniversal, out var start))
                    continue;
                sections.Add(new
                {
                    Id = Text(item, "id"),
                    Title = Text(item, "name"),
                    Start = (start - recordingStart).TotalSeconds
                });
            }
            // Default serialization keeps these property names, which Parse reads. The duration is
            // divided by 1000 to get seconds, and a missing one becomes 0, which makes Parse
            // return null.
            return Parse(JsonSerializer.SerializeToElement(new
            {
                EntityId = expectedId,
                Duration = Number(episode, "duration") / 1000,
                Sections = sections
            }));
        }
        return null;
    }
}
