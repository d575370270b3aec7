/*
 * Runs a smoke check of the flight HUD's joint-rotation row. It reads private controller fields
 * through reflection, sends synthetic touch, mouse and keyboard input, and asserts axis values and
 * layout rectangles. Check must receive the loaded FlightScene. It stops the scene's own
 * processing and calls the controller's Process(0) after each state change, waiting a few frames
 * wherever layout must settle. Any failed assertion throws and the catch logs it, so Passed
 * becomes true only when every step succeeds. Finished is set in every case, so a caller can poll
 * it and then read Passed.
 */
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using Godot;
using GarleZa.Core.Sim;
using GarleZa.Engine;
using GarleZa.UI;

namespace GarleZa.Dev;

/// Automates the real Flight touch controls through Godot's screen-touch events.
public partial class JointControlsSmoke : Node
{
    /// <summary>
    /// A caller polls Finished and only then reads Passed; Passed stays false after any thrown
    /// failure.
    /// </summary>
    public bool Finished { get; private set; }
    public bool Passed { get; private set; }

    /// The flight controller keeps its subsystems private; reflection lets the gate observe
    /// the complete UI without becoming part of the shipped API.
    private static T Read<T>(object owner, string field) =>
        (T)owner.GetType()
            .GetField(field, BindingFlags.Instance | BindingFlags.NonPublic)!
            .GetValue(owner)!;

    /// <summary>
    /// Recursive pre-order walk that yields every node below the given one, excluding the node
    /// itself.
    /// </summary>
    private static IEnumerable<Node> Descendants(Node node) =>
        node.GetChildren().SelectMany(child => (IEnumerable<Node>)[child, .. Descendants(child)]);

    /// <summary>
    /// The message ends up in the error pushed by Check's catch block, so it names the failing
    /// rule.
    /// </summary>
    private static void Expect(bool value, string why)
    {
        if (!value) throw new System.InvalidOperationException(why);
    }

    /// <summary>
    /// Waits five process frames so visibility and container layout changes show up in
    /// GetGlobalRect before rectangles are compared.
    /// </summary>
    private async Task Frames()
    {
        for (var i = 0; i < 5; i++) await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
    }

    /// <summary>
    /// Sends the event straight to the button's only TouchHoldHandler at the button's centre.
    /// Single throws if there are zero or several handlers. Distinct finger indices let several
    /// holds overlap.
    /// </summary>
    private static void Touch(Button button, int finger, bool down) =>
        button.GetChildren().OfType<TouchHoldHandler>().Single()._Input(new InputEventScreenTouch
        { Index = finger, Pressed = down, Position = button.GetGlobalRect().GetCenter() });

    // The keyboard path: the joint keys drive the joint as the arrows do (right minus left), stay
    // off the hull, and leave the joint row where it is.
    private static void CheckKeyboard(FlightScene flight, FlightControlsController c, Vessel vessel, Control row)
    {
        // ReadJointRotationInput is private, so it is invoked through reflection to get the
        // keyboard-derived joint axis.
        var read = flight.Controller.GetType()
            .GetMethod("ReadJointRotationInput", BindingFlags.Instance | BindingFlags.NonPublic)!;
        double Axis() => (double)read.Invoke(flight.Controller, null)!;
        Expect(vessel.State.ActiveJointId != null, "Keyboard check needs a selected joint");
        var rect = row.GetGlobalRect();
        Input.ActionPress("joint_right");
        // With only joint_right held, the joint axis must be 1 while the hull's rotation buttons
        // stay at 0.
        Expect(Axis() == 1 && c.RotationButtonAxis() == 0, "Joint right key does not drive the joint");
        Input.ActionRelease("joint_right");
        Input.ActionPress("joint_left");
        Expect(Axis() == -1, "Joint left key has wrong sign");
        Input.ActionRelease("joint_left");
        // Both keys are now released, so the axis must return to 0.
        Expect(Axis() == 0, "Joint key release sticks");
        // The rectangle was captured before any key press, so any shift caused by key handling
        // fails here.
        Expect(row.GetGlobalRect() == rect, "Joint keys moved the joint row");
    }

