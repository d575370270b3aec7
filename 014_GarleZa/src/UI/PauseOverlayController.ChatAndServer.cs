using System;
using System.Collections.Generic;
using System.Globalization;
using Godot;
using GarleZa;
using GarleZa.Core.Galaxy;
using GarleZa.Core.Sim;
using GarleZa.Engine;
using GarleZa.Net;

namespace GarleZa.UI;

internal sealed partial class PauseOverlayController
{
    // ------------------------------------------------------------------
    // Chat. A networked session's room chat; offline the page stays
    // empty. The log lives on GameSession and each line is drawn the way
    // the chat overlay draws it.
    // ------------------------------------------------------------------

    private void BuildChatContent()
    {
        GameSession? session = Shared;
        if (session is not { IsNetworked: true })
        {
            return;
        }

        this.AddPageHeading(Loc.T("CHAT"),
                Loc.T("Lines are kept for 30 minutes on the host and never saved."));
        // Marking everything read as the page opens. Lines arriving later count as unread until
        // the next build.
        session.Chat.ReadSeq = session.Chat.LastSeq;     // the page is open: nothing is unread

        VBoxContainer log = new()
        {
            SizeFlagsHorizontal = Control.SizeFlags.ExpandFill,
        };
        log.AddThemeConstantOverride("separation", Mathf.RoundToInt(AppTheme.S(4f)));
        List<ChatEntry> history = session.Chat.Snapshot();
        if (history.Count == 0)
        {
            log.AddChild(UiKit.BodyLabel(Loc.T("No messages yet."), 12, AppTheme.TextDim));
        }

        foreach (ChatEntry entry in history)
        {
            log.AddChild(ChatOverlay.LineFor(entry,
                    ChatOverlay.IsOwnLine(session, entry), null));
        }

        _pageSlot.AddChild(log);

        HBoxContainer composer = new()
        {
            SizeFlagsHorizontal = Control.SizeFlags.ExpandFill,
        };
        composer.AddThemeConstantOverride("separation", Mathf.RoundToInt(AppTheme.S(8f)));
        _pageSlot.AddChild(composer);

        LineEdit input = new()
        {
            PlaceholderText = Loc.T("Say something to everyone"),
            MaxLength = 200,
            SizeFlagsHorizontal = Control.SizeFlags.ExpandFill,
            ContextMenuEnabled = false,
            KeepEditingOnTextSubmit = true,      // replies keep typing without a restart
            Text = _chatDraft,
        };
        UiKit.ApplyLineEdit(input, new Vector2(0f, 44f), RoomCodeFont);
        composer.AddChild(input);
        _chatInput = input;

        Label refusal = UiKit.BodyLabel("", 11, AppTheme.Warning);
        refusal.Visible = false;

        // Send clears the field and the draft, or keeps both and shows the refusal; the focus
        // guard is attached once the send button exists.
        var chat = new ChatActions { owner = this, input = input, session = session, refusal = refusal };
        // The draft lives outside the field, so typed text survives the page being rebuilt.
        input.TextChanged += chat.StoreDraft;
        input.TextSubmitted += chat.OnSubmitted;
        Button sendButton = UiKit.IconButton(LucideIcons.Send, chat.Send, 44f);
        // The button never takes focus, so tapping it leaves the cursor and on-screen keyboard in
        // the field.
        sendButton.FocusMode = Control.FocusModeEnum.None;
        composer.AddChild(sendButton);
        chat.focus = ChatFieldFocus.Attach(input, sendButton);
        _pageSlot.AddChild(refusal);
        if (ChatFocusRules.RefocusAfterRebuild(_chatHadFocus))
        {
            // The page was rebuilt while the field held typing: put the cursor back at the
            // end of the text.
            input.CaretColumn = input.Text.Length;
            ChatFieldFocus.Focus(input);
        }
        // Consumed once, so a later rebuild that did not pass through CaptureChatFocus does not
        // grab the keyboard.
        _chatHadFocus = false;

        // The log owns its bottom too, so the page opens on the newest line.
        _pageEndsAtBottom = true;
    }

    /// <summary>Remember whether chat typing owns the keyboard before the page tears the
    /// field down, so <see cref="BuildChatContent"/> can put the cursor back.</summary>
    private void CaptureChatFocus()
    {
        // The field may already be freed with the old page, so it is checked before HasFocus.
        _chatHadFocus = _chatInput is not null && GodotObject.IsInstanceValid(_chatInput) && _chatInput.HasFocus();
        _chatInput = null;
    }

