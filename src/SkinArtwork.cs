/*
 * Renders a cover picture for a player skin as a WPF element. OnRender reads the Skin and optional
 * AccentColor dependency properties, which both trigger a re-render when changed. It paints a
 * gradient background, then either draws the skin's photo from the Assets/Skins folder under a
 * fading scrim, or draws a vector motif chosen by the skin's Motif string. The motif is drawn on a
 * fixed 900 by 230 design canvas that Fit scales uniformly, aligns to the right edge and centres
 * vertically. Found photos are kept in a static cache shared by every instance.
 */
using System.IO;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace FendeVio;

/// <summary>Draws a coloured cover for each skin, with the skin's photo where there is one.</summary>
public sealed class SkinArtwork : FrameworkElement
{
    /// <summary>
    /// With no value set, the element draws the first entry of PlayerSkin.All; AffectsRender makes
    /// WPF call OnRender again whenever the skin changes.
    /// </summary>
    public static readonly DependencyProperty SkinProperty = DependencyProperty.Register(
        nameof(Skin), typeof(PlayerSkin), typeof(SkinArtwork),
        new FrameworkPropertyMetadata(PlayerSkin.All[0], FrameworkPropertyMetadataOptions.AffectsRender));
    /// <summary>
    /// Defaults to null, which OnRender reads as "use the skin's own accent"; setting it also
    /// forces a redraw.
    /// </summary>
    public static readonly DependencyProperty AccentColorProperty = DependencyProperty.Register(
        nameof(AccentColor), typeof(Color?), typeof(SkinArtwork),
        new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.AffectsRender));

    public PlayerSkin Skin { get => (PlayerSkin)GetValue(SkinProperty); set => SetValue(SkinProperty, value); }

    /// <summary>An optional accent colour. When it is not set,
    /// the chosen skin's accent is painted.</summary>
    public Color? AccentColor { get => (Color?)GetValue(AccentColorProperty); set => SetValue(AccentColorProperty, value); }

    /// <summary>
    /// Maps a skin id to its loaded photo; it is static, so every SkinArtwork instance shares it.
    /// Ids with no photo file are never added, so their lookup goes to the disk on every call.
    /// </summary>
    private static readonly Dictionary<string, BitmapImage?> Photos = [];

    /// <summary>
    /// Keeps the colour's RGB and replaces its alpha with 255 times a, truncated; a = .25 gives
    /// alpha 63. Callers here pass opacities from 0 to 1.
    /// </summary>
    private static SolidColorBrush Tint(Color c, double a = 1) => new(Color.FromArgb((byte)(255 * a), c.R, c.G, c.B));

    /// <summary>
    /// Scales image by the smaller of the two ratios so it fits inside area without distortion,
    /// then right-aligns it and centres it vertically. Example: a 900x230 image in a 450x230 area
    /// gives s = 0.5, a 450x115 rect at (0, 57.5); in an 1800x230 area s = 1 and the rect starts at
    /// x = 900.
    /// </summary>
    public static Rect Fit(Size image, Size area)
    {
        // Any zero or negative dimension yields Rect.Empty instead of dividing by zero.
        if (image.Width <= 0 || image.Height <= 0 || area.Width <= 0 || area.Height <= 0) return Rect.Empty;
        var s = Math.Min(area.Width / image.Width, area.Height / image.Height);
        return new Rect(area.Width - image.Width * s, (area.Height - image.Height * s) / 2, image.Width * s, image.Height * s);
    }

    /// <summary>The skin's real photo, if it is installed beside the application.</summary>
    public static BitmapImage? Photo(string id)
    {
        // A cache hit returns without touching the file system.
        if (Photos.TryGetValue(id, out var cached)) return cached;
        var path = Path.Combine(AppContext.BaseDirectory, "Assets", "Skins", id + ".png");
        // A PNG is preferred; ChangeExtension swaps ".png" for ".jpg" as the only fallback.
        if (!File.Exists(path)) path = Path.ChangeExtension(path, ".jpg");
        if (!File.Exists(path)) return null;
        var image = new BitmapImage();
        image.BeginInit();
        // OnLoad decodes the whole file during EndInit, so the image does not depend on the file
        // staying open afterwards.
        image.CacheOption = BitmapCacheOption.OnLoad;
        image.UriSource = new Uri(path);
        image.EndInit();
        // Freezing makes the bitmap read-only, so one cached instance can be drawn by every
        // element.
        image.Freeze();
        return Photos[id] = image;
    }

    /// <summary>
    /// Strokes one straight line with a fresh pen whose alpha comes from Tint; by default a faint,
    /// 1-unit line at 25% opacity.
    /// </summary>
    private static void Line(DrawingContext dc, double x, double y, double xx, double yy, Color c, double opacity = .25, double width = 1)
        => dc.DrawLine(new Pen(Tint(c, opacity), width), new Point(x, y), new Point(xx, yy));

    /// <summary>
    /// Fills a circle of radius r whose colour runs from alpha 255*strength at the centre to fully
    /// transparent at the rim, giving a soft light spot.
    /// </summary>
    private static void Glow(DrawingContext dc, double x, double y, double r, Color c, double strength = .7)
    {
        var radial = new RadialGradientBrush();
        radial.GradientStops.Add(new GradientStop(Color.FromArgb((byte)(255 * strength), c.R, c.G, c.B), 0));
        radial.GradientStops.Add(new GradientStop(Color.FromArgb(0, c.R, c.G, c.B), 1));
        dc.DrawEllipse(radial, null, new Point(x, y), r, r);
    }

    private static void Figure(DrawingContext dc, Point[] points, Color color, double opacity, double thickness = 1, bool fill = false)
    {
        var g = new StreamGeometry();
        // One fill flag sets both isFilled and isClosed, so a filled figure is a closed polygon
        // and an outline stays an open polyline. points needs at least one entry; with exactly
        // one, points[1..] is empty.
        using (var ctx = g.Open()) { ctx.BeginFigure(points[0], fill, fill); ctx.PolyLineTo(points[1..], true, false); }
        g.Freeze();
        // A figure is either filled with no outline or outlined with no fill, never both.
        dc.DrawGeometry(fill ? Tint(color, opacity) : null, fill ? null : new Pen(Tint(color, opacity), thickness), g);
    }

    protected override void OnRender(DrawingContext dc)
    {
        base.OnRender(dc);
        var s = Skin;
        var w = ActualWidth; var h = ActualHeight;
        // With no layout size yet there is nothing to draw.
        if (w <= 0 || h <= 0) return;
        // The AccentColor property, when set, overrides only the accent; secondary, background and
        // surface always come from the skin.
        var accent = AccentColor ?? SkinResources.ColorOf(s.Accent);
        var secondary = SkinResources.ColorOf(s.Secondary);
        var bg = SkinResources.ColorOf(s.Background);
        var surface = SkinResources.ColorOf(s.Surface);
        // This clip stays pushed for the whole method and is the last thing popped on both exits,
        // so nothing drawn past the element's edges shows.
        dc.PushClip(new RectangleGeometry(new Rect(0, 0, w, h)));
        dc.DrawRectangle(new LinearGradientBrush(bg, SkinResources.Mix(surface, accent, .16), 35), null, new Rect(0, 0, w, h));
        // When a photo exists it replaces the whole motif.
        if (Photo(s.Id) is { } wallpaper)
        {
            // The photo is placed with Fit, so it keeps its aspect ratio and sits against the
            // right edge.
            dc.DrawImage(wallpaper, Fit(new(wallpaper.PixelWidth, wallpaper.PixelHeight), new(w, h)));
            var scrim = new LinearGradientBrush();
            // A LinearGradientBrush with default points runs diagonally from top-left to
            // bottom-right. When the area is more than 1.4 times taller than wide (w = 300, h =
            // 500 qualifies), the scrim is nearly clear so the photo shows; otherwise the top-left
            // corner is opaque background.
            scrim.GradientStops.Add(new(Color.FromArgb(h > w * 1.4 ? (byte)40 : (byte)255, bg.R, bg.G, bg.B), 0));
            scrim.GradientStops.Add(new(Color.FromArgb(h > w * 1.4 ? (byte)10 : (byte)225, bg.R, bg.G, bg.B), .28));
            scrim.GradientStops.Add(new(Color.FromArgb(30, bg.R, bg.G, bg.B), .70));
            dc.DrawRectangle(scrim, null, new Rect(0, 0, w, h));
            // Only the clip was pushed on this path, so a single Pop balances it.
            dc.Pop();
            return;
        }
        // Maps the 900x230 design canvas into the element with Fit; every coordinate below is in
        // design units, and points past x = 900 land beyond the right edge and are clipped.
        var bounds = Fit(new Size(900, 230), new Size(w, h));
        dc.PushTransform(new TranslateTransform(bounds.X, bounds.Y));
        // Fit scales uniformly, so both factors are equal; translate is pushed before scale, so
        // design points are scaled first and then offset.
        dc.PushTransform(new ScaleTransform(bounds.Width / 900, bounds.Height / 230));

        // Two fixed background glows sit behind every motif, including the default one.
        Glow(dc, 760, 75, 260, secondary, .28);
        Glow(dc, 500, 220, 210, accent, .18);

        switch (s.Motif)
        {
            case "studio":
                // Eleven filled triangles fan down from the top as alternating light beams, then
                // 26 thin bars centred on y = 115 take heights from 20 to 90 following |sin|.
                for (var i = 0; i < 11; i++) Figure(dc, [new(400 + i * 45, 0), new(550 + i * 28, 230), new(570 + i * 28, 230)], i % 2 == 0 ? accent : secondary, .11, 1, true);
                for (var i = 0; i < 26; i++) { var ww = 20 + Math.Abs(Math.Sin(i * 1.29)) * 70; dc.DrawRoundedRectangle(Tint(accent, .30), null, new Rect(480 + i * 15, 115 - ww / 2, 4, ww), 2, 2); }
                break;
            case "skyline":
                for (var i = 0; i < 24; i++)
                {
                    // Multiplication and % share precedence and run left to right, so top is 65 +
                    // (i*47 % 100); i = 3 gives 141 % 100 = 41, so top 106. Building tops
                    // therefore range from 65 to 164.
                    var x = 370 + i * 25; var top = 65 + i * 47 % 100;
                    dc.DrawRectangle(Tint(bg, .6), new Pen(Tint(accent, .25), 1), new Rect(x, top, 23, 230 - top));
                    // A 6x3 grid of windows per building leaves dark each window where (row +
                    // column + i) is a multiple of 3.
                    for (var yx = 0; yx < 6; yx++) for (var xx = 0; xx < 3; xx++)
                        if ((yx + xx + i) % 3 != 0) dc.DrawRectangle(Tint(secondary, .40), null, new Rect(x + 4 + xx * 6, top + 8 + yx * 14, 2, 4));
                }
                for (var i = 0; i < 9; i++) Glow(dc, 510 + i * 43, 25 + i % 3 * 25, 9, accent, .6);
                break;
            case "botanical":
                for (var i = 0; i < 5; i++)
                {
                    var x = 530 + i * 76;
                    // Each stem leans 40 units left from its base to its tip.
                    Line(dc, x, 230, x - 40, 10, accent, .30, 2);
                    for (var j = 0; j < 5; j++)
                    {
                        var yy = 40 + j * 37;
                        // Each leaf is rotated about its own centre, alternating -35 and +35
                        // degrees; the paired Pop removes the rotation before the next leaf.
                        dc.PushTransform(new RotateTransform(j % 2 == 0 ? -35 : 35, x - 20, yy));
                        dc.DrawEllipse(Tint(j % 2 == 0 ? accent : secondary, .14 + i * .02), new Pen(Tint(accent, .2), 1), new Point(x - 20, yy), 36, 10);
                        dc.Pop();
                    }
                }
                break;
            case "grid":
                // Vertical lines every 36 units and horizontal lines every 28 units form the grid;
                // five rings of radius 50 to 162 are centred at (715, 120).
                for (var x = 400; x < 950; x += 36) Line(dc, x, 0, x, 230, secondary, .10);
                for (var y = 10; y < 230; y += 28) Line(dc, 360, y, 900, y, secondary, .10);
                for (var i = 0; i < 5; i++) dc.DrawEllipse(null, new Pen(Tint(secondary, .22), 1), new Point(715, 120), 50 + i * 28, 50 + i * 28);
                Line(dc, 360, 175, 900, 175, accent, .8, 3);
                dc.DrawRectangle(Tint(accent), null, new Rect(380, 169, 40, 12));
                break;
            case "field":
                // Drawn unfilled, so the four points form an open outline of a trapezoid rather
                // than a shape.
                Figure(dc, [new(430, 220), new(540, 25), new(845, 25), new(980, 220)], accent, .35, 2);
                for (var i = 0; i < 6; i++) Line(dc, 520 - i * 16, 55 + i * 28, 858 + i * 18, 55 + i * 28, accent, .25);
                dc.DrawEllipse(null, new Pen(Tint(secondary, .35), 2), new Point(700, 116), 55, 30);
                Line(dc, 700, 25, 700, 230, accent, .3);
                for (var i = 0; i < 5; i++) Glow(dc, 500 + i * 80, 10, 20, secondary, .6);
                break;
            case "wave":
                for (var j = 0; j < 9; j++)
                {
                    // Each of the 9 waves has 110 points spaced 6 units apart; amplitude grows 20
                    // + 7j per wave and the cosine term adds a ripple scaled by j.
                    var pts = Enumerable.Range(0, 110).Select(i => new Point(340 + i * 6, 115 + Math.Sin(i * .22 + j * .3) * (20 + j * 7) + Math.Cos(i * .8) * j)).ToArray();
                    Figure(dc, pts, j % 2 == 0 ? accent : secondary, .15 + j * .035, 1.7);
                }
                break;
            case "horizon":
                Glow(dc, 710, 70, 95, accent, .8);
                for (var i = 0; i < 5; i++)
                {
                    var pts = new List<Point> { new(300, 230) };
                    // Each ridge is a closed polygon from (300, 230) over 14 sine-shaped peaks to
                    // (1000, 230); later ridges sit 25 units lower, are more opaque and cover
                    // earlier ones.
                    for (var x = 0; x < 14; x++) pts.Add(new(300 + x * 50, 90 + i * 25 + Math.Sin(x * 1.7 + i) * 25));
                    pts.Add(new(1000, 230));
                    Figure(dc, pts.ToArray(), i % 2 == 0 ? accent : bg, .12 + i * .12, 1, true);
                }
                break;
            case "staff":
                for (var k = 0; k < 2; k++)
                {
                    // Two staves of five lines each rise 20 units from left to right.
                    for (var i = 0; i < 5; i++) Line(dc, 350, 50 + k * 105 + i * 9, 920, 30 + k * 105 + i * 9, accent, .23);
                }
                for (var i = 0; i < 12; i++) { var x = 400 + i * 42; var y = 65 + i % 4 * 19; dc.DrawEllipse(Tint(accent, .6), null, new Point(x, y), 7, 4); Line(dc, x + 6, y, x + 6, y - 32, accent, .6, 2); }
                break;
            case "orbs":
                for (var i = 0; i < 7; i++)
                {
                    // i % 3 cycles position and size, giving radii 28, 46 and 64; each orb gets a
                    // glow 1.6 times its radius, a body and a small white highlight up and to the
                    // left.
                    var cx = 430 + i * 72; var cy = 45 + i % 3 * 65; var r = 28 + i % 3 * 18;
                    Glow(dc, cx, cy, r * 1.6, i % 2 == 0 ? accent : secondary, .7);
                    dc.DrawEllipse(Tint(surface, .1), new Pen(Tint(i % 2 == 0 ? accent : secondary, .45), 1.3), new Point(cx, cy), r, r);
                    dc.DrawEllipse(Tint(Colors.White, .5), null, new Point(cx - r * .3, cy - r * .4), r * .12, r * .06);
                }
                break;
            case "vinyl":
                // Thirty grooves of radius 25 to 170; every fifth groove is accent at 30% opacity,
                // the rest secondary at 12%.
                for (var i = 0; i < 30; i++) dc.DrawEllipse(null, new Pen(Tint(i % 5 == 0 ? accent : secondary, i % 5 == 0 ? .30 : .12), 1), new Point(720, 120), 25 + i * 5, 25 + i * 5);
                dc.DrawEllipse(Tint(accent, .85), null, new Point(720, 120), 24, 24);
                dc.DrawEllipse(Tint(bg), null, new Point(720, 120), 5, 5);
                Line(dc, 395, 190, 900, 190, accent, .4, 2);
                break;
            case "aurora":
                // 28 thick strokes of 100 points each; the first 14 use accent and the rest
                // secondary, opacity rising from .035 to .139 within each group.
                for (var j = 0; j < 28; j++) { var pts = Enumerable.Range(0, 100).Select(i => new Point(260 + i * 7, 85 + Math.Sin(i * .055 + j * .04) * 65 + j * 2)).ToArray(); Figure(dc, pts, j < 14 ? accent : secondary, .035 + j % 14 * .008, 5); }
                // Star positions come from i*71 % 560 and i*43 % 230, spreading 45 stars over x
                // 340 to 899; every fifth star is larger.
                for (var i = 0; i < 45; i++) dc.DrawEllipse(Tint(Colors.White, .4), null, new Point(340 + i * 71 % 560, i * 43 % 230), i % 5 == 0 ? 1.5 : .6, i % 5 == 0 ? 1.5 : .6);
                break;
            case "orbit":
                Glow(dc, 730, 100, 155, accent, .65);
                dc.DrawEllipse(Tint(bg), new Pen(Tint(accent, .7), 2), new Point(730, 100), 79, 79);
                for (var i = 0; i < 7; i++) dc.DrawEllipse(null, new Pen(Tint(secondary, .15), 1), new Point(730, 100), 110 + i * 24, 50 + i * 15);
                break;
            case "facets":
                for (var i = 0; i < 12; i++)
                {
                    var cx = 350 + i * 55;
                    Figure(dc, [new(cx, 230), new(cx + 30, 20 + i % 3 * 32), new(cx + 110, 230)], i % 2 == 0 ? accent : secondary, .06 + i % 4 * .035, 1, true);
                    Line(dc, cx, 230, cx + 30, 20 + i % 3 * 32, accent, .22);
                }
                break;
            case "equalizer":
                // This panel uses fixed near-black and grey colours, independent of the skin.
                dc.DrawRectangle(Tint(Color.FromRgb(5, 9, 4)), new Pen(Tint(Color.FromRgb(108, 108, 125)), 3), new Rect(360, 20, 510, 190));
                // Each of the 44 columns stacks 3 to 17 segments following |sin(i*.37)|; segments
                // above index 12 switch to secondary, and each column's top two are half opacity.
                for (var i = 0; i < 44; i++) { var cols = 3 + (int)(14 * Math.Abs(Math.Sin(i * .37))); for (var j = 0; j < cols; j++) dc.DrawRectangle(Tint(j > 12 ? secondary : accent, j < cols - 2 ? 1 : .5), null, new Rect(375 + i * 11, 190 - j * 9, 7, 5)); }
                // Dark lines every 3 units over the panel give a scanline look.
                for (var y = 22; y < 210; y += 3) Line(dc, 363, y, 867, y, Colors.Black, .23);
                break;
            default:
                for (var i = 0; i < 7; i++) dc.DrawEllipse(null, new Pen(Tint(i % 2 == 0 ? accent : secondary, .25), 2), new Point(730, 115), 40 + i * 24, 40 + i * 24);
                Line(dc, 350, 115, 900, 115, accent, .3);
                break;
        }
        // Diagonal like the scrim: opaque background at the top-left of the design canvas, still
        // mostly opaque at 30%, transparent by 70%.
        var endFade = new LinearGradientBrush();
        endFade.GradientStops.Add(new(bg, 0));
        endFade.GradientStops.Add(new(Color.FromArgb(225, bg.R, bg.G, bg.B), .30));
        endFade.GradientStops.Add(new(Color.FromArgb(0, bg.R, bg.G, bg.B), .70));
        // The fade covers only the design canvas, not the whole element.
        dc.DrawRectangle(endFade, null, new Rect(0, 0, 900, 230));
        // Pops undo scale, translate and clip in reverse order of pushing.
        dc.Pop();
        dc.Pop();
        dc.Pop();
    }
}
