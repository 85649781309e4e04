using System.ComponentModel;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using WebCore = Microsoft.Web.WebView2.Core;

namespace FendeVio;

public partial class MainWindow : Window
{
    private void InitializeNativeCastAdapter()
    {
        Player.CoreWebView2.AddWebResourceRequestedFilter("https://cdn.web-cloud.siriusxm.com/sxm-player-web/*/assets/src-*.js",
            WebCore.CoreWebView2WebResourceContext.Script);
        Player.CoreWebView2.WebResourceRequested += async (_, e) =>
        {
            if (!Uri.TryCreate(e.Request.Uri, UriKind.Absolute, out var uri) ||
                uri.Scheme != Uri.UriSchemeHttps ||
                uri.Host != "cdn.web-cloud.siriusxm.com" ||
                !uri.AbsolutePath.StartsWith("/sxm-player-web/", StringComparison.Ordinal) ||
                !uri.AbsolutePath.Contains("/assets/src-", StringComparison.Ordinal) ||
                !uri.AbsolutePath.EndsWith(".js", StringComparison.Ordinal) ||
                !string.IsNullOrEmpty(uri.Query)) return;

            var deferral = e.GetDeferral();
            nativeAdapterStatus = "loading";
            try
            {
                using var cancel = new CancellationTokenSource(TimeSpan.FromSeconds(15));
                using var request = new HttpRequestMessage(HttpMethod.Get, uri);
                request.Headers.TryAddWithoutValidation("Origin", "https://www.siriusxm.com");
                using var response = await nativeSdkHttp.SendAsync(request,
                    HttpCompletionOption.ResponseHeadersRead, cancel.Token);
                if (!response.IsSuccessStatusCode || response.Content.Headers.ContentLength > 3_145_728)
                { nativeAdapterStatus = "download rejected"; return; }
                using var stream = await response.Content.ReadAsStreamAsync(cancel.Token);
                using var reader = new StreamReader(stream, Encoding.UTF8);
                var source = await reader.ReadToEndAsync(cancel.Token);
                if (source.Length > 3_145_728) { nativeAdapterStatus = "download rejected"; return; }

                // Match syntax, never byte offsets; unrelated SDK updates must fail closed.
                var issuerMatches = Regex.Matches(source, @"issueCastingGrant:([A-Za-z_$][A-Za-z0-9_$]*)[,}]");
                if (issuerMatches.Count != 1 || !source.Contains("getAPI:()=>", StringComparison.Ordinal)) { nativeAdapterStatus = "unrecognized module"; return; }
                source += $"\nexport const __airwaveIssueCastingGrant=async()=>await {issuerMatches[0].Groups[1].Value}();\n";
                var api = Regex.Match(source, @"getAPI:\(\)=>([A-Za-z_$][A-Za-z0-9_$]*)");
                var factory = api.Success ? Regex.Match(source,
                    @"function " + Regex.Escape(api.Groups[1].Value) +
                    @"\([^)]*\)\{const [A-Za-z_$][A-Za-z0-9_$]*=([A-Za-z_$][A-Za-z0-9_$]*)\.getInstance\(([A-Za-z_$][A-Za-z0-9_$]*)\)") :
                    Match.Empty;
                if (factory.Success && source.Contains("static instances=new Map", StringComparison.Ordinal))
                    source += NativeSdkExports.Playback(factory.Groups[1].Value, factory.Groups[2].Value, api.Groups[1].Value);
                var channelApi = Regex.Match(source, @"channelPeek:([A-Za-z_$][A-Za-z0-9_$]*)[,}]");
                if (channelApi.Success) source += $$"""

export const __airwaveAlertFeedProbe=async(id)=>{const r=await {{channelApi.Groups[1].Value}}({entityId:id,entitled:true,size:40});const rows=[...(r?.previous||[]),...(r?.current?[r.current]:[]),...(r?.next||[])];return {count:rows.length,keys:Object.keys(r||{}),sample:rows.slice(0,2).map(x=>({entity:x.entity,decorations:x.decorations}))};};

""";
                var liveUpdateExports = Regex.Matches(source, @"liveUpdate:([A-Za-z_$][A-Za-z0-9_$]*)[,}]")
                    .Select(m => m.Groups[1].Value).Distinct().ToArray();
                if (liveUpdateExports.Length == 1) source += $$"""

export const __airwaveLiveShows=async(id,start,end)=>{if(!/^[0-9a-f-]{36}$/i.test(id)||!Number.isFinite(start)||!Number.isFinite(end)||end<=start||end-start>28800)throw new Error('Invalid live window');const r=await {{liveUpdateExports[0]}}({channelId:id,startTimestamp:new Date(start*1000).toISOString(),endTimestamp:new Date(end*1000).toISOString()});return (r?.episodes||[]).slice(0,200).map(e=>({Id:e.id||'',Title:e.showName||e.name||'',Episode:e.name||'',Start:Date.parse(e.startTimestamp)/1000,End:e.duration>0?(Date.parse(e.startTimestamp)+e.duration)/1000:0}));};

""";
                var sportEvent = Regex.Match(source, @"sportEvent:([A-Za-z_$][A-Za-z0-9_$]*)[,}]");
                var sportScores = Regex.Match(source, @"sportScores:([A-Za-z_$][A-Za-z0-9_$]*)[,}]");
                source += BuildAlertAdapter(channelApi.Success ? channelApi.Groups[1].Value : "null",
                    liveUpdateExports.Length == 1 ? liveUpdateExports[0] : "null",
                    sportEvent.Success ? sportEvent.Groups[1].Value : "null",
                    sportScores.Success ? sportScores.Groups[1].Value : "null");

                var headers = new StringBuilder(
                    "Content-Type: text/javascript; charset=utf-8\r\nCache-Control: no-store\r\n");
                // Preserve the origin's CORS and security headers; all other
                // origin headers are replaced.
                foreach (var name in new[]
                 {
                     "Access-Control-Allow-Origin", "Access-Control-Allow-Credentials",
                     "Cross-Origin-Resource-Policy", "Content-Security-Policy"
                 })
                {
                    if (response.Headers.TryGetValues(name, out var values))
                        headers.Append(name).Append(": ").Append(string.Join(", ", values)).Append("\r\n");
                }
                e.Response = Player.CoreWebView2.Environment.CreateWebResourceResponse(
                    new MemoryStream(Encoding.UTF8.GetBytes(source)), 200, "OK", headers.ToString());
                nativeCastSdkUrl = uri.AbsoluteUri;   // ready only after the response is installed
                if (liveUpdateExports.Length == 1) liveShowsSdkUrl = uri.AbsoluteUri;
                nativeAdapterStatus = "ready";
            }
            catch (Exception ex) { nativeAdapterStatus = ex.GetType().Name; }
            finally { deferral.Complete(); }
        };
    }
    async Task<string> GetNativeCastingGrantAsync()
    {
        if (nativeCastSdkUrl.Length == 0)
            throw new InvalidOperationException("The native casting adapter is not ready. Reload Player & sign in.");
        var sdkUrl = JsonSerializer.Serialize(nativeCastSdkUrl);
        var script = $"(async()=>{{const sdk=await import({sdkUrl});const result=await sdk.__airwaveIssueCastingGrant();if(typeof result?.castingGrant!=='string'||!result.castingGrant)throw new Error('Cast authorization unavailable');return result.castingGrant;}})()";
        using var response = JsonDocument.Parse(await Player.CoreWebView2.CallDevToolsProtocolMethodAsync("Runtime.evaluate",
            JsonSerializer.Serialize(new
            {
                expression = script,
                returnByValue = true,
                userGesture = true,
                awaitPromise = true
            })).WaitAsync(TimeSpan.FromSeconds(25)));
        if (response.RootElement.TryGetProperty("exceptionDetails", out _))
            throw new InvalidOperationException("SiriusXM did not authorize casting. Check sign-in and subscription in Airwave.");
        return response.RootElement.GetProperty("result").GetProperty("value").GetString()
               ?? throw new InvalidOperationException("Casting authorization was empty.");
    }

