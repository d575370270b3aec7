/*
 * Holds the small callback objects the body studio controller wires to its plume and asteroid
 * editing widgets. The plume edit classes each hold one captured value and return a changed copy
 * of a PlumeScatter through a `with` expression. The seed, number and color fields parse typed
 * text, record or clear a message in the controller's _inputErrors under their errorKey, and
 * commit through the controller. The number and color fields first compare their owner selection
 * and form generation with the controller's, so callbacks from a form that was rebuilt or
 * deselected do nothing. The asteroid editor state drives the rock part chips, default rock size
 * and mass, and an orbit form. That form accepts apsides, semi-major axis with eccentricity, or
 * period with eccentricity, and it mirrors the result into the periapsis and apoapsis fields and a
 * readout label.
 */
using Godot;
using System;
using System.Collections.Generic;
using GarleZa.Core.Asteroids;
using GarleZa.Core.Bodies;
using GarleZa.Core.Maths;
using GarleZa.Core.Rocket.Parts;
using GarleZa.Engine;
using GarleZa.Persistence;

namespace GarleZa.UI;

internal sealed partial class BodyStudioSceneController
{
    private sealed partial class PlumeGroupFields
    {
        /// <summary>
        /// Rounds to four decimal places before the edit, so 0.123456 is stored as 0.1235.
        /// </summary>
        internal void SetTiltVariation(double value) =>
            owner.EditGroup(
                index,
                g => g with
                {
                    TiltVariationRad = Math.Round(value, 4)
                },
                "tiltVariation",
                false);
    }

    /// <summary>
    /// The cast truncates toward zero without clamping, so 3.9 becomes 3 and -1.5 becomes -1.
    /// </summary>
    private sealed class PlumeCountEdit
    {
        public double value;

        internal PlumeScatter Apply(PlumeScatter g) =>
            g with
            {
                Count = (int)value
            };
    }

    /// <summary>
    /// Hands the captured angle to BodyStudioPlumeEditing.MovedArc, which builds the moved group.
    /// </summary>
    private sealed class PlumeArcMove
    {
        public double angle;

        internal PlumeScatter Apply(PlumeScatter g) =>
            BodyStudioPlumeEditing.MovedArc(g, angle);
    }

    /// <summary>
    /// Stores the width as given, with no rounding, unlike the size and tilt variation edits.
    /// </summary>
    private sealed class PlumeArcWidthEdit
    {
        public double width;

        internal PlumeScatter Apply(PlumeScatter g) =>
            g with
            {
                ArcWidthRad = width
            };
    }

    /// <summary>
    /// Stores the minimum spacing as given, with no rounding.
    /// </summary>
    private sealed class PlumeSpacingEdit
    {
        public double spacing;

        internal PlumeScatter Apply(PlumeScatter g) =>
            g with
            {
                MinSpacingRad = spacing
            };
    }

    /// <summary>
    /// Rounds to four decimal places, matching the tilt variation edits.
    /// </summary>
    private sealed class PlumeSizeVariationEdit
    {
        public double value;

        internal PlumeScatter Apply(PlumeScatter g) =>
            g with
            {
                SizeVariation = Math.Round(value, 4)
            };
    }

    private sealed class PlumeTiltVariationEdit
    {
        public double value;

        internal PlumeScatter Apply(PlumeScatter g) =>
            g with
            {
                TiltVariationRad = Math.Round(value, 4)
            };
    }

    /// <summary>
    /// Handles the plume group's seed text box and its reroll button for the group at index.
    /// </summary>
    private sealed class PlumeSeedField
    {
        public BodyStudioSceneController controller;

        public string errorKey;

        public int index;

        internal void Submit(string text)
        {
            // Surrounding spaces are trimmed before parsing. If parsing fails, the message is
            // stored under errorKey, shown as a status, and the group is left unchanged.
            if (!BodyNumberText.TryParseInteger(text.Trim(), out var seed))
            {
                controller._inputErrors[errorKey] = Loc.T("Seed: type a whole number");
                controller.MarkDirty(false);
                controller.SetStatus(controller._inputErrors[errorKey], true, false);
                return;
            }

            // The old error is cleared before the edit, so a valid entry removes any earlier
            // message.
            controller._inputErrors.Remove(errorKey);
            controller.EditGroup(
                index,
                g => g with
                {
                    Seed = seed
                },
                "seed",
                false);
        }

