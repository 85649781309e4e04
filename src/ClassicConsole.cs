/*
 * WPF pieces for a retro-styled player console: a converter that turns transport text into a PLAY
 * or PAUSE label, a 32-band bar spectrum that decays between frames, a static drawing of an
 * equalizer panel, and a multi-value converter that picks the first non-empty string. Only the
 * spectrum keeps state: SetFrame updates its stored levels and asks for a redraw, and OnRender
 * draws from those levels.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Data;
using System.Windows.Media;

namespace FendeVio;

public sealed class ClassicTransport : IValueConverter
{
    /// <summary>
    /// Text starting with "Pause" in any case gives "PAUSE"; everything else, null included, gives
    /// "PLAY".
    /// </summary>
    public object Convert(object? value, Type type, object parameter, CultureInfo culture) => value?.ToString()?.StartsWith("Pause", StringComparison.OrdinalIgnoreCase) == true ? "PAUSE" : "PLAY";
    /// <summary>
    /// Binding.DoNothing leaves the source unchanged in two-way bindings.
    /// </summary>
    public object ConvertBack(object? value, Type type, object parameter, CultureInfo culture) => Binding.DoNothing;
}

public sealed class ClassicSpectrum : FrameworkElement
{
    /// <summary>
    /// Smoothed band heights from 0 to 1, kept between frames to drive the decay.
    /// </summary>
    private readonly double[] levels = new double[32];

    /// <summary>
    /// Frame entries beyond 32 are ignored; missing, non-finite or unavailable bands target 0.
    /// </summary>
    public void SetFrame(IReadOnlyList<double> frame, double rms, bool available)
    {
        Available = available;
        LastRms = double.IsFinite(rms) ? rms : 0;
        for (var i = 0; i < levels.Length; i++)
        {
            var target = available && i < frame.Count && double.IsFinite(frame[i]) ? Math.Clamp(frame[i], 0, 1) : 0;
            // Rises take effect at once, but falls are capped at 0.07 per frame, so a full bar
            // takes 15 frames to reach 0.
            levels[i] = target > levels[i] ? target : Math.Max(target, levels[i] - 0.07);
        }

        InvalidateVisual();
    }

    public double Peak => levels.Max();
    public double LastRms { get; private set; }
    public bool Available { get; private set; }

    protected override void OnRender(DrawingContext dc)
    {
        dc.DrawRectangle(Brushes.Black, null, new Rect(RenderSize));
        // Splits the width, less 3px on each side, across 32 columns with a 2px gap, never under
        // 1px.
        var width = Math.Max(1, (ActualWidth - 6) / levels.Length - 2);
        for (var i = 0; i < levels.Length; i++)
        {
            // Each bar has 20 segments; level 0.5 lights 10, and truncation means 0.04 lights
            // none.
            var lit = (int)(levels[i] * 20);
            for (var j = 0; j < lit; j++)
            {
                // The top two segments are orange-red, the next four yellow-green, the rest lime.
                var color = j > 17 ? Brushes.OrangeRed : j > 13 ? Brushes.YellowGreen : Brushes.Lime;
                dc.DrawRectangle(color, null, new Rect(3 + i * (ActualWidth - 6) / levels.Length, ActualHeight - 3 - j * (ActualHeight - 5) / 20, width, Math.Max(1, (ActualHeight - 5) / 20 - 1)));
            }
        }
    }
}

public sealed class ClassicEqualizer : FrameworkElement
{
    /// <summary>
    /// Draws fixed artwork only; no band values are read, so every knob sits at the same height.
    /// </summary>
    protected override void OnRender(DrawingContext dc)
    {
        var grn = new SolidColorBrush(Color.FromRgb(213, 192, 56));
        var grey = new SolidColorBrush(Color.FromRgb(97, 97, 121));
        var pen = new Pen(grey, 1);
        var lcd = new SolidColorBrush(Color.FromRgb(32, 32, 48));
        dc.DrawRectangle(lcd, pen, new Rect(0, 0, ActualWidth, 22));
        for (var i = 0; i < 32; i++) dc.DrawLine(new Pen(grn, 1), new Point(4 + i * (ActualWidth - 8) / 32, 10), new Point(4 + i * (ActualWidth - 8) / 32 + 7, 10));
        string[] labels = ["PREAMP", "70", "180", "320", "600", "1K", "3K", "6K", "12K", "14K", "16K"];
        for (var i = 0; i < labels.Length; i++)
        {
            // Eleven sliders spread across the width with 12px margins.
            var x = 12 + i * (ActualWidth - 24) / 11;
            dc.DrawRectangle(Brushes.Black, pen, new Rect(x, 31, 7, 76));
            dc.DrawRectangle(grn, null, new Rect(x + 2, 32, 3, 74));
            dc.DrawRectangle(new LinearGradientBrush(Colors.White, Color.FromRgb(89, 105, 117), 90), new Pen(Brushes.Black, 1), new Rect(x - 5, 64, 17, 10));
            // PREAMP uses a smaller font so it fits under its slider.
            Label(labels[i], Math.Max(0, x - 9), 113, i == 0 ? 7 : 9);
        }

        Label("+12 dB", 4, 24, 7);
        Label("0", 2, 79, 7);
        Label("−12", 1, 101, 7);
        void Label(string text, double x, double y, double size = 9) => dc.DrawText(new FormattedText(text, CultureInfo.InvariantCulture, FlowDirection.LeftToRight, new Typeface("Consolas"), size, new SolidColorBrush(Color.FromRgb(222, 219, 181)), 1), new Point(x, y));
    }
}

public sealed class ClassicSectionDetails : IMultiValueConverter
{
    /// <summary>
    /// Non-strings and empty strings are skipped in binding order; if none remain, the result is
    /// "".
    /// </summary>
    public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture) =>
        values.FirstOrDefault(v => v is string s && s.Length > 0) ?? "";

    /// <summary>
    /// Only one-way conversion is supported.
    /// </summary>
    public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture) => throw new NotSupportedException();
}
