/*
 * Runs the mobile swipe-back gesture and the slide animations around page navigation. A press near
 * a page's left edge that turns into a horizontal drag slides the page's content root right, over
 * a clipped strip that shows a snapshot of the screen beneath with parallax. Releasing far enough
 * or fast enough covers the screen with that snapshot, invokes the page's back action, and fades
 * the cover once the destination has arrived and no loading curtain is active. The same mounting
 * and layout code also slides forward destinations in from the right, and can briefly hold the
 * pre-press screen in place of a loading curtain. One instance registers itself on entering the
 * tree and static entry points reach it, while static fields keep the pending and menu-root
 * snapshots across scene changes.
 */
using Godot;
using GarleZa.Engine;
using System;
using System.Collections.Generic;

namespace GarleZa.UI;

/// <summary>Live swipe-back gesture and back navigation for mobile pages.</summary>
public sealed partial class SwipeBack : Node
{
    /// <summary>
    /// Tracking means a press landed in a page's edge zone but no direction is decided yet;
    /// Settling animates to fully open or back to rest; Revealing shows the cover while the back
    /// destination loads; Fading removes the cover; Forward slides a new page in; Holding keeps the
    /// pre-press screen over a loading curtain.
    /// </summary>
    private enum Phase { Idle, Tracking, Dragging, Settling, Revealing, Fading, Forward, Holding }

    /// <summary>
    /// A snapshot taken at a press, with the id of the scene it was taken in; TakeBeneath hands it
    /// over only once the current scene differs from FromScene.
    /// </summary>
    private sealed record PendingSnapshot(ScreenSnapshot Snapshot, ulong FromScene)
    {
        /// <summary>
        /// Counted by OnSceneChanged; the second scene change after the snapshot was taken discards
        /// it.
        /// </summary>
        public int SceneChanges;
    }

    private static readonly StringName CancelAction = "ui_cancel";
    /// <summary>
    /// Destinations for which a curtain that appears mid-animation stays hidden.
    /// </summary>
    private static readonly HashSet<string> MenuScenes = new(StringComparer.Ordinal)
    {
        "res://scenes/main_menu.tscn",
        "res://scenes/training.tscn",
        "res://scenes/career_hub.tscn",
        "res://scenes/settings.tscn",
        "res://scenes/community.tscn",
        "res://scenes/mods.tscn",
    };
    /// <summary>
    /// The subset of destinations for which CurtainShown may hold the press snapshot instead of
    /// showing the curtain.
    /// </summary>
    private static readonly HashSet<string> QuickScenes = new(StringComparer.Ordinal)
    {
        "res://scenes/main_menu.tscn",
        "res://scenes/training.tscn",
        "res://scenes/settings.tscn",
        "res://scenes/community.tscn",
    };

    /// <summary>Group containing the open pages that can be swiped back.</summary>
    public const string PagesGroup = "swipe_back_pages";

    /// <summary>
    /// A press counts only within this many logical units of the page's left edge; the value goes
    /// through S like the other logical sizes.
    /// </summary>
    private const float EdgeZoneLogical = 36f;
    /// <summary>
    /// Movement a press must make before it is judged to be a drag or abandoned.
    /// </summary>
    private const float SlopLogical = 10f;
    /// <summary>Release past this fraction of the width completes the gesture,
    /// unless the release flicks back.</summary>
    private const float CommitFraction = 0.35f;
    /// <summary>
    /// Release speed that commits even a short drag, or cancels a long one when it points left.
    /// </summary>
    private const float FlickLogicalPerSecond = 450f;
    /// <summary>Fraction of the width the beneath screen starts shifted left.</summary>
    private const float ParallaxFraction = 0.3f;
    /// <summary>
    /// Settle time for a full-width slide; shorter distances scale down to MinSlideSeconds.
    /// </summary>
    private const float FullSlideSeconds = 0.30f;
    private const float MinSlideSeconds = 0.12f;
    private const float KeySlideSeconds = 0.26f;
    private const float FadeOutSeconds = 0.12f;
    private const float ForwardSeconds = 0.32f;
    private const float HoldSeconds = 0.35f;
    private const float RevealWaitSeconds = 1.5f;
    /// <summary>Frames after a back action during which an arrival counts
    /// as arriving back.</summary>
    private const int BackArrivalFrames = 30;
    /// <summary>
    /// Consecutive frames without an active loading curtain before the cover starts to fade.
    /// </summary>
    private const int DestinationFrames = 2;
    /// <summary>
    /// Pointer id for a real mouse, apart from touch indices and from -1, which means no pointer is
    /// tracked.
    /// </summary>
    private const int MousePointer = -2;

