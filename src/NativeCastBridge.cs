using System.Collections.Concurrent;
using System.Text.Json;
using Microsoft.Extensions.Logging;

namespace FendeVio;

// Sends the browser's own authorization grant directly to a Google Cast receiver:
// launch the SiriusXM receiver, establish a media transport connection, send the grant over
// the receiver's CAC namespace, then ask it to LOAD the current SXM item or episode.
public sealed class NativeCastBridge : IAsyncDisposable {
	// Largest gap between the receiver's position and its live edge that still counts as live.
	public const double LiveEdgeToleranceSeconds = 5;
	/// <summary>
	/// Session ties the window to one media session, and Start and End are absolute receiver
	/// timestamps, not offsets. With Origin 5000 and a seekable range of 120..420, Start is 5120
	/// and End is 5420.
	/// </summary>
	sealed record LiveWindow(long Session, double Origin, double Start, double End);
	readonly SemaphoreSlim gate = new(1, 1);
	readonly object mediaSync = new();
	Sharpcaster.ChromecastClient client;
	string transport = "";
	string loadedTitle = "";
	string loadedId = "";
	string loadedType = "";
	long loadRevision;
	long commandedSession;
	long previousSession;
	bool loadingEntity;
	bool disposed;
	/// <summary>
	/// Media sessions from earlier loads. ReadMedia drops any status naming one of them, so a late
	/// reply from the old item cannot replace the new one.
	/// </summary>
	readonly ConcurrentDictionary<long, byte> retiredSessions = new();
	public string StatusIdentity { get; private set; } = "";
	LiveWindow liveWindow;
	long liveRevision;
	double pendingLiveTarget;
	string finishedToken = "";
	readonly ConcurrentQueue<MediaState> finished = new();
	long mediaRevision;
	long mediaReceivedTicks;
	int requestId = 20;
	/// <summary>
	/// The Cast client's log events are the only hook used here for raw wire payloads. 4008 carries
	/// SXM namespace frames, 4004 received messages and 4010 sent messages.
	/// </summary>
	sealed class SafeCastLogger : ILogger<Sharpcaster.ChromecastClient> {
		readonly NativeCastBridge owner;
		public SafeCastLogger(NativeCastBridge owner) => this.owner = owner;
		public IDisposable BeginScope<TState>(TState state) => null;
		public bool IsEnabled(LogLevel level) => true;
		public void Log<TState>(LogLevel level, EventId id, TState state, Exception error, Func<TState, Exception, string> formatter) {
			var diagnostic = "";
			// SXM live progress arrives on its own Cast namespace under sxm.com.
			// Decode it here so the existing media protocol handler remains authoritative,
			// without intercepting other payloads.
			if(id.Id == 4008 && state is IEnumerable<KeyValuePair<string, object>> items && items.FirstOrDefault(v => v.Key=="NameSpace").Value as string=="urn:x-cast:com.sxm.cast") {
				try {
					var frame = items.FirstOrDefault(v => v.Key=="Payload").Value as string ?? "{}";
					using var message = JsonDocument.Parse(frame);
					var root = message.RootElement;
					// Missing, non-numeric or non-finite fields read as 0. ReadLiveProgress then
					// rejects a frame whose timestamp is 0.
					double Number(string key)=>root.TryGetProperty(key, out var v) && v.TryGetDouble(out var n) && double.IsFinite(n) ? n : 0;
					if(root.TryGetProperty("type",out var kindProp)&&kindProp.GetString()=="PROGRESS")
						owner.ReadLiveProgress(new(Number("liveTimestamp"),Number("liveEdgeTimestamp"),Number("timeElapsed"),Number("duration"),root.TryGetProperty("playerState",out var playerState)?playerState.GetString()??"":""));
				} catch { }
			}
			// Cast SDK event IDs 4003/4006/4009 only record the event name and error type.
			if(id.Id is 4003 or 4006 or 4009) diagnostic = $"{id.Name}:{error?.GetType().Name}";
			if(id.Id is 4004 or 4010) {
				var raw = (state as IEnumerable<KeyValuePair<string, object>>)?.FirstOrDefault(v => v.Key is "Payload" or "PayloadUtf8").Value as string;
				// When the state is a plain formatted string, the JSON is taken from the first '{'
				// onward. Without a brace, "{}" is parsed and nothing is recorded.
				raw ??= state is string text && text.IndexOf('{') is >=0 and var i ? text[i..] : null;
				try {
				using var document = JsonDocument.Parse(raw ?? "{}");
				var root = document.RootElement;
				var type = root.TryGetProperty("type", out var typeProp) ? typeProp.GetString() : "";
				// Only protocol names and request IDs are diagnostic. Do not record
				// receiver media titles or other user-selected playback text.
				if(type is "MEDIA_STATUS" or "LOAD" or "GET_STATUS" or "INVALID_REQUEST" or "LOAD_FAILED" or "LOAD_CANCELLED") diagnostic = (id.Id == 4010 ? "send:" : "receive:") + type + ":" + (root.TryGetProperty("requestId", out var reqProp) && reqProp.TryGetInt32(out var reqId) ? reqId : 0);
				if(id.Id == 4004 && type == "MEDIA_STATUS" && root.TryGetProperty("status", out var statuses) && statuses.ValueKind == JsonValueKind.Array && statuses.GetArrayLength() > 0) {
					owner.ReadMedia(statuses[0]);
					// The revision is bumped even when ReadMedia filtered the status out. The
					// GET_STATUS wait therefore ends on any MEDIA_STATUS arrival, not only on an
					// adopted one.
					Interlocked.Exchange(ref owner.mediaReceivedTicks, Environment.TickCount64);
					Interlocked.Increment(ref owner.mediaRevision);
					diagnostic += ":" + owner.Media?.State;
				}
				} catch { }
			}
			if(diagnostic.Length>0) {
				owner.wireEvents.Enqueue(diagnostic);
				// Only the 40 most recent diagnostic entries are kept.
				while(owner.wireEvents.Count>40 && owner.wireEvents.TryDequeue(out _)) { }
			}
		}
	}
	/// <summary>
	/// Returns null when no finished episode is queued. Each ended session and entity pair is
	/// queued at most once.
	/// </summary>
	public MediaState TakeFinished() => finished.TryDequeue(out var ended) ? ended : null;
	public sealed record Sink(string Name, string Id, Sharpcaster.Models.ChromecastReceiver Device) {
		public string Model => !string.IsNullOrWhiteSpace(Device.Model) ? Device.Model : "Model not provided";
	}
	public sealed record MediaState(string Title, double Position, double Duration, string State, string IdleReason, long SessionId, string EntityId, bool Live) {
		public string DisplayTitle { get; init; } = "";
		public string Artist { get; init; } = "";
		public string Album { get; init; } = "";
		public bool Playing => State=="PLAYING";
		public bool Ended => State=="IDLE" && IdleReason=="FINISHED";
		/// <summary>
		/// A live item needs a non-empty window, and a recorded item needs a positive duration.
		/// Both need a bound session in an active transport state.
		/// </summary>
		public bool CanSeek => (Live ? WindowStartTimestamp>0 && WindowEndTimestamp>WindowStartTimestamp : Duration>0) && SessionId>0 && State is "PLAYING" or "PAUSED" or "BUFFERING";
		public double WindowStartTimestamp { get; init; }
		public double WindowEndTimestamp { get; init; }
		public double LiveTimestamp { get; init; }
		public double LiveEdgeTimestamp { get; init; }
	}
	public sealed record LiveProgress(double Timestamp, double Edge, double Elapsed, double Duration, string State);
	public bool IsAlive => !disposed;
	public bool Connected { get; private set; }
	public MediaState Media { get; private set; }
	public LiveProgress Progress { get; private set; }
	public RecordedSectionMap RecordedMetadata { get; private set; }
	public string[] DiagnosticEvents => wireEvents.ToArray();
	public List<Sink> Sinks { get; private set; } = new();
	public string Receiver { get; private set; } = "";
	public string ReceiverModel { get; private set; } = "";
	public string ReceiverId { get; private set; } = "";
	public string DiagnosticStage { get; private set; } = "";
	public string DiagnosticError { get; private set; } = "";
	readonly ConcurrentQueue<string> wireEvents = new();
	public event Action SinksChanged;

