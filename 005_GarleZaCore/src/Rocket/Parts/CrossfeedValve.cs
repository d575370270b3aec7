using GarleZa.Core.Rocket.Blueprint;

namespace GarleZa.Core.Rocket.Parts;

/// <summary>The one crossfeed-valve rule the editor and the simulator share so the coupling graph can never diverge.</summary>
public static class CrossfeedValve
{
    /// <summary>true: a valve-capable definition (separator, docking port, or structural joint).</summary>
    public static bool Supports(PartDef? def) =>
        def is not null && (def.ActsAsSeparator || def.Docking is not null
        || IsJoint(def));

    /// <summary>true: a structural joint part.</summary>
    public static bool IsJoint(PartDef def) =>
        def.JointKind is JointKind.Revolute or JointKind.Prismatic;

    /// <summary>true: a valve-capable part that is not a joint.</summary>
    public static bool StagesAsValve(PartDef def) => Supports(def) && !IsJoint(def);

    /// <summary>true: the part is valve-capable and its crossfeed is open.</summary>
    public static bool IsOpen(GridPart part, PartDef? def) => part.CrossfeedOpen && Supports(def);

    /// <summary>true: an open valve whose overlap weld is grouped.</summary>
    public static bool CarriesThroughOverlap(GridPart part, PartDef? def)
        => IsOpen(part, def) && part.OverlapWeld == OverlapWeldMode.ByGroup;

    /// <summary>Whether fuel crosses the given face of this part.</summary>
    public static bool CarriesAt(GridPart part, PartDef? def, FaceKind face)
    {
        // A part that cannot act as a valve follows the plain face rule, whatever its crossfeed
        // flag says.
        if (!Supports(def)) return FacePairing.CarriesFuel(face);
        // A closed valve blocks every face, including faces that ordinarily carry fuel.
        if (!part.CrossfeedOpen) return false;
        if (FacePairing.CarriesFuel(face) || face is FaceKind.MountReceiver or FaceKind.Mount)
            return true;
        // Docking ports also pass fuel through their docking face.
        if (def!.Docking is not null && face is FaceKind.Dock) return true;
        // Joints additionally pass fuel through their structural face. Any other face stays
        // closed.
        return IsJoint(def) && face == FaceKind.Structural;
    }
}
