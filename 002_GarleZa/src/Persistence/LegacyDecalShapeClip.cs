using System;
using System.Collections.Generic;
using GarleZa.Core.Rocket.Blueprint;
using GarleZa.Core.Rocket.Decal;

namespace GarleZa.Persistence;

/// <summary>
/// Moves the retired part-level decal clip setting onto its source decal.
/// A decal on any unclipped part stops clipping to part shape; a targeted decal whose
/// anchor is not unclipped is re-anchored on its first unclipped target.
/// </summary>
static class LegacyDecalShapeClip
{
    public const string PartKey = "clipDecalsToShape";

    public static Decal Upgrade(Decal decal, IReadOnlyList<GridPart> parts, HashSet<string> unclippedParts)
    {
        var targets = decal.TargetPartInstanceIds;
        // An untargeted decal stops clipping when any unclipped part carries a slice of it.
        if (targets is null)
            return HasSliceOn(decal, parts, unclippedParts) ? decal.WithClipToPartShape(false) : decal;

        string? attachment = null;
        var anchor = decal.AnchorPartInstanceId;
        // The anchor wins when it is unclipped. Otherwise the first unclipped target in list order
        // is used.
        if (anchor is not null && unclippedParts.Contains(anchor)) attachment = anchor;
        else
        {
            for (var i = 0; i < targets.Count; i++)
                if (unclippedParts.Contains(targets[i])) { attachment = targets[i]; break; }
        }
        // With no unclipped anchor or target, the decal keeps clipping unchanged.
        if (attachment is null) return decal;

        var upgraded = decal.WithClipToPartShape(false);
        // Attachment changes only when it moves off the anchor. A null anchor always moves.
        return attachment == decal.AnchorPartInstanceId ? upgraded : upgraded.WithAttachment(targets, attachment);
    }

    static bool HasSliceOn(Decal decal, IReadOnlyList<GridPart> parts, HashSet<string> unclippedParts)
    {
        for (var p = 0; p < parts.Count; p++)
        {
            var part = parts[p];
            if (!unclippedParts.Contains(part.InstanceId)) continue;
            for (var i = 0; i < part.Decals.Count; i++)
                if (part.Decals[i].SourceDecalInstanceId == decal.InstanceId) return true;
        }
        return false;
    }
}
