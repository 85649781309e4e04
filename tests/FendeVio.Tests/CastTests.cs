using System.Text.Json;

namespace FendeVio.Tests;

public class CastTests : IDisposable
{
    const string Channel = "9b8a7c6d-5e4f-4a3b-8c2d-1e0f9a8b7c6d";
    readonly string? receivers = Environment.GetEnvironmentVariable(Sharpcaster.ChromecastLocator.Setting);

    // The receivers setting is the process's: each test puts back the value it found.
    public void Dispose() => Environment.SetEnvironmentVariable(Sharpcaster.ChromecastLocator.Setting, receivers);

    const string Episode = "https://www.siriusxm.com/player/episode-audio/entity/5e0c7a1b-9d2f-4e3a-8b6c-1f2e3d4c5b6a";
    const string Other = "https://www.siriusxm.com/player/episode-podcast/entity/7a8b9c0d-1e2f-4a3b-9c4d-5e6f7a8b9c0d";

    [Fact]
    public void EntityIsReadFromSiriusXmPlayerLinksOnly()
    {
        Assert.Equal(new CastEntity("episode-audio", "5e0c7a1b-9d2f-4e3a-8b6c-1f2e3d4c5b6a"), CastEntity.Parse(Episode));
        Assert.Equal("channel-linear", CastEntity.Parse("https://siriusxm.com/player/channel/9b8a7c6d-5e4f-4a3b-8c2d-1e0f9a8b7c6d")?.Type);
        Assert.Null(CastEntity.Parse(Episode.Replace("https", "http")));
        Assert.Null(CastEntity.Parse(Episode.Replace("siriusxm.com", "siriusxm.com.example.net")));
        // A show link is refused: only channel and episode links name a castable entity.
        Assert.Null(CastEntity.Parse("https://www.siriusxm.com/player/show/entity/5e0c7a1b-9d2f-4e3a-8b6c-1f2e3d4c5b6a"));
    }

    [Fact]
    public void SourceResolverPrefersThePlayerSourceThenAUniqueTitleThenTheSelection()
    {
        // The last two entries share the title "Twin" and differ only in id, so a lookup by that
        // title is ambiguous.
        CastCandidate[] known = [new(Episode, "Monday show", 0), new(Other, "Twin", 0), new(Other.Replace("7a8b", "7a8c"), "Twin", 0)];
        // The upper-case id comes back in lower case. The title comes from the playing title, not
        // the source title. The episode URL is found among the known entries by id.
        var fromSource = CastSourceResolver.Resolve("episode-audio", "5E0C7A1B-9D2F-4E3A-8B6C-1F2E3D4C5B6A", "Source title", 0, "Playing title", 95, true, known, null);
        Assert.Equal(new CastTarget("episode-audio", "5e0c7a1b-9d2f-4e3a-8b6c-1f2e3d4c5b6a", "Playing title", 95, 0, Episode), fromSource);
        // A live channel gets a fixed title, zero position and no episode URL, and keeps the live
        // timestamp it was given.
        var live = CastSourceResolver.Resolve("channel-linear", "9b8a7c6d-5e4f-4a3b-8c2d-1e0f9a8b7c6d", "", 1700000000, "Song", 95, true, known, null);
        Assert.Equal(new CastTarget("channel-linear", "9b8a7c6d-5e4f-4a3b-8c2d-1e0f9a8b7c6d", "Live SiriusXM", 0, 1700000000, ""), live);
        // Title lookup ignores case and surrounding spaces.
        Assert.Equal(Episode, CastSourceResolver.Resolve(null, null, null, 0, " monday SHOW ", 12, true, known, null)?.EpisodeUrl);
        Assert.Null(CastSourceResolver.Resolve(null, null, null, 0, "Twin", 12, true, known, null));
        // With the player source flag off, the selection is used. Its NaN position comes back as
        // 0.
        Assert.Equal(new CastTarget("episode-podcast", "7a8b9c0d-1e2f-4a3b-9c4d-5e6f7a8b9c0d", "Picked", 0, 0, Other),
            CastSourceResolver.Resolve(null, null, null, 0, "", 0, false, known, new(Other, "Picked", double.NaN)));
    }

