using System;
using System.Collections.Generic;
using System.Linq;
using GarleZa.Core.Rocket.Blueprint;
using GarleZa.Core.Rocket.Parts;
using GarleZa.Core.Sim;
using GarleZa.Persistence;

namespace GarleZa.UI;

internal sealed partial class BuilderController
{
    /// <summary>
    /// Edits the selected hinges and their mirror counterparts; <paramref name="edit"/> gets each
    /// hinge and whether it reads mirrored, and a null result leaves the hinge alone. Returns
    /// whether anything changed.
    /// </summary>
    private bool EditSelectedHinges(Func<GridPart, bool, GridPart?> edit)
    {
        var own = new HashSet<string>(_selectedInstanceIds);
        // Compound members count as the user's own, so they are not flagged as counterparts.
        CompoundParts.ExpandSelection(_blueprint, own);
        var mirrored = SelectedHingesReadMirrored(); // decided once, before any edit
        bool changed = UpdateParts(ExpandPartIdsWithMirrorCounterparts(_selectedInstanceIds), p =>
        {
            if (PartCatalog.Resolve(p)?.Hinge == null) return null;
            // The flag is true for mirror counterparts outside the selection and for selected
            // hinges read as mirrored.
            var next = edit(p, !own.Contains(p.InstanceId) || mirrored.Contains(p.InstanceId));
            // Non-hinge parts, refused edits and hinges whose settings did not change yield null.
            return next == null || HingeTravel.SameSettings(p, next) ? null : next;
        }, false, null);
        _canvas.QueueRedraw();
        return changed;
    }

    private string HingeTipHint(GridPart hinge)
    {
        // The faster of turn and return speed is checked against the tip limit.
        var wish = Math.Max(HingeTravel.TurnSpeed(hinge), HingeTravel.ReturnSpeed(hinge));
        var reach = HingeTravel.TipLimited(_blueprint, hinge, wish);
        // Written as a negation so a NaN reach or wish also yields no hint.
        if (!(reach < wish)) return ""; // tip is not the gate at this setting
        return Loc.F("This arm turns at most {0}, so its far end stays under {1:0} m/s.",
            FormatHingeSpeed(reach), 12d);
    }

    private static string FormatHingeAngle(double rad) => HingeSettingText.Angle(rad);

    private static string FormatHingeLimit(double rad) => HingeSettingText.Limit(rad);

    private static string FormatHingeSpeed(double radPerSec) => HingeSettingText.Speed(radPerSec);

    // =========================================================================
    // Imported-design lock (EVA)
    // =========================================================================

    /// <summary>True while this session's blueprint still carries groups protecting inventory parts.</summary>
    private bool HasLockedImports
    {
        get
        {
            var groups = Embedded?.ImportGroups;
            if (groups == null) return false;
            // The answer changes only with the blueprint or the groups, so it is
            // remembered against both.
            if (!ReferenceEquals(_importPresenceBlueprint, _blueprint) || _importPresenceCount != groups.Groups.Count)
            {
                _importPresenceBlueprint = _blueprint;
                _importPresenceCount = groups.Groups.Count;
                _importsPresent = _blueprint.Parts.Any(p => groups.Contains(p.InstanceId));
            }
            return _importsPresent;
        }
    }

    /// <summary>
    /// The session's EVA import groups, whose part ids are protected.
    /// </summary>
    internal EvaImportGroups LockedImportGroups => Embedded?.ImportGroups;

    internal bool IsLockedImportPart(string id) => LockedImportGroups?.Contains(id) ?? false;

    /// <summary>
    /// The current selection reaches any protected inventory part.
    /// </summary>
    internal bool HasLockedImportSelection => ContainsLockedImport(_selectedInstanceIds);

    private bool ContainsLockedImport(HashSet<string> ids)
    {
        foreach (var id in ids) if (IsLockedImportPart(id)) return true;
        return false;
    }

    /// <summary>
    /// Grow a selection to the whole of every protected group it touches.
    /// </summary>
    private void ExpandImportedSelection(HashSet<string> ids) =>
        Embedded?.ImportGroups?.ExpandSelection(_blueprint, ids);

    /// <summary>
    /// Refuse a change that would alter protected inventory, with one quiet status line.
    /// </summary>
    private bool RejectLockedImportEdit()
    {
        if (_issuesLabel != null)
            FlashIssues(Loc.T("Imported builds move as one piece. Confirm the build, then edit it to change individual parts."));
        // Returns true whether or not the status line could be shown.
        return true;
    }

