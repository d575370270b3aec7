using System;
using System.Collections.Generic;
using System.Linq;
using GarleZa.Core.Bodies;
using GarleZa.Core.Maths;
using GarleZa.Core.Rocket.Blueprint;
using GarleZa.Core.Rocket.Parts;
using GarleZa.Core.Sim;
using Godot;

namespace GarleZa.Engine;

/// <summary>
/// Draws a vessel from its own blueprint, in the body-local frame the pose snapshot
/// fixes (<c>L = R(θ)·H·R(h)·b + p</c>).
/// </summary>
public partial class RocketSprite : Node2D
{
	/// <summary>
	/// The viewport rectangle in this node's own frame: the bounding box of the
	/// viewport's four corners under the inverse canvas transform. A transform with a
	/// zero axis has no inverse and yields non-finite components; callers treat such a
	/// rectangle as no answer at all.
	/// </summary>
	Rect2 VisibleLocalRect()
	{
		// A transform with a zero axis yields non-finite corners here, which every caller checks
		// for before using the rectangle.
		var inverse = GetGlobalTransformWithCanvas().AffineInverse();
		var screen = GetViewportRect();
		var a = inverse * screen.Position;
		var b = inverse * new Vector2(screen.End.X, screen.Position.Y);
		var c = inverse * screen.End;
		var d = inverse * new Vector2(screen.Position.X, screen.End.Y);
		// The corners are boxed rather than taken as two opposite points, because a rotated canvas
		// maps the screen to a tilted quad.
		var left = Math.Min(Math.Min(a.X, b.X), Math.Min(c.X, d.X));
		var top = Math.Min(Math.Min(a.Y, b.Y), Math.Min(c.Y, d.Y));
		var right = Math.Max(Math.Max(a.X, b.X), Math.Max(c.X, d.X));
		var bottom = Math.Max(Math.Max(a.Y, b.Y), Math.Max(c.Y, d.Y));
		return new Rect2(new Vector2(left, top), new Vector2(right - left, bottom - top));
	}

	/// <summary>
	/// The same rectangle grown by <c>max(width,height)/2</c> all round, so the box a
	/// part is kept in is strictly larger than the one that is drawn.
	/// </summary>
	static Rect2 Overscanned(Rect2 visible)
		=> visible.Grow(Math.Max(visible.Size.X, visible.Size.Y) * 0.5f);

	/// <summary>
	/// Re-checks the stored cull rectangle against the current view. True means a part
	/// was skipped against a rectangle that no longer encloses the view (or culling was
	/// switched off after a skip), so the skipped parts have to be drawn again. A
	/// non-finite view rectangle is never used to decide anything; the stored rectangle
	/// is simply discarded.
	/// </summary>
	bool StepCulling()
	{
		// With culling off, a stored rectangle is dropped, and a redraw is reported only if
		// something was skipped against it.
		if (!PartCullingEnabled)
		{
			if (_cullRect == null) return false;
			_cullRect = null;
			return _cullSkipped;
		}
		var rect = VisibleLocalRect();
		// float.IsFinite is false for both NaN and infinity, so either kind of degenerate
		// transform lands here.
		if (!float.IsFinite(rect.Size.X) || !float.IsFinite(rect.Size.Y))
		{
			var had = _cullRect != null;
			_cullRect = null;
			return had && _cullSkipped;
		}
		// While the stored overscanned box still encloses the view, earlier skips stay valid and
		// nothing needs redrawing.
		if (_cullRect is { } current && current.Encloses(rect))
			return false;
		// With nothing skipped yet, the box can simply be re-taken around the new view at no cost.
		if (!_cullSkipped)
		{
			_cullRect = Overscanned(rect);
			return false;
		}
		// The view has left a box that parts were skipped against, so those parts must be drawn
		// again. The stale box is kept until the caller resets.
		return true;
	}

	/// <summary>
	/// Clears the skip flag and takes a fresh overscanned rectangle, or none when culling
	/// is off or the view rectangle is non-finite.
	/// </summary>
	void ResetCulling()
	{
		_cullSkipped = false;
		_cullRect = PartCullingEnabled ? Overscanned(VisibleLocalRect()) : null;
		// Overscan keeps a NaN or infinite size, so the result is checked after growing.
		if (_cullRect is { } reset && (!float.IsFinite(reset.Size.X) || !float.IsFinite(reset.Size.Y)))
			_cullRect = null;
	}

