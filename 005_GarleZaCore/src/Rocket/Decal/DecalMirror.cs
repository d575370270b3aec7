using System;

namespace GarleZa.Core.Rocket.Decal;

/// <summary>The pure arithmetic of mirroring a decal across a vertical axis, for making a decal's pair with the decal on the other side. Top-level rocket decals and part-attached ones mirror by the same rules. The editors compose these into commands and part swaps.</summary>
public static class DecalMirror
{
    /// <summary>The mirror of <paramref name="d"/> across a vertical axis. Placement is the caller's problem.</summary>
    public static Decal FlipHorizontal(Decal d) =>
        // The flip keeps the same cells; only its left/right identity changes.
        new Decal(d)
        {
            Rotation = (4 - d.Rotation) % 4, FreeAngleDeg = -d.FreeAngleDeg,
            MirrorX = !d.MirrorX
        };

    /// <summary>The same symbol flipped top/bottom.</summary>
    public static Decal FlipVertical(Decal d) =>
        new Decal(d)
        {
            Rotation = ((2 - d.Rotation) % 4 + 4) % 4, FreeAngleDeg = -d.FreeAngleDeg,
            MirrorX = !d.MirrorX
        };

    /// <summary>The true-cell mirror of <paramref name="d"/> across the vertical line <paramref name="axisX"/>. Its left edge is the mirrored image of its right edge.</summary>
    public static Decal MirrorAcrossVerticalAxis(Decal d, double axisX, string newInstanceId)
    {
        // Right edge in cells, including the sub-cell offset.
        var right = d.GridX + d.SubX + d.GridEffW;
        // The reflected right edge becomes the new left edge: axis 10, left 3, width 2 gives right
        // 5 and new left 15.
        var x = 2.0 * axisX - right;
        // The 1e-9 nudge makes values like 4.9999999999 floor to 5, not 4.
        var gx = (long)Math.Floor(x + 1e-9);
        var sx = x - gx;
        // A sub offset within 1e-9 of either cell boundary snaps to a whole cell with SubX 0.
        if (sx < 1e-9 || sx > 1 - 1e-9)
        {
            gx = (long)Math.Round(x);
            sx = 0;
        }
        // Part links are cleared; callers that place the copy on parts set them again.
        return new Decal(FlipHorizontal(d)) { InstanceId = newInstanceId, GridX = gx, SubX = sx, TargetPartInstanceIds = null, AnchorPartInstanceId = null };
    }
}
