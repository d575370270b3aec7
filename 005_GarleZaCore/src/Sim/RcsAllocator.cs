using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using GarleZa.Core.Maths;
using GarleZa.Core.Rocket.Blueprint;
using GarleZa.Core.Rocket.Parts;

namespace GarleZa.Core.Sim;

/// <summary>
/// Allocates translate/yaw commands to the authored RCS jet nozzles using damped
/// least-squares. The result is zero error when exact translation plus yaw torque is
/// feasible, and a least-squares compromise when the requested combination exceeds the
/// nozzle budget.
/// </summary>
public static class RcsAllocator
{
    /// <summary>One active RCS jet. Intensity is the fraction of the nozzle's Thrust.</summary>
    public sealed class NozzleFire
    {
        public string PartInstanceId { get; set; } = "";
        public int NozzleIndex { get; set; }
        public Vec2D BodyForce { get; set; }
        /// <summary>Body-local nozzle origin where the jet is applied for visual puffs.</summary>
        public Vec2D BodyPosition { get; set; }
        public double Intensity { get; set; }
        /// <summary>Signed body torque about the current CoM.</summary>
        public double TorqueAboutCom { get; set; }
    }

    /// <summary>Allocator result. Intensities are clamped to [0,1].</summary>
    public sealed class Result
    {
        /// <summary>
        /// Set when nothing is commanded and only a residual angular velocity below the
        /// auto-yaw tolerance remains; the simulation snaps it to zero instead of firing.
        /// </summary>
        public bool SnapAngularVelocityToZero { get; internal set; }
        public List<NozzleFire> Fires { get; } = new();
        /// <summary>partInstanceId → per-nozzle intensity array (aligned to NozzleIndex).</summary>
        public Dictionary<string, List<double>> Intensities { get; } = new(StringComparer.Ordinal);
    }

    /// <summary>
    /// Reusable per-nozzle working set collected part by part, so repeated part rows are
    /// contiguous and can share the per-part intensity array fetch.
    /// </summary>
    internal readonly record struct Nozzle(
        string PartInstanceId,
        int NozzleIndex,
        Vec2D BodyPosition,
        double Fx,
        double Fy,
        double Tau);

    private readonly record struct NozzleBasis(
        double SumAbsFx,
        double SumAbsFy,
        double SumAbsTau,
        NormalMatrix Matrix);

    /// <summary>
    /// The matrix is 3×3 over (Fx, Fy, Tau), so its size is fixed regardless of nozzle count.
    /// </summary>
    private struct NormalMatrix
    {
        public double M00, M01, M02, M10, M11, M12, M20, M21, M22;

        public bool TryInvert(out NormalMatrix inverse)
        {
            double c00 = M11 * M22 - M12 * M21;
            double c01 = M12 * M20 - M10 * M22;
            double c02 = M10 * M21 - M11 * M20;
            double det = M00 * c00 + M01 * c01 + M02 * c02;
            // Below this determinant magnitude the matrix is treated as singular and no inverse is
            // produced.
            if (Math.Abs(det) < 1e-30) {
                inverse = default;
                return false;
            }
            double invDet = 1.0 / det;
            double c10 = M02 * M21 - M01 * M22;
            double c11 = M00 * M22 - M02 * M20;
            double c12 = M01 * M20 - M00 * M21;
            double c20 = M01 * M12 - M02 * M11;
            double c21 = M02 * M10 - M00 * M12;
            double c22 = M00 * M11 - M01 * M10;
            // The inverse is the transposed cofactor matrix over the determinant, so the cofactor
            // indices are swapped in each assignment.
            inverse = new NormalMatrix
            {
                M00 = c00 * invDet,
                M01 = c10 * invDet,
                M02 = c20 * invDet,
                M10 = c01 * invDet,
                M11 = c11 * invDet,
                M12 = c21 * invDet,
                M20 = c02 * invDet,
                M21 = c12 * invDet,
                M22 = c22 * invDet,
            };
            return true;
        }
    }

    /// <summary>
    /// Per-caller scratch state reused across calls. Every output in Result is valid only until the
    /// next call with the same workspace.
    /// </summary>
    internal sealed class Workspace
    {
        internal readonly Result Result = new();
        internal readonly List<Nozzle> Nozzles = new();
        internal double TorqueSum;

        // Cached runtime info, rebuilt when the blueprint or the catalog generation changes.
        private GridBlueprint? _blueprint;
        private int _catalogGeneration = -1;
        private VesselBlueprintRuntimeInfo? _runtimeInfo;
        internal readonly List<NozzleFire> FirePool = new();
        internal readonly Dictionary<string, List<double>> IntensityPool = new(StringComparer.Ordinal);

