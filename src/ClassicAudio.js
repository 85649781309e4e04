// Evaluated in the SiriusXM page by the classic console (MainWindow.ApplyClassicEqAsync): an equaliser on the page's
// media element through Web Audio (one filter per console band, then a preamp gain) and the spectrum frame the console draws.
window.__airwaveEqualizer ??= (()=>{
  const bands=[70,180,320,600,1000,3000,6000,12000,14000,16000];
  const graphs=new WeakMap();
  let context=null;
  const media=()=>{const all=[...document.querySelectorAll('audio,video')];return all.find(m=>!m.paused&&!m.ended)||all.find(m=>m.readyState>0)||null;};
  // Once an element feeds Web Audio it plays only through its graph, so a graph is made for an element once and kept.
  const graph=m=>{
    if(graphs.has(m))return graphs.get(m);
    context??=new AudioContext();
    const source=context.createMediaElementSource(m);
    const filters=bands.map((frequency,i)=>{const f=context.createBiquadFilter();f.type=i===0?'lowshelf':i===bands.length-1?'highshelf':'peaking';f.frequency.value=frequency;f.Q.value=1.4;return f;});
    const preamp=context.createGain(),analyser=context.createAnalyser();
    analyser.fftSize=1024;analyser.smoothingTimeConstant=.6;
    [source,...filters,preamp,analyser].reduce((a,b)=>{a.connect(b);return b;});
    analyser.connect(context.destination);
    const g={filters,preamp,analyser};graphs.set(m,g);return g;
  };
  const eq={status:{enabled:false,native:false,connected:false,reason:'EQ off'},
    apply({enabled,native,bands:gains,gain}){
      const m=media();
      if(!m){eq.status={enabled,native,connected:false,reason:'Start local playback for EQ'};return eq.status;}
      if(!native&&!graphs.has(m)){eq.status={enabled,native,connected:false,reason:'EQ off'};return eq.status;}
      try{
        const g=graph(m);context.resume?.();
        g.filters.forEach((f,i)=>{f.gain.value=enabled?Math.max(-12,Math.min(12,+gains?.[i]||0)):0;});
        g.preamp.gain.value=enabled?Math.pow(10,Math.max(-12,Math.min(12,+gain||0))/20):1;
        eq.status={enabled,native,connected:true,reason:enabled?'EQ on':'EQ off'};
      }catch(error){eq.status={enabled,native,connected:false,reason:'EQ unavailable: '+(error?.name||'error')};}
      return eq.status;
    },
    // 32 levels from 0 to 1 over log-spaced frequencies, and the rms of the signal.
    frame(){
      const m=media(),g=m&&graphs.get(m);
      if(!g||m.paused)return {available:false,levels:[],rms:0};
      const spectrum=new Uint8Array(g.analyser.frequencyBinCount),wave=new Float32Array(g.analyser.fftSize);
      g.analyser.getByteFrequencyData(spectrum);g.analyser.getFloatTimeDomainData(wave);
      const levels=[];
      for(let i=0;i<32;i++){
        const from=Math.floor(Math.pow(spectrum.length,i/32)),to=Math.max(from+1,Math.floor(Math.pow(spectrum.length,(i+1)/32)));
        let peak=0;for(let j=from;j<to&&j<spectrum.length;j++)peak=Math.max(peak,spectrum[j]);
        levels.push(peak/255);
      }
      return {available:true,levels,rms:Math.sqrt(wave.reduce((sum,v)=>sum+v*v,0)/wave.length)};
    }};
  return eq;
})();
