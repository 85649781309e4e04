/*
 * Runs the library side of the window and the searches, alerts and page polling that feed it. A
 * search query is stored and the embedded player is sent to the SiriusXM search page; each later
 * catalog tick types the query into that page and collects the results. A separate timer polls
 * channel and sports data through the player's SDK module, shows banners or toasts, and may
 * auto-tune. InitializeLibrary must run first: it loads and repairs the saved library, sets
 * libraryReady and starts the timers. Revision counters let awaited work drop its results once a
 * newer search starts, and busy flags keep timer ticks from overlapping.
 */
using System.IO;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;

namespace FendeVio;

public partial class MainWindow : Window
{
    /// <summary>
    /// Walks up from the element under the pointer to the nearest ScrollViewer. Each MenuItem
    /// passed on the way overwrites rowHeight, so the last one below the viewer sets the step size;
    /// 36 is used if none is found.
    /// </summary>
    internal static void InstallMenuWheel(MenuItem item)
    {
        // Captured per menu item, so small touchpad deltas add up across events until they reach a
        // full 120-unit notch.
        var pending = 0;
        item.PreviewMouseWheel += (_, e) =>
        {
            DependencyObject? origin = e.OriginalSource as DependencyObject;
            ScrollViewer? viewer = null;
            var rowHeight = 36d;
            while (origin is not null)
            {
                if (origin is MenuItem row && row.ActualHeight > 0) rowHeight = row.ActualHeight;
                if (origin is ScrollViewer target) { viewer = target; break; }
                // Non-Visual nodes, such as text content, are followed through the logical tree,
                // because VisualTreeHelper accepts only visual elements.
                origin = origin is Visual ? VisualTreeHelper.GetParent(origin) : LogicalTreeHelper.GetParent(origin);
            }
            if (viewer is null) return;
            // The event is marked handled only after a viewer is found, so wheel input outside a
            // scrollable menu passes on unchanged.
            e.Handled = true;
            pending += e.Delta;
            // Takes one step per 120 units and keeps the remainder. Example: a delta of 300 gives
            // two steps and leaves 60 for the next event.
            while (Math.Abs(pending) >= 120)
            {
                var up = pending > 0;
                // With item-based scrolling, LineUp and LineDown move one item; otherwise the
                // offset moves by the measured row height in pixels.
                if (viewer.CanContentScroll) { if (up) viewer.LineUp(); else viewer.LineDown(); }
                else viewer.ScrollToVerticalOffset(viewer.VerticalOffset + (up ? -rowHeight : rowHeight));
                pending += up ? -120 : 120;
            }
        };
    }

    /// <summary>
    /// Forces item-based scrolling, so each wheel notch moves exactly one row. Leftover deltas are
    /// kept in the closure, as in InstallMenuWheel.
    /// </summary>
    internal static void InstallItemWheel(ListBox list)
    {
        ScrollViewer.SetCanContentScroll(list, true);
        VirtualizingPanel.SetScrollUnit(list, ScrollUnit.Item);
        var pending = 0;
        list.PreviewMouseWheel += (_, e) =>
        {
            // If the list has no ScrollViewer yet, the default wheel handling runs.
            var viewer = FindScrollViewer(list); if (viewer is null) return;
            e.Handled = true;
            pending += e.Delta;
            // A positive delta means the wheel moved up. The two loops leave a remainder between
            // -119 and 119.
            while (pending >= 120) { viewer.LineUp(); pending -= 120; }
            while (pending <= -120) { viewer.LineDown(); pending += 120; }
        };
    }

    /// <summary>
    /// Resets the text search, listening filter and playlist filter to their first or "All
    /// available" values, then returns focus to the search box.
    /// </summary>
    private void ClearLibraryFiltersClick(object sender, RoutedEventArgs e)
    {
        EpisodeSearch.Clear();
        ListeningFilter.SelectedIndex = 0;
        PlaylistFilter.SelectedItem = "All available";
        EpisodeSearch.Focus();
    }

    private void SearchBubbleKeyDown(object sender, KeyEventArgs e)
    {
        // Only Enter submits. The task is discarded, and SearchSiriusAsync reports its own
        // failures through LibraryStatus.
        if (e.Key != Key.Enter) return; e.Handled = true; _ = SearchSiriusAsync(SearchBubbleInput.Text);
    }

