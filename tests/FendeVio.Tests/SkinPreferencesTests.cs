namespace FendeVio.Tests;

public class SkinPreferencesTests
{
    [Fact]
    public void OptionsAreSanitizedToWhatTheSkinsOffer()
    {
        // The colour is upper-cased hex and non-hex becomes empty. "Theme default" and unknown
        // fonts become empty. "Roomy" becomes "Compact". 4 becomes 1 and NaN becomes .75.
        Assert.Equal(new SkinOptions("#A8FF38", "Georgia", "", "Compact", 1),
            SkinPreferences.Sanitize(new SkinOptions("#a8ff38", "Georgia", "Theme default", "Roomy", 4)));
        Assert.Equal(new SkinOptions("", "", "Console", "Comfortable", .75),
            SkinPreferences.Sanitize(new SkinOptions("red", "Comic Sans", "Console", "Comfortable", double.NaN)));
        Assert.Equal(new SkinOptions(), new SkinPreferences().Get(PlayerSkin.Find("retro")));
    }

    [Fact]
    public void LoadKeepsKnownSkinsOnlyAndADamagedFileGivesDefaults()
    {
        var path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"), "skin.json");
        var prefs = new SkinPreferences { Selected = "retro" };
        prefs.PerSkin["retro"] = new SkinOptions("#FFB332", Layout: "Console");
        // On load, "vanished" is not a known skin and is dropped.
        prefs.PerSkin["vanished"] = new SkinOptions("#FFFFFF");
        prefs.Save(path);
        var loaded = SkinPreferences.Load(path);
        Assert.Equal("retro", loaded.Selected);
        Assert.Equal(["retro"], loaded.PerSkin.Keys);
        Assert.Equal("Console", loaded.Get(PlayerSkin.Find("retro")).Layout);

        // An unknown selection falls back to "airwave", and unparseable JSON gives defaults
        // instead of throwing.
        File.WriteAllText(path, """{"Selected":"nobody"}""");
        Assert.Equal("airwave", SkinPreferences.Load(path).Selected);
        File.WriteAllText(path, "[");
        Assert.Empty(SkinPreferences.Load(path).PerSkin);
        Directory.Delete(Path.GetDirectoryName(path)!, true);
    }
}
