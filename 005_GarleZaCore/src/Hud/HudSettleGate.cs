using System;

namespace GarleZa.Core.Hud;

/// <summary>When a background colour change may be acted on. A change is marked, and acted on only
/// once the style has held unchanged across <see cref="QuietFrames"/> frames: every further change
/// restarts the quiet count, so a style dragged through its range is applied once it stops moving,
/// never at a transient blend. A surface records the style it was built under with
/// <see cref="Built"/>; a settled style equal to that one is not acted on.</summary>
public sealed class HudSettleGate<T> where T : struct, IEquatable<T>
{
    /// <summary>Frames the style must hold after its last change before it counts as settled.</summary>
    public const int QuietFrames = 2;

    /// <summary>
    /// _seen starts at default(T), so a first style equal to the default already counts as seen.
    /// </summary>
    private T _built;
    private T _seen;
    private bool _hasBuilt;
    private int _quiet;
    private bool _marked;

    /// <summary>The style a surface was built under: a settled change back to it is not acted on,
    /// since re-applying an unchanged style is a no-op.</summary>
    public void Built(T style)
    {
        _built = style;
        _hasBuilt = true;
    }

    /// <summary>Note a style change and restart the quiet count.</summary>
    public void Mark()
    {
        _marked = true;
        _quiet = 0;
    }

    /// <summary>Whether the pending change has settled: the style has held across
    /// <see cref="QuietFrames"/> frames, a surface has been built, and the style differs from what
    /// that surface was built under.</summary>
    public bool Due(T now)
    {
        if (!_marked)
            return false;
        // With QuietFrames 2: after Mark, a new style resets the count and returns false, and the
        // next two unchanged calls count 1 and 2. The change is due on the third call.
        if (!now.Equals(_seen))
        {
            _seen = now;
            _quiet = 0;
            return false;
        }
        if (++_quiet < QuietFrames)
            return false;
        // The mark is cleared before the built check, so a settled style equal to the built one,
        // or one settled before any build, is dropped rather than retried.
        _marked = false;
        return _hasBuilt && !now.Equals(_built);
    }

    /// <summary>A due change that must wait one frame before it may be acted on.</summary>
    public void Defer() { _marked = true; _quiet = QuietFrames; }
}
