using System.Collections.Generic;
using System.Globalization;
using Godot;
using GarleZa.Core.Bodies;
using GarleZa.Core.Bodies.Structures;
using GarleZa.Core.Rocket.Blueprint;
using GarleZa.Core.Rocket.Parts;
using GarleZa.Core.Sim;
using GarleZa.Mods;
using GarleZa.Persistence;

namespace GarleZa.UI;

internal sealed partial class BuilderController
{
    private void AddBallastMassSetting(VBoxContainer root, double massKg, string labelOverride = null,
        double? minKgOverride = null, double? maxKgOverride = null)
    {
        // Defaults are 1 kg to 1e9 kg, and overrides are clamped to the same ballast range as the
        // values the slider sets.
        double min = BallastMass.Clamp(minKgOverride ?? 1);
        double max = BallastMass.Clamp(maxKgOverride ?? 1e9);
        var rowBox = SettingRow();
        double shownMassKg = massKg;
        Label heading = AddReadOnlySliderHeader(rowBox, labelOverride != null ? Loc.T(labelOverride) : Loc.T("Mass"),
            BallastMass.Format(shownMassKg), AppTheme.TextPrimary);
        // The slider runs in BallastMass.ToSlider units times 1000, so Step 1 is one thousandth of
        // a slider unit.
        var slider = new ScrollFriendlySlider
        {
            MinValue = BallastMass.ToSlider(min) * 1000,
            MaxValue = BallastMass.ToSlider(max) * 1000,
            Step = 1,
            CustomMinimumSize = AppTheme.Size(0, 28),
            SizeFlagsHorizontal = Control.SizeFlags.ExpandFill,
        };
        // Set without a signal, so building the row neither pushes undo nor writes a mass.
        slider.SetValueNoSignal(BallastMass.ToSlider(shownMassKg) * 1000);
        AttachSliderUndoGesture(slider);

        // The exact mass box takes its value on Enter or when it loses focus, not per keystroke.
        var exact = new LineEdit
        {
            Text = InvariantStr(System.Math.Round(shownMassKg, 3)),
            SizeFlagsHorizontal = Control.SizeFlags.ExpandFill,
            SelectAllOnFocus = true,
            VirtualKeyboardType = LineEdit.VirtualKeyboardTypeEnum.NumberDecimal,
            TooltipText = Loc.T("Exact mass in kilograms"),
        };
        UiFocus.DisableFor(exact);

        // Snapshot of the selection when this row is built. The slider handler compares against it
        // so that a row left over from an earlier selection cannot write its mass onto parts
        // selected later.
        var selection = new HashSet<string>(_selectedInstanceIds);
        string shownText = exact.Text;
        slider.ValueChanged += _ =>
        {
            if (!_selectedInstanceIds.SetEquals(selection))
            {
                return;
            }

            double v = BallastMass.Clamp(BallastMass.FromSlider(slider.Value / 1000));
            heading.Text = BallastMass.Format(v);
            // Rewrite the exact box only when it differs from the slider by more than 1 g, so a
            // typed value that already matches keeps its own digits.
            double typed = ParseInvariant(exact.Text) ?? double.NaN;
            if (!Same(typed, v, 1e-3))
            {
                exact.Text = InvariantStr(System.Math.Round(v, 3));
                // Focus is released after the text is replaced, so the exact box then holds the
                // slider's value.
                exact.ReleaseFocus();
                shownText = exact.Text;
            }
            SetSelectedBallastMassKg(v);
        };
        // The typed mass, clamped into the row's range, lands once Enter is pressed or the box is
        // left; a box that can't be read shows the current mass again.
        void ApplyExactMass()
        {
            if (!_selectedInstanceIds.SetEquals(selection) || exact.Text == shownText) return;
            if (ParseInvariant(exact.Text) is not { } typedKg)
            {
                exact.Text = shownText;
                return;
            }
            double v = System.Math.Clamp(BallastMass.Clamp(typedKg), min, max);
            slider.SetValueNoSignal(BallastMass.ToSlider(v) * 1000);
            heading.Text = BallastMass.Format(v);
            exact.Text = InvariantStr(System.Math.Round(v, 3));
            shownText = exact.Text;
            SetSelectedBallastMassKg(v);
        }
        exact.TextSubmitted += _ => ApplyExactMass();
        exact.FocusExited += ApplyExactMass;

        rowBox.AddChild(slider);
        var exactRow = new HBoxContainer { SizeFlagsHorizontal = Control.SizeFlags.ExpandFill };
        exactRow.AddThemeConstantOverride("separation", Mathf.RoundToInt(AppTheme.S(8)));
        Label exactHeading = UiKit.SansLabel(Loc.T("Exact mass (kg)"), 12, AppTheme.TextSecondary);
        exactHeading.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
        exactHeading.VerticalAlignment = VerticalAlignment.Center;
        exactRow.AddChild(exactHeading);
        exact.SizeFlagsHorizontal = Control.SizeFlags.ShrinkEnd;
        exact.CustomMinimumSize = new Vector2(AppTheme.S(ExactMassFieldWidth), 0);
        exactRow.AddChild(exact);
        rowBox.AddChild(exactRow);
        root.AddChild(rowBox);
    }

