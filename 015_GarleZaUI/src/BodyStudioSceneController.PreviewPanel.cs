using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using GarleZa.Core.Bodies;
using GarleZa.Core.Galaxy;
using GarleZa.Core.Maths;
using GarleZa.Engine;
using GarleZa.Persistence;
using CelestialBody = GarleZa.Core.Bodies.CelestialBody;

namespace GarleZa.UI;

/// <summary>
/// Drives the body studio scene: a column of edit tabs beside a live preview.
/// </summary>
internal sealed partial class BodyStudioSceneController
{
  private static string WarpLabel(double warp)
  {
    // One decimal at most, so 2_500_000 reads "2.5M×", 1_500 reads "1.5k×" and anything under 1000
    // shows unscaled, for example "0.5×".
    string factor = warp >= 1e9 ? $"{warp / 1e9:0.#}B×"
      : warp >= 1e6 ? $"{warp / 1e6:0.#}M×"
      : warp >= 1e3 ? $"{warp / 1e3:0.#}k×" : $"{warp:0.#}×";
    return factor;
  }

  private Control BuildPreviewPanel()
  {
    // A fresh panel starts with no signature, so the next comparison against it cannot match.
    _lastPreviewSignature = null;
    var col = new VBoxContainer { SizeFlagsHorizontal = Control.SizeFlags.ExpandFill, SizeFlagsVertical = Control.SizeFlags.ExpandFill };
    col.AddThemeConstantOverride("separation", Mathf.RoundToInt(AppTheme.S(8f)));

    _previewCaption = UiKit.MonoLabel("", 11, AppTheme.TitleText);
    _previewCaption.AddThemeFontOverride("font", AppTheme.HeadingFont);
    _previewCaption.ClipText = true;
    _previewCaption.TextOverrunBehavior = TextServer.OverrunBehavior.TrimEllipsis;
    _previewCaption.VerticalAlignment = VerticalAlignment.Center;
    _previewCaption.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
    _previewCaption.MouseFilter = Control.MouseFilterEnum.Pass;
    _previewCaption.TooltipText = Loc.T("Drawn by the same renderer as flight");
    // One strip, pinned above the frame so the caption reads as a header. Warp and the
    // overlay toggles sit at the far side of the strip.
    var strip = new HBoxContainer { Name = "PreviewToolbar", SizeFlagsHorizontal = Control.SizeFlags.ExpandFill };
    strip.AddThemeConstantOverride("separation", Mathf.RoundToInt(AppTheme.S(8f)));
    strip.AddChild(_previewCaption);
    var tools = new HBoxContainer { Name = "PreviewTools", SizeFlagsHorizontal = Control.SizeFlags.ShrinkEnd };
    tools.AddThemeConstantOverride("separation", 0);
    tools.AddChild(BuildColliderToggle());
    tools.AddChild(BuildAtmosphereTopToggle());
    tools.AddChild(BuildDayNightToggle());
    tools.AddChild(BuildPreviewWarpControl());
    strip.AddChild(tools);
    col.AddChild(strip);

    var frame = new PanelContainer { SizeFlagsHorizontal = Control.SizeFlags.ExpandFill, SizeFlagsVertical = Control.SizeFlags.ExpandFill };
    UiThemeBinding.AddUiStyleboxOverride(frame, "panel", UiKit.RoundBox(AppTheme.Canvas, AppTheme.EdgeColor(0.1f, 0.14f), 1, 0f, 0f, null, 0f, 2f));
    col.Resized += ApplyPreviewFrameMinHeight;
    _previewFrameBox = frame;
    col.AddChild(frame);

    var root = _host.GetViewport();
    // 640×480 is only the starting size. SyncPreviewViewportSize resizes the viewport whenever the
    // texture resizes.
    var viewport = new SubViewport { Size = new Vector2I(640, 480), TransparentBg = false, RenderTargetUpdateMode = SubViewport.UpdateMode.Always };
    // The preview copies the root viewport's antialiasing, so it matches flight. With no root
    // viewport both fall back to disabled.
    viewport.Msaa2D = root?.Msaa2D ?? Viewport.Msaa.Disabled;
    viewport.ScreenSpaceAA = root?.ScreenSpaceAA ?? Viewport.ScreenSpaceAAEnum.Disabled;
    frame.AddChild(viewport);
    _previewViewport = viewport;
    var texture = new TextureRect
    {
      Texture = viewport.GetTexture(),
      ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize,
      StretchMode = TextureRect.StretchModeEnum.Scale,
      TextureFilter = CanvasItem.TextureFilterEnum.Linear,
      TooltipText = Loc.T("Drag to pan · scroll or pinch to zoom"),
      SizeFlagsHorizontal = Control.SizeFlags.ExpandFill,
      SizeFlagsVertical = Control.SizeFlags.ExpandFill
    };
    texture.GuiInput += HandlePreviewGuiInput;
    texture.Resized += SyncPreviewViewportSize;
    // A drag pans the preview camera, so the frame scrolling under the pointer would fight it.
    texture.AddToGroup("drag_scroll_opt_out");
    frame.AddChild(texture);
    _previewContainer = texture;
    AttachOreOverlay(texture);
    AttachPlumeOverlay(texture);
    // Modes sit with the preview, not above the inspector: this is how you look at it.
    var modeBar = BuildPreviewModes();
    col.AddChild(modeBar);
    // The mode bar is added after the frame but moved to sit directly under the toolbar. The card
    // end added later still lands at the bottom.
    col.MoveChild(modeBar, strip.GetIndex() + 1);
    // A stacked board reads as separate regions, so the preview stops at a card edge
    // instead of running into the inspector below it.
    if (UsesStackedWorkspace())
    {
      var cardEnd = new MarginContainer { Name = "PreviewCardEnd", SizeFlagsHorizontal = Control.SizeFlags.ExpandFill };
      cardEnd.AddThemeConstantOverride("margin_top", Mathf.RoundToInt(AppTheme.S(4f)));
      cardEnd.AddThemeConstantOverride("margin_bottom", Mathf.RoundToInt(AppTheme.S(8f)));
      cardEnd.AddChild(UiKit.DimRule());
      col.AddChild(cardEnd);
    }
    return col;
  }

