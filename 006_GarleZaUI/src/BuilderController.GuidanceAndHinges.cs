using System;
using System.Collections.Generic;
using Godot;
using GarleZa.Core.Career;
using GarleZa.Core.Rocket;
using GarleZa.Core.Rocket.Assemblies;
using GarleZa.Core.Rocket.Blueprint;
using GarleZa.Core.Rocket.Parts;
using GarleZa.Core.Sim;

namespace GarleZa.UI;

internal sealed partial class BuilderController
{
    /// <summary>Guidance for a "tab:cells" width filter: shows the tab, then
    /// sets the size row to that width once the tab is open.</summary>
    private Rect2? GuidanceWidthFilterRect(string key)
    {
        if (!TryParseGuidanceWidthFilter(key, out var tab, out var cells)) return null;
        HighlightPaletteTab(tab.ToString());
        // Until the tab is open, the rect points at the tab. The size and the step's completion
        // wait for a later call made with that tab active.
        if (_activeTab != (PaletteTab)tab) return GuidancePaletteTabRect(tab.ToString());
        SetSizeStep(PartSizeLadder.NearestStep(cells * CellMetres));
        var actionKey = key;
        // Deferred to Godot's idle time, so the step completes after this call has returned its
        // rect rather than during it.
        Callable.From(() => { _guidance?.CompleteCurrentForAction(actionKey); }).CallDeferred();
        return GuidancePaletteTabRect(tab.ToString());
    }

    private static bool TryParseGuidanceWidthFilter(string? key, out BuilderPaletteTab tab, out int cells)
    {
        tab = default;
        cells = 0;
        if (key == null) return false;
        var colon = key.IndexOf(':');
        // The colon must have at least one character before it, so ":2" and keys without a colon
        // fail. The tab name is matched without regard to case. For example, "x:2" gives the tab
        // parsed from "x" and 2 cells.
        return colon > 0
            && Enum.TryParse(key.Substring(0, colon), true, out tab)
            && int.TryParse(key.Substring(colon + 1), out cells);
    }

    /// <summary>Where a tutorial step wants its part placed, in canvas
    /// coordinates, or null when the parts it builds on are not there yet.</summary>
    private Rect2? GuidancePlacementRect(string stepId, string? catalogId, PartChoice? choice = null)
    {
        var def = catalogId == null ? null : PartCatalog.TryById(catalogId);
        if (def == null) return null;
        if (choice is { } picked)
        {
            var guide = new GridPart
            {
                InstanceId = "guide",
                CatalogId = picked.CatalogId,
                VariantId = picked.VariantId,
                WidthMetres = picked.Width,
                HeightMetres = picked.Height,
            };
            // The choice's variant and size can resolve to a different def. When they resolve to
            // nothing, the plain catalog entry is kept.
            def = PartCatalog.Resolve(guide) ?? def;
        }

        var booster = default(SideBoosterPlacement);
        // A suggested side-booster placement wins over every step id below, including the ones the
        // switch knows.
        if (SideBoosterTutorialLayout.TrySuggestedPlacement(_blueprint, stepId, out booster))
        {
            var (boosterW, boosterH) = PartOrientation.CellSize(def, booster.Rotation);
            return _canvas.Controller.GuidanceCellRect(booster.GridX, booster.GridY, def, booster.Rotation, boosterW, boosterH);
        }

        var rotation = DefaultPlacementRotation(def);
        var (width, height) = RotatedCellSize(def, rotation);
        long x, y;
        switch (stepId)
        {
            case "place_command":
                // Integer division truncates toward zero: with width 3, x = -1 and the part spans
                // -1 to 2.
                x = -width / 2;
                y = 4;
                break;
            case "place_tank":
                if (!TryCoachPartRect(PartCategory.Command, out var command)) return null;
                // The new part's centre, x + width / 2, lands on CenterX2 / 2, so it lines up
                // under the command part. With CenterX2 = 0 and width 2, x = -1 and the part spans
                // -1 to 1. Long division truncates toward zero, so an odd width sits half a cell
                // off centre.
                x = (command.CenterX2 - width) / 2;
                // The tank ends exactly at the command part's Y0 edge, which is the side
                // TouchesBelow later checks when it finds this stack.
                y = command.Y0 - height;
                break;
            case "place_parachute":
                if (!TryCoachPartRect(PartCategory.Command, out var capsule)) return null;
                x = (capsule.CenterX2 - width) / 2;
                // The parachute starts at the capsule's Y1 edge, on the opposite side from the
                // tank.
                y = capsule.Y1;
                break;
            case "place_engine":
                if (!TryFuelUnderCommand(out var tank)) return null;
                x = (tank.CenterX2 - width) / 2;
                y = tank.Y0 - height;
                break;
            case "place_separator":
                if (!TryEngineUnderFuelStack(out var engine)) return null;
                x = (engine.CenterX2 - width) / 2;
                y = engine.Y0 - height;
                break;
            default:
                return null;
        }
        return _canvas.Controller.GuidanceCellRect(x, y, def, rotation, width, height);
    }

