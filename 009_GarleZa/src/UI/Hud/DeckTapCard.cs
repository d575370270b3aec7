using System;
using Godot;
using GarleZa;
using GarleZa.Engine.Audio;

namespace GarleZa.UI.Hud;

/// <summary>Tap-opened quick card with notes and action items. Tap anywhere outside it
/// to dismiss.</summary>
public partial class DeckTapCard : DeckContextPanel
{
    // Design width of the card; notes wrap at no less than this, minus padding.
    private const float DesignWidth = 236f;
    private const float MaxDesignWidth = 380f;
    private const double CopiedMarkSeconds = 1.5;
    private bool _fitQueued;

    private readonly VBoxContainer _notes = new() { MouseFilter = MouseFilterEnum.Ignore };
    private readonly GridContainer _actions = new()
    {
        Columns = 2,
        MouseFilter = MouseFilterEnum.Ignore
    };
    private int _requestedColumns = 2;

    public DeckTapCard()
    {
        // Tap-card style: dismisses on any tap outside it.
        Width = DesignWidth;
        Outside = OutsidePress.CloseOnTap;
    }

    public override void _Ready()
    {
        base._Ready();
        _notes.AddThemeConstantOverride("separation", Mathf.RoundToInt(AppTheme.Deck.S(2)));
        _actions.AddThemeConstantOverride("h_separation", Mathf.RoundToInt(AppTheme.Deck.S(4)));
        _actions.AddThemeConstantOverride("v_separation", Mathf.RoundToInt(AppTheme.Deck.S(4)));
        _actions.SizeFlagsHorizontal = SizeFlags.ExpandFill;
        Body.AddChild(_notes);
        Body.AddChild(_actions);

        Resized += QueueFit;
    }

    /// <summary>Opens a tap card under <paramref name="parent"/> at <paramref name="screenPos"/>.
    /// With <paramref name="aroundPoint"/> the card is first placed beside that point.
    /// The card frees itself once closed (after a short delay when shown as a sheet).</summary>
    public static DeckTapCard OpenBeside(Node parent, string title, Vector2 screenPos,
        bool aroundPoint = false)
    {
        var card = new DeckTapCard { Title = title };
        parent.AddChild(card);
        card.Closed += () =>
        {
            if (!GodotObject.IsInstanceValid(card))
            {
                return;
            }
            if (card.Sheet)
            {
                // processAlways keeps the timer running while the tree is paused; the card may be
                // gone when it fires.
                card.GetTree().CreateTimer(0.2, processAlways: true).Timeout +=
                    () => { if (GodotObject.IsInstanceValid(card)) card.QueueFree(); };
            }
            else
            {
                card.QueueFree();
            }
        };
        if (aroundPoint)
        {
            card.PlaceBeside(screenPos, null);
        }
        card.Open(new Rect2(screenPos, Vector2.Zero));
        return card;
    }

    public void AddNote(string text)
    {
        _notes.AddChild(new DeckParagraph { Text = text, WrapWidth = NoteWrapWidth() });
        QueueFit();
    }

    /// <summary>A note shown as a warning row built by DeckAdvice.</summary>
    public void AddNotice(string text)
    {
        _notes.AddChild(DeckAdvice.Create(NoteWrapWidth(), text).Item1);
        QueueFit();
    }

    /// <summary>The title's "copy" affordance: copies <paramref name="name"/> to the
    /// clipboard, then says so for a moment before returning to the plain word.</summary>
    public void AddCopyKey(string name)
    {
        TitleKey = Loc.T("Copy");
        TitleKeyPressed += () =>
        {
            DisplayServer.ClipboardSet(name);
            TitleKey = Loc.T("Copied");
            // The card may be freed before 1.5 s pass.
            GetTree().CreateTimer(CopiedMarkSeconds, processAlways: true).Timeout +=
                () => { if (GodotObject.IsInstanceValid(this)) TitleKey = Loc.T("Copy"); };
        };
    }

    public void SetActionColumns(int columns)
    {
        // Zero or negative counts become one column.
        _requestedColumns = Math.Max(1, columns);
        QueueFit();
    }

