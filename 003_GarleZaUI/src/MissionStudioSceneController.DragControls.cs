using Godot;
using GarleZa.Core;
using GarleZa.Core.Scripting;

namespace GarleZa.UI;

internal sealed partial class MissionStudioSceneController
{
    private readonly partial record struct DraftProblem;

    /// <summary>
    /// Create is a factory rather than a block, so each use builds its own block.
    /// </summary>
    private readonly record struct LibraryEntry(string Label, Func<DraftBlock> Create,
        ProgramBlockKind Kind, string Description, string? Category = null);

    // A thing an expression block can take as its value, with the structure to
    // build it.
    private readonly record struct ConditionSource(string Label,
        ProgramExpressionKind Kind, ProgramType Type,
        string? Name = null, ProgramSensorKind Sensor = ProgramSensorKind.AltitudeAgl)
    {
        public ProgramExpression Build(string id)
        {
            if (Kind == ProgramExpressionKind.Sensor)
            {
                // A standing sensor so a conditional or loop can watch a
                // value that changes over the flight, instead of
                // shouting its whole reading in as a literal.
                if (ProgramSensorTypes.IsPartSensor(Sensor))
                    return ProgramExpression.PartSensorValue(id, Sensor, Name ?? "");
                return ProgramExpression.SensorValue(id, Sensor, Name);
            }
            // A named value with no name falls back to "value".
            return ProgramExpression.Named(id, Kind, Name ?? "value", Type);
        }
    }

    // A drag source that follows the cursor, so the block being dragged looks
    // like the same block under the cursor rather than a rectangle of text.
    private sealed partial class ProgramDragHandle : Button
    {
        public string PreviewText = Loc.T("Block");
        public UiColor PreviewTint = AppTheme.Accent;
        public ProgramBlockShape PreviewShape = ProgramBlockShape.Command;
        public Func<Variant>? DragData;
        public System.Action? DragEnded;

        public override Variant _GetDragData(Godot.Vector2 atPosition)
        {
            // With no DragData nothing is returned, so no drag starts and no preview is built.
            if (DragData is null) return default;

            // A real block with its own shape, not a flat card with a border:
            // what is lifted should look lifted.
            var preview = new ProgramBlockSurface
            {
                Tint = PreviewTint,
                Shape = PreviewShape,
                TabInsideRect = true,
                CustomMinimumSize = ProgramBlockSurface.PreviewSize(
                    PreviewShape,
                    PreviewShape == ProgramBlockShape.Flow ? 210f : 180f)
            };
            AddProgramBlockMargins(preview, 10f, 0f);
            var label = ProgramKeywordLabel(PreviewText, 12,
                ProgramBlockPalette.TextOn(PreviewTint));
            label.SizeFlagsVertical = Control.SizeFlags.ShrinkBegin;
            label.CustomMinimumSize = AppTheme.Size(0f, ExpressionControlHeight);
            label.VerticalAlignment = VerticalAlignment.Center;
            preview.AddChild(label);

            // Put the grab point under the finger.
            preview.Position = new Godot.Vector2(
                -AppTheme.S(24f),
                -AppTheme.S(18f));
            SetDragPreview(preview);
            return DragData();
        }

        // The end of the drag is what takes the lift off the block it came from.
        public override void _Notification(int what)
        {
            // Only a handle that can start a drag reports a drag's end.
            if ((long)what == NotificationDragEnd && DragData is not null)
                DragEnded?.Invoke();
        }
    }

    // A place inside a block that a value or a condition can be dropped into.
    // It is its own control so the drop can be refused, which tells the player
    // the block will not take it.
    private sealed partial class ProgramDropSocket : Button
    {
        public Func<Variant, bool>? CanDrop;
        public System.Action<Variant>? Drop;
        private bool _dropHover;
        private UiStyleBox? _highlight;

        public override bool _CanDropData(Godot.Vector2 atPosition, Variant data)
        {
            // A socket with no CanDrop refuses everything.
            bool accept = CanDrop?.Invoke(data) == true;
            SetDropHover(accept);
            return accept;
        }

        public override void _DropData(Godot.Vector2 atPosition, Variant data)
        {
            // The highlight is cleared before Drop runs, so it is gone whatever the handler does.
            SetDropHover(false);
            Drop?.Invoke(data);
        }

        public override void _Notification(int what)
        {
            // _CanDropData is not called again once the cursor leaves or the drag ends elsewhere,
            // so the highlight is cleared here.
            if ((long)what == NotificationDragEnd
                || (long)what == NotificationMouseExit)
                SetDropHover(false);
        }

        public override void _Draw()
        {
            if (!_dropHover) return;
            // The style box is built on the first highlighted draw and then reused.
            _highlight ??= SocketBox(ProgramReporterSurface.DropHighlight);
            DrawStyleBox(_highlight, new Godot.Rect2(Godot.Vector2.Zero, Size));
        }

        private void SetDropHover(bool hover)
        {
            // _CanDropData runs on every hover poll, so redraw only when the state actually flips.
            if (hover == _dropHover) return;
            _dropHover = hover;
            QueueRedraw();
        }
    }

    // A card that takes dropped blocks at a position, reporting where an
    // acceptable drag hovers over it.
    private sealed partial class ProgramDropCard : ProgramBlockSurface
    {
        public Func<Variant, bool>? CanDrop;
        public System.Action<Godot.Vector2, Variant>? Hover;
        public System.Action<Godot.Vector2, Variant>? Drop;
        public float IdleHeight;
        public bool ShowWhenIdle;

        // A drag this card will not take clears its highlight when it starts,
        // and the end of every drag does the same.
        public override void _Notification(int what)
        {
            base._Notification(what);
            if ((long)what == NotificationDragBegin)
            {
                // This reads the data of the drag that has just begun.
                var data = GetViewport().GuiGetDragData();
                if (CanDrop?.Invoke(data) != true) SetMagnetic(false);
            }
            else if ((long)what == NotificationDragEnd) SetMagnetic(false);
        }

        public void SetMagnetic(bool active)
        {
            Selected = active;
            // Transparent rather than hidden, so an idle card keeps its place in the layout and
            // can still take a drop.
            SelfModulate = active || ShowWhenIdle
                ? Godot.Colors.White : Godot.Colors.Transparent;
            QueueRedraw();
        }

        public override bool _CanDropData(Godot.Vector2 atPosition, Variant data)
        {
            // Hover is reported only for data this card would take.
            if (CanDrop?.Invoke(data) != true) return false;
            Hover?.Invoke(atPosition, data);
            return true;
        }

        public override void _DropData(Godot.Vector2 atPosition, Variant data)
            => Drop?.Invoke(atPosition, data);
    }
}
