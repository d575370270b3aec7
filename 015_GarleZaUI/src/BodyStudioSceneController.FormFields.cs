using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;
using Godot;
using GarleZa.Core.Bodies;
using GarleZa.Core.Maths;
using GarleZa.Mods;

namespace GarleZa.UI;

/// <summary>
/// The Body Studio console: one form for the body in hand. Optional sections reveal their fields only
/// when they are enabled, and every field shows whether this draft changes it or inherits it from its source.
/// </summary>
internal sealed partial class BodyStudioSceneController
{
    /// <summary>Always-visible checks on the body being authored.</summary>
    private void BuildValidation(VBoxContainer col)
    {
        // No problems means the draft can be applied. Look and asteroid findings below never block
        // it.
        if (_validation.Count == 0)
        {
            col.AddChild(UiKit.BodyLabel(
                Loc.T("✓ Ready to apply."),
                16, AppTheme.Success));
        }
        else
        {
            foreach (var problem in _validation)
            {
                col.AddChild(UiKit.BodyLabel("• " + problem, 13, AppTheme.DangerBright));
            }
        }

        var lookFindings = LookFindings();
        if (lookFindings.Count > 0)
        {
            col = BeginSection(col, Loc.T("LOOK CHECKS"));
            col.AddChild(UiKit.BodyLabel(
                Loc.T("These do not block applying; they point at things that will not show the way you expect."),
                12, AppTheme.TextSecondary));
            foreach (var finding in lookFindings)
                col.AddChild(UiKit.BodyLabel("• " + finding, 13, AppTheme.Warning));
        }

        var rockFindings = AsteroidValidationFindings();
        if (rockFindings.Count > 0)
        {
            col = BeginSection(col, Loc.T("ASTEROIDS"));
            col.AddChild(UiKit.BodyLabel(
                Loc.T("Orbit warnings do not block applying; the rock is placed but will not stay where it was put."),
                12, AppTheme.TextSecondary));
            foreach (var finding in rockFindings)
                col.AddChild(UiKit.BodyLabel("• " + finding, 13, AppTheme.Warning));
        }

        // The sparse patch this body carries: exactly what differs from its source catalog.
        col = BeginSection(col, Loc.T("SPARSE PATCH"));
        // This is a read-only, indented view of the patch, regenerated each time the section is
        // built.
        var patch = new TextEdit
        {
            Text = _model.Patch.ToJsonString(new JsonSerializerOptions { WriteIndented = true }),
            Editable = false,
            CustomMinimumSize = new Vector2(0, AppTheme.S(280)),
            SizeFlagsHorizontal = Control.SizeFlags.ExpandFill,
        };
        TextEditTouchScroll.Attach(patch);
        col.AddChild(patch);
    }

    /// <summary>States what a body inherits, by name, so the patch reads as changes over named sources.</summary>
    private void AddProvenanceSummary(VBoxContainer col)
    {
        col = BeginSection(col, Loc.T("COMPOSITION"));
        if (!_model.HasBaseDefinition)
        {
            // A new body has no sources, so it gets no chain and no override count.
            col.AddChild(UiKit.BodyLabel(
                (EditsStarSystem ? Loc.F("New body in {0}.", ScopeSystemName()) : Loc.T("New body added by this mod."))
                + Loc.T(" Every field comes from this draft."),
                12, AppTheme.TextSecondary));
            return;
        }

        // The chain names every source that contributed: the system this body is opened over, then each
        // mod applied to it, in order.
        var inherited = EditsStarSystem ? ScopeSourceLabel()
            : _installed.Any(mod => mod.Manifest.ReplaceSolarSystem && EnabledIds().Contains(mod.Manifest.Id))
                ? Loc.T("custom system") : Loc.T("stock system");
        // A null composition makes the count test false, so only the base label is shown. With
        // mods applied it reads like "stock system → A → B".
        var chain = _composition?.AppliedModIds.Count > 0
            ? inherited + " → " + string.Join(" → ", _composition.AppliedModIds.Select(ModDisplayName))
            : inherited;
        col.AddChild(UiKit.BodyLabel(Loc.F("Inherited sources: {0}. This draft is applied on top.", chain),
            12, AppTheme.TextSecondary));

        // The count selects the singular or plural wording, and zero has its own message.
        var overrides = OverriddenFieldCount(_model);
        col.AddChild(UiKit.BodyLabel(
            (overrides switch
            {
                0 => Loc.T("No fields overridden in this draft yet."),
                1 => Loc.T("1 field overridden in this draft."),
                _ => Loc.F("{0} fields overridden in this draft.", overrides),
            }) + Loc.T(" Untouched fields keep following their source catalog."),
            12, AppTheme.TextSecondary));
    }

