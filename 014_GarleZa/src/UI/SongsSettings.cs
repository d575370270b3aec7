/*
 * Builds the page where the player picks a stock or imported song for each MusicCue. From the
 * settings screen it switches to a separate scene; elsewhere it opens as a modal. Populate wires
 * everything through closures over shared local state: the status label, the cue being previewed,
 * and a map of preview buttons that RefreshPhases rebuilds with the rows. Choosing a song writes
 * it to the library and then calls RefreshFromSettings on the music player. Import reads a file,
 * finds its format off the main thread, and asks for a name before adding it. A SongsSizing node
 * restyles controls and rebuilds the rows when the scale or stacking changes.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Godot;
using GarleZa.Core.Audio;
using GarleZa.Engine;
using GarleZa.Engine.Audio;
using GarleZa.Persistence;

namespace GarleZa.UI;

/// <summary>Assigns music to the standard lifecycle phases.</summary>
public static class SongsSettings
{
	/// <summary>
	/// Fallback name for any cue with no selected imported track; every use passes it through
	/// Loc.T.
	/// </summary>
	private static readonly string StockSongName = Loc.Mark("Stock song");

	/// <summary>The settings screen switches to the standalone songs scene; elsewhere the page opens as a modal.</summary>
	public static void Open(Node owner)
	{
		// From the settings screen the whole scene is replaced instead of stacking a modal on top.
		if (owner is SettingsScreen)
		{
			owner.GetTree().ChangeSceneToFile("res://scenes/songs.tscn");
			return;
		}

		var modal = UiModal.Open(owner, Loc.T("SONGS"), 720f, true, null, null);
		modal.Name = "SongsPage";
		// Closing the modal stops any preview that is still playing.
		modal.Closed += () => MusicAudio.Instance?.EndPreview();
		modal.AddAction(Loc.T("BACK TO SETTINGS"), modal.Close);
		// The caller supplies how a primary button is added, so Populate can place the import
		// button in either host; here it becomes a modal action.
		Populate(modal.Content, modal, (text, action) => modal.AddAction(text, action, true));
	}

	public static void Populate(VBoxContainer content, Node owner, System.Func<string, System.Action, Button> addPrimaryAction)
	{
		var music = MusicAudio.Instance;
		// With no music player instance, nothing is built and the content stays empty.
		if (music == null) return;
		var library = music.Library;

		// The sizing node lives inside the content, so its lifetime follows the page.
		var sizing = new SongsSizing();
		content.AddChild(sizing);
		content.AddChild(LocalLabel(Loc.T("Give each part of your journey its own soundtrack."), 13, AppTheme.TextSecondary));
		var status = LocalLabel("", 11, AppTheme.TextSecondary);
		status.Name = "SongStatus";
		content.AddChild(status);
		// An empty message hides the status line. The validity check covers PlaybackIssue firing
		// after the label has been freed.
		void Message(string message)
		{
			if (!GodotObject.IsInstanceValid(status)) return;
			status.Text = message;
			status.Visible = message.Length > 0;
		}
		// A library load error is shown at once and also keeps the import button disabled.
		Message(library.LoadError ?? "");
		// Detached again when the owner leaves the tree.
		music.PlaybackIssue += Message;
		var rows = new VBoxContainer { Name = "SongPhases", SizeFlagsHorizontal = Control.SizeFlags.ExpandFill };
		rows.AddThemeConstantOverride("separation", 0);
		content.AddChild(rows);
		content.AddChild(LocalLabel(Loc.T("Import MP3, Ogg Vorbis or WAV files up to 32 MB, 5 seconds–30 minutes long. Files are copied to this device and stay in your library when a phase switches back to stock."), 11, AppTheme.TextDim));
		content.AddChild(UiKit.Spacer(36f));

		// The one cue being previewed, or null when nothing is; both TogglePreview and StyleKey
		// read it.
		MusicCue? previewing = null;
		// Refilled by each RefreshPhases call, so it only holds buttons of the current rows.
		var previewKeys = new Dictionary<MusicCue, Button>();
		void RefreshPreviewKeys()
		{
			foreach (var (cue, button) in previewKeys)
				if (GodotObject.IsInstanceValid(button)) StyleKey(cue, button);
		}
		void TogglePreview(MusicCue cue)
		{
			// Pressing the active cue's key stops the preview. Pressing another key switches to
			// that cue, because only one cue is tracked.
			if (previewing == cue)
			{
				music.EndPreview();
				previewing = null;
				Message("");
			}
			else
			{
				music.Preview(cue);
				previewing = cue;
				// If a full-scale level maps to 0, music is muted, so the message explains why the
				// preview is silent.
				bool silent = AudioVolume.MusicLevel(1.0) == 0;
				Message(silent ? Loc.T("Music is muted. Raise the music volume in Settings to hear previews.") : Loc.F("Previewing {0}: {1}", Loc.T(MusicCatalog.Title(cue)), library.Selected(cue)?.Name ?? Loc.T(StockSongName)));
			}
			// Every key is restyled, so the previously active key shows play again.
			RefreshPreviewKeys();
		}
		void StyleKey(MusicCue cue, Button key)
		{
			bool active = previewing == cue;
			UiKit.ApplyIconButton(key, 40f);
			float side = ControlHeight;
			key.CustomMinimumSize = new Vector2(side, side);
			// Built-in play and stop glyph construction, optically centered.
			key.Text = active ? LucideIcons.Square : LucideIcons.Play;
			// Only the play glyph shifts right, by the scaled pixel rounded and never below 1: an
			// S(1f) of 0.4 gives 1, and 2.3 gives 2.
			if (!active) NudgeKey(key, Mathf.Max(1f, Mathf.Round(AppTheme.S(1f))), 0f);
			key.TooltipText = active ? Loc.T("Stop preview") : Loc.F("Preview {0}", Loc.T(MusicCatalog.Title(cue)));
			UiThemeBinding.AddUiColorOverride(key, "font_color", active ? AppTheme.Accent : AppTheme.TextPrimary);
			UiThemeBinding.AddUiColorOverride(key, "font_hover_color", active ? AppTheme.AccentBright : AppTheme.TextPrimary);
		}
		Button AddChoice(string text, System.Action action)
		{
			var button = UiKit.Button(text, new Vector2(0f, 44f));
			button.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
			button.Pressed += action;
			// Restyles the button again after a scale or stacking change.
			sizing.Watch(button, () => UiKit.ApplyButton(button, null, new Vector2(0f, 44f)));
			return button;
		}
		// The button is created with a no-op action; the real handler is attached through Pressed
		// below.
		var add = addPrimaryAction(Loc.T("IMPORT SONG"), () => { });
		add.Name = "ImportSong";
		add.CustomMinimumSize = new Vector2(add.CustomMinimumSize.X, ControlHeight);
		add.Disabled = library.LoadError != null;
		void ImportSong()
		{
			// The picker calls Import with the path and display name on success, and calls Message
			// on failure.
			NativeFilePicker.OpenSong(owner, Import, Message);
		}
		add.Pressed += ImportSong;

		// Every exception is caught here and shown in the status line. The finally block
		// re-enables import only if the library has no load error.
		async void Import(string path, string displayName)
		{
			// Stays disabled during reading and decoding so a second import cannot start.
			add.Disabled = true;
			Message(Loc.T("Reading song…"));
			try
			{
				// The read is capped at 32 * 1024 * 1024 = 33,554,432 bytes, the limit the help
				// text states.
				var bytes = NativeFilePicker.ReadAllBytes(path, 32 * 1024 * 1024);
				// The format sniff decodes the whole file, which is too slow on the main thread.
				string format = await Task.Run(() =>
				{
					// The probe is decoded only to obtain the sniffed format and is disposed at
					// once; a decode failure throws into the outer catch.
					using var probe = ImportedMusic.Load(bytes, out string sniffed);
					return sniffed;
				});
				// The page may have closed during the await, in which case the import stops
				// quietly.
				if (!GodotObject.IsInstanceValid(owner) || !owner.IsInsideTree()) return;
				var modal = UiModal.Open(owner, Loc.T("IMPORT"), 520f, true);
				modal.Content.AddChild(LocalLabel(Loc.T("This name appears in every song selector.")));
				var name = new LineEdit { Text = displayName, MaxLength = 100 };
				UiKit.ApplyLineEdit(name);
				sizing.Watch(name, () => UiKit.ApplyLineEdit(name));
				modal.Content.AddChild(name);
				var error = LocalLabel("", 11, AppTheme.TextDim);
				modal.Content.AddChild(error);
				modal.AddAction(Loc.T("ADD TO LIBRARY"), () =>
				{
					// A failed import shows its error inside this dialog and leaves it open, so
					// the name can be edited and tried again.
					try
					{
						var track = library.Import(bytes, name.Text, format);
						music.RefreshFromSettings();
						Message(Loc.F("Added “{0}”. Select it for any phase below.", track.Name));
						// Rows are rebuilt so each one reflects the updated library.
						RefreshPhases();
						modal.Close();
					}
					catch (System.Exception ex) { error.Text = ex.Message; }
				}, true);
				modal.AddAction(Loc.T("CANCEL"), modal.Close);
			}
			catch (System.Exception ex) { Message(ex.Message); }
			finally { if (GodotObject.IsInstanceValid(add)) add.Disabled = library.LoadError != null; }
		}

		// Updates the row's label in place instead of rebuilding every row.
		void OpenPicker(MusicCue cue, Label selectedLabel)
		{
			var picker = UiModal.Open(owner, Loc.T("SONGS"), 560f, true);
			picker.Name = "SongPicker";
			picker.Content.AddChild(LocalLabel(Loc.F("Choose music for {0}.", Loc.T(MusicCatalog.Title(cue)))));
			void Select(string id)
			{
				try
				{
					// A null id selects the stock song.
					library.Select(cue, id);
					music.RefreshFromSettings();
					string selected = library.Selected(cue)?.Name ?? Loc.T(StockSongName);
					selectedLabel.Text = selected;
					selectedLabel.TooltipText = selected;
					// Loc.P picks the singular or plural text from the track count.
					Message(Loc.P(library.Tracks.Count, "Saved. {0} imported song in your library.", "Saved. {0} imported songs in your library."));
					picker.Close();
				}
				catch (System.Exception ex) { Message(ex.Message); }
			}
			var stock = AddChoice(Loc.T("STOCK SONG"), () => Select(null));
			stock.Name = "StockSong";
			picker.Content.AddChild(stock);

			var search = new LineEdit { Name = "SongSearch", PlaceholderText = Loc.T("Search your songs…") };
			UiKit.ApplyLineEdit(search);
			sizing.Watch(search, () => UiKit.ApplyLineEdit(search));
			picker.Content.AddChild(search);

			var choices = new VBoxContainer { Name = "SongChoices", SizeFlagsHorizontal = Control.SizeFlags.ExpandFill };
			picker.Content.AddChild(choices);
			// Keeps each name beside its button so filtering needs no lookup.
			var songKeys = new List<(string Name, Button Key)>(library.Tracks.Count);
			foreach (var track in library.Tracks)
			{
				string id = track.Id;
				var button = AddChoice(track.Name, () => Select(id));
				choices.AddChild(button);
				songKeys.Add((track.Name, button));
			}
			// The text is chosen once. With an empty library no button can match, so the hint
			// always stays visible.
			var none = LocalLabel(library.Tracks.Count == 0 ? Loc.T("Import a song to start your library.") : Loc.T("No matching songs."));
			choices.AddChild(none);
			void FilterSongs()
			{
				string wanted = search.Text;
				bool anyMatch = false;
				foreach (var (trackName, key) in songKeys)
				{
					// An empty search matches every name, because Contains("") is true.
					bool match = trackName.Contains(wanted, System.StringComparison.OrdinalIgnoreCase);
					// Visibility is written only when it differs.
					if (key.Visible != match) key.Visible = match;
					anyMatch |= match;
				}
				// This only changes visibility when it disagrees with the match result: shown when
				// nothing matches, hidden otherwise.
				if (none.Visible == anyMatch) none.Visible = !anyMatch;
			}
			search.TextChanged += _ => FilterSongs();
			// Sets the initial visibility before any typing.
			FilterSongs();
		}

		Control BuildRow(MusicCue cue)
		{
			// Read once per build; a change in layout rebuilds every row through LayoutChanged.
			bool stacked = SongsSizing.Stacked;
			// Node names use the cue's enum name, so cue X gives "XRow", "XSong" and "XPreview".
			var panel = new MarginContainer { Name = cue + "Row", SizeFlagsHorizontal = Control.SizeFlags.ExpandFill };
			int sideMargin = Mathf.RoundToInt(AppTheme.S(12f));
			panel.AddThemeConstantOverride("margin_left", 0);
			panel.AddThemeConstantOverride("margin_right", 0);
			panel.AddThemeConstantOverride("margin_top", sideMargin);
			panel.AddThemeConstantOverride("margin_bottom", sideMargin);
			var text = new VBoxContainer { SizeFlagsHorizontal = Control.SizeFlags.ExpandFill };
			text.AddThemeConstantOverride("separation", Mathf.RoundToInt(AppTheme.S(2f)));
			var title = UiKit.SansLabel(Loc.T(MusicCatalog.Title(cue)), 14, AppTheme.TextPrimary);
			title.AddThemeFontOverride("font", AppTheme.SansMediumFont);
			title.AutowrapMode = TextServer.AutowrapMode.WordSmart;
			title.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
			text.AddChild(title);
			text.AddChild(UiKit.BodyLabel(Loc.T(MusicCatalog.Description(cue)), 12, AppTheme.TextDim));
			string selectedName = library.Selected(cue)?.Name ?? Loc.T(StockSongName);
			var selectedLabel = UiKit.SansLabel(selectedName, 13, AppTheme.TextSecondary);
			selectedLabel.Name = cue + "SelectedSong";
			selectedLabel.TooltipText = selectedName;
			selectedLabel.MouseFilter = Control.MouseFilterEnum.Pass;
			selectedLabel.TextOverrunBehavior = TextServer.OverrunBehavior.TrimEllipsis;
			selectedLabel.VerticalAlignment = VerticalAlignment.Center;
			selectedLabel.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
			selectedLabel.SizeFlagsVertical = Control.SizeFlags.ShrinkCenter;
			var change = UiKit.DialogButton(Loc.T("CHANGE"), () => OpenPicker(cue, selectedLabel));
			change.Name = cue + "Song";
			change.SizeFlagsVertical = Control.SizeFlags.ShrinkCenter;
			change.CustomMinimumSize = new Vector2(change.CustomMinimumSize.X, ControlHeight);
			NudgeKey(change, 0f, Mathf.Max(1f, Mathf.Round(AppTheme.S(1f))));
			var preview = UiKit.IconButton(LucideIcons.Play, () => TogglePreview(cue), 40f);
			preview.Name = cue + "Preview";
			// Registers the key so RefreshPreviewKeys can restyle it.
			previewKeys[cue] = preview;
			StyleKey(cue, preview);
			var controls = new HBoxContainer { Alignment = BoxContainer.AlignmentMode.End, SizeFlagsVertical = Control.SizeFlags.ShrinkCenter };
			controls.AddThemeConstantOverride("separation", Mathf.RoundToInt(AppTheme.S(8f)));
			// When stacked, the text sits above one row of label, change button and preview key.
			// Otherwise everything shares a single line, with the text stretched 1.4 times against
			// the label.
			if (stacked)
			{
				var shell = new VBoxContainer { SizeFlagsHorizontal = Control.SizeFlags.ExpandFill };
				shell.AddThemeConstantOverride("separation", Mathf.RoundToInt(AppTheme.S(8f)));
				shell.AddChild(text);
				controls.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
				controls.AddChild(selectedLabel);
				controls.AddChild(change);
				controls.AddChild(preview);
				shell.AddChild(controls);
				panel.AddChild(shell);
			}
			else
			{
				var line = new HBoxContainer { SizeFlagsHorizontal = Control.SizeFlags.ExpandFill };
				line.AddThemeConstantOverride("separation", Mathf.RoundToInt(AppTheme.S(16f)));
				text.SizeFlagsStretchRatio = 1.4f;
				line.AddChild(text);
				selectedLabel.HorizontalAlignment = HorizontalAlignment.Right;
				line.AddChild(selectedLabel);
				controls.AddChild(change);
				controls.AddChild(preview);
				line.AddChild(controls);
				panel.AddChild(line);
			}
			return panel;
		}

		void RefreshPhases()
		{
			foreach (var child in rows.GetChildren(false))
			{
				// Children are removed before being queued for freeing, so the new rows never sit
				// beside nodes that are waiting to be freed.
				rows.RemoveChild(child);
				child.QueueFree();
			}
			// The old keys are being freed, so their entries go too.
			previewKeys.Clear();
			bool first = true;
			foreach (var cue in System.Enum.GetValues<MusicCue>())
			{
				// A rule goes between rows, never before the first one.
				if (!first) rows.AddChild(UiKit.DimRule());
				first = false;
				rows.AddChild(BuildRow(cue));
			}
		}

		// Each label made here is restyled with the same font size and colour after a sizing
		// change.
		Label LocalLabel(string text, int font = 13, UiColor? color = null)
		{
			var label = UiKit.BodyLabel(text, font, color);
			// Row settings can change the form width after this help copy was built.
			sizing.Watch(label, () => UiKit.ApplyBodyLabel(label, font, color));
			return label;
		}

		// The owner is either the modal or the scene node; leaving the tree stops the preview and
		// detaches the status handler.
		owner.TreeExiting += music.EndPreview;
		owner.TreeExiting += () => music.PlaybackIssue -= Message;
		sizing.LayoutChanged += RefreshPhases;
		RefreshPhases();
	}

	/// <summary>
	/// The style states whose content margins NudgeKey shifts.
	/// </summary>
	private static readonly StringName[] PreviewKeyStates = { "normal", "hover", "pressed", "hover_pressed", "disabled" };
	/// <summary>
	/// Height of the touch minimum for a 96 × 44 design size; used for the preview key's sides and
	/// the button heights.
	/// </summary>
	internal static float ControlHeight => AppTheme.TouchMin(new Vector2(96f, 44f)).Y;

	/// <summary>
	/// Only StyleBoxEmpty states change. dx is added on the left and taken from the right, so the
	/// total margin stays the same and only the content moves: with dx 1, margins of 0 and 0 become
	/// 1 and -1.
	/// </summary>
	internal static void NudgeKey(Button key, float dx, float dy)
	{
		foreach (var state in PreviewKeyStates)
			if (key.GetThemeStylebox(state) is StyleBoxEmpty box)
			{ box.ContentMarginLeft += dx; box.ContentMarginRight -= dx; box.ContentMarginTop += dy; box.ContentMarginBottom -= dy; }
	}
}