    /// <summary>
    /// Sets the ballast mass of every ballast-bearing part in the selection and its mirror counterparts.
    /// Returns whether any part changed.
    /// </summary>
    private bool SetSelectedBallastMassKg(double kilograms)
    {
        if (_selectedInstanceIds.Count == 0)
        {
            return false;
        }

        double clamped = BallastMass.Clamp(kilograms);
        // Mirror counterparts get the same mass even when they are not selected.
        HashSet<string> ids = ExpandPartIdsWithMirrorCounterparts(_selectedInstanceIds);
        bool changed = false;
        var parts = new List<GridPart>(_blueprint.Parts.Count);
        // The tolerance is relative: at 1000 kg, anything within 1e-6 kg counts as unchanged. A
        // part with no mass set always counts as changed.
        foreach (GridPart part in _blueprint.Parts)
        {
            // A setting only exists on a ballast-bearing part, so the rest of the hull can't match.
            if (ids.Contains(part.InstanceId) &&
                PartCatalog.Resolve(part) is { Ballast: not null } ballastPart
                && !(part.BallastMassKg is { } current
                     && System.Math.Abs(current - clamped) <= 1e-9 * clamped))
            {
                changed = true;
                parts.Add(new GridPart(part) { BallastMassKg = clamped });
                continue;
            }

            parts.Add(part);
        }
        // Nothing differs, so no undo entry is pushed and nothing is redrawn.
        if (!changed)
        {
            return false;
        }

        // Push undo before _blueprint is replaced, so undo returns to the masses from before this
        // change.
        PushUndo();
        _blueprint = _blueprint.With(
            parts: parts,
            frames: null);
        RefreshAll();
        _canvas.QueueRedraw();
        return true;
    }

    private static bool DefIsBalloon(PartDef def) => def.Balloon != null;

    private double? SelectedBalloonFill()
    {
        GridPart part = FirstSelectedPartWhere(DefIsBalloon);
        return part != null ? BalloonGas.Fill(part) : null;
    }

    private LiftingGas? SelectedBalloonGas() =>
        FirstSelectedPartWhere(DefIsBalloon)?.BalloonGas;

    private bool SelectedBalloonGasesDiffer() =>
        SelectedValuesDiffer(DefIsBalloon, p => (int)p.BalloonGas);

    private bool SetSelectedBalloonGas(LiftingGas gas)
    {
        // A part that is not a balloon, or already has this gas, maps to null.
        return UpdateSelectedParts(part => PartCatalog.Resolve(part)?.Balloon is not null && part.BalloonGas != gas
            ? new GridPart(part) { BalloonGas = gas }
            : null);
    }

    private bool SetSelectedBalloonFill(double fill)
    {
        double clamped = BalloonGas.ClampFill(fill);
        // The tolerance is absolute, on a fraction from 0 to 1.
        return UpdateSelectedParts(part => PartCatalog.Resolve(part)?.Balloon is not null
                                           && System.Math.Abs(BalloonGas.Fill(part) - clamped) >= 1e-9
            ? new GridPart(part) { BalloonFillFraction = clamped }
            : null);
    }

