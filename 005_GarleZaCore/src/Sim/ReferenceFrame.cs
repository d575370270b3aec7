using GarleZa.Core.Bodies;
using GarleZa.Core.Maths;

namespace GarleZa.Core.Sim;

// Reference-frame translation: re-express an absolute-frame vector as the
// displacement (or velocity) measured against another celestial body's
// frame. The two frames move, so the offset between them is recomputed at
// `evalTime` (CelestialBody.PositionAtTime / VelocityAtTime).
public static class ReferenceFrame
{
    public static Vec2D Position(
        Vec2D position,
        CelestialBody fromFrame,
        CelestialBody toFrame,
        double evalTime,
        IBodyMotionSource? motion = null)
    {
        // For the same body, the input is returned untouched and no motion lookups are made.
        if (ReferenceEquals(fromFrame, toFrame))
        {
            return position;
        }

        // Pure translation: lift into the absolute frame via fromFrame, then drop into toFrame.
        // There is no rotation term.
        return fromFrame.PositionAtTime(evalTime, motion) + position
            - toFrame.PositionAtTime(evalTime, motion);
    }

    // PreciseVec2 sibling of Position: the frame offset is formed first and
    // then added to the precise position.
    public static PreciseVec2 PrecisePosition(
        PreciseVec2 position,
        CelestialBody fromFrame,
        CelestialBody toFrame,
        double evalTime,
        IBodyMotionSource? motion = null)
    {
        if (ReferenceEquals(fromFrame, toFrame))
        {
            return position;
        }

        // Only the difference of the two body positions enters the precise sum, never either
        // absolute position.
        return position + (fromFrame.PositionAtTime(evalTime, motion)
            - toFrame.PositionAtTime(evalTime, motion));
    }

    public static Vec2D Velocity(
        Vec2D velocity,
        CelestialBody fromFrame,
        CelestialBody toFrame,
        double evalTime,
        IBodyMotionSource? motion = null)
    {
        if (ReferenceEquals(fromFrame, toFrame))
        {
            return velocity;
        }

        // Adds the relative frame velocity only. Any rotation of the frames is ignored.
        return fromFrame.VelocityAtTime(evalTime, motion) + velocity
            - toFrame.VelocityAtTime(evalTime, motion);
    }
}
