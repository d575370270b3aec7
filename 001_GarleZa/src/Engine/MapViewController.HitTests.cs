using System;
using System.Collections.Generic;
using Godot;
using GarleZa.Core.Galaxy;
using GarleZa.Core.Bodies;
using GarleZa.Core.Bodies.Structures;
using GarleZa.Core.Maths;
using GarleZa.Core.Sim;
using StarSystemDef = GarleZa.Core.Galaxy.StarSystemDef;
using GarleZa.UI;
using GarleZa.UI.Hud;

namespace GarleZa.Engine;

// Tap/hover hit-testing for the map surface: the click dispatcher and body-disc picking.
internal sealed partial class MapViewController
{
    // ---- input ------------------------------------------------------------

    // Dispatch a map click: bodies, vessels, nav markers, trajectories, Lagrange points and warp
    // actions. Craft icons take precedence over bodies unless the icon sits right on a small body's
    // disc, and a body is picked by hit-testing every body's disc and keeping the nearest one.
    private void HandleMapClick(Vector2 screenPos, bool targetVessel)
    {
        // The embedded preview never picks anything and never opens menus.
        if (EmbeddedPreview) return; // the embedded preview: no body/vessel picking or menus
        if (World == null) return;
        // While a menu is open, a tap only closes it and clears the selected vessel's orbit line.
        // Nothing under the tap is picked.
        if (GodotObject.IsInstanceValid(_openMenu)) { _openMenu.QueueFree(); _openMenu = null; ClearSelectedVesselOrbitLine(); return; }
        _openMenu = null;
        CloseTapCard();

        // The manoeuvre node counts only while it is visibly drawn (alpha above 0.02) and the tap
        // lands within 8 map pixels of it.
        if (_maneuverNodeAlpha > 0.02f && screenPos.DistanceTo(_maneuverNodeScreen) <= MapPx(8f))
        {
            OpenManeuverNodeMenu(screenPos);
            return;
        }

        // A star-system nucleus takes the tap first; the nearest hit region wins.
        PointHitRegion<StarSystemDef>? nucleus = null;
        // Squared distances are compared, so the nearest hit region keeps the tap. On an exact tie
        // the earlier region wins.
        double bestNuc = double.PositiveInfinity;
        foreach (PointHitRegion<StarSystemDef> region in _nucleusHitRegions)
            if (region.HitTest(screenPos) && region.DistanceSquared(screenPos) < bestNuc)
            { bestNuc = region.DistanceSquared(screenPos); nucleus = region; }
        if (nucleus != null) { OpenNucleusActionMenu(nucleus.Value.Target, screenPos); return; }

        // Then a galaxy, nearest hit region first.
        PointHitRegion<GalaxyDef>? galaxy = null;
        double bestGal = double.PositiveInfinity;
        foreach (PointHitRegion<GalaxyDef> region in _galaxyHitRegions)
            if (region.HitTest(screenPos) && region.DistanceSquared(screenPos) < bestGal)
            { bestGal = region.DistanceSquared(screenPos); galaxy = region; }
        if (galaxy != null) { OpenGalaxyActionMenu(galaxy.Value.Target, screenPos); return; }

        if (TryOpenNebulaLabelMenu(screenPos))
            return;

        // Cosmic structures come next.
        PointHitRegion<CosmicStructureDef>? structure = null;
        double bestStructure = double.PositiveInfinity;
        foreach (PointHitRegion<CosmicStructureDef> region in _structureHitRegions)
            if (region.HitTest(screenPos) && region.DistanceSquared(screenPos) < bestStructure)
            { bestStructure = region.DistanceSquared(screenPos); structure = region; }
        if (structure != null) { OpenStructureActionMenu(structure.Value.Target, screenPos); return; }

        // Another system's bodies and vessels: a remote vessel icon wins over the remote body,
        // unless it sits on a small body's disc.
        PointHitRegion<RemoteBodyTarget>? remoteBody = null;
        double bestRemote = double.PositiveInfinity;
        foreach (PointHitRegion<RemoteBodyTarget> region in _remoteBodyHitRegions)
            if (region.HitTest(screenPos) && region.DistanceSquared(screenPos) < bestRemote)
            { bestRemote = region.DistanceSquared(screenPos); remoteBody = region; }
        string remoteVessel = NearestRemoteVesselTap(screenPos, remoteBody);
        // A remote vessel icon is tried before the remote body it may sit on.
        // NearestRemoteVesselTap has already skipped icons lying on a small hit body.
        if (remoteVessel != null) { HandleVesselTap(remoteVessel, screenPos, targetVessel); return; }
        if (remoteBody != null)
        {
            RemoteBodyTarget target = remoteBody.Value.Target;
            if (!JustClosedTapCardFor("body:" + target.Star.Id + "/" + target.Body.Id))
                OpenRemoteBodyActionMenu(target.Star, target.Body, screenPos);
            return;
        }

        double camMetresPerPixel = GalacticMapScale.LightYearsPerPixel(_metresPerPixel);

        // A star on screen takes the tap over vessels and bodies - selecting it opens its star menu.
        PointHitRegion<StarHitTarget>? starHit = null;
        double bestDistSq = double.PositiveInfinity;
        // Stars are only hit-tested while the galaxy is shown and the scale is at least 2e-05 per
        // pixel.
        if (GalaxyShown && camMetresPerPixel >= 2e-05)
        {
            // These calls run before the loop so that galaxy-field and cluster-member stars can be
            // found in _starHitRegions.
            MaterializeGalaxyFieldHits(); MaterializeClusterMemberHits();
            foreach (var region in _starHitRegions)
                if (region.HitTest(screenPos) && region.DistanceSquared(screenPos) < bestDistSq)
                { bestDistSq = region.DistanceSquared(screenPos); starHit = region; }
            if (starHit != null)
            {
                StarSystemDef star = starHit.Value.Target.Resolve();
                // If the star cannot be resolved, the tap falls through to nebulae, vessels and
                // bodies.
                if (star != null)
                {
                    if (!JustClosedTapCardFor("star:" + star.Id)) OpenStarActionMenu(star, screenPos);
                    return;
                }
            }
        }

        // Below stars: a nebula.
        if (TryOpenNebulaBodyMenu(screenPos)) return;

        // While the active engine is on, nav markers, trajectory lines and orbit warp menus are
        // never offered.
        bool canTargetVessel = !ActiveEngineIsOn();
        string? selected = null;
        double bestDist = double.MaxValue;
        foreach (var kv in _vesselHitboxes)
        {
            float d = (kv.Value - screenPos).Length();
            // The radius is strictly under 24 px. The nearest icon wins, and a tie keeps the first
            // one found.
            if (d < VesselTapRadius && d < bestDist) { bestDist = d; selected = kv.Key; }
        }

        // The nearest body whose screen-space disc the click lands on.
        var bodyTap = HitTestBody(screenPos);

        // A craft icon sitting on a small body's disc gives the tap to the body.
        if (selected != null && bodyTap != null && bodyTap.DiscRadius <= 24f
            && _vesselHitboxes.TryGetValue(selected, out Vector2 craftScreen)
            && (craftScreen - bodyTap.DiscCentre).Length() <= bodyTap.DiscRadius + MapPx(8f))
            selected = null;

        // A crew badge takes the tap by priority over the body disc, like a craft icon does
        // (first badge hit wins).
        bool onCrewBadge = false;
        // When the "players" category is hidden, crew badges are ignored. A badge overrides the
        // small-body rule above because it sets `selected` afterwards.
        if (HiddenBodyCategories?.Contains("players") != true)
            foreach ((Rect2 rect, string vesselId) in _playerHitboxes)
                if (vesselId.Length > 0 && rect.HasPoint(screenPos)) { selected = vesselId; onCrewBadge = true; break; }

        // While no engine is firing, a nav marker tap (off any crew badge) is handled ahead of
        // vessel picking and warp options.
        if (!onCrewBadge && canTargetVessel && TryFindNavMarkerTap(screenPos, out NavMarkerTap navMarkerTap)
            && NavMarkerWinsTap(in navMarkerTap, screenPos, selected, bodyTap))
        {
            OpenNavMarkerWarpMenu(screenPos, navMarkerTap);
            return;
        }

        if (selected != null) { HandleVesselTap(selected, screenPos, targetVessel); return; }

        // A tap on a degenerate trajectory line opens its warp actions.
        if (canTargetVessel && TryOpenDegenerateTrajectoryTapWarpMenu(screenPos)) return;

        if (bodyTap != null)
        {
            if (canTargetVessel && TryOpenOrbitTapWarpMenuOverBody(screenPos, bodyTap)) return;
            CelestialBody body = bodyTap.Body;
            if (!JustClosedTapCardFor("body:" + body.Id))
                KeepCardClearOfFocusedDisc(OpenBodyActionMenu(body, screenPos), body, bodyTap.DiscCentre);
            return;
        }

        if (TryOpenLagrangePoint(screenPos)) return;
        if (canTargetVessel && (TryOpenOrbitTapWarpMenu(screenPos) || TryOpenDeepSpacePathWarpMenu(screenPos))) return;

        // A tap that hits nothing clears the vessel selection.
        if (_selectedVesselId != null) { _selectedVesselId = null; RequestRedraw(); }
    }