    private async Task<NativeCastSource?> GetCurrentNativeCastSourceAsync()
    {
        if (nativeCastSdkUrl.Length == 0) return null;
        try
        {
            var sdkUrl = JsonSerializer.Serialize(nativeCastSdkUrl);
            var expression =
                $"(async()=>{{const sdk=await import({sdkUrl});return sdk.__airwavePlaybackSource?.()??null;}})()";
            var source = JsonSerializer.Deserialize<NativeCastSource>(await EvaluatePlaybackAsync(expression, true));
            return source?.Type is "channel-linear" or "episode-audio" or "episode-podcast" &&
                   Guid.TryParse(source.Id, out _) ? source : null;
        }
        catch { return null; }
    }
    private void CastOutputClick(object sender, MouseButtonEventArgs e)
    {
        e.Handled = true;
        OpenCastPicker();
    }
    public string CastNowPlayingLabel => string.Join(" · ",
        new[] { NowStationName.Text, NowSongName.Text, NowArtistName.Text }
            .Where(s => !string.IsNullOrWhiteSpace(s))
            .Distinct());
    static string SourceKey(NativeCastSource? source) => source is null ? "" : source.Type + ":" + source.Id;

    private async Task RenderPlaybackHandoffAsync(Episode episode, CastEntity entity)
    {
        if (castBridge?.Connected == true)
        {
            RenderCastNowPlaying();
            return;
        }
        var source = await GetCurrentNativeCastSourceAsync();
        if (source?.Id != entity.Id) return;
        var playback = JsonSerializer.Deserialize<CatalogSnapshot>(
            await EvaluatePlaybackAsync(catalogScript))?.Playback;
        if (playback is null) return;
        playback.EntityId = entity.Id;
        playback.Title = episode.Title;
        playback.Live = entity.Type == "channel-linear";
        if (!playback.Live && source.Duration > 0)
        {
            playback.Duration = source.Duration;
            playback.SeekEnd = Math.Max(playback.SeekEnd, source.Duration);
        }
        UpdatePlayback(new CatalogSnapshot { Playback = playback });
    }
    private void RenderCastNowPlaying()
    {
        var media = castBridge?.Media;
        UpdatePlayback(new CatalogSnapshot { Playback = media is null ? null : NativePlayback(media) });
    }
    private void ResetPendingPlayback()
    {
        localCastPlayIntent = false;
        localCastExpectedId = localCastExpectedType = "";
        pendingEpisode = null;
        resumeAfterStart = null;
        pendingPlayAttempts = 0;
        seekDebounce.Stop();
        draggingSeek = false;
        lastFinishedToken = "";
        PlayPauseButton.IsEnabled = false;
        SeekSlider.IsEnabled = false;
        GoLiveButton.IsEnabled = false;
        LiveShowPicker.IsEnabled = false;
    }

