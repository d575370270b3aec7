using System;
using Godot;
using GarleZa.Core.Hud;
using GarleZa.Core.Sim;
using GarleZa.Engine;
using GarleZa.Engine.Audio;
using GarleZa.Net;
using GarleZa.Persistence;
using GarleZa.UI.Hud;

namespace GarleZa.UI;

/// <summary>
/// EVA action keys for the astronaut: BOARD, TAKE ROCK, PLANT FLAG, GRAB ROCK, THROW ROCK, BUILD,
/// the sidearm DRAW/HOLSTER and FIRE keys, and CLIP THRU. Keys show only while their action is available.
/// Desk layouts keep them on a centred strip; touch layouts stack them into columns by priority.
/// Taps write one-frame requests the simulator consumes.
/// </summary>
public sealed partial class AstronautHud : Control
{
    public WorldState World;
    public Simulator Sim;
    public static float OccupiedHeightPx { get; private set; }
    public static float ColumnTopPx { get; private set; }
    public Rect2? ColumnRect { get; private set; }
    public Control OverlayHost;
    public GameSession Session;
    public Func<string, Action, bool> SyncFirst;
    public Func<string, Action, bool> FlagSyncFirst;
    public Func<bool> IsMapVisible;
    private MarginContainer _host;
    private HFlowContainer _strip;
    private HBoxContainer _columnsRow;
    private VBoxContainer[] _columnBoxes = System.Array.Empty<VBoxContainer>();
    private BaseButton[] _columnOrder = System.Array.Empty<BaseButton>();
    private int _columnKey = -1;
    private int _perColumn = 1;
    private int _usedColumns;
    private int _shownMask;
    private float _keyHeight = -1f;
    private Rect2? _panelRect;
    private BaseButton _boardButton;
    private BaseButton _flagButton;
    private BaseButton _grabRockButton;
    private BaseButton _throwRockButton;
    private BaseButton _takeRockButton;
    private BaseButton _sidearmButton;
    private BaseButton _fireButton;
    private BaseButton _clipButton;
    private BaseButton _buildButton;
    private bool _lastBuildVisible = true;
    public System.Action BuildRequested;
    public bool HiddenForBuild;
    private BaseButton[] _tiles = System.Array.Empty<BaseButton>();
    /// <summary>Bottom margin of the touch columns; a negative value uses the flight controls' bottom inset.</summary>
    public float ColumnBottomInsetPx = -1f;
    /// <summary>Screen space kept free above the touch columns; a negative value keeps the upper half free.</summary>
    public float ColumnTopLimitPx = -1f;
    /// <summary>The cabin sheet is taking the touch deck, so this column stands down for the round.</summary>
    public bool YieldedToSheet;
    private bool _lastVisible;
    private bool _lastStripVisible = true;
    private string _lastBoardText = "";
    private bool _lastBoardDisabled;
    private bool _lastBoardVisible = true;
    private bool _lastFlagVisible = true;
    private bool _lastGrabVisible = true;
    private bool _lastThrowVisible = true;
    private bool _lastTakeVisible = true;
    private bool _lastSidearmVisible = true;
    private bool _lastFireVisible = true;
    private bool _lastSidearmDrawn;
    private bool _lastClipVisible = true;
    private bool _lastClipDisabled;
    private bool _lastClipped;
    private int _clipProbeCountdown;
    private AstronautClipResolver.ToggleResult _clipPreview;
    // The clip probe reruns every few frames, or at once when the suit's clip state changes.
    private const int ClipProbeIntervalFrames = 6;
    private int _lastBottomMargin = -1;
    private bool _touchTiles;
    private const float ColumnLeftInset = 12f;
    private UiModal _flagPicker;
    private readonly System.Collections.Generic.List<HFlowContainer> _flagGrids = new();
    private const int MaxImportedTiles = 48;
    private static readonly string ImportedFlagsUnreadableHint =
        GarleZa.Loc.Mark("None of your imported pictures could be read.");
    private static readonly string ImportedFlagsHint =
        GarleZa.Loc.Mark("Pictures you import in the builder (DECALS, then IMPORT) "
            + "can be planted as flags too.");
    private int _flagPickerRequest;
    private int _tileWidthKey = -1;
    private int _tileWidthLabels = -1;
    private int _labelsVersion;
    private string _lastClipTooltip;
    private string _lastBoardTarget;
    private bool _lastBoardTooltipBlocked;
    private static readonly StringName MarginBottom = new("margin_bottom");
    private static readonly StringName MarginLeft = new("margin_left");
    private static readonly StringName MarginRight = new("margin_right");

    public Rect2? PanelGlobalRect => _lastVisible && _lastStripVisible ? _panelRect : null;