    private void AddBalloonGasSetting(VBoxContainer root, LiftingGas gas, string labelOverride)
    {
        Container row = UiKit.ChoiceRow(
            labelOverride != null ? Loc.T(labelOverride) : Loc.T("Lifting gas"),
            new[] { Loc.T("Helium"), Loc.T("Hydrogen") },
            SelectedBalloonGasesDiffer() ? -1 : gas == LiftingGas.Hydrogen ? 1 : 0,
            index =>
            {
                // Any index other than 1 is treated as helium.
                var next = index == 1 ? LiftingGas.Hydrogen : LiftingGas.Helium;
                if (SetSelectedBalloonGas(next))
                {
                    // A different gas changes how much this balloon lifts.
                    Callable.From(RebuildPartSettingsPopup).CallDeferred();
                }
            });
        row.TooltipText = Loc.T("Hydrogen is half as heavy as helium, so it lifts a little more. Neither lifts in air " +
                                "lighter than itself, like a gas giant's.");
        root.AddChild(row);
    }

    private void AddBalloonFillSetting(VBoxContainer root, double fill, string labelOverride,
        double? minOverride, double? maxOverride)
    {
        // The slider callback captures this before it is assigned at 214. The null check covers
        // any call made before then.
        Label readout = null;
        // The slider works in percent. Min is held to 1–100 and max to min–100, so max is never
        // below min. For example, minOverride 0.005 gives 1% and maxOverride 0.5 gives 50%.
        double min = System.Math.Clamp((minOverride ?? 0.01) * 100, 1, 100);
        double max = System.Math.Clamp((maxOverride ?? 1) * 100, min, 100);

        VBoxContainer setting = AddSliderSetting(
            root,
            labelOverride != null ? Loc.T(labelOverride) : Loc.T("Gas fill"),
            $"{fill * 100:F0}%",
            AppTheme.TextPrimary,
            min,
            max,
            1,
            fill * 100,
            (v, label) =>
            {
                label.Text = $"{v:F0}%";
                SetSelectedBalloonFill(v / 100);
                if (readout is not null)
                {
                    readout.Text = BalloonFloatSummary();
                }
            },
            1.0,
            null,
            null,
            0.0);
        setting.TooltipText = Loc.T("How much of the envelope the gas fills at Earth sea level. More gas lifts " +
                                    "more weight but is heavier, so a light craft floats lower. Fixed in flight: " +
                                    "to come down, drop the balloon with a decoupler.");
        readout = PartSettingsHint(BalloonFloatSummary());
        setting.AddChild(readout);
        setting.AddChild(PartSettingsHint(
            Loc.T("Gas is set at Earth sea level and fixed in flight. Drop the balloon with a decoupler to " +
                  "come down.")));
    }

    /// <summary>
    /// Where this craft would balance if it launched now: the Earth line, plus the launch body's own line when
    /// launching from somewhere else, then the craft's mass and its gas mass.
    /// </summary>
    private string BalloonFloatSummary()
    {
        var system = LaunchSystem();
        string bodyId = LaunchBodyId;
        var lines = new List<string>(2);
        CelestialBody earth = system?.TryById(EarthBodyId);
        if (earth != null)
        {
            lines.Add(BalloonFloatLine(earth));
        }
        // Skip the second line when the launch body is Earth: two identical lines say nothing.
        if (bodyId != EarthBodyId && system?.TryById(bodyId) is { } body)
        {
            lines.Add(BalloonFloatLine(body));
        }

        double otherKg = GridBlueprintPhysics.Of(_blueprint, null, null, null).TotalMass;
        lines.Add(Loc.F("Craft {0}, with {1} of gas.",
            BallastMass.Format(otherKg), BallastMass.Format(CraftBalloonGasMassKg())));
        return string.Join("\n", lines);
    }

    /// <summary>One body's balloon verdict in its own terms — see <see cref="BalloonFloat.Predict"/>.</summary>
    private string BalloonFloatLine(CelestialBody body)
    {
        var structures = BalloonLaunchStructures();
        // The chosen spawn structure counts only on the launch body and only when no star teleport
        // is set. Otherwise, or when the id is not in the catalog, the body's own spawn pad is
        // used.
        StructureDef pad = body.Id == LaunchBodyId && _starTeleport == null && _spawnStructureId != null
            ? structures.TryById(_spawnStructureId) : null;
        pad ??= structures.SpawnPadFor(body.Id);
        var prediction = BalloonFloat.Predict(_blueprint, body, BalloonFloat.LaunchAltitude(body, pad));
        return prediction.Kind switch
        {
            BalloonFloatKind.Floats
                => Loc.F("{0}: floats at {1}.",
                         Loc.T(body.DisplayName), FormatFloatAltitude(prediction.AltitudeMetres)),
            BalloonFloatKind.WontLift
                => Loc.F("{0}: won't lift off ({1} of lift at the pad).",
                         Loc.T(body.DisplayName), BallastMass.Format(prediction.LaunchLiftKg)),
            BalloonFloatKind.NoAtmosphere => Loc.F("{0}: no air, no lift.", Loc.T(body.DisplayName)),
            _ => Loc.F("{0}: no balloon.", Loc.T(body.DisplayName)),
        };
    }

