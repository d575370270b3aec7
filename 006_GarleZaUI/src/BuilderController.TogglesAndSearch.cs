/*
 * Edits per-part launch settings on the builder's current selection and provides the part-search
 * entry point. Each toggle or setter passes a lambda that builds a replacement GridPart for an
 * eligible part, or returns null for a part it leaves alone. The shared helpers
 * ToggleSelectedPartFlag, UpdateSelectedParts and UpdateParts apply those lambdas, and their bool
 * result is returned unchanged. Requested values are clamped or normalized before comparison, so a
 * part already at the target value yields null. The search side builds the Find button, keeps a
 * cached PartSearch index, opens at most one search modal at a time and recognises the keyboard
 * shortcut.
 */
using System;
using System.Collections.Generic;
using Godot;
using GarleZa.Core.Career;
using GarleZa.Core.Rocket.Blueprint;
using GarleZa.Core.Rocket.Parts;
using GarleZa.Core.Sim;

namespace GarleZa.UI;

internal sealed partial class BuilderController
{
    /// <summary>
    /// The predicate limits this to parachute defs; the getter and copy builder give
    /// ToggleSelectedPartFlag the current flag and a way to write the new one.
    /// </summary>
    public bool ToggleSelectedParachuteAutoFull() =>
        ToggleSelectedPartFlag(
            DefIsParachute,
            static part => part.ParachuteAutoFullDeploy,
            static (part, value) => CopyPartWith(part, parachuteAutoFullDeploy: value));

    /// <summary>
    /// The flag is exposed as "generator on" while the part stores GeneratorOff, so the getter
    /// negates the field and the setter writes the inverse back.
    /// </summary>
    public bool ToggleSelectedGeneratorDefault() =>
        ToggleSelectedPartFlag(
            GeneratorSwitch.IsSwitchable,
            static part => !part.GeneratorOff,
            static (part, value) => new GridPart(part) { GeneratorOff = !value });

    /// <summary>
    /// Mirror counterparts are added to the selection so mirrored fuel cells switch together; parts
    /// that FuelCellFuel.Switched rejects (null) or whose switched form has no catalogue def are
    /// skipped.
    /// </summary>
    private bool SetSelectedFuelCellFuel(string variantKey)
    {
        var ids = ExpandPartIdsWithMirrorCounterparts(_selectedInstanceIds);
        var switched = new Dictionary<string, GridPart>();
        bool anyLocked = false;
        foreach (var part in _blueprint!.Parts)
        {
            if (!ids.Contains(part.InstanceId)) continue;
            var next = FuelCellFuel.Switched(part, variantKey);
            if (next == null) continue;
            var def = PartCatalog.Resolve(next);
            if (def == null) continue;
            // The lock check runs on the switched part, so it is the target variant's research
            // state that blocks the change, not the current one.
            if (IsPlacedPartLocked(next, def)) anyLocked = true; // not yet researched
            else switched[part.InstanceId] = next;
        }
        // Example: two selected cells whose target variant is locked leave switched empty with
        // anyLocked true, so the toast shows and false is returned; if one is unlocked, only that
        // one changes and no toast appears.
        if (switched.Count == 0)
        {
            if (anyLocked) ShowBuilderToast(Loc.T("That fuel cell is not researched yet."));
            return false;
        }
        // The lookup returns null for every id not in switched, so locked or rejected parts in the
        // expanded set stay as they were.
        return UpdateParts(ids,
            part => switched.GetValueOrDefault(part.InstanceId));
    }

    public bool ToggleSelectedCabinLights() =>
        ToggleSelectedPartFlag(
            DefHasCabinLights,
            static part => part.CabinLightsOn,
            static (part, value) => CopyPartWith(part, cabinLightsOn: value));

    /// <summary>
    /// The predicate accepts any def with a Fairing, so it applies to jettisonable fairings and
    /// cargo bays alike.
    /// </summary>
    public bool ToggleSelectedCargoBayStartOpen() =>
        ToggleSelectedPartFlag(
            static def => def.Fairing != null,
            static part => part.CargoBayOpenAtSpawn,
            static (part, value) => new GridPart(part) { CargoBayOpenAtSpawn = value });

    private static bool DefIsFairing(PartDef def) => def.Fairing != null;

