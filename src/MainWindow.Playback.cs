/*
 * Opens library items, seeks, saves the listening library and drives the live-show picker for a
 * window whose player runs in WebView2. OpenEpisode routes an item by kind and parsed entity,
 * then, inside a playbackTransitions ticket, plays it on the cast receiver, in the page's own
 * player through the SDK module, or by navigating. Seeks and live jumps record
 * playbackTransitions.Revision before awaiting and drop their result if it has changed.
 * RenderLiveShows and RefreshLiveShowsAsync call each other: a render starts a refresh once the
 * list is 60 seconds old, and every refresh ends by rendering again.
 */
using System.IO;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace FendeVio;

public partial class MainWindow : Window
{
    /// <summary>
    /// Delegates to the constructor overload that takes a bool, passing true.
    /// </summary>
    public MainWindow() : this(true)
    {
    }

    /// <summary>
    /// Async void, so failures inside the transition are caught below rather than reaching the
    /// caller. The routing order is category, then the authentication check, then host, then
    /// castable entity.
    /// </summary>
    async void OpenEpisode(Episode item, string? playlist = null,
        PlaybackReturnPoint? returnPoint = null, double liveStart = 0)
    {
        // Does nothing once the library is closed or before WebView2 has its core.
        if(libraryClosed || Player.CoreWebView2 is null) return;
        if(item.Kind=="category")
        {
            // Strips the prefix, so "category:news" selects the category "news".
            SetCategory(item.Url["category:".Length..]);
            return;
        }
        // A true result from the authentication check ends the open here, before any playback
        // state changes.
        if(await CheckAuthenticationAsync()) return;
        if(item.Kind=="host")
        {
            await OpenHostAsync(item);
            return;
        }
        // A null parse means the item is not a playable entity. Sirius episode pages are navigated
        // to and other Sirius links go through the catalog. Anything else only scrolls its card
        // into view, matched by title, which is JSON-serialized so quotes become a valid script
        // string.
        var entity = CastEntity.Parse(item.Url);
        if(entity is null)
        {
            if(IsSirius(item.Url)) { if(item.Url.Contains("/episode-")) Navigate(item.Url); else await OpenCatalogDestinationAsync(item); return; }
            var serializedTitle=JsonSerializer.Serialize(item.Title);
            await Player.CoreWebView2.ExecuteScriptAsync($"[...document.querySelectorAll('[data-qa=content-item-title]')].find(e=>e.textContent.trim()==={serializedTitle})?.scrollIntoView({{block:'center'}})");
            Status.Text="This card is shown in the player. Use its controls to load or open it."; return;
        }
        // Opening with a return point starts a return, and a fresh open cancels any pending one,
        // before the Previous button is refreshed.
        if(returnPoint is not null) playbackHistory.BeginReturn(returnPoint); else playbackHistory.CancelReturn();
        UpdatePreviousButton();
        var restoreNotice="";
        // The ticket is checked in the catch block so that only the newest transition reports a
        // failure.
        var ticket=playbackTransitions.Begin();
        navigationRevision++;
        ResetPendingPlayback();
        // An explicit playlist wins. Otherwise the filter's selection is used only if it names an
        // existing playlist, else "".
        var playlistName=playlist??(listening.Playlists.ContainsKey(PlaylistFilter.SelectedItem as string ?? "") ? PlaylistFilter.SelectedItem as string ?? "" : "");
        var stored=Remember(item);
        // Example: an unfinished podcast stored at 120 s starts at 120. A live channel reached
        // through a return point starts at 0, because its earlier position is restored separately
        // on the receiver.
        var position=returnPoint is not null && entity.Type!="channel-linear" ? returnPoint.Position : entity.Type is "episode-audio" or "episode-podcast" && !stored.HasListened ? stored.Position : 0;
        // Holds the selection while tuning. It is cleared only after the transition succeeds, or
        // by ResetPendingPlayback on failure.
        pendingSelection=new(stored,entity,position);
        Status.Text="Tuning · "+stored.Title;
        try { await playbackTransitions.RunAsync(ticket,async token=>{
        var currentNativeSource=await GetCurrentNativeCastSourceAsync();
        // Remembers which source the page was playing before this change.
        lastLocalCastSource=SourceKey(currentNativeSource);
        // Each await is followed by a cancellation check, so a superseded transition stops before
        // it changes more state.
        token.ThrowIfCancellationRequested();
        // Casting is no longer wanted but a receiver is still connected, so it is disconnected and
        // the page flag is cleared first.
        if(!castDesired && castBridge?.Connected==true) { await castBridge.DisconnectAsync(); await EvaluatePlaybackAsync("window.__airwaveNativeCastActive=false",false); token.ThrowIfCancellationRequested(); }
        if(castDesired && castBridge?.Connected==true)
        {
            await castBridge.LoadEntityAsync(entity.Type,entity.Id,stored.Title,position,0,token,true);
            // Cancellation is rethrown so the transition aborts. Any other restore failure only
            // sets a notice, and the channel keeps playing live.
            if(returnPoint is not null && entity.Type=="channel-linear")
                try { restoreNotice=await RestorePreviousLiveCastAsync(returnPoint,token); }
                catch(OperationCanceledException) { throw; }
                catch { restoreNotice="Returned to the live channel; the receiver could not restore the earlier position."; }
            if(liveStart>0 && entity.Type=="channel-linear")
                try { restoreNotice=await SeekSongStartCastAsync(entity.Id,liveStart,token); }
                catch(OperationCanceledException) { throw; }
                catch { restoreNotice="Playing live; the receiver could not reach this song's beginning."; }
            // Pauses the page player so audio does not also play locally while the receiver plays.
            await PauseLocalForCastAsync(token);
            progressEngine="cast";
        }
        else if(nativeCastSdkUrl.Length>0)
        {
            // Throws if the page player never starts. The catch block below turns that into the
            // failure message.
            await StartLocalPlaybackAsync(stored,entity,token);
            token.ThrowIfCancellationRequested();
            progressEngine="local";
            if(liveStart>0 && entity.Type=="channel-linear")
                try { restoreNotice=await SeekSongStartLocalAsync(entity.Id,stored.Title,liveStart,token); }
                catch(OperationCanceledException) { throw; }
                catch { restoreNotice="Playing live; the player could not reach this song's beginning."; }
            // A restored return position replaces any pending resume. Otherwise the chosen start
            // position is stored for a later resume, but only when it is positive.
            if(returnPoint is not null) { try { restoreNotice=await RestorePreviousLocalAsync(returnPoint,token); } catch(OperationCanceledException) { throw; } catch { restoreNotice="Returned to the previous item; the player could not restore its earlier position."; } resumeAfterStart=null; }
            else { resumeAfterStart=position>0?stored:null; resumeAfterPosition=position; }
        }
        else if(entity.Type is "episode-audio" or "episode-podcast" && IsSirius(stored.SourcePage)) { Navigate(stored.SourcePage); pendingEpisode=stored; resumeAfterStart=position>0?stored:null; resumeAfterPosition=position; }
        else Navigate(stored.Url);
        // If this is cancelled after navigation, the library records below are not updated.
        token.ThrowIfCancellationRequested();
        // Only episodes record a playing playlist and episode URL. Channels clear both.
        listening.PlayingPlaylist=entity.Type is "episode-audio" or "episode-podcast" ? playlistName : "";
        listening.PlayingEpisode=currentEpisodeUrl=entity.Type is "episode-audio" or "episode-podcast" ? stored.Url : "";
        pendingSelection=null; listening.NextAfterRemovedCurrent="";
        stored.LastOpened=DateTimeOffset.UtcNow;
        await RenderPlaybackHandoffAsync(stored,entity);
        if(restoreNotice.Length!=0)
        {
            Status.Text=restoreNotice;
            // The alert banner shows the notice only for a song-start jump on the channel the
            // visible alert belongs to.
            if(liveStart>0 && visibleAlert?.ChannelId==entity.Id) AlertBannerDetail.Text=visibleAlert.Detail+" · "+restoreNotice;
        }
        // Persists LastOpened and the new playing fields.
        WriteLibrary();
        });}
        catch
        {
            // Failures of a superseded ticket are ignored, so a newer transition's UI is not
            // overwritten.
            if(playbackTransitions.IsCurrent(ticket))
            {
                playbackHistory.CancelReturn();
                UpdatePreviousButton();
                ResetPendingPlayback();
                Status.Text="Could not tune this item. Try again or open Player & sign in.";
                ShowPlaybackProblem(stored.Title);
            }
        }
    }