    private void SearchBubbleClick(object sender, RoutedEventArgs e) => _ = SearchSiriusAsync(SearchBubbleInput.Text);

    private void ClearServiceSearchClick(object sender, RoutedEventArgs e)
    {
        // Raising the revision makes any SearchSiriusAsync or RefreshServiceSearchAsync still
        // awaiting drop its result.
        serviceSearchRevision++;
        serviceSearchLoading = serviceSearchSubmitted = false;
        serviceSearchQuery = ""; serviceSearchResults = [];
        SearchBubbleInput.Clear();
        if (libraryView == "search") SetLibraryView("browse");
        SearchBubbleInput.Focus();
    }

    /// <summary>
    /// Only prepares the search and navigates the player. The query is typed into the page later by
    /// RefreshServiceSearchAsync on catalog ticks, while serviceSearchLoading is true.
    /// </summary>
    private async Task SearchSiriusAsync(string query)
    {
        query = query.Trim();
        if (query.Length == 0) { SearchBubbleInput.Focus(); return; }
        // Long queries are cut to their first 200 characters.
        if (query.Length > 200) query = query[..200];
        // Captured so that, after the awaits, only the latest search updates the tab or the status
        // text.
        var revision = ++serviceSearchRevision;
        // Host, category and scoped-browse state are cleared, so the search results are not
        // filtered by an earlier browse context.
        hostRevision++; hostName = ""; hostSearchPending = false; HostActions.Visibility = Visibility.Collapsed;
        catalogLoadPending = false; browsePageScoped = false; activeCategoryId = "";
        CategoryFilterButton.Content = "All categories ⌄";
        serviceSearchQuery = query; serviceSearchResults = []; serviceSearchLoading = true; serviceSearchSubmitted = false;
        SearchBubbleInput.Text = query; EpisodeSearch.Clear();
        ListeningFilter.SelectedIndex = 0; PlaylistFilter.SelectedItem = "All available"; EpisodeSort.SelectedIndex = 0;
        SetLibraryView("search"); Views.SelectedItem = LibraryTab;
        if (ClassicView.IsVisible && Width < 1280) OpenClassicLibrary();
        // Without a WebView2 core nothing can be searched, so loading is cleared and the view does
        // not wait forever.
        if (Player.CoreWebView2 == null) { serviceSearchLoading = false; LibraryStatus.Text = "Open Player & sign in to search SiriusXM."; return; }
        // A true result from CheckAuthenticationAsync ends the search here.
        if (await CheckAuthenticationAsync()) return;
        try { await NavigatePlayerAsync("https://www.siriusxm.com/player/search", false); if (revision == serviceSearchRevision) Views.SelectedItem = LibraryTab; }
        catch (Exception ex) when (ex is InvalidOperationException or TimeoutException or COMException) { if (revision == serviceSearchRevision) { serviceSearchLoading = false; LibraryStatus.Text = "Search could not connect. Press Search to retry."; } }
    }

    /// <summary>
    /// Cancels any pending search the same way ClearServiceSearchClick does, but keeps the query
    /// text.
    /// </summary>
    private void LeaveSearchForBrowse() { serviceSearchRevision++; serviceSearchLoading = serviceSearchSubmitted = false; SetLibraryView("browse"); }

