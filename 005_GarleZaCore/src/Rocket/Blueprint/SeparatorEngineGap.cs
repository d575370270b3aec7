using GarleZa.Core.Rocket.Parts;

namespace GarleZa.Core.Rocket.Blueprint;

/// <summary>
/// The gap a separator leaves for the engines it stages: how far its interstage reaches (its size against the
/// authored part) and the stretch of its face the engine bay spans.
/// </summary>
public static class SeparatorEngineGap
{
    /// <summary>The separator's width against its authored width (1 at the catalog size, 1 when unresolved).</summary>
    public static double Scale(GridPart separator) =>
        PartCatalog.Resolve(separator) is { } def ? PartOrientation.ScaleFactors(def, separator).X : 1;

    /// <summary>The separator's face <paramref name="worldDir"/> across its run (<paramref name="lo"/>..<paramref name="hi"/>
    /// for its grid span), narrowed to where its outline actually lies on that face.</summary>
    public static (double Lo, double Hi) FaceCrossSpan(in BlueprintContactGraph.PartInfo separator, int worldDir, double lo, double hi)
    {
        if (separator.Outline is not { } outline) return (lo, hi);
        var part = separator.Part;
        var (s, e) = PartFootprint.FaceEdge(outline, PartOrientation.LocalDirOfWorldFace(part.Rotation, part.Mirrored, worldDir));
        bool alongX = worldDir is PartOrientation.Up or PartOrientation.Down;
        double a = alongX ? s.X : s.Y, b = alongX ? e.X : e.Y;
        double narrowLo = Math.Max(lo, Math.Min(a, b)), narrowHi = Math.Min(hi, Math.Max(a, b));
        return narrowHi > narrowLo ? (narrowLo, narrowHi) : (lo, hi);
    }

    /// <summary>Whether the engine fires back at a separator face pointing <paramref name="direction"/>: its exhaust
    /// runs opposite to that face, so it sits in the separator's bay.</summary>
    public static bool IsBayEngine(GridPart engine, PartDef def, int direction) =>
        def.Engine is not null
        && PartOrientation.WorldDirOfLocalFace(engine.Rotation, engine.Mirrored, def.ThrustWorksAtTopFace ? 0 : 2) == ((direction + 2) & 3);
}