        internal void Reset()
        {
            Result.Fires.Clear();
            Result.Intensities.Clear();
            Result.SnapAngularVelocityToZero = false;
            Nozzles.Clear();
            TorqueSum = 0;
        }

        internal VesselBlueprintRuntimeInfo RuntimeInfoFor(GridBlueprint blueprint)
        {
            int generation = PartCatalog.Generation;
            // The cache is keyed by blueprint reference identity, so an equal but different
            // blueprint instance rebuilds it.
            if (!ReferenceEquals(_blueprint, blueprint) || _catalogGeneration != generation)
            {
                _blueprint = blueprint;
                _catalogGeneration = generation;
                _runtimeInfo = VesselBlueprintRuntimeInfo.Of(blueprint);
            }
            return _runtimeInfo!;
        }
    }

    public const double AutoYawOmegaEpsilon = 0.001;
    public const double AutoYawGain = 5.0;
    public const double MaxRcsTimeScale = 10.0;
    private const double PilotYawEpsilon = 0.001;
    private const double Ridge = 1e-6;

    public static Result Allocate(
        Vessel vessel,
        double bodyRotationRad,
        double translateX,
        double translateY,
        double yawInput,
        double angularVelocity,
        double screenRotationRad = 0,
        IReadOnlySet<string>? allowedPartIds = null)
    {
        // A fresh workspace means the returned result and its fires are never shared with another
        // call.
        var workspace = new Workspace();
        return AllocateReusable(
            vessel, bodyRotationRad, translateX, translateY, yawInput,
            angularVelocity, screenRotationRad, allowedPartIds, workspace,
            autoCounterYaw: true, yawEpsilon: PilotYawEpsilon,
            linearYawFullScale: double.NaN, writeOutputs: true);
    }

