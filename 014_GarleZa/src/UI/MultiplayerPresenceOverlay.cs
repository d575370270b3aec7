using System;
using System.Collections.Generic;
using Godot;
using GarleZa.Core.Maths;
using GarleZa.Core.Sim;
using GarleZa.Engine;
using GarleZa.UI.Hud;

namespace GarleZa.UI;

/// <summary>
/// The presence cues and control-chip feedback for GarleZa's multiplayer. It paints remote pilots' name tags over the world camera.
/// </summary>
public partial class MultiplayerPresenceOverlay : Control
{
    public WorldState? World;
    public Camera2D? Camera;
    public Godot.Node2D? WorldRoot;
    public AlertStack? Stack;

    public Func<Vec2D>? WorldOriginGetter;
    public Func<bool>? IsMapVisible;

    public Func<Vessel, bool>? HasMyCrewAboard;

    public Func<Vessel, bool>? IsClearingAfterSync;

    public Func<Vessel, string?>? PilotName;

    public Func<string?>? SpectatingName;

    public Func<bool>? SpectatingCraft;

    public Action? StopSpectating;

    public Func<bool>? IsProtected;

    public Action? DisableProtection;

    public MultiplayerPresenceOverlay()
    {
    }

    private const string SpectateChipId = "mp-spectate";
    // The standing chip shown for the whole time the opt-in shield is on.
    private const string SafeZoneChipId = "mp-safe-zone";
    private readonly List<AlertStack.ChipAction> _stopAction = new();
    private readonly List<AlertStack.ChipAction> _closeAction = new();
    private string? _spectateChipText;
    private readonly PresenceNoticeState _notice = new();
    private bool _safeZoneChipShown;
    private readonly List<AlertStack.ChipAction> _solidAction = new();
    public static readonly string SafeZoneText = Loc.Mark("Safe zone: no collisions");
    public static readonly string LeftText = Loc.Mark("Nobody at the controls. Take control to fly.");

    public static readonly string ClearingText = Loc.Mark(
        "This craft synced inside another one. It turns solid once they part.");

    private const float TagGapPx = 10f;
    private const float TagSpacingPx = 3f;
    private const int TagFontToken = 12;
    private const float TagPadX = 4f;
    private const float TagPadY = 1f;
    private readonly Dictionary<string, (string OwnedBy, bool OutOfSync, string Text)> _tagCache = new();

    private readonly Dictionary<string, float> _tagWidths = new();
    private int _tagWidthsFontSize;

    private readonly List<(Vector2 Pos, string Text, float Width)> _tags = new();

    /// <summary>Whether the spectate/watch chip is on the alert stack right now.</summary>
    private bool _chipShown;

    private int _paintedKey;

    private float _paintedDiagonal;

    // Tag positions are hashed in 1/8-pixel bins, so remote craft moving less than that between
    // frames do not repaint.
    private const float TagPositionBinsPerPixel = 8f;


    /// <summary>
    /// The craft, mode and owner _chipText was built for. Craft is null in the two spectating
    /// modes.
    /// </summary>
    private (string? Craft, ChipMode Mode, string? Owner) _chipTextFor;


    private string? _chipText;

    private enum ChipMode
    {
        None = 0,
        Spectating = 1,
        WatchingCraft = 2,
        Clearing = 3,
        GhostYouSync = 4,
        GhostTheySync = 5,
        Astronaut = 6,
        Left = 7,
        Riding = 8,
        Watching = 9,
    }

    public override void _Ready()
    {
        // Ships repaint while the sim is frozen (map open, paused), so keep processing then.
        ProcessMode = ProcessModeEnum.Always;

        // The cues are readouts, never targets: it must not eat clicks the rocket editor or the map needs.
        MouseFilter = MouseFilterEnum.Ignore;

        // Full rect puts the overlay's local coordinates on the viewport, matching the screen
        // points _Process projects.
        SetAnchorsPreset(LayoutPreset.FullRect);
    }

