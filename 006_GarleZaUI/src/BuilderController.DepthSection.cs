/*
 * Drives the builder's depth controls: dragging rows in the layers panel, the floating layers
 * button, and the DEPTH section of the part settings popup that moves a side booster in front of
 * or behind its core. AddDepthSection asks DepthMount what the selection is, then builds rows for
 * a booster or select-keys for a core, and returns how many rows it added. The position choice and
 * the copy button go through MountSelectedBooster or AddDepthCopies, which get a plan from
 * DepthMount; ApplyDepthMount commits that plan to parts, decals, layer names, stages and flight
 * program roles, then reselects, refreshes and rebuilds the popup. The layer commands at the end
 * pass a per-part lambda to UpdateSelectedParts, and that lambda returns null where a part keeps
 * its layer.
 */
using Godot;
using GarleZa.Core.Rocket.Blueprint;
using GarleZa.Core.Rocket.Decal;
using Decal = GarleZa.Core.Rocket.Decal.Decal;
using GarleZa.Core.Rocket.Parts;
using GarleZa.Core.Scripting;
using GarleZa.Core.Sim;
using GarleZa.Engine.Audio;
using System;
using System.Collections.Generic;
using System.Globalization;

namespace GarleZa.UI;

internal sealed partial class BuilderController
{
    /// <summary>
    /// Swaps two rows in both the list and the container, which keeps each panel's child index
    /// equal to its row index. The second MoveChild repairs the shift the first one causes. For
    /// example, with from 0 and to 3, children A,x,y,B become x,y,B,A and then B,x,y,A.
    /// </summary>
    private void SwapLayerRows(int from, int to)
    {
        (_layerRows[from], _layerRows[to]) = (_layerRows[to], _layerRows[from]);
        _layerRowsBox.MoveChild(_layerRows[to].Panel, to);
        _layerRowsBox.MoveChild(_layerRows[from].Panel, from);
    }

    /// <summary>
    /// Finishes a row drag; apply false cancels it. The drag fields are copied into locals first
    /// because they are cleared before any of the work below.
    /// </summary>
    private void EndLayerRowDrag(bool apply)
    {
        var drag = _layerDrag;
        if (drag == null)
            return;
        var lifted = _layerDragLifted;
        // Where the dragged row sits now, after the swaps made while dragging. Read before
        // _layerDrag is cleared.
        int fromRow = _layerRows.IndexOf(drag);
        _layerDrag = null;
        _layerDragLifted = false;
        // Scroll dragging is turned on again only if the scroll container still exists.
        if (_layerDragScroll != null && GodotObject.IsInstanceValid(_layerDragScroll))
            _layerDragScroll.DragEnabled = true;
        _layerDragScroll = null;
        UpdateProcessEnabled();
        // A row that was never lifted has not moved, so there is nothing to restack.
        if (!lifted)
        {
            // A bare tap on a touch row opens the rename box.
            if (apply && AppTheme.IsMobile && GodotObject.IsInstanceValid(drag.Panel))
                OpenRenameLayerDialog(drag.Layer);
            return;
        }
        // Undoes the lifted look: the raised z-order and the highlight stylebox.
        if (GodotObject.IsInstanceValid(drag.Panel))
        {
            drag.Panel.ZIndex = 0;
            drag.Panel.AddUiStyleboxOverride("panel", new StyleBoxEmpty());
        }
        _layerRowsBox?.QueueSort();
        // Commits only when applied and the row ended somewhere else. For example, a drag from row
        // 1 to row 3 calls RestackLayer(1, 3). Otherwise the rows are cleared and rebuilt from the
        // blueprint, which drops any swaps made on screen.
        if (apply && fromRow >= 0 && fromRow != _layerDragFrom)
            RestackLayer(_layerDragFrom, fromRow);
        else
        {
            _layerRows.Clear();
            SyncLayersUi();
        }
    }

