using System;
using System.Collections.Generic;
using Godot;
using GarleZa.Core.Galaxy;
using GarleZa.Core.Sim;
using GarleZa.Core.Sim.Readout;
using GarleZa.UI.Hud;

namespace GarleZa.UI;

public partial class TelemetryPanel : VBoxContainer
{
  // FIELDS

  private readonly List<Row> _rows = new();
  private readonly ReadoutSampler _sampler = new();

  private PanelContainer _plate;
  private VBoxContainer _rowBox;
  private ReadoutLayout _builtLayout;
  private FlightSituation _builtSituation;
  private bool _builtTouchHud;
  private bool _built;
  // -1 = not yet built this pass
  private int _builtRevision = -1;
  private bool _plateVisible = true;

  private GuardedLabel _oxygenLabel;
  private HudConditionBar _oxygenBar;
  private MarginContainer _oxygenBarHost;
  private bool _oxygenShown;
  private double _clock;
  // Long.MinValue = the value not yet shown, so the first frame always lays out
  private long _oxygenKey = long.MinValue;

  private const int DesktopRowFontToken = 14;
  private const int TouchRowFontToken = 12;
  private const float OxygenBarWidth = 104f;
  private const float OxygenBarHeight = 5f;

  private static readonly StringName FontName = "font";
  private static readonly StringName FontSizeName = "font_size";
  private static readonly StringName OutlineSizeName = "outline_size";
  private static readonly StringName ShadowOffsetName = "shadow_offset_y";
  private static readonly StringName PanelName = "panel";
  private static readonly StringName SeparationName = "separation";
  private static readonly ReadoutLayout FallbackLayout = new ReadoutLayout();

  // =====================================================================
  // Deck style — readouts drawn in a deck panel grid instead of the plain
  // plate.
  // =====================================================================

  public bool DeckStyle { get; set; }
  private DeckPanel _deckPlate;
  private DeckReadoutGrid _deckGrid;
  // -1 until the deck grid has its oxygen row
  private int _deckOxygenRow = -1;
  // long.MinValue = nothing shown yet, so the first reading always lays out
  private long _deckOxygenKey = long.MinValue;
  private bool _deckPlateShown = true;
  // Deposit readout, shown as an extra deck row; hidden while previewing.
  public DepositReadout Deposits { get; set; }
  private int _deckDepositRow = -1;
  // The grid is only re-handed a reading when its version moves — not every
  // frame.
  private int _deckDepositVersion = -1;

  public WorldState World;
  public ReadoutSample? PreviewSample;
  public ReadoutLayout Layout;

  // COMPASS

  private CenterContainer _compassHost;
  private int _compassIndex;

  public Control CompassHost => _compassHost;

  // Slow-changing rows are worth a read a few times a second, not sixty.
  private const int SlowRowRefreshFrames = 6;

  // PROCESS

  private FlightSituationLatch _latch;
  private Vessel _latchVessel;

  public override void _Ready()
  {
    AddToGroup("responsive_ui");
    // Reading-only — it must never eat a click meant for the play field.
    MouseFilter = MouseFilterEnum.Ignore;

    // O₂ is a critical-state row: shown only while an astronaut is outside
    // breathable air. It keeps the mono face.
    Label oxLabel = UiKit.MonoLabel("", DesktopRowFontToken, AppTheme.TextOnArtwork);
    oxLabel.Visible = false;
    AddChild(oxLabel);
    _oxygenLabel = new GuardedLabel(oxLabel);

    _oxygenBar = new HudConditionBar
    {
      WarnFraction = 0.2f,
      CriticalFraction = 0.05f,
      MouseFilter = MouseFilterEnum.Ignore,
    };
    // ShrinkBegin keeps the bar at its own width rather than the column's.
    _oxygenBarHost = new MarginContainer
    {
      MouseFilter = MouseFilterEnum.Ignore,
      SizeFlagsHorizontal = SizeFlags.ShrinkBegin,
      Visible = false,
    };
    _oxygenBarHost.AddChild(_oxygenBar);
    AddChild(_oxygenBarHost);

    _plate = new PanelContainer
    {
      MouseFilter = MouseFilterEnum.Ignore,
      SizeFlagsHorizontal = SizeFlags.ShrinkBegin,
    };
    _rowBox = new VBoxContainer
    {
      MouseFilter = MouseFilterEnum.Ignore,
    };
    _plate.AddChild(_rowBox);
    AddChild(_plate);
    // DeckStyle is read only here, so it must be set before the panel enters the tree. Setting it
    // later builds no deck.
    if (DeckStyle)
      BuildDeck();
  }

