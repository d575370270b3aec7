/*
 * Keeps builder edits inside a circular reach when the builder is embedded in an external world
 * view, and also holds part-copy helpers, rotated cell sizes and the launch funding banner. The
 * circle comes from the embedded host's callback, and placement, drag, import transforms,
 * selection and whole-edit acceptance are each tested against it. Several caches reuse earlier
 * reach results until the blueprint reference, circle, PartCatalog.Generation or import group
 * count changes, so per-frame polls stay cheap. Restores and far-edit cleanup raise
 * _trustedEmbeddedReach inside try/finally so that AcceptEmbeddedReachEdit lets them through.
 * Reach toasts are throttled so a repeated message is shown at most once per second.
 */
using Godot;
using System.Collections.Generic;
using System.Text.Json;
using Core = GarleZa.Core;
using GarleZa.Core.Rocket;
using GarleZa.Core.Rocket.Blueprint;
using GarleZa.Core.Career;
using GarleZa.Core.Rocket.Parts;
using GarleZa.Core.Maths;
using GarleZa.Core.Sim;
using GarleZa.Engine.Audio;

namespace GarleZa.UI;

internal sealed partial class BuilderController
{
    /// <summary>
    /// Copies a part and changes only its grid cell; every other setting comes from the source
    /// part.
    /// </summary>
    private static GridPart CopyPartAt(GridPart p, long x, long y)
        => CopyPartWith(p, gridX: x, gridY: y);

    /// <summary>
    /// Starts from the copy constructor and then overwrites each listed member, taking the argument
    /// when it is non-null and the source's value otherwise. Because null means "keep", this helper
    /// cannot clear a string field such as CrewNames to null.
    /// </summary>
    private static GridPart CopyPartWith(GridPart p,
        string instanceId = null, string catalogId = null,
        long? gridX = null, long? gridY = null,
        double? tankFillFraction = null, double? batteryFillFraction = null,
        bool? engineEnabled = null, int? engineMultiplier = null,
        int? parachuteCanopyCount = null, bool? parachuteAutoFullDeploy = null,
        bool? deployedAtSpawn = null, bool? wheelEnabled = null,
        double? wheelSuspensionScale = null, double? wheelTorqueScale = null,
        bool? reactionWheelEnabled = null, bool? rcsEnabledAtSpawn = null,
        int? crewCount = null, string crewSpeciesCodes = null, string crewNames = null,
        bool? cabinLightsOn = null, int? beaconModeCode = null, double? beaconPeriodSeconds = null,
        bool? colliderDisabled = null, int? rotation = null, bool? mirrored = null) => new(p)
        {
            InstanceId = instanceId ?? p.InstanceId,
            CatalogId = catalogId ?? p.CatalogId,
            GridX = gridX ?? p.GridX,
            GridY = gridY ?? p.GridY,
            TankFillFraction = tankFillFraction ?? p.TankFillFraction,
            BatteryFillFraction = batteryFillFraction ?? p.BatteryFillFraction,
            EngineEnabled = engineEnabled ?? p.EngineEnabled,
            EngineMultiplier = engineMultiplier ?? p.EngineMultiplier,
            ParachuteCanopyCount = parachuteCanopyCount ?? p.ParachuteCanopyCount,
            ParachuteAutoFullDeploy = parachuteAutoFullDeploy ?? p.ParachuteAutoFullDeploy,
            DeployedAtSpawn = deployedAtSpawn ?? p.DeployedAtSpawn,
            WheelEnabled = wheelEnabled ?? p.WheelEnabled,
            WheelSuspensionScale = wheelSuspensionScale ?? p.WheelSuspensionScale,
            WheelTorqueScale = wheelTorqueScale ?? p.WheelTorqueScale,
            ReactionWheelEnabled = reactionWheelEnabled ?? p.ReactionWheelEnabled,
            RcsEnabledAtSpawn = rcsEnabledAtSpawn ?? p.RcsEnabledAtSpawn,
            CrewCount = crewCount ?? p.CrewCount,
            CrewSpeciesCodes = crewSpeciesCodes ?? p.CrewSpeciesCodes,
            CrewNames = crewNames ?? p.CrewNames,
            CabinLightsOn = cabinLightsOn ?? p.CabinLightsOn,
            BeaconModeCode = beaconModeCode ?? p.BeaconModeCode,
            BeaconPeriodSeconds = beaconPeriodSeconds ?? p.BeaconPeriodSeconds,
            ColliderDisabled = colliderDisabled ?? p.ColliderDisabled,
            Rotation = rotation ?? p.Rotation,
            Mirrored = mirrored ?? p.Mirrored,
        };

