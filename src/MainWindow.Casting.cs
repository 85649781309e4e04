/*
 * Casts the current audio to a receiver through a native cast bridge, and also builds the category
 * menus and drives the classic equalizer. A connect picks its target from the current source, then
 * a resume checkpoint, then an explicit selection, and loads it on the receiver. Only after that
 * does it pause local playback, update the listening state and write the library.
 * CaptureCastSession saves a checkpoint that ResumeLostCastAsync and the startup timer later use
 * to find the same device again. Seek and toggle read playbackTransitions.Revision before awaiting
 * and compare it afterwards, so a late result does not overwrite the UI after another transition.
 */
using System.IO;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Windows.Controls;

namespace FendeVio;

public partial class MainWindow
{
    /// <summary>
    /// The target is assigned up to three times, and the last one set wins: first the resolver's
    /// guess from the current source, then resumeSession, then requested. A connect that fails
    /// while loading disconnects the bridge again before rethrowing.
    /// </summary>
    async Task ConnectCastSinkAsync(NativeCastBridge.Sink sink, CastResumeSession? resumeSession, PlaybackSelection? requested,
        string transferEntity, double transferPosition, CancellationToken token)
    {
        var bridge = await EnsureCastBridgeAsync();
        var source = await GetCurrentNativeCastSourceAsync();
        lastLocalCastSource = SourceKey(source);
        CastCandidate? selected = EpisodeList.SelectedItem is Episode episode ? Candidate(episode) : null;
        // When the playing media is the same entity as the source, its title and position are
        // used, as they may be fresher than the source's copy.
        bool sameMedia = source != null && nowMedia?.EntityId == source.Id;
        var target = CastSourceResolver.Resolve(source?.Type, source?.Id, source?.Title, source?.LiveTimestamp ?? 0,
            sameMedia ? nowMedia?.Title : source?.Title,
            sameMedia ? nowMedia?.Position ?? 0 : source?.Position ?? 0,
            nowMedia != null,
            listening.Episodes.Values.Concat(pageEpisodes).Select(Candidate),
            selected, listening.PlayingEpisode);
        // A live channel has no episode page, so its episode URL is empty; other types get a
        // player URL built from type and entity id.
        if (resumeSession != null)
            target = new CastTarget(resumeSession.Type, resumeSession.EntityId, resumeSession.Title, resumeSession.Position,
                resumeSession.LiveTimestamp,
                resumeSession.Type == "channel-linear" ? "" : "https://www.siriusxm.com/player/" + resumeSession.Type + "/entity/" + resumeSession.EntityId);
        // Only episode types keep the requested episode's URL; for anything else it is empty.
        if (requested != null)
            target = new CastTarget(requested.Entity.Type, requested.Entity.Id, requested.Episode.Title, requested.Position, 0,
                requested.Entity.Type is "episode-audio" or "episode-podcast" ? requested.Episode.Url : "");
        if (target == null)
            throw new InvalidOperationException(nowMedia != null
                ? "SiriusXM has not identified the current episode for casting yet. Wait a moment and try again."
                : "Start a live channel or select an audio episode to cast.");
        // A transferred position applies only when it is for the same episode and is a finite
        // number, and it is clamped at zero: -3 becomes 0, while NaN leaves the target's own
        // position.
        if (target.Type is "episode-audio" or "episode-podcast" && target.Id == transferEntity && double.IsFinite(transferPosition))
            target = target with { Position = Math.Max(0, transferPosition) };
        lastCastTarget = target;

        string grant = await GetNativeCastingGrantAsync();
        token.ThrowIfCancellationRequested();
        if (libraryClosed) token.ThrowIfCancellationRequested();
        await bridge.ConnectAsync(sink, grant);
        // The grant is used only for this connect, and the local is cleared right after.
        grant = "";
        token.ThrowIfCancellationRequested();
        // If loading or restoring throws anything other than this operation's own cancellation,
        // the bridge is disconnected, so it is not left connected with nothing loaded.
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
                // Brings the receiver's play state in line with the saved session: it resumes if
                // the session was playing and pauses if the receiver is playing when it should not
                // be.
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

        // Local playback is paused only after the receiver accepted the load, so a failed connect
        // leaves local audio running.
        await PauseLocalForCastAsync(token);
        // The playlist is cleared for live channels or a different episode; a resumed session puts
        // its own playlist back a few lines below.
        if (target.Type == "channel-linear" || target.EpisodeUrl != listening.PlayingEpisode)
            listening.PlayingPlaylist = "";
        currentEpisodeUrl = listening.PlayingEpisode = target.EpisodeUrl;
        pendingSelection = null;
        progressEngine = "cast";
        lastCastError = "";
        if (resumeSession != null) listening.PlayingPlaylist = resumeSession.Playlist;
        // Captured after the playlist and episode fields are set, so the checkpoint written to the
        // library includes them.
        CaptureCastSession();
        WriteLibrary();
        Status.Text = "Casting · " + bridge.Receiver;
    }

