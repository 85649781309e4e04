/*
 * Stores main-window geometry and workspace layout choices as JSON, and fits saved geometry onto
 * the current displays. Loading falls back to defaults on read or parse failure. Fit chooses a
 * screen, rescales by DPI ratio, restores or centers the position, then clamps into the work area.
 */
using System.IO;
using System.Text.Json;

namespace FendeVio;

/// <summary>Display rectangle used by the pure layout calculations.</summary>
public sealed record WindowArea(int Left, int Top, int Width, int Height)
{
    /// <summary>
    /// Rejects empty or absurd rectangles. The casts to long keep Math.Abs from throwing on
    /// int.MinValue.
    /// </summary>
    public bool Valid => Width is > 0 and < 100000 && Height is > 0 and < 100000 &&
        Math.Abs((long)Left) < 1000000 && Math.Abs((long)Top) < 1000000;
}

public sealed record WindowScreen(string Name, WindowArea Work, int OffsetX, int OffsetY, int Dpi, bool Primary);

/// <summary>Persisted main-window geometry. Monitor position is stored as an offset from its work area.</summary>
public sealed class WindowLayoutSettings
{
    public int Version { get; set; } = 1;
    public WindowArea? Bounds { get; set; }
    public string Monitor { get; set; } = "";
    public int WorkLeft { get; set; }
    public int WorkTop { get; set; }
    public int Dpi { get; set; } = 96;
    public bool Maximized { get; set; }
    public bool SidebarCollapsed { get; set; }
    public bool Compact { get; set; }

    public static WindowLayoutSettings Load(string path)
    {
        try { return JsonSerializer.Deserialize<WindowLayoutSettings>(File.ReadAllText(path)) ?? new(); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException) { return new(); }
    }

    public void Save(string path)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // Writing a side file and then moving it over the target leaves the previous file intact
        // if the write fails.
        File.WriteAllText(path + ".tmp", JsonSerializer.Serialize(this));
        File.Move(path + ".tmp", path, true);
    }

    /// <summary>Keeps saved size while preserving the normalized position; a primary monitor is the last fallback.</summary>
    public (WindowArea Bounds, WindowScreen Screen)? Fit(IEnumerable<WindowScreen> displays, int minWidth, int minHeight)
    {
        if (Bounds is not { Valid: true }) return null;
        var candidates = displays.Where(s => s.Work.Valid).ToArray();
        if (candidates.Length == 0) return null;
        // Screen choice order: the saved monitor name first, then the screen the saved bounds
        // overlap most, then the primary, then the first valid screen.
        var target = candidates.FirstOrDefault(s => s.Name == Monitor);
        if (target is null)
        {
            target = candidates.OrderByDescending(s => Overlap(Bounds, s.Work)).First();
            if (Overlap(Bounds, target.Work) == 0)
                target = candidates.FirstOrDefault(s => s.Primary) ?? candidates[0];
        }
        var area = target.Work;
        var dpi = Math.Clamp(target.Dpi, 48, 768);
        // Scale is target DPI over saved DPI, each clamped to 48..768. Saved at 96 and restored at
        // 144 gives 1.5, so an 800-wide window becomes 1200.
        var scale = dpi / (double)Math.Clamp(Dpi, 48, 768);
        // The minimum size is given at 96 DPI and scaled, but capped to the work area so the clamp
        // range never inverts.
        var width = Math.Clamp((int)Math.Round(Bounds.Width * scale), Math.Min(minWidth * dpi / 96, area.Width), area.Width);
        var height = Math.Clamp((int)Math.Round(Bounds.Height * scale), Math.Min(minHeight * dpi / 96, area.Height), area.Height);
        var sameMonitor = target.Name == Monitor;
        // On the saved monitor, the offset from the saved work-area origin is rescaled. On any
        // other screen, the window is centered.
        var left = sameMonitor ? area.Left + (int)Math.Round((Bounds.Left - (long)WorkLeft) * scale) : area.Left + (area.Width - width) / 2;
        var top = sameMonitor ? area.Top + (int)Math.Round((Bounds.Top - (long)WorkTop) * scale) : area.Top + (area.Height - height) / 2;
        return (new(Math.Clamp(left, area.Left, area.Left + area.Width - width),
                    Math.Clamp(top, area.Top, area.Top + area.Height - height), width, height), target);
    }

    /// <summary>
    /// Gives the intersection area, which is zero when the rectangles are disjoint. Edges are
    /// summed as long to avoid int overflow.
    /// </summary>
    private static long Overlap(WindowArea a, WindowArea b) => Math.Max(0,
        Math.Min((long)a.Left + a.Width, (long)b.Left + b.Width) - Math.Max(a.Left, b.Left)) *
        Math.Max(0, Math.Min((long)a.Top + a.Height, (long)b.Top + b.Height) - Math.Max(a.Top, b.Top));
}

public sealed record WorkspaceLayoutPreferences(string PlayerPosition = "top", string QueuePosition = "skin")
{
    public static readonly string[] PlayerPositions = ["top", "middle", "bottom", "skin"];
    public static readonly string[] QueuePositions = ["skin", "left", "right"];

    /// <summary>
    /// Values outside the listed options fall back to the defaults, both after loading and before
    /// saving.
    /// </summary>
    public WorkspaceLayoutPreferences Sanitize() => new(
        PlayerPositions.Contains(PlayerPosition) ? PlayerPosition : "top",
        QueuePositions.Contains(QueuePosition) ? QueuePosition : "skin");

    public static WorkspaceLayoutPreferences Load(string path)
    {
        try { return (JsonSerializer.Deserialize<WorkspaceLayoutPreferences>(File.ReadAllText(path)) ?? new()).Sanitize(); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException) { return new(); }
    }

    public void Save(string path)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path + ".tmp", JsonSerializer.Serialize(Sanitize()));
        File.Move(path + ".tmp", path, true);
    }
}
