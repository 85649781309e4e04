/*
 * Validates, canonicalizes and deduplicates favorite cards that point at https player pages on
 * siriusxm.com, decides whether a host is on air from a show title and time window, and keeps a
 * category tree whose parent links never dangle or loop. Favorites are compared through Identity:
 * shows and channels by canonical URL, hosts by normalized name, so Normalize, Contains and Toggle
 * all agree on what counts as a duplicate. Category rows are meant to pass through Normalize
 * first, though InBranch and Path still guard against cycles on their own.
 */
using System.Text.RegularExpressions;

namespace FendeVio;

/// <summary>Pure portal navigation models and classifier rules. They are side-effect free.</summary>
public sealed record FavoriteCard(string Kind, string Name, string Url, string Image = "", string SourcePage = "");
public static class FavoriteCatalog
{
    /// <summary>
    /// Accepts only absolute https URLs on the default port, on siriusxm.com or a subdomain of it,
    /// whose path starts with /player/, so http links or an explicit port such as 8443 are
    /// rejected.
    /// </summary>
    public static bool IsPlayerUrl(string? url) { return Uri.TryCreate(url, UriKind.Absolute, out var u) && u.Scheme == "https" && u.IsDefaultPort && (u.Host == "siriusxm.com" || u.Host.EndsWith(".siriusxm.com", StringComparison.OrdinalIgnoreCase)) && u.AbsolutePath.StartsWith("/player/"); }
    /// <summary>
    /// GetLeftPart drops the query and fragment, then the trailing slash is trimmed, so
    /// ".../player/show/x/?a=1" becomes ".../player/show/x"; anything that is not a player URL
    /// becomes "".
    /// </summary>
    public static string Canonical(string? url) { return IsPlayerUrl(url) ? new Uri(url!).GetLeftPart(UriPartial.Path).TrimEnd('/') : ""; }
    /// <summary>
    /// An explicit "host" kind wins whatever the URL is; otherwise the path segment after "player"
    /// picks the kind, e.g. /player/channel-linear/abc gives "channel", and unknown segments give
    /// "".
    /// </summary>
    public static string KindOf(string kind, string? url)
    {
        if (kind == "host") return "host";
        if (!IsPlayerUrl(url)) return "";
        return new Uri(url!).AbsolutePath.Split('/', StringSplitOptions.RemoveEmptyEntries).ElementAtOrDefault(1) switch { "talent" => "host", "show" or "show-podcast" => "show", "channel" or "channel-linear" => "channel", _ => "" };
    }
    /// <summary>
    /// Lowercasing the canonical URL keeps case and query differences from creating duplicates;
    /// hosts ignore the URL and collapse runs of non-letters and non-digits to one space, so "Dr.
    /// Laura" and "dr laura" both become "host|DR LAURA".
    /// </summary>
    public static string Identity(string kind, string name, string url) => kind != "host" ? $"{kind}|{Canonical(url).ToLowerInvariant()}" : "host|" + Regex.Replace(name.Normalize().ToUpperInvariant(), "[^\\p{L}\\p{N}]+", " ").Trim();
    /// <summary>
    /// A host may have no URL or any player URL, but a show or channel URL must resolve to its own
    /// kind, so a show card with a channel URL fails; the 300-character limit is checked before
    /// trimming.
    /// </summary>
    public static bool Valid(FavoriteCard f) { return f.Kind is "host" or "show" or "channel" && !string.IsNullOrWhiteSpace(f.Name) && f.Name.Length <= 300 && (f.Kind == "host" ? f.Url.Length == 0 || IsPlayerUrl(f.Url) : KindOf("", f.Url) == f.Kind); }
    /// <summary>
    /// Null input yields an empty list; cards are trimmed and canonicalized before DistinctBy, so
    /// the first card per identity wins and a non-player SourcePage becomes "".
    /// </summary>
    public static List<FavoriteCard> Normalize(IEnumerable<FavoriteCard> entries) { return (entries ?? Array.Empty<FavoriteCard>()).Where(f => f is not null && Valid(f)).Select(f => f with { Name = f.Name.Trim(), Url = Canonical(f.Url), SourcePage = Canonical(f.SourcePage) }).DistinctBy(f => Identity(f.Kind, f.Name, f.Url)).ToList(); }
    /// <summary>
    /// Compares identities rather than records, so cards that differ only in Image or SourcePage
    /// still count as contained.
    /// </summary>
    public static bool Contains(IEnumerable<FavoriteCard> entries, FavoriteCard f) { return entries.Any(e => Identity(e.Kind, e.Name, e.Url) == Identity(f.Kind, f.Name, f.Url)); }
    public static bool Toggle(List<FavoriteCard> entries, FavoriteCard card)
    {
        // Returns true only when a card was added; false means the card was invalid or matching
        // entries were removed.
        if (!Valid(card)) return false; var key = Identity(card.Kind, card.Name, card.Url);
        // Removes every entry sharing the identity, not just the first.
        if (entries.RemoveAll(e => Identity(e.Kind, e.Name, e.Url) == key) > 0) return false;
        // Stored in the same trimmed, canonical form Normalize produces, so later identity lookups
        // match.
        entries.Add(card with { Name = card.Name.Trim(), Url = Canonical(card.Url), SourcePage = Canonical(card.SourcePage) });
        return true;
    }
}
public static class HostRelevance
{
    /// <summary>
    /// Requires finite times, a positive start, and start &lt;= now &lt; end; e.g. start 100, end
    /// 200, now 200 is false.
    /// </summary>
    public static bool OnAir(string name, string show, double start, double end, double now) { return double.IsFinite(start) && double.IsFinite(end) && double.IsFinite(now) && start > 0 && start <= now && end > now && end > start && Matches(name, show); }
    /// <summary>
    /// Rewrites "drlaura" as "dr laura" so the joined spelling matches the spaced one.
    /// </summary>
    private static string Normalize(string text) { return Regex.Replace(text.ToLowerInvariant().Replace("drlaura", "dr laura"), "[^\\p{L}\\p{N}]+", " ").Trim(); }
    public static bool Matches(string name, string text)
    {
        // "the" and "dj" are not required words, so "DJ Smith" only needs "smith" in the text.
        var needed = Normalize(name).Split(' ', StringSplitOptions.RemoveEmptyEntries).Where(w => w != "the" && w != "dj").ToArray();
        // Space padding makes the check whole-word: "ann" does not match inside "joanne".
        var target = " " + Normalize(text) + " ";
        // A name made only of ignored words or punctuation matches nothing.
        return needed.Length > 0 && needed.All(w => target.Contains($" {w} ", StringComparison.Ordinal));
    }
}
public sealed record LibraryCategory(string Id, string Name, string ParentId = "");
public static class CategoryTree
{
    /// <summary>
    /// Normalize falls back to this built-in tree when given a null source.
    /// </summary>
    public static List<LibraryCategory> Defaults() => [
        new("howard-stern", "Howard Stern"), new("stern-live", "Live channels", "howard-stern"), new("stern-history", "History & Sternthology", "howard-stern"), new("stern-specials", "Specials", "howard-stern"), new("stern-music", "Music", "howard-stern"),
        new("news", "News"), new("news-politics", "Politics", "news"), new("politics-us", "U.S.", "news-politics"), new("politics-world", "World", "news-politics"), new("news-us", "U.S.", "news"), new("news-world", "World", "news"), new("news-conservative", "Conservative", "news"), new("news-progressive", "Progressive leaning", "news"),
        new("talk", "Talk"), new("talk-conservative", "Conservative", "talk"), new("talk-progressive", "Progressive", "talk"), new("talk-comedy", "Comedy", "talk"),
        new("music", "Music"), new("sports", "Sports"), new("uncategorized", "Uncategorized"),
        new("music-rock", "Rock", "music"), new("music-alternative", "Alternative", "music"), new("music-country", "Country", "music"), new("music-classical", "Classical", "music"), new("music-pop", "Pop", "music"), new("music-hiphop", "Hip-hop & rap", "music"), new("music-jazz", "Jazz, blues & soul", "music"), new("music-dance", "Dance & electronic", "music"), new("music-decades", "Decades", "music"),
        new("talk-advice", "Advice & health", "talk"), new("talk-entertainment", "Entertainment", "talk"), new("talk-crime", "True crime", "talk"),
        new("sports-football", "Football", "sports"), new("sports-basketball", "Basketball", "sports"), new("sports-baseball", "Baseball", "sports"), new("sports-soccer", "Soccer", "sports")
    ];

