/*
 * Computes timeline ruler ticks for a given duration and pixel width, choosing a "nice" major step
 * from a fixed table so labels stay readable. Ticks run at a minor spacing from zero, and the end
 * is always marked with a labelled major tick.
 */
namespace FendeVio;

public sealed record TimelineTick(double Seconds, bool Major, string Label);

public static class TimelineTicks
{
    private static readonly double[] steps = { 1, 2, 5, 10, 15, 30, 60, 120, 300, 600, 900, 1800, 3600, 7200, 10800, 21600, 43200, 86400 };

    public static IReadOnlyList<TimelineTick> Build(double duration, double width)
    {
        if (!double.IsFinite(duration) || duration <= 0 || !double.IsFinite(width) || width < 60)
            return [];
        // Aims for roughly one major tick per 86 px with at least two divisions. For example, 600
        // s over 860 px gives 600/10 = 60, so major = 60 and minor = 30. A duration too long for
        // the table yields 0, hence the one-day fallback.
        var major = steps.FirstOrDefault(s => s >= duration / Math.Max(2, width / 86));
        if (major == 0) major = 24 * 3600;
        var minor = steps.First(s => s >= major / 3);
        var result = new List<TimelineTick> { new(0, true, Label(0)) };
        for (var t = minor; t < duration && result.Count < 500; t += minor)
        {
            // A tolerance is used because repeated addition of minor drifts slightly off exact
            // multiples.
            var isMajor = Math.Abs(t / major - Math.Round(t / major)) < .0001;
            // Labels closer than 64 px to the end are dropped so they do not collide with the
            // final label.
            var edgeDistance = (duration - t) / duration * width;
            result.Add(new(t, isMajor, isMajor && edgeDistance > 64 ? Label(t) : ""));
        }
        result.Add(new(duration, true, Label(duration)));
        return result;
    }

    public static string Label(double seconds)
    {
        var time = TimeSpan.FromSeconds(Math.Max(0, seconds));
        // Durations of an hour or more use h:mm:ss; shorter ones use m:ss.
        return seconds >= 3600 ? $@"{(int)time.TotalHours}:{time:mm\:ss}" : time.ToString(@"m\:ss");
    }
}
