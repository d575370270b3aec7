using System;
using System.Collections.Generic;
using Godot;
using GarleZa.Core.Hud;
using GarleZa.Core.Sim.Readout;
using GarleZa.Engine;
using GarleZa.Engine.Audio;

namespace GarleZa.UI;

/// <summary>
/// The flight-readout editor. It owns the six right-column lists, so the pilot can keep exactly the
/// readings they want and reorder them. Each situation carries its own list, and switching between
/// them is free. One of them is marked live: that is the situation the craft is in right now, where
/// the rows you keep adjusting here are on the flight screen.
/// </summary>
public static class ReadoutSettingsDialog
{
	private const float Width = 760f;
	private const float PreviewWidth = 220f;
	private const float PreviewHeightPortrait = 210f;
	private const float RowKeySize = 36f;

	/// <summary>
	/// Opens on top of whatever launched it. The preview in the corner shows the chosen situation,
	/// so the editor does not hand off to a second panel. Returns the modal, or null when settings
	/// are unavailable.
	/// </summary>
	public static UiModal Open(Node parent, FlightSituation? startAt = null)
	{
		var bs = Bootstrap.Instance;
		// Settings live on the bootstrap, so without it there is nothing to edit and callers get
		// null instead of a modal.
		return bs == null ? null : new Editor(bs, parent, startAt).Modal;
	}

	/// <summary>
	/// Single-line picker for touch readout text backdrop.
	/// </summary>
	public static UiChoiceRow TouchBackdropChoice(HudLayout layout, Action save)
	{
		var row = UiKit.ChoiceRow(
			Loc.T("Top readout background"),
			new[] { Loc.T("Standard"), Loc.T("Soft"), Loc.T("Off") },
			layout.TouchReadoutBackdrop,
			mode =>
			{
				layout.TouchReadoutBackdrop = mode;
				save();
			},
			new[]
			{
				Loc.T("A readable glass background behind the top flight readings."),
				Loc.T("A lighter glass background behind the top flight readings."),
				Loc.T("Outlined text with no background behind the top flight readings."),
			});
		row.Name = "TopReadoutBackdrop";
		return (UiChoiceRow)row;
	}

	private sealed class Editor
	{
		public readonly UiModal Modal;
		private readonly Bootstrap _bs;
		private readonly ReadoutLayout _layout;
		private readonly TelemetryPanel _preview;
		private readonly ScrollContainer _previewScroll;
		private readonly VBoxContainer _tabHost;
		private readonly VBoxContainer _showHost;
		private readonly VBoxContainer _rowsHost;
		private readonly MarginContainer _rowsSlide;
		private readonly FlightSituation? _live;
		private FlightSituation _situation;

		private bool TouchHud => !AppTheme.UseDesktopFlightHud;