    /// <summary>
    /// Keeps the button's pressed state in step with the panel without firing its toggle signal.
    /// Icon, colours and tooltip are redone only when the visibility generation has changed since
    /// the last styling.
    /// </summary>
    private void SyncLayersFab()
    {
        if (_layersFab == null || !GodotObject.IsInstanceValid(_layersFab))
            return;
        bool open = LayersPanelOpen;
        if (_layersFab.ButtonPressed != open)
            _layersFab.SetPressedNoSignal(open);
        int generation = _layerVisibility.Generation;
        if (_layersFabGeneration == generation)
            return;
        _layersFabGeneration = generation;
        bool hiding = _layerVisibility.AnyHidden;
        _layersFab.Text = hiding ? LucideIcons.EyeOff : LucideIcons.Eye;
        _layersFab.AddUiColorOverride("font_color", hiding ? AppTheme.Warning : AppTheme.TextPrimary);
        _layersFab.AddUiColorOverride("font_hover_color", hiding ? AppTheme.Warning : AppTheme.TextPrimary);
        // The plural form follows the hidden count. One hidden layer gives "Layers: 1 layer
        // hidden".
        string tip = hiding
            ? Loc.P(_layerVisibility.HiddenCount, "Layers: {0} layer hidden", "Layers: {0} layers hidden")
            : Loc.T("Layers");
        // Desktop tooltips also show the L shortcut.
        _layersFab.TooltipText = AppTheme.IsDesktop ? TooltipKeys.Compose(tip, "L") : tip;
    }

    /// <summary>
    /// Setting the cached generation to -1 makes SyncLayersFab restyle even when visibility has not
    /// changed, as long as the live generation is not -1.
    /// </summary>
    private void RestyleLayersFab()
    {
        _layersFabGeneration = -1;
        SyncLayersFab();
    }

    /// <summary>
    /// Returns 0 and adds nothing when the builder is embedded, in story mode, or has nothing
    /// selected.
    /// </summary>
    private int AddDepthSection(VBoxContainer root)
    {
        if (Embedded != null || _storyMode || _selectedInstanceIds.Count == 0)
            return 0;
        var depth = DepthMount.Describe(_blueprint, _selectedInstanceIds);
        if (depth != null)
            return AddBoosterDepthRows(root, depth);
        // Not a booster: a single selected part with boosters mounted in front of or behind it
        // gets select-keys instead.
        if (_selectedInstanceIds.Count == 1 && _selectedInstanceId is { } coreId
            && DepthMount.MountedAround(_blueprint, coreId) is { Count: > 0 } around)
            return AddCoreDepthRows(root, around);
        return 0;
    }

