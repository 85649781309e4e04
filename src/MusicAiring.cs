using System.Diagnostics; using System.Net.Http; using System.Text; using System.Text.Json; using System.Text.RegularExpressions;
namespace FendeVio; public sealed record MusicAiring(string ChannelId,string Channel,string Title,string Artist,string AiringId,double Start);