        /// <summary>
        /// Falls back to 0 when there is no group at index.
        /// </summary>
        internal double CurrentSeed() =>
            controller.CurrentGroup(index)?.Seed ?? 0;

        /// <summary>
        /// Does nothing when the index has no current group.
        /// </summary>
        internal void RerollSeed()
        {
            var g = controller.CurrentGroup(index);

            if (g is null)
            {
                return;
            }

            // Breaks history coalescing first, so the reroll is not merged into the edit before
            // it. The new seed is derived from the seed read here and the current microsecond tick
            // count.
            controller._plumeHistory.BreakCoalescing();
            controller.EditGroup(
                index,
                x => x with
                {
                    Seed = BodyStudioPlumeEditing.Reroll(
                        g.Seed,
                        Time.GetTicksUsec())
                },
                null,
                false);
        }
    }

    /// <summary>
    /// Replaces the seed with the captured whole number.
    /// </summary>
    private sealed class PlumeSeedEdit
    {
        public int seed;

        internal PlumeScatter Apply(PlumeScatter g) =>
            g with
            {
                Seed = seed
            };
    }

    /// <summary>
    /// The new seed comes from the captured group g, not from the x passed to Apply, and the tick
    /// count is read each time Apply runs.
    /// </summary>
    private sealed class PlumeSeedReroll
    {
        public PlumeScatter g;

        internal PlumeScatter Apply(PlumeScatter x) =>
            x with
            {
                Seed = BodyStudioPlumeEditing.Reroll(
                    g.Seed,
                    Time.GetTicksUsec())
            };
    }

    /// <summary>
    /// Builds the action buttons of one plume list item and forwards preset, duplicate and delete
    /// requests to the controller.
    /// </summary>
    private sealed class PlumeItemActions
    {
        public bool compact;

        public Container actions;

        public BodyStudioSceneController controller;

        public BodyStudioSceneController.PlumeSelection item;

        /// <summary>
        /// In compact layout each button is set to fill and expand horizontally before it is added
        /// to the actions container.
        /// </summary>
        internal void AddAction(Button key)
        {
            if (compact)
            {
                key.SizeFlagsHorizontal = Control.SizeFlags.Fill | Control.SizeFlags.ExpandFill;
            }

            actions.AddChild(key);
        }

        internal void OpenPreset() =>
            controller.OpenPlumePresetPicker(item, item.Group);

        internal void Duplicate() =>
            controller.DuplicatePlumeItem(item);

        internal void Delete() =>
            controller.DeletePlumeItem(item);
    }

    /// <summary>
    /// Binds one numeric LineEdit to a plume value. live reads the current value in SI units.
    /// commit writes a value and returns an error message, or null. typing decides whether a parsed
    /// value counts as a change.
    /// </summary>
    private sealed class PlumeNumberField
    {
        public LineEdit edit;

        public BodyStudioSceneController controller;

        public BodyStudioSceneController.PlumeSelection owner;

        /// <summary>
        /// Snapshot of the controller's form generation when the field was built; IsCurrent
        /// compares it later.
        /// </summary>
        public int generation;

        public string label;

        public MeasureUnit? unit;

        public BodyStudioPlumeEditing.FieldTyping typing;

        public Func<double> live;

        public Func<double, string> commit;

        public string errorKey;

        public Label note;

        public Func<string> hint;

        public BodyFieldKind kind;

        public Action settled;

        public MeasureQuantity q;

        /// <summary>
        /// A field is current only while its LineEdit is still valid, its owner is still the
        /// selection and the form generation is unchanged. A rebuilt form makes older callbacks
        /// no-ops.
        /// </summary>
        internal bool IsCurrent() =>
            GodotObject.IsInstanceValid(edit) && controller._plumeSel == owner && generation == controller._plumeFormGeneration;