    internal static Result AllocateReusable(
        Vessel vessel,
        double bodyRotationRad,
        double translateX,
        double translateY,
        double yawInput,
        double angularVelocity,
        double screenRotationRad = 0,
        IReadOnlySet<string>? allowedPartIds = null,
        Workspace? workspace = null,
        bool autoCounterYaw = true,
        double yawEpsilon = PilotYawEpsilon,
        double linearYawFullScale = double.NaN,
        bool writeOutputs = true,
        VesselPoseSnapshot? poseOverride = null,
        Vec2D? centreOfMassOverride = null,
        bool requireResources = false)
    {
        workspace ??= new Workspace();
        workspace.Reset();
        var result = workspace.Result;
        // A vessel without a blueprint gets an empty result.
        if (vessel.Blueprint is null) return result;

        double tx = Math.Clamp(translateX, -1.0, 1.0);
        double ty = Math.Clamp(translateY, -1.0, 1.0);
        double yaw = Math.Clamp(yawInput, -1.0, 1.0);
        // A negative epsilon is treated by magnitude. With 0, as the torque probe passes, any
        // nonzero yaw counts as demanded.
        double epsilon = Math.Max(0, Math.Abs(yawEpsilon));
        // The translate threshold is fixed and does not follow yawEpsilon.
        bool hasTranslate = Math.Abs(tx) > PilotYawEpsilon || Math.Abs(ty) > PilotYawEpsilon;

        // With neither yaw nor translation requested, automatic counter-yaw damps the
        // vessel's remaining spin.
        if (autoCounterYaw && Math.Abs(yaw) < epsilon && !hasTranslate) {
            // The counter-yaw command is −ω·5, clamped. For example, ω = 0.1 gives yaw −0.5, and
            // any |ω| of 0.2 or more saturates at ∓1.
            if (Math.Abs(angularVelocity) > PilotYawEpsilon)
                yaw = Math.Clamp(-angularVelocity * AutoYawGain, -1.0, 1.0);
            else if (angularVelocity != 0) {
                // Residual spin below the tolerance is snapped to zero rather than
                // fired against.
                result.SnapAngularVelocityToZero = true;
                return result;
            }
        }

        bool hasYaw = Math.Abs(yaw) > epsilon;
        if (!hasTranslate && !hasYaw) return result;

        // A finite linear full scale solves a pure yaw demand at that fixed magnitude and
        // scales the resulting intensities linearly with the requested fraction of it.
        bool linearYawPlane = !hasTranslate && double.IsFinite(linearYawFullScale)
            && Math.Abs(linearYawFullScale) > 1e-9
            && Math.Abs(yaw) <= Math.Abs(linearYawFullScale) + 1e-12;
        double yawScale = linearYawPlane
            ? Math.Clamp(Math.Abs(linearYawFullScale), 1e-9, 1.0) : 1.0;
        double signedYawInput = linearYawPlane
            ? Math.CopySign(yawScale, yaw) : yaw;
        double yawDemandScale = linearYawPlane
            ? Math.Min(1.0, Math.Abs(yaw) / yawScale) : 1.0;
        Vec2D bodyTranslate = hasTranslate
            ? ScreenTranslateToBody(bodyRotationRad, screenRotationRad, tx, ty)
            : Vec2D.Zero;

        var basis = CollectNozzles(vessel, allowedPartIds, workspace, poseOverride,
            centreOfMassOverride, requireResources,
            ignoreTorque: vessel.Kind == VesselKind.Astronaut && hasTranslate && !hasYaw);
        var nozzles = workspace.Nozzles;
        // With no usable nozzles, for example all filtered, sealed or unfuelled, the result is
        // empty.
        if (nozzles.Count == 0) return result;

        // Each unit demand is scaled by the summed absolute nozzle force or torque on that axis. A
        // full command therefore asks for the whole budget on that axis, which is usually out of
        // reach, so clamping yields the best-effort split.
        double sumAbsFx = bodyTranslate.X * basis.SumAbsFx;
        double sumAbsFy = bodyTranslate.Y * basis.SumAbsFy;
        double sumAbsTau = signedYawInput * basis.SumAbsTau;

        // Solve (AAᵀ + λI) ν = demand.
        var m = basis.Matrix;
        // CollectNozzles fills only the upper triangle of the symmetric matrix AAᵀ, so the lower
        // triangle is mirrored in before inverting.
        m.M10 = m.M01; m.M20 = m.M02; m.M21 = m.M12;
        // The ridge keeps the matrix invertible when a row would be all zero. For example, with
        // torque ignored every tau is 0, so M22 is 0 and would make the determinant 0 without the
        // added 1e-6.
        m.M00 += Ridge; m.M11 += Ridge; m.M22 += Ridge;
        // A singular system yields an empty result with no fires.
        if (!m.TryInvert(out var mInv)) return result;
        double nu1 = mInv.M00 * sumAbsFx + mInv.M01 * sumAbsFy + mInv.M02 * sumAbsTau;
        double nu2 = mInv.M10 * sumAbsFx + mInv.M11 * sumAbsFy + mInv.M12 * sumAbsTau;
        double nu3 = mInv.M20 * sumAbsFx + mInv.M21 * sumAbsFy + mInv.M22 * sumAbsTau;

        var nozzleSpan = CollectionsMarshal.AsSpan(nozzles);
        string? runPartId = null;
        List<double>? runIntensities = null;
        for (int i = 0; i < nozzleSpan.Length; i++) {
            ref readonly var nz = ref nozzleSpan[i];
            // This is row i of Aᵀν, the minimum-norm intensity. A negative value would need the
            // jet to pull, so it is clamped to 0. Once any nozzle clamps, the delivered force and
            // torque no longer equal the demand exactly.
            double unclamped = nz.Fx * nu1 + nz.Fy * nu2 + nz.Tau * nu3;
            // In the linear yaw plane the solve is always done at full scale and then shrunk. For
            // example, full scale 0.5 and yaw 0.2 solve for 0.5, then multiply every intensity by
            // 0.4.
            double normalized = Math.Clamp(unclamped, 0, 1) * yawDemandScale;
            // In measurement mode Result stays empty and only TorqueSum is filled.
            if (!writeOutputs) {
                // Measurement only: accumulate the delivered torque without writing outputs.
                if (normalized > 0) workspace.TorqueSum += nz.Tau * normalized;
                continue;
            }
            // A run relies on CollectNozzles adding each part's nozzles consecutively with the
            // same InstanceId string instance. A new run calls BeginIntensities, which zeroes that
            // part's array.
            if (!ReferenceEquals(runPartId, nz.PartInstanceId)) {
                runPartId = nz.PartInstanceId;
                runIntensities = BeginIntensities(workspace, runPartId);
            }
            var intensities = runIntensities!;
            while (intensities.Count <= nz.NozzleIndex) intensities.Add(0);
            intensities[nz.NozzleIndex] = normalized;
            if (normalized <= 0) continue;
            // NozzleFire objects come from the workspace pool and are overwritten on the next call
            // with the same workspace, so callers must copy them if they need them longer.
            int fireIndex = result.Fires.Count;
            if (fireIndex >= workspace.FirePool.Count)
                workspace.FirePool.Add(new NozzleFire());
            var fire = workspace.FirePool[fireIndex];
            fire.PartInstanceId = nz.PartInstanceId;
            fire.NozzleIndex = nz.NozzleIndex;
            fire.BodyForce = new Vec2D(nz.Fx * normalized, nz.Fy * normalized);
            fire.BodyPosition = nz.BodyPosition;
            fire.Intensity = normalized;
            fire.TorqueAboutCom = nz.Tau * normalized;
            result.Fires.Add(fire);
        }
        return result;
    }

