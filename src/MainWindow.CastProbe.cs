/*
 * Connects the window to a cast sink chosen by name, and runs a probe that drives one receiver
 * through a Chromecast session to playback. The probe walks through authorization, discovery,
 * connection, app launch, sending credentials, loading an episode and polling status. It then
 * writes a JSON record of the outcome under the TestArtifacts folder in dataFolder. It uses the
 * window's shared fields: Status for user text, listening for the episode, castWindow and
 * lastCastError. The structs and delegate at the end declare sequential native layouts for monitor
 * and window-placement data.
 */
using System.IO;
using System.Runtime.InteropServices;
using System.Windows;
using Sharpcaster;
using System.Text.Json;

namespace FendeVio;

public partial class MainWindow : Window
{
    /// <summary>
    /// The name matches case-insensitively. If two sinks share the name, SingleOrDefault throws,
    /// and the catch reports that error like any other.
    /// </summary>
    async Task ConnectNativeCastingAsync(string name)
    {
        try
        {
            var bridge = await EnsureCastBridgeAsync();
            var sink = bridge.Sinks.SingleOrDefault(candidate =>
                candidate.Name.Equals(name, StringComparison.OrdinalIgnoreCase));
            if (sink is null) { Status.Text = "Requested casting device was not found."; return; }
            // castWindow closes only after the connection completes, so a failed connect leaves it
            // open.
            await ConnectCastAsync(sink, null); castWindow?.Close();
        }
        catch (Exception error) { lastCastError = error.Message; Status.Text = $"Cast connection: {error.Message}"; }
    }