    // A default (jettisonable) fairing — the cargo bay uses the same model but opens instead of jettisoning.
    private static bool IsJettisonableFairing(PartDef def, GridPart part) =>
        def.Fairing != null && !part.FairingIsCargoBay;

    /// <summary>
    /// DefIsFairing looks only at the def, so cargo-bay fairings are included too.
    /// </summary>
    private bool ToggleSelectedFairingWeldsContents() =>
        ToggleSelectedPartFlag(
            DefIsFairing,
            static part => part.FairingWeldsContents,
            static (part, value) => new GridPart(part) { FairingWeldsContents = value });

    // Staying together only applies to a whole jettisonable fairing, not to a lone half.
    private static bool IsSplittableFairing(PartDef def, GridPart part) =>
        IsJettisonableFairing(def, part) && !FairingHalves.IsHalf(def);

    /// <summary>
    /// Uses the instance variant because the predicate needs the placed part (FairingIsCargoBay) as
    /// well as the def.
    /// </summary>
    private bool ToggleSelectedFairingStaysTogether() =>
        ToggleSelectedPartFlagInstance(
            IsSplittableFairing,
            static part => part.FairingStaysTogether,
            static (part, value) => new GridPart(part) { FairingStaysTogether = value });

    /// <summary>Toggles one kept face on the selected jettisonable fairings.</summary>
    private bool ToggleSelectedFairingKeptFace(FairingKeptFaces face) =>
        ToggleSelectedPartFlagInstance(
            IsJettisonableFairing,
            part => part.FairingKeptFaces.HasFlag(face),
            (part, value) => new GridPart(part)
            {
                FairingKeptFaces = value ? part.FairingKeptFaces | face : part.FairingKeptFaces & ~face,
            });

    // Fairing separation-charge strength, clamped to 0–2; parts already at that value are left alone.
    private bool SetSelectedFairingSeparationForce(double scale)
    {
        // Example: 3.5 becomes 2 and -1 becomes 0; comparing against the clamped value skips parts
        // that already hold it.
        var clamped = Math.Clamp(scale, 0d, 2d);
        return UpdateSelectedParts(part =>
        {
            var def = PartCatalog.Resolve(part);
            return def == null || !IsJettisonableFairing(def, part) || part.SeparationImpulseScale == clamped
                ? null
                : new GridPart(part) { SeparationImpulseScale = clamped };
        });
    }

    public bool ToggleRcsLaunchDefault()
    {
        // The new value inverts the blueprint-wide RCS launch state rather than any single part's
        // flag; non-RCS parts and parts already at that value yield null.
        var next = !RcsLaunchState.EnabledAtLaunch(_blueprint!);
        return UpdateParts(null, part => part.RcsEnabledAtSpawn == next ||
            !RcsLaunchState.IsRcs(PartCatalog.Resolve(part))
            ? null
            : CopyPartWith(part, rcsEnabledAtSpawn: next));
    }

    /// <summary>Sets the engine cluster multiplier (1–9) on the selected clusterable engines, when the
    /// career progress allows configuring clusters.</summary>
    private bool SetSelectedEngineMultiplier(int multiplier)
    {
        // Returns false before touching any part when career progress does not allow cluster
        // setup.
        if (!CareerEngineClusterAccess.CanConfigure(_progressionState)) return false;
        // Example: 12 becomes 9 and 0 becomes 1.
        var next = Math.Clamp(multiplier, 1, 9);
        return UpdateSelectedParts(part =>
            !IsClusterableBuilderPart(PartCatalog.Resolve(part)) || part.EngineMultiplier == next
                ? null
                : CopyPartWith(part, engineMultiplier: next));
    }

    /// <summary>Sets the canopy count (1–4) on the selected parachutes.</summary>
    private bool SetSelectedParachuteCanopyCount(int count)
    {
        // Example: 0 becomes 1 and 7 becomes 4.
        var next = Math.Clamp(count, 1, 4);
        return UpdateSelectedParts(part =>
        {
            var def = PartCatalog.Resolve(part);
            return def == null || !DefIsParachute(def) || part.ParachuteCanopyCount == next
                ? null
                : CopyPartWith(part, parachuteCanopyCount: next);
        });
    }

