using System;
using System.Collections.Generic;
using GarleZa.Core.Maths;
using GarleZa.Core.Rocket.Blueprint;
using GarleZa.Core.Rocket.Parts;

namespace GarleZa.Core.Sim;

/// <summary>Records the rope pairs attached to a vessel before it is split or joined, so their endpoints can be moved onto the resulting vessels. A pair whose captured endpoint finds no destination is removed; endpoints that were not captured keep their runtime IDs and anchors.</summary>
internal sealed class RopeTopologySnapshot
{
    /// <summary>
    /// Each entry keeps the pair as it was at capture, so Apply can find it again by value
    /// equality.
    /// </summary>
    private readonly List<Entry> _entries = [];

    /// <summary>Captures runtime ropes attached to a source, optionally also to a guest; null when none is attached. Endpoint anchors are converted to rest-pose part-local points, making them independent of the currently rendered pose.</summary>
    public static RopeTopologySnapshot Capture(WorldState world, Vessel source, Vessel? guest = null)
    {
        // Stays null when no pair touches either vessel. Callers must handle a null result even
        // though the return type is not nullable.
        RopeTopologySnapshot? snapshot = null;
        foreach (var pair in world.RopePairs)
        {
            // An endpoint is captured only when its vessel ID matches the source or the guest. An
            // endpoint on any other vessel stays null and is never rewritten.
            var a = pair.VesselIdA == source.Id ? source
                : pair.VesselIdA == guest?.Id ? guest : null;
            var b = pair.VesselIdB == source.Id ? source
                : pair.VesselIdB == guest?.Id ? guest : null;
            if (a is null && b is null) continue;
            snapshot ??= new RopeTopologySnapshot();
            snapshot._entries.Add(new Entry(
                pair,
                a is null ? null : new Endpoint(a, pair.PartInstanceIdA, pair.AnchorLocalA),
                b is null ? null : new Endpoint(b, pair.PartInstanceIdB, pair.AnchorLocalB)));
        }
        return snapshot!;
    }

    /// <summary>Remaps the endpoints captured from the given source onto a new vessel, optionally through a map of renamed part IDs.</summary>
    public void RemapTo(Vessel destination, string sourceId,
        IReadOnlyDictionary<string, string>? renamedIds = null)
    {
        foreach (var (_, a, b) in _entries)
        {
            a?.RemapTo(destination, sourceId, renamedIds);
            b?.RemapTo(destination, sourceId, renamedIds);
        }
    }

    /// <summary>Writes remapped endpoints back to the world and drops pairs with a captured endpoint that found no destination. Endpoint fields that were not remapped are retained.</summary>
    public void Apply(WorldState world)
    {
        foreach (var (pair, a, b) in _entries)
        {
            // The pair is looked up by value each time, so earlier removals do not shift this
            // lookup. A pair that changed in the world since capture no longer matches and is
            // skipped.
            var index = world.RopePairs.IndexOf(pair);
            if (index < 0) continue;
            // A captured endpoint with no destination removes the whole pair, even if the other
            // end was remapped.
            if (a is { DestinationId: null } || b is { DestinationId: null })
                world.RopePairs.RemoveAt(index);
            else
            {
                world.RopePairs[index] = new RopePair(pair)
                {
                    VesselIdA = a?.DestinationId ?? pair.VesselIdA,
                    PartInstanceIdA = a?.DestinationPartId ?? pair.PartInstanceIdA,
                    AnchorLocalA = a?.Anchor ?? pair.AnchorLocalA,
                    VesselIdB = b?.DestinationId ?? pair.VesselIdB,
                    PartInstanceIdB = b?.DestinationPartId ?? pair.PartInstanceIdB,
                    AnchorLocalB = b?.Anchor ?? pair.AnchorLocalB,
                };
            }
        }
    }

    private sealed record Entry(RopePair Pair, Endpoint? A, Endpoint? B);

    private sealed class Endpoint
    {
        private readonly string _sourceId;
        private readonly string _partId;
        private readonly Vec2D? _partLocal;
        public string? DestinationId { get; private set; }
        public string? DestinationPartId { get; private set; }
        public Vec2D Anchor { get; private set; }

        public Endpoint(Vessel source, string partId, Vec2D anchor)
        {
            _sourceId = source.Id;
            _partId = partId;
            // If the part or its definition cannot be resolved, the part-local point stays null.
            // This endpoint then never remaps, and Apply drops its pair.
            var part = source.Blueprint?.ByInstanceId(partId);
            var def = part is null ? null : PartCatalog.Resolve(part);
            if (part is null || def is null) return;
            // Flip the anchor into body-local space, take away the part's rest centre and project onto the part's oriented axes to get a rest part-local point.
            var local = new Vec2D(anchor.X, -anchor.Y)
                - VesselPoseSnapshot.RestPartCentreBodyLocal(source, part, def);
            var xAxis = VesselPoseSnapshot.OrientPartLocalBodyOffset(part, new Vec2D(1, 0));
            var yAxis = VesselPoseSnapshot.OrientPartLocalBodyOffset(part, new Vec2D(0, 1));
            _partLocal = new Vec2D(local.Dot(xAxis), local.Dot(yAxis));
        }

        public void RemapTo(Vessel destination, string sourceId,
            IReadOnlyDictionary<string, string>? renamedIds)
        {
            // The part-local point is only known if the part could be resolved when the endpoint was captured.
            if (_sourceId != sourceId || _partLocal is not { } partLocal)
                return;
            var id = _partId;
            // Once a rename map is given, a part missing from it counts as gone. The endpoint
            // stays unmapped rather than keeping its old ID.
            if (renamedIds is not null && !renamedIds.TryGetValue(_partId, out id!))
                return;
            var part = destination.Blueprint?.ByInstanceId(id);
            var def = part is null ? null : PartCatalog.Resolve(part);
            if (part is null || def is null) return;
            var localRendered = VesselPoseSnapshot.RestPartLocalPointBodyLocal(
                destination, part, def, partLocal);
            DestinationId = destination.Id;
            DestinationPartId = id;
            // Undoes the Y flip applied at capture, so the stored anchor is in the same convention
            // as the world's anchors.
            Anchor = new Vec2D(localRendered.X, -localRendered.Y);
        }
    }
}