        /// <summary>
        /// Parses the text, converts it to SI when a unit is set, and commits only when
        /// typing.Changes reports a difference from the live value.
        /// </summary>
        internal void Apply(string text)
        {
            if (!IsCurrent())
            {
                return;
            }

            string error;

            if (!BodyNumberText.TryParse(text.Trim(), out var entered))
            {
                error = Loc.F("{0}: type a number", label);
            }
            else
            {
                var si = unit is { } u ? u.ToSi(entered) : entered;
                // When nothing changed, error stays null, so any old message for this field is
                // cleared as if the commit succeeded.
                error = typing.Changes(si, live()) ? commit(si) : null;
            }

            if (error is null)
            {
                // The note is restyled only when an error was actually removed and the note still
                // exists. A hint restores dim text, and an empty hint hides the note.
                if (!(controller._inputErrors.Remove(errorKey) && GodotObject.IsInstanceValid(note)))
                {
                    return;
                }

                UiThemeBinding.AddUiColorOverride(note, "font_color", AppTheme.TextDim);
                note.Text = hint?.Invoke() ?? "";
                note.Visible = note.Text.Length > 0;

                return;
            }

            // The message is recorded but not shown here. Settle is what paints it into the note
            // and status.
            controller._inputErrors[errorKey] = error;
        }

        /// <summary>
        /// Runs on Enter: it resolves pending text, applies it, tells typing and the settled
        /// callback, and closes the history step. It then shows the error or rewrites the text.
        /// </summary>
        internal void Settle()
        {
            if (!IsCurrent())
            {
                return;
            }

            // Whole-number fields settle differently, so the field kind is passed through.
            if (BodyNumberText.TrySettle(edit.Text, kind == BodyFieldKind.Integer, out var settled))
            {
                // The settled text replaces the typed text, so Apply and the error check below see
                // the resolved form.
                edit.Text = settled;
            }

            Apply(edit.Text);
            typing.Settled();
            this.settled?.Invoke();
            controller._plumeHistory.BreakCoalescing();

            if (controller._inputErrors.TryGetValue(errorKey, out var problem))
            {
                controller.MarkDirty(false);
                controller.SetStatus(problem, true, false);
                note.Text = problem;
                UiThemeBinding.AddUiColorOverride(note, "font_color", AppTheme.DangerBright);
                note.Visible = true;

                return;
            }

            // With no error, the text is rewritten from the live value in the current unit. Text
            // that did not change the value still shows the stored value formatted.
            edit.Text = PlumeFieldText(kind, unit, live());
        }

        /// <summary>
        /// typing is told about every keystroke. Text that is not pending is applied at once, and
        /// pending text is applied if it can be settled.
        /// </summary>
        internal void OnTextChanged(string text)
        {
            typing.Typed();

            if (!BodyNumberText.IsPending(text))
            {
                Apply(text);

                return;
            }

            if (BodyNumberText.TrySettle(text, kind == BodyFieldKind.Integer, out var close))
            {
                Apply(close);

                return;
            }

            // The currency check sits here because this path writes an error without going through
            // Apply.
            if (!IsCurrent())
            {
                return;
            }

            string key = Loc.F("{0}: finish the calculation, or press Enter", label);

            // Returns early when the same "finish the calculation" message is already stored, so
            // repeated keystrokes do not mark the form dirty again.
            if (controller._inputErrors.TryGetValue(errorKey, out var present) && present == key)
            {
                return;
            }

            controller._inputErrors[errorKey] = key;
            controller.MarkDirty(false);
        }

        internal void OnTextSubmitted(string text) =>
            Settle();

        /// <summary>
        /// Assumes the field has a unit (unit!). It stores the next unit for quantity q and
        /// refreshes every row that shows q.
        /// </summary>
        internal void CycleUnit()
        {
            BodyStudioUnits.ChoosePlumeUnit(
                q,
                BodyStudioPlumeEditing.NextUnit(q, unit!.Value));

            controller.RefreshUnitRows(q);
        }