    /// <summary>
    /// Works in two phases across catalog ticks. First it types the query and records when it was
    /// submitted; later it takes the snapshot items as results, once the page is idle and at least
    /// 900 ms have passed.
    /// </summary>
    private async Task RefreshServiceSearchAsync(CatalogSnapshot snapshot)
    {
        // Acts only while a search is loading and the snapshot comes from the search page,
        // compared without query string or trailing slash.
        if (serviceSearchQuery.Length == 0 || !serviceSearchLoading || Canonical(snapshot.Url) != "https://www.siriusxm.com/player/search") return;
        var revision = serviceSearchRevision;
        // Serializing gives a quoted JavaScript string literal, so quotes in the query cannot
        // break the script.
        var query = JsonSerializer.Serialize(serviceSearchQuery);
        // Sets the value through the native input setter and fires input and change events so the
        // page's own handlers notice it. Returns null when no search box exists, which the next
        // check treats as "wait".
        var state = await EvaluatePlaybackAsync($"(()=>{{const input=document.querySelector('[data-qa=search-bar-input],main input[type=search],main input[placeholder*=Search i],input[aria-label*=Search i]');if(!input)return null;const desired={query};if(input.value!==desired){{Object.getOwnPropertyDescriptor(HTMLInputElement.prototype,'value').set.call(input,desired);input.dispatchEvent(new Event('input',{{bubbles:true}}));input.dispatchEvent(new Event('change',{{bubbles:true}}));return {{submitted:true}};}}return {{submitted:false,busy:!!document.querySelector('main [aria-busy=true],main [role=progressbar]')}};}})()", false);
        if (revision != serviceSearchRevision || state.ValueKind != JsonValueKind.Object) return;
        // The first matching tick after a new search always counts as the submission. Any tick
        // where the script had to retype the query restarts the timer.
        if (!serviceSearchSubmitted || state.GetProperty("submitted").GetBoolean())
        {
            serviceSearchSubmitted = true; serviceSearchSubmittedAt = DateTimeOffset.UtcNow; return;
        }
        // Example: submitted on one tick, the next tick about 2 s later passes the 900 ms check,
        // unless the page still shows a busy or progress indicator.
        if ((DateTimeOffset.UtcNow - serviceSearchSubmittedAt).TotalMilliseconds < 900
            || state.TryGetProperty("busy", out var busy) && busy.GetBoolean()) return;
        // Results are de-duplicated by Key, keeping the first of each.
        serviceSearchResults = snapshot.Items.DistinctBy(e => e.Key).ToList();
        serviceSearchLoading = false; renderKey = "";
    }

    private void InitializeListeningAlerts()
    {
        alertTimer.Tick += async (_, _) => await PollListeningAlertsAsync();
        alertTimer.Start();
    }

    /// <summary>
    /// Builds a script that imports the module at nativeCastSdkUrl and calls the export named by
    /// operation with one argument, or yields null if that export is missing. Only JSON objects are
    /// deserialized; anything else returns default.
    /// </summary>
    private async Task<T?> ReadAlertFeedAsync<T>(string operation, string argument)
    {
        var script = $"(async()=>{{const sdk=await import({JsonSerializer.Serialize(nativeCastSdkUrl)});return await sdk[{JsonSerializer.Serialize(operation)}]?.({JsonSerializer.Serialize(argument)})??null;}})()";
        var json = await EvaluatePlaybackAsync(script, true);
        return json.ValueKind != JsonValueKind.Object ? default : JsonSerializer.Deserialize<T>(json);
    }

