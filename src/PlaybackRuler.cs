using System.Globalization;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;

namespace FendeVio;

/// <summary>
/// The timeline under the seek slider of a recorded item: the ticks of <see cref="TimelineTicks"/> and the
/// item's sections as alternating bands with a mark at each start. A press or drag asks for a seek there.
/// </summary>
public sealed class PlaybackRuler : FrameworkElement
{
    public static readonly DependencyProperty DurationProperty = DependencyProperty.Register(
        nameof(Duration), typeof(double), typeof(PlaybackRuler),
        new FrameworkPropertyMetadata(0.0, FrameworkPropertyMetadataOptions.AffectsRender));

    IReadOnlyList<RecordedSection>? sections;

    public PlaybackRuler()
    {
        Height = 22;
        Cursor = Cursors.Hand;
    }

    public double Duration
    {
        get => (double)GetValue(DurationProperty);
        set => SetValue(DurationProperty, value);
    }

    public IReadOnlyList<RecordedSection>? Sections
    {
        set { sections = value; InvalidateVisual(); }
    }

    /// <summary>A time, in seconds, chosen on the ruler.</summary>
    public event Action<double>? SeekRequested;

    /// <summary>True when a press starts on the ruler, false when it is released or the press loses the mouse.</summary>
    public event Action<bool>? Interacting;

    /// <summary>
    /// Width is floored at 1 to avoid dividing by zero before layout, and the fraction is clamped
    /// so drags past either edge give 0 or Duration. For example, X 150 on a width of 300 with a
    /// Duration of 600 gives 300.
    /// </summary>
    double TimeAt(Point point) => Math.Clamp(point.X / Math.Max(1, ActualWidth), 0, 1) * Duration;

    protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
    {
        // Without a duration there is no capture, so Interacting(true) is never raised.
        if (Duration <= 0) return;
        // Capture keeps moves and the release arriving after the pointer leaves the ruler.
        CaptureMouse();
        Interacting?.Invoke(true);
        SeekRequested?.Invoke(TimeAt(e.GetPosition(this)));
        e.Handled = true;
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        if (IsMouseCaptured) SeekRequested?.Invoke(TimeAt(e.GetPosition(this)));
    }

    protected override void OnMouseLeftButtonUp(MouseButtonEventArgs e)
    {
        if (!IsMouseCaptured) return;
        SeekRequested?.Invoke(TimeAt(e.GetPosition(this)));
        // Releasing capture raises OnLostMouseCapture, which reports Interacting(false) after this
        // final seek.
        ReleaseMouseCapture();
        e.Handled = true;
    }

    /// <summary>
    /// This runs both on release and when capture is taken away.
    /// </summary>
    protected override void OnLostMouseCapture(MouseEventArgs e) => Interacting?.Invoke(false);

    protected override void OnRender(DrawingContext dc)
    {
        var duration = Duration;
        // The transparent fill makes the whole area hit-testable, not only the drawn strokes.
        dc.DrawRectangle(Brushes.Transparent, null, new Rect(RenderSize));
        if (duration <= 0 || ActualWidth <= 0) return;
        var ink = TryFindResource("SkinMuted") as Brush ?? Brushes.Gray;
        var accent = TryFindResource("SkinAccent") as Brush ?? Brushes.Orange;
        double X(double seconds) => Math.Clamp(seconds / duration, 0, 1) * ActualWidth;
        // A modifiable copy, so setting the opacity leaves the shared resource brush untouched.
        var band = accent.CloneCurrentValue();
        band.Opacity = .18;
        for (var i = 0; i < (sections?.Count ?? 0); i++)
        {
            var section = sections![i];
            // Only even-indexed sections get a band, so neighbouring sections alternate.
            if (i % 2 == 0) dc.DrawRectangle(band, null, new Rect(X(section.Start), 0, Math.Max(0, X(section.End) - X(section.Start)), 6));
            dc.DrawLine(new Pen(accent, 1.5), new Point(X(section.Start), 0), new Point(X(section.Start), 8));
        }
        var pen = new Pen(ink, 1);
        var dpi = VisualTreeHelper.GetDpi(this).PixelsPerDip;
        foreach (var tick in TimelineTicks.Build(duration, ActualWidth))
        {
            // Keeps a 1-pixel line at the edges fully inside the ruler.
            var x = Math.Clamp(X(tick.Seconds), .5, ActualWidth - .5);
            dc.DrawLine(pen, new Point(x, 6), new Point(x, tick.Major ? 12 : 9));
            if (tick.Label.Length == 0) continue;
            var text = new FormattedText(tick.Label, CultureInfo.CurrentCulture, FlowDirection.LeftToRight, new Typeface("Segoe UI"), 9, ink, dpi);
            // The label is centred on its tick but kept within the ruler's width.
            dc.DrawText(text, new Point(Math.Clamp(x - text.Width / 2, 0, Math.Max(0, ActualWidth - text.Width)), 12));
        }
    }
}
