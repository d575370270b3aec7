using System;
using Godot;
using static Godot.Control;
using GarleZa.Core.Bodies;
using GarleZa.Core.Maths;
using static System.Globalization.CultureInfo;


namespace GarleZa.UI;

internal sealed partial class BodyStudioSceneController
{
    private void BuildPlumeActivityFields(VBoxContainer root, PlumeActivity activity, int? group)
        => PlumeGroup(root, Loc.Mark("Activity"), box =>
        {
            // The box may be filled after the call, so the selected plume's current activity wins
            // over the one passed in.
            activity = SelectedActivity() ?? activity;
            box.AddChild(UiKit.ChoiceRow(Loc.T("Erupts"),
                LocAll(PlumeActivityNames), activity.IsEpisodic ? 1 : 0,
                choice => SetPlumeActivityMode(choice == 1),
                LocAll(PlumeActivityTooltips)));
            // A plume that does not erupt in episodes shows only the mode choice.
            if (!activity.IsEpisodic) return;
            var readout = new HBoxContainer { SizeFlagsHorizontal = SizeFlags.ExpandFill };
            readout.AddChild(UiKit.SansLabel(Loc.T("Its eruptions"),
                12, AppTheme.TextSecondary));
            readout.AddChild(new Control
            {
                SizeFlagsHorizontal = SizeFlags.ExpandFill,
                MouseFilter = Control.MouseFilterEnum.Ignore
            });
            _plumeActivityReadout = UiKit.MonoLabel(
                "", 12, AppTheme.TextPrimary);
            _plumeActivityReadout.Name = "PlumeActivityErupting";
            readout.AddChild(_plumeActivityReadout);
            box.AddChild(readout);
            var timeline = NewPlumeTimeline(
                "PlumeActivityTimeline", PlumeActivityTimelineHeightPx);
            box.AddChild(timeline);
            _plumeActivityTimeline = timeline;
            _plumeShownActive = -1;
            box.AddChild(PlumeNumberRow("Period", Loc.T("Cycle"),
                MeasureQuantity.Time, BodyFieldKind.Number,
                () => SelectedActivity()?.PeriodSeconds ?? 10,
                period =>
                {
                    // Written as negated comparisons so that NaN, which fails both, also gets the
                    // range message.
                    if (!(period >= 10) || !(period <= 1e7))
                        return Loc.F("Cycle: type {0} to {1}",
                            TimeText(10),
                            TimeText(1e7));
                    EditActivity(a => a with { PeriodSeconds = period }, "period");
                    return null;
                },
                () => SelectedActivity() is { } live ? CycleHint(live) : "",
                Loc.T("Time between possible eruptions (sim time)")));
            // The lower bound of 0.01 keeps an eruption from having zero length.
            box.AddChild(PlumeSlider(Loc.Mark("Eruption length"), activity.ActiveFraction,
                0.01, 1, value => EditActivity(
                    a => a with { ActiveFraction = Math.Round(value, 4) }, "share"),
                caption: Loc.Mark("How much of each cycle an eruption lasts")));
            box.AddChild(PlumeSlider(Loc.Mark("Chance"), activity.Chance, 0, 1,
                value => EditActivity(
                    a => a with { Chance = Math.Round(value, 4) }, "chance"), step: 0.01,
                caption: Loc.Mark("Chance that a cycle erupts at all")));
            box.AddChild(PlumeSlider(Loc.Mark("Randomness"), activity.Randomness, 0, 1,
                value => EditActivity(
                    a => a with { Randomness = Math.Round(value, 4) }, "randomness"), step: 0.01,
                caption: Loc.Mark("0% like clockwork, 100% start and length shuffled")));
            box.AddChild(PlumeNumberRow("Ramp", Loc.T("Build up"),
                MeasureQuantity.Time, BodyFieldKind.Number,
                () => SelectedActivity()?.RampSeconds ?? 0,
                ramp =>
                {
                    // As with the cycle, NaN from unreadable text fails both tests and is refused.
                    if (!(ramp >= 0) || !(ramp <= 1e6))
                        return Loc.F("Build up: type 0 to {0}",
                            TimeText(1e6));
                    EditActivity(a => a with { RampSeconds = ramp }, "ramp");
                    return null;
                },
                () => Loc.T("Time an eruption takes to grow, and to die down"),
                Loc.T("Never more than half the eruption")));
            box.AddChild(PlumeSlider(Loc.Mark("Episode size variation"),
                activity.StrengthVariation, 0, 0.9,
                value => EditActivity(
                    a => a with { StrengthVariation = Math.Round(value, 4) }, "strength"),
                step: 0.01,
                caption: Loc.Mark("Each eruption is up to this much smaller than full size")));
            box.AddChild(PlumeSlider(Loc.Mark("Quiet level"), activity.QuietLevel, 0, 0.95,
                value => EditActivity(
                    a => a with { QuietLevel = Math.Round(value, 4) }, "quiet"), step: 0.01,
                caption: Loc.Mark("Strength between eruptions; at 0% the plume is gone")));
            // Roaming belongs to a group, so it needs an index inside the list. Otherwise the
            // fields end here.
            if (group is not int g || g >= _plumeGroups.Count) return;
            box.AddChild(FieldToggle(Loc.T("Erupt somewhere new each cycle"),
                _plumeGroups[g].Roam, on =>
                {
                    // The toggle is cut from any run of merged edits so it undoes on its own.
                    _plumeHistory.BreakCoalescing();
                    EditGroup(g, x => x with { Roam = on }, null, true);
                }));
        });

