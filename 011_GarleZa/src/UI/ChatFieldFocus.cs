/*
 * Keeps a chat LineEdit's focus in step with how typing ends. A guard node attached under the
 * field watches pointer presses and the cancel key, and asks ChatFocusRules whether focus should
 * be released. Focus is then kept, released at once, or released in the guard's own single-frame
 * _Process run, which uses a high priority so it comes after lower-priority nodes that frame.
 * Ended is raised once the outcome is settled.
 */
using Godot;
using System.Runtime.CompilerServices;

namespace GarleZa.UI;

public partial class ChatFieldFocus : Node
{
	private const int AfterHotkeyPollPriority = 1000000;
	private Godot.Control[] _composer = System.Array.Empty<Godot.Control>();
	private LineEdit _field;
	private bool _handBack;
	private ChatFocusRules.TypingEnd? _pendingEnd;
	public System.Action<ChatFocusRules.TypingEnd> Ended;

	private static readonly StringName CancelAction = "ui_cancel";

	private const int FocusWaitFrames = 3;

	public static ChatFieldFocus Attach(LineEdit field, params Godot.Control[] composer)
	{
		var guard = new ChatFieldFocus();
		guard._field = field;
		guard._composer = composer;

		// Always lets the guard keep processing and reading input while the tree is paused.
		guard.ProcessMode = Node.ProcessModeEnum.Always;
		guard.ProcessPriority = AfterHotkeyPollPriority;
		guard.SetProcess(false);
		field.AddChild(guard);

		// When editing stops but the field still has focus, release is deferred past the hotkey
		// poll. This is skipped if a hand-back is already pending.
		field.EditingToggled += editing =>
		{

			if (editing || !field.HasFocus() || guard._handBack)
			{

				return;
			}
			guard.HandBackAfterPoll();
		};
		return guard;
	}

	public static void Focus(LineEdit field)
	{
		// Deferred so focus is taken after the current call finishes. Allows up to three extra
		// frames for the field to become visible.
		Callable.From(() => TryFocus(field, FocusWaitFrames)).CallDeferred();
	}

	private static void TryFocus(LineEdit field, int framesLeft)
	{
		if (!GodotObject.IsInstanceValid(field) || !field.IsInsideTree())
		{

			return;
		}
		if (field.IsVisibleInTree())
		{
			field.GrabFocus();
			field.Edit();
			return;
		}
		if (framesLeft <= 0)
		{

			return;
		}
		// Each retry is a one-shot connection that counts down. With 3 it tries on frames 3, 2, 1
		// and 0, then gives up.
		field.GetTree().Connect(SceneTree.SignalName.ProcessFrame, Callable.From(() => TryFocus(field, framesLeft - 1)), (uint)ConnectFlags.OneShot);
	}

	public void End(ChatFocusRules.TypingEnd end)
	{
		if (!ChatFocusRules.ReleasesFocus(end, AppTheme.IsMobile))
		{

			Ended?.Invoke(end);

			if (end == ChatFocusRules.TypingEnd.Sent && !_field.HasFocus())
			{

				Focus(_field);
			}
			return;
		}
		if (!ChatFocusRules.ReleaseWaitsForHotkeyPoll(end))
		{

			_field.ReleaseFocus();
			Ended?.Invoke(end);
			return;
		}
		// Kept so _Process raises Ended only after focus is actually released.
		_pendingEnd = end;
		HandBackAfterPoll();
	}

	private void HandBackAfterPoll()
	{

		_handBack = true;
		SetProcess(true);
	}

	public override void _Process(double delta)
	{

		// Runs once per hand-back, then switches itself off.
		SetProcess(false);

		if (!_handBack)
		{

			return;
		}
		_handBack = false;

		if (GodotObject.IsInstanceValid(_field) && _field.HasFocus())
		{

			_field.ReleaseFocus();
		}
		if (_pendingEnd is not ChatFocusRules.TypingEnd end)
		{

			return;
		}
		_pendingEnd = null;
		Ended?.Invoke(end);
	}

	public override void _Input(InputEvent @event)
	{
		if (!_field.HasFocus() || _handBack)
		{

			return;
		}
		Vector2? press = @event switch
		{
			InputEventMouseButton b when b.Pressed && ChatFocusRules.IsPressButton((long)b.ButtonIndex) => b.Position,
			InputEventScreenTouch t when t.Pressed => t.Position,
			_ => null
		};
		if (press is Vector2 point)
		{

			// Presses on the field or a visible, topmost composer control keep focus.
			if (ChatFocusRules.ReleasesOnPointerPress(true, OnComposer(point)))
			{

				End(ChatFocusRules.TypingEnd.PointerElsewhere);
			}
			return;
		}
		if (@event is InputEventKey && @event.IsActionPressed(CancelAction))
		{

			// Marked handled so the cancel key isn't also processed by other nodes.
			GetViewport().SetInputAsHandled();
			End(ChatFocusRules.TypingEnd.Escape);
		}
	}

	private bool OnComposer(Vector2 point)
	{

		if (Hits(_field, point))
		{
			return true;
		}

		foreach (var c in _composer)
		{

			if (c is not null && GodotObject.IsInstanceValid(c) && c.IsVisibleInTree() && Hits(c, point))
			{
				return true;
			}
		}
		return false;
	}

	private static bool Hits(Godot.Control control, Vector2 point)
	{
		// A point inside the rect still misses when another control covers it there.
		return control.GetGlobalRect().HasPoint(point) && TouchOcclusion.IsTopmostAt(control, point);
	}
}
