using System;
using Godot;
using GarleZa.Core.Maths;
using GarleZa.Core.Rocket.Blueprint;
using GarleZa.Core.Rocket.Parts;
using GarleZa.Core.Sim;
using GarleZa.UI;

namespace GarleZa.Engine;

/// <summary>
/// The travel of one hinge drawn over the vessel itself: a reticle at its pivot, a sweep
/// across open travel, with the limits and the rest position marked.
///
/// This is a child of the hinge's own <see cref="RocketSprite"/>, so the parent's inherited
/// scale is applied to the transform this node draws with. Stroke widths and the minimum ring
/// radius are converted back into screen pixels each frame (see <see cref="_Process"/>).
/// The overlay frees itself once the inspector closes or the hinge is gone.
/// </summary>
public sealed partial class HingeRangeOverlay : Node2D
{
    /// <summary>Distinct <c>HingeSetting</c> values; the preview table is sized by it.</summary>
    private const int SettingCount = 6;

    /// <summary>Below this much change, in screen pixels, the overlay is not repainted.</summary>
    private const float RepaintPixels = 0.5f;

    /// <summary>Draw order of the overlay relative to its sprite.</summary>
    private const int OverlayZIndex = 7;

    /// <summary>
    /// Every frame the hinge is looked up again by this id, so the overlay never holds on to a part
    /// object.
    /// </summary>
    private GarleZa.Core.Sim.Vessel _vessel = null!;
    private string _hingeId = "";
    private Func<bool> _open = null!;

    /// <summary>
    /// The inspector's slider values, recorded by <see cref="Preview"/> and kept until the
    /// committed part carries them. A setting that has not been touched holds
    /// <see cref="double.NaN"/>.
    /// </summary>
    private readonly double[] _pending = new double[SettingCount];

    /// <summary>
    /// Forces Previewed to rebuild even when the live part is the same object as last time.
    /// </summary>
    private bool _pendingChanged;
    /// <summary>
    /// Previewed reuses its cached result while the live part is this same reference.
    /// </summary>
    private GridPart? _previewSource;
    private GridPart? _preview;

    /// <summary>
    /// Reference of the blueprint _restDirection was computed from; only a different blueprint
    /// instance triggers a recompute.
    /// </summary>
    private GridBlueprint? _restSource;
    private Vector2 _restDirection;

    /// <summary>Everything last painted, so the overlay is redrawn only when one of these moves.</summary>
    private bool _painted;
    private Vector2 _pivot;
    private Vector2 _reference;
    private float _radius;
    private float _pixel;
    private double _min, _max, _turnsTo;
    private bool _free;

    /// <summary>
    /// Attaches an overlay to the hinge's sprite. It stays until <paramref name="open"/>
    /// returns false.
    /// </summary>
    public static HingeRangeOverlay Attach(
        RocketSprite sprite, GarleZa.Core.Sim.Vessel vessel, string hingeId, Func<bool> open)
    {
        var overlay = new HingeRangeOverlay
        {
            Name = "HingeRange",
            ZIndex = OverlayZIndex,
            _vessel = vessel,
            _hingeId = hingeId,
            _open = open
        };
        // NaN marks a setting as untouched; the default 0 would be read as a real angle of zero.
        Array.Fill(overlay._pending, double.NaN);
        sprite.AddChild(overlay);
        return overlay;
    }

    /// <summary>
    /// Records a slider value to be drawn before the pipeline has committed it. Only the
    /// angle settings are recorded; the others have nothing to show.
    /// </summary>
    public void Preview(HingeSetting setting, double value)
    {
        if (setting is not (HingeSetting.TurnsTo or HingeSetting.CwLimit or HingeSetting.CcwLimit))
            return;
        // The enum value is the index, so every HingeSetting must lie in 0..SettingCount-1.
        _pending[(int)setting] = value;
        _pendingChanged = true;
    }