    /// <summary>
    /// The static entry points act through this instance; it is null while none is in the tree.
    /// </summary>
    private static SwipeBack _instance;
    private static PendingSnapshot _pending;
    /// <summary>
    /// Retained here and released when replaced or on exit.
    /// </summary>
    private static ScreenSnapshot _menuRoot;
    private int _pointer = -1;
    /// <summary>
    /// Keeps the loading curtain hidden while an animation still covers the screen.
    /// </summary>
    private bool _hideCurtain;
    private Phase _phase = Phase.Idle;
    private MenuPage _page;
    private Vector2 _start;
    /// <summary>
    /// Offset is the content's rightward displacement in pixels; From and To are the animation's
    /// endpoints.
    /// </summary>
    private float _offset, _from, _to, _elapsed, _duration;
    private bool _commit;
    private int _framesLeft;
    /// <summary>
    /// Starts far in the past so the frame subtraction in ArrivingBack stays large and positive
    /// instead of overflowing.
    /// </summary>
    private long _backFrame = long.MinValue / 2;
    /// <summary>
    /// Full-screen cover layer used while holding or revealing.
    /// </summary>
    private CanvasLayer _layer;
    /// <summary>Snapshot shown beneath the page for the current gesture.</summary>
    private ScreenSnapshot _beneath;
    /// <summary>
    /// Viewport width captured when the page was mounted; offsets are clamped to it.
    /// </summary>
    private float _width;
    /// <summary>
    /// Zero for the menu-root snapshot, otherwise ParallaxFraction.
    /// </summary>
    private float _parallax;
    /// <summary>
    /// Strip is inserted just before the content root, so it draws beneath it; its width tracks the
    /// offset.
    /// </summary>
    private Control _content, _strip;
    private Vector2 _contentRest;
    private TextureRect _photo;
    private readonly SwipeSpeed _speed = new();
    /// <summary>
    /// Screen captured at the most recent press, before that press changed anything; Capture
    /// prefers a copy of it for 3 seconds.
    /// </summary>
    private ScreenSnapshot _prePress;
    private ulong _prePressUsec;
    private const ulong PrePressValidUsec = 3_000_000;

    /// <summary>Whether a gesture or its animation owns input right now.</summary>
    public static bool Claimed { get; internal set; }

    /// <summary>The arriving page must not play its own fade: the snapshot
    /// already shows it underneath.</summary>
    public static bool SuppressPageFade { get; private set; }

    /// <summary>
    /// Processing stays off until an animation starts; the current scene id is recorded so only a
    /// later scene counts as a change.
    /// </summary>
    public override void _EnterTree()
    {
        _instance = this;
        // Keep handling input and animating while the tree is paused.
        ProcessMode = ProcessModeEnum.Always;
        SetProcess(false);
        _seenScene = GetTree().CurrentScene?.GetInstanceId() ?? 0;
        GetTree().TreeChanged += OnTreeChanged;
    }

    // Godot 4.4 has no scene-changed signal: a tree change that brings a new current scene is one.
    private ulong _seenScene;

    /// <summary>
    /// Runs on every tree change; only a change of the current scene's instance id is passed on.
    /// </summary>
    private void OnTreeChanged()
    {
        var scene = GetTree().CurrentScene;
        if (scene == null || scene.GetInstanceId() == _seenScene)
            return;
        _seenScene = scene.GetInstanceId();
        OnSceneChanged();
    }

    private void OnSceneChanged()
    {
        // Only the pending press snapshot depends on scene changes.
        if (_pending is not { } pending)
            return;

        // The first change is the launch the snapshot was taken for; for example, a press in scene
        // A and a load of B keeps it for B's first page, while a further change to C drops it.
        if (++pending.SceneChanges < 2)
            return;

        // The held snapshot outlived the scene change it was taken for.
        pending.Snapshot.Release();
        _pending = null;
    }

