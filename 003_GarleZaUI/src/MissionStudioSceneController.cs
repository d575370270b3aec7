/*
 * Runs part of the mission-program editor: a single-pane strip showing the selected block, a chat
 * button and overlay that follow the current networked session, keyboard shortcuts, and block
 * copy, cut, duplicate, paste and select-all. Selection lives in _selectedBlockIds, the primary
 * _selectedBlock and _selectedEvent. SelectedRoots turns that selection into the top-most selected
 * blocks by walking CanvasEvents depth-first. Copy clones those roots into a static clipboard, and
 * duplicate and paste pass blocks to InsertCopies, which checks a 512-block cap, pushes undo,
 * inserts clones with fresh ids, selects them and calls RebuildAll. BindChat must run after
 * _canvasFreeArea is assigned, because SyncChat may attach the overlay there.
 */
using Godot;
using GarleZa.Core.Scripting;
using GarleZa.Engine.Audio;
using GarleZa.Net;
using System.Collections.Generic;

namespace GarleZa.UI;

/// <summary>
/// The mission-program editor: its UI construction, state, and logic.
/// </summary>
internal sealed partial class MissionStudioSceneController
{
    /// <summary>
    /// Paths are resolved against _host with GetNode, so they must match the scene tree exactly or
    /// the lookup throws at bind time.
    /// </summary>
    private const string BlockBarPath =
        "RootMargin/Root/Body/CenterSpacer/ExpressionDock/BlockBar";
    private const string TopBarPath = "RootMargin/Root/TopBarSlot/TopBar";
    private const string TopBarHeaderPath = TopBarPath + "/Pad/Scroll/Header";
    private const string ExpressionBarPath =
        "RootMargin/Root/Body/CenterSpacer/ExpressionDock/ExpressionBar";
    private const string TrayPath = "RootMargin/Root/TrayPanel";

    private const double DefaultGaugeMaximum = 100d;
    private const string ExpressionDragPayload = "expression-drag";
    private const string ExpressionTemplatePayload = "expression-template";
    private const string PreviewIdPrefix = "preview-";
    private const float ExpressionControlHeight = 40f;
    private const float ReporterWordGap = 4f;
    private const float ConversionTagGap = 2f;
    private const float ConversionTagInset = 5f;
    private const float PortraitActionRowShare = 0.94f;
    private const int MaxPartPickerHeight = 360;
    private const double RevealDelaySeconds = 0.05;
    private const float EventRevealTopInset = 36f;
    private const int SavedValueLabelMaxChars = 26;
    private const float TrayRows = 2.5f;
    private const float TrayCellMinWidth = 150f;
    private const int TrayMaxColumns = 4;
    private const int HistoryLimit = 64;
    private const float LibraryLabelHeight = 28f;
    private const float LibraryBlockHeight = 37f;
    private const float LibraryFlowHeight = 67f;
    private const ulong WorkspaceRefreshDelayMs = 350UL;
    private const double DefaultBurnDeltaVMps = 100d;
    private const double DefaultGuidanceTimeLimitSeconds = 600d;
    private const string ProgramStorageName = "Rocket Automation";
    private const float CompactSearchHeight = 34f;
    private const float MinReadableFitZoom = 0.6f;
    private const float FitCanvasPadding = 60f;
    private const float SocketHeight = 30f;
    private const float BandCaptionPadding = 2f;
    private const string DefaultHotkey = "K";
    private const float DisabledContentAlpha = 0.5f;
    private const char FormulaBreak = '\u200B';
    private const double FreeNumberStep = 0d;
    private const double DefaultArrowStep = 0.1;
    private const int ValidationLabelMaxChars = 56;

    private PanelContainer _blockBar = null!;
    private Label _blockBarTitle = null!, _blockBarName = null!;

    /// <summary>
    /// Single-pane (portrait) only: true while the fixed top strip is enabled.
    /// Maintained in ApplyBlockBarLayout.
    /// </summary>
    private bool _blockBarEnabled;

    private Button _chatButton = null!;
    private Label _chatBadge = null!;
    private ChatOverlay? _chatOverlay;
    private GameSession? _chatSession;