    /// <summary>
    /// Walks the selected playlist, or "Listen next" when none valid is selected, in order. It
    /// opens the first key that resolves to an episode not yet listened to, and skips keys missing
    /// from Episodes.
    /// </summary>
    void OpenNextClick(object sender, RoutedEventArgs e)
    {
        var name=PlaylistFilter.SelectedItem as string;
        if(name is null || !listening.Playlists.ContainsKey(name)) name="Listen next";
        var next=listening.Playlists[name].Select(key=>listening.Episodes.GetValueOrDefault(key)).FirstOrDefault(item=>item is not null && !item.HasListened);
        if(next is not null) OpenEpisode(next,name,null,0);else LibraryStatus.Text="No unplayed episodes in "+name+".";
    }

    /// <summary>
    /// Clears catalog-scoped browsing before switching to the library tab and refreshing its list.
    /// </summary>
    void OpenLibraryClick(object sender, RoutedEventArgs e)
    {
        catalogLoadPending=browsePageScoped=false;
        LeaveSearchForBrowse();
        Views.SelectedItem=LibraryTab;
        RefreshEpisodeList();
    }
    void OnLibraryKey(object sender, KeyEventArgs e)
    {
        // Ctrl+F moves focus to search and selects its text.
        if(e.Key==Key.F && Keyboard.Modifiers==ModifierKeys.Control) { SearchBubbleInput.Focus(); SearchBubbleInput.SelectAll(); e.Handled=true; return; }
        // Enter opens the episode only while the list itself has keyboard focus. With Alt held,
        // WPF reports Key.System and puts the real key in SystemKey, so Alt+Left is read from
        // there.
        if(e.Key==Key.Enter && EpisodeList.IsKeyboardFocusWithin && EpisodeList.SelectedItem is Episode item) { OpenEpisode(item); e.Handled=true; }
        else if((e.Key==Key.System ? e.SystemKey : e.Key)==Key.Left && Keyboard.Modifiers==ModifierKeys.Alt) { BackClick(this,new RoutedEventArgs()); e.Handled=true; }
    }

