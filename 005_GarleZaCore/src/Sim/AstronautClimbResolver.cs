using GarleZa.Core.Maths;
using GarleZa.Core.Rocket.Blueprint;
using GarleZa.Core.Rocket.Parts;

namespace GarleZa.Core.Sim;

/// <summary>
/// A suit on a ladder: the grip taken and let go, the held ladder's frame, and the climb along it
/// while the carrier takes the suit with it.
/// </summary>
public static class AstronautClimbResolver
{
    /// <summary>How far from a ladder's axis a suit can take hold of it (m).</summary>
    private const double ReachMetres = 1.5;
    private const double ClimbSpeed = 1.2;
    private const double HoldStiffness = 400.0;
    private const double HoldDamping = 40.0;

    /// <summary>A held ladder in world terms: its foot and top, the unit axis up it, and the carrier's velocity and spin.</summary>
    public readonly record struct LadderFrame(Vec2D Bottom, Vec2D Top, Vec2D Up, Vec2D CarrierVelocity,
        double CarrierAngularVelocity)
    {
        /// <summary>Where the vessel stands, in the frame's world terms.</summary>
        public Vec2D Of(Vessel vessel) => vessel.State.Position;

        /// <summary>How far up the ladder from its foot <paramref name="point"/> lies (m).</summary>
        public double Along(Vec2D point) => (point - Bottom).Dot(Up);
    }

    /// <summary>A part with the ladder or side-ladder role.</summary>
    public static bool IsLadder(PartDef? def) => def is not null
        && (def.Id is "ladder" or "side_ladder" || def.Tags.Contains("ladder") || def.Tags.Contains("sideladder"));

    /// <summary>A living suit holding a ladder.</summary>
    public static bool IsClimbing(Vessel vessel) => vessel.State.Astronaut is { IsDead: false, LadderVesselId: not null };

    /// <summary>The suit climbs a ladder on a craft that is awake, so the suit must stay awake too.</summary>
    public static bool ClimbsAwakeLadder(WorldState world, Vessel vessel)
        => IsClimbing(vessel) && world.ById(vessel.State.Astronaut!.LadderVesselId) is { Sleeping: false };

    /// <summary>The frame of the ladder the suit holds; false when it holds none or the ladder is gone.</summary>
    public static bool TryGetHeldFrame(WorldState world, Vessel suit, out LadderFrame frame)
    {
        frame = default;
        var a = suit.State.Astronaut;
        return a?.LadderVesselId is { } id && a.LadderPartId is { } part && world.ById(id) is { } craft
            && TryFrame(craft, part, out frame);
    }

    private static bool TryFrame(Vessel craft, string partId, out LadderFrame frame)
    {
        frame = default;
        if (craft.Blueprint?.ByInstanceId(partId) is not { } part || PartCatalog.Resolve(part) is not { } def
            || !IsLadder(def) || craft.Physics is not { } physics) return false;
        var (position, up) = VesselPoseSnapshot.For(craft).TransformBodyPose(partId,
            ParachuteCanopyGeometry.PartCenterBodyLocal(part, def, physics), ParachuteCanopyGeometry.TopDirectionBodyLocal(part));
        var (width, height) = PartOrientation.EffectiveMetres(def, part);
        double half = 0.5 * ((part.Rotation & 1) == 1 ? width : height);
        var state = craft.State;
        Vec2D centre = state.Position + VesselCollisionGeometry.BodyLocalToWorld(position, state.Angle);
        Vec2D axis = VesselCollisionGeometry.BodyLocalToWorld(up, state.Angle);
        frame = new LadderFrame(centre - axis * half, centre + axis * half, axis, state.Velocity, state.AngularVelocity);
        return true;
    }

