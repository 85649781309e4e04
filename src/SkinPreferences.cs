/*
 * Holds the selected skin id and per-skin option overrides, persisted as indented JSON, and
 * normalizes each option so that an empty string means the skin's own default. Load drops entries
 * for unknown skins and sanitizes the rest. A file that cannot be read or parsed yields defaults
 * instead.
 */
using System.IO;
using System.Text.Json;

namespace FendeVio;

/// <summary>
/// Visual preferences for the player skins.
/// </summary>
public sealed class SkinPreferences
{
    public static string[] Fonts { get; } =
    [
        "Theme default", "Segoe UI", "Trebuchet MS", "Georgia",
        "Cambria", "Bahnschrift", "Consolas"
    ];

    public static string[] Layouts { get; } =
        ["Theme default", "Studio", "Lounge", "Editorial", "Focus", "Console"];

    public string Selected { get; set; } = "airwave";
    public Dictionary<string, SkinOptions> PerSkin { get; set; } = [];

    public SkinOptions Get(PlayerSkin skin) =>
        Sanitize(PerSkin.GetValueOrDefault(skin.Id) ?? new SkinOptions("", "", "", "Compact", .75));

    /// <summary>
    /// "Theme default" and unknown names become "", and any density other than Comfortable becomes
    /// Compact. Artwork is clamped to 0..1, with .75 used for NaN or infinity.
    /// </summary>
    public static SkinOptions Sanitize(SkinOptions o) => o with
    {
        Accent = IsAccent(o.Accent) ? o.Accent.ToUpperInvariant() : "",
        Font = Fonts.Contains(o.Font) && o.Font != "Theme default" ? o.Font : "",
        Layout = Layouts.Contains(o.Layout) && o.Layout != "Theme default" ? o.Layout : "",
        Density = o.Density == "Comfortable" ? "Comfortable" : "Compact",
        Artwork = double.IsFinite(o.Artwork) ? Math.Clamp(o.Artwork, 0, 1) : .75
    };

    /// <summary>
    /// Requires '#' plus six hex digits, such as "#1a2b3c", which Sanitize stores as "#1A2B3C".
    /// </summary>
    public static bool IsAccent(string value) =>
        value is { Length: 7 } && value[0] == '#' && value.Skip(1).All(Uri.IsHexDigit);

    public static SkinPreferences Load(string path)
    {
        try
        {
            // A missing file throws FileNotFoundException, which is an IOException, so a first run
            // also gets defaults; other exception types propagate.
            var p = JsonSerializer.Deserialize<SkinPreferences>(File.ReadAllText(path));
            if (p is null)
                return new();
            // Entries whose key is not a known skin id, or whose value is null, are dropped.
            p.Selected = PlayerSkin.Find(p.Selected).Id;
            p.PerSkin = (p.PerSkin ?? []).Where(kv => PlayerSkin.All.Any(s => s.Id == kv.Key) && kv.Value is not null)
                .ToDictionary(kv => kv.Key, kv => Sanitize(kv.Value));
            return p;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            // A damaged preference file does not justify losing the player.
            return new();
        }
    }

    public void Save(string path)
    {
        // Write beside the target and move over it so a torn write cannot
        // silently reset the chosen skin.
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path + ".tmp", JsonSerializer.Serialize(this, new JsonSerializerOptions { WriteIndented = true }));
        File.Move(path + ".tmp", path, true);
    }
}
