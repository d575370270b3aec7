using System;
using System.Collections.Generic;
using Godot;
using GarleZa.Core.Hud;
using GarleZa.UI;

namespace GarleZa.UI.Hud;

// <summary>The edit toolbar. A line of flowing groups, the phase switch and the scale first, with the two
// window rows beneath.</summary>
public partial class HudEditBar : DeckPanel
{
    public Action<int> StepContext;
    public Action<string> ToggleInstrument;
    public Action ToggleAllContexts;
    public Action<int> ScaleChanged;
    public Action ToggleSimple;
    public Action Reset;
    public Action Done;
    public Action CopyCode;
    public Action PasteCode;
    public Action NewWindow;
    DeckText _contextName, _contextMode;
    DeckTape _scale;
    DeckText _scaleValue;
    DeckAnnunciator _simple, _allContexts, _onePhase;
    // Each window's key beside its id, for Sync to light.
    readonly List<(string Id, DeckAnnunciator Key)> _instrumentKeys = new();
    bool _built;
    bool _scopeAll = true;
    GridContainer _grid;
    HFlowContainer _windowsRow;
    HFlowContainer _customRow;
    DeckText _customCaption;

    // <summary>A two-column grid: each line's caption on the left and its controls on the right, the controls
    // flowing onto more lines where the panel is narrow.</summary>
    public void Build(IReadOnlyList<HudInstrumentInfo> instruments, string doneHint)
    {
        // Build runs once per bar, and a second call leaves everything as it is. Only the window
        // rows can be drawn again, through BuildWindowRows.
        if (_built) return;
        _built = true;
        Name = "HudEditBar";
        _grid = new GridContainer
        {
            Columns = 2,
            MouseFilter = MouseFilterEnum.Ignore
        };
        _grid.AddThemeConstantOverride("h_separation", Mathf.RoundToInt(AppTheme.Deck.S(14f)));
        _grid.AddThemeConstantOverride("v_separation", Mathf.RoundToInt(AppTheme.Deck.S(6f)));
        AddChild(_grid);

        // The grid fills in pairs, left column then right, so every caption must be added just
        // before its controls or every later line shifts a column.
        _grid.AddChild(Caption(Loc.T("ARRANGE HUD"), true));
        var topLine = new HBoxContainer
        {
            MouseFilter = MouseFilterEnum.Ignore,
            SizeFlagsHorizontal = SizeFlags.ExpandFill
        };
        _grid.AddChild(topLine);
        var topBar = Flow();
        topBar.SizeFlagsHorizontal = SizeFlags.ExpandFill;
        topLine.AddChild(topBar);
        var context = Group(topBar);
        context.AddChild(new DeckText { Text = Loc.T("Phase"), Color = AppTheme.Deck.Label, FontToken = 12 });
        var prev = new DeckKey { Arrow = DeckChrome.Direction.Left, TooltipText = Loc.T("Previous flight phase") };
        prev.Pressed += () => StepContext?.Invoke(-1);
        context.AddChild(prev);
        _contextName = new DeckText { Color = AppTheme.Deck.Ink, FontToken = 14, HoldWidth = true };
        context.AddChild(_contextName);
        _contextMode = new DeckText { Color = AppTheme.Deck.Unit, FontToken = 11, HoldWidth = true };
        context.AddChild(_contextMode);
        var next = new DeckKey { Arrow = DeckChrome.Direction.Right, TooltipText = Loc.T("Next flight phase") };
        next.Pressed += () => StepContext?.Invoke(1);
        context.AddChild(next);

        topBar.AddChild(new DeckRule());
        var scaleGroup = Group(topBar);
        scaleGroup.AddChild(new DeckText { Text = Loc.T("HUD scale"), Color = AppTheme.Deck.Label, FontToken = 12 });
        // Step 1/30 of the 0 to 1 tape is 150 / 30 = 5 points of scale per notch.
        _scale = new DeckTape
        {
            Interactive = true, ShowNumbers = false, DesignLength = 112f,
            Step = 1f / 30f,
            SizeFlagsVertical = SizeFlags.ShrinkCenter
        };
        _scale.ValueChanged = value => ScaleChanged?.Invoke(PercentOf(value));
        scaleGroup.AddChild(_scale);
        // Placeholder until the first Sync writes the layout's own scale.
        _scaleValue = new DeckText { Color = AppTheme.Deck.Ink, FontToken = 14, AlignRight = true, HoldWidth = true, Text = "200 %" };
        scaleGroup.AddChild(_scaleValue);

        topBar.AddChild(new DeckRule());
        var show = Group(topBar);
        _simple = new DeckAnnunciator { Text = Loc.T("Simple"), TooltipText = Loc.T("Hide every window: the classic readout") };
        _simple.Pressed += () => ToggleSimple?.Invoke();
        show.AddChild(_simple);
        var reset = new DeckKey { Text = Loc.T("Reset"), TooltipText = Loc.T("Every window back to its stock place and phases") };
        reset.Pressed += () => Reset?.Invoke();
        show.AddChild(reset);

        // These keys are made only if the handlers are assigned before Build. A handler assigned
        // later is called by an existing key but adds no missing one.
        if (CopyCode != null || PasteCode != null)
        {
            topBar.AddChild(new DeckRule());
            var codes = Group(topBar);
            if (CopyCode != null)
            {
                var copy = new DeckKey { Text = Loc.T("Copy code"), TooltipText = Loc.T("Copy this whole HUD as a code to share") };
                copy.Pressed += () => CopyCode?.Invoke();
                codes.AddChild(copy);
            }
            if (PasteCode != null)
            {
                var paste = new DeckKey { Text = Loc.T("Paste code"), TooltipText = Loc.T("Use a HUD someone shared as a code") };
                paste.Pressed += () => PasteCode?.Invoke();
                codes.AddChild(paste);
            }
        }

        // Done sits on the top line rather than in the flow, so it never wraps away from the end.
        // ShrinkBegin keeps it at the top when the flow wraps to several lines.
        var done = new DeckKey { Text = Loc.T("Done"), Hint = doneHint, SizeFlagsVertical = Control.SizeFlags.ShrinkBegin };
        done.Pressed += () => Done?.Invoke();
        topLine.AddChild(done);

        _grid.AddChild(Caption(Loc.T("Windows")));
        _windowsRow = Flow();
        _grid.AddChild(_windowsRow);
        // This caption and its row are hidden together at the end of BuildWindowRows, so the
        // two-column pairing holds.
        _customCaption = Caption(Loc.T("Yours"));
        _grid.AddChild(_customCaption);
        _customRow = Flow();
        _grid.AddChild(_customRow);
        BuildWindowRows(instruments);
    }

