using System;
using System.Collections.Generic;
using Godot;
using GarleZa.Core.Bodies;
using GarleZa.Core.Sim;
using GarleZa.Engine;
using GarleZa.Engine.Audio;
using GarleZa.UI.Hud;

namespace GarleZa.UI;

/// <summary>
/// The navigation map's Gravity window.
///
/// A power scale on every body with gravity of its own: 0 is the authored
/// value, below it the body loses that much of its pull, above it the
/// opposite. Changes go straight to WorldState's body scales, so the
/// simulation follows them at once.
/// </summary>
public partial class MapGravityMenu : Control
{
    // Share of the parent's Mu a body may be lifted to, used to derive the
    // upper slider exponent.
    private const double ParentPullShare = 0.1;

    // Slider value below which we snap to the authored scale (0).
    // Small enough that typing a real scale like 1.05 isn't swallowed.
    private const double SnapToRealExponent = 0.02;

    private DeckMenuSurface _surface;

    public bool IsOpen => _surface?.IsOpen == true;

    /// <summary>Global rect of the drawn card, so the caller can measure this
    /// menu's real extent rather than recompute a fraction of it.</summary>
    public Rect2 CardRect => _surface?.CardRect ?? default;

    // A body with a pull of its own that is not one of the small-object kinds.
    private static bool IsMassiveWorld(CelestialBody body)
    {
        // Barycenters, bodies with no positive Mu and the listed small-object kinds get no slider.
        if (body.IsBarycenter) return false;
        if (body.Mu <= 0) return false;
        return !NotWorlds.Contains(body.Kind);
    }

    // Kinds that never get a slider.
    private static readonly HashSet<string> NotWorlds = new()
    {
        "asteroid",
        "comet",
        "kuiper belt object",
        "detached object",
        "centaur",
    };
    // The live world the sliders act on.
    public WorldState World { get; set; }
    // The system the rows were built for.
    private SolarSystem _builtFor;

    // One row per moved body, so reset-all can return every handle without
    // walking a container tree to find them, or guessing which containers are
    // sections and which are moon lists.
    private readonly List<(string Key, HSlider Slider)> _rows = new();
    // Every caption under the current system, so they align on the widest one:
    // ten planets under the star share one name column, not one per slider.
    private readonly List<Label> _captions = new();

    public const float Width = 360f;
    private const double MinExponent = -1;
    private const double StarMaxExponent = 3;      // star: up to 1000×
    private const double ShallowestMaxExponent = 2; // heavy planet: up to 100×
    private const double DeepestMaxExponent = 8;    // tiny moon: up to 10⁸×
    private const float ValueFieldWidth = 72f;
    private const float SliderMinWidth = 120f;

    public override void _Ready()
    {
        // The full-screen root lets clicks through to the map. Outside presses are caught in
        // _Input rather than by this control.
        MouseFilter = MouseFilterEnum.Ignore;
        SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
        _surface = new DeckMenuSurface(this, Loc.T("Gravity"), 288);
        _surface.Closed += () =>
        {
            // Once the card is closed its sliders are gone. Clearing here keeps reset-all from
            // reaching them.
            _rows.Clear();
            _captions.Clear();
        };
    }

    public override void _Input(InputEvent @event)
    {
        if (!IsOpen)
            return;
        // Only presses count. Releases, motion and other mouse buttons never close the window.
        Vector2? point = @event switch
        {
            InputEventScreenTouch touch when touch.Pressed => touch.Position,
            InputEventMouseButton button when button.Pressed
                && button.ButtonIndex is MouseButton.Left or MouseButton.Right or MouseButton.Middle
                && !PointerInput.IsEmulatedMouse(button) => button.Position,
            _ => null,
        };
        if (!point.HasValue || ContainsPoint(point.Value))
            return;

        // A press outside the card closes the window and is consumed.
        Close();
        // Consumed so the map beneath does not also act on the press that closed the window.
        GetViewport().SetInputAsHandled();
    }

