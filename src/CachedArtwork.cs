/*
 * Loads artwork for WPF Image elements through three tiers: an in-memory map of up to 192 decoded
 * bitmaps with least-recently-used eviction, a disk cache of raw bytes named by a hash of the URL,
 * and HTTPS download from one permitted host domain. LoadAsync checks memory, then a ten-minute
 * failure block, then shares one in-flight task per URL. That task reads the disk copy or calls
 * FetchAsync, which follows redirects itself, caps the size, decodes, remembers the bitmap and
 * writes the file. At most four loads or refreshes run at once. The attached Url property starts
 * loads from XAML and shows a drawn placeholder until the bitmap arrives or when loading fails.
 */
namespace FendeVio;

using System.Buffers;
using System.Collections.Concurrent;
using System.IO;
using System.Net.Http;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;

public sealed class ArtworkStore
{
    /// <summary>
    /// The disk cache is trimmed to 256 MiB, a single image may be at most 8 MiB, and memory holds
    /// at most 192 bitmaps.
    /// </summary>
    const long DiskLimit = 256L * 1024 * 1024;
    const int ImageLimit = 8 * 1024 * 1024;
    const int MemoryLimit = 192;

    readonly string root;
    readonly HttpClient client;
    readonly TimeSpan maxAge;
    /// <summary>
    /// Allows four loads or revalidations at a time; each one takes a slot before touching disk or
    /// network and releases it in finally.
    /// </summary>
    readonly SemaphoreSlim workers = new(4);
    /// <summary>
    /// Maps each URL to its running load, so concurrent callers share one task; the entry is
    /// removed when that load ends.
    /// </summary>
    readonly ConcurrentDictionary<string, Lazy<Task<BitmapSource?>>> pending = new();
    readonly ConcurrentDictionary<string, DateTime> retryAfter = new();
    /// <summary>
    /// Each entry carries a stamp taken from the `used` counter; the smallest stamp marks the least
    /// recently used bitmap. Both the map and `used` are guarded by memoryLock.
    /// </summary>
    readonly Dictionary<string, (BitmapSource Image, long Used)> memory = new();
    readonly object memoryLock = new();
    long used;
    long memoryHits, diskHits, downloads, failures;
    int writes;

    public ArtworkStore(string root, HttpClient? client = null, TimeSpan? maxAge = null)
    {
        this.root = root;
        this.maxAge = maxAge ?? TimeSpan.FromDays(7);
        // The default client turns off automatic redirects so FetchAsync can check every hop with
        // Allowed, and it sends no cookies.
        this.client = client ?? new HttpClient(new HttpClientHandler { UseCookies = false, AllowAutoRedirect = false }) { Timeout = TimeSpan.FromSeconds(15) };
        // Trims the disk cache in the background at startup, so construction does not wait on the
        // directory scan.
        Task.Run(Trim);
    }