    /// <summary>
    /// A period of 600 s at a 0.25 share gives 150 s, shown as "2.5 min".
    /// </summary>
    private string CycleHint(PlumeActivity activity)
    {
        var eruption = activity.PeriodSeconds * activity.ActiveFraction;
        return Loc.F("Eruptions last about {0}, {1:0}% of cycles",
            TimeText(eruption), activity.Chance * PercentScale);
    }

    // A number of seconds as a duration a timeline would use; a number that
    // is not finite reads as an empty string.
    private static string TimeText(double seconds)
    {
        // Each step switches unit at a whole amount of the next one. 90 gives "90 s", 120 gives "2
        // min", 7200 gives "2 h", and 172800 gives "2 days".
        if (!double.IsFinite(seconds)) return "";
        if (seconds < 120)
            return seconds.ToString("0.#", CurrentCulture) + " s";
        if (seconds < 7200)
            return (seconds / 60)
                .ToString("0.#", CurrentCulture) + " min";
        if (seconds < 172800)
            return (seconds / 3600)
                .ToString("0.#", CurrentCulture) + " h";
        return Loc.F("{0:#,0.#} days",
            seconds / 86400);
    }

    // A plume size in its everyday unit and plain number for a hint line, or
    // an empty string while the number is not readable. From ten kilometres
    // up a metre size reads in kilometres.
    private string PlumeLengthText(double metres)
    {
        if (!double.IsFinite(metres)) return "";
        // Size decides the unit's decimals. From 100 up there are none, with grouping. From 10
        // there is one, below that two. 12345 m reads "12.3 km".
        var unit = PlumeUnit(MeasureQuantity.Length, metres);
        if (unit.Symbol == "m"
            && Math.Abs(metres) >= HintKilometresFromMetres)
            unit = BodyStudioPlumeEditing.Kilometres;
        var value = unit.FromSi(metres);
        var magnitude = Math.Abs(value);
        var format = magnitude >= 100 ? "#,0"
            : magnitude >= 10 ? "0.#"
            : "0.##";
        return value.ToString(format, CurrentCulture) + " " + unit.Symbol;
    }

    // An angle in its everyday unit.
    private static string AngleUnitText(double radians)
    {
        var unit = PlumeUnit(MeasureQuantity.Angle, radians);
        // A factor of 1 is the SI unit, shown to four places with a space. Any other unit shows
        // one decimal with the symbol attached.
        return unit.Factor == 1
            ? Math.Round(radians, 4).ToString("0.####", CurrentCulture) + " " + unit.Symbol
            : Math.Round(unit.FromSi(radians), 1).ToString("0.0", CurrentCulture) + unit.Symbol;
    }