    /// <summary>
    /// Returns the number of rows added. The position row with its hint is 1, a welded note adds 1,
    /// and the copy button adds 1, so a welded side booster that is alone gives 3.
    /// </summary>
    private int AddBoosterDepthRows(VBoxContainer root, DepthBooster booster)
    {
        // alone means a side booster whose core has nothing mounted in front or behind yet.
        // pairOwned further needs more than one side booster on that core, which the hints call
        // its mirror twin.
        bool alone = booster.Position == DepthPosition.Side
            && DepthMount.MountedAround(_blueprint, booster.CoreId).Count == 0;
        bool pairOwned = alone && DepthMount.SideBoostersAround(_blueprint, booster.CoreId) > 1;
        var body = AddDockSection(root, Loc.T("DEPTH"), "DepthSection");
        body.TooltipText = Loc.T("Where this booster sits around the core in the side view");

        // Part clipping off hides the offer: the move would only be refused
        // for the collision it produces.
        if (!ClippingEnabled)
            return AddDepthNeedsClipping(body);
        var row = SettingRow();
        // The choice index is the DepthPosition value, so the callback casts it straight back.
        var choice = UiKit.ChoiceRow(Loc.T("Position"), Array.ConvertAll(DepthPositionLabels, Loc.T), (int)booster.Position,
            i => MountSelectedBooster(booster, (DepthPosition)i), Array.ConvertAll(DepthPositionTips, Loc.T));
        choice.Name = "DepthPosition";
        row.AddChild(choice);
        string hintText;
        switch (booster.Position)
        {
            case DepthPosition.Front:
                hintText = Loc.T("Drawn over the core. When its decoupler fires, it drops away through the core without touching it.");
                break;
            case DepthPosition.Back:
                hintText = Loc.T("Hidden behind the core. When its decoupler fires, it drops away through the core without touching it.");
                break;
            default:
                // Three side-view hints: one for a booster with a twin, one for a lone booster,
                // and one for a core that already has depth boosters.
                hintText = pairOwned
                    ? Loc.T("Front and Back move this one over the core. To keep it beside the core and still show boosters all around, use ADD FRONT AND BACK: with its mirror twin, that makes four.")
                    : alone
                        ? Loc.T("Front and Back move this one over the core. ADD FRONT AND BACK keeps it beside the core and adds one booster in front and one behind.")
                        : Loc.T("Front and Back move it over the core, as a side view shows boosters all around a rocket.");
                break;
        }
        var hintLabel = PartSettingsHint(hintText);
        hintLabel.Name = "DepthHint";
        row.AddChild(hintLabel);
        body.AddChild(row);

        int rows = 1;
        if (booster.WeldedIntoCore)
        {
            var weldedNote = UiKit.BodyLabel(Loc.T("Welded into the core: it will not separate. Choose Front or Back."), 11, AppTheme.Warning);
            weldedNote.Name = "DepthWelded";
            body.AddChild(weldedNote);
            rows++;
        }

        if (alone)
        {
            var copies = UiKit.OutlinedButton(Loc.T("ADD FRONT AND BACK"), () =>
            {
                UiAudio.Instance?.PlayClick();
                AddDepthCopies(booster);
            });
            copies.Name = "DepthAddCopies";
            copies.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
            copies.TooltipText = pairOwned
                ? Loc.T("Keep this booster and add copies in front of and behind the core. With its mirror twin, that makes four.")
                : Loc.T("Keep this booster and add copies in front of and behind the core");
            body.AddChild(copies);
            rows++;
        }
        return rows;
    }

    /// <summary>
    /// Always adds two rows: the explanation and a button that turns clipping on. Rebuilding the
    /// open popup then shows the position row in their place.
    /// </summary>
    private int AddDepthNeedsClipping(VBoxContainer body)
    {
        var s = PartSettingsHint(Loc.T("Boosters in front of and behind the core overlap it in this side view, so they need part clipping."));
        s.Name = "DepthNeedsClipping";
        body.AddChild(s);
        var b = UiKit.OutlinedButton(Loc.T("TURN ON PART CLIPPING"), () =>
        {
            UiAudio.Instance?.PlayClick();
            SetPartClipping(true);
            if (_partSettingsPopup != null)
                RebuildPartSettingsPopup();
            ShowBuilderToast(Loc.T("Part clipping is on. Turn it off in the builder settings."));
            ScrollDepthIntoView();
        });
        b.Name = "DepthEnableClipping";
        b.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
        b.TooltipText = Loc.T("Allow overlapping parts in Sandbox, the same as the builder settings switch");
        body.AddChild(b);
        return 2;
    }

