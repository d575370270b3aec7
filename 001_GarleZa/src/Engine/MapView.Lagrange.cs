/*
 * Draws Lagrange points and Lagrange routes on the map and explains a picked point in a modal.
 * Each frame, ComputeLagrangeNavigationKeepouts rebuilds _lagrangeNavMarkers, the on-screen
 * keepouts and _lagrangeSpherePass. DrawRouteMarkers then reads them, so the compute step must run
 * first in the frame. Route points are stored relative to a frame body, and LagrangeRouteRel turns
 * them into positions relative to the active vessel's primary before they are projected. Marker
 * and path opacity multiplies zoom fades with sphere-of-influence fades, and anything at or below
 * 0.01 is skipped.
 */
using Godot;
using GarleZa.Core.Bodies;
using GarleZa.Core.Galaxy;
using GarleZa.Core.Maths;
using GarleZa.Core.Orbit;
using GarleZa.Core.Sim;
using GarleZa.UI;
using System;
using System.Collections.Generic;
using Colors = GarleZa.UI.AppTheme;

namespace GarleZa.Engine;

internal sealed partial class MapViewController
{
	/// <summary>
	/// Opens one info modal for a picked Lagrange point, titled in upper case like "L4: PRIMARY /
	/// SECONDARY", with a placement paragraph, a stability paragraph and a paragraph on motion.
	/// </summary>
	private void ShowLagrangeInfo(LagrangeHit hit)
	{
		// Checking IsInstanceValid first avoids calling Close on a modal node that has already
		// been freed.
		if (_lagrangeInfo != null && GodotObject.IsInstanceValid(_lagrangeInfo))
			_lagrangeInfo.Close();

		// The modal goes under the host's parent, or under the host itself when it has no parent.
		var modal = UiModal.Open(_host.GetParent() ?? _host,
			$"L{hit.Number}: {Loc.T(hit.Primary.DisplayName)} / {Loc.T(hit.Secondary.DisplayName)}".ToUpperInvariant(), 440f);

		// Each paragraph wraps by word so the long texts fit the 440 px modal width.
		void Paragraph(string text)
		{
			var label = UiKit.BodyLabel(text, 12, Colors.TextSecondary);
			label.AutowrapMode = TextServer.AutowrapMode.WordSmart;
			modal.Content.AddChild(label);
		}

		string primary = Loc.T(hit.Primary.DisplayName);
		string secondary = Loc.T(hit.Secondary.DisplayName);
		string intro = Loc.F(
			"A Lagrange point is a spot where the pulls of {0} and {1} and a craft's circling motion balance out, so a craft there keeps the same place relative to both.",
			primary, secondary);
		// L1 to L3 lie on the line through the two bodies and L4 and L5 on the secondary's orbit.
		// Any number other than 1 to 4 gets the L5 text.
		string placed = hit.Number switch
		{
			1 => Loc.F("L1 sits between {0} and {1}.", primary, secondary),
			2 => Loc.F("L2 sits just beyond {1}, on the far side from {0}.", primary, secondary),
			3 => Loc.F("L3 sits on the far side of {0}, opposite {1}.", primary, secondary),
			4 => Loc.F("L4 sits on {0}'s orbit, 60 degrees ahead of it.", secondary),
			_ => Loc.F("L5 sits on {0}'s orbit, 60 degrees behind it.", secondary),
		};
		Paragraph(intro + " " + placed);
		// Numbers 1 to 3 always get the saddle text, whatever hit.Stable says. For L4 and L5,
		// hit.Stable picks between the hilltop text and the too-close-in-mass text.
		Paragraph(hit.Number <= 3
			? Loc.T("Unstable. Picture the two bodies' gravity, plus the way everything here circles with them, as a landscape that turns with the pair. This point sits on a saddle, like a mountain pass: along the line between the two bodies the ground drops away on both sides. A craft parked here slowly slides off, faster and faster, so it needs a small burn now and then to stay.")
			: hit.Stable
				? Loc.T("Stable. In that same turning landscape this point is a hilltop, so you might expect a craft to roll off. It does not, because everything here is circling with the pair: as the craft starts to slide, its own motion swings it sideways (the Coriolis effect) and it loops around the point instead of leaving, like a marble circling inside a spinning bowl. Other moons and planets can still nudge it away over time.")
				: Loc.T("Unstable here. Points like this one usually hold a craft, but these two bodies are too close in mass, so the sideways swing is too weak to keep it near the point."));
		Paragraph(Loc.T("The point moves with the two bodies. To stay at it a craft must move exactly as fast as the point does. Its position is worked out from the two bodies as they are right now."));
		// Kept so the next call can close this modal first.
		_lagrangeInfo = modal;
	}

