/*
 * Collects a name in a modal and writes the Savegame built by SaveBuilder under that name in the
 * manual save store. The field starts with the current local time, and both Enter and the SAVE
 * button call TrySave, which trims the text first. A shared armed flag makes the first press on an
 * existing name only warn, and any edit calls Disarm to reset it. On success the prompt calls
 * OnSaved with the name and frees itself; on a store exception it shows the error and stays open.
 */
namespace GarleZa.UI;

using GarleZa;
using GarleZa.Engine.Audio;
using GarleZa.Persistence;
using Godot;
using System;

/// Name-entry modal over the current world: type a name, then tap SAVE. If the entered name
/// collides with an existing save, the first SAVE press arms an overwrite confirmation; editing
/// the name disarms it.
public partial class ManualSaveNamePrompt : Control {
    public ManualSaveNamePrompt() { }
    private readonly ManualSaveStore _store = new();

    public required string WorldName;
    public required Func<string, Savegame> SaveBuilder;
    public Action<string> OnSaved;

    private UiModal _modal;
    private LineEdit _name;
    private Label _hint;
    private Button _saveBtn;
    /// <summary>
    /// Set by a collision warning; while true, the next TrySave skips the existence check and
    /// writes over the existing save.
    /// </summary>
    private bool _armedOverwrite;

    public override void _Ready() {
        SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
        MouseFilter = MouseFilterEnum.Ignore;
        ProcessMode = ProcessModeEnum.Always;

        _modal = UiModal.Open(this, Loc.T("SAVE GAME"), 440);
        // Every way of closing the modal, CANCEL included, frees the whole prompt node.
        _modal.Closed += QueueFree;

        _name = new LineEdit {
            Text = DateTime.Now.ToString("yyyy-MM-dd HH:mm"),
            SizeFlagsHorizontal = SizeFlags.ExpandFill,
            PlaceholderText = Loc.T("Save name"),
        };
        UiKit.ApplyLineEdit(_name, fontSize: 14);
        // Any edit clears a pending overwrite, so a changed name is checked for a collision again
        // before anything is written.
        _name.TextChanged += _ => Disarm();
        _name.TextSubmitted += _ => TrySave();
        _modal.Content.AddChild(_name);

        _hint = UiKit.SansLabel("", 11, AppTheme.Warning);
        _hint.AutowrapMode = TextServer.AutowrapMode.WordSmart;
        _hint.Visible = false;
        _modal.Content.AddChild(_hint);

        _modal.AddAction(Loc.T("CANCEL"), () => { UiAudio.Instance?.PlayClack(); _modal.Close(); });
        _saveBtn = _modal.AddAction(Loc.T("SAVE"), TrySave, primary: true);

        _name.GrabFocus();
        _name.SelectAll();
    }

    private void Disarm() {
        // Returns early when nothing is armed or shown; otherwise it also hides a hint left by an
        // empty name or a failed save.
        if (!_armedOverwrite && !_hint.Visible) return;
        _armedOverwrite = false;
        _hint.Visible = false;
        _saveBtn.Text = Loc.T("SAVE");
    }

    private void TrySave() {
        var name = _name.Text.Trim();
        if (name.Length == 0) {
            _hint.Text = Loc.T("Enter a name for this save.");
            _hint.Visible = true;
            return;
        }
        // Example: with "Base" already saved, the first press arms and relabels the button
        // OVERWRITE; a second press with the same text passes this check and saves.
        if (_store.Exists(WorldName, name) && !_armedOverwrite) {
            UiAudio.Instance?.PlayAlert();
            _armedOverwrite = true;
            _saveBtn.Text = Loc.T("OVERWRITE");
            _hint.Text = Loc.F("A save named \"{0}\" already exists. Press OVERWRITE to replace it.", name);
            _hint.Visible = true;
            return;
        }
        try {
            // SaveBuilder gets the trimmed name, so the built save and the stored name match.
            _store.Save(WorldName, name, SaveBuilder(name));
        } catch (Exception e) {
            // Surface the I/O failure and keep the prompt open.
            GD.PrintErr("Manual save failed: " + e.Message);
            // The armed flag stays as it was, so a retry after a failure on a colliding name
            // writes without warning again.
            _hint.Text = Loc.F("Save failed: nothing was written.\n{0}", e.Message);
            _hint.Visible = true;
            return;
        }
        UiAudio.Instance?.PlayClick();
        OnSaved?.Invoke(name);
        QueueFree();
    }
}