    /// <summary>
    /// Requires https, no user info, the default port, and a host that is the permitted domain or
    /// ends with a dot and then that domain. Prefixed look-alike hosts fail, and so does an
    /// explicit non-default port.
    /// </summary>
    public static bool Allowed(string? url) => Uri.TryCreate(url, UriKind.Absolute, out Uri? uri) && uri.Scheme == "https" && uri.UserInfo.Length == 0 && uri.IsDefaultPort && (uri.Host.Equals("siriusxm.com", StringComparison.OrdinalIgnoreCase) || uri.Host.EndsWith(".siriusxm.com", StringComparison.OrdinalIgnoreCase));
    /// <summary>
    /// SHA-256 gives 32 bytes, so every cache file name is 64 hex characters plus ".img" and does
    /// not depend on what characters the URL contains.
    /// </summary>
    string FileName(string url) => Path.Combine(root, Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(url))) + ".img");

    public Task<BitmapSource?> LoadAsync(string? url)
    {
        if (!Allowed(url)) return Task.FromResult<BitmapSource?>(null);
        lock (memoryLock)
        {
            // A memory hit gets a fresh stamp, which moves it to the back of the eviction order.
            if (memory.TryGetValue(url!, out var cached))
            {
                memory[url!] = (cached.Image, ++used);
                Interlocked.Increment(ref memoryHits);
                return Task.FromResult<BitmapSource?>(cached.Image);
            }
        }
        // A URL that failed within the last ten minutes resolves to null at once, with no disk or
        // network work.
        if (retryAfter.TryGetValue(url!, out var retry) && retry > DateTime.UtcNow) return Task.FromResult<BitmapSource?>(null);
        // The Lazy wrapper means that even if GetOrAdd runs its factory twice under a race, only
        // the stored Lazy ever starts LoadCoreAsync.
        return pending.GetOrAdd(url!, _ => new Lazy<Task<BitmapSource?>>(() => Task.Run(() => LoadCoreAsync(url!)))).Value;
    }

    public void Prefetch(IEnumerable<string?> urls)
    {
        // Starts at most 160 distinct allowed URLs and stops early once 192 loads are pending. The
        // returned tasks are not awaited.
        foreach (var url in urls.Where(Allowed).Distinct().Take(160)) { if (pending.Count >= MemoryLimit) return; LoadAsync(url); }
    }

    BitmapSource Decode(byte[] bytes)
    {
        using var stream = new MemoryStream(bytes, false);
        var image = new BitmapImage();
        // OnLoad decodes at once, so the stream can be disposed on return. DecodePixelWidth 160
        // keeps memory small. Freeze lets a bitmap decoded on a pool thread be used on the UI
        // thread.
        image.BeginInit(); image.CacheOption = BitmapCacheOption.OnLoad; image.DecodePixelWidth = 160; image.StreamSource = stream; image.EndInit(); image.Freeze();
        return image;
    }

    void Remember(string url, BitmapSource image)
    {
        lock (memoryLock)
        {
            memory[url] = (image, ++used);
            while (memory.Count > MemoryLimit) memory.Remove(memory.MinBy(p => p.Value.Used).Key);
        }
    }

    async Task<BitmapSource?> LoadCoreAsync(string url)
    {
        await workers.WaitAsync();
        try
        {
            var path = FileName(url);
            try
            {
                var file = new FileInfo(path);
                // Empty or oversized files are not read and fall through to a download, which
                // overwrites them.
                if (file.Exists && file.Length > 0 && file.Length <= ImageLimit)
                {
                    var bytes = await File.ReadAllBytesAsync(path); var image = Decode(bytes); Remember(url, image);
                    Interlocked.Increment(ref diskHits);
                    try { File.SetLastAccessTimeUtc(path, DateTime.UtcNow); } catch (Exception ignored) when (ignored is IOException or UnauthorizedAccessException) { }
                    // A file older than maxAge is still returned now, and a background fetch
                    // replaces it on disk and in memory.
                    if (DateTime.UtcNow - file.LastWriteTimeUtc > maxAge) _ = RevalidateAsync(url);
                    return image;
                }
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or NotSupportedException or ArgumentException or FileFormatException)
            {
                // A file that cannot be read or decoded is deleted so it is not tried again, and
                // the image is downloaded instead.
                try { File.Delete(path); } catch { }
            }
            return await FetchAsync(url);
        }
        catch
        {
            Interlocked.Increment(ref failures);
            retryAfter[url] = DateTime.UtcNow.AddMinutes(10);
            return null;
        }
        finally
        {
            workers.Release();
            // Clears the in-flight entry so the next LoadAsync after a failure, or after memory
            // eviction, starts a new load.
            pending.TryRemove(url, out _);
        }
    }

    async Task RevalidateAsync(string url)
    {
        // Yielding first lets LoadCoreAsync return the disk image without running any of this on
        // its path. The semaphore wait then continues after that load's finally frees its slot.
        await Task.Yield();
        await workers.WaitAsync();
        try { await FetchAsync(url); }
        catch { Interlocked.Increment(ref failures); }
        finally { workers.Release(); }
    }

    async Task<BitmapSource> FetchAsync(string url)
    {
        var target = url;
        // Sends up to five requests. If all five are redirects, the loop ends and throws. A 3xx
        // without Location goes on to EnsureSuccessStatusCode, which throws.
        for (var redirect = 0; redirect < 5; redirect++)
        {
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(15));
            using var response = await client.GetAsync(target, HttpCompletionOption.ResponseHeadersRead, timeout.Token);
            if ((int)response.StatusCode is >= 300 and < 400 && response.Headers.Location is { } location)
            {
                // Resolves a relative Location against the current URL before checking it.
                target = new Uri(new Uri(target), location).AbsoluteUri;
                if (!Allowed(target)) throw new IOException("Artwork redirect rejected");
                continue;
            }
            response.EnsureSuccessStatusCode();
            // A missing Content-Length compares as false here, so the limit is then enforced while
            // streaming.
            if (response.Content.Headers.ContentLength > ImageLimit) throw new IOException("Artwork too large");
            await using var input = await response.Content.ReadAsStreamAsync(timeout.Token);
            using var bytes = new MemoryStream();
            var buffer = new byte[16 * 1024]; int read;
            while ((read = await input.ReadAsync(buffer, timeout.Token)) > 0)
            {
                if (bytes.Length + read > ImageLimit) throw new IOException("Artwork too large");
                bytes.Write(buffer, 0, read);
            }
            // The bitmap and disk file are stored under the requested URL, not the final redirect
            // target, so later lookups by the same URL find them.
            var data = bytes.ToArray(); var image = Decode(data); Remember(url, image);
            Interlocked.Increment(ref downloads);
            try
            {
                Directory.CreateDirectory(root);
                var path = FileName(url); var temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
                // Writing to a uniquely named temp file and then moving it over the target means a
                // reader sees only a complete file. The finally removes the temp file if the move
                // did not happen.
                try { await File.WriteAllBytesAsync(temp, data); File.Move(temp, path, true); }
                finally { if (File.Exists(temp)) File.Delete(temp); }
                // Every 32nd successful write trims the disk cache. Disk errors are ignored, and
                // the decoded image is still returned.
                if (Interlocked.Increment(ref writes) % 32 == 0) Trim();
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
            return image;
        }
        throw new IOException("Too many artwork redirects");
    }

    void Trim()
    {
        try
        {
            if (!Directory.Exists(root)) return;
            // Deletes files with the oldest access time first. For example, at 300 MiB total it
            // removes the oldest files until 256 MiB or less remain. Files that cannot be deleted
            // are skipped, and their size stays in the total.
            var files = new DirectoryInfo(root).GetFiles("*.img").OrderBy(f => f.LastAccessTimeUtc).ToArray();
            var total = files.Sum(f => f.Length);
            foreach (var file in files)
            {
                if (total <= DiskLimit) break;
                try { var length = file.Length; file.Delete(); total -= length; } catch (IOException) { }
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }

    /// <summary>
    /// Reads the 64-bit counters with Interlocked so each value is read whole. `active` is the
    /// number of in-flight loads.
    /// </summary>
    public object Diagnostics => new { memoryHits = Interlocked.Read(ref memoryHits), diskHits = Interlocked.Read(ref diskHits), downloads = Interlocked.Read(ref downloads), failures = Interlocked.Read(ref failures), active = pending.Count, root };
}

public static class CachedArtwork
{
    static ArtworkStore? store;
    /// <summary>
    /// Uses LocalApplicationData/FendeVio/ArtworkCache. A test profile adds TestProfiles/&lt;tag or
    /// "default"&gt; in between. Otherwise the empty segment is skipped by Path.Combine.
    /// </summary>
    public static ArtworkStore Store => store ??= new ArtworkStore(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "FendeVio", App.IsTestProfile ? Path.Combine("TestProfiles", App.TestTag.Length > 0 ? App.TestTag : "default") : "", "ArtworkCache"));

    public static readonly DependencyProperty UrlProperty =
        DependencyProperty.RegisterAttached("Url", typeof(string), typeof(CachedArtwork), new PropertyMetadata("", Changed));

    public static readonly DependencyProperty PlaceholderProperty =
        DependencyProperty.RegisterAttached("Placeholder", typeof(string), typeof(CachedArtwork), new PropertyMetadata(null, Changed));

    /// <summary>
    /// An unset placeholder falls back to "radio".
    /// </summary>
    public static string GetPlaceholder(DependencyObject element) => element.GetValue(PlaceholderProperty) as string ?? "radio";
    public static void SetPlaceholder(DependencyObject element, string value) => element.SetValue(PlaceholderProperty, value);
    public static string? GetUrl(DependencyObject element) => (string?)element.GetValue(UrlProperty);
    public static void SetUrl(DependencyObject element, string? value) => element.SetValue(UrlProperty, value);

    /// <summary>
    /// Runs when either Url or Placeholder changes and applies only to Image elements. The
    /// placeholder is shown at once. An empty or disallowed URL ends with the placeholder.
    /// </summary>
    static async void Changed(DependencyObject element, DependencyPropertyChangedEventArgs args)
    {
        if (element is not Image image) return;
        var url = GetUrl(image) ?? "";
        image.Source = ArtworkPlaceholders.For(GetPlaceholder(image));
        var loaded = await Store.LoadAsync(url);
        // Sets the result only if Url is still the one that was loaded, so a slower earlier load
        // cannot overwrite a newer image.
        if (GetUrl(image) == url) image.Source = loaded ?? ArtworkPlaceholders.For(GetPlaceholder(image));
    }
}