	/// <summary>
	/// True only in the N-body model, when not presenting, when there is a destination, and when a
	/// non-approaching Lagrange route has a coast path of at least two points. Its burn must be
	/// absent or a departure, and the next move must be correct approach, encounter or match
	/// velocity.
	/// </summary>
	private bool LagrangeCoastReplacesOrbit()
		=> World.GravityModel == GravityModel.NBody && !Presenting
		   && RouteDestination() is { } destination
		   && World.Navigation.LagrangeNavigation is { Route: { } route } navigation
		   && !navigation.Approaching && route.CoastPath.Length >= 2
		   && (route.Burn is null || route.Burn.Kind == LagrangeBurnKind.Departure)
		   && World.ManeuverPlan?.NextMove is ManeuverPhase.CorrectApproach
											or ManeuverPhase.Encounter
											or ManeuverPhase.MatchVelocity;

	/// <summary>A route point given relative to the body <paramref name="frameId"/>,
	/// re-expressed relative to the active vessel's primary at <paramref name="time"/>.
	/// A frame that is not found leaves the point as it is.</summary>
	private Vec2D LagrangeRouteRel(string frameId, Vec2D relative, double time)
	{
		// An unknown frame id leaves the point unchanged rather than failing.
		var frame = World.SolarSystem.TryById(frameId);
		if (frame == null) return relative;
		var solarPos = World.ActiveVessel.PrimaryBody.PositionAtTime(time, World.BodyMotion);
		// Example: a point at (1000, 0) m from a frame body sitting at (5e8, 0), with the primary
		// at (1e8, 0), becomes (4.00001e8, 0).
		return relative + frame.PositionAtTime(time, World.BodyMotion) - solarPos;
	}

	/// <summary>The fade of a leg drawn in the frame of <paramref name="frameId"/>,
	/// following that body's sphere of influence as seen from the vessel's primary;
	/// fully shown when the frame is not found.</summary>
	private float LagrangeFrameAlpha(string frameId, double time, double pxPerM, Func<Vec2D, Vector2> toScreen)
	{
		// With no frame body there is no sphere to fade against, so the leg stays fully shown.
		var frame = World.SolarSystem.TryById(frameId);
		return frame == null
			? 1f
			: AncestorLegSoiFade(frame, World.ActiveVessel.PrimaryBody, time, pxPerM, toScreen);
	}

	/// <summary>
	/// Null without an active vessel, so callers treat that case as having no route.
	/// </summary>
	private NavDestination? RouteDestination()
		=> World.HasActiveVessel
			? NavDestination.For(World, World.Navigation, World.ActiveVessel)
			: null;