    public override void _Process(double delta)
    {
        if (World is null || Camera is null) return;
        SyncSpectateChip();
        if (IsMapVisible?.Invoke() == true)
        {
            // Under the map: drop any cue so none paints over it.
            if (_tags.Count > 0)
            {
                _tags.Clear();
                // This resets to "nothing painted", so the first frame after the map closes
                // repaints even if the tags are unchanged.
                _paintedKey = 0;
                QueueRedraw();
            }

            return;
        }

        // World points are taken relative to the floating origin, then projected through the world
        // canvas transform.
        Vec2D origin = WorldOriginGetter?.Invoke() ?? Vec2D.Zero;
        Transform2D worldToScreen = WorldToScreen();
        Rect2 viewport = GetViewportRect();

        // The cache key mixes the same text and positions the draw paints.
        var key = new HashCode();
        int tagFontSize = AppTheme.Deck.FontSize(TagFontToken);
        // Cached widths were measured at the old size, so they are dropped when the font size
        // changes.
        if (tagFontSize != _tagWidthsFontSize)
        {
            _tagWidths.Clear();
            _tagWidthsFontSize = tagFontSize;
        }

        float lineHeight = TagHeight(tagFontSize) + AppTheme.Deck.S(TagSpacingPx);
        float endGap = AppTheme.Deck.S(6f);
        _tags.Clear();
        foreach (var vessel in World.Vessels)
        {
            // Without a session, the vessel's own Remote flag decides.
            if (!(Bootstrap.Session?.IsRemotelyControlled(vessel) ?? vessel.Remote)) continue;
            if (!VesselKindPolicy.IsPersistent(vessel)) continue;
            string? pilot = PilotName?.Invoke(vessel);
            if (string.IsNullOrEmpty(pilot)) continue;
            var here = new Vector2((float)(vessel.State.Position.X - origin.X),
                (float)(vessel.State.Position.Y - origin.Y));
            Vector2 screen = worldToScreen * here;
            // The 64 px margin keeps tags for craft just off the edge, whose tags can still reach
            // onto the screen.
            if (!viewport.Grow(64f).HasPoint(screen)) continue;
            float r = ShipRadiusPx(vessel) + AppTheme.Deck.S(TagGapPx);
            var position = new Vector2(screen.X, screen.Y - r);
            string text = TagFor(vessel, pilot);
            float width = TagWidth(text, tagFontSize);
            // Tags are placed in vessel order against the ones already in _tags, so this must run
            // before the Add below.
            position = ClearOfPlacedTags(position, width, lineHeight, endGap);
            _tags.Add((position, text, width));
            key.Add(text);
            // For example, a tag moving from X 100.0 to 100.05 stays in bin 800 (800.4 rounds
            // down), so it does not repaint.
            key.Add(Mathf.RoundToInt(position.X * TagPositionBinsPerPixel));
            key.Add(Mathf.RoundToInt(position.Y * TagPositionBinsPerPixel));
        }

        // An empty frame hashes to 0, the same value _Draw records when it paints nothing, so an
        // empty overlay does not keep asking for redraws.
        int paintedKey = _tags.Count == 0 ? 0 : key.ToHashCode();
        // _Draw hashes the same text and binned positions in the same order, so these keys match
        // exactly when the painted tags have not changed.
        if (paintedKey != _paintedKey) QueueRedraw();
    }

