using Godot;
using GarleZa.Core.Hud;
using GarleZa.Net;

namespace GarleZa.UI.Hud;

/// <summary>
/// The session's chat as a HUD window: the transcript, newest at the bottom, and a line to
/// type into. The transcript is rebuilt only when the log's revision moves, and lines shown in
/// the window count as read.
/// </summary>
public sealed class ChatInstrument : IHudInstrument
{
    private readonly HudServices _services;
    private VBoxContainer _lines;
    private ScrollContainer _scroll;
    private LineEdit _input;
    private Label _refusal;
    private ChatFieldFocus _focus;
    private GameSession _session;
    private int _shownRevision = -1;
    private string _mini = "";

    public ChatInstrument(HudServices services) => _services = services;

    public string Id => "chat";
    public string Title => Loc.T("Chat");
    public bool HasContent => _session != null;
    public string EmptyText => Loc.T("Chat opens in a shared session");
    public string MiniSummary => _mini;

    public bool IsRelevant(HudContext context) => true;

    public Control BuildContent()
    {
        var column = new VBoxContainer { Name = "Chat" };
        column.AddThemeConstantOverride("separation", Mathf.RoundToInt(AppTheme.Deck.S(4f)));
        _scroll = new ScrollContainer
        {
            CustomMinimumSize = new Vector2(0f, AppTheme.Deck.S(120f)),
            SizeFlagsVertical = Control.SizeFlags.ExpandFill,
            HorizontalScrollMode = ScrollContainer.ScrollMode.Disabled,
        };
        _lines = new VBoxContainer { SizeFlagsHorizontal = Control.SizeFlags.ExpandFill };
        _scroll.AddChild(_lines);
        column.AddChild(_scroll);
        _refusal = new Label { Visible = false, AutowrapMode = TextServer.AutowrapMode.WordSmart };
        _refusal.AddThemeColorOverride("font_color", AppTheme.Deck.Red);
        column.AddChild(_refusal);
        _input = new LineEdit
        {
            PlaceholderText = Loc.T("Say something to everyone"),
            MaxLength = ChatText.MaxLength,
            SizeFlagsHorizontal = Control.SizeFlags.ExpandFill,
        };
        _input.TextSubmitted += _ => Send();
        column.AddChild(_input);
        // Typing hands focus back once it ends, so the line never keeps the flight's hotkeys.
        _focus = ChatFieldFocus.Attach(_input);
        _shownRevision = -1;
        return column;
    }

    public void Refresh(HudFrame frame)
    {
        var session = _services.Chat()?.Session;
        if (!ReferenceEquals(session, _session))
        {
            _session = session;
            _shownRevision = -1;
        }
        if (_session == null)
        {
            _mini = "";
            return;
        }
        ChatLog log = _session.Chat;
        if (log.Revision != _shownRevision)
        {
            _shownRevision = log.Revision;
            Rebuild(log);
        }
        // What the open window shows has been read.
        if (_lines.IsVisibleInTree()) log.ReadSeq = log.LastSeq;
    }

    /// <summary>Puts the caret in the line to type into, once the window is in the tree.</summary>
    public void FocusInput()
    {
        if (_input != null) ChatFieldFocus.Focus(_input);
    }

    private void Rebuild(ChatLog log)
    {
        foreach (Node child in _lines.GetChildren()) child.QueueFree();
        var history = log.Snapshot();
        if (history.Count == 0)
            _lines.AddChild(UiKit.BodyLabel(Loc.T("No messages yet."), 12, AppTheme.TextDim));
        foreach (ChatEntry entry in history)
            _lines.AddChild(ChatOverlay.LineFor(entry, ChatOverlay.IsOwnLine(_session, entry), AppTheme.HudFont));
        _mini = history.Count == 0 ? ""
            : history[^1].Kind == ChatKind.System ? history[^1].Text
            : history[^1].FromName + ": " + history[^1].Text;
        // The newest line is at the bottom once the container has laid the lines out.
        Callable.From(() => _scroll.ScrollVertical = (int)_scroll.GetVScrollBar().MaxValue).CallDeferred();
    }

    private void Send()
    {
        if (_session == null) return;
        if (ChatText.Clean(_input.Text).Length == 0)
        {
            _input.Clear();
            _focus.End(ChatFocusRules.TypingEnd.EmptyEnter);
            return;
        }
        string failure = _session.SendChat(_input.Text);
        _refusal.Visible = failure != null;
        if (failure != null)
        {
            _refusal.Text = Loc.T(failure);
            _focus.End(ChatFocusRules.TypingEnd.Refused);
            return;
        }
        _input.Clear();
        _focus.End(ChatFocusRules.TypingEnd.Sent);
    }
}