    private async Task PollListeningAlertsAsync(bool force = false)
    {
        // Skips the poll if one is already running, the library is closed, the sign-in screen is
        // active, the player or SDK URL is missing, no rule is enabled (unless forced), or a
        // failure backoff is still in effect.
        if (alertBusy || libraryClosed || authScreenActive || Player.CoreWebView2 is null || nativeCastSdkUrl.Length == 0
            || (!force && !listening.Alerts.Any(r => r.Enabled)) || DateTimeOffset.UtcNow < alertBackoffUntil) return;
        alertBusy = true;
        try
        {
            // Discovers the lineup one page per poll. It stops when the next anchor is not a GUID,
            // was already visited, or 40 pages have been read.
            if (!alertCatalogComplete)
            {
                var discovery = await ReadAlertFeedAsync<AlertChannelPage>("__airwaveAlertChannels", alertAnchor);
                if (discovery is null)
                {
                    alertCoverage = "The current SiriusXM player did not supply a channel catalog. Monitoring is unavailable.";
                    return;
                }
                // Keeps only linear channels with GUID ids. The dictionary is keyed by id, so a
                // repeated channel overwrites its earlier entry.
                foreach (var channel in discovery.Rows.Where(c => Guid.TryParse(c.Id, out _) && c.Type == "channel-linear"))
                    alertChannels[channel.Id] = channel;
                alertAnchors.Add(alertAnchor);
                if (!Guid.TryParse(discovery.Next, out _) || alertAnchors.Contains(discovery.Next) || alertAnchors.Count >= 40)
                    alertCatalogComplete = true;
                else alertAnchor = discovery.Next;
            }

            var channels = alertChannels.Values.ToArray();
            if (channels.Length == 0) return;
            var music = new List<MusicAiring>();
            var events = new List<AlertEvent>();
            // Scans at most 12 channels per poll, and the cursor carries over between polls.
            // Example: with 30 channels and the cursor at 24, this poll reads 24–29 and then 0–5.
            for (var n = 0; n < Math.Min(12, channels.Length); n++)
            {
                var channel = channels[alertChannelCursor++ % channels.Length];
                var page = await ReadAlertFeedAsync<AlertChannelData>("__airwaveAlertChannel", channel.Id);
                if (page is null) continue;
                // Each airing is stamped with the name of the channel it was read from.
                music.AddRange(page.Music.Select(a => a with { Channel = channel.Name }));
                events.AddRange(page.Events);
            }

            lastAlertMusic = music.Take(12).ToList();

            var notifications = alertEngine.Music(listening.Alerts, music).ToList();
            // Looks up at most 6 distinct events, and only while an enabled team rule exists.
            foreach (var entry in events.DistinctBy(e => e.EventId).Take(6))
            {
                if (!listening.Alerts.Any(r => r.Enabled && r.Kind == "team")) break;
                var scores = await ReadAlertFeedAsync<SportsAiring>("__airwaveAlertScores", entry.EventId); if (scores is null) continue;
                // Gaps in the score data are filled from the event: its channel, its name as Home,
                // and "LIVE" as the default State.
                scores = scores with
                {
                    ChannelId = entry.ChannelId,
                    Channel = alertChannels.GetValueOrDefault(entry.ChannelId)?.Name ?? "",
                    Home = scores.Home.Length > 0 ? scores.Home : entry.Name,
                    State = scores.State.Length > 0 ? scores.State : "LIVE",
                };
                notifications.AddRange(alertEngine.Sports(listening.Alerts, [scores]));
            }

            // Checked again because the awaits above may have let the library close or the sign-in
            // screen appear.
            if (libraryClosed || authScreenActive) return;
            alertFailures = 0;
            alertCoverage = $"{(alertCatalogComplete ? "Rolling scan" : "Discovering lineup")} · {channels.Length} live channels. Checks rotate across the lineup; alerts can be delayed. Sports events depend on supplied game data.";
            var tuned = false;
            foreach (var alert in notifications)
            {
                ShowListeningAlert(alert);
                // Auto-tunes at most once per poll and once per 60 seconds. It only tunes to a
                // GUID channel other than the one now playing, and only when no playback
                // transition is busy.
                if (!tuned && alert.AutoTune && alert.ChannelId != nowMedia?.EntityId && Guid.TryParse(alert.ChannelId, out _) && !playbackTransitions.Busy && (DateTimeOffset.UtcNow - lastAutoTune).TotalSeconds >= 60)
                { lastAutoTune = DateTimeOffset.UtcNow; tuned = true; TuneListeningAlert(alert); }
            }
        }
        catch (Exception ex) when (ex is InvalidOperationException or TimeoutException or JsonException or COMException)
        {
            alertFailures++;
            // The wait doubles from 15 s and stops growing after the fourth failure: 1 failure
            // waits 30 s, 2 wait 60 s, 3 wait 120 s, 4 or more wait 240 s.
            alertBackoffUntil = DateTimeOffset.UtcNow.AddSeconds(Math.Min(300, 15 * Math.Pow(2, Math.Min(alertFailures, 4))));
            alertCoverage = "SiriusXM monitoring is waiting to reconnect. Your current playback continues.";
        }
        finally { alertBusy = false; }
    }

    /// <summary>
    /// A toast appears only when the window is not active, replacing any earlier toast. The banner
    /// and the recent-alerts list are updated either way.
    /// </summary>
    private void ShowListeningAlert(ListeningAlert alert)
    {
        if (!IsActive)
        {
            alertToast?.Close();
            alertToast = new ListeningAlertToast(this, alert, () => { visibleAlert = alert; ListenToAlertClick(this, new RoutedEventArgs()); });
            alertToast.Show();
        }
        recentAlerts.Insert(0, alert);
        // Recent alerts are kept newest first and capped at 50.
        if (recentAlerts.Count > 50) recentAlerts.RemoveRange(50, recentAlerts.Count - 50);
        visibleAlert = alert;
        AlertBannerTitle.Text = alert.Title;
        AlertBannerDetail.Text = alert.Detail;
        // The Listen button is shown only when the alert names a GUID channel, which
        // TuneListeningAlert also requires.
        AlertListenButton.Visibility = Guid.TryParse(alert.ChannelId, out _) ? Visibility.Visible : Visibility.Collapsed;
        AlertBanner.Visibility = Visibility.Visible;
    }

