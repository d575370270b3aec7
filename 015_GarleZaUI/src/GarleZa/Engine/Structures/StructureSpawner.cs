/*
 * Keeps one StructureVisual for each structure def on the current primary body. The visuals are
 * created under WorldRoot when the primary changes and freed on the next switch. Each Tick finds
 * focus angles from the active vessel (only if it orbits that primary) and from an optional extra
 * position. Structures within ActiveArcMetres of either focus are active: their transforms are
 * refreshed, their sprites shown and their tint set from Light. Set WorldRoot, Catalog,
 * BodyWorldPosition and WorldOrigin before SyncForPrimary; later position changes reach the
 * visuals only through Tick.
 */
using System;
using System.Collections.Generic;
using Godot;
using GarleZa.Core.Bodies;
using GarleZa.Core.Bodies.Structures;
using GarleZa.Core.Maths;
using GarleZa.Core.Sim;

namespace GarleZa.Engine.Structures;

/// <summary>
/// Keeps structure visuals alive only near the active angular focus. Distant
/// structures keep their data, but do not update transforms, show their sprites,
/// or receive lighting tint until the focus returns.
/// </summary>
public sealed class StructureSpawner
{
    /// <summary>
    /// Lower light bound passed to BodyDayCycle.DayLightRgbAt when tinting structures.
    /// </summary>
    private const double StructureNightFloor = 0.4;

    /// <summary>Half-arc window in metres: the focus's angular position plus/minus this arc is "near".</summary>
    public double ActiveArcMetres { get; set; } = 10_000.0;
    public StructureCatalog Catalog { get; set; } = StructureCatalog.Empty;
    public Node2D? WorldRoot { get; set; }
    public Vec2D WorldOrigin { get; set; } = Vec2D.Zero;
    public Vec2D BodyWorldPosition { get; set; } = Vec2D.Zero;
    public BodyLightState Light { get; set; } = BodyLightState.Unlit;
    public bool DebugColliders { get; set; }
    private readonly Dictionary<string, StructureVisual> _spawned = new();
    private CelestialBody? _primary;

    public void SyncForPrimary(CelestialBody primary)
    {
        // The same body instance never rebuilds, so a new Catalog is only picked up after a
        // primary change or DespawnAll.
        if (ReferenceEquals(_primary, primary))
        {
            return;
        }

        DespawnAll();
        _primary = primary;
        // _primary is already set at this point. If WorldRoot is missing, a later call with the
        // same body returns early without spawning, so WorldRoot must be assigned before the first
        // sync.
        if (WorldRoot == null)
        {
            return;
        }

        foreach (StructureDef def in Catalog.ByBody(primary.Id))
        {
            var visual = new StructureVisual();
            WorldRoot.AddChild(visual);
            visual.Build(def, primary, BodyWorldPosition, WorldOrigin);
            _spawned[def.Id] = visual;
        }
    }

    public void Tick(Vessel? activeVessel, Vec2D? additionalFocusPosition = null)
    {
        if (_spawned.Count == 0)
        {
            return;
        }

        CelestialBody? primary = _primary;
        // Focus angles: the active vessel's angular position and the optional
        // additional focus. With neither, every structure stays active.
        double? focus = null;
        if (activeVessel != null && primary != null
                                 && ReferenceEquals(activeVessel.PrimaryBody, primary))
        {
            Vec2D p = activeVessel.State.Position;
            // A position within 1 m of the body centre gives no focus, because its angle would be
            // meaningless.
            if (p.X * p.X + p.Y * p.Y > 1.0)
            {
                focus = Math.Atan2(p.Y, p.X);
            }
        }

        double? extraFocus = null;
        if (additionalFocusPosition is Vec2D extra && extra.LengthSquared > 1.0)
        {
            extraFocus = Math.Atan2(extra.Y, extra.X);
        }

        // Turns arc length into an angle: 10,000 m on a 600,000 m radius body is about 0.0167 rad.
        // The radius is clamped to at least 1. With no primary, π is used, which every normalised
        // delta satisfies.
        double arcRadians = primary != null
            ? ActiveArcMetres / Math.Max(primary.Radius, 1.0)
            : Math.PI;
        foreach (StructureVisual visual in _spawned.Values)
        {
            bool active = (!focus.HasValue && !extraFocus.HasValue)
                          || (focus.HasValue
                              && Math.Abs(NormalisedDelta(focus.Value - visual.Def.Angle)) <= arcRadians)
                          || (extraFocus.HasValue
                              && Math.Abs(NormalisedDelta(
                                  extraFocus.Value - visual.Def.Angle)) <= arcRadians);
            // With debug colliders on, inactive structures are still repositioned so that their
            // outlines follow the world.
            if (active || DebugColliders)
            {
                visual.RefreshTransform(BodyWorldPosition, WorldOrigin);
            }

            visual.SetDebugColliders(DebugColliders);
            visual.SetActive(active);
            if (active)
            {
                // Copied to a local because DayLightRgbAt takes it by ref, so the Light property
                // itself isn't passed.
                BodyLightState light = Light;
                (double red, double green, double blue) = BodyDayCycle.DayLightRgbAt(
                    ref light,
                    Math.Cos(visual.Def.Angle),
                    Math.Sin(visual.Def.Angle),
                    0.0,
                    StructureNightFloor);
                // Channels are snapped to 1/255 steps so that small light drift compares equal
                // below and Modulate isn't reassigned every tick.
                Color next = new Color(Q(red), Q(green), Q(blue), 1f);
                if (visual.Modulate != next)
                {
                    visual.Modulate = next;
                }
            }
        }
    }

    /// <summary>
    /// Rounds to the nearest 8-bit level, for example 0.401 gives 102.255, then 102, then 0.4.
    /// </summary>
    private static float Q(double v) => Mathf.Round((float)v * 255f) / 255f;

    /// <summary>
    /// Hides each node at once because QueueFree only frees it later in the frame. Nodes already
    /// freed elsewhere are skipped. Clearing _primary makes the next SyncForPrimary rebuild.
    /// </summary>
    public void DespawnAll()
    {
        foreach (StructureVisual n in _spawned.Values)
        {
            if (IsInstanceValid(n))
            {
                n.Visible = false;
                n.QueueFree();
            }
        }

        _spawned.Clear();
        _primary = null;
    }

    private static bool IsInstanceValid(Node node) => GodotObject.IsInstanceValid(node);

    /// <summary>Normalise an angle difference to [-pi, pi].</summary>
    private static double NormalisedDelta(double a)
    {
        // C# % keeps the sign of a, so the checks below handle each side. For example, 3π/2
        // becomes -π/2 and -5 becomes about 1.283.
        a %= 2.0 * Math.PI;
        if (a > Math.PI)
        {
            a -= 2.0 * Math.PI;
        }

        if (a < -Math.PI)
        {
            a += 2.0 * Math.PI;
        }

        return a;
    }
}
