/*
 * A headless smoke check for the builder scene when it runs as an embedded EVA editor. It builds a
 * workspace draft in which a craft part has been moved far away and new far pieces have been
 * added, then opens builder.tscn with callbacks that judge and repair the draft through
 * EvaWorldWorkspace.DiscardFarEdits. Private builder members are driven through reflection to
 * check the issues chip, the far-delete toast and the issues list's out-of-range fix, and then the
 * repaired draft. Passed is set only when every check succeeds, while Finished is set at the end
 * of cleanup either way.
 */
using Godot;
using GarleZa.Core.Colony;
using GarleZa.Core.Maths;
using GarleZa.Core.Rocket.Blueprint;
using GarleZa.Core.Sim;
using GarleZa.UI;
using System.Linq;
using System.Reflection;

namespace GarleZa.Dev;

/// An isolated "editing" session where the flight content was edited while the player was far
/// away. It raises its warning, the issues list offers a one-tap fix, and that fix puts the flight
/// content back and cleans the new pieces lying over there.
public partial class EvaFarEditsSmoke : Node
{
    /// <summary>
    /// Flags for private instance members, the only kind that Read and Call look up.
    /// </summary>
    private const BindingFlags Private = BindingFlags.Instance | BindingFlags.NonPublic;
    /// <summary>
    /// This becomes true only after the finally block has restored global state, so a caller can
    /// wait on it and then read Passed.
    /// </summary>
    public bool Finished { get; private set; }
    public bool Passed { get; private set; }

    /// <summary>
    /// If the field name is wrong, GetField yields null and GetValue throws, and the catch in Check
    /// reports that as a failure.
    /// </summary>
    private static T Read<T>(object owner, string name)
        => (T)owner.GetType().GetField(name, Private)!.GetValue(owner)!;
    /// <summary>
    /// The method is chosen by name and argument count, and Single throws when no private method or
    /// more than one matches. Exceptions thrown by the target arrive wrapped in
    /// TargetInvocationException.
    /// </summary>
    private static object? Call(object owner, string name, params object[] args)
        => owner.GetType().GetMethods(Private)
            .Single(method => method.Name == name && method.GetParameters().Length == args.Length)
            .Invoke(owner, args);
    private static void Expect(bool value, string message)
    {
        if (!value) throw new System.InvalidOperationException(message);
    }

    /// <summary>
    /// This waits the given number of process frames so that deferred UI work and layout can run
    /// before anything is read.
    /// </summary>
    private async System.Threading.Tasks.Task Settle(int frames = 5)
    {
        for (var i = 0; i < frames; i++)
            await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
    }

    /// <summary>
    /// A 0.4 m concrete block at the given grid cell, with the row defaulting to 0.
    /// </summary>
    private static GridPart Block(string id, long x, long y = 0) => new()
    {
        InstanceId = id, CatalogId = "concrete_block", GridX = x, GridY = y,
        WidthMetres = 0.4, HeightMetres = 0.4,
    };

    /// <summary>
    /// The search is recursive and owned is false, so buttons created at runtime without an owner
    /// are found too.
    /// </summary>
    private static System.Collections.Generic.IEnumerable<Button> Buttons(Node root)
        => root.FindChildren("*", "Button", true, false).OfType<Button>();