	/// <summary>
	/// Rebuilds the per-frame Lagrange route markers, their keepout rectangles and the sphere pass.
	/// Both are cleared first, so an early return leaves nothing stale to draw.
	/// </summary>
	private void ComputeLagrangeNavigationKeepouts(
		double time, double pxPerM, Func<Vec2D, Vector2> toScreen)
	{
		_lagrangeNavMarkers.Clear();
		_lagrangeSpherePass = null;
		if (World.GravityModel != GravityModel.NBody || Presenting
			|| RouteDestination() is not { } destination)
		{
			return;
		}
		var phase = World.ManeuverPlan?.NextMove;
		// While the plan is still stabilizing or entering orbit, only the preparation burn is
		// marked and the route itself is not.
		if (phase is ManeuverPhase.StabilizeOrbit or ManeuverPhase.EnterOrbit)
		{
			AddPreparationMarker(phase.Value, time, pxPerM, toScreen);
			return;
		}
		// Route marks need a non-approaching navigation with a route and one of the four
		// transfer-to-arrival phases.
		if (World.Navigation.LagrangeNavigation is not
				{ Approaching: false, Route: { } route } navigation
			|| phase is not (ManeuverPhase.TransferBurn or ManeuverPhase.CorrectApproach
						 or ManeuverPhase.Encounter or ManeuverPhase.MatchVelocity))
		{
			return;
		}
		if (destination.IsBody)
			ComputeLagrangeSpherePass(route, destination.BodyId!, time, pxPerM, toScreen);

		var tint = NavBurnColor;
		var vessel = World.ActiveVessel;
		var vesselOrbit = OrbitSolver.FromStateVector(
			vessel.State.Position, vessel.State.Velocity, World.EffectiveMu(vessel.PrimaryBody));
		// An orbit that cannot be drawn gives no zoom fade of its own, so 1 is used.
		float vesselZoom = vesselOrbit is { IsDrawable: true }
			? VesselOrbitZoomFade(vesselOrbit, pxPerM) : 1f;
		// A Lagrange point destination fades with its body pair; otherwise the vessel orbit's fade
		// stands in. scene takes the smaller, e.g. match 0.4 and vesselZoom 0.9 give 0.4.
		float match = destination.Point is { } departurePair
			? LagrangePairZoomFade(departurePair, pxPerM) : vesselZoom;
		float scene = Math.Min(match, vesselZoom);
		var c = new MapRenderContext { time = time, pxPerM = pxPerM, toScreen = toScreen };
		var burnMark = route.Burn;
		if (burnMark != null)
		{
			string burnTitle = Loc.T(burnMark.Kind == LagrangeBurnKind.Departure
				? ManeuverGuide.BurnHereTitle : ManeuverGuide.CorrectionTitle);
			// Once the burn has started, the NaN warp time stops offering a warp to it. A
			// departure burn uses the scene fade, a correction uses its leg's fade.
			QueueNavMarker(NavMarkerSlot.TransferBurn, burnMark.FrameId, burnMark.Relative,
				burnTitle, SignedCountdown(burnMark.Time - time), tint,
				warpTime: navigation.BurnStarted ? double.NaN : burnMark.Time,
				zoomFade: burnMark.Kind == LagrangeBurnKind.Departure
					? scene
					: LagrangeLegZoomFade(route, burnMark.FrameId, match, pxPerM),
				yieldToBurn: false, c: ref c);
			// Later marks fade where they would sit on the burn mark just queued.
			c.burnMark = (_lagrangeNavMarkers[^1].Centre, _lagrangeNavMarkers[^1].Alpha);
			var arrival = route.ArrivalMark;
			Vector2 arrivalScreen = toScreen(LagrangeRouteRel(arrival.FrameId, arrival.Relative, time));
			// The closest-pass mark appears only for a Lagrange point destination after a
			// departure burn, while the pass is still ahead, and only when it lies more than 48
			// map px from the arrival mark.
			if (!destination.IsBody && burnMark.Kind == LagrangeBurnKind.Departure
				&& route.Pass is { } pass && pass.Time > time
				&& (toScreen(LagrangeRouteRel(pass.FrameId, pass.VesselRelative, time)) - arrivalScreen).Length()
					> MapPx(48f))
			{
				Vector2 passScreen = toScreen(LagrangeRouteRel(pass.FrameId, pass.VesselRelative, time));
				Vector2 pointScreen = toScreen(LagrangeRouteRel(pass.FrameId, pass.PointRelative, time));
				// The pass opacity multiplies the frame fade, the pair fade and the yield factor
				// that dims it where it would cover the burn mark.
				float passAlpha = LagrangeFrameAlpha(pass.FrameId, time, pxPerM, toScreen)
					* match * YieldToBurnAlpha(passScreen, ref c);
				// Giving the point's screen position as the secondary makes DrawRouteMarkers draw
				// this mark as a closest-pair shape.
				_lagrangeNavMarkers.Add(new LagrangeNavMarker(
					NavMarkerSlot.Closest, passScreen,
					"Closest " + FormatSeparation(pass.Distance),
					SignedCountdown(pass.Time - time), passAlpha, pass.Time,
					LagrangeRouteRel(pass.FrameId, pass.VesselRelative, time), tint, pointScreen));
				// Marks at 0.1 opacity or less reserve no keepout space.
				if (passAlpha > 0.1f)
					_navMarkerKeepouts.Add(NavMarkerKeepoutRect(passScreen));
			}
			LagrangeBurn? followUp = route.FollowUp;
			if (followUp != null)
			{
				QueueNavMarker(NavMarkerSlot.CourseCorrection,
					followUp.FrameId, followUp.Relative,
					Loc.T(ManeuverGuide.CorrectionTitle), SignedCountdown(followUp.Time - time),
					NavTargetColor, warpTime: followUp.Time,
					zoomFade: LagrangeLegZoomFade(route, followUp.FrameId, match, pxPerM),
					yieldToBurn: true, c: ref c);
			}
			// A Lagrange point destination gets its own arrival marker.
			if (!destination.IsBody)
			{
				QueueNavMarker(NavMarkerSlot.Departure, arrival.FrameId, arrival.Relative,
					Loc.T("Arrival"), SignedCountdown(route.ArrivalTime - time),
					NavTargetColor, route.ArrivalTime, zoomFade: match, yieldToBurn: true, c: ref c);
			}
			// Returning here keeps the match-velocity mark below for routes without a burn.
			return;
		}
		if (!destination.IsBody)
		{
			// Acceleration is thrust over live mass, with the mass held to at least 1 so it never
			// divides by zero. For example, 20000 N over 10000 kg gives 2 m/s². The mark's warp
			// time is the arrival time minus this lead.
			double match_lead = LagrangeNavigation.MatchLead(
				route.MatchDeltaVelocity.Length,
				World.ActiveVessel.ThrustNewtons / Math.Max(1d, VesselFuel.LiveMass(World.ActiveVessel)));
			var arrival = route.ArrivalMark;
			QueueNavMarker(NavMarkerSlot.MatchVelocity, arrival.FrameId, arrival.Relative,
				Loc.T("Match velocity"), SignedCountdown(route.ArrivalTime - time),
				tint, route.ArrivalTime - match_lead,
				zoomFade: match,
				yieldToBurn: false, c: ref c);
		}
	}