    /// <summary>
    /// An odd rotation swaps width and height. For example, a 2×3 definition gives (3, 2) at rot 1
    /// and (2, 3) at rot 2. Because the test is a bitwise AND, rot -1 also counts as odd.
    /// </summary>
    public static (long w, long h) RotatedCellSize(PartDef def, int rot)
    {
        long w = WidthCells(def), h = HeightCells(def);
        return (rot & 1) == 0 ? (w, h) : (h, w);
    }

    /// <summary>
    /// Returns the four corners in order around the rectangle: (minX,maxY), (maxX,maxY),
    /// (maxX,minY), (minX,minY).
    /// </summary>
    private static Core.Maths.Vec2D[] CellRectOutline(double minX, double minY, double maxX, double maxY)
        => new Core.Maths.Vec2D[] { new(minX, maxY), new(maxX, maxY), new(maxX, minY), new(minX, minY) };

    /// <summary>
    /// This overload passes the part itself to PartOrientation.CellSize, so the part's own
    /// orientation fields decide the result rather than a bare rotation number.
    /// </summary>
    public static (long w, long h) RotatedCellSize(GridPart part, PartDef def)
        => PartOrientation.CellSize(part, def);

    /// <summary>
    /// Automation is always allowed for a training request. Without a program it is allowed outside
    /// story mode; with one, it requires the FlightAutomation capability.
    /// </summary>
    private bool BuilderAutomationAllowed
        => _trainingRequest != null
            || (_progression.Program is not { } program
                ? !_storyMode
                : ProgramResearch.IsCapabilityAvailable(
                    program.Rules, program.Economy, ProgramCapability.FlightAutomation));

    /// Launch funding is a cost view rather than a generic build bank. This banner
    /// uses the narrow launch quote; reusable carriers show the available funds.
    private void RefreshFundingBanner(bool visible)
    {
        // The readouts are built lazily on the first visible call and are placed beside
        // _colonyFlow under its parent. If the banner is never shown, nothing is created.
        if (_fundingReadouts == null && visible)
        {
            _fundingReadouts = new HBoxContainer();
            _fundingReadouts.AddThemeConstantOverride(
                "separation", Mathf.RoundToInt(AppTheme.S(12f)));
            _colonyFlow.GetParent().AddChild(_fundingReadouts);
            _launchCostReadout = new BuilderStatReadout
            {
                Caption = Loc.T("LAUNCH COST"), ValueFont = 12, CaptionFont = 11,
                SizeFlagsHorizontal = Control.SizeFlags.ExpandFill,
            };
            _remainingFundsReadout = new BuilderStatReadout
            {
                Caption = Loc.T("REMAINING"), LeadingRule = true, ValueFont = 12,
                CaptionFont = 11, SizeFlagsHorizontal = Control.SizeFlags.ExpandFill,
            };
            _fundingReadouts.AddChild(_launchCostReadout);
            _fundingReadouts.AddChild(_remainingFundsReadout);
        }
        // Covers a hidden call made before the readouts were first built.
        if (_fundingReadouts == null) return;
        _fundingReadouts.Visible = visible;
        if (!visible) return;
        // A pending recovered craft counts as a reusable carrier. The launch cost is hidden, the
        // caption changes to AVAILABLE and the program's funds are shown, or 0 when there is no
        // program.
        bool reusable = BuilderHandoff.PendingRecoveredCraftId != null;
        _launchCostReadout.Visible = !reusable;
        _remainingFundsReadout.Caption = reusable
            ? Loc.T("AVAILABLE") : Loc.T("REMAINING");
        if (reusable)
        {
            _remainingFundsReadout.Value = (_progression.Program?.Economy.Funds ?? 0)
                .ToString("N0");
            _remainingFundsReadout.Unit = "credits";
            _remainingFundsReadout.ValueColor = null;
            return;
        }
        // Remaining is Funds minus Cost. For example, funds 5,000 and cost 7,200 show -2,200 in
        // the danger colour, while cost equal to funds keeps the default colour (null).
        var quote = ProgramLaunch.Quote(_progressionState, _blueprint);
        _launchCostReadout.Value = quote.Cost.ToString("N0");
        _launchCostReadout.Unit = "credits";
        _remainingFundsReadout.Value = (quote.Funds - quote.Cost).ToString("N0");
        _remainingFundsReadout.Unit = "credits";
        _remainingFundsReadout.ValueColor = quote.Cost <= quote.Funds
            ? null : AppTheme.Danger;
    }

