using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Text;
using Godot;
using GarleZa.Core.Rocket.Blueprint;
using GarleZa.Core.Rocket.Parts;
using GarleZa.Core.Sim;

namespace GarleZa.Engine;

/// <summary>
/// The textured surface of every part of one vessel at its current pose, kept per vessel and
/// refreshed on each request: a part's outline is rebuilt only when its pose, taper or cargo door
/// moved, and <see cref="Version"/> changes whenever any outline was rebuilt, so scorch and entry
/// glow know when to rebuild their meshes. A suited astronaut has one surface, the suit frame drawn.
/// </summary>
internal sealed class VesselSurfaceGeometry
{
    private static readonly ConditionalWeakTable<Vessel, VesselSurfaceGeometry> ByVessel = new();
    private static readonly PartSurfaceGeometry Empty = new();

    private readonly Dictionary<string, PartSurfaceGeometry> _parts = new();
    private readonly HashSet<string> _seen = new();
    private readonly PartRenderState _state = new();
    private GridBlueprint? _blueprint;

    /// <summary>Changes whenever any part's surface was rebuilt.</summary>
    public int Version { get; private set; }

    /// <summary>The surface of a part; an empty one for a part the vessel does not have.</summary>
    public PartSurfaceGeometry this[string instanceId] => _parts.TryGetValue(instanceId, out var geometry) ? geometry : Empty;

    /// <summary>The vessel's surfaces at the pose its sprite shows (or its own state without one).</summary>
    public static VesselSurfaceGeometry For(Vessel vessel, RocketSprite? sprite, AstronautVisual? astronaut)
    {
        VesselSurfaceGeometry geometry = ByVessel.GetValue(vessel, static _ => new VesselSurfaceGeometry());
        geometry.Refresh(vessel, sprite, astronaut);
        return geometry;
    }

    private void Refresh(Vessel vessel, RocketSprite? sprite, AstronautVisual? astronaut)
    {
        GridBlueprint? blueprint = vessel.Blueprint;
        bool changed = !ReferenceEquals(blueprint, _blueprint);
        _blueprint = blueprint;
        _seen.Clear();
        if (blueprint != null)
        {
            var tapers = TankTaperResolver.Resolve(blueprint);
            var fairingTapers = FairingVisualTaperResolver.Resolve(blueprint);
            VesselState geometryState = sprite != null && sprite.Vessel == vessel ? sprite.GeometryState : vessel.State;
            foreach (GridPart part in blueprint.Parts)
            {
                PartDef? def = PartCatalog.Resolve(part);
                if (def == null) continue;
                _seen.Add(part.InstanceId);
                if (!_parts.TryGetValue(part.InstanceId, out PartSurfaceGeometry? surface))
                    _parts[part.InstanceId] = surface = new PartSurfaceGeometry();
                // The suit is its drawn frame, not a part outline.
                if (astronaut?.SurfaceTexture is { } suit)
                {
                    changed |= surface.RefreshFrame(suit, astronaut.SurfaceFlipped, astronaut.SurfaceSize);
                    continue;
                }
                _state.Reset();
                RocketSprite.FillMotionState(vessel, part, def, _state, sprite);
                tapers.TryGetValue(part.InstanceId, out TankTaper? taper);
                if (def.Category == PartCategory.Fairing) fairingTapers.TryGetValue(part.InstanceId, out taper);
                changed |= surface.Refresh(part, def, _state, taper,
                    geometryState.CargoBayFraction.GetValueOrDefault(part.InstanceId));
            }
        }
        // Parts that left the vessel (staged, broken off) drop their surfaces.
        if (_parts.Count != _seen.Count)
        {
            var gone = new List<string>();
            foreach (string id in _parts.Keys)
                if (!_seen.Contains(id)) gone.Add(id);
            foreach (string id in gone) _parts.Remove(id);
            changed = true;
        }
        if (changed) Version++;
    }

    /// <summary>
    /// Checks the shared outline pool: every part's outline built with sharing is compared, point
    /// for point, with one built fresh without it. Reports the parts that differ.
    /// </summary>
    public static string DevCompareSharedOutlines(Vessel vessel)
    {
        GridBlueprint? blueprint = vessel.Blueprint;
        if (blueprint == null) return "no blueprint";
        var tapers = TankTaperResolver.Resolve(blueprint);
        var fairingTapers = FairingVisualTaperResolver.Resolve(blueprint);
        var state = new PartRenderState();
        var report = new StringBuilder();
        int compared = 0, differing = 0;
        bool wasNoSharing = PartSurfaceGeometry.DevNoSharing;
        try
        {
            foreach (GridPart part in blueprint.Parts)
            {
                PartDef? def = PartCatalog.Resolve(part);
                if (def == null) continue;
                state.Reset();
                RocketSprite.FillMotionState(vessel, part, def, state, null);
                tapers.TryGetValue(part.InstanceId, out TankTaper? taper);
                if (def.Category == PartCategory.Fairing) fairingTapers.TryGetValue(part.InstanceId, out taper);
                double cargo = vessel.State.CargoBayFraction.GetValueOrDefault(part.InstanceId);
                PartSurfaceGeometry.DevNoSharing = false;
                var shared = new PartSurfaceGeometry();
                shared.Refresh(part, def, state, taper, cargo);
                PartSurfaceGeometry.DevNoSharing = true;
                var own = new PartSurfaceGeometry();
                own.Refresh(part, def, state, taper, cargo);
                compared++;
                if (Same(shared.Points, own.Points) && Same(shared.RestPoints, own.RestPoints)
                    && Same(shared.Indices, own.Indices) && Same(shared.Edges, own.Edges))
                    continue;
                differing++;
                report.Append(' ').Append(part.InstanceId).Append('(').Append(def.Id).Append(')');
            }
        }
        finally
        {
            PartSurfaceGeometry.DevNoSharing = wasNoSharing;
        }
        return $"compared={compared} differing={differing}" + (differing > 0 ? ":" + report : "");
    }

    private static bool Same<T>(List<T> a, List<T> b)
    {
        if (a.Count != b.Count) return false;
        var comparer = EqualityComparer<T>.Default;
        for (int i = 0; i < a.Count; i++)
            if (!comparer.Equals(a[i], b[i])) return false;
        return true;
    }
}