    // ------------------------------------------------------------------
    // Bans. Only for a session that may manage them; anyone else gets an
    // empty page.
    // ------------------------------------------------------------------

    private void BuildBansContent()
    {
        GameSession? session = Shared;
        if (session is not { IsNetworked: true, CanManageBans: true })
        {
            return;
        }

        // Refreshes only on entering the section. Rebuilds within the visit reuse what was read.
        if (_enteredSection)
        {
            session.RefreshBans();      // re-reads the file on each visit, never per frame
        }

        IReadOnlyList<SessionHost.BanRow> rows = session.BanRows();
        this.AddPageHeading(Loc.T("BANS"),
                rows.Count == 0
                        ? Loc.T("Nobody is banned from this world.")
                        : Loc.T("Banned players are refused at the door, by identity and by name."));

        foreach (SessionHost.BanRow row in rows)
        {
            PanelContainer line = UiKit.RowCard(null);
            HBoxContainer lineRow = new()
            {
                MouseFilter = Control.MouseFilterEnum.Ignore,
            };
            lineRow.AddThemeConstantOverride("separation", Mathf.RoundToInt(AppTheme.S(8f)));
            line.AddChild(lineRow);

            VBoxContainer text = new()
            {
                SizeFlagsHorizontal = Control.SizeFlags.ExpandFill,
                MouseFilter = Control.MouseFilterEnum.Ignore,
            };
            lineRow.AddChild(text);
            text.AddChild(UiKit.SansLabel(row.Name, RoomCodeGlyph, AppTheme.TextPrimary));
            text.AddChild(UiKit.MonoLabel(PauseOverlayController.BanDate(row.SinceUtc), 11, AppTheme.TextSecondary));

            // The row's key is taken now so the callback unbans exactly this row.
            string key = row.Key;
            Button unban = PauseOverlayController.RowAction(Loc.T("UNBAN"), LucideIcons.Unlock,
                    Loc.T("Let them join again."), () =>
                    {
                        session.Unban(key);
                        // Re-read after the unban, so the rebuilt page no longer lists the row.
                        session.RefreshBans();
                        this.RebuildLater();
                    });
            unban.SizeFlagsVertical = Control.SizeFlags.ShrinkCenter;
            lineRow.AddChild(unban);

            _pageSlot.AddChild(line);
        }
    }

    private static string BanDate(string sinceUtc)
    {
        // RoundtripKind keeps a trailing zone, so ToLocalTime converts from UTC. A stamp with no
        // zone is also taken as UTC by ToLocalTime. A stamp that does not parse falls back to a
        // plain word.
        if (!DateTime.TryParse(sinceUtc, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out DateTime when))
        {
            return Loc.T("banned");
        }

        return Loc.F("since {0:yyyy-MM-dd HH:mm}", when.ToLocalTime());
    }

    // ------------------------------------------------------------------
    // Server log. Only for a session that may read it. A client gets a
    // switch: nothing travels until it is on.
    // ------------------------------------------------------------------