  private ReadoutLayout ActiveLayout => Layout ?? FrontendHost.Current?.Settings.Readout ?? FallbackLayout;

  public void AttachCompass(Control compass)
  {
    // Fills the column at first. PlaceCompass later switches it to ShrinkBegin.
    _compassHost = new CenterContainer { MouseFilter = MouseFilterEnum.Ignore, SizeFlagsHorizontal = SizeFlags.ExpandFill };
    _compassHost.AddChild(compass);
    AddChild(_compassHost);
    _compassIndex = _compassHost.GetIndex();

    // In beside mode, hold the widest width the column has shown so it never
    // narrows as the readings change.
    MinimumSizeChanged += HoldReadoutWidth;
  }

  private bool _compassBeside;
  public bool CompassBeside => _compassBeside;

  public void PlaceCompass(BoxContainer row, bool beside)
  {
    if (_compassHost == null)
      return;
    _compassBeside = beside;
    if (beside)
    {
      if (_compassHost.GetParent() != row)
        _compassHost.Reparent(row, false);
      // GetIndex is this panel's position within its own parent. The compass lands directly after
      // the panel when row is that parent.
      row.MoveChild(_compassHost, GetIndex() + 1);
    }
    else
    {
      if (_compassHost.GetParent() != this)
        _compassHost.Reparent(this, false);
      // Back in the column, at the index it was attached at.
      MoveChild(_compassHost, Mathf.Min(_compassIndex, GetChildCount() - 1));
    }
    _compassHost.SizeFlagsHorizontal = SizeFlags.ShrinkBegin;
    _compassHost.SizeFlagsVertical = beside ? SizeFlags.ShrinkBegin : SizeFlags.Fill;
    SizeFlagsHorizontal = beside ? SizeFlags.Fill : SizeFlags.ExpandFill;
    // Release the held width and measure again for the new placement.
    CustomMinimumSize = Vector2.Zero;
    HoldReadoutWidth();
  }

  private void HoldReadoutWidth()
  {
    if (!_compassBeside)
      return;
    // Rounded up to a whole pixel so the held width never falls short of the measured width.
    float w = Mathf.Ceil(GetMinimumSize().X);
    // The width only grows. A shorter reading never shrinks the column.
    if (w > CustomMinimumSize.X)
      CustomMinimumSize = new Vector2(w, 0);
  }

  // Whatever else shares the reading column — the heat plate.
  public void AttachHeatPanel(Control panel)
  {
    AddChild(panel);
  }

  public void RefreshResponsiveLayout()
  {
    // A changed UI scale forces a full rebuild on the next frame.
    AddThemeConstantOverride(SeparationName, Mathf.RoundToInt(AppTheme.S(2)));
    _built = false;
  }