	/// <summary>
	/// The per-part admission test. A part is skipped only when culling is armed, no
	/// debug overlay is on, the canvas is one of the piece sprites, and the part's painted
	/// reach under <paramref name="basis"/> lies wholly outside the cull rectangle. A skip
	/// is remembered so the next culling step knows something was left out.
	/// </summary>
	bool CullPart(CanvasItem canvas, PartDef def, Rect2 rect, Transform2D basis)
	{
		if (_cullRect is not { } cull || DebugOverlaysOn) return false;
		// Only the piece sprites may be skipped; anything else in the subtree is a label
		// or an overlay that must never vanish.
		if (canvas is not (RocketSprite or RootRunSprite or LiftedPartSprite or RootSliceSprite)) return false;
		// The reach is transformed corner by corner and re-boxed for the same reason as the view
		// rectangle: the basis may rotate.
		var reach = PartImpostors.PaintReach(rect, def);
		var corner = basis * reach.Position;
		var second = basis * new Vector2(reach.End.X, reach.Position.Y);
		var far = basis * reach.End;
		var fourth = basis * new Vector2(reach.Position.X, reach.End.Y);
		var left = Math.Min(Math.Min(corner.X, second.X), Math.Min(far.X, fourth.X));
		var right = Math.Max(Math.Max(corner.X, second.X), Math.Max(far.X, fourth.X));
		var top = Math.Min(Math.Min(corner.Y, second.Y), Math.Min(far.Y, fourth.Y));
		var bottom = Math.Max(Math.Max(corner.Y, second.Y), Math.Max(far.Y, fourth.Y));
		// Comparisons are strict, so a reach that only touches the cull box edge is still drawn.
		if (right < cull.Position.X || left > cull.End.X || bottom < cull.Position.Y || top > cull.End.Y)
		{
			_cullSkipped = true;
			return true;
		}
		return false;
	}

	void DrawDebugOverlays(GridBlueprint bp, double offX, double offY,
		float cell, Dictionary<string, TankTaper> tankTapers, Dictionary<string, TankTaper> fairingTapers)
	{
		if (World == null) return;
		if (World.DebugColliders) DrawColliderDebug(bp, offX, offY, cell, tankTapers, fairingTapers);
		if (World.DebugWindward) DrawWindwardDebug(bp);
		if (World.DebugWeights) DrawWeightDebug(bp, offX, offY, cell, tankTapers);
		DrawSetTransformMatrix(Transform2D.Identity);
	}

	void DrawColliderDebug(GridBlueprint bp, double offX, double offY, float cell,
		IReadOnlyDictionary<string, TankTaper> tankTapers, IReadOnlyDictionary<string, TankTaper> fairingTapers)
	{
		// Fairings deployed past 2% that are not solid bodies are drawn from their animated
		// pieces. Their ids are then skipped in the generic outlines so they are not drawn twice.
		var drawnFairingIds = new HashSet<string>();
		foreach (var p in bp.Parts)
		{
			var d = PartCatalog.Resolve(p);
			if (d?.Deploy != null && d.Deploy.Collision.Count > 0
				&& DeployableTweenResolver.FractionFor(Vessel, p.InstanceId) > 0.02
				&& !d.Deploy.SolidBody)
				drawnFairingIds.Add(p.InstanceId);
		}

		DrawSetTransformMatrix(Transform2D.Identity);
		// The polygons are built at a zero position and zero angle, so they are drawn as they come
		// under the identity transform.
		var colliderPolygons = VesselCollisionGeometry.BuildWorldPolygons(Vessel, Vec2D.Zero, 0);
		var contactPolygons = VesselCollisionGeometry.BuildContactPolygons(Vessel, Vec2D.Zero, 0);
		DrawColliderOutlines(colliderPolygons, drawnFairingIds);
		DrawColliderOutlines(contactPolygons, drawnFairingIds);
		foreach (var p in bp.Parts)
		{
			var d = PartCatalog.Resolve(p);
			if (d is not { Deploy: { } spec }) continue;
			if (!drawnFairingIds.Contains(p.InstanceId)) continue;
			var t = DeployableTweenResolver.FractionFor(Vessel, p.InstanceId);
			var rest = VesselPoseSnapshot.RestPartCentreBodyLocal(Vessel, p, d);
			DrawSetTransformMatrix(PartDrawBasis(p, (float)rest.X, (float)rest.Y, true));
			DrawDeployableColliderDebug(spec, t);
		}
		DrawComMarkers(bp, offX, offY, cell, tankTapers);
	}