    /// <summary>
    /// Calls the host callback on every read. The result is null when there is no embedded host, no
    /// callback, or the callback itself returns null.
    /// </summary>
    internal (Core.Maths.Vec2D Centre, double Radius)? EmbeddedReachCircle => Embedded?.ReachCircle?.Invoke();

    /// <summary>
    /// True whenever a callback exists, even if it currently yields no circle. Callers handle that
    /// case separately.
    /// </summary>
    internal bool HasEmbeddedReachConstraint => ExternalWorldView && Embedded?.ReachCircle != null;

    /// <summary>
    /// Converts the global point to host-local pixels through the inverse canvas transform, then
    /// unprojects it into the world view. If it lies outside the circle, it is pulled onto the edge
    /// and projected back. For example, centre (0,0), radius 10 and offset (30,40) of length 50
    /// scale by 0.2 to (6,8). Missing circle, missing view or a failed unprojection leaves the
    /// anchor unchanged.
    /// </summary>
    private Vector2 ReachBoundedPaletteAnchor(Vector2 global)
    {
        if (EmbeddedReachCircle is not var (centre, radius) || Embedded == null
            || !Embedded.TryGetExternalView(out var view)) return global;
        var host = _host.GetGlobalTransformWithCanvas();
        var hostPixel = host.AffineInverse() * global;
        if (!view.TryUnproject(
                new Core.Maths.Vec2D(hostPixel.X, hostPixel.Y), out var greenPixel))
            return global;
        var offset = greenPixel - centre;
        if (offset.Length <= radius || offset.Length == 0) return global;
        greenPixel = centre + offset * (radius / offset.Length);
        var projected = view.Project(greenPixel);
        return host * new Vector2((float)projected.X, (float)projected.Y);
    }

    /// Creates palette rows under the same authoritative visible-range test as
    /// selecting and dragging existing parts; importing never bypasses it.
    internal bool CanPlaceEmbeddedParts(
        GridBlueprint candidate, IEnumerable<string> newPartIds, bool notify = false)
    {
        // Without a reach constraint, placement is always allowed.
        if (!ExternalWorldView || Embedded?.ReachCircle == null) return true;
        // If the circle is currently unavailable, this block is skipped and the method falls
        // through to refusal.
        if (EmbeddedReachCircle is var (centre, radius))
        {
            // This cache is kept apart from _reachableParts. It is keyed on the candidate
            // blueprint's reference, the centre, the radius and the catalogue generation, and it
            // passes null for import groups.
            if (!ReferenceEquals(_placementReachSource, candidate)
                || !_placementReachCentre.Equals(centre)
                || _placementReachRadius != radius
                || _placementReachGeneration != PartCatalog.Generation)
            {
                _placementReachSource = candidate;
                _placementReachCentre = centre;
                _placementReachRadius = radius;
                _placementReachGeneration = PartCatalog.Generation;
                _placementReachableParts = EvaWorkspaceReach.ReachableParts(
                    candidate, centre, radius, null);
            }
            // Every new id must be in the reachable set. An empty newPartIds passes.
            bool reachable = true;
            foreach (var id in newPartIds)
                if (!_placementReachableParts.Contains(id)) { reachable = false; break; }
            if (reachable) return true;
        }
        if (notify) ShowReachToast(Loc.T("Too far away to place. Move closer."));
        return false;
    }