	/// <summary>The zoom fade for a pair target: it comes in as the on-screen
	/// separation of the two bodies grows from <see cref="LagrangeRouteFadeFromPx"/>
	/// to <see cref="LagrangeRouteFadeToPx"/>.</summary>
	private float LagrangePairZoomFade(LagrangeTarget target, double pxPerM)
	{
		// A missing target or body gives full opacity.
		if (target == null) return 1f;
		var primary = World.SolarSystem.TryById(target.PrimaryId);
		var secondary = World.SolarSystem.TryById(target.SecondaryId);
		if (primary == null || secondary == null) return 1f;
		// The separation is measured at World.EvalTime, not at the frame time passed to callers.
		// For example, 3e8 m at 1e-6 px per metre is 300 px.
		double separation = (secondary.PositionAtTime(World.EvalTime, World.BodyMotion)
							 - primary.PositionAtTime(World.EvalTime, World.BodyMotion)).Length;
		return Smooth(MapPx(LagrangeRouteFadeFromPx), MapPx(LagrangeRouteFadeToPx), (float)(separation * pxPerM));
	}

	/// <summary>A leg's fade: the pair's fade, or the fade of the leg's own extent
	/// in its frame on screen when that is larger.</summary>
	private float LagrangeLegZoomFade(LagrangeRoute route, string frameId, float pairFade, double pxPerM)
		=> Math.Max(pairFade, Smooth(MapPx(LagrangeRouteFadeFromPx), MapPx(LagrangeRouteFadeToPx),
			(float)(route.FrameExtent(frameId) * pxPerM)));

