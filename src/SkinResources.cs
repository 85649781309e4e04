/*
 * Builds the WPF resource dictionary that applies a player skin, from the skin's colors, fonts and
 * radius plus the user's sanitized options. Colors are blended from the skin colors, and the
 * accent is lightened until it reads against the surface. Fonts, padding, column widths and
 * visibilities are then set under fixed keys. Build writes keys in passes: base values, then retro
 * overrides, then a glass pass that replaces several brushes with translucent versions, so the
 * last write of a key wins.
 */
using System.Windows;
using System.Windows.Media;

namespace FendeVio;

public static class SkinResources
{
    public static Color ColorOf(string hex) =>
        (Color)ColorConverter.ConvertFromString(hex);

    /// <summary>
    /// Blends each channel linearly and truncates to bytes, dropping alpha; for example, 200 toward
    /// 255 at .12 gives 206.
    /// </summary>
    public static Color Mix(Color a, Color b, double t) =>
        Color.FromRgb((byte)(a.R + ((b.R - a.R) * t)), (byte)(a.G + ((b.G - a.G) * t)), (byte)(a.B + ((b.B - a.B) * t)));

    /// <summary>
    /// Computes a contrast ratio from sRGB-linearized relative luminance, ranging from 1 for equal
    /// colors to 21 for black against white, since (1 + .05) / (0 + .05) is 21.
    /// </summary>
    public static double Contrast(Color a, Color b)
    {
        static double Linear(byte v)
        {
            var f = v / 255.0;
            return f <= .04045 ? f / 12.92 : Math.Pow((f + .055) / 1.055, 2.4);
        }

        double Luminance(Color e) => .2126 * Linear(e.R) + .7152 * Linear(e.G) + .0722 * Linear(e.B);
        var x = Luminance(a);
        var y = Luminance(b);
        return (Math.Max(x, y) + .05) / (Math.Min(x, y) + .05);
    }

    public static ResourceDictionary Build(PlayerSkin skin, SkinOptions raw)
    {
        // Options are sanitized again here, so unsanitized options can be passed in.
        var opts = SkinPreferences.Sanitize(raw);
        var background = ColorOf(skin.Background);
        var surface = ColorOf(skin.Surface);
        var accent = ColorOf(opts.Accent.Length > 0 ? opts.Accent : skin.Accent);
        // Lightens the accent in 12% steps toward white until its contrast with the opaque surface
        // is at least 4.5.
        while (Contrast(accent, surface) < 4.5)
            accent = Mix(accent, Colors.White, .12);
        var secondary = ColorOf(skin.Secondary);
        // Glass keeps the color and replaces its alpha; 205 is about 80% opaque.
        Color Glass(Color k, byte alpha) => Color.FromArgb(alpha, k.R, k.G, k.B);
        var r = new ResourceDictionary();
        void Brush(string key, Color c) => r[key] = new SolidColorBrush(c);
        void Gradient(string key, Color a, Color b) => r[key] = new LinearGradientBrush(a, b, new Point(0, 0), new Point(1, 1));

        Brush("SkinBackground", background);
        Brush("SkinSurface", surface);
        Brush("SkinRow", Mix(background, surface, .65));
        Brush("SkinText", ColorOf("#F5F4F1"));
        Brush("SkinMuted", Mix(ColorOf("#D8E0EA"), surface, .20));
        Brush("SkinAccent", accent);
        Brush("SkinSecondary", secondary);
        Brush("SkinEdge", Mix(surface, accent, .30));
        Brush("SkinSelected", Mix(surface, accent, .18));
        Brush("SkinInput", Mix(background, surface, .30));
        Brush("SkinAccentInk", ColorOf("#10151C"));
        Gradient("GlassButtonBrush", Mix(surface, accent, .14), surface);
        Gradient("GlassEdgeBrush", Mix(surface, accent, .50), surface);
        Gradient("SidebarBrush", Mix(background, surface, .65), background);
        Gradient("PlayerBrush", surface, Mix(background, surface, .30));
        Gradient("CopperBrush", Mix(accent, Colors.White, .15), accent);

        r["SkinBodyFont"] = new FontFamily(opts.Font.Length > 0 ? opts.Font : skin.BodyFont);
        r["SkinDisplayFont"] = new FontFamily(skin.DisplayFont);
        r["SkinRadius"] = new CornerRadius(skin.Radius);
        // A radius of 8 gives 7, and radii of 2 or less give 1.
        r["SkinInnerRadius"] = new CornerRadius(Math.Max(1, skin.Radius - 1));
        // Comfortable rows get 12 units of vertical padding, Compact rows 7.
        r["SkinRowPadding"] = new Thickness(8, opts.Density == "Comfortable" ? 12 : 7, 8, opts.Density == "Comfortable" ? 12 : 7);
        r["SkinDateColumn"] = new GridLength(92);
        r["SkinDurationColumn"] = new GridLength(70);
        r["SkinWideMetadataVisibility"] = Visibility.Visible;
        r["SkinCompactMetadataVisibility"] = Visibility.Collapsed;
        r["SkinThumbSize"] = 48.0;

        // A nostalgic terminal needs its own row grammar, not just a palette.
        r["SkinThumbnailColumn"] = new GridLength(skin.Id == "retro" ? 0 : 60);
        r["SkinThumbnailVisibility"] = skin.Id == "retro" ? Visibility.Collapsed : Visibility.Visible;
        r["SkinEpisodeSize"] = skin.Id == "retro" ? 11.0 : 14.0;
        if (skin.Id == "retro")
        {
            // Retro reuses the accent as its text color; its row and edge colors are set again by
            // the glass pass below.
            Brush("SkinText", accent);
            Brush("SkinMuted", ColorOf("#B4C7A3"));
            Brush("SkinRow", ColorOf("#111610"));
            Brush("SkinEdge", ColorOf("#727586"));
            r["SkinRowPadding"] = new Thickness(5, 3, 5, 3);
            r.MergedDictionaries.Add(new ResourceDictionary
            {
                Source = new Uri("/FendeVio;component/RetroTheme.xaml", UriKind.Relative)
            });
        }

        // Keep the skin's own surface hierarchy visible while retaining a glass
        // material.
        Brush("SkinSurface", Glass(surface, 205));
        // This pass runs after the retro block and reapplies its row and edge colors, so retro
        // still wins for those keys. SkinText and SkinMuted keep their earlier values.
        Brush("SkinRow", Glass(skin.Id == "retro" ? ColorOf("#111610") : Mix(background, surface, .65), 205));
        Brush("SkinSelected", Glass(Mix(surface, accent, .18), 233));
        Brush("SkinInput", Glass(Mix(background, surface, .30), 223));
        Brush("SkinEdge", Glass(skin.Id == "retro" ? ColorOf("#727586") : Mix(surface, accent, .30), 135));
        Gradient("SidebarBrush", Glass(Mix(background, surface, .65), 155), Glass(background, 180));
        Gradient("PlayerBrush", Glass(surface, 205), Glass(Mix(background, surface, .30), 220));
        Gradient("GlassButtonBrush", Glass(Mix(surface, accent, .14), 225), Glass(surface, 238));
        return r;
    }
}
