using System;
using System.Collections.Generic;
using Godot;
using GarleZa.Engine;
using GarleZa.Net;
using GarleZa.Persistence;
using GarleZa.UI.Hud;

namespace GarleZa.UI;

/// <summary>
/// A networked session's room chat over a scene (builder, mission studio, flight): a panel with
/// the transcript and a line to type in, the feed of recent lines while it is closed, and the
/// unread count for the chat button's badge. The log lives on <see cref="GameSession.Chat"/>;
/// lines go out through <see cref="GameSession.SendChat"/>. In flight (<see cref="Deck"/>) the
/// transcript opens in the flight deck's chat window where the deck offers one, and recent lines
/// go to the alert stack.
/// </summary>
public partial class ChatOverlay : Control
{
    /// <summary>How long a line stays in the feed in <see cref="ChatDisplayMode.Recent"/>.</summary>
    private const double RecentSeconds = 8.0;
    /// <summary>Lines the feed keeps at once.</summary>
    private const int FeedLines = 4;
    private const float PanelWidth = 360f;
    private const float PanelHeight = 280f;
    private const float Margin = 12f;

    private GameSession _session;
    private readonly VBoxContainer _feed = new() { Name = "Feed", MouseFilter = MouseFilterEnum.Ignore };
    private readonly PanelContainer _panel = new() { Name = "Panel", Visible = false };
    private readonly VBoxContainer _lines = new();
    private readonly ScrollContainer _scroll = new() { SizeFlagsVertical = SizeFlags.ExpandFill };
    private readonly LineEdit _input = new();
    private readonly Label _refusal = UiKit.BodyLabel("", 11, AppTheme.Warning);
    private ChatFieldFocus _focus;
    private Control _aboveFeed;
    private int _shownRevision = -1;
    private long _fedSeq;
    private int _unread = -1;
    private bool _transient;
    private bool _deskRevealed;
    private readonly List<(long Seq, double Shown, Control Line)> _feedLines = new();

    /// <summary>The session whose chat is shown; null hides the overlay.</summary>
    public GameSession Session
    {
        get => _session;
        set
        {
            if (ReferenceEquals(_session, value)) return;
            _session = value;
            _shownRevision = -1;
            // Lines already in the log when the session arrives are history, not news.
            _fedSeq = value?.Chat.LastSeq ?? 0;
            ClearFeed();
        }
    }

    /// <summary>Fill the parent, so the panel and feed can sit at its corners.</summary>
    public bool FitToParent { get; set; }

    /// <summary>Hosted by the flight deck: the transcript prefers the deck's chat window.</summary>
    public bool Deck { get; set; }

    /// <summary>The unread count changed (for the chat button's badge).</summary>
    public Action<int> UnreadChanged;

    /// <summary>Where recent lines go in flight, instead of the overlay's own feed.</summary>
    public AlertStack Stack { get; set; }

    /// <summary>On a touch screen, the part of the window the deck's sheet may cover; the panel sits in it.</summary>
    public Func<HudSheetRegion> SheetRegion { get; set; }

    /// <summary>The top of the desk plane in window pixels, or null where no desk paints it.</summary>
    public Func<float?> ResolveDeskTopPx { get; set; }

    /// <summary>Whether the flight deck offers its chat window now.</summary>
    public Func<bool> DeskWindowAvailable { get; set; }

    /// <summary>Whether the deck's chat window is showing and expanded, so its lines are being read.</summary>
    public Func<bool> DeskWindowReading { get; set; }

    /// <summary>Shows the deck's chat window; the argument tells whether the overlay's own panel
    /// was showing. False when the deck cannot show it now.</summary>
    public Func<bool, bool> RevealDeskWindow { get; set; }

    /// <summary>Puts the deck's chat window back the way it was before it was revealed.</summary>
    public Action ConcealDeskWindow { get; set; }

    /// <summary>Puts the caret in the deck's chat window's line to type into.</summary>
    public Action FocusDeskWindow { get; set; }

    /// <summary>Test seam: how many listeners the unread count has.</summary>
    public int DevUnreadSubscribers => UnreadChanged?.GetInvocationList().Length ?? 0;

    /// <summary>Test seam: tells the listeners the current unread count again.</summary>
    public void DevRaiseUnread() => UnreadChanged?.Invoke(Math.Max(_unread, 0));

    public bool IsOpen => _panel.Visible || _deskRevealed;

