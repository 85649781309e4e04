namespace FendeVio; public sealed record MusicAiring(string ChannelId,string Channel,string Title,string Artist,string AiringId,double Start);
