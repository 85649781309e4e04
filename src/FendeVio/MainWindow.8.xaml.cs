using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

namespace FendeVio;

public partial class MainWindow
{
    async Task ConnectCastSinkAsync(NativeCastBridge.Sink sink, CastResumeSession? resumeSession, PlaybackSelection? requested,
        string transferEntity, double transferPosition, CancellationToken token)
    {
        var bridge = await EnsureCastBridgeAsync();
        var source = await GetCurrentNativeCastSourceAsync();
        lastLocalCastSource = SourceKey(source);
        CastCandidate? selected = EpisodeList.SelectedItem is Episode episode ? ToCastCandidate(episode) : null;
        bool sameMedia = source != null && nowMedia?.EntityId == source.Id;
        var target = CastSourceResolver.Resolve(source?.Type, source?.Id, source?.Title, source?.LiveTimestamp ?? 0,
            sameMedia ? nowMedia?.Title : source?.Title,
            sameMedia ? nowMedia?.Position ?? 0 : source?.Position ?? 0,
            nowMedia != null,
            listening.Episodes.Values.Concat(pageEpisodes).Select(ToCastCandidate),
            selected, listening.PlayingEpisode);
        if (resumeSession != null)
            target = new CastTarget(resumeSession.Type, resumeSession.EntityId, resumeSession.Title, resumeSession.Position,
                resumeSession.LiveTimestamp,
                resumeSession.Type == "channel-linear" ? "" : "https://www.siriusxm.com/player/" + resumeSession.Type + "/entity/" + resumeSession.EntityId);
        if (requested != null)
            target = new CastTarget(requested.Entity.Type, requested.Entity.Id, requested.Episode.Title, requested.Position, 0,
                requested.Entity.Type is "episode-audio" or "episode-podcast" ? requested.Episode.Url : "");
        if (target == null)
            throw new InvalidOperationException(nowMedia != null
                ? "SiriusXM has not identified the current episode for casting yet. Wait a moment and try again."
                : "Start a live channel or select an audio episode to cast.");
        if (target.Type is "episode-audio" or "episode-podcast" && target.Id == transferEntity && double.IsFinite(transferPosition))
            target = target with { Position = Math.Max(0, transferPosition) };
        lastCastTarget = target;

        string grant = await GetNativeCastingGrantAsync();
        token.ThrowIfCancellationRequested();
        if (libraryClosed) token.ThrowIfCancellationRequested();
        await bridge.ConnectAsync(sink, grant);
        grant = "";
        token.ThrowIfCancellationRequested();
        try
        {
            await bridge.LoadEntityAsync(target.Type, target.Id, target.Title, target.Position, target.LiveTimestamp, token,
                resumeSession?.WasPlaying ?? true);
            if (resumeSession != null)
            {
                lastCastRestoreNote = resumeSession.Type == "channel-linear" && resumeSession.LiveTimestamp > 0
                    ? await RestorePreviousLiveCastAsync(new PlaybackReturnPoint(resumeSession.Type, resumeSession.EntityId,
                        resumeSession.Title, resumeSession.Position, resumeSession.LiveTimestamp, resumeSession.Playlist), token)
                    : "";
                if (resumeSession.WasPlaying) await bridge.ResumeAsync(token);
                else if (bridge.Media?.Playing ?? false) await bridge.ToggleAsync(token);
            }
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested)
        {
            throw;
        }
        catch (Exception)
        {
            await bridge.DisconnectAsync();
            throw;
        }

        await PauseLocalForCastAsync(token);
        if (target.Type == "channel-linear" || target.EpisodeUrl != listening.PlayingEpisode)
            listening.PlayingPlaylist = "";
        currentEpisodeUrl = listening.PlayingEpisode = target.EpisodeUrl;
        pendingSelection = null;
        progressEngine = "cast";
        lastCastError = "";
        if (resumeSession != null) listening.PlayingPlaylist = resumeSession.Playlist;
        CaptureCastSession();
        WriteLibrary();
        Status.Text = "Casting · " + bridge.Receiver;
    }

    bool IsLocalCastExpected(Episode e) => CastEntity.Parse(e.Url)?.Id == localCastExpectedId;