    /// <summary>How many loaded fields this draft actually changes (the id can never be an override and is not a field here).</summary>
    private static int OverriddenFieldCount(BodyPatchEditorModel model)
    {
        var count = 0;
        foreach (var (key, value) in model.Patch)
        {
            // With a base definition, the "id" key is skipped. For a new body every key counts,
            // the id included.
            if (!model.HasBaseDefinition || key != "id")
            {
                count += LeafCount(value);
            }
        }
        return count;
    }

    /// <summary>The fields a patch node sets: every leaf of an object, and one for any other node (an explicit null included).</summary>
    private static int LeafCount(System.Text.Json.Nodes.JsonNode node) =>
        node is System.Text.Json.Nodes.JsonObject obj ? obj.Sum(pair => LeafCount(pair.Value)) : 1;

    /// <summary>
    /// Thermal contract: a star's heat follows its luminosity and radius, so its heat block is opt-in –
    /// derived from the shared luminous-flux equation unless the mod sets its own. Bodies that give no
    /// light get their physical radiation section instead.
    /// </summary>
    private VBoxContainer BuildThermal(VBoxContainer col)
    {
        // A body that gives no light has no luminous flux to derive, so it goes to the physical
        // radiation section.
        if (!EditingLightSource())
        {
            return BuildPhysicalRadiation(col);
        }

        // A star with its own heat block shows that block's fields instead of the derived figure.
        if (_model.BlockPresent("thermalEnvironment"))
        {
            col = AddRegistrySection(col, "THERMAL", Loc.T("HEAT"));
            col.AddChild(UiKit.BodyLabel(
                Loc.T("This star uses a custom heat setting. Turn it off to derive heat from luminosity and radius."),
                12, AppTheme.TextSecondary));
            return col;
        }

        col = BeginSection(col, Loc.T("HEAT"));
        col.AddChild(UiKit.BodyLabel(DerivedStarHeatText(), 12, AppTheme.TextSecondary));
        return col;
    }

    /// <summary>How hot the edited star burns, by the same term the core uses.</summary>
    private string DerivedStarHeatText()
    {
        // A missing luminosity, or one held as an object or array, leaves the star lit but gives
        // it no derived heat.
        if (_model.EffectiveNode("luminosity") is not JsonValue)
        {
            return Loc.T("This star gives light by default but no heat. Set its luminosity to make it hot.");
        }

        var radius = ParseModelNumber("radius");
        var luminosity = ParseModelNumber("luminosity");
        // Written as negated comparisons so that a NaN from a failed parse fails both tests.
        // Radius must be strictly positive, while a luminosity of zero is accepted.
        if (!(radius > 0) || !(luminosity >= 0))
        {
            return Loc.T("Heat follows luminosity and radius. Set both to see how hot this star burns.");
        }

        var flux = CelestialBody.LuminousFlux(luminosity, radius);
        return Loc.F("Heat follows luminosity and radius: {0} at the surface, falling with the square of distance.", FormatFlux(flux));
    }

    /// <summary>
    /// An unparseable or empty value becomes NaN rather than 0, so the checks in
    /// DerivedStarHeatText reject it instead of computing heat from zero.
    /// </summary>
    private double ParseModelNumber(string path)
        => BodyNumberText.TryParse(_model.DisplayValue(path), out var value) ? value : double.NaN;

