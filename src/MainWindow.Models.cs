using System.ComponentModel;
using System.Text.Json.Serialization;
using System.Windows;

namespace FendeVio;

public partial class MainWindow : Window
{
    private sealed record AlertEvent(string EventId, string ChannelId, string Name);

    private sealed record AlertChannelData(List<MusicAiring> Music, List<AlertEvent> Events);

    public sealed class Episode : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler? PropertyChanged;
        public void NotifyChanged() => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(null));
        public int? ChannelNumber { get; set; }
        [JsonIgnore]
        public string DisplayTitle => Kind == "channel" && ChannelNumber is > 0 ? "Ch. " + ChannelNumber + " · " + Title : Title;
        [JsonIgnore]
        public string ArtworkPlaceholder => ArtworkPlaceholders.Kind(string.Join(" ", CatalogGenre, Title, Show, Hosts, Section, string.Join(" ", SuggestedCategories(this))), Kind);
        public bool IgnoreSourceProgress { get; set; }
        public bool SourcePlayed { get; set; }
        public bool HasListened => Listened || !IgnoreSourceProgress && SourcePlayed;
        public bool InProgress => !HasListened && (Position > 0 || !IgnoreSourceProgress && SourceRemaining.Length > 0);
        public bool Saved { get; set; }
        public bool Listened { get; set; }
        public double Position { get; set; }
        public double MediaDuration { get; set; }
        public DateTimeOffset? LastOpened { get; set; }
        public string DisplayDate => string.IsNullOrWhiteSpace(Date) ? "—" : Date;
        public string CompactMetadata => DisplayDate + " · " + DisplayDuration;
        public string DisplayDuration => MediaDuration > 0
            ? (MediaDuration >= 3600 ? $"{(int)(MediaDuration / 3600)}h " : "") + $"{(int)(MediaDuration % 3600 / 60)}m"
            : !string.IsNullOrWhiteSpace(Duration) && !SourcePlayed ? Duration : "—";
        public string OpenLabel
        {
            get
            {
                if (Kind == "category") return "Browse";
                if (Url.Contains("/episode-video/")) return "Open";
                if (Kind == "host") return "Open";
                if (Url.Length == 0) return "Load";
                if (CastEntity.Parse(Url)?.Type == "channel-linear") return "Listen";
                return Url.Contains("/episode-") ? "Play" : "Open";
            }
        }
        public string ShowLine => string.Join(" · ", new[] { Show, Hosts.Length > 0 ? "Hosts: " + Hosts : "", Section != Show ? Section : "" }.Where(s => s.Length > 0));
        public string ProgressLabel
        {
            get
            {
                if (Kind == "category") return "Category";
                string? kind = FavoriteCatalog.KindOf(Kind, Url);
                if (kind is { Length: > 0 }) return kind == "host" ? "Host" : kind == "show" ? "Show" : "Live channel";
                return (Saved ? "Saved · " : "")
                    + (HasListened ? Listened ? "Listened" : "Previously played · SiriusXM"
                        : Position > 0 ? "In progress · " + Clock(Position) + (MediaDuration > 0 ? " / " + Clock(MediaDuration) : "")
                        : InProgress ? "In progress · " + SourceRemaining : "Unplayed")
                    + (LastOpened.HasValue && Position == 0 && !Listened ? " · Opened previously" : "");
            }
        }
        [JsonIgnore]
        public bool HasProgress => Position > 0 && MediaDuration > 0 && !HasListened;
        [JsonIgnore]
        public double ProgressPercent => MediaDuration > 0 ? Math.Clamp(Position / MediaDuration * 100, 0, 100) : 0;
        [JsonIgnore]
        public bool FavoriteChecked { get; set; }
        [JsonIgnore]
        public bool QueueChecked { get; set; }
        [JsonIgnore]
        public bool CanFavorite { get; set; }
        [JsonIgnore]
        public bool CanQueue { get; set; }
        [JsonIgnore]
        public string FavoriteGlyph => FavoriteChecked ? "★" : "☆";
        [JsonIgnore]
        public string QueueGlyph => QueueChecked ? "✓" : "+";
        public string Key => Kind == "host" ? FavoriteCatalog.Identity("host", Title, Url) : Url.Length > 0 ? Url : Section + "|" + Title;
        public string Title { get; set; } = "";
        public string Url { get; set; } = "";
        public string Image { get; set; } = "";
        public string CatalogName { get; set; } = "";
        public string CatalogGenre { get; set; } = "";
        public string Date { get; set; } = "";
        public string Duration { get; set; } = "";
        public string Show { get; set; } = "";
        public string RelatedShowUrl { get; set; } = "";
        public string RelatedChannelUrl { get; set; } = "";
        public string Hosts { get; set; } = "";
        public string Section { get; set; } = "";
        public string Kind { get; set; } = "";
        public string SourcePage { get; set; } = "";
        public string SourceRemaining { get; set; } = "";
        [JsonIgnore]
        public string FavoriteHint { get; set; } = "";
        [JsonIgnore]
        public string QueueHint { get; set; } = "";
    }

    public sealed class ListeningState
    {
        public CastResumeSession? CastSession { get; set; }
        public int OrganizationVersion { get; set; }
        public int StateFilter { get; set; }
        public int SortOrder { get; set; }
        public int Version { get; set; } = 1;
        public bool ReconnectCastOnStartup { get; set; } = true;
        public List<FavoriteCard> Favorites { get; set; } = new();
        public List<ListeningAlertRule> Alerts { get; set; } = new();
        public List<LibraryCategory> Categories { get; set; } = CategoryTree.Defaults();
        public Dictionary<string, List<string>> CategoryAssignments { get; set; } = new();
        public Dictionary<string, Episode> Episodes { get; set; } = new();
        public Dictionary<string, List<string>> Playlists { get; set; } = new() { ["Listen next"] = new List<string>() };
        public string LastPage { get; set; } = "";
        public string ActivePlaylist { get; set; } = "All available";
        public string PlayingPlaylist { get; set; } = "";
        public string PlayingEpisode { get; set; } = "";
        public bool UpNextOpen { get; set; } = true;
        public string UpNextPlaylist { get; set; } = "Listen next";
        public string NextAfterRemovedCurrent { get; set; } = "";
        public Dictionary<string, HashSet<string>> QueueReplay { get; set; } = new();
        public bool AutoAdvance { get; set; } = true;
    }

    private sealed class CatalogSnapshot
    {
        public bool Loading { get; set; }
        public PlaybackSnapshot? Playback { get; set; }
        public PlaybackSnapshot? Finished { get; set; }
        public string Url { get; set; } = "";
        public string Title { get; set; } = "";
        public string Description { get; set; } = "";
        public string Hosts { get; set; } = "";
        public List<Episode> Items { get; set; } = new();
        public List<Episode> LinkedChannels { get; set; } = new();
    }

    private sealed class PlaybackSnapshot
    {
        public double Position { get; set; }
        public double Duration { get; set; }
        public bool Ended { get; set; }
        public bool Playing { get; set; }
        public bool CanSeek { get; set; }
        public bool Live { get; set; }
        public double WindowStartTimestamp { get; set; }
        public double WindowEndTimestamp { get; set; }
        public double LiveTimestamp { get; set; }
        public double LiveEdgeTimestamp { get; set; }
        public double SeekStart { get; set; }
        public double SeekEnd { get; set; }
        public string Artist { get; set; } = "";
        public string DisplayTitle { get; set; } = "";
        public string Album { get; set; } = "";
        public string Title { get; set; } = "";
        public string EventId { get; set; } = "";
        public string EntityId { get; set; } = "";
    }

    public record Place(string Name, string Url);

    private sealed record NativeCastSource(string Type, string Id, string Title, double LiveTimestamp, double Duration = 0, double Position = 0);

    private sealed partial record PlaybackSelection(Episode Episode, CastEntity Entity, double Position);
}