    public override void _Ready()
    {
        SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
        // Empty parts of the full-screen HUD let input pass through.
        MouseFilter = MouseFilterEnum.Ignore;
        // The host grows upward from the bottom edge, so more rows push the strip up, not off
        // screen.
        _host = new MarginContainer { MouseFilter = MouseFilterEnum.Ignore, GrowVertical = GrowDirection.Begin };
        AddChild(_host);
        _host.SetAnchorsAndOffsetsPreset(LayoutPreset.BottomWide);
        _host.GrowVertical = GrowDirection.Begin;
        _strip = new HFlowContainer { MouseFilter = MouseFilterEnum.Ignore, Alignment = FlowContainer.AlignmentMode.Center, SizeFlagsHorizontal = SizeFlags.Fill, SizeFlagsVertical = SizeFlags.ShrinkEnd };
        _host.AddChild(_strip);
        // The columns touch layouts mount their keys into, by priority.
        _columnsRow = new HBoxContainer
        {
            MouseFilter = MouseFilterEnum.Ignore,
            SizeFlagsHorizontal = SizeFlags.ShrinkBegin,
            SizeFlagsVertical = SizeFlags.ShrinkEnd,
            Visible = false,
        };
        _host.AddChild(_columnsRow);

        _boardButton = MakeAction(() =>
        {
            if (Sim != null && World?.EvaBoardCandidate != null) Sim.Input.BoardRequested = true;
        });
        _takeRockButton = MakeAction(() =>
        {
            // SyncFirst returns true when it takes the action over and runs it later; when it is
            // unset or returns false, the action runs at once.
            if (SyncFirst?.Invoke("your astronaut takes the sample", TakeSample) != true) TakeSample();
        });
        _flagButton = MakeAction(() =>
        {
            var confirm = FlagSyncFirst ?? SyncFirst;
            // The flag confirmation falls back to SyncFirst, and the picker opens directly when
            // neither is set or the confirmation declines.
            if (confirm == null || !confirm("you can plant your flag", OpenFlagPicker)) OpenFlagPicker();
        });
        _grabRockButton = MakeAction(() =>
        {
            if (SyncFirst?.Invoke("your astronaut picks up the rock", GrabRock) != true) GrabRock();
        });
        _throwRockButton = MakeAction(() =>
        {
            if (SyncFirst?.Invoke("your astronaut throws the rock", ThrowRock) != true) ThrowRock();
        });
        _sidearmButton = MakeAction(() => { if (Sim != null && World != null) RequestSidearmToggle(World, Sim); });
        _fireButton = MakeAction(() => { if (Sim != null) Sim.Input.FireSidearmPresses++; });
        _clipButton = MakeAction(() => { if (Sim != null && World != null) RequestClipToggle(World, Sim); });
        _buildButton = MakeAction(() => BuildRequested?.Invoke());
        _buildButton.TooltipText = GarleZa.Loc.T(
            "Build: move parts, reuse the temporary bag, add new parts and confirm changes");
        // This order is the desk strip order; KeyHeight measures the first tile for all.
        _tiles = new[] { _boardButton, _takeRockButton, _flagButton, _grabRockButton, _throwRockButton, _buildButton, _sidearmButton, _fireButton, _clipButton };
        foreach (var tile in _tiles) _strip.AddChild(tile);
        // The touch columns take the keys in `EvaActionColumn` order.
        var order = EvaActionColumn.Order;
        _columnOrder = new BaseButton[order.Length];
        // A key not named in ColumnKey maps to the grab tile.
        for (var i = 0; i < order.Length; i++) _columnOrder[i] = ColumnKey(order[i]);
        // One box per key covers the worst case of one key per column.
        _columnBoxes = new VBoxContainer[_columnOrder.Length];
        for (var i = 0; i < _columnBoxes.Length; i++)
        {
            _columnBoxes[i] = new VBoxContainer
            {
                MouseFilter = MouseFilterEnum.Ignore,
                Alignment = BoxContainer.AlignmentMode.End,
                SizeFlagsVertical = SizeFlags.ShrinkEnd,
                Visible = false,
            };
            _columnsRow.AddChild(_columnBoxes[i]);
        }
        Hint(_boardButton, "eva_board");
        Hint(_flagButton, "eva_plant_flag");
        Hint(_sidearmButton, "eva_sidearm");
        Hint(_fireButton, "eva_fire");
        Hint(_clipButton, "eva_clip");
        Hint(_buildButton, "eva_build");
        AddToGroup("responsive_ui");
        RefreshResponsiveLayout();
    }

    public override void _EnterTree()
    {
        // Scales cache on the HUD (`KeyHeight`, the tile key, the column layout key) are keyed on the
        // deck, so a Reload must clear them or the next touch layout reuses pre-Reload sizes.
        AppTheme.Deck.Changed += OnDeckChanged;
    }

    public override void _ExitTree()
    {
        // The shared heights are zeroed so other HUD parts stop reserving room for a HUD that has
        // left the tree.
        OccupiedHeightPx = 0f;
        ColumnTopPx = 0f;
        AppTheme.Deck.Changed -= OnDeckChanged;
    }

    /// <summary>
    /// Stop-the-world cache invalidation. `KeyHeight`, `EqualizeTileWidths`, and the column layout
    /// each cache against keys that include DPI or a deck signature, so a Reload at the same DPI keeps
    /// the old form control sizes until those keys change.
    /// </summary>
    private void OnDeckChanged()
    {
        _keyHeight = -1f;
        _tileWidthKey = -1;
        _columnKey = -1;
    }

    private Container ActiveHost => _touchTiles ? _columnsRow : _strip;

    /// <summary>The tile for an `EvaActionKey`: one map, no parallel switches.</summary>
    private BaseButton ColumnKey(EvaActionKey key) => key switch
    {
        EvaActionKey.Build => _buildButton,
        EvaActionKey.Clip => _clipButton,
        EvaActionKey.Board => _boardButton,
        EvaActionKey.TakeRock => _takeRockButton,
        EvaActionKey.ThrowRock => _throwRockButton,
        EvaActionKey.PlantFlag => _flagButton,
        _ => _grabRockButton,
    };