  private Control BuildPreviewModes()
  {
    bool surfaceless = EditingSurfaceless();
    // A surfaceless body offers only the last mode tab. If the current mode is not among those
    // shown, selected stays -1 and no tab is highlighted.
    var modes = surfaceless
      ? PreviewModeTabs[^1..]
      : PreviewModeTabs;
    string[] labels = new string[modes.Length];
    int selected = -1;
    for (int i = 0; i < modes.Length; i++)
    {
      labels[i] = Loc.T(modes[i].Label);
      if (modes[i].Mode == _previewMode) selected = i;
    }

    var row = UiKit.TabRow(labels, selected, index =>
    {
      var tab = modes[index];
      SetPreviewMode(tab.Mode, tab.ZoomMultiplier);
    });
    row.Name = "PreviewModes";
    return row;
  }

  /// <summary>Traces the collider polygon onto the preview; off by default.</summary>
  private Button BuildColliderToggle()
  {
    // A surfaceless body has no collider, so the toggle is disabled rather than a blank trace.
    bool available = !EditingSurfaceless();
    var button = Tool(LucideIcons.CircleDashed,
      available ? Loc.T("Collider outline: trace the surface a craft actually lands on") : Loc.T("This body has no surface to trace."), () =>
      {
        _showColliderOutline = !_showColliderOutline;
        if (_previewOutline != null)
        {
          _previewOutline.Visible = _showColliderOutline;
          _previewOutline.QueueRedraw();
        }
      });
    button.Name = "ColliderToggle";
    button.ToggleMode = true;
    button.SetPressedNoSignal(_showColliderOutline);
    // The button is still built and shown when unavailable. Only its input is disabled, and its
    // tooltip explains why.
    button.Disabled = !available;
    return button;
  }