        internal MeasureUnit? CurrentUnit() =>
            unit;
    }

    /// <summary>
    /// Shows the unit symbol of a number field on a button and re-reads the unit when the choice
    /// for its quantity changes.
    /// </summary>
    private sealed class PlumeUnitChip
    {
        public Button chip;

        public PlumeNumberField field;

        internal void ShowUnit()
        {
            chip.Text = field.unit!.Value.Symbol;
            chip.TooltipText = BodyStudioPlumeEditing.ChipTooltip(field.q, field.unit.Value);
        }

        internal void RefreshUnit()
        {
            // The unit is chosen from the quantity and the current live value. It is assigned even
            // when the LineEdit is gone; only the display work below is skipped.
            field.unit = BodyStudioSceneController.PlumeUnit(field.q, field.live());

            if (!GodotObject.IsInstanceValid(field.edit))
            {
                return;
            }

            ShowUnit();
            // The field text is rewritten in the new unit, and then all plume fields and row
            // labels are refreshed.
            field.edit.Text = BodyStudioSceneController.PlumeFieldText(field.kind, field.unit, field.live());

            field.controller.RefreshPlumeFields();
            field.controller.RefreshPlumeRowLabels();
        }
    }

    /// <summary>
    /// Binds a color LineEdit to a setter that takes a packed color; it uses the same owner and
    /// generation checks as the number field.
    /// </summary>
    private sealed class PlumeColorField
    {
        public LineEdit edit;

        public BodyStudioSceneController controller;

        public BodyStudioSceneController.PlumeSelection owner;

        public int generation;

        public string errorKey;

        public string label;

        public Label note;

        public Action<uint> set;

        internal void Apply(string text)
        {
            if (!GodotObject.IsInstanceValid(edit) || controller._plumeSel != owner || generation != controller._plumeFormGeneration)
            {
                return;
            }

            // A failed parse stores the "#RRGGBB" message and returns without calling set.
            if (!BodyHexColor.TryParse(text, out uint colour))
            {
                controller._inputErrors[errorKey] = Loc.F("{0}: type a color as #RRGGBB", label);

                return;
            }

            // The note is hidden only when a stored error was removed and the note still exists.
            if (controller._inputErrors.Remove(errorKey) && GodotObject.IsInstanceValid(note))
            {
                note.Visible = false;
            }

            set(colour | 0xFF000000u);
        }

        /// <summary>
        /// Unlike the number field, settling does not reformat the text. It applies it, closes the
        /// history step, and shows any stored error.
        /// </summary>
        internal void Settle()
        {
            if (!GodotObject.IsInstanceValid(edit) || controller._plumeSel != owner || generation != controller._plumeFormGeneration)
            {
                return;
            }

            Apply(edit.Text);
            controller._plumeHistory.BreakCoalescing();

            if (!controller._inputErrors.TryGetValue(errorKey, out var problem))
            {
                return;
            }

            controller.MarkDirty(false);
            controller.SetStatus(problem, true, false);
            note.Text = problem;
            note.Visible = true;
        }

        internal void OnTextSubmitted(string text) =>
            Settle();
    }

    /// <summary>
    /// Switches a group between a full circle and an arc.
    /// </summary>
    private sealed class PlumeArcToggle
    {
        public bool arc;

        public double center;

        /// <summary>
        /// When the arc is turned on, the existing center is kept (or the captured center is used),
        /// and it is wrapped. A width already under Tau is kept; a full-circle width becomes π/2.
        /// When it is turned off, the center is cleared and the width is set to Tau.
        /// </summary>
        internal PlumeScatter Apply(PlumeScatter g) =>
            arc
                ? g with
                  {
                      ArcCenterRad = PlumeLayout.Wrap(g.ArcCenterRad ?? center),
                      ArcWidthRad = g.ArcWidthRad < Math.Tau ? g.ArcWidthRad : Math.PI / 2
                  }
                : g with
                  {
                      ArcCenterRad = null,
                      ArcWidthRad = Math.Tau
                  };
    }