    /// <summary>
    /// Static, so one block clipboard is shared by every controller instance and outlives any
    /// single editor. It holds clones taken at copy time and is null until the first copy.
    /// </summary>
    private static List<DraftBlock>? _blockClipboard;

    private ExpressionSlotKey? _expressionSlot;
    /// <summary>
    /// Static for the same reason as the block clipboard: expression copies are shared across
    /// instances.
    /// </summary>
    private static ProgramExpression? _expressionClipboard;
    private (ExpressionSlotKey, int[])? _expressionDragSource;
    private ProgramExpression? _expressionDragTemplate;
    private ReporterBinding? _expressionDropTarget;
    private SocketDrop? _socketDropTarget;
    private int _previewIds;
    private VBoxContainer _expressionDock = null!;
    private PanelContainer _expressionBar = null!;
    private Label _expressionTitle = null!;
    private Label _expressionPathLabel = null!;
    private Label _expressionError = null!;
    private Label _expressionHelp = null!;
    private Button _expressionClose = null!;
    private Button _expressionApply = null!;
    private LineEdit _expressionFormula = null!;
    private HFlowContainer _expressionActions = null!;
    private Button _expressionDelete = null!;
    private bool _revealQueued;
    private DraftOperation? _editingOperation;
    private EditorSnapshot? _operationEditBaseline;
    private EditorSnapshot[]? _operationParentUndo;
    private EditorSnapshot[]? _operationParentRedo;
    private string? _operationInitialSignature;
    private string? _locatedProblemBlockId;
    private PanelContainer _trayPanel = null!;
    private MarginContainer _trayCategories = null!;
    private ScrollContainer _trayTabs = null!;
    private int _trayTabsScroll;
    private GridContainer _trayBlocks = null!;
    /// <summary>
    /// The scene node that every node path in this class is resolved under.
    /// </summary>
    private readonly MissionStudioScene _host;
    private FlightProgram? _originalProgram;
    private bool _hasCraftHandoff;
    private bool _cinematic;
    private DraftEvent? _selectedEvent;
    private DraftBlock? _selectedBlock;
    private bool _restoringHistory;
    private ulong _workspaceRefreshDueMs;
    private bool _workspaceRefreshPending;
    private MarginContainer _rootMargin = null!;
    private HBoxContainer _body = null!;
    private Control _canvasFreeArea = null!;
    private CenterContainer _emptyProgramState = null!;
    private PanelContainer _emptyProgramCard = null!;
    private Label _emptyProgramIcon = null!;
    private Label _emptyProgramTitle = null!;
    private Label _emptyProgramBody = null!;
    private Button _emptyProgramButton = null!;
    private PanelContainer _libraryPanel = null!;
    private PanelContainer _inspectorPanel = null!;
    private Label _validationLabel = null!;
    private Button _validationButton = null!;
    private Label _craftLabel = null!;
    private LineEdit _search = null!;
    private VBoxContainer _library = null!;
    private ProgramCanvas _workspace = null!;
    private VBoxContainer _inspector = null!;
    private Button _zoomOut = null!;
    private Button _zoomLabel = null!;
    private Button _zoomIn = null!;
    private Button _undo = null!;
    private Button _redo = null!;
    private Button _mobileBlocks = null!;
    private Button _mobileInspector = null!;
    private VBoxContainer? _detachedInspector;
    private Button? _detachedUndo;
    private Button? _detachedRedo;
    private string? _validationMessage;
    private string? _errorBlockId;
    private DraftBlock? _pendingLibraryDrag;
    private List<DraftBlock>? _blockDragGroup;
    private string? _blockDragGroupKey;
    private string? _blockDragKey;
    private DropBinding? _magneticDrop;
    private Variant _magneticDragData;
    private string? _pendingPlacementEventId;
    private int _pendingPlacementAttempts;
    private PanelContainer? _libraryDescription;
    private ulong _libraryDescriptionToken;
    private bool _frameProgramOnReady;
    private int _frameProgramAttempts;
    private Vector2 _freeAreaViewportSize;
    private float _freeAreaHeight;
    private (string, UiColor)? _validationBeforeModCheck;

