/*
 * Finds the nearest star whose sphere overlaps a placed star's sphere, and works out how large a
 * sphere a star can have before it touches a neighbour. Both public methods take candidates from
 * the catalogue first, and return early or stop there when the galaxy is empty. Otherwise they
 * also take cluster members and procedural field stars from every star field that FieldsNear finds
 * in range. Crowding turns the closest overlap into a message, or returns null if there is none.
 * SphereRoom shrinks the wanted radius to the gap left by the tightest neighbour.
 */
using System;
using System.Collections.Generic;
using GarleZa.Core.Maths;
using static GarleZa.Loc;

namespace GarleZa.Core.Galaxy;

/// <summary>
/// Checks that add or move a star against its neighbourhood.
/// </summary>
public static class GalaxyPlacementCheck
{
    /// <summary>A neighbour breaking the star's sphere.</summary>
    public readonly record struct Limit(
        string Name,
        double DistanceLightYears,
        double SphereLightYears);

    /// <summary>Names the neighbour that overlaps the placed star.</summary>
    public static string? Crowding(StarSystemDef added, GalaxyOverlay overlay)
    {
        var position = added.PositionLightYears;
        // The placed star's own sphere, capped at one light-year.
        var own = Math.Min(StellarSoiBoundary.RadiusLightYears(added), 1);
        // Far enough to meet the catalogue's largest sphere.
        var reach = own + overlay.Catalog.LargestSoiRadiusLightYears;
        // The running nearest overlap: the distance starts at infinity, so the first overlap found
        // always wins.
        string? nearestName = null;
        var nearestDistance = double.PositiveInfinity;
        var nearestNeeded = 0.0;

        void Consider(string name, Vec2D at, double soi)
        {
            var needed = own + soi;
            var distance = (at - position).Length;
            // A neighbour counts only if its centre is inside the two spheres' combined radius and
            // nearer than the best so far. With own 0.5 and soi 0.3, needed is 0.8, so a neighbour
            // at 0.6 is kept and one at 0.9 is skipped. The nearest overlap wins, not the deepest.
            if (distance >= needed || distance >= nearestDistance)
            {
                return;
            }

            nearestName = name;
            nearestDistance = distance;
            nearestNeeded = needed;
        }

        // The catalogue is the unconditional truth.
        var listed = new List<StarSystemDef>();
        overlay.Catalog.QueryCircleInto(position, reach, listed, 4096, true);
        foreach (var other in listed)
        {
            // Skips the star's own catalogue entry, so moving an existing star does not collide
            // with itself.
            if (other.Id == added.Id)
            {
                continue;
            }

            Consider(other.Name, other.PositionLightYears, StellarSoiBoundary.RadiusLightYears(other));
        }

        // An empty galaxy has only catalogue stars, so cluster and field sources are skipped.
        if (overlay.EmptyGalaxy)
        {
            return nearestName is null ? null : Message(nearestName, nearestDistance, nearestNeeded);
        }

        // Cluster canon, scanned within the placed star's own sphere.
        if (StarClusterMembers.NearAnyCluster(position))
        {
            var canon = new List<StarClusterMembers.Member>();
            StarClusterMembers.QuerySegmentInto(position, position, own, canon, new HashSet<long>());
            foreach (var member in canon)
            {
                // A member with no named system falls back to a generic translated name.
                var memberName = StarClusterMembers.For(member.Cluster).System(member.Rank)?.Name ?? T("a star");
                Consider(memberName, member.PositionLightYears, member.SoiLightYears);
            }
        }

        // Procedural field stars within the reach.
        var fieldSamples = new List<ProceduralStarSample>();
        foreach (var field in FieldsNear(position, reach))
        {
            // One list is reused for every field and cleared before each query.
            fieldSamples.Clear();
            field.QueryCircleInto(position, reach, fieldSamples);
            foreach (var sample in fieldSamples)
            {
                // A field star takes its embedded catalogue name when its derived id is listed
                // there.
                var fieldName = GalacticCatalog.Embedded.TryById(ProceduralGalaxySampler.SystemId(sample))?.Name ?? T("a star");
                Consider(fieldName, sample.PositionLightYears, StellarSoiBoundary.RadiusLightYears(sample));
            }
        }

        return nearestName is null ? null : Message(nearestName, nearestDistance, nearestNeeded);
    }