    /// <summary>
    /// One select-key per mounted booster. Anything that is not Front is counted and labelled as
    /// back.
    /// </summary>
    private int AddCoreDepthRows(VBoxContainer root, List<DepthBooster> around)
    {
        var body = AddDockSection(root, Loc.T("DEPTH"), "DepthBoostersSection");
        var keys = new HFlowContainer { Name = "DepthBoosterKeys", SizeFlagsHorizontal = Control.SizeFlags.ExpandFill };
        int gap = Mathf.RoundToInt(AppTheme.S(8));
        keys.AddThemeConstantOverride("h_separation", gap);
        keys.AddThemeConstantOverride("v_separation", gap);
        int frontCount = 0, backCount = 0;
        foreach (var mounted in around)
        {
            if (mounted.Position == DepthPosition.Front)
                frontCount++;
            else
                backCount++;
        }
        // Keys are numbered only when their side has more than one booster. Two front and one back
        // give SELECT FRONT 1, SELECT FRONT 2 and SELECT BACK, named DepthSelectFront1,
        // DepthSelectFront2 and DepthSelectBack.
        int frontIndex = 0, backIndex = 0;
        foreach (var booster in around)
        {
            bool front = booster.Position == DepthPosition.Front;
            int index = front ? ++frontIndex : ++backIndex;
            bool numbered = (front ? frontCount : backCount) > 1;
            var key = UiKit.OutlinedButton(
                front ? numbered ? Loc.F("SELECT FRONT {0}", index) : Loc.T("SELECT FRONT")
                      : numbered ? Loc.F("SELECT BACK {0}", index) : Loc.T("SELECT BACK"),
                () =>
                {
                    UiAudio.Instance?.PlayClick();
                    SelectBooster(booster.PartIds);
                    ScrollDepthIntoView();
                });
            key.Name = (front ? "DepthSelectFront" : "DepthSelectBack") + (numbered ? index.ToString(CultureInfo.InvariantCulture) : "");
            key.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
            key.TooltipText = front
                ? Loc.T("Select the booster in front of this part")
                : Loc.T("Select the booster hidden behind this part");
            keys.AddChild(key);
        }
        body.AddChild(keys);
        // A hidden-booster hint is added only when some booster sits behind, which makes 2 rows.
        if (backCount > 0)
        {
            body.AddChild(PartSettingsHint(Loc.P(backCount,
                "The booster behind this part is hidden by it: select it here, or hide the layers in front of it.",
                "The boosters behind this part are hidden by it: select them here, or hide the layers in front of them.")));
            return 2;
        }
        return 1;
    }

    /// <summary>
    /// Picking the current position is a no-op and returns false. NewPartId is handed over so the
    /// plan can name any parts it creates.
    /// </summary>
    private bool MountSelectedBooster(DepthBooster booster, DepthPosition target)
    {
        if (target == booster.Position)
            return false;
        var result = DepthMount.Plan(_blueprint, booster.PartIds, target, false, NewPartId);
        var done = target switch
        {
            DepthPosition.Front => Loc.T("Booster moved in front of the core"),
            DepthPosition.Back => Loc.T("Booster moved behind the core"),
            _ => Loc.T("Booster moved beside the core"),
        };
        // On success, ApplyDepthMount has already rebuilt the popup and scrolled.
        if (ApplyDepthMount(booster, result, done, target))
            return true;
        // The refused collision must show as refused: the open popup keeps
        // its old tile lit until it is rebuilt.
        if (_partSettingsPopup != null)
            RebuildPartSettingsPopup();
        ScrollDepthIntoView();
        return false;
    }

    /// <summary>
    /// No target is passed, so a NoLayer refusal gets the wording for both sides.
    /// </summary>
    private bool AddDepthCopies(DepthBooster booster)
    {
        var result = DepthMount.PlanFrontAndBack(_blueprint, booster.PartIds, NewPartId);
        return ApplyDepthMount(booster, result, Loc.T("Added boosters in front of and behind the core"));
    }

