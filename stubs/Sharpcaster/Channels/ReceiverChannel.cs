// Stand-in for the SharpCaster library (not served by any registry here): the receiver platform's namespace.
using System.Text.Json;
using Sharpcaster.Models.ChromecastStatus;

namespace Sharpcaster.Channels;

public class ReceiverChannel
{
    static readonly JsonSerializerOptions json = new() { PropertyNameCaseInsensitive = true };
    readonly ChromecastClient client;

    internal ReceiverChannel(ChromecastClient client) => this.client = client;

    public Task<ChromecastStatus?> GetChromecastStatusAsync() => RequestAsync(new() { ["type"] = "GET_STATUS" });

    public Task<ChromecastStatus?> LaunchApplicationAsync(string appId) => RequestAsync(new() { ["type"] = "LAUNCH", ["appId"] = appId });

    async Task<ChromecastStatus?> RequestAsync(Dictionary<string, object> request)
    {
        var id = client.NextRequestId();
        request["requestId"] = id;
        using var reply = JsonDocument.Parse(await client.SendAsync(null, ChromecastClient.ReceiverNamespace, id, JsonSerializer.Serialize(request), "receiver-0"));
        return reply.RootElement.TryGetProperty("status", out var status) ? status.Deserialize<ChromecastStatus>(json) : null;
    }
}