    private static bool TouchLayout => AppTheme.IsMobile;

    /// <summary>The sidearm and fire keys show only with the desktop flight HUD.</summary>
    private static bool StripCarriesSidearm => AppTheme.UseDesktopFlightHud;

    /// <summary>
    /// Re-reads the theme: mounts the tiles for the current layout, resets cached sizes and spacing,
    /// and re-reads the tile texts.
    /// </summary>
    public void RefreshResponsiveLayout()
    {
        if (_tiles.Length == 0) return;
        var touch = TouchLayout;
        // _columnKey is -1 at start and after a deck change, so the tiles also mount on the first
        // refresh and after every Reload.
        if (touch != _touchTiles || _columnKey == -1) MountTiles(touch);

        // Drop cached widths: `EqualizeTileWidths` skips its work while its key stands, and a Reload
        // changes the deck without changing `_shownMask`, so everything is recomputed below.
        foreach (var tile in _tiles) tile.CustomMinimumSize = Vector2.Zero;
        _tileWidthKey = -1;
        _keyHeight = -1f;
        var gap = Mathf.RoundToInt(AppTheme.S(8f));
        _strip.AddThemeConstantOverride("h_separation", gap);
        _strip.AddThemeConstantOverride("v_separation", gap);
        _columnsRow.AddThemeConstantOverride("separation", gap);
        foreach (var box in _columnBoxes) box.AddThemeConstantOverride("separation", gap);
        var insets = UiSafeArea.InsetsPx();
        _host.AddThemeConstantOverride(MarginLeft,
            _touchTiles ? Mathf.RoundToInt(insets.Item1 + AppTheme.S(ColumnLeftInset)) : 0);
        _host.AddThemeConstantOverride(MarginRight, 0);
        ResetHostRect();
        // Forces the columns to be re-placed on the next frame with the new sizes.
        _columnKey = -1;

        // Tile texts re-read the language too, so a change applies at once.
        SetTileText(_flagButton, GarleZa.Loc.T("PLANT FLAG"));
        SetTileText(_grabRockButton, GarleZa.Loc.T("GRAB ROCK"));
        SetTileText(_throwRockButton, GarleZa.Loc.T("THROW ROCK"));
        SetTileText(_takeRockButton, GarleZa.Loc.T("TAKE ROCK"));
        SetTileText(_fireButton, GarleZa.Loc.T("FIRE"));
        SetTileText(_buildButton, GarleZa.Loc.T("BUILD"));
        SetTileText(_sidearmButton, _lastSidearmDrawn ? GarleZa.Loc.T("HOLSTER") : GarleZa.Loc.T("DRAW"));
        SetTileText(_clipButton, ClipText(_lastClipped));
        // An empty board text means none has been set yet; it is set by the per-frame pass.
        if (_lastBoardText.Length > 0) SetTileText(_boardButton, _lastBoardText);
        // A new label version makes EqualizeTileWidths measure again.
        _labelsVersion++;
        // -1 forces the bottom margin to be written on the next frame.
        _lastBottomMargin = -1;

        var pad = Mathf.RoundToInt(AppTheme.S(4f));
        foreach (var grid in _flagGrids)
        {
            grid.AddThemeConstantOverride("h_separation", pad);
            grid.AddThemeConstantOverride("v_separation", pad);
            foreach (var child in grid.GetChildren())
            {
                if (child is TextureButton button) button.CustomMinimumSize = AppTheme.TouchMin(new Vector2(52, 34));
            }
        }
    }

    private void MountTiles(bool touch)
    {
        _touchTiles = touch;
        if (!touch)
        {
            foreach (var tile in _tiles)
            {
                // Appending in _tiles order restores the strip order after the keys were spread
                // over the touch columns.
                if (tile.GetParent() != _strip) tile.Reparent(_strip, false);
                _strip.MoveChild(tile, -1);
            }
        }
        // The strip or the columns show only while at least one key is available.
        _strip.Visible = !touch && _lastStripVisible;
        _columnsRow.Visible = touch && _lastStripVisible;
        _columnKey = -1;
    }


    /// <summary>The decal the pilot last chose for a planted flag, from the settings.</summary>
    public static string RememberedFlagDecalId => FrontendHost.Current?.Settings.PlantFlagDecalId;

