using System;
using System.Collections.Generic;

namespace GarleZa.Core.Rocket.Decal;

/// <summary>Finds a decal's mirror partner about a vertical axis, the half of Mirror both editors share. Kept apart from <see cref="DecalMirror"/> because that one is the arithmetic of one decal and this is a search over all of them.</summary>
public static class DecalMirrorTwin
{
    private const double Epsilon = 1e-6;

    /// <summary>The decal mirroring <paramref name="decal"/> across <paramref name="axisX"/>: one with the same appearance, sitting exactly where its mirror image would. Null when there is none, when the decal sits on the axis, or when it is frame-carried.</summary>
    public static Decal? Find(Decal decal, IReadOnlyList<Decal> decals, double axisX)
    {
        // Frame-carried decals are never paired.
        if (decal.FrameId is not null)
            return null;
        var left = decal.GridX + decal.SubX;
        // x is the left edge the mirror image would have.
        var x = 2 * axisX - (left + decal.GridEffW);
        // The image lands on the decal itself when it is centred on the axis: axis 10, left 8,
        // width 4 gives x = 8.
        if (Math.Abs(x - left) < Epsilon)
            return null;
        var y = decal.GridY + decal.SubY;
        // The turn a true twin would have.
        var mirrored = DecalMirror.FlipHorizontal(decal);
        // Identical decals stacked in one place pair off by rank: first against candidates turned as the mirror image, then against any other candidate.
        var rank = StackRank(decal, decals, left, y);
        // Counts candidates with the mirrored turn; after the loop it holds how many there were.
        var fallback = 0;
        for (var i = 0; i < decals.Count; i++)
        {
            var c = decals[i];
            if (!IsStackedAt(c, decal, x, y) || !SameTurn(c, mirrored))
                continue;
            if (fallback++ == rank)
                return c;
        }
        // Reached only when rank is at least that count. Rank 2 with one mirrored-turn candidate
        // picks the second candidate turned any other way.
        var fallbackRank = rank - fallback;
        for (var i = 0; i < decals.Count; i++)
        {
            var c = decals[i];
            if (!IsStackedAt(c, decal, x, y) || SameTurn(c, mirrored))
                continue;
            if (fallbackRank-- == 0)
                return c;
        }
        return null;
    }

    /// <summary>How many decals come earlier in draw order and are stacked and turned the way <paramref name="decal"/> is: its place among them, or 0 when it is the first.</summary>
    private static int StackRank(Decal decal, IReadOnlyList<Decal> decals, double left, double y)
    {
        // A decal not found in the list ranks 0.
        var rank = 0;
        for (var i = 0; i < decals.Count; i++)
        {
            var c = decals[i];
            if (c.InstanceId == decal.InstanceId)
                return rank;
            if (IsStackedAt(c, decal, left, y) && SameTurn(c, decal))
                rank++;
        }
        return 0;
    }

    /// <summary>Another unframed decal with the same appearance and size as <paramref name="decal"/>, sitting at (<paramref name="x"/>, <paramref name="y"/>).</summary>
    private static bool IsStackedAt(Decal c, Decal decal, double x, double y) =>
        c.InstanceId != decal.InstanceId && c.FrameId is null && c.AssetId == decal.AssetId &&
        string.Equals(c.CustomPngBase64, decal.CustomPngBase64, StringComparison.Ordinal) &&
        Math.Abs(c.GridEffW - decal.GridEffW) <= Epsilon && Math.Abs(c.GridEffH - decal.GridEffH) <= Epsilon &&
        Math.Abs(c.GridX + c.SubX - x) <= Epsilon && Math.Abs(c.GridY + c.SubY - y) <= Epsilon;

    /// <summary>Whether two decals are turned the same way: rotation, mirror flag and free angle.</summary>
    private static bool SameTurn(Decal a, Decal b) =>
        a.Rotation == b.Rotation && a.MirrorX == b.MirrorX && Math.Abs(a.FreeAngleDeg - b.FreeAngleDeg) < Epsilon;

    /// <summary>Mirrored copies for the selected decals that lack a twin on the other side, remapped into draw order appended after the existing decals. Frame-carried and already carried decals, and decals that straddle the axis, get no copy.</summary>
    public static List<Decal> Missing(IReadOnlyList<Decal> decals, IReadOnlySet<string> ids, double axisX, Func<string> nextInstanceId, IReadOnlyList<(string OldId, string NewId)>? carried = null)
    {
        // Each new copy is added here, so a later selected decal that pairs with an earlier copy
        // gets no second copy.
        var sorted = new List<Decal>(decals);
        var copies = new List<Decal>();
        for (var i = 0; i < decals.Count; i++)
        {
            var decal = decals[i];
            if (!ids.Contains(decal.InstanceId) || decal.FrameId is not null || IsCarried(decal.InstanceId, carried) || Find(decal, sorted, axisX) is not null)
                continue;
            // The source id is only a placeholder; a fresh id is minted on the next line, so the
            // generator is called once per copy made.
            if (!DecalMirrorPlacement.TryCreateTwin(decal, axisX, decal.InstanceId, out var moved))
                continue;
            var c = new Decal(moved) { InstanceId = nextInstanceId() };
            sorted.Add(c);
            copies.Add(c);
        }
        return DecalGroups.RemapCopies(copies, decals);
    }