public static class ArtworkPlaceholders
{
    static readonly Dictionary<string, ImageSource> icons = new();

    /// <summary>
    /// Tests sports, then news, then music, so text matching several lists takes the first, e.g.
    /// "NFL news" gives "sports". The talk pattern has no word boundaries and matches inside longer
    /// words. Host and show items are talk unless an earlier list matches.
    /// </summary>
    public static string Kind(string text, string itemKind = "") => System.Text.RegularExpressions.Regex.IsMatch(text, @"\b(sports?|football|soccer|NFL|NBA|MLB|NHL|ESPN|ACC|SEC|NASCAR|PGA)\b", System.Text.RegularExpressions.RegexOptions.IgnoreCase) ? "sports"
        : System.Text.RegularExpressions.Regex.IsMatch(text, @"\b(news|CNN|MSNBC|MS NOW|Fox|BBC|POTUS|Bloomberg|C-SPAN)\b", System.Text.RegularExpressions.RegexOptions.IgnoreCase) ? "news"
        : System.Text.RegularExpressions.Regex.IsMatch(text, @"\b(music|rock|country|jazz|pop|rap|hip.hop|classical|alternative|hits|guitar|metal|dance|soul|blues|symphony)\b", System.Text.RegularExpressions.RegexOptions.IgnoreCase) ? "music"
        : itemKind is "host" or "show" || System.Text.RegularExpressions.Regex.IsMatch(text, "talk|comedy|Stern|Laura|Cohen|podcast", System.Text.RegularExpressions.RegexOptions.IgnoreCase) ? "talk" : "radio";