    /// Shortens this gesture's travel until every selected component stays within the
    /// build ring. Drag-local pose, attachment and section context are cached, so each
    /// held-step decision does not rebuild the constraint.
    internal bool ConstrainEmbeddedDrag(ref Core.Maths.Vec2D deltaActiveGridMetres,
        Core.Maths.Vec2D previousDeltaActiveGridMetres,
        bool section = false, double step = 0d,
        Core.Maths.Vec2D latticeOrigin = default)
    {
        if (!ExternalWorldView || Embedded?.ReachCircle == null) return true;
        // A constraint with no current circle refuses the move without showing a toast.
        if (EmbeddedReachCircle is not var (centre, radius)) return false;
        int imports = Embedded.ImportGroups?.Groups.Count ?? 0;
        // The clamp model is rebuilt when anything it depends on changes: the blueprint reference,
        // active frame, catalogue generation, import group count, mirror mode, section flag or the
        // contents of the selection.
        if (!ReferenceEquals(_dragReachSource, _blueprint) || _dragReachFrame != _activeFrameId
            || _dragReachGeneration != PartCatalog.Generation || _dragReachImports != imports
            || _dragReachMirror != _mirrorMode || _dragReachSection != section
            || !_dragReachSelection.SetEquals(_selectedInstanceIds))
        {
            _dragReachSource = _blueprint;
            _dragReachFrame = _activeFrameId;
            _dragReachGeneration = PartCatalog.Generation;
            _dragReachImports = imports;
            _dragReachMirror = _mirrorMode;
            _dragReachSection = section;
            _dragReachSelection.Clear();
            // Copies the selection's contents rather than keeping a reference, so later changes to
            // _selectedInstanceIds show up in the SetEquals check.
            _dragReachSelection.UnionWith(_selectedInstanceIds);
            HashSet<string> candidates, baseline;
            // A section drag moves the selection plus its mirror twins, with mirror twins left out
            // when mirror mode is off or an import selection is locked. The same set serves as
            // candidates and baseline. Otherwise MovePreviewParts supplies both sets.
            if (section)
            {
                candidates = new HashSet<string>(_selectedInstanceIds);
                var mirrored = _mirrorMode && !HasLockedImportSelection
                    ? MirrorTwinsOf(candidates) ?? new HashSet<string>()
                    : new HashSet<string>();
                candidates.UnionWith(mirrored);
                baseline = candidates;
            }
            else (candidates, baseline) = MovePreviewParts();
            _dragReachModel = EvaDragReachConstraint.Create(
                _blueprint, candidates, baseline, _blueprint.PoseOfFrame(_activeFrameId),
                Embedded.ImportGroups);
        }
        // On success the possibly shortened delta is written back through ref. On failure the
        // delta stays as it was, a toast is shown and false is returned.
        if (_dragReachModel.TryClamp(deltaActiveGridMetres,
            previousDeltaActiveGridMetres, centre, radius, out var clamped, step, latticeOrigin))
        {
            deltaActiveGridMetres = clamped;
            return true;
        }
        ShowReachToast(Loc.T("Too far away to move. Move closer."));
        return false;
    }