    private bool TryCoachPartRect(PartCategory category, out CoachPartRect rect)
    {
        foreach (var part in _blueprint.Parts)
        {
            var def = PartCatalog.Resolve(part);
            if (def != null && def.Category == category)
            {
                rect = new CoachPartRect(part, def);
                return true;
            }
        }
        rect = default;
        return false;
    }

    /// <summary>A fuel tank touching the underside of a command part.</summary>
    private bool TryFuelUnderCommand(out CoachPartRect tank)
    {
        var commands = CoachPartRects(PartCategory.Command, null);
        var tanks = CoachPartRects(PartCategory.Fuel, null);
        // Commands and tanks are tried in the order they are listed. The first touching pair wins.
        foreach (var command in commands)
        {
            foreach (var candidate in tanks)
            {
                if (TouchesBelow(command, candidate))
                {
                    tank = candidate;
                    return true;
                }
            }
        }
        tank = default;
        return false;
    }

    /// <summary>An engine touching the underside of the tank under the command part.</summary>
    private bool TryEngineUnderFuelStack(out CoachPartRect engine)
    {
        // The engine must sit under the same stack the tank step used, so nothing is suggested
        // until that tank exists.
        if (!TryFuelUnderCommand(out var tank))
        {
            engine = default;
            return false;
        }
        foreach (var candidate in CoachPartRects(PartCategory.Propulsion, null))
        {
            if (TouchesBelow(tank, candidate))
            {
                engine = candidate;
                return true;
            }
        }
        engine = default;
        return false;
    }

    private static PaletteTab? ParseGuidancePaletteTab(string? key)
    {
        if (key == null || !Enum.TryParse<BuilderPaletteTab>(key, true, out var tab)) return null;
        return (PaletteTab)tab;
    }

    /// <summary>The palette tab that lists a buildable part, or null.</summary>
    private PaletteTab? TabContaining(string partId)
    {
        var def = PartCatalog.TryById(partId);
        if (def == null || !def.Buildable) return null;
        // A named tab wins. Otherwise the first tab, in enum order, that lists the part is used.
        if (PartPalette.NamedTab(def) is { } named) return named;
        foreach (var tab in Enum.GetValues<BuilderPaletteTab>())
        {
            if (PartPalette.ListsInPaletteTab(def, (PaletteTab)tab)) return (PaletteTab)tab;
        }
        return null;
    }

    /// <summary>Switches the size row so the palette shows the part at its own size.</summary>
    private void ShowSizeOfPalettePart(string partId, PartChoice? choice = null)
    {
        var def = PartCatalog.TryById(partId);
        if (def == null) return;
        if (choice is { } picked)
        {
            var guide = new GridPart
            {
                InstanceId = "guide",
                CatalogId = picked.CatalogId,
                VariantId = picked.VariantId,
                WidthMetres = picked.Width,
                HeightMetres = picked.Height,
            };
            def = PartCatalog.Resolve(guide) ?? def;
        }
        var shown = PartPalette.PaletteStepFor(PartCatalog.Palette, def.Id, _sizeStep,
            entry => !IsPartLocked(entry), def.VariantKey);
        var step = PartSizeFamilies.StepOf(def);
        // The size step is changed only when the palette would show the part at some other step.
        if (shown != step) SetSizeStep(step);
    }