    /// <summary>
    /// Builds one frozen 64-by-64 vector icon per kind string and caches it under that string.
    /// Unknown kinds get the default drawing but their own cache entry.
    /// </summary>
    public static ImageSource For(string kind)
    {
        lock (icons)
        {
            if (icons.TryGetValue(kind, out var cached)) return cached;
            var accent = (Color)ColorConverter.ConvertFromString(kind switch { "news" => "#A7CBEA", "sports" => "#F3B76F", "music" => "#C8ADEE", "talk" => "#87D9C8", _ => "#8EC6E8" })!;
            var fallback = new DrawingGroup();
            using (var d = fallback.Open())
            {
                var ink = new SolidColorBrush(accent); var ice = new SolidColorBrush(Color.FromRgb(235, 244, 250));
                var stroke = new Pen(new SolidColorBrush(Color.FromArgb(120, accent.R, accent.G, accent.B)), 1);
                var panel = new LinearGradientBrush(Color.FromRgb(53, 68, 88), Color.FromRgb(15, 23, 36), 90);
                d.DrawRoundedRectangle(panel, stroke, new Rect(0, 0, 64, 64), 10, 10);
                d.DrawRoundedRectangle(new LinearGradientBrush(Color.FromArgb(40, 255, 255, 255), Colors.Transparent, 90), null, new Rect(2, 2, 60, 28), 8, 8);
                var p = new Pen(ink, 2.2) { StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round };
                switch (kind)
                {
                    case "news":
                        d.DrawRoundedRectangle(new SolidColorBrush(Color.FromRgb(28, 43, 60)), new Pen(ink, 2), new Rect(13, 14, 39, 38), 3, 3);
                        d.DrawRoundedRectangle(ink, null, new Rect(18, 20, 14, 12), 2, 2);
                        // Rows above y 30 start at x 37 beside the filled block, and the others
                        // span from 18. For example, y 21 runs from 37 to 47 and y 36 from 18 to
                        // 47.
                        foreach (var y in new[] { 21, 27, 36, 42, 47 }) d.DrawLine(p, new Point(y < 30 ? 37 : 18, y), new Point(47, y));
                        break;
                    case "talk":
                        d.DrawRoundedRectangle(ink, new Pen(ice, 1), new Rect(24, 12, 16, 29), 8, 8);
                        foreach (var y in new[] { 19, 24, 29 }) d.DrawLine(new Pen(panel, 1), new Point(28, y), new Point(36, y));
                        d.DrawGeometry(null, p, Geometry.Parse("M 19,30 L 19,34 C 19,51 45,51 45,34 L 45,30 M 32,47 L 32,54 M 23,54 L 41,54"));
                        break;
                    case "music":
                        // Rotates about the icon centre (32,32). Pop undoes it at the end of this
                        // case so later drawing is not rotated.
                        d.PushTransform(new RotateTransform(34, 32, 32));
                        d.DrawEllipse(ink, new Pen(ice, 1), new Point(31, 44), 13, 13); d.DrawEllipse(ink, null, new Point(31, 34), 10, 11);
                        d.DrawRoundedRectangle(new SolidColorBrush(Color.FromRgb(125, 100, 76)), null, new Rect(28, 12, 6, 26), 2, 2);
                        d.DrawEllipse(new SolidColorBrush(Color.FromRgb(20, 28, 43)), null, new Point(31, 40), 4, 4);
                        for (var x = 30; x <= 32; x++) d.DrawLine(new Pen(ice, .6), new Point(x, 13), new Point(x, 51));
                        d.DrawRoundedRectangle(ink, null, new Rect(26, 7, 10, 10), 2, 2); d.Pop(); break;
                    case "sports":
                        d.PushTransform(new RotateTransform(-30, 32, 32));
                        d.DrawGeometry(new LinearGradientBrush(Color.FromRgb(186, 110, 55), Color.FromRgb(103, 53, 29), 90), new Pen(ink, 1.5), Geometry.Parse("M 7,32 Q 32,1 57,32 Q 32,63 7,32 Z"));
                        d.DrawLine(new Pen(ice, 2), new Point(21, 32), new Point(43, 32));
                        for (var x = 24; x <= 40; x += 4) d.DrawLine(new Pen(ice, 1.6), new Point(x, 27), new Point(x, 37));
                        d.Pop(); break;
                    default:
                        d.DrawRoundedRectangle(ink, null, new Rect(13, 24, 39, 27), 4, 4); d.DrawLine(p, new Point(20, 23), new Point(45, 12));
                        d.DrawEllipse(panel, null, new Point(25, 37), 8, 8); d.DrawEllipse(ice, null, new Point(44, 34), 3, 3);
                        d.DrawLine(new Pen(panel, 2), new Point(39, 43), new Point(48, 43)); break;
                }
            }
            // Freezing the drawing and the image lets the cached icon be shared across threads and
            // elements.
            fallback.Freeze();
            var icon = new DrawingImage(fallback); icon.Freeze();
            return icons[kind] = icon;
        }
    }
}
