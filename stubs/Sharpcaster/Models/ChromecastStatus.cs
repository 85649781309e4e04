// Stand-in for the SharpCaster library (not served by any registry here): the receiver status a Cast device reports.
namespace Sharpcaster.Models.ChromecastStatus;

public class ChromecastStatus
{
    public List<ChromecastApplication> Applications { get; set; } = new();
}

public class ChromecastApplication
{
    public string AppId { get; set; } = "";
    public string SessionId { get; set; } = "";
    public string TransportId { get; set; } = "";
}