    async Task MoveLocalSourceToCastAsync(NativeCastSource source, string key, CancellationToken token)
    {
        if (castBridge.Media?.EntityId == source.Id && castBridge.Media.Live == (source.Type == "channel-linear"))
        {
            if (castBridge.Media.State == "PAUSED") await castBridge.ToggleAsync(token);
        }
        else
        {
            await castBridge.LoadEntityAsync(source.Type, source.Id, source.Title.Length > 0 ? source.Title : "SiriusXM",
                source.Position, source.LiveTimestamp, token, true);
        }
        await PauseLocalForCastAsync(token);
        lastLocalCastSource = key;
        listening.PlayingEpisode = currentEpisodeUrl = source.Type is "episode-audio" or "episode-podcast"
            ? listening.Episodes.Values.FirstOrDefault(e => CastEntity.Parse(e.Url)?.Id == source.Id)?.Url ?? ""
            : "";
        listening.PlayingPlaylist = "";
        progressEngine = "cast";
        RenderCastNowPlaying();
        PlayPauseButton.IsEnabled = true;
        PlayPauseButton.Content = (castBridge.Media?.Playing ?? false) ? "Pause" : "Play";
        Status.Text = "Playing on " + castBridge.Receiver + " · " + (castBridge.Media?.Title ?? source.Title);
    }

    static Func<NativeCastBridge.Sink, bool> SinkNamed(string name) =>
        s => s.Name.Equals(name, StringComparison.OrdinalIgnoreCase);

    static bool AddMonitorScreen(List<WindowScreen> screens, nint monitor)
    {
        MonitorData data = MonitorInfo(monitor);
        uint dpiX = 96, dpiY = 96;
        GetDpiForMonitor(monitor, 0, out dpiX, out dpiY);
        screens.Add(new WindowScreen(data.Device,
            new WindowArea(data.Work.Left, data.Work.Top, data.Work.Right - data.Work.Left, data.Work.Bottom - data.Work.Top),
            data.Work.Left - data.Monitor.Left, data.Work.Top - data.Monitor.Top, (int)dpiX, (data.Flags & 1) != 0));
        return true;
    }

    static bool IsChildCategory(LibraryCategory c, LibraryCategory category) => c.ParentId == category.Id;

    MenuItem CategoryMenuItem(Episode episode, LibraryCategory category, string[] assigned, string label)
    {
        var item = new MenuItem { Header = label, IsCheckable = true, IsChecked = assigned.Contains(category.Id) };
        item.Click += (_, e) =>
        {
            e.Handled = true;
            ToggleCategory(episode, category.Id);
        };
        return item;
    }

    async Task FetchClassicEqualizerAsync()
    {
        if (eqBusy) { eqPending = true; return; }
        eqBusy = true; eqPending = false;
        try
        {
            bool nativeWanted = !authScreenActive && eqWanted && currentSkin.Id == "retro" &&
                (castBridge == null || !castBridge.Connected);
            ClassicView.EqOn.IsEnabled = castBridge?.Connected != true;
            if (Player.CoreWebView2 == null) { ClassicView.EqStatus.Text = "Start local playback for EQ"; return; }
            eqScript = eqScript.Length > 0 ? eqScript : File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "ClassicAudio.js"));
            await EvaluatePlaybackAsync(eqScript, false);
            bool native = !authScreenActive && currentSkin.Id == "retro" && ClassicView.IsVisible &&
                (castBridge == null || !castBridge.Connected);
            string data = JsonSerializer.Serialize(new
            {
                enabled = nativeWanted,
                native,
                bands = eqBands.Select(s => s.Value).ToArray(),
                gain = ClassicView.Preamp.Value
            });
            var status = await EvaluatePlaybackAsync($"window.__airwaveEqualizer.apply({data})", true);
            ClassicView.EqStatus.Text = castBridge?.Connected == true ? "EQ unavailable while casting"
                : status.TryGetProperty("reason", out var reason) ? reason.GetString() : "EQ unavailable";
        }
        catch (Exception ex) when (ex is IOException or InvalidOperationException or COMException or
                                       JsonException or TimeoutException)
        {
            ClassicView.EqStatus.Text = "EQ unavailable for this playback";
        }
        finally
        {
            eqBusy = false;
            if (eqPending) QueueClassicEq();
        }
    }
}