    /// <summary>Human-readable radiative flux with the magnitude that actually applies.</summary>
    private static string FormatFlux(double wattsPerSquareMetre)
    {
        // For example, 2,500,000 W/m² reads "2.5 MW/m²", with the decimal separator taken from the
        // current culture.
        if (wattsPerSquareMetre >= 1_000_000)
            return (wattsPerSquareMetre / 1_000_000).ToString("0.#", CultureInfo.CurrentCulture) + " MW/m²";
        if (wattsPerSquareMetre >= 1_000)
            return (wattsPerSquareMetre / 1_000).ToString("0.#", CultureInfo.CurrentCulture) + " kW/m²";
        // Below both thresholds, the value is rounded to whole watts.
        return wattsPerSquareMetre.ToString("0", CultureInfo.CurrentCulture) + " W/m²";
    }

    /// <summary>An honestly-optional section: a labeled enable switch gates its fields.</summary>
    private VBoxContainer AddOptionalSection(
        VBoxContainer col,
        string blockPath,
        string title,
        JsonObject defaults,
        params (string Path, string Label, BodyFieldKind Kind)[] fields)
    {
        col = BeginSection(col, title);
        // An inherited block also counts as enabled, not only one written in this draft.
        var enabled = _model.EffectiveNode(blockPath) is JsonObject;
        col.AddChild(FieldToggle(Loc.T("Enabled"), enabled, on =>
        {
            SetBlock(blockPath, on, defaults);
            // A full relayout is needed because turning the section on or off adds or removes its
            // fields. A single value edit only needs relayout: false.
            MarkDirty(true);
        }));
        if (!enabled)
        {
            return col;
        }

        foreach (var field in fields)
        {
            AddField(col, field.Path, field.Label, field.Kind);
        }
        return col;
    }

    /// <summary>
    /// Lays out a UI section from the authored scalar registry using the metadata's own order and labels,
    /// rather than making UI code restate the core body schema.
    /// </summary>
    private VBoxContainer AddRegistrySection(VBoxContainer col, string sectionTitle,
        string? displayTitle = null, params string[] excludedPaths)
    {
        // First throws when no section has this title, so callers must pass a title that the
        // registry defines.
        var section = BodyEditorFields.Sections().First(candidate => candidate.Title == sectionTitle);
        if (section.BlockKey is null)
        {
            col = BeginSection(col, displayTitle ?? Loc.T(section.Title));
            foreach (var field in section.Fields)
            {
                if (Array.IndexOf(excludedPaths, field.Path) < 0)
                {
                    AddField(col, field.Path, field.Label, field.Kind);
                }
            }
            return col;
        }

        // The defaults are cloned so the draft never takes the registry's own node. A JsonNode can
        // belong to only one parent, and edits must not leak back into the registry.
        return AddOptionalSection(col, section.BlockKey, displayTitle ?? Loc.T(section.Title),
            section.Defaults?.DeepClone().AsObject() ?? new JsonObject(),
            section.Fields
                .Where(field => Array.IndexOf(excludedPaths, field.Path) < 0)
                .Select(field => (field.Path, field.Label, field.Kind)).ToArray());
    }

    /// <summary>Renders every non-excluded metadata scalar in a backing scalar block without adding a redundant enable switch.</summary>
    private void AddRegistryFields(VBoxContainer col, string sectionTitle, params string[] excludedPaths)
    {
        var section = BodyEditorFields.Sections().First(candidate => candidate.Title == sectionTitle);
        foreach (var field in section.Fields)
        {
            if (Array.IndexOf(excludedPaths, field.Path) < 0)
            {
                AddField(col, field.Path, field.Label, field.Kind);
            }
        }
    }

    /// <summary>Adds one metadata scalar in the section/order declared by the registry, optionally with concise display text.</summary>
    private void AddRegistryField(VBoxContainer col, string path, string? displayLabel = null)
    {
        foreach (var section in BodyEditorFields.Sections())
        {
            foreach (var field in section.Fields)
            {
                if (field.Path == path)
                {
                    AddField(col, field.Path, displayLabel ?? field.Label, field.Kind);
                    return;
                }
            }
        }
        // A path that no section declares is a programming error. When a path appears twice, the
        // first section's declaration wins.
        throw new InvalidOperationException($"Unknown body editor field: {path}");
    }