		public Editor(Bootstrap bs, Node parent, FlightSituation? live)
		{
			_bs = bs;
			_layout = bs.Settings.Readout;
			_live = live;
			// With no live situation the editor starts on Space, and no tab is marked as the
			// craft's current one.
			_situation = live ?? FlightSituation.Space;

			Modal = UiModal.Open(parent, Loc.T("FLIGHT READOUT"), Width);
			Modal.DisableContentScroll();
			Modal.HideHeaderRule();
			if (AppTheme.IsMobile && !AppTheme.IsPortrait)
				Modal.UseCompactHeaderSpacing();
			_tabHost = new VBoxContainer();
			Modal.Content.AddChild(_tabHost);
			var body = new ReadoutSettingsBody
			{
				SizeFlagsVertical = Control.SizeFlags.ExpandFill,
				SizeFlagsHorizontal = Control.SizeFlags.ExpandFill,
			};
			body.AddThemeConstantOverride("separation", Mathf.RoundToInt(AppTheme.S(12)));
			Modal.Content.AddChild(body);

			var previewCard = new PanelContainer();
			previewCard.AddUiStyleboxOverride("panel", UiKit.RoundBox(
				AppTheme.DimBackdrop, AppTheme.DimBackdrop, 0, 12f, 8,
				default(UiColor?), 0f, 2f));
			_previewScroll = new DragScroll
			{
				HorizontalScrollMode = ScrollContainer.ScrollMode.ShowNever,
				SizeFlagsVertical = Control.SizeFlags.ExpandFill,
			};
			_preview = new TelemetryPanel
			{
				Layout = _layout,
				DeckStyle = true,
				ProcessMode = Node.ProcessModeEnum.Always,
				SizeFlagsHorizontal = Control.SizeFlags.ExpandFill,
			};
			_previewScroll.AddChild(_preview);
			var previewCol = new VBoxContainer();
			previewCol.AddChild(UiKit.SectionLabel(Loc.T("PREVIEW (EXAMPLE VALUES)"), true));
			previewCol.AddChild(_previewScroll);
			previewCard.AddChild(previewCol);
			body.AddChild(previewCard);
			var rightScroll = new DragScroll
			{
				HorizontalScrollMode = ScrollContainer.ScrollMode.Disabled,
				SizeFlagsHorizontal = Control.SizeFlags.ExpandFill,
				SizeFlagsVertical = Control.SizeFlags.ExpandFill,
			};
			var right = new VBoxContainer { SizeFlagsHorizontal = Control.SizeFlags.ExpandFill };
			right.AddThemeConstantOverride("separation", Mathf.RoundToInt(AppTheme.S(8)));
			rightScroll.AddChild(right);
			body.AddChild(rightScroll);
			ScrollEdgeFade.Attach(rightScroll, right);

			right.AddChild(UiKit.SectionLabel(Loc.T("ALL SITUATIONS")));
			_showHost = new VBoxContainer();
			right.AddChild(_showHost);

			_rowsHost = new VBoxContainer { SizeFlagsHorizontal = Control.SizeFlags.ExpandFill };
			_rowsHost.AddThemeConstantOverride("separation", Mathf.RoundToInt(AppTheme.S(4)));
			_rowsSlide = new MarginContainer { SizeFlagsHorizontal = Control.SizeFlags.ExpandFill };
			_rowsSlide.AddChild(_rowsHost);
			right.AddChild(_rowsSlide);
			// In portrait the preview is a fixed-height strip above the lists; otherwise it is a
			// fixed-width column beside them. The zero on the other axis leaves that axis to the
			// container.
			body.Relayout = () => previewCard.CustomMinimumSize = AppTheme.IsPortrait
				? new Vector2(0f, AppTheme.S(PreviewHeightPortrait))
				: new Vector2(AppTheme.S(PreviewWidth), 0f);
			body.Relayout();

			Modal.AddAction(Loc.T("RESET EVERYTHING"), ConfirmReset, primary: false);
			Modal.AddAction(Loc.T("DONE"), () =>
			{
				UiAudio.Instance?.PlayClack();
				Modal.Close();
			}, primary: true);
			// Each edit already saves through Changed; this saves once more on close, however the
			// modal is dismissed.
			Modal.Closed += _bs.SaveSettings;
			BuildTabs();
			BuildSwitches();
			BuildRows();
		}

		private void Changed() => _bs.SaveSettings();

		private void ConfirmReset() =>
			UiModal.Confirm(Modal.GetParent(), Loc.T("RESET READOUT"),
				Loc.T("Reset every situation's rows and readout options to their defaults?"),
				Loc.T("RESET"), () =>
				{
					_layout.ResetAll();
					if (TouchHud)
						_bs.Settings.Hud.Touch.TouchReadoutBackdrop = 0;
					Changed();
					// The selected situation does not change on reset, so the tabs are left as
					// they are.
					BuildSwitches();
					BuildRows();
				}, destructive: true);

		/// <summary>Which situation the rows below belong to. Picking one redraws both halves of the page.</summary>
		private void BuildTabs()
		{
			Clear(_tabHost);
			var names = new string[ReadoutCatalog.Situations.Count];
			var selected = 0;
			for (var i = 0; i < names.Length; i++)
			{
				names[i] = Loc.T(ReadoutCatalog.SituationName(ReadoutCatalog.Situations[i])).ToUpperInvariant();
				if (ReadoutCatalog.Situations[i] == _situation) selected = i;
			}
			var tabs = UiKit.TabRow(names, selected, i =>
			{
				// This is the index captured when the tabs were last built, which the slide
				// direction is compared against.
				var previous = selected;
				_situation = ReadoutCatalog.Situations[i];
				BuildTabs();
				// Rebuilding replaces the whole block; slide it across in the direction the tab moved.
				var slide = PageSlide.Capture(_rowsSlide, i > previous ? 1 : -1);
				BuildRows();
				slide?.Into(_rowsSlide);
			});
			tabs.Name = "SituationTabs";
			_tabHost.AddChild(tabs);
		}