    private void DismissAlertClick(object sender, RoutedEventArgs e) { AlertBanner.Visibility = Visibility.Collapsed; visibleAlert = null; }
    private void TuneListeningAlert(ListeningAlert alert)
    {
        if (!Guid.TryParse(alert.ChannelId, out _)) return;
        // The title comes from the discovered channel name, then from a saved channel episode with
        // the same entity id, then from the alert's own title.
        var title = (alertChannels.TryGetValue(alert.ChannelId, out var known) ? known.Name : null)
                    ?? listening.Episodes.Values.FirstOrDefault(e => e.Kind == "channel" && CastEntity.Parse(e.Url)?.Id == alert.ChannelId)?.Title ?? alert.Title;
        // The start position passed along is the value AlertRules.SongStart derives from the alert
        // and the current Unix time in seconds.
        OpenEpisode(new Episode { Kind = "channel", Title = title, Url = $"https://www.siriusxm.com/player/channel-linear/entity/{alert.ChannelId}" },
            null, null, AlertRules.SongStart(alert, DateTimeOffset.UtcNow.ToUnixTimeSeconds()));
    }
    private void ListenToAlertClick(object sender, RoutedEventArgs e)
    {
        if (visibleAlert is { } alert) TuneListeningAlert(alert);
    }

    private void AlertsClick(object sender, RoutedEventArgs e)
    {
        // Rules change only when the dialog returns true; they are then saved and checked at once.
        var editor = new AlertEditorWindow(listening.Alerts, alertCoverage) { Owner = this };
        if (editor.ShowDialog() != true) return;
        listening.Alerts = editor.Rules;
        WriteLibrary();
        _ = PollListeningAlertsAsync();
    }

    private string LibraryFile => Path.Combine(dataFolder, "listening-library.json");

    private static string Clock(double seconds) => TimelineTicks.Label(seconds);

    private static string Canonical(string? url) =>
        Uri.TryCreate(url, UriKind.Absolute, out var uri) ? uri.GetLeftPart(UriPartial.Path).TrimEnd('/') : "";