	/// <summary>
	/// Marks the preparation burn only when it belongs to the current phase and to the vessel's
	/// current primary, and when the vessel's orbit can be drawn.
	/// </summary>
	private void AddPreparationMarker(
		ManeuverPhase phase, double time, double pxPerM, Func<Vec2D, Vector2> toScreen)
	{
		var vessel = World.ActiveVessel;
		if (World.Navigation.LagrangeNavigation?.Preparation is not { } burn
			|| burn.Phase != phase || burn.PrimaryId != vessel.PrimaryBody.Id)
		{
			return;
		}
		var orbit = OrbitSolver.FromStateVector(
			vessel.State.Position, vessel.State.Velocity, World.EffectiveMu(vessel.PrimaryBody));
		if (orbit == null || !orbit.IsDrawable) return;

		// burn.Position goes straight to toScreen, without the frame conversion that route points
		// get.
		var screen = toScreen(burn.Position);
		// An elliptic orbit fades by its semi-major axis; any other orbit fades by its periapsis
		// radius.
		float fade = ApsisZoomFade(orbit.IsElliptic ? orbit.SemiMajorAxis : orbit.PeriapsisRadius, pxPerM);
		_lagrangeNavMarkers.Add(new LagrangeNavMarker(
			phase == ManeuverPhase.EnterOrbit
				? NavMarkerSlot.DepartureBurn
				: NavMarkerSlot.PreparationBurn,
			screen, Loc.T("Burn here"), SignedCountdown(burn.Time - time), fade,
			burn.Time, burn.Position, NavBurnColor, null));
		if (fade > 0.1f)
			_navMarkerKeepouts.Add(NavMarkerKeepoutRect(screen));
	}

	/// <summary>Where the drawn route enters the destination body's sphere of
	/// influence and its lowest point inside it, kept for the sphere pass markers.
	/// Nothing is kept once the entry lies in the past.</summary>
	private void ComputeLagrangeSpherePass(
		LagrangeRoute route, string bodyId, double time, double pxPerM, Func<Vec2D, Vector2> toScreen)
	{
		// Nothing is set when the body is unknown, the drawn path never enters its sphere, or the
		// point just before entry is already past.
		var body = World.SolarSystem.TryById(bodyId);
		if (body == null) return;
		var path = route.DrawnPath;
		int entry = LagrangeRoute.SphereEntryIndex(path, bodyId);
		if (entry < 0 || path[entry - 1].Time < time) return;
		int low = LagrangeRoute.LowestInSphere(path, bodyId, entry);
		// The altitude is the distance from the body's centre minus its radius.
		double altitude = path[low].Relative.Length - body.Radius;
		// The pass is capped at 0.85 opacity and fades with both the body's sphere and the route's
		// on-screen extent in that frame.
		float fade = 0.85f * LagrangeFrameAlpha(bodyId, time, pxPerM, toScreen)
			* Smooth(MapPx(LagrangeRouteFadeFromPx), MapPx(LagrangeRouteFadeToPx),
				(float)(route.FrameExtent(bodyId) * pxPerM));
		_lagrangeSpherePass = new LagrangeSpherePass(
			body, LagrangeRouteRel(bodyId, path[entry].Relative, time), path[entry - 1].Time,
			LagrangeRouteRel(bodyId, path[low].Relative, time), altitude, fade);
	}

	/// <summary>
	/// With a picked target, nothing is drawn unless its point can be resolved. Without one, a
	/// route destination is still needed before the route markers are drawn.
	/// </summary>
	private void DrawLagrangeNavigation(
		double time, Vec2D origin, double pxPerM, Func<Vec2D, Vector2> toScreen)
	{
		if (World.GravityModel != GravityModel.NBody || Presenting)
			return;
		if (World.Navigation.LagrangeTarget is { } target)
		{
			if (!DrawLagrangeTargetBracket(target, time, origin, pxPerM, toScreen))
				return;
		}
		else if (RouteDestination() == null)
		{
			return;
		}
		DrawRouteMarkers(time, pxPerM, toScreen);
	}

