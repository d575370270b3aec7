/*
 * Helpers that build and tidy the builder's part-settings panel: they detect when selected parts
 * disagree on a setting so its slider can show a mixed state, count the distinct part kinds in a
 * selection, create pages, spacers and titled dock sections with themed spacing, and reshape an
 * already built control tree. The difference checks walk _selectedInstanceIds, resolve each part's
 * definition, skip parts the setting does not apply to, and compare each remaining value with the
 * first one found. The two layout passes rearrange the tree in place, so they only affect controls
 * that have already been added.
 */
using Godot;
using GarleZa.Core.Rocket.Blueprint;
using GarleZa.Core.Rocket.Parts;
using static Godot.Control;

namespace GarleZa.UI;

internal sealed partial class BuilderController
{
    /// <summary>
    /// Maps a setting to a predicate that picks the parts it applies to and a reader for their
    /// values. Bomb yield has its own check, and any target not listed reports no difference.
    /// </summary>
    private bool SelectedValuesDiffer(PartSettingTarget target)
    {
    return target switch
    {
      PartSettingTarget.TankFill => SelectedValuesDiffer(def => def.FuelCapacity > 0.0, p => p.TankFillFraction),
      PartSettingTarget.BatteryFill => SelectedValuesDiffer(def => def.MaxChargeKwh > 0.0, p => p.BatteryFillFraction),
      PartSettingTarget.BombYield => SelectedBombYieldsDiffer(),
      PartSettingTarget.SeparationImpulse => SelectedValuesDiffer(def => def.Separator != null, p => p.SeparationImpulseScale),
      PartSettingTarget.WheelSuspensionScale => SelectedValuesDiffer(DefIsWheel, p => p.WheelSuspensionScale),
      PartSettingTarget.WheelTorqueScale => SelectedValuesDiffer(DefIsWheel, p => p.WheelTorqueScale),
      PartSettingTarget.BalloonFill => SelectedValuesDiffer(DefIsBalloon, p => BalloonGas.Fill(p)),
      _ => false,
    };
    }

    private bool SelectedBombYieldsDiffer()
    {
    // Stays null until the first applicable part is found, so a selection with no bombs or only
    // one bomb returns false.
    double? shared = null;
    foreach (string id in _selectedInstanceIds)
    {
      GridPart? part = FindByInstanceId(id);
      PartDef? def = part == null ? null : PartCatalog.Resolve(part);
      if (def == null || def.Category != PartCategory.Bomb)
        continue;
      double value = BombYield.Effective(part!, def);
      if (shared is not double first)
      {
        shared = value;
        continue;
      }
      // Each yield is compared with the first one, not pairwise, using a tighter 1e-12 tolerance.
      // For example, yields 1.0, 1.0 and 1.5 return true when the third is reached.
      if (Math.Abs(value - first) > 1e-12)
        return true;
    }
    return false;
    }

    /// <summary>
    /// Selected ids whose part is missing or whose definition does not resolve are skipped, like
    /// parts that fail applies. An empty selection therefore returns false.
    /// </summary>
    private bool SelectedValuesDiffer(Func<PartDef, bool> applies, Func<GridPart, double> value)
    {
    double? shared = null;
    foreach (string id in _selectedInstanceIds)
    {
      GridPart? part = FindByInstanceId(id);
      PartDef? def = part == null ? null : PartCatalog.Resolve(part);
      if (def == null || !applies(def))
        continue;
      // def is only non-null when a part was found, so part is not null here.
      double v = value(part!);
      if (shared is not double first)
      {
        shared = v;
        continue;
      }
      // The 1e-9 tolerance absorbs rounding noise, so 0.5 and 0.5000000001 count as equal.
      if (Math.Abs(v - first) > 1e-9)
        return true;
    }
    return false;
    }

    /// <summary>
    /// Starting at child index from, this searches each child's subtree for a node named
    /// SliderValueName. It stops at the first match, so at most one value display is marked per
    /// call. If nothing matches, the group is left unchanged.
    /// </summary>
    private static void MarkSliderMixed(VBoxContainer group, int from)
    {
    for (int i = from; i < group.GetChildCount(); i++)
    {
      Node value = group.GetChild(i).FindChild(SliderValueName, true, false);
      if (value is SliderValueField field)
      {
        field.ShowMixed();
        return;
      }
      if (value is Label label)
      {
        label.Text = Loc.T("Mixed");
        return;
      }
    }
    }

    private static bool AnyGroupHasRows(List<(string Title, VBoxContainer Group)> groups, int rows)
    {
    // Counts each group's direct children, whatever they are. An empty list returns false.
    foreach ((_, VBoxContainer group) in groups)
      if (group.GetChildCount() >= rows)
        return true;
    return false;
    }

