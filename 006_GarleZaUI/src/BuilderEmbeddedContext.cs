using Godot;
using System.CodeDom.Compiler;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using GarleZa.Net;
using GarleZa.Core.Rocket.Blueprint;
using GarleZa.Core.Rocket.Decal;
using GarleZa.Core.Rocket.Parts;
using GarleZa.Core;
using GarleZa.Core.Sim;
using GarleZa.Core.Maths;
using GarleZa.Engine.Audio;
using GarleZa.Persistence;
using GarleZa.Core.Colony;
using GarleZa.Core.Galaxy;

namespace GarleZa.UI;

/// <summary>What hosts the builder thinks with — its bag, its progression, where its draft goes.</summary>
public sealed class BuilderEmbeddedContext
{
    /// <summary>
    /// Only the blueprint, the progression and the two draft callbacks are required. Every other
    /// hook may be null.
    /// </summary>
    public required GridBlueprint InitialBlueprint { get; init; }
    /// <summary>The body the rocket sits on — defaults to Earth.</summary>
    public string BodyId { get; init; } = "earth";
    public required ProgressionSnapshot Progression { get; init; }
    public required System.Action<GridBlueprint> PositionDraft { get; init; }
    public required System.Action CancelDraft { get; init; }
    public System.Action? OpenBag { get; init; }
    /// Replace the edited draft with an empty craft. Called after confirmation.
    public System.Action? NewDraft { get; init; }
    public System.Func<IReadOnlyList<InventoryItem>>? BagItems { get; init; }
    /// Ghost builds still under construction but not yet embodied. The editor
    /// counts their committed materials as required ingredients and leaves the
    /// actual bag on hand untouched.
    public System.Func<IReadOnlyList<InventoryItem>>? PendingBagItems { get; init; }
    public System.Action? ReturnToWorldGrid { get; init; }
    public System.Func<bool>? IsRocketGridActive { get; init; }
    public System.Func<PartDef, bool>? IsPartAllowed { get; init; }
    /// Parts of this blueprint already built — committed ghost placements
    /// (hologram mode only). Those are NOT free to edit: their parameters
    /// lock, and merging the draft back over the install must keep each
    /// build-frozen field of the installed part rather than the draft's
    /// edit (the engineer's NoMerge). Everything laid around them stays
    /// editable; drag-moving a built part is refused, so a surviving
    /// part's position IS its placed position and per-part localization of
    /// position edits can't misread them. Null outside hologram mode —
    /// nothing is built.
    public System.Func<System.Collections.Generic.IReadOnlySet<string>>? BuiltPartIds { get; init; }
    /// Parts imported from crafts banked in the world EVA, and the few visual
    /// properties that workspace may reconcile: name handoff, loaded artwork and
    /// sound. Equipment, decals/decorations, control links, valves and structure
    /// remain ordinary editable fields. Null when no workspace is open.
    public GarleZa.Core.Sim.EvaImportGroups? ImportGroups { get; init; }
    public System.Func<PartDef, string?>? DescribePart { get; init; }
    /// What the shown materials screen (and its badge) measures a blueprint
    /// against — as the bag holds it. It is never spent for a draft; null leaves
    /// the screen reading "Nothing on hand".
    public System.Func<MaterialBill>? MaterialsAtHand { get; init; }
    /// A blueprint's full materials — the headline and the line-by-line table no
    /// stock moves through (mod card, community detail: <see cref="EmbeddedMaterial"/>).
    public System.Func<GridBlueprint, (string HeadlineHtml, IReadOnlyList<EmbeddedMaterial> Lines)>? DescribeMaterials { get; init; }
    /// Where the composer's craft stands on screen right now, for view-space
    /// importers: null before EVA's canvas exists (a workspace first opened
    /// from Near).
    public System.Func<Godot.Transform2D?>? ExternalView { get; init; }
    /// The exact EVA screen-to-tile basis for import placement. Prefer this
    /// over <see cref="ExternalView"/>, whose Godot form is diagnostic once a
    /// visible zoom's reciprocal has no exact finite inverse.
    public System.Func<GarleZa.Core.Maths.AffineView2D?>? PreciseExternalView { get; init; }