    /// <summary>The single selected suit store, or null when the selection isn't exactly one store.</summary>
    private GridPart? SelectedSingleStore()
    {
        // The count check comes first, so the loop looks at a single id; a lone part that is not a
        // store, or cannot be found, gives null.
        if (_selectedInstanceIds.Count != 1) return null;
        foreach (var id in _selectedInstanceIds)
        {
            var part = FindByInstanceId(id);
            var def = part != null ? PartCatalog.Resolve(part) : null;
            if (def != null && SuitInventory.IsStore(def)) return part;
        }
        return null;
    }

    /// <summary>The single selected crewed cabin and its seat count, or null when the selection is not
    /// exactly one cabin.</summary>
    private (GridPart Part, int Seats)? SelectedSingleCabin()
    {
        (GridPart Part, int Seats)? result = null;
        // Unlike the store lookup, parts without seats are skipped, so one cabin selected together
        // with other parts still counts; a second cabin returns null.
        foreach (var id in _selectedInstanceIds)
        {
            var part = FindByInstanceId(id);
            var seats = part == null ? 0 : PartCatalog.Resolve(part)?.CrewCapacity ?? 0;
            if (seats <= 0) continue;
            if (result != null) return null;
            result = (part!, seats);
        }
        return result;
    }

    /// <summary>
    /// The pattern is not &gt; 0 matches an unresolved def, a null capacity and zero seats alike;
    /// comparing against the normalized codes turns input that normalizes to the stored value into
    /// a no-op.
    /// </summary>
    private bool SetSelectedCrewSpecies(string codes) =>
        UpdateSelectedParts(part => PartCatalog.Resolve(part)?.CrewCapacity is not > 0
            || part.CrewSpeciesCodes == CrewSpecies.NormalizeCodes(codes)
            ? null
            : CopyPartWith(part, crewSpeciesCodes: CrewSpecies.NormalizeCodes(codes)));

    private bool SetSelectedCrewNames(string names) =>
        UpdateSelectedParts(part => PartCatalog.Resolve(part)?.CrewCapacity is not > 0
            || part.CrewNames == CrewRoster.NormalizeNames(names)
            ? null
            : CopyPartWith(part, crewNames: CrewRoster.NormalizeNames(names)));


    /// <summary>Stores -1 when the count matches the cabin's launch default.</summary>
    private bool SetSelectedCrewCount(int count) =>
        UpdateSelectedParts(part =>
        {
            var def = PartCatalog.Resolve(part);
            var seats = def?.CrewCapacity ?? 0;
            if (def == null || seats <= 0) return null;
            var next = Math.Clamp(count, 0, seats);
            // Example: four seats with a launch default of 2: a count of 2 stores -1, a count of 6
            // clamps to 4 and stores 4, and a count of 0 stores 0.
            var stored = next == def.CrewLaunchDefault ? -1 : next;
            return part.CrewCount == stored ? null : CopyPartWith(part, crewCount: stored);
        });

    /// <summary>
    /// On desktop the tooltip lists the F command and "/" as the shortcuts that
    /// IsPartSearchShortcut accepts.
    /// </summary>
    private static string PartSearchTooltip => AppTheme.IsDesktop
        ? TooltipKeys.Compose(Loc.T("Find a part"), new[] { TooltipKeys.Command("F"), "/" })
        : Loc.T("Find a part");