  public override void _Process(double delta)
  {
    ReadoutLayout layout = ActiveLayout;
    ReadoutSample sample;
    if (PreviewSample is ReadoutSample preview)
    {
      sample = preview;
      EnsureBuilt(layout, preview.Situation);
    }
    else
    {
      WorldState world = World;
      // With no active vessel, nothing is updated, including oxygen and plate visibility.
      if (world == null || !world.HasActiveVessel)
        return;
      Vessel vessel = world.ActiveVessel;
      // The animation clock advances only on live frames, never during a preview.
      _clock += delta;
      // The astronaut's oxygen is not a readout preference — it updates even
      // when the readout is switched off.
      if (_deckGrid != null)
        UpdateDeckOxygen(vessel);
      else
        UpdateOxygenRow(vessel);
      if (!layout.Enabled)
      {
        // A disabled readout skips sampling entirely once oxygen has been updated.
        if (_deckGrid != null)
          ShowDeckOxygenOnly();
        else
          SetPlateVisible(false);
        return;
      }
      if (!ReferenceEquals(_latchVessel, vessel))
      {
        _latchVessel = vessel;
        // A new vessel starts the latch fresh, so one vessel's settled situation never carries
        // over to another.
        _latch.Reset();
      }
      sample = _sampler.Sample(world, vessel, _needs);
      FlightSituation situation = _latch.Update(sample.Situation, delta);
      // A rebuild changes _needs, so the sample just taken was gathered for the old rows. The
      // sampler is reset and sampled again, so the new rows get their data families on the frame
      // they first appear.
      if (EnsureBuilt(layout, situation))
      {
        _sampler.Reset();
        sample = _sampler.Sample(world, vessel, _needs);
      }
      sample.Situation = situation;
      // Frame pacing is about the device rather than the ship.
      sample.FramesPerSecond = Godot.Engine.GetFramesPerSecond();
      if (_needsFrameTime)
        sample.FrameMilliseconds = Performance.GetMonitor(Performance.Monitor.TimeProcess) * 1000.0;
      // The player's own day, not the game's: it reads the local device clock.
      if (_needsClock)
      {
        DateTime now = DateTime.Now;
        // For example, 14:35 gives 875.
        sample.ClockMinuteOfDay = now.Hour * 60 + now.Minute;
      }
    }
    // The preview path also goes through here, so a disabled layout hides the preview plate.
    SetPlateVisible(layout.Enabled && _rows.Count > 0);
    // Post-decrement: slow rows refresh when the countdown reaches zero, then it restarts at 5, so
    // they are read once every 6 frames. After a build it starts at zero, so every row refreshes
    // at once.
    bool refreshSlowRows = _slowRowCountdown-- <= 0;
    if (refreshSlowRows)
      _slowRowCountdown = SlowRowRefreshFrames - 1;
    // The deck grid draws its own rows.
    if (_deckGrid != null)
    {
      UpdateDeckRows(in sample, layout.ValueColors, refreshSlowRows);
      return;
    }
    bool valueColors = layout.ValueColors;
    for (int i = 0; i < _rows.Count; i++)
    {
      Row row = _rows[i];
      // A row that is currently hidden is always re-read, even when slow-changing, so it can
      // reappear without waiting for the slow refresh.
      if (!row.Shown || refreshSlowRows || !ReadoutText.IsSlowChanging(row.Stat))
      {
        // long.MinValue is the hidden marker for a row. The dev switch forces that marker on
        // frame-pacing rows, so they hide exactly as an absent reading would.
        long key = _devHideFps && IsFramePacing(row.Stat) ? long.MinValue : ReadoutText.Key(row.Stat, in sample);
        bool shown = key != long.MinValue;
        row.Shown = shown;
        row.Label.SetVisible(shown);
        if (!shown)
          continue;
        // The colour is set on every refreshed frame because the tone can move while the key stays
        // the same.
        row.Label.SetFontColor(ToneColor(valueColors ? ReadoutText.Tone(row.Stat, in sample) : ReadoutTone.Normal));
        // Most frames repeat the last reading exactly, and rewriting the label
        // regardless makes the theme re-measure and redraw it for nothing.
        // Writing only when the reading changes moves the same strings at the
        // same thresholds, which is the whole contract of ReadoutText.Key.
        if (key != row.Key)
        {
          row.Key = key;
          row.Label.SetText(ReadoutText.Row(row.Stat, in sample));
        }
      }
    }
  }

  private void UpdateOxygenRow(Vessel vessel)
  {
    // Only astronaut vessels carry oxygen. Any other kind hides the row.
    AstronautRuntimeState astronaut = vessel.Kind == VesselKind.Astronaut ? vessel.State.Astronaut : null;
    bool shown = astronaut is { IsDead: false } && !OxygenResolver.IsInBreathableAtmosphere(vessel);

    if (shown != _oxygenShown)
    {
      _oxygenShown = shown;
      _oxygenLabel.SetVisible(shown);
      _oxygenBarHost.Visible = shown;
      // Forgetting the last key makes the label rewrite as soon as the row shows again.
      _oxygenKey = long.MinValue;
    }
    if (!shown)
      return;

    // The bar is full at 7200 s. For example, 3600 s gives 0.5, 1440 s gives 0.2 (warn) and 360 s
    // gives 0.05 (critical). Values outside 0..7200 are held to 0..1.
    double fraction = Math.Clamp(astronaut.OxygenSeconds / 7200d, 0d, 1d);
    // -1 marks infinite oxygen. Otherwise the seconds are truncated, so the label text changes at
    // most once per whole second.
    long key = World.LocalCheats.InfiniteOxygen ? -1 : (long)astronaut.OxygenSeconds;
    if (key != _oxygenKey)
    {
      _oxygenKey = key;
      _oxygenLabel.SetText(key < 0 ? "O₂  ∞" : "O₂  " + HudConditionBar.FormatClock(astronaut.OxygenSeconds));
      _oxygenLabel.SetFontColor(fraction < 0.05 ? AppTheme.DangerOnArtwork
          : fraction < 0.2 ? AppTheme.WarningBrightOnArtwork : AppTheme.TextOnArtwork);
    }
    // The sweep is animated, so it tracks the clock every frame it is up.
    _oxygenBar.SetFraction((float)fraction, _clock);
  }

  // The readings that follow the device, not the ship.
  private static bool IsFramePacing(ReadoutStat stat) =>
      stat is ReadoutStat.Clock or ReadoutStat.Fps or ReadoutStat.FrameTime;