	void DrawComMarkers(GridBlueprint bp, double offX, double offY, float cell,
		IReadOnlyDictionary<string, TankTaper> tankTapers)
	{
		DrawSetTransformMatrix(Transform2D.Identity);
		foreach (var p in bp.Parts)
		{
			var d = PartCatalog.Resolve(p);
			if (d == null) continue;
			// An odd rotation is a quarter turn, which swaps the part's width and height.
			var swap = (p.Rotation & 1) == 1;
			var w = EffW(d, p, swap); var h = EffH(d, p, swap);
			// For example, GridX 3, cell 0.2, no offset and width 0.4 give a centre x of 0.6 + 0.2
			// = 0.8.
			var cx = p.GridX * cell + (float)p.OffsetXMetres + w * 0.5;
			var cy = p.GridY * cell + (float)p.OffsetYMetres + h * 0.5;
			if (tankTapers.TryGetValue(p.InstanceId, out var ptTaper))
			{
				// A tapered tank is not a box, so its marker goes at the centroid of its outline.
				var (pmx, pmy) = PolygonCentroid(ptTaper.VerticesWorld);
				cx = pmx; cy = pmy;
			}
			if (d.CentreOfMassOffset is { X: var localXOffset, Y: var localYOffset })
			{
				var (dx, dy) = TransformPartLocalOffset(
					localXOffset,
					localYOffset,
					p.Rotation, p.Mirrored);
				cx += dx; cy += dy;
			}
			var localCentre = VesselPoseSnapshot.For(Vessel).TransformBodyPoint(
				p.InstanceId, new Vec2D(cx - offX, -(cy - offY)));
			DrawCircle(ToVector2(localCentre), 0.07f, DebugPartCom);
		}
		var comL = VesselCollisionGeometry.CentreOfMassBodyLocal(Vessel);
		var compL = ToVector2(comL);
		DrawCircle(compL, 0.2f, Colors.White);
		DrawCircle(compL, 0.15f, DebugCom);
	}

	static (double X, double Y) TransformPartLocalOffset(double x, double y, int rotation, bool mirrored)
	{
		// Mirroring happens before rotating. Masking with 3 keeps any rotation value, negative
		// ones included, in the range 0 to 3. For example, (1, 0) at rotation 1 gives (0, -1).
		if (mirrored) x = -x;
		return (rotation & 3) switch
		{
			1 => (y, -x),
			2 => (-x, -y),
			3 => (-y, x),
			_ => (x, y),
		};
	}

	/// <summary>
	/// This is the shoelace centroid, and it is independent of winding. For the unit square it
	/// gives an area sum of 2 (so 1), a cx sum of 3 and a cy sum of 3, hence (0.5, 0.5).
	/// </summary>
	static (double X, double Y) PolygonCentroid(IReadOnlyList<Vec2D> verts)
	{
		double area = 0, cx = 0, cy = 0;
		for (var i = 0; i < verts.Count; i++)
		{
			var v0 = verts[i];
			var v1 = verts[(i + 1) % verts.Count];
			var cross = v0.X * v1.Y - v1.X * v0.Y;
			area += cross;
			cx += (v0.X + v1.X) * cross;
			cy += (v0.Y + v1.Y) * cross;
		}
		if (Math.Abs(area) < 1e-12)
			return ((verts[0].X + verts[2].X) * 0.5, (verts[0].Y + verts[2].Y) * 0.5);
		area *= 0.5;
		return (cx / (6 * area), cy / (6 * area));
	}

