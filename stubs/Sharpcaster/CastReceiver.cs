// Stand-in for a Google Cast receiver (a device, so not rebuilt): a plain in-process receiver, one per endpoint, that
// the stand-in ChromecastClient talks to. It keeps real state computed from what it is sent: the app launched (session
// and transport ids), the credentials, the media loaded (entity type and id), PLAY/PAUSE/SEEK/STOP, and a position that
// advances with time while playing. Recorded items last EpisodeSeconds; a live channel keeps BufferSeconds of buffer
// behind its live edge and reports PROGRESS on urn:x-cast:com.sxm.cast every second.
using System.Collections.Concurrent;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Sharpcaster;

sealed class CastReceiver
{
    public const double EpisodeSeconds = 3600, BufferSeconds = 5 * 3600;
    const string Media = "urn:x-cast:com.google.cast.media", Sxm = "urn:x-cast:com.sxm.cast";
    static readonly ConcurrentDictionary<string, CastReceiver> devices = new();
    readonly object sync = new();
    readonly List<ChromecastClient> senders = new();
    readonly Timer clock;
    App? app;
    Session? media;
    long sessions;

    sealed record App(string AppId, string SessionId, string TransportId)
    {
        public string Grant = "";
        public readonly List<ChromecastClient> Connected = new();
    }

    sealed class Session
    {
        public long Id;
        public string Type = "", Entity = "", State = "IDLE", IdleReason = "";
        public double Origin, Position, Duration, Since;
        public bool Live => Type == "channel-linear";
    }

    CastReceiver() => clock = new Timer(_ => Tick(), null, 1000, 1000);

    public static CastReceiver At(string host, int port) => devices.GetOrAdd(host + ":" + port, _ => new());

    static double Now => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() / 1000.0;

    public void Attach(ChromecastClient sender) { lock (sync) senders.Add(sender); }

    public void Detach(ChromecastClient sender) { lock (sync) { senders.Remove(sender); app?.Connected.Remove(sender); } }

    public void Receive(ChromecastClient sender, string ns, string payload, string destination)
    {
        var outbox = new List<(ChromecastClient To, string Ns, string Payload)>();
        var dropped = new List<(ChromecastClient Sender, string Transport)>();
        var request = JsonNode.Parse(payload)!.AsObject();
        var type = Text(request["type"]);
        var requestId = (int)(Number(request["requestId"]) ?? 0);
        lock (sync)
        {
            if (Advance()) Broadcast(outbox, 0);
            if (ns == ChromecastClient.ConnectionNamespace)
            {
                if (app?.TransportId != destination) goto send;
                if (type == "CONNECT" && !app.Connected.Contains(sender)) { app.Connected.Add(sender); sender.Transports.TryAdd(destination, 0); }
                if (type == "CLOSE") app.Connected.Remove(sender);
                goto send;
            }
            if (ns == ChromecastClient.ReceiverNamespace)
            {
                if (type == "LAUNCH" && Text(request["appId"]) is { Length: > 0 } appId)
                {
                    Stop(dropped);
                    app = new(appId, Guid.NewGuid().ToString(), "web-" + Guid.NewGuid().ToString("N")[..8]);
                }
                else if (type == "STOP" && Text(request["sessionId"]) == app?.SessionId) Stop(dropped);
                else if (type != "GET_STATUS") { outbox.Add((sender, ns, Error(requestId, "INVALID_REQUEST", "INVALID_COMMAND"))); goto send; }
                var applications = new JsonArray();
                if (app is not null) applications.Add(new JsonObject { ["appId"] = app.AppId, ["sessionId"] = app.SessionId, ["transportId"] = app.TransportId });
                outbox.Add((sender, ns, new JsonObject { ["type"] = "RECEIVER_STATUS", ["requestId"] = requestId, ["status"] = new JsonObject { ["applications"] = applications } }.ToJsonString()));
                goto send;
            }
            // Every other namespace belongs to the running app and needs a connection to its transport.
            if (app is null || app.TransportId != destination || !app.Connected.Contains(sender)) goto send;
            if (ns == "urn:x-cast:com.google.cast.cac")
            {
                if (type == "SET_CREDENTIALS") app.Grant = Text(request["grant"]) is { Length: > 0 } grant ? grant : Text(request["credentials"]);
                goto send;
            }
            if (ns == Sxm && type == "MTC_GOLIVE" && media is { Live: true })
            {
                media.Position = Now - media.Origin;
                Broadcast(outbox, 0);
                goto send;
            }
            if (ns != Media) goto send;
            var reply = Command(type, request, requestId);
            if (reply is not null) outbox.Add((sender, Media, reply));
            else Broadcast(outbox, requestId, sender);
        }
        send:
        foreach (var (lost, transport) in dropped) lost.Drop(transport);
        foreach (var (to, space, message) in outbox) to.Deliver(space, message);
    }