    /// <summary>
    /// Applies only while an import selection is locked. It builds a fresh, uncached model on the
    /// candidate, clamps a zero-offset placement using PrecisionStepMetres, turns the result from
    /// frame space into grid space with the active frame's pose, and moves the selected parts by
    /// that amount.
    /// </summary>
    private bool KeepImportTransformWithinReach(ref GridBlueprint candidate)
    {
        if (!HasLockedImportSelection || !ExternalWorldView || Embedded?.ReachCircle == null) return true;
        if (EmbeddedReachCircle is not var (centre, radius)) return false;
        var pose = _blueprint.PoseOfFrame(_activeFrameId);
        var model = EvaDragReachConstraint.Create(
            candidate, _selectedInstanceIds, null, pose, Embedded.ImportGroups);
        if (model.TryClampPlacement(
                Core.Maths.Vec2D.Zero, centre, radius, out var placement, PrecisionStepMetres))
        {
            var grid = pose.Turn(placement);
            candidate = PartFrameOps.Move(candidate, _selectedInstanceIds, grid.X, grid.Y);
            return true;
        }
        ShowReachToast(Loc.T("Keep each piece or import touching build range."));
        return false;
    }

    /// Memoised whole-blueprint closure test; repeated polls with the same blueprint,
    /// circle, catalogue and imports reuse the previous answer instead of rebuilding it.
    private HashSet<string> EmbeddedReachableParts()
    {
        // Null means no constraint, which callers read as "everything reachable". An empty set
        // means the circle is unavailable, so nothing is reachable.
        if (!ExternalWorldView || Embedded?.ReachCircle == null) return null;
        if (EmbeddedReachCircle is not var (centre, radius)) return new HashSet<string>();
        var imports = Embedded.ImportGroups;
        // Import groups enter the cache key by their count only, alongside the blueprint
        // reference, centre, radius and catalogue generation.
        if (!ReferenceEquals(_reachBlueprint, _blueprint)
            || !_reachCentre.Equals(centre) || _reachRadius != radius
            || _reachGeneration != PartCatalog.Generation
            || _reachImports != (imports?.Groups.Count ?? 0))
        {
            _reachBlueprint = _blueprint;
            _reachCentre = centre;
            _reachRadius = radius;
            _reachGeneration = PartCatalog.Generation;
            _reachImports = imports?.Groups.Count ?? 0;
            _reachableParts = EvaWorkspaceReach.ReachableParts(
                _blueprint, _reachCentre, _reachRadius, imports);
        }
        return _reachableParts;
    }

    /// Tests reachability of the part against the memoised reachable set; parts outside
    /// it stay visible but cannot be selected.
    public bool CanSelectEmbeddedPart(string id, bool notify = true)
    {
        var reachable = EmbeddedReachableParts();
        // A null set means there is no constraint, so selection is allowed.
        if (reachable == null || reachable.Contains(id)) return true;
        if (notify) ShowReachToast(Loc.T("Too far away to select. Move closer."));
        return false;
    }

    private void FilterEmbeddedSelection(bool notify = false)
    {
        var reachable = EmbeddedReachableParts();
        if (reachable == null) return;
        // RemoveWhere returns how many ids it dropped, and the toast appears only when at least
        // one was dropped and notify is set.
        if (_selectedInstanceIds.RemoveWhere(id => !reachable.Contains(id)) > 0 && notify)
            ShowReachToast(Loc.T("Too far away to select. Move closer."));
    }