    public async void Check()
    {
        Finished = false;
        Passed = false;
        BuilderScene? scene = null;
        var previous = GetTree().CurrentScene as Control;
        // The current scene's visibility is saved because it is hidden during the check and
        // restored in finally.
        var visible = previous?.Visible ?? false;
        // The raw private value is kept because SetMenuContext(false) overwrites it, and finally
        // writes it back unchanged.
        var menuField = typeof(AppTheme).GetField("_menuContext",
            BindingFlags.Static | BindingFlags.NonPublic)!;
        var menu = (bool)menuField.GetValue(null)!;
        try
        {
            // Like its message says, the check refuses to run outside headless mode or without
            // RF_DATA_ROOT set.
            Expect(DisplayServer.GetName() == "headless"
                && !string.IsNullOrWhiteSpace(OS.GetEnvironment("RF_DATA_ROOT")),
                "EVA far edits smoke requires headless mode and isolated RF_DATA_ROOT");
            previous?.Hide();
            UiStyleScope.EnterFlight(this);
            AppTheme.SetMenuContext(false);

            // The same centre and radius 5 go to ReachCircle and to every DiscardFarEdits call, so
            // the editor and these checks share one notion of reach.
            var centre = new Vec2D(0.2, 0.2);
            var map = new EvaWorldWorkspace();
            // One piece of flight content is edited, its old place raising the issue.
            var draft = new GridBlueprint
            {
                Name = "EVA far edits fixture",
                Parts = [Block("near", 0), Block("far", 100), Block("far-2", 110)],
            };
            var included = map.IncludeTarget(draft, "craft",
                new GridBlueprint { Name = "Craft", Parts = [Block("old", 5), Block("keep", 5, 2)] },
                FramePose.Identity, true);
            // This is the workspace-level id of the craft's "old" part, which is the id used
            // inside the included draft.
            var oldId = map.WorkspacePartId("craft", "old");
            // Moving that part from GridX 5 to 120 makes it the far craft edit that the fix must
            // put back.
            included = included.With(parts: included.Parts.Select(p =>
                p.InstanceId == oldId ? new GridPart(p) { GridX = 120 } : p).ToArray());
            var reachText = EvaBuildRefusals.Text(EvaBuildRefusal.OutOfReach);
            // A right-pointing basis vector of S(14) length; the view's second axis is this vector
            // rotated by minus 90 degrees, with the origin at the viewport centre.
            var right = new Godot.Vector2(GarleZa.UI.AppTheme.S(14f), 0f);

            var scenePath = Godot.GD.Load<PackedScene>("res://scenes/builder.tscn");
            scene = scenePath.Instantiate<BuilderScene>(PackedScene.GenEditState.Disabled);
            scene.ProcessMode = ProcessModeEnum.Always;
            scene.EmbeddedContext = new BuilderEmbeddedContext
            {
                InitialBlueprint = included,
                Progression = new ProgressionSnapshot(),
                PositionDraft = _ => { },
                CancelDraft = () => { },
                ExternalView = () => new Transform2D(right,
                    right.Rotated(-(float)System.Math.PI / 2f), GarleZa.UI.AppTheme.ViewportSize * 0.5f),
                ReachCircle = () => (centre, 5d),
                BuiltPartIds = () => map.BuiltPartIds,
                ImportGroups = map.ImportGroups,
                MaterialsAtHand = () => MaterialBill.Zero,
                DescribeMaterials = _ => (null, []),
                ValidateDraft = draft =>
                    map.DiscardFarEdits(draft, centre, 5) is { Changed: true }
                            ? reachText : null,
                FarEdits = draft => map.DiscardFarEdits(draft, centre, 5),
            };
            GetTree().Root.AddChild(scene);
            await Settle();
            var builder = scene.Controller;
            // Issues are refreshed directly instead of waiting for the builder to do it on its
            // own.
            Call(builder, "UpdateIssues");
            await Settle(2);
            Expect(Read<string>(builder, "_issuesChipFullText").Length > 0, "Far pieces raised no issue");

            // The range issue is on the chip, and the chip spells it out where it fits.
            var chipLabel = Read<Label>(builder, "_issuesChipText");
            var chip = Read<Button>(builder, "_issuesLabel");
            Godot.GD.Print("EVA_FAR_EDITS_CHIP '", chipLabel.Text,
                "' inline=", Read<bool>(builder, "_issuesChipShowsInline"),
                " room=", Read<float>(builder, "_issuesChipInlineRoom"),
                " chip=", chip.Size, " bar=", chip.GetParent<Control>().GetParent<Control>().Size);
            // An inline spelling of the issue is only required on a wide, non-mobile viewport.
            if (AppTheme.ViewportSize.X >= 1280 && !AppTheme.IsMobile)
            {
                Expect(Read<bool>(builder, "_issuesChipShowsInline") && chipLabel.Text == reachText,
                    "The single issue is not spelled out on a desktop bar");
            }
            // When the text doesn't fit, the chip must still show the count of the single issue.
            Expect(Read<bool>(builder, "_issuesChipShowsInline") || chipLabel.Text.Contains("1", System.StringComparison.Ordinal),
                "A chip that cannot spell the issue lost its count");
            // The chip's grandparent is the bar, and the 0.5 allowance absorbs float rounding.
            Expect(chip.Size.X <= chip.GetParent<Control>().GetParent<Control>().Size.X + 0.5f,
                "The issue chip overflows the bar");

            // Deleting a far piece offers the out-of-range fix on its toast.
            builder.Select(null);
            // The outer array makes the string array arrive as one argument, so Call sees exactly
            // one parameter.
            Call(builder, "DeleteParts", new[] { new[] { "far" } });
            var toastHost = Read<MarginContainer>(builder, "_toastHost");
            Expect(toastHost is not null && Buttons(toastHost).Any(b =>
                b.Text.Contains("OUT-OF-RANGE", System.StringComparison.Ordinal)),
                "The far-delete toast offers no out-of-range fix");

            // Through the list a player reads before they work out which piece is the problem.
            builder.ShowIssuesPopup(Godot.Vector2.Zero);
            await Settle(3);
            // The newest modal is looked for under the scene first and then under the whole root.
            var issueList = scene.FindChildren("*", "", true, false).OfType<UiModal>().LastOrDefault()
                ?? GetTree().Root.FindChildren("*", "", true, false).OfType<UiModal>().LastOrDefault();
            Expect(issueList is not null, "The issues list did not open");
            var listFix = Buttons(issueList!).FirstOrDefault(b =>
                b.Text.Contains("OUT-OF-RANGE", System.StringComparison.Ordinal));
            Expect(listFix is not null, "The issues list has no out-of-range fix: " +
                string.Join(" | ", Buttons(issueList!).Select(b => b.Text)));
            Godot.GD.Print("EVA_FAR_EDITS_FIX ", listFix!.Text, " size=", listFix.Size,
                " visible=", listFix.IsVisibleInTree());
            Expect(listFix.IsVisibleInTree() && listFix.Size.X > 0, "The fix key is not shown");
            // Emitting Pressed simulates a tap without sending any input events.
            listFix.EmitSignal(BaseButton.SignalName.Pressed);
            await Settle(3);

            var after = scene.CaptureEmbeddedDraft();
            Expect(after.ByInstanceId("near") is not null, "The fix deleted a piece in reach");
            // Both new pieces were placed at x 100 and 110, outside the reach used here.
            Expect(after.ByInstanceId("far") is null && after.ByInstanceId("far-2") is null,
                "The fix kept a far new piece");
            var restored = after.ByInstanceId(oldId);
            Expect(restored is { GridX: 5 }, "The far craft edit was not put back");
            Expect(after.ByInstanceId(map.WorkspacePartId("craft", "keep")) is not null,
                "The fix removed craft hardware");
            // Running the repair again on the result must find nothing left to discard.
            Expect(!map.DiscardFarEdits(after, centre, 5).Any, "Pending work is still out of range");
            Call(builder, "UpdateIssues");
            await Settle(2);
            Expect(Read<string>(builder, "_issuesChipFullText").Length == 0,
                "The range issue stayed after the fix");

            Passed = true;
            Godot.GD.Print("EVA_FAR_EDITS_SMOKE passed at ", GarleZa.UI.AppTheme.ViewportSize);
        }
        catch (System.Exception exception)
        {
            // Exceptions raised inside reflected calls are unwrapped so the log shows the real
            // cause.
            Godot.GD.PushError("EVA far edits smoke failed: " + (exception
                is System.Reflection.TargetInvocationException { InnerException: { } inner }
                    ? inner : exception));
        }
        finally
        {
            // Modals are closed over the whole root because the list may be attached outside the
            // builder scene.
            foreach (var modal in GetTree().Root.FindChildren("*", "", true, false).OfType<UiModal>())
                modal.Close();
            scene?.QueueFree();
            UiStyleScope.ExitFlight(this);
            menuField.SetValue(null, menu);
            if (previous is not null) previous.Visible = visible;
            // These frames let the queued free and the modal closes complete before Finished is
            // reported.
            await Settle(2);
            Finished = true;
        }
    }
}