  private static UiColor ToneColor(ReadoutTone tone) => tone switch
  {
    ReadoutTone.Good => AppTheme.SuccessOnArtwork,
    ReadoutTone.Warn => AppTheme.WarningBrightOnArtwork,
    ReadoutTone.Danger => AppTheme.DangerOnArtwork,
    _ => AppTheme.TextOnArtwork,
  };

  private void SetPlateVisible(bool visible)
  {
    // In deck mode this call only hides. Showing is left to UpdateDeckRows, which knows whether
    // any row is up.
    if (_deckGrid != null)
    {
      if (!visible)
        SetDeckPlateShown(false);
      return;
    }
    if (_plateVisible == visible)
      return;
    _plateVisible = visible;
    _plate.Visible = visible;
  }

  // INTERNAL

  // Rebuilds the rows when the layout, its revision, the flight situation or
  // the kind of HUD changes. Returns whether it rebuilt.
  private bool EnsureBuilt(ReadoutLayout layout, FlightSituation situation)
  {
    bool touchHud = !AppTheme.UseDesktopFlightHud;
    // Layouts are compared by reference and Revision, so an edited layout must bump its Revision
    // to trigger a rebuild.
    if (_built && ReferenceEquals(_builtLayout, layout) && _builtRevision == layout.Revision
        && _builtSituation == situation && _builtTouchHud == touchHud)
      return false;
    _built = true;
    _builtLayout = layout;
    _builtRevision = layout.Revision;
    _builtSituation = situation;
    _builtTouchHud = touchHud;

    // Deck rows have no label and are skipped. Each label is removed before QueueFree so it stops
    // taking space this frame, not just when it is freed.
    for (int i = _rows.Count - 1; i >= 0; i--)
    {
      if (_rows[i].Label == null)
        continue;
      Label old = _rows[i].Label.Label;
      _rowBox.RemoveChild(old);
      old.QueueFree();
    }
    _rows.Clear();
    ClearDeckRows();
    // Any width held for the old rows is dropped so the new rows can measure afresh.
    CustomMinimumSize = Vector2.Zero;
    _needs = default;
    _needsFrameTime = false;
    _needsClock = false;
    _slowRowCountdown = 0;

    int fontToken = RowFontToken(touchHud);
    // The oxygen label is restyled on every build so it follows the layout's font and size.
    StyleRow(_oxygenLabel.Label, layout, fontToken);
    _oxygenBar.CustomMinimumSize = AppTheme.Size(OxygenBarWidth, OxygenBarHeight);
    _oxygenBarHost.AddThemeConstantOverride("margin_bottom", Mathf.RoundToInt(AppTheme.S(4)));

    IReadOnlyList<ReadoutStat> stats = layout.RowsFor(situation, touchHud);
    for (int i = 0; i < stats.Count; i++)
    {
      ReadoutStat stat = stats[i];
      // A row has either a label (plain plate) or a grid row (deck), never both.
      _rows.Add(_deckGrid == null
          ? new Row { Stat = stat, Label = new GuardedLabel(AddRow(layout, fontToken)) }
          : new Row { Stat = stat, GridRow = AddDeckRow() });
      _needs |= ReadoutCatalog.NeedsOf(stat);
      _needsFrameTime |= stat == ReadoutStat.FrameTime;
      _needsClock |= stat == ReadoutStat.Clock;
    }
    // Added after the stat rows, so the deposit row is always last in the grid.
    AddDeckDepositRow();
    _rowBox.AddThemeConstantOverride(SeparationName, Mathf.RoundToInt(AppTheme.S(2)));
    // The deck draws its own panel, so the plate backing and opacity are not set in deck mode.
    if (_deckGrid != null)
      return true;

    if (layout.Backing)
      UiThemeBinding.AddUiStyleboxOverride(_plate, PanelName,
          UiKit.RoundBox(AppTheme.WithA(AppTheme.DimBackdrop, 0.62f), AppTheme.DimBackdrop, 0, 8f, 4f, null, 0f, 2f));
    else
      UiThemeBinding.AddUiStyleboxOverride(_plate, PanelName, new StyleBoxEmpty());
    Color modulate = Colors.White;
    // OpacityPercent 80 gives an alpha of 0.8.
    modulate.A = layout.OpacityPercent / 100f;
    _plate.Modulate = modulate;
    return true;
  }

  private Label AddRow(ReadoutLayout layout, int fontToken)
  {
    Label label = UiKit.MonoLabel("", fontToken, AppTheme.TextOnArtwork);
    StyleRow(label, layout, fontToken);
    label.Visible = false;
    _rowBox.AddChild(label);
    return label;
  }