    /// <summary>A compound counts as one part.</summary>
    private int SelectedPartKinds()
    {
    HashSet<string> kinds = new();
    foreach (string id in _selectedInstanceIds)
    {
      GridPart? part = FindByInstanceId(id);
      if (part == null)
        continue;
      // Pieces of a compound collapse onto the root's catalog id. If the root cannot be found, the
      // piece's own id is used instead. For example, two pieces of one compound plus a tank give
      // 2.
      GridPart root = part.CompoundRootId is string compoundRootId
        ? FindByInstanceId(compoundRootId) ?? part
        : part;
      kinds.Add(root.CatalogId);
    }
    return kinds.Count;
    }

    private static VBoxContainer NewPartSettingsPage()
    {
    VBoxContainer page = new() {
      SizeFlagsHorizontal = SizeFlags.ExpandFill,
    };
    // Spacing is 8 on mobile and 10 elsewhere before scaling. It is rounded because theme
    // constants are integers.
    page.AddThemeConstantOverride("separation", Mathf.RoundToInt(AppTheme.S(AppTheme.IsMobile ? 8f : 10f)));
    return page;
    }

    /// <summary>
    /// The three spacers differ only in height: 8, 4 and 12 before scaling. Ignoring the mouse lets
    /// clicks and scrolling pass through to the panel.
    /// </summary>
    private static Control PartSettingsGroupGap() => new() {
      CustomMinimumSize = new Vector2(0f, AppTheme.S(8f)),
      MouseFilter = MouseFilterEnum.Ignore,
    };

    private static Control PartSettingsCaptionGap() => new() {
      CustomMinimumSize = new Vector2(0f, AppTheme.S(4f)),
      MouseFilter = MouseFilterEnum.Ignore,
    };

    private static Control PartSettingsBlockGap() => new() {
      CustomMinimumSize = new Vector2(0f, AppTheme.S(12f)),
      MouseFilter = MouseFilterEnum.Ignore,
    };

    /// <summary>
    /// Puts pairs of short toggle buttons side by side. Each pair gets its own row, so a stack
    /// of otherwise full-width toggles reads as a two-column panel instead of a long list.
    /// </summary>
    private static void PairShortToggles(Node node)
    {
    for (int i = 0; i < node.GetChildCount(); i++)
    {
      Node child = node.GetChild(i);
      // Pairing needs a VBoxContainer parent and two adjacent UiToggles whose texts are each at
      // most 16 characters.
      if (node is VBoxContainer column && i + 1 < node.GetChildCount()
        && child is UiToggle a && node.GetChild(i + 1) is UiToggle b
        && a.Text.Length <= 16 && b.Text.Length <= 16)
      {
        HBoxContainer pair = new() {
          SizeFlagsHorizontal = SizeFlags.ExpandFill,
          Name = "TogglePair",
        };
        pair.AddThemeConstantOverride("separation", Mathf.RoundToInt(AppTheme.S(12f)));
        column.AddChild(pair);
        // The pair is added at the end and then moved to index i, which pushes a and b to i+1 and
        // i+2. After both are removed, the pair sits at i and the next iteration reaches what was
        // originally at i+2.
        column.MoveChild(pair, i);
        foreach (UiToggle toggle in new[] { a, b })
        {
          column.RemoveChild(toggle);
          toggle.BoxLeading = true;
          toggle.SizeFlagsHorizontal = SizeFlags.ExpandFill;
          toggle.SizeFlagsStretchRatio = 1f; // equal halves, not width-to-text
          pair.AddChild(toggle);
        }
        continue; // both consumed — do not descend into them
      }
      // Unpaired children and nested containers are searched recursively, so toggles in
      // sub-columns are paired too.
      PairShortToggles(child);
    }
    }