    private void BuildLogContent()
    {
        GameSession? session = Shared;
        if (session is not { IsNetworked: true, CanReadServerLog: true })
        {
            return;
        }

        // A client connection means the log lives on the host and must be asked for.
        bool remote = session.Client is not null;
        this.AddPageHeading(Loc.T("SERVER LOG"),
                remote
                        ? Loc.T("The host's recent log lines. They only travel while this switch is on and this page is open.")
                        : Loc.T("This session's recent log lines, newest last."));

        if (remote)
        {
            AddToggle(_pageSlot, Loc.T("Receive the server log"), _followLog, isOn =>
            {
                _followLog = isOn;
                session.FollowServerLog(isOn);
                this.RebuildLater();
            }, true);

            // With the switch off only the switch is shown, and nothing is requested.
            if (!_followLog)
            {
                return;
            }

            if (_enteredSection)
            {
                session.FollowServerLog(true);      // (re)ask once per visit: a lost packet is forgiven
            }
        }

        List<string> lines = session.ServerLogLines();
        PanelContainer surface = new()
        {
            SizeFlagsHorizontal = Control.SizeFlags.ExpandFill,
        };
        // The log sits on its own dimmed panel, apart from the page behind it.
        // Logged lines render as literal characters, so a `[` path or a stack trace cannot open
        // a tag.
        surface.AddUiStyleboxOverride("panel", AppTheme.Box(AppTheme.WithA(AppTheme.DimBackdrop, 0.55f), AppTheme.WithA(AppTheme.AccentBright, 0.08f), 2, 1, 12f, PauseOverlayController.SectionSwipeSlopLogical));
        _pageSlot.AddChild(surface);

        RichTextLabel body = new()
        {
            BbcodeEnabled = false,
            FitContent = true,
            ScrollActive = false,
            AutowrapMode = TextServer.AutowrapMode.WordSmart,    // a long path still wraps
            SelectionEnabled = true,
            SizeFlagsHorizontal = Control.SizeFlags.ExpandFill,
        };
        body.AddThemeFontOverride("normal_font", AppTheme.CodeFont);
        body.AddThemeFontSizeOverride("normal_font_size", AppTheme.FontSize(11));
        body.PushColor(AppTheme.TextSecondary);
        // AddText with BBCode off draws each line literally. Lines are joined oldest to newest.
        body.AddText(lines.Count == 0 ? Loc.T("Nothing logged yet.") : string.Join("\n", lines));
        body.Pop();
        surface.AddChild(body);

        _pageEndsAtBottom = true;       // the newest line is the one that matters
    }

    // ------------------------------------------------------------------
    // Section-switch slide, mobile. The gesture takes a picture of the menu
    // when it starts, slides that picture off over the new section, and
    // frees it when the slide ends.
    // ------------------------------------------------------------------

    private static float SwipeS(float logical) => AppTheme.S(logical);

    private enum SectionSwipePhase
    {
        Idle, Tracking, Dragging, Settling, Restoring,
    }

    /// <summary>The pointer index a real mouse plays as.</summary>
    private const int MousePointerIndex = -2;

    private bool SectionSwipeInput(InputEvent @event)
    {
        if (!AppTheme.IsMobile || !_pausedState)
        {
            return false;
        }

        // While a slide settles or restores, every pointer event is swallowed so no tap lands on a
        // half-built page.
        if (_swipePhase is SectionSwipePhase.Settling or SectionSwipePhase.Restoring)
        {
            if (@event is InputEventScreenTouch or InputEventScreenDrag
                    or InputEventMouseButton or InputEventMouseMotion)
            {
                _host.GetViewport().SetInputAsHandled();
                return true;
            }

            return false;
        }

        switch (@event)
        {
            // The press is only noted and still reaches the page's controls. The gesture takes
            // input only once the drag qualifies.
            case InputEventScreenTouch touch when touch.Pressed:
                this.SwipePress(touch.Index, touch.Position);
                return false;
            case InputEventScreenTouch touch:
                return this.SwipeLift(touch.Index, touch.Position);
            case InputEventScreenDrag drag:
                return this.SwipeMove(drag.Index, drag.Position);
            // Mouse events emulated from touch are skipped here because the same finger is already
            // tracked through its touch events.
            case InputEventMouseButton { ButtonIndex: MouseButton.Left } click
                    when !PointerInput.IsEmulatedMouse(click):
                if (click.Pressed)
                {
                    this.SwipePress(MousePointerIndex, click.Position);
                    return false;
                }

                return this.SwipeLift(MousePointerIndex, click.Position);
            case InputEventMouseMotion move when !PointerInput.IsEmulatedMouse(move):
                return this.SwipeMove(MousePointerIndex, move.Position);
            case InputEventMouseButton or InputEventMouseMotion
                    when PointerInput.IsEmulatedMouse(@event) && _swipePhase == SectionSwipePhase.Dragging:
                // Mouse events emulated from touch are swallowed while a drag runs, so the
                // page's controls never see them.
                _host.GetViewport().SetInputAsHandled();
                return true;
            default:
                return false;
        }
    }