    public override void _Ready()
    {
        Name = "ChatOverlay";
        MouseFilter = MouseFilterEnum.Ignore;
        if (FitToParent)
        {
            SetAnchorsPreset(LayoutPreset.FullRect);
        }
        AddChild(_feed);
        UiThemeBinding.AddUiStyleboxOverride(_panel, "panel", AppTheme.Box(
            AppTheme.SurfaceFill(AppTheme.SurfaceRaised, 0.92f), AppTheme.EdgeColor(), 8, 1, 10, 8));
        AddChild(_panel);

        var column = new VBoxContainer();
        _panel.AddChild(column);
        var header = new HBoxContainer();
        var title = UiKit.HeadingLabel(Loc.T("Chat"), 14, AppTheme.TextPrimary, true);
        title.SizeFlagsHorizontal = SizeFlags.ExpandFill;
        header.AddChild(title);
        header.AddChild(UiKit.PlainIconButton(LucideIcons.X, Close));
        column.AddChild(header);
        _lines.SizeFlagsHorizontal = SizeFlags.ExpandFill;
        _scroll.HorizontalScrollMode = ScrollContainer.ScrollMode.Disabled;
        _scroll.AddChild(_lines);
        column.AddChild(_scroll);
        _refusal.Visible = false;
        column.AddChild(_refusal);

        var composer = new HBoxContainer();
        _input.PlaceholderText = Loc.T("Say something to everyone");
        _input.MaxLength = ChatText.MaxLength;
        _input.SizeFlagsHorizontal = SizeFlags.ExpandFill;
        _input.ContextMenuEnabled = false;
        _input.KeepEditingOnTextSubmit = true;
        UiKit.ApplyLineEdit(_input, new Vector2(0f, 40f));
        _input.TextSubmitted += _ => Send();
        composer.AddChild(_input);
        Button send = UiKit.IconButton(LucideIcons.Send, Send, 40f);
        send.FocusMode = FocusModeEnum.None;
        composer.AddChild(send);
        column.AddChild(composer);
        _focus = ChatFieldFocus.Attach(_input, send);
        _focus.Ended = end =>
        {
            if (ChatFocusRules.ClosesChat(end, _transient, SoftKeyboard))
            {
                Close();
            }
            else if (!ChatFocusRules.StaysTransient(end, _transient, SoftKeyboard))
            {
                _transient = false;
            }
        };
    }

    public override void _Process(double delta)
    {
        if (_session == null)
        {
            _panel.Visible = false;
            _feed.Visible = false;
            SetUnread(0);
            return;
        }
        ChatLog log = _session.Chat;
        double now = Time.GetTicksMsec() / 1000.0;
        if (_panel.Visible || DeskWindowReading?.Invoke() == true)
        {
            log.ReadSeq = log.LastSeq;
        }
        if (log.Revision != _shownRevision)
        {
            _shownRevision = log.Revision;
            if (_panel.Visible) RebuildTranscript(log);
            FeedNewLines(log, now);
        }
        SetUnread(CountUnread(log));
        AgeFeed(now);
        Place();
    }

    /// <summary>Opens the transcript: in the deck's chat window where the deck offers one, else
    /// in the overlay's panel. A key or the chat button also takes the keyboard for typing.</summary>
    public void Open(ChatFocusRules.OpenCause cause = ChatFocusRules.OpenCause.ChatButton)
    {
        if (_session == null) return;
        if (Deck && DeskWindowAvailable?.Invoke() == true && RevealDeskWindow?.Invoke(_panel.Visible) == true)
        {
            _deskRevealed = true;
            _panel.Visible = false;
            _session.Chat.ReadSeq = _session.Chat.LastSeq;
            if (ChatFocusRules.TakesFocus(cause)) FocusDeskWindow?.Invoke();
            return;
        }
        _transient = ChatFocusRules.OpensTransiently(cause, _panel.Visible);
        _panel.Visible = true;
        _refusal.Visible = false;
        RebuildTranscript(_session.Chat);
        _session.Chat.ReadSeq = _session.Chat.LastSeq;
        ClearFeed();
        if (ChatFocusRules.TakesFocus(cause))
        {
            ChatFieldFocus.Focus(_input);
        }
    }

    /// <summary>Closes the panel, or hands the deck's chat window back.</summary>
    public void Close()
    {
        if (_input.HasFocus()) _input.ReleaseFocus();
        _panel.Visible = false;
        _transient = false;
        if (_deskRevealed)
        {
            _deskRevealed = false;
            ConcealDeskWindow?.Invoke();
        }
    }

    public void Toggle()
    {
        if (_panel.Visible || (_deskRevealed && DeskWindowReading?.Invoke() != false))
        {
            Close();
        }
        else
        {
            Open(ChatFocusRules.OpenCause.ChatButton);
        }
    }