    private StructureCatalog BalloonLaunchStructures()
    {
        SolarSystemScale scale = LaunchSystem()?.Scale ?? SolarSystemScale.Full;
        // The catalog instance is part of the key, and as an object it compares by reference, so a
        // replaced catalog rebuilds the cache.
        var key = (_homeSystemId, scale, (object)Catalogs.Structures);
        if (_balloonStructures == null || _balloonStructuresKey != key)
        {
            _balloonStructures = Catalogs.Structures.InSystem(_homeSystemId).ForScale(scale);
            _balloonStructuresKey = key;
        }

        return _balloonStructures;
    }

    /// <summary>Mass of gas loaded into every balloon on the craft, at the fill each asks for.</summary>
    private double CraftBalloonGasMassKg()
    {
        double kg = 0;
        foreach (var part in _blueprint.Parts)
        {
            if (PartCatalog.Resolve(part) is { Balloon: not null } def)
            {
                kg += BalloonGas.GasMass(def, part);
            }
        }

        return kg;
    }

    /// <summary>
    /// Below 1 km this shows whole metres and above it km to one decimal: 12 345 becomes "12.3 km",
    /// while 999.6 rounds to "1000 m".
    /// </summary>
    private static string FormatFloatAltitude(double metres) =>
        metres < 1_000
            ? System.Math.Round(metres).ToString("0", CultureInfo.InvariantCulture) + " m"
            : (metres / 1_000).ToString("0.0", CultureInfo.InvariantCulture) + " km";

    /// <summary>
    /// The blueprint with its stages pruned to the parts that exist, the reference image and the SAS calibration,
    /// and without unbreakable parts where those are not allowed.
    /// </summary>
    private GridBlueprint BakedBlueprint(bool includeReferenceImage = true)
    {
        // Stage drafts are pruned to the instance ids still present in the blueprint.
        var live = new HashSet<string>();
        foreach (var part in _blueprint.Parts)
        {
            live.Add(part.InstanceId);
        }

        BlueprintReferenceImage referenceImage = includeReferenceImage ? CaptureReferenceImage() : null;
        GridBlueprint baked = _blueprint.With(
            stages: StageOps.FilterTo(_stageDrafts, live, false),
            referenceImage: referenceImage,
            clearReferenceImage: referenceImage == null,
            sasCalibration: _sasCalibration);
        if (!UnbreakablePartsAllowed)
        {
            return UnbreakableParts.Strip(baked);
        }

        return baked;
    }

    /// <summary>
    /// Whether the open rocket may keep unbreakable parts, given story mode and whether the session is networked.
    /// </summary>
    private bool UnbreakablePartsAllowed => UnbreakableParts.AllowedIn(_storyMode, FrontendHost.Session is { IsNetworked: true });

    /// <summary>
    /// Save entry point: opens the name dialog, which saves under the typed name.
    /// </summary>
    private void SaveCurrent()
    {
        // An empty blueprint is never saved.
        if (_blueprint.Parts.Count == 0)
        {
            FlashIssues(Loc.T("nothing to save"));
            return;
        }

        OpenSaveNameDialog();
    }

    /// <summary>Whether the rocket has a deliberate name, as opposed to the <see cref="DefaultRocketName"/> placeholder.</summary>
    private bool HasRocketName => !string.IsNullOrWhiteSpace(_blueprint.Name) && _blueprint.Name != DefaultRocketName;

    /// <summary>
    /// The blueprint's name as it will be saved: what the user typed, trimmed, or the placeholder when left
    /// blank.
    /// </summary>
    private static string EffectiveRocketName(string typed) =>
        string.IsNullOrWhiteSpace(typed) ? DefaultRocketName : typed.Trim();