    /// <summary>
    /// Releases every snapshot this class still holds, static or not, and restores any mounted
    /// page.
    /// </summary>
    public override void _ExitTree()
    {
        if (_instance == this)
            _instance = null;
        GetTree().TreeChanged -= OnTreeChanged;
        SetMenuRoot(null);
        _pending?.Snapshot.Release();
        _pending = null;
        _prePress?.Release();
        _prePress = null;
        TearDown();
    }

    private static float S(float logical) => AppTheme.S(logical);

    /// <summary>Main-menu snapshot, if one was ever captured: a page whose
    /// back destination is the main menu shows this beneath it instead of
    /// its own snapshot, so deep histories still swipe back to home.</summary>
    public static void SetMenuRoot(ScreenSnapshot snapshot)
    {
        // Setting the same snapshot again returns early, so it isn't released before being
        // retained again.
        if (ReferenceEquals(snapshot, _menuRoot))
            return;
        _menuRoot?.Release();
        _menuRoot = snapshot?.Retain();
        if (snapshot is not null)
            snapshot.IsMenuRoot = true;
    }

    /// <summary>
    /// Chooses what shows beneath a page during a swipe: the menu root when the page goes back to
    /// the main menu and doesn't manage its own snapshots, otherwise the page's own snapshot;
    /// either must fit the current size, else nothing is shown and the strip stays empty.
    /// </summary>
    private static ScreenSnapshot BeneathOf(MenuPage page, Vector2 size)
    {
        if (!page.ManagesSwipeBackSnapshots
            && string.Equals(page.BackDestination, "main menu", StringComparison.OrdinalIgnoreCase)
            && _menuRoot is { } root && root.Fits(size))
        {
            return root;
        }

        return page.SwipeBackBeneath is { } beneath && beneath.Fits(size) ? beneath : null;
    }

    /// <summary>Snapshot for <paramref name="page"/> to keep as the screen
    /// beneath it: none when arriving back, the held press snapshot once the
    /// scene has changed since, otherwise a fresh capture.</summary>
    internal static ScreenSnapshot TakeBeneath(MenuPage page)
    {
        // A page not yet in the tree borrows this instance's tree and viewport.
        var node = page.IsInsideTree() ? page : (Node)_instance;
        if (node is null || !node.IsInsideTree())
            return null;
        // Any held press snapshot is dropped so it isn't handed to a later page.
        if (ArrivingBack)
        {
            _pending?.Snapshot.Release();
            _pending = null;
            return null;
        }
        // Ownership of the pending snapshot moves to the caller without a release; in the same
        // scene a fresh capture is taken instead.
        if (_pending is { } floated && node.GetTree().CurrentScene is { } scene
            && scene.GetInstanceId() != floated.FromScene)
        {
            _pending = null;
            return floated.Snapshot;
        }

        return Capture(node);
    }

    /// <summary>
    /// Returns null when not on mobile or when the node is outside the tree.
    /// </summary>
    public static ScreenSnapshot Capture(Node node)
    {
        if (!AppTheme.IsMobile || !node.IsInsideTree())
            return null;
        var viewport = node.GetViewport();

        // A recent press snapshot shows the screen as it was before the
        // press changed it: prefer a copy of it.
        var self = _instance;
        // The pre-press snapshot is duplicated so the instance keeps its own copy for the next
        // press.
        if (self?._prePress is { } pre && Time.GetTicksUsec() - self._prePressUsec < PrePressValidUsec
            && pre.Fits(viewport.GetVisibleRect().Size) && pre.Duplicate() is { } duplicate)
        {
            return duplicate;
        }

        return ScreenSnapshot.Capture(viewport);
    }

    /// <summary>Restricted scenes remember presses only while their pages are
    /// open.</summary>
    internal static void SetScenePagesOpen(Node scene, bool open) =>
        _pagedScene = open ? scene.GetInstanceId() : 0;

    private static ulong _pagedScene;

    /// <summary>Any scene that isn't restricted, or a restricted one whose
    /// pages are open.</summary>
    private bool WantsPrePress() =>
        GetTree().CurrentScene is not ISwipeBackRestrictedScene
        || GetTree().CurrentScene.GetInstanceId() == _pagedScene;

