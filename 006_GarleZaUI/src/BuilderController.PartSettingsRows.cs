using System;
using System.Collections.Generic;
using Godot;
using GarleZa.Core.Rocket.Blueprint;
using GarleZa.Core.Rocket.Parts;
using GarleZa.Core.Sim;
using GarleZa.Engine.Audio;

namespace GarleZa.UI;

sealed partial class BuilderController
{
    // -------------------------------------------------------- part settings

    /// <summary>Fills the part-settings popup's title strip with the selected part's "Name Tier" subject.</summary>
    private void AddPartSettingsHeader()
    {
        if (_partSettingsPopup is null) return;

        // Members of one compound collapse to its root id, so picking several pieces of a single
        // compound still counts as one subject. An id that no longer resolves counts as itself.
        var selectedRoots = new HashSet<string>();
        foreach (string selectedId in _selectedInstanceIds)
            selectedRoots.Add(FindByInstanceId(selectedId)?.CompoundRootId ?? selectedId);
        // An empty selection also lands here and reads "0 parts selected".
        if (selectedRoots.Count != 1)
        {
            _partSettingsPopup.SetTitle(Loc.F("{0} parts selected", selectedRoots.Count));
            _partSettingsPopup.SetHeaderExtras(null);
            return;
        }

        // This title comes from the single _selectedInstanceId, not from the set counted above.
        var (name, tier) = SplitPartTier(SelectedPartSettingsTitle());
        _partSettingsPopup.SetTitle(name);
        _partSettingsPopup.SetHeaderExtras(tier is null ? null : TierChip(tier));
    }

    // Tiny tier tag next to the subject, same badge look the section headings used.
    private static Control TierChip(string tier)
    {
        // Every leading T or t is trimmed, so "T3" and "t3" both read "Tier 3".
        var chip = UiKit.StatusBadge(Loc.F("Tier {0}", tier.TrimStart('T', 't')), AppTheme.TextSecondary);
        chip.Name = "TierChip";
        chip.SizeFlagsVertical = Control.SizeFlags.ShrinkCenter;
        return chip;
    }

    // Part name over its tier badge — a "No part selected" subject (and any other untiered
    // word) renders whole, so every panel title uses the one shared badge look.
    private static void AddInspectorSubject(VBoxContainer root, string summary)
    {
        var (name, tier) = SplitPartTier(summary);

        var subject = new HBoxContainer();
        subject.AddThemeConstantOverride("separation", Mathf.RoundToInt(AppTheme.S(8)));
        var title = UiKit.SansLabel(name, 13, AppTheme.TextPrimary);
        title.AddThemeFontOverride("font", AppTheme.SansMediumFont);
        title.AutowrapMode = TextServer.AutowrapMode.WordSmart;
        title.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
        subject.AddChild(title);
        if (tier is not null)
        {
            var chip = UiKit.StatusBadge(Loc.F("Tier {0}", tier.TrimStart('T', 't')), AppTheme.TextSecondary);
            chip.Name = "TierChip";
            chip.SizeFlagsVertical = Control.SizeFlags.ShrinkCenter;
            subject.AddChild(chip);
        }
        root.AddChild(subject);
        root.AddChild(MakeDialogDivider());
    }

    /// <summary>Splits a "(Name) (Tier)" subject into its two words: the name keeps any spaces it has
    /// inside it, and the tier is the trailing "T" plus digit word. No tier suffix gives a null tier.</summary>
    private static (string Name, string? Tier) SplitPartTier(string name)
    {
        var match = PartTierSuffix.Match(name);
        return match.Success
            ? (match.Groups["name"].Value, match.Groups["tier"].Value.ToUpperInvariant())
            : (name, null);
    }

    /// <summary>Name and tier of the selected part (or its compound root), for the Part header's subject.</summary>
    private string SelectedPartSettingsTitle()
    {
        if (_selectedInstanceId is null) return Loc.T("No part selected");
        GridPart? part = FindByInstanceId(_selectedInstanceId);
        if (part is null) return Loc.T("No part selected");
        string? rootId = part.CompoundRootId;
        // When the compound root can't be found, the member itself names the subject.
        if (rootId is not null && FindByInstanceId(rootId) is { } root) part = root;
        PartDef? def = PartCatalog.Resolve(part);
        // An unresolved part falls back to its raw catalog id, which still goes through the tier
        // split.
        return def is not null ? Loc.T(def.Name) : part.CatalogId;
    }