    private void ApplyPaletteHighlight()
    {
        if (_palette == null) return;
        foreach (var row in _palette.GetChildren())
        {
            if (row == null) continue;
            foreach (var child in row.GetChildren())
            {
                if (child is not PaletteTile tile) continue;
                // When a choice is set, only the tile for that exact variant and size lights up,
                // not every tile with the part's id.
                var highlight = _highlightPartId != null && tile.Def?.Id == _highlightPartId
                    && (!_highlightPartChoice.HasValue || PartChoice.From(tile.Def) == _highlightPartChoice);
                // Only tiles whose state changed are redrawn.
                if (tile.Highlight != highlight)
                {
                    tile.Highlight = highlight;
                    tile.QueueRedraw();
                }
            }
        }
    }

    private void AddHingeIssues(List<Issue> issues)
    {
        // These sets are built only once a hinge turns up, so a blueprint without hinges never
        // compiles its assemblies.
        HashSet<string>? staged = null;
        HashSet<string>? mirrored = null;
        List<string>? ids = null;
        foreach (var part in _blueprint.Parts)
        {
            if (PartCatalog.Resolve(part)?.Hinge == null) continue;
            if (staged == null)
            {
                staged = new HashSet<string>();
                foreach (var stage in _stageDrafts) staged.UnionWith(stage.PartIds);
            }
            // Only hinges that some stage draft lists are reported. Those skipped by clipping, or
            // that anchor a rotation-mirror link, are left out next.
            if (!staged.Contains(part.InstanceId)) continue;
            if (JointTopology.IsLockedByClipping(_blueprint, part.InstanceId)) continue;
            if (mirrored == null)
            {
                mirrored = new HashSet<string>();
                foreach (var link in AssemblyCompiler.Compile(_blueprint).Links)
                {
                    if (link.Kind == LinkKind.RotationMirror) mirrored.Add(link.AnchorPartId);
                }
            }
            if (mirrored.Contains(part.InstanceId)) continue;
            (ids ??= new List<string>()).Add(part.InstanceId);
        }
        // Nothing is added when no hinge passed every filter.
        if (ids == null) return;
        AddClippingIssue(issues, ids,
            one => Loc.F("{0} can't turn: both its sides are also joined another way. Flush parts join, so leave a gap or use separate groups", one),
            many => Loc.F("{0} hinges can't turn: both their sides are also joined another way. Flush parts join, so leave a gap or use separate groups", many));
    }

    private GridPart? FirstSelectedHinge()
    {
        // The row the player tapped goes first, so the readout and the drive
        // choice follow it rather than whichever hinge was built first.
        if (_selectedInstanceId != null)
        {
            var tapped = FindByInstanceId(_selectedInstanceId);
            if (tapped != null && PartCatalog.Resolve(tapped)?.Hinge != null) return tapped;
        }
        foreach (var instanceId in _selectedInstanceIds)
        {
            var part = FindByInstanceId(instanceId);
            if (part != null && PartCatalog.Resolve(part)?.Hinge != null) return part;
        }
        return null;
    }