		/// <summary>The switches that are not about rows. They are part of readout settings.</summary>
		private void BuildSwitches()
		{
			Clear(_showHost);
			var show = UiKit.ToggleRow(Loc.T("Show the readout"), _layout.Enabled, v =>
			{
				_layout.Enabled = v;
				Changed();
			});
			show.Name = "ShowReadoutToggle";
			_showHost.AddChild(show);

			var colors = UiKit.ToggleRow(Loc.T("Warning colors"), _layout.ValueColors, v =>
			{
				_layout.ValueColors = v;
				Changed();
			});
			colors.Name = "WarningColorsToggle";
			colors.TooltipText = Loc.T("Tint a value that needs attention, such as low power or a low frame rate.");
			_showHost.AddChild(colors);
			if (TouchHud)
			{
				_showHost.AddChild(TouchBackdropChoice(_bs.Settings.Hud.Touch, Changed));
			}
		}

		/// <summary>The rows for the chosen situation: current, in order, then everything that can be added.</summary>
		private void BuildRows()
		{
			Clear(_rowsHost);
			// Example numbers for this situation, so the preview shows what the rows will look like.
			var sample = ReadoutPreviewSamples.For(_situation);
			_preview.PreviewSample = sample;
			// Each situation has its own sample, so the preview starts again from the top instead
			// of keeping the old scroll offset.
			_previewScroll.ScrollVertical = 0;
			// Edits are made on this local list and written back through SetRows, then every row
			// is rebuilt from the layout.
			var shown = new List<ReadoutStat>(_layout.RowsFor(_situation, TouchHud));
			var shownTitle = Loc.T(ReadoutCatalog.SituationName(_situation)).ToUpperInvariant();
			_rowsHost.AddChild(UiKit.Spacer(4));
			_rowsHost.AddChild(UiKit.DimRule());
			// 12 is the row cap, and it must match the full check below. For example, 3 rows reads
			// "3 OF 12".
			_rowsHost.AddChild(UiKit.SectionLabel(Loc.F("{0}: SHOWN ({1} OF {2})", shownTitle, shown.Count, 12)));
			_rowsHost.AddChild(UiKit.BodyLabel(_situation == _live
				? Loc.F("{0} Your craft is here right now.", Loc.T(ReadoutCatalog.SituationHint(_situation)))
				: Loc.T(ReadoutCatalog.SituationHint(_situation)), 11, AppTheme.TextDim));
			if (shown.Count == 0)
				_rowsHost.AddChild(UiKit.BodyLabel(
					Loc.T("Nothing is shown in this situation. Add a row from the lists below."),
					13, AppTheme.TextSecondary));
			for (var i = 0; i < shown.Count; i++)
				_rowsHost.AddChild(ShownRow(shown, i, sample));

			var actions = new HFlowContainer();
			actions.AddThemeConstantOverride("h_separation", Mathf.RoundToInt(AppTheme.S(8)));
			actions.AddThemeConstantOverride("v_separation", Mathf.RoundToInt(AppTheme.S(4)));
			var copy = UiKit.OutlinedButton(Loc.T("USE IN EVERY SITUATION"), () =>
				UiModal.Confirm(Modal.GetParent(), Loc.T("USE EVERYWHERE"),
					Loc.T("Replace the rows in the other five situations with this list?"),
					Loc.T("REPLACE"), () =>
					{
						// The loop includes the current situation, which is written with the same
						// list.
						foreach (var other in ReadoutCatalog.Situations)
							_layout.SetRows(other, shown);
						Changed();
						BuildRows();
					}), LucideIcons.Copy);
			actions.AddChild(copy);
			var reset = UiKit.OutlinedButton(Loc.T("RESET THIS LIST"), () =>
			{
				_layout.ResetRows(_situation);
				Changed();
				BuildRows();
			}, LucideIcons.RotateCcw);
			// Only a situation whose list differs from its default can be reset.
			reset.Disabled = !_layout.IsCustom(_situation);
			reset.TooltipText = Loc.T("Put this situation's rows back to the default.");
			actions.AddChild(reset);
			_rowsHost.AddChild(actions);

			// Once 12 rows are shown, every add button below is disabled.
			var full = shown.Count >= 12;
			if (full)
				_rowsHost.AddChild(UiKit.BodyLabel(Loc.T("This list is full. Remove a row to add another."), 11, AppTheme.Warning));

			ReadoutStatGroup? group = null;
			foreach (var def in ReadoutCatalog.All)
			{
				// Stats already shown are left out of the add lists. A group with nothing left to
				// add gets no header.
				if (shown.Contains(def.Stat)) continue;
				// A header is written whenever the group changes from the previous entry. The
				// catalog's order therefore decides the sections, and a group split apart in it
				// gets two headers.
				if (group != def.Group)
				{
					group = def.Group;
					_rowsHost.AddChild(UiKit.Spacer(8));
					_rowsHost.AddChild(UiKit.DimRule());
					_rowsHost.AddChild(UiKit.SectionLabel(Loc.F("ADD: {0}", Loc.T(ReadoutCatalog.GroupName(def.Group)))));
				}
				_rowsHost.AddChild(AvailableRow(shown, def, full));
			}
			_rowsHost.AddChild(UiKit.Spacer(12));
		}

