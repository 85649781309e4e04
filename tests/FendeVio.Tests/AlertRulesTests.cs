namespace FendeVio.Tests;

public class AlertRulesTests
{
    const string Channel = "6d1c0f3e-2b4a-4c5d-8e9f-0a1b2c3d4e5f";
    static ListeningAlertRule Rule(string kind, string match, bool enabled = true, bool scores = true) => new(Guid.NewGuid().ToString(), kind, match, enabled, AutoTune: true, ScoreAlerts: scores);

    [Fact]
    public void MusicAlertsMatchArtistsAndSongsOncePerAiring()
    {
        var rules = new AlertRules();
        var artist = Rule("artist", "Beyoncé");
        var song = Rule("song", "dont stop believin");
        MusicAiring[] airings =
        [
            new(Channel, "Hits 1", "Crazy in Love", "Jay-Z feat. Beyoncé", "a1", 1000),
            new(Channel, "Classic Vinyl", "Don't Stop Believin'", "Journey", "a2", 1200),
            new("not-a-channel", "Hits 1", "Halo", "Beyoncé", "a3", 1300),
        ];
        // The disabled rule gives nothing, and neither does the airing whose channel is not a
        // GUID, though its artist matches. The song rule matches despite case and apostrophes.
        var alerts = rules.Music([artist, song, Rule("artist", "Journey", enabled: false)], airings);
        Assert.Equal([(artist.Id, "Jay-Z feat. Beyoncé · Crazy in Love", "On Hits 1"), (song.Id, "Journey · Don't Stop Believin'", "On Classic Vinyl")],
            alerts.Select(a => (a.RuleId, a.Title, a.Detail)));
        Assert.True(alerts[0].AutoTune);
        // The same airings again give no alerts, so each rules instance alerts once per airing.
        Assert.Empty(rules.Music([artist, song], airings));
        // A time at the airing's start gives that start; an earlier time gives 0.
        Assert.Equal(1000, AlertRules.SongStart(alerts[0], 1000));
        Assert.Equal(0, AlertRules.SongStart(alerts[0], 900));
        // "beatles" matches "The Beatles" without the article.
        Assert.Equal(["The Beatles"], new AlertRules().Music([Rule("artist", "beatles")], [new(Channel, "Beatles Channel", "Help!", "The Beatles", "b", 1)]).Select(a => a.Title.Split(" · ")[0]));
    }

    [Fact]
    public void SportsAlertWhenATeamPlaysAndWhenItsScoreChanges()
    {
        var rules = new AlertRules();
        var eagles = Rule("team", "Eagles");
        var quiet = Rule("team", "Eagles", scores: false);
        SportsAiring At(double time, int home, string play) => new("e1", Channel, "NFL Radio", "Philadelphia Eagles", "Dallas Cowboys", home, 0, "LIVE", "TOUCHDOWN", play, time);

        // When the team starts playing, both rules alert, including the one with score alerts off.
        var first = rules.Sports([eagles, quiet], [At(10, 0, "p0")]);
        Assert.Equal(["Eagles is playing", "Eagles is playing"], first.Select(a => a.Title));
        Assert.Equal("Philadelphia Eagles vs Dallas Cowboys · NFL Radio", first[0].Detail);
        // A score change alerts only the rule with score alerts on. That alert is never
        // auto-tuned, though the rule is.
        var score = rules.Sports([eagles, quiet], [At(20, 7, "p1")]);
        Assert.Equal("TOUCHDOWN · Philadelphia Eagles 7 – 0 Dallas Cowboys", score.Single().Title);
        Assert.False(score.Single().AutoTune);
        // An update older than the last one seen (15 after 20) gives nothing, though the score
        // changed.
        Assert.Empty(rules.Sports([eagles], [At(15, 14, "p2")]));
        // A score change on an already used play id (p1) is titled "Score update", not by its play
        // type.
        Assert.Equal("Score update", rules.Sports([eagles], [At(30, 10, "p1")]).Single().Title.Split(" · ")[0]);
    }
}