    /// <summary>
    /// Shows the single-pane block detail whenever a block is selected with
    /// no pane in the way. Returns true while the strip is on screen, so it
    /// can reserve its height from the same frame that shows it.
    /// </summary>
    private bool RefreshBlockBar(bool expressionShown)
    {
        var block = _selectedBlock;
        // Shown only in single-pane mode, while the formula bar is hidden, with a primary block
        // selected that FindCanvasContainer can still find on the canvas. A selected block that
        // has since left the canvas therefore hides the strip. Visible is written only when it
        // changes.
        bool show = _blockBarEnabled && !expressionShown && block != null
                    && FindCanvasContainer(block, out _, out _);
        // Re-assert only on change.
        if (_blockBar.Visible != show) _blockBar.Visible = show;
        if (!show) return false;

        // With only a primary and an empty multi-selection, count is 0 and the title reads BLOCK;
        // it switches to the counted form only above 1.
        int count = _selectedBlockIds.Count;
        string title = count > 1 ? Loc.F("{0} BLOCKS", count) : Loc.T("BLOCK");
        if (_blockBarTitle.Text != title) _blockBarTitle.Text = title;
        // Replace swaps non-overlapping pairs in one pass. Three spaces become two, not one.
        string name = BlockTitle(block!).Replace("  ", " ");
        if (_blockBarName.Text != name) _blockBarName.Text = name;
        return true;
    }

    /// <summary>
    /// Block key → the dock's actions. Wired once; the strip stays
    /// visible across selection changes, so these read the selection
    /// as it is now.
    /// </summary>
    private void BindBlockBar()
    {
        // Wired once; the handlers below read the live selection when they are pressed, not at
        // bind time.
        _blockBar = _host.GetNode<PanelContainer>(BlockBarPath);
        _blockBarTitle = _host.GetNode<Label>(BlockBarPath + "/Pad/Row/Title");
        _blockBarName = _host.GetNode<Label>(BlockBarPath + "/Pad/Row/Name");
        _host.GetNode<Button>(BlockBarPath + "/Pad/Row/EditButton").Pressed +=
            () => OpenMobilePane(false);
        _host.GetNode<Button>(BlockBarPath + "/Pad/Row/DuplicateButton").Pressed +=
            () => DuplicateSelection();
        // Passes only the primary block. The null check covers a press that arrives after the
        // selection was cleared.
        _host.GetNode<Button>(BlockBarPath + "/Pad/Row/DeleteButton").Pressed +=
            () => { if (_selectedBlock != null) DeleteBlock(_selectedBlock); };
        _host.GetNode<Button>(BlockBarPath + "/Pad/Row/CloseButton").Pressed +=
            ClearCanvasSelection;
    }

    private void ApplyBlockBarLayout(bool singlePane)
    {
        // RefreshBlockBar reads this flag, so toggling layout takes effect on the next refresh.
        _blockBarEnabled = singlePane;
        EditorTopBarChrome.StyleDock(_blockBar, EditorTopBarChrome.DockEdge.Top);

        // Same metrics band as the formula bar so the two strips read as
        // one pair; only the band's margins matter.
        var pad = _host.GetNode<MarginContainer>(BlockBarPath + "/Pad");
        // Copies the four resolved margins from the expression bar's pad, so the expression bar's
        // theme must already be in place for the two strips to match.
        var bandPad = _host.GetNode<MarginContainer>(ExpressionBarPath + "/Pad");
        foreach (string key in new[] { "margin_left", "margin_right", "margin_top", "margin_bottom" })
            pad.AddThemeConstantOverride(key, bandPad.GetThemeConstant(key));
        // Spacing goes through AppTheme.S and is rounded, because the theme constant is an
        // integer.
        _host.GetNode<HBoxContainer>(BlockBarPath + "/Pad/Row").AddThemeConstantOverride(
            "separation", Mathf.RoundToInt(AppTheme.S(8)));

        UiKit.ApplySectionLabel(_blockBarTitle, false);
        _blockBarTitle.VerticalAlignment = VerticalAlignment.Center;
        UiKit.ApplySansLabel(_blockBarName, 12, AppTheme.TextSecondary);
        _blockBarName.VerticalAlignment = VerticalAlignment.Center;

        StyleBlockBarKey("EditButton", LucideIcons.Pencil, AppTheme.TextSecondary);
        StyleBlockBarKey("DuplicateButton", LucideIcons.CopyPlus, AppTheme.TextSecondary);
        StyleBlockBarKey("DeleteButton", LucideIcons.Trash, AppTheme.Danger);
        StyleBlockBarKey("CloseButton", LucideIcons.X, AppTheme.TextSecondary);
    }