    /// <summary>
    /// This is true if either source is set. TryGetExternalView can still fail, because either
    /// callback may return null.
    /// </summary>
    internal bool HasExternalView => PreciseExternalView is not null || ExternalView is not null;
    internal bool TryGetExternalView(out GarleZa.Core.Maths.AffineView2D view)
    {
        // The exact basis wins whenever it yields a value. The Godot transform is consulted only
        // when it is absent or returns null.
        if (PreciseExternalView?.Invoke() is { } precise)
        {
            view = precise;
            return true;
        }
        if (ExternalView?.Invoke() is { } t)
        {
            // The transform's X and Y columns become the basis vectors and its origin the
            // translation. Its components are widened from Godot's reals, so no precision is
            // gained over the exact source.
            view = new GarleZa.Core.Maths.AffineView2D(
                new GarleZa.Core.Maths.Vec2D(t.X.X, t.X.Y),
                new GarleZa.Core.Maths.Vec2D(t.Y.X, t.Y.Y),
                new GarleZa.Core.Maths.Vec2D(t.Origin.X, t.Origin.Y));
            return true;
        }
        // default is only a placeholder; callers must check the returned bool.
        view = default;
        return false;
    }
    public System.Action<GridBlueprint>? DraftImported { get; init; }
    /// The anchor — run it first, while the draft being replaced is still there,
    /// so the edit it takes joins the same undo step as the import.
    public System.Action? BeforeDraftImported { get; init; }
    /// Merge an imported draft over the draft it replaces. The host owns the
    /// paired-seat identity rules and role-annotation inheritance.
    public System.Func<GridBlueprint, GridBlueprint, GridBlueprint>? MergeImportedDraft { get; init; }
    /// null when the draft can launch.
    public System.Func<GridBlueprint, string?>? ValidateDraft { get; init; }
    public System.Func<string, IReadOnlyList<EmbeddedPartAction>>? PartActions { get; init; }
    /// The embedded Earth composer's pick target for an on-canvas Insert (see
    /// <see cref="ShellGridCanvas"/>): given a screen point, the id of the
    /// placed member under it, or null.
    public System.Func<Godot.Vector2, double, string?>? IncludeCraftAt { get; init; }
    /// Adds every member of the Earth composer whose footprint overlaps the rect.
    public System.Action<Godot.Rect2>? IncludeCraftInRect { get; init; }
    /// Parts that failed to build — they get the red outline in the Earth
    /// composer, just as they do in a full-size builder.
    public System.Func<System.Collections.Generic.IReadOnlySet<string>>? ErrorPartIds { get; init; }
    /// Why a part may not be removed, or null. The embedded composer renders its
    /// removal affordance from this, so an eraser button is never shown if the
    /// bridge would refuse it.
    public System.Func<string, string?>? RemovalRefusal { get; init; }
    /// The reach editor's circle — exterior's ship object, interior's cabin-local
    /// one. Null where the shell draws no reach at all.
    public System.Func<(GarleZa.Core.Maths.Vec2D Center, double Radius)?>? ReachCircle { get; init; }
    /// Measure an EVA workspace draft before the Far tab becomes active. This
    /// may import visible exterior plates but must not move, refuel, or rebuild
    /// the live world craft.
    public System.Func<GridBlueprint, GarleZa.Core.Sim.EvaWorldWorkspace.FarEditCleanup>? FarEdits { get; init; }
    /// Stable build identities — not array indices, and never a member object a
    /// race can displace. A later row can spend a direct decal tie to an earlier
    /// row during history navigation, so the composer resolves every identity
    /// against the exact snapshot being restored.
    public System.Func<object>? CaptureHistoryPose { get; init; }
    /// <summary>
    /// Its object argument has the same opaque type CaptureHistoryPose returns, so the two hooks
    /// work as a pair.
    /// </summary>
    public System.Func<GridBlueprint, object, GridBlueprint>? RealignHistory { get; init; }
}