    public bool ContainsPoint(Vector2 point) => IsOpen && CardRect.HasPoint(point);

    /// <summary>
    /// True while the body set belongs to a system other than the live world's.
    /// The rows were built for that system and nothing else rebuilds them, so
    /// the caller reopens the window — which rebuilds over the live system.
    /// </summary>
    public bool ShowsAnotherSystem =>
        IsOpen && World != null && !ReferenceEquals(_builtFor, World.SolarSystem);

    public void OpenBeside(Rect2 buttonGlobalRect)
    {
        // Opening an open window does nothing, so rows are never built twice.
        if (IsOpen || World == null)
            return;
        if (_surface == null)
            return;

        // Rows and captions from the previous opening are dropped. Reset-all and alignment then
        // touch only the controls built here.
        _rows.Clear();
        _captions.Clear();
        var content = _surface.Open(buttonGlobalRect);

        content.AddChild(Note(Loc.T("Scale each world's pull. The system re-balances live.")));
        content.AddChild(Note(Loc.T("Orbit lines and transfer guidance are approximate. Other bodies can bend the flight path, so check your approach and correct course.")));

        Populate(content, World);

        content.AddChild(new DeckRule() { Vertical = false });
        var reset = new DeckKey
        {
            Text = Loc.T("Reset all to real"),
            Touch = AppTheme.IsMobile,
            SizeFlagsHorizontal = SizeFlags.ShrinkEnd,
        };
        reset.Pressed += ResetAll;
        content.AddChild(reset);
        // Runs after every row, moon rows included, so one width covers all of them.
        AlignCaptions();
        UiFocus.DisableForTree(content);
    }

    public void Close()
    {
        _surface?.Close();
    }

    // The central star on top, then each planet, its moons grouped under it
    // behind a toggle: a system view, not an alphabetical wall.
    private void Populate(VBoxContainer content, WorldState world)
    {
        // Recorded so ShowsAnotherSystem can tell when the live world has switched systems.
        _builtFor = world.SolarSystem;
        var massive = new List<CelestialBody>();
        foreach (var body in world.SolarSystem.Bodies)
        {
            if (IsMassiveWorld(body))
                massive.Add(body);
        }

        content.AddChild(Section(Loc.T("Star and planets")));
        foreach (var body in massive)
        {
            // The top section holds the named kinds plus any body whose parent has no parent. That
            // covers the star itself and everything orbiting it directly, whatever its kind.
            if (body.Kind is "star" or "planet" or "gas giant" or "dwarf planet" || body.Parent?.Parent == null)
                content.AddChild(Row(world, body));
        }
        foreach (var planet in massive)
        {
            // A body whose parent is the star never counts as a moon. Groups follow the order of
            // the system's body list.
            var moons = massive.FindAll(m => m.Parent == planet && m.Parent.Parent != null);
            if (moons.Count > 0)
                content.AddChild(MoonGroup(world, planet, moons));
        }
    }