	public async Task StartAsync() {
		// Cast devices may answer discovery late, so scan over several intervals before giving up.
		var receivers = await new Sharpcaster.ChromecastLocator().FindReceiversAsync(TimeSpan.FromSeconds(1), TimeSpan.FromSeconds(3), TimeSpan.FromSeconds(8)).WaitAsync(TimeSpan.FromSeconds(12));
		if(disposed) return;
		// A device is identified by its URI plus port, so the same address found in several scan
		// intervals appears once.
		Sinks = receivers.Select(d => new Sink(d.Name, d.DeviceUri?.ToString() + ":" + d.Port, d)).DistinctBy(d=>d.Id).OrderBy(d=>d.Name).ToList();
		SinksChanged?.Invoke();
	}

	public async Task ConnectAsync(Sink sink, string grant) {
		await gate.WaitAsync();
		Sharpcaster.ChromecastClient activeClient = null;
		try {
			DiagnosticStage = "opening";
			DiagnosticError = "";
			if(disposed) throw new ObjectDisposedException(nameof(NativeCastBridge));
			// The previous client is disposed before the new one exists, so its Disconnected
			// handler fires against the old instance.
			if(client is not null) await client.Dispose().WaitAsync(TimeSpan.FromSeconds(5));
			wireEvents.Clear();
			client = new(new SafeCastLogger(this));
			// Clear retained playback only after old Cast disposal has completed. This avoids
			// a disconnect interleaving with connection setup and reporting the new receiver
			// as disconnected until the next manual refresh.
			lock (mediaSync) { Connected = false; Media = null; loadedId = ""; loadedTitle = ""; loadedType = ""; commandedSession = previousSession = 0; finished.Clear(); }
			retiredSessions.Clear();
			// The handler compares against this captured instance, so a late disconnect from an
			// earlier client never clears the state of the current one.
			var disconnectedClient = activeClient = client;
			client.Disconnected += (_, _) => { lock (mediaSync) if(client==disconnectedClient) { Connected = false; Media = null; } };
			DiagnosticStage = "connection";
			await client.ConnectChromecast(sink.Device).WaitAsync(TimeSpan.FromSeconds(15));
			DiagnosticStage = "receiver launch";
			var status = await client.ReceiverChannel.GetChromecastStatusAsync().WaitAsync(TimeSpan.FromSeconds(10));
			var sxm = status?.Applications?.SingleOrDefault(a => a.AppId == "4156CAC9");
			// Stop any stale SiriusXM receiver before launching the long-form player.
			// Without this step a prior live-station cast can remain registered as the
			// DIAL application and prevent the new episode from receiving load/play commands.
			if(sxm is not null) {
				// Request IDs come from one shared counter starting at 20. The first request sent
				// uses 21.
				var id = Interlocked.Increment(ref requestId);
				await client.SendAsync(null, "urn:x-cast:com.google.cast.receiver", id, JsonSerializer.Serialize(new { type = "STOP", requestId = id, sessionId = sxm.SessionId }), "receiver-0").WaitAsync(TimeSpan.FromSeconds(10));
				// Give the receiver a brief, explicit interval to unregister its DIAL app.
				await Task.Delay(750);
			}
			await client.ReceiverChannel.LaunchApplicationAsync("4156CAC9").WaitAsync(TimeSpan.FromSeconds(20));
			// Always prefer the freshly launched application. A stale cached transport
			// would make SXM messages sound successful while no current receiver is listening.
			var freshStatus = await client.ReceiverChannel.GetChromecastStatusAsync().WaitAsync(TimeSpan.FromSeconds(10));
			transport = freshStatus?.Applications?.SingleOrDefault(a => a.AppId == "4156CAC9")?.TransportId ?? throw new InvalidOperationException("SiriusXM could not start on this receiver.");
			await client.ConnectionChannel.ConnectAsync(transport).WaitAsync(TimeSpan.FromSeconds(10));
			DiagnosticStage = "authorization";
			var auth = JsonSerializer.Serialize(new { type="SET_CREDENTIALS", grantType="prod", grant, persist=true, requestId=Interlocked.Increment(ref requestId) });
			await client.SendAsync(null, "urn:x-cast:com.google.cast.cac", auth, transport).WaitAsync(TimeSpan.FromSeconds(10));
			grant = "";
			auth = "";
			// Connected stays false during this pause, and SendCoreAsync refuses to send until it
			// is set.
			await Task.Delay(2000);
			Media = null; commandedSession=previousSession=0;
			Connected = true;
			Receiver = sink.Name;
			ReceiverId = sink.Id;
			ReceiverModel = sink.Model;
		} catch(Exception ex) {
			DiagnosticError = ex.GetType().Name;
			// Report a broad application error below instead of surfacing a
			// raw transport exception.
			Connected = false;
			if(client is not null) {
				try {
					// A failed launch must not leave a half-connected client behind. The next
					// Refresh devices / retry path needs to create a fresh client.
					await client.Dispose().WaitAsync(TimeSpan.FromSeconds(5));
				} catch {
					// The next successful attempt replaces this client anyway.
				}
			}
			client = null;
			// The message depends on the stage reached when the failure happened.
			throw new InvalidOperationException(DiagnosticStage == "authorization"
				? "Could not authorize SiriusXM on this receiver. Check Airwave sign-in and try again."
				: "Could not reach the Cast receiver. Check that it is online and try Refresh devices.");
		} finally { gate.Release(); }
	}
	// Re-authorizes the current Cast app without changing the queued entity.
	public async Task ReauthorizeAsync(string grant) {
		await gate.WaitAsync();
		try {
			if(!Connected || client is null) throw new InvalidOperationException("Choose a Cast device first.");
			var payload = JsonSerializer.Serialize(new { type="SET_CREDENTIALS", grantType="prod", grant, persist=true, requestId=Interlocked.Increment(ref requestId) });
			await client.SendAsync(null, "urn:x-cast:com.google.cast.cac", payload, transport).WaitAsync(TimeSpan.FromSeconds(10));
			payload = ""; grant = "";
			await Task.Delay(2000);
		} finally { gate.Release(); }
	}
	/// <summary>
	/// Callers hold the gate. LOAD is sent without waiting, GET_STATUS waits for the logger to see
	/// a new status, and every other type awaits its reply by request ID.
	/// </summary>
	async Task<JsonElement> SendCoreAsync(Dictionary<string,object> payload, CancellationToken cancellationToken=default) {
		if(!Connected || client is null) throw new InvalidOperationException("Choose a Cast device first.");
		// Any requestId already in the payload is overwritten.
		var id=Interlocked.Increment(ref requestId); payload["requestId"]=id; cancellationToken.ThrowIfCancellationRequested();
		if(payload.GetValueOrDefault("type") as string=="LOAD") {
			// The LOAD acknowledgement is observed in the background. SXM may report
			// MEDIA_STATUS before it arrives, and a late acknowledgement is tied to this load generation.
			_= ObserveLoadResponseAsync(client.SendAsync(null,"urn:x-cast:com.google.cast.media",id,JsonSerializer.Serialize(payload),transport),Interlocked.Read(ref loadRevision));
			return JsonSerializer.SerializeToElement(new { type="LOAD_SENT" });
		}
		if(payload.GetValueOrDefault("type") as string=="GET_STATUS") {
			// Send one bounded status request and wait for a newer status to arrive
			// through the logger's MEDIA_STATUS handler.
			var revision=Interlocked.Read(ref mediaRevision);
			// Address the receiver's current media session when one is known.
			if(Media?.SessionId>0) payload["mediaSessionId"]=Media.SessionId;
			await client.SendAsync(null,"urn:x-cast:com.google.cast.media",JsonSerializer.Serialize(payload),transport).WaitAsync(TimeSpan.FromSeconds(5));
			// An active media cast should reply promptly. After the initial handshake,
			// keep the wait bounded so stopped/no-media receivers cannot capture the
			// command gate for several seconds.
			for(var attempt=0;attempt<(Media is null ? 30 : 3)&&Interlocked.Read(ref mediaRevision)==revision;attempt++) await Task.Delay(100, cancellationToken);
			// During a load a missing status is tolerated, so the load poll keeps going.
			if(Media is null && !loadingEntity) throw new TimeoutException("The receiver did not provide a playback status.");
			return JsonSerializer.SerializeToElement(new { type="MEDIA_STATUS" });
		}
		string raw;
		try { raw=await client.SendAsync(null,"urn:x-cast:com.google.cast.media",id,JsonSerializer.Serialize(payload),transport).WaitAsync(TimeSpan.FromSeconds(10)); } catch(Exception ex) { DiagnosticStage="media request"; DiagnosticError=ex.GetType().Name; throw; }
		using var doc=JsonDocument.Parse(raw); var p=doc.RootElement;
		// Reject explicit receiver errors; otherwise adopt any status the response carries.
		if(p.TryGetProperty("type",out var kind) && kind.GetString() is "INVALID_REQUEST" or "LOAD_FAILED" or "LOAD_CANCELLED" or "ERROR")
			throw new InvalidOperationException("The receiver did not accept this playback request.");
		if(p.TryGetProperty("status",out var statuses) && statuses.ValueKind==JsonValueKind.Array && statuses.GetArrayLength()>0) ReadMedia(statuses[0]);
		// The element is cloned because doc is disposed when this method returns.
		return p.Clone();
	}
	async Task ObserveLoadResponseAsync(Task<string> response,long revision) {
		try {
			// Failures and timeouts are ignored. The background status is only a repair path for
			// the load.
			using var document=JsonDocument.Parse(await response.WaitAsync(TimeSpan.FromSeconds(10)));
			if(document.RootElement.TryGetProperty("status",out var statuses) && statuses.ValueKind==JsonValueKind.Array && statuses.GetArrayLength()>0) { ReadMedia(statuses[0],revision);Interlocked.Increment(ref mediaRevision); }
		} catch { }
	}
	/// <summary>
	/// The checks below run in a fixed order under mediaSync: connection and load presence, load
	/// generation, retired and previous sessions, identity, and then binding. Reordering them lets
	/// stale status bind a new load.
	/// </summary>
	void ReadMedia(JsonElement item,long expectedRevision=0) {
		string Text(JsonElement p,string key) => p.TryGetProperty(key,out var v) && v.ValueKind==JsonValueKind.String ? v.GetString() ?? "" : "";
		double Number(JsonElement p,string key) => p.TryGetProperty(key,out var v) && v.ValueKind==JsonValueKind.Number && v.TryGetDouble(out var n) && double.IsFinite(n) ? n : 0;
		lock(mediaSync) {
			// Nothing is adopted while disconnected or before a load has named an entity.
			if(!Connected || loadedId.Length==0) return;
			// Only a LOAD response from the current load generation may repair that LOAD.
			if(expectedRevision>0 && expectedRevision!=Interlocked.Read(ref loadRevision)) return;
			JsonElement? sectionSource = null;
			var state=Text(item,"playerState");
			string title="",artist="",album="",entity="";
			double duration=0;bool live=false,hasMetadata=false;
			var sessionId=(long)Number(item,"mediaSessionId");
			// A LOAD response names the new media session; drop a different bound session.
			if(expectedRevision>0 && sessionId>0 && sessionId!=commandedSession) { commandedSession=0; Media=null; }
			if(retiredSessions.ContainsKey(sessionId)) return;
			// The session from the prior load is ignored until this load explicitly binds to it
			// again.
			if(previousSession>0 && sessionId==previousSession && sessionId!=commandedSession) return;
			// A status without startAbsoluteTime reuses the origin recorded for the same session.
			var origin=liveWindow?.Session==sessionId ? liveWindow.Origin : 0;
			if(item.TryGetProperty("media",out var media)) {
				duration=Number(media,"duration");
				live=Text(media,"streamType")=="LIVE";
				// Receiver wall-clock time is startAbsoluteTime plus the liveSeekableRange offsets.
				var start=Number(media,"startAbsoluteTime"); if(start>0) origin=start;
				if(media.TryGetProperty("metadata",out var meta)) { hasMetadata=true;title=Text(meta,"title");artist=Text(meta,"artist");album=Text(meta,"albumName"); }
				if(media.TryGetProperty("customData",out var custom)) {
					entity=Text(custom,"id");
					if(custom.TryGetProperty("tuneSourceResponse",out var response)) sectionSource=response;
				}
			}
			// Only an id in GUID form appears in the identity text, otherwise "none".
			StatusIdentity=$"session={sessionId}; state={state}; identity={(Guid.TryParse(entity,out var guid)?guid.ToString():"none")}; expected={loadedId}; bound={commandedSession}";
			// liveSeekableRange is a sibling of `media`, not a child. Read it only for
			// a live channel load.
			if(loadedType=="channel-linear" && origin>0 && item.TryGetProperty("liveSeekableRange",out var range)) {
				var start=Number(range,"start"); var end=Number(range,"end");
				// The window is stored before the identity filter, keyed by its own session.
				// ApplyLiveTimeline uses it only when the sessions match.
				if(start>=0&&end>start) liveWindow=new(sessionId,origin,origin+start,origin+end);
			}
			// Accept only status whose identity was present and matches the
			// last explicit load/session, or one newly bound here.
			if((entity.Length>0 && loadedId.Length>0 && entity!=loadedId) ||
				(commandedSession>0 && sessionId!=commandedSession)) return;
			// Do not adopt an idle bootstrap status before the first LOAD. Otherwise a
			// late page-load GET_STATUS can mask the media session this generation sent.
			if(commandedSession==0 && (sessionId<=0 || state=="IDLE")) return;
			// The first non-idle status with a session binds that session to this load.
			if(commandedSession==0 && sessionId>0) commandedSession=sessionId;
			// A status without customData inherits the loaded id only for the bound session.
			if(entity.Length==0) entity=sessionId==commandedSession ? loadedId : "unbound";
			if(sessionId>0 && sessionId!=commandedSession && entity==loadedId) entity="unbound";
			// Recorded items carry their section map in the tune response.
			if(loadedType=="episode-audio" || loadedType=="episode-podcast") { if(sectionSource is {} source) { var parsed=RecordedSections.ParseTuneResponse(source,loadedId); if(parsed is not null) RecordedMetadata=parsed; } }
			// A status without metadata keeps the artist and titles already shown for the same
			// session.
			if(!hasMetadata) { if(Media?.SessionId==sessionId){ title=Media.DisplayTitle;artist=Media.Artist;album=Media.Album; } }
			var displayed=title;
			// A station can advance or omit its display metadata while SXM is still playing it.
			// Preserve the section the user explicitly selected so the tray keeps both the
			// current ad/programming label and that source context on adjacent lines.
			if(entity==loadedId&&loadedTitle.Length>0) title=loadedTitle;
			if(title.Length==0) title=Media?.SessionId==sessionId ? Media.Title : "Receiver playback";
			if(duration<=0 && Media?.SessionId==sessionId) duration=Media.Duration;
			var next = new MediaState(title,Math.Max(0,Number(item,"currentTime")),duration,state,Text(item,"idleReason"),sessionId,entity,loadedType=="channel-linear" || live){DisplayTitle=displayed.Length>0?displayed:title,Artist=artist,Album=album};
			// A confirmed seek can outrun the previous receiver snapshot. Show the
			// Cast SDK's authoritative in-flight position until a native timestamp
			// confirms the landing. The verification loop still drives Go Live.
			if(next.Live && pendingLiveTarget>0 && origin>0 && item.TryGetProperty("currentTime",out var currentToken) && currentToken.TryGetDouble(out var current) && double.IsFinite(current) && Math.Abs(origin+current-pendingLiveTarget)<=8){
				// Elapsed 0 and Duration -1 mark this progress as derived from status. The edge
				// never moves backwards.
				Progress=new(origin+current,Math.Max(Progress?.Edge??0,liveWindow?.End??0),0,-1,state);
				Interlocked.Increment(ref liveRevision);
			}
			Media = ApplyLiveTimeline(next);
			// Position is forced to the full duration, so the queued finished item reads as
			// complete.
			var token=sessionId+":"+entity; if(loadedType=="episode-audio" || loadedType=="episode-podcast") { if(next.Ended && entity==loadedId && token!=finishedToken) { finishedToken=token; finished.Enqueue(next with { Position=duration }); } }
		}
	}
	/// <summary>
	/// Example: a window of 5120..5420 with a progress timestamp of 5300 gives Position 180 and
	/// Duration 300. A timestamp of 5500 clamps Position to 300.
	/// </summary>
	MediaState ApplyLiveTimeline(MediaState current) {
		var window=liveWindow; var progress=Progress;
		if(!current.Live || window is null || progress is null || window.Session!=current.SessionId) return current;
			// Derive the live position from the latest progress within the buffered window.
			// `window.Start` is the start of SXM's local playable buffer, not system time.
			return current with {
				Position=Math.Clamp(progress.Timestamp-window.Start,0,window.End-window.Start),
				Duration=window.End-window.Start,WindowStartTimestamp=window.Start,WindowEndTimestamp=window.End,
				LiveTimestamp=progress.Timestamp,
				LiveEdgeTimestamp=current.Playing ? progress.Edge : Math.Max(progress.Edge,window.End)
			};
	}
	void ReadLiveProgress(LiveProgress progress) {
		lock(mediaSync) {
			var current=Media;
			// Frames are rejected when the edge lags the timestamp by more than 5 s. A timestamp
			// of 100 with an edge of 94 is dropped.
			if(!Connected || current?.Live!=true || progress.Timestamp<=0 || progress.Edge<progress.Timestamp-5) return;
			Progress=progress;
			// PROGRESS is more frequent than STATUS for the live timestamp and edge.
			// Follow its transport state so the timeline reflects PAUSE/BUFFERING promptly.
			if(progress.State is "PLAYING" or "PAUSED" or "BUFFERING") current=current with { State=progress.State };
			Media=ApplyLiveTimeline(current);
			Interlocked.Increment(ref liveRevision);
		}
	}
	public string EntityType=>loadedType;
	public async Task LoadAsync(string url,string title,double seconds) {
		var entity=CastEntity.Parse(url) ?? throw new InvalidOperationException("Choose a SiriusXM channel or episode.");
		await LoadEntityAsync(entity.Type,entity.Id,title,seconds);
	}
	// `autoplay=false` prepares media without starting it when the user was already paused.
	public async Task LoadEntityAsync(string type,string id,string title,double seconds=0,double liveTimestamp=0,CancellationToken cancellationToken=default,bool autoplay=true) {
		var isLive = type == "channel-linear";
		// Validation happens before the gate, so an invalid request never waits behind other
		// commands.
		if((type!="episode-audio" && type!="episode-podcast" && !isLive) || !Guid.TryParse(id,out var guid)) throw new InvalidOperationException("Choose a SiriusXM channel or episode.");
		await gate.WaitAsync(cancellationToken);
		try {
			cancellationToken.ThrowIfCancellationRequested();
			// Make older status work stale immediately. A distinct generation keeps an
			// in-flight prior-entity status from binding the new load and replacing its metadata.
			lock(mediaSync) {
				// Bumping the generation first makes any in-flight LOAD reply from the previous
				// load fail ReadMedia's generation check.
				Interlocked.Increment(ref loadRevision);
				if(Media?.SessionId>0) retiredSessions.TryAdd(Media.SessionId,0);
				if(commandedSession>0) retiredSessions.TryAdd(commandedSession,0);
				// previousSession falls back to the bound session, then to its old value, so it is
				// never cleared by a load that had no media.
				loadingEntity=true; previousSession=Media?.SessionId ?? (commandedSession>0?commandedSession:previousSession); commandedSession=0;
				Progress=null; liveWindow=null; RecordedMetadata=null;
				loadedId=guid.ToString(); loadedTitle=title; loadedType=type;
				// Do not clone the prior timeline into the new item. Though
				// the receiver may still be finishing its prior load, this pending media
				// must never render the old live timestamp beside the new VOD ruler.
				Media=null;finished.Clear();finishedToken="";
			}
			// The receiver item names the entity type and id; recorded items also carry the resume offset.
			var media = new Dictionary<string, object> { ["type"] = type, ["id"] = loadedId };
			// The resume offset is sent in milliseconds. 90.5 s becomes 90500, and a negative
			// value becomes 0.
			if(type=="episode-audio" || type=="episode-podcast") media["offsetMs"]=Math.Max(0,seconds)*1000.0;
			await SendCoreAsync(new Dictionary<string, object> { ["type"]="LOAD",["media"]=new { customData=media },
				["autoplay"]=autoplay,["playbackRate"]=1 },cancellationToken);
			// Poll for up to 30 seconds until the receiver reports this entity in the requested state.
			var stop=System.Diagnostics.Stopwatch.StartNew();
			// The loop polls every 250 ms. It leaves early only on success or a terminal idle
			// reason, and both a timeout and a terminal reason end in the exception below.
			while(stop.Elapsed<TimeSpan.FromSeconds(30)) {
				await Task.Delay(250,cancellationToken);
				await SendCoreAsync(new Dictionary<string,object>{["type"]="GET_STATUS"},cancellationToken);
				cancellationToken.ThrowIfCancellationRequested();
				var loaded=Media; if(loaded?.EntityId==loadedId && (autoplay ? loaded.Playing : loaded.State is "PAUSED" or "PLAYING")) return;
				if(loaded?.State=="IDLE" && loaded.IdleReason is "ERROR" or "CANCELLED" or "INTERRUPTED") break;
			}
			throw new InvalidOperationException("The receiver did not start this episode. Your local player is still available.");
		} finally { loadingEntity=false; gate.Release(); }
	}
	public async Task RefreshSessionAsync() {
		// Returns without taking the gate when not connected.
		if(!Connected) return;
		await gate.WaitAsync();
		try { await SendCoreAsync(new Dictionary<string,object>{["type"]="GET_STATUS"}); }
		finally { gate.Release(); }
	}
	public async Task ResumeAsync(CancellationToken cancellationToken=default) {
		await gate.WaitAsync(cancellationToken);
		try {
			await SendCoreAsync(new(){["type"]="GET_STATUS"});
			if(Media?.Playing==true) return;
			if(Media is not {} target || target.SessionId<=0) throw new InvalidOperationException("The receiver has no media to resume.");
			await SendCoreAsync(new(){["type"]="PLAY",["mediaSessionId"]=target.SessionId});
			// 20 × 250 ms = 5 s for the receiver to report PLAYING.
			for(var attempt=0;attempt<20&&Media?.Playing!=true;attempt++) {
				await Task.Delay(250,cancellationToken);
				await SendCoreAsync(new(){["type"]="GET_STATUS"});
			}
			if(Media?.Playing!=true) throw new InvalidOperationException("The receiver did not resume playback.");
		} finally { gate.Release(); }
	}
	public async Task ToggleAsync(CancellationToken cancellationToken=default) {
		await gate.WaitAsync(cancellationToken);
		try {
			await SendCoreAsync(new(){["type"]="GET_STATUS"});
			cancellationToken.ThrowIfCancellationRequested();
			if(Media is not {} target || target.SessionId<=0) throw new InvalidOperationException("Play an episode first.");
			// Choose the command from the freshly reported state and wait until the
			// receiver confirms the opposite state.
			var expected = target.Playing ? "PAUSED" : "PLAYING";
			await SendCoreAsync(new(){["type"]=target.Playing?"PAUSE":"PLAY",["mediaSessionId"]=target.SessionId});
			// 10 × 250 ms = 2.5 s for the opposite state to be confirmed.
			for(var attempt=0;attempt<10&&Media?.State!=expected;attempt++) {
				await Task.Delay(250,cancellationToken);
				await SendCoreAsync(new(){["type"]="GET_STATUS"});
			}
			if(Media?.State!=expected) throw new InvalidOperationException("The receiver has not confirmed the playback change.");
		} finally { gate.Release(); }
	}
	public async Task SeekAsync(double seconds,bool absolute,string expectedTitle,CancellationToken cancellationToken=default) {
		// Live channels seek within the receiver's buffered window.
		if(Media is {Live:true} live) { await SeekLiveAsync(absolute ? live.WindowStartTimestamp+seconds : live.LiveTimestamp+seconds,live.EntityId,cancellationToken); return; }
		await gate.WaitAsync(cancellationToken);
		// Refresh once, then send a plain media SEEK.
		try {
			await SendCoreAsync(new(){["type"]="GET_STATUS"}); cancellationToken.ThrowIfCancellationRequested();
			if(Media is not {CanSeek:true} target) throw new InvalidOperationException("Seeking is unavailable for this cast item.");
			if(expectedTitle.Length>0 && !target.Title.Equals(expectedTitle,StringComparison.OrdinalIgnoreCase)) throw new InvalidOperationException("Play the selected episode before resuming.");
			// Example: Position 100 with -150 gives 0, and an absolute 700 with Duration 600 gives
			// 600.
			var destination=Math.Clamp(absolute?seconds:target.Position+seconds,0,target.Duration);
			await SendCoreAsync(new(){["type"]="SEEK",["mediaSessionId"]=target.SessionId,["currentTime"]=destination});
		} finally { gate.Release(); }
	}
	public async Task SeekLiveAsync(double timestamp,string expectedEntity,CancellationToken cancellationToken=default) {
		await gate.WaitAsync(cancellationToken);
		// Send a fresh SEEK, wait until live progress lands within 8 seconds of the
		// target, then pause again a player that was paused before.
		try {
			if(Media is not {Live:true,CanSeek:true} live || live.EntityId!=expectedEntity || !double.IsFinite(timestamp)) throw new InvalidOperationException("This live channel's seekable buffer is unavailable or has changed.");
			var target=Math.Clamp(timestamp,live.WindowStartTimestamp,live.WindowEndTimestamp);
			// The revision is captured before sending, so only progress arriving after the SEEK
			// can confirm it. The pending target lets ReadMedia show the landing early.
			pendingLiveTarget=target; var revision=Interlocked.Read(ref liveRevision); var paused=live.State=="PAUSED";
			await client!.SendAsync(null,"urn:x-cast:com.google.cast.media",JsonSerializer.Serialize(new{type="SEEK",requestId=Interlocked.Increment(ref requestId),mediaSessionId=live.SessionId,resumeState=-1,customData=new{currentTime=target}}),transport).WaitAsync(TimeSpan.FromSeconds(5));
			await ConfirmLiveAsync(revision,target,false,cancellationToken);
			// Re-pauses a player that was paused before the seek and is now playing.
			if(paused && Media?.Playing==true) await SendCoreAsync(new(){["type"]="PAUSE",["mediaSessionId"]=Media.SessionId});
		} finally { pendingLiveTarget=0; gate.Release(); }
	}
	public async Task GoLiveAsync(CancellationToken cancellationToken=default) {
		await gate.WaitAsync(cancellationToken);
		try {
			if(!Connected || Media is not {Live:true,SessionId:>0}) throw new InvalidOperationException("Cast a live channel first.");
			var revision=Interlocked.Read(ref liveRevision);
			await client!.SendAsync(null,"urn:x-cast:com.sxm.cast",JsonSerializer.Serialize(new{type="MTC_GOLIVE",requestId=Interlocked.Increment(ref requestId)}),transport).WaitAsync(TimeSpan.FromSeconds(5));
			// Go Live confirmation requires the receiver to be playing, so a paused player is
			// resumed here.
			if(Media?.Playing!=true) await SendCoreAsync(new(){["type"]="PLAY",["mediaSessionId"]=Media.SessionId});
			await ConfirmLiveAsync(revision,0,true,cancellationToken);
		} finally { gate.Release(); }
	}
	async Task ConfirmLiveAsync(long revision,double target,bool goLive,CancellationToken cancellationToken) {
		// 80 × 250 ms = 20 s to confirm. Go Live uses the 5 s edge tolerance, and a seek uses 8 s
		// from the target.
		for(var attempt=0;attempt<80;attempt++) {
			cancellationToken.ThrowIfCancellationRequested();
			var progress=Progress; if(Interlocked.Read(ref liveRevision)>revision && progress is not null) {
				var reached=goLive ? progress.Edge-progress.Timestamp<=LiveEdgeToleranceSeconds && Media?.Playing==true : Math.Abs(progress.Timestamp-target)<=8;
				if(reached) return;
			}
			await Task.Delay(250,cancellationToken);
		}
		throw new InvalidOperationException("The receiver has not confirmed the live playback position. Try Go Live to recover.");
	}