    /// <summary>
    /// The name must match a child of Pad/Row, the same names BindBlockBar wires.
    /// </summary>
    private void StyleBlockBarKey(string name, string icon, UiColor tint)
    {
        var button = _host.GetNode<Button>(BlockBarPath + "/Pad/Row/" + name);
        LucideIcons.ApplyTo(button, icon);
        StyleDockKey(button, tint);
    }

    private void BindChat()
    {
        _chatButton = _host.GetNode<Button>(TopBarHeaderPath + "/ChatButton");
        _chatButton.TooltipText = ChatOverlay.ButtonTooltip();
        // The tooltip is recomputed on every hover, so it reflects the current binding rather than
        // the one present at startup.
        _chatButton.MouseEntered +=
            () => _chatButton.TooltipText = ChatOverlay.ButtonTooltip();
        _chatButton.Pressed += () =>
        {
            UiAudio.Instance?.PlayClick();
            _chatOverlay?.Toggle();
        };
        // The unread badge is a child of the button, so it is hidden together with the button.
        _chatBadge = ChatOverlay.NewUnreadBadge(false);
        _chatButton.AddChild(_chatBadge);
        // The first reconcile happens here. With no networked session no overlay is created yet.
        SyncChat();
    }

    private void StyleChatButton()
    {
        LucideIcons.ApplyTo(_chatButton, LucideIcons.MessageSquare);
        // Every bar corner button is a consistent 40dp.
        EditorTopBarChrome.StyleBarTool(
            _chatButton, AppTheme.TextSecondary,
            19, 40f, true, false);
    }

    /// <summary>
    /// Reconciles the chat overlay with the observing session.
    /// Idempotent: calling it again with the same session changes nothing.
    /// </summary>
    private void SyncChat()
    {
        // Only a session whose IsNetworked is true counts; any other session is treated as none.
        var networked = FrontendHost.Session is { IsNetworked: true } session
            ? session
            : null;

        // Keyed on the SESSION, not on "is networked", so a reused overlay
        // follows a session that changes while it exists.
        if (_chatOverlay != null && ReferenceEquals(networked, _chatSession)) return;
        // Reached only when no overlay exists yet or the session reference changed. With no
        // overlay and no session this records null and returns before creating anything.
        _chatSession = networked;

        if (_chatOverlay == null)
        {
            if (networked == null) return;
            // Created lazily on the first networked session, then reused for later sessions rather
            // than recreated.
            _chatOverlay = new ChatOverlay
            {
                FitToParent = true,
                UnreadChanged = count => ChatOverlay.ShowUnread(_chatBadge, count)
            };
            // Attached under the canvas free area, which must already be bound.
            _canvasFreeArea.AddChild(_chatOverlay);
        }

        // Without a session the overlay closes before it is detached.
        if (networked == null) _chatOverlay.Close();
        // Example: a session goes from A to null. The overlay is closed, its Session becomes null
        // and the button hides, but the overlay stays attached for a later session.
        _chatOverlay.Session = networked;
        // Writes Visible only when it differs, like the block bar.
        if (_chatButton.Visible != (networked != null))
            _chatButton.Visible = networked != null;
    }

    /// <summary>
    /// The editor's own path for the chat key. Ignored while a text field
    /// has focus.
    /// </summary>
    private bool TryOpenChat(InputEvent inputEvent)
    {
        // Needs a live session, an existing overlay and no blocking modal; otherwise the key is
        // left for other handlers.
        if (_chatSession == null || _chatOverlay == null || UiModal.IsBlockingInput)
            return false;
        // Only a fresh press (no key repeat) of the chat action with no Ctrl, Cmd or Alt held
        // qualifies.
        if (inputEvent is not InputEventKey { Pressed: true, Echo: false } key
            || key.CtrlPressed || key.MetaPressed || key.AltPressed
            || !inputEvent.IsActionPressed(ChatOpenAction, false, false))
            return false;

        var focus = _host.GetViewport().GuiGetFocusOwner();
        // A plain letter typed into a text field must reach the field, so the shortcut yields to
        // focused LineEdit and TextEdit controls.
        if (focus is LineEdit or TextEdit) return false;

        // Marked handled before opening, so no later input handler also reacts to the same key.
        _host.GetViewport().SetInputAsHandled();
        _chatOverlay.Open(ChatFocusRules.OpenCause.ChatKey);
        return true;
    }