    [Fact]
    public void ReceiverStatusTellsAnIdleDeviceFromOneInUse()
    {
        CastReceiverStatus Read(string json) => CastReceiverStatus.FromStatus(JsonDocument.Parse(json).RootElement);
        // The key "Applications" is accepted in either case.
        Assert.Equal(new CastReceiverStatus("Available", ""), Read("""{"Applications":[]}"""));
        // An app whose displayName is Backdrop still counts as an idle device.
        Assert.Equal(new CastReceiverStatus("Available", ""), Read("""{"applications":[{"appId":"E8C28D3C","displayName":"Backdrop"}]}"""));
        Assert.Equal(new CastReceiverStatus("In use · Spotify", "Now playing"), Read("""{"applications":[{"displayName":"Spotify","statusText":"Now playing"}]}"""));
        // An applications value that is not an array gives a fixed label rather than an exception.
        Assert.Equal(new CastReceiverStatus("Status unavailable", ""), Read("""{"applications":7}"""));
    }

    [Fact]
    public async Task CastToADevicePlaysTheChosenItemThere()
    {
        // Every test uses its own port because CastReceiver.At keeps one receiver per host:port
        // for the whole process. A shared port would let one test see another's app.
        Environment.SetEnvironmentVariable(Sharpcaster.ChromecastLocator.Setting, "Bridge speaker=127.0.0.1:18010;Other speaker=127.0.0.1:18011");
        await using var bridge = new NativeCastBridge();
        await bridge.StartAsync();
        Assert.Equal(["Bridge speaker", "Other speaker"], bridge.Sinks.Select(s => s.Name));
        var sink = bridge.Sinks[0];
        Assert.Equal("Available", (await CastReceiverStatus.ReadAsync(sink)).Label);

        await bridge.ConnectAsync(sink, "grant-from-the-page");
        Assert.True(bridge.Connected);
        Assert.Equal("In use", (await CastReceiverStatus.ReadAsync(sink)).Label);
        var entity = CastEntity.Parse(Episode)!;
        await bridge.LoadEntityAsync(entity.Type, entity.Id, "Monday show", 120);
        Assert.Equal(("Monday show", entity.Id, true), (bridge.Media.Title, bridge.Media.EntityId, bridge.Media.Playing));
        // The upper bound leaves room for the receiver advancing the position with wall time while
        // playing.
        Assert.InRange(bridge.Media.Position, 120, 125);
    }

    [Fact]
    public async Task PlayPauseAndSeekWhileCasting()
    {
        await using var bridge = await CastingTo("Seek speaker=127.0.0.1:18012");
        await bridge.LoadEntityAsync("episode-audio", CastEntity.Parse(Episode)!.Id, "Monday show");
        // The item was loaded playing, so this toggle pauses it.
        await bridge.ToggleAsync();
        Assert.Equal("PAUSED", bridge.Media.State);
        // An absolute seek (true) must name the loaded title.
        await bridge.SeekAsync(600, true, "Monday show");
        // The position is exact here because a paused item does not advance.
        Assert.Equal(600, bridge.Media.Position);
        // A relative seek (false) moves from the current position: 600 - 30 = 570.
        await bridge.SeekAsync(-30, false, "");
        Assert.Equal(570, bridge.Media.Position);
        await Assert.ThrowsAsync<InvalidOperationException>(() => bridge.SeekAsync(0, true, "Another show"));
        await bridge.ToggleAsync();
        Assert.True(bridge.Media.Playing);
    }

    [Fact]
    public async Task GoLiveReturnsTheReceiverToTheLiveEdge()
    {
        await using var bridge = await CastingTo("Live speaker=127.0.0.1:18013");
        await bridge.LoadEntityAsync("channel-linear", Channel, "Hits 1");
        Assert.True(bridge.Media.Live && bridge.Media.CanSeek);
        var edge = bridge.Media.LiveEdgeTimestamp;
        await bridge.SeekAsync(-600, false, "");
        // The ±10 s margin covers time passing on the live edge between reads.
        Assert.InRange(bridge.Progress.Timestamp, edge - 610, edge - 590);
        await bridge.GoLiveAsync();
        Assert.True(bridge.Media.Playing);
        Assert.InRange(bridge.Progress.Edge - bridge.Progress.Timestamp, 0, NativeCastBridge.LiveEdgeToleranceSeconds);
    }

    [Fact]
    public async Task RestartAShowMovesTheLiveTimeToItsStartWithinTheBuffer()
    {
        await using var bridge = await CastingTo("Show speaker=127.0.0.1:18014");
        await bridge.LoadEntityAsync("channel-linear", Channel, "Hits 1");
        // 1800 s after the window start lies well inside the 5-hour buffer.
        var showStart = bridge.Media.WindowStartTimestamp + 1800;
        await bridge.SeekLiveAsync(showStart, Channel);
        // The ±8 s margin covers playback moving on after the seek.
        Assert.InRange(bridge.Media.LiveTimestamp, showStart - 8, showStart + 8);
        // A live seek for a channel other than the one loaded is refused.
        await Assert.ThrowsAsync<InvalidOperationException>(() => bridge.SeekLiveAsync(showStart, Guid.NewGuid().ToString()));
        // A time before the buffer is expected to land at the window start, not fail.
        await bridge.SeekLiveAsync(bridge.Media.WindowStartTimestamp - 3600, Channel);
        Assert.InRange(bridge.Media.LiveTimestamp, bridge.Media.WindowStartTimestamp, bridge.Media.WindowStartTimestamp + 8);
    }