    /// <summary>
    /// Deferred rebuild of the plume editor that is skipped if a newer token was issued or the
    /// selection moved on.
    /// </summary>
    private sealed class PlumeEditorRebuild
    {
        public int token;

        public BodyStudioSceneController controller;

        public BodyStudioSceneController.PlumeSelection item;

        public bool scrollList;

        internal void Rebuild()
        {
            // A stale request returns here, so only the latest scheduled rebuild for the current
            // selection runs.
            if (token != controller._plumeEditorToken || controller._plumeSel != item)
            {
                return;
            }

            controller.BuildPlumeEditor();
            controller.ScrollToPlumeRow(item, !scrollList);
        }
    }

    private sealed partial class AsteroidEditorState
    {
        public HFlowContainer partFlow;

        public List<PartDef> choices;

        public string selectedPartId;

        public Action onRockPicked;

        /// <summary>
        /// Set only while ShowRockDefaults writes default text. The rock change handlers skip
        /// marking fields as user-edited while it is true.
        /// </summary>
        public bool showingDefaults;

        public bool sizeEdited;

        public LineEdit rockSize;

        public bool massEdited;

        public LineEdit rockMass;

        public Label rockError;

        public BodyStudioSceneController controller;

        public LineEdit name;

        public LineEdit periapsis;

        public LineEdit apoapsis;

        public LineEdit eccentricity;

        public LineEdit semiMajorAxis;

        /// <summary>
        /// When the gravitational parameter is null, the period input and the period text are
        /// unavailable.
        /// </summary>
        public double? bodyMuKm;

        public LineEdit period;

        public double? bodyRadiusKm;

        public OrbitShapeInput shape;

        public bool aroundPair;

        public Label shapeReadout;

        /// <summary>
        /// The seeded texts hold the values written by SwitchShape. SyncAltitudes compares against
        /// them to tell seeded values from user edits.
        /// </summary>
        public string seededAxis;

        public string seededEccentricity;

        public string seededPeriod;

        public Control periapsisRow;

        public Control apoapsisRow;

        public Control axisRow;

        public Control periodRow;

        public Control eccentricityRow;

        public UserSettings settings;

        public bool prograde;

        public LineEdit argument;

        public LineEdit anomaly;

        public LineEdit spin;

        public LineEdit heading;

        public LineEdit mapColor;

        public string storedMapColor;

        public AsteroidPlacement def;

        public string pinnedId;

        public string targetBodyId;

        public VBoxContainer findings;

        public Label error;

        public string editingId;

        public string openedJson;

        public UiModal modal;

        public Action<string> errorReporter;

        /// <summary>
        /// Clears and rebuilds one chip per candidate part. The part with id "asteroid_leo_1" is
        /// labelled STOCK ROCK, and the others use their localized names.
        /// </summary>
        internal void ShowPartChoices()
        {
            BodyStudioSceneController.ClearChildren(partFlow);

            foreach (var candidate in choices)
            {
                // Each chip gets its own RockChip, so its Pick callback knows which part id it
                // stands for.
                var choice = new RockChip
                {
                    editor = this,
                    partId = candidate.Id
                };
                string part = candidate.Id == "asteroid_leo_1" ? Loc.T("STOCK ROCK") : Loc.T(candidate.Name);

                partFlow.AddChild(UiKit.Chip(
                    part,
                    choice.partId == selectedPartId,
                    choice.Pick,
                    BodyStudioSceneController.FieldAdornmentWidth));
            }
        }

        /// <summary>
        /// Returns the default PartDef value when no choice matches selectedPartId.
        /// </summary>
        internal PartDef SelectedPart() =>
            choices.Find(part => part.Id == selectedPartId);

        /// <summary>
        /// Fills size and mass from the selected part only for fields the user has not edited.
        /// </summary>
        internal void ShowRockDefaults()
        {
            showingDefaults = true;

            if (!sizeEdited)
            {
                rockSize.Text = BodyStudioSceneController.Number(
                    BodyStudioSceneController.RockSizeMetres(SelectedPart()));
            }

            if (!massEdited)
            {
                rockMass.Text = BodyStudioSceneController.Number(
                    BodyStudioSceneController.RockMassKg(SelectedPart()));
            }

            showingDefaults = false;
        }

