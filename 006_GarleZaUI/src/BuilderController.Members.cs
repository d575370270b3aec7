using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Godot;
using GarleZa.Core.Rocket.Decal;
using GarleZa.Engine;
using GarleZa.Engine.Audio;
using GarleZa.Persistence;

namespace GarleZa.UI;

/// <summary>
/// The rest of the builder controller that its other pieces use and none holds.
/// </summary>
internal sealed partial class BuilderController
{
    // ---- Load dialog (OpenLoadDialog) ----

    private VBoxContainer _tabsSlot = null!;
    private VBoxContainer _page = null!;
    /// <summary>The load dialog's tab names, untranslated: SAVED, PRESETS, SHARED (networked only), IMPORT / EXPORT.</summary>
    private string[] _tabNames = [];
    private int _loadTab;
    private string _loadFilter = "";
    private string _presetFilter = "";

    /// <summary>The load dialog's tab strip; picking a tab shows its page.</summary>
    private void RebuildLoadTabs(UiModal modal)
    {
        foreach (Node child in _tabsSlot.GetChildren())
        {
            _tabsSlot.RemoveChild(child);
            child.QueueFree();
        }
        _tabsSlot.AddChild(UiKit.TabRow(_tabNames.Select(name => Loc.T(name)).ToArray(), _loadTab, tab =>
        {
            if (tab == _loadTab) return;
            _loadTab = tab;
            RebuildLoadTabs(modal);
            RebuildLoadPage(modal);
            modal.Scroll.ScrollVertical = 0;
        }));
    }

    /// <summary>The selected tab's page: the saved rockets, the presets, the host's shared
    /// rockets, or the share-code import and export.</summary>
    private void RebuildLoadPage(UiModal modal)
    {
        foreach (Node child in _page.GetChildren())
        {
            _page.RemoveChild(child);
            child.QueueFree();
        }
        switch (_tabNames[_loadTab])
        {
            case "SAVED":
                BuildSavedRocketsPage(_page, modal, _loadFilter, filter => _loadFilter = filter);
                break;
            case "PRESETS":
                AppendPresetsSection(_page, modal, new BlueprintThumbnailQueue(modal, _page), _presetFilter);
                break;
            case "SHARED":
                AppendSharedRocketsSection(_page, modal);
                break;
            default:
                AppendShareCodeSection(_page, modal);
                break;
        }
    }

    /// <summary>Reads the saved library off the main thread, then shows it on the page unless the
    /// page has closed; a scan listing the rockets already shown keeps their rows.</summary>
    private async void RescanSavedRockets(SavedRocketsPage state)
    {
        BlueprintStore store = _store;
        BlueprintLibrary library;
        try
        {
            library = await Task.Run(store.ScanLibrary);
        }
        catch (Exception failure) when (failure is IOException or UnauthorizedAccessException)
        {
            if (state.Alive) ShowSavedError(state, failure.Message);
            return;
        }
        if (!state.Alive) return;
        // A scan that lists what the page already shows changes nothing on it.
        if (state.Library != null && SameLibrary(state.Library, library)) return;
        if (!TryFollowSavedLibrary(state, library)) ShowSavedListings(state, library);
    }

    /// <summary>One key of the part page's selection block (select all, copy, paste).</summary>
    private Button AddSelectionAction(Container row, string name, string label, string tooltip, Func<bool> action)
    {
        var button = UiKit.DialogButton(label, () =>
        {
            UiAudio.Instance?.PlayClick();
            action();
        });
        button.Name = name;
        button.TooltipText = tooltip;
        row.AddChild(button);
        return button;
    }

    /// <summary>The picture import's crop step for a picked file: the name, width, crop and
    /// preview, and IMPORT, which stores the cropped picture and places it on the canvas.</summary>
    private void OpenImportDecalDialog(string fileName, byte[] bytes)
    {
        Image source;
        try
        {
            source = DecalImportProcessor.Decode(bytes);
        }
        catch (Exception refusal) when (refusal is InvalidDataException or ArgumentException)
        {
            FlashIssues(refusal.Message);
            return;
        }
        var modal = UiModal.Open(_host, Loc.T("Import picture"), LayersDockWidth);
        var right = new VBoxContainer { SizeFlagsHorizontal = Control.SizeFlags.ExpandFill };
        right.AddThemeConstantOverride("separation", Mathf.RoundToInt(AppTheme.S(8)));
        modal.Content.AddChild(right);
        var nameEdit = new LineEdit
        {
            Text = DecalImportRules.CleanName(Path.GetFileNameWithoutExtension(fileName)),
            PlaceholderText = Loc.T("Name"),
            MaxLength = DecalImportRules.MaxNameLength,
            SizeFlagsHorizontal = Control.SizeFlags.ExpandFill,
        };
        right.AddChild(nameEdit);
        var preview = new TextureRect
        {
            ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize,
            StretchMode = TextureRect.StretchModeEnum.KeepAspectCentered,
            CustomMinimumSize = AppTheme.Size(0f, 160f),
        };
        var summary = UiKit.SansLabel("", 12, AppTheme.TextSecondary);
        var status = UiKit.SansLabel("", 12, AppTheme.Warning);
        status.Visible = false;
        Action import = RebuildDecalImportStepCrop(right, source, DecalCrop.None, preview,
            DecalImportRules.DefaultWidthCells, summary, new(), nameEdit, modal, status);
        right.AddChild(status);
        modal.AddAction(Loc.T("CANCEL"), modal.Close);
        modal.AddAction(Loc.T("IMPORT"), import, primary: true);
        modal.Closing += source.Dispose;
    }

    /// <summary>Whether a top-bar control exists and is showing.</summary>
    private static bool IsShown(Control control) =>
        control is not null && GodotObject.IsInstanceValid(control) && control.Visible;

    /// <summary>Sets the starting fuel of every selected tank, clamped to empty..full.</summary>
    private bool SetSelectedTankFillFraction(double fraction)
        => UpdateSelectedParts(new TankFillScope { clamped = Math.Clamp(fraction, 0.0, 1.0) }.Apply);

    /// <summary>Sets the starting charge of every selected battery, clamped to empty..full.</summary>
    private bool SetSelectedBatteryFillFraction(double fraction)
        => UpdateSelectedParts(new BatteryFillScope { clamped = Math.Clamp(fraction, 0.0, 1.0) }.Apply);
}
