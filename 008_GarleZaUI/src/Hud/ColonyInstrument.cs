/*
 * Shows the colony the vessel is set up on. Refresh reads a ColonyStatus snapshot at most once per
 * real second, or at once on a vessel change, and Apply rewrites the whole face only when the
 * snapshot's signature differs from the one last applied. BuildContent must run first, because it
 * creates every control that Refresh, Apply and the press handlers write to. The build, refuel and
 * share presses act on the last snapshot kept in _status and call delegates on HudServices; the
 * refuel and share presses then shorten the wait before the next read. After an accepted sharing
 * switch the toggle stays disabled until the service reports that no wait is left, and that check
 * runs on every frame, ahead of the refresh gate.
 */
using System.Globalization;
using Godot;
using GarleZa.Core.Colony;
using GarleZa.Core.Hud;
using GarleZa.Core.Sim;
using GarleZa.Engine;
using Loc = GarleZa.Loc;

namespace GarleZa.UI.Hud;

/// <summary>
/// The local colony: the body you are set up on, its resources with what you mine of each,
/// the launch pads and who else is here.
/// </summary>
public sealed class ColonyInstrument : IHudInstrument, IHudWindowScroll
{
    /// <summary>
    /// Idle interval between status reads, in real seconds; _sinceRefresh counts up toward it.
    /// </summary>
    const double RefreshSeconds = 1.0;
    /// <summary>
    /// After a refuel or sharing press the next refresh comes this soon, not after the idle second.
    /// </summary>
    const double AfterPressSeconds = 0.3;
    /// <summary>
    /// The most of the sheet a populated face keeps: the page under it stays in the window and
    /// takes what was left, scrolling when it also needs more.
    /// </summary>
    const float MaxBodyFraction = 0.46f;

    private readonly HudServices _services;
    private VBoxContainer _column;
    private VBoxContainer _body;
    private DeckText _name;
    private DeckNote _next;
    private DeckNote _nearest;
    private DeckTable _table;
    private DeckNote _storage;
    private DeckNote _storageLine;
    private DeckNote _minesHint;
    private DeckNote _resourceRule;
    private DeckReadoutGrid _housing;
    private int _housingRow;
    private int _padsRow;
    private DeckNote _padSupply;
    private DeckNote _padObstacle;
    private DeckNote _weldSupply;
    private DeckKey _build;
    private DeckKey _refuel;
    private DeckNote _refuelLine;
    private DeckToggle _sharing;
    private DeckNote _sharingLine;
    private DeckNote _others;
    /// <summary>
    /// True from an accepted sharing switch until Refresh sees the service's wait at zero or below;
    /// while it is set, the toggle stays disabled and the sharing line carries the "switch it
    /// again" note.
    /// </summary>
    private bool _sharingCooling;
    /// <summary>
    /// Last snapshot read, or null when there is no colony, which also makes HasContent false. The
    /// press handlers read it, so a press acts on data up to one refresh interval old.
    /// </summary>
    private ColonyStatus _status;
    /// <summary>
    /// Signature of the snapshot last applied. Zero stands for nothing applied, so after it is
    /// cleared the next snapshot is applied unless its own signature is also zero.
    /// </summary>
    private int _signature;
    /// <summary>
    /// Starts at the maximum so the first Refresh reads the status at once.
    /// </summary>
    private double _sinceRefresh = double.MaxValue;
    private string _mini = "";

    public ColonyInstrument(HudServices services) => this._services = services;

    public string Id => "colony";

    public string Title => Loc.T("Colony");

    public string EmptyText => Loc.T("Land or weld a mining rig, warehouse or launch pad on another world to start a colony");

    public bool HasContent => _status != null;

    public string MiniSummary => _mini;

    /// <summary>
    /// The colony shows only in the Eva, Surface, Descent and Launch contexts.
    /// </summary>
    public bool IsRelevant(HudContext context)
    {
        return context == HudContext.Eva || context == HudContext.Surface
            || context == HudContext.Descent || context == HudContext.Launch;
    }