    private async Task PauseLocalForCastAsync(CancellationToken token)
    {
        token.ThrowIfCancellationRequested();
        await EvaluatePlaybackAsync(
            "window.__airwaveNativeCastActive=true;document.querySelectorAll('audio,video').forEach(m=>m.pause())");
        token.ThrowIfCancellationRequested();
    }

    public async Task<NativeCastBridge> EnsureCastBridgeAsync()
    {
        if (castBridge?.IsAlive == true) return castBridge;
        if (castStarting is not null) return await castStarting;
        castStarting = StartCastBridgeAsync();
        try { return await castStarting; }
        finally { castStarting = null; }
    }

    public async Task ConnectCastAsync(NativeCastBridge.Sink sink, CastResumeSession? resumeSession = null)
    {
        if (connectingCast) return;
        // A manual choice supersedes startup memory.
        if (resumeSession is null) startupCastSession = null;
        var requested = playbackTransitions.Busy ? pendingSelection : null;
        connectingCast = true; castDesired = true;
        var transferEntity = (seekDebounce.IsEnabled || draggingSeek) && SeekSlider.IsEnabled && seekEngine == "local"
            ? seekEntity
            : "";
        var transferPosition = SeekSlider.Value;
        var ticket = playbackTransitions.Begin();
        ResetPendingPlayback();
        try
        {
            await playbackTransitions.RunAsync(ticket, async token =>
            {
            await ConnectCastSinkAsync(sink, resumeSession, requested, transferEntity, transferPosition, token);
            await PauseLocalForCastAsync(token);
            });
        }
        catch { if (resumeSession is null) castDesired = false; throw; }
        finally
        {
            connectingCast = false;
            if (playbackTransitions.IsCurrent(ticket) && castBridge?.Connected == true)
            {
                RenderCastNowPlaying();
                PlayPauseButton.IsEnabled = true; PlayPauseButton.Content = castBridge.Media?.Playing == true ? "Pause" : "Play";
            }
        }
    }
    private async Task FollowLocalLiveChannelAsync()
    {
        if (playbackTransitions.Busy || castBridge?.Connected != true) return;
        var revision = playbackTransitions.Revision;
        if (localCastPlayIntent && (DateTimeOffset.UtcNow - localCastIntentAt).TotalSeconds > 15)
        {
            localCastPlayIntent = false;
            Status.Text = "SiriusXM did not identify that playback selection. Try its Play button again.";
            return;
        }
        if (localCastPlayIntent && DateTimeOffset.UtcNow - localCastIntentAt < TimeSpan.FromMilliseconds(300)) return;
        var source = await GetCurrentNativeCastSourceAsync();
        if (localCastPlayIntent && localCastExpectedId.Length > 0 && (source?.Id != localCastExpectedId ||
            source.Type != localCastExpectedType))
        {
            var fallback = listening.Episodes.Values.Concat(pageEpisodes)
                .FirstOrDefault(ep => CastEntity.Parse(ep.Url) is { } target &&
                                      target.Id == localCastExpectedId &&
                                      target.Type == localCastExpectedType);
            source = new NativeCastSource(localCastExpectedType, localCastExpectedId,
                fallback?.Title ?? "Live SiriusXM", 0, 0, 0);
        }
        if (source is null || playbackTransitions.Busy || revision != playbackTransitions.Revision) return;
        var key = SourceKey(source);
        if (key == lastLocalCastSource && (!localCastPlayIntent || (localCastExpectedId.Length == 0 && castBridge.Media?.EntityId != source.Id))) return;
        if (!localCastPlayIntent) { lastLocalCastSource = key; return; }
        var ticket = playbackTransitions.Begin();
        ResetPendingPlayback();
        try { await playbackTransitions.RunAsync(ticket, async token => { await MoveLocalSourceToCastAsync(source, key, token); lastLocalCastSource = key; }); }
        catch
        {
            if (playbackTransitions.IsCurrent(ticket))
            { lastLocalCastSource = key; Status.Text = "The receiver could not tune this item. Select it again to retry, or disconnect Cast to listen here."; }
        }
    }
    public async Task DisconnectCastAsync()
    {
        startupCastSession = null;
        listening.CastSession = null;
        activeCastCheckpoint = null;
        lastConfirmedCastMedia = null;
        var selection = playbackTransitions.Busy ? pendingSelection : null;
        // Without a pending selection, continue what the receiver was playing.
        if (selection is null && castBridge?.Media is { Playing: true } mediaState &&
            Guid.TryParse(mediaState.EntityId, out _))
        {
            var castEntity = new CastEntity(mediaState.Live ? "channel-linear" : castBridge.EntityType, mediaState.EntityId);
            var url = "https://www.siriusxm.com/player/" + castEntity.Type + "/entity/" + castEntity.Id;
            var episode = listening.Episodes.GetValueOrDefault(url) ?? new Episode { Url = url, Title = mediaState.Title };
            selection = new PlaybackSelection(episode, castEntity, mediaState.Live ? 0 : mediaState.Position);
        }
        castDesired = false;
        var ticket = playbackTransitions.Begin();
        ResetPendingPlayback();
        try
        {
            await playbackTransitions.RunAsync(ticket, async token =>
            {
                if (castBridge is not null) await castBridge.DisconnectAsync();
                listening.CastSession = null;
                token.ThrowIfCancellationRequested();
                lastLocalCastSource = "";
                await EvaluatePlaybackAsync("window.__airwaveNativeCastActive=false");
                CastDisconnected();
                if (selection is not null && !authScreenActive)
                {
                    Status.Text = "Continuing on this PC · " + selection.Episode.Title;
                    await StartLocalPlaybackAsync(selection.Episode, selection.Entity, token, false);
                    token.ThrowIfCancellationRequested();
                    progressEngine = "local";
                    listening.PlayingEpisode = selection.Entity.Type is "episode-audio" or "episode-podcast" ? selection.Episode.Url : "";
                    currentEpisodeUrl = listening.PlayingEpisode;
                    resumeAfterStart = selection.Position > 0 ? selection.Episode : null;
                    resumeAfterPosition = selection.Position;
                    pendingSelection = null;
                    WriteLibrary();
                    await RenderPlaybackHandoffAsync(selection.Episode, selection.Entity);
                    Status.Text = "Playing on this PC · " + selection.Episode.Title;
                }
            });
        }
        catch { if (playbackTransitions.IsCurrent(ticket)) { Status.Text = "Playback needs your attention."; ShowPlaybackProblem(selection?.Episode.Title ?? "your selection"); } }
        finally { if (castBridge?.Connected != true) { listening.CastSession = null; WriteLibrary(); } }
    }
    public void CastDisconnected()
    {
        NowOutputLabel.Text = "This PC";
        NowCastBadge.Visibility = Visibility.Collapsed;
        NowDevicePanel.Visibility = Visibility.Collapsed;
        CastLabel.Text = "Cast";
        CastButton.Tag = null;
        progressEngine = "";
        Status.Text = "Casting disconnected. Press Play to listen on this PC.";
    }
    private void OpenCastPicker()
    {
        if (castWindow is not null) { castWindow.Activate(); return; }
        castWindow = new CastDeviceWindow(this);
        castWindow.Closed += (_, _) => castWindow = null;
        castWindow.Show();
    }
    async Task<JsonElement> EvaluatePlaybackAsync(string script, bool awaitPromise = false)
    {
        using var response = JsonDocument.Parse(await Player.CoreWebView2.CallDevToolsProtocolMethodAsync("Runtime.evaluate",
            JsonSerializer.Serialize(new { expression = script, returnByValue = true, userGesture = true, awaitPromise })).WaitAsync(TimeSpan.FromSeconds(20)));
        if (response.RootElement.TryGetProperty("exceptionDetails", out _)) throw new InvalidOperationException("Player action failed.");
        return response.RootElement.TryGetProperty("result", out var result) && result.TryGetProperty("value", out var value) ? value.Clone() : JsonSerializer.SerializeToElement<object?>(null);
    }
    async Task CloseCastingAsync(CancelEventArgs e)
    {
        if (closingCast) { e.Cancel = !castCloseReady; return; }
        CaptureCastSession();
        if (castBridge?.Connected != true && startupCastSession is null) listening.CastSession = null;
        playbackTransitions.Begin(); CloseLibrary();   // cancels pending local start/resume
        if (castBridge is null) return;
        e.Cancel = true; closingCast = true;
        try
        {
            castWindow?.Close();
            await castBridge.DisposeAsync();
        }
        catch { }
        finally
        {
            castBridge = null;
            Dispatcher.BeginInvoke(new Action(() => { castCloseReady = true; Close(); }));
        }
    }