		/// <summary>A row already shown: which it is, and move / remove.</summary>
		private Control ShownRow(List<ReadoutStat> shown, int index, in ReadoutSample sample)
		{
			var def = ReadoutCatalog.Get(shown[index]);
			// A reading that does not apply right now never draws, so say so instead of inviting
			// the pilot to re-tune a feed that is idle rather than broken.
			var idle = ReadoutText.Key(def.Stat, sample) == long.MinValue;
			var (row, right) = RowShell(def,
				idle ? Loc.F("{0} Not in the preview: it appears when it applies.", Loc.T(def.Description)) : Loc.T(def.Description));
			row.Name = "Shown_" + def.Id;

			// The closures capture this index. Every change rebuilds all rows, so the index always
			// matches the list it was built from.
			var up = UiKit.IconButton(LucideIcons.ChevronUp, () => Move(shown, index, -1), RowKeySize);
			// The first row cannot move up and the last cannot move down.
			up.Disabled = index == 0;
			up.TooltipText = Loc.T("Move up");
			right.AddChild(up);
			var down = UiKit.IconButton(LucideIcons.ChevronDown, () => Move(shown, index, +1), RowKeySize);
			down.Disabled = index == shown.Count - 1;
			down.TooltipText = Loc.T("Move down");
			right.AddChild(down);
			var remove = UiKit.IconButton(LucideIcons.X, () =>
			{
				shown.RemoveAt(index);
				Commit(shown);
			}, RowKeySize);
			remove.TooltipText = Loc.T("Remove");
			remove.Name = "Remove";
			right.AddChild(remove);
			return row;
		}

		private Control AvailableRow(List<ReadoutStat> shown, ReadoutStatDef def, bool full)
		{
			var (row, right) = RowShell(def, Loc.T(def.Description));
			row.Name = "Add_" + def.Id;
			var add = UiKit.IconButton(LucideIcons.Plus, () =>
			{
				// Appending puts a new row at the bottom of the shown list.
				shown.Add(def.Stat);
				Commit(shown);
			}, RowKeySize);
			add.Disabled = full;
			add.TooltipText = Loc.T("Add");
			add.Name = "Add";
			right.AddChild(add);
			return row;
		}

		/// <summary>The fixed shape of a reading row: name, short label, and what it tells you.</summary>
		private static (Control Row, HBoxContainer KeyRow) RowShell(ReadoutStatDef def, string detail)
		{
			var row = new VBoxContainer { SizeFlagsHorizontal = Control.SizeFlags.ExpandFill };
			row.AddThemeConstantOverride("separation", 0);
			var keys = new HBoxContainer();
			keys.AddThemeConstantOverride("separation", Mathf.RoundToInt(AppTheme.S(8)));
			var name = UiKit.SansLabel(Loc.T(def.Name), 13, AppTheme.TextPrimary);
			name.SizeFlagsVertical = Control.SizeFlags.ShrinkCenter;
			keys.AddChild(name);
			var label = UiKit.MonoLabel(Loc.T(def.Label), 11, AppTheme.TextDim);
			label.SizeFlagsVertical = Control.SizeFlags.ShrinkCenter;
			label.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
			keys.AddChild(label);
			row.AddChild(keys);
			row.AddChild(UiKit.BodyLabel(detail, 11, AppTheme.TextSecondary));
			row.AddChild(UiKit.Spacer(4));
			return (row, keys);
		}

		private void Move(List<ReadoutStat> shown, int index, int by)
		{
			var to = index + by;
			// Moves past either end are ignored, even though the buttons already prevent them.
			if (to < 0 || to >= shown.Count) return;
			(shown[index], shown[to]) = (shown[to], shown[index]);
			Commit(shown);
		}

		/// <summary>A list change reaches the preview at once.</summary>
		private void Commit(List<ReadoutStat> shown)
		{
			_layout.SetRows(_situation, shown);
			Changed();
			BuildRows();
		}

		private static void Clear(Node host)
		{
			// Going from the end keeps the remaining indices valid while children are removed.
			for (var i = host.GetChildCount() - 1; i >= 0; i--)
			{
				var child = host.GetChild(i);
				// QueueFree only frees at the end of the frame. Detaching first keeps the old
				// controls out of the container while the new ones are added.
				host.RemoveChild(child);
				child.QueueFree();
			}
		}
	}
}
