/*
 * Node2D that draws one structure. Build stores the def and body, sets a rotation that stands the
 * structure up from the surface, adds one Sprite2D per drawable piece, and places the node. Its
 * position is the body's world position minus the world origin plus a surface anchor. That anchor
 * comes from SurfaceRadiusAt at the def angle and is recomputed only when the body's
 * TerrainVersion changes. SetActive shows or hides only the sprites, while SetDebugColliders makes
 * _Draw outline each piece's collider in local space. Build must run before any refresh or draw,
 * since Def and _body are set there.
 */
using System;
using System.Collections.Generic;
using Godot;
using GarleZa.Core.Bodies;
using GarleZa.Core.Bodies.Structures;
using GarleZa.Core.Maths;
using GarleZa.Mods;

namespace GarleZa.Engine.Structures;

/// <summary>
/// Draws one authored structure as textured sprites placed on its body's
/// surface at the structure's angle, rotated to stand upright plus its tilt.
/// Attaches to <see cref="StructureSpawner.WorldRoot"/> and is positioned
/// relative to the world origin rather than as a child of the body.
/// </summary>
public sealed partial class StructureVisual : Node2D
{
    public StructureDef Def { get; private set; } = null!;
    private CelestialBody _body = null!;
    private Vec2D _bodyWorldPosition;
    private Vec2D _worldOrigin;
    private Vec2D _surfaceAnchor;
    /// <summary>
    /// Starts at -1 so that, for any TerrainVersion other than -1, the first refresh computes the
    /// anchor.
    /// </summary>
    private int _terrainVersion = -1;
    private Vector2 _lastPosition;
    private bool _hasPosition;
    private bool _debugColliders;
    /// <summary>
    /// Starts true to match new sprites, which are visible by default, so the first SetActive(true)
    /// is a no-op.
    /// </summary>
    private bool _active = true;
    private readonly List<Sprite2D> _sprites = new();
    public bool IsActive => _active;
    private static readonly Color DebugColliderColor = new(0.54f, 1f, 0.42f, 0.95f);

    public void SetDebugColliders(bool on)
    {
        if (_debugColliders == on)
        {
            return;
        }

        _debugColliders = on;
        QueueRedraw();
    }

    public void Build(
        StructureDef def,
        CelestialBody body,
        Vec2D bodyWorldPosition,
        Vec2D worldOrigin)
    {
        Def = def;
        _body = body;
        _bodyWorldPosition = bodyWorldPosition;
        _worldOrigin = worldOrigin;
        _terrainVersion = -1;
        _hasPosition = false;
        Name = $"Structure_{def.Id}";
        // Rotates local up (negative y) onto the outward radial direction (cos θ, sin θ), then
        // adds the tilt. For example, θ = 0 gives atan2(1, 0) = π/2, which turns (0, -1) into (1,
        // 0).
        Rotation = (float)(Math.Atan2(Math.Cos(def.Angle), -Math.Sin(def.Angle)) + def.TiltRad);

        foreach (StructurePieceSpec p in Def.Pieces)
        {
            BuildSprite(p);
        }

        RefreshTransform();
    }

    public void RefreshTransform(Vec2D bodyWorldPosition, Vec2D worldOrigin)
    {
        _bodyWorldPosition = bodyWorldPosition;
        _worldOrigin = worldOrigin;
        RefreshTransform();
    }

    public void SetActive(bool active)
    {
        if (_active == active)
        {
            return;
        }

        // Only the sprites are hidden and the node stays visible, so debug outlines from _Draw
        // still show for inactive structures.
        _active = active;
        foreach (Sprite2D sprite in _sprites)
        {
            sprite.Visible = active;
        }
    }