    public override void _Process(double delta)
    {
        // Checked before anything else, so closing the inspector frees the overlay even while it
        // is hidden.
        if (!_open())
        {
            QueueFree();
            return;
        }

        // Resolved live, so undo and redo repaint the range they have restored.
        GridPart? live = _vessel.Blueprint?.ByInstanceId(_hingeId);
        PartDef? def = live is null ? null : PartCatalog.Resolve(live);
        if (live is null || def is null)
        {
            QueueFree();
            return;
        }

        // Comes after the free checks, so a hidden overlay still goes away when the hinge is
        // removed.
        if (!IsVisibleInTree())
            return;

        // This node draws with the sprite's inherited scale already in the transform, so
        // sizes meant in screen pixels are divided by that scale.
        Transform2D screen = GetGlobalTransformWithCanvas();
        // The X basis length is taken as the scale. A zero or non-finite scale skips the frame,
        // because dividing by it would give infinite sizes.
        var scale = screen.X.Length();
        if (!float.IsFinite(scale) || scale <= 0f)
            return;

        GridPart shown = Previewed(live);

        VesselPoseSnapshot pose = VesselPoseSnapshot.For(_vessel);
        Vec2D centreLocal = pose.PartCentreBodyLocal(live, def);

        // The reference is the direction of the cluster the hinge carries at rest, turned into
        // the vessel's current body frame.
        Vector2 rest = RestDirection(live, def);
        Vec2D referenceBody = pose.TransformBodyDirection(_hingeId, new Vec2D(rest.X, rest.Y));
        var forward = new Vector2((float)referenceBody.X, (float)referenceBody.Y).Normalized();

        var pivot = new Vector2((float)centreLocal.X, (float)centreLocal.Y);
        // One screen pixel in local units: at scale 4 it is 0.25.
        float hingePixel = 1f / scale;
        // The ring is never smaller than 36 themed pixels. At scale 2 that is 18 local units, so a
        // rest reach of 25 m gives 25 and one of 10 m gives 18.
        float screenRadius = Mathf.Max(AppTheme.S(36f) * hingePixel,
            (float)HingeTravel.RestReachMetres(_vessel.Blueprint, live));
        (double min, double max) = HingeTravel.Range(def, shown);
        // Free swing has no turns limit; 0 keeps the repaint comparison stable, and _Draw passes
        // NaN instead.
        double turnsTo = shown.HingeFreeSwing ? 0.0 : HingeTravel.TurnsTo(def, shown);

        // Each change is turned into screen pixels before it is compared. A 0.01 rad turn at
        // radius 18 and scale 2 moves the ring by 0.36 px, so nothing is repainted.
        if (_painted
            && shown.HingeFreeSwing == _free
            && min == _min && max == _max && turnsTo == _turnsTo
            && (pivot - _pivot).Length() * scale < RepaintPixels
            && Mathf.Abs(forward.AngleTo(_reference)) * screenRadius * scale < RepaintPixels
            && Mathf.Abs(screenRadius - _radius) * scale < RepaintPixels
            && Mathf.Abs(hingePixel - _pixel) * screenRadius * scale < RepaintPixels)
            return;

        // Stored only after a change passes the threshold, so slow drift adds up until it crosses
        // 0.5 px.
        _painted = true;
        _pivot = pivot;
        _reference = forward;
        _radius = screenRadius;
        _pixel = hingePixel;
        _min = min;
        _max = max;
        _turnsTo = turnsTo;
        _free = shown.HingeFreeSwing;
        QueueRedraw();
    }

    public override void _Draw()
    {
        // Nothing is drawn before the first _Process has filled the painted state.
        if (!_painted)
            return;
        HingeTravelDrawing.Draw(this, _pivot, _reference, _radius,
            _min, _max, _free ? double.NaN : _turnsTo, pixel: _pixel);
    }

    /// <summary>
    /// The blueprint part the reticle reads: the live one, with every touched setting applied.
    /// A setting the live part already carries is cleared from the pending table.
    /// </summary>
    private GridPart Previewed(GridPart live)
    {
        // The preview from the last call is reused when no slider moved and the live part is the
        // same object.
        if (!_pendingChanged && ReferenceEquals(live, _previewSource))
            return _preview!;

        _pendingChanged = false;
        _previewSource = live;

        var shown = live;
        for (int setting = 0; setting < SettingCount; setting++)
        {
            if (double.IsNaN(_pending[setting]))
                continue;
            var read = (HingeSetting)setting;
            // If the pending value, applied to the live part alone, leaves its settings unchanged,
            // the commit has landed and the entry is cleared. A null result keeps it pending.
            GridPart? with = HingeTravel.With(live, read, _pending[setting]);
            if (with is not null && HingeTravel.SameSettings(with, live))
                _pending[setting] = double.NaN;
            else
                shown = HingeTravel.With(shown, read, _pending[setting]) ?? shown;
        }
        _preview = shown;
        return shown;
    }

    /// <summary>
    /// The direction, at rest, from the hinge towards the centre of the parts on its child
    /// side; the hinge's top direction when there are none. Cached per blueprint.
    /// </summary>
    private Vector2 RestDirection(GridPart hinge, PartDef def)
    {
        GridBlueprint? blueprint = _vessel.Blueprint;
        // The cache is keyed only by blueprint identity; one overlay serves one hinge.
        if (ReferenceEquals(blueprint, _restSource))
            return _restDirection;

        _restSource = blueprint;

        Vec2D ownCentre = VesselPoseSnapshot.RestPartCentreBodyLocal(_vessel, hinge, def);
        var sum = Vec2D.Zero;
        // The blueprint is non-null here because _Process has just resolved the hinge from it.
        foreach (string childId in JointTopology.ChildSideOf(blueprint!, _hingeId))
        {
            GridPart? child = blueprint!.ByInstanceId(childId);
            PartDef? childDef = child is null ? null : PartCatalog.Resolve(child);
            if (child is null || childDef is null)
                continue;
            // Summing the offsets gives the same direction as their mean.
            sum += VesselPoseSnapshot.RestPartCentreBodyLocal(_vessel, child, childDef) - ownCentre;
        }
        // The threshold is a squared length (1e-6 in length). Children that balance around the
        // hinge, or no children at all, fall back to the hinge's top direction.
        _restDirection = sum.LengthSquared > 1e-12
            ? new Vector2((float)sum.X, (float)sum.Y).Normalized()
            : HingeTravelDrawing.TopDirection(hinge);
        return _restDirection;
    }
}