    /// <summary>
    /// Matches by parsed entity id; a URL that does not parse yields null and matches only a null
    /// expected id.
    /// </summary>
    bool IsLocalCastExpected(Episode e) => CastEntity.Parse(e.Url)?.Id == localCastExpectedId;

    async Task MoveLocalSourceToCastAsync(NativeCastSource source, string key, CancellationToken token)
    {
        // If the receiver already has this entity in the same live or on-demand mode, it is only
        // unpaused rather than reloaded, keeping its position.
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
        // The library episode is found by comparing parsed entity ids; with no match, or for live
        // sources, the playing URL becomes empty.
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

    /// <summary>
    /// Returns a predicate that matches a sink by name, ignoring case.
    /// </summary>
    static Func<NativeCastBridge.Sink, bool> SinkNamed(string name) =>
        s => s.Name.Equals(name, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Width and height come from the work area, and the two offsets are how far the work area
    /// starts inside the full monitor. For example, a 40-pixel bar along the top gives a top offset
    /// of 40. The method returns true unconditionally.
    /// </summary>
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

    internal bool ReconnectCastOnStartup => listening.ReconnectCastOnStartup;

    /// <summary>
    /// The setting is saved at once by writing the library.
    /// </summary>
    internal void SetReconnectCastOnStartup(bool value)
    {
        listening.ReconnectCastOnStartup = value;
        WriteLibrary();
    }

    /// <summary>
    /// The seek range is fixed at 0 to Duration, whatever the live window timestamps are.
    /// </summary>
    static PlaybackSnapshot NativePlayback(NativeCastBridge.MediaState media) => new()
    {
        Position = media.Position, Duration = media.Duration, Ended = media.Ended, Playing = media.Playing, CanSeek = media.CanSeek,
        Live = media.Live, WindowStartTimestamp = media.WindowStartTimestamp, WindowEndTimestamp = media.WindowEndTimestamp,
        LiveTimestamp = media.LiveTimestamp, LiveEdgeTimestamp = media.LiveEdgeTimestamp, SeekStart = 0, SeekEnd = media.Duration,
        Artist = media.Artist, DisplayTitle = media.DisplayTitle, Album = media.Album, Title = media.Title, EntityId = media.EntityId
    };

    /// <summary>
    /// If a playback transition happened while seeking, the result is dropped. Expected errors show
    /// their message only when the revision is unchanged, and cancellation is ignored.
    /// </summary>
    async Task SeekCastAsync(double seconds, bool absolute, string expectedTitle)
    {
        var revision = playbackTransitions.Revision;
        try
        {
            await castBridge!.SeekAsync(seconds, absolute, expectedTitle, playbackTransitions.CurrentToken);
            if (revision != playbackTransitions.Revision) return;
            RenderCastNowPlaying();
            Status.Text = LibraryStatus.Text = "Moved to " + Clock(castBridge.Media?.Position ?? 0) + " · " + castBridge.Receiver;
        }
        catch (OperationCanceledException) { }
        catch (Exception ex) when (ex is InvalidOperationException or TimeoutException)
        { if (revision == playbackTransitions.Revision) Status.Text = LibraryStatus.Text = ex.Message; }
    }

    /// <summary>
    /// The button is disabled for the duration of the toggle. Afterwards it is re-enabled when not
    /// casting, or when the receiver reports a media session.
    /// </summary>
    async Task ToggleCastPlaybackAsync()
    {
        var revision = playbackTransitions.Revision;
        PlayPauseButton.IsEnabled = false;
        try
        {
            await castBridge!.ToggleAsync(playbackTransitions.CurrentToken);
            if (revision != playbackTransitions.Revision) return;
            RenderCastNowPlaying();
            CaptureCastSession();
        }
        catch (OperationCanceledException) { }
        catch (Exception ex) when (ex is InvalidOperationException or TimeoutException) { Status.Text = ex.Message; }
        finally { PlayPauseButton.IsEnabled = castBridge?.Connected != true || castBridge.Media?.SessionId > 0; }
    }

    // Where the receiver is: kept in the library so a lost or closed cast can resume on the same device.
    void CaptureCastSession()
    {
        // Nothing is saved unless connected with a media session id above zero. Live media is
        // stored as a channel with position 0 and its live timestamp; on-demand media is stored
        // with its position and timestamp 0.
        if (castBridge is not { Connected: true } bridge || bridge.Media is not { SessionId: > 0 } media) return;
        var sink = bridge.Sinks.FirstOrDefault(s => s.Id == bridge.ReceiverId);
        // The device identity is empty when the current receiver is not in the sink list.
        var session = new CastResumeSession(sink is null ? "" : CastResumeSession.Identity(sink), bridge.ReceiverId, bridge.Receiver,
            bridge.ReceiverModel, media.Live ? "channel-linear" : bridge.EntityType, media.EntityId, media.Title,
            media.Live ? 0 : media.Position, media.Live ? media.LiveTimestamp : 0, media.Playing, listening.PlayingPlaylist);
        // A session that fails its own validity check leaves the earlier checkpoint in place.
        if (!session.Valid) return;
        activeCastCheckpoint = listening.CastSession = session;
        lastConfirmedCastMedia = media;
    }

    // After the receiver dropped the cast, Play resumes it there; `automatic` keeps its earlier play state and stays quiet.
    async Task<bool> ResumeLostCastAsync(bool automatic)
    {
        // Does nothing if a resume or connect is already running, casting is not wanted, the
        // bridge is still connected or there is no valid checkpoint.
        if (resumingLostCast || connectingCast || !castDesired || castBridge?.Connected == true || activeCastCheckpoint is not { Valid: true } checkpoint)
            return false;
        resumingLostCast = true;
        try
        {
            var bridge = await EnsureCastBridgeAsync();
            // The sinks are rescanned only when the saved device is not already listed.
            if (checkpoint.Find(bridge.Sinks) is null) await bridge.StartAsync();
            if (checkpoint.Find(bridge.Sinks) is not { } sink)
            {
                if (!automatic) { castDesired = false; Status.Text = checkpoint.DeviceName + " is not available. Playing on this PC."; }
                return false;
            }
            Status.Text = "Reconnecting to " + sink.Name + "…";
            // A manual resume always plays; an automatic one keeps the play state that was saved.
            await ConnectCastAsync(sink, automatic ? checkpoint : checkpoint with { WasPlaying = true });
            return true;
        }
        catch
        {
            if (!automatic) Status.Text = "Could not reconnect to " + checkpoint.DeviceName + ". Open Cast to choose a device.";
            // A manual failure returns true because it has already shown its own message; an
            // automatic failure returns false, so the startup timer schedules another try.
            return !automatic;
        }
        finally { resumingLostCast = false; }
    }

    // At start, reconnects to the last receiver once the player is ready, unless playback was chosen meanwhile.
    void InitializeCastRestore()
    {
        // If reconnecting at startup is off or the saved session is invalid, the stored session is
        // dropped.
        if (!listening.ReconnectCastOnStartup || listening.CastSession is not { Valid: true } session) { listening.CastSession = null; return; }
        startupCastSession = activeCastCheckpoint = session;
        startupCastRevision = playbackTransitions.Revision;
        // On each tick, a try waits 2 seconds after the first ready tick, and 30 seconds after a
        // failed try. The restore is given up once any other playback transition happens or a cast
        // is already connected.
        catalogTimer.Tick += async (_, _) =>
        {
            if (startupCastSession is null || restoringCast || nativeCastSdkUrl.Length == 0 || authScreenActive) return;
            if (startupCastRevision != playbackTransitions.Revision || castBridge?.Connected == true) { startupCastSession = null; return; }
            startupCastReadyAt ??= DateTimeOffset.UtcNow.AddSeconds(2);
            if (DateTimeOffset.UtcNow < startupCastReadyAt || DateTimeOffset.UtcNow < nextCastRestoreProbe) return;
            restoringCast = true; castDesired = true;
            try
            {
                if (await ResumeLostCastAsync(true) && castBridge?.Connected == true)
                    Status.Text = "Reconnected to " + castBridge.Receiver + (lastCastRestoreNote.Length > 0 ? " · " + lastCastRestoreNote : "");
                else nextCastRestoreProbe = DateTimeOffset.UtcNow.AddSeconds(30);
            }
            finally
            {
                // The revision is taken again after this attempt, so the transition caused by its
                // own reconnect does not cancel later tries.
                restoringCast = false; startupCastRevision = playbackTransitions.Revision;
                if (castBridge?.Connected == true) startupCastSession = null; else castDesired = false;
            }
        };
    }

    MenuItem CategoryAssignMenu(Episode episode)
    {
        // The assigned ids are read once, so each check mark reflects the state when the menu was
        // built.
        var assigned = CategoryIds(episode).ToArray();
        // Recursive: a category without children is a checkable item, while a category with
        // children becomes a submenu whose first entry is the category itself.
        MenuItem Branch(LibraryCategory category, string label)
        {
            var children = listening.Categories.Where(c => IsChildCategory(c, category)).ToArray();
            if (children.Length == 0) return CategoryMenuItem(episode, category, assigned, label);
            var branch = new MenuItem { Header = label };
            branch.Items.Add(CategoryMenuItem(episode, category, assigned, category.Name));
            foreach (var child in children) branch.Items.Add(Branch(child, child.Name));
            return branch;
        }
        var menu = new MenuItem { Header = "Categories" };
        // Top-level categories are those with an empty parent id.
        foreach (var category in listening.Categories.Where(c => c.ParentId.Length == 0)) menu.Items.Add(Branch(category, category.Name));
        menu.Items.Add(new Separator());
        var edit = new MenuItem { Header = "Edit categories…" };
        edit.Click += ManageCategoriesClick;
        menu.Items.Add(edit);
        return menu;
    }

    MenuItem CategoryBrowseItem(LibraryCategory category)
    {
        // A leaf opens its category; a heading lists "All of" it, then its children.
        var item = new MenuItem { Header = category.Name };
        var children = listening.Categories.Where(c => IsChildCategory(c, category)).ToArray();
        // A leaf uses its own item as the clickable entry; a heading gets a separate "All of"
        // entry so its submenu can still open.
        var open = children.Length == 0 ? item : new MenuItem { Header = "All of " + category.Name };
        // Marking the click handled stops it bubbling to the parent menu items, whose own handlers
        // would otherwise run too.
        open.Click += (_, e) => { e.Handled = true; SetCategory(category.Id); };
        if (children.Length > 0) item.Items.Add(open);
        foreach (var child in children) item.Items.Add(CategoryBrowseItem(child));
        return item;
    }

    void ToggleCategory(Episode episode, string id)
    {
        // Ids that are not known categories are ignored.
        if (!listening.Categories.Any(c => c.Id == id)) return;
        var key = ClassificationKey(episode);
        // The first toggle for an episode starts from its derived categories without
        // "uncategorized". For example, derived [news, uncategorized] plus a toggled sports gives
        // [news, sports].
        var ids = listening.CategoryAssignments.TryGetValue(key, out var recorded) ? recorded : CategoryIds(episode).Where(c => c != "uncategorized").ToList();
        // Remove returning false means the id was absent, so it is added, which makes each click a
        // toggle.
        if (!ids.Remove(id)) ids.Add(id);
        listening.CategoryAssignments[key] = ids;
        WriteLibrary(); renderKey = ""; RefreshEpisodeList();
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

    async Task ApplyClassicEqAsync()
    {
        // Calls made while an apply is running only set eqPending; the finally block then queues
        // one more apply.
        if (eqBusy) { eqPending = true; return; }
        eqBusy = true; eqPending = false;
        try
        {
            // Whether EQ is wanted depends on the user's switch, while native below also needs the
            // classic view to be visible; neither applies while casting.
            bool nativeWanted = !authScreenActive && eqWanted && currentSkin.Id == "retro" &&
                (castBridge == null || !castBridge.Connected);
            ClassicView.EqOn.IsEnabled = castBridge?.Connected != true;
            if (Player.CoreWebView2 == null) { ClassicView.EqStatus.Text = "Start local playback for EQ"; return; }
            // The script is read from disk once and reused afterwards.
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
            // While casting, the status always says EQ is unavailable; otherwise it shows the
            // script's reported reason, or a fallback when there is none.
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