    private void SwipePress(int pointer, Vector2 at)
    {
        // Only one gesture at a time: a running slide, or another holder of SwipeBack.Claimed,
        // blocks a new press.
        if (_swipePhase != SectionSwipePhase.Idle || SwipeBack.Claimed || !this.EnsureBound())
        {
            return;
        }

        // Only a visible column that no modal covers takes the press.
        if (!_pageColumn.IsVisibleInTree() || !UiModal.OwnsTopmostBlockingInput(_scroll))
        {
            return;
        }

        Rect2 column = _pageColumn.GetGlobalRect();
        if (!column.HasPoint(at))
        {
            return;
        }

        // A press on a control that owns that exact screen position, or on a sideways
        // scroller (the tab bar), is theirs and never becomes a section gesture.
        if (DragScroll.ChildOwnsPress(_pageColumn, at, pointer == MousePointerIndex,
                    pointer != MousePointerIndex) || PauseOverlayController.SidewaysScrollAt(_content, at))
        {
            return;
        }

        _swipePointer = pointer;
        _swipeStart = at;
        _swipeColumn = column;
        _swipePhase = SectionSwipePhase.Tracking;
    }

    /// <summary>
    /// True when anything visible in <paramref name="node"/>'s subtree is a sideways scroller
    /// whose content is wider than its view and lies under <paramref name="at"/>. The
    /// scroller already owns that press, so the section swipe stands down from it.
    /// </summary>
    private static bool SidewaysScrollAt(Node node, Vector2 at)
    {
        foreach (Node child in node.GetChildren())
        {
            // Hidden subtrees are skipped, so an invisible scroller never blocks the swipe.
            if (child is CanvasItem hidden && !hidden.Visible)
            {
                continue;
            }

            if (child is ScrollContainer sideways
                    && sideways.HorizontalScrollMode != ScrollContainer.ScrollMode.Disabled
                    && sideways.GetGlobalRect().HasPoint(at)
                    && sideways.GetHScrollBar().MaxValue > sideways.GetHScrollBar().Page + 0.5)
            {
                return true;
            }

            if (PauseOverlayController.SidewaysScrollAt(child, at))
            {
                return true;
            }
        }

        return false;
    }

    private bool SwipeMove(int pointer, Vector2 at)
    {
        // Only the pointer that started the gesture moves it. A second finger is ignored.
        if (pointer != _swipePointer || _swipePhase is not (SectionSwipePhase.Tracking or SectionSwipePhase.Dragging))
        {
            return false;
        }

        float dx = at.X - _swipeStart.X;
        float dy = Mathf.Abs(at.Y - _swipeStart.Y);

        if (_swipePhase == SectionSwipePhase.Tracking)
        {
            float slop = PauseOverlayController.SwipeS(PauseOverlayController.SectionSwipeSlopLogical);
            // A mostly vertical move past the slop is a scroll: the gesture is dropped for good,
            // not just deferred.
            if (dy >= slop && dy > Mathf.Abs(dx))
            {
                this.SwipeReset();      // it is scrolling: the gesture is not ours
                return false;
            }

            // Horizontal travel must pass the slop and beat the vertical travel by 20% before the
            // gesture starts. With dy = 10, dx must exceed 12.
            if (Mathf.Abs(dx) < slop || Mathf.Abs(dx) <= 1.2f * dy)
            {
                return false;
            }

            // A finger moving right (dx > 0) pulls in the previous section, so the direction is
            // -1.
            if (!this.SwipeBegin(dx > 0f ? -1 : +1))
            {
                this.SwipeReset();
                return false;
            }
        }

        _host.GetViewport().SetInputAsHandled();
        _swipeDx = this.DragOffset(dx);
        _swipeSpeed.Add(at.X);
        this.SwipeLayout();
        return true;
    }

    /// <summary>Rubber band past either end of the cycle — a named edge is a wall.</summary>
    private float DragOffset(float dx)
    {
        float width = _swipeColumn.Size.X;
        // With no neighbour the page follows at 30% (a 100 px drag moves it 30 px). Toward a
        // neighbour it follows 1:1 but only on that neighbour's side, never past one column width.
        return _swipeDirection == 0
                ? Mathf.Clamp(dx * 0.3f, -width, width)
                : _swipeDirection < 0
                        ? Mathf.Clamp(dx, 0f, width)
                        : Mathf.Clamp(dx, -width, 0f);
    }

