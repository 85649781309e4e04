using System.Text.Json;

namespace FendeVio.Tests;

public class PlaybackTests
{
    [Fact]
    public async Task ANewerBeginSupersedesAndCancelsTheOlderWorkAndRunsAfterIt()
    {
        var transitions = new PlaybackTransitions();
        var older = transitions.Begin();
        var started = new TaskCompletionSource();
        var order = new List<string>();
        // Awaiting `started` ensures the older work is inside its delay before the newer Begin, so
        // the cancellation lands mid-run and not before the work starts.
        var olderRun = transitions.RunAsync(older, async token =>
        {
            started.SetResult();
            try { await Task.Delay(Timeout.Infinite, token); }
            finally { order.Add("older ended"); }
        });
        await started.Task;
        Assert.True(transitions.Busy);

        var newer = transitions.Begin();
        Assert.False(transitions.IsCurrent(older));
        Assert.True(transitions.IsCurrent(newer));
        Assert.Equal(newer.Token, transitions.CurrentToken);
        // The newer work runs only after the older work's finally block has finished, as the order
        // list checks below.
        await transitions.RunAsync(newer, _ => { order.Add("newer"); return Task.CompletedTask; });
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => olderRun);
        Assert.Equal(["older ended", "newer"], order);
        Assert.False(transitions.Busy);

        // Beginning again before RunAsync supersedes `superseded`, so its work never runs and
        // RunAsync throws cancellation.
        var superseded = transitions.Begin();
        transitions.Begin();
        var ran = false;
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => transitions.RunAsync(superseded, _ => { ran = true; return Task.CompletedTask; }));
        Assert.False(ran);
    }

    static PlaybackReturnPoint Point(string id, double position) => new("episode-audio", id, "Show " + id, position, 0, "Mornings");

    [Fact]
    public void PreviousIsWherePlaybackWasBeforeTheCurrentItem()
    {
        var history = new PlaybackHistory();
        // Position updates within one item never create a Previous. Only a change of item does,
        // and it keeps that item's last position (a at 40, not 10).
        history.Observe(Point("a", 10));
        Assert.Null(history.Previous);
        history.Observe(Point("a", 40));
        history.Observe(Point("b", 0));
        Assert.Equal(Point("a", 40), history.Previous);
        Assert.Equal("https://www.siriusxm.com/player/episode-audio/entity/a", history.Previous!.Url);

        // While returning, other items (b at 5) leave Returning set. Reaching the target clears
        // it, and the point left from becomes Previous.
        history.BeginReturn(history.Previous);
        Assert.True(history.Returning);
        history.Observe(Point("b", 5));
        Assert.True(history.Returning);
        history.Observe(Point("a", 40));
        Assert.False(history.Returning);
        Assert.Equal(Point("b", 5), history.Previous);

        history.BeginReturn(history.Previous);
        history.CancelReturn();
        Assert.False(history.Returning);
        Assert.Equal(Point("a", 40), history.Current);
    }

    const string Channel = "9b8a7c6d-5e4f-4a3b-8c2d-1e0f9a8b7c6d";

    [Fact]
    public void LiveShowsAreTheChannelsRowsInsideTheBufferOrdered()
    {
        // Row 1 ends at 900, before the buffer start of 950. Row x has no title, and row o names
        // another channel. All three are dropped. Row 3's End of 0 comes out as the buffer end,
        // 4000.
        var rows = JsonSerializer.SerializeToElement(new object[]
        {
            new { Id = "3", Title = "Afternoons", Episode = "Live", Start = 3000, End = 0 },
            new { Id = "1", Title = "Overnight", Episode = "", Start = 100, End = 900 },
            new { Id = "2", Title = "Mornings", Episode = "Mornings", Start = 1000, End = 3000 },
            new { Id = "x", Title = "", Episode = "", Start = 1500, End = 1600 },
            new { Id = "o", Title = "Elsewhere", Episode = "", Start = 1000, End = 3000, Channel = "1e0f9a8b-7c6d-4a3b-8c2d-9b8a7c6d5e4f" },
        });
        var shows = LiveBufferSchedule.Parse(rows, Channel, 950, 4000);
        // CanJump holds while the show starts inside the buffer. With the buffer starting at 1200,
        // show 2 (start 1000) cannot be jumped to.
        Assert.Equal([("2", 1000d, 3000d, true), ("3", 3000d, 4000d, true)], shows.Select(s => (s.Id, s.Start, s.End, s.CanJump)));
        Assert.All(shows, s => Assert.Equal(Channel, s.Channel));
        Assert.False(LiveBufferSchedule.Parse(rows, Channel, 1200, 4000)[0].CanJump);
        Assert.Empty(LiveBufferSchedule.Parse(rows, "not-a-channel", 0, 4000));

        // At is start-inclusive and end-exclusive. The buffer end and gaps between shows give
        // null.
        Assert.Equal("2", LiveBufferSchedule.At(shows, 1000)?.Id);
        Assert.Equal("3", LiveBufferSchedule.At(shows, 3000)?.Id);
        Assert.Null(LiveBufferSchedule.At(shows, 4000));
        Assert.Null(LiveBufferSchedule.At([shows[0] with { End = 2000 }, shows[1]], 2500));
    }
}
