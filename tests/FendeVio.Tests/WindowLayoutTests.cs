namespace FendeVio.Tests;

public class WindowLayoutTests
{
    static readonly WindowScreen Primary = new("DISPLAY1", new(0, 0, 1920, 1040), 0, 0, 96, true);

    [Fact]
    public void FitKeepsTheOffsetOnTheSavedMonitorScaledToItsDpi()
    {
        var saved = new WindowLayoutSettings { Bounds = new(2020, 50, 800, 600), Monitor = "DISPLAY2", WorkLeft = 1920, WorkTop = 0, Dpi = 96 };
        var moved = new WindowScreen("DISPLAY2", new(-1600, 0, 1600, 900), 0, 0, 144, false);
        // The saved offset (100, 50) from DISPLAY2's work origin and the 800×600 size scale by
        // 144/96: giving (150, 75) and 1200×900. x becomes -1600 + 150 = -1450. y is pulled to 0
        // so the 900-high window fits the 900-high work area.
        var (bounds, screen) = saved.Fit([Primary, moved], 640, 480)!.Value;
        Assert.Same(moved, screen);
        Assert.Equal(new WindowArea(-1450, 0, 1200, 900), bounds);
    }

    [Fact]
    public void FitFallsBackToTheOverlappingThenThePrimaryMonitorCentred()
    {
        var second = new WindowScreen("DISPLAY3", new(1920, 0, 1280, 1000), 0, 0, 96, false);
        var overlapping = new WindowLayoutSettings { Bounds = new(2000, 100, 400, 300), Monitor = "GONE" };
        // The saved monitor is gone, but the bounds overlap DISPLAY3. Width grows to the 560
        // minimum and the window is centred: 1920 + (1280 - 560) / 2 = 2280, and (1000 - 300) / 2
        // = 350.
        Assert.Equal((new WindowArea(2280, 350, 560, 300), second), overlapping.Fit([Primary, second], 560, 200));
        var lost = new WindowLayoutSettings { Bounds = new(9000, 9000, 800, 600), Monitor = "GONE" };
        // With no overlap, the primary screen is used wherever it sits in the list: (1920 - 800) /
        // 2 = 560 and (1040 - 600) / 2 = 220.
        Assert.Equal((new WindowArea(560, 220, 800, 600), Primary), lost.Fit([second, Primary], 640, 480));
        Assert.Null(new WindowLayoutSettings().Fit([Primary], 640, 480));
        Assert.Null(lost.Fit([], 640, 480));
    }

    [Fact]
    public void SettingsSurviveASaveAndADamagedFileGivesDefaults()
    {
        var path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"), "window.json");
        new WindowLayoutSettings { Bounds = new(1, 2, 900, 700), Monitor = "DISPLAY1", Compact = true }.Save(path);
        var loaded = WindowLayoutSettings.Load(path);
        Assert.Equal((new WindowArea(1, 2, 900, 700), "DISPLAY1", true), (loaded.Bounds, loaded.Monitor, loaded.Compact));
        File.WriteAllText(path, "{ not json");
        Assert.Null(WindowLayoutSettings.Load(path).Bounds);

        // Unknown positions fall back per field: the player to "top", the queue to "skin". Known
        // values survive.
        File.WriteAllText(path, """{"PlayerPosition":"sideways","QueuePosition":"left"}""");
        Assert.Equal(new WorkspaceLayoutPreferences("top", "left"), WorkspaceLayoutPreferences.Load(path));
        new WorkspaceLayoutPreferences("bottom", "nowhere").Save(path);
        Assert.Equal(new WorkspaceLayoutPreferences("bottom", "skin"), WorkspaceLayoutPreferences.Load(path));
        Directory.Delete(Path.GetDirectoryName(path)!, true);
    }
}