    /// <summary>
    /// Clears any pending resume before the relative 30-second seek.
    /// </summary>
    void SeekBackClick(object sender, RoutedEventArgs e) { resumeAfterStart=null; Seek(-30,false); }
    void CastClick(object sender, RoutedEventArgs e) => OpenCastPicker();
    void SeekForwardClick(object sender, RoutedEventArgs e) { resumeAfterStart=null; Seek(30,false); }
    void ResumeClick(object sender, RoutedEventArgs e)
    {
        var selected=SelectedEpisode();
        // Requires a positive saved position. The title is passed on so the seek can confirm the
        // right item is playing.
        if(selected is null || selected.Position<=0) { LibraryStatus.Text="Select an episode with a saved position, open it and start playback first."; return; }
        Seek(selected.Position,true,selected.Title);
    }
    /// <summary>
    /// Fire-and-forget wrapper for the click handlers.
    /// </summary>
    void Seek(double seconds, bool absolute, string expectedTitle="") => _=SeekAsync(seconds,absolute,expectedTitle);
    async Task SeekAsync(double seconds, bool absolute, string expectedTitle="")
    {
        // Seeks are ignored while a transition is running.
        if(Player.CoreWebView2 is null || playbackTransitions.Busy) return;
        var revision=playbackTransitions.Revision;
        // A connected receiver takes the seek instead of the page.
        if(castBridge?.Connected==true) { await SeekCastAsync(seconds,absolute,expectedTitle); return; }
        progressEngine="local";
        if(expectedTitle.Length!=0 && nativeCastSdkUrl.Length!=0)
        {
            // Collects the distinct entity ids of library episodes whose title matches, ignoring
            // case. One id is used directly. Two episodes with the same title but different ids
            // fall back to the now-playing title match, or to "".
            var candidates=listening.Episodes.Values.Where(e=>e.Title.Equals(expectedTitle,StringComparison.OrdinalIgnoreCase)).Select(e=>CastEntity.Parse(e.Url)?.Id).Where(id=>id is not null).Distinct().ToArray();
            var expectedId=candidates.Length==1 ? candidates[0] : nowMedia?.Title==expectedTitle ? nowMedia.EntityId : "";
            var currentSource=await GetCurrentNativeCastSourceAsync();
            // A transition that started during the await makes this seek stale.
            if(playbackTransitions.Busy || revision!=playbackTransitions.Revision) return;
            // When the page's source id matches, the title check in the script is skipped by
            // clearing the title. A known but different id stops the seek.
            if(!string.IsNullOrEmpty(expectedId) && currentSource?.Id==expectedId) expectedTitle="";
            else if(!string.IsNullOrEmpty(expectedId)) { Status.Text="Start the selected episode before resuming."; return; }
        }
        // Invariant culture keeps a dot decimal for the script, so 12.5 is written as "12.5" even
        // where the culture uses "12,5".
        var amount=seconds.ToString(CultureInfo.InvariantCulture);
        var expected=JsonSerializer.Serialize(expectedTitle);
        // Picks a playing media element, or else one that has played. It clamps the target into
        // each seekable range and keeps the closest result. Example: a target of 500 with ranges
        // 0–100 and 400–450 gives 100 and 450, so 450 is chosen and the message is "Moved to
        // 7:30".
        var seekScript="(() => { const m=[...document.querySelectorAll('audio,video')].find(m=>!m.paused)||[...document.querySelectorAll('audio,video')].find(m=>m.currentTime>0);"+$"if({expected} && (document.querySelector('footer [data-qa=mediaPlayer-track-metadata-bottom]')?.textContent?.trim() || navigator.mediaSession?.metadata?.title) !== {expected}) return 'Open the selected episode and start playback before resuming.';"+"if(!m || !m.seekable.length) return 'Seeking is unavailable here. Use the controls in Player & sign in.';const desired="+(absolute?amount:"m.currentTime+("+amount+")")+"; let target=null; for(let i=0;i<m.seekable.length;i++){const a=m.seekable.start(i),b=m.seekable.end(i); const clamped=Math.max(a,Math.min(b,desired)); if(target===null || Math.abs(clamped-desired)<Math.abs(target-desired))target=clamped;}try { m.currentTime=target; return 'Moved to '+Math.floor(target/60)+':'+String(Math.floor(target%60)).padStart(2,'0'); } catch { return 'The player did not allow seeking. Use its official controls.'; } })()";
        try
        {
            // ExecuteScriptAsync returns JSON text, so the returned string is deserialized.
            var result=JsonSerializer.Deserialize<string>(await Player.CoreWebView2.ExecuteScriptAsync(seekScript)) ?? "";
            // The message is shown only if no transition began while the script ran.
            if(revision==playbackTransitions.Revision) Status.Text=LibraryStatus.Text=result;
        }
        catch(Exception exception) when(exception is InvalidOperationException or COMException)
            { Status.Text=LibraryStatus.Text="Player is not ready to seek."; }
    }
    /// <summary>
    /// Captures the cast session into the library first. It then writes a temporary file and moves
    /// it over the real one, so a failed write leaves the previous file in place.
    /// </summary>
    void WriteLibrary()
    {
        CaptureCastSession();
        try { File.WriteAllText(LibraryFile+".tmp",JsonSerializer.Serialize(listening,new JsonSerializerOptions{WriteIndented=true})); File.Move(LibraryFile+".tmp",LibraryFile,true); lastLibraryWrite=DateTimeOffset.UtcNow; }
        catch(Exception error) when(error is IOException or UnauthorizedAccessException) { LibraryStatus.Text="Could not save the listening library. Check folder permissions and disk space."; }
    }