  /// <summary>Traces the computed atmosphere top onto the preview; off by default.</summary>
  private Button BuildAtmosphereTopToggle()
  {
    bool available = !EditingSurfaceless();
    var button = Tool(LucideIcons.Circle,
      available ? Loc.T("Atmosphere top: trace where the air ends") : Loc.T("This body has no atmosphere to trace."), () =>
      {
        _showAtmosphereTop = !_showAtmosphereTop;
        if (_previewAtmosphereTop != null)
        {
          _previewAtmosphereTop.Visible = _showAtmosphereTop;
          _previewAtmosphereTop.QueueRedraw();
        }
      });
    button.Name = "AtmosphereTopToggle";
    button.ToggleMode = true;
    button.SetPressedNoSignal(_showAtmosphereTop);
    button.Disabled = !available;
    return button;
  }

  /// <summary>
  /// Flips the preview between lit-from-its-star and evenly lit. The choice is stored
  /// only when it differs from the tab's automatic reading.
  /// </summary>
  private Button BuildDayNightToggle()
  {
    var button = Tool(LucideIcons.Contrast, Loc.T("Day and night: light the preview from its star"), () =>
    {
      var settings = FrontendHost.Current?.Settings ?? _fallbackSettings;
      // The new reading is the opposite of the lighting currently shown, not of the stored
      // setting, which may be null.
      bool reading = !PlanetLighting.Enabled;
      // Null means the toggle follows AutomaticDayNight. An explicit value is stored only when the
      // new reading differs from it, so a click back to the automatic reading clears the override.
      settings.BodyStudioDayNight = reading == AutomaticDayNight() ? null : reading;
      FrontendHost.Current?.SaveSettings();
      ApplyPreviewDayNight();
    });
    button.Name = "DayNightToggle";
    button.ToggleMode = true;
    _dayNightToggle = button;
    // This runs after the field is set, so the new button's pressed state matches the current
    // lighting from the start.
    ApplyPreviewDayNight();
    return button;
  }

  /// <summary>
  /// The reading each tab opens on: lit from the star on the LOOK tab, otherwise the
  /// player's day-night lighting setting.
  /// </summary>
  private bool AutomaticDayNight() => _tab == 8 || (FrontendHost.Current?.Settings ?? _fallbackSettings).DayNightLighting;

  /// <summary>
  /// Hangs the flight renderer's planet lighting off the studio settings: the stored
  /// override when there is one, the tab's automatic reading otherwise.
  /// </summary>
  private void ApplyPreviewDayNight()
  {
    bool? reading = (FrontendHost.Current?.Settings ?? _fallbackSettings).BodyStudioDayNight;
    PlanetLighting.StudioPreview = reading ?? AutomaticDayNight();
    // The field can outlive the button it points to once the panel is freed, so a freed instance
    // is skipped.
    if (_dayNightToggle != null && GodotObject.IsInstanceValid(_dayNightToggle))
      _dayNightToggle.SetPressedNoSignal(PlanetLighting.Enabled);
  }

  /// <summary>
  /// The preview body's id together with its parent and any binary partners.
  /// </summary>
  private static HashSet<string> PreviewMapBodyIds(CelestialBody body)
  {
    // Ordinal comparison keeps ids case-sensitive. A partner that is also the primary or secondary
    // collapses into one entry.
    var ids = new HashSet<string>(StringComparer.Ordinal) { body.Id };
    if (body.Parent != null) ids.Add(body.Parent.Id);
    if (body.BinaryPrimary is { } primary) ids.Add(primary.Id);
    if (body.BinarySecondary is { } secondary) ids.Add(secondary.Id);
    if (body.BinaryPartner is { } partner) ids.Add(partner.Id);
    return ids;
  }