    private int AddHingeSettings(VBoxContainer root, GridPart hinge)
    {
        var def = PartCatalog.Resolve(hinge);
        // The Travel ranges and sliders below run in degrees.
        const double maxDegrees = 180.0;
        // This tallies the controls each section adds and is returned to the caller. The Drive row
        // adds the choice and its hint, which makes 2.
        var count = 0;
        SliderValueField? turnsLabel = null, cwLabel = null, ccwLabel = null, turnLabel = null, returnLabel = null;

        // A hinge with a motor and one without answer Drive differently, so the
        // choice has to show the hinge's own now: a selection can hold either kind.
        var (anyMotored, anyFree) = SelectedHingeDrives();
        // A selection mixing both drives shows neither choice as picked. The Travel and speed rows
        // still show, because free is true only when every selected hinge swings free.
        var mixedDrive = anyMotored && anyFree;
        // Travel and speed are motor fields, so they read and answer the motored
        // hinge; only Drive itself is shared by the whole selection.
        var motorHinge = hinge.HingeFreeSwing ? FirstSelectedMotorHinge() ?? hinge : hinge;
        var motorDef = PartCatalog.Resolve(motorHinge) ?? def;
        var free = anyFree && !anyMotored;

        var driveRow = SettingRow();
        var drive = UiKit.ChoiceRow(Loc.T("Drive"), Array.ConvertAll(HingeDriveOptions, Loc.T),
            mixedDrive ? -1 : free ? 1 : 0, OnHingeDrive);
        drive.Name = "HingeDrive";
        driveRow.AddChild(drive);
        var driveHint = PartSettingsHint(mixedDrive ? Loc.T("Some selected hinges have a motor and some swing free. Pick one to set them all.")
            : free ? Loc.T("No motor: thrust on its arm, air, water, and its weight on the ground swing it. It launches locked; tap or stage it to free or lock it.")
            : MotorHint(hinge, def));
        driveRow.AddChild(driveHint);
        root.AddChild(driveRow);
        count += 2;

        if (!free)
        {
            var turnsRow = SettingRow();
            var turns = HingeTravel.TurnsTo(motorDef, motorHinge);
            turnsLabel = AddSliderHeader(turnsRow, Loc.T("Turns to"), FormatHingeAngle(turns), AppTheme.TextPrimary);
            WidenHingeField(turnsLabel);
            // The slider runs in degrees. A target of π/2 rad shows as 90.
            var turnsSlider = NewSettingSlider(-maxDegrees, maxDegrees, 1.0, turns * HingeDegreesPerRadian);
            turnsRow.AddChild(turnsSlider);
            turnsRow.AddChild(PartSettingsHint(Loc.T("Where a stage sends it; the next stage brings it back. A mirrored twin turns the other way.")));
            root.AddChild(turnsRow);
            // A mirrored twin turns the other way, so its number is its own.
            var preSet = HingesDiffer((p, twin) => (twin ? -1 : 1)
                * HingeTravel.TurnsTo(PartCatalog.Resolve(p), p), motorsOnly: true);
            // Negating the twin's value makes a mirrored pair set to 30° and -30° compare equal,
            // so only a real difference marks the field as mixed.
            if (preSet) turnsLabel.ShowMixed();
            turnsLabel.Bind(turnsSlider, turns * HingeDegreesPerRadian, v => OnHingeTurnsChanged(v),
                    canCommit: SliderSelectionGuard());
            count += 3;
        }

        var rangeRow = SettingRow();
        // A mirrored twin swings in from the other side, so its two limits swap.
        var (ccw, cw) = HingeTravel.Limits(def, hinge);
        cwLabel = AddSliderHeader(rangeRow, Loc.T("CW limit"), FormatHingeLimit(cw), AppTheme.TextPrimary);
        var cwSlider = NewSettingSlider(0, maxDegrees, 1.0, cw * HingeDegreesPerRadian);
        rangeRow.AddChild(cwSlider);
        ccwLabel = AddSliderHeader(rangeRow, Loc.T("CCW limit"), FormatHingeLimit(ccw), AppTheme.TextPrimary);
        var ccwSlider = NewSettingSlider(0, maxDegrees, 1.0, ccw * HingeDegreesPerRadian);
        rangeRow.AddChild(ccwSlider);
        // Shown once the two limits add up to a whole turn.
        var fullTurnHint = PartSettingsHint(FullTurnText(def, hinge));
        // Both limit sliders top out at 180°, so a whole turn needs both at their maximum.
        fullTurnHint.Visible = IsFullTurn(ccw, cw);
        rangeRow.AddChild(fullTurnHint);
        root.AddChild(rangeRow);
        WidenHingeField(cwLabel);
        WidenHingeField(ccwLabel);
        cwLabel.TooltipText = Loc.T("How far it may turn clockwise from where it is built.");
        ccwLabel.TooltipText = Loc.T("How far it may turn counterclockwise from where it is built.");
        // For a mirrored twin the CW row reads its CCW limit (Item1), and the CCW row below reads
        // Item2. A hinge at 20° CW and 40° CCW then matches a twin at 40° CW and 20° CCW.
        if (HingesDiffer((p, twin) => twin
            ? HingeTravel.Limits(PartCatalog.Resolve(p), p).Item1
            : HingeTravel.Limits(PartCatalog.Resolve(p), p).Item2)) cwLabel.ShowMixed();
        if (HingesDiffer((p, twin) => twin
            ? HingeTravel.Limits(PartCatalog.Resolve(p), p).Item2
            : HingeTravel.Limits(PartCatalog.Resolve(p), p).Item1)) ccwLabel.ShowMixed();
        count += 5;

        // Free swing has no motor, so its speed never applies and it is not offered.
        if (!free)
        {
            var speedRow = SettingRow();
            const double topDegrees = ReferenceImageRotationStepDeg;
            // A typed speed may go below the slider's 1°/s floor but stays above zero, and may go
            // above the slider's top, up to maxTurnsPerSec.
            const double minDegrees = 9.999999999999999e-05;
            const double maxTurnsPerSec = 180.0;

            var turnSpeed = HingeTravel.TurnSpeed(motorHinge);
            turnLabel = AddSliderHeader(speedRow, Loc.T("Turn speed"), FormatHingeSpeed(turnSpeed), AppTheme.TextPrimary);
            var turnSlider = NewSettingSlider(1.0, topDegrees, 0.5, turnSpeed * HingeDegreesPerRadian);
            speedRow.AddChild(turnSlider);
            var returnSpeed = HingeTravel.ReturnSpeed(motorHinge);
            returnLabel = AddSliderHeader(speedRow, Loc.T("Return speed"), FormatHingeSpeed(returnSpeed), AppTheme.TextPrimary);
            var returnSlider = NewSettingSlider(1.0, topDegrees, 0.5, returnSpeed * HingeDegreesPerRadian);
            speedRow.AddChild(returnSlider);
            var tipHint = PartSettingsHint(HingeTipHint(motorHinge));
            // The tip hint is hidden whenever HingeTipHint has nothing to say.
            tipHint.Visible = tipHint.Text.Length > 0;
            speedRow.AddChild(tipHint);
            root.AddChild(speedRow);
            WidenHingeField(turnLabel);
            WidenHingeField(returnLabel);
            if (HingesDiffer((p, _) => HingeTravel.TurnSpeed(p), motorsOnly: true)) turnLabel.ShowMixed();
            if (HingesDiffer((p, _) => HingeTravel.ReturnSpeed(p), motorsOnly: true)) returnLabel.ShowMixed();
            turnLabel.Bind(turnSlider, turnSpeed * HingeDegreesPerRadian,
                v => OnHingeTurnSpeedChanged(v),
                canCommit: SliderSelectionGuard(),
                typedMin: minDegrees, typedMax: maxTurnsPerSec);
            returnLabel.Bind(returnSlider, returnSpeed * HingeDegreesPerRadian,
                v => OnHingeReturnSpeedChanged(v),
                canCommit: SliderSelectionGuard(),
                typedMin: minDegrees, typedMax: maxTurnsPerSec);
            // Math.PI rad/s is 180°/s, the typed maximum set above, so this tooltip and
            // maxTurnsPerSec have to change together.
            turnLabel.TooltipText = Loc.F("How fast it swings out to \"Turns to\". Type up to {0}.", FormatHingeSpeed(Math.PI));
            returnLabel.TooltipText = Loc.F("How fast it swings back to where it is built. Type up to {0}.", FormatHingeSpeed(Math.PI));
            count += 5;
        }

        cwLabel.Bind(cwSlider, cw * HingeDegreesPerRadian, v => OnHingeRangeChanged(counterClockwise: false, v),
                canCommit: SliderSelectionGuard());
        ccwLabel.Bind(ccwSlider, ccw * HingeDegreesPerRadian, v => OnHingeRangeChanged(counterClockwise: true, v),
                canCommit: SliderSelectionGuard());
        return count;

        // Drive: 0 is Motor, 1 is Free. The rows differ between the two, so the popup is built
        // again after the callback returns (rebuilding now would free this row under its own
        // callback).
        void OnHingeDrive(int pick)
        {
            bool freeSwing = pick == 1;
            if (EditSelectedHinges((p, _) => p.HingeFreeSwing == freeSwing
                    ? null : new GridPart(p) { HingeFreeSwing = freeSwing }))
                Callable.From(RebuildPartSettingsPopup).CallDeferred();
        }

        // The sliders run in degrees. A hinge that reads mirrored (a twin on the other side)
        // takes the number as it reads it: its own target is the negated one. Free-swing hinges
        // have no motor fields and are left alone.
        void OnHingeTurnsChanged(double degrees)
        {
            double radians = degrees / HingeDegreesPerRadian;
            EditSelectedHinges((p, twin) => p.HingeFreeSwing ? null : HingeTravel.WithTurnsTo(p, twin ? -radians : radians));
            turnsLabel?.SetValueNoSignal(degrees, FormatHingeAngle(radians));
        }

        // A twin's CW row is its CCW limit and the other way round, as the rows read them.
        void OnHingeRangeChanged(bool counterClockwise, double degrees)
        {
            double radians = degrees / HingeDegreesPerRadian;
            EditSelectedHinges((p, twin) => counterClockwise != twin
                ? HingeTravel.WithCcwLimit(p, radians)
                : HingeTravel.WithCwLimit(p, radians));
            (counterClockwise ? ccwLabel : cwLabel)?.SetValueNoSignal(degrees, FormatHingeLimit(radians));
            if (FindByInstanceId(hinge.InstanceId) is { } now && PartCatalog.Resolve(now) is { } nowDef)
            {
                var (nowCcw, nowCw) = HingeTravel.Limits(nowDef, now);
                fullTurnHint.Visible = IsFullTurn(nowCcw, nowCw);
                fullTurnHint.Text = FullTurnText(nowDef, now);
            }
        }

        void OnHingeTurnSpeedChanged(double degreesPerSecond)
        {
            double radians = degreesPerSecond / HingeDegreesPerRadian;
            EditSelectedHinges((p, _) => p.HingeFreeSwing ? null : HingeTravel.With(p, HingeSetting.TurnSpeed, radians));
            turnLabel?.SetValueNoSignal(degreesPerSecond, FormatHingeSpeed(HingeTravel.ClampSpeed(radians)));
        }

        void OnHingeReturnSpeedChanged(double degreesPerSecond)
        {
            double radians = degreesPerSecond / HingeDegreesPerRadian;
            EditSelectedHinges((p, _) => p.HingeFreeSwing ? null : HingeTravel.With(p, HingeSetting.ReturnSpeed, radians));
            returnLabel?.SetValueNoSignal(degreesPerSecond, FormatHingeSpeed(HingeTravel.ClampSpeed(radians)));
        }
    }