    /// <summary>
    /// Refresh reuses the existing snapshot when it can; when it declines, a new capture replaces
    /// it.
    /// </summary>
    private void RememberPrePress()
    {
        var viewport = GetViewport();
        // The old frame is still in _prePress when refresh declines to copy.
        if (_prePress == null || !_prePress.Refresh(viewport))
        {
            _prePress?.Release();
            _prePress = ScreenSnapshot.Capture(viewport);
        }

        _prePressUsec = Time.GetTicksUsec();
    }

    /// <summary>Remember the screen as a press launches <paramref name="node"/>'s
    /// scene, so <see cref="CurtainShown"/> can hold it in place of the
    /// loading curtain.</summary>
    public static void HoldBeforeCurtain(Node node)
    {
        // Ignored while any gesture or animation is running.
        if (_instance is { _phase: not Phase.Idle })
            return;
        if (Capture(node) is not { } snapshot)
            return;

        // A newer press replaces the pending snapshot, releasing the old one.
        _pending?.Snapshot.Release();
        _pending = new PendingSnapshot(snapshot, node.GetTree().CurrentScene?.GetInstanceId() ?? 0);
    }

    /// <summary>
    /// Called when a loading curtain appears, and decides whether it stays visible.
    /// </summary>
    internal static void CurtainShown(string scenePath)
    {
        var self = _instance;
        if (self is null || !AppTheme.IsMobile)
            return;

        // Mid-animation, the curtain stays hidden for menu destinations.
        if (self._phase is Phase.Settling or Phase.Revealing or Phase.Fading or Phase.Forward
            or Phase.Holding)
        {
            // The Revealing phase keeps it hidden for up to RevealWaitSeconds; other destinations
            // show it.
            self._hideCurtain = scenePath is not null && MenuScenes.Contains(scenePath);
            if (self._hideCurtain)
                LoadingCurtain.SetActiveVisible(false);
            return;
        }

        // The hold covers only launches into quick loading scenes; other
        // launches keep a visible curtain.
        if (self._phase == Phase.Idle && scenePath is not null && QuickScenes.Contains(scenePath)
            && _pending?.Snapshot is { } pending
            && pending.Fits(self.GetViewport().GetVisibleRect().Size)
            && pending.Photo() is { } photo)
        {
            // Retained because _pending keeps its own reference; EndHold releases this one.
            self._beneath = pending.Retain();

            // At the curtain's layer, showing the screen from before the press.
            self._layer = new CanvasLayer { Name = "SwipeHold", Layer = 150 };
            // Stops mouse input so nothing under the held screen reacts.
            var veil = new Control { MouseFilter = Control.MouseFilterEnum.Stop };
            veil.SetAnchorsPreset(Control.LayoutPreset.FullRect);
            self._layer.AddChild(veil);
            veil.AddChild(photo);
            self.AddChild(self._layer);

            Claimed = true;
            self._elapsed = 0f;
            self._phase = Phase.Holding;
            self._hideCurtain = true;
            LoadingCurtain.SetActiveVisible(false);
            self.SetProcess(true);
        }
    }

    /// <summary>
    /// Ends a hold, either showing the curtain or leaving it to the next phase.
    /// </summary>
    private void EndHold(bool showCurtain)
    {
        _hideCurtain = false;
        if (showCurtain)
            LoadingCurtain.SetActiveVisible(true);
        _layer?.QueueFree();
        _layer = null;
        _beneath?.Release();
        _beneath = null;
        _phase = Phase.Idle;
        Claimed = false;
        SetProcess(false);
    }

    /// <summary>
    /// True in the frame the cancel action is pressed, or within 30 frames of _backFrame; for
    /// example, a back at frame 1000 counts an arrival at frame 1020, but not one at frame 1030.
    /// </summary>
    internal static bool ArrivingBack =>
        Input.IsActionJustPressed(CancelAction)
        || (_instance is { } self && (long)Godot.Engine.GetProcessFrames() - self._backFrame < BackArrivalFrames);