    private void SyncSpectateChip()
    {
        if (Stack is null || World is null) return;

        // This runs before any early return below, so the safe-zone chip keeps in step whatever
        // the spectate state.
        SyncSafeZoneChip();
        Vessel? active = World.HasActiveVessel ? World.ActiveVessel : null;
        string? spectating = SpectatingName?.Invoke();
        bool spectatingCraft = spectating is not null && SpectatingCraft?.Invoke() == true;

        bool active_remote = active is not null && (Bootstrap.Session?.IsRemotelyControlled(active) ?? active.Remote);
        string? pilot = active_remote ? PilotName?.Invoke(active!) : null;

        // Spectating wins over the active craft's chip and clears any pending notice.
        if (spectating is not null)
        {
            _notice.Show(null, null);
            ChipMode nextMode = spectatingCraft ? ChipMode.WatchingCraft : ChipMode.Spectating;
            if (spectating != _chipTextFor.Owner || _chipTextFor.Mode != nextMode)
            {
                _chipTextFor = (null, nextMode, spectating);
                _chipText = spectatingCraft ? WatchingCraftText(spectating) : SpectatingText(spectating);
            }

            string text = _chipText!;
            // The chip is re-pushed only when its text changes. The stop action list is reused,
            // not reallocated.
            if (_spectateChipText != text)
            {
                if (_chipShown)
                    Stack.Remove(SpectateChipId);
                _stopAction.Clear();
                _stopAction.Add(new AlertStack.ChipAction(Loc.T("Stop"), () => StopSpectating?.Invoke()));
                Stack.Push(SpectateChipId, text, AppTheme.AccentBrightOnArtwork, null,
                    actions: _stopAction);
                _spectateChipText = text;
                _chipShown = true;
            }

            return;
        }

        if (active_remote && VesselKindPolicy.IsControllable(active!))
        {
            // A flying craft someone else controls. The chip says whose it is, whether you ride
            // along, or why it is a ghost.
            bool aboard = HasMyCrewAboard?.Invoke(active!) == true;
            ChipMode nextMode = ChipMode.Watching;
            if (!active!.Ghost)
            {
                // A solid craft with no pilot is an astronaut or an abandoned craft. With a pilot,
                // it is Riding only when your crew is aboard.
                nextMode = pilot is null ? (active.Kind == VesselKind.Astronaut
                    ? ChipMode.Astronaut
                    : ChipMode.Left) : (aboard ? ChipMode.Riding : ChipMode.Watching);
            }
            else if (IsClearingAfterSync?.Invoke(active) == true) nextMode = ChipMode.Clearing;
            else nextMode = (Bootstrap.Session?.OutOfSync == true) ? ChipMode.GhostYouSync : ChipMode.GhostTheySync;

            // The localized text is rebuilt only when the craft, mode or pilot changes, not every
            // frame.
            if (_chipTextFor.Craft != active!.Id || _chipTextFor.Mode != nextMode ||
                _chipTextFor.Owner != pilot)
            {
                _chipTextFor = (active.Id, nextMode, pilot);
                _chipText = nextMode switch
                {
                    ChipMode.Clearing => Loc.T(ClearingText),
                    ChipMode.GhostYouSync => OutOfSyncText(pilot, true),
                    ChipMode.GhostTheySync => OutOfSyncText(pilot, false),
                    ChipMode.Astronaut => Loc.T("Watching an astronaut."),
                    ChipMode.Left => Loc.T(LeftText),
                    ChipMode.Riding => RidingText(pilot!),
                    _ => WatchingText(pilot!),
                };
            }

            string chipText = _chipText!;
            // Close calls Dismiss on the notice, and only a true from Show lets the chip be pushed
            // again.
            if (!_notice.Show(active.Id, chipText)) return;
            // The chip already shows this exact text, so pushing it again is skipped.
            if (_chipShown && _spectateChipText == chipText) return;
            // The old chip under the same id comes off before the new text goes on.
            if (_chipShown)
                Stack.Remove(SpectateChipId);
            _closeAction.Clear();
            _closeAction.Add(new AlertStack.ChipAction(Loc.T("Close"), () =>
            {
                _notice.Dismiss();
                Stack.Remove(SpectateChipId);
                _chipShown = false;
                _spectateChipText = null;
            }));
            Stack.Push(SpectateChipId, chipText, AppTheme.AccentBrightOnArtwork, null,
                actions: _closeAction);
            _spectateChipText = chipText;
            _chipShown = true;
            return;
        }

        _notice.Show(null, null); // nothing to watch: clear the notice and drop the chip

        if (_chipShown) Stack.Remove(SpectateChipId);
        _chipShown = false;
        _spectateChipText = null;
    }

