/*
 * Draws a stage's parts as a vertical column of icon tiles, one tile per distinct combination of
 * part def, staged action and free-hinge flag, each showing its count. Configure resolves and
 * groups the ids, sets the minimum size and queues a redraw; _Draw, the glow callbacks and hit
 * testing then all place tiles through GroupRect over the same shared group list. A glow child is
 * created lazily, only once the node is ready and highlighted, and repaints artwork and badges
 * from those groups.
 */
using System;
using System.Collections.Generic;
using Godot;
using GarleZa.Core.Rocket.Blueprint;
using GarleZa.Core.Rocket.Parts;
using static GarleZa.Loc;
using GarleZa.UI.Hud;

namespace GarleZa.UI;

/// <summary>A vertical stack of part icons grouped by exact part def, action, and
/// free-hinge state.</summary>
public partial class StagePartIconColumn : Control
{
    // Icons render at a fixed size in *physical* pixels and stack to their full
    // length, so more icons mean a taller column.
    private const float IconSide = 40f;
    private const float IconGap = 3f;
    private const float EmptyHeight = 20f;

    /// <summary>A run of stacked tiles: one per distinct part kind, action, and
    /// free-hinge state.</summary>
    private sealed class IconGroup
    {
        public required PartDef Def;
        public required StagedAction Action;
        public bool FreeHinge;
        public int Count => Ids.Count;
        public readonly List<string> Ids = new();
    }

    /// <summary>
    /// Groups keep the first-seen order of the part ids, which is both the top-to-bottom tile order
    /// and the hit-test order.
    /// </summary>
    private readonly List<IconGroup> _groups = new();
    private StagePreviewGlow? _glow;
    private bool _highlighted;
    private float _innerWidth;

    public bool Highlighted
    {
        get => _highlighted;
        set
        {
            _highlighted = value;
            // Before the node is ready no glow is built here; _Ready builds it later if the flag
            // is still set.
            if (value && IsNodeReady()) EnsureGlow();
            _glow?.SetActive(value);
        }
    }

    public override void _Ready()
    {
        if (Highlighted) EnsureGlow();
    }

    public void Configure(IReadOnlyList<string> partIds,
        IReadOnlySet<string> offIds, IReadOnlySet<string> forceOnIds,
        IReadOnlyDictionary<string, StagedAction> actions, Func<string, PartDef?> resolvePart, float innerWidth,
        Func<string, bool>? isFreeHinge = null)
    {
        _innerWidth = innerWidth;
        _groups.Clear();
        var gap = StagingPanelController.Px(IconGap);

        foreach (var id in partIds)
        {
            var def = resolvePart(id);
            if (def is null) continue;
            var hingeFree = isFreeHinge?.Invoke(id) ?? false;
            // Precedence: an explicit entry in actions wins, then membership in offIds, then
            // forceOnIds, otherwise Toggle; the Count checks only skip lookups on empty sets.
            var action = actions.TryGetValue(id, out var act) ? act
                : offIds.Count > 0 && offIds.Contains(id) ? StagedAction.ForceOff
                : forceOnIds.Count > 0 && forceOnIds.Contains(id) ? StagedAction.ForceOn
                : StagedAction.Toggle;
            IconGroup? group = null;
            // Grouping compares def.Id rather than the part id, so two parts of the same def with
            // equal action and hinge state share one tile, e.g. ids a and b both Toggle give a
            // single group with Count 2.
            for (var i = 0; i < _groups.Count; i++)
                if (_groups[i].Def.Id == def.Id
                    && _groups[i].Action == action
                    && _groups[i].FreeHinge == hingeFree)
                { group = _groups[i]; break; }
            if (group is null)
            {
                group = new IconGroup { Def = def, Action = action, FreeHinge = hingeFree };
                _groups.Add(group);
            }
            group.Ids.Add(id);
        }

        // The tile side is capped at the inner width. If Px returns 40 and 3, three groups give a
        // height of 3*40 + 2*3 = 126.
        var side = Math.Min(StagingPanelController.Px(IconSide), _innerWidth);
        var height = _groups.Count == 0
            ? StagingPanelController.Px(EmptyHeight)
            : _groups.Count * side + (_groups.Count - 1) * gap;
        CustomMinimumSize = new Vector2(_innerWidth, height);
        // Lets an existing glow pick up the new groups.
        _glow?.RefreshArtwork();
        QueueRedraw();
    }

    public override void _Draw()
    {
        if (_groups.Count == 0)
        {
            // Placeholder line when the stage holds no parts.
            var fontSize = AppTheme.Deck.FontSize(10);
            // Vertically centres the baseline across the full height, rounded to a whole pixel.
            DrawString(AppTheme.HudFont, new Vector2(0f, Mathf.Round(DeckChrome.CenteredBaseline(
                    AppTheme.HudFont, fontSize, 0f, Size.Y))),
                T("Empty"), HorizontalAlignment.Center, Size.X, fontSize, AppTheme.Deck.Unit);
            return;
        }

        for (var i = 0; i < _groups.Count; i++)
        {
            var group = _groups[i];
            StagePartPreviewTile.Draw(this, GroupRect(i), group.Def, group.Count, showBackground: false,
                group.Action, deck: true, group.FreeHinge);
        }
    }

    private void EnsureGlow()
    {
        // Idempotent, so repeated highlighting never adds a second glow child.
        if (_glow is not null) return;
        _glow = new StagePreviewGlow
        {
            PaintArtwork = DrawGlowArtwork,
            PaintBadges = DrawGlowBadges,
        };
        // Syncs with the current flag before the glow joins the tree.
        _glow.SetActive(Highlighted);
        AddChild(_glow);
    }

    private void DrawGlowArtwork(CanvasItem canvas)
    {
        for (var i = 0; i < _groups.Count; i++)
            StagePartPreviewTile.DrawArtwork(
                canvas, GroupRect(i), _groups[i].Def, null);
    }

    private void DrawGlowBadges(CanvasItem canvas)
    {
        for (var i = 0; i < _groups.Count; i++)
            StagePartPreviewTile.DrawDeckBadges(
                canvas, GroupRect(i), _groups[i].Def, _groups[i].Count, _groups[i].Action,
                _groups[i].FreeHinge);
    }

    /// <summary>Rect of the tile at a stacked <paramref name="index"/> (top to
    /// bottom), centred horizontally in the column.</summary>
    private Rect2 GroupRect(int index)
    {
        var gap = StagingPanelController.Px(IconGap);
        // Uses the current control width, so tiles follow the actual laid-out size rather than the
        // configured inner width.
        var side = Math.Min(StagingPanelController.Px(IconSide), Size.X);
        // With no gap offset on x, tile i starts at i*(side+gap) from the top.
        return new Rect2((Size.X - side) * 0.5f, index * (side + gap), side, side);
    }

    /// <summary>The group under a local point.</summary>
    public bool TryGroupAt(Vector2 local, out IReadOnlyList<string> ids, out StagedAction action)
    {
        // Returns the first tile containing the point; a point in the gaps between tiles matches
        // nothing.
        for (var i = 0; i < _groups.Count; i++)
        {
            if (GroupRect(i).HasPoint(local))
            {
                ids = _groups[i].Ids;
                action = _groups[i].Action;
                return true;
            }
        }
        // On a miss the outputs are an empty list and Toggle.
        ids = Array.Empty<string>();
        action = StagedAction.Toggle;
        return false;
    }
}