  private void SelectTab(int index)
  {
    // An out-of-range index is clamped first. A tab that is unavailable for this body then falls
    // back to tab 0.
    _tab = Math.Clamp(index, 0, TabNames.Length - 1);
    if (!TabAvailable(_tab)) _tab = 0;
    ApplySectionButton();
    RefreshHeaderHistoryButtons();
    ConfigurePreviewForTab();
    RebuildWorkspace();
    // On the plumes tab with no viewport, clearing the preview body makes RebuildPreview start
    // from scratch.
    if (OnPlumesTab && _previewViewport == null)
    {
      _previewBody = null;
      RebuildPreview();
    }
  }

  private void ConfigurePreviewForTab()
  {
    // A surfaceless body ignores the tab and always opens the system view with pan reset and
    // interaction ended.
    if (EditingSurfaceless())
    {
      _previewZoom = 2e-5;
      _previewZoomAuto = false;
      _previewMode = PreviewMode.System;
      _previewFrameAuto = false;
      _previewPanOffset = Vec2D.Zero;
      EndPreviewInteraction();
      return;
    }
    if (_tab == 2)
    {
      _previewZoom = 0.04;
      _previewZoomAuto = true;
      _previewMode = PreviewMode.Weather;
    }
    else if (_tab is 3 or 4 or 6 or 7)
    {
      _previewZoom = _tab == 6 ? 0.002 : 2e-5;
      _previewZoomAuto = false;
      _previewMode = _tab == 6 ? PreviewMode.LowOrbit : PreviewMode.System;
    }
    else if (_tab is >= 8 and <= 10)
    {
      _previewZoom = 0.002;
      _previewZoomAuto = false;
      _previewMode = PreviewMode.LowOrbit;
    }
    else
    {
      _previewZoom = PreviewSurfaceZoom;
      _previewZoomAuto = false;
      _previewMode = PreviewMode.Surface;
    }
    if (_previewMode is PreviewMode.Surface or PreviewMode.Weather && EditingLightSource())
    {
      _previewZoom = PreviewModeTabs.First(tab => tab.Mode == PreviewMode.LowOrbit).ZoomMultiplier;
      _previewZoomAuto = false;
      _previewMode = PreviewMode.LowOrbit;
    }
    // Only low orbit auto-frames. Pan is reset on every tab change so an old offset never carries
    // over.
    _previewFrameAuto = _previewMode == PreviewMode.LowOrbit;
    _previewPanOffset = Vec2D.Zero;
    EndPreviewInteraction();
  }

  private void RebuildForm()
  {
    if (_form == null) return;
    // SelectTab takes over the rebuild here, so this pass stops rather than building the form a
    // second time.
    if (!TabAvailable(_tab))
    {
      SelectTab(0);
      return;
    }
    // References into the previous tab's controls are dropped before those controls are freed, so
    // later updates never reach them.
    _unitRows.Clear();
    _waterMapSection = null;
    _orbitShapeReadouts.Clear();
    _orbitZoneHint = null;
    _atmosphereSummary = null;
    _compactAtmosphereSummary = null;
    _effectHints.Clear();
    _environmentGraph = null;
    _environmentReadout = null;
    _buoyancyAdvanced = null;
    _buoyancyAdvancedStatus = "";
    ClearChildren(_form);
    // The stacked board's header already names the section, so a second label
    // under it is the same word twice.
    if (!UsesStackedWorkspace())
      _form.AddChild(
        UiKit.HeadingLabel(Loc.T(TabLabels[_tab]), 18, AppTheme.TextPrimary));
    // The provenance legend only appears on tabs 0 to 4, and only when a base definition exists to
    // compare against.
    if (_model.HasBaseDefinition && _tab <= 4)
      AddFieldProvenanceLegend(_form);
    // The automatic reading depends on _tab, so the lighting is applied again every time a tab is
    // built.
    ApplyPreviewDayNight();
    switch (_tab)
    {
      case 0: BuildOverview(_form); break;
      case 1: BuildSurface(_form); break;
      case 2: BuildAtmosphere(_form); break;
      case 3: BuildOrbit(_form); break;
      case 4: BuildSystem(_form); break;
      case 5: BuildStructures(_form); break;
      case 6: BuildLandmarks(_form); break;
      case 7: BuildAsteroids(_form); break;
      case 8: BuildLook(_form); break;
      case 9: BuildPlumes(_form); break;
      case 10: BuildResources(_form); break;
      // Every index past 10 falls through to validation.
      default: BuildValidation(_form); break;
    }
    _form.AddChild(UiKit.Spacer(24f));
  }