    private void SyncSafeZoneChip()
    {
        if (Stack is null) return;

        bool protecting = IsProtected?.Invoke() == true;
        // Edge-triggered: the chip is pushed once when protection turns on and removed once when
        // it turns off.
        if (protecting && !_safeZoneChipShown)
        {
            _solidAction.Clear();
            _solidAction.Add(new AlertStack.ChipAction(Loc.T("Go solid"), () => DisableProtection?.Invoke()));
            Stack.Push(SafeZoneChipId, Loc.T(SafeZoneText), AppTheme.Success, null,
                actions: _solidAction);
            _safeZoneChipShown = true;
        }
        else if (!protecting && _safeZoneChipShown)
        {
            Stack.Remove(SafeZoneChipId);
            _safeZoneChipShown = false;
        }
    }

    public static string SpectatingText(string playerName) => Loc.F("Watching {0}.", playerName);

    public static string WatchingText(string playerName) => Loc.F("Watching {0}.", playerName);

    public static string WatchingCraftText(string craftName) => Loc.F("Watching {0}.", craftName);

    public static string OutOfSyncText(string? owner, bool viewerOutOfSync)
    {
        if (!viewerOutOfSync)
            return owner is null
                ? Loc.T("This craft is out of sync. It can be flown once its time matches yours.")
                : Loc.F("{0} is out of sync. This craft can be flown once they sync.", owner);
        return Loc.T("You are out of sync. Sync to fly or touch this craft.");
    }

    /// <summary>The fixed marker painted on an out-of-sync craft's floating name.</summary>
    public static string OutOfSyncTag => Loc.T(" (out of sync)");

    public static string RidingText(string playerName) =>
        Loc.F("Riding with {0}. Tap the cabin to step out with your astronaut.", playerName);

    /// <summary>The first place <paramref name="pos"/> can sit, stepping it up a row at a time to clear
    /// every tag already laid down this frame (<paramref name="width"/> is this tag's).</summary>
    private Vector2 ClearOfPlacedTags(Vector2 pos, float width, float lineHeight, float endGap)
    {
        // One step clears the tag it lands on, but may land on another, so crowded craft can need
        // more than one - a fresh pass over all after each step, for at most one step per tag.
        for (int step = 0; step <= _tags.Count; step++)
        {
            bool moved = false;
            foreach (var (at, _, placedWidth) in _tags)
            {
                // Half the widths plus a gap both ways: one tag that ends before the next begins is not
                // a collision, so neighbour ship names may share a row.
                bool overlapsX = Math.Abs(at.X - pos.X) < (placedWidth + width) * 0.5f + endGap;
                // A tag's drawn box is the font's full height, so one baseline apart is exactly flush.
                bool overlapsY = Math.Abs(at.Y - pos.Y) < lineHeight;
                if (overlapsX && overlapsY)
                {
                    // This lands one full line above the tag it hit, at tag height plus
                    // TagSpacingPx.
                    pos.Y = at.Y - lineHeight; // baselines step up: rows are whole lines
                    moved = true;
                }
            }

            if (!moved) break;
        }

        return pos;
    }

    /// <summary>A tag's drawn width, measured once per string rather than every frame; the cache
    /// resets when the font size changes.</summary>
    private float TagWidth(string text, int fontSize)
    {
        if (!_tagWidths.TryGetValue(text, out float width))
        {
            width = AppTheme.HudFont.GetStringSize(text, fontSize: fontSize)
                    .X + 2f * AppTheme.Deck.S(TagPadX);
            _tagWidths[text] = width;
        }

        return width;
    }

