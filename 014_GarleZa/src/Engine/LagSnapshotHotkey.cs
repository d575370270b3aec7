using Godot;
using Godot.Collections;
using Godot.Bridge;
using GarleZa.Persistence.Lag;

namespace GarleZa.Engine
{
    /// <summary>
    /// The Ctrl+F2 lag snapshot, as a scene node.
    ///
    /// It runs the per frame recorder work in its own _process and the hotkey
    /// in its own _input.
    /// </summary>
    public partial class LagSnapshotHotkey : Node
    {
        private static readonly StringName SnapshotAction = "lag_snapshot";

        /// <inheritdoc />
        public override void _Ready()
        {
            // Keep measuring and keep the hotkey while the tree is paused.
            ProcessMode = ProcessModeEnum.Always;
        }

        /// <inheritdoc />
        public override void _Process(double delta)
        {
            // A failure here would recur every frame. It is reduced to a warning so the node's own
            // frame loop keeps going.
            try
            {
                // The paused state becomes flag bit 1 of the recorded frame.
                LagSnapshotRecorder.Frame(GetTree().Paused);
                LagSnapshotService.Tick();
            }
            catch (System.Exception e)
            {
                GD.PushWarning("Lag snapshot recorder: " + e.Message);
            }
        }

        /// <inheritdoc />
        public override void _Input(InputEvent @event)
        {
            try
            {
                // Echo repeats would write a snapshot every tick while held.
                if (@event is InputEventKey key && key.Echo)
                {
                    return;
                }
                if (!@event.IsActionPressed(SnapshotAction))
                {
                    return;
                }
                // Request refuses while the previous snapshot's five second profile is still open,
                // so a second press in that time only shows a notice.
                LagSnapshotService.Request("hotkey");
            }
            catch (System.Exception e)
            {
                GD.PushWarning("Lag snapshot hotkey: " + e.Message);
            }
        }
    }
}
