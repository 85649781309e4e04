// Stand-in for the SharpCaster library (not served by any registry here): a discovered Cast receiver.
namespace Sharpcaster.Models;

public class ChromecastReceiver
{
    public string Name { get; set; } = "";
    public string Model { get; set; } = "";
    public Uri DeviceUri { get; set; } = new("https://127.0.0.1/");
    public int Port { get; set; } = 8009;
    public IDictionary<string, string> ExtraInformation { get; set; } = new Dictionary<string, string>();
}
