// Stand-in for the SharpCaster library (not served by any registry here): the virtual connection to a running app.
namespace Sharpcaster.Channels;

public class ConnectionChannel
{
    readonly ChromecastClient client;

    internal ConnectionChannel(ChromecastClient client) => this.client = client;

    public Task ConnectAsync(string transportId) => client.SendAsync(null, ChromecastClient.ConnectionNamespace, """{"type":"CONNECT"}""", transportId);
}