    public Control BuildContent()
    {
        _column = new VBoxContainer { Name = "Colony", MouseFilter = Control.MouseFilterEnum.Ignore };
        _column.AddThemeConstantOverride("separation", Godot.Mathf.RoundToInt(AppTheme.Deck.S(2)));
        var header = new HFlowContainer { MouseFilter = Control.MouseFilterEnum.Ignore };
        int gap = Godot.Mathf.RoundToInt(AppTheme.Deck.S(6));
        header.AddThemeConstantOverride("h_separation", gap);
        header.AddThemeConstantOverride("v_separation", gap);
        _name = new DeckText
        {
            Bold = true,
            Color = AppTheme.Deck.Ink,
            FontToken = 14,
            SizeFlagsHorizontal = Control.SizeFlags.ExpandFill,
            SizeFlagsVertical = Control.SizeFlags.ShrinkCenter,
        };
        header.AddChild(_name);
        _build = new DeckKey
        {
            Text = Loc.T("Build rocket"),
            TooltipText = Loc.T("Open the builder to launch from the nearest colony pad"),
            Visible = false,
            Touch = AppTheme.IsMobile,
        };
        _build.Pressed += OnBuild;
        header.AddChild(_build);
        _refuel = new DeckKey
        {
            Text = Loc.T("Refuel"),
            TooltipText = Loc.T("Fill liquid fuel tanks using this colony's available fuel"),
            Touch = AppTheme.IsMobile,
        };
        _refuel.Pressed += OnRefuel;
        header.AddChild(_refuel);
        _sharing = DeckToggle.Create(Loc.T("Share"), true, OnSharing);
        _sharing.SizeFlagsHorizontal = Control.SizeFlags.ShrinkBegin;
        _sharing.SizeFlagsVertical = Control.SizeFlags.ShrinkCenter;
        _sharing.TooltipText = Loc.T("Share resources: other players here can use your mines and warehouses. Bins and crates stay yours.");
        _sharing.Visible = false;
        header.AddChild(_sharing);
        _column.AddChild(header);
        _body = new VBoxContainer { Name = "ColonyBody", MouseFilter = Control.MouseFilterEnum.Ignore, SizeFlagsHorizontal = Control.SizeFlags.ExpandFill };
        _body.AddThemeConstantOverride("separation", Godot.Mathf.RoundToInt(AppTheme.Deck.S(2)));
        _column.AddChild(_body);

        _sharingLine = new DeckNote { Color = AppTheme.Deck.Label, Visible = false };
        _body.AddChild(_sharingLine);
        _others = new DeckNote { Color = AppTheme.Deck.Label, Visible = false };
        _body.AddChild(_others);
        _next = new DeckNote { Color = AppTheme.Deck.Amber, Visible = false };
        _body.AddChild(_next);
        _nearest = new DeckNote { Color = AppTheme.Deck.Label, Visible = false };
        _body.AddChild(_nearest);
        _refuelLine = new DeckNote { Color = AppTheme.Deck.Label };
        _body.AddChild(_refuelLine);
        _table = new DeckTable { Markers = true, StretchColumn = 0 };
        _table.TextureFilter = CanvasItem.TextureFilterEnum.LinearWithMipmaps;
        _table.AddColumn(Loc.T("Resource"), "", DeckTable.Align.Left, 0, 14);
        _table.AddColumn(Loc.T("Available"), "", DeckTable.Align.Right, 64, 14);
        _table.AddColumn(Loc.T("Mines"), "", DeckTable.Align.Right, 36, 14);
        // Column 0's marker and tag are written once here by position in ResourceKinds.All, while
        // Apply writes each row's icon and values by position in status.Rows.
        _table.SetRowCount(4);
        for (int i = 0; i < ResourceKinds.All.Length; i++)
        {
            var kind = ResourceKinds.All[i];
            var tint = AppTheme.ResourceOnArtwork(kind);
            _table.SetMarker(i, tint);
            _table.SetCell(i, 0, ResourceKinds.Tag(kind), "", tint);
        }
        _body.AddChild(_table);
        _resourceRule = new DeckNote { Color = AppTheme.Deck.Label, Text = Loc.T("Budget: the biggest build or launch here. Never spent.") };
        _body.AddChild(_resourceRule);
        _minesHint = new DeckNote { Color = AppTheme.Deck.Label, Text = Loc.T("Mines: the busiest region against its cap. Mined to the cap, with storage for all it yields, a resource is unlimited."), Visible = false };
        _body.AddChild(_minesHint);
        _storageLine = new DeckNote { Color = AppTheme.Deck.Label, Visible = false };
        _body.AddChild(_storageLine);
        _storage = new DeckNote { Color = AppTheme.Deck.Amber, Visible = false };
        _body.AddChild(_storage);
        _housing = new DeckReadoutGrid { MinValueWidth = 64 };
        _housingRow = _housing.AddRow(Loc.T("Housing"), true);
        _padsRow = _housing.AddRow(Loc.T("Launch pads"), true);
        _body.AddChild(_housing);
        _padObstacle = new DeckNote { Color = AppTheme.Deck.Amber, Visible = false };
        _body.AddChild(_padObstacle);
        _padSupply = new DeckNote { Color = AppTheme.Deck.Label, Visible = false };
        _body.AddChild(_padSupply);
        _weldSupply = new DeckNote { Color = AppTheme.Deck.Label, Visible = false };
        _body.AddChild(_weldSupply);
        return _column;
    }

