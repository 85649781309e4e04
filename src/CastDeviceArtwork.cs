/*
 * Maps a free-text cast device model name to a catalogue entry and crops that entry's picture out
 * of one shared sprite sheet. Resolve matches normalised aliases against the model name, and falls
 * back to a generic television, speaker or receiver entry. ImageFor calls Resolve, then reads the
 * atlas file once and caches one cropped bitmap per entry Id in static state.
 */
using System.IO;

namespace FendeVio;

public static class CastDeviceArtwork
{
    /// <summary>
    /// Each entry's number is its tile in the 8×5 atlas, in list order from 0 to 39, so All[34] is
    /// the Bravia entry. The trailing strings are the aliases that Resolve matches.
    /// </summary>
    public static IReadOnlyList<CastDeviceIllustration> All { get; } = [
        new("google-home","Google Home","Smart speaker",0,"googlehome"), new("home-mini","Google Home Mini","Smart speaker",1,"googlehomemini"),
        new("nest-mini","Google Nest Mini","Smart speaker",2,"googlenestmini","nestmini"), new("nest-audio","Google Nest Audio","Smart speaker",3,"googlenestaudio","nestaudio"),
        new("nest-hub","Google Nest Hub","Smart display",4,"googlenesthub","googlehomehub","nesthub"), new("nest-hub-max","Google Nest Hub Max","Smart display",5,"googlenesthubmax","nesthubmax"),
        new("home-max","Google Home Max","Smart speaker",6,"googlehomemax"), new("chromecast-audio","Chromecast Audio","Audio receiver",7,"chromecastaudio"),
        new("chromecast-one","Chromecast","Streaming receiver",8,"chromecast1stgeneration","chromecastfirstgeneration"), new("chromecast-two","Chromecast","Streaming receiver",9,"chromecast2ndgeneration","chromecastsecondgeneration","chromecast"),
        new("chromecast-ultra","Chromecast Ultra","Streaming receiver",10,"chromecastultra"), new("chromecast-tv","Chromecast with Google TV","Streaming receiver",11,"chromecastwithgoogletv","chromecastgoogletv","sabrina"),
        new("tv-streamer","Google TV Streamer","Streaming receiver",12,"googletvstreamer"), new("shield-tv","NVIDIA Shield TV","Streaming receiver",13,"shieldtv2019","shieldtube"), new("shield-pro","NVIDIA Shield TV","Streaming receiver",14,"shieldandroidtv","shieldtvpro","nvidiashield"), new("mi-box","Xiaomi Mi Box S","Streaming receiver",15,"miboxs","mibox","xiaomibox"),
        new("jbl-link10","JBL Link 10","Smart speaker",16,"jbllink10"), new("jbl-link20","JBL Link 20","Smart speaker",17,"jbllink20"), new("jbl-portable","JBL Link Portable","Portable speaker",18,"jbllinkportable"), new("jbl-music","JBL Link Music","Smart speaker",19,"jbllinkmusic"), new("jbl-playlist","JBL Playlist","Wireless speaker",20,"jblplaylist"),
        new("citation-one","Citation One","Smart speaker",21,"citationone"), new("citation100","Citation 100","Smart speaker",22,"citation100"), new("citation300","Citation 300","Wireless speaker",23,"citation300"), new("citation500","Citation 500","Wireless speaker",24,"citation500"), new("citation-tower","Citation Tower","Floor speakers",25,"citationtower"),
        new("beosound-a9","Beosound A9","Wireless speaker",26,"beosounda9","beoplaya9"), new("beosound2","Beosound 2","Wireless speaker",27,"beosound2"), new("beosound-balance","Beosound Balance","Wireless speaker",28,"beosoundbalance"), new("beosound-level","Beosound Level","Wireless speaker",29,"beosoundlevel"),
        new("bose300","Bose Smart Speaker 300","Smart speaker",30,"bosesmartspeaker300","bosehomespeaker300"), new("bose500","Bose Home Speaker 500","Smart speaker",31,"bosehomespeaker500","bosesmartspeaker500"), new("sony-x88","Sony SRS-X88","Wireless speaker",32,"sr sx88","srsx88"), new("sony-x99","Sony SRS-X99","Wireless speaker",33,"srsx99"),
        new("bravia","Sony Bravia","Television",34,"bravia"), new("philips-tv","Philips Android TV","Television",35,"philipstv","philipsandroidtv"), new("vizio-tv","Vizio SmartCast","Television",36,"viziosmartcast","viziotv"),
        new("receiver","Cast receiver","Receiver",37), new("speaker","Cast speaker","Speaker",38), new("group","Speaker group","Speaker group",39,"googlecastgroup","speakergroup","castgroup")];

