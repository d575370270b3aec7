using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using GarleZa.Core.Rocket.Blueprint;
using GarleZa.Core.Rocket.Parts;
using GarleZa.Core.Sim;
using GarleZa.Persistence;
using GarleZa.UI.Hud;

namespace GarleZa.UI;

/// <summary>
/// One row per active-vessel part that is materially warm, the hottest first. Each
/// row is a <see cref="HeatBarRow"/>; rows are transient, so they are pooled and
/// repositioned rather than spawned and freed every frame.
///
/// A bar arrives by fading up where it is, moves only when the one above it
/// leaves, and leaves by fading down in place. A bar that comes back while it is
/// still fading resumes rather than restarting.
/// </summary>
public partial class HeatWarningPanel : Control
{
    /// <summary>
    /// While null, or while the world has no vessels, all rows fade out.
    /// </summary>
    public WorldState? World;

    /// <summary>
    /// Deck-console rendering for the flight scene's instrument column: each row is sized
    /// from <see cref="AppTheme.Deck"/>'s deck fields and coloured with the deck palette,
    /// and the panel holds its width there too rather than the desktop one. Set alongside
    /// <see cref="World"/>.
    /// </summary>
    public bool DeckStyle;

    /// Deck mode is wider than the desktop overlay so the instrument row fits.
    private const float DeckMinWidth = 208f;
    /// Gap between deck rows.
    private const float DeckRowSeparation = 2f;

    private const float DesktopMinWidth = 170f;
    /// Gap between desktop rows.
    private const float RowSeparation = 2f;

    private const float SlideSeconds = 0.18f;

    /// Fraction at which the desktop colour gradient reaches full danger.
    private const double GradientEndFraction = 0.99;

    /// Rows currently occupying a cell, in cell order. Swapped with _order each
    /// frame; _order is the one being filled.
    private List<LiveBar> _live = [];
    private List<LiveBar> _order = [];
    /// Rows that left the list but are still fading out, reclaimed once they hide.
    private readonly List<LiveBar> _retiring = [];
    /// Free rows, ready for reuse.
    private readonly List<HeatBarRow> _pool = [];

    private readonly HeatWarnings.Tracker _tracker = new();
    /// <summary>
    /// Refilled by HeatWarnings.Collect each frame and read from its end, hottest first.
    /// </summary>
    private readonly List<HeatWarnings.Entry> _scratch = [];

    private string? _vesselId;
    /// Row count the stack height was last applied for. -1 = none yet.
    private int _lastCount = -1;

    /// <summary>
    /// Counts only rows holding a cell, not rows still fading out.
    /// </summary>
    public int ActiveCount => _live.Count;
    private float _lastWidth = -1f;

    public override void _Ready()
    {
        base._Ready();
        // Re-laid out by the shared responsive pass.
        AddToGroup("responsive_ui");
        // Readout overlay: clicks pass through to whatever lies behind it.
        MouseFilter = MouseFilterEnum.Ignore;
        ApplyDesktopWidth();
        Resized += OnResized;
    }

    private void OnResized()
    {
        // Height-only resizes, such as ApplyStackHeight changing the minimum height, must not
        // reach SnapLayout, or every change in row count would cancel the slides in flight.
        if (Mathf.IsEqualApprox(Size.X, _lastWidth))
        {
            return;
        }

        SnapLayout();
    }

    public void RefreshResponsiveLayout()
    {
        ApplyDesktopWidth();                 // mode switch swaps its width source
        // -1 never equals a count, so the next ApplyStackHeight recomputes with the new mode's row
        // height and gap.
        _lastCount = -1;                 // the stack height depends on the mode's constants

        foreach (var l in _live)
        {
            l.Bar.RefreshResponsiveLayout();
        }
        foreach (var l in _retiring)
        {
            l.Bar.RefreshResponsiveLayout();
        }
        foreach (var b in _pool)
        {
            b.RefreshResponsiveLayout();
        }

        SnapLayout();                        // re-seat rows at the new cell width and step
    }

    // ────────────────────────────────────────────────────────────────────────
    // Cell grid
    // ────────────────────────────────────────────────────────────────────────

    /// Full-width heat bars, one bar each. Desktop: the compact 14 px row. Deck:
    /// the instrument row height from <see cref="DeckBar"/>.
    private float RowHeight() => DeckStyle
        ? Mathf.Ceil(DeckBar.RowHeight())
        : AppTheme.S(14f);

    private float RowStep()
    {
        float sep = DeckStyle ? AppTheme.Deck.S(DeckRowSeparation) : AppTheme.S(RowSeparation);
        return RowHeight() + sep;
    }

