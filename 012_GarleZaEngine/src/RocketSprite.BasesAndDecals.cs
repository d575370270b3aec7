using System;
using System.Collections.Generic;
using Godot;
using GarleZa.Core.Maths;
using GarleZa.Core.Rocket.Blueprint;
using GarleZa.Core.Rocket.Decal;
using GarleZa.Core.Rocket.Parts;
using GarleZa.Core.Sim;

namespace GarleZa.Engine;

public partial class RocketSprite : Node2D
{
    /// <summary>
    /// Draws the part as its far impostor when the impostor size is set,
    /// debug overlays are off, the canvas is one of the ship's own sprites
    /// and the part has no live motion. Returns false when the caller must
    /// draw the full part instead.
    /// </summary>
    private bool DrawImpostor(CanvasItem canvas, GridPart p, Rect2 rect, PartDef look, PartRenderState rs)
    {
        // A size of zero or less turns impostors off. Debug overlays also need the full part drawn
        // so they line up with it.
        if (_impostorPx <= 0f || DebugOverlaysOn)
            return false;
        // Only the ship's own sprites keep the impostor range state this relies on. Any other
        // canvas gets the full part.
        bool ownCanvas = canvas is RocketSprite
            || canvas is RootRunSprite
            || canvas is LiftedPartSprite
            || canvas is PartitionRangeSprite
            || canvas is RootSliceSprite
            || canvas is ChainGroupSprite;
        if (!ownCanvas)
            return false;
        // An impostor is a still image, so any part with one of these motions must be drawn in
        // full or it would look frozen.
        const LiftMotion moving = LiftMotion.Gimbal | LiftMotion.Wheel | LiftMotion.ControlSurface
            | LiftMotion.Propeller | LiftMotion.Rig | LiftMotion.CabinLights | LiftMotion.Piston;
        if (_candidateMotion.TryGetValue(p.InstanceId, out LiftMotion motion) && (motion & moving) != 0)
            return false;
        return PartImpostors.TryDraw(canvas, rect, look, rs, _impostorPx, ref _impostorRange);
    }

    /// <summary>
    /// Seams overlap only for fully opaque parts while the vessel is not
    /// faded through its modulate.
    /// </summary>
    private bool SeamsOverlap(float alpha) => alpha >= 1f && !_fadedByModulate;