  private static void StyleRow(Label label, ReadoutLayout layout, int fontToken)
  {
    Font font = layout.Font switch
    {
      ReadoutFont.Sans => AppTheme.SansMediumFont,
      ReadoutFont.Display => AppTheme.HeadingFont,
      _ => AppTheme.MonoFont,
    };
    label.AddThemeFontOverride(FontName, font);
    label.AddThemeFontSizeOverride(FontSizeName, FontPixels(layout, fontToken));
    UiThemeBinding.AddUiColorOverride(label, "font_outline_color", AppTheme.WithA(AppTheme.DimBackdrop, 0.55f));
    label.AddThemeConstantOverride(OutlineSizeName, Mathf.Max(1, Mathf.RoundToInt(AppTheme.S(2))));
    UiThemeBinding.AddUiColorOverride(label, "font_shadow_color", AppTheme.WithA(AppTheme.DimBackdrop, 0.6f));
    label.AddThemeConstantOverride(ShadowOffsetName, Mathf.Max(1, Mathf.RoundToInt(AppTheme.S(1))));
  }

  /// <summary>
  /// For example, a token size of 20 at SizePercent 150 gives 30 px. The size never drops below 1.
  /// </summary>
  private static int FontPixels(ReadoutLayout layout, int fontToken) =>
      Mathf.Max(1, Mathf.RoundToInt(AppTheme.FontSize(fontToken) * layout.SizePercent / 100f));

  private void BuildDeck()
  {
    _plate.Visible = false;
    _plateVisible = false;
    _deckPlate = new DeckPanel { Name = "ReadoutPlate", Fill = AppTheme.Deck.Glass, SizeFlagsHorizontal = SizeFlags.ShrinkBegin };
    _deckGrid = new DeckReadoutGrid { Name = "Readout", MinValueWidth = 56f };
    _deckPlate.AddChild(_deckGrid);
    AddChild(_deckPlate);
    // The deck plate takes the plate's place among the children, so the oxygen rows and compass
    // keep their order around it.
    MoveChild(_deckPlate, _plate.GetIndex());
    _deckPlate.MouseFilter = Control.MouseFilterEnum.Ignore;
    ClearDeckRows();
  }

  private void ClearDeckRows()
  {
    if (_deckGrid == null)
      return;
    _deckGrid.Clear();
    // Clear drops every row, so oxygen is re-added as the first row and the deposit index is
    // forgotten until AddDeckDepositRow runs again.
    _deckOxygenRow = _deckGrid.AddRow("O₂", ellipsis: true);
    _deckGrid.SetRowVisible(_deckOxygenRow, false);
    _deckOxygenKey = long.MinValue;
    _deckDepositRow = -1;
  }

  private void AddDeckDepositRow()
  {
    if (_deckGrid == null)
      return;
    _deckDepositRow = _deckGrid.AddRow("", ellipsis: true);
    _deckGrid.SetRowVisible(_deckDepositRow, false);
    _deckDepositVersion = -1; // force the first reading through
  }

  // Returns whether the deposit row is showing.
  private bool UpdateDeckDeposit()
  {
    if (_deckGrid == null || _deckDepositRow < 0)
      return false;
    DepositReadout deposits = Deposits;
    // Deposits are live-world data, so the row hides while a preview sample is shown.
    bool shown = deposits != null && deposits.Shown && !PreviewSample.HasValue;
    _deckGrid.SetRowVisible(_deckDepositRow, shown);
    if (!shown)
    {
      _deckDepositVersion = -1;
      return false;
    }
    // Same version means the same reading, so the grid is not re-handed it.
    if (deposits.Version == _deckDepositVersion)
      return true;
    _deckDepositVersion = deposits.Version;
    _deckGrid.SetLabel(_deckDepositRow, deposits.Label);
    _deckGrid.SetValue(_deckDepositRow, deposits.Value, deposits.Unit, deposits.ValueColor);
    return true;
  }

  private int AddDeckRow()
  {
    int gridRow = _deckGrid.AddRow("", ellipsis: true);
    _deckGrid.SetRowVisible(gridRow, false);
    return gridRow;
  }

