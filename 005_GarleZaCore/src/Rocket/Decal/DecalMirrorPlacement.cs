namespace GarleZa.Core.Rocket.Decal;

/// <summary>Places a mirrored decal copy without blending two identical appearances.</summary>
public static class DecalMirrorPlacement
{
    private const double Epsilon = 1e-9;

    /// <summary>Returns false, handing back the source unchanged, when the source straddles its own mirror axis; otherwise the mirrored twin.</summary>
    public static bool TryCreateTwin(Decal decal, double axisX, string twinInstanceId, out Decal twin)
    {
        var left = decal.GridX + decal.SubX;
        var right = left + decal.GridEffW;
        // Only a decal reaching more than 1e-9 past the axis on both sides straddles it; one whose
        // edge touches the axis still gets a twin.
        if (left < axisX - Epsilon && right > axisX + Epsilon)
        {
            twin = decal;
            return false;
        }
        twin = DecalMirror.MirrorAcrossVerticalAxis(decal, axisX, twinInstanceId);
        return true;
    }
}