    // Applies a media command; returns an error reply, or null when the new status is to be sent.
    string? Command(string type, JsonObject request, int requestId)
    {
        if (type == "GET_STATUS") return null;
        if (type == "LOAD")
        {
            if (app!.Grant.Length == 0) return Error(requestId, "LOAD_FAILED", "AUTHENTICATION_EXPIRED");
            var item = request["media"]?["customData"];
            var kind = Text(item?["type"]);
            if (kind is not ("channel-linear" or "episode-audio" or "episode-podcast") || !Guid.TryParse(Text(item?["id"]), out var id))
                return Error(requestId, "LOAD_FAILED", "INVALID_PARAMS");
            var start = Number(item?["offsetMs"]) / 1000 ?? Number(request["currentTime"]) ?? 0;
            var paused = request["autoplay"] is JsonValue autoplay && autoplay.TryGetValue<bool>(out var play) && !play;
            media = new Session { Id = ++sessions, Type = kind, Entity = id.ToString(), Since = Now, State = paused ? "PAUSED" : "PLAYING" };
            if (media.Live) { media.Origin = Now - BufferSeconds; media.Position = BufferSeconds; }
            else { media.Duration = EpisodeSeconds; media.Position = Math.Clamp(start, 0, EpisodeSeconds); }
            return null;
        }
        if (media is null || Number(request["mediaSessionId"]) != media.Id || media.State == "IDLE")
            return Error(requestId, "INVALID_REQUEST", "INVALID_MEDIA_SESSION_ID");
        switch (type)
        {
            case "PLAY": media.State = "PLAYING"; break;
            case "PAUSE": media.State = "PAUSED"; break;
            case "STOP": media.State = "IDLE"; media.IdleReason = "CANCELLED"; break;
            case "SEEK":
                var target = Number(request["customData"]?["currentTime"]) - media.Origin ?? Number(request["currentTime"]);
                if (target is not { } seconds || !double.IsFinite(seconds)) return Error(requestId, "INVALID_REQUEST", "INVALID_PARAMS");
                media.Position = media.Live ? Math.Clamp(seconds, WindowStart(media), Now - media.Origin) : Math.Clamp(seconds, 0, media.Duration);
                if (Text(request["resumeState"]) is "PLAYBACK_START") media.State = "PLAYING";
                if (Text(request["resumeState"]) is "PLAYBACK_PAUSE") media.State = "PAUSED";
                break;
            default: return Error(requestId, "INVALID_REQUEST", "INVALID_COMMAND");
        }
        return null;
    }

    // Moves the playing position on to now; a recorded item that reaches its end finishes.
    bool Advance()
    {
        var now = Now;
        if (media is null) return false;
        if (media.State == "PLAYING") media.Position += now - media.Since;
        media.Since = now;
        if (media.Live) media.Position = Math.Clamp(media.Position, WindowStart(media), now - media.Origin);
        if (media.Live || media.State != "PLAYING" || media.Position < media.Duration) return false;
        media.Position = media.Duration; media.State = "IDLE"; media.IdleReason = "FINISHED";
        return true;
    }

    void Tick()
    {
        var outbox = new List<(ChromecastClient To, string Ns, string Payload)>();
        lock (sync)
        {
            if (Advance()) Broadcast(outbox, 0);
            else if (media is { Live: true } && media.State != "IDLE") outbox.AddRange(app?.Connected.Select(c => (c, Sxm, Progress(media))) ?? []);
        }
        foreach (var (to, space, message) in outbox) to.Deliver(space, message);
    }

    void Stop(List<(ChromecastClient, string)> dropped)
    {
        if (app is not null) dropped.AddRange(app.Connected.Select(c => (c, app.TransportId)));
        app = null; media = null;
    }

    // The media status goes to every sender of the app (the requester's copy carries its requestId); a live item adds PROGRESS.
    void Broadcast(List<(ChromecastClient, string, string)> outbox, int requestId, ChromecastClient? requester = null)
    {
        foreach (var sender in app?.Connected ?? [])
        {
            outbox.Add((sender, Media, new JsonObject { ["type"] = "MEDIA_STATUS", ["requestId"] = sender == requester ? requestId : 0, ["status"] = Status() }.ToJsonString()));
            if (media is { Live: true } && media.State != "IDLE") outbox.Add((sender, Sxm, Progress(media)));
        }
    }

    JsonArray Status()
    {
        if (media is null) return new JsonArray();
        var item = new JsonObject { ["customData"] = new JsonObject { ["type"] = media.Type, ["id"] = media.Entity }, ["streamType"] = media.Live ? "LIVE" : "BUFFERED" };
        if (media.Live) item["startAbsoluteTime"] = media.Origin; else item["duration"] = media.Duration;
        var status = new JsonObject { ["mediaSessionId"] = media.Id, ["playerState"] = media.State, ["currentTime"] = media.Position, ["media"] = item };
        if (media.IdleReason.Length > 0) status["idleReason"] = media.IdleReason;
        if (media.Live) status["liveSeekableRange"] = new JsonObject { ["start"] = WindowStart(media), ["end"] = Now - media.Origin };
        return new JsonArray(status);
    }

    static double WindowStart(Session live) => Math.Max(0, Now - BufferSeconds - live.Origin);

    static string Progress(Session live)
    {
        var edge = Now;
        return JsonSerializer.Serialize(new
        {
            type = "PROGRESS", liveTimestamp = live.Origin + live.Position, liveEdgeTimestamp = edge,
            timeElapsed = live.Position - WindowStart(live), duration = edge - live.Origin - WindowStart(live), playerState = live.State,
        });
    }

    static string Text(JsonNode? node) => node is JsonValue value && value.TryGetValue<string>(out var text) ? text : "";

    static double? Number(JsonNode? node) => node is JsonValue value && value.TryGetValue<double>(out var number) ? number : null;

    static string Error(int requestId, string type, string reason) => JsonSerializer.Serialize(new { type, requestId, reason });
}
