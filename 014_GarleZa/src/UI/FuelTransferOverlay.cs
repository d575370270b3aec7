using Godot;
using GarleZa.Core.Maths;
using GarleZa.Core.Rocket;
using GarleZa.Core.Rocket.Blueprint;
using GarleZa.Core.Rocket.Parts;
using GarleZa.Core.Sim;
using static GarleZa.Loc;
using GarleZa.UI.Hud;

namespace GarleZa.UI;

/// <summary>
/// Draws the active vessel's in-flight fuel or charge move: a FROM badge on the
/// saved source network and, when there is one, a TO badge on the destination
/// network. Each badge sits at the centre of its group's bounding box at a fixed
/// on-screen size and shows the group's fill level.
/// </summary>
public partial class FuelTransferOverlay : Control
{
    /// <summary>
    /// Design-size radius; it is passed through AppTheme.S before use.
    /// </summary>
    private const float FixedMarkerRadiusPx = 18f;

    private static readonly string LiquidFuelWord = GarleZa.Loc.Mark("LIQUID FUEL");
    private static readonly string SolidFuelWord = GarleZa.Loc.Mark("SOLID FUEL");
    private static readonly string IsotopeWord = GarleZa.Loc.Mark("ISOTOPE");

    /// <summary>
    /// Marker-local value snapshot. A tank group has no single part id, while a
    /// battery group has one only when it is narrowed to its anchor cell.
    /// </summary>
    private readonly record struct GroupView(
        IReadOnlyList<string> MarkerPartIds, string? SinglePartId,
        double Live, double Capacity, bool Isolated = false, string Word = "");

    public WorldState? World { get; set; }
    public Camera2D? Camera { get; set; }
    public Func<Node2D?>? ActiveVesselNode { get; set; }
    public Func<bool>? IsMapVisible { get; set; }
    public Func<double>? EffectiveZoomPxPerMetre { get; set; }
    /// <summary>When set, the overlay draws nothing and reports no badge hits;
    /// the simulation and the resource numbers are untouched.</summary>
    public bool Suppressed { get; set; }

    private FuelTransfer? _shown;
    private bool _wasVisible;
    /// <summary>
    /// Screen-space hit box of the source badge with the cell id it stands for, set at draw time
    /// when the source group is a single battery cell.
    /// </summary>
    private (Rect2 Bounds, string CellId)? _sourceBadgeHit;
    /// <summary>Destination-side counterpart of <see cref="_sourceBadgeHit"/> (from
    /// <see cref="FuelTransfer.DestTankInstanceId"/>).</summary>
    private (Rect2 Bounds, string CellId)? _destBadgeHit;

    public override void _Ready()
    {
        SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
        // The full-rect overlay lets mouse input pass through; badge clicks are answered through
        // TryBadgeHit.
        MouseFilter = MouseFilterEnum.Ignore;
    }

    public override void _Process(double delta)
    {
        // Resolved once per frame; _Draw and TryBadgeHit both read this value, so a hit always
        // refers to the move that was drawn.
        _shown = LiveTransfer();
        bool visible = _shown != null;
        // Redraws while a move is shown and for one more frame after it ends, so the last badge is
        // erased instead of lingering.
        if (visible || _wasVisible) QueueRedraw();
        _wasVisible = visible;
    }

    /// <summary>
    /// Resolves the in-flight move for the active vessel; a move that belongs to another vessel
    /// shows nothing. Drawing and hit-testing share this one answer.
    /// </summary>
    private FuelTransfer? LiveTransfer()
    {
        if (Suppressed) return null;
        FuelTransfer? transfer = World?.FuelTransfer;
        if (transfer == null) return null;
        // World is non-null here because the transfer was read from it.
        if (transfer.VesselId != World!.ActiveVesselId) return null;
        return transfer;
    }

