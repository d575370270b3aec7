/*
 * Runs the launch dialog's pages for picking a destination in another star system, and keeps the
 * builder's stats readouts up to date. The star search page passes a picked catalog entry to a
 * sites page. That page charts the system and stores the chosen site as a star teleport.
 * UpdateStats and UpdateLaunchStats compute mass, thrust and TWR either for the whole vehicle or
 * for one stage, chosen by the staging editor's selection or a pinned row. Per-stage numbers come
 * from a staging preview computed on a worker task, and a cached result counts only while the same
 * blueprint and stage-list instances are in place. Layout moves the readout row between the
 * top-bar slot and the bottom dock, and on phones steps the value font down until the row fits.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Godot;
using GarleZa.Core.Bodies;
using GarleZa.Core.Galaxy;
using GarleZa.Core.Maths;
using GarleZa.Core.Rocket.Blueprint;
using GarleZa.Core.Sim;
using GarleZa.Mods;

namespace GarleZa.UI;

internal sealed partial class BuilderController
{
    /// <summary>
    /// Replaces the modal's content with a galaxy-wide search. Accept turns away the home system
    /// and "sol", and RejectedHint explains why. QueryChanged saves the typed text into _starQuery,
    /// so InitialQuery restores it the next time this page opens.
    /// </summary>
    private void ShowStarSearchPage(UiModal modal)
    {
        ClearLaunchPage(modal);
        modal.Content.AddChild(SpawnSitePicker.Header(
            Loc.T("OTHER STAR SYSTEMS"), Loc.T("BACK"), () => ShowHomeLaunchPage(modal)), false, Node.InternalMode.Disabled);
        modal.Content.AddChild(UiKit.BodyLabel(Loc.T("Pick a star or a planet anywhere in the galaxy, then a site or an orbit there. Launch as usual: your rocket is moved there as it starts."), 11, AppTheme.TextSecondary), false, Node.InternalMode.Disabled);
        VBoxContainer picks = new() { SizeFlagsHorizontal = Control.SizeFlags.ExpandFill, SizeFlagsVertical = Control.SizeFlags.ExpandFill };
        modal.Content.AddChild(picks, false, Node.InternalMode.Disabled);

        // An unknown home id falls back to Sol, so there is always an origin for distances.
        StarSystemDef origin = GalacticCatalog.Default.TryById(_homeSystemId) ?? GalacticCatalog.Default.Sol;
        // These entries fill Visited, and whether there are any decides which browse hint the page
        // shows.
        List<GalacticIndexEntry> nearby = GalacticIndexLookup.ContentSystemEntries(GalaxyOverlay.Current, 500f);
        StarSearchPanel.Build(picks, new()
        {
            OriginLightYears = origin.PositionLightYears,
            Visited = nearby,
            ResolveDesignation = (text, entries) =>
                GalacticIndexLookup.ResolveDesignation(text, entries, _starDesignations),
            OnPick = entry => ShowStarSitesPage(modal, entry.TargetId, entry.BodyId),
            InitialQuery = _starQuery,
            Kinds = StarSearchPanel.IsStarOrPlanet,
            Accept = entry => entry.TargetId != _homeSystemId && entry.TargetId != "sol",
            DistinctEntries = true,
            Placeholder = Loc.T("Search stars and planets"),
            BrowseHint = nearby.Count > 0
                ? Loc.T("Systems from your mods first, then famous and nearby stars.")
                : Loc.T("Famous and nearby stars first."),
            OffFilterHint = Loc.T("That number names a galaxy, not a star."),
            RejectedHint = Loc.T("That is where this world starts. Pick it one page back."),
            ListHeight = StarSearchPanel.IsShortScreen ? 190f : StarSearchListHeight,
            SearchHeight = 40f,
            SearchFontSize = 14,
            AutoFocus = false,
            ShowsKindIcon = false,
            QueryChanged = text => _starQuery = text,
        });
    }

    /// <summary>
    /// Returns without touching the modal when the id is not in the catalog, so the search page
    /// stays up.
    /// </summary>
    private void ShowStarSitesPage(UiModal modal, string systemId, string? bodyId)
    {
        StarSystemDef? star = GalacticCatalog.Default.TryById(systemId);
        if (star == null) return;
        ClearLaunchPage(modal);
        StarSystemDef origin = GalacticCatalog.Default.TryById(_homeSystemId) ?? GalacticCatalog.Default.Sol;
        // The title distance is the plain vector length between the two systems: a star at (3, 4)
        // seen from an origin at (0, 0) reads as 5 light years.
        Vec2D delta = star.PositionLightYears - origin.PositionLightYears;
        string distance = InterstellarReadout.FormatMapLightYears(delta.Length);
        string title = Loc.F("{0} · {1}", Loc.T(star.Name), distance);
        SolarSystem system;
        // Only ArgumentException and InvalidOperationException are caught; any other exception
        // propagates. On failure the page shows a header whose back button returns to the search,
        // plus an empty state, and nothing is remembered.
        try
        {
            IReadOnlyList<BodyDef> bodies = StarTargetBodies(systemId);
            SolarSystemScale scale = SolarSystemScale.FromLengthFactor(_progression.SolarSystemScale);
            system = SolarSystem.FromCatalog(bodies, scale);
            // Reached only after charting succeeds, so a failed system is never stored as the
            // launch system.
            RememberLaunchSystem(bodies, scale, system);
        }
        catch (Exception e) when (e is ArgumentException or InvalidOperationException)
        {
            GD.PushWarning($"Builder: could not chart star system {systemId}: {e.Message}");
            modal.Content.AddChild(SpawnSitePicker.Header(title, Loc.T("BACK"), () => ShowStarSearchPage(modal)), false, Node.InternalMode.Disabled);
            modal.Content.AddChild(UiKit.EmptyState(LucideIcons.TriangleAlert, Loc.T("Cannot chart this system"), Loc.T("Its stars and planets could not be worked out. Try another star.")), false, Node.InternalMode.Disabled);
            return;
        }
        List<CelestialBody> bodies2 = SpawnSitePicker.SortedBodies(system);
        // Uses the requested body if this system knows it, otherwise the first sorted body,
        // otherwise the sun. A star entry with a null bodyId therefore opens on the first sorted
        // body.
        var chosenBody = bodyId is { } b && system.TryById(b) != null
            ? b
            : bodies2.Count > 0 ? bodies2[0].Id : system.Sun.Id;
        modal.Content.AddChild(SpawnSitePicker.Build(new()
        {
            System = system,
            Structures = Catalogs.Structures.InSystem(star.Id).ForScale(system.Scale),
            BodyId = chosenBody,
            Current = _starTeleport is { } t && t.SystemId == star.Id ? t.Destination : null,
            SitesCaption = Loc.T("TARGET SITES"),
            RowAction = Loc.T("SELECT"),
            OpensOnBodies = true,
            Title = title,
            BackText = Loc.T("BACK"),
            OnBack = () => ShowStarSearchPage(modal),
            OnPick = destination =>
            {
                // Stores the system together with the site, so the teleport can be matched against
                // a system id later, as on the line marked Current.
                _starTeleport = new(star.Id, destination);
                OnLaunchSiteChanged();
                modal.Close();
            },
        }), false, Node.InternalMode.Disabled);
    }

    /// <summary>
    /// The preview is scheduled and the launch stats refreshed before the empty check, so both run
    /// even with no parts.
    /// </summary>
    private void UpdateStats()
    {
        ScheduleStagingPreview();
        UpdateLaunchStats();
        if (_blueprint.Parts.Count == 0)
        {
            _statsLabel.Text = Loc.F("STATS\nparts: 0\ndecals: {0}\ndry: 0 kg\nfuel: 0 kg", _blueprint.Decals.Count);
            return;
        }
        var phys = GridBlueprintPhysics.Of(_blueprint);
        // TWR is measured against standard gravity. For example, 200000 thrust over 10000 kg ×
        // 9.80665 gives about 2.04. It is 0 unless both mass and thrust are positive.
        double twr = phys is { TotalMass: > 0, MaxThrustVacuum: > 0 }
            ? phys.MaxThrustVacuum / (phys.TotalMass * 9.80665)
            : 0;
        // Thrust is divided by 1000 for the kN line. Sizes go through the fine-placement metre
        // formatter.
        _statsLabel.Text = Loc.F("STATS\nparts: {0}\ndecals: {1}\ndry: {2:F0} kg\nfuel: {3:F0} kg\ntotal: {4:F0} kg\nthrust(vac): {5:F0} kN\nTWR(Earth): {6:F2}\nsize: {7} × {8} m",
            _blueprint.Parts.Count, _blueprint.Decals.Count, phys.DryMass, phys.FuelMass, phys.TotalMass,
            phys.MaxThrustVacuum / 1000d, twr,
            BuilderFinePlacement.FormatMetres(phys.Width), BuilderFinePlacement.FormatMetres(phys.Height));
    }

    /// <summary>
    /// Does nothing until the SAS button exists. Every state except hover is cleared, so only
    /// hovering draws a frame around the readout.
    /// </summary>
    private void StyleLaunchStats()
    {
        if (_sasCalibrationButton == null) return;
        // The readout carries its own caption+value+chip rendering; the button is a
        // pure hit/hover surface holding it.
        var clear = new StyleBoxEmpty();
        foreach (string state in new[] { "normal", "pressed", "hover_pressed", "disabled" })
            _sasCalibrationButton.AddUiStyleboxOverride(state, clear);
        float pad = AppTheme.S(4);
        _sasCalibrationButton.AddUiStyleboxOverride("hover", AppTheme.Box(Colors.Transparent, AppTheme.RuleStrong, 2, 1, pad, pad));
        _sasCalibrationButton.AddUiStyleboxOverride("focus", AppTheme.EmptyFocus());
        _sasCalibrationButton.Text = "";
        // FILL stretches the hit area over the row's height.
        _sasCalibrationButton.SizeFlagsVertical = Control.SizeFlags.Fill;
        _sasCalibrationButton.MouseDefaultCursorShape = Control.CursorShape.PointingHand;
        // The flag makes the three handlers subscribe once, however many times styling runs;
        // without it each restyle would add another set.
        if (!_sasHoverBound)
        {
            _sasHoverBound = true;
            _sasCalibrationReadout.MinimumSizeChanged += FitSasCalibrationButton;
            _sasCalibrationButton.MouseEntered += () => _sasCalibrationReadout.Hovered = true;
            _sasCalibrationButton.MouseExited += () => _sasCalibrationReadout.Hovered = false;
        }
        _launchStatFont = -1; // restyled readouts must re-issue their overrides
        FitLaunchStatsFont();
    }

    /// <summary>
    /// Mirrors the readout's chip-inclusive block into the button so the hit area
    /// hugs it (including the chip) instead of the row handing the button a full
    /// share.
    /// </summary>
    private void FitSasCalibrationButton()
    {
        // The button copies the readout's combined minimum size. On mobile its height is raised to
        // at least the touch minimum derived from 44.
        Vector2 size = _sasCalibrationReadout.GetCombinedMinimumSize();
        float minTouchH = AppTheme.IsMobile ? AppTheme.TouchMin(new Vector2(0, 44)).Y : 0;
        _sasCalibrationButton.CustomMinimumSize =
            new Vector2(size.X, Mathf.Max(size.Y, minTouchH));
    }

    /// <summary>
    /// The order here is the visual order, and only the first readout goes without a leading rule.
    /// </summary>
    private IEnumerable<BuilderStatReadout> LaunchReadouts()
    {
        yield return _launchTwrLabel;
        yield return _launchMassLabel;
        yield return _launchThrustLabel;
        yield return _sasCalibrationReadout;
    }

    /// <summary>
    /// The editor stat bar (the scene content top bar row), not the mobile StatsContent
    /// strip, carries the fields on an editor launch — mid-width tablets included.
    /// </summary>
    private bool DesktopStatsInTopBar => Embedded == null && !AppTheme.IsPortrait && AppTheme.LogicalWidth >= 700f;

    /// <summary>
    /// Short captions turn the TWR caption into plain "TWR" instead of naming the body, and drop
    /// the fixed widths on the top bar.
    /// </summary>
    private static bool ShortStatLabels => AppTheme.IsMobile || AppTheme.LogicalWidth < 1000f;

    /// <summary>
    /// Reparents only when the parent actually changes. The bottom host also stays hidden while
    /// decal draw mode is active.
    /// </summary>
    private void LayoutLaunchStats()
    {
        bool inBar = DesktopStatsInTopBar;
        Node statsParent = inBar ? _desktopStatsSlot : _launchStatsHost;
        if (_launchStatsContents.GetParent() != statsParent)
            _launchStatsContents.Reparent(statsParent, false);
        _desktopStatsSlot.Visible = inBar;
        _launchStatsHost.Visible = !inBar && !IsDecalDrawModeActive;
        _launchStatsRow.AddThemeConstantOverride("separation", Mathf.RoundToInt(AppTheme.S(12)));
        // True for every docked layout on mobile; in that case the readouts and button expand to
        // share the strip's width.
        bool mobileInBar = !inBar && AppTheme.IsMobile;
        if (!inBar)
            EditorTopBarChrome.StyleDock(_launchStatsHost, EditorTopBarChrome.DockEdge.Bottom,
                12f, mobileInBar ? 8f : 6f);
        // Widths held from the previous host are released, so each readout measures afresh in its
        // new place.
        bool first = true;
        foreach (BuilderStatReadout r in LaunchReadouts())
        {
            r.LeadingRule = !first;
            r.Align = HorizontalAlignment.Left;
            r.ReleaseHeldWidth();
            first = false;
        }
        // On the wide editor bar each field gets a fixed minimum width so changing
        // values don't reflow the row.
        foreach (BuilderStatReadout r in new[] { _launchTwrLabel, _launchMassLabel, _launchThrustLabel })
        {
            r.CustomMinimumSize = inBar && !ShortStatLabels
                ? AppTheme.Size(DesktopLaunchStatWidth, 0) : Vector2.Zero;
            r.SizeFlagsHorizontal = mobileInBar ? Control.SizeFlags.ExpandFill : Control.SizeFlags.Fill;
            r.SizeFlagsVertical = Control.SizeFlags.Fill;
        }
        _sasCalibrationButton.SizeFlagsHorizontal = mobileInBar ? Control.SizeFlags.ExpandFill : Control.SizeFlags.ShrinkBegin;
        _launchStatFont = -1; // re-run the fit against the new host
        FitLaunchStatsFont();
        // Runs after the font fit, so the button matches the readout's resized block.
        FitSasCalibrationButton();
        RefreshCategoryContext();
    }

    /// <summary>
    /// Skips while the labels are not built or a full refresh is pending. Captions always update.
    /// The values update only when no matching preview is in flight, so they keep their old numbers
    /// instead of flashing.
    /// </summary>
    private void UpdateLaunchStats()
    {
        if (_launchTwrLabel == null || _needsFullRefresh) return;
        BodyDef? body = LaunchBodyDef();
        int? stageIndex = StatsStageIndex();
        if (stageIndex.HasValue)
            ScheduleStagingPreview();
        UiColor? pendingColor = null;
        // Stage-specific numbers always show the real stage number (index + 1).
        string stageTag = stageIndex is int si ? $" S{si + 1}" : "";
        // The green lamp shows only when the stage on display is the pinned one, not when it is
        // merely selected in the editor.
        UiColor? pinColor = stageIndex is int pi && pi == _pinnedStatsStage ? AppTheme.Success : null;
        bool shortLabels = ShortStatLabels;
        _launchTwrLabel.Caption = (shortLabels ? Loc.T("TWR") : Loc.F("TWR {0}", (body?.Name ?? LaunchBodyId).ToUpperInvariant())) + stageTag;
        _launchMassLabel.Caption = (shortLabels ? Loc.T("MASS") : Loc.T("WET MASS")) + stageTag;
        _launchThrustLabel.Caption = (shortLabels ? Loc.T("THRUST") : Loc.T("MAX THRUST")) + stageTag;
        _launchTwrLabel.CaptionLamp = pinColor;
        _launchMassLabel.CaptionLamp = pinColor;
        _launchThrustLabel.CaptionLamp = pinColor;
        if (!(stageIndex.HasValue && StagingPreviewPending()))
        {
            StagingPreview.Outcome? outcome = stageIndex.HasValue ? StagingOutcome(stageIndex.Value) : null;
            var siteRide = LaunchSite(body);
            // A stage outcome is used when one exists; otherwise the numbers come from the whole
            // blueprint's launch vehicle.
            var stats = outcome is { } staged
                ? BuilderLaunchStatsCalculator.Compute(staged, siteRide)
                : BuilderLaunchStatsCalculator.Compute(PistonLayout.LaunchVehicle(_blueprint), siteRide);
            _launchTwrLabel.Value = stats.Twr is double twr ? $"{twr:F2}" : Loc.T("N/A");
            _launchTwrLabel.Unit = "";
            // The warning colour applies to a TWR strictly between 0 and 1, and only for a surface
            // launch (no orbit). N/A and 0 are not flagged.
            _launchTwrLabel.ValueColor = stats.Twr is > 0 and < 1 && LaunchOrbit() == null ? AppTheme.Warning : pendingColor;
            SetSplitValue(_launchMassLabel, FormatMass(stats.Mass), pendingColor);
            SetSplitValue(_launchThrustLabel, FormatThrust(stats.Thrust), pendingColor);
        }
        // A stage shows its effective trim as worked out from the drafts; with no stage shown, the
        // global calibration is used.
        double ideal = stageIndex is int relax
            ? StageOps.EffectiveSasCalibration(_sasCalibration, _stageDrafts, relax)
            : _sasCalibration;
        _sasCalibrationReadout.Caption = stageIndex is int relax2
            ? Loc.F("SAS TRIM S{0}", relax2 + 1) : Loc.T("SAS TRIM");
        _sasCalibrationReadout.Value = SasCalibrationAngle.Format(ideal);
        _sasCalibrationReadout.ValueColor = pendingColor;
        _sasCalibrationReadout.CaptionLamp = pinColor;
        FitLaunchStatsFont();
    }

    /// <summary>
    /// Splits at the last space into value and unit, so "12.5 t" becomes "12.5" and "t". A string
    /// with no space, or whose only space is at index 0, stays whole with an empty unit.
    /// </summary>
    private static void SetSplitValue(BuilderStatReadout readout, string formatted, UiColor? color)
    {
        int i = formatted.LastIndexOf(' ');
        readout.Value = i > 0 ? formatted[..i] : formatted;
        readout.Unit = i > 0 ? formatted[(i + 1)..] : "";
        readout.ValueColor = color;
    }

    /// <summary>
    /// On the phone strip the value font steps down until the row fits the host;
    /// every other host keeps the fixed size. Captions stay at 11.
    /// </summary>
    private void FitLaunchStatsFont()
    {
        // Does nothing until the row exists. The width available is the host's width minus 12
        // scaled units of padding on each side.
        if (_launchStatsRow == null) return;
        bool fit = !DesktopStatsInTopBar && AppTheme.IsMobile;
        float avail = _launchStatsHost.Size.X - AppTheme.S(12) * 2f;
        int shared = AppTheme.IsMobile ? 12 : 13;
        if (fit)
        {
            // Tries each listed size in order and stops at the first that fits, or at once when
            // the host has no width yet. If none fits, the last size tried stays in place.
            foreach (int token in PhoneStripStatFonts)
            {
                shared = token;
                ApplyLaunchStatFont(token);
                if (avail <= 0f || _launchStatsRow.GetCombinedMinimumSize().X <= avail) break;
            }
        }
        // On hosts that are not fitted this applies 12 on mobile or 13 otherwise; after a fit it
        // is a no-op thanks to the guard in ApplyLaunchStatFont.
        ApplyLaunchStatFont(shared);
    }

    private void ApplyLaunchStatFont(int token)
    {
        // Setting _launchStatFont to -1 elsewhere forces the next call through this guard.
        if (_launchStatFont == token) return; // don't re-trigger layout/fit on no-op
        _launchStatFont = token;
        foreach (var r in LaunchReadouts())
        {
            r.ValueFont = token;
            r.CaptionFont = 11;
        }
    }

    /// <summary>
    /// Which stage the numbers describe: the open staging editor's selection wins
    /// (picking a stage shows its numbers); otherwise the pinned row; otherwise null,
    /// in which case the numbers describe the whole vehicle.
    /// </summary>
    private int? StatsStageIndex()
    {
        // Both indexes are range-checked against _stageDrafts, so a stale selection falls through
        // to the pin and then to null.
        if (StagingEditorOpen && _stagingEditor?.SelectedIndex is int si && si >= 0 && si < _stageDrafts.Count)
            return si;
        if (_pinnedStatsStage is int pi && pi >= 0 && pi < _stageDrafts.Count)
            return pi;
        return null;
    }

    /// <summary>
    /// The buffered outcome for a stage index. A panel opened with no preview cached
    /// has nothing to show, so it pays for one synchronous compute before rendering.
    /// </summary>
    private StagingPreview.Outcome? StagingOutcome(int index)
    {
        // Computes synchronously only while the editor is open with no current cache. An
        // out-of-range index returns null, and the caller then shows whole-vehicle numbers.
        if (!StagingPreviewCurrent() && StagingEditorOpen)
        {
            _stagingPreview = StagingPreview.Compute(_blueprint, _stageDrafts);
            _stagingPreviewBlueprint = _blueprint;
            _stagingPreviewStages = _stageDrafts;
        }
        return _stagingPreview is { } outcomes && index < outcomes.Length ? outcomes[index] : null;
    }

    /// <summary>
    /// The cache counts as current only for the very same blueprint and stage-list instances.
    /// </summary>
    private bool StagingPreviewCurrent()
        => _stagingPreview != null
           && ReferenceEquals(_stagingPreviewBlueprint, _blueprint)
           && ReferenceEquals(_stagingPreviewStages, _stageDrafts);

    /// <summary>
    /// True when a run that has not been cancelled was started for the current instances; the value
    /// fields are held back while this is true.
    /// </summary>
    private bool StagingPreviewPending()
        => !StagingPreviewCurrent()
           && _stagingPreviewCancel is { IsCancellationRequested: false }
           && ReferenceEquals(_stagingPreviewPendingBlueprint, _blueprint)
           && ReferenceEquals(_stagingPreviewPendingStages, _stageDrafts);

    /// <summary>
    /// Recomputes the buffered per-stage outcomes off the main thread; any edit cancels
    /// the run in flight and starts a new one with the final state, so it never runs
    /// synchronously on the edit path.
    /// </summary>
    private void ScheduleStagingPreview()
    {
        // A current cache or a matching run already in flight means there is nothing to restart.
        if (StagingPreviewCurrent() || StagingPreviewPending()) return;
        if (_stageDrafts.Count == 0 || StatsStageIndex() == null)
        {
            // No rows to describe (nothing staged), or no stats column is up to show a
            // result on: cancel whatever is in flight, never simulate.
            _stagingPreviewCancel?.Cancel();
            _stagingPreviewCancel = null;
            return;
        }
        // The instances are captured into locals, so both the worker and the callback describe the
        // state as it was when scheduling happened.
        _stagingPreviewCancel?.Cancel();
        var cancel = new CancellationTokenSource();
        _stagingPreviewCancel = cancel;
        GridBlueprint blueprint = _blueprint;
        List<StageSpec> stages = _stageDrafts;
        _stagingPreviewPendingBlueprint = blueprint;
        _stagingPreviewPendingStages = stages;
        BuilderScene host = _host;
        Task.Run(() =>
        {
            StagingPreview.Outcome[]? outcomes;
            // A failure is logged and the run's token cancelled, so StagingPreviewPending stops
            // reporting it as pending.
            try { outcomes = StagingPreview.Compute(blueprint, stages, cancel.Token); }
            catch (Exception e)
            {
                // Never let a failed simulation escape the worker.
                GD.PushWarning("Staging preview failed: " + e.Message);
                cancel.Cancel();
                return;
            }
            // A null result means the compute noticed cancellation.
            if (outcomes == null) return; // cooperatively cancelled
            // Applies the result on the main thread. It is dropped if the scene is gone or a later
            // schedule cancelled this run, and the stats are redrawn only while a stage is on
            // display.
            Callable.From(() =>
            {
                if (!GodotObject.IsInstanceValid(host) || cancel.IsCancellationRequested) return;
                _stagingPreview = outcomes;
                _stagingPreviewBlueprint = blueprint;
                _stagingPreviewStages = stages;
                if (StatsStageIndex().HasValue) UpdateLaunchStats();
            }).CallDeferred();
        });
    }
}