    /// <summary>
    /// Selects every given id, then chooses which part leads the selection. The previous lead stays
    /// if it is still selected and is not a separator.
    /// </summary>
    private void SelectBooster(IReadOnlyList<string> ids)
    {
        string prevLead = _selectedInstanceId;
        SelectMany(ids);
        if (prevLead != null && _selectedInstanceIds.Contains(prevLead))
        {
            var liveLead = FindByInstanceId(prevLead);
            if (liveLead != null)
            {
                var liveDef = PartCatalog.Resolve(liveLead);
                if (liveDef != null && !liveDef.ActsAsSeparator)
                    return;
            }
        }
        // Otherwise the largest non-separator by area takes the lead. With areas 2 and 3, the
        // second part wins. Because of <=, a tie keeps the earlier part. If every part is a
        // separator or unresolved, the lead is not promoted.
        string primaryId = null;
        double primaryArea = -1;
        foreach (string part in ids)
        {
            var blueprintPart = FindByInstanceId(part);
            if (blueprintPart == null)
                continue;
            var partDef = PartCatalog.Resolve(blueprintPart);
            if (partDef == null || partDef.ActsAsSeparator)
                continue;
            var (_, _, width, height) = PartPlacement.RectMetres(partDef, blueprintPart);
            double area = width * height;
            // The largest non-separator part leads the selection.
            if (area <= primaryArea)
                continue;
            primaryArea = area;
            primaryId = part;
        }
        if (primaryId != null)
            PromoteSelectionPrimary(primaryId);
    }

    // After an edit rebuilds the depth column, bring it into view if off-screen.
    private void ScrollDepthIntoView()
    {
        var scroll = _partSettingsPopupScroll;
        if (scroll == null || !GodotObject.IsInstanceValid(scroll))
            return;
        var tree = scroll.GetTree();
        // Runs once on the next process frame, after the rebuilt popup exists. The handler
        // unsubscribes itself first, and the scroll container is checked again because it may have
        // been freed in the meantime.
        void op()
        {
            tree.ProcessFrame -= op;
            if (!GodotObject.IsInstanceValid(scroll))
                return;
            Control target = scroll.FindChild("DepthSection", true, false) as Control;
            // Booster rows are preferred; the core's key section is the fallback.
            target ??= scroll.FindChild("DepthBoostersSection", true, false) as Control;
            if (target != null)
                scroll.EnsureControlVisible(target);
        }
        tree.ProcessFrame += op;
    }

    /// <summary>
    /// Post-increment: a counter of 41 yields "p41" and leaves the counter at 42.
    /// </summary>
    private string NewPartId()
    {
        return $"p{_instanceCounter++}";
    }