    /// <summary>
    /// Null until the first networked session has been reconciled.
    /// </summary>
    public ChatOverlay? DevChatOverlay => _chatOverlay;

    /// <summary>
    /// Editor keyboard shortcuts: Ctrl/Cmd combinations for select-all,
    /// clipboard, search, save, undo and redo; Delete/Backspace removes the
    /// selected block and C duplicates the selection.
    /// </summary>
    private bool HandleEditorShortcut(InputEventKey key)
    {
        // Expression-editing shortcuts are tried first and win over the block shortcuts below.
        if (HandleExpressionShortcut(key)) return true;
        bool command = key.CtrlPressed || key.MetaPressed;
        // Falls back to the physical key when no logical keycode is reported.
        Key code = key.Keycode == Key.None ? key.PhysicalKeycode : key.Keycode;
        if (command)
        {
            switch (code)
            {
                case Key.A:
                    SelectAllBlocks();
                    return true;
                case Key.C:
                    CopySelection();
                    return true;
                case Key.F:
                    // Returns false when the search field is not visible in the tree, so the key
                    // stays unhandled.
                    return FocusLibrarySearch();
                case Key.S:
                    Save();
                    return true;
                case Key.V:
                    PasteClipboard();
                    return true;
                case Key.X:
                    CutSelection();
                    return true;
                // Both Ctrl+Y and Ctrl+Shift+Z redo.
                case Key.Y:
                    Redo();
                    return true;
                case Key.Z:
                    if (key.ShiftPressed) Redo();
                    else Undo();
                    return true;
                default:
                    return false;
            }
        }
        // An Alt chord without Ctrl or Cmd is never consumed here.
        if (key.AltPressed) return false;
        // Deletes only the primary block, and only when one exists.
        if ((code == Key.Backspace || code == Key.Delete) && _selectedBlock != null)
        {
            DeleteBlock(_selectedBlock);
            return true;
        }
        // Plain C duplicates, but Shift+C does not. It returns DuplicateSelection's result, so C
        // with nothing selected stays unhandled.
        return code == Key.C && !key.ShiftPressed && DuplicateSelection();
    }

    private bool FocusLibrarySearch()
    {
        if (!_search.IsVisibleInTree()) return false;
        _search.GrabFocus();
        _search.SelectAll();
        return true;
    }

    /// <summary>
    /// Which selected blocks are roots of the selection: every selected
    /// block whose ancestors are unselected.
    /// </summary>
    private List<SelectedRoot> SelectedRoots()
    {
        var roots = new List<SelectedRoot>();
        // With an empty multi-selection the primary block stands in alone. With neither, the
        // result is an empty list.
        var ids = _selectedBlockIds.Count > 0
            ? _selectedBlockIds
            : _selectedBlock != null ? new HashSet<string> { _selectedBlock.Id } : null;
        if (ids == null) return roots;
        // Events are walked in canvas order and each subtree depth-first, so roots[^1] is the last
        // root in that order.
        foreach (var evt in CanvasEvents)
            CollectSelectedRoots(evt, evt.Blocks, ids, roots);
        return roots;
    }

    private static void CollectSelectedRoots(DraftEvent evt, List<DraftBlock> blocks,
        HashSet<string> ids, List<SelectedRoot> roots)
    {
        foreach (var block in blocks)
        {
            // A selected block is recorded with the list that holds it, and its children are not
            // visited. Example: if an If block and its child are both selected, only the If is a
            // root; if only the child is selected, the walk descends into the If's Body and
            // records the child with that Body as its container.
            if (ids.Contains(block.Id))
                roots.Add(new SelectedRoot(evt, blocks, block));
            else
            {
                CollectSelectedRoots(evt, block.Body, ids, roots);
                CollectSelectedRoots(evt, block.ElseBody, ids, roots);
            }
        }
    }