    /// <summary>
    /// Runs once: it stops timers, cancels the integration token and sets libraryClosed, which
    /// makes OpenEpisode return early. It saves only if the library finished loading.
    /// </summary>
    void CloseLibrary()
    {
        if(libraryClosed) return;
        alertToast?.Close();alertTimer.Stop();
        spectrumTimer.Stop();eqDebounce.Stop();seekDebounce.Stop();integrationStop.Cancel();libraryClosed=true;
        catalogTimer?.Stop();
        if(libraryReady) WriteLibrary();
    }

    void RenderLiveShows(PlaybackSnapshot? media)
    {
        // The picker applies only to a live snapshot while a receiver is connected.
        var live=media?.Live==true && castBridge?.Connected==true;
        LiveShowsPanel.Visibility=live?Visibility.Visible:Visibility.Collapsed;
        // Leaving live or changing channel discards the cached shows and the fetch time. The
        // updatingLiveShows guard keeps LiveShowSelected from reacting to the reset.
        if(!live || liveShowsChannel!=media?.EntityId)
        {
            liveShows=[];
            liveShowsFingerprint="";
            liveShowsChannel=live ? media!.EntityId : "";
            liveShowsFetched=default;
            updatingLiveShows=true;LiveShowPicker.ItemsSource=null;updatingLiveShows=false;
        }
        if(!live)return;
        LiveShowPicker.IsEnabled=!liveActionBusy && media!.CanSeek && liveShows.Count>0;
        LiveShowsHint.Text=loadingLiveShows ? "Loading show times…" : liveShows.Count==0 ? "Show times unavailable for this channel." : "Choose a show to jump to its start";
        // The list is not rebuilt while the dropdown is open, so it does not change under the
        // user.
        if(!LiveShowPicker.IsDropDownOpen)
        {
            // Keeps shows that overlap the buffer window and marks them jumpable only when they
            // start inside it. Example: in a window from 1000 to 2000, a show from 900 to 1100 is
            // listed but cannot be jumped to, and a show starting at 2100 is dropped.
            var visible=liveShows.Where(s=>s.Start<=media!.WindowEndTimestamp && s.End>media.WindowStartTimestamp).Select(s=>s with{CanJump=s.Start>=media!.WindowStartTimestamp}).ToList();
            var fingerprint=string.Join("|",visible.Select(s=>$"{s.Id}:{s.Start}:{s.End}:{s.Title}:{s.Episode}:{s.CanJump}"));
            updatingLiveShows=true;
            // The fingerprint avoids replacing ItemsSource when nothing visible has changed.
            if(fingerprint!=liveShowsFingerprint){LiveShowPicker.ItemsSource=visible;liveShowsFingerprint=fingerprint;}
            // Selects the show that contains the current live timestamp.
            LiveShowPicker.SelectedItem=LiveBufferSchedule.At(LiveShowPicker.Items.OfType<LiveBufferShow>(),media!.LiveTimestamp);
            updatingLiveShows=false;
        }
        if(!media!.CanSeek) LiveShowsHint.Text="This channel does not provide a seekable live buffer.";
        if(!loadingLiveShows && liveShows.Count>0 && !LiveShowPicker.Items.OfType<LiveBufferShow>().Any(s=>s.CanJump)) LiveShowsHint.Text="Show beginnings are outside the buffer. The seek slider still covers the available audio.";
        // The hint is hidden only when shows exist, the buffer is seekable and at least one show
        // can be jumped to.
        LiveShowsHint.Visibility=liveShows.Count!=0 && media.CanSeek && LiveShowPicker.Items.OfType<LiveBufferShow>().Any(s=>s.CanJump) ? Visibility.Collapsed : Visibility.Visible;
        RestartLiveShowButton.IsEnabled=!liveActionBusy && media.CanSeek && LiveShowPicker.SelectedItem is LiveBufferShow { CanJump:true };
        // A default liveShowsFetched makes the elapsed time large, so the first live render
        // fetches at once. Later fetches wait 60 seconds.
        if(!loadingLiveShows && media.WindowStartTimestamp>0 && (DateTimeOffset.UtcNow-liveShowsFetched).TotalSeconds>=60) _=RefreshLiveShowsAsync(media);
    }

