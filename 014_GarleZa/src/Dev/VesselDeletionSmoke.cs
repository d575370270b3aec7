/*
 * Runs a headless end-to-end check of vessel deletion against a live flight scene. It opens a dev
 * guest room with one guest, "Pilot", and waits for that guest to launch a craft. It then deletes
 * the guest's craft twice, first from the flight action menu and then from the vessel page,
 * checking the confirmation text, the button layout, that cancel keeps the craft and that confirm
 * removes it. Last, the host deletes its own active craft and must land in the builder. Any failed
 * step throws and leaves Passed false; Finished is set only after cleanup, so callers poll
 * Finished and then read Passed.
 */
using System.Reflection;
using System.Threading.Tasks;
using System.Collections.Generic;
using Godot;
using GarleZa.Engine;
using GarleZa.Core.Rocket;
using GarleZa.Net;
using GarleZa.UI;
using System.Linq;

namespace GarleZa.Dev;

/// <summary>
/// Scratch the full host/guest delete flow, including cancel and confirm.
/// </summary>
public partial class VesselDeletionSmoke : Node
{
    /// <summary>
    /// Reflection reaches the controller's private session field and action-menu method, and the
    /// room's private client list.
    /// </summary>
    private const BindingFlags Private = BindingFlags.Instance | BindingFlags.NonPublic;
    public bool Finished { get; private set; }
    public bool Passed { get; private set; }

    /// <summary>
    /// Walks the tree depth-first, yielding the node before its descendants, so Last picks the
    /// final match in tree order.
    /// </summary>
    static IEnumerable<T> Nodes<T>(Node node) where T : Node
    {
        if (node is T match) yield return match;
        foreach (Node child in node.GetChildren(false))
            foreach (T found in Nodes<T>(child)) yield return found;
    }

    /// <summary>
    /// A failed check throws; Check catches it, pushes the error and leaves Passed false.
    /// </summary>
    static void Expect(bool value, string why)
    {
        if (!value) throw new System.InvalidOperationException(why);
    }

    /// <summary>
    /// Each step awaits one process frame; a count of 0 returns at once.
    /// </summary>
    async Task Frames(int count)
    {
        for (int i = 0; i < count; i++) await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
    }

    /// <summary>
    /// Takes the last visible modal in tree order; if none is visible, Last throws and the run
    /// fails.
    /// </summary>
    UiModal Dialog() =>
        Nodes<UiModal>(GetTree().Root).Last(modal => modal.IsVisibleInTree());

    /// <summary>
    /// Matches a visible, enabled button by its own text or any descendant label's text, then emits
    /// Pressed directly, so no click position is needed.
    /// </summary>
    static void Press(Node parent, string text)
    {
        Button button = Nodes<Button>(parent)
            .Last(b => b.IsVisibleInTree() && !b.Disabled &&
                (b.Text == text || Nodes<Label>(b).Any(label => label.Text == text)));
        button.EmitSignal(BaseButton.SignalName.Pressed);
    }