    // ---------------------------------------------------------------- cargo

    private static Control MakeDialogDivider() =>
        UiThemeBinding.WithUiColor(new ColorRect { CustomMinimumSize = AppTheme.Size(0, 1) }, AppTheme.WithA(AppTheme.Accent, ReferenceImageOpacityStep));

    /// <summary>One labeled group in the settings dialog: a small caption over its control, so dialog content
    /// can cluster into named sections instead of reading as one flat column of controls.</summary>
    private static VBoxContainer SettingRow()
    {
        var row = new VBoxContainer();
        row.AddThemeConstantOverride("separation", Mathf.RoundToInt(AppTheme.S(4)));
        row.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
        return row;
    }

    /// <summary>How a door layout reads under the part it came from: which side the cargo opens to is relative
    /// to the part, so a part turned or flipped changes which face each named door lives on.</summary>
    private static string CargoBayDoorStyleLabel(GridPart bay, CargoBays.DoorStyle style)
    {
        // Local face indices match the world direction numbers in the switch below: 0 top, 1
        // right, 2 bottom, 3 left. Rotation and mirroring can move the one-side door onto any of
        // the four.
        const int FaceRight = 1, FaceLeft = 3;
        return style switch
        {
            CargoBays.DoorStyle.FullWidth => Loc.T("Doors: full width"),
            CargoBays.DoorStyle.OneSide => PartOrientation
                .WorldDirOfLocalFace(bay.Rotation, bay.Mirrored, CargoBays.OneSideDoorOnLocalRight(bay) ? FaceRight : FaceLeft) switch
            {
                0 => Loc.T("Doors: top side only"),
                1 => Loc.T("Doors: right side only"),
                2 => Loc.T("Doors: bottom side only"),
                _ => Loc.T("Doors: left side only"),
            },
            _ => Loc.T("Doors: both sides"),
        };
    }

    /// <summary>
    /// Gives -1 when the style is not one of CargoBayDoorStyles.
    /// </summary>
    private static int CargoBayDoorStyleIndex(CargoBays.DoorStyle style) => Array.IndexOf(CargoBayDoorStyles, style);

    private Container AddPartSettingsChoice(VBoxContainer root, string label, string[] options, int selected, Func<int, bool> pick)
    {
        Container row = UiKit.ChoiceRow(label, options, selected, i =>
        {
            UiAudio.Instance?.PlayClick();
            // The rebuild is deferred so it runs after this choice callback returns, rather than
            // replacing the row while its own handler is still running. It only happens when pick
            // reports a change.
            if (pick(i)) Callable.From(RebuildPartSettingsPopup).CallDeferred();
        });
        row.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
        root.AddChild(row);
        return row;
    }

    /// <summary>A one-shot setting button: the action returns true when the dialog should be rebuilt.</summary>
    private Button AddPartSettingsAction(Container root, string text, UiColor tint, Func<bool> action)
    {
        var button = new Button { Text = text, TooltipText = text };
        StyleRowCard(button, tint, 13);
        button.Alignment = HorizontalAlignment.Center;
        button.CustomMinimumSize = new Vector2(0, UiKit.FormRowHeight);
        button.Pressed += () =>
        {
            UiAudio.Instance?.PlayClick();
            if (action()) RebuildPartSettingsPopup();
        };
        root.AddChild(button);
        return button;
    }

    private UiToggle AddPartSettingsToggle(VBoxContainer root, string label, bool on, Func<bool> action)
    {
        UiToggle toggle = NewSettingToggle(label, on, action);
        root.AddChild(toggle);
        return toggle;
    }

    private UiToggle NewSettingToggle(string label, bool on, Func<bool> action)
    {
        var toggle = UiToggle.Labeled(label, on);
        toggle.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
        toggle.TooltipText = label;
        // The new state is ignored; the action reads or flips the setting itself and returns
        // whether the dialog must be rebuilt.
        toggle.Toggled += _ =>
        {
            UiAudio.Instance?.PlayClick();
            if (action()) RebuildPartSettingsPopup();
        };
        return toggle;
    }