    /// <summary>
    /// Copies the part's live motion (gimbal, wheels, control deflection,
    /// deployables, piston travel, motion rig, propeller spin, cabin lights,
    /// seat occupant) into <paramref name="state"/>. With a sprite showing
    /// this vessel the displayed geometry state and the sprite's animation
    /// clocks are used; otherwise the vessel's own state.
    /// </summary>
    internal static void FillMotionState(Vessel vessel, GridPart part, PartDef def, PartRenderState state, RocketSprite sprite)
    {
        // The sprite's displayed state is used only when the sprite shows this same vessel.
        // Otherwise its clocks would belong to another ship.
        VesselState geometry = sprite != null && sprite.Vessel == vessel ? sprite.GeometryState : vessel.State;
        state.Mirrored = part.Mirrored;
        bool isEngine = def.Category == PartCategory.Propulsion;
        // Non-engines get zero. Engines that cannot gimbal still rest at their own centre angle,
        // not at zero.
        double centre = isEngine ? EngineGimbal.CentreFor(geometry.GimbalCentreRad, part, def) : 0d;
        // Covered and disabled engines are checked against the vessel's live state, even when the
        // geometry state comes from the sprite.
        bool gimbals = isEngine
            && !VesselFuel.CoveredEngineIds(vessel.Blueprint).Contains(part.InstanceId)
            && !vessel.State.DisabledEngineIds.Contains(part.InstanceId);
        state.GimbalAngle = gimbals ? EngineGimbal.TotalFor(geometry.GimbalAngle, EngineGimbal.RangeRad(part, def), centre) : centre;
        geometry.WheelCompression.TryGetValue(part.InstanceId, out double compression);
        geometry.WheelSpinAngle.TryGetValue(part.InstanceId, out double spinAngle);
        geometry.WingControlDeflection.TryGetValue(part.InstanceId, out double deflection);
        state.WheelCompression = compression;
        state.WheelSpinAngle = spinAngle;
        state.ControlDeflection = deflection;
        state.WheelStrutLost = part.WheelStrutLost;
        state.WheelDisabled = vessel.State.DisabledWheelIds.Contains(part.InstanceId);
        state.HeightScale = PartOrientation.ScaleFactors(def, part).Item2;
        // Parts without a deploy definition always show as fully retracted.
        state.DeployableFraction = def.Deploy == null ? 0d : geometry.DeployableFraction.GetValueOrDefault(part.InstanceId);
        if (def.Piston != null)
        {
            state.PistonBuiltLength = PistonTravel.BuiltLength(def, part);
            state.PistonTravelLength = PistonTravel.TravelLength(def, part);
            state.PistonExtension = geometry.JointAngle.GetValueOrDefault(part.InstanceId);
            // A negative segment means the part belongs to no segment, so its piston ends are
            // resolved against the whole blueprint.
            int segment = vessel.Structure.SegmentOf(part.InstanceId);
            GridBlueprint owner = segment >= 0 ? vessel.Structure.Segments[segment] : vessel.Blueprint;
            state.PistonHeadFixed = JointTopology.PistonEndsOf(owner, part.InstanceId).HeadFixed;
        }
        // Motion rigs, propeller spin and faded cabin light levels exist only on a sprite. Without
        // one the rig is null and spin is left untouched.
        state.MotionRig = sprite != null && sprite._pieceMotionRigs.TryGetValue(part.InstanceId, out PieceMotionRig rig) ? rig : null;
        if (sprite != null && sprite._propellerSpin.TryGetValue(part.InstanceId, out var spin))
        {
            state.PropellerSpinAngle = spin.Item1;
            state.PropellerSpinRate = spin.Item2;
        }
        if (def.TextureLitRef != null)
        {
            // A sprite gives a fading fraction, or 0 when there is no entry. Without a sprite the
            // light is either fully on or fully off.
            state.CabinLitFraction = sprite != null
                ? (sprite._cabinLightFractions.TryGetValue(part.InstanceId, out double lit) ? lit : 0d)
                : (vessel.State.CabinLightsOnIds.Contains(part.InstanceId) ? 1d : 0d);
        }
        state.SeatOccupied = CrewSeats.ShowsSeatedOccupant(vessel.State, def, part);
        state.SeatAlien = state.SeatOccupied && CrewSeats.SeatedSpecies(vessel.State, part) == "alien";
    }

    private Transform2D PartDrawBasis(GridPart p, float cx, float cy, bool applyPose = true)
        => PartDrawBasis(Vessel, p, cx, cy, applyPose, applyPose ? PresentationPose : null);

    /// <summary>
    /// The part's draw transform: quarter-turn rotation plus free angle,
    /// mirrored on X when the part is mirrored, centred at (cx, cy) and,
    /// with <paramref name="applyPose"/>, carried through the vessel's
    /// presentation pose.
    /// </summary>
    private static Transform2D PartDrawBasis(Vessel vessel, GridPart p, float cx, float cy, bool applyPose, VesselPoseSnapshot pose = null)
    {
        // Rotation counts quarter turns. For example, Rotation 1 with FreeAngleDeg 30 gives 90° +
        // 30° = 120°.
        double angle = p.Rotation * Math.PI * 0.5 + p.FreeAngleDeg * Math.PI / 180d;
        double mirror = p.Mirrored ? -1d : 1d;
        double cos = Math.Cos(angle);
        double sin = Math.Sin(angle);
        Vec2D origin = new Vec2D(cx, cy);
        // Mirroring flips only the X axis, so the part is reflected across its own vertical axis.
        Vec2D xAxis = new Vec2D(cos * mirror, sin * mirror);
        Vec2D yAxis = new Vec2D(-sin, cos);
        if (applyPose)
        {
            var posed = (pose ?? VesselPoseSnapshot.For(vessel)).TransformBodyBasis(p.InstanceId, origin, xAxis, yAxis);
            origin = posed.Item1;
            xAxis = posed.Item2;
            yAxis = posed.Item3;
        }
        return new Transform2D(ToVector2(xAxis), ToVector2(yAxis), ToVector2(origin));
    }