    /// <summary>
    /// Source/destination badge positions are taken in the vessel's body-local
    /// coordinate frame and projected to the screen. Nothing draws while the map
    /// is shown.
    /// </summary>
    public override void _Draw()
    {
        // Hit boxes are cleared before any early return, so a frame that draws nothing leaves no
        // clickable box from an earlier frame.
        _sourceBadgeHit = null;
        _destBadgeHit = null;
        if (Suppressed) return;
        if (World == null || Camera == null) return;
        if (IsMapVisible != null && IsMapVisible()) return;
        FuelTransfer? transfer = _shown;
        if (transfer == null) return;
        // Only the active airframe has a body-local frame to map onto; the
        // overlay draws nothing until the move's airframe is the active one.
        if (transfer.VesselId != World.ActiveVesselId) return;
        Vessel? vessel = World.ActiveVessel;
        if (vessel?.Blueprint == null) return;
        GridBlueprint blueprint = vessel.Blueprint;

        // Re-resolve the saved networks against the live airframe by the
        // recorded part sets.
        bool electric = transfer.Kind == TransferResource.Electric;
        GroupView? source, dest;
        if (electric)
        {
            var batteryNetworks = BatteryNetworkResolver.Of(blueprint);
            source = MatchBatteryGroup(batteryNetworks, transfer.SourcePartIds, transfer.SourceTankInstanceId, vessel);
            // A null destination set means the move has no target yet, and only the FROM badge is
            // drawn.
            dest = transfer.DestPartIds == null ? null
                : MatchBatteryGroup(batteryNetworks, transfer.DestPartIds, transfer.DestTankInstanceId, vessel);
        }
        else
        {
            var networks = FuelNetworkResolver.Of(blueprint);
            source = MatchFuelGroup(networks, transfer.SourcePartIds, vessel);
            dest = transfer.DestPartIds == null ? null
                : MatchFuelGroup(networks, transfer.DestPartIds, vessel);
        }
        if (source == null) return;
        // Without a destination the source badge takes the Line tint and no FROM label; with one
        // it is Cyan and labelled.
        DrawGroupMarker(vessel, source.Value, dest == null ? AppTheme.Deck.Line : AppTheme.Deck.Cyan, electric,
            dest == null ? null : DeckLevelPlate.RoleFrom, isSource: true);
        if (dest != null)
        {
            // A group counts as full from 99.9% of capacity, so rounding does not keep it short;
            // with 50 kWh capacity, 49.95 kWh already tints the TO badge green. A zero capacity
            // never reads as full.
            bool full = dest.Value.Capacity > 0 && dest.Value.Live >= dest.Value.Capacity * (1.0 - 0.001);
            DrawGroupMarker(vessel, dest.Value, full ? AppTheme.Deck.Green : AppTheme.Deck.Magenta, electric,
                DeckLevelPlate.RoleTo, isSource: false);
        }
    }

    /// <summary>
    /// Maps a screen position back to a drawn FROM/TO cell badge. A FROM badge yields the saved
    /// <see cref="FuelTransfer.SourceTankInstanceId"/>; a TO badge the
    /// <see cref="FuelTransfer.DestTankInstanceId"/>. True exactly when the point is inside a
    /// badge drawn this frame.
    /// </summary>
    public bool TryBadgeHit(Vector2 screenPos, out string cellInstanceId)
    {
        if (!Suppressed && _shown != null)
        {
            // Boxes come from the last draw and count only while a move is shown and the overlay
            // is not suppressed.
            if (_sourceBadgeHit is (var sourceBounds, var sourceId) && sourceBounds.HasPoint(screenPos))
                { cellInstanceId = sourceId; return true; }
            if (_destBadgeHit is (var destBounds, var destId) && destBounds.HasPoint(screenPos))
                { cellInstanceId = destId; return true; }
        }
        // On a miss the out value is empty and must not be used as a cell id.
        cellInstanceId = "";
        return false;
    }

    /// <summary>Matches a saved required part-id set to its live fuel network. Strict
    /// set-equality keeps overlay matching aligned with the saved move: a single
    /// saved part id is not enough to reconnect a move.</summary>
    private GroupView? MatchFuelGroup(
        IReadOnlyList<FuelNetwork> networks, HashSet<string>? saved, Vessel vessel)
    {
        if (saved == null) return null;
        foreach (var n in networks)
        {
            if (!SetMatches(n.PartInstanceIds, saved)) continue;
            // A sealed network reads as isotope, a solid one as solid fuel.
            string word = n.IsSealed ? IsotopeWord : n.IsSolid ? SolidFuelWord : LiquidFuelWord;
            return new GroupView(
                n.TankIds, null,
                FuelNetworkResolver.LiveFuelMass(n, vessel.State, vessel.Blueprint),
                n.MaxFuelMass, Word: T(word));
        }
        return null;
    }