    private void AddEmergencySolarDeploymentSetting(VBoxContainer root, bool enabled)
    {
        var row = SettingRow();
        var toggle = UiToggle.Labeled(Loc.T("Emergency unleash"), enabled);
        toggle.CustomMinimumSize = AppTheme.Size(0, 34);
        toggle.TooltipText = Loc.T("Vessel-wide setting for every solar panel on this rocket");
        toggle.Toggled += next =>
        {
            UiAudio.Instance?.PlayClick();
            // The value is vessel-wide, so the rebuild refreshes every panel's view of it, not
            // just this part's.
            if (SetEmergencySolarDeployment(next))
                RebuildPartSettingsPopup();
        };
        row.AddChild(toggle);
        var note = UiKit.SansLabel(
            Loc.T("Applies to every solar panel on the craft: at zero battery, unsealed panels open."),
            11,
            AppTheme.TextSecondary);
        note.AutowrapMode = TextServer.AutowrapMode.WordSmart;
        row.AddChild(note);
        root.AddChild(row);
    }

    /// <summary>Winch dialog: start length, cable limit, gearing and motor power. Power is stored as a scale
    /// over the rated power; the readout reports the kW it works out to.</summary>
    private void AddWinchCableSetting(VBoxContainer root, GridPart winch)
    {
        // Callers must pass a part whose catalog entry resolves and carries a Winch spec;
        // otherwise these non-null assertions throw.
        var def = PartCatalog.Resolve(winch)!;
        var spec = def.Winch!;

        // A winch with no cable part starts at the spec's minimum length.
        var start = WinchStartLength(winch) ?? spec.MinLengthMetres;
        var startRow = SettingRow();
        var startLabel = AddSliderHeader(startRow, Loc.T("Start length"), FormatLength(start), AppTheme.TextPrimary);
        var startStep = LengthSliderStepMetres;
        var startSlider = NewSettingSlider(spec.MinLengthMetres, spec.MaxLengthMetres,
            LengthSliderStepFor(spec.MinLengthMetres, start), start);
        startRow.AddChild(startSlider);
        startRow.AddChild(PartSettingsHint(Loc.T("Cable paid out at launch. Set it before attaching cargo to the end fitting.")));
        root.AddChild(startRow);

        var limitRow = SettingRow();
        // A null limit means the cable may use the winch's full length.
        var limit = winch.WinchCableLimitMetres ?? spec.MaxLengthMetres;
        var maxLabel = AddSliderHeader(limitRow, Loc.T("Max length"), FormatWinchLimit(limit, spec), AppTheme.TextPrimary);
        // The slider is seeded at no less than the start length, so the max never reads shorter
        // than the start.
        var maxSlider = NewSettingSlider(spec.MinLengthMetres, spec.MaxLengthMetres,
            LengthSliderStepFor(spec.MinLengthMetres, Math.Max(limit, start)), Math.Max(limit, start));
        limitRow.AddChild(maxSlider);
        limitRow.AddChild(PartSettingsHint(Loc.T("Longest the cable can reel out in flight. Never shorter than the start length.")));
        root.AddChild(limitRow);

        var gearRow = SettingRow();
        var gearLabel = AddSliderHeader(gearRow, Loc.T("Gearing"), FormatWinchGear(winch.WinchGear), AppTheme.TextPrimary);
        var gearSlider = NewSettingSlider(1.0, 100.0, 0.5, winch.WinchGear);
        gearRow.AddChild(gearSlider);
        gearRow.AddChild(PartSettingsHint(Loc.T("Higher gearing pulls harder but reels slower.")));
        root.AddChild(gearRow);

        var powerRow = SettingRow();
        var powerLabel = AddSliderHeader(powerRow, Loc.T("Motor power"), FormatWinchPower(def, winch), AppTheme.TextPrimary);
        // A copy at scale 1.0 resolves the rated kW. Passing it as inputScale lets the field read
        // in kW while the slider stores a scale. For example, rated 0.35 kW at scale 2 reads 0.7
        // kW.
        var rated = new GridPart(winch) { WinchPowerScale = 1.0 };
        // When the resolver can't give limits, the spec's power draw stands in as the rated
        // figure.
        double ratedKw = WinchResolver.TryLimitsFor(def, rated, out var lim) ? lim.PowerKw : spec.PowerDrawKw;
        var powerSlider = NewSettingSlider(1.0, 10.0, 0.25, winch.WinchPowerScale);
        powerRow.AddChild(powerSlider);
        powerRow.AddChild(PartSettingsHint(Loc.T("More power reels faster, using more electricity.")));

        var ratingLabel = PartSettingsHint(WinchRatingText(def, winch));
        powerRow.AddChild(ratingLabel);
        // Each binding takes its own selection snapshot, so a drag that outlives the selection
        // stops writing to the blueprint.
        // The start length is the cable part's own length: the compound re-lays its cable and
        // the parts below it. The other three are the winch's own settings.
        startLabel.Bind(startSlider, start, v =>
            {
                if (FindByInstanceId(winch.InstanceId!) is { } root)
                    CommitWinchEdit(CompoundParts.WithCableLength(_blueprint, root, v, startStep));
            }, FormatLength, canCommit: SliderSelectionGuard());
        maxLabel.Bind(maxSlider, Math.Max(limit, start), v => CommitWinchEdit(WithWinchPart(winch.InstanceId!,
                w => new GridPart(w) { WinchCableLimitMetres = IsFullWinchLength(v, spec) ? null : v })),
            v => FormatWinchLimit(v, spec), canCommit: SliderSelectionGuard());
        gearLabel.Bind(gearSlider, winch.WinchGear, v => CommitWinchEdit(WithWinchPart(winch.InstanceId!,
                w => new GridPart(w) { WinchGear = v })),
            FormatWinchGear, canCommit: SliderSelectionGuard());
        powerLabel.Bind(powerSlider, winch.WinchPowerScale, v => CommitWinchEdit(WithWinchPart(winch.InstanceId!,
                w => new GridPart(w) { WinchPowerScale = v })),
            v => FormatWinchPower(def, new GridPart(winch) { WinchPowerScale = v }),
            inputScale: ratedKw, canCommit: SliderSelectionGuard());
        root.AddChild(powerRow);

        // One undo step per drag (NewSettingSlider coalesces it); the rating line follows the
        // gearing and power.
        void CommitWinchEdit(GridBlueprint next)
        {
            if (!CommitPlacedSelection(next, pushUndo: true, keepImportsInReach: false)) return;
            if (FindByInstanceId(winch.InstanceId!) is { } now && GodotObject.IsInstanceValid(ratingLabel))
                ratingLabel.Text = WinchRatingText(def, now);
        }
    }