    private void ApplyDesktopWidth()
    {
        // Deck mode takes the instrument column's width, the desktop overlay its
        // own floor; on mobile the container decides the width.
        if (DeckStyle)
        {
            // Only X is set here. Y belongs to ApplyStackHeight.
            CustomMinimumSize = new Vector2(AppTheme.Deck.S(DeckMinWidth), CustomMinimumSize.Y);
            return;
        }

        // On mobile the width is left as the container sets it.
        if (!AppTheme.IsMobile)
        {
            CustomMinimumSize = new Vector2(AppTheme.S(DesktopMinWidth), CustomMinimumSize.Y);
        }
    }

    // ────────────────────────────────────────────────────────────────────────
    // Stepping
    // ────────────────────────────────────────────────────────────────────────

    /// Re-seats every row at the current width and step, cancelling any slide.
    private void SnapLayout()
    {
        float w = Size.X;
        _lastWidth = w;

        float rowHeight = RowHeight();
        float rowStep = RowStep();

        for (int i = 0; i < _live.Count; i++)
        {
            var live = _live[i];
            // Any slide is dropped and the row is set straight into its cell.
            live.Slide?.Kill();
            live.Slide = null;

            live.TargetY = i * rowStep;
            live.Bar.Size = new Vector2(w, rowHeight);
            live.Bar.Position = new Vector2(0f, live.TargetY);
        }

        // Retiring rows are only resized, never moved, so they finish fading in place.
        foreach (var live in _retiring)
        {
            live.Bar.Size = new Vector2(w, rowHeight);
        }
    }

    public override void _Process(double delta)
    {
        // Rows whose fade finished last frame return to the pool first, so Spawn below can reuse
        // them.
        ReclaimRetired();

        // With no world or no vessel, every row fades out and the panel reserves no height.
        if (World == null || World.Vessels.Count == 0)
        {
            RetireAll();
            ApplyStackHeight(0);
            return;
        }

        Vessel vessel = World.ActiveVessel;
        // Tracker state belongs to one vessel and is cleared when the active vessel changes. It is
        // also cleared on the first frame, since _vesselId starts null.
        if (_vesselId != vessel.Id)
        {
            _vesselId = vessel.Id;
            _tracker.Reset();
        }

        HeatWarnings.Collect(vessel, _tracker, _scratch);

        int count = _scratch.Count;
        if (count == 0)
        {
            RetireAll();
            ApplyStackHeight(0);
            return;
        }

        // A row whose part is no longer listed leaves by fading out where it
        // was, before a new arrival takes its place.
        for (int i = _live.Count - 1; i >= 0; i--)
        {
            if (!IsListed(_live[i].InstanceId))
            {
                Retire(_live[i]);
                _live.RemoveAt(i);
            }
        }

        // Falls back to Celsius when there is no frontend host.
        TemperatureUnit unit = FrontendHost.Current?.Settings.TemperatureUnit ?? TemperatureUnit.Celsius;
        float w = Size.X;
        float rowHeight = RowHeight();
        float rowStep = RowStep();

        _order.Clear();
        for (int k = 0; k < count; k++)
        {
            var entry = _scratch[count - 1 - k]; // ascending, so the hottest is cell 0
            float targetY = k * rowStep;

            // Order matters: a row still on screen is kept, then a row still fading out is revived
            // so its fade resumes, and only then is a new row spawned. Once every id is consumed,
            // the old _live is empty before the swap.
            var live = TakeLive(entry.InstanceId) ?? Resurrect(entry.InstanceId)
                ?? Spawn(entry.InstanceId, targetY, w, rowHeight);

            // Resize before SetHeat: the bar's glyphs stretch over this size, so
            // it must already be the cell width when it fills.
            var barSize = new Vector2(w, rowHeight);
            // Size is assigned only when it differs, so unchanged rows are not re-sized every
            // frame.
            if (live.Bar.Size != barSize)
            {
                live.Bar.Size = barSize;
            }
            live.Bar.SetHeat(
                DeckStyle ? DeckName(vessel, entry) : ShortName(vessel, entry),
                FormatTemperature(entry.TempK, unit),
                entry.Fraction,
                DeckStyle ? DeckSeverityColor(entry.Fraction) : (UiColor)SeverityColor(entry.Fraction));

            // Spawned rows already sit at targetY, so only kept or revived rows whose cell changed
            // slide.
            if (!Mathf.IsEqualApprox(live.TargetY, targetY))
            {
                SlideTo(live, targetY);
            }

            _order.Add(live);
        }

        // Swap reference, no copy.
        (_live, _order) = (_order, _live);

        ApplyStackHeight(count);
    }

    /// The overlay reserves only what it holds. Cheap-ish, so it keeps its own guard
    /// rather than riding SnapLayout.
    private void ApplyStackHeight(int count)
    {
        if (count == _lastCount)
        {
            return;
        }
        _lastCount = count;

        float rowHeight = RowHeight();
        float rowStep = RowStep();
        // There is no gap after the last row. With a 14 row and a 2 gap, 3 rows give 2 * 16 + 14 =
        // 46.
        float height = count == 0 ? 0f : (count - 1) * rowStep + rowHeight;
        CustomMinimumSize = new Vector2(CustomMinimumSize.X, height);
    }

