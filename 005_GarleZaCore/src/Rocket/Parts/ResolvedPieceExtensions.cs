/*
 * Picks where a rope or hinge anchors on a resolved piece: the tip, the origin, the midpoint of
 * whichever end edge lies farther from the origin, or the centre for any other anchor value.
 */
using System.Runtime.CompilerServices;
using GarleZa.Core.Maths;

namespace GarleZa.Core.Rocket.Parts;

/// <summary>
/// Where on a resolved piece a rope or hinge anchors.
/// </summary>
public static class ResolvedPieceExtensions
{
    public static Vec2D AnchorFor(this DeployableGeometry.ResolvedPiece piece, DeployableAttachAnchor anchor) => anchor switch
    {
        DeployableAttachAnchor.Tip => piece.Tip,
        DeployableAttachAnchor.Start => piece.Origin,
        DeployableAttachAnchor.TipX => FarXEdge(in piece),
        _ => piece.Center,
    };

    private static Vec2D FarXEdge(in DeployableGeometry.ResolvedPiece piece)
    {
        var baseEdge = new Vec2D((piece.TopLeft.X + piece.BottomLeft.X) * 0.5, (piece.TopLeft.Y + piece.BottomLeft.Y) * 0.5);
        var tipEdge = new Vec2D((piece.TopRight.X + piece.BottomRight.X) * 0.5, (piece.TopRight.Y + piece.BottomRight.Y) * 0.5);
        // Squared lengths are enough for the comparison; on a tie the right-hand edge wins.
        return (tipEdge - piece.Origin).LengthSquared >= (baseEdge - piece.Origin).LengthSquared ? tipEdge : baseEdge;
    }
}
