namespace FendeVio;

/// <summary>
/// Serialises tune, cast, disconnect and seek work. A newer <see cref="Begin"/> supersedes the older
/// work and cancels its token; <see cref="RunAsync"/> starts work only after the older work has ended.
/// </summary>
public sealed class PlaybackTransitions
{
    public sealed record Ticket(long Revision, CancellationToken Token);

    readonly SemaphoreSlim gate = new(1, 1);
    CancellationTokenSource current = new();
    int running;

    public long Revision { get; private set; }
    public bool Busy => Volatile.Read(ref running) > 0;
    public CancellationToken CurrentToken => current.Token;

    public Ticket Begin()
    {
        // The old token is cancelled before it is replaced, so work already running sees the
        // cancellation.
        current.Cancel();
        current = new CancellationTokenSource();
        return new Ticket(++Revision, current.Token);
    }

    public bool IsCurrent(Ticket ticket) => ticket.Revision == Revision;

    public async Task RunAsync(Ticket ticket, Func<CancellationToken, Task> work)
    {
        // Counted before waiting, so Busy also covers work queued at the gate.
        Interlocked.Increment(ref running);
        try
        {
            // A ticket superseded while waiting throws OperationCanceledException here without
            // running its work.
            await gate.WaitAsync(ticket.Token);
            try
            {
                // Checked again because Begin may have run while the gate was being acquired.
                ticket.Token.ThrowIfCancellationRequested();
                await work(ticket.Token);
            }
            finally { gate.Release(); }
        }
        finally { Interlocked.Decrement(ref running); }
    }
}
