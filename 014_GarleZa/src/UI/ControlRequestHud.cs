using Godot;
using GarleZa.Core.Sim;
using GarleZa.Engine.Audio;
using GarleZa.Net;
using GarleZa.UI.Hud;

namespace GarleZa.UI;

/// <summary>
/// The multiplayer control-request strip (item 15). One tile that reads its
/// state and flips between ASK / CANCEL, plus GRANT / DENY:
///   * no prompt, may ask    → `ASK CONTROL` (or `CANCEL ASK` while waiting)
///   * a prompt to answer    → GRANT / DENY, with the asker's name
/// The strip hides while neither side has anything pending.
/// </summary>
public sealed partial class ControlRequestHud : Control
{
    public GameSession Session;

    HBoxContainer _strip;
    DeckCard _questionCard;
    DeckText _question;
    BaseButton _askButton, _grantButton, _denyButton;
    BaseButton[] _tiles = System.Array.Empty<BaseButton>();
    /// <summary>
    /// Both flags start true so the first shown frame hides whichever of ASK or GRANT/DENY does not
    /// apply, since tiles start visible.
    /// </summary>
    bool _lastAsk = true, _lastPrompt = true, _lastPending;
    string _lastAsker;
    bool _lastQuestionPending;
    bool _lastVisible;
    bool _touchTiles;

    /// <summary>Physical panel edges for the shared MFD body, if shown.</summary>
    public Rect2? PanelGlobalRect =>
        IsNodeReady() && _strip.IsVisibleInTree() ? _strip.GetGlobalRect() : null;

    public override void _Ready()
    {
        SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
        // The full-rect control must let input through, or it would swallow clicks across the
        // whole viewport.
        MouseFilter = MouseFilterEnum.Ignore;

        // Width/placement is left to the host that adopts this strip (see
        // PlaceStripIn). The anchors here only size the control to the viewport.
        _strip = new HBoxContainer
        {
            Name = "ControlRequest", Visible = false, MouseFilter = MouseFilterEnum.Ignore,
            Alignment = BoxContainer.AlignmentMode.Center,
            SizeFlagsHorizontal = SizeFlags.ShrinkCenter,
            SizeFlagsVertical = SizeFlags.ShrinkEnd,
        };
        AddChild(_strip);

        _questionCard = new DeckCard { Interactive = false, Visible = false,
            SizeFlagsHorizontal = SizeFlags.ShrinkCenter,
            SizeFlagsVertical = SizeFlags.ShrinkCenter };
        _question = new DeckText { Color = AppTheme.Deck.Ink, FontToken = 12,
            SizeFlagsVertical = SizeFlags.ShrinkCenter };
        _questionCard.AddChild(_question);
        _strip.AddChild(_questionCard);

        _askButton = MakeAction(() =>
        {
            if (Session == null)
                return;
            // Reads live session state rather than the cached label, so the tap matches what the
            // session will do.
            if (Session.ControlRequestPending)
                Session.CancelControlRequest();
            else
                Session.RequestControl();
        });
        _grantButton = MakeAction(() => Session?.AnswerControlPrompt(true));
        _denyButton = MakeAction(() => Session?.AnswerControlPrompt(false));
        _tiles = new[] { _askButton, _grantButton, _denyButton };
        foreach (var tile in _tiles)
            _strip.AddChild(tile);

        AddToGroup("responsive_ui");
        RefreshResponsiveLayout();
    }

    /// <summary>Adopt this strip as a child of a new host, which then decides
    /// where it sits.</summary>
    public void PlaceStripIn(System.Action<Control> place)
    {
        // The caller must parent the strip inside place; otherwise it drops out of the tree and
        // PanelGlobalRect becomes null.
        RemoveChild(_strip);
        place(_strip);
    }

    public void RefreshResponsiveLayout()
    {
        // The responsive_ui group may call this before _Ready has built the tiles.
        if (_tiles.Length == 0)
            return;
        _touchTiles = !AppTheme.UseDesktopFlightHud;
        foreach (var tile in _tiles)
            if (tile is DeckKey k)
                k.Touch = _touchTiles;
        _strip.AddThemeConstantOverride("separation",
            Mathf.RoundToInt(AppTheme.Deck.S(6f)));
        SetTileText(_grantButton, Loc.T("GRANT"));
        SetTileText(_denyButton, Loc.T("DENY"));
        // Uses the cached pending state, so a relayout keeps CANCEL ASK while waiting.
        SetTileText(_askButton, AskText(_lastPending));
    }

    static string AskText(bool pending) => pending ? Loc.T("CANCEL ASK") : Loc.T("ASK CONTROL");

    static void SetTileText(BaseButton tile, string text)
    {
        if (tile is DeckKey key)
            key.Text = text;
    }

    static BaseButton MakeAction(System.Action onTap)
    {
        var tile = new DeckKey
        {
            MouseFilter = MouseFilterEnum.Stop,   // keep clicks away from the canvas
            SizeFlagsVertical = SizeFlags.ShrinkCenter,
            Touch = !AppTheme.UseDesktopFlightHud,
        };
        UiAudio.MutePressSound(tile);
        TouchTapHandler.Attach(tile, onTap);
        return tile;
    }

    /// <summary>
    /// False when the strip is hidden or not yet ready.
    /// </summary>
    public bool IsPointOverControls(Vector2 point)
    {
        var rect = PanelGlobalRect;
        return rect.HasValue && rect.Value.HasPoint(point);
    }

    public override void _Process(double delta)
    {
        var s = Session;
        var prompt = s?.ControlPrompt;
        // No one may ask while a prompt is open, so the pilot sees only GRANT/DENY.
        var ask = s != null && prompt == null && s.CanRequestControl;

        var anyVisible = prompt.HasValue || ask;
        if (anyVisible != _lastVisible)
        {
            _strip.Visible = anyVisible;
            _lastVisible = anyVisible;
        }
        // While hidden, the cached flags stay as they were, so the tiles resync when the strip
        // reappears.
        if (!anyVisible || s == null)
            return;

        if (ask != _lastAsk)
        {
            _askButton.Visible = ask;
            _lastAsk = ask;
        }
        if (prompt.HasValue != _lastPrompt)
        {
            _grantButton.Visible = prompt.HasValue;
            _denyButton.Visible = prompt.HasValue;
            _lastPrompt = prompt.HasValue;
        }

        // Tile text is the button's only state marker — repainting it every
        // frame would mean a dozen LocTable lookups and a label layout per
        // frame, so it flips only when the state actually changes.
        var pending = ask && s.ControlRequestPending;
        if (pending != _lastPending)
        {
            _lastPending = pending;
            SetTileText(_askButton, AskText(pending));
        }

        var asker = prompt?.RequesterName;
        // Pending is compared too, because the waiting line depends on it even when the asker
        // stays null.
        if (asker != _lastAsker || pending != _lastQuestionPending)
        {
            _lastAsker = asker;
            _lastQuestionPending = pending;
            var text = asker != null
                ? Loc.F("{0} asks for the controls", asker)
                : pending ? Loc.T("Waiting for the pilot") : "";
            _question.Text = text;
            // With no asker and nothing pending, the card hides instead of showing an empty box.
            _questionCard.Visible = text.Length > 0;
        }
    }
}