    public async void Check(FlightScene scene)
    {
        // The method is async void, so callers cannot await it and must poll Finished instead.
        Finished = Passed = false;
        DevGuestRoom room = null;
        try
        {
            // The run refuses to start unless the display server is headless and RF_DATA_ROOT is
            // non-empty.
            Expect(DisplayServer.GetName() == "headless" &&
                !string.IsNullOrEmpty(OS.GetEnvironment("RF_DATA_ROOT")), "Scratch headless only");
            FlightSceneController controller = scene.Controller;
            GameSession host = (GameSession)controller.GetType().GetField(
                "_session", Private).GetValue(controller);
            // The room has a single guest, so index 0 below is "Pilot".
            room = DevGuestRoom.Open(this, host, new[] { "Pilot" });
            Expect(room != null, "Could not create scratch room");
            SessionClient pilot = ((List<SessionClient>)typeof(DevGuestRoom)
                .GetField("_clients", Private).GetValue(room))[0];

            // Polls for up to 1200 frames for the launch, then waits 30 more before the host's
            // world is checked for the craft.
            for (int i = 0; i < 1200 && pilot.LastLaunchedVesselId == null; i++)
                await Frames(1);
            await Frames(30);
            string id = pilot.LastLaunchedVesselId;
            Expect(id != null && host.World.ById(id) != null, "Guest did not launch");

            // Delete the guest's craft twice: first from the flight action menu,
            // then from the vessel page. Each time cancel keeps it, confirm removes it.
            var show = controller.GetType().GetMethod("OpenFlightVesselActionMenu",
                Private);
            // Pass 0 opens the action menu at screen point (100, 100); pass 1 opens the vessel
            // page for "Pilot".
            for (int i = 0; i < 2; i++)
            {
                id = pilot.LastLaunchedVesselId;
                var vessel = host.World.ById(id);
                if (i == 0)
                    show.Invoke(controller, new object[] { vessel,
                        new Vector2(100, 100) });
                else
                    controller.DevOpenVessels("Pilot");
                await Frames(15);
                Press(GetTree().Root, "DELETE");
                await Frames(15);
                UiModal dialog = Dialog();
                // Label texts are joined with spaces, so each phrase is checked across the whole
                // dialog.
                string message = string.Join(" ", Nodes<Label>(dialog).Select(label => label.Text));
                Expect(message.Contains("Pilot is flying this craft"), "Confirmation omitted the active pilot");
                Expect(message.Contains("crew aboard") && message.Contains("builder"),
                    "Confirmation omitted the consequences");
                // Every visible dialog button needs positive width and must lie inside the visible
                // viewport.
                foreach (Button button in Nodes<Button>(dialog).Where(button => button.IsVisibleInTree()))
                {
                    Rect2 rect = button.GetGlobalRect();
                    Rect2 viewport = GetViewport().GetVisibleRect();
                    Expect(rect.Size.X > 0 && viewport.Encloses(rect), "Confirmation button clips outside the viewport");
                }
                Press(dialog, "CANCEL");
                await Frames(20);
                Expect(host.World.ById(id) != null, "Cancel removed the craft");

                // In pass 0 the action menu is reopened before the second DELETE; in pass 1 DELETE
                // is pressed again without reopening anything.
                if (i == 0)
                {
                    show.Invoke(controller, new object[] { vessel,
                        new Vector2(100, 100) });
                    await Frames(15);
                }
                Press(GetTree().Root, "DELETE");
                await Frames(15);
                // The search is scoped to the dialog, so the dialog's DELETE is pressed rather
                // than the page's.
                Press(Dialog(), "DELETE");
                await Frames(45);
                // The craft must be gone from both the host world and the guest's own session
                // world.
                Expect(host.World.ById(id) == null && pilot.Session.World.ById(id) == null,
                    "Confirmed deletion did not reach both worlds");
                Expect(pilot.Session.DeletedFlightBuilderNotice != null,
                    "Pilot without a craft was not sent to the builder");
                // Consuming the notice lets the next pass's non-null check reflect a new deletion.
                pilot.Session.TakeDeletedFlightBuilderNotice();
                controller.DevClosePause();

                // After pass 0 the guest has no craft, so a starter blueprint is launched at
                // "earth" with the same 1200-frame poll and 30-frame settle.
                if (i == 0)
                {
                    var replacement = GarleZa.Core.Rocket.Blueprint
                        .DefaultBlueprints.Starter();
                    pilot.RequestLaunch(replacement, "earth", null);
                    for (int a = 0; a < 1200 && pilot.LastLaunchedVesselId == null; a++)
                        await Frames(1);
                    await Frames(30);
                }
            }

            // The host deletes its own craft and must land in the builder.
            controller.DevOpenVessels(host.World.ActiveVessel.Name);
            await Frames(20);
            Press(GetTree().Root, "DELETE");
            await Frames(15);
            UiModal deletion = Dialog();
            string warning = string.Join(" ", Nodes<Label>(deletion).Select(label => label.Text));
            Expect(warning.Contains("You are on this craft"),
                "Active host craft did not warn before deletion");
            Press(deletion, "DELETE");
            // Polls for up to 900 frames for the scene to switch to BuilderScene.
            for (int a = 0; a < 900 && GetTree().CurrentScene is not BuilderScene; a++)
                await Frames(1);
            await Frames(20);
            Expect(GetTree().CurrentScene is BuilderScene,
                "Host without a craft did not enter the builder");
            Expect(Nodes<Label>(GetTree().Root).Any(label =>
                label.IsVisibleInTree() && label.Text.Contains("VESSEL DELETED")),
                "Builder did not explain the deletion");
            // The pass marker includes the viewport size.
            GD.Print($"VESSEL_DELETION_UI_CASE_PASS {AppTheme.ViewportSize}");
            Passed = true;
        }
        catch (System.Exception ex) { GD.PushError(ex.ToString()); }
        finally
        {
            // Cleanup runs whether the run passed or failed; Finished is set last.
            Bootstrap.Session?.Disconnect();
            Bootstrap.Session = null;
            room?.QueueFree();
            Finished = true;
        }
    }
}