    /// <summary>Slide the forward's destination in from the right over the
    /// source snapshot; runs concurrently with the load.</summary>
    internal static void PlayForward(MenuPage page, ScreenSnapshot beneath)
    {
        var self = _instance;
        if (self is null || !AppTheme.IsMobile || ArrivingBack)
            return;

        // A hold may turn into the slide; otherwise the slide needs an idle state and no active
        // curtain.
        var holding = self._phase == Phase.Holding;
        if (!holding && (self._phase != Phase.Idle || LoadingCurtain.ActiveCount > 0))
            return;

        var size = self.GetViewport().GetVisibleRect().Size;
        // When the slide can't be shown, a hold ends with its curtain visible again.
        if (beneath?.Texture is null || !beneath.Fits(size) || size.X <= 0f || ContentRootOf(page) is null)
        {
            if (holding)
                self.EndHold(showCurtain: true);
            return;
        }

        // A held curtain stays hidden for the slide.
        if (holding)
            self.EndHold(showCurtain: false);
        // The curtain stays hidden through the slide only when it was already hidden by the hold.
        self._hideCurtain = holding;

        if (!self.Mount(page, beneath, size))
            return;

        SuppressPageFade = true;
        // Content starts a full width to the right; at that point progress is 1, so the snapshot
        // sits at 0 and then shifts left by up to 30 percent of the width as the page slides in.
        self._from = size.X;
        self._to = 0f;
        self._offset = size.X;
        self._elapsed = 0f;
        self._duration = ForwardSeconds;
        self._phase = Phase.Forward;
        self.Layout();
        self.SetProcess(true);
    }

    /// <summary>Current swipe offset of <paramref name="content"/> from its
    /// rest position, for pages that draw it themselves.</summary>
    internal static Vector2 Displacement(Control content) =>
        _instance is { _content: { } current } self && ReferenceEquals(current, content) && GodotObject.IsInstanceValid(current)
            ? current.Position - self._contentRest
            : Vector2.Zero;

    /// <summary>
    /// Walks up from the page to the ancestor that is a direct child of the current scene; returns
    /// null when that ancestor isn't a Control or the scene isn't one.
    /// </summary>
    internal static Control ContentRootOf(MenuPage page)
    {
        if (!page.IsInsideTree() || page.GetTree().CurrentScene is not Control scene)
            return null;

        var node = (Node)page;
        while (node.GetParent() is { } parent && !ReferenceEquals(parent, scene))
            node = parent;
        return node.GetParent() == scene ? node as Control : null;
    }

    /// <summary>Slide <paramref name="page"/> away as a swipe would and then
    /// go back; goes back at once where no slide can be shown.</summary>
    internal static void BackPressed(MenuPage page)
    {
        // A press that hasn't become a drag yet is dropped so it can't start a second gesture.
        if (_instance is { _phase: Phase.Tracking } self)
            self.Reset();
        if (_instance is not { } swipe || !AppTheme.IsMobile || swipe._phase != Phase.Idle || !page.IsVisibleInTree())
        {
            // While an animation runs the back press is ignored; otherwise, off mobile or for a
            // hidden page, it goes back at once.
            if (_instance is null || _instance._phase == Phase.Idle)
                page.InvokeBack();
            return;
        }

        if (!swipe.Present(page))
        {
            page.InvokeBack();
            return;
        }

        // Slides from offset 0 to the full width in KeySlideSeconds, then goes back as a committed
        // swipe does.
        swipe.Settle(commit: true, KeySlideSeconds);
    }

    public override void _Input(InputEvent @event)
    {
        // Recorded on every platform so ArrivingBack also covers keyboard back.
        if (@event.IsActionPressed(CancelAction))
            _backFrame = (long)Godot.Engine.GetProcessFrames();

        if (!AppTheme.IsMobile)
            return;

        // While the destination arrives, the animation owns the screen:
        // nothing reaches the pages behind.
        if (_phase is Phase.Revealing or Phase.Fading or Phase.Forward or Phase.Holding)
        {
            // Pointer events are swallowed; other events still pass.
            if (@event is InputEventScreenTouch or InputEventScreenDrag or InputEventMouseButton or InputEventMouseMotion)
                GetViewport().SetInputAsHandled();
            return;
        }

        switch (@event)
        {
            case InputEventScreenTouch touch:
                // Only the first touch refreshes the pre-press snapshot.
                if (touch.Pressed && touch.Index == 0 && WantsPrePress())
                    RememberPrePress();
                if (touch.Pressed)
                    Press(touch.Index, touch.Position);
                else
                    Lift(touch.Index, touch.Position);
                return;
            case InputEventScreenDrag drag:
                Move(drag.Index, drag.Position);
                return;
            case InputEventMouseButton button when !PointerInput.IsEmulatedMouse(button):
                if (button.ButtonIndex != MouseButton.Left)
                    return;
                if (button.Pressed && WantsPrePress())
                    RememberPrePress();
                if (button.Pressed)
                    Press(MousePointer, button.Position);
                else
                    Lift(MousePointer, button.Position);
                return;
            case InputEventMouseMotion motion when !PointerInput.IsEmulatedMouse(motion):
                Move(MousePointer, motion.Position);
                return;
            // Mouse events emulated from touch fall through to the check below.
            case InputEventMouseButton or InputEventMouseMotion:
                break;
            default:
                return;
        }

        // Mouse events emulated from touch are swallowed while dragging, so
        // nothing under the page reacts mid-gesture.
        if (_phase == Phase.Dragging)
            GetViewport().SetInputAsHandled();
    }