    /// <summary>
    /// Holds one frozen crop per resolved entry Id. The synthetic generic-tv Id gets its own slot
    /// even though it shares tile 34.
    /// </summary>
    private static readonly Dictionary<string, System.Windows.Media.Imaging.BitmapSource> images = new();
    /// <summary>
    /// Loaded lazily on the first ImageFor call that finds the file, then reused for every crop.
    /// </summary>
    private static System.Windows.Media.Imaging.BitmapImage? atlas;
    /// <summary>
    /// Lowercases the text and strips everything except a-z and 0-9, so "SRS-X88" and "sr sx88"
    /// both become "srsx88".
    /// </summary>
    private static string Normal(string text) => System.Text.RegularExpressions.Regex.Replace(text.ToLowerInvariant(), "[^a-z0-9]", "");

    public static CastDeviceIllustration Resolve(string? model)
    {
        var value = Normal(model ?? "");
        // Any alias contained anywhere in the name counts, and the longest one wins. "Google Nest
        // Hub Max" normalises to "googlenesthubmax", which contains "nesthub", "googlenesthub" and
        // "googlenesthubmax", so nest-hub-max wins. Entries without aliases never match here, and
        // when nothing matches, the default tuple yields a null Entry.
        var exact = All.SelectMany(e => e.Aliases.Select(a => (Entry: e, Alias: Normal(a)))).Where(p => p.Alias.Length > 0 && value.Contains(p.Alias, StringComparison.Ordinal)).OrderByDescending(p => p.Alias.Length).FirstOrDefault().Entry;
        if (exact is not null) return exact;
        // Reuses the television tile under a distinct Id and name, so its crop is cached
        // separately from the Bravia entry.
        if (value.Contains("television") || value.EndsWith("tv")) return All[34] with { Id = "generic-tv", Name = "Cast television" };
        // A null or empty model ends here and resolves to the receiver entry.
        return All.First(e => e.Id == (value.Contains("speaker") || value.Contains("audio") ? "speaker" : "receiver"));
    }

    public static System.Windows.Media.Imaging.BitmapSource? ImageFor(string? model)
    {
        var entry = Resolve(model);
        // Resolve still runs on every call; only the cropping is skipped on a hit.
        if (images.TryGetValue(entry.Id, out var cached)) return cached;
        var path = Path.Combine(AppContext.BaseDirectory, "Assets", "Devices", "cast-devices-v1.png");
        // A missing atlas returns null without caching anything, so the file check repeats on
        // later calls.
        if (!File.Exists(path)) return null;
        if (atlas is null)
        {
            atlas = new System.Windows.Media.Imaging.BitmapImage();
            atlas.BeginInit();
            // OnLoad reads the whole file during EndInit. Freeze makes the bitmap immutable so the
            // crops can share it.
            atlas.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
            atlas.UriSource = new Uri(path);
            atlas.EndInit();
            atlas.Freeze();
        }
        const int columns = 8, rows = 5; var col = entry.Tile % columns; var row = entry.Tile / columns;
        var x0 = col * atlas.PixelWidth / columns; var y0 = row * atlas.PixelHeight / rows;
        // Each edge is computed from the start of the next tile, so integer rounding leaves no
        // gaps. For a 1000-pixel-wide atlas, tile 13 is column 5, giving x0 = 625 and width 750 −
        // 625 = 125.
        var cropped = new System.Windows.Media.Imaging.CroppedBitmap(atlas, new System.Windows.Int32Rect(x0, y0, ((col + 1) * atlas.PixelWidth / columns) - x0, ((row + 1) * atlas.PixelHeight / rows) - y0));
        cropped.Freeze(); images[entry.Id] = cropped; return cropped;
    }
}
