/*
 * Drives the embedded web player for the library's host and browse views, and serves an
 * integration-test control channel. Opening a host resets the filters and sends the player to the
 * search page. RefreshHostNavigationAsync then types the host name into that page once, picks up a
 * station from the page's rows, and at most once a minute asks a script module for the live
 * schedule to see whether the host is on air. A revision counter shared by these methods lets late
 * async results drop out after the user opens or clears another host. When started with
 * --test-control, a named-pipe loop reads one JSON command per connection, runs it through the
 * dispatcher and writes one JSON reply; the test helpers evaluate scripts or send DevTools mouse
 * events and keep their results in fields.
 */
using System.ComponentModel;
using System.IO;
using System.IO.Pipes;
using System.Text;
using System.Text.Json;
using System.Windows;

namespace FendeVio;

public partial class MainWindow : Window
{
    /// <summary>
    /// While true in browse view, RenderLibraryHeading shows an "Opening…" placeholder instead of
    /// the normal headings; OpenHostAsync clears it.
    /// </summary>
    private bool catalogLoadPending;
    private bool browsePageScoped;
    private long browseRequestRevision;
    /// <summary>
    /// CastLiveForTestAsync clears both after it hands a live channel to the cast bridge.
    /// </summary>
    private Episode? pendingEpisode; private Episode? resumeAfterStart;
    /// <summary>
    /// Holds the last footer-button script result, including the button list when no play button
    /// matched.
    /// </summary>
    private JsonElement? footerForTest;
    private bool hostSearchPending;
    /// <summary>
    /// Generation number for the open host; each async host step captures it before awaiting and
    /// skips its UI updates if it has changed by then.
    /// </summary>
    private long hostRevision;
    /// <summary>
    /// Reset to default when a host opens, so the next 60-second age check in
    /// RefreshHostNavigationAsync always passes and the schedule loads at once.
    /// </summary>
    private DateTimeOffset hostScheduleFetched;
    /// <summary>
    /// Stops RefreshHostNavigationAsync from starting a second schedule fetch while one is running.
    /// </summary>
    private bool hostScheduleLoading;
    private NativeCastSource? testNativeSource;
    private JsonElement? pageInfoForTest;
    private JsonElement? sdkProbeForTest;
    private JsonElement? alertFeedProbe;
    private JsonElement? onNowForTest;
    private bool serviceSearchLoading;
    private NativeCastBridge? castBridge;
    /// <summary>
    /// Set together with the next field just before a locally requested tune, recording that the
    /// tune started here and when.
    /// </summary>
    private bool localCastPlayIntent;
    private DateTimeOffset localCastIntentAt;