        internal void OnRockSizeChanged(string text)
        {
            if (!showingDefaults)
            {
                sizeEdited = true;
            }
        }

        internal void OnRockMassChanged(string text)
        {
            if (!showingDefaults)
            {
                massEdited = true;
            }
        }

        /// <summary>
        /// Both values must parse and be positive. The first failure shows its message and returns
        /// before the image picker opens.
        /// </summary>
        internal void PickRockPicture()
        {
            var pick = new RockPictureUpload
            {
                editor = this
            };

            if (!BodyNumberText.TryParse(rockSize.Text, out pick.sizeMetres) || pick.sizeMetres <= 0)
            {
                rockError.Text = Loc.T("Rock size must be a positive number of meters.");

                return;
            }

            if (!BodyNumberText.TryParse(rockMass.Text, out pick.massKg) || pick.massKg <= 0)
            {
                rockError.Text = Loc.T("Rock weight must be a positive number of kilograms.");

                return;
            }

            // errorReporter is assigned ShowError once through ??= and then reused on later picks.
            NativeFilePicker.OpenImage(
                controller._host,
                Loc.T("Pick a rock picture"),
                pick.Upload,
                errorReporter ??= ShowError,
                false);
        }

        internal void ShowError(string message) =>
            rockError.Text = message;

        /// <summary>
        /// Succeeds only when 0 &lt;= periapsis &lt;= apoapsis, so 200 and 150 fail. ap is set to 0
        /// first because short-circuiting can skip its TryParse.
        /// </summary>
        internal bool TryAltitudes(out double pe, out double ap)
        {
            ap = 0;

            return BodyNumberText.TryParse(periapsis.Text, out pe) &&
                   pe >= 0 &&
                   BodyNumberText.TryParse(apoapsis.Text, out ap) &&
                   ap >= pe;
        }

        internal bool TryEccentricity(out double e) =>
            BodyNumberText.TryParse(eccentricity.Text, out e) &&
            OrbitShape.ValidateEccentricity(e) is null;

        /// <summary>
        /// e is preset because a failed axis parse skips TryEccentricity.
        /// </summary>
        internal bool TryAxisEccentricity(out double a, out double e)
        {
            e = 0;

            return BodyNumberText.TryParse(semiMajorAxis.Text, out a) &&
                   OrbitShape.ValidateSemiMajorAxis(a) is null &&
                   TryEccentricity(out e);
        }

        /// <summary>
        /// Needs the body's gravitational parameter. The period is scaled by
        /// PlumeTimelineSteadySpan before conversion, and SwitchShape divides by the same constant
        /// when it seeds, so the round trip matches.
        /// </summary>
        internal bool TryPeriodEccentricity(out double a, out double e)
        {
            a = 0;
            e = 0;

            if (bodyMuKm is not { } mu ||
                !BodyNumberText.TryParse(period.Text, out double seconds) ||
                OrbitShape.ValidatePeriod(seconds) is not null ||
                !TryEccentricity(out e))
            {
                return false;
            }

            a = OrbitShape.SemiMajorAxisFromPeriod(
                seconds * BodyStudioSceneController.PlumeTimelineSteadySpan,
                mu);

            return true;
        }

        /// <summary>
        /// Returns an empty string when no gravitational parameter is known.
        /// </summary>
        internal string PeriodText(double axisKm) =>
            bodyMuKm is not { } mu
                ? ""
                : OrbitShape.FormatPeriod(OrbitShape.Period(axisKm, mu));