    /// <summary>
    /// Skips, without a warning, any piece with no cached texture, a zero-size texture or a
    /// non-positive rect, so _sprites can hold fewer entries than Def.Pieces.
    /// </summary>
    private void BuildSprite(StructurePieceSpec piece)
    {
        Texture2D? texture = StructureSpriteCache.TextureFor(Def.Id, piece.Id);
        if (texture == null)
        {
            return;
        }

        Vector2 size = texture.GetSize();
        if (size.X <= 0f || size.Y <= 0f)
        {
            return;
        }

        StructureRect rect = piece.Rect;
        if (rect.W <= 0 || rect.H <= 0)
        {
            return;
        }

        // The sprite's bottom-left sits at Rect.X and Rect.Y plus YOffset above ground.
        double drawY = rect.Y + piece.YOffset;
        var sprite = new Sprite2D
        {
            Texture = texture,
            Centered = false,
            Offset = new Vector2(0f, -(float)size.Y),
            Scale = new Vector2((float)rect.W / size.X, (float)rect.H / size.Y),
            Position = new Vector2((float)rect.X, -(float)drawY),
        };
        sprite.ZIndex = piece.ZIndex;
        AddChild(sprite);
        _sprites.Add(sprite);
    }

    private void RefreshTransform()
    {
        // Anchor depends on terrain radius only — cache it across vessel-driven
        // RefreshTransform calls when the surface has not been modified.
        if (_terrainVersion != _body.TerrainVersion)
        {
            _terrainVersion = _body.TerrainVersion;
            // Radius along the def angle, including the authored terrain offset.
            double r = _body.SurfaceRadiusAt(Def.Angle) + Def.TerrainOffsetMetres;
            _surfaceAnchor = new Vec2D(Math.Cos(Def.Angle), Math.Sin(Def.Angle)) * r;
        }

        Vec2D worldPos = _bodyWorldPosition - _worldOrigin + _surfaceAnchor;
        var pos = new Vector2((float)worldPos.X, (float)worldPos.Y);
        // Compares the float position so that an unchanged structure doesn't reassign Position.
        if (_hasPosition && pos == _lastPosition)
        {
            return;
        }

        _hasPosition = true;
        _lastPosition = pos;
        Position = pos;
    }

    public override void _Draw()
    {
        if (!_debugColliders)
        {
            return;
        }

        foreach (StructurePieceSpec piece in Def.Pieces)
        {
            // Polygon colliders are in piece-normalised space: X scales with the
            // rect width, Y with the rect height measured from a bottom at -0.5.
            StructureColliderSpec? collider = piece.Collider;
            // A polygon collider takes precedence, and the Collision rect is drawn only when no
            // polygon geometry exists.
            if (collider != null && collider.HasGeometry)
            {
                double rw = piece.Rect.W, rh = piece.Rect.H;
                foreach (StructureColliderPolygon polygon in collider.Polygons)
                {
                    // Fewer than three points can't enclose an area, so the polygon is skipped.
                    if (polygon.Points.Count < 3)
                    {
                        continue;
                    }

                    var points = new Vector2[polygon.Points.Count + 1];
                    for (int i = 0; i < polygon.Points.Count; i++)
                    {
                        Vec2D p = polygon.Points[i];
                        double dx = p.X * rw;
                        // For example, point (0.25, -0.5) on a 4×2 rect gives dx 1 and dyBottom 0,
                        // which draws at (1, -YOffset). These points are not shifted by Rect.X or
                        // Rect.Y.
                        double dyBottom = (p.Y + 0.5) * rh;
                        points[i] = new Vector2((float)dx,
                            (float)(-(dyBottom + piece.YOffset)));
                    }

                    // Repeats the first point so that the polyline closes.
                    points[^1] = points[0];
                    DrawPolyline(points, DebugColliderColor, 0.04f);
                }

                continue;
            }

            StructureRect? collision = piece.Collision;
            if (collision is not StructureRect rect)
            {
                continue;
            }

            // y0 is the rect's bottom edge and y1 its top, both negated for Godot's downward y.
            double y0 = -(rect.Y + piece.YOffset);
            double y1 = -(rect.Y + rect.H + piece.YOffset);
            double x0 = rect.X;
            double x1 = rect.X + rect.W;
            var flat = new[]
            {
                new Vector2((float)x0, (float)y0),
                new Vector2((float)x1, (float)y0),
                new Vector2((float)x1, (float)y1),
                new Vector2((float)x0, (float)y1),
                new Vector2((float)x0, (float)y0),
            };
            DrawPolyline(flat, DebugColliderColor, 0.04f);
        }
    }
}