    /// <summary>Adds a menu item to the card's action grid; pressing it clicks, closes the
    /// card (unless <paramref name="closesCard"/> is false) and runs <paramref name="action"/>.
    /// Returns the item.</summary>
    public BaseButton AddAction(string text, Action action, bool enabled = true,
        bool destructive = false, string tooltip = null, bool closesCard = true)
    {
        var item = new DeckMenuItem
        {
            Text = text,
            Destructive = destructive,
            Disabled = !enabled,
            Touch = AppTheme.IsMobile,
            SizeFlagsHorizontal = SizeFlags.ExpandFill
        };
        if (tooltip != null)
        {
            item.TooltipText = tooltip;
        }
        // Close comes before action; freeing is queued, so action still runs while the card
        // exists.
        item.Pressed += () =>
        {
            UiAudio.Instance?.PlayClick();
            if (closesCard) Close();
            action();
        };
        _actions.AddChild(item);
        QueueFit();
        return item;
    }

    /// <summary>Fit once children have measured at their final font.</summary>
    private void QueueFit()
    {
        if (_fitQueued)
        {
            return;
        }
        // Several adds in one frame share one deferred Fit.
        _fitQueued = true;
        Callable.From(Fit).CallDeferred();
    }

    private void Fit()
    {
        // Cleared first so a resize caused by this pass can queue another, and an early return
        // never blocks later fits.
        _fitQueued = false;
        // The deferred call can land after the card was freed or left the tree.
        if (!GodotObject.IsInstanceValid(this) || !IsInsideTree())
        {
            return;
        }

        float widestAction = 0f;
        int actionCount = 0;
        for (int index = 0; index < _actions.GetChildCount(); index++)
        {
            if (_actions.GetChild(index) is not Control child || !child.Visible)
            {
                continue;
            }
            widestAction = Mathf.Max(widestAction, child.GetCombinedMinimumSize().X);
            actionCount++;
        }
        int separation = _actions.GetThemeConstant("h_separation");
        float usable = Sheet
            ? SheetWidth - 2f * AppTheme.Deck.S(PadX)
            : AppTheme.Deck.S(MaxDesignWidth - 2f * PadX);
        // At least one column and at most one per visible action; no actions gives one.
        int columns = Math.Clamp(_requestedColumns, 1, Math.Max(1, actionCount));
        // Widest 120, separation 8, usable 300: three columns need 376, so this drops to two,
        // which need 248.
        while (columns > 1 && columns * widestAction + (columns - 1) * separation > usable)
        {
            columns--;
        }
        if (_actions.Columns != columns)
        {
            _actions.Columns = columns;
        }

        // Sheet mode and grid width may have changed since each note was added.
        float wrap = NoteWrapWidth();
        for (int index = 0; index < _notes.GetChildCount(); index++)
        {
            if (_notes.GetChild(index) is DeckParagraph note)
            {
                note.WrapWidth = wrap;
            }
            // Rows the card builds around a note (the warning row).
            else if (_notes.GetChild(index) is MarginContainer row && row.GetChildCount() > 0
                && row.GetChild(0) is DeckParagraph rowNote)
            {
                // A warning row is a MarginContainer whose first child is a DeckParagraph; it gets
                // the wrap DeckAdvice derives from the note width.
                rowNote.WrapWidth = DeckAdvice.WrapFor(wrap);
            }
        }
    }

    private float NoteWrapWidth()
    {
        float fontScale = AppTheme.Deck.S(1f);
        // Guards the division by scale below.
        if (fontScale <= 0f)
        {
            return DesignWidth - 2f * PadX;
        }
        // On a sheet a note reaches across the sheet; otherwise it is at least as wide
        // as the action grid.
        float widestChildPx = Sheet ? SheetWidth / fontScale - 2f * PadX : _actions.GetCombinedMinimumSize().X / fontScale;
        // Floored design units, never below design width minus padding: a 600 px grid at scale 2
        // gives 300.
        return Mathf.Max(DesignWidth - 2f * PadX, Mathf.Floor(widestChildPx));
    }

}