    private void SetBlock(string path, bool enabled, JsonObject defaults)
    {
        _model.SetOptionalBlockEnabled(path, enabled, defaults);
        if (!enabled)
        {
            // Once the block is off, its fields are no longer shown, so pending input errors are
            // cleared.
            ClearInputErrors(path);
        }
    }

    private void AddField(VBoxContainer col, string path, string label, BodyFieldKind kind = BodyFieldKind.Number, bool locked = false)
    {
        var fieldAuthored = UiKit.StackFormFields;
        var row = NewFieldRow(SentenceCase(Loc.T(label)), false,
            out var controls, out var markerSlot);
        col.AddChild(row);
        // The end slots are fixed columns whether or not their tools draw, and they sit AT THE ROW'S END:
        // unit pickers, the clear control, and the reset all occupy the same place on every row, and the
        // field between them is the only thing that gives when the editor's width changes.
        var unitSlot = FieldSlot(UnitSlotWidth());
        var toolSlot = FieldSlot(EditorTopBarChrome.ToolSide(40f));
        var overridden = _model.PathOverridden(path);
        var provenancePath = BodyPatchEditorModel.StoredPathFor(path);
        // This is null when there is no composition or the stored path has no recorded source. The
        // tooltip then names no source.
        var source = _composition?.Provenance.TryGetValue(provenancePath, out var found) == true ? found : null;

        // What this value IS, not just that you may reset it: the bar marks a value authored in this
        // draft, the package mark a value inherited from its source.
        Control? marker = _model.HasBaseDefinition ? OverrideMarker() : null;
        // A body with no base has nothing to inherit, so it gets no changed marker and no reset.
        if (marker is not null) markerSlot.AddChild(marker);
        // Drawn unit, never measured px: a path with no quantity shows none.
        MeasureQuantity? quantity = kind == BodyFieldKind.Number ? BodyFieldUnits.Quantity(path) : null;
        // Only Number fields whose path maps to a quantity get a unit chip.
        var unitSelector = quantity is { } q ? UnitChip(q) : null;
        var sourceIndicator = UiKit.IconLabel(LucideIcons.Package, 12, AppTheme.TextDim);
        sourceIndicator.VerticalAlignment = VerticalAlignment.Center;
        sourceIndicator.MouseFilter = Control.MouseFilterEnum.Pass;
        markerSlot.AddChild(sourceIndicator);
        // The row's handlers: typed text, the orbit pick, the clear tool and the inherited hint.
        var binding = new PathFieldBinding
        {
            Owner = this, Path = path, ProvenancePath = provenancePath, SourceIndicator = sourceIndicator,
            Marker = marker as ColorRect, Kind = kind, FieldLabel = Loc.T(label), Quantity = quantity,
            DisplayQuantity = quantity ?? default, ColorAlpha = BodyFieldText.ColorCarriesAlpha(path),
        };
        void ShowAuthoredState(bool isOverridden, string? from)
        {
            if (marker is not null)
            {
                ShowWhen(marker, isOverridden);
                marker.TooltipText = Loc.T("This is authored here — it will be written to this group's mod.");
            }
            binding.UpdateSourceIndicator(isOverridden, from);
        }
        void RefreshAuthoredState()
        {
            // Provenance is looked up again on every refresh, because the composition can differ
            // from the one captured when the row was built.
            var current = _composition?.Provenance.TryGetValue(provenancePath, out var now) == true ? now : null;
            ShowAuthoredState(_model.PathOverridden(path), current);
        }
        ShowAuthoredState(overridden, source);
        Button? reset = null;
        if (_model.HasBaseDefinition && !locked)
        {
            // The tooltip is chosen once, when the row is built. Resetting either restores an
            // inherited value or drops an override that has no base value.
            reset = Tool(LucideIcons.RotateCcw,
                _model.HasBaseValue(path)
                    ? Loc.T("Restore the inherited catalog value")
                    : Loc.T("Remove this override"),
                () =>
                {
                    _model.ResetPath(path);
                    // Any error for text the reset discarded is cleared with it.
                    _inputErrors.Remove(path);
                    RefreshAuthoredState();
                    MarkDirty(false);
                    // A text row shows the restored value; the other rows have no field to redraw.
                    if (binding.Edit is not null) binding.ResetText();
                });
            binding.Reset = reset;
        }
        RefreshAuthoredState();

        // Targets BEFORE options: a body column's list must not be offered a value it cannot hold.
        if (path is "binary.primaryId" or "binary.secondaryId")
        {
            AddBinaryMemberPicker(controls, path, RefreshAuthoredState);
            EndFieldRow(controls, unitSlot, toolSlot, reset);
            return;
        }

        var choices = ChoiceFieldOptions(path);
        if (choices is not null)
        {
            AddChoiceField(controls, path, choices, RefreshAuthoredState);
            EndFieldRow(controls, unitSlot, toolSlot, reset);
            return;
        }
        if (path == "parentId")
        {
            // An empty parent id means the body orbits the system centre.
            var value = _model.DisplayValue(path);
            var picker = UiKit.Button(
                value.Length == 0 ? Loc.T("None · System centre") : BodyDisplayName(value),
                new Vector2(0, 38), null, 14);
            picker.Name = "ParentBodyPicker";
            picker.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
            picker.Pressed += () => binding.PickOrbit(picker);
            controls.AddChild(picker);
            EndFieldRow(controls, unitSlot, toolSlot, reset);
            return;
        }
        if (kind == BodyFieldKind.Toggle)
        {
            // Any value other than "true", in any case, shows as off. This includes an empty
            // value.
            var enabled = string.Equals(_model.DisplayValue(path), "true", StringComparison.OrdinalIgnoreCase);
            var toggle = new UiToggle { ButtonPressed = enabled };
            UiToggle.ApplyLabelStyle(toggle);
            toggle.Name = path.Replace('.', '_');
            toggle.Disabled = locked;
            toggle.Toggled += pressed =>
            {
                // The lowercase literal is what the read at the start of this branch compares
                // against.
                _model.SetFromText(path, pressed ? "true" : "false", kind);
                RefreshAuthoredState();
                MarkDirty(false);
            };
            controls.AddChild(toggle);
            // A spacer takes the rest of the row so the toggle keeps its own width.
            controls.AddChild(new Control { SizeFlagsHorizontal = Control.SizeFlags.ExpandFill, MouseFilter = Control.MouseFilterEnum.Ignore });
            EndFieldRow(controls, unitSlot, toolSlot, reset);
            return;
        }
        var colorCarriesAlpha = BodyFieldText.ColorCarriesAlpha(path);

        var edit = new LineEdit
        {
            Name = path.Replace('.', '_'),
            Text = FieldText(kind, quantity, colorCarriesAlpha, _model.DisplayValue(path)),
            Editable = !locked,
            SizeFlagsHorizontal = Control.SizeFlags.ExpandFill,
        };
        // When form fields stack, no minimum width is set, so the field can shrink with the row.
        StyleStudioField(edit, new Vector2(fieldAuthored ? 0 : FieldInputMinWidth, 38), 13, !locked);
        // These three fields can be left empty. The placeholder then shows that the liquid's own
        // value applies.
        if (path is "water.temperatureK"
            or "water.viscosityPaS"
            or "water.heatTransferWPerM2K")
        {
            edit.PlaceholderText = Loc.T("Liquid's own");
        }
        // The unit picker labels the numeric edit; switching its unit redraws the number in that unit.
        if (quantity is { } q2)
        {
            // The redraw reads the model value again each time, so it always shows the current
            // value in the newly chosen unit.
            if (unitSelector is not null) RegisterUnitRow(q2, unitSelector, () => edit.Text = FieldText(kind, q2, colorCarriesAlpha, _model.DisplayValue(path)));
        }
        binding.Edit = edit;
#if GARLEZA_OTHER_VERSION // another version's commit of this row's text (TryCommitNumberText, ShellController, UiKit.PlayEditRejected: no version here has them); the row applies it through PathFieldBinding.ApplyText (BodyStudioSceneController.FieldBindings.cs), which also converts units and colours
        void CommitText(string text)
        {
            // A rejected value leaves the model untouched, and the form is not marked dirty.
            if (!TryCommitNumberText(path, text, kind))
            {
                // A field already showing an error keeps redrawing with each key; a first failed edit
                // announces itself once, by sound rather than by any visual change behind the cursor.
                if (_inputErrors.TryAdd(path, "") && ShellController.SettingsMenu.EditorAffordanceSounds.Enabled)
                {
                    UiKit.PlayEditRejected();
                }
                return;
            }
            // A successful commit clears any earlier error, so the next failed edit plays its
            // sound again.
            _inputErrors.Remove(path);
            RefreshAuthoredState();
            MarkDirty(false);
        }
#endif
        if (!locked)
        {
            // Only editable fields commit text, so a locked field never writes to the model.
            edit.TextChanged += NumberAware(edit, kind, binding.ApplyText);
        }
        controls.AddChild(edit);
        if (unitSelector is not null) unitSlot.AddChild(unitSelector);

        if (kind == BodyFieldKind.HexColor && !locked)
        {
            AddColorSwatch(controls, edit, label, binding.ApplyText, colorCarriesAlpha);
        }
        // Optional values can be cleared once they hold something.
        if (!locked && NullableBodyFieldPaths.Contains(path) && _model.EffectiveNode(path) is not null)
            unitSlot.AddChild(Tool(LucideIcons.X, Loc.T("Clear this optional value"),
                () => { binding.Clear(); binding.ResetText(); }));

        EndFieldRow(controls, unitSlot, toolSlot, reset);
    }