    /// <summary>
    /// Only records a candidate; nothing moves until Move decides the press is a drag.
    /// </summary>
    private void Press(int pointer, Vector2 at)
    {
        if (_phase != Phase.Idle || UiModal.IsBlockingInput)
            return;
        var page = PageAt(at);
        if (page is null)
            return;
        _page = page;
        _pointer = pointer;
        _start = at;
        _phase = Phase.Tracking;
    }

    /// <summary>
    /// The last matching page in group order wins.
    /// </summary>
    private MenuPage PageAt(Vector2 at)
    {
        MenuPage topmost = null;
        foreach (var node in GetTree().GetNodesInGroup(PagesGroup))
        {
            // A page qualifies only when it can go back and no other modal owns blocking input
            // above it.
            if (node is MenuPage page && page.CanGoBack && UiModal.OwnsTopmostBlockingInput(page))
            {
                var rect = page.GetGlobalRect();
                if (rect.HasPoint(at)
                    && at.X - rect.Position.X <= S(EdgeZoneLogical)
                    && !DragScroll.ChildOwnsPress(page, at, false, true))
                    topmost = page;
            }
        }

        return topmost;
    }

    private void Move(int pointer, Vector2 at)
    {
        // Events from any pointer other than the tracked one are ignored.
        if (pointer != _pointer)
            return;

        var offset = at.X - _start.X;
        if (_phase == Phase.Tracking)
        {
            var slop = S(SlopLogical);
            var vertical = Mathf.Abs(at.Y - _start.Y);
            // With a slop of 10, a move to (5, 15) is vertical and a move to (-10, 0) points left,
            // so both cancel the gesture.
            if ((vertical >= slop && vertical > offset) || offset <= -slop)
            {
                Reset();
                return;
            }
            // A move to (12, 11) waits, since 12 isn't more than 1.2 times 11; a move to (12, 5)
            // starts the drag.
            if (offset < slop || offset <= 1.2f * vertical)
                return;
            if (_page is null || !GodotObject.IsInstanceValid(_page) || !Present(_page))
            {
                Reset();
                return;
            }
            // Lets controls in the page know a scroll began, so they can give up the press.
            _page.PropagateNotification((int)Control.NotificationScrollBegin);
            _phase = Phase.Dragging;
            _speed.Clear();
        }
        if (_phase != Phase.Dragging)
            return;

        GetViewport().SetInputAsHandled();
        // The offset is measured from the press point, so the content jumps to about the slop
        // distance when the drag starts.
        _offset = Mathf.Clamp(offset, 0f, _width);
        _speed.Add(at.X);
        Layout();
    }

    /// <summary>
    /// Any non-drag release just forgets the press.
    /// </summary>
    private void Lift(int pointer, Vector2 at)
    {
        if (pointer != _pointer)
            return;
        if (_phase != Phase.Dragging)
        {
            Reset();
            return;
        }

        GetViewport().SetInputAsHandled();
        // Applies the final position before judging the release.
        Move(pointer, at);
        var speed = _speed.PerSecond;
        var flick = S(FlickLogicalPerSecond);
        // With width 400, an offset of 150 commits because it passes 140, unless the release moves
        // left at flick speed; an offset of 100 commits only at 450 or more per second.
        var commit = (_offset >= CommitFraction * _width || speed >= flick) && speed > -flick;
        var remaining = commit ? _width - _offset : _offset;
        // Time scales with the remaining distance: width 400, offset 300, committed, gives 0.075
        // seconds, raised to 0.12.
        Settle(commit, Mathf.Max(MinSlideSeconds, FullSlideSeconds * remaining / Mathf.Max(1f, _width)));
    }