    /// <summary>
    /// Sets the empty-list texts first, then the catalog heading for the current view; views not
    /// named below keep whatever catalog heading they already had.
    /// </summary>
    private void RenderLibraryHeading()
    {
        CategoryBackButton.Visibility = libraryView == "categories" && activeCategoryId.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
        EmptyLibraryTitle.Text = libraryView == "search" ? (serviceSearchLoading ? "Searching SiriusXM…" : "No search results")
            : (libraryView == "show" || libraryView == "host" || libraryView == "channel") ? "No favorite " + (libraryView == "show" ? "shows" : libraryView == "host" ? "hosts" : "channels") + " yet"
            : "No items to show";
        EmptyLibraryMessage.Text = libraryView == "search" ? "Try another name or clear the list filters."
            : (libraryView == "show" || libraryView == "host" || libraryView == "channel") ? "Use the star beside a listing to save it here."
            : "Try a different search, listening state, or playlist.";
        // This branch overwrites the empty-list texts set just above, so it has to stay after
        // them, and it returns before the favorite and category branches.
        if (libraryView == "browse" && catalogLoadPending) {
            CatalogTitle.Text = "Opening " + browseDestinationTitle + "…"; CatalogHosts.Text = ""; CatalogDescription.Text = "Fetching the show's listings. Playback continues.";
            EmptyLibraryTitle.Text = "Opening listing…"; EmptyLibraryMessage.Text = "Waiting for SiriusXM's current show information.";
            return;
        }
        if (libraryView == "show" || libraryView == "host" || libraryView == "channel") {
            CatalogTitle.Text = "Favorite " + (libraryView == "host" ? "hosts" : libraryView == "show" ? "shows" : "channels");
            CatalogHosts.Text = ""; CatalogDescription.Text = "Your favorites stay on this PC across sessions."; return;
        }
        if (libraryView == "allchannels") {
            CatalogTitle.Text = "All channels"; CatalogHosts.Text = ""; CatalogDescription.Text = categoryCatalogStatus; return;
        }
        if (libraryView == "categories") {
            // With a category selected the title is its path from CategoryTree.Path; otherwise the
            // generic title is shown.
            CatalogTitle.Text = activeCategoryId.Length > 0 ? CategoryTree.Path(listening.Categories, activeCategoryId) : "Your categories";
            CatalogHosts.Text = ""; CatalogDescription.Text = "Browse shows and channels by subject. Airwave suggestions are editable with a right-click. " + categoryCatalogStatus; return;
        }
        if (libraryView == "search") {
            CatalogTitle.Text = serviceSearchQuery.Length > 0 ? "Results for " + serviceSearchQuery : "Search SiriusXM";
            CatalogHosts.Text = ""; CatalogDescription.Text = serviceSearchLoading ? "Searching SiriusXM…" : serviceSearchQuery.Length == 0 ? "Search for a show, host, channel, or episode above." : "Open a result, add it to a playlist, or save it as a favorite.";
        }
    }
    /// <summary>
    /// Clicks the first footer button whose playback-target action starts with play, resume or
    /// listen, using DevTools mouse events at its centre instead of a DOM click. If none matches,
    /// the script returns found:false plus every footer button's label, data-qa and text, which
    /// stays in footerForTest, and nothing is clicked.
    /// </summary>
    private async Task ClickFooterPlayForTestAsync()
    {
        // Shows the player tab and waits so the WebView is laid out before the script measures
        // button positions.
        Views.SelectedItem = PlayerTab; UpdateLayout(); Player.BringIntoView(); await Task.Delay(150);
        var result = await EvaluatePlaybackAsync("""
(()=>{const buttons=[...document.querySelectorAll('footer button')];const b=buttons.find(b=>['play','resume','listen'].some(word=>(window.__airwavePlaybackTarget?.(b)?.action||'').toLowerCase().startsWith(word)));if(!b)return {found:false,buttons:buttons.map(b=>({label:b.getAttribute('aria-label'),qa:b.getAttribute('data-qa'),text:b.textContent}))};const r=b.getBoundingClientRect();return {found:true,target:window.__airwavePlaybackTarget(b),x:r.left+r.width/2,y:r.top+r.height/2};})()
""");
        footerForTest=result;
        // A result without an x property means no button was found, so no mouse events are sent.
        if (result is not { ValueKind:JsonValueKind.Object } value || !value.TryGetProperty("x", out _)) return;
        var x=value.GetProperty("x").GetDouble(); var y=value.GetProperty("y").GetDouble();
        // Move, press and release are sent in that order, with viewport coordinates taken from
        // getBoundingClientRect.
        await Player.CoreWebView2.CallDevToolsProtocolMethodAsync("Input.dispatchMouseEvent", JsonSerializer.Serialize(new { type="mouseMoved", x, y })); await Player.CoreWebView2.CallDevToolsProtocolMethodAsync("Input.dispatchMouseEvent", JsonSerializer.Serialize(new { type="mousePressed", x, y, button="left", clickCount=1 })); await Player.CoreWebView2.CallDevToolsProtocolMethodAsync("Input.dispatchMouseEvent", JsonSerializer.Serialize(new { type="mouseReleased", x, y, button="left", clickCount=1 }));
    }
    /// <summary>
    /// Drops host rows and live channels, keeps rows that mention the host, then sorts show pages
    /// (0) ahead of episode-audio rows (1) and everything else (2); for example, a URL containing
    /// "/show-podcast/" sorts before an episode. OrderBy is stable, so each group keeps its
    /// original order.
    /// </summary>
    private IEnumerable<Episode> HostRows(IEnumerable<Episode> rows)=>rows.Where(e=>e.Kind!="host" && CastEntity.Parse(e.Url)?.Type!="channel-linear" && HostMatch(e)).OrderBy(e=>(e.Url.Contains("/show/") || e.Url.Contains("/show-podcast/")) ? 0 : CastEntity.Parse(e.Url)?.Type=="episode-audio" ? 1 : 2);
    /// <summary>
    /// Matches the host name against the title, show and hosts text joined with spaces.
    /// </summary>
    private bool HostMatch(Episode e)=>HostRelevance.Matches(hostName,e.Title+" "+e.Show+" "+e.Hosts);
    /// <summary>
    /// Only navigates; the search text is typed later by RefreshHostNavigationAsync, which acts
    /// because hostSearchPending is set here.
    /// </summary>
    private async Task OpenHostAsync(Episode host)
    {
        browseRequestRevision++; catalogLoadPending=browsePageScoped=false; LeaveSearchForBrowse();
        hostName=host.Title; hostRevision++; hostSearchPending=true; hostScheduleFetched=default; hostLiveDescription="";
        // The station comes from the host's own URL if it is a live channel, then from its source
        // page; if it is empty, the station button stays hidden until a matching channel row turns
        // up.
        hostStationUrl=CastEntity.Parse(host.Url)?.Type=="channel-linear" ? host.Url : CastEntity.Parse(host.SourcePage)?.Type=="channel-linear" ? host.SourcePage : "";
        EpisodeSearch.Text=""; ListeningFilter.SelectedIndex=0; PlaylistFilter.SelectedItem="All available"; EpisodeSort.SelectedIndex=0;
        HostContext.Text="Finding shows for "+hostName+"…"; HostActions.Visibility=Visibility.Visible; HostStationButton.Visibility=hostStationUrl.Length>0 ? Visibility.Visible : Visibility.Collapsed; HostLiveButton.Visibility=Visibility.Collapsed;
        await NavigatePlayerAsync("https://www.siriusxm.com/player/search", false);
    }
    private async Task RefreshHostNavigationAsync()
    {
        // Does nothing unless a host is open and the library is in browse view.
        if(hostName.Length==0 || libraryView!="browse") return; var revision=hostRevision;
        // The name is typed only while the canonical player address is the search page; on any
        // other page the flag stays set for a later call.
        if(hostSearchPending && Canonical(Player.Source?.AbsoluteUri ?? "")=="https://www.siriusxm.com/player/search")
        {
            // The value is set through the HTMLInputElement prototype setter and followed by input
            // and change events, so the page's own script sees the change. JSON-serialising the
            // name makes any quotes in it a valid script string. The script returns false when no
            // search box exists yet.
            var json=JsonSerializer.Serialize(hostName); var filled=await EvaluatePlaybackAsync("(()=>{const input=document.querySelector('main input[type=search],main input[placeholder*=Search i],input[aria-label*=Search i]');if(!input)return false;const setter=Object.getOwnPropertyDescriptor(HTMLInputElement.prototype,'value').set;setter.call(input,"+json+");input.dispatchEvent(new Event('input',{bubbles:true}));input.dispatchEvent(new Event('change',{bubbles:true}));return true;})()");
            // If another host was opened or the view changed during the await, this call stops.
            // Only a successful fill clears the pending flag and switches to the library tab.
            if(revision!=hostRevision || libraryView!="browse") return; if(filled.ValueKind==JsonValueKind.True){hostSearchPending=false; requestedCatalogPage="";Views.SelectedItem=LibraryTab;}
        }
        CatalogTitle.Text=hostName+" · shows & episodes"; HostContext.Text=hostSearchPending ? "Finding shows for "+hostName+"…" : hostLiveDescription.Length>0 ? hostLiveDescription : "Shows first · recorded episodes next · station available below"; CatalogHosts.Text="";
        CatalogDescription.Text="";
        if(hostStationUrl.Length==0)
        {
            // Takes the first live-channel row on the page that matches the host.
            var station=pageEpisodes.FirstOrDefault(e=>HostMatch(e) && CastEntity.Parse(e.Url)?.Type=="channel-linear");
            if(station!=null){hostStationUrl=station.Url;HostStationButton.Visibility=Visibility.Visible;}
        }
        // Runs without awaiting; for example, 45 seconds after the last fetch it skips, and 61
        // seconds after it fetches again.
        if(!hostScheduleLoading && hostStationUrl.Length>0 && (DateTimeOffset.UtcNow-hostScheduleFetched).TotalSeconds>60) _=RefreshHostScheduleAsync();
    }
    /// <summary>
    /// Returns early when the station URL does not parse or no live-shows module URL is known. The
    /// flag and fetch time are updated in finally, and the time only for the same host.
    /// </summary>
    private async Task RefreshHostScheduleAsync()
    {
        var channel=CastEntity.Parse(hostStationUrl); if(channel==null || liveShowsSdkUrl.Length==0) return; var revision=hostRevision;
        hostScheduleLoading=true; var now=DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        try
        {
            // Requests shows from one hour before now to one minute after; with now = 10,000 the
            // window is 6,400 to 10,060 Unix seconds.
            var result=await EvaluatePlaybackAsync("(async()=>{const sdk=await import("+JsonSerializer.Serialize(liveShowsSdkUrl)+");return await sdk.__airwaveLiveShows("+JsonSerializer.Serialize(channel.Id)+","+(now-3600)+","+(now+60)+");})()",true);
            if(revision!=hostRevision || libraryView!="browse") return;
            // Keeps only entries with numeric Start and End where Start ≤ now < End, parses them,
            // and takes the first one HostRelevance reports as featuring the host. A non-array
            // result gives an empty list, so the host is treated as not on air.
            var onAir=LiveBufferSchedule.Parse(JsonSerializer.SerializeToElement(result.ValueKind==JsonValueKind.Array ? result.EnumerateArray().Where(e=>e.TryGetProperty("Start",out var s)&&s.TryGetDouble(out var sv)&&e.TryGetProperty("End",out var en)&&en.TryGetDouble(out var env)&&sv<=now&&env>now&&env>sv).ToArray() : Array.Empty<JsonElement>()),channel.Id,now-3600,now+60).FirstOrDefault(s=>HostRelevance.OnAir(hostName,s.Title+" "+s.Episode,s.Start,s.End,now));
            HostLiveButton.Visibility=onAir!=null ? Visibility.Visible : Visibility.Collapsed; hostLiveDescription=onAir!=null?hostName+" is on air now · "+onAir.Title:""; HostContext.Text=hostLiveDescription.Length>0?hostLiveDescription:"Shows and episodes first · station available below";
        }
        catch { if(revision==hostRevision) HostLiveButton.Visibility=Visibility.Collapsed; }
        finally { hostScheduleLoading=false; if(revision==hostRevision) hostScheduleFetched=DateTimeOffset.UtcNow; }
    }
    private void HostStationClick(object sender, RoutedEventArgs e)
    {
        // Opens the station only when IsSirius accepts its URL.
        if(IsSirius(hostStationUrl)) OpenEpisode(new Episode{Title=hostName+" · station",Url=hostStationUrl});
    }
    private void ClearHostClick(object sender, RoutedEventArgs e)
    {
        // Bumping the revision makes any host search or schedule fetch still running discard its
        // result; clearing renderKey makes RefreshEpisodeList render again.
        hostRevision++; hostName=""; hostSearchPending=false; HostActions.Visibility=Visibility.Collapsed; renderKey=""; RefreshEpisodeList();
    }
    /// <summary>
    /// Looks for an "on now" button, or failing that a button whose playback target is a live
    /// channel, and clicks its centre with DevTools mouse events.
    /// </summary>
    private async Task PlayOnNowForTestAsync()
    {
        Views.SelectedItem=PlayerTab; await Task.Delay(150);
        // Up to 40 attempts with 150 ms between them, roughly six seconds plus script time,
        // because the page may still be loading.
        for(var attempt=0;attempt<40;attempt++)
        {
            // The button is scrolled to the centre before it is measured, so the coordinates are
            // inside the viewport. When it is missing, the script reports every main button and
            // role=button element for diagnosis.
            var keyed=await EvaluatePlaybackAsync("(()=>{const buttons=[...document.querySelectorAll('main button')];const button=buttons.find(b=>/on\\s*now/i.test((b.getAttribute('aria-label')||'')+' '+(b.textContent||'')))||buttons.find(b=>window.__airwavePlaybackTarget?.(b)?.entityType==='channel-linear');if(!button)return {controlMissing:true,hook:typeof window.__airwavePlaybackTarget,controls:buttons.map(b=>({label:b.getAttribute('aria-label')||b.textContent,qa:b.getAttribute('data-qa'),target:window.__airwavePlaybackTarget?.(b)})),roles:[...document.querySelectorAll('main [role=button]')].map(b=>({tag:b.tagName,label:b.getAttribute('aria-label')||b.textContent,qa:b.getAttribute('data-qa')}))};button.scrollIntoView({block:'center'});const r=button.getBoundingClientRect();return {...window.__airwavePlaybackTarget?.(button),x:r.left+r.width/2,y:r.top+r.height/2};})()");
            onNowForTest=keyed;
            if(keyed is { ValueKind:JsonValueKind.Object } value && value.TryGetProperty("x", out _)) break;
            await Task.Delay(150);
        }
        // Uses the last stored result; if no attempt found coordinates, nothing is clicked.
        if(onNowForTest is not { ValueKind:JsonValueKind.Object } owner || !owner.TryGetProperty("x", out _)) return;
        var x=owner.GetProperty("x").GetDouble(); var y=owner.GetProperty("y").GetDouble();
        // The 100 ms pause after the move comes before the press.
        await Player.CoreWebView2.CallDevToolsProtocolMethodAsync("Input.dispatchMouseEvent", JsonSerializer.Serialize(new { type="mouseMoved", x, y })); await Task.Delay(100);
        await Player.CoreWebView2.CallDevToolsProtocolMethodAsync("Input.dispatchMouseEvent", JsonSerializer.Serialize(new { type="mousePressed", x, y, button="left", clickCount=1 }));
        await Player.CoreWebView2.CallDevToolsProtocolMethodAsync("Input.dispatchMouseEvent", JsonSerializer.Serialize(new { type="mouseReleased", x, y, button="left", clickCount=1 }));
    }
    private async Task AlertFeedProbeAsync()
    {
        // Returns null when the module lacks the probe export; the result stays in alertFeedProbe.
        alertFeedProbe=await EvaluatePlaybackAsync("(async()=>{const s=await import("+JsonSerializer.Serialize(nativeCastSdkUrl)+");return s.__airwaveAlertFeedProbe?await s.__airwaveAlertFeedProbe('194adbca-34d6-cb94-b153-3488ee563308'):null;})()",true);
    }
    private async Task ProbeSdkForTestAsync()
    {
        // Reports the module's export names and readiness, and reports play's type only once
        // playback is ready. On failure it returns the error name and message with URLs replaced.
        sdkProbeForTest=await EvaluatePlaybackAsync("(async()=>{try{const sdk=await import("+JsonSerializer.Serialize(nativeCastSdkUrl)+");return {module:"+JsonSerializer.Serialize(nativeCastSdkUrl)+",exports:Object.keys(sdk),apiType:typeof sdk.t,ready:sdk.__airwavePlaybackReady?.()??false,playType:sdk.__airwavePlaybackReady?.()?typeof sdk.t?.()?.play:'not initialized',source:sdk.__airwavePlaybackSource?.()};}catch(e){return {errorName:e.name,error:String(e.message).replace(/https?:\\/\\/[^ ]+/g,'[module URL]')};}})()",true);
    }
    private async Task ReadPageInfoForTestAsync()
    {
        // Limits the snapshot's size: main text to 10,000 characters, 8 cards, node text to 200
        // characters and 100 links, with query strings cut from link addresses.
        pageInfoForTest=await EvaluatePlaybackAsync("(()=>{const m=document.querySelector('main');return {historyKeys:Object.keys(history.state||{}),title:document.title,text:(m?.innerText||'').slice(0,10000),cards:[...(m?.querySelectorAll('[data-qa=content-item-title]')||[])].slice(0,8).map(n=>{const c=n.closest('[aria-label]');return {title:n.textContent,qa:c?.getAttribute('data-qa'),nodes:[...(c?.querySelectorAll('[data-qa]')||[])].map(e=>({qa:e.getAttribute('data-qa'),text:e.textContent?.trim().slice(0,200),label:e.getAttribute('aria-label')}))};}),inputs:[...document.querySelectorAll('input')].map(e=>({type:e.type,placeholder:e.placeholder,label:e.getAttribute('aria-label'),qa:e.getAttribute('data-qa')})),links:[...(m?.querySelectorAll('a[href]')||[])].slice(0,100).map(a=>({text:a.innerText,url:a.href.split('?')[0]}))};})()");
    }
    private async Task CastLiveForTestAsync(string id)
    {
        // Acts only for a GUID id and a connected cast bridge.
        if (!Guid.TryParse(id, out _) || castBridge?.Connected != true) return;
        try {
            await castBridge.LoadEntityAsync("channel-linear", id, "Live SiriusXM", 0, 0, default, true);
            // After a successful load, the local playing episode, playlist, pending episode and
            // resume state are cleared.
            listening.PlayingEpisode = currentEpisodeUrl = ""; listening.PlayingPlaylist = ""; pendingEpisode = null; resumeAfterStart = null;
        } catch { Status.Text = "Native live test tune failed."; }
    }
    /// <summary>
    /// Writes a PNG of the player into TestArtifacts, replacing the previous capture each time.
    /// </summary>
    private async Task CapturePlayerForTestAsync() { Directory.CreateDirectory(Path.Combine(dataFolder, "TestArtifacts")); await using var file=File.Create(Path.Combine(dataFolder,"TestArtifacts","player-test.png")); await Player.CoreWebView2.CapturePreviewAsync(Microsoft.Web.WebView2.Core.CoreWebView2CapturePreviewImageFormat.Png,file); }
    private async Task ReadNativeSourceForTestAsync() => testNativeSource=await GetCurrentNativeCastSourceAsync();
    private async Task TuneLiveForTestAsync(string id)
    {
        // Intent and time are recorded before the play call, so they are set even if the tune then
        // fails.
        if(!Guid.TryParse(id,out _)) return; localCastPlayIntent=true; localCastIntentAt=DateTimeOffset.UtcNow;
        try { await EvaluatePlaybackAsync("(async()=>{const sdk=await import("+JsonSerializer.Serialize(nativeCastSdkUrl)+");await sdk.t().play("+JsonSerializer.Serialize(id)+",'channel-linear');return true;})()",true); Status.Text="Live channel tune requested."; }
        catch { Status.Text="Live channel test tune failed. Check Player & sign in."; }
    }
    /// <summary>
    /// Same as the live tune but for episode-audio and without a catch, so a script failure reaches
    /// the caller.
    /// </summary>
    private async Task TuneEpisodeForTestAsync(string id) { if(!Guid.TryParse(id,out _)) return; localCastPlayIntent=true; localCastIntentAt=DateTimeOffset.UtcNow; await EvaluatePlaybackAsync("(async()=>{const sdk=await import("+JsonSerializer.Serialize(nativeCastSdkUrl)+");await sdk.t().play("+JsonSerializer.Serialize(id)+",'episode-audio');return true;})()",true); }
    private void StartIntegrationDriver()
    {
        // Without --test-control no heading observer or pipe server is set up.
        if(!Environment.GetCommandLineArgs().Contains("--test-control")) return;
        // Keeps the last 200 catalog titles, removing the oldest first.
        DependencyPropertyDescriptor.FromProperty(System.Windows.Controls.TextBlock.TextProperty,typeof(System.Windows.Controls.TextBlock)).AddValueChanged(CatalogTitle,(_,_)=>{observedHeadings.Add(CatalogTitle.Text);if(observedHeadings.Count>200)observedHeadings.RemoveAt(0);});
        // The pipe name is per user and gets an extra suffix for isolated test profiles; it allows
        // one instance and current-user clients only. Each connection handles a single line and
        // reply. Stage files are written before and after the command runs. A failing command
        // writes integration-error.txt and replies with its exception type name, cancellation ends
        // the loop, and any other error is logged before a new pipe is created.
        _=Task.Run(async()=>{while(!integrationStop.IsCancellationRequested){try{using var pipe=new NamedPipeServerStream(@"FendeVio.Test."+Environment.UserName+(App.IsTestProfile?".isolated"+App.TestTag:""),PipeDirection.InOut,1,PipeTransmissionMode.Byte,PipeOptions.CurrentUserOnly|PipeOptions.Asynchronous);await pipe.WaitForConnectionAsync(integrationStop.Token);using var reader=new StreamReader(pipe,new UTF8Encoding(false),false,1024,true);using var writer=new StreamWriter(pipe,new UTF8Encoding(false),1024,true){AutoFlush=true};var line=await reader.ReadLineAsync(integrationStop.Token);if(line==null)continue;using var doc=JsonDocument.Parse(line);File.WriteAllText(Path.Combine(dataFolder,"integration-stage.txt"),"Start "+(doc.RootElement.TryGetProperty("command",out var stageCommand)?stageCommand.GetString():"unknown"));object response;try{response=await Dispatcher.InvokeAsync(()=>RunIntegrationCommand(doc.RootElement));}catch(Exception ex){File.WriteAllText(Path.Combine(dataFolder,"integration-error.txt"),ex.ToString());response=new{error=ex.GetType().Name};}await writer.WriteLineAsync(JsonSerializer.Serialize(response));File.WriteAllText(Path.Combine(dataFolder,"integration-stage.txt"),"Replied "+(doc.RootElement.TryGetProperty("command",out var replyCommand)?replyCommand.GetString():"unknown"));}catch(OperationCanceledException){break;}catch(Exception ex){try{File.WriteAllText(Path.Combine(dataFolder,"integration-error.txt"),ex.ToString());}catch{}}}});
    }
}