        /// <summary>
        /// Builds the readout text for the active input mode. It stays empty when the body radius
        /// is unknown or the inputs do not parse.
        /// </summary>
        internal void RefreshShapeReadout()
        {
            string text = "";

            if (bodyRadiusKm is { } radius)
            {
                if (shape == OrbitShapeInput.Apsides && TryAltitudes(out double pe0, out double ap0))
                {
                    // Altitudes are turned into distances by adding the body radius. With radius
                    // 600 km and altitudes 100 and 300 km, the shape is computed from 700 and 900
                    // km.
                    double semiMajorAxis = OrbitShape.SemiMajorAxis(radius + pe0, radius + ap0);

                    text = bodyMuKm is { }
                        ? Loc.F(
                            "Semi-major axis {0} km, eccentricity {1}, period {2}",
                            BodyFieldText.Number(semiMajorAxis),
                            OrbitShape.FormatEccentricity(OrbitShape.Eccentricity(radius + pe0, radius + ap0)),
                            PeriodText(semiMajorAxis))
                        : Loc.F(
                            "Semi-major axis {0} km, eccentricity {1}",
                            BodyFieldText.Number(semiMajorAxis),
                            OrbitShape.FormatEccentricity(OrbitShape.Eccentricity(radius + pe0, radius + ap0)));
                }
                else if (shape == OrbitShapeInput.SemiMajorAxisEccentricity &&
                         TryAxisEccentricity(out double axis, out double es))
                {
                    // Derived distances have the radius subtracted to report altitudes. aroundPair
                    // changes only the wording to "distance", not the numbers.
                    string mePeriapsis =
                        BodyFieldText.Number(OrbitShape.Periapsis(axis, es) - radius);
                    string meApoapsis =
                        BodyFieldText.Number(OrbitShape.Apoapsis(axis, es) - radius);

                    text = aroundPair
                        ? Loc.F("Periapsis distance {0} km, apoapsis distance {1} km", mePeriapsis, meApoapsis)
                        : Loc.F(
                            "Periapsis altitude {0} km, apoapsis altitude {1} km",
                            mePeriapsis,
                            meApoapsis);

                    if (bodyMuKm is { })
                    {
                        text = Loc.F("{0}, period {1}", text, PeriodText(axis));
                    }
                }
                else if (shape == OrbitShapeInput.PeriodEccentricity &&
                         TryPeriodEccentricity(out double derivedAxis, out double derivedEccentricity))
                {
                    text = aroundPair
                        ? Loc.F(
                            "Semi-major axis {0} km, periapsis distance {1} km, apoapsis distance {2} km",
                            BodyStudioSceneController.Km3(derivedAxis),
                            BodyStudioSceneController.Km3(OrbitShape.Periapsis(derivedAxis, derivedEccentricity) - radius),
                            BodyStudioSceneController.Km3(OrbitShape.Apoapsis(derivedAxis, derivedEccentricity) - radius))
                        : Loc.F(
                            "Semi-major axis {0} km, periapsis altitude {1} km, apoapsis altitude {2} km",
                            BodyStudioSceneController.Km3(derivedAxis),
                            BodyStudioSceneController.Km3(OrbitShape.Periapsis(derivedAxis, derivedEccentricity) - radius),
                            BodyStudioSceneController.Km3(OrbitShape.Apoapsis(derivedAxis, derivedEccentricity) - radius));
                }
            }

            // The label is written only when the text differs.
            if (shapeReadout.Text != text)
            {
                shapeReadout.Text = text;
            }
        }