    /// <summary>Matches a saved required part-id set to its live battery network; when
    /// the saved anchor cell belongs to that network, the group narrows to that one cell.</summary>
    private GroupView? MatchBatteryGroup(
        IReadOnlyList<BatteryNetwork> networks, HashSet<string>? saved,
        string? anchorPartId, Vessel vessel)
    {
        if (saved == null) return null;
        foreach (var n in networks)
        {
            if (!SetMatches(n.PartInstanceIds, saved)) continue;
            // Narrowing to one cell happens only when the anchor lies in the matched network;
            // otherwise the whole network is shown.
            if (anchorPartId != null && n.BatteryInstanceIds.Contains(anchorPartId))
            {
                GridPart? anchor = vessel.Blueprint.ByInstanceId(anchorPartId);
                if (anchor != null && PartCatalog.Resolve(anchor) is { } anchorDef)
                {
                    bool isolated = BatteryIsolation.IsIsolated(vessel.State, anchorPartId);
                    return new GroupView(
                        n.BatteryIds, anchorPartId,
                        BatteryNetworkResolver.CellChargeKwh(vessel.State, anchor, anchorDef),
                        BatteryNetwork.EffectiveMaxChargeKwh(anchor, anchorDef), isolated);
                }
            }
            // Whole network: no printed word (a network can mix part defs).
            return new GroupView(
                n.BatteryIds, null,
                BatteryNetworkResolver.LiveChargeKwh(n, vessel.State),
                BatteryIsolation.EffectiveCapacityKwh(n, vessel.State));
        }
        return null;
    }

    /// <summary>Draws one group's badge at the projected centre of its parts, tinted by
    /// its role: a battery badge for charge moves, a level plate for fuel moves.</summary>
    private void DrawGroupMarker(
        Vessel vessel, GroupView group,
        Color tint, bool electric, string? label, bool isSource)
    {
        if (!TryResolveTankMarker(
                vessel, group.MarkerPartIds, group.SinglePartId, electric,
                out Vector2 bodyLocal, out float radiusPx, out float visibility)) return;
        if (!TryProjectBodyLocalToScreen(vessel, bodyLocal, out Vector2 drawPos)) return;
        if (visibility <= 0f) return;
        // Fill level clamped to 0..1; a group without capacity reads as empty.
        float frac = (float)Math.Clamp(group.Capacity > 0 ? group.Live / group.Capacity : 0, 0, 1);

        if (electric)
        {
            DrawBatteryBadge(group, drawPos, radiusPx, frac, visibility, label, isSource, tint);
            return;
        }
        // The role label is printed only when the badge is large enough to hold it.
        string? word = radiusPx >= AppTheme.S(16) ? label : null;
        Vector2 body = DeckLevelPlate.SizeFor(radiusPx, group.Word, word != null);
        var rect = new Rect2((drawPos - body * 0.5f).Round(), body);
        DeckLevelPlate.Draw(this, rect, frac, group.Word,
            tint, DeckLevelPlate.LevelColor(frac), visibility, word);
    }

    /// <summary>Battery move badge: a level fill in the role tint with an optional role
    /// label; a single-cell badge also records its hit box.</summary>
    private void DrawBatteryBadge(GroupView group, Vector2 centre, float radius,
        float frac, float fade, string? label, bool isSource, Color tint)
    {
        string? word = radius >= AppTheme.S(16) ? label : null;
        Vector2 body = BatteryBadgePainter.BodySizeFor(radius, word != null);
        var rect = new Rect2((centre - body * 0.5f).Round(), body);
        BatteryBadgePainter.Draw(this, rect, frac, tint, fade, word, group.Isolated);
        if (group.SinglePartId is { } partId)
        {
            // The hit box is slightly larger than the drawn badge.
            var hit = rect.Grow(AppTheme.S(4f));
            if (isSource) _sourceBadgeHit = (hit, partId);
            else _destBadgeHit = (hit, partId);
        }
    }