    /// <summary>
    /// Refuses when clipping is off, when the booster holds a locked import, or when the plan was
    /// refused. A plan with no parts and no refusal is reported as NothingSelected, which shows
    /// "Select a booster on its decoupler".
    /// </summary>
    private bool ApplyDepthMount(DepthBooster booster, DepthMountResult result, string done, DepthPosition? target = null)
    {
        if (!ClippingEnabled)
            return false;
        if (HasLockedImports && ContainsLockedImport(new HashSet<string>(booster.PartIds)))
        {
            RejectLockedImportEdit();
            return false;
        }
        if (result.Refusal != null || result.Parts == null)
        {
            ShowBuilderToast(DepthRefusalText(result.Refusal ?? DepthMountRefusal.NothingSelected, target), null, null, null, true);
            return false;
        }
        // Undo is pushed before the first change to the blueprint.
        PushUndo();
        var newDecals = new List<Decal>();
        // Each entry in result.Copies maps an original booster part id to the id of its new copy.
        // For every copy, the new parts are looked up in result.Parts in the same order as the
        // originals, and the originals' decals are copied onto them.
        if (result.Copies.Count > 0)
        {
            var oldCopies = new List<GridPart>(booster.PartIds.Count);
            foreach (string oldId in booster.PartIds)
                if (FindByInstanceId(oldId) is GridPart found)
                    oldCopies.Add(found);
            var newById = new Dictionary<string, GridPart>();
            foreach (GridPart part in result.Parts)
                newById[part.InstanceId] = part;
            foreach (IReadOnlyDictionary<string, string> copy in result.Copies)
            {
                var userParts = new List<GridPart>(oldCopies.Count);
                foreach (GridPart oldCopy in oldCopies)
                    userParts.Add(newById[copy[oldCopy.InstanceId]]);
                newDecals.AddRange(CopiedDecals(_blueprint.Decals, oldCopies, userParts, copy));
            }
        }
        // Copies get the copied decals added; a plain move lets existing decals follow their
        // parts.
        _blueprint = _blueprint.With(parts: result.Parts, decals: result.Copies.Count > 0 ? WithCopiedDecals(newDecals) : DecalsFollowing(result.Parts));
        var withParts = _blueprint;
        // Layer names are worked out in a second step because NameDepthLayers reads the parts from
        // _blueprint, so the new parts must already be stored there.
        _blueprint = withParts.With(layerNames: NameDepthLayers(result.MountedIds, booster.CoreId));
        int missedRoles = 0;
        // Copies also join the originals' stages, and each copy is added to the flight program
        // roles. missedRoles sums the parts that could not be fitted into a role.
        if (result.Copies.Count > 0)
        {
            var stages = _stageDrafts;
            foreach (IReadOnlyDictionary<string, string> copy in result.Copies)
                stages = StageOps.IncludeCopies(stages, copy);
            ApplyStageEdit(new List<StageSpec>(stages));
            if (_flightProgram != null)
                foreach (IReadOnlyDictionary<string, string> copy in result.Copies)
                {
                    var roles = FlightProgramRoleCopies.IncludeCopies(_flightProgram, copy);
                    _flightProgram = roles.Program;
                    missedRoles += roles.Skipped;
                }
        }
        // Mounted parts are looked up in the updated blueprint so their layers are made visible
        // and the moved booster does not vanish behind a hidden layer.
        var newParts = new List<GridPart>(result.MountedIds.Count);
        foreach (string id in result.MountedIds)
            if (FindByInstanceId(id) is GridPart found)
                newParts.Add(found);
        RevealLayersOf(newParts);
        // A move reselects the booster; added copies are flashed on the canvas instead.
        if (result.Copies.Count == 0)
            SelectBooster(result.MountedIds);
        RefreshAll();
        _canvas.QueueRedraw();
        if (result.Copies.Count > 0)
            _canvas.Controller.FlashRetainedSection(result.MountedIds);
        // If roles were missed, the toast is a warning with a count, e.g. "2 copied parts were
        // left out of full automation roles".
        ShowBuilderToast(missedRoles > 0
            ? Loc.P(missedRoles,
                "{0} copied part was left out of a full automation role",
                "{0} copied parts were left out of full automation roles")
            : done,
            null, null, null, missedRoles > 0);
        if (_partSettingsPopup != null)
            RebuildPartSettingsPopup();
        ScrollDepthIntoView();
        return true;
    }

    /// <summary>
    /// Returns the layer name map, made copy-on-write through tidied so the blueprint's own map is
    /// never changed. It first drops the booster names, localized or English, from layers that no
    /// part uses any more.
    /// </summary>
    private IReadOnlyDictionary<int, string> NameDepthLayers(IReadOnlyList<string> mountedIds, string coreId)
    {
        var layerNames = _blueprint.LayerNames;
        var front = Loc.T("Front boosters");
        var back = Loc.T("Back boosters");
        int coreLayer = FindByInstanceId(coreId)?.Layer ?? 0;
        // A name on an empty layer belongs to a column that has been taken apart.
        var usedLayers = new HashSet<int>();
        foreach (var p in _blueprint.Parts)
            usedLayers.Add(p.Layer);
        Dictionary<int, string> tidied = null;
        foreach (var name in layerNames)
        {
            int layer = name.Key;
            string label = name.Value;
            if (usedLayers.Contains(layer) || (label != front && label != back && label != "Front boosters" && label != "Back boosters"))
                continue;
            tidied ??= new Dictionary<int, string>(layerNames);
            tidied.Remove(layer);
        }
        if (tidied != null)
            layerNames = tidied;
        // Then each layer holding a mounted part, other than the core's own layer, gets a name if
        // it has none and holds only mounted parts. Higher than the core is front, lower is back:
        // with the core on 0, a booster alone on 2 becomes "Front boosters" and one on -1 becomes
        // "Back boosters".
        var wasEmpty = new HashSet<string>(mountedIds);
        var newLayers = new HashSet<int>();
        foreach (var p in _blueprint.Parts)
            if (wasEmpty.Contains(p.InstanceId) && p.Layer != coreLayer)
                newLayers.Add(p.Layer);
        foreach (int layer in newLayers)
        {
            // A name that is already there, such as one the user typed, is kept.
            if (layerNames.ContainsKey(layer))
                continue;
            bool unnamed = true;
            foreach (var p in _blueprint.Parts)
                if (p.Layer == layer && !wasEmpty.Contains(p.InstanceId))
                {
                    unnamed = false;
                    break;
                }
            if (!unnamed)
                continue;
            tidied ??= new Dictionary<int, string>(layerNames);
            tidied[layer] = layer > coreLayer ? front : back;
            layerNames = tidied;
        }
        return layerNames;
    }