    private bool IsListed(string instanceId)
    {
        for (int i = 0; i < _scratch.Count; i++)
        {
            if (_scratch[i].InstanceId == instanceId)
            {
                return true;
            }
        }
        return false;
    }

    private LiveBar? TakeLive(string instanceId)
    {
        for (int i = 0; i < _live.Count; i++)
        {
            if (_live[i].InstanceId == instanceId)
            {
                var found = _live[i];
                _live.RemoveAt(i);
                return found;
            }
        }
        return null;
    }

    private LiveBar? Resurrect(string instanceId)
    {
        for (int i = 0; i < _retiring.Count; i++)
        {
            if (_retiring[i].InstanceId == instanceId)
            {
                var found = _retiring[i];
                _retiring.RemoveAt(i);
                // A revived row keeps its old Position and TargetY, so the slide check below moves
                // it if its cell has changed.
                UiFade.Show(found.Bar);
                return found;
            }
        }
        return null;
    }

    private LiveBar Spawn(string instanceId, float targetY, float width, float rowHeight)
    {
        HeatBarRow bar;
        if (_pool.Count > 0)
        {
            // Taken from the end so removal does not shift the list.
            bar = _pool[^1];
            _pool.RemoveAt(_pool.Count - 1);
        }
        else
        {
            // Starts hidden so UiFade.Show below brings it up. Rows are never freed, only pooled.
            bar = new HeatBarRow { Visible = false, DeckStyle = DeckStyle };
            AddChild(bar);
        }

        // Placed directly in its cell, so an arrival fades up without sliding.
        bar.Size = new Vector2(width, rowHeight);
        bar.Position = new Vector2(0f, targetY);
        UiFade.Show(bar);

        return new LiveBar
        {
            InstanceId = instanceId,
            Bar = bar,
            TargetY = targetY,
        };
    }

    private void SlideTo(LiveBar live, float targetY)
    {
        live.TargetY = targetY;
        // Only one tween may drive position:y, or an older slide would pull the row toward a stale
        // cell.
        live.Slide?.Kill();

        var tween = live.Bar.CreateTween();
        // Ignores the engine time scale, so slides run in real time whatever the simulation speed.
        tween.SetTrans(Tween.TransitionType.Cubic).SetEase(Tween.EaseType.Out).SetIgnoreTimeScale();
        tween.TweenProperty(live.Bar, "position:y", targetY, SlideSeconds);
        live.Slide = tween;
    }

    private void Retire(LiveBar live)
    {
        // A retiring row stops sliding and fades where it currently stands.
        live.Slide?.Kill();
        live.Slide = null;
        UiFade.Hide(live.Bar);
        _retiring.Add(live);
    }

    private void RetireAll()
    {
        for (int i = _live.Count - 1; i >= 0; i--)
        {
            Retire(_live[i]);
        }
        _live.Clear();
    }

    private void ReclaimRetired()
    {
        for (int i = _retiring.Count - 1; i >= 0; i--)
        {
            var live = _retiring[i];
            // A bar is reclaimed once its fade has hidden it.
            if (!live.Bar.Visible)
            {
                _retiring.RemoveAt(i);
                _pool.Add(live.Bar);
            }
        }
    }

    /// Subtle by default; approaches the severe-tier red only as the part nears
    /// failure. Relative to the failure threshold, not the absolute part max-temp.
    private static Color SeverityColor(double fraction)
    {
        // Why we round instead of fixing the division: 0.99 - 0.67 ≠ 0.32 in
        // IEEE doubles, which a `t >= 1` test then misses by one ulp.
        fraction = Math.Round(fraction * 100.0) / 100.0;
        // Maps fraction 0.67 to t = 0 and 0.99 to t = 1, clamped outside that range. For example,
        // 0.75 gives 0.08 / 0.32 = 0.25, halfway from charge to warning, and 0.83 gives 0.5, full
        // warning.
        float t = (float)Math.Clamp((fraction - 0.67) / (GradientEndFraction - 0.67), 0.0, 1.0);

        // Gauge charge → warning → danger.
        return t <= 0.5f
            ? AppTheme.GaugeCharge.Dark.Lerp(AppTheme.WarningOnArtwork.Dark, t * 2.0f)
            : AppTheme.WarningOnArtwork.Dark.Lerp(AppTheme.DangerOnArtwork.Dark, (t - 0.5f) * 2.0f);
    }

    /// The deck rule: amber in <c>warning</c> range, <c>red</c> in
    /// <c>critical</c> — two steps, so the bar reads at a glance.
    private static UiColor DeckSeverityColor(double fraction)
        => fraction >= 0.9 ? AppTheme.Deck.Red : AppTheme.Deck.Amber;

