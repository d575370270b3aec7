using System.Collections.Generic;
using GarleZa.Core.Bodies;
using GarleZa.Core.Colony;

namespace GarleZa.Engine;

// Forces each planet's ResourceDeposits generation one body every few main-thread frames, so the first
// outpost seat there pays nothing. It emits no draw command.
internal sealed class DepositPrewarm
{
    // Past the open/ensure burst on main/sim galaxy/sim system, and before the operator reaches the
    // body the dropdown opens on - starting at idle 0 put that generation in his first seconds.
    const int StartDelayFrames = 60;

    // Frames between two bodies, so no frame pays for more than one generation.
    const int FramesPerBody = 2;

    readonly List<CelestialBody> _bodies = new();
    SolarSystem _system;
    int _next;
    int _wait;

    public void Step(SolarSystem system, CelestialBody first)
    {
        // Only a different SolarSystem object restarts the queue. The same system with another
        // `first` keeps its current order and position.
        if (!ReferenceEquals(system, _system))
        {
            Restart(system, first);
        }
        // Once every body is generated, Step does nothing until the system changes.
        if (_next >= _bodies.Count)
        {
            return;
        }
        // After Restart the first generation lands on the 60th call. After that, _wait = 2 gives
        // one body every second call.
        if (--_wait > 0)
        {
            return;
        }
        _wait = FramesPerBody;
        // Only this body's own generation.
        ResourceDeposits.Of(_bodies[_next++]);
    }

    void Restart(SolarSystem system, CelestialBody first)
    {
        _system = system;
        _bodies.Clear();
        _next = 0;
        _wait = StartDelayFrames;
        // The dropdown's first body first: it is the body the operator opens on and
        // DepositPresentation asks for before anything else.
        if (first != null && ReferenceEquals(system.TryById(first.Id), first)
            && ResourceProfile.HasGround(first))
        {
            _bodies.Add(first);
        }
        // `first` is skipped here by reference, so it is queued at most once. A `first` that is
        // not in this system, or has no ground, is never queued.
        IReadOnlyList<CelestialBody> all = system.Bodies;
        for (int i = 0; i < all.Count; i++)
        {
            if (!ReferenceEquals(all[i], first) && ResourceProfile.HasGround(all[i]))
            {
                _bodies.Add(all[i]);
            }
        }
    }
}
