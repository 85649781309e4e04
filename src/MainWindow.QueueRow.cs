/*
 * Nested records for the playback queue; QueueRow turns an Episode plus a current flag into
 * display text.
 */
using System.Windows;

namespace FendeVio;

public partial class MainWindow : Window
{
    private sealed partial record PlaybackSelection
    {
    }

    private sealed record TrackIdentity(string ChannelId, string Title, string Artist, double Start);

    public sealed record QueueRow(Episode Episode, bool IsCurrent)
    {
        public string Key => PlaylistKey(Episode);

        public string Title => Episode.Title;

        /// <summary>
        /// A non-null parse of the URL gives date and duration; otherwise any Kind except "host"
        /// reads as a show.
        /// </summary>
        public string Details =>
            CastEntity.Parse(Episode.Url) is not null
                ? Episode.DisplayDate + " · " + Episode.DisplayDuration
                : Episode.Kind == "host" ? "Host · open for shows" : "Show · open for episodes";

        /// <summary>
        /// Current outranks listened, so a listened episode that is playing shows "Now playing".
        /// </summary>
        public string State => IsCurrent ? "Now playing" : Episode.HasListened ? "Listened" : "Queued";
    }

    private sealed record QueueDragPayload(string Key, string Playlist);
}
