/*
 * Builds the physical-tuning rows of the part-settings popup and applies their values to the
 * selected parts. The rows cover separation and fairing push force, engine cluster size, canopy
 * count, wheel tuning, beacon period, fairing kept faces, and crew and spares rows that open
 * dialogs. Each slider or chip calls a SetSelected… method, which hands UpdateSelectedParts a
 * per-part function: it returns null to leave a part alone, or a changed copy. The crew and spares
 * rows reach `_blueprint` through dialogs, and the spares dialog records an undo step before each
 * change. The piston checks read `_blueprint` and `_stageDrafts` and add issues to the rocket's
 * issue list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using GarleZa.Core.Rocket.Blueprint;
using GarleZa.Core.Rocket.Parts;
using GarleZa.Core.Sim;
using GarleZa.Engine.Audio;
using Loc = GarleZa.Loc;

namespace GarleZa.UI;

internal sealed partial class BuilderController
{
    // ---- physical settings: separation pushes and engine count ----------------------------------
    // The per-part push force of stage separation: a strength presented on a square-root track,
    // persisted as the linear scale.
    private void AddSeparationImpulseSetting(
        VBoxContainer root, double scale, string? labelOverride = null, double? minOverride = null, double? maxOverride = null)
    {
        // The overrides can only narrow the built-in 0–500 range. If they cross, the range
        // collapses to min: minOverride 2 with maxOverride 1 gives min = max = 2, and the slider
        // then sits at 0.
        double min = System.Math.Max(0, minOverride ?? 0);
        double max = System.Math.Min(500, maxOverride ?? 500);
        if (max < min)
            max = min;
        scale = System.Math.Clamp(scale, min, max);
        // The slider track runs 0–1000 in steps of 1, and its start position is the square-root
        // mapping scaled by 1000. The two conversion lambdas passed after the change handler use
        // the same mapping in each direction.
        var block = AddSliderSetting(root, Loc.T(labelOverride ?? Loc.Mark("Push force")),
            FormatImpulseScale(scale), AppTheme.TextPrimary,
            0, ImpulseSliderMax, 1,
            ImpulseScaleToSlider(scale, min, max) * ImpulseSliderMax,
            (v, label) =>
            {
                // This handler works with the default 0–500 range. Slider 100 gives fraction 0.1
                // and scale 500 × 0.01 = 5. The stock 1× sits near position 44.7, because √(1/500)
                // ≈ 0.0447.
                double next = ImpulseSliderToScale(v / ImpulseSliderMax, min, max);
                label.Text = FormatImpulseScale(next);
                SetSelectedSeparationImpulseScale(next);
            }, 1,
            v => ImpulseSliderToScale(v / ImpulseSliderMax, min, max),
            v => ImpulseScaleToSlider(v, min, max) * ImpulseSliderMax,
            0);
        // Slider position is the square root of the scale's share of the range (min stays at 0 — a
        // 0× stage only detaches, and the range honours per-part limits).
        var hint = UiKit.SansLabel(Loc.T("1× is the stock push; 0× only detaches."), 11, AppTheme.TextSecondary);
        hint.AutowrapMode = TextServer.AutowrapMode.WordSmart;
        block.AddChild(hint);
    }

    /// <summary>
    /// Zero prints as "0×", values under 10 get two decimals and larger ones get one. For example
    /// 1.5 gives "1.50×" and 25 gives "25.0×".
    /// </summary>
    private static string FormatImpulseScale(double scale)
        => scale == 0 ? "0×" : scale < 10 ? $"{scale:0.00}×" : $"{scale:0.0}×";

    // Square mapping of the push force: slider fraction f maps to scale min + (max - min) * f².
    // 1000 slider steps keep each step well below finger resolution.
    private const double ImpulseSliderMax = 1000;

    /// <summary>
    /// The fraction is clamped so the result never leaves [min, max]. With min 0, max 500 and
    /// fraction 0.5, the result is 500 × 0.25 = 125.
    /// </summary>
    private static double ImpulseSliderToScale(double slider, double min, double max)
    {
        double fraction = System.Math.Clamp(slider, 0, 1);
        return min + (max - min) * fraction * fraction;
    }

    /// <summary>
    /// This is the inverse of ImpulseSliderToScale. A collapsed range returns 0 instead of dividing
    /// by zero. With min 0 and max 500, scale 125 gives √0.25 = 0.5.
    /// </summary>
    private static double ImpulseScaleToSlider(double scale, double min, double max)
    {
        if (max <= min)
            return 0;
        return System.Math.Sqrt(System.Math.Clamp((scale - min) / (max - min), 0, 1));
    }

    private static Label PartSettingsHint(string text)
        => UiKit.BodyLabel(text, 11, AppTheme.TextSecondary);

    // An On/Off setting with the hint under it — one toggle paired with a sentence of what it does.
    private UiToggle AddPartSettingsToggleWithHint(
        VBoxContainer root, string label, bool on, string hint, Func<bool> action)
    {
        // The toggle is returned so the caller can keep a handle on it; the hint label sits in the
        // same row, directly after it.
        var row = SettingRow();
        var toggle = NewSettingToggle(label, on, action);
        row.AddChild(toggle);
        row.AddChild(PartSettingsHint(hint));
        root.AddChild(row);
        return toggle;
    }

    // Which faces stay joined through the fairing's jettison: one chip per face in a single row,
    // multi-select, each toggled on its own.
    private void AddFairingKeptFacesSetting(VBoxContainer root, string? labelOverride)
    {
        var block = SettingRow();
        block.Name = "FairingKeptFaces";
        block.AddChild(UiKit.BodyLabel(Loc.T(labelOverride ?? Loc.Mark("Stays attached")), 14, AppTheme.TextPrimary));
        // The column count equals the number of face chips, so every chip lands in one row.
        var grid = new GridContainer { Columns = FairingKeptFaceChips.Length, SizeFlagsHorizontal = Control.SizeFlags.ExpandFill };
        int gap = Mathf.RoundToInt(AppTheme.S(4));
        grid.AddThemeConstantOverride("h_separation", gap);
        grid.AddThemeConstantOverride("v_separation", gap);
        foreach (var (face, name, tip) in FairingKeptFaceChips)
        {
            // A chip starts lit when the selection check over jettisonable fairings finds this
            // face's bit set in FairingKeptFaces.
            bool enabled = SelectedPartFlagEnabledInstance(_selectedInstanceIds,
                IsJettisonableFairing, p => (p.FairingKeptFaces & face) != 0);
            var chip = UiKit.Chip(Loc.T(name), enabled, () =>
            {
                UiAudio.Instance?.PlayClick();
                ToggleSelectedFairingKeptFace(face);
                // The popup is rebuilt so every chip shows the selection's state after this one
                // face is flipped.
                RebuildPartSettingsPopup();
            });
            chip.Name = "FairingKeep" + name;
            chip.CustomMinimumSize = AppTheme.TouchMin(new Vector2(0, FabSideTight));
            chip.TooltipText = Loc.T(tip);
            grid.AddChild(chip);
        }
        grid.TooltipText = Loc.T("Chosen edges stay joined to the parts they touch");
        block.AddChild(grid);
        root.AddChild(block);
    }

    // The per-part push force when an aerodynamic cover jettisons. Slider 0–200% mapped to a 0–2.0
    // scale. The hint spells out the hazard: uneven force around the part spins it.
    private void AddFairingSeparationForceSetting(
        VBoxContainer root, double scale, string? labelOverride,
        double? minOverride, double? maxOverride)
    {
        // This uses the same narrowing as the impulse slider, but on a 0–2 scale shown in percent.
        double min = System.Math.Max(0, minOverride ?? 0);
        double max = System.Math.Min(2, maxOverride ?? 2);
        if (max < min)
            max = min;
        // The slider runs in percent steps of 5, and the change handler divides by 100 again:
        // position 150 stores a scale of 1.5.
        var block = AddSliderSetting(root, Loc.T(labelOverride ?? Loc.Mark("Push force")),
            $"{scale * 100:F0}%", AppTheme.TextPrimary,
            min * 100, max * 100, 5, System.Math.Clamp(scale, min, max) * 100,
            (v, label) => { label.Text = $"{v:F0}%"; SetSelectedFairingSeparationForce(v / 100.0); });
        block.Name = "FairingSeparationForce";
        block.AddChild(PartSettingsHint(Loc.T("100% is the normal push; uneven values along a fairing make it spin.")));
    }

    // A nacelle: one single-engine part standing for a cluster of the same engine. Slider x1..x9.
    private void AddEngineMultiplierSetting(
        VBoxContainer root, int multiplier, string? labelOverride = null,
        double? minOverride = null, double? maxOverride = null)
    {
        // The overrides can only narrow the range to within x1–x9.
        var block = AddSliderSetting(root, Loc.T(labelOverride ?? Loc.Mark("Cluster size")), $"x{multiplier}",
            AppTheme.TextPrimary,
            System.Math.Max(1, minOverride ?? 1),
            System.Math.Min(9, maxOverride ?? 9), 1,
            multiplier,
            (v, label) =>
            {
                // The slider reports a double, so it is rounded to the nearest whole engine count
                // before it is shown and stored.
                int next = Mathf.RoundToInt((float)v);
                label.Text = $"x{next}";
                SetSelectedEngineMultiplier(next);
            }, 1, null, null, 1);
        block.Name = "EngineMultiplier";
    }

    // A parachute's canopy count, 1 to 4.
    private void AddParachuteCanopySetting(
        VBoxContainer root, int count, string? labelOverride = null,
        double? minOverride = null, double? maxOverride = null)
    {
        // The overrides can only narrow the range to within 1–4 canopies.
        AddSliderSetting(root, Loc.T(labelOverride ?? Loc.Mark("Canopies")), $"{count}",
            AppTheme.TextPrimary,
            System.Math.Max(1, minOverride ?? 1),
            System.Math.Min(4, maxOverride ?? 4), 1,
            count,
            (v, label) =>
            {
                int next = Mathf.RoundToInt((float)v);
                label.Text = $"{next}";
                SetSelectedParachuteCanopyCount(next);
            }, 1, null, null, 1);
    }

    // A cabin's launch crew against its seats, with a button to the crew manager.
    private void AddCrewCountSetting(VBoxContainer root, GridPart cabin, int capacity)
    {
        var block = SettingRow();
        var crew = PartCatalog.Resolve(cabin);
        // Seats falls to 0 when the cabin's part no longer resolves in the catalog.
        int seats = crew == null ? 0 : CrewSeats.EffectiveLaunchCount(crew, cabin);
        int alien = 0;
        // Only seats filled at launch are checked for the alien species code, so the alien count
        // never exceeds the crew count.
        for (int seat = 0; seat < seats; seat++)
            if (CrewSpecies.ForSeat(cabin.CrewSpeciesCodes, seat) == "alien")
                alien++;
        // The alien count is added to the label only when at least one is aboard.
        string counts = alien == 0
            ? Loc.F("Crew at launch: {0} / {1}", seats, capacity)
            : Loc.F("Crew at launch: {0} / {1} ({2} alien)", seats, capacity, alien);
        block.AddChild(UiKit.BodyLabel(counts, 13, AppTheme.TextPrimary));
        // The instance id is captured instead of the part, so the crew manager looks the cabin up
        // afresh when it opens.
        string id = cabin.InstanceId;
        block.AddChild(UiKit.OutlinedButton(Loc.T("MANAGE CREW"), () => OpenCrewManager(id, capacity)));
        root.AddChild(block);
    }

    private void AddSparesSetting(VBoxContainer root, GridPart cabin)
    {
        var block = SettingRow();
        var store = SuitInventory.StoreOf(cabin);
        // StoreFor also sets `shed` through its out parameter, which drives the plural form and
        // the overflow check below.
        var own = PackedSpares.StoreFor(
            _blueprint.Spares, cabin.InstanceId, store, out int shed);
        // `parked` adds up the Count of every packed entry held by this cabin.
        int parked = 0;
        foreach (var packed in _blueprint.Spares)
            if (packed.HolderPartId == cabin.InstanceId)
                parked += packed.Count;
        // When both counts are zero, the row shows the store's capacity instead of a spares
        // summary.
        string counts = shed == 0 && parked == 0
            ? Loc.F("Storage: {0} slots, {1}. Spares: none", store.Slots, SparesMass(store.MaxMassKg))
            : Loc.P(shed, "Spares: {0} part, {1}/{2} slots", "Spares: {0} parts, {1}/{2} slots",
                    own.Count, store.Slots);
        block.AddChild(UiKit.BodyLabel(counts, 13, AppTheme.TextPrimary));
        // Any excess of parked over shed is reported as staying behind. For example, parked 5 and
        // shed 3 shows "2 will not fit".
        if (parked > shed)
            block.AddChild(UiKit.BodyLabel(Loc.F("{0} will not fit and stay behind", parked - shed), 12, AppTheme.Warning));
        string id = cabin.InstanceId;
        var button = UiKit.OutlinedButton(Loc.T("PACK SPARES"), () => OpenSpares(id));
        button.TooltipText = Loc.T("Spare parts kept in this part's storage, to fit on EVA");
        block.AddChild(button);
        root.AddChild(block);
    }

    /// <summary>
    /// Masses of 1000 kg or more print in tonnes with two decimals (1500 → "1.50 t"); smaller ones
    /// are rounded to whole kilograms (250.4 → "250 kg"). Invariant culture keeps the decimal point
    /// the same in every locale.
    /// </summary>
    private static string SparesMass(double kg) =>
        kg >= 1000
            ? (kg / 1000.0).ToString("0.00", System.Globalization.CultureInfo.InvariantCulture) + " t"
            : System.Math.Round(kg).ToString("0", System.Globalization.CultureInfo.InvariantCulture) + " kg";

    private void OpenSpares(string instanceId)
    {
        // `pushed` is shared by SetCabinSpares and the Closing handler, so a refresh only runs on
        // close when no change was committed.
        bool pushed = false;
        var part = FindByInstanceId(instanceId);
        // When the part can't be found, the generic cabin store stands in as the capacity.
        var store = part != null
            ? SuitInventory.StoreOf(part)
            : SuitInventory.CabinStore;
        SparesDialog.Open(_host, new SparesDialog.Source
        {
            CabinName = part != null
                ? Loc.T(PartCatalog.Resolve(part)?.Name ?? Loc.Mark("Cabin"))
                : Loc.T("Cabin"),
            HolderPartId = instanceId,
            Capacity = store,
            IsCargo = FindByInstanceId(instanceId) is { } held
                      && PartCatalog.Resolve(held) is { Crew: null },
            Spares = () => _blueprint.Spares,
            SetCabinSpares = SetCabinSpares,
            Index = PartSearchIndex(),
            TabLabel = LabelFor,
            TabIcon = IconFor,
            IsLocked = IsPartLocked,
            SurfaceGravity = LaunchBodyDef()?.SurfaceGravity ?? 0,
        }).Closing += () =>
        {
            // Checked the instant the dialog closes, before the builder refresh.
            if (part != null)
                ReportUnknownSpareKinds(part.InstanceId);
            // Adding spares already refreshed the builder: leave well alone.
            if (pushed)
                return;
            // This runs only when no spares were changed, so the builder and popup still pick up
            // anything else the dialog affected.
            RefreshAll();
            RebuildPartSettingsPopup();
        };

        // The dialog hands back this holder's whole list; the other holders' entries are kept as
        // they are. One undo step per change, like every other part edit.
        void SetCabinSpares(IReadOnlyList<PackedSpare> mine)
        {
            // Entries of other holders keep their order, and this holder's old entries are
            // replaced by `mine`, which is appended at the end.
            var next = new List<PackedSpare>(_blueprint.Spares.Count + mine.Count);
            foreach (var spare in _blueprint.Spares)
                if (spare.HolderPartId != instanceId)
                    next.Add(spare);
            next.AddRange(mine);
            // The undo snapshot is taken before `_blueprint` is replaced, so undo brings back the
            // previous spares list.
            PushUndo();
            _blueprint = _blueprint.With(spares: next);
            pushed = true;
            RefreshAll();
            _canvas.QueueRedraw();
        }
    }

    /// <summary>
    /// Spares of this holder whose part no longer resolves (a removed mod, a renamed part) pack
    /// nothing: the builder says so once, when the spares dialog closes.
    /// </summary>
    private void ReportUnknownSpareKinds(string holderId)
    {
        // Only this holder's spares are counted, and only those whose part no longer resolves in
        // the catalog.
        int unknown = 0;
        foreach (var spare in _blueprint.Spares)
            if (spare.HolderPartId == holderId && PartCatalog.Resolve(PackedSpares.PartOf(spare)) is null)
                unknown++;
        if (unknown > 0)
            ShowBuilderToast(Loc.P(unknown, "{0} spare is an unknown part and stays behind",
                "{0} spares are unknown parts and stay behind"), notice: true);
    }

    // The visual crew manager: per-seat species, the human crew's names, and the alien crew's look.
    private void OpenCrewManager(string instanceId, int capacity)
    {
        // Each dialog callback rebuilds the popup only when its setter reports a change. Names are
        // applied without a rebuild.
        var cabin = FindByInstanceId(instanceId);
        var dialog = CrewManagerDialog.Open(_host, new BuilderCrewSource(
            cabin != null
                ? Loc.T(PartCatalog.Resolve(cabin)?.Name ?? Loc.Mark("Cabin"))
                : Loc.T("Cabin"),
            () => FindByInstanceId(instanceId),
            capacity,
            count =>
            {
                if (SetSelectedCrewCount(count))
                    RebuildPartSettingsPopup();
            },
            codes =>
            {
                if (SetSelectedCrewSpecies(codes))
                    RebuildPartSettingsPopup();
            },
            names => SetSelectedCrewNames(names)));
        // The popup is rebuilt once more on close, so the crew row's counts match the final state.
        dialog.Closing += () => RebuildPartSettingsPopup();
    }

    // A wheel tuning shown as a percentage of its stock value.
    private void AddWheelScaleSetting(VBoxContainer root, string title, double value,
        double min, double max, double step, Func<double, bool> apply)
    {
        // Values are scales of the stock value shown as percentages: 1.25 shows "125%". The
        // `apply` callback decides what the value changes.
        AddSliderSetting(root, title, $"{value * 100:0}%", AppTheme.TextPrimary,
            min, max, step, value, (v, label) =>
            {
                label.Text = $"{v * 100:0}%";
                apply(v);
            }, inputScale: 100);
    }

    /// <summary>
    /// The period runs from 0.4 s to 4 s in steps of 0.1 s, and each value passes through
    /// BeaconPattern.Normalize before it is stored.
    /// </summary>
    private void AddBeaconPeriodSetting(VBoxContainer root, string title, double value)
        => AddSliderSetting(root, title, $"{value:0.0} s", AppTheme.TextPrimary,
            0.4, 4, 0.1, value,
            (v, label) =>
            {
                label.Text = $"{v:0.0} s";
                SetSelectedBeaconPeriod(BeaconPattern.Normalize(v));
            });

    private bool SetSelectedBeaconMode(int next)
    {
        // An empty selection reports no change without walking the parts.
        if (_selectedInstanceIds.Count == 0) return false;
        // A part is skipped (null) when its mode already matches, when it doesn't resolve, or when
        // it isn't a nav light. Changing the mode also resets the beacon period to 0.
        return UpdateSelectedParts(p =>
            p.BeaconModeCode == next || PartCatalog.Resolve(p) is not { } def ||
            !BeaconPattern.IsNavLight(def)
                ? null
                : CopyPartWith(p, beaconModeCode: next, beaconPeriodSeconds: 0));
    }

    /// <summary>
    /// This applies the same skip rules as the mode setter, comparing the period instead.
    /// </summary>
    private bool SetSelectedBeaconPeriod(double period)
        => UpdateSelectedParts(p =>
            p.BeaconPeriodSeconds == period || PartCatalog.Resolve(p) is not { } def ||
            !BeaconPattern.IsNavLight(def)
                ? null
                : CopyPartWith(p, beaconPeriodSeconds: period));

    /// <summary>
    /// Suspension is clamped to 0.25–4× and torque, below, to 0–10×, before either reaches the
    /// shared setter.
    /// </summary>
    private bool SetSelectedWheelSuspensionScale(double scale)
        => SetSelectedWheelScale(System.Math.Clamp(scale, 0.25, 4),
            suspension: true);

    private bool SetSelectedWheelTorqueScale(double scale)
        => SetSelectedWheelScale(System.Math.Clamp(scale, 0, 10),
            suspension: false);

    /// <summary>
    /// `&amp;&amp;` binds tighter than `||`, so the equality test only looks at the field being
    /// edited. A wheel with matching torque is still updated when suspension changes.
    /// </summary>
    private bool SetSelectedWheelScale(double scale, bool suspension)
        => UpdateSelectedParts(p => PartCatalog.Resolve(p) is not { } def ||
                                  !DefIsWheel(def) ||
                                  p.WheelSuspensionScale == scale && suspension ||
                                  p.WheelTorqueScale == scale && !suspension
            ? null
            : suspension
                ? new GridPart(p) { WheelSuspensionScale = scale }
                : new GridPart(p) { WheelTorqueScale = scale });

    // Sets the push force on every selected part that has a separator, clamped to 0–500×.
    private bool SetSelectedSeparationImpulseScale(double scale)
    {
        // This clamp repeats the slider's 0–500 ceiling, so no caller can store a value outside
        // it.
        double clamped = System.Math.Clamp(scale,
            0, 500);
        // Parts with no Separator, or whose scale already equals the clamped value, come back as
        // null and are left unchanged.
        return UpdateSelectedParts(p => PartCatalog.Resolve(p) is not { Separator: not null }
                                      || p.SeparationImpulseScale == clamped
            ? null
            : new GridPart(p) { SeparationImpulseScale = clamped });
    }

    // Piston issues for the rocket's issue list.
    private void AddPistonIssues(List<BuilderController.Issue> issues)
    {
        // The lists are allocated only on first use, so a rocket without pistons allocates
        // nothing.
        List<string>? clipping = null;
        List<string>? stranded = null;
        List<string>? looseTowerCargo = null;
        List<string>? armed = null;
        HashSet<string>? inStages = null;
        foreach (var part in _blueprint.Parts)
        {
            var def = PartCatalog.Resolve(part);
            if (def?.Piston == null)
                continue;
            // A piston counts as travelling when its offset differs from zero by more than 1e-6,
            // which ignores rounding noise.
            var ends = JointTopology.PistonEndsOf(_blueprint, part.InstanceId);
            bool travels = System.Math.Abs(PistonTravel.TravelOffset(def, part)) > 1e-6;
            // The checks are sorted by detach mode. A piston that never detaches clips only when
            // it moves and its ends are also joined another way. A detaching piston with no part
            // at its head is stranded; otherwise it is armed.
            if (part.PistonDetach == PistonDetachMode.Off)
            {
                if (travels && ends.Looped)
                    (clipping ??= new()).Add(part.InstanceId);
            }
            else if (!ends.HeadAttached)
                (stranded ??= new()).Add(part.InstanceId);
            else
            {
                (armed ??= new()).Add(part.InstanceId);
                if (part.PistonDetach == PistonDetachMode.WhenTriggered)
                {
                    // The set of staged part ids is built once, from all stage drafts, the first
                    // time a WhenTriggered piston needs it.
                    inStages ??= new HashSet<string>(
                        _stageDrafts.SelectMany(s => s.PartIds));
                    // A WhenTriggered piston that is in no stage has nothing to trigger it.
                    if (!inStages.Contains(part.InstanceId))
                        (looseTowerCargo ??= new()).Add(part.InstanceId);
                }
            }
        }
        // Each category becomes a single issue through AddClippingIssue, with a singular or plural
        // message chosen by the list's size.
        if (clipping != null)
            AddClippingIssue(issues, clipping,
                one => Loc.F("{0} can't move: its ends are also joined another way. Flush parts join, so leave a gap or use separate groups", one),
                many => Loc.F("{0} pistons can't move: their ends are also joined another way. Flush parts join, so leave a gap or use separate groups", many));
        if (stranded != null)
            AddClippingIssue(issues, stranded,
                one => Loc.F("{0} lets go of nothing: its head touches no part", one),
                many => Loc.F("{0} pistons let go of nothing: their heads touch no part", many));
        if (looseTowerCargo != null)
            AddClippingIssue(issues, looseTowerCargo,
                one => Loc.F("{0} only lets go when tapped: stage it, or let go at ignition", one),
                many => Loc.F("{0} pistons only let go when tapped: stage them, or let go at ignition", many));
        if (armed != null)
            AddTowerIssues(issues, armed);
    }

    // The release check over the armed pistons told as issues: a warning when the rocket stays
    // joined to what the arms hold, else one issue for the arms that would leave with the rocket.
    private void AddTowerIssues(List<Issue> issues, List<string> armed)
    {
        // ReleaseCheck judges all the armed pistons together, not one by one.
        var (outcome, looseTowers) = GarleZa.Core.Rocket.Blueprint.PistonLayout.ReleaseCheck(_blueprint, armed);
        // A rocket that stays joined gives one warning (not an error) pointing at every armed
        // piston. Otherwise, only the arms reported as leaving with the rocket are listed.
        if (outcome == GarleZa.Core.Rocket.Blueprint.PistonLayout.TowerOutcome.StillJoined)
            issues.Add(new Issue
            {
                Text = Loc.T("arms let go, but the rocket stays joined to what they hold"),
                IsError = false,
                PartIds = armed,
            });
        else if (looseTowers.Count > 0)
            AddClippingIssue(issues, looseTowers,
                one => Loc.F("{0} leaves with the rocket: flip it so its base is on the tower", one),
                many => Loc.F("{0} arms leave with the rocket: flip them so their bases are on the tower", many));
    }

    // The selected arm, for a part's title and settings: the focused part when it is one of them; else
    // the first listed in the selection.
    private GridPart? FirstSelectedPiston()
    {
        // The focused part wins when it is a piston. Otherwise the first piston in
        // `_selectedInstanceIds` order is used, and null comes back when none of them is a piston.
        if (_selectedInstanceId != null && FindByInstanceId(_selectedInstanceId) is { } focused
            && PartCatalog.Resolve(focused)?.Piston != null)
            return focused;
        foreach (var id in _selectedInstanceIds)
            if (FindByInstanceId(id) is { } p && PartCatalog.Resolve(p)?.Piston != null)
                return p;
        return null;
    }
}