	void DrawDeployableColliderDebug(DeployableSpec spec, double t)
	{
		if (spec.Collision.Count == 0) return;
		var pieces = DeployableGeometry.Resolve(spec, t);
		var byId = new Dictionary<string, DeployableGeometry.ResolvedPiece>(pieces.Count);
		// If two resolved pieces share an id, the later one wins.
		foreach (var rp in pieces) byId[rp.Id] = rp;
		var effective = DeployableGeometry.EffectivePieces(spec);
		foreach (var c in DeployableGeometry.EffectiveCollision(spec))
		{
			if (!byId.TryGetValue(c.Piece, out var rp)) continue;
			if (c.HasPolygons)
			{
				PartLocalRect? rest = null;
				// Authored polygons are mapped relative to the piece's rest rectangle, so a piece
				// without one cannot be drawn.
				foreach (var eff in effective)
				{
					if (eff.Id != c.Piece) continue;
					rest = eff.Rect;
					break;
				}
				if (rest == null) continue;
				foreach (var poly in c.Polygons)
				{
					// Fewer than three points cannot form an outline.
					if (poly.Points.Count < 3) continue;
					var arr = new Vector2[poly.Points.Count];
					for (var i = 0; i < poly.Points.Count; i++)
					{
						var m = DeployableGeometry.MapAuthoredPoint(rest.Value, ref rp, poly.Points[i]);
						arr[i] = new Vector2((float)m.X, (float)m.Y);
					}
					DrawPolyline(Closed(arr), DebugCollider, 0.04f);
				}
			}
			else
				switch (c.Shape)
				{
					case DeployableCollisionShape.Rect:
						var box = new[]
						{
							new Vector2((float)rp.TopLeft.X, (float)rp.TopLeft.Y),
							new Vector2((float)rp.TopRight.X, (float)rp.TopRight.Y),
							new Vector2((float)rp.BottomRight.X, (float)rp.BottomRight.Y),
							new Vector2((float)rp.BottomLeft.X, (float)rp.BottomLeft.Y),
						};
						DrawPolyline(Closed(box), DebugCollider, 0.04f);
						break;
					case DeployableCollisionShape.Line:
						// A line collider is shown as the segment from its origin to its tip.
						var a = new Vector2((float)rp.Origin.X, (float)rp.Origin.Y);
						var b = new Vector2((float)rp.Tip.X, (float)rp.Tip.Y);
						DrawLine(a, b, DebugCollider, 0.04f);
						break;
				}
		}
	}

	void DrawColliderOutlines(List<VesselCollisionGeometry.WorldPolygon> polygons, HashSet<string> skipped)
	{
		foreach (var wp in polygons)
		{
			if (skipped.Contains(wp.PartInstanceId)) continue;
			var pts = new Vector2[wp.Vertices.Length];
			for (var i = 0; i < wp.Vertices.Length; i++)
				pts[i] = ToVector2(wp.Vertices[i]);
			DrawPolyline(Closed(pts), DebugCollider, 0.04f);
		}
	}

	static Vector2[] Closed(Vector2[] points)
	{
		if (points.Length == 0) return points;
		// The first point is repeated at the end, so 4 points become 5 and the polyline closes. An
		// empty array is returned unchanged.
		var closed = new Vector2[points.Length + 1];
		for (var i = 0; i < points.Length; i++) closed[i] = points[i];
		closed[closed.Length - 1] = points[0];
		return closed;
	}

	/// <summary>
	/// Whether the primary body has air at the vessel's altitude: below the top of the
	/// atmosphere and with a positive density there.
	/// </summary>
	bool WindwardAirPresent()
	{
		var body = Vessel.PrimaryBody;
		var atm = body.Atmosphere;
		if (atm == null) return false;
		var alt = body.AtmosphereAltitudeAt(Vessel.State.Position);
		// Below the top altitude, a zero density still counts as no air.
		return alt < atm.TopAltitude && atm.DensityAtAltitude(alt) > 0.0;
	}