  /// <summary>
  /// Registry-only body.json fields for the selected role. Black holes get their
  /// parent and an explainer; barycenters get their draw size, gravity and binary
  /// pair; light emitters get their SOI and an output note; other bodies get
  /// luminosity and SOI radius.
  /// </summary>
  private void BuildOverview(VBoxContainer col)
  {

    AddField(col, "name", Loc.T("Name"), BodyFieldKind.Text);
    if (EditingBlackHole())
    {
      AddRegistryField(col, "parentId");
      AddRegistryFields(col, "BLACK HOLE");
      col.AddChild(UiKit.BodyLabel(Loc.T("A black hole has no surface. Its event horizon, the radius nothing comes back from, grows with the mass: about 3 km per Sun. Small black holes stretch craft apart with their tides long before the horizon; supermassive ones swallow them whole. Accretion only sets how brightly its disk glows."), 12, AppTheme.TextSecondary));
    }
    else if (EditingBarycenter())
    {
      AddRegistryFields(col, "BASICS", "parentId", "radius", "surfaceGravity", "luminosity");
      AddBinaryPairSummary(col);
    }
    else if (EditingLightSource())
    {
      AddRegistryFields(col, "BASICS", "parentId", "soiRadiusKm");
      col.AddChild(UiKit.BodyLabel(Loc.T("Luminosity sets how much power solar panels get from this star, and with the radius, how hot it burns. At 1 AU a star of luminosity 1 gives panels their rated output; both fall with the square of distance. Blank means 1 for the system's central star and 0 for any other."), 12, AppTheme.TextSecondary));
    }
    else
    {
      AddRegistryFields(col, "BASICS", "parentId", "luminosity", "soiRadiusKm");
    }
    // Only bodies that own a sphere carry a SOI. A barycenter does not -- its binary
    // pair names what is inside it -- and neither does a body with no parent to
    // cut against.
    if (!EditingBarycenter() && !string.IsNullOrWhiteSpace(_model.DisplayValue("parentId")))
    {
      AddRegistryField(col, "soiRadiusKm");
      col.AddChild(UiKit.BodyLabel(Loc.T("How far this body's own gravity takes over from its parent's. Crafts inside the sphere orbit this body, outside it they orbit the parent. Blank follows the body's mass and orbit. It is never wider than the parent's own sphere, and never tighter than the body's highest ground."), 12, AppTheme.TextSecondary));
    }
    // A parentless body edited on its own sets how far its star system reaches.
    if (!EditsStarSystem && string.IsNullOrWhiteSpace(_model.DisplayValue("parentId")))
    {
      AddRegistryField(col, "stellarSoiLightYears");
      col.AddChild(UiKit.BodyLabel(Loc.T("How far this star system reaches. Inside the sphere a craft flies among the system's own bodies; past its edge it is between the stars. Blank follows the star's mass: 0.3 light-years for one Sun, growing with heavier stars up to 1. Set it here for a wider or tighter system, up to 10 light-years. It is cut where it would reach another star's sphere, so the widest ones need an empty galaxy."), 12, AppTheme.TextSecondary));
      if (GalaxyOverlay.Current.SphereNoteFor("sol") is { } note)
        col.AddChild(UiKit.BodyLabel(note, 12, AppTheme.TextSecondary));
    }
    AddProvenanceSummary(col);
  }

