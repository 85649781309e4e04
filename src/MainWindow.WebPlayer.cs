/*
 * Hosts the streaming web player inside a WebView2 control and keeps a user list of saved pages.
 * Once the window loads, InitializePlayer reads the saved places from disk, creates a WebView2
 * environment with its own profile folder, installs document hooks and event handlers, and then
 * opens the last page or the start URL. Every navigation passes through IsSirius, which allows
 * only https addresses on siriusxm.com or its subdomains; other links go to the default browser.
 * Page scripts report back through web messages, which are dispatched on their "type" field. The
 * saved list is drawn by RenderPlaces and written to disk by Persist after each change.
 */
using Microsoft.Web.WebView2.Core;
using System.IO;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using System.Net.Http;
namespace FendeVio;
public partial class MainWindow : Window
{
    readonly SignInGate signInGate = new();
    string authenticationScript = "";
    string lastCastRestoreNote = "";
    string browseDestination = "", browseDestinationTitle = "";
    string categoryCatalogStatus = "";
    readonly HashSet<string> categoryCatalogAnchors = [];
    readonly Queue<string> categoryCatalogPending = new(["bf022b5f-a52e-564e-c35b-4211126df403"]);
    string activeCategoryId = "";
    /// <summary>
    /// Spectrum and equalizer debounce timers both tick every 45 ms.
    /// </summary>
    readonly DispatcherTimer spectrumTimer = new() { Interval = TimeSpan.FromMilliseconds(45) };
    readonly DispatcherTimer eqDebounce = new() { Interval = TimeSpan.FromMilliseconds(45) };
    readonly List<Slider> eqBands = [];
    string eqScript = "";
    string lastEndedEpisode = "";
    string lastFinishedToken = "";
    string libraryView = "browse", hostName = "", hostStationUrl = "", hostLiveDescription = "";
    readonly CancellationTokenSource integrationStop = new();
    readonly List<string> observedHeadings = [];
    string serviceSearchQuery = "";
    List<Episode> serviceSearchResults = [];
    readonly DispatcherTimer alertTimer = new() { Interval = TimeSpan.FromSeconds(10) };
    readonly AlertRules alertEngine = new();
    readonly Dictionary<string, AlertChannel> alertChannels = [];
    readonly HashSet<string> alertAnchors = [];
    readonly List<ListeningAlert> recentAlerts = [];
    string alertAnchor = "194adbca-34d6-cb94-b153-3488ee563308";
    string alertCoverage = "Monitoring starts when you save an enabled rule. Airwave must stay open and signed in.";
    List<MusicAiring> lastAlertMusic = [];
    ListeningState listening = new();
    List<Episode> pageEpisodes = [];
    string catalogScript = "", renderKey = "", requestedCatalogPage = "";
    /// <summary>
    /// MinValue makes this read as earlier than any real write time.
    /// </summary>
    DateTimeOffset lastLibraryWrite = DateTimeOffset.MinValue;
    string renderedListContext = "";
    IReadOnlyList<LiveBufferShow> liveShows = [];
    string liveShowsChannel = "", liveShowsFingerprint = "";
    string liveShowsMetadataStatus = "waiting";
    /// <summary>
    /// A test profile with tag "a" resolves to LocalAppData\FendeVio\TestProfiles\a. A test profile
    /// with an empty tag resolves to ...\TestProfile. Otherwise the empty last segment leaves just
    /// the FendeVio folder.
    /// </summary>
    readonly string dataFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "FendeVio", App.IsTestProfile ? App.TestTag.Length > 0 ? Path.Combine("TestProfiles", App.TestTag) : "TestProfile" : "");
    List<Place> saved = [];
    string nativeCastSdkUrl = "", liveShowsSdkUrl = "";
    string nativeAdapterStatus = "waiting";
    /// <summary>
    /// Calls on this client are cut off after 15 seconds.
    /// </summary>
    readonly HttpClient nativeSdkHttp = new() { Timeout = TimeSpan.FromSeconds(15) };
    string currentEpisodeUrl = "";
    string progressEngine = "", lastCastError = "", lastLocalCastSource = "";
    readonly PlaybackTransitions playbackTransitions = new();
    string seekEpisodeTitle = "", seekEngine = "", seekEntity = "";
    /// <summary>
    /// Seek requests are debounced at 350 ms, much longer than the 45 ms timers.
    /// </summary>
    readonly DispatcherTimer seekDebounce = new() { Interval = TimeSpan.FromMilliseconds(350) };
    string localCastExpectedId = "", localCastExpectedType = "";
    SkinPreferences skinPreferences = new();
    PlayerSkin currentSkin = PlayerSkin.All[0];
    SkinOptions currentSkinOptions = new("", "", "", "Compact", .75);
    readonly PlaybackHistory playbackHistory = new();
    string rightClickedQueuePlaylist = "", queueMenuPlaylist = "";
    readonly Dictionary<string, RecordedSectionMap> recordedSectionCache = [];
    string trackRequestedId = "";
    string? trackMetadataStatus = "";
    string queueRenderKey = "";
    string observedPlayingPlaylist = "";
    WindowLayoutSettings windowLayout = new();
    /// <summary>
    /// Layout writes wait for 500 ms without further changes.
    /// </summary>
    readonly DispatcherTimer layoutSaveTimer = new() { Interval = TimeSpan.FromMilliseconds(500) };
    WorkspaceLayoutPreferences workspaceLayout = new("top", "skin");
    /// <summary>
    /// The WebView2 is only initialized when startPlayer is true; otherwise the window builds its
    /// layout and tabs but never loads the player.
    /// </summary>
    public MainWindow(bool startPlayer)
    {
        InitializeComponent();
        InitializeWindowPresentation(startPlayer);
        PreviewKeyDown += WindowPresentationKey;
        // SelectionChanged is a routed event that bubbles up from nested selectors, so only
        // changes raised by the Views tab control itself are counted.
        Views.SelectionChanged += (_, e) => { if (e.OriginalSource == Views) { viewSwitchCount++; UpdateWindowCaption(); } };
        InitializeAppearance();
        InitializeWorkspaceScrolling();
        InstallItemWheel(EpisodeList);
        SizeChanged += (_, _) => { ConfigureSkinComposition(); UpdateUpNextLayout(); };
        PresentationGrid.SizeChanged += (_, _) => ConfigureResponsiveLayout();
        Views.SelectedItem = PlayerTab;
        if (startPlayer) Loaded += async (_, _) => await InitializePlayer();
        PreviewKeyDown += OnLibraryKey;
        // The Closing handler is async, and the event args are handed to CloseCastingAsync along
        // with the close.
        Closing += async (_, e) => await CloseCastingAsync(e);
    }
    void UpdateWindowCaption()
    {
        // The library tab shows the catalog title. Otherwise the page's document title is used,
        // falling back to "SiriusXM" while the WebView2 is not created yet or the title is null.
        string title = Views.SelectedItem == LibraryTab ? CatalogTitle.Text : Player.CoreWebView2?.DocumentTitle ?? "SiriusXM";
        Title = title + " · IxsaVex Airwave";
    }
    static bool IsSirius(string address) =>
        Uri.TryCreate(address, UriKind.Absolute, out Uri? uri) && uri.Scheme == "https" &&
        (uri.Host == "siriusxm.com" || uri.Host.EndsWith(".siriusxm.com", StringComparison.OrdinalIgnoreCase));
    async Task InitializePlayer()
    {
        try
        {
            // The folder must exist before anything is read from it or the web profile is created
            // inside it.
            Directory.CreateDirectory(dataFolder);
            // Entries that no longer pass IsSirius are dropped on load, and a JSON null yields an
            // empty list. A missing file raises FileNotFoundException, an IOException, so a fresh
            // profile starts with one default place.
            try { saved = (JsonSerializer.Deserialize<List<Place>>(File.ReadAllText(Path.Combine(dataFolder, "places.json"))) ?? []).Where(p => IsSirius(p.Url)).ToList(); }
            catch (Exception exception) when (exception is IOException or JsonException) { saved = [new Place("My linked show", StartUrl)]; }
            RenderPlaces();
            // Public SiriusXM runs in an app-specific Edge profile, never your browser.
            var environment = await CoreWebView2Environment.CreateAsync(browserExecutableFolder: null, userDataFolder: Path.Combine(dataFolder, "WebProfile"));
            await Player.EnsureCoreWebView2Async(environment);
            InitializeNativeCastAdapter();
            // The hook script runs in every new document before the page's own scripts.
            await Player.CoreWebView2.AddScriptToExecuteOnDocumentCreatedAsync(PlaybackDocumentHooks);
            // Disables the network cache through the DevTools protocol.
            await Player.CoreWebView2.CallDevToolsProtocolMethodAsync("Network.setCacheDisabled", "{\"cacheDisabled\":true}");
            // Focus emulation lets the page behave as focused even when the window is not.
            await Player.CoreWebView2.CallDevToolsProtocolMethodAsync("Emulation.setFocusEmulationEnabled", "{\"enabled\":true}");
            InitializeLibrary();
            // Messages from documents outside the allowed hosts are ignored, as are messages
            // without a "type" field. The checks below are independent ifs, and each type string
            // matches at most one of them.
            Player.CoreWebView2.WebMessageReceived += async (_, e) =>
            {
                if (!IsSirius(e.Source))
                    return;
                try
                {
                    using var message = JsonDocument.Parse(e.WebMessageAsJson);
                    var root = message.RootElement;
                    if (!root.TryGetProperty("type", out var kind))
                        return;
                    if (kind.GetString() == "airwaveDocumentReady")
                        await EvaluatePlaybackAsync("window.__airwaveNativeCastActive=" + (castBridge?.Connected == true ? "true" : "false"));
                    if (kind.GetString() == "airwavePlaybackIntent")
                        await ObserveLocalPlaybackIntentAsync(
                            root.TryGetProperty("entityId", out var id) ? id.GetString() ?? "" : "",
                            root.TryGetProperty("entityType", out var type) ? type.GetString() ?? "" : "",
                            root.TryGetProperty("footer", out var footer) && footer.ValueKind == JsonValueKind.True);
                    if (kind.GetString() == "airwavePlaybackChanged")
                    {
                        // A 100 ms pause comes before the live channel is followed.
                        await Task.Delay(100);
                        await FollowLocalLiveChannelAsync();
                    }
                    // A host name of 1 to 199 characters and an allowed URL are required, and
                    // "source" is optional.
                    if (kind.GetString() == "airwaveHost" &&
                        root.TryGetProperty("name", out var name) && root.TryGetProperty("url", out var url) &&
                        name.GetString() is { Length: > 0 and < 200 } host && IsSirius(url.GetString() ?? ""))
                        await OpenHostAsync(new Episode { Kind = "host", Title = host, Url = url.GetString()!, SourcePage = root.TryGetProperty("source", out var source) ? source.GetString() ?? "" : "" });
                }
                catch (Exception exception) when (exception is JsonException or InvalidOperationException or TimeoutException or System.Runtime.InteropServices.COMException)
                {
                }
            };
            Player.CoreWebView2.Settings.IsStatusBarEnabled = false;
            Player.CoreWebView2.NewWindowRequested += (_, e) =>
            {
                // Marking the request handled stops WebView2 from opening its own popup window.
                e.Handled = true;
                if (IsSirius(e.Uri)) Navigate(e.Uri); else OpenExternal(e.Uri);
            };
            Player.CoreWebView2.NavigationStarting += (_, e) =>
            {
                // about:blank is let through, and every allowed navigation is counted and reported
                // to OnPlayerNavigating.
                if (!IsSirius(e.Uri) && e.Uri != "about:blank")
                {
                    e.Cancel = true; OpenExternal(e.Uri); Status.Text = "External link opened in your browser.";
                }
                else
                {
                    documentNavigationCount++;
                    Status.Text = "Loading SiriusXM…";
                    OnPlayerNavigating(e.Uri);
                }
            };
            // On success the status shows the message from UpdateResultMessage, or "Ready" when it
            // returns null.
            Player.CoreWebView2.NavigationCompleted += (_, e) => Status.Text = e.IsSuccess ? UpdateResultMessage() ?? "Ready" : $"Could not load player: {e.WebErrorStatus}. Use Reload or Browser to retry.";
            Player.CoreWebView2.DocumentTitleChanged += (_, _) => UpdateWindowCaption();
            Player.CoreWebView2.ProcessFailed += (_, _) => Status.Text = "Player process stopped. Reload or restart FendeVio to recover.";
            // Restore the artifact only after navigation events can observe it.
            Navigate(IsSirius(listening.LastPage) ? listening.LastPage : StartUrl);
        }
        catch (Exception exception)
        {
            // Any failure during startup, including a missing WebView2 runtime, ends up here as a
            // status message.
            Status.Text = "Player could not start: " + exception.Message + ". Microsoft Edge WebView2 Runtime is required.";
        }
    }
    /// <summary>
    /// Fire and forget: the returned task is discarded.
    /// </summary>
    void Navigate(string url) => _ = NavigatePlayerAsync(url);
    async Task NavigatePlayerAsync(string url, bool showPlayer = true)
    {
        if (!IsSirius(url) || Player.CoreWebView2 == null) return;
        // Each call takes a new revision. After every await, a call whose revision is no longer
        // current stops, so the newest request wins.
        long revision = ++navigationRevision;
        // requestedCatalogPage is set only when the player is shown, and cleared otherwise.
        requestedCatalogPage = showPlayer ? Canonical(url) : "";
        if (showPlayer) Views.SelectedItem = PlayerTab;
        // The tab switch above still happens even when the page is already loaded.
        if (Canonical(Player.Source?.AbsoluteUri ?? "") == Canonical(url)) return;
        try
        {
            // Prefer SiriusXM's own SPA navigation so the document can stay mounted.
            string wanted = JsonSerializer.Serialize(Canonical(url));
            // The script clicks a matching link, or a nav button labelled Search, Discover or
            // Library for those three paths. Failing that, it pushes a history entry and fires
            // popstate, but only when history.state carries a numeric idx. Otherwise it returns
            // false. The __airwaveRouting flag is set only during the click and cleared in
            // finally.
            var clicked = await EvaluatePlaybackAsync(@"(()=>{const wanted=" + wanted + @";const a=[...document.querySelectorAll('a[href]')].find(a=>a.href.split('?')[0].replace(/\/$/,'')===wanted);const labels={'/player/search':['Search'],'/player':['Discover'],'/player/my-library':['Library']};const names=labels[new URL(wanted).pathname]||[];const control=a||[...document.querySelectorAll('nav button,aside button,[role=navigation] button,button[aria-label]')].find(b=>names.includes((b.getAttribute('aria-label')||b.textContent||'').trim()));if(!control){if(typeof history.state?.idx!=='number')return false;history.pushState({usr:null,key:Math.random().toString(36).slice(2,10),idx:history.state.idx+1},'',wanted);window.dispatchEvent(new PopStateEvent('popstate',{state:history.state}));return true;}window.__airwaveRouting=true;try{control.click();}finally{window.__airwaveRouting=false;}return true;})()");
            if (revision != navigationRevision) return;
            if (clicked.ValueKind == JsonValueKind.True) return;
        }
        catch
        {
            // Use an ordinary navigation below if the loaded document cannot route it.
        }
        // A full navigation is used when the script returns false or throws, unless a newer
        // request took over or the library is closed.
        if (revision == navigationRevision && !libraryClosed) Player.CoreWebView2.Navigate(url);
    }
    static void OpenExternal(string url)
    {
        // Only absolute https URLs are handed to the shell, and launch failures are ignored.
        if (Uri.TryCreate(url, UriKind.Absolute, out Uri? uri) && uri.Scheme == "https")
            try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(uri.AbsoluteUri) { UseShellExecute = true }); } catch { }
    }
    void NavigateClick(object sender, RoutedEventArgs e)
    {
        LeaveSearchForBrowse();
        ClearHostClick(sender, e);
        // The button's Tag must hold the target URL as a string.
        Navigate((string)((Button)sender).Tag);
    }
    void BackClick(object sender, RoutedEventArgs e)
    {
        if (Player.CoreWebView2?.CanGoBack == true) Player.CoreWebView2.GoBack();
    }
    void ReloadClick(object sender, RoutedEventArgs e) => Player.CoreWebView2?.Reload();
    /// <summary>
    /// Opens the current page in the default browser, or the start URL before anything has loaded.
    /// </summary>
    void BrowserClick(object sender, RoutedEventArgs e) => OpenExternal(Player.Source?.AbsoluteUri ?? StartUrl);
    void TopClick(object sender, RoutedEventArgs e)
    {
        Topmost = !Topmost; ((Button)sender).Content = Topmost ? "On top ✓" : "Keep on top";
    }
    void CompactClick(object sender, RoutedEventArgs e)
    {
        // Compact mode uses an 860 by 720 window, expanded mode 1400 by 900.
        compact = !compact;
        ApplySidebarLayout();
        SavedPlaceToolbar.Visibility = compact ? Visibility.Collapsed : Visibility.Visible;
        // ClearValue removes any local visibility so the style or binding decides again.
        CatalogHosts.ClearValue(VisibilityProperty);
        CatalogDescription.ClearValue(VisibilityProperty);
        HeaderSubtitle.Visibility = compact ? Visibility.Collapsed : Visibility.Visible;
        Width = compact ? 860 : 1400; Height = compact ? 720 : 900;
        CompactButton.Content = compact ? "Expand" : "Compact";
        // Appearance is reapplied last because the layout and size changed above.
        ApplyAppearance(currentSkin, currentSkinOptions);
    }
    void FilterChanged(object sender, TextChangedEventArgs e)
    {
        // TextChanged can fire while the XAML is still loading, before Places is assigned.
        if (Places != null) RenderPlaces();
    }
    void RenderPlaces()
    {
        Places.Children.Clear();
        // The filter is a case-insensitive substring match, so an empty filter shows every place.
        foreach (Place p in saved.Where(p => p.Name.Contains(Filter.Text, StringComparison.OrdinalIgnoreCase)))
        {
            DockPanel row = new();
            Button delete = new() { Content = "×", ToolTip = "Remove saved place", Padding = new Thickness(8) };
            DockPanel.SetDock(delete, Dock.Right);
            // Each row captures its own Place, so delete removes exactly that entry, saves, and
            // redraws.
            delete.Click += (_, _) => { saved.Remove(p); Persist(); RenderPlaces(); };
            row.Children.Add(delete);
            Button open = new() { Content = new TextBlock { Text = p.Name, TextWrapping = TextWrapping.Wrap }, ToolTip = p.Url };
            open.Click += (_, _) => { PlaceName.Text = p.Name; Navigate(p.Url); };
            row.Children.Add(open);
            Places.Children.Add(row);
        }
    }
    void SaveClick(object sender, RoutedEventArgs e)
    {
        string? url = Player.Source?.AbsoluteUri;
        // Pages outside the allowed hosts cannot be saved.
        if (!IsSirius(url)) return;
        string name = PlaceName.Text.Trim();
        if (name.Length == 0) { Status.Text = "Enter a name for this saved place."; return; }
        // An existing entry with the same URL is replaced, so each URL is stored once and the
        // newest goes last.
        saved.RemoveAll(p => p.Url == url); saved.Add(new Place(name, url)); Persist(); RenderPlaces();
    }
    void Persist()
    {
        try
        {
            string file = Path.Combine(dataFolder, "places.json");
            // Writing to a .tmp file and then moving it over the target means a failed write
            // leaves the previous places.json intact.
            File.WriteAllText(file + ".tmp", JsonSerializer.Serialize(saved)); File.Move(file + ".tmp", file, true);
            Status.Text = "Saved places updated.";
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            Status.Text = "Could not save places. Check disk space and folder permissions.";
        }
    }
    /// <summary>
    /// The library is closed and the WebView2 disposed before the base close handling runs.
    /// </summary>
    protected override void OnClosed(EventArgs e) { CloseLibrary(); Player.Dispose(); base.OnClosed(e); }
}
