using GarleZa.Core.Rocket.Blueprint;
using GarleZa.Core.Rocket.Parts;

namespace GarleZa.Engine;

/// <summary>
/// Everything per-PART (rather than per-view) that the renderer honours: taper, gimbal, mirroring, view side
/// &amp; cutaway flags, the deployable / wheel / control-surface rigging, and the visual override
/// (skin / colour tint / part-state look). A reusable scratch buffer (not thread-safe): each frame is
/// filled by <see cref="PartRenderStateResolver.FillInto(GarleZa.Core.Rocket.Parts.Part, PartRenderState)"/>;
/// <see cref="Editor"/> is the empty singleton handed to every call that doesn't need the full resolution.
/// </summary>
public sealed class PartRenderState
{
    /// <summary>
    /// Shared by every caller and its setters are public, so a write here changes the state all of
    /// them see. Fill a separate instance for per-part values.
    /// </summary>
    public static readonly PartRenderState Editor = new PartRenderState();

    public TankTaper? TankTaper { get; set; }
    /// <summary>0..1 of a TANK's liquid propellant remaining (1 = full tank, 0 = empty); drives the cylinder liquid.</summary>
    public double TankFillFraction { get; set; } = 1;
    /// <summary>
    /// Degrees; ContentHash rounds it to 0.01.
    /// </summary>
    public double GimbalAngle { get; set; }              // DEG
    public bool Mirrored { get; set; }
    /// <summary>Simple-mode &amp; cutaway view fidelity: which half (right) of the texture wraps the part. Ignored for faithful parts.</summary>
    public bool RightTextureHalf { get; set; }
    /// <summary>Cutaway view: reverse/swap the texture wrap within the current RightTextureHalf orientation. False by default.</summary>
    public bool ReverseTextureHalf { get; set; }
    /// <summary>Cutaway only: drop the 3D fairing's central seam edges (HideInterior selective seam removal).</summary>
    public bool HideFairingCentreSeam { get; set; }
    public float Shade { get; set; } = 1f;
    public bool InteriorView { get; set; }
    /// <summary>0 stowed, 1 deployed, 0..1 animating.</summary>
    public double DeployableFraction { get; set; }
    public bool WheelDisabled { get; set; }
    /// <summary>Strut compression, -1..+1.</summary>
    public double WheelCompression { get; set; }
    /// <summary>Persistent strut-lost visual (uncheck "Show strut intact") — hides the strut assembly.</summary>
    public bool WheelStrutLost { get; set; }
    /// <summary>Multiplier on the authored node coordinate Y: 1 (default) = current; smaller = the part sits proportionally closer to 0.</summary>
    public double HeightScale { get; set; } = 1;
    /// <summary>Wheel roll angle about the axle, DEG — only non-zero &gt; ~0.1 while a ground vehicle is driving.</summary>
    public double WheelSpinAngle { get; set; }
    /// <summary>G  control-surface / gimbal-fin deflection, DEG about the part's lateral X axis.</summary>
    public double ControlDeflection { get; set; }
    /// <summary>H  airscrew spin angle, DEG about the part's local Y axis.</summary>
    public double PropellerSpinAngle { get; set; }
    /// <summary>Propeller spin rate, DEG/s — drives the blur-disc hand-off.</summary>
    public double PropellerSpinRate { get; set; }
    /// <summary>Player 3D-part skin override id (null = none).</summary>
    public string? SkinId { get; set; }
    /// <summary>Sandbox base-style id (fairing style, or standard style + tank texture pack); null = as authored.</summary>
    public string? BaseStyleId { get; set; }
    /// <summary>Sandbox marking-style id (paint &amp; logo overlay); null = none.</summary>
    public string? MarkingStyleId { get; set; }
    /// <summary>Procedural surface-style id (surface / porous-tile overlays); null = none.</summary>
    public string? SurfaceStyleId { get; set; }
    /// <summary>Player per-part colour override as ARGB; null = none.</summary>
    public int? TintRgb { get; set; }
    /// <summary>B  parachute canopy gone — hides the canopy, tints the AFR orange.</summary>
    public bool ParachuteExpended { get; set; }
    /// <summary>C  docking port is mated with another — switches to the tube glow.</summary>
    public bool DockMated { get; set; }
    /// <summary>D  0..1 lit interior.</summary>
    public double CabinLitFraction { get; set; }
    /// <summary>D  a crew/passenger is aboard — the occupied seat relieves/blackens.</summary>
    public bool SeatOccupied { get; set; }
    /// <summary>D  the aboard passenger is an ALIEN variant — its seat uses the alien pose.</summary>
    public bool SeatAlien { get; set; }
    /// <summary>Per-part alpha (0..1) — fades eclipsed special parts in gameplay.</summary>
    public float Alpha { get; set; } = 1f;