    // A fraction as a whole percent number.
    private static string PercentNumber(double share)
        => (share * PercentScale).ToString("0", CurrentCulture);

    // An angle in radians as a degree number, to a tenth.
    private static string DegreesNumber(double radians)
        => (radians * DegreesPerRadian)
        .ToString("0.#", CurrentCulture);

    // A duration in seconds as a plain number, to a tenth.
    private static string SecondsNumber(double seconds)
        => seconds.ToString("0.#", CurrentCulture);

    private Control PlumeEditorActions(PlumeSelection item, Action show)
    {
        // Compact layout puts the buttons in two columns and uses the shorter labels.
        var compact = FieldRowsStack();
        var actions = compact
            ? new GridContainer
            {
                Columns = 2,
                SizeFlagsHorizontal = SizeFlags.ExpandFill
            } as Container
            : new HFlowContainer
            {
                SizeFlagsHorizontal = SizeFlags.ExpandFill
            };
        actions.AddThemeConstantOverride("h_separation",
            Mathf.RoundToInt(AppTheme.S(8f)));
        actions.AddThemeConstantOverride("v_separation",
            Mathf.RoundToInt(AppTheme.S(8f)));
        var items = new PlumeItemActions { compact = compact, actions = actions, controller = this, item = item };
        var show_button = UiKit.OutlinedButton(
            compact ? Loc.T("SHOW") : Loc.T("SHOW ON PREVIEW"), show, LucideIcons.Crosshair);
        show_button.Name = "PlumeShow";
        show_button.TooltipText = Loc.T("Fly the preview to it");
        items.AddAction(show_button);
        var preset_button = UiKit.OutlinedButton(
            compact ? Loc.T("USE PRESET") : Loc.T("RESET TO A PRESET"),
            items.OpenPreset,
            LucideIcons.RotateCcw);
        preset_button.Name = "PlumePreset";
        preset_button.TooltipText = Loc.T(
            "Take every look and activity value from a preset; the place stays");
        items.AddAction(preset_button);
        var duplicate = UiKit.OutlinedButton(Loc.T("DUPLICATE"),
            items.Duplicate, LucideIcons.CopyPlus);
        duplicate.Name = "PlumeDuplicate";
        // A group copy takes the whole group's slots, a plume copy one, so
        // the button is disabled when there is no room either way.
        duplicate.Disabled = SitesLeft() < (item.Group
            ? Math.Max(1, CurrentGroup(item.Index)?.Count ?? 1) : 1);
        items.AddAction(duplicate);
        var delete = UiKit.OutlinedButton(compact
            ? Loc.T("DELETE") : item.Group ? Loc.T("DELETE GROUP") : Loc.T("DELETE PLUME"),
            items.Delete, LucideIcons.Trash, false, true);
        delete.Name = "PlumeDelete";
        items.AddAction(delete);
        return actions;
    }