    // The Find control sits either in a dock header or as a tile in the tab strip.
    private Button MakePartSearchKey(bool dockHeader)
    {
        // The key takes no keyboard focus and is disabled in launch-only mode, matching the guard
        // in OpenPartSearch.
        var key = new Button
        {
            Name = "PartSearchKey",
            FocusMode = Control.FocusModeEnum.None,
            TooltipText = PartSearchTooltip,
            Disabled = _launchOnly,
        };
        // On a landscape phone the key is a narrow fixed-width key styled for the right side;
        // otherwise it fills the header width with at least a touch-sized height.
        if (dockHeader)
        {
            // Dock header: a glyph-only key.
            if (_builtForLandscapePhone)
            {
                key.SizeFlagsHorizontal = Control.SizeFlags.ShrinkBegin;
                key.SizeFlagsVertical = Control.SizeFlags.Fill;
                key.CustomMinimumSize = AppTheme.Size(PaletteCategoryKeyBaseWidth, 0);
                EditorTopBarChrome.StyleDockHeaderButton(key, Side.Right);
            }
            else
            {
                key.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
                key.CustomMinimumSize = AppTheme.TouchMin(new Vector2(0, FabSideTouch));
                EditorTopBarChrome.StyleDockHeaderButton(key, Side.Bottom);
            }
            var icon = UiKit.IconLabel(LucideIcons.Search, AppTheme.IsMobile ? 24 : 16, AppTheme.TextPrimary);
            UiThemeBinding.AddUiColorOverride(icon, "font_color", AppTheme.TextPrimary);
            icon.HorizontalAlignment = HorizontalAlignment.Center;
            icon.VerticalAlignment = VerticalAlignment.Center;
            // The icon ignores the mouse so presses fall through to the button underneath.
            icon.MouseFilter = Control.MouseFilterEnum.Ignore;
            icon.SetAnchorsAndOffsetsPreset(Control.LayoutPreset.FullRect);
            key.AddChild(icon);
        }
        else
        {
            StyleTabStripFindKey(key);
        }
        // A click sound plays on each press; OpenPartSearch itself ignores presses while a modal
        // is already open.
        key.Pressed += () =>
        {
            Engine.Audio.UiAudio.Instance?.PlayClick();
            OpenPartSearch();
        };
        // The last key built is kept in _partSearchKey, replacing any earlier one.
        _partSearchKey = key;
        return key;
    }

    /// <summary>Styles the tab-strip Find tile: a plated key with a search icon and a FIND caption.</summary>
    private void StyleTabStripFindKey(Button key)
    {
        // Every state uses the same edge and borders; only the fill colour differs between states.
        UiStyleBox Plate(UiColor fill) => AppTheme.Box(fill,
            AppTheme.EdgeColor(0.14f, 0.2f), 2, 1, 0f, 0f);
        UiThemeBinding.AddUiStyleboxOverride(key, "normal", Plate(AppTheme.SurfaceRaised));
        UiThemeBinding.AddUiStyleboxOverride(key, "hover", Plate(AppTheme.SurfaceBright));
        UiThemeBinding.AddUiStyleboxOverride(key, "pressed", Plate(AppTheme.AccentMuted));
        UiThemeBinding.AddUiStyleboxOverride(key, "hover_pressed", Plate(AppTheme.AccentMuted));
        UiThemeBinding.AddUiStyleboxOverride(key, "disabled", Plate(AppTheme.SurfaceRaised));
        // An empty focus box keeps a focus outline from being drawn over the plate.
        UiThemeBinding.AddUiStyleboxOverride(key, "focus", AppTheme.EmptyFocus());
        key.SizeFlagsVertical = Control.SizeFlags.ShrinkCenter;
        key.MouseDefaultCursorShape = Control.CursorShape.PointingHand;
        var content = new HBoxContainer
        {
            MouseFilter = Control.MouseFilterEnum.Ignore,
            Alignment = BoxContainer.AlignmentMode.Center,
        };
        content.SetAnchorsAndOffsetsPreset(Control.LayoutPreset.FullRect);
        content.AddThemeConstantOverride("separation", Mathf.RoundToInt(AppTheme.S(6f)));
        var icon = UiKit.IconLabel(LucideIcons.Search, 12, AppTheme.TextPrimary);
        UiThemeBinding.AddUiColorOverride(icon, "font_color", AppTheme.TextPrimary);
        icon.VerticalAlignment = VerticalAlignment.Center;
        content.AddChild(icon);
        var keyLabel = UiKit.HeadingLabel(Loc.T("FIND"), 12, AppTheme.TextPrimary, false);
        UiThemeBinding.AddUiColorOverride(keyLabel, "font_color", AppTheme.TextPrimary);
        keyLabel.VerticalAlignment = VerticalAlignment.Center;
        content.AddChild(keyLabel);
        key.AddChild(content);
        // The width fits icon plus caption plus a scaled caption-height pad, rounded up; the
        // height is the scaled caption height or the tab height less 8 scaled pixels, whichever is
        // larger.
        var minW = (float)(icon.GetCombinedMinimumSize().X + keyLabel.GetCombinedMinimumSize().X
            + AppTheme.S(PaletteTileCaptionBaseHeight));
        key.CustomMinimumSize = new Vector2(Mathf.Ceil(minW),
            Mathf.Max(AppTheme.S(PaletteTileCaptionBaseHeight), PaletteTabHeight - AppTheme.S(8f)));
    }