    private void OnBuild()
    {
        // Acts on the nearest pad in the last snapshot and does nothing without one; Apply shows
        // the key only when such a pad exists.
        var pad = _status?.NearestPad;
        if (pad != null)
        {
            _services.BuildRocketAtColony?.Invoke(pad);
        }
    }

    private void OnRefuel()
    {
        var status = _status;
        if (status == null || !status.CanRefuel)
        {
            return;
        }

        // A press needs both CanRefuel and a target id; if either is missing, it does nothing.
        string bodyId = status.RefuelTargetId;
        if (bodyId == null)
        {
            return;
        }
        _services.RefuelAtColony?.Invoke(bodyId);
        // The box empties on the next sim step; re-read soon rather than waiting for the idle interval.
        _sinceRefresh = RefreshSeconds - AfterPressSeconds;
    }

    /// <summary>The colony's share of the deck, kept by the deck's trim: see <see cref="IHudWindowScroll"/>.</summary>
    public float MaxBodyShare => MaxBodyFraction;

    /// <summary>
    /// Switches sharing for the colony; a refused switch puts the toggle back.
    /// </summary>
    private void OnSharing(bool share)
    {
        var status = _status;
        if (status == null || status.SharesResources == null)
        {
            return;
        }
        // A missing delegate and a false result both count as a refusal, and the toggle is flipped
        // back to its previous state.
        if (_services.SetColonySharing?.Invoke(status.BodyId, share) != true)
        {
            _sharing.SetOn(!share);
            return;
        }
        // The toggle stays disabled for the cooldown, and the line is written from the new choice
        // at once, because the snapshot still holds the old state until the next read.
        _sharingCooling = true;
        _sharing.Disabled = true;
        _sharingLine.Text = SharingLineText(status, share);
        // Clearing the signature makes the next read reapply the whole face even if the snapshot
        // looks the same as before.
        _signature = 0;
        // The timer is set to 1.0 − 0.3 = 0.7 s, so the gate in Refresh opens after 0.3 s of real
        // time instead of a full second.
        _sinceRefresh = RefreshSeconds - AfterPressSeconds;
    }

    // A locked or empty line stands as it is; otherwise the cooldown note is added while a switch
    // is still waiting out its turn.
    private string SharingLineText(ColonyStatus status, bool? shown = null)
    {
        // Given a shown value, the text is rebuilt from that choice rather than taken from the
        // snapshot; the cooling note is added only while the cooldown lasts.
        if (status.SharingLocked != null || status.SharingLine.Length == 0)
        {
            return status.SharingLine;
        }
        string text = status.SharingLine;
        if (shown.HasValue)
        {
            text = ColonyStatus.SharingText(shown.Value, status.BodyName);
        }
        return _sharingCooling
            ? Loc.F("{0} You can switch it again in a moment.", text)
            : text;
    }

    public void Refresh(HudFrame frame)
    {
        // Runs on every frame before the interval gate, so the cooldown ends as soon as the wait
        // runs out. A missing wait delegate counts as zero and ends it at once.
        if (_sharingCooling
            && (_services.ColonySharingWait?.Invoke() ?? 0) <= 0)
        {
            _sharingCooling = false;
            // When the cooldown ends, the toggle stays disabled only if the snapshot says sharing
            // is locked, and the line is rewritten without the note.
            bool locked = _status != null && _status.SharingLocked != null;
            if (_sharing.Disabled != locked)
            {
                _sharing.Disabled = locked;
            }
            if (_status != null)
            {
                _sharingLine.Text = SharingLineText(_status);
            }
        }

        // A vessel change bypasses the one-second gate.
        _sinceRefresh += frame.RealDelta;
        if (_sinceRefresh < RefreshSeconds && !frame.VesselChanged)
        {
            return;
        }
        _sinceRefresh = 0;
        // A missing lock delegate passes null into the snapshot.
        _status = ColonyStatus.Of(frame.World, frame.Vessel, _services.ColonyPlayerKey(),
            _services.PlayerNameOfKey, _services.ColonySharingLocked?.Invoke());
        // With no colony the signature is cleared so that returning to one reapplies the face. The
        // controls keep their old text, but HasContent turns false.
        if (_status == null)
        {
            _signature = 0;
            return;
        }
        int signature = _status.Signature();
        if (signature == _signature)
        {
            return;
        }
        _signature = signature;
        Apply(_status);
    }

