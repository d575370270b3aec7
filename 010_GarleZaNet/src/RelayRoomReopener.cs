using GarleZa.Net;

namespace GarleZa.Net;

/// <summary>
/// Gives a lost relay room back a code, and keeps trying until the host has been given one.
/// Pulled out of the session loop because it is the one piece of that loop with its own
/// timing rules.
/// </summary>
public sealed class RelayRoomReopener(Func<Task<(string Code, RelayHostListener Listener)>> open, Func<double> now)
{
    /// <summary>The first wait after a failed or empty answer from the matchmaker.</summary>
    public const double FirstRetrySeconds = 5, MaxRetrySeconds = 60;

    public Action<string>? Log { get; set; }

    private Task<(string Code, RelayHostListener Listener)>? _attempt;
    /// <summary>
    /// Negative infinity lets the first attempt start on the first pump.
    /// </summary>
    private double _nextAttemptAt = double.NegativeInfinity;
    private double _retrySeconds = FirstRetrySeconds;

    /// <summary>
    /// True only on the pump that installs a new room, so the caller can say the new code.
    /// If the host does not take the listener the attempt produced, it is closed rather than
    /// left open as a room nobody can find.
    /// </summary>
    public bool Pump(SessionHost host)
    {
        // No code means the host never had a relay room. An open room resets the back-off for the
        // next loss.
        if (host.RoomCode is null || host.RoomOpen)
        {
            _retrySeconds = FirstRetrySeconds;
            return false;
        }
        var nowSeconds = now();
        if (_attempt is null)
        {
            if (nowSeconds < _nextAttemptAt) return false;
            Log?.Invoke("MP relay: room " + host.RoomCode + " is lost; opening a new one...");
            _attempt = open();
            return false;
        }
        if (!_attempt.IsCompleted) return false;
        var done = _attempt;
        _attempt = null;
        // A listener the host refuses is closed below instead of staying open where nobody can
        // reach it.
        if (done.IsCompletedSuccessfully
            && host.TryAttachRoom(done.Result.Code, done.Result.Listener))
        {
            Log?.Invoke("MP relay: new room code " + done.Result.Code + "; share it with your friends.");
            _retrySeconds = FirstRetrySeconds;
            return true;
        }
        if (done.IsCompletedSuccessfully) done.Result.Listener.Close();
        // A task that succeeded but was not attached has no exception, hence the fallback text.
        var why = done.Exception?.GetBaseException().Message ?? "the room could not be attached";
        Log?.Invoke($"MP relay: could not open a new room ({why}); trying again in {_retrySeconds:0}s");
        _nextAttemptAt = nowSeconds + _retrySeconds;
        // Waits run 5, 10, 20 and 40 s, then 60 s each.
        _retrySeconds = Math.Min(_retrySeconds * 2, MaxRetrySeconds);
        return false;
    }
}
