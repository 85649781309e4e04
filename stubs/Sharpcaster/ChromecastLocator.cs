// Stand-in for the SharpCaster library (not served by any registry here). Discovery finds the in-process Cast receivers
// named by the setting FENDEVIO_CAST_RECEIVERS ("Name=host:port;Name=host:port"); unset, one receiver on 127.0.0.1.
using System.Security.Cryptography;
using System.Text;
using Microsoft.Extensions.Logging;
using Sharpcaster.Models;

namespace Sharpcaster;

public class ChromecastLocator
{
    public const string Setting = "FENDEVIO_CAST_RECEIVERS";
    readonly ILogger<ChromecastLocator>? logger;

    public ChromecastLocator(ILogger<ChromecastLocator>? logger = null) => this.logger = logger;

    // The scan intervals bound a network search; the in-process receivers answer at once.
    public Task<IEnumerable<ChromecastReceiver>> FindReceiversAsync(TimeSpan? first = null, TimeSpan? second = null, TimeSpan? third = null)
    {
        var found = new List<ChromecastReceiver>();
        foreach (var entry in (Environment.GetEnvironmentVariable(Setting) ?? "Desk speaker=127.0.0.1:8009").Split(';', StringSplitOptions.RemoveEmptyEntries))
        {
            var parts = entry.Split('=', 2, StringSplitOptions.TrimEntries);
            if (parts.Length != 2 || parts[0].Length == 0 || !Uri.TryCreate("https://" + parts[1], UriKind.Absolute, out var address)) continue;
            var id = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(parts[0] + "@" + address.Authority)))[..32].ToLowerInvariant();
            found.Add(new ChromecastReceiver
            {
                Name = parts[0], Model = "Cast receiver", DeviceUri = new Uri("https://" + address.Host + "/"), Port = address.IsDefaultPort ? 8009 : address.Port,
                ExtraInformation = new Dictionary<string, string> { ["id"] = id, ["fn"] = parts[0], ["md"] = "Cast receiver" },
            });
        }
        logger?.LogDebug("Found {Count} receivers", found.Count);
        return Task.FromResult<IEnumerable<ChromecastReceiver>>(found);
    }
}