    /// <summary>Returns a copy of the blueprint with one winch replaced by its edited self.</summary>
    private GridBlueprint WithWinchPart(string instanceId, Func<GridPart, GridPart> edit)
    {
        // Every part whose InstanceId matches is edited, and the rest are kept as they are. With
        // no match, the copy equals the current blueprint.
        var parts = new List<GridPart>(_blueprint.Parts.Count);
        foreach (GridPart p in _blueprint.Parts)
            parts.Add(p.InstanceId == instanceId ? edit(p) : p);
        return _blueprint.With(parts: parts);
    }

    /// <summary>Current length of the winch's cable part (its longer effective dimension), or null when the
    /// winch has no cable.</summary>
    private double? WinchStartLength(GridPart winch)
    {
        GridPart? cable = CompoundParts.WinchCable(_blueprint, winch);
        if (cable is null) return null;
        (double axial, double width) size = PartOrientation.EffectiveMetres(PartCatalog.Resolve(cable), cable);
        // The longer side is taken so the reading doesn't depend on which way the cable part is
        // turned.
        return Math.Max(size.axial, size.width);
    }

    private static bool IsFullWinchLength(double metres, WinchSpec spec) =>
        metres >= spec.MaxLengthMetres - PistonNoTravelMetres;

    /// <summary>The max-length readout: "20 m (full)" when the limit sits at the winch's full length.</summary>
    private static string FormatWinchLimit(double metres, WinchSpec spec) => IsFullWinchLength(metres, spec)
        ? Loc.F("{0:0.0##} m (full)", spec.MaxLengthMetres)
        : $"{metres:0.0##} m";

    private static string FormatWinchGear(double gear) => Loc.F("{0:0.#}× pull", gear);

    /// <summary>The motor readout, straight from the resolver: <c>0.35 kW</c>; empty when the winch can't be resolved.</summary>
    private static string FormatWinchPower(PartDef def, GridPart part) =>
        WinchResolver.TryLimitsFor(def, part, out var limits) ? $"{limits.PowerKw:0.##} kW" : "";

    /// <summary>Reel speed: m/s at or above 0.1 m/s, cm/s below it.</summary>
    private static string FormatReelSpeed(double metresPerSecond) =>
        metresPerSecond >= MagnetMaxMetres
            ? $"{metresPerSecond:0.##} m/s"
            : $"{metresPerSecond * 100.0:0.#} cm/s";