    private void ShowReachToast(string message, bool offerFarFix = false)
    {
        // The same message within 1000 ms is suppressed, while a different message shows at once.
        // The timestamp updates only when a toast is shown. For example, showing a message at 0 ms
        // suppresses it again at 600 ms and shows it at 1200 ms.
        ulong now = Time.GetTicksMsec();
        if (_reachToast == message && now - _reachToastAt < 1000) return;
        _reachToast = message; _reachToastAt = now;
        // With offerFarFix, the toast gets an action button only when the cleanup would change the
        // blueprint. Its label says "delete" when no craft parts would be restored.
        if (offerFarFix && EmbeddedFarEdits() is { Changed: true } cleanup)
        {
            ShowBuilderToast(
                message,
                cleanup.RestoredPartIds.Count == 0
                    ? Loc.T("Delete out-of-range parts")
                    : Loc.T("Clear out-of-range changes"),
                null,
                DiscardEmbeddedFarEdits,
                true);
            return;
        }
        ShowBuilderToast(message, null, null, null, true);
    }

    /// Ordinary movement, creation and deletion use the same reach predicate before they
    /// can dirty the blueprint; trusted restores and adoption bypass it.
    private bool AcceptEmbeddedReachEdit(GridBlueprint before, GridBlueprint after)
    {
        // Trusted restores, adoption of existing parts and sessions with no constraint skip the
        // check.
        if (_trustedEmbeddedReach || _adoptingEmbeddedExisting
            || !ExternalWorldView || Embedded?.ReachCircle == null) return true;
        // A constraint whose circle is currently unavailable is refused as out of reach (Source)
        // rather than allowed.
        var refusal = EmbeddedReachCircle is var (centre, radius)
            ? EvaWorkspaceReach.CheckEdit(before, after, centre, radius, Embedded.ImportGroups)
            : EvaWorkspaceReach.Refusal.Source;
        if (refusal == EvaWorkspaceReach.Refusal.None) return true;
        // Removal gets the delete message and the cleanup offer. Destination gets the "touching
        // build range" message. Every other refusal, including Source, gets the generic edit
        // message.
        ShowReachToast(
            refusal == EvaWorkspaceReach.Refusal.Removal
                ? Loc.T("Too far away to delete. Move closer.")
                : refusal == EvaWorkspaceReach.Refusal.Destination
                ? Loc.T("Keep each piece or import touching build range.")
                : Loc.T("Too far away to edit. Move closer."),
            refusal == EvaWorkspaceReach.Refusal.Removal);
        return false;
    }

    internal bool AcceptEmbeddedMovePreview(GridBlueprint candidate)
        => AcceptEmbeddedReachEdit(_blueprint, candidate);

    private EvaWorldWorkspace.FarEditCleanup EmbeddedFarEdits()
    {
        // Returns null when there is no world view, no FarEdits callback or no circle. The result
        // is cached on the blueprint reference, centre, catalogue generation and import count.
        if (!ExternalWorldView || Embedded?.FarEdits is not { } far
            || EmbeddedReachCircle is not var (centre, radius)) return null;
        int imports = Embedded.ImportGroups?.Groups.Count ?? 0;
        if (!ReferenceEquals(_farEditsBlueprint, _blueprint)
            || !_farEditsCentre.Equals(centre)
            || _farEditsGeneration != PartCatalog.Generation
            || _farEditsImports != imports)
        {
            _farEditsBlueprint = _blueprint;
            _farEditsCentre = centre;
            _farEditsGeneration = PartCatalog.Generation;
            _farEditsImports = imports;
            _farEdits = far(_blueprint);
        }
        return _farEdits;
    }

