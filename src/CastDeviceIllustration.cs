/*
 * Record naming a cast device with its type, tile index and alternate names.
 */
namespace FendeVio;

public sealed record CastDeviceIllustration(string Id, string Name, string Type, int Tile, params string[] Aliases);