    /// <summary>
    /// One body's row: its name, its slider, and the number it reads as.
    /// </summary>
    private Control Row(WorldState world, CelestialBody body)
    {
        var key = body.Id;
        var maxExponent = MaxExponent(body);
        // A stored scale outside this body's range is shown at the nearest end. The world's value
        // stays as it is until the slider moves.
        var exponent = Math.Clamp(ExponentOf(world.Bodies.MuScale(key)), MinExponent, maxExponent);

        var line = new HBoxContainer { MouseFilter = MouseFilterEnum.Ignore };
        line.AddThemeConstantOverride("separation", Mathf.RoundToInt(AppTheme.Deck.S(8)));

        var caption = DeckLabel(Loc.T(body.DisplayName), 12, AppTheme.Deck.Label);
        caption.VerticalAlignment = VerticalAlignment.Center;
        caption.SizeFlagsVertical = SizeFlags.ShrinkCenter;
        _captions.Add(caption);

        var slider = new ScrollFriendlySlider
        {
            Name = "Slider",
            MinValue = MinExponent,
            MaxValue = maxExponent,
            Step = 0.01,
            Value = exponent,
            SizeFlagsHorizontal = SizeFlags.ExpandFill, // caption and value keep their measure
            SizeFlagsVertical = SizeFlags.ShrinkCenter,
            CustomMinimumSize = new Vector2(AppTheme.Deck.S(SliderMinWidth), 0),
        };
        UiFocus.DisableFor(slider); // wheels page the menu
        DeckSliderStyle.Apply(slider);

        var field = new SliderValueField { Name = "Value" };
        DeckFieldStyle.Apply(field, ValueFieldWidth);
        field.SizeFlagsHorizontal = SizeFlags.ShrinkEnd;
        field.SizeFlagsVertical = SizeFlags.ShrinkCenter;
        // The trailing callback calls OnChanged with snapping off. A typed value keeps exponents
        // under 0.02, for example 1.04× (about 0.017).
        field.Bind(slider, exponent,
            e => OnChanged(key, e),
            e => FormatScale(ScaleOf(e)),
            1, ScaleOf, ExponentOf, 0, null,
            e => OnChanged(key, e, false));

        line.AddChild(caption);
        line.AddChild(slider);
        line.AddChild(field);
        _rows.Add((key, slider));
        return line;
    }

    // A planet's moons behind a toggle, so a system reads by its worlds and
    // only opens up on demand.
    private Control MoonGroup(WorldState world, CelestialBody planet, List<CelestialBody> moons)
    {
        var group = new VBoxContainer { MouseFilter = MouseFilterEnum.Ignore };
        group.AddThemeConstantOverride("separation", Mathf.RoundToInt(AppTheme.Deck.S(4)));
        var toggle = new DeckToggleRow
        {
            Text = Loc.F("Moons of {0}", Loc.T(planet.DisplayName)),
            LitColor = AppTheme.Deck.Cyan,
            Touch = AppTheme.IsMobile,
            SizeFlagsHorizontal = SizeFlags.ExpandFill,
        };
        // Moon lists start collapsed.
        var body = new VBoxContainer { MouseFilter = MouseFilterEnum.Ignore, Visible = false };
        body.AddThemeConstantOverride("separation", Mathf.RoundToInt(AppTheme.Deck.S(4)));
        foreach (var moon in moons)
            body.AddChild(Row(world, moon));
        toggle.Pressed += () =>
        {
            UiAudio.Instance?.PlayClick();
            body.Visible = !body.Visible;
            toggle.Lit = body.Visible;
        };

        group.AddChild(toggle);
        group.AddChild(body);
        return group;
    }

    /// <summary>
    /// Same caption width on every slider, so ten planets under the star line
    /// up on one value column. Measured in the window's own font, then applied
    /// as a minimum: a name longer than the floor still wins.
    /// </summary>
    private void AlignCaptions()
    {
        var font = AppTheme.Deck.FontSize(12);
        float widest = 0;
        foreach (var caption in _captions)
            widest = Mathf.Max(widest, AppTheme.HudFont
                .GetStringSize(caption.Text, fontSize: font).X);
        foreach (var caption in _captions)
            caption.CustomMinimumSize = new Vector2(Mathf.Ceil(widest), 0);
    }

    private static Control Section(string text)
    {
        var label = DeckLabel(text.ToUpperInvariant(), 11, AppTheme.Deck.Title, true);
        label.CustomMinimumSize = new Vector2(0, AppTheme.Deck.S(22));
        label.VerticalAlignment = VerticalAlignment.Bottom;
        return label;
    }

    // A sentence wraps; ScrollContainer never trims a label's measured width,
    // so a plain one would push the card out of its slot.
    private static Control Note(string text)
    {
        // 288 is the same width the surface is created with.
        return new DeckParagraph { Text = text, WrapWidth = 288 };
    }

