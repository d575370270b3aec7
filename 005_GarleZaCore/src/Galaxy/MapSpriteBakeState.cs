namespace GarleZa.Core.Galaxy;

/// <summary>
/// One map sprite's walk up its ladder of bake sizes: <see cref="ShownSize"/> is what the map draws, 0 for
/// none yet; <see cref="BakingSize"/> is the one bake in flight, 0 for none; and a failure is remembered so a
/// refused bake is not retried until the caller's retry interval has passed.
/// </summary>
public sealed class MapSpriteBakeState
{
    public int ShownSize { get; private set; }
    public int BakingSize { get; private set; }
    public int TargetSize { get; private set; }
    public bool Failed { get; private set; }

    /// <summary>Whether a bake is in flight.</summary>
    public bool InFlight => BakingSize > 0;

    /// <summary>
    /// Picks the size the caller should bake next, or 0 to do nothing.
    /// </summary>
    public int Request(int wantedSize, int quickSize, ulong frame, ulong retryAfterFrames)
    {
        // A second bake never starts while one is in flight. Once something is shown, only a
        // larger wanted size starts a bake.
        if (InFlight || ShownSize > 0 && wantedSize <= ShownSize)
        {
            return 0;
        }

        if (Failed)
        {
            // If frame is below the failure frame, the unsigned difference wraps to a large value
            // and the retry goes ahead.
            if (frame - _failedFrame < retryAfterFrames)
            {
                return 0;
            }

            Failed = false;
        }

        TargetSize = wantedSize;
        // The first pass bakes the quick size, capped at the wanted one. Later passes grow at most
        // MaximumStep-fold: shown 64, wanted 1024 gives 256, then 1024.
        BakingSize = ShownSize == 0 ? Math.Min(wantedSize, quickSize) : Step(ShownSize, wantedSize);
        return BakingSize;
    }

    /// <summary>
    /// A bake has completed or failed. Returns the next size to bake, or 0 when the ladder is done.
    /// </summary>
    public int Finished(int bakedSize, bool failed, ulong frame)
    {
        BakingSize = 0;
        switch (failed)
        {
            case true:
                Failed = true;
                _failedFrame = frame;
                return 0;
            // Nothing was baked, so the shown size stays and the ladder stops.
            case false when bakedSize <= 0:
                return 0;
        }

        ShownSize = bakedSize;
        if (TargetSize <= ShownSize)
        {
            return 0;
        }

        BakingSize = Step(ShownSize, TargetSize);
        return BakingSize;
    }

    /// <summary>
    /// System or region unloaded: nothing is shown or wanted any more.
    /// </summary>
    public void Released()
    {
        // Failed and an in-flight BakingSize are kept. A later Finished still sets ShownSize but,
        // with no target, asks for nothing more.
        ShownSize = 0;
        TargetSize = 0;
    }

    private static int Step(int shown, int target) => Math.Min(target, shown * MaximumStep);

    private ulong _failedFrame;

    /// <summary>
    /// The largest factor one bake grows the shown size by.
    /// </summary>
    public const int MaximumStep = 1 << 2;
    private const double FirstPassPriority = 1e9;

    /// <summary>
    /// The bake priority: every first pass ahead of any later step, and among each kind the sprites that
    /// fill more of the screen first.
    /// </summary>
    public static double Priority(double screenRadiusPixels, int shownSize, int maximumSize)
    {
        double fill = Math.Max(0, screenRadiusPixels);
        // Later steps score at most maximumSize / shownSize, so first passes outrank them while
        // that stays under 1e9. For radius 100 px, shown 64, maximum 2048: min(200, 2048) / 64 =
        // 3.125.
        return shownSize <= 0
            ? FirstPassPriority + fill
            : Math.Min(2 * fill, maximumSize) / shownSize;
    }
}