    /// Reports the build problem together with any out-of-range parts, offering the
    /// cleanup as a fix when it would change the blueprint.
    private void AddEmbeddedProblemIssues(List<Issue> issues, string problem)
    {
        // For the OutOfReach refusal (far edits left in the draft), the problem issue itself carries the parts and fix.
        // Otherwise the problem is listed as-is, followed by a separate issue that counts the
        // out-of-range parts.
        bool locked = problem == EvaBuildRefusals.Text(EvaBuildRefusal.OutOfReach);
        // The error blocks launch in both branches below.
        var primaryBase = new Issue { Text = Loc.T(problem), IsError = true, BlocksLaunch = true };
        var cleanup = EmbeddedFarEdits();
        // When there is no cleanup, or nothing is out of range, only the plain problem is
        // reported.
        if (cleanup is not { Any: true }) { issues.Add(primaryBase); return; }
        // For problems other than OutOfReach, a copy with empty text becomes the issue that
        // carries the parts, while primaryBase stays as the plain problem.
        var primary = locked ? primaryBase : primaryBase with { Text = "", IsError = true, BlocksLaunch = true };
        var ids = new HashSet<string>(cleanup.DeletedPartIds);
        ids.UnionWith(cleanup.RestoredPartIds);
        // PartIds is attached only when at least one part is deleted or restored.
        if (ids.Count > 0) primary.PartIds = ids;
        if (cleanup.Changed)
        {
            primary.FixLabel = cleanup.RestoredPartIds.Count == 0
                ? Loc.T("Delete out-of-range parts")
                : Loc.T("Clear out-of-range changes");
            primary.Fix = DiscardEmbeddedFarEdits;
            // Only the separate issue's text is replaced with a plural count, for example "3 parts
            // are outside build range."
            if (!locked) primary.Text = Loc.P(ids.Count,
                "{0} part is outside build range.", "{0} parts are outside build range.");
        }
        // Order matters for display: the plain problem comes first, then the issue that carries
        // the parts.
        if (!locked) issues.Add(primaryBase);
        issues.Add(primary);
    }

    /// <summary>
    /// Recomputes the cleanup and acts only if it changes the blueprint. Undo is pushed before the
    /// swap, and the swap runs with the trusted flag raised, restored in finally even if it throws.
    /// </summary>
    private void DiscardEmbeddedFarEdits()
    {
        var cleanup = EmbeddedFarEdits();
        if (cleanup is not { Changed: true }) return;
        CloseStyledInfoPanel();
        var before = _blueprint;
        PushUndo();
        var wasTrusted = _trustedEmbeddedReach;
        _trustedEmbeddedReach = true;
        try { _blueprint = cleanup.Blueprint; }
        finally { _trustedEmbeddedReach = wasTrusted; }
        // If the blueprint reference did not change, the undo entry just pushed is dropped.
        if (ReferenceEquals(before, _blueprint)) { DropUnusedUndo(); return; }
        ClearSelection();
        // Stages left empty by the deleted parts are removed.
        if (cleanup.DeletedPartIds.Count > 0) DropStagesEmptiedBy(new List<string>(cleanup.DeletedPartIds));
        ClearIssueHighlight(); RefreshAll(); _canvas.QueueRedraw();
        UiAudio.Instance?.PlayDelete();
        int deleted = cleanup.DeletedPartIds.Count;
        int restored = cleanup.RestoredPartIds.Count;
        // The toast wording depends on which counts are non-zero: both, deleted only, or restored
        // only.
        ShowBuilderToast(deleted > 0 && restored > 0
                ? Loc.F("Deleted {0} and put back {1} out of range.",
                    Loc.P(deleted, "{0} part", "{0} parts"),
                    Loc.P(restored, "{0} craft part", "{0} craft parts"))
                : deleted > 0
                ? Loc.F("Deleted {0} out of range.", Loc.P(deleted, "{0} part", "{0} parts"))
                : Loc.F("Put back {0} out of range.",
                    Loc.P(restored, "{0} craft part", "{0} craft parts")),
            null, null, null, true);
    }

    /// <summary>
    /// Restores a snapshot with reach checks bypassed. The previous flag value is put back
    /// afterwards, so a nested trusted call keeps the outer setting.
    /// </summary>
    private void RestoreEmbeddedSnapshot(GridBlueprint blueprint)
    {
        bool wasTrusted = _trustedEmbeddedReach;
        _trustedEmbeddedReach = true;
        try { RestoreBlueprint(blueprint); }
        finally { _trustedEmbeddedReach = wasTrusted; }
    }

}