	public async Task DisconnectAsync() {
		await gate.WaitAsync();
		try {
			// STOP is attempted only while connected with a session, and any failure is ignored.
			if(Connected && Media?.SessionId > 0) {
				try { await SendCoreAsync(new() { ["type"] = "STOP", ["mediaSessionId"] = Media.SessionId }); }
				catch { }
			}
			lock(mediaSync) {
				// Bumping the generation makes a LOAD reply still in flight land as stale.
				Interlocked.Increment(ref loadRevision);Connected=false;Media=null;Progress=null;liveWindow=null;finished.Clear();
			} Receiver = "";
			if(client is not null) { await client.Dispose().WaitAsync(TimeSpan.FromSeconds(5)); client=null; }
		} finally { gate.Release(); }
	}

	public async ValueTask DisposeAsync() {
		await gate.WaitAsync();
		try {
			// Stop the receiver-side playback before locally closing the Cast
			// connection. Without STOP the receiver can keep playing.
			if(Connected && Media?.SessionId > 0) {
				try { await SendCoreAsync(new() { ["type"] = "STOP", ["mediaSessionId"] = Media.SessionId }); }
				catch { /* The receiver may already have closed; local release still continues. */ }
			}
			// disposed makes StartAsync return early and ConnectAsync throw.
			disposed=true; Connected=false; lock(mediaSync) { Interlocked.Increment(ref loadRevision); Media=null; Progress=null; liveWindow=null; finished.Clear(); }
			if(client is not null) { try { await client.Dispose().WaitAsync(TimeSpan.FromSeconds(5)); } catch { } client=null; }
		} finally { gate.Release(); }
	}
}