    /// <summary>
    /// Open the flag picker: the built-in logos, the named countries, and the pictures the pilot has imported
    /// for the builder. Any of them can be planted as the flag.
    /// </summary>
    private void OpenFlagPicker()
    {
        if (_flagPicker != null) { _flagPicker.Close(); _flagPicker = null; }
        _flagGrids.Clear();
        // Each opening takes a new request number, so an older FillImportedFlags still loading
        // notices it was superseded and stops.
        var request = ++_flagPickerRequest;
        var picker = UiModal.Open(OverlayHost ?? this, GarleZa.Loc.T("CHOOSE FLAG"), 420);
        var logos = AddFlagSection(picker, GarleZa.Loc.T("LOGOS"));
        AddFlagTile(picker, logos, null, GarleZa.Loc.T("Mission red"))
            .LoadLater(() => GD.Load<Texture2D>("res://assets/parts/images/FlagClothDefault.png"));
        foreach (var asset in DecalImageRegistry.ByCategory(null))
        {
            AddFlagTile(picker, logos, asset.Id, GarleZa.Loc.T(asset.Name))
                .LoadLater(() => asset.Texture);
        }
        var imported = AddFlagSection(picker, GarleZa.Loc.T("IMPORTED"));
        var importedEmpty = UiKit.SansLabel("", 11, AppTheme.TextSecondary);
        importedEmpty.AutowrapMode = TextServer.AutowrapMode.WordSmart;
        importedEmpty.Visible = false;
        picker.Content.AddChild(importedEmpty);
        var countries = AddFlagSection(picker, GarleZa.Loc.T("COUNTRIES"));
        // Country flags prefer the cloth art and fall back to the decal texture.
        foreach (var asset in DecalImageRegistry.ByCategory("flag"))
        {
            AddFlagTile(picker, countries, asset.Id, GarleZa.Loc.T(asset.Name))
                .LoadLater(() => FlagClothArt.TextureFor(asset.Id) ?? asset.Texture);
        }
        _flagPicker = picker;
        picker.Closing += () =>
        {
            // A picker that was replaced can still close later; without this check its close would
            // null the newer picker and clear the newer picker's grids.
            if (_flagPicker != picker) return;
            _flagPicker = null;
            _flagGrids.Clear();
        };
        FillImportedFlags(picker, imported, importedEmpty, request);
    }

    /// <summary>
    /// Whether this async picker request is still current: not superseded, and both this HUD and the
    /// picker are still alive and linked.
    /// </summary>
    private bool FlagPickerCurrent(UiModal picker, int request) =>
        request == _flagPickerRequest
        && GodotObject.IsInstanceValid(this)
        && GodotObject.IsInstanceValid(picker)
        && _flagPicker == picker;

    private async void FillImportedFlags(UiModal picker, HFlowContainer grid, Label hint, int request)
    {
        try
        {
            // The library is read off the main thread; thumbnails decode one at a time and stop when this picker does.
            var library = await System.Threading.Tasks.Task.Run(() => new DecalLibrary(AppPaths.Root));
            // The HUD or the picker may have been freed, closed or replaced during the await, so
            // every resume checks again before touching them.
            if (!FlagPickerCurrent(picker, request)) return;
            // Only the first MaxImportedTiles pictures get tiles; with 60 imported pictures, 48
            // tiles appear and the hint reads "Showing the first 48 of 60".
            var count = System.Math.Min(library.Images.Count, MaxImportedTiles);
            // All tiles are added first, in library order, so the grid order stays fixed however
            // long each thumbnail takes.
            var tiles = new LazyTextureButton[count];
            for (var i = 0; i < count; i++)
            {
                var image = library.Images[i];
                tiles[i] = AddFlagTile(picker, grid, "import:" + image.Id, image.Name);
            }
            var shown = 0;
            for (var i = 0; i < count; i++)
            {
                var image = library.Images[i];
                if (!FlagClothArt.TryCachedThumbnail(image.Id, out var texture))
                {
                    // The decoded image is only needed until its texture is published.
                    var loaded = await System.Threading.Tasks.Task.Run(
                        () => FlagClothArt.DecodeThumbnail(library, image));
                    // An abandoned load still owns its decoded image, so it is disposed before
                    // returning.
                    if (!FlagPickerCurrent(picker, request)) { loaded?.Dispose(); return; }
                    texture = FlagClothArt.PublishThumbnail(image.Id, loaded);
                    loaded?.Dispose();
                }
                // An unreadable picture loses its tile and is not counted, so the unreadable hint
                // appears only when every picture failed.
                if (texture == null) { tiles[i].QueueFree(); continue; }
                tiles[i].Publish(texture);
                shown++;
            }
            // A load error wins over every other hint; then no pictures, then a cut-off list, then
            // all unreadable. A full, readable list shows no hint.
            var line = library.LoadError ?? (library.Images.Count == 0
                ? GarleZa.Loc.T(ImportedFlagsHint)
                : library.Images.Count > count
                    ? GarleZa.Loc.F("Showing the first {0} of {1} imported pictures.", MaxImportedTiles, library.Images.Count)
                    : (shown == 0 ? GarleZa.Loc.T(ImportedFlagsUnreadableHint) : null));
            // The hint is checked on its own because the picker may have closed while the last
            // thumbnail decoded.
            if (line != null && GodotObject.IsInstanceValid(hint)) { hint.Text = line; hint.Visible = true; }
        }
        catch (System.Exception error)
        {
            GD.PushWarning("imported flag pictures could not be listed: " + error.Message);
        }
    }

    private HFlowContainer AddFlagSection(UiModal picker, string title)
    {
        picker.Content.AddChild(UiKit.SectionLabel(title, false));
        var grid = new HFlowContainer { SizeFlagsHorizontal = SizeFlags.ExpandFill };
        var pad = Mathf.RoundToInt(AppTheme.S(4f));
        grid.AddThemeConstantOverride("h_separation", pad);
        grid.AddThemeConstantOverride("v_separation", pad);
        picker.Content.AddChild(grid);
        _flagGrids.Add(grid);
        return grid;
    }

    /// <summary>Dev-mode hook: open the flag picker without going through the EVA deck.</summary>
    internal void DevOpenFlagPicker() => OpenFlagPicker();