    /// <summary>
    /// A fixed-width end slot whose children are centred vertically, so the row keeps its shape whether
    /// or not the slot's tool draws.
    /// </summary>
    private static HBoxContainer FieldSlot(float width)
    {
        var slot = new HBoxContainer
        {
            CustomMinimumSize = new Vector2(width, 0),
            MouseFilter = Control.MouseFilterEnum.Ignore,
        };
        slot.Alignment = BoxContainer.AlignmentMode.Begin;
        // Children added later, such as a reset or a clear tool, are centred as well, not only the
        // ones present now.
        slot.ChildEnteredTree += child =>
        {
            if (child is Control control)
            {
                control.SizeFlagsVertical = Control.SizeFlags.ShrinkCenter;
            }
        };
        return slot;
    }

    /// <summary>
    /// Closes a field row with its unit slot and then its tool slot. The field column between them takes
    /// whatever width remains; a stacked grid row takes the reset itself and drops the tool slot.
    /// </summary>
    private static void EndFieldRow(Container controls, Control unitSlot, Control resetSlot, Button? reset = null)
    {
        // The unit slot is always added, even when empty, so the columns line up across rows.
        controls.AddChild(unitSlot);
        if (controls.GetParent() is FieldGridRow { Stacked: true } gridRow)
        {
            // A stacked grid row places the reset itself, so the unused slot is freed instead of
            // being added.
            resetSlot.Free();
            if (reset is not null)
            {
                gridRow.SetReset(reset);
            }
            return;
        }
        if (reset is not null)
        {
            resetSlot.AddChild(reset);
        }
        controls.AddChild(resetSlot);
    }