    /// <summary>Copies the selected roots (nested control structures carry
    /// their bodies). Returns false when nothing is selected.</summary>
    private bool CopySelection()
    {
        // Only roots are cloned, since a selected parent already carries its selected descendants.
        var roots = SelectedRoots();
        if (roots.Count == 0) return false;
        var copies = new List<DraftBlock>(roots.Count);
        foreach (var root in roots) copies.Add(root.Block.Clone());
        _blockClipboard = copies;
        // Rebuilds when a block or event is selected, so paste buttons appear or update their
        // count.
        RefreshInspectorAfterClipboardChange();
        return true;
    }

    /// <summary>Copies then deletes the selection.</summary>
    private void CutSelection()
    {
        // Deletes only after a successful copy, and passes just the primary block to DeleteBlock.
        if (!CopySelection() || _selectedBlock == null) return;
        DeleteBlock(_selectedBlock);
    }

    /// <summary>Copies the selection in place right after its last member,
    /// in the same container, and selects the copies.</summary>
    private bool DuplicateSelection()
    {
        var roots = SelectedRoots();
        if (roots.Count == 0) return false;
        var copies = new List<DraftBlock>(roots.Count);
        // The originals are passed, not clones; InsertCopies clones them itself.
        foreach (var root in roots) copies.Add(root.Block);
        var last = roots[^1];
        // Every copy lands right after the last root, in that root's container, even when the
        // roots came from different containers.
        InsertCopies(copies, last.Event, last.Container, last.Container.IndexOf(last.Block) + 1);
        return true;
    }

    /// <summary>Pastes the clipboard after the last selected block, or at
    /// the end of the selected (else the first) event when nothing is
    /// selected.</summary>
    private void PasteClipboard()
    {
        // Null or empty clipboard: nothing happens.
        if (_blockClipboard is not { Count: > 0 }) return;
        var roots = SelectedRoots();
        if (roots.Count > 0)
        {
            var last = roots[^1];
            // Same placement as duplicate: after the last selected root, in its container.
            InsertCopies(_blockClipboard, last.Event, last.Container,
                last.Container.IndexOf(last.Block) + 1);
            return;
        }
        // The selected event is used only if it is still on the canvas by reference; otherwise the
        // first event is used.
        var target = _selectedEvent != null && Contains(CanvasEvents, _selectedEvent)
            ? _selectedEvent
            : CanvasEvents.Count > 0 ? CanvasEvents[0] : null;
        if (target == null)
        {
            ShowError(Loc.T("Add an event first, then paste the blocks into it."));
            return;
        }
        // Appends at the end of the event's top-level list. The clipboard stays intact, and each
        // paste clones again, so pasting twice yields distinct blocks.
        InsertCopies(_blockClipboard, target, target.Blocks, target.Blocks.Count);
    }

    private static bool Contains(IReadOnlyList<DraftEvent> events, DraftEvent evt)
    {
        // Compares by reference, not by Equals, so only the exact event object matches.
        for (int i = 0; i < events.Count; i++)
            if (ReferenceEquals(events[i], evt)) return true;
        return false;
    }

    private void InsertCopies(IReadOnlyList<DraftBlock> sources, DraftEvent evt,
        List<DraftBlock> container, int index)
    {
        // Refuse an insert that would exceed the program's block limit.
        int needed = 0;
        // Whole subtrees count. Example: with 510 blocks on the canvas, pasting an If with two
        // children needs 3, and 513 exceeds 512, so the paste is refused before any undo entry is
        // pushed.
        foreach (var source in sources) needed += CountBlocks(source);
        int total = 0;
        foreach (var other in CanvasEvents)
            foreach (var block in other.Blocks) total += CountBlocks(block);
        if (total + needed > 512)
        {
            ShowError(Loc.F("A program can have at most {0} blocks.", 512));
            return;
        }

        // Undo is pushed only after the limit check passes and before any mutation, so one undo
        // reverts the whole insert.
        PushUndo();
        // Clamped so an index from a stale container cannot fall outside the list.
        index = Mathf.Clamp(index, 0, container.Count);
        // The copies replace the previous multi-selection.
        _selectedBlockIds.Clear();
        DraftBlock? last = null;
        foreach (var source in sources)
        {
            var copy = source.Clone();
            // Every id in the copied subtree is regenerated, so copies never share ids with their
            // sources or with each other.
            AssignFreshIds(copy);
            // index++ keeps the copies in their source order.
            container.Insert(index++, copy);
            // The last copy inserted becomes the primary.
            _selectedBlockIds.Add(copy.Id);
            last = copy;
        }
        _selectedEvent = evt;
        _selectedBlock = last;
        RebuildAll();
    }