    // The signature covers everything shown, so the face is rewritten only when it changes.
    private void Apply(ColonyStatus status)
    {
        _name.Text = status.BodyName;
        _next.Text = status.NextStepLine;
        _next.Visible = status.NextStepLine.Length > 0;
        _nearest.Text = status.NearestFoundLine;
        _nearest.Visible = status.NearestFoundLine.Length > 0;
        string infoTip = null;
        // Rows beyond the table's row count are dropped.
        for (int i = 0; i < status.Rows.Count && i < _table.RowCount; i++)
        {
            var row = status.Rows[i];
            _table.SetRowIcon(i, EvaIcons.Texture(EvaIcons.Resource(row.Kind)));
            _table.SetCell(i, 1, row.Budget, "", row.Unlimited ? AppTheme.Deck.Green : AppTheme.Deck.Ink);
            // The colour of the mines cell is chosen in this order: green at the cap, amber past
            // full yield, ink when there are any mines, and the unit colour for none.
            _table.SetCell(i, 2, row.MinesText, "", row.AtCap ? AppTheme.Deck.Green : row.PastFullYield ? AppTheme.Deck.Amber : (row.Mines > 0 ? AppTheme.Deck.Ink : AppTheme.Deck.Unit));
            if (row.Note != null)
            {
                string prefix = Loc.T(ResourceKinds.Name(row.Kind)) + ": ";
                // Every line of a note gets the resource prefix. For example, the note "a\nb" on a
                // resource named X becomes "X: a\nX: b", and the notes of several rows are joined
                // with newlines.
                infoTip = (infoTip == null ? "" : infoTip + "\n") + prefix + row.Note.Replace("\n", "\n" + prefix);
            }
        }
        _minesHint.Visible = status.ShowsMinesHint;
        _minesHint.Text = status.ResourceLimits
            ? Loc.T("Production needs deployed, powered mines and free storage.")
            : Loc.T("Mines: the busiest region against its cap. Mined to the cap, with storage for all it yields, a resource is unlimited.");
        _resourceRule.Text = status.ResourceLimits
            ? Loc.T("Stored supplies are spent on builds and refuelling.")
            : Loc.T("Budget: the biggest build or launch here. Never spent.");
        _storageLine.Text = status.StorageLine;
        // The storage line shows only when there are no resource limits.
        _storageLine.Visible = !status.ResourceLimits && status.StorageLine.Length > 0;
        // The collected notes are shown amber without resource limits and in the label colour with
        // them; the note is hidden when no row has a note.
        _storage.Color = status.ResourceLimits ? AppTheme.Deck.Label : AppTheme.Deck.Amber;
        _storage.Text = infoTip ?? "";
        _storage.Visible = infoTip != null;
        _housing.SetText(_housingRow, status.HousingLine, AppTheme.Deck.Ink);
        _housing.SetValue(_padsRow, status.PadCount.ToString(CultureInfo.CurrentCulture), "", AppTheme.Deck.Ink);
        _padObstacle.Text = status.PadObstacleLine;
        _padObstacle.Visible = status.PadObstacleLine.Length > 0;
        string padSupply = status.PadSupplyLine;
        _padSupply.Text = padSupply;
        _padSupply.Visible = padSupply.Length > 0;
        string weldSupply = status.WeldSupplyLine;
        _weldSupply.Text = weldSupply;
        _weldSupply.Visible = weldSupply.Length > 0;
        _build.Visible = status.NearestPad != null;
        _refuel.Disabled = !status.CanRefuel;
        _refuelLine.Text = status.RefuelLine;
        _refuelLine.Color = status.CanRefuel ? AppTheme.Deck.Label : AppTheme.Deck.Unit;
        bool? share = status.SharesResources;
        _sharing.Visible = share != null;
        if (share != null)
        {
            _sharing.SetOn(share.Value);
        }
        // Disabled while sharing is locked or a switch is still cooling down.
        _sharing.Disabled = status.SharingLocked != null || _sharingCooling;
        _sharingLine.Text = SharingLineText(status);
        _sharingLine.Color = status.SharingLocked != null ? AppTheme.Deck.Amber : AppTheme.Deck.Label;
        // Visibility follows the snapshot's own line, not the text with the cooling note added.
        _sharingLine.Visible = status.SharingLine.Length > 0;
        _others.Text = status.OthersLine;
        _others.Visible = status.OthersLine.Length > 0;
        // For example, a body with two pads reads "{name} · 2 pads", and with none it reads just
        // the name. The mini line is only set here, so it keeps its last value after the status
        // turns null.
        _mini = status.PadCount == 1 ? Loc.F("{0} · 1 pad", status.BodyName)
            : status.PadCount > 1 ? Loc.F("{0} · {1} pads", status.BodyName, status.PadCount)
            : status.BodyName;
    }
}
