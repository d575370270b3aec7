/*
 * Keeps imported parts bound together as rigid units while a blueprint is edited. Register records
 * disjoint sets of part ids, and ExpandSelection widens a selection to whole groups. AllowsEdit
 * compares blueprints before and after an edit and accepts it only when each affected group is
 * wholly kept, added or removed. A kept group must also have moved as one rigid body, with its
 * parts, spares and dock bonds otherwise unchanged. All methods share the part-id index, so a
 * group has no effect until it is registered.
 */
using System.Collections.Frozen;
using System.Globalization;
using GarleZa.Core.Maths;
using GarleZa.Core.Rocket.Blueprint;
using GarleZa.Core.Rocket.Decal;
using GarleZa.Core.Rocket.Parts;

namespace GarleZa.Core.Sim;

public sealed class EvaImportGroups
{
    private readonly Dictionary<string, Group> _byPartId = new(StringComparer.Ordinal);
    private readonly List<Group> _groups = [];
    public IReadOnlyList<Group> Groups { get; }

    public EvaImportGroups() => Groups = _groups.AsReadOnly();

    public void Register(IEnumerable<string> partIds, IEnumerable<string>? decalIds = null)
    {
        ArgumentNullException.ThrowIfNull(partIds);
        var parts = new HashSet<string>(StringComparer.Ordinal);
        foreach (var id in partIds)
        {
            ArgumentException.ThrowIfNullOrEmpty(id);
            // Every check runs before anything is stored, so a rejected call leaves all groups
            // unchanged, while repeats within one call simply collapse in the set.
            if (_byPartId.ContainsKey(id)) throw new ArgumentException("An imported part already belongs to a group.", nameof(partIds));
            parts.Add(id);
        }
        // An empty list creates no group and uses no number, so ids stay consecutive: the third
        // stored group is eva-import-3.
        if (parts.Count == 0) return;
        var group = new Group($"eva-import-{(_groups.Count + 1).ToString(CultureInfo.InvariantCulture)}", parts.ToFrozenSet(StringComparer.Ordinal))
        {
            DecalIds = decalIds?.ToFrozenSet(StringComparer.Ordinal) ?? FrozenSet<string>.Empty,
        };
        _groups.Add(group);
        foreach (var id in group.PartIds) _byPartId.Add(id, group);
    }

    public bool Contains(string partId) => _byPartId.ContainsKey(partId);

    public bool TryGroup(string partId, out Group group) => _byPartId.TryGetValue(partId, out group!);

    public void ExpandSelection(GridBlueprint blueprint, HashSet<string> ids)
    {
        if (ids.Count == 0 || _groups.Count == 0) return;
        var groups = new HashSet<string>(StringComparer.Ordinal);
        foreach (var id in ids)
            if (_byPartId.TryGetValue(id, out var group)) groups.Add(group.Id);
        if (groups.Count == 0) return;
        // Only members that exist in this blueprint are added, and ids is changed in place.
        foreach (var part in blueprint.Parts)
            if (_byPartId.TryGetValue(part.InstanceId, out var group) && groups.Contains(group.Id)) ids.Add(part.InstanceId);
    }

