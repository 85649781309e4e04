namespace FendeVio.Tests;

public class TimelineTicksTests
{
    [Fact]
    public void BuildSpacesTicksByWidthAndLabelsMajorsClearOfTheEnd()
    {
        // At 860 px, majors fall every 10 min with one unlabelled minor between each pair, giving
        // 6 minors.
        var ticks = TimelineTicks.Build(3600, 860);
        Assert.Equal((0d, "0:00"), (ticks[0].Seconds, ticks[0].Label));
        Assert.Equal((3600d, "1:00:00"), (ticks[^1].Seconds, ticks[^1].Label));
        Assert.Equal(["0:00", "10:00", "20:00", "30:00", "40:00", "50:00", "1:00:00"], ticks.Where(t => t.Major).Select(t => t.Label));
        Assert.Equal(6, ticks.Count(t => !t.Major && t.Label == ""));
        // At 2000 s over 200 px, the 1800 major loses its label because it sits too close to the
        // end label.
        Assert.Contains(new TimelineTick(1800, true, ""), TimelineTicks.Build(2000, 200));
    }

    [Fact]
    public void NothingToDrawForAnUnknownDurationOrANarrowRuler()
    {
        Assert.Empty(TimelineTicks.Build(double.NaN, 800));
        Assert.Empty(TimelineTicks.Build(0, 800));
        // A 40 px ruler is too narrow for any tick.
        Assert.Empty(TimelineTicks.Build(3600, 40));
        Assert.Equal("0:00", TimelineTicks.Label(-5));
    }
}
