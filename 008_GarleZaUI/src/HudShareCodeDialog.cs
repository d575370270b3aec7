/*
 * Builds a modal where a player pastes a shared layout code, previews what it holds and hands the
 * decoded layout to the caller only when they confirm. The field's TextChanged handler is the one
 * place that decodes. It writes the captured decoded variable that the use button later reads. A
 * failed decode shows the codec's error as the modal status and leaves the button disabled.
 */
using Godot;
using GarleZa.Core.Hud;
using GarleZa.Persistence;
using System;

namespace GarleZa.UI;

/// <summary>
/// Paste a window layout that somebody shared.
///
/// The code is decoded the moment it arrives, so the player sees what it contains before they
/// decide — and a bad paste never reaches the screen.
/// </summary>
public static class HudShareCodeDialog
{
	public static UiModal OpenPaste(Node host, bool touch, Action<HudLayout> apply)
	{
		var modal = UiModal.Open(host, Loc.T("PASTE HUD CODE"), 520f);
		modal.Content.AddChild(UiKit.BodyLabel(
			Loc.F("Paste a code that starts with {0}. Check what it holds, then use it. Your own windows are kept.",
				"RFHUD1:"),
			13, AppTheme.TextSecondary));

		var field = new LineEdit
		{
			Name = "CodeField",
			PlaceholderText = "RFHUD1:",
			SizeFlagsHorizontal = Control.SizeFlags.ExpandFill,
			MaxLength = 64 * 1024,
			SelectAllOnFocus = true,
		};
		UiKit.ApplyLineEdit(field, new Vector2(0f, 44f), 13, monospace: true);
		modal.Content.AddChild(field);

		var paste = UiKit.OutlinedButton(Loc.T("PASTE FROM CLIPBOARD"), () =>
		{
			field.Text = DisplayServer.ClipboardGet().Trim();
			// Assigning Text from code does not raise TextChanged in Godot, so the signal is
			// emitted by hand to run the same decode path as typing.
			field.EmitSignal(LineEdit.SignalName.TextChanged, field.Text);
		}, LucideIcons.ClipboardPaste);
		paste.SizeFlagsHorizontal = Control.SizeFlags.ShrinkBegin;
		modal.Content.AddChild(paste);

		var preview = new VBoxContainer { Name = "Preview" };
		preview.AddThemeConstantOverride("separation", Mathf.RoundToInt(AppTheme.S(4f)));
		modal.Content.AddChild(preview);

		Core.Hud.HudLayout decoded = null;
		modal.AddAction(Loc.T("CANCEL"), modal.Close);
		var use = modal.AddAction(Loc.T("USE THIS HUD"), () =>
		{
			if (decoded == null)
				return;
			apply(decoded);
			modal.Close();
		}, primary: true);
		use.Disabled = true;

		field.TextChanged += text =>
		{
			Clear(preview);
			decoded = string.IsNullOrWhiteSpace(text)
				? null
				: HudLayoutCodec.TryDecodeShareCode(text, touch, out var error) ?? Reject(modal, error);

			use.Disabled = decoded == null;
			if (decoded == null)
				return;

			modal.SetStatus("", true);
			preview.AddChild(UiKit.SectionLabel(Loc.T("THIS CODE HOLDS")));
			var facts = HudLayoutSummary.Describe(decoded);
			preview.AddChild(UiKit.FactsGrid(facts.ToArray()));
		};

		// Deferred so focus is grabbed once the modal is in the tree; the validity check covers a
		// modal closed before then.
		Callable.From(() =>
		{
			if (GodotObject.IsInstanceValid(field))
				field.GrabFocus();
		}).CallDeferred();
		return modal;
	}

	private static Core.Hud.HudLayout Reject(UiModal modal, string error)
	{
		modal.SetStatus(Loc.T(error), true);
		return null;
	}

	private static void Clear(Node host)
	{
		// Walks backwards so removing a child never shifts the index of one still to visit;
		// RemoveChild detaches it at once, before QueueFree frees it later.
		for (int i = host.GetChildCount() - 1; i >= 0; i--)
		{
			Node child = host.GetChild(i);
			host.RemoveChild(child);
			child.QueueFree();
		}
	}
}