    /// <summary>
    /// One flag tile. Pressing it remembers the choice in the settings, plants that flag and closes the picker;
    /// the picture is published to the tile later.
    /// </summary>
    private LazyTextureButton AddFlagTile(UiModal picker, HFlowContainer grid, string decalId, string name)
    {
        var tile = new LazyTextureButton
        {
            IgnoreTextureSize = true,
            StretchMode = TextureButton.StretchModeEnum.KeepAspectCentered,
            CustomMinimumSize = AppTheme.TouchMin(new Vector2(52, 34)),
            TooltipText = name,
        };
        UiAudio.MutePressSound(tile);
        tile.Pressed += () =>
        {
            var settings = FrontendHost.Current;
            // The built-in Mission red tile passes a null decal id, so choosing it stores null in
            // the settings.
            if (settings != null) { settings.Settings.PlantFlagDecalId = decalId; settings.SaveSettings(); }
            var confirm = FlagSyncFirst ?? SyncFirst;
            // The choice is saved before planting, so it is remembered even when the confirmation
            // defers the plant.
            if (confirm == null || !confirm("your flag is planted", () => PlantFlag(decalId))) PlantFlag(decalId);
            // The picker closes at once, even when planting waits on the confirmation.
            picker.Close();
        };
        grid.AddChild(tile);
        return tile;
    }

    private void PlantFlag(string decalId)
    {
        if (Sim == null) return;
        Sim.Input.PlantFlagRequested = true;
        // Without a world the decal id goes through unchanged.
        Sim.Input.PlantFlagDecalId = World == null
            ? decalId
            : FlagPlanting.PlantableId(World, Session, decalId);
    }

    private static void Hint(BaseButton tile, string action)
    {
        // Key hints show only on desktop; an unbound action shows an empty hint.
        if (!AppTheme.IsMobile && tile is DeckKey key && FrontendHost.Current?.Settings is { } settings)
            key.Hint = GameKeyMap.BindingLabelFor(settings, action) ?? "";
    }

    private void TakeSample() { if (Sim != null) Sim.Input.TakeRockRequested = true; }
    private void GrabRock() { if (Sim != null) Sim.Input.GrabRockRequested = true; }
    private void ThrowRock() { if (Sim != null) Sim.Input.ThrowRockRequested = true; }

    private static void SetTileText(BaseButton tile, string text)
    {
        if (tile is DeckKey k) k.Text = text;
    }

    private static void SetTileLit(BaseButton tile, bool lit)
    {
        if (tile is DeckAnnunciator a) a.State = lit ? DeckAnnunciator.Lamp.On : DeckAnnunciator.Lamp.Off;
    }

    private static BaseButton MakeAction(Action onTap)
    {
        // The tile stops mouse input so a tap does not fall through to the game, while the HUD
        // root ignores it everywhere else.
        var annunciator = new DeckAnnunciator { InkWhenOff = true, Touch = AppTheme.IsMobile, MouseFilter = MouseFilterEnum.Stop };
        UiAudio.MutePressSound(annunciator);
        TouchTapHandler.Attach(annunciator, onTap);
        return annunciator;
    }

    public bool IsPointOverControls(Vector2 point) => PanelGlobalRect is Rect2 rect && rect.HasPoint(point);