    async Task RefreshLiveShowsAsync(PlaybackSnapshot media)
    {
        // With no adapter, the attempt is still stamped as fetched, so renders do not retry for
        // another 60 seconds.
        if(liveShowsSdkUrl.Length==0)
        {
            liveShowsMetadataStatus="adapter unavailable";
            liveShowsFetched=DateTimeOffset.UtcNow;
            return;
        }
        liveShowsMetadataStatus="loading";
        loadingLiveShows=true;LiveShowsHint.Text="Loading show times…";
        try
        {
            // The channel and window bounds are JSON-serialized into the script. A missing export
            // yields an empty array.
            var script="(async()=>{const sdk=await import("+JsonSerializer.Serialize(liveShowsSdkUrl)+");return await sdk.__airwaveLiveShows?.("+JsonSerializer.Serialize(media.EntityId)+","+JsonSerializer.Serialize(media.WindowStartTimestamp)+","+JsonSerializer.Serialize(media.WindowEndTimestamp)+")??[];})()";
            // Waits at most 20 seconds. A timeout is caught below and recorded as the exception's
            // type name.
            var result=await EvaluatePlaybackAsync(script,true).WaitAsync(TimeSpan.FromSeconds(20));
            liveShowsMetadataStatus=result.ValueKind==JsonValueKind.Array ? $"received {result.GetArrayLength()}" : "invalid response";
            var current=castBridge?.Media;
            // The result is applied only if the same live channel is still connected, and it is
            // parsed against the receiver's current window rather than the requested one.
            if(current is { Live:true } && castBridge!.Connected && current.EntityId==media.EntityId && liveShowsChannel==media.EntityId)
                liveShows=LiveBufferSchedule.Parse(result,media.EntityId,current.WindowStartTimestamp,current.WindowEndTimestamp);
        }
        catch(Exception exception) { liveShowsMetadataStatus=exception.GetType().Name; }
        finally
        {
            loadingLiveShows=false;
            // The fetch time is stamped only if the channel did not change meanwhile. The render
            // then uses the latest snapshot.
            if(liveShowsChannel==media.EntityId) liveShowsFetched=DateTimeOffset.UtcNow;
            RenderLiveShows(nowMedia);
        }
    }