    /// Deck mode: a class noun so the row reads <c>Engine 285 °C</c> / <c>Tank 270 °C</c>,
    /// falling back to the localized part name.
    private static string DeckName(Vessel vessel, HeatWarnings.Entry entry)
    {
        // A missing blueprint or unknown instance id falls back to the entry's own name.
        GridPart? part = vessel.Blueprint?.ByInstanceId(entry.InstanceId);
        PartDef? def = part == null ? null : PartCatalog.Resolve(part);
        if (def != null)
        {
            return def.Category switch
            {
                PartCategory.Command => Loc.T("Pod"),
                PartCategory.Habitation => Loc.T("Habitat"),
                PartCategory.Fuel => Loc.T("Tank"),
                PartCategory.Propulsion => Loc.T("Engine"),
                PartCategory.Rcs => Loc.T("RCS"),
                PartCategory.SolarPanel => Loc.T("Solar panel"),
                PartCategory.Docking => Loc.T("Dock"),
                PartCategory.Grabber => Loc.T("Grabber"),
                PartCategory.Joint => Loc.T("Joint"),
                PartCategory.Recovery => Loc.T("Chute"),
                PartCategory.Wheel => Loc.T("Wheel"),
                PartCategory.Power => Loc.T("Battery"),
                PartCategory.HeatShield => Loc.T("Shield"),
                PartCategory.Rope => Loc.T("Rope"),
                PartCategory.Fairing => Loc.T("Fairing"),
                PartCategory.Separator => Loc.T("Decoupler"),
                PartCategory.Fin => Loc.T("Fin"),
                PartCategory.Aero => Loc.T("Wing"),
                PartCategory.Bomb => Loc.T("Bomb"),
                PartCategory.FlightTermination => Loc.T("FTS"),
                PartCategory.Drill => Loc.T("Drill"),
                PartCategory.Laser => Loc.T("Weapon"),
                PartCategory.Sail => Loc.T("Sail"),
                _ => Loc.T(entry.Name),
            };
        }
        return Loc.T(entry.Name);
    }

    private static string ShortName(Vessel vessel, HeatWarnings.Entry entry)
    {
        GridPart? part = vessel.Blueprint?.ByInstanceId(entry.InstanceId);
        PartDef? def = part == null ? null : PartCatalog.Resolve(part);
        // Upper-case class noun for the desktop/mobile HUD, falling back to the
        // part's own name.
        if (def != null)
        {
            return def.Category switch
            {
                PartCategory.Command => Loc.T("POD"),
                PartCategory.Habitation => Loc.T("HABITAT"),
                PartCategory.Fuel => Loc.T("TANK"),
                PartCategory.Propulsion => Loc.T("ENGINE"),
                PartCategory.Rcs => Loc.T("RCS"),
                PartCategory.SolarPanel => Loc.T("SOLAR PANEL"),
                PartCategory.Docking => Loc.T("DOCK"),
                PartCategory.Grabber => Loc.T("GRABBER"),
                PartCategory.Joint => Loc.T("JOINT"),
                PartCategory.Recovery => Loc.T("CHUTE"),
                PartCategory.Wheel => Loc.T("WHEEL"),
                PartCategory.Power => Loc.T("BATTERY"),
                PartCategory.HeatShield => Loc.T("SHIELD"),
                PartCategory.Rope => Loc.T("ROPE"),
                PartCategory.Fairing => Loc.T("FAIRING"),
                PartCategory.Separator => Loc.T("DECOUPLER"),
                PartCategory.Fin => Loc.T("FIN"),
                PartCategory.Aero => Loc.T("WING"),
                PartCategory.Bomb => Loc.T("BOMB"),
                PartCategory.FlightTermination => Loc.T("FTS"),
                PartCategory.Drill => Loc.T("DRILL"),
                PartCategory.Laser => Loc.T("WEAPON"),
                PartCategory.Sail => Loc.T("SAIL"),
                _ => Loc.T(entry.Name).ToUpperInvariant(),
            };
        }
        return Loc.T(entry.Name).ToUpperInvariant();
    }

    /// Unit display only. Thresholds all stay in kelvin.
    private static string FormatTemperature(double kelvin, TemperatureUnit unit) => unit switch
    {
        TemperatureUnit.Fahrenheit => $"{(kelvin - 273.15) * 9.0 / 5.0 + 32.0:F0} °F",
        _ => $"{kelvin - 273.15:F0} °C",
    };

    /// <summary>
    /// TargetY is the cell the row is headed for. It can differ from Bar.Position.Y while a slide
    /// runs.
    /// </summary>
    private sealed class LiveBar
    {
        public required string InstanceId;
        public required HeatBarRow Bar;
        public float TargetY;
        public Tween? Slide;
    }
}