  // Fills the deck grid; the plate shows only while some row does.
  private void UpdateDeckRows(in ReadoutSample sample, bool valueColors, bool refreshSlowRows)
  {
    var grid = _deckGrid;
    // A visible oxygen row alone keeps the plate up.
    bool any = _deckOxygenRow >= 0 && grid.IsRowVisible(_deckOxygenRow);
    any |= UpdateDeckDeposit();

    for (int i = 0; i < _rows.Count; i++)
    {
      Row row = _rows[i];
      // A shown slow row that is skipped this frame still counts as showing, so the plate does not
      // blink off between refreshes.
      if (row.Shown && !refreshSlowRows && ReadoutText.IsSlowChanging(row.Stat))
      {
        any = true;
        continue;
      }
      long key = _devHideFps && IsFramePacing(row.Stat) ? long.MinValue
        : ReadoutText.Key(row.Stat, in sample);
      bool shown = key != long.MinValue;
      row.Shown = shown;
      grid.SetRowVisible(row.GridRow, shown);
      if (!shown)
      {
        // Clearing the key means a row that comes back writes its text again, even when its
        // reading matches the one it last showed.
        row.Key = long.MinValue;
        continue;
      }
      any = true;
      var tone = valueColors ? ReadoutText.Tone(row.Stat, in sample) : ReadoutTone.Normal;
      Color color = DeckToneColor(tone);
      if (key == row.Key)
      {
        // Most frames repeat the last reading; only the colour can move under
        // a steady number.
        grid.SetValueColor(row.GridRow, color);
        continue;
      }
      row.Key = key;
      // Mobile gets the short labels only on the deck grid.
      grid.SetLabel(row.GridRow, AppTheme.IsMobile ? TouchLabel(row.Stat, in sample) : DeckReadoutText.Label(row.Stat, in sample));
      DeckReadoutText.Value(row.Stat, in sample, out string value, out string unit);
      SplitCompound(ref value, ref unit);
      grid.SetValue(row.GridRow, value, unit, color);
    }
    SetDeckPlateShown(any);
  }

  // A compound value ("1,812 / 3") keeps the number in the value and moves the
  // rest beside the unit: "1,812" and "/ 3 m/s".
  private static void SplitCompound(ref string value, ref string unit)
  {
    // "1,812 / 3" with unit "m/s" gives slash 5, suffix "/ 3", unit "/ 3 m/s" and value "1,812".
    // No separator (-1) or one at the very start (0) leaves both strings unchanged.
    int slash = value.IndexOf(" / ", StringComparison.Ordinal);
    if (slash <= 0)
      return;
    string suffix = value.Substring(slash + 1);
    unit = unit.Length > 0 ? suffix + " " + unit : suffix;
    value = value.Substring(0, slash);
  }

  // With the readout disabled, only the oxygen row may keep the deck plate up.
  private void ShowDeckOxygenOnly()
  {
    for (int i = 0; i < _rows.Count; i++)
    {
      _rows[i].Shown = false;
      _rows[i].Key = long.MinValue;
      _deckGrid.SetRowVisible(_rows[i].GridRow, false);
    }
    if (_deckDepositRow >= 0)
      _deckGrid.SetRowVisible(_deckDepositRow, false);
    SetDeckPlateShown(_deckOxygenRow >= 0 && _deckGrid.IsRowVisible(_deckOxygenRow));
  }

  // Toggles the deck plate only when its state changes.
  private void SetDeckPlateShown(bool shown)
  {
    if (_deckPlate == null || _deckPlateShown == shown)
      return;
    _deckPlateShown = shown;
    _deckPlate.Visible = shown;
  }

  private void UpdateDeckOxygen(Vessel vessel)
  {
    var grid = _deckGrid;
    AstronautRuntimeState astronaut = vessel.Kind == VesselKind.Astronaut ? vessel.State.Astronaut : null;
    bool show = astronaut is { IsDead: false } && !OxygenResolver.IsInBreathableAtmosphere(vessel);

    grid.SetRowVisible(_deckOxygenRow, show);
    if (!show)
    {
      _deckOxygenKey = long.MinValue;
      return;
    }
    // The value is only rewritten when the whole second changes.
    double fraction = Math.Clamp(astronaut.OxygenSeconds / 7200d, 0d, 1d);
    // These are the same 0.05 and 0.2 thresholds the plain oxygen row uses.
    Color color = fraction < 0.05 ? AppTheme.Deck.Red
        : fraction < 0.2 ? AppTheme.Deck.Amber : AppTheme.Deck.Ink;
    long key = World.LocalCheats.InfiniteOxygen ? -1 : (long)astronaut.OxygenSeconds;
    if (key == _deckOxygenKey)
    {
      // With the whole second unchanged, only the colour is refreshed.
      grid.SetValueColor(_deckOxygenRow, color);
      return;
    }
    _deckOxygenKey = key;
    grid.SetValue(_deckOxygenRow, key < 0 ? "∞" : HudConditionBar.FormatClock(astronaut.OxygenSeconds), "", color);
    SetDeckPlateShown(true);
  }