        /// <summary>
        /// Mirrors the axis or period mode inputs back into the periapsis and apoapsis fields. It
        /// does nothing in apsides mode or without a radius.
        /// </summary>
        internal void SyncAltitudes()
        {
            if (bodyRadiusKm is not { } radius)
            {
                return;
            }

            double axis;
            double eccentricity;

            if (shape == OrbitShapeInput.SemiMajorAxisEccentricity)
            {
                if (!TryAxisEccentricity(out axis, out eccentricity))
                {
                    return;
                }

                // While the axis and eccentricity still equal the seeded strings, the altitudes
                // typed before the switch are kept rather than overwritten by converted values.
                if (string.Equals(semiMajorAxis.Text.Trim(), seededAxis, StringComparison.Ordinal) &&
                    string.Equals(this.eccentricity.Text.Trim(), seededEccentricity, StringComparison.Ordinal))
                {
                    return;
                }
            }
            else if (shape == OrbitShapeInput.PeriodEccentricity)
            {
                if (!TryPeriodEccentricity(out axis, out eccentricity))
                {
                    return;
                }

                if (string.Equals(period.Text.Trim(), seededPeriod, StringComparison.Ordinal) &&
                    string.Equals(this.eccentricity.Text.Trim(), seededEccentricity, StringComparison.Ordinal))
                {
                    return;
                }
            }
            else
            {
                return;
            }

            // Distances from the body center become altitudes by subtracting the radius.
            periapsis.Text = BodyStudioSceneController.Number(OrbitShape.Periapsis(axis, eccentricity) - radius);
            apoapsis.Text = BodyStudioSceneController.Number(OrbitShape.Apoapsis(axis, eccentricity) - radius);
        }

        /// <summary>
        /// When leaving apsides mode with valid altitudes, it seeds the axis, period and
        /// eccentricity fields from them. It then updates which rows are visible.
        /// </summary>
        internal void SwitchShape(OrbitShapeInput next)
        {
            if (next != OrbitShapeInput.Apsides && bodyRadiusKm is { } radius && TryAltitudes(out double pe, out double ap))
            {
                double axis = OrbitShape.SemiMajorAxis(radius + pe, radius + ap);

                seededAxis = BodyStudioSceneController.Number(axis);
                // The period is divided by PlumeTimelineSteadySpan, which undoes the
                // multiplication in TryPeriodEccentricity. Without a gravitational parameter the
                // period field is seeded empty.
                seededPeriod = bodyMuKm is { } mu
                    ? BodyStudioSceneController.Number(
                        (OrbitShape.Period(axis, mu) / BodyStudioSceneController.PlumeTimelineSteadySpan))
                    : "";
                seededEccentricity = OrbitShape.FormatEccentricity(OrbitShape.Eccentricity(radius + pe, radius + ap));
                semiMajorAxis.Text = seededAxis;
                period.Text = seededPeriod;
                eccentricity.Text = seededEccentricity;
            }

            shape = next;
            periapsisRow.Visible = shape == OrbitShapeInput.Apsides;
            apoapsisRow.Visible = shape == OrbitShapeInput.Apsides;
            axisRow.Visible = shape == OrbitShapeInput.SemiMajorAxisEccentricity;
            periodRow.Visible = shape == OrbitShapeInput.PeriodEccentricity;
            // Eccentricity is shown in both derived modes. Periapsis and apoapsis are shown only
            // in apsides mode.
            eccentricityRow.Visible = shape != OrbitShapeInput.Apsides;
            RefreshShapeReadout();
        }

        /// <summary>
        /// The chosen mode is stored in settings before switching. If there is no current host,
        /// nothing is saved, but the switch still happens.
        /// </summary>
        internal void OnShapeChosen(int selected)
        {
            OrbitShapeInput chosen = OrbitShape.InputFromChoice(selected);

            settings.BodyStudioOrbitShape = OrbitShape.ToSetting(chosen);
            FrontendHost.Current?.SaveSettings();
            SwitchShape(chosen);
        }

        internal void OnPeriapsisChanged(string text) =>
            RefreshShapeReadout();

        internal void OnApoapsisChanged(string text) =>
            RefreshShapeReadout();

        /// <summary>
        /// Axis, period and eccentricity edits first push altitudes back and then refresh the
        /// readout.
        /// </summary>
        internal void OnAxisChanged(string text)
        {
            SyncAltitudes();
            RefreshShapeReadout();
        }

        internal void OnPeriodChanged(string text)
        {
            SyncAltitudes();
            RefreshShapeReadout();
        }

        internal void OnEccentricityChanged(string text)
        {
            SyncAltitudes();
            RefreshShapeReadout();
        }

        /// <summary>
        /// Only stores the flag; nothing else is updated here.
        /// </summary>
        internal void OnProgradeToggled(bool value) =>
            prograde = value;
    }
}
