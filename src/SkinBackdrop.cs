using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Media.Imaging;

namespace FendeVio;

/// <summary>
/// The active skin's photo as atmosphere. A blurred copy fills the whole element. The sharp photo is
/// drawn over it as a panorama whose vertical mask is opaque at the top and fades out toward the bottom.
/// Two dark washes go on top, one from the bottom edge and one from the left edge.
/// </summary>
public sealed class SkinBackdrop : FrameworkElement
{
    public static readonly DependencyProperty SkinProperty = DependencyProperty.Register(
        nameof(Skin), typeof(PlayerSkin), typeof(SkinBackdrop),
        new FrameworkPropertyMetadata(PlayerSkin.All[0], FrameworkPropertyMetadataOptions.AffectsRender));

    /// <summary>
    /// The slice of this element, in its own pixels, that the panorama is mapped onto. Empty means the
    /// whole rect.
    /// </summary>
    public static readonly DependencyProperty ViewportProperty = DependencyProperty.Register(
        nameof(Viewport), typeof(Rect), typeof(SkinBackdrop),
        new FrameworkPropertyMetadata(Rect.Empty, FrameworkPropertyMetadataOptions.AffectsRender));

    /// <summary>The photo, blurred and rendered offscreen, one buffer per skin.</summary>
    private static readonly Dictionary<string, BitmapSource> softened = new();

    public PlayerSkin Skin
    {
        get => (PlayerSkin)GetValue(SkinProperty);
        set => SetValue(SkinProperty, value);
    }

    public Rect Viewport
    {
        get => (Rect)GetValue(ViewportProperty);
        set => SetValue(ViewportProperty, value);
    }

    /// <summary>Where the source sits once it's been scaled to `viewport.Width`: both axes share one
    /// scale factor, and it is pinned to the viewport's top-left corner. Whatever lands outside the
    /// element is clipped.</summary>
    public static Rect Panorama(Size image, Rect viewport)
    {
        // The height follows the source's aspect ratio at the viewport's width. A 1600×900 photo
        // on an 800-wide viewport gives an 800×450 rect at the viewport's origin.
        return new Rect(viewport.X, viewport.Y, viewport.Width, viewport.Width * image.Height / image.Width);
    }

    private static BitmapSource Softened(PlayerSkin skin, BitmapSource source)
    {
        // The cache is keyed only by skin.Id and entries are never removed, so a later call with a
        // different source for the same id returns the first buffer.
        if (softened.TryGetValue(skin.Id, out var existing))
        {
            return existing;
        }

        const int side = 640;
        // Keeps the source's aspect at 640 wide, rounding up so the buffer is never shorter. For
        // example, 1920×1080 gives ceil(360) = 360.
        int adjusted = (int)Math.Ceiling(side * (double)source.PixelHeight / source.PixelWidth);
        var image = new Image
        {
            Source = source,
            Width = side,
            Height = adjusted,
            Stretch = Stretch.UniformToFill,
            Effect = new BlurEffect { Radius = 24, RenderingBias = RenderingBias.Quality },
        };

        // The Image is not in a visual tree, so it gets no layout pass. Without Measure and
        // Arrange it has no size and RenderTargetBitmap would capture nothing.
        image.Measure(new Size(side, adjusted));
        image.Arrange(new Rect(0, 0, side, adjusted));

        // Rendered offscreen at 96 dpi and frozen, once per skin.
        var bitmap = new RenderTargetBitmap(side, adjusted, 96, 96, PixelFormats.Pbgra32);
        bitmap.Render(image);
        // Frozen because the buffer sits in a static cache shared by every SkinBackdrop instance.
        bitmap.Freeze();
        softened[skin.Id] = bitmap;
        return bitmap;
    }

    protected override void OnRender(DrawingContext dc)
    {
        var rect = new Rect(0, 0, ActualWidth, ActualHeight);
        // Before the first layout pass ActualWidth and ActualHeight are 0, so there is nothing to
        // draw.
        if (rect.IsEmpty || rect.Width <= 0 || rect.Height <= 0)
        {
            return;
        }

        var full = SkinArtwork.Photo(Skin.Id);
        if (full is null)
        {
            // No photo for this skin: draw nothing.
            return;
        }

        // Everything up to the matching Pop is clipped to the element, including a panorama taller
        // than the element. The early returns above come before this push, so every path that
        // pushes also pops.
        dc.PushClip(new RectangleGeometry(rect));

        // The blurred copy fills the whole rect, anchored to the top-right.
        dc.DrawRectangle(new ImageBrush(Softened(Skin, full))
        {
            Stretch = Stretch.UniformToFill,
            AlignmentX = AlignmentX.Right,
            AlignmentY = AlignmentY.Top,
        }, null, rect);

        // An empty Viewport, which is the default, maps the panorama onto the whole element.
        var viewport = Viewport.IsEmpty ? rect : Viewport;

        // Map the source from its own pixel space onto `viewport`.
        var dest = Panorama(new Size(full.PixelWidth, full.PixelHeight), viewport);
        // The mask brush uses its default relative-to-bounding-box mapping, so the fade follows
        // the panorama's own height, not the element's.
        var ribbon = new DrawingGroup
        {
            // Opaque over the upper two-thirds, fading out toward the bottom.
            OpacityMask = new LinearGradientBrush(new GradientStopCollection
                {
                    new(Colors.Black, 0),
                    new(Colors.Black, 0.68),
                    new(Colors.Transparent, 1),
                })
                { StartPoint = new Point(0, 0), EndPoint = new Point(0, 1) },
        };
        using (var c = ribbon.Open())
        {
            c.DrawImage(full, dest);
        }
        dc.DrawDrawing(ribbon);

        // A dark wash that deepens toward the bottom.
        var verticalWash = new LinearGradientBrush(new GradientStopCollection
            {
                new(Color.FromArgb(8, 0, 0, 0), 0),
                new(Color.FromArgb(30, 0, 0, 0), 0.4),
                new(Color.FromArgb(110, 0, 0, 0), 1),
            })
            { StartPoint = new Point(0, 0), EndPoint = new Point(0, 1) };
        // Both washes are drawn after the photo layers, so they darken the blurred fill and the
        // panorama alike.
        dc.DrawRectangle(verticalWash, null, rect);

        // A dark wash from the left edge that is gone by two-thirds of the width.
        var horizontalWash = new LinearGradientBrush(new GradientStopCollection
            {
                new(Color.FromArgb(110, 0, 0, 0), 0),
                new(Color.FromArgb(50, 0, 0, 0), 0.36),
                new(Colors.Transparent, 0.66),
            })
            { StartPoint = new Point(0, 0), EndPoint = new Point(1, 0) };
        dc.DrawRectangle(horizontalWash, null, rect);

        dc.Pop();
    }
}