    /// <summary>Take a picture of the menu, select the neighbouring section and start
    /// dragging; false when no picture could be taken.</summary>
    private bool SwipeBegin(int direction, int targetIndex = -1)
    {
        ScreenSnapshot? old = SwipeBack.Capture(_host);
        // The picture is laid out as if it covered the whole viewport (see SwipeLayout), so one of
        // any other size is refused and released.
        if (old is null || !old.Fits(_host.GetViewport().GetVisibleRect().Size) || old.Photo() is not TextureRect photo)
        {
            old?.Release();
            return false;
        }

        Section? from = _section;
        // Taken before Select rebuilds the page, so a slide that is called back can return to this
        // scroll position.
        int fromScroll = _scroll.ScrollVertical;
        (Section Section, string LabelKey, string Picture)[] sections = Sections(GarleZa.Engine.Bootstrap.Session);
        int index = Array.FindIndex(sections, s => s.Section == _section);
        int targetCycle = targetIndex >= 0 ? targetIndex : index + direction;
        // A target outside the cycle, or a current section missing from it, leaves direction 0.
        // The drag still runs as a rubber band and nothing is selected.
        _swipeDirection = index >= 0 && targetCycle >= 0 && targetCycle < sections.Length ? direction : 0;
        _swipeOld = old;
        _swipeFrom = from;
        _swipeFromScroll = fromScroll;
        SwipeBack.Claimed = true;
        // Tells the column's controls a scroll has begun, so a button under the finger does not
        // fire when it lifts.
        _pageColumn.PropagateNotification((int)Control.NotificationScrollBegin);      // cancel presses the slide took over
        if (_swipeDirection != 0)
        {
            this.Select(sections[targetCycle].Section);
        }
        // Read before SwipeLayout adds any override, so these are the margins RestorePadMargins
        // puts back.
        _swipeBaseLeft = _scrollPad.GetThemeConstant("margin_left");
        _swipeBaseRight = _scrollPad.GetThemeConstant("margin_right");

        // Nothing may leave the panel's clipped face while the pages slide.
        _pageColumn.ClipContents = true;
        // Only a real section change hides the footer. A rubber band leaves it as it is.
        if (_swipeDirection != 0)
        {
            // The footer hides while the body slides; the picture still shows the old one.
            _pageFooter.Modulate = Colors.Transparent;
        }
        _swipeStrip = new Control
        {
            Name = "SectionSwipeStrip",
            ClipContents = true,
            MouseFilter = Control.MouseFilterEnum.Ignore,
        };
        _swipePhoto = photo;
        _swipeStrip.AddChild(_swipePhoto);
        _buttonLayer.AddChild(_swipeStrip);

        _swipeSpeed.Clear();
        _swipePhase = SectionSwipePhase.Dragging;
        return true;
    }

    /// <summary>A tap on a tab: on mobile the new section slides in the same way as after a
    /// drag, from the side where it lies. Every other case is the plain
    /// <see cref="Select"/>.</summary>
    private void SelectSliding(Section section)
    {
        if (section == _section)
        {
            return;
        }

        (Section Section, string LabelKey, string Picture)[] sections = Sections(GarleZa.Engine.Bootstrap.Session);
        int index = Array.FindIndex(sections, s => s.Section == _section);
        int newIndex = Array.FindIndex(sections, s => s.Section == section);
        if (!AppTheme.IsMobile || !_pausedState || _swipePhase != SectionSwipePhase.Idle
                || SwipeBack.Claimed || index < 0 || newIndex < 0
                || !_pageColumn.IsVisibleInTree())
        {
            this.Select(section);
            return;
        }

        _swipeColumn = _pageColumn.GetGlobalRect();
        int direction = newIndex > index ? +1 : -1;
        if (!this.SwipeBegin(direction, newIndex))
        {
            this.Select(section);
            return;
        }

        // SwipeBegin selected the neighbour; lay out the first frame at rest, then run the
        // same commit glide as a completed flick.
        float width = Mathf.Max(1f, _swipeColumn.Size.X);
        _swipeDx = 0f;
        this.SwipeLayout();
        _swipeCommit = true;
        _swipeFrom0 = 0f;
        // The same end point a committed drag uses (away × width), starting from rest.
        _swipeTo = -direction * width;
        _swipeElapsed = 0f;
        _swipeDuration = PauseOverlayController.SectionTapSlideSeconds;
        _swipePhase = SectionSwipePhase.Settling;
    }