    /// <summary>
    /// The signed body-torque response a demand in <paramref name="direction"/> (±1) at
    /// the given full scale produces about <paramref name="centreOfMass"/>, from the same
    /// damped least-squares solve used by <see cref="Allocate"/>. Probed in the body frame.
    /// Returns 0 when the response is not positive or the solve is singular.
    /// </summary>
    internal static double YawTorquePerInput(Vessel vessel, double direction,
        double yawFullScale, Workspace workspace, VesselPoseSnapshot pose,
        Vec2D centreOfMass, bool requireResources = true)
    {
        int sign = Math.Sign(direction);
        double scale = Math.Clamp(Math.Abs(yawFullScale), 0, 1);
        if (sign == 0 || scale <= 1e-9) return 0;
        // The probe demands pure yaw in the body frame, with no translation, no spin and every
        // part allowed.
        AllocateReusable(
            vessel, vessel.State.Angle, 0, 0, sign * scale, 0, 0, null,
            workspace,
            autoCounterYaw: false, yawEpsilon: 0, linearYawFullScale: scale,
            writeOutputs: false, poseOverride: pose,
            centreOfMassOverride: centreOfMass, requireResources: requireResources);
        // Multiplying by sign makes torque in the requested direction positive, and any opposing
        // response reports 0.
        double torque = workspace.TorqueSum * sign;
        return torque > 0 ? torque : 0;
    }

    /// <summary>
    /// Converts a screen-frame translate demand into the body frame.
    /// </summary>
    private static Vec2D ScreenTranslateToBody(
        double bodyRotationRad,
        double screenRotationRad,
        double tx,
        double ty)
    {
        // Flip screen y to y-up, then rotate by the screen rotation into world.
        double cs = Math.Cos(screenRotationRad), sn = Math.Sin(screenRotationRad);
        // Screen y grows downward, so it is negated to get y-up.
        double dxScreen = tx, dyScreenUp = -ty;
        double wx = dxScreen * cs - dyScreenUp * sn;
        double wy = dxScreen * sn + dyScreenUp * cs;

        // World → body-local via R(−ψ).
        double cp = Math.Cos(bodyRotationRad), sp = Math.Sin(bodyRotationRad);
        // This is the inverse rotation: world vectors are turned by −ψ into the body frame.
        double bx =  wx * cp + wy * sp;
        double by = -wx * sp + wy * cp;
        return new Vec2D(bx, by);
    }

    private static NozzleBasis CollectNozzles(Vessel vessel, IReadOnlySet<string>? allowedPartIds, Workspace workspace,
        VesselPoseSnapshot? poseOverride, Vec2D? centreOfMassOverride, bool requireResources, bool ignoreTorque = false)
    {
        var blueprint = vessel.Blueprint;
        var nozzles = workspace.Nozzles;
        if (blueprint is null) return default;

        var pose = poseOverride ?? VesselPoseSnapshot.For(vessel);
        var centerOfMass = centreOfMassOverride ?? VesselCollisionGeometry
            .CentreOfMassBodyLocal(vessel, pose);

        var runtimeInfo = workspace.RuntimeInfoFor(blueprint);
        var enclosingFairings = runtimeInfo.HasFairings
            ? PosedEnclosure.EnclosingFairingIds(blueprint, vessel.State) : null;

        var rcsParts = runtimeInfo.RcsNozzleParts;
        double sumAbsFx = 0, subAbsFy = 0, subAbsTau = 0;
        var normal = default(NormalMatrix);
        for (int p = 0; p < rcsParts.Length; p++) {
            ref readonly var part = ref rcsParts[p];
            if (allowedPartIds is not null
                && !allowedPartIds.Contains(part.InstanceId)) continue;
            // Nozzles enclosed by a wall-sealed fairing cannot fire.
            if (enclosingFairings is not null
                && enclosingFairings.TryGetValue(part.InstanceId, out var fairingId)
                && FairingSeal.IsWallSealed(vessel.State, fairingId)) continue;
            // When resources are required, skip parts that cannot currently fire.
            if (requireResources && !RcsResources.CanFire(vessel, part.InstanceId)) continue;
            var nozzleUnits = part.Nozzles;
            for (int n = 0; n < nozzleUnits.Length; n++) {
                ref readonly var nozzle = ref nozzleUnits[n];

                // Transform the rest pose through the current part pose and accumulate the
                // columns directly into the normal matrix.
                var (supportBody, supportForce) = pose.TransformBodyPose(
                    part.InstanceId, nozzle.RestBodyPosition, nozzle.RestBodyDirection);
                double fx = supportForce.X * nozzle.Thrust;
                double fy = supportForce.Y * nozzle.Thrust;
                double rx = supportBody.X - centerOfMass.X;
                double ry = supportBody.Y - centerOfMass.Y;
                // r × F about the centre of mass; zero when torque is ignored.
                double tau = ignoreTorque ? 0 : rx * fy - ry * fx;
                nozzles.Add(new Nozzle(part.InstanceId, nozzle.Index, supportBody, fx, fy, tau));
                sumAbsFx += Math.Abs(fx);
                subAbsFy += Math.Abs(fy);
                subAbsTau += Math.Abs(tau);
                normal.M00 += fx * fx; normal.M01 += fx * fy; normal.M02 += fx * tau;
                normal.M11 += fy * fy; normal.M12 += fy * tau; normal.M22 += tau * tau;
            }
        }
        return new NozzleBasis(sumAbsFx, subAbsFy, subAbsTau, normal);
    }

