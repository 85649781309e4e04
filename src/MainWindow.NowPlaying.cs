/*
 * Drives the now-playing area and the controls tied to it. RenderNowPlaying takes the latest
 * PlaybackSnapshot, or null, and refreshes the title, output label, cast device panel, timeline,
 * seek slider and live controls, recording playback history as it goes. When a drag or keyboard
 * seek starts, the handlers capture the target item and engine; the seek then commits on drag
 * completion or after a debounce, and is dropped if playback moved elsewhere in between. Cast
 * actions compare playbackTransitions.Revision before and after each await so that a superseded
 * result is never rendered. The classic console mirrors the main controls through bindings, skins
 * load from and save to appearance.json, and previous playback points are restored on a cast
 * receiver or on the local page.
 */
using System.IO;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace FendeVio;

public partial class MainWindow : Window
{
    /// <summary>
    /// Visibility-level parts are set before the null or empty-title exit, so they stay current
    /// when there is no title. These are the output label, cast badge, timeline, Go Live, playlist
    /// button and section navigation. Only the title, details and seek values need a real item.
    /// </summary>
    private void RenderNowPlaying(PlaybackSnapshot? media)
    {
        // Stored first because ShowLiveTimes, the seek handlers and CommitSeekAsync read nowMedia
        // rather than taking the snapshot as a parameter.
        nowMedia = media;
        ObservePlaybackHistory(media);
        RenderTrackIdentity(media);
        // Casting follows the bridge's connection state, not the snapshot; a null bridge counts as
        // not casting.
        bool casting = castBridge?.Connected ?? false;
        // The details line is hidden in windows under 700 high and while casting, when the device
        // panel is shown instead.
        NowDetails.Visibility = Height < 700 || casting ? Visibility.Collapsed : Visibility.Visible;
        NowOutputLabel.Text = casting ? "Casting to " + castBridge!.Receiver : "This PC";
        NowOutputLabel.ToolTip = NowOutputLabel.Text;
        NowCastBadge.Visibility = casting ? Visibility.Visible : Visibility.Collapsed;
        NowDevicePanel.Visibility = casting ? Visibility.Visible : Visibility.Collapsed;
        if (casting)
        {
            string model = castBridge!.ReceiverModel;
            var illustration = CastDeviceArtwork.Resolve(model);
            NowDeviceImage.Source = CastDeviceArtwork.ImageFor(model);
            // When the receiver reports the placeholder model text, the illustration's type name
            // is shown in its place.
            NowDeviceModel.Text = model == "Model not provided" ? illustration.Type : model;
            NowDevicePanel.ToolTip = illustration.Type + " · " + NowDeviceModel.Text;
        }
        // The ruler appears only for recorded items with a positive duration; the next line zeroes
        // its Duration under the same condition.
        TimelineRuler.Visibility = media != null && !media.Live && media.Duration > 0
            ? Visibility.Visible : Visibility.Collapsed;
        TimelineRuler.Duration = media is { Live: false, Duration: > 0 } ? media.Duration : 0;
        // The equaliser is re-applied through the debounce when the user turned it on or the retro
        // skin is active.
        if (eqWanted || currentSkin.Id == "retro") QueueClassicEq();
        RenderLiveShows(media);
        GoLiveButton.Visibility = media?.Live == true && castBridge?.Connected == true ? Visibility.Visible : Visibility.Collapsed;
        // Go Live needs no pending live action and a receiver session id above zero, and it must
        // be behind the edge. A missing timestamp, paused playback, or a lag beyond
        // LiveEdgeToleranceSeconds counts as behind. With a tolerance of T, an edge of 1000 and a
        // timestamp of 1000−T−1 enables the button; a timestamp of 1000 while playing disables it.
        GoLiveButton.IsEnabled = !liveActionBusy && media?.Live == true && castBridge?.Media?.SessionId > 0 &&
            (media.LiveTimestamp <= 0 || !media.Playing || media.LiveEdgeTimestamp - media.LiveTimestamp > NativeCastBridge.LiveEdgeToleranceSeconds);
        UpdatePlaylistButton();
        RenderSectionNavigation();
        // Without a title there is nothing to seek: the slider is disabled, and the title and
        // details keep their previous text.
        if (media == null || string.IsNullOrWhiteSpace(media.Title))
        {
            SeekSlider.IsEnabled = false;
            return;
        }
        // The library episode is matched by entity id when the snapshot has one; the URL must end
        // in "/" plus that id, ignoring case. Otherwise the title is matched, and the first match
        // wins.
        Episode? match = listening.Episodes.Values.FirstOrDefault(e =>
            media.EntityId.Length > 0 ? e.Url.EndsWith("/" + media.EntityId, StringComparison.OrdinalIgnoreCase)
            : e.Title.Equals(media.Title, StringComparison.OrdinalIgnoreCase));
        NowTitle.Text = media.Title;
        NowTitle.ToolTip = NowTitle.Text;
        // The matched episode's ShowLine is preferred. Otherwise artist and album are joined with
        // " · ", skipping blanks and duplicates, so an artist equal to the album appears once.
        NowDetails.Text = (castBridge?.Connected == true ? "Casting to " + castBridge.Receiver + " · " : "")
            + (match?.ShowLine ?? string.Join(" · ", new[] { media.Artist, media.Album }.Where(s => !string.IsNullOrWhiteSpace(s)).Distinct()));
        NowDetails.ToolTip = NowDetails.Text;
        // IsFinite guards against NaN or infinite values in the snapshot. canSeek also needs
        // SeekEnd strictly above SeekStart.
        bool hasDuration = double.IsFinite(media.Duration) && media.Duration > 0 && double.IsFinite(media.Position);
        bool canSeek = hasDuration && media.CanSeek && double.IsFinite(media.SeekStart)
            && double.IsFinite(media.SeekEnd) && media.SeekEnd > media.SeekStart;
        SeekSlider.IsEnabled = canSeek;
        // While the user drags or a debounced seek is pending, snapshots must not move the thumb,
        // or the chosen value would be overwritten before it is committed.
        if (!draggingSeek && !seekDebounce.IsEnabled)
        {
            // updatingSeek makes SeekSliderChanged ignore the value changes raised by these
            // programmatic assignments.
            updatingSeek = true;
            SeekSlider.Minimum = canSeek ? Math.Max(0, media.SeekStart) : 0;
            // A recorded item with a duration uses that duration as the maximum. Otherwise the
            // seekable end is used when seeking works, and otherwise at least 1 so the range is
            // never empty. A seekable live item with SeekStart 0 and SeekEnd 3600 gives 0..3600;
            // an unseekable live item with a NaN duration gives 0..1.
            SeekSlider.Maximum = !media.Live && hasDuration ? media.Duration
                : canSeek ? media.SeekEnd : Math.Max(1, hasDuration ? media.Duration : 1);
            // Clamping keeps an out-of-range position, or NaN treated as 0, inside the range just
            // set.
            SeekSlider.Value = Math.Clamp(double.IsFinite(media.Position) ? media.Position : 0, SeekSlider.Minimum, SeekSlider.Maximum);
            updatingSeek = false;
            ShowSeekTimes(media.Position, media.Duration);
            // For live items, ShowLiveTimes immediately replaces the elapsed and remaining text
            // from ShowSeekTimes with wall-clock time and the distance behind the edge.
            if (media.Live) ShowLiveTimes(media.LiveTimestamp);
        }
        // Only recorded items reset these tooltips; ShowLiveTimes sets its own for live items.
        if (!media.Live)
        {
            ElapsedTime.ToolTip = "Elapsed time";
            RemainingTime.ToolTip = "Remaining time";
        }
        // Live items get no automatic value tooltip, since the raw slider value is an offset into
        // the live window rather than a time.
        SeekSlider.AutoToolTipPlacement = media.Live ? System.Windows.Controls.Primitives.AutoToolTipPlacement.None
            : System.Windows.Controls.Primitives.AutoToolTipPlacement.TopLeft;
        SeekSlider.ToolTip = canSeek
            ? (media.Live ? "Seek within the receiver's available live buffer. Arrow keys: 5 seconds; Page Up/Down: 30 seconds."
                : "Seek through this episode. Arrow keys: 5 seconds; Page Up/Down: 30 seconds.")
            : "Seeking is unavailable for this item.";
        System.Windows.Automation.AutomationProperties.SetName(SeekSlider,
            media.Live ? "Live broadcast time" : "Episode playback position");
    }
    /// <summary>
    /// The timestamp is a Unix time in seconds. behind is the gap to nowMedia's live edge and is
    /// never negative. An edge of 10000 and a timestamp of 9880 gives 120, shown as "−" plus
    /// Clock(120) once 120 exceeds LiveEdgeToleranceSeconds.
    /// </summary>
    private void ShowLiveTimes(double timestamp)
    {
        double behind = Math.Max(0, (nowMedia?.LiveEdgeTimestamp ?? 0) - timestamp);
        // Only positive timestamps below the bound are converted, rounded to milliseconds, into
        // local time; other values fall back to LIVE or Paused.
        if (timestamp > 0 && timestamp < 253_402_300_799d)
        {
            var dt = DateTimeOffset.FromUnixTimeMilliseconds((long)Math.Round(timestamp * 1000)).ToLocalTime();
            ElapsedTime.Text = dt.ToString("h:mm tt");
            ElapsedTime.ToolTip = dt.ToString("ddd MMM d, h:mm:ss tt zzz");
        }
        else ElapsedTime.Text = nowMedia?.Playing == true ? "LIVE" : "Paused";
        RemainingTime.Text = behind > NativeCastBridge.LiveEdgeToleranceSeconds ? "−" + Clock(behind) : nowMedia?.Playing == true ? "LIVE" : "Paused";
        RemainingTime.ToolTip = behind > NativeCastBridge.LiveEdgeToleranceSeconds ? Clock(behind) + " behind live" : "At the live edge";
    }
    /// <summary>
    /// Elapsed is the position floored at zero, and NaN shows 0:00. Remaining is duration minus
    /// position: a position of 90 in 600 gives "−" plus Clock(510). An unknown or zero duration
    /// shows a dash.
    /// </summary>
    private void ShowSeekTimes(double position, double duration)
    {
        ElapsedTime.Text = double.IsFinite(position) ? Clock(Math.Max(0, position)) : "0:00";
        RemainingTime.Text = double.IsFinite(duration) && duration > 0
            ? "−" + Clock(Math.Max(0, duration - position))
            : "—";
    }
    /// <summary>
    /// Records what the pending seek refers to: title, engine, live window start and entity.
    /// CommitSeekAsync uses this to reject a seek whose item or engine changed, and live seeks use
    /// the window start as it was when the user began.
    /// </summary>
    private void CaptureSeekTarget()
    {
        seekEpisodeTitle = nowMedia?.Title ?? "";
        seekEngine = castBridge?.Connected == true ? "cast" : "local";
        seekWindowStart = nowMedia?.WindowStartTimestamp ?? 0;
        seekEntity = nowMedia?.EntityId ?? "";
    }
    /// <summary>
    /// Every value change previews at once: the times and the section navigation update. Live
    /// previews add the value to the captured window start while a seek is pending, and to the
    /// current window start otherwise.
    /// </summary>
    private void SeekSliderChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        if (updatingSeek || nowMedia == null || !SeekSlider.IsEnabled) return;
        ShowSeekTimes(SeekSlider.Value, nowMedia.Duration);
        if (!nowMedia.Live) RenderSectionNavigation(SeekSlider.Value);
        if (nowMedia.Live)
            ShowLiveTimes((draggingSeek || seekDebounce.IsEnabled ? seekWindowStart : nowMedia.WindowStartTimestamp) + SeekSlider.Value);
        // During a drag the commit waits for SeekDragCompleted. Keyboard or click changes restart
        // the debounce, so a burst of arrow presses becomes one seek.
        if (draggingSeek) return;
        // The target is captured only on the first change of a burst, so later changes keep the
        // original reference.
        if (!seekDebounce.IsEnabled) CaptureSeekTarget();
        seekDebounce.Stop();
        seekDebounce.Start();
    }
    /// <summary>
    /// Stopping the debounce keeps a pending keyboard seek from firing mid-drag, and the target is
    /// then recaptured for the drag.
    /// </summary>
    private void SeekDragStarted(object sender, System.Windows.Controls.Primitives.DragStartedEventArgs e)
    {
        seekDebounce.Stop();
        draggingSeek = true;
        CaptureSeekTarget();
    }
    /// <summary>
    /// A cancelled drag re-renders from nowMedia, which puts the thumb back at the real position.
    /// </summary>
    private async void SeekDragCompleted(object sender, System.Windows.Controls.Primitives.DragCompletedEventArgs e)
    {
        draggingSeek = false;
        if (!e.Canceled) await CommitSeekAsync();
        else RenderNowPlaying(nowMedia);
    }
    /// <summary>
    /// This is the shared commit for drags and the debounce. The seek is dropped, and the UI
    /// re-rendered from the current snapshot, in several cases: a transition is busy, the slider is
    /// disabled, or the entity or engine differs from the captured target. When no entity id was
    /// captured, the title must also still match.
    /// </summary>
    private async Task CommitSeekAsync()
    {
        if (playbackTransitions.Busy || nowMedia == null || !SeekSlider.IsEnabled ||
            (seekEntity.Length == 0 && nowMedia.Title != seekEpisodeTitle) ||
            nowMedia.EntityId != seekEntity ||
            seekEngine != (castBridge?.Connected == true ? "cast" : "local"))
        { RenderNowPlaying(nowMedia); return; }
        resumeAfterStart = null;
        // A live cast seek sends an absolute timestamp: the captured window start plus the slider
        // offset. A start of 1700000000 and a slider value of 300 targets 1700000300. Every other
        // case goes through SeekAsync with the captured title.
        if (nowMedia.Live && castBridge?.Connected == true)
        {
            var revision = playbackTransitions.Revision;
            try
            {
                await castBridge.SeekLiveAsync(seekWindowStart + SeekSlider.Value, seekEntity, playbackTransitions.CurrentToken);
                // A changed revision means another transition happened during the await, so the
                // stale result is neither rendered nor reported.
                if (revision != playbackTransitions.Revision) return;
                RenderCastNowPlaying();
                Status.Text = "Live playback position updated.";
            }
            catch (OperationCanceledException) { }
            catch (InvalidOperationException outOfWindow)
            {
                // This exception's own message is shown as the status, but only when no newer
                // transition has started.
                if (revision == playbackTransitions.Revision)
                {
                    Status.Text = outOfWindow.Message;
                    RenderCastNowPlaying();
                }
            }
            catch
            {
                if (revision == playbackTransitions.Revision)
                {
                    Status.Text = "Could not seek live playback. Open Cast to reconnect.";
                    RenderCastNowPlaying();
                }
            }
            return;
        }
        await SeekAsync(SeekSlider.Value, true, seekEpisodeTitle);
    }
    /// <summary>
    /// liveActionBusy blocks repeat clicks and also feeds GoLiveButton.IsEnabled in
    /// RenderNowPlaying. Clearing it in finally keeps the button from staying disabled after a
    /// failure, and RefreshCatalog runs whatever the outcome.
    /// </summary>
    private async void GoLiveClick(object sender, RoutedEventArgs e)
    {
        if (playbackTransitions.Busy || liveActionBusy || castBridge?.Connected != true) return;
        var revision = playbackTransitions.Revision;
        liveActionBusy = true;
        GoLiveButton.IsEnabled = false;
        try
        {
            await castBridge.GoLiveAsync(playbackTransitions.CurrentToken);
            if (revision != playbackTransitions.Revision) return;
            RenderCastNowPlaying();
            Status.Text = "You're live · " + castBridge.Receiver;
        }
        catch (OperationCanceledException) { }
        catch (InvalidOperationException invalid) { Status.Text = invalid.Message; }
        catch { Status.Text = "Could not return to live. Open Cast to reconnect."; }
        finally
        {
            liveActionBusy = false;
            await RefreshCatalog();
        }
    }
    /// <summary>
    /// The Up Next panel switches to the playing playlist only if that playlist still exists;
    /// otherwise the existing choice stays. The panel then shows the playing episode's row,
    /// selected and scrolled into view. updatingUpNext suppresses the selection handler while the
    /// combo box is set in code.
    /// </summary>
    private void CurrentPlaylistClick(object sender, RoutedEventArgs e)
    {
        string playing = listening.PlayingPlaylist;
        if (listening.Playlists.ContainsKey(playing)) listening.UpNextPlaylist = playing;
        updatingUpNext = true; UpNextPlaylist.SelectedItem = listening.UpNextPlaylist; updatingUpNext = false;
        SetUpNextVisible(true); RefreshUpNext();
        var row = UpNextList.Items.Cast<QueueRow>().FirstOrDefault(r => r.Key == listening.PlayingEpisode);
        if (row != null) { UpNextList.SelectedItem = row; UpNextList.ScrollIntoView(row); }
        UpNextList.Focus();
    }
    /// <summary>
    /// Acts only while a cast session is connected or connecting, recording a local selection as a
    /// cast intent. Footer playback without an id first asks the player for its current source, and
    /// stops with a status message if none is reported. The id is kept only if it parses as a Guid
    /// and its type is one of the three listed kinds; otherwise both are blank. While connecting,
    /// the intent is only recorded. Once connected, a no-op transition runs, and after 350 ms
    /// FollowLocalLiveChannelAsync continues.
    /// </summary>
    private async Task ObserveLocalPlaybackIntentAsync(string expectedId = "", string expectedType = "", bool footerPlayback = false)
    {
        if (castBridge?.Connected != true && !connectingCast) return;
        if (footerPlayback && expectedId.Length == 0)
        {
            var current = await GetCurrentNativeCastSourceAsync();
            if (current == null)
            {
                Status.Text = "The player did not identify this selection. Choose the channel or episode in the library to cast it.";
                return;
            }
            expectedId = current.Id;
            expectedType = current.Type;
        }
        // A new selection abandons any return to a previous point, so the Previous button is
        // refreshed.
        playbackHistory.CancelReturn();
        UpdatePreviousButton();
        Status.Text = "Sending playback selection to " + castBridge?.Receiver + "…";
        pendingSelection = null;
        localCastPlayIntent = true;
        localCastIntentAt = DateTimeOffset.UtcNow;
        localCastExpectedId = Guid.TryParse(expectedId, out _) && expectedType is "channel-linear" or "episode-audio" or "episode-podcast"
            ? expectedId : "";
        localCastExpectedType = localCastExpectedId.Length > 0 ? expectedType : "";
        if (connectingCast) return;
        var ticket = playbackTransitions.Begin();
        await playbackTransitions.RunAsync(ticket, (_) => Task.CompletedTask);
        await Task.Delay(350);
        await FollowLocalLiveChannelAsync();
    }
    /// <summary>
    /// A non-empty per-skin layout option overrides the skin's built-in layout.
    /// </summary>
    private string SkinLayout => currentSkinOptions.Layout.Length == 0
        ? currentSkin.Layout : currentSkinOptions.Layout;
    private string SkinPath => Path.Combine(dataFolder, "appearance.json");
    /// <summary>
    /// The classic player and workspace layout are set up before the saved skin is applied, because
    /// applying a skin configures both of them.
    /// </summary>
    private void InitializeAppearance()
    {
        InitializeClassicPlayer();
        InitializeWorkspaceLayout();
        skinPreferences = SkinPreferences.Load(SkinPath);
        ApplyAppearance(PlayerSkin.Find(skinPreferences.Selected), skinPreferences.Get(PlayerSkin.Find(skinPreferences.Selected)));
    }
    // The classic console mirrors the main controls; its equaliser and spectrum work on the page's audio through ClassicAudio.js.
    private void InitializeClassicPlayer()
    {
        var view = ClassicView;
        // The console buttons reuse the main window's handlers, so they behave exactly like the
        // main controls.
        view.Cast.Click += CastClick; view.Library.Click += (_, _) => OpenClassicLibrary(); view.Skins.Click += SkinsClick; view.Website.Click += WebsiteClick;
        view.Play.Click += PlayPauseClick; view.Back.Click += SeekBackClick; view.Forward.Click += SeekForwardClick;
        view.Live.Click += GoLiveClick; view.Current.Click += CurrentPlaylistClick;
        // With a recorded item's sections, Previous and Next move between sections; otherwise between items.
        view.Previous.Click += (s, e) => { if (SectionNavigation.Visibility == Visibility.Visible) PreviousSectionClick(s, e); else PreviousPlaybackClick(s, e); };
        view.Next.Click += (s, e) => { if (SectionNavigation.Visibility == Visibility.Visible) NextSectionClick(s, e); else OpenNextClick(s, e); };
        view.Add.Click += AddSelectedUpNextClick; view.Up.Click += QueueMoveUpClick; view.Down.Click += QueueMoveDownClick;
        // Remove acts on the Up Next selection and does nothing when no row is selected.
        view.Remove.Click += (_, _) => { if (UpNextList.SelectedItem is QueueRow row) RemoveQueueItem(UpNextName, row.Key); };
        view.Lists.Click += (_, _) => view.Playlist.IsDropDownOpen = true;
        // eqWanted is also checked by RenderNowPlaying, and the caption shows a check mark while
        // the equaliser is on.
        view.EqOn.Click += (_, _) => { eqWanted = !eqWanted; view.EqOn.Content = eqWanted ? "On ✓" : "On"; QueueClassicEq(); };
        // Each zeroed slider raises ValueChanged, and the debounce folds all those changes into
        // one equaliser update.
        view.EqFlat.Click += (_, _) => { foreach (var band in eqBands) band.Value = 0; view.Preamp.Value = 0; };
        // The LED displays follow the main window's text controls, so they change whenever
        // RenderNowPlaying, ShowSeekTimes or ShowLiveTimes update those controls.
        Bind(view.Track, ClassicLedText.TextProperty, NowTitle, "Text");
        // ClassicSectionDetails merges the current section text with the details line into one LED
        // line.
        System.Windows.Data.BindingOperations.SetBinding(view.Details, ClassicLedText.TextProperty, new System.Windows.Data.MultiBinding
        {
            Converter = new ClassicSectionDetails(),
            Bindings = { new System.Windows.Data.Binding("Text") { Source = NowSection }, new System.Windows.Data.Binding("Text") { Source = NowDetails } }
        });
        Bind(view.Clock, TextBlock.TextProperty, ElapsedTime, "Text");
        Bind(view.Remaining, TextBlock.TextProperty, RemainingTime, "Text");
        Bind(view.Connection, TextBlock.TextProperty, NowOutputLabel, "Text");
        Bind(view.Summary, TextBlock.TextProperty, QueueSummary, "Text");
        Bind(view.Seek, System.Windows.Controls.Primitives.RangeBase.MinimumProperty, SeekSlider, "Minimum");
        Bind(view.Seek, System.Windows.Controls.Primitives.RangeBase.MaximumProperty, SeekSlider, "Maximum");
        Bind(view.Seek, IsEnabledProperty, SeekSlider, "IsEnabled");
        // Value is two-way, so moving the console's seek bar changes SeekSlider.Value. That change
        // goes through the debounce path of SeekSliderChanged, because only the main slider's drag
        // events set draggingSeek.
        Bind(view.Seek, System.Windows.Controls.Primitives.RangeBase.ValueProperty, SeekSlider, "Value", System.Windows.Data.BindingMode.TwoWay);
        System.Windows.Data.BindingOperations.SetBinding(view.Play, ContentControl.ContentProperty,
            new System.Windows.Data.Binding("Content") { Source = PlayPauseButton, Converter = new ClassicTransport() });
        Bind(view.Playlist, ItemsControl.ItemsSourceProperty, UpNextPlaylist, "ItemsSource");
        // Two-way, so picking a playlist on the console changes the main Up Next selection.
        Bind(view.Playlist, System.Windows.Controls.Primitives.Selector.SelectedItemProperty, UpNextPlaylist, "SelectedItem", System.Windows.Data.BindingMode.TwoWay);
        // The preamp and the ten bands all span −12 to +12, and every change queues one debounced
        // equaliser update.
        view.Preamp.Minimum = -12; view.Preamp.Maximum = 12;
        view.Preamp.ValueChanged += (_, _) => QueueClassicEq();
        for (int i = 0; i < 10; i++)
        {
            var band = new Slider { Orientation = Orientation.Vertical, Minimum = -12, Maximum = 12, Height = 76, Margin = new Thickness(4, 0, 4, 0) };
            band.ValueChanged += (_, _) => QueueClassicEq();
            eqBands.Add(band);
            view.EqBands.Children.Add(band);
        }
        // The timer stops itself first, so each queued burst applies exactly once.
        eqDebounce.Tick += async (_, _) => { eqDebounce.Stop(); await ApplyClassicEqAsync(); };
        // Polls the page for a spectrum frame. spectrumBusy prevents overlapping calls when an
        // evaluation outlasts the interval. spectrumApplyAt backs polling off: one second when no
        // frame is available, two after a script, timeout, key or COM failure. With no WebView
        // core there is nothing to poll.
        spectrumTimer.Tick += async (_, _) =>
        {
            if (spectrumBusy || DateTimeOffset.UtcNow < spectrumApplyAt || Player.CoreWebView2 is null) return;
            spectrumBusy = true;
            try
            {
                var frame = await EvaluatePlaybackAsync("window.__airwaveEqualizer?.frame()??null");
                // A frame counts only if it is a JSON object whose available flag is true. Then
                // levels and rms are read; otherwise the display is cleared and a reason is shown.
                bool available = frame.ValueKind == JsonValueKind.Object && frame.GetProperty("available").GetBoolean();
                view.Spectrum.SetFrame(available ? frame.GetProperty("levels").EnumerateArray().Select(level => level.GetDouble()).ToArray() : [],
                    available ? frame.GetProperty("rms").GetDouble() : 0, available);
                view.SpectrumStatus.Text = available ? "" : castBridge?.Connected == true ? "Spectrum unavailable while casting" : "Play on this PC for the spectrum";
                if (!available) spectrumApplyAt = DateTimeOffset.UtcNow.AddSeconds(1);
            }
            catch (Exception ex) when (ex is InvalidOperationException or TimeoutException or KeyNotFoundException or System.Runtime.InteropServices.COMException)
            { spectrumApplyAt = DateTimeOffset.UtcNow.AddSeconds(2); }
            finally { spectrumBusy = false; }
        };
        // Spectrum polling and equaliser work run only while the console is visible; hiding it
        // stops both timers and blanks the display.
        view.IsVisibleChanged += (_, _) =>
        {
            if (view.IsVisible) { spectrumTimer.Start(); QueueClassicEq(); return; }
            spectrumTimer.Stop(); eqDebounce.Stop();
            view.Spectrum.SetFrame([], 0, false);
        };
    }
    /// <summary>
    /// Restarting the debounce means rapid slider movement leads to a single ApplyClassicEqAsync
    /// call after the interval.
    /// </summary>
    private void QueueClassicEq()
    {
        eqDebounce.Stop();
        eqDebounce.Start();
    }
    private async Task ReadClassicEqProbeAsync() => classicEqProbe = await EvaluatePlaybackAsync("window.__airwaveEqualizer?.status??null");
    /// <summary>
    /// Toggles between the console and the library. Showing the console closes the library and
    /// opens the drawer, hiding it does the reverse, and then the responsive layout is recomputed.
    /// </summary>
    private void ReturnClassicClick(object sender, RoutedEventArgs e)
    {
        bool show = ClassicView.Visibility != Visibility.Visible;
        classicLibraryOpen = !show;
        classicDrawerOpen = show;
        SetClassicPresentation(show);
        ConfigureResponsiveLayout();
    }
    /// <summary>
    /// Has an effect only while the console is showing: it switches to the library view.
    /// </summary>
    private void OpenClassicLibrary()
    {
        if (ClassicView.Visibility != Visibility.Visible) return;
        classicLibraryOpen = true;
        classicDrawerOpen = false;
        SetClassicPresentation(false);
    }
    /// <summary>
    /// The new dictionary is added before the old one is removed, so skin resources stay resolvable
    /// during the swap. activeSkinResources holds the dictionary to remove next time. The accent
    /// colour comes from the SkinAccent entry, which must be a SolidColorBrush.
    /// </summary>
    public void ApplyAppearance(PlayerSkin skin, SkinOptions options)
    {
        currentSkin = skin;
        currentSkinOptions = SkinPreferences.Sanitize(options);
        var resources = SkinResources.Build(skin, currentSkinOptions);
        Resources.MergedDictionaries.Add(resources);
        if (activeSkinResources != null) Resources.MergedDictionaries.Remove(activeSkinResources);
        activeSkinResources = resources;
        HeaderArtwork.Skin = skin;
        HeaderArtwork.Opacity = currentSkinOptions.Artwork;
        HeaderArtwork.AccentColor = ((System.Windows.Media.SolidColorBrush)resources["SkinAccent"]).Color;
        SkinEyebrow.Text = skin.Name.ToUpperInvariant();
        SkinHeader.Height = double.NaN;
        // The header's minimum height by layout is Lounge 140, Editorial 120, Focus and Console
        // 110, and 124 for any other layout.
        SkinHeader.MinHeight = SkinLayout == "Lounge" ? 140 : SkinLayout == "Editorial" ? 120 : SkinLayout == "Focus" ? 110 : SkinLayout == "Console" ? 110 : 124;
        ApplySidebarLayout();
        Sidebar.Padding = new Thickness(SkinLayout == "Console" ? 12 : 20);
        ConfigureSkinComposition();
        UpdateUpNextLayout();
    }
    /// <summary>
    /// Runs after ApplyAppearance's header and sidebar settings and replaces them: padding follows
    /// the window width, and header height follows the skin id. With portrait false, both portrait
    /// columns are zero width and the portrait surface is collapsed. Its column and margin still
    /// follow portraitLeft.
    /// </summary>
    private void ConfigureSkinComposition()
    {
        string id = currentSkin.Id;
        bool portrait = false;
        bool portraitLeft = id is "cohen" or "pop" or "glacier";
        double width = id == "stern" ? 310 : id == "cohen" ? 320 : id == "laura" ? 240 : id == "rap" ? 230 : id == "pop" ? 250 : id == "ember" ? 200 : 210;
        PortraitLeftColumn.Width = new GridLength(portrait && !portraitLeft ? width : 0);
        PortraitRightColumn.Width = new GridLength(portrait && portraitLeft ? width : 0);
        Grid.SetColumn(PortraitSurface, portraitLeft ? 2 : 0);
        PortraitSurface.Margin = portraitLeft ? new Thickness(16, 0, 0, 0) : new Thickness(0, 0, 16, 0);
        PortraitSurface.Visibility = portrait ? Visibility.Visible : Visibility.Collapsed;
        PortraitArtwork.Skin = currentSkin;
        PortraitArtwork.Opacity = currentSkinOptions.Artwork;
        PortraitTitle.Text = currentSkin.Name.Replace(" / ", "\n");
        ApplySidebarLayout();
        Sidebar.Padding = new Thickness(Width < 1040 ? 12 : 20);
        // Windows under 700 high get 100 for any skin. Otherwise sports is 196, country and aurora
        // 184, classical 164, news 150, and every other skin 160.
        SkinHeader.MinHeight = Height < 700 ? 100 : portrait ? 124 : id == "sports" ? 196 : id == "country" ? 184 : id == "classical" ? 164 : id == "aurora" ? 184 : id == "news" ? 150 : id == "alternative" ? 160 : 160;
        HeaderArtwork.Visibility = Visibility.Collapsed;
        SkinHeadline.Text = id == "retro" ? "AIRWAVE  [ STEREO ]"
            : id == "sports" ? "GAME DAY / NFL RADIO"
            : id == "news" ? "THE WIRE / NEWS DESK"
            : id == "aurora" ? "Your listening library"
            : id == "classical" ? "The listening room"
            : id == "country" ? "Out on the airwaves"
            : id == "alternative" ? "TURN IT UP."
            : "Your listening library";
        SkinHeadline.FontSize = id == "retro" ? 19 : (id == "sports" || id == "alternative") ? 32 : 26;
        PresentationGrid.MaxWidth = double.PositiveInfinity;
        PresentationGrid.HorizontalAlignment = HorizontalAlignment.Stretch;
        RetroReadout.Visibility = Visibility.Collapsed;
        SkinEyebrow.Text = id == "retro" ? "▰  AIRWAVE CLASSIC  ▰" : currentSkin.Name.ToUpperInvariant();
        ApplyWorkspaceLayout();
        // Leaving retro clears the library-open state, so a later switch back to retro starts in
        // the console. Retro shows the console unless its library was opened.
        if (id != "retro") classicLibraryOpen = false;
        SetClassicPresentation(id == "retro" && !classicLibraryOpen);
        ConfigureResponsiveLayout();
        QueueClassicEq();
    }
    /// <summary>
    /// The picker is modal. Each PreferencesChanged saves to appearance.json before adopting and
    /// applying the preferences, so the file and the live skin agree.
    /// </summary>
    private void SkinsClick(object sender, RoutedEventArgs e)
    {
        var picker = new SkinPickerWindow(skinPreferences) { Owner = this };
        picker.PreferencesChanged += preferences =>
        {
            preferences.Save(SkinPath);
            skinPreferences = preferences;
            var skin = PlayerSkin.Find(preferences.Selected);
            ApplyAppearance(skin, preferences.Get(skin));
            Status.Text = "Skin saved · " + skin.Name;
        };
        picker.ShowDialog();
    }
    /// <summary>
    /// Records a return point only for a snapshot with a Guid entity id and a title. The type is
    /// chosen in this order: channel-linear if live, then the library episode whose URL parses to
    /// the same id, then the bridge's type while casting, else episode-audio. Live points store the
    /// live timestamp, or the current Unix seconds when it is unknown; recorded points store 0. The
    /// button is refreshed either way.
    /// </summary>
    private void ObservePlaybackHistory(PlaybackSnapshot? media)
    {
        if (media != null && Guid.TryParse(media.EntityId, out _) && media.Title.Length > 0)
        {
            var known = listening.Episodes.Values.Select(e => CastEntity.Parse(e.Url)).FirstOrDefault(e => e?.Id == media.EntityId);
            var kind = media.Live ? "channel-linear"
                : known?.Type ?? (castBridge?.Connected == true ? castBridge.EntityType : "episode-audio");
            if (kind is "episode-audio" or "episode-podcast" or "channel-linear")
                playbackHistory.Observe(new PlaybackReturnPoint(
                    kind, media.EntityId, media.Title,
                    double.IsFinite(media.Position) ? Math.Max(0, media.Position) : 0,
                    media.Live ? media.LiveTimestamp > 0 ? media.LiveTimestamp : DateTimeOffset.UtcNow.ToUnixTimeSeconds() : 0,
                    listening.PlayingPlaylist));
        }
        UpdatePreviousButton();
    }
    /// <summary>
    /// Channel points are described as a buffer position; other points show Clock of the stored
    /// position.
    /// </summary>
    private void UpdatePreviousButton()
    {
        PreviousPlaybackButton.IsEnabled = playbackHistory.Previous != null && !playbackHistory.Returning;
        var point = playbackHistory.Previous;
        PreviousPlaybackButton.ToolTip = point != null
            ? "Return to " + point.Title + (point.Type == "channel-linear"
                ? " at your previous live-buffer position" : " at " + Clock(point.Position))
            : "Your previous channel or episode appears here after switching playback.";
    }
    /// <summary>
    /// Reopens the previous point together with its playlist and the point itself. Channel points
    /// open with the channel kind.
    /// </summary>
    private void PreviousPlaybackClick(object sender, RoutedEventArgs e)
    {
        var point = playbackHistory.Previous;
        if (point is null || playbackHistory.Returning) return;
        OpenEpisode(new Episode
        {
            Kind = point.Type == "channel-linear" ? "channel" : "",
            Title = point.Title,
            Url = point.Url
        }, point.Playlist, point, 0);
    }
    /// <summary>
    /// Waits up to 12 refreshes, 250 ms apart, for the receiver to report seekable media. It then
    /// seeks to the stored timestamp clamped into the current window. A stored 1000 with a window
    /// of 1200..4800 seeks to 1200, and since 1200 &gt; 1005 the message says the closest position
    /// was used. No timestamp or no bridge returns an empty message.
    /// </summary>
    private async Task<string> RestorePreviousLiveCastAsync(PlaybackReturnPoint point, CancellationToken token)
    {
        if (point.LiveTimestamp <= 0 || castBridge == null) return "";
        for (int i = 0; i < 12 && castBridge.Media?.CanSeek != true; i++)
        {
            await Task.Delay(250, token);
            await castBridge.RefreshSessionAsync();
        }
        var media = castBridge.Media;
        if (media is null || !media.Live || !media.CanSeek) return "Returned to the live channel; its earlier audio is unavailable.";
        double target = Math.Clamp(point.LiveTimestamp, media.WindowStartTimestamp, media.WindowEndTimestamp);
        await castBridge.SeekLiveAsync(target, point.Id, token);
        return target > point.LiveTimestamp + 5
            ? "Returned to the closest position still in the live buffer." : "Returned to your previous listening position.";
    }
    /// <summary>
    /// Restores the point in the page's player. Channel points seek relative to the player's
    /// current time: stored minus current live timestamp. A stored 900 against a current 1000 gives
    /// currentTime−100; episodes use the absolute position. The script picks a playing element,
    /// else one with enough data. It clamps the target into each seekable range, keeps the nearest
    /// result, and returns true only when it seeked.
    /// </summary>
    private async Task<string> RestorePreviousLocalAsync(PlaybackReturnPoint point, CancellationToken token)
    {
        var current = await GetCurrentNativeCastSourceAsync();
        token.ThrowIfCancellationRequested();
        // The player is on another item or has none yet, so nothing is seeked.
        if (current?.Id != point.Id) return "The previous item is loading; resume it using the player controls.";
        if (point.Type == "channel-linear" && (current.LiveTimestamp <= 0 || point.LiveTimestamp <= 0))
            return "Returned to the live channel; its earlier audio is unavailable.";
        // JSON serialisation writes the number in an invariant, script-ready form.
        string desired = JsonSerializer.Serialize(point.Type == "channel-linear"
            ? point.LiveTimestamp - current.LiveTimestamp : point.Position);
        string script = "(()=>{const m=[...document.querySelectorAll('audio,video')].find(m=>!m.paused)||"
            + "[...document.querySelectorAll('audio,video')].find(m=>m.readyState>=2);"
            + "if(!m||!m.seekable.length)return false;"
            + "const desired=" + (point.Type == "channel-linear" ? "m.currentTime+" : "") + desired + ";let target=null;"
            + "for(let i=0;i<m.seekable.length;i++){const clamped=Math.max(m.seekable.start(i),Math.min(m.seekable.end(i),desired));"
            + "if(target===null||Math.abs(clamped-desired)<Math.abs(target-desired))target=clamped;}"
            + "m.currentTime=target;return true;})()";
        var result = await EvaluatePlaybackAsync(script);
        token.ThrowIfCancellationRequested();
        return result.ValueKind == JsonValueKind.True
            ? "Returned to the closest available listening position."
            : "Returned to the previous item; its earlier audio is unavailable.";
    }
    /// <summary>
    /// Remembers and selects the row under the right click so the context menu acts on it; a click
    /// off any row leaves null.
    /// </summary>
    void QueueRightButtonDown(object sender, MouseButtonEventArgs e)
    {
        var item = ItemsControl.ContainerFromElement(UpNextList, e.OriginalSource as DependencyObject) as ListBoxItem;
        rightClickedQueueRow = item?.DataContext as QueueRow;
        rightClickedQueuePlaylist = UpNextName;
        if (rightClickedQueueRow != null) UpNextList.SelectedItem = rightClickedQueueRow;
    }
    /// <summary>
    /// Handled is always set, so the default menu never opens and a freshly built menu is opened in
    /// code. CursorLeft below zero means the menu was opened from the keyboard. Then the selected
    /// row is used and the menu is centred; a mouse open uses the right-clicked row at the pointer.
    /// Any open queue or episode menu closes first.
    /// </summary>
    private void QueueContextMenuOpening(object sender, ContextMenuEventArgs e)
    {
        e.Handled = true;
        if (!libraryReady) return;
        var source = e.CursorLeft < 0 ? UpNextList.SelectedItem as QueueRow : rightClickedQueueRow;
        var playlist = e.CursorLeft < 0 ? UpNextName : rightClickedQueuePlaylist;
        if (source is null) return;
        queueMenu?.SetCurrentValue(ContextMenu.IsOpenProperty, false);
        episodeMenu?.SetCurrentValue(ContextMenu.IsOpenProperty, false);
        queueMenu = CreateQueueMenu(source, playlist);
        queueMenu.PlacementTarget = UpNextList;
        queueMenu.Placement = e.CursorLeft < 0 ? System.Windows.Controls.Primitives.PlacementMode.Center
            : System.Windows.Controls.Primitives.PlacementMode.MousePoint;
        queueMenu.IsOpen = true;
    }
    /// <summary>
    /// An unknown playlist name gives false instead of throwing.
    /// </summary>
    bool QueueContains(string playlist, string key)
        => listening.Playlists.TryGetValue(playlist, out var keys) && keys.Contains(key);
}