    /// <summary>Slide the real body by the drag offset and clip the picture of the old page
    /// to the part of the column it still covers.</summary>
    private void SwipeLayout()
    {
        if (_swipeStrip is null || _swipePhoto is null)
        {
            return;
        }

        float width = _swipeColumn.Size.X;
        // Snapped once: the photo is exactly the column size, so any sub-pixel drag shows as
        // texture resampling against the clip line rather than as motion.
        float rest = Mathf.Round(_swipeDx);
        // The real body sits one column width toward the neighbour's side. With width 400,
        // direction +1 and rest -100, the offset is 300: the new page shows in the right 100 px
        // while the old picture holds the left 300.
        float offset = _swipeDirection == 0 ? rest : rest + _swipeDirection * width;
        // Left grows and right shrinks by the same amount, so the body shifts without changing its
        // width.
        _scrollPad.AddThemeConstantOverride("margin_left", _swipeBaseLeft + (int)offset);
        _scrollPad.AddThemeConstantOverride("margin_right", _swipeBaseRight - (int)offset);
        if (_swipeDirection == 0)
        {
            _swipeStrip.Visible = false;
            return;
        }

        // The strip covers only the part of the column the old page still holds.
        float left = Mathf.Max(_swipeColumn.Position.X, _swipeColumn.Position.X + rest);
        float right = Mathf.Min(_swipeColumn.End.X, _swipeColumn.End.X + rest);
        _swipeStrip.Visible = right > left;
        _swipeStrip.Position = new Vector2(left, _swipeColumn.Position.Y);
        _swipeStrip.Size = new Vector2(Mathf.Max(0f, right - left), _swipeColumn.Size.Y);
        // The photo is a child of the strip, so subtracting the strip's position puts it at screen
        // (rest, 0). The column's own pixels then line up with the moved column.
        _swipePhoto.Position = new Vector2(rest - left, -_swipeColumn.Position.Y);
    }

    /// <summary>A finger or the mouse lets go: commit to the neighbouring section on distance
    /// or on a flick, otherwise slide back.</summary>
    private bool SwipeLift(int pointer, Vector2 at)
    {
        if (pointer != _swipePointer)
        {
            return false;
        }

        if (_swipePhase != SectionSwipePhase.Dragging)
        {
            this.SwipeReset();
            return false;
        }

        // The lifting position counts as the last move before the release is judged.
        _host.GetViewport().SetInputAsHandled();
        // Runs the final position through the same clamp and speed sample, so a fast last move
        // still counts.
        this.SwipeMove(pointer, at);
        // At least 1 px, so the duration below never divides by zero.
        float width = Mathf.Max(1f, _swipeColumn.Size.X);
        float speed = _swipeSpeed.PerSecond;
        float flick = PauseOverlayController.SwipeS(PauseOverlayController.SectionSwipeFlickLogicalPerSecond);
        // Direction +1 means the next section, reached by dragging left. The column then travels
        // to negative offsets, so away is -1 and a leftward speed (negative) times away is
        // positive.
        int away = -_swipeDirection;     // the direction the column must travel to commit
        // The column must travel in the "away" direction to commit, either past the commit
        // fraction of the width or with a flick at least the flick speed that way. With no
        // neighbour (direction 0) a release always slides back.
        bool commit = _swipeDirection != 0
                && (Mathf.Abs(_swipeDx) >= PauseOverlayController.SectionSwipeCommitFraction * width
                        || speed * away >= flick)
                && speed * away > -flick;        // a flick away from the target never commits it
        _swipeCommit = commit;
        _swipeFrom0 = _swipeDx;
        _swipeTo = commit ? away * width : 0f;
        _swipeElapsed = 0f;
        // The remaining distance sets the glide time, 0.3 s for a full column width, with
        // SectionSwipeMinSeconds as the floor. A release at 100 px on a 400 px column that slides
        // back gets 0.3 × 100 / 400 = 0.075 s, raised to the minimum.
        _swipeDuration = Mathf.Max(PauseOverlayController.SectionSwipeMinSeconds,
                0.3f * Mathf.Abs(_swipeTo - _swipeDx) / width);
        _swipePhase = SectionSwipePhase.Settling;
        return true;
    }