	/// <summary>
	/// Returns false when the target's point cannot be found at this time. Otherwise it registers a
	/// 24 map px clickable hit centred on the point, when it is visible, at least a quarter faded
	/// in, and no collected hit is already selected.
	/// </summary>
	private bool DrawLagrangeTargetBracket(
		LagrangeTarget target, double time, Vec2D origin, double pxPerM, Func<Vec2D, Vector2> toScreen)
	{
		if (!target.TryPoint(World.SolarSystem, World.Gravity, time, World.BodyMotion, out var point))
			return false;

		var screen = toScreen(point.State.Position - origin);
		float zoomFade = LagrangePairZoomFade(target, pxPerM);
		bool visible = !HiddenBodyCategories.Contains("lagrangePoints") && zoomFade > 0.01f;
		bool selected = false;
		// Every collected hit is checked, so any selected one stops this hit from being added.
		foreach (var hit in _lagrangeHits)
		{
			selected |= IsSelectedLagrange(hit.Primary, hit.Secondary, hit.Number);
		}
		if (visible && zoomFade >= 0.25f && !selected)
		{
			_lagrangeHits.Add(new LagrangeHit(
				World.SolarSystem.ById(target.PrimaryId), World.SolarSystem.ById(target.SecondaryId),
				target.Number, point.StableInCircularModel, screen,
				new Rect2(screen - Vector2.One * MapPx(12f),
					Vector2.One * MapPx(24f))));
		}
		return true;
	}

	private void DrawRouteMarkers(
		double time, double pxPerM, Func<Vec2D, Vector2> toScreen)
	{
		// The transfer path is drawn only when this frame's compute step queued markers and the
		// route still has a burn.
		if (World.Navigation.LagrangeNavigation is { Approaching: false, Route: { } route }
			&& _lagrangeNavMarkers.Count > 0 && route.Burn != null && route.FlightPath.Length >= 2)
		{
			DrawLagrangeRoutePath(route.FlightPath, time, coast: false, pxPerM, toScreen);
		}
		if (_lagrangeSpherePass is { } pass)
		{
			PaintSoiEntryDot(NavMarkerSlot.TargetSoiEntry, pass.Body,
				World.ActiveVessel.PrimaryBody, time, pxPerM, toScreen,
				pass.EntryRel, pass.EntryTime);
			// The entry dot is always painted, but the lowest-point altitude label only while its
			// opacity is above zero.
			if (pass.LowestAlpha > 0f)
				DrawMarker(toScreen(pass.LowestRel), FormatApsisAltitude(pass.LowestAltitude),
					pass.LowestAlpha, new OrbitLabelKey(OrbitLabelSite.LagrangePass));
		}
		foreach (var marker in _lagrangeNavMarkers)
		{
			if (marker.Alpha <= 0.01f) continue;
			var slot = marker.Slot;
			// Marks with a secondary point get the pair shape and a title in their tint. The slot
			// decides the warp kind: closest is a pass, departure is the arrival, and every other
			// slot is a burn.
			NavMarker(slot, new NavMarkerSnapshot {
				Shape = marker.Secondary.HasValue ? NavMarkerShape.ClosestPair : NavMarkerShape.Bracket,
				Point = marker.Centre,
				Secondary = marker.Secondary.GetValueOrDefault(),
				Tint = marker.Tint,
				TitleColor = marker.Secondary.HasValue ? marker.Tint : null,
				Title = marker.Title, Detail = marker.Detail, Alpha = marker.Alpha,
				WarpKind = slot switch
				{
					NavMarkerSlot.Closest => NavWarpKind.Pass,
					NavMarkerSlot.Departure => NavWarpKind.Arrival,
					_ => NavWarpKind.Burn
				},
				WarpTime = marker.WarpTime,
				WarpRel = marker.WarpRel
			});
		}
	}

