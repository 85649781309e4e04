/*
 * Chooses what to cast from three sources in priority order. First comes an explicit source type
 * with a GUID id. Next, while something is playing, comes a single case-insensitive title match
 * among the known episode candidates. Last comes the selected candidate, if its URL parses as an
 * episode. Candidates are limited to episode URLs and deduplicated by parsed id, with the
 * preferred URL sorted first so it survives DistinctBy. Null means no source could be settled.
 */
namespace FendeVio;

public sealed record CastTarget(
    string Type,
    string Id,
    string Title,
    double Position,
    double LiveTimestamp,
    string EpisodeUrl);

public static class CastSourceResolver
{
    public static CastTarget? Resolve(
        string? sourceType,
        string? sourceId,
        string? sourceTitle,
        double liveTimestamp,
        string? playingTitle,
        double playingPosition,
        bool hasPlayback,
        IEnumerable<CastCandidate> known,
        CastCandidate? selected,
        string preferredEpisodeUrl = "")
    {
        var candidates = known
            .Where(e => CastEntity.Parse(e.Url)?.Type is "episode-audio" or "episode-podcast")
            .OrderByDescending(e => e.Url == preferredEpisodeUrl)
            .DistinctBy(e => CastEntity.Parse(e.Url)!.Id)
            .ToArray();
        // NaN or infinite positions become 0 and negatives clamp to 0, so -3 yields 0.
        var position = double.IsFinite(playingPosition) ? Math.Max(0, playingPosition) : 0;
        if (sourceType is "channel-linear" or "episode-audio" or "episode-podcast" &&
            Guid.TryParse(sourceId, out var id))
        {
            var entity = candidates.FirstOrDefault(e => CastEntity.Parse(e.Url)?.Id == id.ToString());
            // For episodes, a non-blank playing title overrides the source title. A blank result
            // falls back to the matched candidate's title, then to a fixed label.
            var title = sourceType is "episode-audio" or "episode-podcast" &&
                !string.IsNullOrWhiteSpace(playingTitle)
                    ? playingTitle!
                    : sourceTitle;
            return new CastTarget(
                sourceType!,
                id.ToString(),
                string.IsNullOrWhiteSpace(title)
                    ? entity?.Title ?? (sourceType == "channel-linear"
                        ? "Live SiriusXM"
                        : "SiriusXM episode")
                    : title,
                sourceType is "episode-audio" or "episode-podcast" ? position : 0,
                liveTimestamp,
                sourceType is "episode-audio" or "episode-podcast"
                    ? entity?.Url ?? ""
                    : "");
        }
        if (hasPlayback && !string.IsNullOrWhiteSpace(playingTitle))
        {
            var matches = candidates
                .Where(e => e.Title.Trim().Equals(playingTitle.Trim(), StringComparison.OrdinalIgnoreCase))
                .ToArray();
            // Zero matches or several equal titles leave the choice ambiguous, so null is returned
            // instead of guessing.
            if (matches.Length != 1)
                return null;
            var entity = CastEntity.Parse(matches[0].Url)!;
            return new CastTarget(
                entity.Type,
                entity.Id,
                matches[0].Title,
                position,
                0,
                matches[0].Url);
        }
        if (selected is not null &&
            CastEntity.Parse(selected.Url) is { Type: "episode-audio" or "episode-podcast" } selectedEntity)
            return new CastTarget(
                selectedEntity.Type,
                selectedEntity.Id,
                selected.Title,
                Math.Max(0, double.IsFinite(selected.Position) ? selected.Position : 0),
                0,
                selected.Url);
        return null;
    }
}