    /// <summary>
    /// Renames the rocket. Clearing the name falls back to the placeholder "Untitled" rather than leaving it
    /// empty.
    /// </summary>
    private void SetRocketName(string name)
    {
        _blueprint = _blueprint.With(name: EffectiveRocketName(name));
        // Write back only when the text differs, for example after trimming or the fallback to the
        // placeholder.
        if (_nameEdit.Text != _blueprint.Name)
        {
            _nameEdit.Text = _blueprint.Name;
        }
        SyncNameDisplay();
    }

    /// <summary>
    /// Save dialog: names the rocket, optionally replacing a saved rocket of the same name. SAVE is the modal's
    /// primary footer action (Enter).
    /// </summary>
    private void OpenSaveNameDialog()
    {
        bool named = HasRocketName;
        var modal = UiModal.Open(_host, Loc.T("SAVE ROCKET"), LayersDockWidth);
        modal.DisableContentScroll();
        modal.Content.AddChild(UiKit.BodyLabel(
            named
                ? _rocketFolder != ""
                    ? Loc.F("Saving as \"{0}\" in the {1} folder. Edit the name to save a separate copy.", _blueprint.Name, _rocketFolder)
                    : Loc.F("Saving as \"{0}\". Edit the name to save a separate copy.", _blueprint.Name)
                : Loc.T("Name this rocket so you can find it later in your saved rockets."),
            13,
            AppTheme.TextSecondary));
        var edit = new LineEdit
        {
            Text = named ? _blueprint.Name : "",
            PlaceholderText = Loc.T("Rocket name"),
            SizeFlagsHorizontal = Control.SizeFlags.ExpandFill,
            Editable = _nameEdit.Editable,
            SelectAllOnFocus = true,
        };
        UiKit.ApplyLineEdit(edit, new Vector2(0, 44), 14, true);
        UiFocus.DisableFor(edit);
        // Focus stays enabled here after UiFocus.DisableFor, which leaves the name box able to
        // take keyboard focus.
        edit.FocusMode = Control.FocusModeEnum.All;
        modal.Content.AddChild(edit);
        Label replaceNote = UiKit.BodyLabel(Loc.T("A saved rocket with this name will be replaced."),
            11, AppTheme.Warning);
        modal.Content.AddChild(replaceNote);
        modal.AddAction(Loc.T("CANCEL"), () => modal.Close());
        Button save = modal.AddAction(Loc.T("SAVE"), null, primary: true);
        save.Pressed += () => SaveTypedName();
        void UpdateSaveState()
        {
            string name = edit.Text.Trim();
            save.Disabled = name.Length == 0;
            // The warning shows only for a non-empty name that already exists and differs from the
            // current saved name. An unnamed rocket compares against "", so any existing name
            // shows it.
            replaceNote.Visible = name.Length > 0 && name != (named ? _blueprint.Name : "") && _store.Exists(name);
        }
        // SAVE and Enter save under the trimmed typed name and close the dialog; an empty name saves nothing.
        void SaveTypedName()
        {
            if (modal.IsClosing || edit.Text.Trim().Length == 0) return;
            SetRocketName(edit.Text);
            modal.Close();
            SaveUnderCurrentName(confirmOverwrite: true);
        }
        edit.TextChanged += _ => UpdateSaveState();
        edit.TextSubmitted += _ => SaveTypedName();
        UpdateSaveState();
        if (!AppTheme.IsMobile)
        {
            // Focus and selection are applied on the next idle frame, once the modal is built.
            Callable.From(() =>
            {
                edit.GrabFocus();
                edit.SelectAll();
            }).CallDeferred();
        }
    }

    /// <summary>
    /// Saves under the current name, prompting to replace an existing saved rocket when known and
    /// <paramref name="confirmOverwrite"/> is set.
    /// </summary>
    private void SaveUnderCurrentName(bool confirmOverwrite)
    {
        _blueprint = BakedBlueprint();
        GridBlueprint onDisk = null;
        // Load the saved copy first: it supplies the image restored later and is passed to the
        // replace guard.
        if (_store.Exists(_blueprint.Name))
        {
            try
            {
                onDisk = _store.Load(_blueprint.Name);
            }
            catch
            {
                // Leave onDisk null: an unreadable file can't supply a picture.
            }
        }

        // Captured before the guard runs, so the "renamed" message names the rocket that was being
        // saved, not the new name.
        string savingName = _blueprint.Name;
        SavedRocketReplaceGuard.BeforeReplacing(
            _host,
            onDisk,
            savingName,
            currentName: () => _blueprint.Name,
            checking: busy =>
            {
                _flashIssuesGeneration++;
                if (busy)
                {
                    SetIssuesChip(Loc.T("checking installed mods before saving"), AppTheme.TextPrimary, LucideIcons.Info, null, null);
                }
                else
                {
                    UpdateIssues();
                }
            },
            renamed: () => FlashIssues(Loc.F("\"{0}\" not saved: the rocket was renamed, save again", savingName)),
            proceed: agreed => WriteUnderCurrentName(confirmOverwrite && !agreed, onDisk));
    }