    /// <summary>
    /// Rebuild the key set every frame from theme and scene state the column shell never signals:
    /// map handoffs, possession changes, and affordances that come and go with physics.
    /// </summary>
    public override void _Process(double delta)
    {
        var active = World?.ActiveVessel;
        var suit = active?.State.Astronaut;
        // The keys need a world, an astronaut as the active vessel and a living suit.
        var onSuit = World != null && active != null && active.Kind == VesselKind.Astronaut && suit != null && !suit.IsDead;
        // A touch layout stands down while the cabin sheet holds the deck.
        var yielded = onSuit && YieldedToSheet && _touchTiles;
        var show = onSuit && IsMapVisible?.Invoke() != true && !HiddenForBuild && !yielded;
        if (show != _lastVisible)
        {
            Visible = show;
            _lastVisible = show;
            if (!show)
            {
                // A hidden HUD gives back its footprint to the rest of the HUD.
                OccupiedHeightPx = 0f;
                ColumnTopPx = 0f;
            }
        }
        // While yielded, the last ColumnRect is kept rather than cleared.
        if (!show && !yielded) ColumnRect = null;
        if (!show || suit == null || World == null)
        {
            _panelRect = null;
            return;
        }

        var candidate = World.EvaBoardCandidate;
        // The block reason is read only when there is no board candidate.
        var blocked = candidate == null ? World.EvaBoardBlocked : null;
        // BOARD shows for a candidate, or for any block but a missing seat.
        var boardAvailable = candidate != null || (blocked != null && blocked.Reason != EvaBoardBlockReason.NoCabin);
        if (boardAvailable != _lastBoardVisible)
        {
            _boardButton.Visible = boardAvailable;
            _lastBoardVisible = boardAvailable;
        }
        // Writes only on a change: the HUD runs every frame.
        var boardLit = candidate == null;
        // The key is disabled whenever there is no candidate, so a blocked board shows its reason
        // on a greyed key.
        if (boardLit != _lastBoardDisabled)
        {
            _boardButton.Disabled = boardLit;
            _lastBoardDisabled = boardLit;
        }
        if (boardAvailable)
        {
            var boardText = blocked == null
                ? GarleZa.Loc.T("BOARD")
                : blocked.Reason switch
                {
                    EvaBoardBlockReason.NoPower => GarleZa.Loc.T("NO POWER"),
                    EvaBoardBlockReason.HatchBlocked => GarleZa.Loc.T("HATCH SHUT"),
                    EvaBoardBlockReason.OutOfSync => GarleZa.Loc.T("OUT OF SYNC"),
                    EvaBoardBlockReason.NoFreeSeat => GarleZa.Loc.T("CABIN FULL"),
                    _ => GarleZa.Loc.T("NO SEAT"),
                };
            // When nothing blocks, the candidate is non-null here because BOARD only shows for a
            // candidate or a block.
            var boardTarget = blocked?.VesselName ?? candidate.VesselName;
            if (boardTarget != _lastBoardTarget || boardLit != _lastBoardTooltipBlocked)
            {
                _lastBoardTarget = boardTarget;
                _lastBoardTooltipBlocked = boardLit;
                // A blocked key's tooltip names only the vessel; a usable key reads "Board" plus
                // the name.
                _boardButton.TooltipText = boardLit ? boardTarget : GarleZa.Loc.F("Board {0}", boardTarget);
            }
            if (boardText != _lastBoardText)
            {
                SetTileText(_boardButton, boardText);
                _lastBoardText = boardText;
                _labelsVersion++;
            }
        }
        var flag = suit.GroundedThisTick;
        if (flag != _lastFlagVisible) { _flagButton.Visible = flag; _lastFlagVisible = flag; }
        // Grabbing needs empty hands and a rock in reach.
        var grab = suit.HeldRock == null && World.RockGrabCandidate != null;
        if (grab != _lastGrabVisible) { _grabRockButton.Visible = grab; _lastGrabVisible = grab; }
        var toss = RockResolver.CanThrow(World, active);
        if (toss != _lastThrowVisible) { _throwRockButton.Visible = toss; _lastThrowVisible = toss; }
        // Taking a rock needs empty hands, a board candidate and at least one rock stored in that
        // cabin part.
        var take = suit.HeldRock == null && candidate != null && CabinHasStoredRocks(World, candidate);
        if (take != _lastTakeVisible) { _takeRockButton.Visible = take; _lastTakeVisible = take; }
        var sidearm = StripCarriesSidearm && SidearmOffered(suit);
        if (sidearm != _lastSidearmVisible) { _sidearmButton.Visible = sidearm; _lastSidearmVisible = sidearm; }
        if (suit.SidearmDrawn != _lastSidearmDrawn)
        {
            _lastSidearmDrawn = suit.SidearmDrawn;
            SetTileText(_sidearmButton, _lastSidearmDrawn ? GarleZa.Loc.T("HOLSTER") : GarleZa.Loc.T("DRAW"));
            SetTileLit(_sidearmButton, _lastSidearmDrawn);
        }
        var fire = StripCarriesSidearm && suit.SidearmDrawn;
        if (fire != _lastFireVisible) { _fireButton.Visible = fire; _lastFireVisible = fire; }
        var clip = SyncClipButton(World, active, suit);
        // BUILD is not offered in interstellar space.
        var build = !World.Galaxy.IsInterstellar(active.Id);
        if (build != _lastBuildVisible) { _buildButton.Visible = build; _lastBuildVisible = build; }

        var anyKey = boardAvailable | flag | grab | toss | take | sidearm | fire | clip | build;
        if (anyKey != _lastStripVisible)
        {
            // With no key to show, the whole active host hides, strip or columns.
            ActiveHost.Visible = anyKey;
            _lastStripVisible = anyKey;
        }

        // The column shows exactly the actions its key set lists for this EVA, in the fixed priority order.
        var mask = ColumnMask(build, clip, boardAvailable, take, toss, flag, grab);
        if (mask != _shownMask) _shownMask = mask;

        var gap = AppTheme.S(8f);
        if (_touchTiles)
        {
            EqualizeTileWidths();
            LayoutColumns(gap);
            // Touch columns report their footprint through ColumnTopPx, so the strip height stays
            // zero.
            OccupiedHeightPx = 0f;
            return;
        }

        // The desk strip sits above the central flight controls with one gap between.
        var margin = Mathf.RoundToInt(FlightControls.CentralControlBaseClearancePx()
            + FlightControlsController.CentreActionsHeightPx + gap);
        if (margin != _lastBottomMargin) { _lastBottomMargin = margin; _host.AddThemeConstantOverride(MarginBottom, margin); }
        // If something moved the host away from its anchors, it is put back before measuring.
        if (_host.OffsetRight != 0f || _host.OffsetBottom != 0f) ResetHostRect();
        ColumnTopPx = 0f;
        ColumnRect = null;
        // The reserved height is at least one key tall, even before the strip has been laid out.
        OccupiedHeightPx = anyKey ? Mathf.Max(KeyHeight(), _strip.Size.Y) + gap : 0f;
        // The desk rect covers the same mask keys as the columns, plus the sidearm and fire keys.
        _panelRect = anyKey ? StripRect(sidearm, fire) : null;
    }