    /// <summary>A full-height vertical rule for a tab strip whose control is not a tab — it separates,
    /// without claiming a selection.</summary>
    private static Control MakeTabStripRule()
    {
        // The wrapper insets the rule by 6 scaled pixels at top and bottom and 4 at each side, and
        // ignores the mouse so it never acts as a tab.
        var wrap = new MarginContainer
        {
            MouseFilter = Control.MouseFilterEnum.Ignore,
            SizeFlagsVertical = Control.SizeFlags.Fill,
        };
        var v = Mathf.RoundToInt(AppTheme.S(6f));
        wrap.AddThemeConstantOverride("margin_top", v);
        wrap.AddThemeConstantOverride("margin_bottom", v);
        wrap.AddThemeConstantOverride("margin_left", Mathf.RoundToInt(AppTheme.S(4f)));
        wrap.AddThemeConstantOverride("margin_right", Mathf.RoundToInt(AppTheme.S(4f)));
        // The rule's width is the scaled 1 pixel, never below 1.
        var rule = UiThemeBinding.WithUiColor(new ColorRect
        {
            MouseFilter = Control.MouseFilterEnum.Ignore,
            CustomMinimumSize = new Vector2(Math.Max(1, Mathf.RoundToInt(AppTheme.S(1f))), 0),
        }, AppTheme.EdgeColor(0.14f, 0.2f));
        wrap.AddChild(rule);
        return wrap;
    }

    /// <summary>Cached; rebuilt when the catalogue's generation, the size step or the progression state
    /// changes, since each changes which parts can be offered.</summary>
    private PartSearch.Index PartSearchIndex()
    {
        (int, int, object) stamp = (PartCatalog.Generation, _sizeStep, _progressionState);
        // Tuple == compares elements with ==, so the progression state matches only when it is the
        // same object; a new state object forces a rebuild even if its contents are equal.
        if (_partSearchIndex != null && _partSearchIndexKey == stamp)
            return _partSearchIndex;
        // Locked parts are left out of search.
        _partSearchIndex = PartSearch.Build(PartCatalog.Palette, PartsForTab, LabelFor,
            def => !IsPartLocked(def));
        // The stamp is stored only after a successful build, so a build that throws leaves the
        // next call to try again.
        _partSearchIndexKey = stamp;
        return _partSearchIndex;
    }

    /// <summary>Opens the part picker over the builder; does nothing while it is already open, in
    /// launch-only mode or while the staging editor is open.</summary>
    /// <param name="query">Seeds the search field.</param>
    public void OpenPartSearch(string query = "")
    {
        // Part info and the category popup are closed first so the modal does not open over them.
        if (_launchOnly || StagingEditorOpen || _partSearchModal != null) return;
        HidePartInfo();
        _categoryPopup?.Close();
        var modal = PartSearchPanel.Open(_host, new PartSearchPanel.Options
        {
            Index = PartSearchIndex(),
            TabLabel = LabelFor,
            TabIcon = IconFor,
            IsLocked = IsPartLocked,
            OnPick = RevealPalettePart,
            Query = query,
        });
        _partSearchModal = modal;
        // The reference check keeps a modal that closes late from clearing a newer modal that has
        // replaced it.
        modal.Closing += () =>
        {
            if (ReferenceEquals(_partSearchModal, modal)) _partSearchModal = null;
        };
    }

    /// <summary>⌘F / Ctrl+F (without Shift), or "/" on either keyboard; never with Alt or on key
    /// repeat.</summary>
    private static bool IsPartSearchShortcut(InputEventKey key)
    {
        // Echo marks a held key's repeats, so holding the shortcut opens search once.
        if (key.Echo || key.AltPressed) return false;
        var command = key.MetaPressed || key.CtrlPressed;
        // When the logical keycode is None, the physical key is used instead.
        var logical = key.Keycode != Key.None ? key.Keycode : key.PhysicalKeycode;
        // With Command or Ctrl held, only F counts; "/" with a modifier is not accepted.
        if (command) return logical == Key.F && !key.ShiftPressed;
        // The Unicode check catches layouts where "/" is typed on some other key.
        return logical == Key.Slash || logical == Key.KpDivide || key.Unicode == '/';
    }

}