    /// <summary>The overwrite prompt and the write themselves, once any mod-ownership rename has been answered.</summary>
    private void WriteUnderCurrentName(bool confirmOverwrite, GridBlueprint onDisk)
    {
        // continueSave can run after the guard's prompt has been answered, so bake again from the
        // current state rather than reusing the earlier result.
        _blueprint = BakedBlueprint();
        // Carry over the saved copy's reference image when this one has none, unless the user
        // removed it on purpose.
        if (_blueprint.ReferenceImage == null && !_referenceImageExplicitlyRemoved && onDisk?.ReferenceImage is { } saved)
        {
            RestoreReferenceImage(saved);
            _blueprint = BakedBlueprint();
        }

        if (confirmOverwrite && _store.Exists(_blueprint.Name))
        {
            // When this prompt is accepted, it still goes through the flight-program check before
            // writing.
            ShowConfirm(Loc.F("Overwrite \"{0}\"?", _blueprint.Name), () => ConfirmProgramLoss(() => TrySaveBlueprint()));
            return;
        }

        ConfirmProgramLoss(() => TrySaveBlueprint());
    }

    /// <summary>
    /// Asks for confirmation when this save would replace a saved rocket that has a flight program while this
    /// rocket has none. Saves straight away otherwise.
    /// </summary>
    private void ConfirmProgramLoss(System.Action save)
    {
        // There is no prompt when this rocket has a program or an unreadable program, or when no
        // saved copy exists.
        if (_flightProgram != null || _unreadableProgram != null || !_store.Exists(_blueprint.Name))
        {
            save();
            return;
        }

        bool saved;
        try
        {
            var craft = _store.LoadCraft(_blueprint.Name, includeReferenceImage: false);
            saved = craft.Program != null || craft.UnreadableProgram != null;
        }
        catch (System.Exception)
        {
            saved = false; // an unreadable saved copy doesn't block saving
        }

        if (!saved)
        {
            save();
            return;
        }

        UiModal.Confirm(_host, Loc.T("REPLACE AUTOMATION?"),
            Loc.F("The saved \"{0}\" has a flight program that this rocket does not. Saving replaces it without " +
                  "one. The previous copy is kept in blueprint_backups.", _blueprint.Name),
            Loc.T("REPLACE"), () => save(), destructive: true);
    }

    /// <summary>
    /// The actual write: commits in-flight drawing, saves the craft, then marks the current state as saved.
    /// </summary>
    private bool TrySaveBlueprint()
    {
        CommitPendingDrawStrokes();
        try
        {
            // The unreadable program is kept only when no readable one is loaded. Part pins are
            // removed from what is written.
            _store.Save(new CraftBlueprint(PartFrames.WithoutPins(_blueprint), _flightProgram, ProgramWarning: null, _flightProgramArmed,
                _flightProgram == null ? _unreadableProgram : null), _rocketFolder);
        }
        catch (System.Exception exception)
        {
            GD.PushWarning("blueprint save failed: " + exception.Message);
            FlashIssues(Loc.F("SAVE FAILED: {0}", exception.Message));
            return false;
        }

        // Marked saved only after the write succeeds, so a failed save leaves the dirty state as
        // it was.
        MarkBlueprintSaved();
        // Records the saved name for this mission's builder guidance.
        if (_activeMissionId == "separate_launch_docking")
        {
            _builderGuidanceSavedBlueprintName = _blueprint.Name;
        }

        return true;
    }

    /// <summary>Stamps the current on-screen blueprint as the last-saved state, for the dirty check.</summary>
    private void MarkBlueprintSaved() =>
        _savedSignature = BlueprintSignature(BakedBlueprint());
}