    // A label over a number box whose unit is a small clickable chip. The
    // unit's own lower bound needs a finite SI value, never scientific notation.
    private Control PlumeNumberRow(string name, string label, MeasureQuantity? quantity,
        BodyFieldKind kind, Func<double> live, Func<double, string?> commit,
        Func<string>? hint = null, string? tooltip = null, Action? focused = null,
        Action? settled = null)
    {
        var block = new VBoxContainer { SizeFlagsHorizontal = SizeFlags.ExpandFill };
        block.AddThemeConstantOverride("separation", 0);
        var row = NewFieldRow(label, false, out var inputSlot, out var buttonSlot);
        // The unit is chosen once from the current size. Later only the picker changes it.
        var unit = quantity is { } q ? PlumeUnit(q, live()) : (MeasureUnit?)null;
        var edit = new LineEdit
        {
            Name = "Plume" + name,
            Text = PlumeFieldText(kind, unit, live()),
            SizeFlagsHorizontal = SizeFlags.ExpandFill
        };
        StyleStudioField(edit, new Vector2(
            UiKit.StackFormFields ? 0 : FieldInputMinWidth,
            36f), 12, true);
        // Errors are keyed by selection and field, so one plume's refused entry does not mark
        // another's box.
        var errorKey = $"{PlumesPath}.{_plumeSel.Key}.{name}";
        var note = PlumeHintLabel(hint?.Invoke() ?? "");
        var owner = _plumeSel;
        var generation = _plumeFormGeneration;
        var typing = new BodyStudioPlumeEditing.FieldTyping();
        // The box's handlers: typing applies what parses, submit and focus loss settle it.
        var field = new PlumeNumberField
        {
            edit = edit, controller = this, owner = owner, generation = generation, label = label,
            unit = unit, typing = typing, live = live, commit = commit, errorKey = errorKey, note = note,
            hint = hint, kind = kind, settled = settled, q = quantity ?? default,
        };
#if GARLEZA_OTHER_VERSION // another version's commit and settle for this box (BodyStudioPlumeEditing.Parse/RefusedInput/ClearedInput, BodyNumberText.Parse, FieldTyping.Dirty/FocusLeft, ApplyFieldStyling: no version here has them); the box's handlers are PlumeNumberField's (BodyStudioSceneController.PlumeEdits.cs)
        var typing = new BodyStudioPlumeEditing.FieldTyping();
        void Commit()
        {
            // A box keeps the selection and form generation it was built for. A focus exit that
            // arrives after the selection changed or the form was rebuilt must not write into a
            // different plume, so it is dropped.
            if (_plumeSel != owner || generation != _plumeFormGeneration) return;
            // With a unit, the text is read in that unit and then converted to SI. Unreadable text
            // becomes NaN so that the commit's own range check rejects it.
            var si = unit?.ToSi(BodyStudioPlumeEditing.Parse(edit.Text) ?? double.NaN)
                ?? BodyNumberText.Parse(edit.Text) ?? double.NaN;
            // The old error and red style are cleared first, so a valid number removes them. A
            // rejected one puts them back below.
            _inputErrors.Remove(errorKey);
            edit.RemoveThemeStyleboxOverride("normal");
            var error = commit(si);
            // The box is always rewritten from the stored value. A refused number snaps back while
            // its error stays keyed.
            edit.Text = PlumeFieldText(kind, unit, live());
            if (error != null)
            {
                _inputErrors[errorKey] = error;
                ApplyFieldStyling();
            }
            ApplyFieldStyling();
        }
        // A typed, readable number is followed by settled once the commit is
        // done; an untouched or still unreadable number leaves the form alone.
        void SettleOnCommit()
        {
            if (settled == null) return;
            if (_plumeSel != owner || generation != _plumeFormGeneration) return;
            // Settling needs a typed, readable, finite number. A plain focus pass or a refused
            // entry does not refit the form.
            if (!typing.Dirty
                || BodyStudioPlumeEditing.Parse(edit.Text, double.NaN) is not double v
                || double.IsInfinity(unit?.ToSi(v) ?? BodyNumberText.Parse(edit.Text) ?? double.NaN)) return;
            // Settled refits the form, so let this return unwind first.
            Callable.From(() =>
            {
                if (_plumeSel == owner && generation == _plumeFormGeneration) settled();
            }).CallDeferred();
        }
        edit.TextChanged += text =>
        {
            typing.Typed();
            // Refused text is replaced by its cleaned form and the caret moved to its end, so
            // typing carries on there.
            if (!BodyStudioPlumeEditing.RefusedInput(text)) return;
            edit.Text = BodyStudioPlumeEditing.ClearedInput(edit.Text, unit);
            edit.CaretColumn = edit.Text.Length;
        };
        // Releasing focus raises FocusExited, which does the commit. The submit itself only
        // settles.
        edit.TextSubmitted += _ => { edit.ReleaseFocus(); SettleOnCommit(); };
        edit.FocusExited += () =>
        {
            Commit();
            typing.FocusLeft();
            SettleOnCommit();
        };
#endif
        edit.TextChanged += field.OnTextChanged;
        edit.TextSubmitted += field.OnTextSubmitted;
        edit.FocusExited += field.Settle;
        edit.FocusEntered += typing.FocusEntered;
        if (focused != null) edit.FocusEntered += focused;
        if (tooltip != null) row.TooltipText = tooltip;
        inputSlot.AddChild(edit);
        var unitSlot = FieldSlot(UnitSlotWidth());
        if (quantity is { } q2)
        {
            var chip = UnitChip(q2);
            // A unit change shows the same SI value in the quantity's next unit, on every row of it.
            var chipState = new PlumeUnitChip { chip = chip, field = field };
            chipState.ShowUnit();
            _unitRows.Add((q2, chip, chipState.RefreshUnit));
            chip.Pressed += field.CycleUnit;
            unitSlot.AddChild(chip);
        }
        EndFieldRow(inputSlot, unitSlot, FieldSlot(EditorTopBarChrome.ToolSide(40f)), null);
        block.AddChild(row);
        block.AddChild(PlumeUnderInput(note));
        _plumeFields.Add(new PlumeFieldBinding(
            edit, field.CurrentUnit, kind, live, note, hint, errorKey));
        return block;
    }