    // The body drawn at `screenPos`, or null. Every body is hit-tested against the screen-space
    // disc it was drawn at this frame; the active vessel's primary wins outright, otherwise the
    // body with the nearest centre is chosen (the larger disc on a tie).
    private BodyHitRegion HitTestBody(Vector2 screenPos)
    {
        var hits = new List<BodyHitRegion>();
        foreach (BodyHitRegion region in _bodyHitRegions)
            if (region.HitTest(screenPos)) hits.Add(region);
        if (hits.Count == 0) return null;

        // The vessel's own primary is the body the player means.
        CelestialBody primary = World.ActiveVessel?.PrimaryBody;
        // The active vessel's primary beats any nearer body, even one whose centre lies closer to
        // the tap.
        if (primary != null)
            foreach (BodyHitRegion region in hits)
                if (region.Body == primary) return region;

        // A body whose centre lies inside an ancestor's disc gives way to that ancestor.
        var contained = new List<BodyHitRegion>();
        foreach (BodyHitRegion region in hits)
        {
            bool insideParent = false;
            foreach (BodyHitRegion other in hits)
            {
                // A body is tested only against hits that are its ancestors, never against itself.
                // This check is quadratic in the number of hits.
                if (ReferenceEquals(region, other) || !IsAncestorBody(other.Body, region.Body)) continue;
                Vector2 centreDelta = region.DiscCentre - other.DiscCentre;
                if (centreDelta.LengthSquared() <= other.DiscRadius * other.DiscRadius)
                { insideParent = true; break; }
            }
            if (!insideParent) contained.Add(region);
        }
        // If every hit gave way to an ancestor, all hits stay candidates.
        List<BodyHitRegion> candidates = contained.Count > 0 ? contained : hits;

        BodyHitRegion best = null;
        double bestNorm = double.PositiveInfinity;
        float bestRadius = -1f;
        foreach (BodyHitRegion region in candidates)
        {
            Vector2 d = screenPos - region.DiscCentre;
            float distSq = d.LengthSquared();
            // Distances within 1e-3 squared pixels count as a tie, and the larger disc wins it.
            if (distSq < bestNorm || (Math.Abs(distSq - bestNorm) < 1e-3f && region.DiscRadius > bestRadius))
            { best = region; bestNorm = distSq; bestRadius = region.DiscRadius; }
        }
        return best;
    }

    private static bool IsAncestorBody(CelestialBody ancestor, CelestialBody descendant)
    {
        // The walk starts at the parent, so a body is never its own ancestor.
        for (CelestialBody parent = descendant.Parent; parent != null; parent = parent.Parent)
            if (ReferenceEquals(parent, ancestor)) return true;
        return false;
    }
}