    // <summary>Empty the two window rows and draw them again.</summary>
    public void BuildWindowRows(IReadOnlyList<HudInstrumentInfo> instruments)
    {
        // QueueFree is deferred, and a window closed a moment ago would still be sitting in the row for
        // the rebuild to draw a second time, so it is removed as well as freed.
        foreach (var row in new Container[] { _windowsRow, _customRow })
            for (var i = row.GetChildCount() - 1; i >= 0; i--)
            {
                var child = row.GetChild(i);
                row.RemoveChild(child);
                child.QueueFree();
            }
        _instrumentKeys.Clear();
        // Built-in windows first across one row, yours on the next: once there are many more than ship with the
        // game, telling them apart at a glance is worth the second row.
        var mine = 0;
        foreach (var info in instruments)
        {
            // Instruments not hosted as windows get no key, and Sync never lights them.
            if ((info.Hosts & HudHosts.Window) == 0) continue;
            var custom = info.Id.StartsWith("custom:", StringComparison.Ordinal);
            if (custom) mine++;
            var id = info.Id;
            var key = new DeckAnnunciator { Text = Loc.T(info.Title) };
            key.Pressed += () => ToggleInstrument?.Invoke(id);
            (custom ? _customRow : _windowsRow).AddChild(key);
            _instrumentKeys.Add((id, key));
        }
        // Both scope keys are made anew on every rebuild, so their lamps stay dark until the next
        // Sync.
        _allContexts = new DeckAnnunciator
        {
            Text = Loc.T("All phases"),
            TooltipText = Loc.T("Showing or closing a window applies to every flight phase")
        };
        // The two keys act as a pair over one toggle. Pressing the key already lit does nothing,
        // so a press can only move the scope toward the key pressed. This relies on _scopeAll from
        // the last Sync, which is true before any Sync.
        _allContexts.Pressed += () => { if (!_scopeAll) ToggleAllContexts?.Invoke(); };
        _onePhase = new DeckAnnunciator
        {
            Text = Loc.T("Only in phase"),
            TooltipText = Loc.T("Showing or closing a window applies to the phase shown here only")
        };
        _onePhase.Pressed += () => { if (_scopeAll) ToggleAllContexts?.Invoke(); };

        // NewWindow must be set before this runs, or the key is left out until the next rebuild.
        if (NewWindow != null)
        {
            var make = new DeckKey
            {
                Text = Loc.T("New window"),
                TooltipText = Loc.T("Make a window of your own rows, formulas and buttons")
            };
            make.Pressed += () => NewWindow?.Invoke();
            // Beside yours where there are any, at the end of the built-in row where there are none; so it is
            // never alone on a row of its own.
            if (mine == 0)
            {
                _windowsRow.AddChild(new DeckRule());
                _windowsRow.AddChild(make);
            }
            else _customRow.AddChild(make);
        }
        // The scope group always ends the built-in row, after the New window key when there are
        // none of yours.
        _windowsRow.AddChild(new DeckRule());
        var scope = Group(_windowsRow);
        scope.AddChild(new DeckText { Text = Loc.T("Applies to"), Color = AppTheme.Deck.Label, FontToken = 12 });
        scope.AddChild(_allContexts);
        scope.AddChild(_onePhase);
        // With none of yours there is no second line, so its label goes too rather than standing over an empty line.
        _customRow.Visible = mine > 0;
        _customCaption.Visible = mine > 0;
    }

