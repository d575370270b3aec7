using GarleZa.Core.Maths;
using GarleZa.Core.Rocket.Assemblies;
using GarleZa.Core.Rocket.Parts;

namespace GarleZa.Core.Sim;

internal sealed partial class VesselColliderWorkspace
{
    private Polygon[]? _bayHalfSource;
    private HashSet<string>? _bayHalfParts;

    /// <summary>
    /// Poses one polygon into the body frame for the current joints, deploy fractions, piston
    /// travel and bay state, and says whether it is active. A deploy piece flies only once its
    /// part has started deploying, while the static polygons stowed with it stand in at rest; an
    /// open one-side bay swaps its hull for the door-side halves.
    /// </summary>
    private bool Pose(Vessel vessel, VesselPoseWorkspace pose, Polygon polygon)
    {
        var state = vessel.State;
        bool bayOpen = state.CargoBayFraction.Count > 0
            && state.CargoBayFraction.TryGetValue(polygon.PartId, out double bay) && bay > 0;
        bool active = polygon.WhenBayOpen ? bayOpen : !(bayOpen && HasBayHalves(polygon.PartId));
        if (polygon.Deploy is { } deploy)
            active &= deploy.Fraction > 0 && polygon.PieceIndex < deploy.Pieces.Length;
        if (polygon.StowedOf is { } stowed)
            active &= stowed.Fraction <= 0;
        polygon.Active = active;
        if (!active) return false;

        SegmentTransform transform = pose.TransformFor(polygon.PartId);
        double extension = polygon.IsPiston ? PistonGeometry.Extension(vessel, polygon.PartId) : 0;
        double radiusSquared = 0, bottom = double.NegativeInfinity;
        Vec2D sum = Vec2D.Zero;
        for (int i = 0; i < polygon.Source.Count; i++)
        {
            Vec2D local = polygon.Source[i];
            if (polygon.Deploy is { } part)
            {
                // Authored piece points ride the resolved piece, then the part's axis basis.
                Vec2D mapped = DeployableGeometry.MapAuthoredPoint(
                    polygon.PieceRect, in part.Pieces[polygon.PieceIndex], local);
                local = part.Centre + part.AxisX * mapped.X + part.AxisY * mapped.Y;
            }
            else if (polygon.IsPiston)
                local = polygon.Piston.Stretch(local, extension);
            Vec2D body = transform.Apply(local);
            polygon.Body[i] = body;
            sum += body;
            radiusSquared = Math.Max(radiusSquared, body.LengthSquared);
            bottom = Math.Max(bottom, body.Y);
        }
        // Deploy pieces carry no rest centre, so theirs is the vertex mean.
        polygon.Centre = polygon.Deploy != null
            ? sum / polygon.Source.Count
            : transform.Apply(polygon.IsPiston ? polygon.Piston.Stretch(polygon.RestCentre, extension) : polygon.RestCentre);
        polygon.RadiusSquared = radiusSquared;
        polygon.BottomY = bottom;
        polygon.LastTransform = transform;
        polygon.LastFraction = polygon.Deploy?.Fraction ?? double.NaN;
        polygon.LastExtension = extension;
        polygon.HasBody = true;
        polygon.BodyStamp = ++_bodyStamp;
        return true;
    }

    /// <summary>Whether the part has door-side halves that replace its hull while its bay is open.</summary>
    private bool HasBayHalves(string partId)
    {
        if (!ReferenceEquals(_bayHalfSource, _polygons))
        {
            _bayHalfSource = _polygons;
            _bayHalfParts = new HashSet<string>(StringComparer.Ordinal);
            foreach (var polygon in _polygons)
                if (polygon.WhenBayOpen) _bayHalfParts.Add(polygon.PartId);
        }
        return _bayHalfParts!.Contains(partId);
    }
}