    /// <summary>How a motor drives, for the Drive row's hint, with the power it
    /// draws at the faster of its two speeds.</summary>
    private string MotorHint(GridPart hinge, PartDef def)
    {
        // The estimate uses the faster of the turn and return speeds, so the hint gives the most
        // the motor can draw.
        var reach = HingeTravel.TipLimited(_blueprint, hinge, Math.Max(
            HingeTravel.TurnSpeed(hinge), HingeTravel.ReturnSpeed(hinge)));
        var kw = ArticulatedJointControl.ServoDrawKw(hinge, def)
            * reach / 0.6;
        return Loc.F("Tap it in flight, then turn it with the arrows; staging or a program turns it too. Uses up to {0:0.0#} kW while turning.", kw);
    }

    private static void WidenHingeField(SliderValueField field)
    {
        // 100 px keeps the hinge value fields one width across the rows.
        field.CustomMinimumSize = new Vector2(AppTheme.S(100), field.CustomMinimumSize.Y);
    }

    /// <summary>The note under the limits once they add up to a full turn:
    /// whether the joint still has end stops or spins freely.</summary>
    private static string FullTurnText(PartDef def, GridPart hinge)
    {
        var (cwLimit, ccwLimit) = HingeTravel.Range(def, hinge);
        // The joint spins freely only when both limits are infinite; one finite side keeps its end
        // stops.
        if (!double.IsInfinity(cwLimit) || !double.IsInfinity(ccwLimit))
            return Loc.T("Reaches every angle, but stops half a turn each way from where it is built.");
        return Loc.T("No stops: it can spin round and round.");
    }