    /// <summary>
    /// Maps a planner refusal to toast text. NothingSelected and any value without its own case
    /// fall to the decoupler hint. For NoLayer, a null target means both sides.
    /// </summary>
    private static string DepthRefusalText(DepthMountRefusal refusal, DepthPosition? target) => refusal switch
    {
        DepthMountRefusal.MissesCore => Loc.T("Centered over the core, the decoupler no longer reaches it"),
        DepthMountRefusal.NoFreeGroup => Loc.T("Every collision group is taken around this booster"),
        DepthMountRefusal.StaysAttached => Loc.T("Something else still holds this booster to the core"),
        DepthMountRefusal.NoRoomBeside => Loc.T("There is no free side of the core for this booster"),
        DepthMountRefusal.NoLayer => target switch
        {
            DepthPosition.Front => Loc.T("No free layer is left in front of the core"),
            DepthPosition.Back => Loc.T("No free layer is left behind the core"),
            _ => Loc.T("No free layer is left in front of or behind the core"),
        },
        _ => Loc.T("Select a booster on its decoupler"),
    };

    internal string LayerLabel(int layer) =>
        BuilderLayerVisibility.DisplayName(layer, _blueprint.LayerNames);

    /// <summary>
    /// Moves each selected part by delta layers, clamped. A part that clamping leaves where it is
    /// gives null.
    /// </summary>
    public bool ShiftSelectedLayer(int delta) =>
        UpdateSelectedParts(p =>
        {
            int layer = GridPart.ClampLayer(p.Layer + delta);
            return layer == p.Layer ? null : new GridPart(p) { Layer = layer };
        });

    /// <summary>
    /// Finds the topmost (front) or bottommost layer among parts that are not moving, where moving
    /// means the selection plus its mirror counterparts. For parts on -1, 0 and 2, front gives 2.
    /// extreme stays null when every part is moving.
    /// </summary>
    public bool MoveSelectedLayerToExtreme(bool front)
    {
        if (_selectedInstanceIds.Count == 0)
            return false;
        var moving = ExpandPartIdsWithMirrorCounterparts(_selectedInstanceIds);
        int? extreme = null;
        foreach (var p in _blueprint.Parts)
        {
            if (moving.Contains(p.InstanceId))
                continue;
            extreme = front
                ? Math.Max(extreme ?? p.Layer, p.Layer)
                : Math.Min(extreme ?? p.Layer, p.Layer);
        }
        return UpdateSelectedParts(p =>
        {
            // PastStack picks the target layer, or null to leave the part where it is.
            if (BuilderLayerVisibility.PastStack(p.Layer, extreme, front) is not int layer)
                return null;
            return new GridPart(p) { Layer = layer };
        });
    }

    /// <summary>
    /// The filter accepts every selected part, so all of them can toggle the above-fairings flag.
    /// </summary>
    public bool ToggleSelectedAboveFairings() =>
        ToggleSelectedPartFlag(
            _ => true,
            p => p.AboveFairings,
            (p, v) => new GridPart(p) { AboveFairings = v });
}