    public bool AllowsEdit(GridBlueprint before, GridBlueprint after)
    {
        if (_groups.Count == 0 || ReferenceEquals(before, after)) return true;
        var touched = new HashSet<Group>();
        foreach (var part in before.Parts)
            if (_byPartId.TryGetValue(part.InstanceId, out var group)) touched.Add(group);
        foreach (var part in after.Parts)
            if (_byPartId.TryGetValue(part.InstanceId, out var group)) touched.Add(group);
        foreach (var group in touched)
        {
            // present counts members found in before, and exact counts those found in after; each
            // must be zero or the full group size, so a partly deleted or partly added group is
            // rejected.
            var present = 0;
            var exact = 0;
            GridPart? reference = null;
            foreach (var id in group.PartIds)
            {
                var old = before.ByInstanceId(id);
                if (old != null)
                {
                    present++;
                    reference ??= old;
                }
                if (after.ByInstanceId(id) != null) exact++;
            }
            if ((present != 0 && present != group.PartIds.Count) || (exact != 0 && exact != group.PartIds.Count)) return false;
            // A group absent on either side was added or removed whole and needs no pose check.
            if (present == 0 || exact == 0) continue;

            var rootAfter = after.ByInstanceId(reference!.InstanceId)!;
            var frameBefore = before;
            // If the reference part's mirroring changed, the group is flipped in before so that
            // both sides compare in the same handedness.
            if (reference.Mirrored != rootAfter.Mirrored)
            {
                frameBefore = PartFrameOps.Flip(before, group.PartIds, false, 0L);
                reference = frameBefore.ByInstanceId(reference.InstanceId)!;
            }
            if (!TryPose(frameBefore, reference, out var childBefore, out var angleBefore)
                || !TryPose(after, rootAfter, out var childAfter, out var angleAfter)) return false;

            // One rotation and one translation come from the reference part: old and new angles of
            // 0.1 and 1.7 rad give a delta of 1.6 rad, converted to degrees for FramePose.Of, and
            // placement is set so the predicted pose carries the old reference centre onto the new
            // one.
            var angleDelta = Angles.WrapPi(angleAfter - angleBefore);
            var rotation = FramePose.Of(angleDelta * 180.0 / Math.PI, 0.0, 0.0);
            var placement = childAfter - rotation.Apply(childBefore);
            var predicted = FramePose.Of(angleDelta * 180.0 / Math.PI, placement.X, placement.Y);
            foreach (var id in group.PartIds)
            {
                var old = frameBefore.ByInstanceId(id)!;
                var moved = after.ByInstanceId(id)!;
                // A part passes if it is unchanged, template-equivalent, or equivalent once its
                // old rotation and free angle are copied in, so turning a part is allowed. Its
                // centre must then land within 2e-6 of the prediction, and its angle within 1e-9
                // rad.
                var tanksEquivalent = PartTemplateComparer.Same(old, moved);
                var rewrittenDescendant = PartTemplateComparer.Same(old, new GridPart(moved) { Rotation = old.Rotation, FreeAngleDeg = old.FreeAngleDeg });
                if (!(ReferenceEquals(old, moved) || tanksEquivalent || rewrittenDescendant) || old.CompoundRootId != moved.CompoundRootId
                    || old.LockedTankTaper != moved.LockedTankTaper || !old.Decals.SequenceEqual(moved.Decals)
                    || !TryPose(frameBefore, old, out var centreBefore, out var angleBefore2)
                    || !TryPose(after, moved, out var centreAfter, out var angleAfter2)
                    || (predicted.Apply(centreBefore) - centreAfter).LengthSquared > 4e-12
                    || Math.Abs(Angles.WrapPi(angleAfter2 - angleBefore2 - angleDelta)) > 1e-9) return false;
            }
            // Spares held by group members, and dock bonds touching them, must match in both
            // content and order.
            if ((before.Spares.Count != 0 || after.Spares.Count != 0)
                && !before.Spares.Where(s => group.PartIds.Contains(s.HolderPartId)).SequenceEqual(after.Spares.Where(s => group.PartIds.Contains(s.HolderPartId)))) return false;
            if ((before.DockBonds.Count != 0 || after.DockBonds.Count != 0)
                && !before.DockBonds.Where(b => group.PartIds.Contains(b.A) || group.PartIds.Contains(b.B))
                    .SequenceEqual(after.DockBonds.Where(b => group.PartIds.Contains(b.A) || group.PartIds.Contains(b.B)))) return false;
        }
        return true;
    }

    private static bool TryPose(GridBlueprint blueprint, GridPart part, out Vec2D centre, out double angle)
    {
        centre = default;
        angle = 0.0;
        if (PartCatalog.Resolve(part) is not { } def) return false;
        var pose = blueprint.PoseOf(part);
        var (cx, cy) = PartPlacement.CentreMetres(def, part);
        centre = pose.Apply(new Vec2D(cx, cy));
        // Rotation & 3 gives 0 to 3 quarter turns, added to the blueprint pose and to the free
        // angle in radians; a non-finite result fails.
        angle = pose.AngleRad + (part.Rotation & 3) * Math.PI / 2.0 + part.FreeAngleDeg * Math.PI / 180.0;
        return double.IsFinite(centre.X) && double.IsFinite(centre.Y) && double.IsFinite(angle);
    }

    public sealed record Group(string Id, IReadOnlySet<string> PartIds)
    {
        public IReadOnlySet<string> DecalIds { get; init; } = FrozenSet<string>.Empty;
    }
}