    /// <summary>Puts a slider's number beside its changing caption, keeping both readable.</summary>
    private static void InlineSliderRows(Node node)
    {
    for (int i = 0; i < node.GetChildCount(); i++)
    {
      Node child = node.GetChild(i);
      // This matches a slider that directly follows a two-child row holding a caption Label and a
      // control named SliderValueName.
      if (child is ScrollFriendlySlider slider && i > 0 &&
        node.GetChild(i - 1) is HBoxContainer row && row.GetChildCount() == 2 &&
        row.GetChild(0) is Label caption && row.GetChild(1) is Control value &&
        value.Name == SliderValueName)
      {
        node.RemoveChild(slider);
        row.AddChild(slider);
        // Index 1 places the slider between caption and value, giving caption | slider | value on
        // one line.
        row.MoveChild(slider, 1);
        row.AddThemeConstantOverride("separation", Mathf.RoundToInt(AppTheme.S(8f)));
        caption.SizeFlagsHorizontal = SizeFlags.Fill;
        // A fixed caption width with word wrapping makes long captions wrap instead of being
        // trimmed, so every row's slider starts at the same x.
        caption.CustomMinimumSize = new Vector2(AppTheme.S(SliderCaptionWidth), 0f);
        caption.TextOverrunBehavior = TextServer.OverrunBehavior.NoTrimming;
        caption.AutowrapMode = TextServer.AutowrapMode.WordSmart;
        caption.VerticalAlignment = VerticalAlignment.Center;
        caption.AddThemeFontSizeOverride("font_size", AppTheme.FontSize(13));
        slider.SizeFlagsHorizontal = SizeFlags.ExpandFill;
        slider.SizeFlagsVertical = SizeFlags.ShrinkCenter;
        // The value gets a minimum width of 64 scaled units, and any larger existing minimum is
        // kept.
        value.CustomMinimumSize = new Vector2(
          Mathf.Max(AppTheme.S(64f), value.CustomMinimumSize.X), value.CustomMinimumSize.Y);
        value.SizeFlagsHorizontal = SizeFlags.Fill;
        if (value is Label metric)
        {
          metric.HorizontalAlignment = HorizontalAlignment.Right;
          metric.VerticalAlignment = VerticalAlignment.Center;
        }
        // The slider's removal shifted the next child into index i, so undoing the increment
        // revisits that index. The row now has three children and cannot match again.
        i--;
        continue;
      }
      InlineSliderRows(child);
    }
    }

    /// <summary>
    /// Unlisted targets, including the four appearance targets, fall back to the SETTINGS title.
    /// </summary>
    private static string SetupGroupTitle(PartSettingTarget target)
    {
    return target switch
    {
      PartSettingTarget.TankFill or PartSettingTarget.TankPropellant or PartSettingTarget.FuelCellFuel => Loc.Mark("FUEL"),
      PartSettingTarget.BatteryFill => Loc.Mark("BATTERY"),
      PartSettingTarget.EngineStartEnabled or PartSettingTarget.EngineClusterCount or
        PartSettingTarget.EngineGimbal or PartSettingTarget.EngineGimbalCentre
        => Loc.Mark("ENGINE"),
      PartSettingTarget.ParachuteCanopyCount or PartSettingTarget.ParachuteAutoFullDeploy => Loc.Mark("PARACHUTE"),
      PartSettingTarget.CrewCount => Loc.Mark("CREW"),
      PartSettingTarget.BombYield or PartSettingTarget.BombImpactToggle => Loc.Mark("BOMB"),
      PartSettingTarget.SeparationImpulse => Loc.Mark("DECOUPLER"),
      PartSettingTarget.WheelStartEnabled or PartSettingTarget.WheelSuspensionScale or PartSettingTarget.WheelTorqueScale or
        PartSettingTarget.WheelHubMount
        => Loc.Mark("WHEEL"),
      PartSettingTarget.StartDeployed => Loc.Mark("DEPLOYMENT"),
      PartSettingTarget.CabinLights or PartSettingTarget.BeaconMode or PartSettingTarget.BeaconPeriod
        => Loc.Mark("LIGHTS"),
      PartSettingTarget.WeaponDamage or PartSettingTarget.WeaponColor => Loc.Mark("WEAPON"),
      PartSettingTarget.BallastMass => Loc.Mark("BALLAST"),
      PartSettingTarget.BalloonGas or PartSettingTarget.BalloonFill => Loc.Mark("BALLOON"),
      PartSettingTarget.GeneratorStartOn => Loc.Mark("POWER"),
      PartSettingTarget.Spares or PartSettingTarget.CargoBay => Loc.Mark("STORAGE"),
      PartSettingTarget.ControlSurfaceStartEnabled => Loc.Mark("CONTROL SURFACE"),
      PartSettingTarget.HalfFairing or PartSettingTarget.FairingKeptFaces or PartSettingTarget.FairingWeldContents
        => Loc.Mark("SHELL"),
      PartSettingTarget.FairingStayTogether or PartSettingTarget.FairingSeparationForce
        => Loc.Mark("JETTISON"),
      _ => Loc.Mark("SETTINGS"),
    };
    }

    private static VBoxContainer AddDockSection(VBoxContainer root, string title, string name)
    {
    VBoxContainer page = NewPartSettingsPage();
    page.Name = name;
    // The gap goes only before sections after the first, so the dock never starts with empty
    // space.
    if (root.GetChildCount() > 0)
      root.AddChild(PartSettingsGroupGap());
    page.AddChild(UiKit.SectionLabel(title));
    root.AddChild(page);
    return page;
    }

    private static bool IsAppearanceTarget(PartSettingTarget target)
    {
    // These are the appearance targets.
    return target is PartSettingTarget.BaseStyle
    or PartSettingTarget.TextureSkin
    or PartSettingTarget.MarkingStyle
    or PartSettingTarget.SurfaceStyle;
    }
}