    /// <summary>Gameplay: the solid motor's burning grain takes on the built motor selection's propellant
    /// colour instead of its authored base colour (secreted propellant). False leaves it untouched.</summary>
    public bool SolidGrain { get; set; }

    /// <summary>RM / RA  the resolved linear-actuator motion, when this part sits under an articulated joint
    /// (see <see cref="GarleZa.Core.Rocket.Parts.JointPieceMotion"/>); null = a rigid part. Its travel
    /// units are already scaled into reference-metres by the joint's authored ``ReferenceScale``, so no torque
    /// arithmetic lives on the render path.</summary>
    public PieceMotionRig? MotionRig { get; set; }
    /// <summary>The tube length (ref-units) the part's idle (fully-retracted) piston visual is stretched to — a
    /// spatial LOD floor, so a microscopic engineering tube renders as a chunky visible cylinder; the diameter
    /// is untouched. 0 = no stretch (the spec extent as authored, the previous behaviour).</summary>
    public double PistonBuiltLength { get; set; }
    /// <summary>The visible travel-length (ref-units) the piston visual covers across its extension — a spatial
    /// LOD floor for a microscopic travel.</summary>
    public double PistonTravelLength { get; set; }
    /// <summary>The driving extension (reference-metres, from the retracted limit) the actuator's
    /// <see cref="MotionRig"/> yields this frame (time and power attrition elapsed; refolding winds it back in)
    /// — the caller scales it into tube units for the visual. 0 = retracted/idle.</summary>
    public double PistonExtension { get; set; }
    /// <summary>A sealed non-repackable head (display-only fairing), so a stowed piston stays installed rather
    /// than retracting through the base fairing.</summary>
    public bool PistonHeadFixed { get; set; }

    /// <summary>Copies every field of <paramref name="other"/> into this instance.</summary>
    public void CopyFrom(PartRenderState other)
    {
        // Every property must appear here, in Reset, and in ContentHash if the mesh reads it. A
        // property missed here keeps this instance's old value after a copy.
        TankTaper = other.TankTaper;
        TankFillFraction = other.TankFillFraction;
        GimbalAngle = other.GimbalAngle;
        Mirrored = other.Mirrored;
        RightTextureHalf = other.RightTextureHalf;
        ReverseTextureHalf = other.ReverseTextureHalf;
        HideFairingCentreSeam = other.HideFairingCentreSeam;
        Shade = other.Shade;
        InteriorView = other.InteriorView;
        DeployableFraction = other.DeployableFraction;
        WheelDisabled = other.WheelDisabled;
        WheelCompression = other.WheelCompression;
        WheelStrutLost = other.WheelStrutLost;
        HeightScale = other.HeightScale;
        WheelSpinAngle = other.WheelSpinAngle;
        ControlDeflection = other.ControlDeflection;
        PropellerSpinAngle = other.PropellerSpinAngle;
        PropellerSpinRate = other.PropellerSpinRate;
        SkinId = other.SkinId;
        BaseStyleId = other.BaseStyleId;
        MarkingStyleId = other.MarkingStyleId;
        SurfaceStyleId = other.SurfaceStyleId;
        TintRgb = other.TintRgb;
        ParachuteExpended = other.ParachuteExpended;
        DockMated = other.DockMated;
        CabinLitFraction = other.CabinLitFraction;
        SeatOccupied = other.SeatOccupied;
        SeatAlien = other.SeatAlien;
        Alpha = other.Alpha;
        SolidGrain = other.SolidGrain;
        MotionRig = other.MotionRig;
        PistonBuiltLength = other.PistonBuiltLength;
        PistonTravelLength = other.PistonTravelLength;
        PistonExtension = other.PistonExtension;
        PistonHeadFixed = other.PistonHeadFixed;
    }