	/// <summary>
	/// Debug: the hull's candidate edges against the airflow, red where exposed and
	/// grey where shielded, for the current pitch and velocity. Nothing is drawn without
	/// air or at near-zero speed. See <see cref="WindwardExposure"/>.
	/// </summary>
	void DrawWindwardDebug(GridBlueprint bp)
	{
		if (!WindwardAirPresent()) return;
		// At near-zero speed the flow direction is rounding noise, so there is no real
		// windward side to show.
		if (Vessel.State.Velocity.Length < 1e-3) return;
		var cos = Math.Cos(Vessel.State.Angle);
		var sin = Math.Sin(Vessel.State.Angle);
		// Velocity is rotated by minus the vessel angle into the vessel frame, and its y is
		// negated to match the blueprint's y direction.
		var vdx = cos * Vessel.State.Velocity.X + sin * Vessel.State.Velocity.Y;
		var vdy = -(-sin * Vessel.State.Velocity.X + cos * Vessel.State.Velocity.Y);
		Func<string, Vec2D, Vec2D> posed = PresentationPose.BlueprintLiveTransformOrNull();
		// The workspace is created once and reused on every later frame.
		_windwardDebugWork ??= new WindwardExposure.Workspace();
		var r = WindwardExposure.ComputeReusable<Vessel>(
			bp, vdx, vdy, _windwardDebugWork, Vessel,
			static (context, instanceId) => AtmosphericHull.Includes(context, instanceId),
			AtmosphericHull.GeometryVersion(Vessel),
			null, posed, null);
		DrawSetTransformMatrix(Transform2D.Identity);
		foreach (var ex in r.Parts)
			foreach (var e in ex.Edges)
			{
				if (!e.Candidate) continue;
				var a = r.FlowToRocket(e.A.X, e.A.Y);
				var b = r.FlowToRocket(e.B.X, e.B.Y);
				// Flow results come back with y pointing up, so y is negated again for drawing.
				DrawLine(new Vector2((float)a.X, (float)-a.Y),
					new Vector2((float)b.X, (float)-b.Y),
					e.Exposed ? DebugWindward : DebugShielded,
					e.Exposed ? 0.1f : 0.06f);
			}
	}

	/// <summary>Physics debug: every part's mass as a label (dry mass, plus fuel for
	/// tanks) and, when the vessel has physics, the whole-rocket centre of mass, in the
	/// body-local frame <see cref="DrawComMarkers"/> already uses.</summary>
	void DrawWeightDebug(GridBlueprint bp, double offX, double offY, float cell,
		Dictionary<string, TankTaper> tankTapers)
	{
		DrawSetTransformMatrix(Transform2D.Identity);
		foreach (var p in bp.Parts)
		{
			var d = PartCatalog.Resolve(p);
			if (d == null) continue;
			var swap = (p.Rotation & 1) == 1;
			var w = EffW(d, p, swap); var h = EffH(d, p, swap);
			var centre = new Vector2((float)(p.GridX * 0.2 + p.OffsetXMetres - offX) + w * 0.5f,
				-((float)(p.GridY * 0.2 + p.OffsetYMetres - offY) + h * 0.5f));
			// The effective dry mass, taking a taper's shape into account.
			TankTaper t;
			// When the part has no taper, t stays at its default.
			tankTapers.TryGetValue(p.InstanceId, out t);
			var m = TankTaperResolver.EffectiveDryMass(p, d, t);
			// A tank adds its fuel: the live amount when the state has one, otherwise
			// the effective capacity times the fill fraction.
			if (d.Category == PartCategory.Fuel)
			{
				// A live fuel amount in the state takes precedence over the blueprint fill.
				m += Vessel.State.TankFuelKg.TryGetValue(p.InstanceId, out var liveFuel)
					? liveFuel
					: TankTaperResolver.EffectiveFuelCapacity(p, d, t) * p.TankFillFraction;
			}
			DrawMassLabel(centre, m);
		}
		if (Vessel.Physics != null)
		{
			var compL = ToVector2(VesselCollisionGeometry.CentreOfMassBodyLocal(Vessel));
			DrawCircle(compL, 0.22f, Colors.White);
			DrawCircle(compL, 0.17f, DebugCom);
		}
	}