    /// <summary>The same, for the decals riding parts being mirrored: each copy targets the twins of its parts, or the anchor part's twin where none of its parts has one. Ids are minted through the editor's generator.</summary>
    public static List<Decal> ForPartTwins(IReadOnlyList<Decal> decals, IReadOnlyDictionary<string, string> partTwins, double axisX, Func<string> nextInstanceId)
    {
        var copies = new List<Decal>();
        // Empty input returns an empty list without remapping.
        if (decals.Count == 0 || partTwins.Count == 0)
            return copies;
        var sorted = new List<Decal>(decals);
        for (var i = 0; i < decals.Count; i++)
        {
            var decal = decals[i];
            // Only part-attached decals are handled; top-level ones are skipped.
            if (decal.TargetPartInstanceIds is not { Count: > 0 } targets)
                continue;
            // Without an explicit anchor, the first target stands in as anchor.
            var anchorPartId = decal.AnchorPartInstanceId ?? targets[0];
            // A decal whose anchor part has no twin gets no copy, even when other target parts
            // have twins.
            if (!partTwins.TryGetValue(anchorPartId, out var twinPartId) || decal.FrameId is not null || Find(decal, sorted, axisX) is not null || !DecalMirrorPlacement.TryCreateTwin(decal, axisX, decal.InstanceId, out var moved))
                continue;
            var ids = new List<string>(targets.Count);
            for (var j = 0; j < targets.Count; j++)
                if (partTwins.TryGetValue(targets[j], out var twin))
                    ids.Add(twin);
            // Happens when the anchor is not among the targets; the copy then targets the anchor's
            // twin alone.
            if (ids.Count == 0)
                ids.Add(twinPartId);
            var copy = new Decal(moved)
            {
                InstanceId = nextInstanceId(), TargetPartInstanceIds = ids,
                AnchorPartInstanceId = decal.AnchorPartInstanceId is null ? null : twinPartId
            };
            sorted.Add(copy);
            copies.Add(copy);
        }
        return DecalGroups.RemapCopies(copies, decals);
    }

    /// <summary>The twin of each selected decal whose twin is not itself selected, each twin named once, first-selected first.</summary>
    public static List<(string Id, string Twin)> Pairs(IReadOnlyList<Decal> decals, IReadOnlySet<string> ids, double axisX)
    {
        var pairs = new List<(string Id, string Twin)>();
        // Each twin is named once; the first selected decal that finds it claims it.
        var seen = new HashSet<string>();
        for (var i = 0; i < decals.Count; i++)
        {
            var decal = decals[i];
            if (!ids.Contains(decal.InstanceId))
                continue;
            var twin = Find(decal, decals, axisX);
            // A twin that is itself selected is skipped, since the selection's own edit covers it.
            if (twin is not null && !ids.Contains(twin.InstanceId) && seen.Add(twin.InstanceId))
                pairs.Add((decal.InstanceId, twin.InstanceId));
        }
        return pairs;
    }

    /// <summary>The recorded pairs, each twin re-placed by its partner's new position. The caller must have already inserted its replacements in place of the originals.</summary>
    public static void Carry(List<Decal> decals, IReadOnlyList<(string OldId, string NewId)> pairs, double axisX)
    {
        for (var i = 0; i < pairs.Count; i++)
        {
            // Pairs whose ids are absent from the list are skipped. Pairs run in order, so a later
            // pair sees earlier moves.
            var o = IndexOf(decals, pairs[i].OldId);
            var n = IndexOf(decals, pairs[i].NewId);
            if (o >= 0 && n >= 0)
                decals[n] = Follow(decals[n], decals[o], axisX);
        }
    }

    private static int IndexOf(List<Decal> decals, string instanceId)
    {
        for (var i = 0; i < decals.Count; i++)
            if (decals[i].InstanceId == instanceId)
                return i;
        return -1;
    }

    private static bool IsCarried(string instanceId, IReadOnlyList<(string OldId, string NewId)>? carried)
    {
        if (carried is null)
            return false;
        for (var i = 0; i < carried.Count; i++)
            if (carried[i].OldId == instanceId)
                return true;
        return false;
    }
    /// <summary>Where a twin goes when the other one has been moved: the mirror image of <paramref name="moved"/>'s position, keeping the twin's own size and turn. Edits that change more go through <see cref="Reflect"/>.</summary>
    public static Decal Follow(Decal twin, Decal moved, double axisX)
    {
        var image = DecalMirror.MirrorAcrossVerticalAxis(moved, axisX, twin.InstanceId);
        // Height and turn stay the twin's own; Y is copied straight because the axis is vertical.
        return twin.With(gridX: image.GridX, subX: image.SubX, gridY: moved.GridY, subY: moved.SubY);
    }

    /// <summary>A twin after its partner has been edited: whatever one control does to one decal, done to the other once the two are mirror images.</summary>
    public static Decal Reflect(Decal twin, Decal before, Decal edited, double axisX)
    {
        var image = DecalMirror.MirrorAcrossVerticalAxis(edited, axisX, twin.InstanceId);
        // A twin that was turned exactly like its partner before the edit stays turned like it: the mirror image's flip is undone.
        if (twin.Rotation == before.Rotation && twin.MirrorX == before.MirrorX && Math.Abs(twin.FreeAngleDeg - before.FreeAngleDeg) < Epsilon)
            image = DecalMirror.FlipHorizontal(image);
        // Asset, image, frame, part links and id stay the twin's own; only shape, position and
        // turn come from the image.
        return new Decal(twin)
        {
            GridX = image.GridX, GridY = image.GridY, SubX = image.SubX, SubY = image.SubY,
            WidthCells = image.WidthCells, HeightCells = image.HeightCells,
            FreeW = image.FreeW, FreeH = image.FreeH, Rotation = image.Rotation,
            FreeAngleDeg = image.FreeAngleDeg, MirrorX = image.MirrorX,
            CornerOffsets = image.CornerOffsets
        };
    }
}