    /// <summary>Puts a panel above the feed of recent lines (the network stats in flight).</summary>
    public void AttachAboveFeed(Control panel)
    {
        if (_aboveFeed != null && GodotObject.IsInstanceValid(_aboveFeed)) _aboveFeed.QueueFree();
        _aboveFeed = panel;
        _feed.AddChild(panel);
        _feed.MoveChild(panel, 0);
    }

    // ---- shared by every screen that shows chat ----

    /// <summary>The chat button's tooltip: the word and the key bound to open chat, if any.</summary>
    public static string ButtonTooltip()
    {
        UserSettings settings = Bootstrap.Instance?.Settings;
        string binding = settings != null ? GameKeyMap.BindingLabelFor(settings, "chat_open") : null;
        return string.IsNullOrEmpty(binding) ? Loc.T("Chat") : TooltipKeys.Compose(Loc.T("Chat"), binding);
    }

    /// <summary>The round unread counter that sits on a chat button's corner.</summary>
    public static Label NewUnreadBadge(bool initiallyVisible = false, bool deckHost = false)
    {
        var badge = new Label
        {
            Name = "ChatUnread",
            Visible = initiallyVisible,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            MouseFilter = MouseFilterEnum.Ignore,
        };
        float size = deckHost ? AppTheme.Deck.S(16f) : AppTheme.S(18f);
        badge.CustomMinimumSize = new Vector2(size, size);
        badge.AddThemeFontSizeOverride("font_size", AppTheme.FontSize(deckHost ? 10 : 11));
        UiThemeBinding.AddUiColorOverride(badge, "font_color", AppTheme.TextOnArtwork);
        UiThemeBinding.AddUiStyleboxOverride(badge, "normal", AppTheme.Box(
            AppTheme.Danger, AppTheme.Danger, Mathf.RoundToInt(size * 0.5f), 0, 3, 0));
        badge.SetAnchorsPreset(LayoutPreset.TopRight);
        badge.Position = new Vector2(-size * 0.6f, -size * 0.3f);
        return badge;
    }

    /// <summary>Shows the count on a badge, "9+" past nine; zero hides it.</summary>
    public static void ShowUnread(Label badge, int count)
    {
        if (badge == null || !GodotObject.IsInstanceValid(badge)) return;
        badge.Visible = count > 0;
        badge.Text = count > 9 ? "9+" : count.ToString(System.Globalization.CultureInfo.InvariantCulture);
    }

    /// <summary>The settings label of a display mode (a key for <see cref="Loc.T"/>).</summary>
    public static string ModeLabel(ChatDisplayMode mode) => mode switch
    {
        ChatDisplayMode.Always => Loc.Mark("Always"),
        ChatDisplayMode.Hidden => Loc.Mark("Hidden"),
        _ => Loc.Mark("Recent"),
    };

    /// <summary>One line of the transcript: the sender and the text, a system line dimmed, one's own
    /// name in the accent.</summary>
    public static Control LineFor(ChatEntry entry, bool own, Font font)
    {
        bool system = entry.Kind == ChatKind.System;
        Label line = UiKit.BodyLabel(system ? entry.Text : entry.FromName + ": " + entry.Text, 12,
            system ? AppTheme.TextDim : own ? AppTheme.Accent : AppTheme.TextPrimary);
        line.AutowrapMode = TextServer.AutowrapMode.WordSmart;
        line.SizeFlagsHorizontal = SizeFlags.ExpandFill;
        line.MouseFilter = MouseFilterEnum.Ignore;
        if (font != null) line.AddThemeFontOverride("font", font);
        return line;
    }

    /// <summary>Whether this player sent the line.</summary>
    public static bool IsOwnLine(GameSession session, ChatEntry entry)
    {
        string own = session.Hosting ? NetProtocol.HostPeerId : session.Client?.PeerId;
        return entry.Kind == ChatKind.Player && own != null && entry.FromId == own;
    }

    // ---- internals ----

    private static bool SoftKeyboard => DisplayServer.HasFeature(DisplayServer.Feature.VirtualKeyboard);