    private static double Readable(double value) => BodyStudioPlumeEditing.Readable(value);

    private static bool SameValue(double a, double b)
        => BodyStudioPlumeEditing.SameValue(a, b);

    // The unit a box starts in: the quantity's ladder, fit to the current size.
    private static MeasureUnit PlumeUnit(MeasureQuantity quantity, double si)
        => BodyStudioPlumeEditing.Unit(quantity, si);

    // A stored SI value as it would be typed in its unit, magnitudes readable.
    // With no unit there is nothing to convert into.
    private static string PlumeFieldText(BodyFieldKind kind, MeasureUnit? unit, double si)
    {
        if (unit is not { } u) return FieldText(kind, null, false, BodyNumberText.Format(si));
        var value = u.FromSi(si);
        // Degrees are kept to a tenth and radians to four places. Other units go through Readable.
        value = u.Symbol == "°" ? Math.Round(value, 1)
            : u.Symbol == "rad" ? Math.Round(value, 4) : Readable(value);
        return BodyFieldText.Number(value);
    }

    // Put the selected plume's values back on the boxes that are showing; a
    // focused box is left alone.
    private void RefreshPlumeFields()
    {
        foreach (var binding in _plumeFields)
        {
            // Bindings can outlive boxes freed by a rebuild.
            if (!GodotObject.IsInstanceValid(binding.Edit)) continue;
            // A focused box keeps what is being typed in it.
            if (!binding.Edit.HasFocus())
            {
                var text = PlumeFieldText(binding.Kind, binding.Unit(), binding.Live());
                if (binding.Edit.Text != text) binding.Edit.Text = text;
            }
            if (binding.Hint is { } note && GodotObject.IsInstanceValid(note)
                // A field that is being rejected keeps its hint as it is
                // until a readable number comes back.
                && binding.HintText is { } hint
                && !_inputErrors.ContainsKey(binding.ErrorKey))
            {
                var text = hint();
                if (note.Text != text) note.Text = text;
                var visible = text.Length > 0;
                if (note.Visible != visible) note.Visible = visible;
            }
        }
    }

