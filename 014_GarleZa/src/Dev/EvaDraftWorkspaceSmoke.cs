/*
 * Runs an end-to-end check of the builder scene in its embedded EVA mode and reports the outcome
 * through Finished and Passed. Check instantiates the builder with an embedded context whose
 * callbacks only record into local variables, waits some frames for layout, then reaches private
 * controller fields and methods through reflection. It checks that the layout fits the viewport,
 * that a draft keeps tint and fill when loaded and read back, that moving the rocket frame yields
 * a positioned draft projected like the flight view, and that the subspace key causes one
 * world-grid return. Mutable static handoff fields are snapshotted first and compared at the end.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using GarleZa.Core.Rocket;
using GarleZa.Core.Rocket.Blueprint;
using GarleZa.Core.Rocket.Parts;
using GarleZa.Core.Sim;
using GarleZa.Net;
using GarleZa.Persistence;
using GarleZa.UI;
using Godot;

namespace GarleZa.Dev;

public partial class EvaDraftWorkspaceSmoke : Node
{
    /// <summary>
    /// Instance, non-public lookup flags shared by Read and Call to reach the controller's private
    /// members.
    /// </summary>
    private const BindingFlags Private = BindingFlags.Instance | BindingFlags.NonPublic;
    public bool Finished { get; private set; }
    public bool Passed { get; private set; }
    /// <summary>
    /// A renamed or missing field makes the null-forgiving lookup throw, and a wrong T throws on
    /// the cast, so either failure also fails the check.
    /// </summary>
    private static T Read<T>(object owner, string name) => (T)owner.GetType().GetField(name, Private)!.GetValue(owner)!;
    /// <summary>
    /// Looks the method up by name only, so the arguments must match the single private method of
    /// that name.
    /// </summary>
    private static object? Call(object owner, string name, params object?[] args) =>
        owner.GetType().GetMethod(name, Private)!.Invoke(owner, args);
    /// <summary>
    /// Throwing aborts the rest of Check at the first failed condition, leaving Passed false.
    /// </summary>
    private static void Expect(bool value, string message)
    {
        if (!value) throw new InvalidOperationException(message);
    }
    /// <summary>
    /// Waits the given number of process frames so layout and deferred work have run before
    /// anything is inspected.
    /// </summary>
    private async Task Settle(int frames = 8)
    {
        for (int i = 0; i < frames; i++) await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
    }
    /// <summary>
    /// Snapshots every public static field of the two handoff types that is neither const nor
    /// readonly, paired with its current value.
    /// </summary>
    private static List<(FieldInfo Field, object? Value)> Handoffs() =>
        new[] { typeof(BuilderHandoff), typeof(SaveHandoff) }
            .SelectMany(type => type.GetFields(BindingFlags.Public | BindingFlags.Static))
            .Where(field => !field.IsLiteral && !field.IsInitOnly)
            .Select(field => (field, field.GetValue(null)))
            .ToList();
    /// <summary>
    /// Compares with object.Equals, so reference-typed values match only by reference unless their
    /// type overrides Equals.
    /// </summary>
    private static void CheckHandoffs(IEnumerable<(FieldInfo Field, object? Value)> expected)
    {
        foreach ((FieldInfo field, object? value) in expected)
            Expect(Equals(value, field.GetValue(null)), $"Embedded builder changed handoff {field.Name}");
    }
    private static string Signature(GridBlueprint blueprint) => BlueprintCodec.Encode(blueprint);
    /// <summary>
    /// Emits Pressed directly on the private button so its handlers run without real input.
    /// </summary>
    private static void Press(BuilderController controller, string field) =>
        Read<Button>(controller, field).EmitSignal(BaseButton.SignalName.Pressed);
    private static void CheckGeometry(BuilderScene scene)
    {
        var controller = scene.Controller;
        // The viewport rect is moved to the origin and grown by one pixel, so controls that sit
        // exactly on an edge still count as enclosed.
        var usable = (scene.GetViewportRect() with { Position = Vector2.Zero }).Grow(1f);
        var top = Read<PanelContainer>(controller, "_topBar");
        var palette = Read<PanelContainer>(controller, "_paletteDock");
        var grid = Read<GridCanvas>(controller, "_canvas");
        Expect(top.IsVisibleInTree() && usable.Encloses(top.GetGlobalRect()),
            $"EVA builder top bar exceeds viewport: {top.GetGlobalRect()}");
        Expect(palette.IsVisibleInTree() && usable.Encloses(palette.GetGlobalRect()),
            $"EVA builder palette exceeds viewport: {palette.GetGlobalRect()}");
        // The free canvas area must exceed 90 theme-scaled units in both width and height.
        Expect(grid.IsVisibleInTree() && controller.CanvasFreeGlobalRect.Size.X > AppTheme.S(90f) &&
            controller.CanvasFreeGlobalRect.Size.Y > AppTheme.S(90f),
            $"EVA builder grid has no usable editing area: {controller.CanvasFreeGlobalRect}");
        foreach (string name in new[] { "_backButton", "_embeddedBagKey", "_launchButton" })
        {
            var button = Read<Button>(controller, name);
            Expect(button.IsVisibleInTree() && usable.Encloses(button.GetGlobalRect()),
                $"EVA builder action clipped: {name} {button.GetGlobalRect()}");
        }
        Expect(Read<Label>(controller, "_embeddedBagName").Text == "TEMPORARY BAG",
            "The bag card does not explain that its contents are temporary");
        // In embedded mode these flight-launch controls must all be hidden.
        Expect(!Read<Control>(controller, "_spawnBodyButton").Visible &&
            !Read<Control>(controller, "_automationButton").Visible &&
            !Read<Control>(controller, "_launchStatsHost").Visible,
            "EVA builder exposes ordinary flight launch controls");
        GD.Print($"EVA_DRAFT_WORKSPACE_GEOMETRY viewport={usable} top={top.GetGlobalRect()} " +
            $"palette={palette.GetGlobalRect()} grid={controller.CanvasFreeGlobalRect}");
    }

    /// <summary>
    /// Being async void, callers cannot await this and instead poll Finished and Passed.
    /// </summary>
    public async void Check()
    {
        var originalHandoffs = Handoffs();
        var session = GameSession.Current!;
        BuilderScene? scene = null;
        // Fixed right axis and screen origin that define the flight view reported through
        // ExternalView.
        var right = new Vector2(0.8947367f, 0.4464536f);
        var worldScreenOrigin = new Vector2(160f, -37f);
        GridBlueprint? positioned = null;
        bool cancelled = false;
        var bag = new List<InventoryItem>();
        var builtIds = new HashSet<string>();
        bool newDraftRequested = false;
        int worldGridReturns = 0;
        bool rocketGridActive = false;
        int descriptions = 0;
        GridCanvas? canvas = null;
        // Uses right as the X basis and right rotated by minus a quarter turn as the Y basis, i.e.
        // (right.Y, -right.X), with worldScreenOrigin as translation.
        Transform2D FlightTransform() => new(right, right.Rotated(-Mathf.Pi / 2f), worldScreenOrigin);
        void CheckProjection()
        {
            foreach (var cell in new[] { Vector2.Zero, new Vector2(5f, 3f), new Vector2(-7f, 2f) })
            {
                // Cells are scaled by 0.2 first; for cell (5,3) that is (1,0.6), giving right plus
                // 0.6 times the Y basis plus the origin, about (161.16, -37.09).
                var expected = FlightTransform() * (cell * 0.2f);
                Expect(canvas!.DevCellToViewport(cell).DistanceTo(expected) < 0.25f,
                    $"World grid projection differs from flight at {cell}: " +
                    $"{canvas.DevCellToViewport(cell)} instead of {expected}");
            }
        }

        try
        {
            var blueprint = session.World.ActiveVessel.Blueprint!;
            // First tank part without crew; First throws if the catalog has none.
            var tank = PartCatalog.All.First(def => def.Tank != null && def.Crew == null);
            // Instance ids already on the vessel, reported to the builder through BuiltPartIds.
            builtIds = blueprint.Parts.Select(part => part.InstanceId).ToHashSet();
            bag.Add(InventoryItem.Of("bag-" + tank.Id, PartVariants.Template(tank), 1));
            scene = GD.Load<PackedScene>("res://scenes/builder.tscn")!.Instantiate<BuilderScene>();
            // Every callback only records into locals, so later expectations can check what the
            // builder requested.
            scene.EmbeddedContext = new BuilderEmbeddedContext
            {
                InitialBlueprint = blueprint,
                Progression = new ProgressionSnapshot(),
                // The draft the builder hands back when a frame is moved onto the world grid.
                PositionDraft = value => positioned = value,
                CancelDraft = () => cancelled = true,
                ExternalView = () => FlightTransform(),
                ReturnToWorldGrid = () =>
                {
                    worldGridReturns++;
                    rocketGridActive = false;
                    // The null-conditional is needed because the lambda captures scene, which is
                    // only assigned when the scene loads.
                    scene?.ActivateEmbeddedFrame(null);
                },
                IsRocketGridActive = () => rocketGridActive,
                DescribeMaterials = _ =>
                {
                    descriptions++;
                    return (null, Array.Empty<EmbeddedMaterial>());
                },
                BagItems = () => bag,
                BuiltPartIds = () => builtIds,
                NewDraft = () => newDraftRequested = true,
            };
            // Adding the scene to the root makes it enter the tree; twelve frames let it lay out
            // before any check.
            GetTree().Root.AddChild(scene);
            await Settle(12);
            Expect(!cancelled, "EVA builder cancelled from editable profile");
            var controller = scene.Controller;
            canvas = Read<GridCanvas>(controller, "_canvas");
            CheckGeometry(scene);
            // Every palette tile must carry a material cost.
            Expect(Read<List<PaletteTile>>(controller, "_tiles").All(tile => tile.MaterialCost != null),
                "A newly selected embedded fuel or payload omitted its draft cost");
            Expect(PartCatalog.All.Any(def => def.SupportsEngineMultiplier),
                "The EVA directional-engine throttle has no available preview part");
            Expect(!scene.FindChildren("*", "Label", true, false).OfType<Label>()
                    .Any(label => label.Text.Contains("permanently deleted", StringComparison.Ordinal)),
                "The temporary bag still claims that its parts are permanently deleted");
            // Copies each part with a distinctive tint and sets a 0.37 fill on tanks, to see
            // whether both survive loading into the cells and reading back.
            var complex = blueprint.With(parts: blueprint.Parts.Select(part => new GridPart(part)
                {
                    TankFillFraction = PartCatalog.Resolve(part)?.Tank != null ? 0.37 : part.TankFillFraction,
                    TintRgb = 0x89abcd
                }).ToList());
            Call(controller, "LoadDraftBlueprint", complex);
            await Settle(2);
            var loaded = (GridBlueprint)Call(controller, "DraftBlueprintFromCells")!;
            // All parts must keep the tint and at least one tank must keep exactly 0.37.
            Expect(loaded.Parts.Count(part => part.TintRgb == 0x89abcd) == complex.Parts.Count &&
                    loaded.Parts.Any(part =>
                        PartCatalog.Resolve(part)?.Tank != null && part.TankFillFraction == 0.37),
                "The saved EVA rocket complexity check used the wrong native part colors");
            Expect(loaded.Frames.Any(frame => frame.Id == "included-rocket/grid"),
                "The EVA builder did not preserve the stable included rocket frame");
            // The context's PositionDraft captures the draft the move hands back.
            // The world handoff reports this flag as the active grid. The return callback clears
            // it, which the subspace check below relies on.
            rocketGridActive = true;
            // A move of (6,-4) cells must both report success and trigger PositionDraft.
            Expect((bool)Call(controller, "TryMoveRocketFrame", new Vector2(6f, -4f))! && positioned != null,
                "Grabbing the actual rocket frame did not create a movable world-grid draft");
            // After the move, the canvas projection must still agree with the flight transform.
            CheckProjection();
            Press(controller, "_subspaceKey");
            await Settle(12);
            // Exactly one return and a cleared flag show the subspace key went through
            // ReturnToWorldGrid once.
            Expect(worldGridReturns == 1 && !rocketGridActive,
                "Ring navigation used ambiguous world-return selection instead of the subspace request");
            Expect(!newDraftRequested, "The EVA builder requested a new draft instead of resuming the saved one");
            // CheckHandoffs names the first changed field; the SequenceEqual after it also
            // compares field order and count.
            CheckHandoffs(originalHandoffs);
            Expect(Handoffs().SequenceEqual(originalHandoffs),
                "The EVA builder changed mission, travel, incidence, or programmed speed");
            Passed = true;
        }
        finally
        {
            // Frees the scene and marks completion whether the checks passed or threw; scene stays
            // null if loading failed.
            scene?.QueueFree();
            Finished = true;
        }
    }
}
