namespace FendeVio;

/// <summary>
/// Exports appended to the intercepted SiriusXM player module (beside BuildAlertAdapter's). The module is minified,
/// so the player's state is read by shape from its instance: the entity it has tuned, its tune response
/// (streams with metadata, the shape RecordedSections.ParseTuneResponse reads) and the page's media element.
/// </summary>
public static class NativeSdkExports
{
    /// <summary>
    /// The returned text is JavaScript. Inside this $$$ raw string, single and double braces stay
    /// literal, and only the triple-brace holes are filled, with the arguments pasted in as source
    /// text. Player state is searched breadth-first from the instance: at most 4000 objects, 6
    /// levels deep and 200 keys each, skipping DOM nodes and ignoring getters that throw. The media
    /// element is the first one playing, else the first with any data. LiveTimestamp is in seconds:
    /// a start date of 1000000 ms and a currentTime of 30 give 1030. Episode durations in
    /// milliseconds are divided by 1000, and section starts are seconds from the episode start.
    /// </summary>
    public static string Playback(string instanceClass, string instanceKey, string getApiFn) => $$$"""

const __airwaveInstance=()=>{{{instanceClass}}}.instances instanceof Map&&{{{instanceClass}}}.instances.has({{{instanceKey}}})?{{{instanceClass}}}.getInstance({{{instanceKey}}}):null;
export const __airwavePlaybackReady=()=>!!__airwaveInstance();
const __airwaveFind=test=>{const root=__airwaveInstance();if(!root)return null;const seen=new Set(),queue=[[root,0]];
  while(queue.length&&seen.size<4000){const [o,depth]=queue.shift();if(!o||typeof o!=='object'||seen.has(o)||o instanceof Node)continue;seen.add(o);
    try{if(test(o))return o;}catch{}
    if(depth<6)for(const key of Object.keys(o).slice(0,200)){try{queue.push([o[key],depth+1]);}catch{} }}
  return null;};
const __airwaveTune=()=>__airwaveFind(o=>Array.isArray(o.streams)&&o.streams.some(s=>s?.metadata));
const __airwaveEntity=()=>{const tune=__airwaveTune();return __airwaveFind(o=>typeof o.id==='string'&&/^[0-9a-f-]{36}$/i.test(o.id)&&['channel-linear','episode-audio','episode-podcast'].includes(o.type)&&(!tune?.id||o.id===tune.id));};
const __airwaveMedia=()=>{const media=[...document.querySelectorAll('audio,video')];return media.find(m=>!m.paused&&!m.ended)||media.find(m=>m.readyState>0)||null;};
export const __airwavePlaybackSource=()=>{
  const entity=__airwaveEntity();if(!entity)return null;
  const m=__airwaveMedia(),live=entity.type==='channel-linear',episode=__airwaveTune()?.streams?.find(s=>s?.metadata?.aod)?.metadata.aod.episode;
  const start=m?.getStartDate?.()?.getTime?.();
  return {Type:entity.type,Id:entity.id,Title:entity.texts?.title?.default||entity.title||entity.name||episode?.name||'',
    LiveTimestamp:live&&m&&Number.isFinite(start)&&start>0?start/1000+m.currentTime:0,
    Duration:!live&&Number.isFinite(m?.duration)?m.duration:0,Position:m?.currentTime||0};
};
export const __airwavePlaybackHealth=()=>{const entity=__airwaveEntity(),m=__airwaveMedia();
  return {ready:!!__airwaveInstance(),entity:entity?.id||'',type:entity?.type||'',playing:!!m&&!m.paused&&!m.ended,position:m?.currentTime||0,buffered:m?.readyState||0};};
export const __airwaveResumeEntity=async(type,id)=>{const entity=__airwaveEntity(),m=__airwaveMedia();
  if(entity?.type===type&&entity.id===id&&m){await m.play();return true;}
  await {{{getApiFn}}}().play(id,type);return true;};
export const __airwaveRecordedSections=()=>{
  const tune=__airwaveTune(),aod=tune?.streams?.find(s=>s?.metadata?.aod?.episode)?.metadata.aod;if(!aod)return null;
  const begin=Date.parse(aod.episode.startTimestamp);if(!Number.isFinite(begin))return null;
  return {EntityId:aod.episode.id||tune.id||'',Duration:(aod.episode.duration||0)/1000,
    Sections:(aod.items||[]).filter(i=>(i.cutFlags||[]).includes('NAVIGABLE')&&Number.isFinite(Date.parse(i.startTimestamp))).map(i=>({Id:i.id||'',Title:i.name||'',Start:(Date.parse(i.startTimestamp)-begin)/1000}))};
};

""";
}