  // Touch screens get the short spelling on the deck HUD.
  private static string TouchLabel(ReadoutStat stat, in ReadoutSample sample) => stat switch
  {
    ReadoutStat.Altitude when sample.DepartedStarName != null => DeckReadoutText.Label(stat, in sample),
    ReadoutStat.Altitude => Loc.T(sample.AltitudeAboveGround ? "Alt AGL" : "Altitude"),
    ReadoutStat.VerticalSpeed => Loc.T("V speed"),
    ReadoutStat.HorizontalSpeed => Loc.T("H speed"),
    ReadoutStat.ThrustToWeight => Loc.T("TWR"),
    ReadoutStat.Acceleration => Loc.T("Accel"),
    ReadoutStat.DeltaV => Loc.T("Stage Δv"),
    ReadoutStat.TimeToApoapsis => Loc.T("To Ap"),
    ReadoutStat.TimeToPeriapsis => Loc.T("To Pe"),
    ReadoutStat.Apoapsis => Loc.T("Ap"),
    ReadoutStat.Periapsis => Loc.T("Pe"),
    ReadoutStat.Eccentricity => Loc.T("Ecc"),
    ReadoutStat.DynamicPressure => Loc.T("Q"),
    ReadoutStat.AirPressure => Loc.T("Air"),
    ReadoutStat.Heat => Loc.T("Hottest"),
    ReadoutStat.Gamma => Loc.T("Dilation"),
    ReadoutStat.Fps => Loc.T("FPS"),
    ReadoutStat.FrameTime => Loc.T("Frame"),
    _ => DeckReadoutText.Label(stat, in sample),
  };

  // Deck tones: amber for caution, red for alert, ink otherwise.
  private static Color DeckToneColor(ReadoutTone tone) => tone switch
  {
    ReadoutTone.Warn => AppTheme.Deck.Amber,
    ReadoutTone.Danger => AppTheme.Deck.Red,
    _ => AppTheme.Deck.Ink,
  };

  private Rect2? DeckReadoutRect()
  {
    var deck = _deckPlate;
    return deck == null || !deck.IsVisibleInTree() ? (Rect2?)null : deck.GetGlobalRect();
  }

  // The bottom edge of every visible deck row, including the oxygen row,
  // sorted top to bottom. Empty without a visible deck.
  public void CollectReadoutRowBottoms(List<float> into)
  {
    into.Clear();
    // A missing deck plate compares as not true and returns an empty list.
    if (_deckGrid == null || _deckPlate?.IsVisibleInTree() != true)
      return;
    for (int i = 0; i < _rows.Count; i++)
      if (_rows[i].Shown)
      {
        Rect2? r = _deckGrid.RowGlobalRect(_rows[i].GridRow);
        if (r != null)
          into.Add(r.Value.End.Y);
      }
    if (_deckOxygenRow >= 0)
    {
      Rect2? r = _deckGrid.RowGlobalRect(_deckOxygenRow);
      if (r != null)
        into.Add(r.Value.End.Y);
    }
    // The oxygen row is appended last but drawn at the top, so the list is sorted here.
    into.Sort();
  }

  // Tell the deck from where down the readout is covered, so its panel is
  // drawn only as far as the rows reach.
  public void SetReadoutCover(float globalY)
  {
    if (_deckGrid == null)
      return;
    _deckGrid.CoveredFromGlobalY = globalY;
    if (_deckPlate == null)
      return;
    // Infinity means nothing is covered, so the panel draws at full height.
    if (float.IsPositiveInfinity(globalY))
    {
      _deckPlate.DrawnHeight = float.PositiveInfinity;
      return;
    }
    // Content bottom, not the panel's: this is how far the rows actually reach.
    float rows = _deckGrid.DrawnRowsHeight();
    // With no rows drawn, the panel draws nothing. Otherwise it reaches the rows' bottom plus the
    // panel's bottom pad.
    _deckPlate.DrawnHeight = rows <= 0f ? 0f
        : _deckGrid.Position.Y + rows + DeckPanel.BottomPad;
  }

  private Rect2? DeckAltitudeRect()
  {
    if (_deckGrid == null)
      return null;
    for (int i = 0; i < _rows.Count; i++)
      if (_rows[i].Stat == ReadoutStat.Altitude && _rows[i].Shown)
        return _deckGrid.RowGlobalRect(_rows[i].GridRow);
    return null;
  }