    private static Label DeckLabel(string text, int token, Color color, bool bold = false)
    {
        var label = new Label
        {
            Text = text,
            MouseFilter = MouseFilterEnum.Ignore,
            AutowrapMode = TextServer.AutowrapMode.Off,
        };
        label.AddThemeFontOverride("font", bold ? AppTheme.HudBoldFont : AppTheme.HudFont);
        label.AddThemeFontSizeOverride("font_size", AppTheme.Deck.FontSize(token));
        UiThemeBinding.AddUiColorOverride(label, "font_color", (UiColor)color);
        return label;
    }

    // Upper slider end for a body, in log10 of the x-multiplier:
    // 3 for a body without a parent, 2 when either pull is unknown,
    // otherwise enough to lift the body to a share of its parent's pull,
    // kept between 2 and 8.
    private static double MaxExponent(CelestialBody body)
    {
        if (body.Parent == null)
            return StarMaxExponent;
        var parentMu = body.Parent.Mu;
        if (body.Mu <= 0 || parentMu <= 0)
            return ShallowestMaxExponent;
        // Worked example: a parent with 10⁶ times the moon's Mu gives log10(0.1 × 10⁶) = 5, so the
        // moon's slider tops out at 100000×. A ratio of 10 gives 0, which the clamp raises to 2. A
        // ratio of 10¹² gives 11, which the clamp lowers to 8.
        var neededE = Math.Log10(ParentPullShare * parentMu / body.Mu);
        // Ceiling rounds up, so the slider's end always reaches the 0.1 share before the clamp
        // applies.
        return Math.Clamp(Math.Ceiling(neededE), ShallowestMaxExponent, DeepestMaxExponent);
    }

    private void OnChanged(string bodyId, double exponent, bool snapToReal = true)
    {
        if (World == null)
            return;
        // Snap slider values near zero to the real value 1 rather than
        // leaving a few thousandths of an exponent. Suppressed for
        // number-field edits so a deliberate small x-multiplier survives.
        if (snapToReal && Math.Abs(exponent) < SnapToRealExponent)
            exponent = 0;
        // A body the world cannot scale is ignored.
        try
        {
            // With the snap on, any |exponent| < 0.02 becomes exactly 0. That covers scales from
            // about 0.955× to 1.047×.
            World.Bodies.SetMuScale(bodyId, ScaleOf(exponent));
        }
        catch (ArgumentException) { }
    }

    private void ResetAll()
    {
        if (World == null)
            return;
        UiAudio.Instance?.PlayClick();
        foreach (var (key, slider) in _rows)
        {
            // A body the world refuses still has its slider returned to 0, so every row reads
            // "1.00×" after a reset.
            try
            {
                World.Bodies.SetMuScale(key, 1);
            }
            catch (ArgumentException) { }
            // Quiet set + manual emit so the row's live readout is refreshed
            // too: ValueChanged is the readout's repaint.
            slider.SetValueNoSignal(0);
            // The emitted value must be a double to match the Range signal's argument type.
            slider.EmitSignal(Godot.Range.SignalName.ValueChanged, 0.0);
        }
    }

    // x-multiplier from a log10 exponent.
    private static double ScaleOf(double exponent)
        => Math.Pow(10, exponent);

    /// <summary>
    /// A scale of zero or below has no log10. It reads as the slider's lowest end, −1 (0.1×).
    /// </summary>
    private static double ExponentOf(double scale)
        => scale > 0 ? Math.Log10(scale) : MinExponent;

    internal static string FormatScale(double scale)
    {
        // Worked examples: 2500000 gives "2.5M×", 1500 gives "1.5k×", 42 gives "42.0×" and 0.1
        // gives "0.10×".
        if (scale >= 1_000_000) return $"{scale / 1_000_000:0.#}M×";
        if (scale >= 1000) return $"{scale / 1000:0.#}k×";
        if (scale >= 100) return $"{scale:0}×";
        if (scale >= 10) return $"{scale:0.0}×";
        return $"{scale:0.00}×";
    }
}