    /// <summary>
    /// The room the placed star has, up to <paramref name="wanted"/>,
    /// without crowding a neighbour, and the neighbour that binds.
    /// </summary>
    public static double SphereRoom(
        string id,
        Vec2D position,
        double wanted,
        IReadOnlyList<StarSystemDef> listed,
        bool emptyGalaxy,
        out Limit? limit)
    {
        // Room only shrinks. Each neighbour lowers it to that neighbour's surface distance: wanted
        // 2 with a neighbour at 1.5 whose soi is 0.4 gives 1.1. Room can go negative when the
        // position lies inside a neighbour's sphere.
        var room = wanted;
        Limit? binding = null;

        void Consider(string name, Vec2D at, double soi)
        {
            var distance = (at - position).Length;
            if (distance - soi >= room)
            {
                return;
            }

            room = distance - soi;
            binding = new Limit(name, distance, soi);
        }

        // The catalogue is the unconditional truth.
        for (var i = 0; i < listed.Count; i++)
        {
            var other = listed[i];
            if (other.Id == id)
            {
                continue;
            }

            Consider(other.Name, other.PositionLightYears, StellarSoiBoundary.RadiusLightYears(other));
        }

        if (!emptyGalaxy)
        {
            // Cluster canon.
            var members = new List<StarClusterMembers.Member>();
            // Cluster members are gathered within the wanted radius, since nothing farther can
            // lower the room below it.
            StarClusterMembers.QuerySegmentInto(position, position, wanted, members, new HashSet<long>());
            foreach (var member in members)
            {
                Consider(T("a cluster star"), member.PositionLightYears, member.SoiLightYears);
            }

            // Procedural stars this near the star, with a light-year of
            // margin.
            var fieldReach = wanted + 1;
            var fieldSamples = new List<ProceduralStarSample>();
            foreach (var field in FieldsNear(position, fieldReach))
            {
                fieldSamples.Clear();
                field.QueryCircleInto(position, fieldReach, fieldSamples);
                foreach (var sample in fieldSamples)
                {
                    Consider(ProceduralGalaxySampler.DisplayName(sample), sample.PositionLightYears, StellarSoiBoundary.RadiusLightYears(sample));
                }
            }

            // The nearest procedural nucleus within the field reach is also treated as a
            // neighbour.
            var nucleus = ProceduralGalaxySampler.NearestProceduralNucleus(position, fieldReach);
            if (nucleus is not null)
            {
                Consider(nucleus.Name, nucleus.PositionLightYears, StellarSoiBoundary.RadiusLightYears(nucleus));
            }
        }

        // The limit stays null when no neighbour brought the room below wanted.
        limit = binding;
        return room;
    }

    // Every field a neighbour near the position draws from: the Milky Way
    // always, plus every catalogue galaxy and cosmic-web galaxy whose disc
    // reaches that far.
    private static List<GalaxyStarField> FieldsNear(Vec2D position, double reach)
    {
        // The Milky Way is always included, and its catalogue entry is skipped by id so it is not
        // added twice.
        var fields = new List<GalaxyStarField> { GalaxyStarField.MilkyWay };
        void Consider(GalaxyDef galaxy)
        {
            if (galaxy.Id == "milky-way")
            {
                return;
            }

            var r = galaxy.RadiusLightYears + reach;
            // Compares squared lengths to avoid a square root. A galaxy of radius 1000 with reach
            // 5 qualifies if its centre is within 1005.
            if ((galaxy.PositionLightYears - position).LengthSquared > r * r)
            {
                return;
            }

            var field = GalaxyStarField.For(galaxy);
            // The same field can come from both the catalogue and the cosmic web, so duplicates
            // are dropped.
            if (!fields.Contains(field))
            {
                fields.Add(field);
            }
        }

        foreach (var galaxy in GalaxyCatalog.All)
        {
            Consider(galaxy);
        }

        var web = new List<GalaxyDef>();
        CosmicWeb.GalaxiesNear(position, reach, web);
        foreach (var galaxy in web)
        {
            Consider(galaxy);
        }

        return fields;
    }

    /// <summary>
    /// Distances are shown to at most three decimals.
    /// </summary>
    private static string Message(string name, double distance, double needed) =>
        F("sits {0:0.###} light-years from {1}; stars need at least {2:0.###} light-years between them.", distance, name, needed);
}
