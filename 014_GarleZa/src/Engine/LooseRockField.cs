using System;
using System.Collections.Generic;
using Godot;
using GarleZa.Core.Bodies;
using GarleZa.Core.Maths;
using GarleZa.Core.Sim;

namespace GarleZa.Engine;

/// <summary>
/// Draws the rocks lying on, or thrown across, the planet the flying view is on. A dropped rock
/// rests on the ground it hit; a thrown one spins at a steady rate.
/// <para>
/// Called every frame; rocks that are no longer in the world are removed.
/// </para></summary>
public sealed partial class LooseRockField : Node2D
{
    /// <summary>A thrown rock's spin in rad/s.</summary>
    private const float TumbleRadPerSec = 5f;

    public WorldState World;
    /// <summary>
    /// Subtracted from world positions so node positions are small floats relative to this origin.
    /// </summary>
    public Vec2D WorldOrigin;

    private CelestialBody _primary;
    private readonly Dictionary<string, Node2D> _rocks = new();

    public void Sync(CelestialBody primary)
    {
        var world = World;
        if (world == null)
            return;

        // A rock on another body has no place here; it is still in the world model for when the
        // ship gets there.
        if (_primary != primary)
        {
            foreach (var rock in _rocks.Values)
                rock.QueueFree();
            _rocks.Clear();
            _primary = primary;
        }

        // Sync reuses shared scratch sets, so it must not be re-entered.
        var needed = _neededScratch;
        needed.Clear();
        foreach (var dropped in world.DroppedRocks)
        {
            if (dropped.BodyId != primary.Id)
                continue;
            needed.Add(dropped.Sample.Id);
            var node = NodeFor(world, dropped.Sample);
            var (surface, normal) = SurfacePoint(primary, dropped.SurfaceAngle, dropped.AnchorHeightMetres);
            // The rock is drawn 12% of its size inward along the normal, so a 2 m rock sits 0.24 m
            // into the ground.
            Vec2D position = surface - normal * (dropped.Sample.SizeMetres * 0.12);
            node.Position = new Vector2(
                (float)(position.X - WorldOrigin.X), (float)(position.Y - WorldOrigin.Y));
            node.Rotation = (float)normal.NoseAngle();
        }
        foreach (var thrown in world.ThrownRocks)
        {
            if (thrown.BodyId != primary.Id)
                continue;
            needed.Add(thrown.Sample.Id);
            var node = NodeFor(world, thrown.Sample);
            node.Position = new Vector2(
                (float)(thrown.Position.X - WorldOrigin.X), (float)(thrown.Position.Y - WorldOrigin.Y));
            // The angle grows with age and is not wrapped: after 2 s it is 10 rad. Flip reverses
            // the spin.
            node.Rotation = (float)thrown.AgeSeconds * TumbleRadPerSec * (thrown.Sample.Flip ? -1f : 1f);
        }

        var stale = _staleScratch;
        stale.Clear();
        // Ids are collected first, because removing from _rocks while enumerating its keys would
        // throw.
        foreach (string id in _rocks.Keys)
            if (!needed.Contains(id))
                stale.Add(id);
        foreach (string id in stale)
        {
            _rocks[id].QueueFree();
            _rocks.Remove(id);
        }
    }

    /// <summary>
    /// Scratch collections for <see cref="Sync"/>, reused every frame so finding the stale rocks
    /// allocates nothing.
    /// </summary>
    private readonly HashSet<string> _neededScratch = new();
    private readonly List<string> _staleScratch = new();

    private Node2D NodeFor(WorldState world, RockSample sample)
    {
        // One node per sample id. A sample listed twice shares a node, and the last position
        // written wins.
        if (_rocks.TryGetValue(sample.Id, out Node2D existing))
            return existing;

        var node = new Node2D { Name = "Rock_" + sample.Id, ZIndex = 2 };
        var sprite = new Sprite2D { Name = "Rock" };
        // Art is set only when the node is created. Later changes to the sample do not restyle it.
        RockArt.Configure(sprite, sample, world.SolarSystem.TryById(sample.BodyId));
        node.AddChild(sprite);
        AddChild(node);
        _rocks[sample.Id] = node;
        return node;
    }

    /// <summary>
    /// The point on the ground where a dropped rock rests, and the ground's outward normal there.
    /// With an anchor height the supporting radius is found from that height; otherwise the plain
    /// surface radius is used.
    /// </summary>
    private static (Vec2D SurfacePoint, Vec2D SurfaceNormal) SurfacePoint(
        CelestialBody body, double angle, double? anchorHeight)
    {
        // The probe starts 0.05 m above the anchor height.
        double radius = anchorHeight.HasValue
            ? body.AnchorSupportRadiusAt(angle, body.Radius + anchorHeight.Value + 0.05)
            : body.SurfaceRadiusAt(angle);
        // Polar to Cartesian about the body's centre, with angle in radians from +X.
        Vec2D surface = new(Math.Cos(angle) * radius, Math.Sin(angle) * radius);
        Vec2D normal = SurfaceContactResolver.SurfaceNormalAt(body, surface, 0.0);
        return (surface, normal);
    }
}