    /// <summary>Derived capability summary under the motor slider — "Pulls 382 kN at 5 cm/s, using 0.35 kW.
    /// Lifts about 39 t on Earth."</summary>
    private static string WinchRatingText(PartDef def, GridPart part)
    {
        if (!WinchResolver.TryLimitsFor(def, part, out var limits)) return "";
        // Pull in newtons over standard gravity gives kilograms, and over 1000 gives tonnes. For
        // example, 382,000 N / 9.80665 ≈ 38,953 kg, which reads "about 39 t".
        double earthTonnes = limits.RatedPull / 9.80665 / 1000.0;
        return Loc.F("Pulls {0:0.#} kN at {1}, using {2:0.##} kW. Lifts about {3:0.#} t on Earth.",
            limits.RatedPull / 1000.0, FormatReelSpeed(limits.Speed), limits.PowerKw, earthTonnes);
    }

    /// <summary>Caption + highlighted live-value readout for a settings slider.</summary>
    private SliderValueField AddSliderHeader(Container box, string caption, string value, UiColor valueTint)
    {
        var row = new HBoxContainer();
        var heading = UiKit.SansLabel(caption, 14, AppTheme.TextPrimary);
        heading.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
        heading.TextOverrunBehavior = TextServer.OverrunBehavior.TrimEllipsis;
        row.AddChild(heading);
        // A caller-supplied tint stands for emphasis; unset, the live value rides the captions' secondary ink.
        UiColor ink = valueTint == AppTheme.TextPrimary ? AppTheme.TextSecondary : valueTint;
        var readout = new SliderValueField { Text = value };
        UiThemeBinding.AddUiColorOverride(readout, "font_color", ink);
        readout.Name = SliderValueName;
        row.AddChild(readout);
        box.AddChild(row);
        return readout;
    }

    /// <summary>Caption over a read-only mono readout; returns the readout label.</summary>
    private static Label AddReadOnlySliderHeader(Container box, string caption, string value, UiColor valueTint)
    {
        var row = new HBoxContainer();
        var heading = UiKit.SansLabel(caption, 14, AppTheme.TextPrimary);
        heading.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
        heading.TextOverrunBehavior = TextServer.OverrunBehavior.TrimEllipsis;
        row.AddChild(heading);
        UiColor ink = valueTint == AppTheme.TextPrimary ? AppTheme.TextSecondary : valueTint;
        var readout = UiKit.MonoLabel(value, 13, ink);
        readout.Name = SliderValueName;
        row.AddChild(readout);
        box.AddChild(row);
        return readout;
    }

    private ScrollFriendlySlider NewSettingSlider(double min, double max, double step, double value)
    {
        var slider = new ScrollFriendlySlider
        {
            MinValue = min,
            MaxValue = max,
            Step = step,
            CustomMinimumSize = AppTheme.Size(0, 28),
            SizeFlagsHorizontal = Control.SizeFlags.ExpandFill,
        };
        // SetValueNoSignal *before* the undo gesture hooks up, so this programmatic seed
        // isn't recorded as a user drag.
        slider.SetValueNoSignal(value);
        AttachSliderUndoGesture(slider);
        return slider;
    }

    private VBoxContainer AddSliderSetting(VBoxContainer root, string caption, string shown, UiColor tint,
        double min, double max, double step, double value, Action<double, SliderValueField> onChanged,
        double inputScale = 1.0, Func<double, double>? toInput = null, Func<double, double>? fromInput = null,
        double typedStep = 0.0)
    {
        var row = SettingRow();
        SliderValueField label = AddSliderHeader(row, caption, shown, tint);
        ScrollFriendlySlider slider = NewSettingSlider(min, max, step, value);
        label.Bind(slider, value, v => onChanged(v, label),
            inputScale: inputScale, toInput: toInput, fromInput: fromInput, typedStep: typedStep,
            canCommit: SliderSelectionGuard());
        row.AddChild(slider);
        root.AddChild(row);
        return row;
    }

    /// <summary>A dialog binding still applies its value only while the same blueprint selection holds.</summary>
    private Func<bool> SliderSelectionGuard()
    {
        // The selection is copied now. A later change to the selection, or a locked import
        // selection, turns every binding made from this guard into a no-op.
        HashSet<string> selection = new(_selectedInstanceIds);
        return () => !HasLockedImportSelection && selection.SetEquals(_selectedInstanceIds);
    }