    /// <summary>
    /// The unit slot's width, shared by every row: the widest unit symbol plus the chip's two pads, never
    /// narrower than a tool button.
    /// </summary>
    private static float UnitSlotWidth()
    {
        var pads = UnitChipPad() * 2;
        // For example, a widest symbol of 30.2 with pads of 8 each gives 46.2, which rounds up to
        // 47, unless a tool button is wider.
        return Mathf.Max(Mathf.Ceil(WidestUnitSymbol(AppTheme.FontSize(12)) + pads),
            EditorTopBarChrome.ToolSide(40f));
    }

    /// <summary>The unit chip's pad on each side of its symbol, tighter when fields stack.</summary>
    private static float UnitChipPad() => AppTheme.S(FieldRowsStack() ? 4 : 8);

    /// <summary>The widest symbol any unit can show at this font size, cached per size.</summary>
    private static float WidestUnitSymbol(int fontSize)
    {
        // Only one font size is cached at a time. Asking for another size measures again and
        // replaces the cache.
        if (_widestUnitSymbol is { Item1: var cached, Item2: var width } && cached == fontSize) return width;
        var widest = 0f;
        // Every unit of every quantity is measured, so all rows share the same slot width whatever
        // their unit.
        foreach (MeasureQuantity quantity in Enum.GetValues(typeof(MeasureQuantity)))
            foreach (var unit in MeasureUnits.UnitsFor(quantity))
                widest = Math.Max(widest, AppTheme.MonoFont.GetStringSize(unit.Symbol,
                    HorizontalAlignment.Left, -1, fontSize).X);
        _widestUnitSymbol = (fontSize, widest);
        return widest;
    }