    /// <summary>Regenerates ids across a copied subtree.</summary>
    private void AssignFreshIds(DraftBlock block)
    {
        // Recurses through both Body and ElseBody, so nested branches get new ids too.
        block.Id = NextId("block");
        foreach (var child in block.Body) AssignFreshIds(child);
        foreach (var child in block.ElseBody) AssignFreshIds(child);
    }

    private static int CountBlocks(DraftBlock block)
    {
        // Counts the block itself plus both branches. Example: one Body child and an ElseBody
        // holding a block that has one child of its own gives 1 + 1 + 2 = 4.
        int count = 1;
        foreach (var child in block.Body) count += CountBlocks(child);
        foreach (var child in block.ElseBody) count += CountBlocks(child);
        return count;
    }

    /// <summary>Selects every block on the canvas; the first block becomes
    /// the primary.</summary>
    private void SelectAllBlocks()
    {
        _selectedBlockIds.Clear();
        DraftBlock? primary = null;
        DraftEvent? primaryEvent = null;
        foreach (var evt in CanvasEvents)
            SelectAllIn(evt, evt.Blocks, ref primary, ref primaryEvent);
        // With no blocks on the canvas nothing is rebuilt, and the primary and event are left as
        // they were.
        if (primary == null) return;
        _selectedBlock = primary;
        _selectedEvent = primaryEvent;
        RebuildAll();
    }

    private void SelectAllIn(DraftEvent evt, List<DraftBlock> blocks,
        ref DraftBlock? primary, ref DraftEvent? primaryEvent)
    {
        foreach (var block in blocks)
        {
            _selectedBlockIds.Add(block.Id);
            // ??= keeps the first block met in the walk, which is the first top-level block of the
            // first event that has any blocks, and that block's event.
            primary ??= block;
            primaryEvent ??= evt;
            SelectAllIn(evt, block.Body, ref primary, ref primaryEvent);
            SelectAllIn(evt, block.ElseBody, ref primary, ref primaryEvent);
        }
    }

    /// <summary>Clears the block multi-selection and the inspector's
    /// primary. Returns true when something was deselected.</summary>
    private bool ClearBlockSelection()
    {
        // Returns false without rebuilding when there is nothing to clear. Unlike
        // ClearCanvasSelection, this keeps the selected event.
        if (_selectedBlockIds.Count == 0 && _selectedBlock == null) return false;
        _selectedBlockIds.Clear();
        _selectedBlock = null;
        RebuildAll();
        return true;
    }

    /// <summary>Clears every selection on the canvas: blocks (multi-select
    /// and the inspector's primary) and the focused event. A no-op when
    /// nothing is selected.</summary>
    private void ClearCanvasSelection()
    {
        // The early return avoids a rebuild when nothing is selected.
        if (_selectedBlockIds.Count == 0 && _selectedBlock == null && _selectedEvent == null)
            return;
        _selectedBlockIds.Clear();
        _selectedBlock = null;
        _selectedEvent = null;
        RebuildAll();
    }

    /// <summary>Rebuilds while a block or event is selected, so the
    /// inspector's paste actions follow the clipboard.</summary>
    private void RefreshInspectorAfterClipboardChange()
    {
        // With nothing selected, the inspector shows no clipboard actions, so no rebuild is
        // needed.
        if (_selectedBlock != null || _selectedEvent != null) RebuildAll();
    }