    internal Transform2D ScorchPartBasis(GridPart part, PartDef def, bool applyPose)
        => PartBasisFor(Vessel, part, def, applyPose, applyPose ? PresentationPose : null);

    /// <summary>
    /// The part's draw transform in body coordinates centred on the
    /// vessel's bounding box, +Y up in blueprint space flipped to +Y down.
    /// </summary>
    internal static Transform2D PartBasisFor(Vessel vessel, GridPart part, PartDef def, bool applyPose, VesselPoseSnapshot pose = null)
    {
        GridBlueprintPhysics physics = vessel.Physics;
        // Without physics the centre is the origin, so parts are placed in raw blueprint metres.
        double centreX = physics != null ? (physics.BboxMin.Item1 + physics.BboxMax.Item1) * 0.5 : 0d;
        double centreY = physics != null ? (physics.BboxMin.Item2 + physics.BboxMax.Item2) * 0.5 : 0d;
        // Odd quarter turns swap the effective width and height.
        bool swapped = (part.Rotation & 1) == 1;
        float w = EffW(def, part, swapped);
        float h = EffH(def, part, swapped);
        float x = (float)(part.GridX * 0.2 + part.OffsetXMetres - centreX);
        // Blueprint +Y is up. Negating and subtracting h gives the top edge in +Y-down space. For
        // example, GridY 0, h 0.4 and centreY 0 give y = -0.4, so the centre sits at -0.2.
        float y = -((float)(part.GridY * 0.2 + part.OffsetYMetres - centreY) + h);
        return PartDrawBasis(vessel, part, x + w * 0.5f, y + h * 0.5f, applyPose, pose);
    }

    /// <summary>
    /// Whether the part takes part in a scorch pass: grouped parts only in
    /// group passes; pistons, sealed contents and open cargo walls never;
    /// otherwise open-bay guests only in guest passes.
    /// </summary>
    internal bool ShouldDrawScorchPart(GridBlueprint bp, GridPart part, bool group, bool guests)
    {
        if (!group && _groupedPartIds.Contains(part.InstanceId))
            return false;
        if (IsPiston(part))
            return false;
        if (IsSealedContents(bp, part.InstanceId))
            return false;
        if (IsOpenCargoWall(part))
            return false;
        // A group pass takes every part that got this far. Other passes take a part only when its
        // guest status matches the pass.
        return group || IsOpenBayGuest(bp, part.InstanceId) == guests;
    }

    /// <summary>
    /// Whether an open cargo wall's door is scorched in the covering or the
    /// non-covering pass.
    /// </summary>
    internal bool ShouldDrawScorchDoor(GridBlueprint bp, GridPart part, bool covering)
    {
        if (IsOpenCargoWall(part) && !IsSealedContents(bp, part.InstanceId))
        {
            // A door covers when it is a half door on a part that is not a fairing half, or when
            // its width factor is zero or more.
            bool covers = (part.CargoBayHasHalfDoor && !FairingHalves.IsHalf(part))
                || CargoDoorGeometry.WidthFactor(CargoFraction(part.InstanceId)) >= 0d;
            return covers == covering;
        }
        return false;
    }

    /// <summary>
    /// Key that changes when the live joints or any cargo bay's open/closed
    /// state changes.
    /// </summary>
    private int ScorchSelectionVersion()
    {
        VesselState state = GeometryState;
        int version = PresentationPose.LiveJointsKey;
        // Only whether a bay is open counts, so partial opening does not change the key. The key
        // also depends on dictionary enumeration order.
        foreach (var (id, fraction) in state.CargoBayFraction)
        {
            version = version * 31 + id.GetHashCode();
            version = version * 31 + (fraction > 0d ? 1 : 0);
        }
        return version;
    }