    private void SectionSwipeProcess(double delta)
    {
        switch (_swipePhase)
        {
            case SectionSwipePhase.Dragging:
                // Frame-driven rather than event-driven: a touch device may throttle its drag
                // events, and the page must track the finger every frame regardless.
                this.SwipeLayout();
                return;
            case SectionSwipePhase.Settling:
                _swipeElapsed += (float)delta;
                // A zero or negative duration jumps straight to the end.
                float time = _swipeDuration <= 0f ? 1f : Mathf.Clamp(_swipeElapsed / _swipeDuration, 0f, 1f);
                // Ease-out cubic: at time 0.5 the curve gives 1 - 0.5³ = 0.875, so the page has
                // covered 87.5% of the distance halfway through and slows into its rest.
                _swipeDx = Mathf.Lerp(_swipeFrom0, _swipeTo, 1f - Mathf.Pow(1f - time, 3f));
                this.SwipeLayout();
                if (time < 1f)
                {
                    return;
                }

                // Only a cancelled slide that had selected a neighbour needs to go back. A rubber
                // band never changed the section.
                if (!_swipeCommit && _swipeDirection != 0 && _swipeFrom is { } back)
                {
                    // Back to the section and scroll position the drag started from; the
                    // picture stays up for a few frames so it covers the rebuild.
                    this.RestorePadMargins();
                    this.Select(back);
                    int fromScroll = _swipeFromScroll;

                    // The rebuild resets the scroll: set it back once the rebuild has laid out.
                    Callable.From(() => Callable.From(() =>
                            _scroll.ScrollVertical = fromScroll).CallDeferred())
                            .CallDeferred();
                    // The picture stays up for three more frames to hide the rebuild behind it.
                    _swipeFramesLeft = 3;
                    _swipePhase = SectionSwipePhase.Restoring;
                    return;
                }

                this.SwipeFinish();
                return;
            case SectionSwipePhase.Restoring:
                if (--_swipeFramesLeft <= 0)
                {
                    this.SwipeFinish();
                }

                return;
        }
    }

    private void RestorePadMargins()
    {
        _scrollPad.AddThemeConstantOverride("margin_left", _swipeBaseLeft);
        _scrollPad.AddThemeConstantOverride("margin_right", _swipeBaseRight);
    }

    private void SwipeFinish()
    {
        // Only a slide begun by SwipeBegin owns the margins, clip, footer and claim. From Idle or
        // Tracking these are left alone, so another holder's claim is not released.
        if (_swipePhase is SectionSwipePhase.Dragging or SectionSwipePhase.Settling
                or SectionSwipePhase.Restoring)
        {
            // A slide that SwipeBegin started gives back the margins, the clip, the footer
            // and the claim in one step.
            this.RestorePadMargins();
            _pageColumn.ClipContents = false;
            _pageFooter.Modulate = Colors.White;
            SwipeBack.Claimed = false;
        }

        // The strip may already be gone with its parent, so it is freed only while still valid.
        if (_swipeStrip is not null && GodotObject.IsInstanceValid(_swipeStrip))
        {
            _swipeStrip.QueueFree();
        }

        _swipeStrip = null;
        _swipePhoto = null;
        _swipeOld?.Release();
        _swipeOld = null;
        this.SwipeReset();
    }

    private void SwipeReset()
    {
        _swipePhase = SectionSwipePhase.Idle;
        _swipePointer = -1;
        _swipeFrom = null;
        _swipeDirection = 0;
        _swipeDx = 0f;
    }

    /// <summary>
    /// Teleporting is withheld while any vessel is in interstellar flight, as well as in story and
    /// isolated missions.
    /// </summary>
    private bool TeleportAvailable =>
            this.World is not null && !this.IsIsolatedMission && !this.World.Progression.IsStory
            && this.World.Galaxy.InterstellarVessels.Count == 0;

    /// <summary>Whether other star systems are offered: the session decides when there is
    /// one, <see cref="InterstellarPolicy"/> otherwise.</summary>
    private bool OtherSystemsAvailable => this.World is not null
            && (GarleZa.Engine.Bootstrap.Session?.OffersStarSystemTeleport
                    ?? InterstellarPolicy.Allows(this.World));