    /// <summary>
    /// True when a proposed change to the blueprint leaves the protected inventory as it
    /// found it; a refusal shows one status line.
    /// </summary>
    private bool AcceptLockedImportEdit(GridBlueprint before, GridBlueprint after)
    {
        // Restores and sessions without groups skip the lock.
        if (_restoringBlueprint || Embedded?.ImportGroups is not { Groups.Count: > 0 } groups)
            return true;
        if (!groups.AllowsEdit(before, after))
        {
            RejectLockedImportEdit();
            return false;
        }
        // Decal checks are skipped while locked art is being moved, with no locked parts present,
        // or with decals unchanged.
        if (_movingLockedImportArt || !HasLockedImports || before.Decals.SequenceEqual(after.Decals))
            return true;
        var liveLocked = new HashSet<string>(after.Parts
            .Where(p => groups.Contains(p.InstanceId))
            .Select(p => p.InstanceId));
        // Every locked part is gone, so no art is protected.
        if (liveLocked.Count == 0) return true;
        // Art is protected only for groups that still have a live part.
        var protectedArt = new HashSet<string>(groups.Groups
            .Where(g => g.PartIds.Any(liveLocked.Contains))
            .SelectMany(g => g.DecalIds));
        var existing = new HashSet<string>(before.Decals.Select(d => d.InstanceId));
        var decalsBefore = before.Decals.Where(d => protectedArt.Contains(d.InstanceId)).ToArray();
        // New decals with ids absent before are counted on the after side only, so adding any
        // decal is refused while a protected group still has a live part.
        var decalsAfter = after.Decals.Where(d => protectedArt.Contains(d.InstanceId) || !existing.Contains(d.InstanceId)).ToArray();
        // A plain sequence match is tried first; the encoded comparison then accepts differences
        // the codec does not keep.
        if (decalsBefore.SequenceEqual(decalsAfter) ||
            BlueprintCodec.Encode(GridBlueprint.Empty.With(decals: decalsBefore)) ==
            BlueprintCodec.Encode(GridBlueprint.Empty.With(decals: decalsAfter)))
            return true;
        RejectLockedImportEdit();
        return false;
    }

    /// <summary>
    /// Drop the art of every protected group whose parts the delete removed entirely.
    /// </summary>
    private GridBlueprint DropDeletedImportArt(GridBlueprint before, GridBlueprint after)
    {
        // Only a shrinking part count can be a delete; otherwise the blueprint is returned as is.
        var groups = before.Parts.Count > after.Parts.Count ? Embedded?.ImportGroups : null;
        if (groups == null || groups.Groups.Count == 0) return after;
        // Only groups that had a part before and have none after lose their art; a partly deleted
        // group keeps it.
        var removed = new HashSet<string>(groups.Groups
            .Where(g => g.PartIds.Any(id => before.ByInstanceId(id) != null) && !g.PartIds.Any(id => after.ByInstanceId(id) != null))
            .SelectMany(g => g.DecalIds));
        return removed.Count == 0 ? after : after.With(decals: after.Decals.Where(d => !removed.Contains(d.InstanceId)).ToArray());
    }

    private void RefreshStyledInfoPanelIfOpen()
    {
        if (_styledInfoPanelKind == StyledInfoPanelKind.None) return;
        // A freed or closing panel is forgotten instead of rebuilt.
        if (_styledInfoPanel == null || _styledInfoPanel.IsQueuedForDeletion() || _styledInfoPanel.IsClosing)
        {
            _styledInfoPanelKind = StyledInfoPanelKind.None;
            _styledInfoPanel = null;
        }
        else
        {
            ClearChildren(_styledInfoPanel.Content);
            switch (_styledInfoPanelKind)
            {
                case StyledInfoPanelKind.RocketInfo:       _styledInfoPanel.SetTitle(Loc.T("ROCKET INFO")); BuildRocketInfoRows(_styledInfoPanel.Content); break;
                case StyledInfoPanelKind.BuilderSettings:  _styledInfoPanel.SetTitle(Loc.T("BUILDER SETTINGS")); BuildBuilderSettingsRows(_styledInfoPanel.Content); break;
                // Issues rows receive the panel itself rather than its content.
                case StyledInfoPanelKind.Issues:           BuildIssuesRows(_styledInfoPanel); break;
            }
        }
    }

    private static void ClearChildren(Godot.Node parent)
    {
        foreach (var child in parent.GetChildren())
        {
            // QueueFree only frees at frame end, so detaching first keeps old rows from sitting
            // beside the rebuilt ones.
            parent.RemoveChild(child);
            child.QueueFree();
        }
    }

    /// <summary>
    /// A closing panel counts as closed, so the toggle reopens it.
    /// </summary>
    private void ToggleRocketInfoPopup() { if (_styledInfoPanelKind == StyledInfoPanelKind.RocketInfo && _styledInfoPanel is { IsClosing: false }) CloseStyledInfoPanel(); else ShowRocketInfoPopup(); }

    private void ToggleBuilderSettingsPopup() { if (_styledInfoPanelKind == StyledInfoPanelKind.BuilderSettings && _styledInfoPanel is { IsClosing: false }) CloseStyledInfoPanel(); else ShowBuilderSettingsPopup(); }

    private void CloseStyledInfoPanel()
    {
        var panel = _styledInfoPanel;
        // Fields are cleared before Close, so the Closed handler sees a different panel and leaves
        // state alone.
        _styledInfoPanel = null;
        _styledInfoPanelKind = StyledInfoPanelKind.None;
        if (panel == null) return;
        panel.Close();
    }

    private void OpenStyledInfoPanel(StyledInfoPanelKind kind)
    {
        HidePartInfo();
        CloseStyledInfoPanel();
        UiModal modal = kind switch
        {
            StyledInfoPanelKind.RocketInfo      => BuilderRocketInfoDialog.Open(_host),
            StyledInfoPanelKind.BuilderSettings => BuilderSettingsDialog.Open(_host),
            StyledInfoPanelKind.Issues          => BuilderIssuesDialog.Open(_host, IssuesDialogTitle()),
            _                                   => throw new ArgumentOutOfRangeException(nameof(kind))
        };
        _styledInfoPanel = modal;
        _styledInfoPanelKind = kind;
        // A late Closed from a panel that has since been replaced must not clear the newer one.
        modal.Closed += () => { if (!ReferenceEquals(_styledInfoPanel, modal)) return; _styledInfoPanel = null; _styledInfoPanelKind = StyledInfoPanelKind.None; };
        RefreshStyledInfoPanelIfOpen();
    }
}
