/*
 * Runs one named command from a JSON request against the main window and returns a JSON-ready
 * anonymous object. The request's "command" string is compared against each literal in turn; the
 * literals are all distinct, so at most one branch acts. Many branches run only when
 * App.IsTestProfile is set. A handful of branches return their own small result. Every other
 * request, including unknown commands and commands whose arguments fail to parse, falls through to
 * one large status snapshot of playback, library, queue, cast, equalizer and layout state.
 * Commands mostly act by raising the same routed events or calling the same click handlers the UI
 * uses.
 */
using System.Globalization;
using System.IO;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Controls.Primitives;

namespace FendeVio;

public partial class MainWindow : Window
{
    /// <summary>
    /// Each argument is read fresh from the request, so a missing or misspelled argument makes its
    /// branch skip quietly rather than throw. The method only starts async work; it never waits for
    /// any of it.
    /// </summary>
    private object RunIntegrationCommand(JsonElement request)
    {
        // Reads a string property from the request. It returns "" when the property is missing, is
        // not a JSON string, or holds null, so callers never see null. A numeric argument such as
        // {"index": 2} reads as "", and its int.TryParse then fails.
        string Arg(string name) => request.TryGetProperty(name, out JsonElement value) &&
                                   value.ValueKind == JsonValueKind.String ? value.GetString() ?? "" : "";
        // The "url" argument must parse as a Guid. That id and the "page" argument are handed to
        // FindEpisode. An unparsable id gives null, so the row commands below skip without calling
        // FindEpisode.
        Episode? EpisodeArg() => Guid.TryParse(Arg("url"), out Guid id)
            ? FindEpisode(id, Arg("page"))
            : null;
        string command = Arg("command");
        // The `?.` makes this a no-op when no cast picker window is open.
        if (command == "closeCastPicker" && App.IsTestProfile)
            castWindow?.Close();
        if (command == "quickTuneAudit" && App.IsTestProfile)
        {
            // First() throws if no category carries the quick-tune id. An exception here is not
            // caught inside this method.
            LibraryCategory category = listening.Categories.First(candidate =>
                candidate.Id == ListeningCard.QuickTuneId);
            // Returns only the string headers of MenuItem entries. Non-MenuItem entries are
            // dropped by OfType, and a non-string header becomes null in the array.
            return new
            {
                commands = CategoryBrowseItem(category).Items.OfType<MenuItem>()
                    .Select(menu => menu.Header as string).ToArray()
            };
        }
        if (command == "watchHeadings" && App.IsTestProfile)
            observedHeadings.Clear();
        // Only the exact text "true" scrolls up. Any other value, including "True", scrolls down.
        if (command == "deviceWheel" && App.IsTestProfile)
            castWindow?.TestWheel(Arg("up") == "true");
        if (command == "categoryBack")
            CategoryBackButton.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
        if (command == "uiWheel" && App.IsTestProfile)
            (Arg("target") == "devices" ? null : EpisodeList)?.RaiseEvent(new MouseWheelEventArgs(
                Mouse.PrimaryDevice, Environment.TickCount, Arg("up") == "true" ? 120 : -120)
                { RoutedEvent = Mouse.PreviewMouseWheelEvent });
        if (command == "uiSkin" && App.IsTestProfile)
        {
            // The chosen skin is applied together with its saved per-skin preferences, so stored
            // options for that skin are kept.
            PlayerSkin skin = PlayerSkin.Find(Arg("id"));
            ApplyAppearance(skin, skinPreferences.Get(skin));
        }
        // The id must parse as a Guid, but the raw string is what goes into the alert. Start is
        // parsed with the current culture, unlike seekTo below.
        if (command == "autoTuneForTest" && App.IsTestProfile && Guid.TryParse(Arg("id"), out _) &&
            double.TryParse(Arg("start"), out double tuneStart))
            TuneListeningAlert(new ListeningAlert("test", "test", Arg("name"), "", Arg("id"), true, "music")
            { AiringStart = tuneStart });
        if (command == "compactForTest" && App.IsTestProfile)
            CompactClick(this, new RoutedEventArgs());
        if (command == "previous")
            PreviousPlaybackButton.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
        // The returned task is not awaited, so the status snapshot may be read before the click
        // finishes.
        if (command == "footerPlay" && App.IsTestProfile)
            ClickFooterPlayForTestAsync();
        if (command == "castOutput" && App.IsTestProfile)
            (Arg("target") == "device" ? (UIElement)NowDevicePanel : NowCastBadge).RaiseEvent(new MouseButtonEventArgs(
                Mouse.PrimaryDevice, Environment.TickCount, MouseButton.Left)
                { RoutedEvent = MouseLeftButtonUpEvent });
        if (command == "uiTrackBlank" && App.IsTestProfile)
        {
            // Renders a live snapshot that has a title but no track or artist. UpdateLayout then
            // forces measure and arrange, so ActualHeight reports the new text's size rather than
            // the previous layout pass.
            RenderTrackIdentity(new PlaybackSnapshot
            {
                Live = true,
                Title = "Talk station",
                DisplayTitle = "Talk station",
                EntityId = "test"
            });
            UpdateLayout();
            return new
            {
                trackText = NowSongName.Text,
                artistText = NowArtistName.Text,
                trackHeight = NowSongName.ActualHeight,
                artistHeight = NowArtistName.ActualHeight
            };
        }
        if (command == "uiNav" && App.IsTestProfile)
            (Arg("target") == "categories" ? CategoriesNav : AllChannelsNav)
                .RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
        if (command == "uiLayout" && App.IsTestProfile)
        {
            // A layout pass is forced first, so every width and height below reflects the current
            // size rather than a pending one.
            UpdateLayout();
            ScrollViewer? workspace = FindScrollViewer(ClassicView);
            bool visible = ClassicView.IsVisible;
            double viewWidth = ClassicView.ActualWidth;
            // These two stay null when FindScrollViewer finds no scroll viewer inside ClassicView.
            double? viewport = workspace?.ViewportWidth;
            double? extent = workspace?.ExtentWidth;
            double bodyWidth = ClassicView.ConsoleBody.ActualWidth;
            // The console body's own bounds are mapped into ClassicView coordinates. The width
            // therefore includes any render transform such as scaling; bodyWidth above does not.
            Rect bodyInWorkspace = ClassicView.ConsoleBody.TransformToAncestor(ClassicView)
                .TransformBounds(new Rect(ClassicView.ConsoleBody.RenderSize));
            double catalogWidth = bodyInWorkspace.Width;
            double cardH = EpisodeList.ActualHeight;
            // ContainerFromItem returns null for items that have no generated container, and
            // OfType drops those. With a virtualizing panel, this array can be shorter than Items.
            var itemHeights = EpisodeList.Items.Cast<object>().Select(EpisodeList.ItemContainerGenerator.ContainerFromItem)
                .OfType<ListBoxItem>().Select(item => item.ActualHeight).ToArray();
            bool categoryNav = CategoriesNav.IsVisible;
            bool channelsNav = AllChannelsNav.IsVisible;
            // LoadContent builds a fresh panel from the ItemsPanel template. The column count is
            // the template's setting, not that of the live panel. A non-UniformGrid panel reports
            // 1.
            int columns = EpisodeList.ItemsPanel.LoadContent() is UniformGrid grid ? grid.Columns : 1;
            return new
            {
                visible,
                viewWidth,
                viewport,
                extent,
                bodyWidth,
                catalogWidth,
                cardH,
                itemHeights,
                categoryNav,
                channelsNav,
                columns
            };
        }
        if (command == "uiSize" && App.IsTestProfile)
        {
            // Each dimension is set only when it parses. A request with just a width leaves the
            // height alone. Both use the current culture.
            if (double.TryParse(Arg("width"), out double requestedWidth)) Width = requestedWidth;
            if (double.TryParse(Arg("height"), out double requestedHeight)) Height = requestedHeight;
        }
        if (command == "openRow" && EpisodeArg() is { } rowEpisode)
            OpenEpisode(rowEpisode);
        if (command == "navigateForTest" && App.IsTestProfile &&
            FavoriteCatalog.IsPlayerUrl(Arg("url")))
            Navigate(Arg("url"));
        if (command == "playOnNowForTest")
            PlayOnNowForTestAsync();
        if (command == "addAlertRule" && App.IsTestProfile)
        {
            // Each added rule gets a fresh Guid as its id. The enabled flag and the last flag are
            // fixed to true, and auto-tune is on only for the text "true".
            Guid id = Guid.NewGuid();
            var rule = new ListeningAlertRule(id.ToString(), Arg("kind"), Arg("match"), true,
                Arg("autoTune") == "true", true);
            // A rule is saved only if AlertRules.Valid accepts it and no existing alert has the
            // same kind and the same match, compared without regard to case. Adding "Jazz" when
            // "jazz" exists does nothing.
            if (AlertRules.Valid(rule) && !listening.Alerts.Any(existing =>
                    existing.Kind == rule.Kind && existing.Match.Equals(
                        rule.Match, StringComparison.OrdinalIgnoreCase)))
            {
                listening.Alerts.Add(rule);
                // The library is written only when a rule was actually added.
                WriteLibrary();
            }
        }
        if (command == "pollAlerts")
            PollListeningAlertsAsync(true);
        if (command == "alertFeedProbe")
        {
            AlertFeedProbeAsync();
        }
        if (command == "categoryRow" && EpisodeArg() is { } categoryEpisode)
            ToggleCategory(categoryEpisode, Arg("category"));
        if (command == "categoryView")
            SetCategory(Arg("category"));
        if (command == "favoriteRow" && EpisodeArg() is { } favoriteEpisode)
            FavoriteRowClick(new Button { Tag = favoriteEpisode }, new RoutedEventArgs(ButtonBase.ClickEvent));
        if (command == "playlistRow" && EpisodeArg() is { } playlistEpisode)
            PlaylistRowClick(new Button { Tag = playlistEpisode }, new RoutedEventArgs(ButtonBase.ClickEvent));
        if (command == "libraryView")
            SetLibraryView(Arg("view"));
        if (command == "searchSirius")
        {
            // The text is placed in the search box first, because the click handler runs
            // synchronously when the event is raised.
            SearchBubbleInput.Text = Arg("text");
            SearchBubbleButton.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
        }
        if (command == "clearServiceSearch")
            ClearServiceSearchClick(this, new RoutedEventArgs());
        if (command == "nextSection")
            NextSection.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
        if (command == "previousSection")
            PreviousSection.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
        // Out-of-range or unparsable indexes are ignored rather than clamped.
        if (command == "section" && int.TryParse(Arg("index"), out int sectionIndex) &&
            sectionIndex >= 0 && sectionIndex < SectionPicker.Items.Count)
            SectionPicker.SelectedIndex = sectionIndex;
        if (command == "clearSearchForTest")
            EvaluatePlaybackAsync("(()=>{const input=document.querySelector('[data-qa=search-bar-input]');" +
                "if(!input)return;Object.getOwnPropertyDescriptor(HTMLInputElement.prototype,'value').set.call(input,'');" +
                "input.dispatchEvent(new Event('input',{bubbles:true}));})()", false);
        if (command == "clearHost")
            ClearHostClick(this, new RoutedEventArgs());
        if (command == "hostStationForTest")
            HostStationClick(this, new RoutedEventArgs());
        if (command == "sdkProbeForTest")
            ProbeSdkForTestAsync();
        // The index must lie within the live show picker's items, or the branch is skipped.
        if (command == "jumpLiveShow" && int.TryParse(Arg("index"), out int jumpShow) &&
            jumpShow >= 0 && jumpShow < LiveShowPicker.Items.Count)
        {
            // The flag is true only while the selection changes and is cleared before the restart
            // handler runs. Any handler that checks it can tell this programmatic change from a
            // user pick.
            updatingLiveShows = true;
            LiveShowPicker.SelectedIndex = jumpShow;
            updatingLiveShows = false;
            RestartLiveShowClick(this, new RoutedEventArgs());
        }
        if (command == "openHostForTest")
            OpenHostAsync(new Episode { Kind = "host", Title = Arg("name"), Url = Arg("url") });
        // The type must be one of three fixed path segments, and the id must be a Guid. The player
        // URL is built from both, with StartUrl as the source page.
        if (command == "playEntityForTest" && Guid.TryParse(Arg("id"), out Guid entityForTest) &&
            (Arg("type") is "episode-audio" or "episode-podcast" or "channel-linear"))
            OpenEpisode(new Episode { Url = $"https://www.siriusxm.com/player/{Arg("type")}/entity/{entityForTest}",
                Title = Arg("name"), SourcePage = StartUrl });
        if (command == "pageInfoForTest")
            ReadPageInfoForTestAsync();
        if (command == "searchPageForTest")
            Navigate("https://www.siriusxm.com/player/search");
        if (command == "authProbe")
            ReadAuthProbeForTestAsync();
        if (command == "mediaHealth")
            ReadMediaHealthForTestAsync();
        if (command == "nativeSource")
            ReadNativeSourceForTestAsync();
        if (command == "castLiveForTest")
            CastLiveForTestAsync(Arg("id"));
        if (command == "goLive")
            GoLiveClick(this, new RoutedEventArgs());
        if (command == "update")
            CheckUpdatesClick(this, new RoutedEventArgs());
        if (command == "playerSnapshot")
            CapturePlayerForTestAsync();
        // The id is reformatted from the parsed Guid, so only well-formed ids reach Navigate.
        if (command == "navigateLiveForTest" && Guid.TryParse(Arg("id"), out Guid channelForTest))
            Navigate($"https://www.siriusxm.com/player/channel-linear/entity/{channelForTest}");
        if (command == "navigateEpisodeForTest" && Guid.TryParse(Arg("id"), out Guid episodeForTest))
            Navigate($"https://www.siriusxm.com/player/episode-audio/entity/{episodeForTest}");
        if (command == "playPageForTest")
            EvaluatePlaybackAsync("(()=>{const buttons=[...document.querySelectorAll('main button')];" +
                "const b=buttons.find(b=>/^Play( |$)/i.test((b.getAttribute('aria-label')||b.textContent||'').trim()));" +
                "b?.click();return !!b;})()", true);
        if (command == "tuneEpisodeForTest")
            TuneEpisodeForTestAsync(Arg("id"));
        if (command == "tuneLiveForTest")
            TuneLiveForTestAsync(Arg("id"));
        if (command == "nativeCastProbe")
            RunNativeCastClientProbeAsync();
        if (command == "select")
            EpisodeList.SelectedItem = EpisodeList.Items.Cast<Episode>().FirstOrDefault(candidate =>
                candidate.Url == Arg("url"));
        if (command == "search")
            EpisodeSearch.Text = Arg("text");
        // Plays only what is currently selected, so the "select" command must run first.
        if (command == "play" && EpisodeList.SelectedItem is Episode selected)
            OpenEpisode(selected);
        // Looks the row up among the displayed Up Next rows by episode URL. Only rows currently in
        // UpNextList can be targeted.
        if (command == "queueContextOpen" && UpNextList.Items.Cast<QueueRow>()
            .FirstOrDefault(row => row.Episode.Url == Arg("url")) is { } queueRow)
        {
            // Any open menu is closed before the field is replaced, so two queue menus are never
            // tracked at once.
            queueMenu?.SetCurrentValue(ContextMenu.IsOpenProperty, false);
            queueMenu = CreateQueueMenu(queueRow, UpNextName);
            queueMenu.PlacementTarget = UpNextList;
            queueMenu.Placement = PlacementMode.MousePoint;
            // The menu is built and stored even when it is not shown, so queueContextAction and
            // the snapshot can still read its items.
            if (Arg("show") == "true") queueMenu.IsOpen = true;
        }
        if (command == "queueContextAction" && queueMenu is { } selectedQueueMenu)
        {
            // Actions map to fixed menu positions: play is item 0, top is item 1, remove is item
            // 3. An unknown action gives null and only closes the menu.
            MenuItem? action = Arg("action") switch
            {
                "play" => selectedQueueMenu.Items[0] as MenuItem,
                "top" => selectedQueueMenu.Items[1] as MenuItem,
                "remove" => selectedQueueMenu.Items[3] as MenuItem,
                _ => null
            };
            // Disabled items are not clicked. The menu is closed afterwards either way.
            if (action?.IsEnabled == true) action.RaiseEvent(new RoutedEventArgs(MenuItem.ClickEvent, action));
            selectedQueueMenu.IsOpen = false;
        }
        // The lookup covers every library episode by URL, not just the visible rows.
        if (command == "contextOpen" && listening.Episodes.Values.FirstOrDefault(candidate =>
            candidate.Url == Arg("url")) is { } menuEpisode)
        {
            // A failure while building or opening the menu returns the exception text instead of
            // the status snapshot. The previous menu has already been closed by then.
            try
            {
                episodeMenu?.SetCurrentValue(ContextMenu.IsOpenProperty, false);
                episodeMenu = CreateEpisodeMenu(menuEpisode);
                episodeMenu.PlacementTarget = EpisodeList;
                episodeMenu.Placement = PlacementMode.MousePoint;
                if (Arg("show") == "true") episodeMenu.IsOpen = true;
            }
            catch (Exception menuException)
            {
                return new { error = menuException.ToString() };
            }
        }
        if (command == "contextAction" && episodeMenu is { } selectedMenu)
        {
            // "add" looks inside item 1's submenu for the child whose header equals the "name"
            // argument, which is a playlist name. "next" is item 0 and "mark" is item 3.
            MenuItem? action = Arg("action") switch
            {
                "next" => selectedMenu.Items[0] as MenuItem,
                "add" => (selectedMenu.Items[1] as MenuItem)?.Items.OfType<MenuItem>()
                    .FirstOrDefault(item => item.Header as string == Arg("name")),
                "mark" => selectedMenu.Items[3] as MenuItem,
                _ => null
            };
            if (action?.IsEnabled == true) action.RaiseEvent(new RoutedEventArgs(MenuItem.ClickEvent, action));
            selectedMenu.IsOpen = false;
        }
        if (command == "queuePlaylist")
        {
            // Selects the playlist by its name string, then shows the Up Next panel.
            UpNextPlaylist.SelectedItem = Arg("name");
            SetUpNextVisible(true);
        }
        if (command == "queueSelect")
            UpNextList.SelectedItem = UpNextList.Items.Cast<QueueRow>()
                .FirstOrDefault(row => row.Episode.Url == Arg("url"));
        if (command == "queueAdd")
            AddSelectedUpNextClick(this, new RoutedEventArgs());
        // The index must parse and the URL must match a library episode. The index goes to
        // ReorderUpNext unchecked.
        if (command == "queueDrop" && int.TryParse(Arg("index"), out int drop) &&
            listening.Episodes.Values.FirstOrDefault(candidate => candidate.Url == Arg("url")) is { } dropped)
            ReorderUpNext(UpNextName, dropped.Url, drop);
        // Removes by the row's Key rather than by URL, acting on the current Up Next list.
        if (command == "queueRemove" && UpNextList.SelectedItem is QueueRow selectedQueueRow)
            RemoveQueueItem(UpNextName, selectedQueueRow.Key);
        // These move the Up Next selection by one row, up or down.
        if (command == "queueUp") MoveQueueSelection(-1);
        if (command == "queueDown") MoveQueueSelection(1);
        // Finishes whatever episode PlayingEpisode names. If it names no known episode, nothing
        // happens.
        if (command == "queueFinishTest" && App.IsTestProfile &&
            listening.Episodes.GetValueOrDefault(listening.PlayingEpisode) is { } finished)
            OnEpisodeFinished(finished);
        if (command == "currentPlaylist")
            CurrentPlaylistClick(this, new RoutedEventArgs());
        // Parsed with the invariant culture, so "90.5" works in any locale. The value is clamped
        // to the slider's range: with a maximum of 3600, a request for 9999 seeks to 3600. Nothing
        // happens while the slider is disabled.
        if (command == "seekTo" && double.TryParse(Arg("seconds"), NumberStyles.Float,
            CultureInfo.InvariantCulture, out double seconds) && SeekSlider.IsEnabled)
            SeekSlider.Value = Math.Clamp(seconds, SeekSlider.Minimum, SeekSlider.Maximum);
        if (command == "classic")
            ApplyAppearance(PlayerSkin.Find("retro"),
                new SkinOptions("", "", "", "Compact", 0.75));
        if (command == "eqProbe")
            ReadClassicEqProbeAsync();
        if (command == "classicClick")
            (Arg("action") switch
            {
                "play" => ClassicView.Play,
                "back" => ClassicView.Back,
                "forward" => ClassicView.Forward,
                "next" => ClassicView.Next,
                "live" => ClassicView.Live,
                _ => null
            })?.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
        if (command == "eqOn")
        {
            // The EQ button is clicked only when the wanted state differs from the request.
            // Sending "true" twice therefore does not switch it back off. The equalizer is
            // re-applied in either case.
            if (eqWanted != (Arg("value") == "true"))
                ClassicView.EqOn.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
            ApplyClassicEqAsync();
        }
        // The band index must lie within eqBands. The gain is parsed with the invariant culture
        // and clamped to ±12 dB, so "15" sets 12 and "-20" sets -12.
        if (command == "eqBand" && int.TryParse(Arg("index"), out int band) && band >= 0 &&
            band < eqBands.Count && double.TryParse(Arg("db"), NumberStyles.Float,
            CultureInfo.InvariantCulture, out double gain))
        {
            eqBands[band].Value = Math.Clamp(gain, -12, 12);
            ApplyClassicEqAsync();
        }
        if (command == "playPause")
            PlayPauseClick(this, new RoutedEventArgs());
        if (command == "seekBack")
            SeekBackClick(this, new RoutedEventArgs());
        if (command == "seekForward")
            SeekForwardClick(this, new RoutedEventArgs());
        if (command == "resume")
            ResumeClick(this, new RoutedEventArgs());
        if (command == "cast")
            CastClick(this, new RoutedEventArgs());
        if (command == "castPickerClick")
            castWindow?.TestDeviceClick(Arg("name"));
        if (command == "connectCast")
            ConnectNativeCastingAsync(Arg("name"));
        // Disconnects only when a cast bridge exists.
        if (command == "disconnectCast" && castBridge is not null)
            DisconnectCastAsync();
        // Unlike compactForTest above, this passes a new Button as the sender and is not limited
        // to the test profile.
        if (command == "compact")
            CompactClick(new Button(), new RoutedEventArgs());
        if (command == "library")
            Views.SelectedItem = LibraryTab;
        if (command == "player")
            Views.SelectedItem = PlayerTab;
        if (command == "playlist")
            PlaylistFilter.SelectedItem = Arg("name");
        if (command == "target")
            PlaylistTarget.SelectedItem = Arg("name");
        if (command == "add")
            AddPlaylistClick(this, new RoutedEventArgs());
        if (command == "createPlaylist")
        {
            NewPlaylistName.Text = Arg("name");
            CreatePlaylistClick(this, new RoutedEventArgs());
        }
        if (command == "armQueueTest" && App.IsTestProfile)
        {
            // Takes the first two episode-audio rows from the current list. With fewer than two,
            // nothing changes.
            var fixtures = EpisodeList.Items.Cast<Episode>()
                .Where(episode => episode.Url.Contains("/episode-audio/")).Take(2).ToList();
            if (fixtures.Count == 2)
            {
                // Overwrites, or creates, the "Queue integration" playlist with those two URLs,
                // makes it the playing playlist, and marks the first entry as playing. The
                // playlist choices are refreshed and the library is saved, so both pickers and
                // disk agree.
                listening.Playlists["Queue integration"] = fixtures.Select(episode => episode.Url).ToList();
                listening.PlayingPlaylist = "Queue integration";
                listening.PlayingEpisode = fixtures[0].Url;
                RefreshPlaylistChoices();
                WriteLibrary();
            }
        }
        if (command == "playNext") OpenNextClick(this, new RoutedEventArgs());
        if (command == "moveUp") MoveUpClick(this, new RoutedEventArgs());
        if (command == "moveDown") MoveDownClick(this, new RoutedEventArgs());
        if (command == "save") SaveEpisodeClick(this, new RoutedEventArgs());
        if (command == "mark") ListenedClick(this, new RoutedEventArgs());
        if (command == "close")
        {
            // Closing waits 300 ms on a dispatcher timer. This call therefore returns its status
            // before the window goes away.
            var timer = new System.Windows.Threading.DispatcherTimer
            { Interval = TimeSpan.FromMilliseconds(300) };
            timer.Tick += (_, _) =>
            {
                // The timer is stopped before Close, so it fires only once.
                timer.Stop();
                Close();
            };
            timer.Start();
        }
        if (command == "snapshot")
        {
            // Switches to the library tab and forces layout, so the bitmap shows that tab at its
            // final size.
            Views.SelectedItem = LibraryTab;
            UpdateLayout();
            // The window is rendered at 96 DPI in Pbgra32. Fractional window sizes are truncated
            // to whole pixels.
            var image = new RenderTargetBitmap((int)ActualWidth, (int)ActualHeight,
                96, 96, PixelFormats.Pbgra32);
            image.Render(this);
            var encoder = new PngBitmapEncoder();
            encoder.Frames.Add(BitmapFrame.Create(image));
            string directory = Path.Combine(dataFolder, "TestArtifacts");
            Directory.CreateDirectory(directory);
            // The file name uses UTC time to the second. Two snapshots within one second share a
            // name, and File.Create overwrites the earlier file.
            string path = Path.Combine(directory, $"library-{DateTime.UtcNow:yyyyMMdd-HHmmss}.png");
            using var stream = File.Create(path);
            encoder.Save(stream);
            return new { path, width = ActualWidth, height = ActualHeight };
        }
        // The default reply is the full state snapshot. Values are read at return time, so work
        // started above without awaiting may not be reflected yet.
        return new
        {
            previousReturn = playbackHistory.Previous,
            currentReturn = playbackHistory.Current,
            returning = playbackHistory.Returning,
            previousReady = PreviousPlaybackButton.IsEnabled,
            library = WorkspaceScroll.VerticalOffset,
            librarySpace = WorkspaceScroll.ScrollableHeight,
            footer = footerForTest,
            artwork = CachedArtwork.Store.Diagnostics,
            categoryBusy = categoryCatalogBusy,
            categoryComplete = categoryCatalogComplete,
            categoryAnchors = categoryCatalogAnchors.Count,
            categoryPending = categoryCatalogPending.Count,
            visibleChannels = CategoryEntries().Count(candidate => candidate.Kind == "channel"),
            headings = observedHeadings,
            deviceViewport = castWindow?.DiagnosticOffset,
            deviceRows = castWindow?.DiagnosticRows,
            trackStatus = trackMetadataStatus,
            track = liveTrack,
            sidebarVisible = Sidebar.IsVisible,
            sidebarWidth = SidebarColumn.ActualWidth,
            categoryBack = CategoryBackButton.IsVisible,
            episodeScroll = FindScrollViewer(EpisodeList)?.VerticalOffset,
            nowAlignment = NowTitle.TextAlignment.ToString(),
            deviceFont = NowDeviceModel.FontSize,
            station = CachedArtwork.GetUrl(NowChannelArtwork),
            faceVisible = NowChannelArtwork.Source is not null,
            stationFont = NowStationName.FontSize,
            trackFont = NowSongName.FontSize,
            artistFont = NowArtistName.FontSize,
            seekHeight = SeekSlider.ActualHeight,
            station_text = NowStationName.Text,
            song_text = NowSongName.Text,
            artist_text = NowArtistName.Text,
            catalogTitle = CatalogTitle.Text,
            catalogDescription = CatalogDescription.Text,
            catalogPending = catalogLoadPending,
            scopedPage = browsePageScoped,
            destination = browseDestination,
            nowPlaying = onNowForTest,
            alerts = listening.Alerts,
            airing = lastAlertMusic,
            sinks = castBridge?.Sinks.Select(sink => new { sink.Name, sink.Model }),
            coverage = alertCoverage,
            catalogComplete = alertCatalogComplete,
            alertChannels = alertChannels.Count,
            alertsBusy = alertBusy,
            recent = recentAlerts,
            nowOutput = NowOutputLabel.Text,
            deviceStatus = castBridge?.ReceiverModel,
            deviceVisible = NowDevicePanel.Visibility == Visibility.Visible,
            deviceImageVisible = NowDeviceImage.Source is not null,
            deviceName = NowDeviceModel.Text,
            castVisible = NowCastBadge.Visibility == Visibility.Visible,
            rulerDuration = TimelineRuler.Duration,
            rulerTicks = TimelineTicks.Build(TimelineRuler.Duration, TimelineRuler.ActualWidth),
            alertFeed = alertFeedProbe,
            active = activeCategoryId,
            categories = listening.Categories,
            assignments = listening.CategoryAssignments,
            view = libraryView,
            searchQuery = serviceSearchQuery,
            searchLoading = serviceSearchLoading,
            searchSubmitted = serviceSearchSubmitted,
            serviceHits = serviceSearchResults.Count,
            favorites = listening.Favorites,
            sections = currentSections,
            section = NowSection.Text,
            sectionVisible = SectionNavigation.Visibility == Visibility.Visible,
            previousSectionEnabled = PreviousSection.IsEnabled,
            nextSectionEnabled = NextSection.IsEnabled,
            auth = authProbeForTest,
            authState = signInGate.State,
            authVisible = authScreenActive,
            media = mediaHealthForTest,
            playerWidth = ClassicView.ActualWidth,
            rms = ClassicView.Spectrum.LastRms,
            spectrum = ClassicView.Spectrum.Available,
            nativePosition = nowMedia?.Position,
            bootstrap = localBootstrapCount,
            documents = documentNavigationCount,
            switches = viewSwitchCount,
            hostContext = HostContext.Text,
            hostLive = HostLiveButton.Visibility == Visibility.Visible,
            busy = playbackTransitions.Busy,
            revision = playbackTransitions.Revision,
            player = Player.Source?.GetLeftPart(UriPartial.Path),
            host = hostName,
            hostBusy = hostSearchPending,
            hostUrl = hostStationUrl,
            pageProbe = pageInfoForTest,
            sdkProbe = sdkProbeForTest,
            nativeReady = castBridge?.StatusIdentity,
            eqProbe = classicEqProbe,
            eqTrack = ClassicView.Track.Text,
            eqArtist = ClassicView.Details.Text,
            eqStatus = ClassicView.EqStatus.Text,
            eqDesired = eqWanted,
            gains = eqBands.Select(slider => slider.Value).ToArray(),
            restored = lastCastTarget,
            fixtureReady = nativeCastSdkUrl.Length > 0,
            adapterStatus = nativeAdapterStatus,
            nativeSource = testNativeSource,
            play = PlayPauseButton.Content,
            title = NowTitle.Text,
            elapsed = ElapsedTime.Text,
            remaining = RemainingTime.Text,
            seekable = SeekSlider.IsEnabled,
            seek = SeekSlider.Value,
            max = SeekSlider.Maximum,
            playlistLabel = CurrentPlaylistButton.Content,
            queuePlaylist = queueMenu?.Tag,
            queueMenuPlaylist,
            queueItems = queueMenu?.Items.OfType<MenuItem>()
                .Select(menu => new { label = menu.Header as string, enabled = menu.IsEnabled }).ToArray(),
            contextEpisode = episodeMenu?.Tag,
            contextItems = episodeMenu?.Items.OfType<MenuItem>().Select(menu => new
            {
                label = menu.Header as string, enabled = menu.IsEnabled,
                children = menu.Items.OfType<MenuItem>().Select(child => new
                { label = child.Header as string, enabled = child.IsEnabled }).ToArray()
            }).ToArray(),
            queued = listening.QueueReplay.GetValueOrDefault(UpNextName) ?? [],
            queueSearch = EpisodeSearch.Text,
            queueName = UpNextName,
            visibleQueue = UpNextPanel.Visibility == Visibility.Visible,
            queueWidth = UpNextPanel.ActualWidth,
            queueRows = UpNextList.Items.Cast<QueueRow>()
                .Select(row => new { row.Key, row.Title, row.State }),
            episodes = listening.Episodes.Count,
            status = Status.Text,
            libraryStatus = LibraryStatus.Text,
            currentView = Views.SelectedItem == LibraryTab ? "library" : "player",
            width = ActualWidth,
            height = ActualHeight,
            playlist = listening.PlayingPlaylist,
            song = listening.PlayingEpisode,
            auto = listening.AutoAdvance,
            liveStatus = liveShowsMetadataStatus,
            liveFixtureReady = liveShowsSdkUrl.Length > 0,
            liveShows = LiveShowPicker.Items.OfType<LiveBufferShow>().ToArray(),
            liveHint = LiveShowsHint.Text,
            liveVisible = LiveShowsPanel.Visibility == Visibility.Visible,
            goLiveVisible = GoLiveButton.Visibility == Visibility.Visible,
            goLiveEnabled = GoLiveButton.IsEnabled,
            bridgeProgress = castBridge?.Progress,
            castReady = castBridge?.Connected == true,
            castConnecting = connectingCast,
            castDeviceName = castBridge?.Receiver,
            mediaState = castBridge?.Media,
            castStage = castBridge?.DiagnosticStage,
            castError = castBridge?.DiagnosticError,
            castEvents = castBridge?.DiagnosticEvents,
            lastCastError,
            receiverAlive = castBridge?.IsAlive,
            castDiagnostics = castWindow?.DiagnosticStatus,
            discovered = castBridge?.Sinks.Select(sink => sink.Name),
            selectedTitle = (EpisodeList.SelectedItem as Episode)?.Title,
            playlistFilter = PlaylistFilter.SelectedItem as string,
            playlists = listening.Playlists.ToDictionary(entry => entry.Key, entry => entry.Value.Count),
            rows = EpisodeList.Items.Cast<Episode>().Take(24).Select(card => new
            {
                card.Key,
                card.FavoriteChecked,
                card.QueueChecked,
                card.CanQueue,
                card.CanFavorite,
                card.Title,
                card.DisplayTitle,
                card.ChannelNumber,
                card.ArtworkPlaceholder,
                card.Kind,
                card.Url,
                card.SourcePage,
                card.DisplayDate,
                card.DisplayDuration,
                card.ProgressLabel,
                card.Position,
                card.InProgress,
                card.HasListened
            })
        };
    }
}