    /// <summary>The nearest ladder within reach of the suit, on any other craft about the same body.</summary>
    public static bool TryFindLadderInReach(WorldState world, Vessel suit, out string vesselId, out string partId)
    {
        vesselId = partId = "";
        double best = ReachMetres;
        if (suit.Kind != VesselKind.Astronaut || suit.State.Astronaut is not { IsDead: false }) return false;
        foreach (var craft in world.Vessels)
        {
            if (ReferenceEquals(craft, suit) || craft.Blueprint is not { } bp || !ReferenceEquals(craft.PrimaryBody, suit.PrimaryBody)
                || (craft.State.Position - suit.State.Position).Length > craft.Height + craft.Width + ReachMetres) continue;
            foreach (var part in bp.Parts)
            {
                if (!IsLadder(PartCatalog.Resolve(part)) || !TryFrame(craft, part.InstanceId, out var frame)) continue;
                double d = Distance(frame, suit.State.Position, out _);
                if (d > best) continue;
                best = d;
                vesselId = craft.Id;
                partId = part.InstanceId;
            }
        }
        return vesselId.Length > 0;
    }

    private static double Distance(in LadderFrame frame, Vec2D point, out Vec2D nearest)
    {
        Vec2D span = frame.Top - frame.Bottom;
        double length2 = span.LengthSquared;
        double t = length2 > 0 ? Math.Clamp((point - frame.Bottom).Dot(span) / length2, 0, 1) : 0;
        nearest = frame.Bottom + span * t;
        return (point - nearest).Length;
    }

    /// <summary>
    /// Takes hold of a ladder in reach when the suit asks to climb (up or down) and holds none; a
    /// jump or a dead suit lets go.
    /// </summary>
    public static void UpdateGrip(WorldState world, Vessel vessel, ControlInput input)
    {
        if (vessel.Kind != VesselKind.Astronaut || vessel.State.Astronaut is not { } a) return;
        if (a.LadderVesselId != null)
        {
            if (a.IsDead || input.JumpRequested || !TryGetHeldFrame(world, vessel, out _)) Release(world, vessel);
            return;
        }
        if (Math.Abs(input.RcsTranslateY) > 0.5 && TryFindLadderInReach(world, vessel, out var id, out var part))
        {
            a.LadderVesselId = id;
            a.LadderPartId = part;
        }
    }

    /// <summary>Lets go of the ladder; the suit keeps the carrier's velocity.</summary>
    public static void Release(WorldState world, Vessel vessel)
    {
        if (vessel.State.Astronaut is not { } a) return;
        a.LadderVesselId = null!;
        a.LadderPartId = null!;
    }

    /// <summary>Over a long step the carrier takes the suit along with its own motion.</summary>
    public static void Carry(WorldState world, Vessel suit, double dt)
    {
        if (!TryGetHeldFrame(world, suit, out var frame)) { Release(world, suit); return; }
        suit.State.Velocity = frame.CarrierVelocity;
        suit.State.AngularVelocity = frame.CarrierAngularVelocity;
    }

    /// <summary>
    /// The acceleration (world, m/s²) of one climbing step: a stiff, damped hold on the ladder axis
    /// with the carrier's velocity plus the climb speed along it; the suit turns to stand up the ladder.
    /// </summary>
    internal static Vec2D Step(WorldState world, Vessel suit, ControlInput? input, double dt)
    {
        if (!TryGetHeldFrame(world, suit, out var frame)) { Release(world, suit); return Vec2D.Zero; }
        var state = suit.State;
        Distance(frame, state.Position, out Vec2D nearest);
        double climb = Math.Clamp(input?.RcsTranslateY ?? 0, -1, 1) * ClimbSpeed;
        Vec2D target = frame.CarrierVelocity + frame.Up * climb;
        Vec2D acceleration = (nearest - state.Position) * HoldStiffness + (target - state.Velocity) * HoldDamping;
        if (dt > 0) acceleration = acceleration.Length * dt > 50 ? acceleration * (50 / (acceleration.Length * dt)) : acceleration;
        // The nose of angle θ points along (sin θ, −cos θ); the suit stands up the ladder.
        double upright = Math.Atan2(frame.Up.X, -frame.Up.Y);
        state.AngularVelocity = frame.CarrierAngularVelocity + Angles.WrapPi(upright - state.Angle) * 10.0;
        return acceleration;
    }
}
