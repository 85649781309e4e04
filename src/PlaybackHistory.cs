namespace FendeVio;

/// <summary>A place in playback that the Previous button can return to.</summary>
public sealed record PlaybackReturnPoint(string Type, string Id, string Title, double Position, double LiveTimestamp, string Playlist = "")
{
    public string Url => "https://www.siriusxm.com/player/" + Type + "/entity/" + Id;
}

/// <summary>
/// The Previous button's history: <see cref="Observe"/> follows what is playing, so that <see cref="Previous"/>
/// is where playback was before the current item. A return stays pending from <see cref="BeginReturn"/>
/// until its item is observed or <see cref="CancelReturn"/> is called.
/// </summary>
public sealed class PlaybackHistory
{
    PlaybackReturnPoint? target;

    public PlaybackReturnPoint? Previous { get; private set; }
    public PlaybackReturnPoint? Current { get; private set; }
    public bool Returning => target is not null;

    public void Observe(PlaybackReturnPoint point)
    {
        // Previous moves only when a different item, by Type and Id, is observed, so position
        // updates within one item refresh Current alone.
        if (Current is not null && !Same(Current, point)) Previous = Current;
        Current = point;
        // A pending return ends when its item, matched by Type and Id, is observed, whatever its
        // position.
        if (target is not null && Same(target, point)) target = null;
    }

    public void BeginReturn(PlaybackReturnPoint point) => target = point;

    public void CancelReturn() => target = null;

    /// <summary>
    /// Title, positions and Playlist are ignored.
    /// </summary>
    static bool Same(PlaybackReturnPoint a, PlaybackReturnPoint b) => a.Type == b.Type && a.Id == b.Id;
}
