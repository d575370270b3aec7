/*
 * Lists a world's manual saves in a modal and lets the user create, load or delete them. Refresh
 * reads the list and any store warning on a worker thread, then rebuilds the rows on the main
 * thread only if no newer refresh has started and the nodes still exist. The naming prompt's
 * OnSaved and a confirmed delete both call Refresh again. Each row's LOAD and delete buttons go
 * through ShowConfirm, which frees any earlier confirmation before opening a new one. A confirmed
 * load reads the file, passes the Savegame to OnLoad and frees the picker.
 */
namespace GarleZa.UI;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using GarleZa;
using Godot;
using GarleZa.Core.Galaxy; // InterstellarReadout.FormatDuration
using GarleZa.Engine.Audio;
using GarleZa.Persistence;

/// Modal picker listing a world's manual saves. Each row shows the save's name, captured
/// universe time, and capture date, with LOAD and DELETE actions. "NEW SAVE" opens the naming
/// prompt. Confirming a load hands the save back to the caller (`OnLoad`) — this modal doesn't
/// itself apply the loaded state.
public partial class ManualSavePicker : Control {
    public required string WorldName;
    public required Func<string, Savegame> SaveBuilder;
    public required Action<Savegame> OnLoad;

    private readonly ManualSaveStore _store = new();

    private UiModal _modal;
    private VBoxContainer _savesBox;

    // Tracked so a second DELETE/LOAD confirmation tap frees the previous one instead of
    // stacking duplicates.
    private Control _confirmDialog;
    /// <summary>
    /// Bumped by each Refresh; a listing that finishes after a newer call has started is dropped,
    /// so a slow earlier read can't replace newer rows.
    /// </summary>
    private int _refreshRequest;

    public override void _Ready() {
        SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
        MouseFilter = MouseFilterEnum.Ignore;
        ProcessMode = ProcessModeEnum.Always; // modal prompts must still respond while the game is paused

        _modal = UiModal.Open(this, Loc.T("MANUAL SAVES"), 600f);
        // Besides CLOSE, a tap outside the dialog also closes the picker.
        _modal.CloseOnBackdropTap = true;
        _modal.Closed += QueueFree;

        var sub = UiKit.SansLabel(WorldName, 12, AppTheme.TextSecondary);
        sub.AutowrapMode = TextServer.AutowrapMode.WordSmart;
        _modal.Content.AddChild(sub);

        _savesBox = new VBoxContainer { SizeFlagsHorizontal = SizeFlags.ExpandFill };
        _savesBox.AddThemeConstantOverride("separation", Mathf.RoundToInt(AppTheme.S(4)));
        _modal.Content.AddChild(_savesBox);

        _modal.AddAction(Loc.T("NEW SAVE"), () => {
            UiAudio.Instance?.PlayClick();
            // The prompt is added as a child of this picker, so it is freed along with it; its
            // OnSaved ignores the name and only reloads the list.
            AddChild(new ManualSaveNamePrompt {
                WorldName = WorldName,
                SaveBuilder = SaveBuilder,
                OnSaved = _ => Refresh(),
            });
        }, primary: true);
        _modal.AddAction(Loc.T("CLOSE"), Close);

        Refresh();
    }

    private void Close() { UiAudio.Instance?.PlayClack(); _modal.Close(); }

    /// <summary>
    /// The loading label appears only when the box is empty, which happens on the first call; later
    /// refreshes keep the old rows until the new list arrives.
    /// </summary>
    private async void Refresh() {
        int request = ++_refreshRequest;
        if (_savesBox.GetChildCount() == 0)
            _savesBox.AddChild(UiKit.SansLabel(Loc.T("Loading saves"), 12, AppTheme.TextSecondary));

        // The worker lambda captures these locals instead of reading the node's fields.
        var store = _store;
        string world = WorldName;
        List<ManualSaveEntry> list;
        string warning;
        try {
            (list, warning) = await Task.Run(() => (store.List(world), store.LoadWarning));
        } catch (Exception e) {
            // A failure in the worker becomes an empty list, with the exception message shown as
            // the warning.
            list = new List<ManualSaveEntry>();
            warning = e.Message;
        }
        // The validity checks stop work when the picker was freed while the listing ran.
        if (request != _refreshRequest
            || !GodotObject.IsInstanceValid(this)
            || !GodotObject.IsInstanceValid(_savesBox))
            return;

        foreach (var child in _savesBox.GetChildren().ToList()) {
            // Detaching before QueueFree takes the old rows out of the layout at once instead of
            // at frame end.
            _savesBox.RemoveChild(child);
            child.QueueFree();
        }
        if (warning != null) {
            var tameWarning = warning;
            var warningLabel = UiKit.SansLabel(Loc.T(tameWarning), 12, AppTheme.Warning);
            warningLabel.AutowrapMode = TextServer.AutowrapMode.WordSmart;
            _savesBox.AddChild(warningLabel);
        }
        // A store warning and the empty-list hint can both appear together.
        if (list.Count == 0) {
            var noSaves = UiKit.SansLabel(Loc.T("No manual saves yet. Tap NEW SAVE to create one."), 12, AppTheme.TextSecondary);
            noSaves.AutowrapMode = TextServer.AutowrapMode.WordSmart;
            _savesBox.AddChild(noSaves);
            return;
        }
        foreach (var entry in list)
            _savesBox.AddChild(BuildRow(entry));
    }