    private bool TryResolveTankMarker(
        Vessel vessel, IReadOnlyList<string> markerPartIds, string? singlePartId,
        bool electric, out Vector2 bodyLocal, out float radiusPx, out float visibility)
    {
        bodyLocal = Vector2.Zero;
        radiusPx = 0f;
        visibility = 0f;
        GridBlueprint? blueprint = vessel.Blueprint;
        if (blueprint == null) return false;
        // Opacity depends on the zoom and the vessel's larger side; at zero the marker is skipped
        // before any part work.
        visibility = FuelTransferMarkerVisibility.Opacity(
            CurrentPixelsPerMetre(), Math.Max(vessel.Width, vessel.Height));
        if (visibility <= 0f) return false;
        var snapshot = VesselPoseSnapshot.For(vessel);
        // Infinite seeds let the first corner set the bounds; if no part qualifies, found stays
        // false and the infinities are never used.
        double minX = double.PositiveInfinity, minY = double.PositiveInfinity;
        double maxX = double.NegativeInfinity, maxY = double.NegativeInfinity;
        bool found = false;
        Span<Vec2D> corners = stackalloc Vec2D[4];
        for (int i = 0; i < markerPartIds.Count; i++)
        {
            string partId = markerPartIds[i];
            // With a single part id, every other listed part is skipped, so the box covers just
            // that cell.
            if (singlePartId != null && partId != singlePartId) continue;
            GridPart? part = blueprint.ByInstanceId(partId);
            if (part == null || PartCatalog.Resolve(part) is not { } def) continue;
            // For fuel only tank parts shape the box; for charge every listed part does.
            bool participant = electric || def.Category == PartCategory.Fuel;
            if (!participant) continue;
            snapshot.PartRectCornersBodyLocal(part, def, corners);
            for (int j = 0; j < corners.Length; j++)
            {
                minX = Math.Min(minX, corners[j].X);
                minY = Math.Min(minY, corners[j].Y);
                maxX = Math.Max(maxX, corners[j].X);
                maxY = Math.Max(maxY, corners[j].Y);
            }
            found = true;
        }
        if (!found) return false;
        // Centre of the bounding box: x from -1 to 3 and y from 0 to 4 gives (1, 2).
        bodyLocal = new Vector2((float)((minX + maxX) * 0.5), (float)((minY + maxY) * 0.5));
        radiusPx = AppTheme.S(FixedMarkerRadiusPx);
        return radiusPx > 0f && IsFinite(bodyLocal);
    }

    private float CurrentPixelsPerMetre()
    {
        double zoom = EffectiveZoomPxPerMetre?.Invoke() ?? double.NaN;
        // The supplied zoom is used only when it is finite and positive; NaN marks it as absent.
        if (double.IsFinite(zoom) && zoom > 0) return (float)zoom;
        // The camera fallback uses the smaller zoom axis. Camera is non-null here because _Draw
        // returns early without it.
        return MathF.Min(MathF.Abs(Camera!.Zoom.X), MathF.Abs(Camera.Zoom.Y));
    }

    private bool TryProjectBodyLocalToScreen(Vessel vessel, Vector2 bodyLocal, out Vector2 screen)
    {
        screen = Vector2.Zero;
        Node2D? vesselNode = ActiveVesselNode?.Invoke();
        // The node may have been freed since the delegate was set; a freed node yields no
        // projection.
        if (vesselNode != null && GodotObject.IsInstanceValid(vesselNode))
        {
            // The canvas transform is included, so the result is in screen space and matches the
            // hit test's screen positions.
            screen = vesselNode.GetGlobalTransformWithCanvas() * bodyLocal;
            return IsFinite(screen);
        }
        return false;
    }

    private static bool SetMatches(IReadOnlySet<string> live, HashSet<string> saved)
    {
        // Comparing counts first, then checking that every saved id is present, gives set equality
        // because neither set holds duplicates.
        if (live.Count != saved.Count) return false;
        foreach (string id in saved) if (!live.Contains(id)) return false;
        return true;
    }

    private static bool IsFinite(Vector2 v) => double.IsFinite(v.X) && double.IsFinite(v.Y);
}
