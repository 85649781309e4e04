// Stand-in for the SharpCaster library (not served by any registry here): the sender side of the Cast protocol.
// It talks to the in-process receiver (CastReceiver.cs) and reports what it sends and receives through its logger:
// 4010 a message sent, 4004 a message received on a platform namespace, 4008 one on an app's own namespace
// (NameSpace, Payload), 4009 a failed send.
using System.Collections.Concurrent;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using Sharpcaster.Channels;
using Sharpcaster.Models;
using Sharpcaster.Models.ChromecastStatus;

namespace Sharpcaster;

public class ChromecastClient
{
    internal const string ReceiverNamespace = "urn:x-cast:com.google.cast.receiver";
    internal const string ConnectionNamespace = "urn:x-cast:com.google.cast.tp.connection";
    static readonly string[] platform = { ReceiverNamespace, ConnectionNamespace, "urn:x-cast:com.google.cast.media", "urn:x-cast:com.google.cast.cac" };
    readonly ILogger? logger;
    readonly ConcurrentDictionary<int, TaskCompletionSource<string>> pending = new();
    internal readonly ConcurrentDictionary<string, byte> Transports = new();
    CastReceiver? device;
    int nextRequest = 1000;

    public event EventHandler? Disconnected;
    public ReceiverChannel ReceiverChannel { get; }
    public ConnectionChannel ConnectionChannel { get; }

    public ChromecastClient() : this(null) { }

    public ChromecastClient(ILogger<ChromecastClient>? logger)
    {
        this.logger = logger;
        ReceiverChannel = new(this);
        ConnectionChannel = new(this);
    }

    public async Task<ChromecastStatus?> ConnectChromecast(ChromecastReceiver receiver)
    {
        if (device is not null) throw new InvalidOperationException("This client is already connected.");
        device = CastReceiver.At(receiver.DeviceUri.Host, receiver.Port);
        device.Attach(this);
        return await ReceiverChannel.GetChromecastStatusAsync();
    }

    public async Task<ChromecastStatus?> LaunchApplicationAsync(string appId, bool joinExisting = true)
    {
        var status = joinExisting ? await ReceiverChannel.GetChromecastStatusAsync() : null;
        if (status?.Applications.FirstOrDefault(a => a.AppId == appId) is not { } running)
        {
            status = await ReceiverChannel.LaunchApplicationAsync(appId);
            running = status?.Applications.FirstOrDefault(a => a.AppId == appId);
        }
        if (running is not null) await ConnectionChannel.ConnectAsync(running.TransportId);
        return status;
    }

    public Task SendAsync(ILogger? logger, string ns, string payload, string destinationId)
    {
        Send(logger, ns, payload, destinationId);
        return Task.CompletedTask;
    }

    // The reply is the receiver's message that carries the same requestId.
    public async Task<string> SendAsync(ILogger? logger, string ns, int requestId, string payload, string destinationId)
    {
        var reply = pending.GetOrAdd(requestId, _ => new(TaskCreationOptions.RunContinuationsAsynchronously));
        try
        {
            Send(logger, ns, payload, destinationId);
            return await reply.Task;
        }
        finally { pending.TryRemove(requestId, out _); }
    }

    public Task Dispose()
    {
        foreach (var transport in Transports.Keys) device?.Receive(this, ConnectionNamespace, """{"type":"CLOSE"}""", transport);
        device?.Detach(this);
        device = null;
        Transports.Clear();
        foreach (var request in pending.Values) request.TrySetCanceled();
        return Task.CompletedTask;
    }

    internal int NextRequestId() => Interlocked.Increment(ref nextRequest);

    void Send(ILogger? callLogger, string ns, string payload, string destinationId)
    {
        var log = callLogger ?? logger;
        if (device is null)
        {
            log?.Log(LogLevel.Error, new EventId(4009, "SendFailed"), Fields(ns, payload), new InvalidOperationException("Not connected."), Format);
            throw new InvalidOperationException("The client is not connected to a receiver.");
        }
        log?.Log(LogLevel.Debug, new EventId(4010, "MessageSent"), Fields(ns, payload), null, Format);
        device.Receive(this, ns, payload, destinationId);
    }

    // Called by the receiver for each message addressed to this sender.
    internal void Deliver(string ns, string payload)
    {
        var id = platform.Contains(ns) ? new EventId(4004, "MessageReceived") : new EventId(4008, "NamespaceMessageReceived");
        logger?.Log(LogLevel.Debug, id, Fields(ns, payload), null, Format);
        using var message = JsonDocument.Parse(payload);
        if (message.RootElement.TryGetProperty("requestId", out var request) && request.TryGetInt32(out var requestId) && pending.TryGetValue(requestId, out var reply))
            reply.TrySetResult(payload);
    }

    // Called by the receiver when the app this sender was connected to stops.
    internal void Drop(string transport)
    {
        if (Transports.TryRemove(transport, out _)) Disconnected?.Invoke(this, EventArgs.Empty);
    }

    static List<KeyValuePair<string, object?>> Fields(string ns, string payload) => new() { new("NameSpace", ns), new("Payload", payload) };
    static string Format(List<KeyValuePair<string, object?>> fields, Exception? error) => $"{fields[0].Value}: {fields[1].Value}";
}