    /// <summary>Whether the two limits add up to a whole turn, with a little
    /// slack for rounding.</summary>
    private static bool IsFullTurn(double ccw, double cw) => ccw + cw >= 2.0 * System.Math.PI - 1e-6;

    /// <summary>The first selected hinge with a motor, so a selection led by a
    /// free-swing hinge still shows the motor fields as they are set.</summary>
    private GridPart? FirstSelectedMotorHinge()
    {
        foreach (var instanceId in _selectedInstanceIds)
        {
            var part = FindByInstanceId(instanceId);
            if (part != null && !part.HingeFreeSwing && PartCatalog.Resolve(part)?.Hinge != null) return part;
        }
        return null;
    }

    /// <summary>Whether the selection holds a motored hinge, a free-swing one, or
    /// both.</summary>
    private (bool anyMotored, bool anyFree) SelectedHingeDrives()
    {
        var anyMotored = false;
        var anyFree = false;
        foreach (var instanceId in _selectedInstanceIds)
        {
            var part = FindByInstanceId(instanceId);
            if (part == null || PartCatalog.Resolve(part)?.Hinge == null) continue;
            // Each hinge counts as either free or motored, never as both.
            if (part.HingeFreeSwing) anyFree = true; else anyMotored = true;
        }
        return (anyMotored, anyFree);
    }

