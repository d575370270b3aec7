namespace GarleZa.Net;

/// <summary>
/// The <b>server</b> side of a transport: a place that hands out
/// <see cref="IPeerLink"/>s one at a time.
/// </summary>
public interface IPeerListener
{
    /// <summary>
    /// Returns true and the next accepted connection if one is ready. Never blocks —
    /// the surrounding loop drives this, so nothing on the accept path stalls a frame.
    /// </summary>
    bool TryAccept(out IPeerLink link);

    /// <summary>
    /// Separate from WaitUntilClosed, whose default returns at once.
    /// </summary>
    void Close();

    /// <summary>See <see cref="IPeerLink.WaitUntilClosed"/> for why close waiting is explicit.</summary>
    public void WaitUntilClosed(TimeSpan timeout)
    {
    }
}