    /// <summary>Bit set of the actions the touch columns show for the current EVA state, rebuilt every frame.</summary>
    private static int ColumnMask(bool build, bool clip, bool board, bool take, bool throwRock, bool flag, bool grab)
    {
        var mask = 0;
        if (build) mask |= EvaActionColumn.Bit(EvaActionKey.Build);
        if (clip) mask |= EvaActionColumn.Bit(EvaActionKey.Clip);
        if (board) mask |= EvaActionColumn.Bit(EvaActionKey.Board);
        if (take) mask |= EvaActionColumn.Bit(EvaActionKey.TakeRock);
        if (throwRock) mask |= EvaActionColumn.Bit(EvaActionKey.ThrowRock);
        if (flag) mask |= EvaActionColumn.Bit(EvaActionKey.PlantFlag);
        if (grab) mask |= EvaActionColumn.Bit(EvaActionKey.GrabRock);
        return mask;
    }

    private bool ColumnShows(int orderIndex) => (_shownMask & EvaActionColumn.Bit(EvaActionColumn.Order[orderIndex])) != 0;

    /// <summary>The canonical EVA tile height, measured once: the keys share one style.</summary>
    private float KeyHeight()
    {
        // A non-positive value means not measured yet: -1 after a reset, or zero before the first
        // layout.
        if (_keyHeight <= 0f) _keyHeight = _tiles[0].GetCombinedMinimumSize().Y;
        return _keyHeight;
    }

    /// <summary>Bounds of the shown keys on the desk strip, plus the sidearm and fire keys when they show.</summary>
    private Rect2? StripRect(bool sidearm, bool fire)
    {
        Rect2? bounds = null;
        for (var i = 0; i < _columnOrder.Length; i++)
        {
            if (ColumnShows(i)) Merge(ref bounds, _columnOrder[i]);
        }
        if (sidearm) Merge(ref bounds, _sidearmButton);
        if (fire) Merge(ref bounds, _fireButton);
        return bounds;
    }

    private static void Merge(ref Rect2? bounds, Control control)
    {
        var rect = control.GetGlobalRect();
        bounds = bounds == null ? rect : bounds.Value.Merge(rect);
    }

    /// <summary>
    /// Sets the columns' bottom margin, works out how many keys fit in a column, places the keys when that
    /// or the shown set changes, and records the columns' footprint.
    /// </summary>
    private void LayoutColumns(float gap)
    {
        var floor = ColumnBottomInsetPx >= 0f ? ColumnBottomInsetPx : FlightControls.BottomEdgeInsetPx();
        var margin = Mathf.RoundToInt(floor);
        if (margin != _lastBottomMargin) { _lastBottomMargin = margin; _host.AddThemeConstantOverride(MarginBottom, margin); }
        if (_host.OffsetRight != 0f || _host.OffsetBottom != 0f) ResetHostRect();
        var viewportHeight = AppTheme.ViewportSize.Y;
        // The columns keep clear of the top limit, by default the upper half of the screen.
        var ceiling = ColumnTopLimitPx >= 0f ? ColumnTopLimitPx : viewportHeight * 0.5f;
        var keyHeight = KeyHeight();
        // With a 1000 px viewport, a 40 px margin and the default ceiling of 500, 460 px are left
        // for the keys.
        var perColumn = EvaActionColumn.KeysPerColumn(viewportHeight - margin - ceiling, keyHeight, gap);
        // The key packs the fit count above bit 16 and the shown set below, so a change in either
        // re-places the keys; 3 per column with mask 0b101 gives 0x30005.
        var layoutKey = (perColumn << 16) | _shownMask;
        var shown = System.Numerics.BitOperations.PopCount((uint)_shownMask);
        if (layoutKey != _columnKey)
        {
            _columnKey = layoutKey;
            _perColumn = perColumn;
            PlaceColumnKeys(perColumn);
        }
        var visible = _lastStripVisible && _lastVisible;
        // The top edge is computed from the margin and the column height rather than measured.
        ColumnTopPx = visible && shown > 0
            ? margin + (float)EvaActionColumn.Height(shown, _perColumn, keyHeight, gap) + gap
            : 0f;
        _panelRect = visible && shown > 0 ? ColumnsRect() : null;
        if (_panelRect is Rect2 rect) ColumnRect = rect;
        // While yielded to the sheet, the last column rect is kept.
        else if (!YieldedToSheet) ColumnRect = null;
    }

    /// <summary>Bounds of the columns that actually hold keys this frame, empty columns excluded.</summary>
    private Rect2? ColumnsRect()
    {
        Rect2? bounds = null;
        // Columns fill from the first, so the used columns are always the leading _usedColumns
        // boxes.
        for (var i = 0; i < _usedColumns; i++) Merge(ref bounds, _columnBoxes[i]);
        return bounds;
    }

    /// <summary>Fills the columns with the shown keys in priority order and shows only the columns in use.</summary>
    private void PlaceColumnKeys(int perColumn)
    {
        var index = 0;
        for (var rank = 0; rank < _columnOrder.Length; rank++)
        {
            if (!ColumnShows(rank)) continue;
            // The slot comes from the running count of shown keys, not the rank, so hidden keys
            // leave no gaps in the columns.
            var (column, _) = EvaActionColumn.Slot(index++, perColumn);
            var button = _columnOrder[rank];
            var box = _columnBoxes[column];
            if (button.GetParent() != box) button.Reparent(box, false);
            // Each later key goes to the top of its end-aligned box, so the highest-priority key
            // sits at the bottom of its column.
            box.MoveChild(button, 0);
        }
        _usedColumns = EvaActionColumn.Columns(index, perColumn);
        for (var column = 0; column < _columnBoxes.Length; column++)
        {
            var used = column < _usedColumns;
            if (_columnBoxes[column].Visible != used) _columnBoxes[column].Visible = used;
        }
    }