    /// <summary>Whether the selected hinges read different values, with mirrored
    /// twins read from their own side.
    /// <paramref name="motorsOnly"/> leaves free-swing hinges out: they have no
    /// motor, so their travel and speed are never there to disagree about.</summary>
    private bool HingesDiffer(Func<GridPart, bool, double> value, bool motorsOnly = false)
    {
        // The first hinge that counts sets the reference. With fewer than two such hinges nothing
        // can differ, so the result is false.
        var twins = SelectedHingesReadMirrored();
        double? first = null;
        foreach (var instanceId in _selectedInstanceIds)
        {
            var part = FindByInstanceId(instanceId);
            if (part == null || PartCatalog.Resolve(part)?.Hinge == null) continue;
            if (motorsOnly && part.HingeFreeSwing) continue;
            var shown = value(part, twins.Contains(instanceId));
            if (first is null) { first = shown; continue; }
            // The 1e-9 tolerance keeps rounding noise from showing a field as mixed.
            if (Math.Abs(shown - first.Value) > 1e-9) return true;
        }
        return false;
    }

    /// <summary>The selected hinges on the other side from the first one whose
    /// mirror twin is selected too: their numbers read mirrored.</summary>
    private HashSet<string> SelectedHingesReadMirrored()
    {
        var twins = new HashSet<string>();
        var first = FirstSelectedHinge();
        if (first == null) return twins;
        var firstDef = PartCatalog.Resolve(first);
        if (firstDef == null) return twins;
        var firstMirrored = MirrorSide(first, firstDef);
        // A first hinge that sits on the mirror axis has no side, so no selected hinge reads
        // mirrored.
        if (firstMirrored == null) return twins;
        foreach (var instanceId in _selectedInstanceIds)
        {
            if (instanceId == first.InstanceId) continue;
            var part = FindByInstanceId(instanceId);
            var def = part == null ? null : PartCatalog.Resolve(part);
            if (def?.Hinge == null) continue;
            var mirrored = MirrorSide(part!, def);
            // Hinges on the axis or on the same side as the first one read their own values as
            // they are.
            if (mirrored == null || mirrored == firstMirrored) continue;
            if (!TryFindMirrorCounterpart(part!, def, out var twin, out _, out _)) continue;
            // A hinge counts as a twin only when its counterpart is selected as well.
            if (twin != null && _selectedInstanceIds.Contains(twin.InstanceId)) twins.Add(instanceId);
        }
        return twins;
    }

    /// <summary>Which side of the mirror axis a part's centre sits on (true for
    /// the negative side), or null when it sits on the axis.</summary>
    private bool? MirrorSide(GridPart part, PartDef def)
    {
        var (cellX, _, cellW, _) = PartPlacement.RectMetres(def, part);
        // This is the offset of the part's centre from the axis, in metres. A part at cellX 1.0
        // and 0.5 wide, with the axis at 0, gives 1.25, which is the positive side.
        var offset = cellX + 0.5 * cellW - MirrorPlacementAxisX * CellMetres;
        return Math.Abs(offset) < 0.000001 ? null : offset < 0.0;
    }
}