    /// <summary>
    /// A hash of this state's VISUAL content — drives the assembler's per-part-instance signature, so
    /// must fold in exactly what <see cref="PartMeshGenerator.BuildPartCommon"/> / its callees
    /// read, and nothing that doesn't. Floats/angles are rounded
    /// to less than their visible resolution so idle simulation jitter (e.g. <see cref="Shade"/> shimmer)
    /// doesn't flap the signature and cause needless rebuilds. Pure int arithmetic — no GC concern.
    /// </summary>
    public int ContentHash()
    {
        var h = new System.HashCode();
        // The presence flag keeps a null taper distinct from a present one. It also keeps the
        // later fields at the same positions in the hash sequence either way.
        h.Add(TankTaper != null);
        // Read the property once so the null check and the inset reads see the same taper.
        var t = TankTaper;
        if (t != null)
        {
            h.Add(t.TopLeftInset); h.Add(t.TopRightInset); h.Add(t.BottomLeftInset); h.Add(t.BottomRightInset);
        }
        // doubles rounded to visual resolution (1e-3 ≈ 0.07 mm on a 65 m rocket; 1e-4 for sub-millimetre motion).
        h.Add(System.Math.Round(TankFillFraction, 3));
        // Two decimals: gimbal angles of 2.004 and 1.996 degrees both hash as 2.00, so
        // sub-hundredth wobble keeps the signature steady.
        h.Add(System.Math.Round(GimbalAngle, 2));
        h.Add(Mirrored);
        h.Add(RightTextureHalf);
        h.Add(ReverseTextureHalf);
        h.Add(HideFairingCentreSeam);
        // MathF keeps Shade in float; a shimmer between 0.996 and 1.004 hashes as 1.00.
        h.Add(System.MathF.Round(Shade, 2));
        h.Add(InteriorView);
        // Four decimals, as for HeightScale: 0.12341 and 0.12344 both give 0.1234, while a step of
        // 0.0001 still registers.
        h.Add(System.Math.Round(DeployableFraction, 4));
        h.Add(WheelDisabled);
        h.Add(System.Math.Round(WheelCompression, 3));
        h.Add(WheelStrutLost);
        h.Add(System.Math.Round(HeightScale, 4));
        h.Add(System.Math.Round(WheelSpinAngle, 2));
        h.Add(System.Math.Round(ControlDeflection, 3));
        // PropellerSpinRate is not folded in, so a change to it alone keeps the same signature and
        // triggers no rebuild. Add it here if mesh building starts reading it.
        h.Add(System.Math.Round(PropellerSpinAngle, 2));
        h.Add(SkinId);
        h.Add(BaseStyleId);
        h.Add(MarkingStyleId);
        h.Add(SurfaceStyleId);
        // HashCode.Add turns a null nullable into 0, so "no tint" and a tint of 0 add the same
        // value.
        h.Add(TintRgb);
        h.Add(ParachuteExpended);
        h.Add(DockMated);
        h.Add(System.Math.Round(CabinLitFraction, 3));
        h.Add(SeatOccupied);
        h.Add(SeatAlien);
        h.Add(System.MathF.Round(Alpha, 3));
        h.Add(SolidGrain);
        // the resolved motion only needs identity + version here: the visual deltas rewrite `scales` in place
        // (the signature covers structure, not locals) and the rig refolds itself into the stable instance
        // every frame, so a teleport or transform edit bumps the version and forces a rebuild.
        h.Add(MotionRig?.Version ?? 0);
        h.Add(System.Math.Round(PistonBuiltLength, 3));
        h.Add(System.Math.Round(PistonTravelLength, 3));
        // Three decimals: an extension that moves by less than 0.0005 reference-metres leaves the
        // signature unchanged.
        h.Add(System.Math.Round(PistonExtension, 3));
        h.Add(PistonHeadFixed);
        // System.HashCode is seeded per process, so this value differs between runs and must not
        // be stored or compared across sessions.
        return h.ToHashCode();
    }

    /// <summary>
    /// Restores the property initializers: fill, Shade, HeightScale and Alpha go back to 1 and the
    /// rest to empty. A reset instance then hashes the same as a new one, and the reused buffer
    /// carries nothing over from the previous part.
    /// </summary>
    public void Reset()
    {
        TankTaper = null;
        TankFillFraction = 1;
        GimbalAngle = 0;
        Mirrored = false;
        RightTextureHalf = false;
        ReverseTextureHalf = false;
        HideFairingCentreSeam = false;
        Shade = 1f;
        InteriorView = false;
        DeployableFraction = 0;
        WheelDisabled = false;
        WheelCompression = 0;
        WheelStrutLost = false;
        HeightScale = 1;
        WheelSpinAngle = 0;
        ControlDeflection = 0;
        PropellerSpinAngle = 0;
        PropellerSpinRate = 0;
        SkinId = null;
        BaseStyleId = null;
        MarkingStyleId = null;
        SurfaceStyleId = null;
        TintRgb = null;
        ParachuteExpended = false;
        DockMated = false;
        CabinLitFraction = 0;
        SeatOccupied = false;
        SeatAlien = false;
        Alpha = 1f;
        SolidGrain = false;
        MotionRig = null;
        PistonBuiltLength = 0;
        PistonTravelLength = 0;
        PistonExtension = 0;
        PistonHeadFixed = false;
    }
}