	void DrawMassLabel(Vector2 centre, double massKg)
	{
		// Masses under 10 kg show as kg, up to 10 t with two decimals, and above that with one.
		// For example, 5 gives "5kg", 1234 gives "1.23t" and 25000 gives "25.0t".
		var text = massKg < 10 ? $"{massKg:F0}kg"
			: massKg < 10_000 ? $"{massKg / 1000.0:F2}t" : $"{massKg / 1000.0:F1}t";
		var font = ThemeDB.FallbackFont;
		var glyphScale = 0.0140625f;
		var stringSize = font.GetStringSize(text, HorizontalAlignment.Left, -1, DebugLabelFontPx);
		var ascent = font.GetAscent(DebugLabelFontPx);
		// Glyphs are scaled down to world size, and the origin is moved back by half the scaled
		// string size so the label sits centred on the part.
		DrawSetTransformMatrix(new Transform2D(new Vector2(glyphScale, 0), new Vector2(0, glyphScale),
			centre - stringSize * glyphScale * 0.5f));
		// Placing the baseline at the ascent puts the text's top at the local origin.
		DrawString(font, new Vector2(0, ascent), text, HorizontalAlignment.Left, -1, DebugLabelFontPx, DebugMass);
		// Restore the identity the loop/caller expects before any later draw call.
		DrawSetTransformMatrix(Transform2D.Identity);
	}

	/// <summary>
	/// A hash of every blueprint field the static pass paints from — fields,
	/// never the blueprint's JSON. Cached per blueprint instance.
	/// </summary>
	int BlueprintStaticHash(GridBlueprint bp)
	{
		// The cache is keyed by reference, so a blueprint edited in place keeps its old hash.
		if (ReferenceEquals(bp, _hashedBlueprint)) return _hashedBlueprintValue;
		var h = new HashState { h = 17 };
		// Counts are mixed in ahead of the items so lists of different lengths do not collide.
		h.Int(bp.Parts.Count);
		foreach (var p in bp.Parts)
		{
			h.Str(p.InstanceId);
			h.Str(p.CatalogId);
			h.Int(p.GridX);
			h.Int(p.GridY);
			// Offsets count only for precise parts and are quantised to micrometres.
			if (p.Precise) { h.Fixed(p.OffsetXMetres, 1e6); h.Fixed(p.OffsetYMetres, 1e6); }
			h.Int(p.Rotation);
			h.Bool(p.Mirrored);
			h.Bool(p.EngineEnabled);
			// This is a tri-state encoding: unset is 0, false is 1 and true is 2.
			h.Int(p.GimbalEnabled is { } on ? (on ? 2 : 1) : 0);
			h.Int(p.EngineMultiplier);
			h.Fixed(p.TankFillFraction, PistonRepaintBinsPerMetre);
			h.Int((int)p.Propellant);
			h.Bool(p.DeployedAtSpawn);
			h.Bool(p.CabinLightsOn);
			h.Int(p.BeaconModeCode);
			h.Fixed(p.BeaconPeriodSeconds, PistonRepaintBinsPerMetre);
			h.Bool(p.WheelEnabled);
			if (p.SkinId != null) h.Str(p.SkinId);
			if (p.BaseStyleId != null) h.Str(p.BaseStyleId);
			if (p.MarkingStyleId != null) h.Str(p.MarkingStyleId);
			if (p.SurfaceStyleId != null) h.Str(p.SurfaceStyleId);
			// Only the decal count; decal artwork is keyed separately through
			// DecalCustomTextures.ArtworkGeneration.
			h.Int(p.Decals.Count);
		}
		h.Int(bp.DockBonds.Count);
		foreach (var b in bp.DockBonds) { h.Str(b.A); h.Str(b.B); }
		_hashedBlueprint = bp;
		_hashedBlueprintValue = h.h;
		return h.h;
	}