    private string TagFor(Vessel vessel, string owner)
    {
        // A craft clearing after a sync is a ghost but is not tagged out of sync.
        bool outOfSync = vessel.Ghost && IsClearingAfterSync?.Invoke(vessel) != true;
        // Entries are keyed by vessel id and rebuilt only when the owner or sync state changes,
        // which avoids building a new string every frame.
        if (_tagCache.TryGetValue(vessel.Id, out var cached) && cached.OutOfSync == outOfSync &&
            cached.OwnedBy == owner)
            return cached.Text;
        string text = outOfSync ? owner + OutOfSyncTag : owner;
        _tagCache[vessel.Id] = (owner, outOfSync, text);
        return text;
    }

    /// <summary>The tag's clearance in screen pixels: half the hull's diagonal, projected through the
    /// world transform.</summary>
    private float ShipRadiusPx(Vessel vessel)
    {
        // Physics dimensions are used when present, otherwise the vessel's own.
        double width = vessel.Physics?.Width ?? vessel.Width;
        double height = vessel.Physics?.Height ?? vessel.Height;
        var diagonal = (float)Math.Sqrt(width * width + height * height);
        _paintedDiagonal = diagonal;
        Transform2D xform = WorldToScreen();
        // Half the diagonal is a circle that clears the hull at every angle.
        return diagonal * xform.X.Length() * 0.5f;
    }

    /// <summary>The canvas transform this overlay paints through: the world root's global transform
    /// with its canvas, else the camera parent's, else the camera's canvas transform.</summary>
    private Transform2D WorldToScreen()
    {
        // The fallbacks are tried in order: world root, then the camera's Node2D parent, then the
        // camera's canvas transform.
        if (WorldRoot is not null)
            return WorldRoot.GetGlobalTransformWithCanvas();
        return Camera!.GetParent() is Node2D origin
            ? origin.GetGlobalTransformWithCanvas()
            : Camera.GetCanvasTransform();
    }

    /// <summary>The drawn height of a floating tag: the theme font's line height plus the padding both
    /// sides. Shared by _Process's row spacing and _Draw's box, which therefore agree by construction.</summary>
    private static float TagHeight(int fontSize) => AppTheme.LayoutFont(AppTheme.HudFont).GetHeight(fontSize) + 2f * AppTheme.Deck.S(TagPadY);

    /// <summary>Paints the tags _Process laid out and records the key of what was painted.</summary>
    public override void _Draw()
    {
        // The key is reset first, so an empty draw records 0, matching _Process.
        _paintedKey = 0;
        if (_tags.Count == 0) return;
        var key = new HashCode();
        Font font = AppTheme.HudFont;
        int fontSize = AppTheme.Deck.FontSize(TagFontToken);
        float tagHeight = TagHeight(fontSize);
        float padX = AppTheme.Deck.S(TagPadX);
        foreach (var (pos, text, width) in _tags)
        {
            // pos is the text baseline, so the box top is the baseline minus the ascent and the
            // padding. The box is then snapped to whole pixels.
            Rect2 rect = DeckChrome.Snap(this, new Rect2(
                pos.X - width * 0.5f,
                pos.Y - AppTheme.LayoutFont(font).GetAscent(fontSize) - AppTheme.Deck.S(TagPadY),
                width, tagHeight));
            DeckChrome.Frame(this, rect, AppTheme.Deck.Glass, AppTheme.Deck.Line);
            // Out-of-sync names paint amber, keyed off the same suffix TagFor appends.
            Color ink = text.EndsWith(OutOfSyncTag, StringComparison.Ordinal)
                ? AppTheme.Deck.Amber
                : AppTheme.Deck.Ink;
            float baseline = Mathf.Round(DeckChrome.CenteredBaseline(font, fontSize, rect.Position.Y, rect.Size.Y));
            DrawString(font, new Vector2(Mathf.Round(rect.Position.X + padX), baseline), text,
                fontSize: fontSize, modulate: ink);
            key.Add(text);
            key.Add(Mathf.RoundToInt(pos.X * TagPositionBinsPerPixel));
            key.Add(Mathf.RoundToInt(pos.Y * TagPositionBinsPerPixel));
        }

        _paintedKey = key.ToHashCode();
    }
}