    private void AddTankFillSetting(VBoxContainer root, double fill, string? labelOverride = null,
        double? minOverride = null, double? maxOverride = null) =>
        AddSliderSetting(root, Loc.T(labelOverride ?? Loc.Mark("Fuel load")), $"{fill * 100.0:F0}%", AppTheme.TextPrimary,
            Math.Clamp((minOverride ?? 0.0) * 100.0, 0.0, 100.0),
            Math.Clamp((maxOverride ?? 1.0) * 100.0, 0.0, 100.0), 5.0, fill * 100.0,
            (v, label) => { label.Text = $"{v:F0}%"; SetSelectedTankFillFraction(v / 100.0); });

    private void AddBombYieldSetting(VBoxContainer root, GridPart bomb, PartDef def,
        string? labelOverride = null, double? minKtOverride = null, double? maxKtOverride = null)
    {
        var range = BombYield.For(def);
        // Overrides can only narrow the catalog range. The min is pulled into [MinKt, MaxKt] and
        // the max into [min, MaxKt], so a min override above MaxKt collapses the range to MaxKt
        // alone.
        double min = Math.Clamp(minKtOverride ?? range.MinKt, range.MinKt, range.MaxKt);
        double max = Math.Clamp(maxKtOverride ?? range.MaxKt, min, range.MaxKt);
        // The default is re-clamped so it stays inside the narrowed range.
        range = new BombYield.Range(min, Math.Clamp(range.DefaultKt, min, max), max);
        // A stored yield outside the narrowed range is shown at its nearest bound.
        double kt = range.Clamp(BombYield.Effective(bomb, def));

        // Small yields are typed in kilograms of TNT rather than kilotons.
        bool kg = BombYield.TypesInKg(range);
        bool conventional = BombYield.IsConventional(def);

        // The hint is declared here so the change callback can capture it. It is only created
        // after the slider row exists, so it sits beneath the slider, and the callback null-checks
        // for the time before then.
        Label? reference = null;
        // The slider runs over 0–1000 in whole steps of the 0–1 position from ToSlider, so its
        // resolution is a thousandth of that position.
        VBoxContainer row = AddSliderSetting(root, Loc.T(labelOverride ?? Loc.Mark("Yield")), BombYield.FormatShort(kt),
            AppTheme.TextPrimary, 0, 1000, 1, BombYield.ToSlider(range, kt) * 1000.0,
            (v, label) =>
            {
                double yield = BombYield.FromSlider(range, v / 1000.0);
                label.Text = BombYield.FormatShort(yield);
                if (reference is not null)
                {
                    reference.Text = BombYieldReference(yield, conventional);
                    // An empty reference hides the hint instead of leaving a blank line.
                    reference.Visible = reference.Text.Length > 0;
                }
                SetSelectedBombYieldKilotons(yield);
            },
            toInput: v =>
            {
                double yield = BombYield.FromSlider(range, v / 1000.0);
                // The typed field speaks kg of TNT or kt depending on the range, and fromInput
                // below converts back the same way.
                return kg ? BombYield.ToKg(yield) : yield;
            },
            fromInput: typed => BombYield.ToSlider(range, kg ? BombYield.FromKg(typed) : typed) * 1000.0);
        row.TooltipText = kg
            ? Loc.T("Type the charge in kg of TNT (1,000 kg = 1 t)")
            : Loc.T("Type yield in kilotons (1,000 kt = 1 Mt)");
        reference = PartSettingsHint(BombYieldReference(kt, conventional));
        reference.Visible = reference.Text.Length > 0;
        row.AddChild(reference);
    }

    private void AddBatteryFillSetting(VBoxContainer root, double fill, string? labelOverride = null,
        double? minOverride = null, double? maxOverride = null) =>
        AddSliderSetting(root, Loc.T(labelOverride ?? Loc.Mark("Battery charge")), $"{fill * 100.0:F0}%", BatteryChargeTint,
            Math.Clamp((minOverride ?? 0.0) * 100.0, 0.0, 100.0),
            Math.Clamp((maxOverride ?? 1.0) * 100.0, 0.0, 100.0), 5.0, fill * 100.0,
            (v, label) => { label.Text = $"{v:F0}%"; SetSelectedBatteryFillFraction(v / 100.0); });
}