    private void InitializeLibrary()
    {
        try
        {
            if (File.Exists(LibraryFile))
                listening = JsonSerializer.Deserialize<ListeningState>(File.ReadAllText(LibraryFile)) ?? new ListeningState();
            // Null collections are treated as a damaged file and go to the recovery path.
            if (listening.Episodes == null || listening.Playlists == null)
                throw new JsonException("Library is incomplete.");
            // Drops null or non-addable episodes and re-keys them by PlaylistKey, keeping the
            // first of any duplicates.
            listening.Episodes = listening.Episodes.Where(p => p.Value != null && CanAddToPlaylist(p.Value)).GroupBy(p => PlaylistKey(p.Value)).ToDictionary(g => g.Key, g => g.First().Value);
            // Playlists keep each episode key once, and only if that episode still exists after
            // the step above.
            listening.Playlists = listening.Playlists.Where(p => p.Value != null).ToDictionary(p => p.Key, p => p.Value.Distinct().Where(listening.Episodes.ContainsKey).ToList());
        }
        catch (Exception ex) when (ex is IOException or JsonException or ArgumentException)
        {
            // The unreadable file is copied aside under a UTC timestamp before the library is
            // replaced with an empty one.
            if (File.Exists(LibraryFile)) File.Copy(LibraryFile, $"{LibraryFile}.recovery-{DateTime.UtcNow:yyyyMMddHHmmss}", true);
            listening = new ListeningState();
            LibraryStatus.Text = "The previous library could not be read. A recovery copy was retained.";
        }
        // "Listen next" is guaranteed to exist after loading.
        if (!listening.Playlists.ContainsKey("Listen next")) listening.Playlists["Listen next"] = [];
        catalogScript = File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "Catalog.js"));
        listening.QueueReplay ??= new();
        listening.Favorites = FavoriteCatalog.Normalize(listening.Favorites);
        listening.Alerts = (listening.Alerts ?? []).Where(AlertRules.Valid).DistinctBy(r => r.Id).ToList();
        listening.Categories = CategoryTree.Normalize(listening.Categories);
        listening.CategoryAssignments ??= new();
        var categoryIds = listening.Categories.Select(c => c.Id).ToHashSet();
        // Drops assignments whose categories have all vanished, but keeps entries that were saved
        // empty. The surviving id lists are de-duplicated and filtered to known categories.
        listening.CategoryAssignments = listening.CategoryAssignments.Where(p => p.Value != null && (p.Value.Count == 0 || p.Value.Any(categoryIds.Contains))).ToDictionary(p => p.Key, p => p.Value.Distinct().Where(categoryIds.Contains).ToList());
        InitializeQuickTuneExamples();
        libraryReady = true;
        RefreshPlaylistChoices();
        // The flag is raised while the saved filter and sort indexes, clamped to 0–4, are restored
        // into the controls.
        updatingControls = true; ListeningFilter.SelectedIndex = Math.Clamp(listening.StateFilter, 0, 4); EpisodeSort.SelectedIndex = Math.Clamp(listening.SortOrder, 0, 4); AutoAdvance.IsChecked = listening.AutoAdvance;
        updatingControls = false;
        RefreshEpisodeList();
        catalogTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(2) }; catalogTimer.Tick += async (_, _) => await RefreshCatalog(); catalogTimer.Start();
        InitializeNowPlaying();
        InitializeUpNext();
        InitializeListeningAlerts();
        InitializeCastRestore();
        StartIntegrationDriver();
    }

    // The 2-second page poll: reads the SiriusXM page and what plays, and feeds the library and the player from it.
    private async Task RefreshCatalog()
    {
        // DispatcherTimer ticks keep firing during awaits, so the refreshing flag stops a second
        // run from overlapping this one.
        if (refreshing || libraryClosed || Player.CoreWebView2 is null || catalogScript.Length == 0) return;
        refreshing = true;
        try
        {
            await CheckAuthenticationAsync();
            var snapshot = JsonSerializer.Deserialize<CatalogSnapshot>(await EvaluatePlaybackAsync(catalogScript)) ?? new CatalogSnapshot();
            // Page listings are accepted only when the destination check passes and the page is
            // not loading. During a scoped browse, the snapshot URL must also match the requested
            // destination.
            if (RefreshCatalogDestination(snapshot) && !snapshot.Loading && (!browsePageScoped || Canonical(snapshot.Url) == browseDestination))
            {
                pageEpisodes = snapshot.Items.Where(e => IsSirius(e.Url)).Select(e =>
                {
                    e.Url = Canonical(e.Url);
                    // Items already in the library are swapped for whatever Remember returns,
                    // falling back to the page copy when that is null.
                    return listening.Episodes.ContainsKey(PlaylistKey(e)) ? Remember(e) ?? e : e;
                }).DistinctBy(e => e.Key).ToList();
                if (libraryView == "browse" && hostName.Length == 0)
                {
                    CatalogTitle.Text = snapshot.Title; CatalogHosts.Text = snapshot.Hosts; CatalogDescription.Text = snapshot.Description;
                }
            }
            await RefreshServiceSearchAsync(snapshot);
            await RefreshHostNavigationAsync();
            if (castBridge?.Connected == true)
            {
                await castBridge.RefreshSessionAsync();
                // Drains every finished cast item. The session:entity token stops the same finish
                // from being reported twice.
                while (castBridge.TakeFinished() is { } ended)
                    if (ended.SessionId + ":" + ended.EntityId != lastFinishedToken)
                    {
                        lastFinishedToken = ended.SessionId + ":" + ended.EntityId;
                        UpdatePlayback(new CatalogSnapshot { Playback = NativePlayback(ended) });
                    }
                RenderCastNowPlaying();
                CaptureCastSession();
            }
            else
            {
                if (snapshot.Playback is { } local && nativeCastSdkUrl.Length > 0 && await GetCurrentNativeCastSourceAsync() is { } source)
                {
                    local.EntityId = source.Id;
                    local.Live = source.Type == "channel-linear";
                    if (local.Live && source.LiveTimestamp > 0)
                    {
                        // The media element's time 0 as a live time: window start + slider position is then a live time.
                        local.LiveTimestamp = source.LiveTimestamp;
                        // Example: a live time of 1000 at position 400 gives a window start of
                        // 600; with SeekEnd 500, the live edge is 1100.
                        local.WindowStartTimestamp = source.LiveTimestamp - source.Position;
                        local.LiveEdgeTimestamp = local.WindowStartTimestamp + local.SeekEnd;
                    }
                    if (local.Title.Length == 0) local.Title = source.Title;
                }
                // The local finish token uses entity and title, while the cast path uses session
                // and entity.
                if (snapshot.Finished is { } finished && finished.EntityId + ":" + finished.Title != lastFinishedToken)
                {
                    lastFinishedToken = finished.EntityId + ":" + finished.Title;
                    UpdatePlayback(new CatalogSnapshot { Playback = finished });
                }
                UpdatePlayback(snapshot);
                // Cast is still wanted and a checkpoint exists, but the bridge is not connected
                // and no connection attempt is running.
                if (castDesired && castBridge is not null && !connectingCast && activeCastCheckpoint is not null)
                    Status.Text = "The connection to " + activeCastCheckpoint.DeviceName + " was lost. Press Play to resume there.";
            }
            await RefreshRecordedSectionsAsync();
            // Presses the page button whose playback target matches the pending entity. It gives
            // up after 10 failed ticks, about 20 s at the 2-second interval.
            if (pendingEpisode is { } pending && Canonical(snapshot.Url) == Canonical(pending.SourcePage) && !snapshot.Loading)
            {
                var id = JsonSerializer.Serialize(CastEntity.Parse(pending.Url)?.Id ?? "");
                var pressed = await EvaluatePlaybackAsync("(()=>{const b=[...document.querySelectorAll('main button')].find(b=>window.__airwavePlaybackTarget?.(b)?.entityId===" + id + ");b?.click();return !!b;})()");
                if (pressed.ValueKind == JsonValueKind.True) pendingEpisode = null;
                else if (++pendingPlayAttempts >= 10) { pendingEpisode = null; ShowPlaybackProblem(pending.Title); }
            }
            // The library is written when 30 seconds have passed since lastLibraryWrite.
            if ((DateTimeOffset.UtcNow - lastLibraryWrite).TotalSeconds >= 30) WriteLibrary();
            RefreshEpisodeList();
        }
        catch (Exception ex) when (ex is InvalidOperationException or TimeoutException or JsonException or COMException) { }
        finally { refreshing = false; }
    }

    // Opens a show or channel page's listings in the library; the player page loads behind it.
    private async Task OpenCatalogDestinationAsync(Episode item)
    {
        LeaveSearchForBrowse();
        ClearHostClick(this, new RoutedEventArgs());
        browseDestination = Canonical(item.Url); browseDestinationTitle = item.Title;
        browseRequestedAt = DateTimeOffset.UtcNow; browseRequestRevision++;
        // Scoping makes RefreshCatalog accept only snapshots of this destination, and the cleared
        // listings stop the previous page's items from showing meanwhile.
        catalogLoadPending = browsePageScoped = true; pageEpisodes = [];
        Views.SelectedItem = LibraryTab; renderKey = ""; RefreshEpisodeList();
        await NavigatePlayerAsync(item.Url, false);
    }

    // The library's item for a SiriusXM entity id, preferring the one listed on the given page.
    private Episode? FindEpisode(Guid id, string page) =>
        pageEpisodes.Concat(listening.Episodes.Values).Where(e => CastEntity.Parse(e.Url)?.Id == id.ToString())
            .OrderByDescending(e => Canonical(e.SourcePage) == Canonical(page)).FirstOrDefault();

    private void OnPlayerNavigating(string url)
    {
        // Records the last SiriusXM page. It switches to the Player tab for a login page, or for
        // the episode page that was requested.
        if (!libraryReady || !IsSirius(url)) return;
        listening.LastPage = Canonical(url);
        if ((url.Contains("/episode-", StringComparison.Ordinal) && requestedCatalogPage == Canonical(url)) || url.Contains("/login", StringComparison.Ordinal))
            Views.SelectedItem = PlayerTab;
    }
}
