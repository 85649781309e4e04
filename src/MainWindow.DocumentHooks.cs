/*
 * Supports the main window's library and casting. Remember cleans an episode's link and image and
 * merges it into the shared listening store by key. StartCastBridgeAsync starts a cast bridge and
 * keeps it only if the library is still open. PlaybackDocumentHooks is a script for the embedded
 * page that reports play intents back to the host as web messages.
 */
using System.Text.Json;
using System.Windows;
using System.Windows.Data;

namespace FendeVio;

public partial class MainWindow : Window
{
    static readonly Dictionary<string, string[]> categorySuggestionCache = new(StringComparer.Ordinal);
    /// <summary>
    /// Binds the property to the path on the given source object, one-way unless a mode is passed.
    /// </summary>
    internal static void Bind(DependencyObject target, DependencyProperty property, object source, string path, BindingMode mode = BindingMode.OneWay) =>
        BindingOperations.SetBinding(target, property, new Binding(path) { Source = source, Mode = mode });
    Episode? Remember(Episode item)
    {
        // A card that fails this check gets a status message and null, so callers must handle a
        // null result.
        if (!CanAddToPlaylist(item))
        {
            LibraryStatus.Text = "This card has not loaded its link yet. Open it in the player first.";
            return null;
        }
        // The link is kept only in canonical form when IsSirius accepts it; any other link is
        // cleared to an empty string.
        item.Url = IsSirius(item.Url) ? Canonical(item.Url) : "";
        // The image survives only as an absolute https URL whose host ends with the provider's
        // domain suffix; an http link or any other host becomes an empty string.
        item.Image = Uri.TryCreate(item.Image, UriKind.Absolute, out var imageUri)
            && imageUri.Scheme == Uri.UriSchemeHttps && imageUri.Host.EndsWith(".siriusxm.com", StringComparison.OrdinalIgnoreCase) ? item.Image : "";
        var key = PlaylistKey(item);
        // An entry already stored under the same key wins: CopyMetadata is called with the new
        // item and the stored one, and the stored instance is returned, so each key maps to one
        // Episode.
        if (listening.Episodes.TryGetValue(key, out var existing)) { CopyMetadata(item, existing); return existing; }
        listening.Episodes[key] = item;
        return item;
    }

    async Task<NativeCastBridge> StartCastBridgeAsync()
    {
        var bridge = new NativeCastBridge();
        try
        {
            await bridge.StartAsync();
            // If the library closed while the bridge was starting, the cancellation is caught
            // below, so the bridge is disposed and never stored in castBridge.
            if (libraryClosed)
                throw new OperationCanceledException();
            castBridge = bridge;
            return bridge;
        }
        catch
        {
            // Disposes the bridge that was never stored, then rethrows the original exception.
            await bridge.DisposeAsync();
            throw;
        }
    }
    /// <summary>
    /// An episode marked as listened starts from 0 rather than its saved position.
    /// </summary>
    internal static CastCandidate Candidate(Episode e) => new(e.Url, e.Title, e.HasListened ? 0 : e.Position);
    internal sealed record DeltaInfo(string FromVersion, string Url, string Sha256, long Size);
    internal sealed record ReleaseInfo(string Version, string Url, string Sha256, long Size, DeltaInfo? Delta = null);
    sealed record CategoryChannel(string Id, string Name, string Type, string Genre, string Description, string Image = "", int? Number = null);
    sealed record CategoryChannelPage(List<CategoryChannel> Rows, string Next, string Previous);
    sealed record AlertChannel(string Id, string Name, string Type);
    sealed record AlertChannelPage(List<AlertChannel> Rows, string Next, string Previous);

    /// <summary>
    /// Runs only in the top frame. On a trusted click, a button whose label matches the play
    /// pattern is resolved in this order: its enclosing link, links in a known card, then ancestors
    /// up to ten levels, stopping at main or at the first ancestor with two distinct entities, then
    /// the page URL, and for an on-now label the single linear channel in main. A plain channel
    /// path is reported as channel-linear. While the native cast flag is set, page audio is paused
    /// on play. The pattern is JSON-serialized so that it becomes a valid JavaScript string
    /// literal.
    /// </summary>
    static readonly string PlaybackDocumentHooks = """
    (()=>{
      if(window!==top)return;
      const playLabel=new RegExp(
    """ + JsonSerializer.Serialize(@"^(?:play|listen|resume|continue listening|restart|on\s*now)\b") + """
    ,'i');
      const send=(type,extra={})=>window.chrome?.webview?.postMessage({type,...extra});
      const entity=url=>{try{const u=new URL(url,location.href),p=u.pathname.split('/').filter(Boolean),id=p.at(-1);return u.origin===location.origin&&p[0]==='player'&&['episode-audio','episode-podcast','channel-linear','channel'].includes(p[1])&&/^[0-9a-f-]{36}$/i.test(id)?{entityId:id,entityType:p[1]==='channel'?'channel-linear':p[1]}:null;}catch{return null;}};
      window.__airwavePlaybackTarget=b=>{
        if(!b)return null;const labels=[b.getAttribute('aria-label')||'',b.textContent||'',b.getAttribute('title')||'',b.querySelector('svg')?.getAttribute('aria-label')||''].map(s=>s.trim());const action=labels.find(s=>playLabel.test(s));if(!action)return null;
        let target=entity(b.closest('a[href]')?.href||'');
        const card=b.closest('[data-qa=large-list-item],[data-qa=medium-tile-landscape-item],[data-qa=medium-tile-item],[data-qa=episode-carousel-item]');
        if(!target&&card)target=[...card.querySelectorAll('a[href]')].map(a=>entity(a.href)).find(Boolean);
        // Provider cards have several layouts. Resolve only a unique, real
        // playable link in a bounded ancestor, never a title-based guess.
        for(let node=b.parentElement,depth=0;!target&&node&&node.tagName!=='MAIN'&&depth<10;node=node.parentElement,depth++){
          const choices=[...new Map([...node.querySelectorAll('a[href]')].map(a=>entity(a.href)).filter(Boolean).map(t=>[t.entityType+':'+t.entityId,t])).values()];
          if(choices.length>1)break;if(choices.length===1)target=choices[0];
        }
        if(!target)target=entity(location.href);
        if(!target&&/^on\s*now\b/i.test(action)){
          const channels=[...new Map([...document.querySelectorAll('main a[href]')].map(a=>entity(a.href)).filter(t=>t?.entityType==='channel-linear').map(t=>[t.entityId,t])).values()];if(channels.length===1)target=channels[0];
        }
        return {action,...target,footer:!!b.closest('footer')};
      };
      document.addEventListener('click',e=>{const b=e.target.closest?.('button');if(e.isTrusted){const target=window.__airwavePlaybackTarget(b);if(target)send('airwavePlaybackIntent',target);}},true);
      document.addEventListener('play',e=>{if(window.__airwaveNativeCastActive){e.target.pause?.();send('airwavePlaybackChanged');}},true);
      send('airwaveDocumentReady');
    })();
    """;
}