    /// <summary>
    /// Gives every shown column key the widest key's width. Cached on the shown set and the label version
    /// so the every-frame HUD pass measures once per change.
    /// </summary>
    private void EqualizeTileWidths()
    {
        // The cache holds until the shown set or a label changes; a Reload clears it by setting
        // _tileWidthKey to -1.
        if (_shownMask == _tileWidthKey && _labelsVersion == _tileWidthLabels) return;
        _tileWidthKey = _shownMask;
        _tileWidthLabels = _labelsVersion;
        // Old equalized widths are cleared first, or the previous widest key would set the new
        // measure.
        foreach (var tile in _columnOrder) tile.CustomMinimumSize = Vector2.Zero;
        // The width is rounded up to whole pixels so the widest label is not clipped.
        var width = Mathf.Ceil(WidestTileWidth());
        for (var i = 0; i < _columnOrder.Length; i++)
        {
            if (ColumnShows(i)) _columnOrder[i].CustomMinimumSize = new Vector2(width, 0f);
        }
    }

    /// <summary>The column host's desk anchors, restored whenever a split-stick dock moves it.</summary>
    private void ResetHostRect()
    {
        _host.SetAnchorsAndOffsetsPreset(LayoutPreset.BottomWide);
        _host.GrowVertical = GrowDirection.Begin;
    }

    /// <summary>Widest natural width among the shown column keys.</summary>
    private float WidestTileWidth()
    {
        float width = 0;
        for (var i = 0; i < _columnOrder.Length; i++)
        {
            if (ColumnShows(i)) width = Mathf.Max(width, _columnOrder[i].GetCombinedMinimumSize().X);
        }
        return width;
    }

    private string ClipText(bool clipped) => clipped ? GarleZa.Loc.T("UNCLIP") : GarleZa.Loc.T("CLIP THRU");

    /// <summary>
    /// Refresh the clip key from the clip resolver: a traverse available in the hull the suit touches, or one
    /// already active. Returns whether the key is shown.
    /// </summary>
    private bool SyncClipButton(WorldState world, Vessel active, AstronautRuntimeState suit)
    {
        // The probe reruns on a slow heartbeat, or at once when the suit's clip state changes.
        if (--_clipProbeCountdown <= 0 || suit.Clipped != _lastClipped)
        {
            _clipProbeCountdown = ClipProbeIntervalFrames;
            _clipPreview = AstronautClipResolver.Preview(world, active);
        }
        // None hides the key; Refused shows it greyed out.
        var available = _clipPreview != AstronautClipResolver.ToggleResult.None;
        if (available != _lastClipVisible) { _clipButton.Visible = available; _lastClipVisible = available; }
        var disabled = _clipPreview == AstronautClipResolver.ToggleResult.Refused;
        if (disabled != _lastClipDisabled) { _clipButton.Disabled = disabled; _lastClipDisabled = disabled; }
        if (suit.Clipped != _lastClipped)
        {
            _lastClipped = suit.Clipped;
            SetTileText(_clipButton, ClipText(_lastClipped));
            SetTileLit(_clipButton, _lastClipped);
            // A new clip label can change the widest key, so the width cache is dropped.
            _labelsVersion++;
        }
        var tooltip = _lastClipped
            ? disabled
                ? GarleZa.Loc.T("Move out of the craft to leave clip mode")
                : GarleZa.Loc.T("Leave clip mode: hulls are solid again")
            : GarleZa.Loc.T("Clip mode: pass through craft and grab clippable ladders");
        if (tooltip != _lastClipTooltip) { _lastClipTooltip = tooltip; _clipButton.TooltipText = tooltip; }
        return available;
    }

    public static void RequestClipToggle(WorldState world, Simulator sim)
    {
        // Only an astronaut can clip through hulls, so other vessels send no request.
        if (world.ActiveVessel?.Kind != VesselKind.Astronaut)
            return;

        sim.Input.ToggleClipRequested = true;
    }

    /// <summary>Whether the sidearm key shows: always while drawn, otherwise only while no rock is held.</summary>
    public static bool SidearmOffered(AstronautRuntimeState suit) => suit.SidearmDrawn || suit.HeldRock == null;

    private static bool CabinHasStoredRocks(WorldState world, EvaBoardCandidate candidate)
    {
        if (world.ById(candidate.VesselId) is not { } cabin) return false;
        // A part with no entry or an empty list counts as no rocks.
        return cabin.State.StoredRocksByPart.TryGetValue(candidate.PartInstanceId, out var rocks) && rocks.Count > 0;
    }

    public static void RequestSidearmToggle(WorldState world, Simulator sim)
    {
        // The toggle request is always sent; the notice only explains a draw the simulator will
        // refuse.
        sim.Input.ToggleSidearmRequested = true;
        // The notice applies only while holstered and armed, with weapon damage off.
        if (world.ActiveVessel is { State.Astronaut: { SidearmDrawn: false } } active
            && EvaSidearm.Armed(active) && !WeaponResolver.DamageAllowed(world))
        {
            // Drawing is refused while weapon damage is off, so say why.
            world.SimEvents.Add(new SessionNoticeEvent
            {
                Text = GarleZa.Loc.T("Weapon damage is off in this shared world. The host can allow it in the pause menu."),
            });
        }
    }
}