    /// <summary>
    /// A fixed minimum height and ShrinkBegin keep each caption level with the first line of its
    /// controls, even when they wrap to more.
    /// </summary>
    static DeckText Caption(string text, bool title = false) => new()
    {
        Text = text,
        Color = title ? AppTheme.Deck.Title : AppTheme.Deck.Label,
        FontToken = title ? 11 : 12,
        Bold = title,
        CustomMinimumSize = new Vector2(0f, AppTheme.Deck.S(24f)),
        SizeFlagsVertical = Control.SizeFlags.ShrinkBegin
    };

    static HFlowContainer Flow()
    {
        var flow = new HFlowContainer { MouseFilter = MouseFilterEnum.Ignore, SizeFlagsHorizontal = Control.SizeFlags.ExpandFill };
        var gap = Mathf.RoundToInt(AppTheme.Deck.S(6f));
        flow.AddThemeConstantOverride("h_separation", gap);
        flow.AddThemeConstantOverride("v_separation", gap);
        return flow;
    }

    static HBoxContainer Group(Control parent)
    {
        var group = new HBoxContainer { MouseFilter = MouseFilterEnum.Ignore };
        group.AddThemeConstantOverride("separation", Mathf.RoundToInt(AppTheme.Deck.S(6f)));
        parent.AddChild(group);
        return group;
    }

    // The tape runs 0 to 1 over 50 to 200 %, snapped as the layout snaps its scale.
    internal static int PercentOf(float value) => HudLayout.SnapScale(Mathf.RoundToInt(50f + value * 150f));

    // <summary>Paint the live state onto the controls.</summary>
    public void Sync(HudContext edited, bool live, HudLayout layout, bool allContexts)
    {
        _contextName.Text = HudContexts.Name(edited);
        _contextMode.Text = live ? Loc.T("(auto)") : Loc.T("(editing)");
        foreach (var (id, key) in _instrumentKeys) key.State = layout.IsVisible(edited, id) ? DeckAnnunciator.Lamp.On : DeckAnnunciator.Lamp.Off;
        _scopeAll = allContexts;
        _allContexts.State = allContexts ? DeckAnnunciator.Lamp.On : DeckAnnunciator.Lamp.Off;
        // This replaces the "Only in phase" text from the rebuild with the phase being edited.
        _onePhase.Text = Loc.F("Only {0}", HudContexts.Name(edited));
        _onePhase.State = allContexts ? DeckAnnunciator.Lamp.Off : DeckAnnunciator.Lamp.On;
        _simple.State = layout.Simple ? DeckAnnunciator.Lamp.On : DeckAnnunciator.Lamp.Off;
        // The inverse of PercentOf: 125 % puts the tape at (125 - 50) / 150 = 0.5.
        _scale.Value = (layout.ScalePercent - 50) / 150f;
        // This shows the layout's percent even when the screen draws smaller. The amber colour
        // below marks that case.
        _scaleValue.Text = layout.ScalePercent + " %";
        // On a screen short of room the HUD is drawn smaller whatever the layout says, and the
        // number and the slider's tooltip say as much rather than silently lying.
        var capped = AppTheme.Deck.HudScaleCapped;
        _scaleValue.Color = capped ? AppTheme.Deck.Amber : AppTheme.Deck.Ink;
        var cap = capped ? Loc.F("This screen shows the HUD at up to {0} %", AppTheme.Deck.HudScaleLimitPercent) : "";
        // Re-assign only when the text actually differs. A hovered DeckTape re-queries its tooltip every
        // frame and tries to replace its open popup, which is what reopened it after the screen changed.
        if (_scale.TooltipText != cap) _scale.TooltipText = cap;
    }
}
