/*
 * Turns music and sports airings into listening alerts by matching user rules, normalising text so
 * case and punctuation don't matter. Both methods share one bounded set of delivered alert ids, so
 * an alert already raised is not repeated. Sports also keeps the latest snapshot of each event
 * across calls and compares new snapshots with it to detect score changes, so it must be fed
 * repeated updates.
 */
namespace FendeVio;
public sealed record SportsAiring(string EventId, string ChannelId, string Channel, string Home, string Away, int? HomeScore, int? AwayScore, string State, string PlayType, string PlayId, double Timestamp);
public sealed record ListeningAlert(string Id, string RuleId, string Title, string Detail, string ChannelId, bool AutoTune, string Kind)
{
    public double AiringStart { get; init; }
}
public sealed class AlertRules
{
    /// <summary>
    /// Uppercases, drops apostrophes and collapses runs of other non-letter, non-digit characters
    /// to one space, so "Guns N' Roses" becomes "GUNS N ROSES".
    /// </summary>
    static string Normal(string text) => System.Text.RegularExpressions.Regex.Replace(text.Normalize().ToUpperInvariant().Replace("’", "").Replace("'", ""), @"[^\p{L}\p{N}]+", " ").Trim();
    /// <summary>
    /// Gives the airing start only for music alerts whose start is finite, positive and at most 5
    /// seconds after now; otherwise 0.
    /// </summary>
    public static double SongStart(ListeningAlert alert, double now) => alert.Kind == "music" && double.IsFinite(alert.AiringStart) && alert.AiringStart > 0 && alert.AiringStart <= now + 5 ? alert.AiringStart : 0;
    public static bool Valid(ListeningAlertRule r) => r.Kind is "artist" or "song" or "team" && Guid.TryParse(r.Id, out _) && !string.IsNullOrWhiteSpace(r.Match) && r.Match.Length <= 150;
    /// <summary>
    /// Drops a leading "THE " so "The Beatles" and "Beatles" compare equal.
    /// </summary>
    static string ArtistKey(string text) => Normal(text) is var n && n.StartsWith("THE ", StringComparison.Ordinal) ? n[4..] : n;
    /// <summary>
    /// Also tries each credited artist split on feat, ft, featuring, with, &amp;, x or commas, so
    /// "A feat. B" matches a rule for "B".
    /// </summary>
    static bool ArtistMatch(string artist, string query) => ArtistKey(artist) == ArtistKey(query) || Enumerable.Any(System.Text.RegularExpressions.Regex.Split(artist, @"\s+(?:feat\.?|ft\.?|featuring|with|&|x)\s+|,\s*", System.Text.RegularExpressions.RegexOptions.IgnoreCase), part => ArtistKey(part) == ArtistKey(query));
    /// <summary>
    /// Whole-word containment: "LOS ANGELES LAKERS" matches "LAKERS" but not "LAKE".
    /// </summary>
    static bool TeamMatch(string team, string query) => Normal(team) == Normal(query) || (" " + Normal(team) + " ").Contains(" " + Normal(query) + " ", StringComparison.Ordinal);
    /// <summary>
    /// Once more than 2000 ids are held, the oldest are forgotten, after which the same id can be
    /// delivered again.
    /// </summary>
    bool New(string id) { if (!delivered.Add(id)) return false; deliveredOrder.Enqueue(id); while (deliveredOrder.Count > 2000) delivered.Remove(deliveredOrder.Dequeue()); return true; }
    public IReadOnlyList<ListeningAlert> Music(IEnumerable<ListeningAlertRule> rules, IEnumerable<MusicAiring> airings)
    {
        var alerts = new List<ListeningAlert>();
        foreach (var a in airings.Where(a => Guid.TryParse(a.ChannelId, out _) && a.Title.Length > 0 && a.Artist.Length > 0 && a.AiringId.Length > 0))
            foreach (var r in rules.Where(r => r.Enabled && Valid(r) && r.Kind is "artist" or "song"))
                if (r.Kind == "artist" ? !ArtistMatch(a.Artist, r.Match) : Normal(a.Title) != Normal(r.Match)) continue;
                else { var id = r.Id + ":" + a.ChannelId + ":" + a.AiringId + ":" + a.Start; if (New(id)) alerts.Add(new(id, r.Id, a.Artist + " · " + a.Title, "On " + a.Channel, a.ChannelId, r.AutoTune, "music") { AiringStart = a.Start }); }
        return alerts;
    }
    public IReadOnlyList<ListeningAlert> Sports(IEnumerable<ListeningAlertRule> rules, IEnumerable<SportsAiring> events)
    {
        var alerts = new List<ListeningAlert>();
        foreach (var e in events)
        {
            if (e.EventId.Length == 0 || (e.Home.Length == 0 && e.Away.Length == 0)) continue;
            // Null the first time an event is seen, so the first snapshot can never raise a score
            // alert.
            sports.TryGetValue(e.EventId, out var old);
            foreach (var r in rules.Where(r => r.Enabled && r.Kind == "team" && Valid(r)))
            {
                if (!TeamMatch(e.Home, r.Match) && !TeamMatch(e.Away, r.Match)) continue;
                var key = r.Id + ":" + e.EventId + ":live"; var live = e.State is "LIVE" or "IN_PROGRESS" or "INPROGRESS" or "PLAYING";
                if (live && New(key)) alerts.Add(new(key, r.Id, r.Match + " is playing", e.Home + (e.Away.Length > 0 ? " vs " + e.Away : "") + (e.Channel.Length > 0 ? " · " + e.Channel : ""), e.ChannelId, r.AutoTune, "sports-live"));
                // Needs a newer timestamp than the stored snapshot, both scores known in both
                // snapshots, and a changed score.
                if (r.ScoreAlerts && old != null && e.Timestamp > old.Timestamp && e.HomeScore != null && e.AwayScore != null && old.HomeScore != null && old.AwayScore != null && (e.HomeScore != old.HomeScore || e.AwayScore != old.AwayScore))
                {
                    var k = r.Id + ":" + e.EventId + ":" + e.Timestamp + ":" + e.HomeScore + ":" + e.AwayScore; if (!New(k)) continue;
                    // The play type names the alert only when the play id differs from the stored
                    // one.
                    var label = e.PlayId.Length > 0 && e.PlayId != old.PlayId ? e.PlayType.ToUpperInvariant() switch { "TOUCHDOWN" => "TOUCHDOWN", "GOAL" => "GOAL", _ => "Score update" } : "Score update";
                    alerts.Add(new(k, r.Id, label + " · " + e.Home + " " + e.HomeScore + " – " + e.AwayScore + " " + e.Away, e.Channel.Length > 0 ? "On " + e.Channel : "Live sports score", e.ChannelId, false, "score"));
                }
            }
            // Stored even when no rule matched, and an older snapshot never replaces a newer one.
            if (old == null || e.Timestamp >= old.Timestamp) sports[e.EventId] = e;
        }
        // Keeps the 500 events with the latest timestamps.
        if (sports.Count > 500) foreach (var id in sports.OrderBy(p => p.Value.Timestamp).Take(sports.Count - 500).Select(p => p.Key).ToArray()) sports.Remove(id);
        return alerts;
    }
    readonly HashSet<string> delivered = new(); readonly Queue<string> deliveredOrder = new();
    readonly Dictionary<string, SportsAiring> sports = new();
}