    async void RestartLiveShowClick(object sender, RoutedEventArgs e)
    {
        if(LiveShowPicker.SelectedItem is LiveBufferShow show) await JumpToLiveShowAsync(show);
    }

    async void LiveShowSelected(object sender, SelectionChangedEventArgs e)
    {
        // Ignores selections made by the code itself and selections made while a jump is running.
        if(updatingLiveShows || liveActionBusy || LiveShowPicker.SelectedItem is not LiveBufferShow show) return;
        await JumpToLiveShowAsync(show);
    }

    async Task JumpToLiveShowAsync(LiveBufferShow show)
    {
        // Re-checks against the receiver's current snapshot, because the buffer may have moved
        // past the show's start since it was listed.
        if(playbackTransitions.Busy || liveActionBusy || castBridge?.Connected!=true || castBridge.Media is not {Live:true,CanSeek:true} current || current.EntityId!=show.Channel || show.Start<current.WindowStartTimestamp || show.Start>current.WindowEndTimestamp)
        { Status.Text="This show's beginning is no longer in the available live buffer."; return; }
        var revision=playbackTransitions.Revision;
        // Disables the picker and Go Live while the seek runs. The finally block re-renders to
        // restore them.
        liveActionBusy=true;LiveShowPicker.IsEnabled=false;GoLiveButton.IsEnabled=false;
        try
        {
            await castBridge.SeekLiveAsync(show.Start,show.Channel,playbackTransitions.CurrentToken);
            // A transition that started meanwhile owns the display, so nothing is shown.
            if(revision!=playbackTransitions.Revision) return;
            RenderCastNowPlaying();Status.Text="Jumped to "+show.Title;
        }
        catch(OperationCanceledException){}
        catch(InvalidOperationException exception) { Status.Text=exception.Message; }
        catch { Status.Text="The receiver could not jump to this show. Try Go Live to recover."; }
        finally
        {
            liveActionBusy=false;
            RenderCastNowPlaying();
        }
    }

    /// <summary>
    /// Stores the page element health and the SDK health together as an object with "element" and
    /// "native" members.
    /// </summary>
    async Task ReadMediaHealthForTestAsync()
    {
        var local=await EvaluatePlaybackAsync(mediaHealthScript,false);
        var nativeScript="(async()=>{const s=await import("+JsonSerializer.Serialize(nativeCastSdkUrl)+");return s.__airwavePlaybackHealth?.()??null;})()";
        var nativeHealth=await EvaluatePlaybackAsync(nativeScript,true);
        mediaHealthForTest=JsonSerializer.SerializeToElement(new{element=local,native=nativeHealth});
    }

