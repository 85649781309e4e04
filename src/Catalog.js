// Evaluated in the SiriusXM page every 2 seconds (MainWindow.RefreshCatalog): returns the CatalogSnapshot shape, read from
// the page's listing cards (data-qa), its /player/ entity links and its media element. A followed host link is handed to
// Airwave as an airwaveHost message instead of a navigation.
(()=>{
  const page=location.origin+location.pathname.replace(/\/$/,'');
  const link=href=>{try{const u=new URL(href,location.href),p=u.pathname.split('/').filter(Boolean);return /(^|\.)siriusxm\.com$/.test(u.hostname)&&p[0]==='player'&&p.length>1?u.origin+u.pathname.replace(/\/$/,''):'';}catch{return '';}};
  const part=url=>url?new URL(url).pathname.split('/')[2]||'':'';
  const kind=url=>({'channel-linear':'channel',channel:'channel',talent:'host',show:'show','show-podcast':'show'})[part(url)]||'';
  const id=url=>(url.match(/[0-9a-f]{8}-[0-9a-f]{4}-[0-9a-f]{4}-[0-9a-f]{4}-[0-9a-f]{12}$/i)||[''])[0];
  const text=n=>(n?.textContent||'').replace(/\s+/g,' ').trim();
  if(!window.__airwaveCatalogHooks){
    window.__airwaveCatalogHooks=true;
    document.addEventListener('click',e=>{const a=e.target.closest?.('a[href]');const url=a&&link(a.href);
      if(!e.isTrusted||!url||kind(url)!=='host'||!text(a))return;
      e.preventDefault();e.stopPropagation();
      window.chrome?.webview?.postMessage({type:'airwaveHost',name:text(a).slice(0,199),url,source:page});},true);
    document.addEventListener('ended',e=>{const m=e.target;const d=Number.isFinite(m.duration)?m.duration:m.currentTime;window.__airwaveFinished={Position:d,Duration:d,Ended:true,Playing:false,
      Title:text(document.querySelector('footer [data-qa=mediaPlayer-track-metadata-bottom]'))||navigator.mediaSession?.metadata?.title||'',
      EntityId:id(link([...document.querySelectorAll('footer a[href]')].map(a=>a.href).find(h=>id(link(h)))||''))};},true);
    document.addEventListener('playing',()=>{window.__airwaveFinished=null;},true);
  }
  const main=document.querySelector('main');
  const cards=[...(main?.querySelectorAll('[data-qa=large-list-item],[data-qa=medium-tile-landscape-item],[data-qa=medium-tile-item],[data-qa=episode-carousel-item]')||[])];
  const Items=cards.map(card=>{
    const links=[...card.querySelectorAll('a[href]')].map(a=>link(a.href)).filter(Boolean);
    const url=links.find(u=>part(u).startsWith('episode-'))||links[0]||'';
    const all=[...card.querySelectorAll('*')].filter(n=>!n.children.length).map(text).join(' ');
    const heading=[...(main?.querySelectorAll('h1,h2,h3')||[])].filter(h=>h.compareDocumentPosition(card)&Node.DOCUMENT_POSITION_FOLLOWING).at(-1);
    return {Title:text(card.querySelector('[data-qa=content-item-title]'))||card.getAttribute('aria-label')||'',Url:url,Kind:kind(url),
      Image:[...card.querySelectorAll('img')].map(i=>i.currentSrc||i.src).find(s=>/^https:/.test(s))||'',
      Show:text(card.querySelector('[data-qa*=subtitle]')),Hosts:text(card.querySelector('[data-qa*=host]')),
      Date:text(card.querySelector('[data-qa*=date]')),Duration:text(card.querySelector('[data-qa*=duration]')),
      SourceRemaining:(all.match(/\b(\d+\s*(h|hr|hrs|m|min|mins)\b[^.]*?\bleft)\b/i)||[''])[0],SourcePlayed:/\bplayed\b/i.test(all),
      ChannelNumber:+(all.match(/\bch\.?\s*(\d{1,4})\b/i)||[])[1]||null,Section:text(heading),SourcePage:page,
      RelatedShowUrl:links.find(u=>kind(u)==='show')||'',RelatedChannelUrl:links.find(u=>kind(u)==='channel')||''};
  }).filter(e=>e.Title&&e.Url);
  const LinkedChannels=[...new Map([...(main?.querySelectorAll('a[href]')||[])].map(a=>[link(a.href),a]).filter(([u])=>kind(u)==='channel').map(([u,a])=>[u,{Title:text(a)||a.getAttribute('aria-label')||'',Url:u}])).values()];
  const media=[...document.querySelectorAll('audio,video')];
  const m=media.find(x=>!x.paused&&!x.ended)||media.find(x=>x.readyState>0);
  let Playback=null;
  if(m){
    const seek=m.seekable,start=seek.length?seek.start(0):0,end=seek.length?seek.end(seek.length-1):0,live=m.duration===Infinity;
    Playback={Position:m.currentTime,Duration:live?Math.max(0,end-start):(Number.isFinite(m.duration)?m.duration:0),Ended:m.ended,Playing:!m.paused&&!m.ended,
      CanSeek:seek.length>0,Live:live,SeekStart:start,SeekEnd:end,
      Title:text(document.querySelector('footer [data-qa=mediaPlayer-track-metadata-bottom]'))||navigator.mediaSession?.metadata?.title||'',
      DisplayTitle:navigator.mediaSession?.metadata?.title||'',Artist:navigator.mediaSession?.metadata?.artist||'',Album:navigator.mediaSession?.metadata?.album||'',
      EntityId:id([...document.querySelectorAll('footer a[href]')].map(a=>link(a.href)).find(u=>id(u))||'')};
  }
  return {Loading:!!document.querySelector('main [aria-busy=true],main [role=progressbar]'),Url:page,
    Title:text(main?.querySelector('h1'))||document.title,Description:text(main?.querySelector('[data-qa*=description]')),
    Hosts:text(main?.querySelector('[data-qa*=hosts]')),Items,LinkedChannels,Playback,Finished:window.__airwaveFinished||null};
})()