    /// <summary>
    /// Mounts the page with its beneath snapshot at rest and turns processing on.
    /// </summary>
    private bool Present(MenuPage page)
    {
        var size = GetViewport().GetVisibleRect().Size;
        if (!Mount(page, BeneathOf(page, size), size))
            return false;
        _page = page;
        _offset = 0f;
        Layout();
        SetProcess(true);
        return true;
    }

    /// <summary>
    /// Fails without side effects when the content root has no Control parent; on success the
    /// beneath snapshot is retained and Claimed is set.
    /// </summary>
    private bool Mount(MenuPage page, ScreenSnapshot beneath, Vector2 size)
    {
        Control content = ContentRootOf(page);
        if (content?.GetParent() is not Control parent)
            return false;

        _content = content;
        _contentRest = content.Position;
        _width = size.X;
        _beneath = beneath?.Retain();
        // The menu-root snapshot doesn't shift with parallax.
        _parallax = beneath is { IsMenuRoot: true } ? 0f : ParallaxFraction;
        _strip = new Control
        {
            Name = "SwipeBackStrip",
            ClipContents = true,
            MouseFilter = Control.MouseFilterEnum.Ignore,
            Size = new Vector2(0f, size.Y),
        };
        _photo = _beneath?.Photo();
        if (_photo != null) _strip.AddChild(_photo);
        parent.AddChild(_strip);
        // Placed at the content's index, which puts it just before the content and drawn beneath
        // it.
        parent.MoveChild(_strip, content.GetIndex());
        Claimed = true;
        return true;
    }

    /// <summary>
    /// Moves the content by the offset, widens the strip to match, and shifts the clipped photo for
    /// parallax.
    /// </summary>
    private void Layout()
    {
        if (_content is null || !GodotObject.IsInstanceValid(_content))
            return;

        // Rounding keeps the content on whole pixels.
        var offset = Mathf.Round(_offset);
        _content.Position = _contentRest + new Vector2(offset, 0f);
        if (_strip is null)
            return;

        _strip.Size = new Vector2(offset, _strip.Size.Y);
        var progress = _width > 0f ? _offset / _width : 1f;
        if (_photo != null)
            _photo.Position = new Vector2(Mathf.Round(-_parallax * _width * (1f - progress)), 0f);
    }

    /// <summary>
    /// Puts the content back at rest and frees the strip together with its photo.
    /// </summary>
    private void Unmount()
    {
        var content = _content;
        if (content is not null && GodotObject.IsInstanceValid(content))
            content.Position = _contentRest;
        _content = null;
        if (_strip is not null && GodotObject.IsInstanceValid(_strip))
            _strip.QueueFree();
        _strip = null;
        _photo = null;

        // Only the pages whose content root this was resync their sheet fill.
        if (content is null || !GodotObject.IsInstanceValid(content) || !content.IsInsideTree())
            return;
        foreach (var node in GetTree().GetNodesInGroup(PagesGroup))
            if (node is MenuPage page && ReferenceEquals(ContentRootOf(page), content))
                page.SyncSheetFill();
    }

    /// <summary>
    /// The cover is built before Unmount so the content returning to rest is never seen; without a
    /// photo a plain canvas-colored rect covers the screen.
    /// </summary>
    private void CoverForBack()
    {
        var size = GetViewport().GetVisibleRect().Size;
        _layer = new CanvasLayer { Name = "SwipeBack", Layer = 150 };
        Control host = new() { MouseFilter = Control.MouseFilterEnum.Stop };
        host.SetAnchorsPreset(Control.LayoutPreset.FullRect);
        _layer.AddChild(host);
        if (_beneath?.Photo() is { } photo)
            host.AddChild(photo);
        else
            host.AddChild(new ColorRect { Color = AppTheme.Canvas, Size = size, MouseFilter = Control.MouseFilterEnum.Ignore });
        AddChild(_layer);
        Unmount();
    }

    /// <summary>
    /// Clearing the pointer stops later moves and lifts from affecting the animation.
    /// </summary>
    private void Settle(bool commit, float seconds)
    {
        _commit = commit;
        _from = _offset;
        _to = commit ? _width : 0f;
        _elapsed = 0f;
        _duration = seconds;
        _phase = Phase.Settling;
        _pointer = -1;
        SetProcess(true);
    }