  // Touch HUDs use the smaller row font.
  private static int RowFontToken(bool touchHud) =>
      touchHud ? TouchRowFontToken : DesktopRowFontToken;

  // Only the data families the current rows need are sampled.
  private ReadoutNeeds _needs;
  private bool _needsFrameTime;
  private bool _needsClock;
  // Zero so the first frame after a build refreshes every row
  private int _slowRowCountdown;
  // Dev harness only: hides the frame-pacing rows so screenshots stay stable.
  private bool _devHideFps;

  public Rect2? ReadoutGlobalRect()
  {
    if (_deckGrid != null)
      return DeckReadoutRect();
    Rect2? rect = null;
    if (_oxygenShown)
      rect = TextRect(_oxygenLabel.Label);
    if (_plate.Visible)
      for (int i = 0; i < _rows.Count; i++)
        if (_rows[i].Shown)
        {
          Rect2 r = TextRect(_rows[i].Label.Label);
          rect = rect?.Merge(r) ?? r;
        }
    return rect;
  }

  /// <summary>
  /// The width is the text's own minimum width, not the label's stretched width.
  /// </summary>
  private static Rect2 TextRect(Label label) =>
      new(label.GlobalPosition, new Vector2(label.GetMinimumSize().X, label.Size.Y));

  public Rect2? GuidanceAltitudeRect()
  {
    if (_deckGrid != null)
      return DeckAltitudeRect();
    for (int i = 0; i < _rows.Count; i++)
      if (_rows[i].Stat == ReadoutStat.Altitude && _rows[i].Shown && _plate.Visible)
        return _rows[i].Label.Label.GetGlobalRect();
    return null;
  }

  // Where every readout row can be pointed at — the plain plate reads the
  // laid-out label width.
  public void CollectRowRects(List<Rect2> into)
  {
    if (!IsVisibleInTree())
      return;
    if (_deckGrid != null)
    {
      if (DeckReadoutRect() is Rect2 rect)
        into.Add(rect);
      return;
    }
    if (_oxygenShown)
      into.Add(TextRect(_oxygenLabel.Label));
    if (!_plate.Visible)
      return;
    // With a backing, the whole plate is drawn, so the whole plate counts as the row area.
    if (ActiveLayout.Backing)
    {
      into.Add(_plate.GetGlobalRect());
      return;
    }
    for (int i = 0; i < _rows.Count; i++)
      if (_rows[i].Shown)
      {
        Label label = _rows[i].Label.Label;
        Rect2 r = label.GetGlobalRect();
        // The width is narrowed to the text, so the empty label width to the right is not counted.
        r.Size = new Vector2(Mathf.Min(r.Size.X, label.GetCombinedMinimumSize().X), r.Size.Y);
        into.Add(r);
      }
  }

  // Thin wrappers over the shared telemetry formatters.
  internal static string FormatDuration(double seconds) => TelemetryText.Duration(seconds);
  internal static string FormatLength(double m) => TelemetryText.Length(m);
  internal static string FormatSpeed(double mps) => TelemetryText.Speed(mps);

  internal static string FormatNavigationSpeed(WorldState world, Vessel vessel)
  {
    // 2.99792458e6 m/s is one percent of light speed. From there on, speed reads as a fraction of
    // light.
    if (InterstellarReadout.TryFor(world, vessel, out InterstellarReadout view) &&
        view.Speed >= 2.99792458e6)
      return view.FormatFractionOfLight();
    return FormatSpeed(world.NavigationVelocity(vessel).Length);
  }

  internal static bool TryDepartedStarDistance(WorldState world, Vessel vessel, out string starName, out double lightYears)
  {
    starName = "";
    lightYears = double.NaN;
    // When there is no galactic state or no catalog entry, it returns false with an empty name and
    // NaN distance.
    if (world.Galaxy.StateFor(vessel.Id) is not { } state ||
        GalacticCatalog.Default.TryById(state.DepartedSystemId) is not { } departed)
      return false;
    starName = Loc.T(vessel.PrimaryBody.DisplayName).ToUpperInvariant();
    lightYears = state.DistanceLightYearsFrom(departed.PositionLightYears, world.SimTime);
    return true;
  }

  public void DevHideFps() => _devHideFps = true;

  private sealed class Row
  {
    public ReadoutStat Stat;
    public GuardedLabel Label;
    public bool Shown;
    /// <summary>
    /// -1 for plain-plate rows, which have no grid row.
    /// </summary>
    public int GridRow = -1;
    /// <summary>
    /// Starts at the hidden marker, so any shown reading differs from it and is written the first
    /// time.
    /// </summary>
    public long Key = long.MinValue;
  }
}