	/// <summary>
	/// A hash of the per-frame rendering inputs beyond the blueprint — debug toggles,
	/// the fairing peek, the fade, pose and part state — so that an identical repaint
	/// can be suppressed.
	/// </summary>
	int DynamicDrawHash(VesselPoseSnapshot pose)
	{
		// Without a vessel every frame hashes alike.
		if (Vessel == null) return 0;
		var st = Vessel.State;
		var gst = GeometryState;
		var h = new HashState { h = 17 };
		h.Bool(World?.DebugColliders ?? false);
		h.Bool(World?.DebugWindward ?? false);
		// The peeked fairings, then their count.
		if (_peekFairingIds.Count > 0)
			foreach (var id in _peekFairingIds) h.Str(id);
		h.Int(_peekFairingIds.Count);
		h.Bool(_fadedByModulate);
		h.Bool(World?.DebugWeights ?? false);
		if (Vessel?.Blueprint is { } pbp) h.Int(BlueprintStaticHash(pbp));
		h.Int(DecalCustomTextures.ArtworkGeneration);
		// Pitch and velocity affect the picture only while the windward overlay is on. Angle is
		// binned at 1e-4 rad and velocity at 0.1 m/s.
		if (World?.DebugWindward ?? false)
		{
			h.Bool(WindwardAirPresent());
			h.Fixed(st.Angle, 10_000d);
			h.Fixed(st.Velocity.X, 10d);
			h.Fixed(st.Velocity.Y, 10d);
		}
		h.Bool(st.EngineOn);
		h.Int(st.LitSolidIds.Count);
		if (_gimbalRepaintsRoot) h.Fixed(gst.GimbalAngle, 10_000d);
		h.Int(gst.GimbalCentreRad.Count);
		foreach (var (_, ang) in gst.GimbalCentreRad)
			h.Fixed(ang, 10_000d);
		foreach (var (k, ang) in gst.WingControlDeflection)
		{
			// Parts accepted by IsLiftCandidate are left out here and in the loops below.
			if (!IsLiftCandidate(k)) h.Fixed(ang, 10_000d);
		}
		h.Bool(st.RcsEnabled);
		if (st.ActiveJointId != null) h.Str(st.ActiveJointId);
		h.Int(st.UnlockedJointIds.Count);
		foreach (var j in st.UnlockedJointIds) h.Str(j);
		// The structural-joint solve's drawn frame: its pose generation lives
		// on the snapshot, not the vessel, hence the parameter.
		h.Int(pose?.LiveJointsKey ?? 0);
		h.Int(PartCatalog.Generation);
		// Joint angles are hashed only while a debug overlay is on.
		if (World is { DebugColliders: true } or { DebugWindward: true } or { DebugWeights: true })
			foreach (var (k, a) in st.JointAngle)
			{
				h.Str(k);
				h.Fixed(a, 10_000d);
			}
		h.Int(st.DisabledEngineIds.Count);
		h.Int(st.DisabledWheelIds.Count);
		foreach (var (_, crew) in st.CrewByPart) h.Int(crew.Count);
		foreach (var ps in st.ParachuteState.Values) h.Int((int)ps);
		foreach (var (k, t) in gst.DeployableFraction)
		{
			if (!IsLiftCandidate(k)) h.Fixed(t, 200d);
		}
		h.Int(st.CargoBayOpenIds.Count);
		foreach (var (k, t) in gst.CargoBayFraction)
			if (_doorsLifted)
				h.Bool(t > 0);
			else
				h.Fixed(t, 200d);
		h.Int(gst.WheelCompression.Count);
		foreach (var (k, c) in gst.WheelCompression)
		{
			if (!IsLiftCandidate(k)) h.Fixed(c, PistonRepaintBinsPerMetre);
		}
		foreach (var (k, a) in gst.WheelSpinAngle)
		{
			if (!IsLiftCandidate(k)) h.Fixed(a, 100d);
		}
		// Piston extensions that no separate piston node draws.
		if (Vessel?.Blueprint is { } bpKey)
			foreach (var id in PistonTravel.PistonIds(bpKey))
			{
				// Pistons with their own sprite repaint themselves. A piston missing from the
				// angle map hashes as 0.
				if (IsLiftCandidate(id) || _pistonSprites.ContainsKey(id)) continue;
				gst.JointAngle.TryGetValue(id, out var ja);
				h.Fixed(ja, PistonRepaintBinsPerMetre);
			}
		return h.h;
	}

	/// <summary>The part ids of the vessel's guidance spine, assigned from outside.</summary>
	public IReadOnlySet<string>? GuidancePartIds { get; set; }
}