    // Starts the entity in the page's own player and waits until it plays. Without `tune`, an entity the page
    // already holds is resumed where it is instead of being tuned again.
    async Task StartLocalPlaybackAsync(Episode episode,CastEntity entity,CancellationToken token,bool tune=true)
    {
        // The baseline epoch and node let the wait below detect that the page switched media.
        var before=await EvaluatePlaybackAsync(mediaHealthScript,false);
        var sameSource=(await GetCurrentNativeCastSourceAsync())?.Id==entity.Id;
        token.ThrowIfCancellationRequested();
        localBootstrapCount++;
        // Skips the play call only when tune is false and the page already holds this entity.
        if(tune || !sameSource)
            await EvaluatePlaybackAsync("(async()=>{const sdk=await import("+JsonSerializer.Serialize(nativeCastSdkUrl)+");await sdk.t().play("+JsonSerializer.Serialize(entity.Id)+","+JsonSerializer.Serialize(entity.Type)+");return true;})()",true);
        // A failed wait throws, and OpenEpisode's catch reports it.
        if(!await WaitForLocalStartAsync(entity,before,sameSource,token)) throw new InvalidOperationException("The player did not start "+episode.Title+".");
    }

    /// <summary>
    /// Polls 48 times at 250 ms, about 12 seconds. It returns true once the matching source is
    /// playing, ready and error-free and its position rises by more than 0.08 s on two polls in a
    /// row. Example: 10.0, 10.25, 10.5 succeeds on the third poll, and any poll that fails the
    /// checks resets the count.
    /// </summary>
    async Task<bool> WaitForLocalStartAsync(CastEntity entity,JsonElement before,bool sameSource,CancellationToken token)
    {
        double? previous=null;
        var stable=0;
        var resumed=false;
        for(var attempt=0;attempt<48;attempt++)
        {
            await Task.Delay(250,token);
            token.ThrowIfCancellationRequested();
            var source=await GetCurrentNativeCastSourceAsync();
            var health=await EvaluatePlaybackAsync(mediaHealthScript,false);
            var native=await EvaluatePlaybackAsync("(async()=>{const s=await import("+JsonSerializer.Serialize(nativeCastSdkUrl)+");return s.__airwavePlaybackHealth?.()??null;})()",true);
            // The page counts as bound to the new media if the source was already the same, the
            // SDK reports this entity, or the element's epoch or node changed from the baseline.
            var bound=sameSource ||
                native.ValueKind==JsonValueKind.Object && native.TryGetProperty("entity",out var boundEntity) && boundEntity.GetString()==entity.Id ||
                health.GetProperty("epoch").GetInt32()!=before.GetProperty("epoch").GetInt32() || health.GetProperty("node").GetInt32()!=before.GetProperty("node").GetInt32();
            var position=health.GetProperty("position").GetDouble();
            // From the third poll on, a matching, ready but paused source gets one resume call.
            if(!resumed && attempt>=2 && source?.Id==entity.Id && !health.GetProperty("playing").GetBoolean() &&
                health.GetProperty("ready").GetInt32()>=2 && native.ValueKind==JsonValueKind.Object &&
                native.TryGetProperty("entity",out var nativeEntity) && nativeEntity.GetString()==entity.Id)
            {
                resumed=true;
                await EvaluatePlaybackAsync("(async()=>{const s=await import("+JsonSerializer.Serialize(nativeCastSdkUrl)+");return await s.__airwaveResumeEntity?.("+JsonSerializer.Serialize(entity.Type)+","+JsonSerializer.Serialize(entity.Id)+");})()",true);
            }
            if(source?.Id==entity.Id && bound && health.GetProperty("playing").GetBoolean() && health.GetProperty("ready").GetInt32()>=2 &&
                health.GetProperty("error").GetInt32()==0)
            {
                if(previous is {} old && position>old+.08) stable++;else stable=0;
                previous=position;
                if(stable>=2){PlayerNotice.Visibility=Visibility.Collapsed;return true;}
            }else{previous=null;stable=0;}
            // Checks authentication on polls 0, 8, 16 and so on. Needing sign-in ends the wait as
            // a failure.
            if(attempt%8==0 && await CheckAuthenticationAsync()) {token.ThrowIfCancellationRequested();return false;}
        }
        return false;
    }
}
