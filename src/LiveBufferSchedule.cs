using System.Text.Json;

namespace FendeVio;

/// <summary>A show of a live channel; times are unix seconds. <see cref="CanJump"/>: its start is still in the buffer.</summary>
public sealed record LiveBufferShow(string Id, string Channel, string Title, string Episode, double Start, double End)
{
    public bool CanJump { get; init; }
    /// <summary>
    /// Start is truncated to whole seconds and shown in local time.
    /// </summary>
    public override string ToString() => DateTimeOffset.FromUnixTimeSeconds((long)Start).ToLocalTime().ToString("h:mm tt") + " · " + Title +
        (Episode.Length > 0 && Episode != Title ? " · " + Episode : "") + (CanJump ? "" : " (began before the buffer)");
}

/// <summary>Reads the show rows of the SiriusXM module's <c>__airwaveLiveShows</c> export.</summary>
public static class LiveBufferSchedule
{
    /// <summary>
    /// Missing or non-string values read as empty; strings are trimmed.
    /// </summary>
    static string Text(JsonElement e, string k) => e.TryGetProperty(k, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString()?.Trim() ?? "" : "";
    /// <summary>
    /// Missing, non-numeric or non-finite values read as 0. The Start filter then drops rows whose
    /// start is 0.
    /// </summary>
    static double Number(JsonElement e, string k) =>
        e.TryGetProperty(k, out var v) && v.ValueKind == JsonValueKind.Number && v.TryGetDouble(out var n) && double.IsFinite(n) ? n : 0;

    /// Keeps the titled rows of the channel that overlap the window, ordered by start. A row without an end
    /// lasts until the next show, the last one until the window ends.
    public static IReadOnlyList<LiveBufferShow> Parse(JsonElement rows, string channelId, double windowStart, double windowEnd)
    {
        // A payload that is not an array, or a channel id that is not a GUID, gives no shows.
        if (rows.ValueKind != JsonValueKind.Array || !Guid.TryParse(channelId, out _)) return [];
        // Reads at most 500 rows. A row with no channel counts as belonging to the requested one.
        var shows = rows.EnumerateArray().Take(500)
            .Where(e => e.ValueKind == JsonValueKind.Object && (Text(e, "Channel") is var channel && (channel.Length == 0 || channel.Equals(channelId, StringComparison.OrdinalIgnoreCase))))
            .Select(e => new LiveBufferShow(Text(e, "Id"), channelId, Text(e, "Title"), Text(e, "Episode"), Number(e, "Start"), Number(e, "End")))
            .Where(s => s.Title.Length is > 0 and <= 500 && s.Start > 0)
            .OrderBy(s => s.Start).DistinctBy(s => s.Start).ToArray();
        // Example: starts 100 and 200 with no ends and a window ending at 300 give ends 200 and
        // 300.
        return shows.Select((s, i) => s with { End = s.End > s.Start ? s.End : i + 1 < shows.Length ? shows[i + 1].Start : windowEnd })
            .Where(s => s.Start < windowEnd && s.End > windowStart)
            .Select(s => s with { CanJump = s.Start >= windowStart })
            .ToArray();
    }

    /// <summary>
    /// The end is exclusive. If shows overlap, the last match is returned.
    /// </summary>
    public static LiveBufferShow? At(IEnumerable<LiveBufferShow> shows, double timestamp) =>
        double.IsFinite(timestamp) ? shows.LastOrDefault(s => s.Start <= timestamp && timestamp < s.End) : null;
}