    private Control BuildRow(ManualSaveEntry entry) {
        var row = UiKit.RowCard();
        var h = new HBoxContainer();
        h.AddThemeConstantOverride("separation", Mathf.RoundToInt(AppTheme.S(8)));
        row.AddChild(h);

        var text = new VBoxContainer();
        text.SizeFlagsHorizontal = SizeFlags.ExpandFill;
        var name = UiKit.SansLabel(entry.DisplayName, 13, AppTheme.TextPrimary);
        name.AutowrapMode = TextServer.AutowrapMode.WordSmart;
        text.AddChild(name);
        var meta = UiKit.SansLabel(
            $"T+{FormatDuration(entry.Save.UniverseSeconds)} · {entry.Modified.ToLocalTime():yyyy-MM-dd HH:mm}",
            11, AppTheme.TextSecondary);
        meta.AutowrapMode = TextServer.AutowrapMode.WordSmart;
        text.AddChild(meta);
        h.AddChild(text);

        var load = UiKit.DialogButton(Loc.T("LOAD"), () => {
            UiAudio.Instance?.PlayAlert();
            ShowConfirm(Loc.F("LOAD \"{0}\"?", entry.DisplayName),
                Loc.T("Unsaved progress in the current world will be lost. This save will replace the active state."),
                Loc.T("LOAD"), false, () => LoadEntry(entry));
        });
        h.AddChild(load);

        var del = UiKit.IconButton(LucideIcons.Trash, () => {
            UiAudio.Instance?.PlayAlert();
            ShowConfirm(Loc.F("DELETE \"{0}\"?", entry.DisplayName),
                Loc.T("The save file will be removed. This cannot be undone."),
                Loc.T("DELETE"), true, () => {
                    UiAudio.Instance?.PlayDelete();
                    // Deletion goes by FileName, not DisplayName, and the list is then read again.
                    _store.Delete(WorldName, entry.FileName);
                    Refresh();
                });
        }, 36);
        h.AddChild(del);
        return row;
    }

    private void LoadEntry(ManualSaveEntry entry) {
        var save = _store.Load(WorldName, entry.FileName);
        // If the store returns null, nothing more happens and the picker stays open.
        if (save == null) return;
        UiAudio.Instance?.PlayClick();
        OnLoad(save);
        QueueFree();
    }

    private void ShowConfirm(string title, string message, string confirmLabel, bool destructive, Action onConfirm) {
        // Free any dialog already open first — two confirm taps in a row shouldn't stack two
        // copies on top of each other.
        _confirmDialog?.QueueFree();
        var confirm = UiModal.Confirm(this, title, message, confirmLabel, onConfirm, destructive);
        _confirmDialog = confirm;
        // Clears the field only if it still points at this dialog, so closing a replaced one
        // doesn't forget the newer dialog.
        confirm.Closed += () => { if (_confirmDialog == confirm) _confirmDialog = null; };
    }

    /// Compact universe-uptime figure shown next to each save; from one year on the readout
    /// defers to the interstellar duration format.
    private static string FormatDuration(double seconds) {
        // NaN, infinities and negative values all show as "0s".
        if (!double.IsFinite(seconds) || seconds < 0) return "0s";
        // 3.15576e7 seconds is 365.25 days of 86400 seconds.
        if (seconds >= 3.15576e7) return InterstellarReadout.FormatDuration(seconds);
        int total = (int)seconds;
        // Example: 93784 s gives d=1, h=7384/3600=2, m=184/60=3, s=4, shown as "1d 2h"; only the
        // two largest units are kept.
        int d = total / 86400, h = (total % 86400) / 3600, m = (total % 3600) / 60, s = total % 60;
        if (d > 0) return $"{d}d {h}h";
        if (h > 0) return $"{h}h {m}m";
        if (m > 0) return $"{m}m {s}s";
        return $"{s}s";
    }
}