    // A plume control with the studio's own slider: the slider's controls in a
    // field row with a unit symbol beside them, the caption as a hint under
    // it. format turns the value into its number; inputScale defaults to percent.
    private Control PlumeSlider(string label, double value, double min, double max,
        Action<double> set, Func<double, string>? format = null, double step = 0.01,
        double? inputScale = null, string? caption = null, string unitSymbol = "%")
    {
        format ??= PercentNumber;
        var owner = _plumeSel;
        var generation = _plumeFormGeneration;
        // A stored value outside the slider's range is clamped for display only. It is rounded to
        // four places like every slider edit.
        var shown = Math.Round(Math.Clamp(value, min, max), 4);
        var block = UiKit.RangedSliderRow(Loc.T(label), shown, min, max,
            changed =>
            {
                // A slider left over from an earlier form or selection must not edit the current
                // plume.
                if (_plumeSel != owner || generation != _plumeFormGeneration) return;
                set(changed);
            }, step, format,
            inputScale ?? PercentScale);
        // The drag's release closes the run of slider steps being coalesced
        // into one history entry.
        if (block.FindChild("Slider", recursive: true, owned: false) is Slider slider)
            slider.DragEnded += _ => _plumeHistory.BreakCoalescing();
        // Only the slider's controls are kept. They are detached before the built row is freed so
        // they survive it.
        var controls = block.GetNode<HBoxContainer>("Controls");
        block.RemoveChild(controls);
        block.Free();
        controls.SizeFlagsHorizontal = SizeFlags.ExpandFill;
        controls.CustomMinimumSize = Vector2.Zero;
        var row = NewFieldRow(Loc.T(label), false, out var inputSlot,
            out var buttonSlot);
        // The label key without spaces names the row, e.g. "Eruption length" gives
        // "PlumeEruptionlength".
        row.Name = "Plume" + label.Replace(" ", "", StringComparison.Ordinal);
        inputSlot.AddChild(controls);
        var unitSlot = FieldSlot(UnitSlotWidth());
        var symbol = new MarginContainer { MouseFilter = Control.MouseFilterEnum.Ignore };
        symbol.AddThemeConstantOverride("margin_left", Mathf.RoundToInt(UnitChipPad()));
        symbol.AddChild(UiKit.MonoLabel(unitSymbol,
            12, AppTheme.TextSecondary));
        unitSlot.AddChild(symbol);
        EndFieldRow(inputSlot, unitSlot, FieldSlot(EditorTopBarChrome.ToolSide(40f)), null);
        // Without a caption there is neither tooltip nor hint line.
        if (caption == null) return row;
        row.TooltipText = Loc.T(caption);
        var block2 = new VBoxContainer { SizeFlagsHorizontal = SizeFlags.ExpandFill };
        block2.AddThemeConstantOverride("separation", 0);
        block2.AddChild(row);
        block2.AddChild(PlumeUnderInput(PlumeHintLabel(Loc.T(caption))));
        return block2;
    }

    // One shared under-input hint column, so every input - dimensional or a
    // slider's percent - has the same width and starting place as a hint line.
    private static Control PlumeUnderInput(Label note)
    {
        var margin = new MarginContainer
        {
            SizeFlagsHorizontal = SizeFlags.ExpandFill,
            MouseFilter = Control.MouseFilterEnum.Ignore
        };
        var spacing = AppTheme.S(4f);
        // The right margin covers the unit slot and, when rows are side by side, the tool slot
        // with its spacing. This way a hint line ends where the input ends.
        var slotsWidth = FieldRowsStack()
            ? UnitSlotWidth() + spacing
            : UnitSlotWidth() + EditorTopBarChrome.ToolSide(40f)
                + 2 * spacing;
        margin.AddThemeConstantOverride("margin_right", Mathf.RoundToInt(slotsWidth));
        margin.AddThemeConstantOverride("margin_left", 0);
        margin.AddThemeConstantOverride("margin_top", 0);
        margin.AddThemeConstantOverride("margin_bottom",
            Mathf.RoundToInt(AppTheme.S(FieldRowsStack()
                ? 8f
                : 4f)));
        margin.AddChild(note);
        // The column hides and shows with its hint. The margin may already be freed when the note
        // signals.
        margin.Visible = note.Visible;
        note.VisibilityChanged += () =>
        {
            if (GodotObject.IsInstanceValid(margin)) margin.Visible = note.Visible;
        };
        return margin;
    }

    // A small, dim hint line: a static description under an input.
    private static Label PlumeHintLabel(string text)
    {
        var note = UiKit.SansLabel(text, 11, AppTheme.TextDim);
        // Stacked rows align hints left. Side-by-side rows align them right, under the input.
        note.HorizontalAlignment = FieldRowsStack()
            ? HorizontalAlignment.Left : HorizontalAlignment.Right;
        note.AutowrapMode = TextServer.AutowrapMode.WordSmart;
        note.Visible = text.Length > 0;
        return note;
    }
}
