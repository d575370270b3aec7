/*
 * Each frame, while a world is assigned and the row is visible, the clock turns sim time into keys
 * with MissionClock.Key and rewrites the UT and MET texts only when a key changes. MET needs a
 * mission start from the active vessel's flight log, and its caption, value and gap are shown or
 * hidden together. Spacing follows the interface scale and is reapplied whenever the deck theme
 * changes.
 */
using Godot;
using GarleZa.Core.Hud;
using GarleZa.Core.Sim;

namespace GarleZa.UI.Hud;

/// <summary>
/// Reads the world's clocks out into the strip: Universal Time always, and Mission Elapsed Time,
/// counted from the mission's start, while the active vessel has one.
/// </summary>
public partial class DeckStripClock : HBoxContainer
{
    private readonly DeckText _metCaption = new() { Text = Loc.T("MET"), FontToken = 12 };
    private readonly DeckText _met = new() { FontToken = 14, Color = AppTheme.Deck.Ink, HoldWidth = true };
    private readonly DeckText _utCaption = new() { Text = Loc.T("UT"), FontToken = 12 };
    private readonly DeckText _ut = new() { FontToken = 14, Color = AppTheme.Deck.Ink, HoldWidth = true };
    private readonly Control _groupGap = new() { MouseFilter = MouseFilterEnum.Ignore };
    /// <summary>
    /// The last keys written; a text is rewritten only when a newly computed key differs from
    /// these.
    /// </summary>
    private long _metKey = long.MinValue;
    private long _utKey = long.MinValue;
    /// <summary>
    /// Null until the first frame, so the first comparison always differs and sets the MET group's
    /// visibility.
    /// </summary>
    private bool? _metShown;

    public WorldState World { get; set; }

    public override void _Ready()
    {
        MouseFilter = MouseFilterEnum.Ignore;
        Alignment = AlignmentMode.Center;
        // Zero readings give the texts content before any world is read.
        _met.Text = MissionClock.Met(0);
        _ut.Text = MissionClock.Universal(0);
        AddChild(_metCaption);
        AddChild(_met);
        AddChild(_groupGap);
        AddChild(_utCaption);
        AddChild(_ut);
        ApplySpacing();
    }

    /// <summary>
    /// Paired with the removal in _ExitTree, so the theme's event holds the clock only while it is
    /// in the tree.
    /// </summary>
    public override void _EnterTree() => AppTheme.Deck.Changed += ApplySpacing;

    public override void _ExitTree() => AppTheme.Deck.Changed -= ApplySpacing;

    /// <summary>
    /// The spaces that ride the interface's scale: inside a group, and between the clock's two groups.
    /// </summary>
    private void ApplySpacing()
    {
        AddThemeConstantOverride("separation",
            Godot.Mathf.RoundToInt(AppTheme.Deck.S(6f)));
        _groupGap.CustomMinimumSize = new Vector2(AppTheme.Deck.S(4f), 0f);
    }

    public override void _Process(double delta)
    {
        var world = World;
        if (world is null || !IsVisibleInTree())
        {
            return;
        }
        var sim = world.SimTime;
        var key = MissionClock.Key(sim);
        if (key != _utKey)
        {
            _utKey = key;
            _ut.Text = MissionClock.Universal(key);
        }
        var start = world.HasActiveVessel
            ? MissionClock.MissionStart(world.ActiveVessel.FlightLog)
            : null;
        var shown = start.HasValue;
        if (_metShown != shown)
        {
            _metShown = shown;
            _metCaption.Visible = shown;
            _met.Visible = shown;
            _groupGap.Visible = shown;
        }
        if (start is not { } met)
        {
            return;
        }
        // MET counts from the mission start: sim 500 and start 200 give Key(300).
        var metKey = MissionClock.Key(sim - met);
        if (metKey == _metKey)
        {
            return;
        }
        _metKey = metKey;
        _met.Text = MissionClock.Met(metKey);
    }
}