    /// <summary>
    /// The options of a field whose valid values are a closed list (<c>water.liquid</c>,
    /// <c>appearance.cloudCover.style</c>, <c>appearance.surfaceTexture.style</c>), or null for a free field.
    /// </summary>
    private static (string Id, string Label)[]? ChoiceFieldOptions(string path)
    {
        if (path == "water.liquid")
        {
            var items = new (string Id, string Label)[BodyEditorFields.LiquidKinds.Length];
            for (var i = 0; i < items.Length; i++)
                items[i] = (BodyEditorFields.LiquidKinds[i].Key, Loc.T(BodyEditorFields.LiquidKinds[i].Label));
            return items;
        }
        if (path == "appearance.cloudCover.style")
        {
            var items = new (string Id, string Label)[BodyLookEditing.CloudStyles.Length];
            for (var i = 0; i < items.Length; i++)
                items[i] = (BodyLookEditing.CloudStyles[i].Value, Loc.T(BodyLookEditing.CloudStyles[i].Text));
            return items;
        }
        // Any other path has no closed list and is edited as free text.
        if (path != SurfaceTextureStylePath) return null;

        // Bodies already shipping under each family, so the list shows who uses a style rather than
        // bare ids (a player does not memorise the default catalog).
        var used = new Dictionary<string, List<string>>(StringComparer.Ordinal);
        foreach (var body in SolarSystem.DefaultCatalog())
        {
            var surface = body.Appearance?.SurfaceTexture;
            if (surface is null) continue;
            var family = SurfaceTextureFamily.Resolve(surface.Style);
            // Bodies are grouped under their resolved family, and the loop below looks names up by
            // each listed id, so an id collects names only when it is itself a family.
            if (!used.TryGetValue(family, out var names)) used[family] = names = [];
            names.Add(body.Name);
        }
        var items2 = new (string Id, string Label)[SurfaceTextureStyles.Length];
        for (var i = 0; i < items2.Length; i++)
        {
            var (id, label) = SurfaceTextureStyles[i];
            label = Loc.T(label);
            if (used.TryGetValue(id, out var names) && names.Count > 0)
            {
                var sample = string.Join(", ", names.Take(3));
                // For example, five bodies read as the first three names followed by " +2".
                if (names.Count > 3) sample += Loc.F(" +{0}", names.Count - 3);
                // The "  ·  " separator is the same one AddChoiceField searches for to strip these
                // body names back off an entry's label, so the two must stay identical.
                label = label + "  ·  " + sample;
            }
            items2[i] = (id, label);
        }
        return items2;
    }