    /// <summary>Move the active craft to a landing site or a circular orbit. This page
    /// collects a destination from the shared picker and hands it to the flight.</summary>
    private void BuildTeleportContent()
    {
        if (this.World is null || !this.TeleportAvailable || this.World.Vessels.Count == 0)
        {
            return;
        }

        if (_enteredSection)
        {
            this.ResetTeleportBrowse();
        }

        GameSession? session = GarleZa.Engine.Bootstrap.Session;
        // Offline play always allows teleporting. A networked session needs the host's permission.
        bool allowed = session is not { IsNetworked: true } || session.CanTeleport;

        if (allowed && _teleportChoice is not null && this.OtherSystemsAvailable)
        {
            this.AddPageHeading(Loc.T("TELEPORT"),
                    AppTheme.IsMobile && !AppTheme.IsPortrait ? null : Loc.T("Move this craft to a site or circular orbit in another system."));
            this.BuildOtherSystemPage(_teleportChoice);
            return;
        }

        this.AddPageHeading(Loc.T("TELEPORT"),
                !allowed
                        ? Loc.T("The host has not allowed teleporting.")
                        : session is { IsNetworked: true }
                                ? Loc.T("Pick a launch site or an orbit. The host places your craft there, stopped on the ground or on a circular orbit.")
                                : Loc.T("Pick a launch site or an orbit. Your craft arrives stopped on the ground or on a circular orbit."));
        if (!allowed)
        {
            return;
        }

        Vessel vessel = this.World.ActiveVessel;
        _pageFooter.Visible = true;
        StarSearchPanel.Options? elsewhere = null;
        _menuColumn.AddChild(SpawnSitePicker.Build(new SpawnSitePicker.Options
        {
            System = this.World.SolarSystem,
            Structures = this.World.Structures,
            BodyId = vessel.PrimaryBody.Id,
            HereBodyId = vessel.PrimaryBody.Id,
            SitesCaption = Loc.T("TELEPORT"),
            SurfaceNeedsGround = true,
            Footer = _pageFooter,
            RowAction = Loc.T("TELEPORT"),
            OffersRandomSpot = true,
            OnPick = this.TeleportHere,
            SearchElsewhere = this.OtherSystemsAvailable
                    ? query => this.SearchOtherSystems(elsewhere ??= this.TeleportSearchOptions(), query)
                    : null,
        }));
        if (this.OtherSystemsAvailable)
        {
            this.AddOtherSystemsDisclosure();
        }
    }

    /// <summary>Run the star search and turn its matches into the picker's rows for other
    /// systems.</summary>
    private IReadOnlyList<SpawnSitePicker.ElsewhereMatch> SearchOtherSystems(
            StarSearchPanel.Options options, string query)
    {
        // Find refills the reused _teleportElsewhere list with at most 8 matches.
        StarSearchPanel.Find(options, query, _teleportElsewhere, 8);
        List<SpawnSitePicker.ElsewhereMatch> matches = new(_teleportElsewhere.Count);
        foreach (GalacticIndexEntry entry in _teleportElsewhere)
        {
            // Capture the values, not the entry: the picker holds these across rebuilds and the
            // entry is only alive while the search result is.
            string systemId = entry.TargetId;
            string? bodyId = entry.BodyId;
            var dot = StarSearchPanel.DotOf(entry);
            matches.Add(new SpawnSitePicker.ElsewhereMatch(
                    Name: entry.Name,
                    Detail: StarSearchPanel.DetailLine(entry, options.OriginLightYears, options.CurrentSystemId),
                    Pick: () => this.ChooseTeleportSystem(systemId, bodyId))
            {
                Tint = dot?.Tint,
                Halo = dot?.Halo ?? UiBodyDot.HaloKind.None,
            });
        }

        return matches;
    }

    /// <summary>Teleport the active craft. A refusal stays on the page with its reason;
    /// success closes the menu.</summary>
    private void TeleportHere(TeleportDestination destination)
    {
        FlightScene? flight = this.FindFlightScene();
        string? message;
        if (flight is not null)
        {
            message = flight.Controller.TeleportActive(destination);
        }
        else if (GarleZa.Engine.Bootstrap.Session is { } sharedSession)
        {
            // Without a flight scene above the overlay the shared session still knows how to
            // teleport; the warning makes the missing scene visible in the log.
            GD.PushWarning("Teleport: no FlightScene ancestor; using the shared session.");
            message = sharedSession.Teleport(destination);
        }
        else
        {
            GD.PushWarning("Teleport: no FlightScene ancestor and no shared session.");
            message = Loc.T("Teleporting is not available here.");
        }

        // A null message means the teleport went through. Any text is the reason it was refused.
        if (message is not null)
        {
            // Say why in place rather than sending the player back to the flight view.
            this.ShowTeleportRefusal(message);
            return;
        }

        _section = Section.Flight;
        this.SetPaused(false);
    }
}