    private static Vector2 ToVector2(Vec2D value) => new Vector2((float)value.X, (float)value.Y);

    /// <summary>
    /// Draws one decal of a part at the part's draw transform, with the
    /// part's opacity, tank (or fairing) taper and, when the decal asks for
    /// it, the part's surface shading.
    /// </summary>
    private void DrawDecal(CanvasItem canvas, GridBlueprint blueprint, GridPart p, PartDef def, PartDecal decal, double offX, double offY, float cell, bool applyPose)
    {
        // Parts that allow overlap never get decals.
        if (def.AllowsPartOverlap)
            return;
        float opacity = (float)p.EffectiveOpacity;
        if (opacity <= 0f)
            return;
        bool swapped = (p.Rotation & 1) == 1;
        float w = EffW(def, p, swapped);
        float h = EffH(def, p, swapped);
        float x = (float)(p.GridX * 0.2 + p.OffsetXMetres - offX);
        float y = (float)(p.GridY * 0.2 + p.OffsetYMetres - offY);
        // This uses the same Y flip as PartBasisFor: -(y + h) + h/2 is the part's centre in
        // +Y-down space.
        Transform2D basis = PartDrawBasis(p, x + w * 0.5f, -(y + h) + h * 0.5f, applyPose);
        TankTaperResolver.Resolve(blueprint).TryGetValue(p.InstanceId, out TankTaper taper);
        // On a miss, TryGetValue resets taper to its default, so a fairing never keeps a tank
        // taper.
        if (def.Category == PartCategory.Fairing)
            FairingVisualTaperResolver.Resolve(blueprint).TryGetValue(p.InstanceId, out taper);
        // Unswapped sizes are passed because the basis already carries the quarter-turn rotation.
        DecalDraw.DrawPartDecal(canvas, decal, def, decal.ClipToPartShape, EffW(def, p, false), EffH(def, p, false), basis, opacity, taper,
            decal.SurfaceShading ? PartVisualRenderer.ResolveSurfaceShading(def, p) : null, p.CornerOffsetsMetres);
    }

    /// <summary>
    /// The decal paint order for <paramref name="blueprint"/>, cached per
    /// blueprint instance and part catalog generation.
    /// </summary>
    private IReadOnlyList<DecalPainterOrder.Entry> ResolveDecalPaintOrder(GridBlueprint blueprint)
    {
        // The cache is keyed by reference. A blueprint edited in place keeps its old order until
        // the catalog generation changes.
        if (!ReferenceEquals(blueprint, _decalPaintOrderSource) || _decalPaintOrderGeneration != PartCatalog.Generation)
        {
            _decalPaintOrderSource = blueprint;
            _decalPaintOrderGeneration = PartCatalog.Generation;
            _decalPaintOrder = DecalPainterOrder.ResolveSurfaces(blueprint, static p => p.Decals);
        }
        return _decalPaintOrder;
    }

    /// <summary>
    /// Resolves this vessel's current liquid depth on one part from the
    /// live fuel ledger, normalized against the part's usable fuel
    /// capacity, falling back to the part's own fill fraction.
    /// </summary>
    private double LiveTankFillFraction(GridPart p, PartDef def, TankTaper taper)
    {
        double capacity = TankTaperResolver.EffectiveFuelCapacity(p, def, taper);
        // Zero capacity returns empty instead of dividing by zero.
        if (capacity <= 0d)
            return 0d;
        if (Vessel.State.TankFuelKg.TryGetValue(p.InstanceId, out double fuel))
            return Math.Clamp(fuel / capacity, 0d, 1d);
        return Math.Clamp(p.TankFillFraction, 0d, 1d);
    }

    /// <summary>
    /// Draws a small pale placeholder rect.
    /// </summary>
    private void DrawFallback() => DrawRect(new Rect2(-1, -2, 2, 4), HullPale);
}