    private static ChatDisplayMode Mode => Bootstrap.Instance?.Settings.ChatDisplay ?? ChatDisplayMode.Recent;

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
        if (failure != null)
        {
            _refusal.Text = Loc.T(failure);
            _refusal.Visible = true;
            _focus.End(ChatFocusRules.TypingEnd.Refused);
            return;
        }
        _refusal.Visible = false;
        _input.Clear();
        _focus.End(ChatFocusRules.TypingEnd.Sent);
    }

    private void RebuildTranscript(ChatLog log)
    {
        foreach (Node child in _lines.GetChildren()) child.QueueFree();
        List<ChatEntry> history = log.Snapshot();
        if (history.Count == 0)
        {
            _lines.AddChild(UiKit.BodyLabel(Loc.T("No messages yet."), 12, AppTheme.TextDim));
        }
        foreach (ChatEntry entry in history)
        {
            _lines.AddChild(LineFor(entry, IsOwnLine(_session, entry), null));
        }
        // The newest line is at the bottom once the container has laid the lines out.
        Callable.From(() => _scroll.ScrollVertical = (int)_scroll.GetVScrollBar().MaxValue).CallDeferred();
    }

    /// <summary>Lines that arrived since the last look go to the feed (or the alert stack in
    /// flight), unless the transcript is in view or the mode hides them.</summary>
    private void FeedNewLines(ChatLog log, double now)
    {
        ChatDisplayMode mode = Mode;
        bool reading = _panel.Visible || DeskWindowReading?.Invoke() == true;
        foreach (ChatEntry entry in log.Snapshot())
        {
            if (entry.Seq <= _fedSeq) continue;
            _fedSeq = entry.Seq;
            if (reading || mode == ChatDisplayMode.Hidden) continue;
            bool own = IsOwnLine(_session, entry);
            if (Stack != null)
            {
                string text = entry.Kind == ChatKind.System ? entry.Text : entry.FromName + ": " + entry.Text;
                Stack.Push("chat-" + entry.Seq, text, own ? AppTheme.Accent : AppTheme.TextOnArtwork,
                    mode == ChatDisplayMode.Always ? null : (float)RecentSeconds);
                continue;
            }
            Control line = LineFor(entry, own, null);
            _feed.AddChild(line);
            _feedLines.Add((entry.Seq, now, line));
        }
        while (_feedLines.Count > FeedLines)
        {
            _feedLines[0].Line.QueueFree();
            _feedLines.RemoveAt(0);
        }
    }

    /// <summary>In Recent mode a fed line leaves after its time; Always keeps the latest ones.</summary>
    private void AgeFeed(double now)
    {
        _feed.Visible = !_panel.Visible && Mode != ChatDisplayMode.Hidden;
        if (Mode != ChatDisplayMode.Recent) return;
        for (int i = _feedLines.Count - 1; i >= 0; i--)
        {
            if (now - _feedLines[i].Shown < RecentSeconds) continue;
            _feedLines[i].Line.QueueFree();
            _feedLines.RemoveAt(i);
        }
    }

    private void ClearFeed()
    {
        foreach (var fed in _feedLines) fed.Line.QueueFree();
        _feedLines.Clear();
    }

    private static int CountUnread(ChatLog log)
    {
        int unread = 0;
        foreach (ChatEntry entry in log.Snapshot())
        {
            if (entry.Seq > log.ReadSeq && entry.Kind == ChatKind.Player) unread++;
        }
        return unread;
    }

    private void SetUnread(int count)
    {
        if (count == _unread) return;
        _unread = count;
        UnreadChanged?.Invoke(count);
    }

    /// <summary>The panel goes in the deck's sheet region on a touch screen, below the desk
    /// plane where one paints, and else in the lower left; the feed sits above the panel's place.</summary>
    private void Place()
    {
        Vector2 area = Size.X > 0 && Size.Y > 0 ? Size : GetViewportRect().Size;
        float margin = AppTheme.S(Margin);
        var size = new Vector2(Mathf.Min(AppTheme.S(PanelWidth), area.X - 2 * margin),
            Mathf.Min(AppTheme.S(PanelHeight), area.Y - 2 * margin));
        var position = new Vector2(margin, area.Y - margin - size.Y);
        if (SheetRegion != null && AppTheme.IsMobile && SheetRegion() is var region
            && region.Right > region.Left && region.Bottom > region.Top)
        {
            position = new Vector2(region.Left, region.Top);
            size = new Vector2(region.Right - region.Left, Mathf.Min(size.Y, region.Bottom - region.Top));
        }
        else if (ResolveDeskTopPx?.Invoke() is { } top)
        {
            position = new Vector2(margin, top);
        }
        _panel.Position = position;
        _panel.Size = size;
        _feed.Position = new Vector2(position.X, Mathf.Max(0f, position.Y + size.Y - _feed.Size.Y));
        _feed.Size = new Vector2(size.X, 0f);
    }
}