    public override void _Process(double delta)
    {
        switch (_phase)
        {
            case Phase.Settling:
                _elapsed += (float)delta;
                float progress = _duration > 0f ? Mathf.Clamp(_elapsed / _duration, 0f, 1f) : 1f;
                // Ease-out cubic: halfway through the time the offset is 87.5 percent of the way.
                _offset = Mathf.Lerp(_from, _to, 1f - Mathf.Pow(1f - progress, 3f));
                Layout();
                if (progress < 1f)
                    break;
                // A cancelled swipe ends with the page back at rest.
                if (!_commit)
                {
                    TearDown();
                    break;
                }

                CoverForBack();
                _phase = Phase.Revealing;
                _framesLeft = DestinationFrames;
                _elapsed = 0f;
                // Set from the start of Revealing so TearDown always resets it.
                SuppressPageFade = true;
                // Marks this frame so the destination page sees ArrivingBack and skips its own
                // snapshot.
                _backFrame = (long)Godot.Engine.GetProcessFrames();
                if (_page is { } backTarget && GodotObject.IsInstanceValid(backTarget))
                    backTarget.InvokeBack();
                break;
            case Phase.Revealing:
                _elapsed += (float)delta;
                // Any active curtain resets the frame count, so fading starts only after 2 clear
                // frames.
                if (LoadingCurtain.ActiveCount > 0)
                {
                    _framesLeft = DestinationFrames;
                    // A hidden curtain stays hidden for at most 1.5 seconds, then it is shown.
                    if (_hideCurtain && _elapsed < RevealWaitSeconds)
                    {
                        LoadingCurtain.SetActiveVisible(false);
                        break;
                    }

                    _hideCurtain = false;
                    LoadingCurtain.SetActiveVisible(true);
                }
                else if (--_framesLeft <= 0)
                {
                    SuppressPageFade = false;
                    _phase = Phase.Fading;
                    _elapsed = 0f;
                }
                break;
            case Phase.Holding:
                // Hold the press snapshot briefly; a load that takes longer
                // shows its curtain.
                _elapsed += (float)delta;
                // The hold ends quietly if loading has finished, or shows the curtain once 0.35
                // seconds pass.
                if (LoadingCurtain.ActiveCount == 0)
                    EndHold(showCurtain: false);
                else if (_elapsed >= HoldSeconds)
                    EndHold(showCurtain: true);
                else
                    LoadingCurtain.SetActiveVisible(false);
                break;
            case Phase.Forward:
                if (_hideCurtain)
                    LoadingCurtain.SetActiveVisible(false);
                _elapsed += (float)delta;
                float fwd = _duration > 0f ? Mathf.Clamp(_elapsed / _duration, 0f, 1f) : 1f;
                _offset = Mathf.Lerp(_from, _to, 1f - Mathf.Pow(1f - fwd, 3f));
                Layout();
                if (fwd >= 1f)
                    TearDown();
                break;
            case Phase.Fading:
                _elapsed += (float)delta;
                // Fades the cover's host, its first child, to transparent over FadeOutSeconds.
                float alpha = Mathf.Clamp(_elapsed / FadeOutSeconds, 0f, 1f);
                if (_layer?.GetChildOrNull<Control>(0) is { } host)
                    host.Modulate = new Color(Colors.White, 1f - alpha);
                if (alpha >= 1f)
                    TearDown();
                break;
            // No animation in the other phases, so processing turns off.
            default:
                SetProcess(false);
                break;
        }
    }

    /// <summary>
    /// Clears only gesture tracking; a mounted page is left to TearDown.
    /// </summary>
    private void Reset()
    {
        _phase = Phase.Idle;
        _pointer = -1;
        _page = null;
    }

    /// <summary>
    /// Ends any gesture or animation: restores the content, frees the cover, releases the beneath
    /// snapshot and gives up the input claim.
    /// </summary>
    private void TearDown()
    {
        Unmount();
        // A curtain hidden for the animation is shown again.
        LoadingCurtain.SetActiveVisible(true);
        _hideCurtain = false;
        _layer?.QueueFree();
        _layer = null;
        _beneath?.Release();
        _beneath = null;
        Claimed = false;
        SuppressPageFade = false;
        Reset();
        SetProcess(false);
    }
}
