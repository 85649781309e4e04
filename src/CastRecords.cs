/*
 * Turns cast receiver state and player URLs into small records. ReadAsync opens a short-lived
 * connection to a sink, fetches its status, serializes it to JSON and hands it to FromStatus,
 * which maps the running application to a label and detail. CastResumeSession checks a saved
 * session with Valid and finds its device again through Find, which uses Identity.
 * CastEntity.Parse reduces a player URL to a content type and GUID.
 */
using Microsoft.Extensions.Logging.Abstractions;
using Sharpcaster;
using Sharpcaster.Models.ChromecastStatus;
using System.Text.Json;

namespace FendeVio;

public sealed record CastReceiverStatus(string Label, string Detail)
{
    /// <summary>
    /// Matches the name case-insensitively and returns a default element (ValueKind Undefined) when
    /// the input is not an object or has no such property, so callers test ValueKind instead of
    /// catching exceptions.
    /// </summary>
    private static JsonElement Property(JsonElement value, string name)
    {
        if (value.ValueKind is not JsonValueKind.Object) return default;
        return value.EnumerateObject().FirstOrDefault(p => p.Name.Equals(name, StringComparison.OrdinalIgnoreCase)).Value;
    }
    private static string Text(JsonElement value, string name)
    {
        JsonElement raw = Property(value, name);
        return raw.ValueKind is JsonValueKind.String ? raw.GetString() ?? "" : "";
    }

    public static CastReceiverStatus FromStatus(JsonElement status)
    {
        JsonElement applications = Property(status, "applications");
        if (status.ValueKind is not JsonValueKind.Object) return new("Status unavailable", "");
        // A missing, null or empty application list means nothing is running, so the receiver is
        // reported as Available.
        if (applications.ValueKind is JsonValueKind.Undefined or JsonValueKind.Null ||
            applications.ValueKind is JsonValueKind.Array && applications.GetArrayLength() == 0)
            return new("Available", "");
        if (applications.ValueKind is not JsonValueKind.Array) return new("Status unavailable", "");
        // Only the first listed application is considered.
        JsonElement app = applications.EnumerateArray().First();
        string name = Text(app, "displayName");
        // An application with this app id or the display name "Backdrop" is treated as Available
        // rather than In use.
        if (Text(app, "appId") == "E8C28D3C" || name.Equals("Backdrop", StringComparison.OrdinalIgnoreCase))
            return new("Available", "");
        // For example, displayName "Radio" with statusText "Playing" gives ("In use · Radio",
        // "Playing"), and an empty name gives just "In use".
        return new("In use" + (name.Length > 0 ? " · " + name : ""), Text(app, "statusText"));
    }
    public static async Task<CastReceiverStatus> ReadAsync(NativeCastBridge.Sink sink)
    {
        ChromecastClient client = new(NullLogger<ChromecastClient>.Instance);
        // Connecting and the status request are each limited to five seconds, and any failure or
        // timeout becomes "Status unavailable". Disposal is limited to two seconds and its errors
        // are ignored, so cleanup cannot replace the result.
        try
        {
            await client.ConnectChromecast(sink.Device).WaitAsync(TimeSpan.FromSeconds(5));
            ChromecastStatus status = await client.ReceiverChannel.GetChromecastStatusAsync().WaitAsync(TimeSpan.FromSeconds(5));
            return FromStatus(JsonSerializer.SerializeToElement(status));
        }
        catch { return new("Status unavailable", ""); }
        finally { try { await client.Dispose().WaitAsync(TimeSpan.FromSeconds(2)); } catch { } }
    }
}

public sealed record CastResumeSession(
    string DeviceId, string Endpoint, string DeviceName, string Model,
    string Type, string EntityId, string Title,
    double Position, double LiveTimestamp, bool WasPlaying, string Playlist)
{
    /// <summary>
    /// Requires non-empty, length-bounded name and endpoint, non-null strings, one of three known
    /// types, a GUID entity id, and finite non-negative positions.
    /// </summary>
    public bool Valid => DeviceName is { Length: > 0 and < 512 } &&
        Endpoint is { Length: > 0 and < 1024 } && DeviceId is not null && Model is not null && Title is not null &&
        Playlist is not null &&
        Type is "channel-linear" or "episode-audio" or "episode-podcast" &&
        Guid.TryParse(EntityId, out _) &&
        double.IsFinite(Position) && Position >= 0 &&
        double.IsFinite(LiveTimestamp) && LiveTimestamp >= 0;

    /// <summary>
    /// Returns the string "id" from the device's extra information, matched case-insensitively, or
    /// "" when there is none.
    /// </summary>
    public static string Identity(NativeCastBridge.Sink sink)
    {
        JsonElement info = JsonSerializer.SerializeToElement(sink.Device.ExtraInformation);
        if (info.ValueKind is JsonValueKind.Object)
            foreach (JsonProperty property in info.EnumerateObject())
                if (property.Name.Equals("id", StringComparison.OrdinalIgnoreCase) &&
                    property.Value.ValueKind is JsonValueKind.String)
                    return property.Value.GetString() ?? "";
        return "";
    }

    public NativeCastBridge.Sink Find(IEnumerable<NativeCastBridge.Sink> devices)
    {
        NativeCastBridge.Sink[] candidates = devices.ToArray();
        // A stored device id is the only test when present, with no fallback, so an unmatched id
        // returns null.
        if (DeviceId.Length > 0)
            return candidates.FirstOrDefault(s => Identity(s).Equals(DeviceId, StringComparison.OrdinalIgnoreCase));
        NativeCastBridge.Sink exact = candidates.FirstOrDefault(
            s => s.Id == Endpoint && s.Name == DeviceName && s.Model == Model);
        if (exact is not null) return exact;
        // The name and model fallback succeeds only when exactly one device matches, and ambiguity
        // yields null.
        NativeCastBridge.Sink[] stable = candidates.Where(s => s.Name == DeviceName && s.Model == Model).ToArray();
        return stable.Length == 1 ? stable[0] : null;
    }
}

public sealed record CastEntity(string Type, string Id)
{
    public static CastEntity Parse(string url)
    {
        // Accepts only absolute https URLs on the default port whose host is the accepted domain
        // or one of its subdomains.
        if (!Uri.TryCreate(url, UriKind.Absolute, out Uri value) || value.Scheme != "https" || !value.IsDefaultPort ||
            (value.Host != "siriusxm.com" && !value.Host.EndsWith(".siriusxm.com", StringComparison.OrdinalIgnoreCase))) return null;
        string[] parts = value.AbsolutePath.Trim('/').Split('/');
        // The path must be player/type/guid or player/type/slug/guid with a non-empty slug, and
        // the last segment must parse as a GUID.
        if (parts.Length is not (3 or 4) || parts[0] != "player" ||
            (parts.Length == 4 && parts[2].Length == 0) || !Guid.TryParse(parts[^1], out var id)) return null;
        // "channel" is normalized to "channel-linear", and unknown types make Parse return null.
        string type = parts[1] switch { "episode-audio" or "episode-podcast" => parts[1], "channel-linear" or "channel" => "channel-linear", _ => "" };
        return type.Length > 0 ? new(type, id.ToString()) : null;
    }
}

public sealed record CastCandidate(string Url, string Title, double Position);