    private static HBoxContainer InspectorKeyPair()
    {
        var row = new HBoxContainer { SizeFlagsHorizontal = Control.SizeFlags.ExpandFill };
        row.AddThemeConstantOverride("separation", Mathf.RoundToInt(AppTheme.S(8)));
        return row;
    }

    /// <summary>Block-level copy/paste/duplicate rows above the delete
    /// pair. Paste lands like Ctrl+V: after the selection.</summary>
    private void AddClipboardActions(VBoxContainer target, Button pairedKey)
    {
        // At least 1, so the label shows a count only when more than one block is selected.
        int selected = Mathf.Max(1, _selectedBlockIds.Count);

        // Copy + Duplicate, then Paste + the delete key as a pair.
        var duplicateRow = InspectorKeyPair();
        duplicateRow.AddChild(InspectorActionButton(
            selected > 1 ? Loc.F("COPY {0}", selected) : Loc.T("COPY"),
            () => CopySelection(), LucideIcons.Copy));
        duplicateRow.AddChild(InspectorActionButton(Loc.T("DUPLICATE"),
            () => DuplicateSelection(), LucideIcons.CopyPlus));
        target.AddChild(duplicateRow);

        var editRow = InspectorKeyPair();
        // The paste key appears only when the clipboard holds blocks, so this row may contain just
        // the caller's paired key.
        if (_blockClipboard is { Count: > 0 })
        {
            editRow.AddChild(InspectorActionButton(
                _blockClipboard.Count > 1
                    ? Loc.F("PASTE {0}", _blockClipboard.Count)
                    : Loc.T("PASTE"), PasteClipboard, LucideIcons.ClipboardPaste));
        }
        // The paired key is built by the caller; this only places it.
        editRow.AddChild(pairedKey);
        target.AddChild(editRow);
    }

    /// <summary>Event-level paste/select rows for the inspector empty state
    /// (no block selected, so no copy/duplicate exists to pair with paste).
    /// </summary>
    private void AddEventClipboardActions(VBoxContainer target)
    {
        // Uses the plain action row rather than the paired row, since there is no copy or
        // duplicate key to pair with.
        var row = InspectorActionRow();
        if (_blockClipboard is { Count: > 0 })
        {
            row.AddChild(InspectorActionButton(
                _blockClipboard.Count > 1
                    ? Loc.F("PASTE {0} BLOCKS", _blockClipboard.Count)
                    : Loc.T("PASTE BLOCK"),
                PasteClipboard, LucideIcons.ClipboardPaste));
        }
        // Selecting all sets the first block as primary, which replaces this empty-state inspector
        // on the rebuild.
        row.AddChild(InspectorActionButton(Loc.T("SELECT ALL BLOCKS"),
            SelectAllBlocks, LucideIcons.Scan));
        target.AddChild(row);
    }

    /// <summary>
    /// Any kind other than the two named ones falls through to This rocket, including SendMessage.
    /// </summary>
    private static string MessageDestination(ProgramBlockKind kind) => kind switch
    {
        ProgramBlockKind.BroadcastMessage => Loc.T("All rockets"),
        ProgramBlockKind.SendTargetMessage => Loc.T("Nav target"),
        _ => Loc.T("This rocket")
    };

    private void AddMessageDestinationPicker(VBoxContainer target, DraftBlock block)
    {
        // The order of kinds must match the order of the option labels and descriptions, since the
        // picker index maps straight into this array.
        var kinds = new[]
        {
            ProgramBlockKind.SendMessage,
            ProgramBlockKind.BroadcastMessage,
            ProgramBlockKind.SendTargetMessage
        };
        target.AddChild(Picker(Loc.T("SEND TO"), new[]
        {
            Loc.T("This rocket"),
            Loc.T("All rockets"),
            Loc.T("Nav target")
        }, System.Array.IndexOf(kinds, block.Kind), index =>
        {
            // Changing the destination changes the block's kind in place.
            block.Kind = kinds[index];
            RebuildAll();
            // Rebuilds the canvas, then refreshes the detached inspector that contains this
            // picker, if one is shown.
            RefreshDetachedInspector(target);
        }, System.Array.ConvertAll(kinds,
            kind => BlockDescription(kind, ActionKind.SetThrottle)), true));
    }
}