    private void InitializeNowPlaying()
    {
        TimelineRuler.SeekRequested += time =>
        {
            if (SeekSlider.IsEnabled)
                SeekSlider.Value = Math.Clamp(time, SeekSlider.Minimum, SeekSlider.Maximum);
        };
        TimelineRuler.Interacting += active =>
        {
            if (active) SeekDragStarted(TimelineRuler,
                new System.Windows.Controls.Primitives.DragStartedEventArgs(0, 0));
            else SeekDragCompleted(TimelineRuler,
                new System.Windows.Controls.Primitives.DragCompletedEventArgs(0, 0, false));
        };
        seekDebounce.Tick += async (_, _) => { seekDebounce.Stop(); await CommitSeekAsync(); };
        if (listening.Episodes.GetValueOrDefault(listening.PlayingEpisode) is { } playing)
        {
            NowTitle.Text = playing.Title;
            NowDetails.Text = playing.ShowLine;
            ElapsedTime.Text = Clock(Math.Max(0, playing.Position));
            RemainingTime.Text = playing.MediaDuration > 0
                ? "−" + Clock(Math.Max(0, playing.MediaDuration - playing.Position))
                : "—";
        }
        UpdatePlaylistButton();
    }
    private void UpdatePlaylistButton()
    {
        var name = listening.PlayingPlaylist;
        CurrentPlaylistButton.Content = name.Length > 0 ? "Up next · " + name : "Up next";
        CurrentPlaylistButton.ToolTip = name.Length > 0
            ? "Show " + name + " in Up Next"
            : "Show your Up Next queue";
    }
}