    /// <summary>
    /// Ids allow letters, digits, underscore and hyphen, 1 to 64 characters; the name limit applies
    /// before trimming.
    /// </summary>
    private static bool Valid(LibraryCategory c) { return Regex.IsMatch(c.Id, "^[A-Za-z0-9_-]{1,64}$") && !string.IsNullOrWhiteSpace(c.Name) && c.Name.Length <= 60; }
    public static List<LibraryCategory> Normalize(IEnumerable<LibraryCategory> source)
    {
        // The first row for each Id is kept.
        var rows = (source ?? Defaults()).Where(c => c is not null && Valid(c)).DistinctBy(c => c.Id).Select(c => c with { Name = c.Name.Trim() }).ToList();
        var ids = rows.Select(c => c.Id).ToHashSet();
        // Any row whose ancestor chain reaches a missing id or loops becomes a root; with a→b and
        // b→a, both lose their parent because each chain is checked against the original rows.
        return rows.Select(c => { var seen = new HashSet<string> { c.Id }; var parent = c.ParentId; while (parent.Length > 0) { if (!ids.Contains(parent) || !seen.Add(parent)) return c with { ParentId = "" }; parent = rows.First(r => r.Id == parent).ParentId; } return c; }).ToList();
    }
    public static bool InBranch(IReadOnlyList<LibraryCategory> rows, string assigned, string selected)
    {
        // An empty selection means every category, so any existing assigned id matches.
        if (selected.Length == 0) return rows.Any(c => c.Id == assigned);
        // True when selected is the assigned id or one of its ancestors; the seen set ends a cycle
        // and a missing row ends the chain.
        var seen = new HashSet<string>(); while (assigned.Length > 0 && seen.Add(assigned)) { if (assigned == selected) return true; assigned = rows.FirstOrDefault(c => c.Id == assigned)?.ParentId ?? ""; } return false;
    }
    public static string Path(IReadOnlyList<LibraryCategory> rows, string id)
    {
        var parts = new List<string>(); var seen = new HashSet<string>();
        // Gathers names from the leaf upward and reverses them, e.g. "politics-us" gives "News ›
        // Politics › U.S.".
        while (id.Length > 0 && seen.Add(id)) { var row = rows.FirstOrDefault(c => c.Id == id); if (row is null) break; parts.Add(row.Name); id = row.ParentId; }
        parts.Reverse(); return string.Join(" › ", parts);
    }
    /// <summary>
    /// Rejects a sibling under the same parent with the same name ignoring case, so "world" is
    /// refused under "news" but allowed under "talk"; except skips the category being renamed.
    /// </summary>
    public static bool CanName(IReadOnlyList<LibraryCategory> rows, string name, string parent, string except = "") { var n = name.Trim(); return n.Length is > 0 and <= 60 && (parent.Length == 0 || rows.Any(c => c.Id == parent)) && !rows.Any(c => c.Id != except && c.ParentId == parent && c.Name.Equals(n, StringComparison.OrdinalIgnoreCase)); }
}