    async Task RunNativeCastClientProbeAsync()
    {
        Directory.CreateDirectory(Path.Combine(dataFolder, "TestArtifacts"));
        // phase always names the last step begun, so the failure record shows where the probe
        // stopped.
        var phase = "adapter";
        ChromecastClient? client = null;
        try
        {
            phase = "authorization";
            var grant = await GetNativeCastingGrantAsync();
            phase = "discovery";
            const string appId = "4156CAC9";
            var receivers = await new ChromecastLocator(null).FindReceiversAsync(
                TimeSpan.FromSeconds(1), TimeSpan.FromSeconds(3), TimeSpan.FromSeconds(8));
            // Only one receiver may carry this exact name (ignoring case); none or several end the
            // probe in the discovery phase.
            var receiver = receivers.SingleOrDefault(r =>
                r.Name.Equals("Desk speaker", StringComparison.OrdinalIgnoreCase))
                ?? throw new InvalidOperationException("Desk speaker unavailable.");
            phase = "connection";
            client = new ChromecastClient();
            // WaitAsync limits each remote step; a TimeoutException lands in the catch with the
            // current phase.
            await client.ConnectChromecast(receiver).WaitAsync(TimeSpan.FromSeconds(15));
            phase = "receiver";
            var status = await client.LaunchApplicationAsync(appId, true).WaitAsync(TimeSpan.FromSeconds(20));
            // Single throws if the launched app is missing from the status or listed twice.
            var application = status?.Applications?.Single(a => a.AppId == appId)
                ?? throw new InvalidOperationException("Receiver unavailable.");
            phase = "grant";
            var setCredentials = JsonSerializer.Serialize(new
            {
                type = "SET_CREDENTIALS",
                label = "prod",
                credentials = grant,
                authenticated = true,
                requestId = 1,
            });
            // The credentials go on the cac namespace to the launched app's own transport, not to
            // the receiver platform.
            await client.SendAsync(null, "urn:x-cast:com.google.cast.cac", setCredentials, application.TransportId);
            grant = "";
            setCredentials = "";
            await Task.Delay(2000);
            // The playing episode is preferred, then the first episode whose URL holds the entity
            // path. Otherwise the probe fails in the grant phase, because phase is not yet
            // "media".
            var episode = listening.Episodes.GetValueOrDefault(listening.PlayingEpisode)
                ?? listening.Episodes.Values.FirstOrDefault(e => e.Url.Contains("/episode-audio/entity/"))
                ?? throw new InvalidOperationException("Open an episode before testing.");
            // Takes the last URL segment without slashes; for example,
            // ".../episode-audio/entity/abc/" has the last segment "abc/", which gives "abc".
            var entity = new Uri(episode.Url).Segments.Last().Trim('/');
            phase = "media";
            var media = JsonSerializer.Serialize(new
            {
                type = "LOAD", requestId = 2,
                media = new { customData = new { type = "episode-audio", id = entity } },
                autoplay = true, currentTime = 1,
            });
            // The requestId argument, 2, matches the one inside the LOAD body.
            var response = await client.SendAsync(null, "urn:x-cast:com.google.cast.media", 2, media, application.TransportId)
                .WaitAsync(TimeSpan.FromSeconds(30));
            using var message = JsonDocument.Parse(response);
            var state = message.RootElement.TryGetProperty("type", out var type) ? type.GetString() : "";
            var playerState = ""; double current = 0; string title = ""; string idleReason = "";
            // Polls up to 25 times, one second apart, with request ids 100 to 124 so they never
            // collide with the LOAD's 2. It stops early once playback is PLAYING past half a
            // second.
            for (var attempt = 0; attempt < 25; attempt++)
            {
                await Task.Delay(1000);
                var requestId = 100 + attempt;
                var poll = await client.SendAsync(null, "urn:x-cast:com.google.cast.media", requestId,
                    JsonSerializer.Serialize(new { type = "GET_STATUS", requestId }), application.TransportId)
                    .WaitAsync(TimeSpan.FromSeconds(5));
                using var update = JsonDocument.Parse(poll);
                if (update.RootElement.TryGetProperty("status", out var statuses) && statuses.GetArrayLength() > 0)
                {
                    // Only the first status entry is read. Every field is overwritten on each poll
                    // that has a status, so the result reflects the last poll that had one.
                    var playback = statuses[0];
                    playerState = playback.TryGetProperty("playerState", out var value) ? value.GetString() ?? "" : "";
                    idleReason = playback.TryGetProperty("idleReason", out var reason) ? reason.GetString() ?? "" : "";
                    current = playback.TryGetProperty("currentTime", out var time) ? time.GetDouble() : 0;
                    if (playback.TryGetProperty("media", out var selected) && selected.TryGetProperty("metadata", out var metadata) &&
                        metadata.TryGetProperty("title", out var titleValue)) title = titleValue.GetString() ?? "";
                    if (playerState == "PLAYING" && current > .5) break;
                }
            }
            // accepted repeats the loop's exit test, so it is false when all 25 polls ran out.
            var result = new { completed = true, authenticatedChromecastSender = true, receiver = receiver.Name,
                media = state, player = playerState, title, current, idle = idleReason,
                accepted = playerState == "PLAYING" && current > .5, phase };
            File.WriteAllText(Path.Combine(dataFolder, "TestArtifacts", "native-cast-probe.json"), JsonSerializer.Serialize(result));
            Status.Text = $"Native Cast probe · {playerState} · {current}";
        }
        catch (Exception error)
        {
            Directory.CreateDirectory(Path.Combine(dataFolder, "TestArtifacts"));
            // The failure record keeps only the exception type name, not its message.
            File.WriteAllText(Path.Combine(dataFolder, "TestArtifacts", "native-cast-probe.json"),
                JsonSerializer.Serialize(new { completed = true, authenticatedChromecastSender = false, phase, failure = error.GetType().Name }));
            Status.Text = $"Native Cast probe stopped at {phase}.";
        }
        finally
        {
            // client stays null if the probe failed before the connection phase, so the Dispose
            // call is skipped.
            if (client is not null) await client.Dispose();
        }
    }

    delegate bool MonitorCallback(nint monitor, nint hdc, ref NativeRect rect, nint parameter);

    /// <summary>
    /// Device marshals as an inline buffer of 32 UTF-16 characters; field order fixes the native
    /// offsets.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    struct MonitorData
    {
        public int Size;
        public NativeRect Monitor;
        public NativeRect Work;
        public int Flags;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
        public string Device;
    }

    struct NativePoint
    {
        public int X;
        public int Y;
    }

    struct NativeRect
    {
        public int Left;
        public int Top;
        public int Right;
        public int Bottom;
    }

    /// <summary>
    /// Normal is last, after two points, matching a sequential native layout that must not be
    /// reordered.
    /// </summary>
    struct Placement
    {
        public int Length;
        public int Flags;
        public int Show;
        public NativePoint Min;
        public NativePoint Max;
        public NativeRect Normal;
    }
}