    /// <summary>A dropdown over a closed list; a stored value outside the list stays selectable as its own entry.</summary>
    private void AddChoiceField(Container controls, string path, (string Id, string Label)[] choices,
        Action refreshAuthoredState)
    {
        var onPath = _model.DisplayValue(path).Trim();
        var options = new OptionButton();
        options.Name = path.Replace('.', '_');
        options.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
        options.CustomMinimumSize = AppTheme.TouchMin(new Vector2(0, 38));
        options.ClipText = true;
        options.FitToLongestItem = false;

        var ids = new List<string>(choices.Length + 1);
        var selected = -1;
        foreach (var (id, label) in choices)
        {
            // Ids match case-insensitively. If two ids match, the later one is selected.
            if (string.Equals(id, onPath, StringComparison.OrdinalIgnoreCase)) selected = ids.Count;
            options.AddItem(label, -1);
            ids.Add(id);
        }
        // A non-empty stored value that is not in the list is appended as its own entry, so it
        // stays selected and is not rewritten until the user picks another.
        if (selected < 0 && onPath.Length > 0)
        {
            var resolved = path == SurfaceTextureStylePath ? SurfaceTextureFamily.Resolve(onPath) : onPath;
            // An unknown name is kept verbatim and labelled with the entry it is shown as.
            var rendered = Array.Find(choices, c => c.Id == resolved).Label ?? resolved;
            var markerAt = rendered.IndexOf("  ·  ", StringComparison.Ordinal);
            // The position must be greater than zero, so only a suffix after a real label is cut,
            // which leaves the bare style name.
            if (markerAt > 0) rendered = rendered[..markerAt];
            selected = ids.Count;
            options.AddItem(Loc.F("{0} (shows as {1})", onPath, rendered), -1);
            ids.Add(onPath);
        }
        // With nothing stored, the first entry is shown, but nothing is written to the model until
        // an item is picked.
        options.Selected = Math.Max(selected, 0);
        options.ItemSelected += index =>
        {
            // The index is clamped so an out-of-range selection still maps to a stored id.
            var value = ids[Math.Clamp((int)index, 0, ids.Count - 1)];
            // The id is stored, never the display label with its appended body names.
            _model.SetFromText(path, value, BodyFieldKind.Text);
            _inputErrors.Remove(path);
            refreshAuthoredState();
            MarkDirty(false);
        };
        controls.AddChild(options);
    }

    /// <summary>Explains the changed and inherited marks a field row can carry.</summary>
    private static void AddFieldProvenanceLegend(VBoxContainer col)
    {
        var row = new HBoxContainer { SizeFlagsHorizontal = Control.SizeFlags.ExpandFill };
        row.AddThemeConstantOverride("separation", Mathf.RoundToInt(AppTheme.S(4)));
        row.AddChild(OverrideMarker());
        row.AddChild(UiKit.SansLabel(Loc.T("Changed"), 12, AppTheme.TextSecondary));
        row.AddChild(new Control { CustomMinimumSize = new Vector2(AppTheme.S(8), 0), MouseFilter = Control.MouseFilterEnum.Ignore });
        row.AddChild(UiKit.IconLabel(LucideIcons.Package, 11, AppTheme.TextSecondary));
        var inherited = UiKit.BodyLabel(Loc.T("Inherited"), 12, AppTheme.TextSecondary);
        inherited.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
        row.AddChild(inherited);
        col.AddChild(row);
    }

    /// <summary>The "changed here" bar beside an overridden row; also the legend's own sample.</summary>
    private static ColorRect OverrideMarker()
    {
        var marker = new ColorRect
        {
            CustomMinimumSize = new Vector2(AppTheme.S(3), AppTheme.S(FieldAdornmentWidth)),
            SizeFlagsVertical = Control.SizeFlags.ShrinkCenter,
            MouseFilter = Control.MouseFilterEnum.Ignore,
        };
        UiThemeBinding.SetUiColor(marker, AppTheme.Warning);
        return marker;
    }

    /// <summary>Shows or hides a stateful field adornment without reserving a phantom touch target.</summary>
    private static void ShowWhen(Control control, bool shown)
    {
        // Hiding by transparency keeps the marker's space, so rows do not shift when a value
        // switches between changed and inherited.
        control.SelfModulate = shown ? Colors.White : Colors.Transparent;
        control.MouseFilter = shown ? Control.MouseFilterEnum.Stop : Control.MouseFilterEnum.Ignore;
    }
}
