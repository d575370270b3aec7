namespace GarleZa.Persistence;

/// <summary>Desktop frame pacing: with vsync, a cap at or within
/// <see cref="RefreshToleranceHz"/> below the display refresh leaves the engine
/// uncapped; without vsync, caps from <see cref="ManualPacerFromFps"/> on are
/// paced manually.</summary>
public readonly record struct FramePacing(bool Vsync, int EngineMaxFps, int ManualCap)
{
    public const double RefreshToleranceHz = 1.0;

    // Without vsync, caps from this value on use the manual pacer instead of the engine cap.
    public const int ManualPacerFromFps = 120;

    public static FramePacing Desktop(int cap, bool vsync, double refreshHz)
    {
        if (vsync)
        {
            // With 60 Hz refresh, caps of 59 and above leave the engine uncapped, while 58 stays
            // capped. Without a known refresh (0 or less), the cap always applies.
            bool eqRefresh = refreshHz > 0 && cap >= refreshHz - RefreshToleranceHz;
            return new(true, eqRefresh ? 0 : cap, 0);
        }
        // For example, 60 uses the engine cap, while 144 uses the manual pacer with the engine
        // uncapped.
        if (cap < ManualPacerFromFps) return new(false, cap, 0);
        return new(false, 0, cap);
    }
}