    /// <summary>
    /// A nozzle's force direction and point of application in the part's local frame,
    /// from its authored position and direction, with the part's scale factors, mirror
    /// and rotation applied.
    /// </summary>
    public static (Vec2D Position, Vec2D Direction) NozzlePartLocalPose(
        GridPart part, PartDef def, Vec2D authoredPosition, Vec2D authoredDirection)
    {
        // Scale applies to the position only, and the direction is left unscaled.
        var (scaleX, scaleY) = PartOrientation.ScaleFactors(def, part);
        return NozzlePartLocalPose(part,
            new Vec2D(authoredPosition.X * scaleX, authoredPosition.Y * scaleY),
            authoredDirection);
    }

    /// <summary>
    /// The same part-local pose for a position that already has the part's scale
    /// applied, so this performs only mirror and orientation.
    /// </summary>
    public static (Vec2D Position, Vec2D Direction) NozzlePartLocalPose(
        GridPart part, Vec2D authoredPosition, Vec2D authoredDirection)
    {
        var position = authoredPosition;
        var direction = authoredDirection;
        if (part.Mirrored) {
            position = new Vec2D(-position.X, position.Y);
            direction = new Vec2D(-direction.X, direction.Y);
        }
        // Mirroring must precede rotation. For (1,0) with quarter turn 1, mirror-then-rotate gives
        // (0,−1), while rotate-then-mirror gives (0,1).
        position = RotateQuarterBody(position, part.Rotation);
        direction = RotateQuarterBody(direction, part.Rotation);
        if (part.FreeAngleDeg != 0) {
            position = RotateFreeBody(position, part.FreeAngleDeg);
            direction = RotateFreeBody(direction, part.FreeAngleDeg);
        }
        return (position, direction);
    }

    private static Vec2D RotateFreeBody(Vec2D v, double angleDeg)
    {
        double rad = angleDeg * Math.PI / 180.0;
        double c = Math.Cos(rad), s = Math.Sin(rad);
        return v.Rotated(c, s);
    }

    /// <summary>
    /// Masking with 3 maps any int, including negatives, to a quarter turn; for example, −1 behaves
    /// as 3.
    /// </summary>
    private static Vec2D RotateQuarterBody(Vec2D v, int rotation) => (rotation & 3) switch
    {
        1 => new Vec2D(-v.Y,  v.X),
        2 => new Vec2D(-v.X, -v.Y),
        3 => new Vec2D( v.Y, -v.X),
        _ => v,
    };

    private static List<double> BeginIntensities(Workspace workspace, string partId)
    {
        var result = workspace.Result;
        if (!workspace.IntensityPool.TryGetValue(partId, out var intensities)) {
            intensities = new List<double>();
            workspace.IntensityPool[partId] = intensities;
        }
        // The pooled list keeps its earlier length, so slots not reached this call read as 0.
        for (int i = 0; i < intensities.Count; i++) intensities[i] = 0;
        // The result holds the pooled list itself, not a copy, so its contents change when the
        // workspace is reused.
        result.Intensities[partId] = intensities;
        return intensities;
    }
}
