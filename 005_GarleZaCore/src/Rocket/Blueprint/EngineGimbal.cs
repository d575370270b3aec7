using GarleZa.Core.Maths;
using GarleZa.Core.Rocket.Parts;

namespace GarleZa.Core.Rocket.Blueprint;

/// <summary>
/// An engine's gimbal as placed: whether it swings (the part's switch, else the engine's default), how far, and
/// the centre its swing is trimmed to. Angles in radians.
/// </summary>
public static class EngineGimbal
{
    /// <summary>An engine that can swing at all offers the on/off switch and the centre trim.</summary>
    public static bool SupportsToggle(PartDef def) => def.Engine is not null && def.MaxGimbalAngleRad > 0;

    /// <summary>Whether the placed engine swings: its own switch where set, else the engine's default.</summary>
    public static bool IsEnabled(GridPart part, PartDef def) =>
        SupportsToggle(def) && (part.GimbalEnabled ?? def.Engine!.GimbalEnabledByDefault);

    /// <summary>How far the engine swings either side of its centre; 0 when it does not.</summary>
    public static double RangeRad(GridPart part, PartDef def) => IsEnabled(part, def) ? def.MaxGimbalAngleRad : 0;

    /// <summary>How far the centre may be trimmed either side of straight: the engine's gimbal angle.</summary>
    public static double CentreLimitRad(PartDef def) => SupportsToggle(def) ? def.MaxGimbalAngleRad : 0;

    /// <summary><paramref name="radians"/> held within the centre trim limit.</summary>
    public static double ClampCentre(double radians, PartDef def)
    {
        double limit = CentreLimitRad(def);
        return double.IsFinite(radians) ? Math.Clamp(radians, -limit, limit) : 0;
    }

    /// <summary>The centre the placed engine is built with.</summary>
    public static double CentreRad(GridPart part, PartDef def) => ClampCentre(part.GimbalCentreRad, def);

    /// <summary>The centre in flight: the live trim in <paramref name="centres"/> (by instance id) where there is one,
    /// else the built one.</summary>
    public static double CentreFor(IReadOnlyDictionary<string, double> centres, GridPart part, PartDef def) =>
        centres.TryGetValue(part.InstanceId, out double centre) ? ClampCentre(centre, def) : CentreRad(part, def);

    /// <summary>The whole deflection: the centre plus the steering swing, held within the range.</summary>
    public static double TotalFor(double gimbalAngle, double rangeRad, double centre) =>
        centre + Math.Clamp(gimbalAngle, -rangeRad, rangeRad);

    /// <summary><paramref name="direction"/> turned by the deflection.</summary>
    public static Vec2D Rotate(Vec2D direction, double angle) => angle == 0 ? direction : direction.Rotated(angle);
}
