/*
 * Runs a headless end-to-end check of the builder scene embedded as an EVA workspace, feeding it
 * real input events and waiting on real frames. It loads the builder scene with a three-part
 * fixture blueprint and stub callbacks whose captured locals (view transform, reach circle,
 * materials, bag) the test changes as it goes. It then checks palette price badges, the part info
 * card's open, toggle and dismiss rules, resize arrows under frame and view rotation, and palette
 * carries. A carry must stay a ghost, clamp into reach, keep its precision lattice and commit as
 * one undoable step. Private builder and controller state is read and invoked through reflection.
 * Check records pause, menu context, precision, handoff statics and world visibility first, then
 * restores them in finally before setting Finished.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using GarleZa.Core.Colony;
using GarleZa.Core.Maths;
using GarleZa.Core.Rocket;
using GarleZa.Core.Rocket.Blueprint;
using GarleZa.Core.Rocket.Parts;
using GarleZa.Core.Sim;
using GarleZa.Engine;
using GarleZa.Net;
using GarleZa.Persistence;
using GarleZa.UI;
using Godot;
using Decal = GarleZa.Core.Rocket.Decal.Decal;

namespace GarleZa.Dev;

/// Smoke check for the live EVA workspace's palette pick-up, part info card
/// and pointer previews. It waits on real frames while the BuilderController
/// receives real input events.
public partial class EvaPaletteWorkspaceSmoke : Node
{
    /// <summary>
    /// Binding flags for the reflection helpers and the grid-lock backing field, so that private
    /// instance members can be reached.
    /// </summary>
    private const BindingFlags Fields = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;

    /// <summary>
    /// Set only at the very end of the finally block, after restoration and a settle. Check is
    /// async void and returns to its caller at its first await, so callers should poll Finished
    /// before they trust Passed.
    /// </summary>
    public bool Finished { get; private set; }
    public bool Passed { get; private set; }

    /// <summary>
    /// Looks up an instance field by name on the runtime type and casts its value. A missing field
    /// makes GetField return null, and the following GetValue call then throws; Check's catch
    /// reports that as a failure.
    /// </summary>
    private static T Read<T>(object owner, string name) =>
        (T)owner.GetType().GetField(name, Fields)!.GetValue(owner)!;

    /// <summary>
    /// Chooses the method by name and parameter count only, so Single throws if no method matches
    /// or if two overloads share a count. When the target has an out parameter, Invoke writes it
    /// back into args; TrySizeArrowLayout's layout reaches geometry[0] this way.
    /// </summary>
    private static object? Call(object owner, string name, params object[] args) =>
        owner.GetType().GetMethods(Fields)
            .Single(method => method.Name == name && method.GetParameters().Length == args.Length)
            .Invoke(owner, args);

    /// <summary>
    /// Every failed expectation throws. Check's catch logs the message and leaves Passed false, so
    /// later steps never run against a broken state.
    /// </summary>
    private static void Expect(bool value, string message)
    {
        if (!value)
            throw new InvalidOperationException(message);
    }

    /// <summary>
    /// Awaits one process_frame signal per requested frame, so the scene tree processes that many
    /// frames before the next assertion. With zero or fewer frames the method finishes without
    /// waiting.
    /// </summary>
    private async Task Settle(int frames = 3)
    {
        for (int i = 0; i < frames; i++)
            await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
    }

    /// <summary>
    /// Encodes the whole blueprint through BlueprintCodec, so two drafts compare by plain string
    /// equality. Snapshot and the check that existing geometry is unchanged both rely on this.
    /// </summary>
    private static string Signature(GridBlueprint blueprint) => BlueprintCodec.Encode(blueprint);

    /// <summary>
    /// Builds a fixture 0.4 × 0.4 m concrete block at grid cell (x, y), optionally on a named
    /// frame. The tint is fixed so that the settings comparisons after release have a non-default
    /// value to check.
    /// </summary>
    private static GridPart Block(string id, long x, long y, string? frame = null) => new()
    {
        InstanceId = id,
        CatalogId = "concrete_block",
        GridX = x,
        GridY = y,
        WidthMetres = 0.4,
        HeightMetres = 0.4,
        FrameId = frame,
        TintRgb = 0xABCDEF,
    };

    /// <summary>
    /// Checks that both origin coordinates are whole multiples of the precision's step, within 2e-6
    /// m. For example, with a 0.1 m step an origin X of 0.3000001 rounds to 3 steps and is off by
    /// 1e-7, so it passes, while 0.35 is off by 0.05 and fails. A step of zero or less has no
    /// lattice, so the check is skipped.
    /// </summary>
    private static void ExpectPrecision(GridPart part, PlacementPrecision precision, string action)
    {
        double step = BuilderFinePlacement.StepMetres(precision);
        if (step <= 0)
            return;
        Expect(Math.Abs(part.OriginXMetres - Math.Round(part.OriginXMetres / step) * step) < 2e-6
               && Math.Abs(part.OriginYMetres - Math.Round(part.OriginYMetres / step) * step) < 2e-6,
            action + " left the selected " + step + " m lattice");
    }

    /// <summary>
    /// Runs the sections in a fixed order because each section relies on the state the previous one
    /// restored: the selection cleared, mirror mode off, and the frame and precision set
    /// explicitly.
    /// </summary>
    public async void Check()
    {
        Finished = false;
        Passed = false;
        BuilderScene? scene = null;
        // The running scene is hidden only if it is a Control. Its earlier visibility is put back
        // in finally, provided the node is still valid.
        Control? worldHidden = GetTree().CurrentScene as Control;
        bool worldWasVisible = worldHidden?.Visible == true;
        bool pausedBefore = GetTree().Paused;
        // The menu context is read through its private static field because only its setter is
        // public here; finally restores the recorded value.
        var contextField = typeof(AppTheme).GetField("_menuContext", BindingFlags.Static | BindingFlags.NonPublic)!;
        bool menuContext = (bool)contextField.GetValue(null)!;
        // Null when no Bootstrap instance exists; in that case finally leaves precision alone.
        var prePrecision = Bootstrap.Instance?.Settings.BuilderPlacementPrecision;
        // Live handoff statics are recorded so the smoke can prove it left
        // them alone and restore them afterwards.
        var pinned = new[] { typeof(BuilderHandoff), typeof(SaveHandoff) }
            .SelectMany(type => type.GetFields(BindingFlags.Static | BindingFlags.Public))
            .Where(field => !field.IsLiteral && !field.IsInitOnly)
            .Select(field => (field, field.GetValue(null)))
            .ToArray();
        try
        {
            // Fails before any state is changed unless the run is headless and RF_DATA_ROOT is
            // set. The finally block still runs its restore steps.
            Expect(DisplayServer.GetName() == "headless" &&
                   !string.IsNullOrWhiteSpace(OS.GetEnvironment("RF_DATA_ROOT")),
                "EVA palette smoke requires headless mode and isolated RF_DATA_ROOT");
            // The world is hidden, flight styling is entered, the menu context is cleared and the
            // tree is unpaused before the builder loads. finally undoes each of these.
            worldHidden?.Hide();
            UiStyleScope.EnterFlight(this);
            AppTheme.SetMenuContext(false);
            GetTree().Paused = false;
            // Captured so that the final check can prove by reference that the live session object
            // was never replaced.
            var session = Bootstrap.Session;
            // The 0.4 × 0.4 m concrete block carried in most palette drags. First throws if the
            // palette has no such entry, which ends the run as a failure.
            var def = PartCatalog.Palette.First(part =>
                part.Id == "concrete_block" && part.Width == 0.4 && part.Height == 0.4);
            // One block on the world grid and one on each of the two frames declared in the
            // fixture blueprint, the shifted frame and the tilted frame. Each block's FrameId
            // matches its frame's Id.
            var fixtureParts = new[]
            {
                Block("world", 0, 0),
                Block("shifted", 10, 4, "shifted"),
                Block("tilted", -6, 8, "tilted"),
            };
            // Handed to the builder as the set of already-built part ids.
            var built = fixtureParts.Select(part => part.InstanceId).ToHashSet();
            // The lambdas below capture centre, radius, scale, viewTurn and viewOffset.
            // Reassigning them later changes what the builder sees the next time it queries the
            // reach circle or the external view.
            var centre = Vec2D.Zero;
            double radius = 100;
            var materials = new MaterialBill(300, 200, 100, 50);
            // The materials, the bag and the two callback counters are compared again at the end
            // to prove that palette gestures never consumed or confirmed anything.
            var bag = new[] { InventoryItem.Of("untouched-palette-inventory", fixtureParts[0], 3) };
            int confirmed = 0, cancelled = 0;
            float scale = 18;
            float viewTurn = 0;
            var viewOffset = Vector2.Zero;
            // Maps world metres to viewport pixels. X is scaled by scale, Y by minus scale so that
            // world up is screen up, both axes are rotated by viewTurn, and the origin sits at the
            // viewport centre plus viewOffset. With scale 18 and no turn, world point (1, 2) lands
            // 18 px right of and 36 px above the centre.
            Godot.Transform2D View() => new(
                new Vector2(scale, 0).Rotated(viewTurn),
                new Vector2(0, -scale).Rotated(viewTurn),
                AppTheme.ViewportSize * 0.5f + viewOffset);
            // A small filled PNG gives the anchored decal real custom art, so snapshots include
            // art and the checks that art is unchanged have something to compare.
            using var image = Image.CreateEmpty(2, 2, false, Image.Format.Rgba8);
            image.Fill(new Color(0.7f, 0.2f, 0.1f, 1f));
            var anchorDecal = new Decal
            {
                InstanceId = "world-art",
                AssetId = "custom_draw",
                GridX = 0,
                GridY = 0,
                WidthCells = 2,
                HeightCells = 2,
                CustomPngBase64 = Convert.ToBase64String(image.SavePngToBuffer()),
                TargetPartInstanceIds = ["world"],
                AnchorPartInstanceId = "world",
                TintArgb = 0xFFABCDEF,
            };
            scene = GD.Load<PackedScene>("res://scenes/builder.tscn")
                .Instantiate<BuilderScene>(PackedScene.GenEditState.Disabled);
            // Keeps the builder processing regardless of the tree's pause state.
            scene.ProcessMode = ProcessModeEnum.Always;
            // The drafting callbacks only count calls. View, reach, built ids, materials and bag
            // read the locals above; material description returns no entries and validation
            // returns null.
            scene.EmbeddedContext = new BuilderEmbeddedContext
            {
                InitialBlueprint = new GridBlueprint
                {
                    Name = "EVA palette fixture",
                    Parts = fixtureParts,
                    Decals = [anchorDecal],
                    Frames =
                    [
                        new BlueprintFrame { Id = "shifted", AngleDeg = 7, OffsetXMetres = 4, OffsetYMetres = 1 },
                        new BlueprintFrame { Id = "tilted", AngleDeg = -29, OffsetXMetres = -4, OffsetYMetres = -1 },
                    ],
                },
                Progression = new(),
                PositionDraft = draft => confirmed++,
                CancelDraft = () => cancelled++,
                ExternalView = () => View(),
                ReachCircle = () => (centre, radius),
                BuiltPartIds = () => built,
                MaterialsAtHand = () => materials,
                BagItems = () => bag,
                DescribeMaterials = draft => (null, Array.Empty<EmbeddedMaterial>()),
                ValidateDraft = draft => null,
            };
            // Adding the scene to the root and settling lets the builder create its controller and
            // canvas before the reflection reads below.
            GetTree().Root.AddChild(scene);
            await Settle();
            var builder = scene.Controller;
            // The canvas is private to the builder. Its controller is driven later through
            // GuiInput with canvas-local positions.
            var canvas = Read<GridCanvas>(builder, "_canvas");
            var controller = canvas.Controller;

            // Only palette tiles that carry a material cost take part in the badge and info-card
            // checks.
            var tiles = scene.FindChildren("*", "Control", true, false)
                .OfType<PaletteTile>().Where(tile => tile.MaterialCost != null).ToArray();
            Expect(tiles.Length >= 2, "Palette badge/info checks need two real catalog tiles");
            foreach (var tile in tiles)
            {
                // Badge mode must match the platform. On mobile, both badge rects must be square
                // within 0.01 px and lie inside the tile. Each must also start at least 3 scaled
                // px right of the part preview and end no more than 0.1 px below it.
                Expect(tile.UsesMaterialBadges == AppTheme.IsMobile,
                    "Desktop/mobile price presentation was mixed");
                if (tile.UsesMaterialBadges)
                {
                    var tileRect = new Rect2(Vector2.Zero, tile.Size);
                    for (int badgeIndex = 0; badgeIndex < 2; badgeIndex++)
                    {
                        var rect = tile.MaterialBadgeRect(badgeIndex);
                        Expect(Math.Abs(rect.Size.X - rect.Size.Y) < 0.01f &&
                               tileRect.Encloses(rect),
                            "A mobile price square is clipped");
                        Expect(rect.Position.X >= tile.PartPreviewRect.End.X + AppTheme.S(3) &&
                               rect.End.Y <= tile.PartPreviewRect.End.Y + 0.1f,
                            "A mobile price square covers the part or its caption");
                    }
                }
            }
            // Compact badge text stays inside its badge for very large
            // material amounts and bag counts.
            int badgeFont = AppTheme.FontSize(11);
            // The amounts straddle the rounding boundaries around 999.5 and 999,500 and climb to
            // 1e15. Each formatted badge string, measured in the bold HUD font at size 11, must
            // fit in 36 scaled px.
            foreach (double amount in new[] { 0d, 12, 150, 999.4, 999.5, 1000d,
                999_499d, 999_500d, 1e9, 1e12, 1e15 })
                Expect(AppTheme.HudBoldFont.GetStringSize(
                    EvaCostPills.BadgeAmount(amount),
                    HorizontalAlignment.Left, -1, badgeFont).X <= AppTheme.S(36),
                    "A compact material amount is clipped: " + amount);
            // int.MaxValue is the largest count the bag formatter can be given.
            Expect(AppTheme.HudBoldFont.GetStringSize(
                EvaCostPills.BadgeCount(int.MaxValue),
                HorizontalAlignment.Left, -1, badgeFont).X <= AppTheme.S(36),
                "A large temporary-bag count is clipped");
            var infoTile = tiles[0];
            // The centre of the first tile in global canvas coordinates; OnTap is invoked directly
            // with it rather than through input routing.
            var tapPoint = infoTile.GetGlobalTransformWithCanvas() * (infoTile.Size * 0.5f);
            Call(infoTile, "OnTap", tapPoint);
            await Settle();
            // The builder's _partInfoPopup field is null while no card is open; every open/closed
            // assertion below reads it.
            var card = Read<Node>(builder, "_partInfoPopup") as Control;
            Expect(card != null && card.IsVisibleInTree(),
                "Tapping a palette part did not open its info card");
            // A press inside the card keeps it open, and so does a press on
            // the tile that opened it.
            var insideCard = card!.GetGlobalTransformWithCanvas()
                * (card.Size * 0.5f);
            // Presses go through the builder's Input so that its outside-press dismissal logic is
            // exercised. A press inside the card must leave the same card node in place.
            builder.Input(new InputEventMouseButton
            {
                Pressed = true,
                ButtonIndex = MouseButton.Left,
                Position = insideCard,
            });
            Expect(Read<Node>(builder, "_partInfoPopup") == card,
                "Clicking inside the info card dismissed it");
            builder.Input(new InputEventMouseButton
            {
                Pressed = true,
                ButtonIndex = MouseButton.Left,
                Position = tapPoint,
            });
            // A press at the tile that opened the card must not close it before the tile's own tap
            // handler runs.
            Expect(Read<Node>(builder, "_partInfoPopup") == card,
                "The originating tile closed its card before the tap could toggle it");
            // A second tap on the same tile toggles the card shut instead of reopening it.
            Call(infoTile, "OnTap", tapPoint);
            Expect(Read<Node>(builder, "_partInfoPopup") == null,
                "Tapping the same palette part reopened its card instead of dismissing it");
            // An outside press dismisses the card, by mouse and by touch.
            foreach (bool touchInput in new[] { false, true })
            {
                // The card is reopened and given frames to lay out before each outside press,
                // because the previous pass dismissed it.
                Call(infoTile, "OnTap", tapPoint);
                await Settle();
                card = Read<Node>(builder, "_partInfoPopup") as Control;
                Expect(card != null, "Part info did not reopen after dismissal");
                var viewport = AppTheme.ViewportSize;
                // Picks the first viewport corner, inset by 1 px, that lies outside both the card
                // and the tile. Each test maps the corner into the control's local space with its
                // inverse transform. First throws if all four corners are covered.
                var outside = new[]
                {
                    new Vector2(1, 1),
                    new Vector2(viewport.X - 1, 1),
                    new Vector2(1, viewport.Y - 1),
                    viewport - Vector2.One,
                }.First(p => !new Rect2(Vector2.Zero, card!.Size)
                        .HasPoint(card!.GetGlobalTransformWithCanvas().AffineInverse() * p)
                    && !new Rect2(Vector2.Zero, infoTile.Size)
                        .HasPoint(infoTile.GetGlobalTransformWithCanvas().AffineInverse() * p));
                // The touch path uses a screen-touch event instead of a mouse button, so both
                // dismissal routes are covered.
                InputEvent press = touchInput
                    ? new InputEventScreenTouch { Index = 4, Pressed = true, Position = outside }
                    : new InputEventMouseButton
                    {
                        Pressed = true,
                        ButtonIndex = MouseButton.Left,
                        Position = outside,
                    };
                using (press)
                {
                    builder.Input(press);
                    Expect(Read<Node>(builder, "_partInfoPopup") == null,
                        "Click/touch outside did not dismiss the part info card");
                }
            }
            // Tapping a second tile while a card is open must swap in a different, non-null card
            // node.
            Call(infoTile, "OnTap", tapPoint);
            var firstCard = Read<Node>(builder, "_partInfoPopup");
            Call(tiles[1], "OnTap", tapPoint);
            Expect(Read<Node>(builder, "_partInfoPopup") != null &&
                   !ReferenceEquals(Read<Node>(builder, "_partInfoPopup"), firstCard),
                "Another piece did not replace the info card");
            builder.HidePartInfo();

            // A canvas right-click dismisses the card and keeps the same
            // gesture from reopening it; a later right-click allows it again.
            var arrowPart = fixtureParts[0];
            var arrowDef = PartCatalog.Resolve(arrowPart);
            // Opens the card for the first fixture part directly instead of from a tile.
            builder.ShowPartInfo(arrowDef, Vector2.One, arrowPart);
            await Settle();
            card = (Control)Read<Node>(builder, "_partInfoPopup");
            var cornerPoint = AppTheme.ViewportSize - Vector2.One;
            Expect(!new Rect2(Vector2.Zero, card.Size).HasPoint(
                       card.GetGlobalTransformWithCanvas().AffineInverse() * cornerPoint),
                "Right-click dismissal fixture must be outside the info card");
            // The first right-click dismisses the card and blocks reopening for the same gesture.
            // The second right-click starts a new gesture, so ShowPartInfo works again.
            builder.Input(new InputEventMouseButton
            {
                Pressed = true,
                ButtonIndex = MouseButton.Right,
                Position = cornerPoint,
            });
            builder.ShowPartInfo(arrowDef, Vector2.One, arrowPart);
            Expect(Read<Node>(builder, "_partInfoPopup") == null,
                "A canvas right-click reopened the part card it just dismissed");
            builder.Input(new InputEventMouseButton
            {
                Pressed = true,
                ButtonIndex = MouseButton.Right,
                Position = cornerPoint,
            });
            builder.ShowPartInfo(arrowDef, Vector2.One, arrowPart);
            Expect(Read<Node>(builder, "_partInfoPopup") != null,
                "A new right-click could not reopen a dismissed part card");
            builder.HidePartInfo();

            // Resize arrows follow their part through frame and view
            // rotation at several zoom levels.
            var gridLock = typeof(BuilderController).GetField("<EmbeddedWorldGridLocked>k__BackingField", Fields)!;
            bool originalGridLock = builder.EmbeddedWorldGridLocked;
            // Saved so SetSizeStep can restore it once the resize checks end.
            int originalSizeStep = Read<int>(builder, "_sizeStep");
            // Covers two frames, three parts, eleven view angles around the quadrant boundaries
            // and two zoom levels, which gives 132 arrow checks, each after one settled frame.
            foreach (var rotatedFrame in new string?[] { null, "tilted" })
            {
                ActivateFrame(rotatedFrame);
                foreach (var activePart in new[] { "world", "shifted", "tilted" })
                {
                    builder.Select(activePart);
                    // Only the grow neighbour is required; the shrink arrow is checked only when a
                    // smaller size exists.
                    Expect(builder.SelectedSizeNeighbour(1) != null, "Resize-arrow fixture needs a growable part");
                    foreach (int angle in new[] { 0, 31, 89, 90, 127, 179, 181, 240, 270, 315, 359 })
                    {
                        viewTurn = Mathf.DegToRad(angle);
                        foreach (float zoom in new[] { 18f, 60f })
                        {
                            scale = zoom;
                            // Pushes the updated View() to the builder at once, without waiting
                            // for its own refresh.
                            builder.SyncEmbeddedViewNow();
                            await Settle(1);
                            AssertRotatingSizeArrows(activePart);
                        }
                    }
                }
            }
            viewTurn = 0;
            scale = 18;
            // Shifting the view one viewport width left moves the selected part off the visible
            // area. The layout prediction then decides whether the arrows should hide.
            viewOffset = new Vector2(-AppTheme.ViewportSize.X, 0);
            builder.SyncEmbeddedViewNow();
            AssertRotatingSizeArrows(builder.SelectedInstanceId!);
            viewOffset = Vector2.Zero;
            builder.SyncEmbeddedViewNow();
            builder.Select(null);
            ActivateFrame(null);
            builder.Select("world");
            builder.SyncEmbeddedViewNow();
            // Pressing a grow arrow, turning the view slightly and releasing
            // still resizes the part, and undo restores the draft exactly.
            object[] geometry = new object[1];
            // TrySizeArrowLayout returns whether arrows exist and writes its layout into the out
            // slot. The layout's Grow position is global, which is why it is mapped through the
            // canvas inverse before being sent as canvas input.
            Expect((bool)Call(controller, "TrySizeArrowLayout", geometry)!,
                "Resize press fixture has no arrows");
            var growArrow = (Vector2)geometry[0].GetType().GetProperty("Grow")!.GetValue(geometry[0])!;
            var beforeResize = Snapshot();
            var beforeWidth = builder.Blueprint.ByInstanceId("world").WidthMetres;
            var canvasToGlobal = canvas.GetGlobalTransformWithCanvas();
            controller.GuiInput(new InputEventMouseButton
            {
                ButtonIndex = MouseButton.Left,
                Pressed = true,
                Position = canvasToGlobal.AffineInverse() * growArrow,
            });
            // The controller stores 1 for an armed grow press, the same value HitTestSizeArrow
            // returns for the grow arrow.
            Expect(Read<int>(controller, "_sizeArrowPress") == 1,
                "Grow arrow did not arm");
            // A 2° view turn between press and release moves the canvas mapping. The motion event
            // is computed with the new transform, and the press must stay armed instead of
            // becoming a drag.
            viewTurn = Mathf.DegToRad(2);
            builder.SyncEmbeddedViewNow();
            canvasToGlobal = canvas.GetGlobalTransformWithCanvas();
            var releasedArrow = canvasToGlobal.AffineInverse() * growArrow;
            controller.GuiInput(new InputEventMouseMotion { Position = releasedArrow });
            Expect(Read<int>(controller, "_sizeArrowPress") == 1,
                "View rotation mistook a stationary resize press for a drag");
            controller.GuiInput(new InputEventMouseButton
            {
                ButtonIndex = MouseButton.Left,
                Pressed = false,
                Position = releasedArrow,
            });
            // The release must change the width, and Undo must return a draft whose encoding
            // equals the pre-press snapshot.
            var afterWidth = builder.Blueprint.ByInstanceId("world").WidthMetres;
            Expect(afterWidth != beforeWidth,
                "The rotating arrow could not resize its part");
            builder.Undo();
            Expect(Snapshot() == beforeResize,
                "Rotating arrow resize did not undo exactly");
            viewTurn = 0;
            builder.SyncEmbeddedViewNow();
            builder.Select(null);
            // Size step and grid lock go back to their recorded values so the palette sections
            // start from the builder's own state.
            Call(builder, "SetSizeStep", originalSizeStep);
            gridLock.SetValue(builder, originalGridLock);
            GD.Print("EVA_ROTATING_SIZE_ARROWS_PASS mobile=", AppTheme.IsMobile,
                " portrait=", AppTheme.IsPortrait);

            // At the finest precision the carried ghost snaps flush against
            // each grid's hardware, and recorded layers follow the active grid.
            builder.SetPrecision(PlacementPrecision.Free);
            var cleanPalette = Snapshot();
            builder.BeginPalettePartDrag(def,
                Screen(null, new Vec2D(0.63, 0.2)));
            // Visits each fixture part and then the world part again, so the carry also returns
            // from a rotated frame. The pointer sits 0.63 m right and 0.2 m up from the target's
            // origin. The 0.4 m ghost must snap with its origin exactly 0.4 m right of the target,
            // edge to edge.
            foreach (var target in fixtureParts.Concat(new[] { fixtureParts[0] }))
            {
                var target_point = new Vec2D(
                    target.OriginXMetres + 0.63, target.OriginYMetres + 0.2);
                builder.UpdatePaletteDrag(Screen(target.FrameId, target_point));
                AssertLiveMagnetDrag(target.FrameId, cleanPalette);
                Expect(Math.Abs(Preview().Part.OriginXMetres
                                - target.OriginXMetres - 0.4) < 1e-6,
                    "Visible fine ghost did not snap flush against the current grid's hardware");
                await Settle();

                // Every recorded layer must belong to the frame that is active now, not to the
                // grid the carry just left.
                foreach (var layer in Read<Array>(controller, "_layers"))
                    if (Read<bool>(layer, "Recorded"))
                        Expect(Read<string>(layer, "Frame") == builder.ActiveFrameId,
                            "Recorded parts layer retained the previous grid");
            }
            // Releasing far off-canvas must refuse the drop and leave the draft encoding
            // unchanged.
            Expect(!builder.EndPaletteDrag(new Vector2(-10_000, -10_000))
                   && Snapshot() == cleanPalette,
                "Cancelled palette carry mutated the draft");

            // A palette pick-up is a ghost, never a committed draft. Sample
            // every precision against near, far and overlapping reach
            // circles; the placement and reach predicates must agree.
            var precisions = new[]
            {
                PlacementPrecision.Grid,
                PlacementPrecision.Tenth,
                PlacementPrecision.Twentieth,
                PlacementPrecision.Centi,
                PlacementPrecision.Free,
            };
            // Makes 45 carries: five precisions, three targets and three reach cases. Each carry
            // starts with a 100 m circle at the origin, then shrinks it to 1 m around the ghost.
            // The near circle is centred on the ghost. The overlap circle sits 0.999 m left of the
            // ghost's left edge, so only part of the ghost is inside. The far circle is moved 20 m
            // along world X.
            foreach (var precision in precisions)
            {
                foreach (var target in fixtureParts)
                    foreach (var kind in new[] { "near", "far", "overlap" })
                    {
                        builder.SetPrecision(precision);
                        radius = 100;
                        centre = Vec2D.Zero;
                        ActivateFrame(target.FrameId);
                        var baseline = Snapshot();
                        var source = builder.Blueprint;
                        var history = History();
                        var start = Screen(target.FrameId,
                            new Vec2D(target.OriginXMetres + 0.63, target.OriginYMetres + 0.2));
                        builder.BeginPalettePartDrag(def, start);
                        builder.UpdatePaletteDrag(start);
                        AssertLiveMagnetDrag(target.FrameId, baseline);
                        var draft = Preview();
                        // The pose of the ghost's frame, used to turn its frame-local rectangle
                        // into world coordinates for the circle centre.
                        var targetWorld = draft.Topology.PoseOf(draft.Part);
                        var (dx, dy, dw, dh) = PartPlacement.RectMetres(def, draft.Part);
                        var beforeCarry = PartFrameOps.CraftCentre(
                            draft.Topology, draft.Part, def);
                        centre = targetWorld.Apply(new Vec2D(
                            kind == "overlap" ? dx - 0.999 : dx + dw * 0.5,
                            dy + dh * 0.5));
                        if (kind == "far")
                            centre += new Vec2D(20, 0);
                        radius = 1;
                        // Recorded so the test can prove that clamping the ghost into reach raises
                        // no reach error toast.
                        var reachToast = Read<string>(builder, "_reachToast");
                        // The same pointer is sent again; only the reach circle changed, so the
                        // builder must clamp the ghost into it.
                        builder.UpdatePaletteDrag(start);
                        AssertLiveMagnetDrag(target.FrameId, baseline);
                        var contained = Preview();
                        var containedWorld = contained.Topology.PoseOf(contained.Part);
                        var (cx, cy, cw, ch) = PartPlacement.RectMetres(
                            def, contained.Part);
                        Expect((bool)Call(controller, "PalettePartInReach")!,
                            precision + "/" + target.InstanceId + "/" + kind
                            + " clamped ghost remained outside reach");
                        // The ghost's outline must meet the reach circle, judged by the
                        // workspace's own reach query as well as by the controller's predicate.
                        Expect(EvaWorkspaceReach.ReachableParts(
                                   contained.Topology, centre, radius).Contains(contained.Part.InstanceId),
                            "Clamped palette outline does not intersect reach");
                        ExpectPrecision(contained.Part, precision,
                            precision + " palette boundary preview");
                        Expect(Read<string>(builder, "_reachToast") == reachToast,
                            "Palette boundary clamp produced a reach error toast");
                        if (kind == "far")
                        {
                            var afterCarry = PartFrameOps.CraftCentre(
                                contained.Topology, contained.Part, def);
                            // In the far case the circle is about 20 m away, so the ghost's centre
                            // must move more than 10 m toward it.
                            Expect((afterCarry - beforeCarry).Length > 10,
                                "Outside pointer did not project its palette preview toward the reachable boundary");
                        }
                        if (kind == "overlap")
                        {
                            // In the overlap case the clamped ghost's right-edge midpoint must lie
                            // more than 0.1 m beyond the radius, which proves that a partial
                            // overlap counts as in reach.
                            var sourceSample = containedWorld.Apply(new Vec2D(
                                cx + cw, cy + ch * 0.5));
                            Expect((sourceSample - centre).Length
                                   > radius + 0.1,
                                "Overlap fixture accidentally contained the entire palette part");
                        }
                        ExpectLayoutAndHistory(start, contained, source, baseline, history,
                            precision + "/" + target.InstanceId + "/" + kind);
                    }
            }
            // Opening from outside the reach circle projects the ghost into
            // reach, just as dragging does.
            foreach (var precision in precisions)
                foreach (var target in fixtureParts)
                {
                    // Opens the carry without an update step. The circle is 6 m right of the
                    // pointer's world point and has a 1 m radius, so the entry point starts
                    // outside reach.
                    builder.SetPrecision(precision);
                    ActivateFrame(target.FrameId);
                    var source = builder.Blueprint;
                    var baseline = Snapshot();
                    var history = History();
                    var local = new Vec2D(target.OriginXMetres + 0.63,
                        target.OriginYMetres + 0.2);
                    centre = source.PoseOfFrame(target.FrameId).Apply(
                        local - new Vec2D(0.03, 0)) + new Vec2D(6, 0);
                    radius = 1;
                    var reachToast = Read<string>(builder, "_reachToast");
                    var entry = Screen(target.FrameId, local);
                    builder.BeginPalettePartDrag(def, entry);
                    AssertLiveMagnetDrag(target.FrameId, baseline);
                    var contained = Preview();
                    Expect((bool)Call(controller, "PalettePartInReach")!,
                        "Initial outside palette entry did not project into reach");
                    Expect(EvaWorkspaceReach.ReachableParts(
                               contained.Topology, centre, radius).Contains(contained.Part.InstanceId),
                        "Initial projected palette ghost has no actual outline in reach");
                    ExpectPrecision(contained.Part, precision,
                        precision + " initial palette projection");
                    Expect(Read<string>(builder, "_reachToast") == reachToast,
                        "Initial outside palette entry produced a reach error toast");
                    ExpectLayoutAndHistory(entry, contained, source, baseline, history,
                        precision + "/" + target.InstanceId + "/initial outside entry");
                }

            // A compound part carries as one expanded ghost: every child
            // stays on the target grid, in reach and on the lattice.
            var winch = PartCatalog.TryById("winch_4_4")!;
            // The stock winch must be a compound with children that can be instantiated; otherwise
            // the section cannot test anything.
            Expect(winch.Compound is { Children.Count: > 0 }
                && CompoundParts.CanInstantiate(winch),
                "Stock winch compound fixture is unavailable");
            foreach (var precision in new[]
            {
                PlacementPrecision.Grid,
                PlacementPrecision.Tenth,
                PlacementPrecision.Free,
            })
                foreach (var target in fixtureParts.Where(part => part.FrameId != null))
                {
                    builder.SetPrecision(precision);
                    ActivateFrame(target.FrameId);
                    var source = builder.Blueprint;
                    var baseline = Snapshot();
                    var history = History();
                    var local = new Vec2D(target.OriginXMetres + 0.63,
                        target.OriginYMetres + 0.2);
                    // The circle lies 6 m right of the pointer with a 2.5 m radius, so the whole
                    // compound has to be projected toward it.
                    centre = source.PoseOfFrame(target.FrameId).Apply(
                        local) + new Vec2D(6, 0);
                    radius = 2.5;
                    var reachToast = Read<string>(builder, "_reachToast");
                    var start = Screen(target.FrameId, local, winch);
                    builder.BeginPalettePartDrag(winch, start);
                    builder.UpdatePaletteDrag(start);
                    AssertLiveMagnetDrag(target.FrameId, baseline);
                    var composite = Preview();
                    // Parts that are not in the source blueprint are the root plus one part per
                    // compound child, which is why the count is children plus one.
                    var expanded = composite.Topology.Parts
                        .Where(part => source.ByInstanceId(part.InstanceId) == null)
                        .ToArray();
                    Expect(expanded.Length == winch.Compound.Children.Count + 1,
                        "Compound preview omitted an actual expanded child");
                    var reachable = EvaWorkspaceReach.ReachableParts(
                        composite.Topology, centre, radius);
                    foreach (var part in expanded)
                    {
                        // Checked for every expanded part, root included, so the root's
                        // CompoundRootId must equal its own id.
                        Expect(part.FrameId == target.FrameId
                               && part.CompoundRootId == composite.Part.InstanceId,
                            "Compound preview child lost the tilted frame or compound membership");
                        Expect(reachable.Contains(part.InstanceId),
                            "A compound preview child remained outside reach");
                        ExpectPrecision(part, precision,
                            precision + " expanded compound boundary preview");
                    }
                    Expect(Read<string>(builder, "_reachToast") == reachToast,
                        "Compound boundary preview reported a reach error");
                    ExpectLayoutAndHistory(start, composite, source, baseline,
                        history, precision + "/" + target.InstanceId + "/compound boundary");
                }

            // A mirrored carry projected onto the reach boundary keeps both
            // members in reach and on the lattice.
            foreach (var precision in new[]
            {
                PlacementPrecision.Grid,
                PlacementPrecision.Tenth,
                PlacementPrecision.Free,
            })
            {
                // Puts a mirrored carry on the world grid with the pointer 12.63 m along X and a 5
                // m circle near the origin, so both members of the pair must be pulled into reach.
                builder.SetPrecision(precision);
                ActivateFrame(null);
                centre = new Vec2D(0.049, 0.2);
                radius = 5;
                Call(builder, "SetMirrorMode", true);
                var baseline = Snapshot();
                var source = builder.Blueprint;
                var history = History();
                var reachToast = Read<string>(builder, "_reachToast");
                var start = Screen(null, new Vec2D(12.63, 0.2));
                builder.BeginPalettePartDrag(def, start);
                builder.UpdatePaletteDrag(start);
                AssertLiveMagnetDrag(null, baseline);
                var mirrored = Preview();
                Expect(mirrored.MirrorTwin != null,
                    "Boundary mirror palette preview lost its twin");
                Expect(Read<string>(builder, "_reachToast") == reachToast,
                    "Initial mirrored palette projection reported a reach error");
                var reachable = EvaWorkspaceReach.ReachableParts(
                    mirrored.Topology, centre, radius);
                foreach (var part in new[] { mirrored.Part, mirrored.MirrorTwin! })
                {
                    Expect(reachable.Contains(part.InstanceId),
                        "Boundary mirror preview left one member outside reach");
                    ExpectPrecision(part, precision,
                        precision + " mirrored palette boundary preview");
                }
                ExpectLayoutAndHistory(start, mirrored, source, baseline, history,
                    precision + "/mirrored boundary pair");
                Call(builder, "SetMirrorMode", false);
            }
            // An off-cell 0.3 m block slides along the reach boundary while
            // keeping its real size and its canonical origin phase.
            {
                // A 0.3 m block does not fit the 0.2 m lattice used below, so its canonical origin
                // sits off that lattice.
                var importedBlock = PartCatalog.AtSize(
                    "concrete_block", 0.3, 0.3);
                var importedTemplate = PartVariants.Template(importedBlock);
                // Covers the world grid, the tilted frame and a mirrored world carry, each at Grid
                // precision.
                foreach (var (target, mirrored) in new (string? Frame, bool Mirrored)[]
                {
                    (null, false),
                    ("tilted", false),
                    (null, true),
                })
                {
                    builder.SetPrecision(PlacementPrecision.Grid);
                    ActivateFrame(target);
                    Call(builder, "SetMirrorMode", mirrored);
                    var source = builder.Blueprint;
                    var baseline = Snapshot();
                    var history = History();
                    centre = source.PoseOfFrame(target).Apply(
                        new Vec2D(0.049, 0.2));
                    radius = 5;
                    var reachToast = Read<string>(builder, "_reachToast");
                    var start = Screen(target, new Vec2D(12.63, 0.2),
                        importedBlock);
                    builder.BeginPalettePartDrag(importedBlock, start);
                    builder.UpdatePaletteDrag(start);
                    AssertLiveMagnetDrag(target, baseline);
                    // The ghost's centre at the first clamp. The pointer then moves to another
                    // point outside reach, and the clamped ghost must slide more than 0.05 m along
                    // the boundary.
                    var centreOnBorder = PartFrameOps.CraftCentre(
                        Preview().Topology, Preview().Part, importedBlock);
                    var outside = Screen(target,
                        new Vec2D(10.63, 8.2), importedBlock);
                    builder.UpdatePaletteDrag(outside);
                    AssertLiveMagnetDrag(target, baseline);
                    var clamped = Preview();
                    var clampedCentre = PartFrameOps.CraftCentre(
                        clamped.Topology, clamped.Part, importedBlock);
                    Expect((clampedCentre - centreOnBorder).Length > 0.05,
                        "Off-cell GRID preview did not slide around the boundary");
                    if (mirrored)
                        Expect(clamped.MirrorTwin != null,
                            "Off-cell GRID preview lost its mirror");
                    var reachable = EvaWorkspaceReach.ReachableParts(
                        clamped.Topology, centre, radius);
                    foreach (var part in clamped.Topology.Parts.Where(part =>
                                 source.ByInstanceId(part.InstanceId) == null))
                    {
                        // Item3 of the rectangle is the width. It must stay 0.3 m, and the part
                        // must keep its precise flag.
                        Expect(part.Precise && Math.Abs(
                                   PartPlacement.RectMetres(
                                       PartCatalog.Resolve(part), part).Item3 - 0.3) < 2e-6,
                            "Off-cell GRID preview changed its real size or lost its precise rectangle");
                        // The canonical origin of the block's template, given the same rotation
                        // and mirroring, is the reference phase.
                        var canonical = BuilderPreciseEdit.Canonical(
                            new GridPart(importedTemplate)
                            {
                                Rotation = part.Rotation,
                                Mirrored = part.Mirrored,
                            }, importedBlock);
                        // Guards the fixture: if the canonical origin happened to lie on the 0.2 m
                        // lattice, the phase check below would prove nothing.
                        Expect(Math.Abs(canonical.OriginXMetres
                                   - Math.Round(canonical.OriginXMetres / 0.2) * 0.2)
                               > 0.01,
                            "Off-cell GRID fixture accidentally has no canonical offset");
                        // The clamped and canonical origins must differ by a whole number of 0.2 m
                        // cells on each axis. For example, canonical 0.05 and clamped 4.25 differ
                        // by 4.2, which is 21 cells and passes; 4.3 would fail.
                        foreach (var (clampedAxis, canonicalAxis) in new[]
                        {
                            (part.OriginXMetres, canonical.OriginXMetres),
                            (part.OriginYMetres, canonical.OriginYMetres),
                        })
                            Expect(Math.Abs((clampedAxis - canonicalAxis)
                                       - Math.Round((clampedAxis - canonicalAxis) / 0.2) * 0.2)
                                   < 2e-6,
                                "Boundary projection lost the unconstrained GRID canonical origin phase: "
                                + clampedAxis + " vs " + canonicalAxis);
                        Expect(part.FrameId == target
                               && reachable.Contains(part.InstanceId),
                            "Off-cell GRID preview lost its selected frame or actual outline reach");
                    }
                    Expect(Read<string>(builder, "_reachToast") == reachToast,
                        "Off-cell GRID boundary projection reported a reach error");
                    ExpectLayoutAndHistory(outside, clamped, source, baseline,
                        history,
                        "Off-cell GRID/" + (target ?? "world")
                        + "/mirror=" + mirrored);
                    Call(builder, "SetMirrorMode", false);
                }
            }

            // Moving the reach circle during a mirrored carry refreshes the
            // ghost magnets with the current mirror axis.
            gridLock.SetValue(builder, false);
            builder.ActivateFrame(null);
            builder.SetPrecision(PlacementPrecision.Free);
            radius = 100;
            Call(builder, "SetMirrorMode", true);
            var ringRebuildBaseline = Snapshot();
            builder.BeginPalettePartDrag(def,
                Screen(null, new Vec2D(0.63, 0.2)));
            // Moves the circle between two centres during one mirrored carry. After each move, the
            // last ghost magnet's X0 must equal the current mirror axis scaled by 0.2.
            foreach (var x in new[] { 0.3, 1.3 })
            {
                centre = new Vec2D(x, 0);
                var moved = Screen(null, new Vec2D(0.63, 0.2));
                builder.UpdatePaletteDrag(moved);
                AssertLiveMagnetDrag(null, ringRebuildBaseline);
                var edgeRect = ((List<FineRect>)Call(controller, "GhostTargets")!).Last();
                Expect(Math.Abs(edgeRect.X0
                            - builder.MirrorPlacementAxisX * 0.2) < 1e-9,
                    "Ghost magnet cache retained the old EVA mirror axis");
            }
            Expect(!builder.EndPaletteDrag(new Vector2(-10_000, -10_000)),
                "Off-canvas mirror carry unexpectedly placed parts");
            Call(builder, "SetMirrorMode", false);

            // The external materials, bag count and callback counters must match their setup
            // values, and the session must be the same object.
            Expect(materials == new MaterialBill(300, 200, 100, 50)
                   && bag.Length == 1 && bag[0].Count == 3
                   && confirmed == 0 && cancelled == 0
                   && ReferenceEquals(session, Bootstrap.Session),
                "Palette gestures changed external materials, inventory, callbacks or live session");
            // Each recorded handoff static must still equal its value from before the run.
            foreach (var (field, value) in pinned)
                Expect(object.Equals(field.GetValue(null), value), "Palette smoke changed a live handoff");
            Passed = true;
            GD.Print("EVA_PALETTE_WORKSPACE_SMOKE_PASS mobile=", AppTheme.IsMobile,
                " portrait=", AppTheme.IsPortrait);

            // Local functions declared after use; they capture scene, builder, controller and the
            // reach and view locals. Snapshot encodes the draft the embedded scene would hand
            // back.
            string Snapshot() => Signature(scene!.CaptureEmbeddedDraft());

            (int Undo, int Redo) History() => (
                Read<LinkedList<CraftBlueprint>>(builder, "_undoStack").Count,
                Read<LinkedList<CraftBlueprint>>(builder, "_redoStack").Count);

            (GridBlueprint Topology, GridPart Part, GridPart? MirrorTwin) Preview() =>
                Read<(GridBlueprint, GridPart, GridPart?)?>(controller, "_palettePartTopologyPreview")
                ?? throw new InvalidOperationException("Actual palette gesture has no topology preview");

            // Maps a frame-local point to world metres, then to view pixels, then to global
            // coordinates. On mobile it adds half the carried part's on-screen height plus 56
            // scaled px to Y; the assertions are written against the unshifted local point.
            Vector2 Screen(string? frame, Vec2D local, PartDef? carried = null)
            {
                var world = builder.Blueprint.PoseOfFrame(frame).Apply(local);
                var point = View() * new Vector2((float)world.X, (float)world.Y);
                if (AppTheme.IsMobile)
                    point.Y += (float)(carried ?? def).Height * scale * 0.5f + AppTheme.S(56);
                return scene!.GetGlobalTransformWithCanvas() * point;
            }

            // Unlocks the grid, activates the frame and locks it again, so the frame stays fixed
            // for the drags that follow.
            void ActivateFrame(string? frame)
            {
                gridLock.SetValue(builder, false);
                builder.ActivateFrame(frame);
                gridLock.SetValue(builder, true);
            }

            // Builds the screen-space bounding box of the part's four posed corners: bit 0 of the
            // corner index selects the width edge and bit 1 the height edge.
            // BuilderSizeArrowLayout.Place with the same box, free area and spacing gives the
            // expected arrows. The controller must agree on whether arrows are visible, and each
            // arrow that exists must hit-test as grow or shrink at its predicted centre.
            void AssertRotatingSizeArrows(string id)
            {
                var part = builder.Blueprint.ByInstanceId(id);
                var (px, py, pw, ph) = PartPlacement.RectMetres(PartCatalog.Resolve(part), part);
                var pose = builder.Blueprint.PoseOf(part);
                var partRect = default(Rect2);
                for (int corner = 0; corner < 4; corner++)
                {
                    var cornerWorld = pose.Apply(new Vec2D(
                        px + ((corner & 1) == 0 ? 0 : pw),
                        py + ((corner & 2) == 0 ? 0 : ph)));
                    var cornerScreen = scene!.GetGlobalTransformWithCanvas()
                        * (View() * new Vector2((float)cornerWorld.X, (float)cornerWorld.Y));
                    partRect = corner == 0 ? new Rect2(cornerScreen, Vector2.Zero) : partRect.Expand(cornerScreen);
                }
                var free = builder.CanvasFreeGlobalRect;
                float half = AppTheme.S(AppTheme.IsMobile ? 48 : 30) * 0.5f;
                var expected = BuilderSizeArrowLayout.Place(
                    new BuilderSizeArrowLayout.Box(partRect.Position.X, partRect.Position.Y, partRect.End.X, partRect.End.Y),
                    new BuilderSizeArrowLayout.Box(free.Position.X, free.Position.Y, free.End.X, free.End.Y),
                    half, AppTheme.S(8), AppTheme.S(4) + AppTheme.FontSize(11) * 1.3f);
                Expect((bool)Call(controller, "TrySizeArrowLayout", new object[1])! == expected.HasValue,
                    "Resize arrows used the wrong visibility after view/frame rotation");
                if (expected is not { } centres)
                    return;
                var toCanvas = canvas.GetGlobalTransformWithCanvas().AffineInverse();
                if (builder.SelectedSizeNeighbour(-1) != null)
                    Expect(controller.HitTestSizeArrow(toCanvas * new Vector2(centres.ShrinkX, centres.Y)) == -1,
                        "Shrink arrow drifted from its projected part: " + id + " angle=" + viewTurn);
                if (builder.SelectedSizeNeighbour(1) != null)
                    Expect(controller.HitTestSizeArrow(toCanvas * new Vector2(centres.GrowX, centres.Y)) == 1,
                        "Grow arrow drifted from its projected part: " + id + " angle=" + viewTurn);
            }

            // Run after every palette drag step. The frame must be right, the draft encoding
            // unchanged, the ghost magnets equal to the builder's magnet targets, and the painted
            // topology the same object as the current preview.
            void AssertLiveMagnetDrag(string? frame, string before)
            {
                var preview = Preview();
                Expect(builder.ActiveFrameId == frame && preview.Part.FrameId == frame,
                    "Palette hover/topology used the wrong grid: " + (frame ?? "world")
                    + " got " + builder.ActiveFrameId + "/" + preview.Part.FrameId);
                Expect(Snapshot() == before, "Hovering changed real draft geometry or art");
                Expect(((List<FineRect>)Call(controller, "GhostTargets")!)
                        .SequenceEqual(builder.MagnetTargets(null)),
                    "Ghost magnets reused a different grid, catalog or mirror axis");
                Expect(ReferenceEquals(
                        Read<PreviewTopologyWorker>(controller, "_previewTopology").Landed, preview.Topology),
                    "Palette paints topology from a previous source/grid");
            }

            // Releases at the pointer and checks the commit against the preview. Each previewed
            // new part must match exactly one committed part by frame, template and craft centre
            // within 2e-6 m. Compound links must point to the matching committed parts, and
            // existing parts must stay the same objects. One undo entry must be added, and undoing
            // it must restore the snapshot.
            void ExpectLayoutAndHistory(Vector2 pointer,
                (GridBlueprint Topology, GridPart Part, GridPart? MirrorTwin) preview,
                GridBlueprint source, string before, (int Undo, int Redo) history, string label)
            {
                var reachToast = Read<string>(builder, "_reachToast");
                Expect(builder.EndPaletteDrag(pointer), label + " refused its reachable clamped palette drop");
                var created = preview.Topology.Parts
                    .Where(part => source.ByInstanceId(part.InstanceId) == null).ToArray();
                var committed = builder.Blueprint.Parts.Where(
                    part => source.ByInstanceId(part.InstanceId) == null).ToArray();
                Expect(committed.Length == created.Length,
                    label + " created a different number of parts than its preview");
                var byId = new Dictionary<string, GridPart>();
                foreach (var ghost in created)
                {
                    var ghostDef = PartCatalog.Resolve(ghost);
                    var centreExpected = PartFrameOps.CraftCentre(
                        preview.Topology, ghost, ghostDef);
                    var matches = committed.Where(part =>
                        part.FrameId == ghost.FrameId
                        && PartTemplateComparer.Same(part, ghost)
                        && (PartFrameOps.CraftCentre(builder.Blueprint, part,
                                PartCatalog.Resolve(part)) - centreExpected).Length < 2e-6)
                        .ToArray();
                    Expect(matches.Length == 1,
                        label + " release changed the exact displayed placement or hardware settings");
                    byId.Add(ghost.InstanceId, matches[0]);
                }
                foreach (var ghost in created)
                {
                    // byId maps each ghost id to its committed part, so a child's committed root
                    // must be the commit of its ghost root.
                    var parent = ghost.CompoundRootId;
                    if (parent != null)
                        Expect(byId.TryGetValue(parent, out var committedParent)
                               && byId[ghost.InstanceId].CompoundRootId == committedParent.InstanceId,
                            label + " release broke the previewed compound root/child membership");
                }
                foreach (var existing in source.Parts)
                    Expect(ReferenceEquals(
                        builder.Blueprint.ByInstanceId(existing.InstanceId), existing),
                        label + " rewrote existing hardware");
                // Swapping the parts list back to the source parts must reproduce the source
                // encoding, which catches changes to frames, decals or settings.
                Expect(Signature(builder.Blueprint.With(parts: source.Parts))
                       == Signature(source),
                    label + " changed existing geometry, frames, settings or art");
                Expect(Read<string>(builder, "_reachToast") == reachToast,
                    label + " produced a reach error toast on release");
                Expect(History().Undo == history.Undo + 1,
                    label + " did not create one atomic undo entry");
                builder.Undo();
                Expect(Snapshot() == before,
                    label + " did not undo exactly");
                Expect(History().Undo == history.Undo,
                    label + " undo left an extra history entry");
            }
        }
        catch (Exception ex)
        {
            // Logs the failure with a marker and leaves Passed false; finally still restores
            // everything.
            GD.PushError("EVA_PALETTE_WORKSPACE_SMOKE_FAIL: " + ex);
        }
        finally
        {
            // Restore unconditionally, including on assertion/setup failure.
            GetTree().Paused = pausedBefore;
            // Precision is restored through the controller while the scene is still valid, before
            // it is queued for freeing.
            if (scene != null && GodotObject.IsInstanceValid(scene)
                && prePrecision is { } originalPrecision)
                scene.Controller.SetPrecision(originalPrecision);
            if (scene != null && GodotObject.IsInstanceValid(scene))
                scene.QueueFree();
            // The handoff statics are restored only after the freed scene has had frames to go, so
            // values written during teardown do not persist.
            await Settle();
            foreach (var (field, value) in pinned)
                field.SetValue(null, value);
            UiStyleScope.ExitFlight(this);
            AppTheme.SetMenuContext(menuContext);
            if (worldHidden != null && GodotObject.IsInstanceValid(worldHidden))
                worldHidden.Visible = worldWasVisible;
            // Set last, so a caller that sees Finished also sees every restored value and the
            // final Passed.
            Finished = true;
        }
    }
}