	/// <summary>The coast path of the Lagrange route, drawn as an orbit line from
	/// the vessel onward.</summary>
	private void DrawLagrangeCoastTrajectory(double time, double pxPerM, Func<Vec2D, Vector2> toScreen)
	{
		// Needs only a route; approach state and burn are not checked here.
		if (World.Navigation.LagrangeNavigation is not { Route: { } route })
			return;
		DrawLagrangeRoutePath(route.CoastPath, time, coast: true, pxPerM, toScreen);
	}

	/// <summary>Draws a route path as one polyline per stretch in the same frame,
	/// each faded with its frame: a coast path as an orbit line starting at the
	/// vessel, otherwise as the transfer trajectory.</summary>
	private void DrawLagrangeRoutePath(
		LagrangeDrawPoint[] path, double time, bool coast, double pxPerM, Func<Vec2D, Vector2> toScreen)
	{
		// Consecutive points in the same frame form one polyline, and Flush draws it when the
		// frame changes or the path ends. A stretch is drawn only with at least two points and a
		// frame fade above 0.01.
		_lagrangePathPoints.Clear();
		string? frame = null;
		void Flush()
		{
			if (frame != null && _lagrangePathPoints.Count >= 2)
			{
				float legFade = LagrangeFrameAlpha(frame, time, pxPerM, toScreen);
				if (legFade > 0.01f)
				{
					if (coast)
					{
						DrawFadingOrbitPolyline(_lagrangePathPoints,
							Colors.OrbitLine, 0.7f * legFade, 0.3f * legFade, ActiveOrbitWidth);
					}
					else
					{
						NavPathPolyline(NavMarkerSlot.TransferTrajectory,
							_lagrangePathPoints, legFade, NavTargetColor);
					}
				}
			}
			_lagrangePathPoints.Clear();
		}

		for (int i = 0; i < path.Length; i++)
		{
			// A coast skips the points the vessel has already passed.
			if (coast && i + 1 < path.Length && path[i + 1].Time <= time)
				continue;
			var point = path[i];
			if (frame != null && point.FrameId != frame)
				Flush();
			if (coast && frame == null)
			{
				// A coast line always begins at the vessel's current position, before the first
				// point still ahead.
				_lagrangePathPoints.Add(toScreen(World.ActiveVessel.State.Position));
				frame = point.FrameId;
				if (point.Time <= time)
					continue;
			}
			frame = point.FrameId;
			_lagrangePathPoints.Add(toScreen(LagrangeRouteRel(point.FrameId, point.Relative, time)));
		}
		Flush();
	}

	private float ResolvedBodyVisibility(
		CelestialBody body, double pxPerM, Vec2D systemRelative)
	{
		// Luminous bodies that have a parent and belong to no binary stay visible as their
		// distance from the system origin grows from 3 to 8 map px, whichever is higher.
		float visibility = ZoomVisibilityForBody(body, pxPerM);
		if (body.Luminosity > 0d && body.Parent != null && body.BinaryMemberOf == null)
		{
			visibility = Math.Max(visibility,
				GalacticMapScale.SmoothBand(systemRelative.Length * pxPerM,
					MapPx(3f), MapPx(8f)));
		}
		return visibility;
	}

	private StarPointStyle LoadedStarPoint(
		CelestialBody star, Color tint, double lightYearsPerPixel)
	{
		var system = CurrentStarSystem();
		// The system's sun takes the brightness of its retained glyph; any other star takes its
		// brightness from luminosity.
		float brightness = star == World.SolarSystem.Sun
			? RetainedStarGlyph(system).Brightness
			: LuminosityBrightness(star.Luminosity);
		var glyphLod = GalacticStarLod.StarGlyphRadiusPixels(brightness, lightYearsPerPixel);
		// The point radius starts at 0.55 of the glyph's radius at this zoom and is then adjusted
		// against the system's stellar sphere-of-influence radius.
		var (pointRadius, starPointOpacity) = StarPointAtZoom(
			MapPx((float)(glyphLod * 0.55)), StarPointOpacity(brightness),
			StellarSoiBoundary.RadiusLightYears(system), lightYearsPerPixel);
		return new StarPointStyle(pointRadius, new Color(tint, starPointOpacity));
	}
}