    [Fact]
    public async Task StopCastingDisconnectsAndForgetsTheReceiverMedia()
    {
        await using var bridge = await CastingTo("Stop speaker=127.0.0.1:18015");
        await bridge.LoadEntityAsync("episode-audio", CastEntity.Parse(Episode)!.Id, "Monday show");
        await bridge.DisconnectAsync();
        Assert.False(bridge.Connected);
        Assert.Null(bridge.Media);
        await Assert.ThrowsAsync<InvalidOperationException>(() => bridge.ToggleAsync());
    }

    [Fact]
    public void ResumeSessionRefusesDamageAndFindsItsDeviceByIdThenEndpointThenAUniqueNameAndModel()
    {
        NativeCastBridge.Sink Sink(string name, string endpoint, string model, string id) =>
            new(name, endpoint, new() { Name = name, Model = model, ExtraInformation = new Dictionary<string, string> { ["id"] = id } });
        // The two sinks share a name and model but differ in endpoint and id.
        var kitchen = Sink("Kitchen", "https://127.0.0.5/:8009", "Nest Mini", "AbC1");
        var moved = Sink("Kitchen", "https://127.0.0.9/:8009", "Nest Mini", "");
        var session = new CastResumeSession("", "https://127.0.0.5/:8009", "Kitchen", "Nest Mini", "episode-audio", Guid.NewGuid().ToString(), "Monday show", 42, 0, true, "");
        Assert.True(session.Valid);
        // A session needs a GUID entity id, a non-negative position and a castable type.
        Assert.False((session with { EntityId = "not-an-id" }).Valid);
        Assert.False((session with { Position = -1 }).Valid);
        Assert.False((session with { Type = "show" }).Valid);

        // The device id matches regardless of case and wins over a changed name.
        Assert.Same(kitchen, (session with { DeviceId = "abc1", DeviceName = "Renamed" }).Find([moved, kitchen]));
        // An id that matches no sink gives null instead of falling back to endpoint or name.
        Assert.Null((session with { DeviceId = "gone" }).Find([moved, kitchen]));
        // Without an id, the saved endpoint decides.
        Assert.Same(kitchen, session.Find([moved, kitchen]));
        // With no endpoint match, a single sink with the same name and model is taken.
        Assert.Same(moved, session.Find([moved, Sink("Kitchen", "https://127.0.0.7/:8009", "Hub", "")]));
        // Two sinks with the same name and model are ambiguous, so nothing is chosen.
        Assert.Null(session.Find([moved, Sink("Kitchen", "https://127.0.0.7/:8009", "Nest Mini", "")]));
    }

    /// <summary>
    /// Callers must pass an endpoint no other test uses.
    /// </summary>
    static async Task<NativeCastBridge> CastingTo(string receiver)
    {
        Environment.SetEnvironmentVariable(Sharpcaster.ChromecastLocator.Setting, receiver);
        var bridge = new NativeCastBridge();
        await bridge.StartAsync();
        await bridge.ConnectAsync(bridge.Sinks.Single(), "grant-from-the-page");
        return bridge;
    }

    [Fact]
    public async Task ReceiverRefusesPlaybackWithoutThisSessionAndDropsASenderWhoseAppIsReplaced()
    {
        Environment.SetEnvironmentVariable(Sharpcaster.ChromecastLocator.Setting, "Shared speaker=127.0.0.1:18020");
        await using var first = new NativeCastBridge();
        await first.StartAsync();
        var sink = first.Sinks.Single();
        await first.ConnectAsync(sink, "grant");
        // With nothing loaded, toggling is expected to time out, not fail at once.
        await Assert.ThrowsAsync<TimeoutException>(() => first.ToggleAsync());
        // An entity type that is not castable is refused before anything is sent.
        await Assert.ThrowsAsync<InvalidOperationException>(() => first.LoadEntityAsync("show", Guid.NewGuid().ToString(), "x"));

        await using var second = new NativeCastBridge();
        await second.StartAsync();
        // The same endpoint is the same receiver. The second connection replacing the app drops
        // the first sender's transport.
        await second.ConnectAsync(second.Sinks.Single(), "grant");
        Assert.True(second.Connected);
        Assert.False(first.Connected);
    }
}