  /// <summary>
  /// The barycenter's pair and the two it speaks for: the separation, the period and
  /// the mass split, computed from the pair as typed.
  /// </summary>
  private void AddBinaryPairSummary(VBoxContainer col)
  {
    col = BeginSection(col, Loc.T("BINARY PAIR"));
    var members = PendingBinaryMemberIds();
    if (members.Count < 2)
    {
      col.AddChild(UiKit.BodyLabel(Loc.T("This body is a pair's barycenter: a point with no surface that its two members orbit. Pick both members on the ORBIT tab."), 12, AppTheme.TextSecondary));
      return;
    }
    var bodies = CurrentComparisonBodies();
    // Either lookup can come back null when a picked id is absent from the composed bodies, which
    // the check below reports.
    BodyDef first = FindBody(members[0], bodies), second = FindBody(members[1], bodies);
    if (first is null || second is null)
    {
      col.AddChild(UiKit.BodyLabel(Loc.T("One of the picked members is missing from the composed catalog. Check VALIDATION."), 12, AppTheme.DangerBright));
      return;
    }
    col.AddChild(UiKit.BodyLabel(Loc.F("{0} and {1} orbit this point. It has no surface: radius and surface gravity are ignored, and its pull is both members combined.", first.Name, second.Name), 12, AppTheme.TextSecondary));
    // AuthoredMu is each member's gravitational parameter. Each member circles the barycenter at
    // the semi-major axis times the other member's share of the total. For example, with mu1 = 3,
    // mu2 = 1 and sma = 4e9, the first member sits at 1 Gm and the second at 3 Gm.
    double mu1 = first.AuthoredMu, mu2 = second.AuthoredMu, mu = mu1 + mu2;
    var rows = new List<(string Label, string Value)>();
    // Both ends must parse and be positive, otherwise there are no separation or period rows. The
    // mass split below still shows whenever mu is positive.
    if (BodyNumberText.TryParse(_model.DisplayValue("binary.periapsis"), out double peri) && BodyNumberText.TryParse(_model.DisplayValue("binary.apoapsis"), out double apo) && peri > 0 && apo > 0)
    {
      // Ends closer than one part in 1e9 of periapsis count as a circular orbit and show a single
      // distance. Math.Abs lets an apoapsis typed below the periapsis still show as a range.
      string separation = Math.Abs(apo - peri) < peri * 1e-9
        ? FormatSeparation(peri)
        : Loc.F("{0} to {1}", FormatSeparation(peri), FormatSeparation(apo));
      rows.Add((Loc.T("Separation"), separation));
      // A zero total mu would divide by zero in the period and the barycentric distances, so those
      // rows are skipped.
      if (mu > 0)
      {
        double sma = (peri + apo) * 0.5;
        // Kepler's third law, T = 2π·sqrt(a³/μ), uses the summed mu of both members. Metres in
        // give seconds out only if mu uses matching units.
        rows.Add((Loc.T("One turn"), FlightLogDialog.FormatElapsed(Math.PI * 2.0 * Math.Sqrt(sma * sma * sma / mu))));
        rows.Add((Loc.F("{0} circles at", first.Name), FormatSeparation(sma * mu2 / mu)));
        rows.Add((Loc.F("{0} circles at", second.Name), FormatSeparation(sma * mu1 / mu)));
      }
    }
    // With mu1 = 3 and mu2 = 1 this reads 75% for the first member and 25% for the second.
    if (mu > 0) rows.Add((Loc.T("Mass split"), Loc.F("{0:0.#}% {1} · {2:0.#}% {3}", mu1 / mu * PercentScale, first.Name, mu2 / mu * PercentScale, second.Name)));
    foreach (var (label, value) in rows)
    {
      var row = new HBoxContainer { SizeFlagsHorizontal = Control.SizeFlags.ExpandFill };
      var key = UiKit.SansLabel(label, 12, AppTheme.TextSecondary);
      key.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
      row.AddChild(key);
      row.AddChild(UiKit.MonoLabel(value, 12, AppTheme.TextPrimary));
      col.AddChild(row);
    }
  }

  /// <summary>Metres as a length in gigametres, megametres or kilometres.</summary>
  private static string FormatSeparation(double metres) =>
    metres >= 1e9 ? $"{metres / 1e9:0.###} Gm"
    : metres >= 1e6 ? $"{metres / 1e6:0.###} Mm"
    : $"{metres / 1e3:0.###} km";
}