    public async void Check(Node scene)
    {
        // Reset both flags so a repeated run does not report a stale result.
        Finished = Passed = false;
        try
        {
            var flight = (FlightScene)scene;
            flight.SetProcess(false); // Drive one deterministic UI tick.
            var controls = Descendants(scene).OfType<FlightControls>().Single();
            var c = controls.Controller;
            var sim = Read<Simulator>(c, "_sim");
            var vessel = sim.State.ActiveVessel;
            var joint = vessel.State.ActiveJointId!;
            // The scene is expected to arrive with a joint selected and RCS on. RCS is then
            // switched off for the first layout checks and switched back on near the end.
            Expect(vessel.State.RcsEnabled, "Selecting a joint switched RCS off");
            vessel.State.RcsEnabled = false;
            var row = Read<Control>(c, "_jointRow");
            var left = Read<Button>(c, "_jointLeft");
            var right = Read<Button>(c, "_jointRight");
            bool desktop = AppTheme.UseDesktopFlightHud;
            // The desktop and touch HUDs keep their boolean buttons in differently named fields.
            string[] normal = desktop
                ? ["_desktopIgnition", "_desktopRcs", "_desktopSas"]
                : ["_engineButton", "_rcsButton", "_stagingButton"];
            // Boolean controls can advertise an action while input is locked;
            // the new visible row must never hide or move that existing UI.
            vessel.State.ActiveJointId = null;
            // The joint is cleared first so the baseline rectangles are taken without the joint
            // row. Only visible buttons are recorded and compared.
            c.Process(0d);
            await Frames();
            var before = normal.Select(f => Read<Control>(c, f))
                .Where(b => b.IsVisibleInTree()).ToDictionary(b => b, b => b.GetGlobalRect());
            vessel.State.ActiveJointId = joint;
            c.Process(0d);
            await Frames();
            Expect(row.IsVisibleInTree(), "Joint row absent");
            foreach (var (button, rect) in before)
            {
                Expect(button.IsVisibleInTree(), "Joint selection hid " + button.Name);
                Expect(button.GetGlobalRect() == rect, "Joint selection moved " + button.Name);
            }
            var baseControl = Read<Control>(c, desktop ? "_desktopCluster" : "_rotationCluster");
            // Godot's Y axis grows downward, so the row's bottom edge must sit at or above the top
            // of the base cluster.
            var rowBottom = row.GetGlobalRect().End.Y;
            Expect(rowBottom <= baseControl.GetGlobalRect().Position.Y,
                "Joint row overlaps normal flight controls");
            Expect(row.GetGlobalRect().Position.X >= 0 &&
                   row.GetGlobalRect().End.X <= AppTheme.ViewportSize.X,
                "Joint row leaves viewport");
            // Separate fingers must continue the normal rotation action while the
            // joint row is visible.
            Touch(left, 4, true);
            // Holding the left arrow must give a joint axis of -1 while hull rotation stays at 0.
            Expect(c.JointButtonAxis() == -1 && c.RotationButtonAxis() == 0,
                "Joint hold steers hull");
            if (!desktop)
            {
                var rotateRight = Read<Button>(c, "_rotateRight");
                // On the touch HUD a second finger on rotate-right must add rotation 1 without
                // disturbing the joint's -1.
                Touch(rotateRight, 5, true);
                Expect(c.JointButtonAxis() == -1 && c.RotationButtonAxis() == 1,
                    "Concurrent touch lost an axis");
                Touch(rotateRight, 5, false);
            }
            Touch(left, 4, false);
            Expect(c.JointButtonAxis() == 0, "Joint release sticks");
            Touch(right, 6, true);
            Expect(c.JointButtonAxis() == 1, "Right arrow has wrong sign");
            // Locking while finger 6 still holds right must zero the axis and disable the button
            // after one Process call.
            c.ControlsLocked = true;
            c.Process(0d);
            Expect(c.JointButtonAxis() == 0 && right.Disabled, "Lockout permits joint motion");
            Touch(right, 6, false);
            c.ControlsLocked = false;
            c.Process(0d);
            // A hold in progress must be dropped when the joint is deselected. Releasing while the
            // row is hidden and then reselecting must leave the axis at 0.
            Touch(right, 7, true);
            vessel.State.ActiveJointId = null;
            c.Process(0d);
            Expect(!row.Visible && c.JointButtonAxis() == 0,
                "Deselection keeps joint input");
            Touch(right, 7, false);
            vessel.State.ActiveJointId = joint;
            c.Process(0d);
            Expect(c.JointButtonAxis() == 0, "Reselection revives held input");
            // RCS is turned back on to check that the joint row and the RCS pad can coexist.
            vessel.State.RcsEnabled = true;
            c.Process(0d);
            await Frames();
            Expect(vessel.State.RcsEnabled, "Joint controls disabled RCS");
            if (!desktop)
            {
                var pad = Read<Control>(c, "_rcsCluster");
                Expect(pad.IsVisibleInTree(), "Joint selection hid the RCS pad");
                Expect(row.GetGlobalRect().End.Y <= pad.GetGlobalRect().Position.Y,
                    "Joint row overlaps expanded RCS pad");
                var yawRight = Read<Button>(c, "_rcsYawRight");
                Touch(left, 8, true);
                Touch(yawRight, 9, true);
                // Joint hold -1 and RCS yaw-right, read as the first component of RcsButtonAxes,
                // must both register at once.
                Expect(c.JointButtonAxis() == -1 && c.RcsButtonAxes().Item1 == 1,
                    "Concurrent joint/RCS touches interfere");
                Touch(left, 8, false);
                Touch(yawRight, 9, false);
            }
            // Mouse is the level-dev fallback: mouse-down and mouse-up are
            // equivalent to the same hold machine used by touch and keyboard.
            var handler = right.GetChildren().OfType<TouchHoldHandler>().Single();
            // A left mouse press and release go through the same handler as touch and must drive
            // the axis to 1 and then 0.
            handler._Input(
                new InputEventMouseButton { ButtonIndex = MouseButton.Left, Pressed = true, Position = right.GetGlobalRect().GetCenter() });
            Expect(c.JointButtonAxis() == 1, "Mouse hold does not drive joint");
            handler._Input(
                new InputEventMouseButton { ButtonIndex = MouseButton.Left, Pressed = false, Position = right.GetGlobalRect().GetCenter() });
            Expect(c.JointButtonAxis() == 0, "Mouse release sticks");
            CheckKeyboard(flight, c, vessel, row);
            // Logs the viewport size and both rectangles so layouts can be compared across screen
            // sizes.
            GD.Print($"JOINT_CONTROLS_LAYOUT {AppTheme.ViewportSize} row={row.GetGlobalRect()} base={baseControl.GetGlobalRect()}");
            // Reached only when no Expect threw.
            Passed = true;
        }
        catch (System.Exception ex) { GD.PushError(ex.ToString()); }
        finally { Finished = true; }
    }
}
