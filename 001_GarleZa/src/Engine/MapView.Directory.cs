/*
 * Keeps map text and the galactic index working against the Godot rendering server: each frame's
 * names are redrawn through retained canvas items, a directory entry moves the camera to its
 * target, star labels compete for screen room, and cached starfield levels are trimmed to a memory
 * budget. Retained names follow a fixed call order. BeginRetainedNameFrame starts a frame,
 * DrawRetainedName runs once per visible name, and EndRetainedNameFrame frees the canvas of every
 * name not drawn that frame. A shared generation counter forces every name to repaint after a font
 * or oversampling change. Star labels work the same way: QueueStarLabel collects candidates, then
 * FlushStarLabels sorts them and places them within one budget.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using Godot;
using GarleZa.Core.Bodies;
using GarleZa.Core.Galaxy;
using GarleZa.Core.Maths;
using GarleZa.UI;

namespace GarleZa.Engine;

// Star label positioning and persistent named-system indexes.
internal sealed partial class MapViewController
{
	// Semantic map text is retained separately from the shell artwork. A name is repainted only when it appears, changes
	// or settles at a new spot; per-frame motion stays on that text object's RenderingServer transform.
	void InitializeRetainedNames()
	{
		// Both layers draw behind the host's own drawing. The names layer is added second, so
		// among siblings it draws over the artwork.
		_galacticArt = new Node2D { Name = "GalacticArt", ShowBehindParent = true, UseParentMaterial = true };
		_retainedNameLayer = new Node2D { Name = "GalacticNames", ShowBehindParent = true, UseParentMaterial = true };
		_host.AddChild(_galacticArt);
		_host.AddChild(_retainedNameLayer);
		_galacticArtRid = _galacticArt.GetCanvasItem();
		_retainedNameLayerRid = _retainedNameLayer.GetCanvasItem();
	}
	void BeginRetainedNameFrame(Vector2 view)
	{
		// The artwork canvas is emptied every frame, but named text is not, because it lives on
		// its own retained canvas items under the names layer.
		_painter.Target = default;
		RenderingServer.CanvasItemClear(_galacticArtRid);
		// The custom rect is only pushed to the server when the view size changes, not every
		// frame.
		if (view != _retainedNameView)
		{
			RenderingServer.CanvasItemSetCustomRect(_galacticArtRid, true, new Rect2(Vector2.Zero, view));
			_retainedNameView = view;
		}
		Font font = MapLabelFont;
		float oversampling = (float)TextServerManager.GetPrimaryInterface().FontGetGlobalOversampling();
		// If oversampling or the font changes, the already painted glyphs are stale, so the
		// generation is bumped and each name repaints on its next draw.
		if (_retainedNameOversampling != oversampling)
		{
			_retainedNameOversampling = oversampling;
			InvalidateRetainedNames();
		}
		if (font != _retainedNameFont)
		{
			// The Changed handler moves from the old font to the new one, so an edit to a font
			// that is no longer used cannot trigger repaints.
			if (_retainedNameFont != null)
			{
				_retainedNameFont.Changed -= InvalidateRetainedNames;
			}
			_retainedNameFont = font;
			font.Changed += InvalidateRetainedNames;
			InvalidateRetainedNames();
		}
		// The frame number marks which names were drawn this frame, and EndRetainedNameFrame uses
		// it. The order restarts at zero so draw indexes follow this frame's call order.
		_retainedNameFrame++;
		_retainedNameOrder = 0;
		_retainedNameRebuilds = 0;
	}
	void InvalidateRetainedNames()
	{
		_retainedNameGeneration++;
	}
	void DrawRetainedName(MapName name, Vector2 at)
	{
		// The first sighting of a name creates its canvas item under the names layer. The item
		// stays until a frame passes without the name being drawn.
		if (!_retainedNames.TryGetValue(name, out RetainedName? retained))
		{
			retained = new RetainedName { Canvas = RenderingServer.CanvasItemCreate() };
			RenderingServer.CanvasItemSetParent(retained.Canvas, _retainedNameLayerRid);
			RenderingServer.CanvasItemSetUseParentMaterial(retained.Canvas, true);
			_retainedNames.Add(name, retained);
		}
		retained.Frame = _retainedNameFrame;
		Color colour = new Color(name.Colour, 1f);
		// The outline width scales with the map's pixel scale through MapPx, and a change in it
		// forces a repaint.
		int outline = (int)MapPx(4f);
		// A name that has come to rest away from where it was painted is repainted there, so its transform returns to identity.
		bool repaint = (retained.Position == at && retained.PaintedAt != at)
			|| retained.Generation != _retainedNameGeneration
			|| retained.Text != name.Text
			|| retained.Size != name.Font
			|| retained.Colour != colour
			|| retained.Outline != outline
			|| retained.Caption != name.Caption
			|| retained.CaptionSize != name.CaptionFont
			|| retained.CaptionOffset != name.CaptionOffset
			|| retained.CaptionShare != name.CaptionShare;
		if (repaint)
		{
			RenderingServer.CanvasItemClear(retained.Canvas);
			DrawRetainedLine(retained.Canvas, at, name.Text, name.Font, outline, colour);
			if (name.Caption != null)
			{
				DrawRetainedLine(retained.Canvas, at + name.CaptionOffset, name.Caption, name.CaptionFont, outline, new Color(colour, name.CaptionShare));
			}
			retained.Text = name.Text;
			retained.Size = name.Font;
			retained.Colour = colour;
			retained.Outline = outline;
			retained.Caption = name.Caption;
			retained.CaptionSize = name.CaptionFont;
			retained.CaptionOffset = name.CaptionOffset;
			retained.CaptionShare = name.CaptionShare;
			retained.Generation = _retainedNameGeneration;
			retained.PaintedAt = at;
			_retainedNameRebuilds++;
		}
		// The transform is the offset from where the glyphs were painted. A name painted at
		// (100,50) and drawn at (110,50) moves by (10,0) without a repaint. If it is drawn at
		// (110,50) again the next frame, it is repainted there and the offset drops to zero.
		if (repaint || retained.Position != at)
		{
			RenderingServer.CanvasItemSetTransform(retained.Canvas, new Transform2D(0f, at - retained.PaintedAt));
			retained.Position = at;
		}
		// Fading only changes the canvas modulate, so animating alpha never repaints the glyphs.
		if (retained.Alpha != name.Motion.Alpha)
		{
			RenderingServer.CanvasItemSetModulate(retained.Canvas, new Color(1f, 1f, 1f, name.Motion.Alpha));
			retained.Alpha = name.Motion.Alpha;
		}
		// The draw index is the name's position in this frame's draw calls, so later names stack
		// over earlier ones. It is only sent to the server when that position changes.
		if (retained.Order != _retainedNameOrder)
		{
			RenderingServer.CanvasItemSetDrawIndex(retained.Canvas, _retainedNameOrder);
			retained.Order = _retainedNameOrder;
		}
		_retainedNameOrder++;
	}
	/// <summary>
	/// The outline is drawn first, in a dark tone at three quarters of the text's alpha, and the
	/// fill is drawn over it. This relies on BeginRetainedNameFrame having set the font.
	/// </summary>
	void DrawRetainedLine(Rid canvas, Vector2 at, string text, int size, int outline, Color colour)
	{
		_retainedNameFont!.DrawStringOutline(canvas, at, text, HorizontalAlignment.Left, -1f, size, outline, new Color(0.02f, 0.02f, 0.05f, 0.75f * colour.A));
		_retainedNameFont.DrawString(canvas, at, text, HorizontalAlignment.Left, -1f, size, colour);
	}
	void EndRetainedNameFrame()
	{
		// Stale names are gathered first and removed in a second loop, because a Dictionary cannot
		// be changed while it is being enumerated.
		_unusedRetainedNames.Clear();
		foreach ((MapName name, RetainedName retained) in _retainedNames)
		{
			if (retained.Frame != _retainedNameFrame)
			{
				_unusedRetainedNames.Add(name);
			}
		}
		foreach (MapName name in _unusedRetainedNames)
		{
			RenderingServer.FreeRid(_retainedNames[name].Canvas);
			_retainedNames.Remove(name);
		}
		_unusedRetainedNames.Clear();
		PerfProbe.Count("MapView.retainedNames", _retainedNames.Count);
		PerfProbe.Count("MapView.retainedNameRebuilds", _retainedNameRebuilds);
	}
	/// <summary>
	/// Frees every retained canvas item at once, whatever frame it was last drawn in.
	/// DisposeRetainedNames also unhooks the font's Changed handler.
	/// </summary>
	void ClearRetainedNames()
	{
		foreach (RetainedName retained in _retainedNames.Values)
		{
			RenderingServer.FreeRid(retained.Canvas);
		}
		_retainedNames.Clear();
		_unusedRetainedNames.Clear();
	}
	void DisposeRetainedNames()
	{
		ClearRetainedNames();
		if (_retainedNameFont != null)
		{
			_retainedNameFont.Changed -= InvalidateRetainedNames;
		}
		_retainedNameFont = null;
	}
	/// <summary>
	/// The index is only offered while the map host is visible and the galaxy view is shown.
	/// </summary>
	public bool StarIndexAvailable => _host.Visible && GalaxyShown;
	public Vec2D StarIndexOriginLightYears => World != null ? ActiveGalacticPositionLightYears() : Vec2D.Zero;
	public List<GalacticIndexEntry> VisitedIndexEntries()
	{
		// With no world loaded, an empty list is returned rather than null.
		if (World != null)
		{
			return GalacticIndexLookup.VisitedEntries(World, 120f);
		}
		return new List<GalacticIndexEntry>();
	}
	public bool ResolveDesignation(string text, List<GalacticIndexEntry> entries)
	{
		// The reusable _designationCandidates list is passed in, so resolving a designation does
		// not allocate a fresh candidate list.
		return GalacticIndexLookup.ResolveDesignation(text, entries, _designationCandidates, null);
	}
	public void FocusIndexEntry(GalacticIndexEntry entry)
	{
		if (World == null)
		{
			return;
		}
		// A galaxy is looked up in GalaxyCatalog, then CosmicWeb, then the imported universe
		// layout. A nebula is looked up in its catalogue, then the layout. Structures and clusters
		// come only from their catalogues. Any other kind is treated as a star system. An id that
		// nothing matches leaves the camera untouched.
		switch (entry.Kind)
		{
			case GalacticIndexKind.Galaxy:
				GalaxyDef? galaxy = GalaxyCatalog.TryById(entry.TargetId) ?? CosmicWeb.TryGalaxyById(entry.TargetId);
				if (galaxy != null)
				{
					FocusGalaxy(galaxy);
					return;
				}
				UniverseGalaxy? universeGalaxy = FindUniverseGalaxy(entry.TargetId);
				if (universeGalaxy != null)
				{
					FocusUniverseRegion(universeGalaxy.CenterLightYears, universeGalaxy.RadiusLightYears);
				}
				return;
			case GalacticIndexKind.Nebula:
				NebulaDef? nebula = NebulaCatalog.TryById(entry.TargetId);
				if (nebula != null)
				{
					FocusNebula(nebula);
					return;
				}
				UniverseNebula? universeNebula = FindUniverseNebula(entry.TargetId);
				if (universeNebula != null)
				{
					FocusUniverseRegion(universeNebula.CenterLightYears, universeNebula.RadiusLightYears);
				}
				return;
			case GalacticIndexKind.Structure:
				CosmicStructureDef? structure = CosmicStructureCatalog.TryById(entry.TargetId);
				if (structure != null)
				{
					FocusStructure(structure);
				}
				return;
			case GalacticIndexKind.Cluster:
				StarClusterDef? cluster = StarClusterCatalog.TryById(entry.TargetId);
				if (cluster != null)
				{
					FocusCluster(cluster);
				}
				return;
			default:
				StarSystemDef? star = GalacticCatalog.Default.TryById(entry.TargetId);
				if (star == null)
				{
					return;
				}
				// The galactic nucleus is framed as a whole rather than as a single system.
				if (star.Star.Class == StellarClass.BlackHole && (star.Id.StartsWith("core-", StringComparison.Ordinal) || star.Id == "sgr-a-star"))
				{
					FocusNucleus(star);
					return;
				}
				// A body entry is focused first, and the star is framed instead when the body
				// cannot be found or focused.
				string? bodyId = entry.BodyId;
				if (bodyId != null && FocusIndexBody(star, bodyId))
				{
					return;
				}
				FocusIndexStar(star);
				return;
		}
	}
	/// <summary>Frames a region of the imported universe layout, for entries that have no catalogue galaxy or nebula
	/// record.</summary>
	void FocusUniverseRegion(Vec2D centerLightYears, double radiusLightYears)
	{
		// The camera stays locked to the active vessel's primary body and is panned to the
		// region's centre. The scale is chosen so the region's diameter fits the smaller view
		// side, and ClampToUniverse then keeps the result in range.
		ReleaseRemoteCamera();
		if (World?.ActiveVessel == null)
		{
			return;
		}
		RebaseCameraSystem(World.EvalTime);
		_galaxyZoomAnchor = null;
		_starZoomAnchor = null;
		_lockBodyId = World.ActiveVessel.PrimaryBody.Id;
		_lockVesselId = null;
		_panOffset = GalacticPositionInActiveFrame(centerLightYears);
		_cameraAngle = 0d;
		_rotationEngaged = false;
		Vector2 view = _host.GetViewportRect().Size;
		_metresPerPixel = AstronomicalUnits.LightYearsToMetres(GalacticMapScale.FocusedGalaxyLightYearsPerPixel(radiusLightYears * 2.0, Math.Min(view.X, view.Y)));
		ClampToUniverse();
		RequestRedraw();
	}
	/// <summary>
	/// Linear scan of the layout's galaxies that returns the first id match, or null when no
	/// universe layout is loaded. FindUniverseNebula does the same for nebulae.
	/// </summary>
	UniverseGalaxy? FindUniverseGalaxy(string id)
	{
		UniverseLayout? universe = GeneratedStars.Overlay.UniverseLayout;
		if (universe == null)
		{
			return null;
		}
		foreach (UniverseGalaxy galaxy in universe.Galaxies)
		{
			if (galaxy.Id == id)
			{
				return galaxy;
			}
		}
		return null;
	}
	UniverseNebula? FindUniverseNebula(string id)
	{
		UniverseLayout? universe = GeneratedStars.Overlay.UniverseLayout;
		if (universe == null)
		{
			return null;
		}
		foreach (UniverseNebula nebula in universe.Nebulae)
		{
			if (nebula.Id == id)
			{
				return nebula;
			}
		}
		return null;
	}
	// Focuses an indexed body, in the current system or a remote one, and opens its card.
	bool FocusIndexBody(StarSystemDef star, string bodyId)
	{
		if (World?.ActiveVessel == null)
		{
			return false;
		}
		// The body counts as local only when its star is the current system and the active vessel
		// is not in interstellar transit. Any other star's bodies come from StarSystemForInfo.
		bool local = star.Id == World.Galaxy.CurrentSystemId && !World.Galaxy.IsInterstellar(World.ActiveVessel.Id);
		SolarSystem system = local ? World.SolarSystem : StarSystemForInfo(star);
		CelestialBody? body = system.TryById(bodyId);
		// Returning false lets FocusIndexEntry fall back to framing the star itself.
		if (body == null)
		{
			return false;
		}
		// The body ends up at the view centre in both paths, so its card is anchored there.
		Vector2 centre = _host.GetViewportRect().Size * 0.5f;
		if (!local)
		{
			FocusRemoteBody(star, body);
			RequestRedraw();
			KeepCardClearOfFocusedDisc(OpenRemoteBodyActionMenu(star, body, centre), body, centre);
			return true;
		}
		// Local path: the camera locks onto the body with no pan or rotation, at the scale
		// BodyFocusMetresPerPixel chooses for it.
		ReleaseRemoteCamera();
		RebaseCameraSystem(World.EvalTime);
		_galaxyZoomAnchor = null;
		_starZoomAnchor = null;
		_lockBodyId = body.Id;
		_lockVesselId = null;
		_panOffset = PreciseVec2.Zero;
		_cameraAngle = 0d;
		_rotationEngaged = false;
		_metresPerPixel = BodyFocusMetresPerPixel(system, body);
		RequestRedraw();
		KeepCardClearOfFocusedDisc(OpenBodyActionMenu(body, centre), body, centre);
		return true;
	}
	/// <summary>A card opened for a focused body must not end up over that body, so its disc on screen is added to the
	/// obstacles the card avoids when it is placed.</summary>
	void KeepCardClearOfFocusedDisc(TapActionSheet sheet, CelestialBody body, Vector2 centre)
	{
		// The disc radius in host pixels is the body's upper-bound surface radius divided by
		// metres per pixel. It is then scaled by the canvas transform's x-basis length. For
		// example, 6.4e6 m at 1e5 m/px gives 64 px, and 128 px at a canvas scale of 2. A zero
		// scale gives a radius of zero.
		Transform2D transform = _host.GetGlobalTransformWithCanvas();
		Vector2 screen = transform * centre;
		double half = _metresPerPixel > 0 ? body.MaxSurfaceRadiusUpperBound / _metresPerPixel : 0;
		double pixels = half * transform.BasisXform(Vector2.Right).Length();
		KeepOutSquare? keepOut = TapCardKeepOut.AroundDisc(screen.X, screen.Y, pixels, AppTheme.S(24f));
		if (!keepOut.HasValue)
		{
			return;
		}
		KeepOutSquare square = keepOut.Value;
		_tapCardKeepOut = new Rect2((float)square.X, (float)square.Y, (float)square.Side, (float)square.Side);
		_tapCardKeepOutView = CurrentTapCardView();
		// The obstacle list is rebuilt from the HUD's obstacles plus the keep-out square before
		// the card is told to avoid them.
		_tapCardObstacles.Clear();
		CollectHudObstacles?.Invoke(_tapCardObstacles);
		_tapCardObstacles.Add(_tapCardKeepOut.Value);
		sheet.Card.AvoidWhenPlacedBeside(_tapCardObstacles);
	}
	void FocusIndexStar(StarSystemDef system)
	{
		ReleaseRemoteCamera();
		_galaxyZoomAnchor = null;
		// The camera is anchored to this star system for later zooming. The lock stays on the
		// active vessel's primary body.
		_starZoomAnchor = system;
		_lockBodyId = World!.ActiveVessel!.PrimaryBody.Id;
		_lockVesselId = null;
		_cameraAngle = 0d;
		_rotationEngaged = false;
		_metresPerPixel = AstronomicalUnits.LightYearsToMetres(StarIndexFocusLightYearsPerPixel);
		Vector2 viewSize = _host.GetViewportRect().Size;
		// The star is placed at an action point rather than the view centre, leaving room for its
		// menu. The point is (0.5w, 0.3h) in portrait and (0.3w, 0.5h) in landscape.
		Vector2 actionCentre = AppTheme.IsPortrait ? new Vector2(viewSize.X * 0.5f, viewSize.Y * 0.30f) : new Vector2(viewSize.X * 0.30f, viewSize.Y * 0.50f);
		// In a 1000x600 landscape view the action point is (300,300), so the delta is (-200,0).
		// Subtracting it in metres moves the camera 200 px to the right of the star, and the star
		// then shows at x=300.
		Vector2 screenDelta = actionCentre - viewSize * 0.5f;
		_panOffset = GalacticPositionInActiveFrame(system.PositionLightYears)
			.Add(new Vec2D(-screenDelta.X * _metresPerPixel, -screenDelta.Y * _metresPerPixel));
		RequestRedraw();
		OpenStarActionMenu(system, actionCentre);
	}
	// Pans to a star cluster and frames its whole diameter.
	void FocusCluster(StarClusterDef cluster)
	{
		ReleaseRemoteCamera();
		_galaxyZoomAnchor = null;
		_starZoomAnchor = null;
		_lockBodyId = World!.ActiveVessel!.PrimaryBody.Id;
		_lockVesselId = null;
		_panOffset = GalacticPositionInActiveFrame(cluster.PositionLightYears);
		_cameraAngle = 0d;
		_rotationEngaged = false;
		Vector2 view = _host.GetViewportRect().Size;
		// The cluster's diameter fills 60% of the smaller view side. A 10 ly radius in a 1000x800
		// view gives 20/480, about 0.042 ly per pixel. Math.Max keeps the divisor at least 1 on a
		// zero-sized view.
		_metresPerPixel = AstronomicalUnits.LightYearsToMetres(2d * cluster.RadiusLightYears / Math.Max(1d, Math.Min(view.X, view.Y) * 0.6));
		RequestRedraw();
	}
	/// <summary>Collects one system label for this frame's common identity layout. Position is supplied separately because
	/// generated systems and local bodies have different reference frames.</summary>
	void QueueStarLabel(Vector2 marker, Vector2 at, string text, int font, Color colour, float priority, Vec2D position, bool anySide = false, float clearance = 0f, float radius = 0f, float markerAlpha = 1f, ulong? proceduralId = null)
	{
		// Labels are faded by the marker's place on screen. Ones that end up almost invisible, or
		// whose marker is faint, are dropped before they cost any layout work.
		colour.A *= StarNameCentreAlpha(marker, _host.GetViewportRect().Size);
		if (colour.A < 0.04f || markerAlpha < 0.3f)
		{
			return;
		}
		// The current candidate count is stored as the candidate's queue position.
		_starLabelCandidates.Add(new(marker, at, clearance, radius, text, font, colour, priority, anySide, _starLabelCandidates.Count, markerAlpha, proceduralId, position));
	}
	/// <summary>Places selected named-system labels within one shared budget, choosing as many directions as local label
	/// placement requires instead of an arbitrary above pass followed by a below pass.</summary>
	void FlushStarLabels(Vector2 view)
	{
		// The metric counters are read first so that only this flush's cache hits and misses are
		// reported.
		long hits = _starLabelMetrics.Hits, misses = _starLabelMetrics.Misses;
		using (PerfProbe.MeasureDeep("MapView.LabelSort")) _starLabelCandidates.Sort(StarLabelOrder);
		if (PerfProbe.DeepScopes) PerfProbe.Count("MapView.LabelCandidates", _starLabelCandidates.Count);
		// The budget is the view area divided by one label's scaled area, clamped to between 12
		// and StarLabelMaximumBudget.
		_starLabelBudget = Math.Clamp((int)(view.X * view.Y / (MapPx(1f) * MapPx(1f) * StarLabelAreaPx)), 12, StarLabelMaximumBudget);
		_starLabelsPlaced = 0;
		int proceduralPlaced = 0;
		_placedStarLabelTexts.Clear();
		foreach (StarLabelCandidate candidate in _starLabelCandidates)
		{
			if (_starLabelsPlaced >= _starLabelBudget)
			{
				break;
			}
			// Procedural systems are capped at 24 labels per flush, so named systems keep the rest
			// of the budget.
			if (candidate.ProceduralId.HasValue && proceduralPlaced >= 24)
			{
				continue;
			}
			// Skipped candidates do not use up budget: duplicate texts, procedural stars inside a
			// named nebula, and labels with no free spot.
			if (StarLabelAlreadyPlaced(candidate.Text) || (candidate.ProceduralId.HasValue && InsideNamedStarNebula(candidate.Marker)) || !TryPlaceStarLabel(candidate, view, out Vector2 at, out int side))
			{
				continue;
			}
			_starLabelsPlaced++;
			_placedStarLabelTexts.Add(candidate.Text);
			if (candidate.ProceduralId.HasValue)
			{
				proceduralPlaced++;
			}
			using (PerfProbe.MeasureDeep("MapView.LabelPresent"))
			{
				MapName? name = PresentStarName(candidate.Text, candidate.Position, Vec2D.Zero, candidate.Marker, at, candidate.Font, candidate.Colour, candidate.ProceduralId);
				if (name != null)
				{
					// The chosen side is stored on the name, so the next frame's placement tries
					// the same spot first and the label does not jump.
					name.Spot = side;
				}
			}
		}
		_starLabelCandidates.Clear();
		if (PerfProbe.DeepScopes) { PerfProbe.Count("MapView.LabelMetricHits", _starLabelMetrics.Hits - hits); PerfProbe.Count("MapView.LabelMetricMisses", _starLabelMetrics.Misses - misses); PerfProbe.Count("MapView.LabelMetricBytes", _starLabelMetrics.RetainedArrayBytes); }
	}
	/// <summary>True when the system lies inside a nebula big enough to be its own reference - then the nebula's own name is the system's name and
	/// writing it again beside the star would merely repeat it. Only drawn nebulae are known to be near, and only the largest of them have names big
	/// enough to act as references, so a small or uncharted nebula leaves its systems labelled as before.</summary>
	bool InsideNamedStarNebula(Vector2 marker)
	{
		// The size threshold is in scaled map pixels, so it tracks the map's pixel scale.
		float threshold = MapPx(NebulaNamedStarMinimumRadiusPx);
		foreach (NebulaOnScreen nebula in _nebulaeOnScreen)
		{
			if (nebula.RadiusPixels < threshold || !NebulaHoldsNamedStars(nebula.Nebula))
			{
				continue;
			}
			// The margin leaves room for the nebula's irregular edge.
			if (marker.DistanceTo(nebula.Centre) < nebula.RadiusPixels * 1.3f)
			{
				return true;
			}
		}
		return false;
	}
	/// <summary>Whether the nebula's region holds named stars, cached per nebula so it is not asked again every frame.</summary>
	static bool NebulaHoldsNamedStars(NebulaDef nebula)
	{
		// The cache is static, keyed by nebula and holding a boxed bool, so every map view shares
		// one answer per nebula.
		if (!_heldStars.TryGetValue(nebula, out object? held))
		{
			held = NebulaMapBand.HoldsNamedStars(nebula);
			_heldStars.Add(nebula, held);
		}
		return (bool)held;
	}
	bool StarLabelAlreadyPlaced(string text)
	{
		// Duplicates are matched by exact ordinal text, both against labels placed in this flush
		// and against pinned labels.
		for (int i = 0; i < _placedStarLabelTexts.Count; i++)
		{
			if (string.Equals(_placedStarLabelTexts[i], text, StringComparison.Ordinal))
			{
				return true;
			}
		}
		for (int i = 0; i < _pinnedLabels.Count; i++)
		{
			if (string.Equals(_pinnedLabels[i].Text, text, StringComparison.Ordinal))
			{
				return true;
			}
		}
		return false;
	}
	/// <summary>Chooses a free spot for the label around its marker, trying the spot the same name used before first.
	/// Only the candidate's own spot is tried unless it may sit on any side.</summary>
	bool TryPlaceStarLabel(StarLabelCandidate candidate, Vector2 view, out Vector2 at, out int side)
	{
		at = candidate.At;
		side = -1;
		float width;
		using (PerfProbe.MeasureDeep("MapView.LabelMeasure")) width = _starLabelMetrics.Measure(MapLabelFont, candidate.Text, candidate.Font).X;
		using (PerfProbe.MeasureDeep("MapView.LabelLayout"))
		{
			// The spots are: 0 the given position, 1 left at the same height, 2 centred below, 3
			// centred above, 4 right above, 5 right below, 6 left above, 7 left below. A label
			// that is not AnySide only tries spot 0.
			int spots = candidate.AnySide ? 8 : 1;
			// The previous spot only counts while the earlier name's motion has not expired.
			int previousSpot = _starNames.TryGetValue(new MapNameKey(candidate.Text, MapNameLayer.Star), out MapName? existing) && !existing.Motion.Expired ? existing.Spot : -1;
			float gap = MapPx(2f);
			Vector2 marker = candidate.Marker;
			float right = candidate.At.X;
			float left = marker.X - candidate.Clearance - width;
			// Text is positioned by its baseline, so a label below the marker adds its font size
			// to clear the marker's radius plus the gap.
			float below = marker.Y + candidate.Radius + gap + candidate.Font;
			float above = marker.Y - candidate.Radius - gap * 2f;
			for (int attempt = 0; attempt < spots; attempt++)
			{
				int spot = MapLabelGeometry.StickySpot(attempt, previousSpot, spots);
				Vector2 position = spot switch
				{
					0 => candidate.At,
					1 => new Vector2(left, candidate.At.Y),
					2 => new Vector2(marker.X - width * 0.5f, below),
					3 => new Vector2(marker.X - width * 0.5f, above),
					4 => new Vector2(right, above),
					5 => new Vector2(right, below),
					6 => new Vector2(left, above),
					_ => new Vector2(left, below),
				};
				Rect2 box = LabelBox(position, width, candidate.Font);
				if (LabelSpotFree(box, view))
				{
					// The accepted box is recorded so that later labels in this frame avoid it. On
					// failure, at keeps the candidate's position and side stays -1.
					_galaxyLabelRects.Add(box);
					at = position;
					side = spot;
					return true;
				}
			}
			return false;
		}
	}
	// Disposes a star bake's result now, or once the bake has finished.
	static void DiscardStarBake<T>(Task<T>? task) where T : IDisposable
	{
		if (task == null)
		{
			return;
		}
		// A finished bake is released now. An unfinished one is released by a continuation once it
		// ends.
		if (task.IsCompleted)
		{
			ReleaseStarBake(task);
			return;
		}
		// With CancellationToken.None and no outcome filter, the continuation runs however the
		// bake ends, so a late result is still handed to ReleaseStarBake.
		task.ContinueWith(static completed => ReleaseStarBake(completed), CancellationToken.None, TaskContinuationOptions.ExecuteSynchronously, TaskScheduler.Default);
	}
	/// <summary>Approximate memory held by a retained starfield level, charged against the history budget.</summary>
	static long StarMeshHistoryCharge(StarMeshData data, GalacticVisualLabel[] labels)
	{
		// Charged as 256 bytes, plus 304 per star across both star sets, plus the struct sizes of
		// samples, remnants and labels, plus 24 bytes and two per character for each label's text.
		// For example, 1000 stars and nothing else give 304,256.
		long charge = 256L + (data.Stars.StarCount + data.Detail.StarCount) * 304L + data.Samples.Length * (long)Unsafe.SizeOf<ProceduralStarSample>() + data.Remnants.Length * (long)Unsafe.SizeOf<MeshRemnant>() + labels.Length * (long)Unsafe.SizeOf<GalacticVisualLabel>();
		foreach (GalacticVisualLabel label in labels)
		{
			charge += 24L + label.Text.Length * 2L;
		}
		return charge;
	}
	void TrimStarMeshHistory()
	{
		long bytes = 0;
		int count = 0;
		void Account(List<StarMeshLevel> levels)
		{
			// Walking backwards keeps RemoveAt from shifting levels that are still to be visited.
			// Levels selected last time are never dropped or counted here.
			for (int i = levels.Count - 1; i >= 0; i--)
			{
				StarMeshLevel level = levels[i];
				if (level.SelectedLastTime)
				{
					continue;
				}
				// Levels with no ready result, or unused for longer than the maximum age, are
				// disposed outright. Only the remaining levels count toward the budget.
				if (level.Ready == null || _galaxyFrame - level.LastUsedFrame > StarMeshHistoryMaximumAge)
				{
					level.Dispose();
					levels.RemoveAt(i);
				}
				else
				{
					bytes += level.Ready.HistoryChargeBytes;
					count++;
				}
			}
		}
		Account(_milkyWayStarLevels);
		foreach (GalaxyFieldCaches cache in _galaxyFieldCaches.Values)
		{
			Account(cache.Levels);
		}
		// Least recently used levels across all caches are evicted until both the byte budget and
		// the 32-level cap hold. The loop stops early when only levels selected last time remain.
		while (bytes > StarMeshHistoryBudgetBytes || count > 32)
		{
			List<StarMeshLevel>? oldestOwner = null;
			int oldestIndex = -1;
			ulong oldestFrame = ulong.MaxValue;
			void FindOldest(List<StarMeshLevel> levels)
			{
				for (int i = 0; i < levels.Count; i++)
				{
					StarMeshLevel level = levels[i];
					if (!level.SelectedLastTime && level.Ready != null && level.LastUsedFrame < oldestFrame)
					{
						oldestOwner = levels;
						oldestIndex = i;
						oldestFrame = level.LastUsedFrame;
					}
				}
			}
			FindOldest(_milkyWayStarLevels);
			foreach (GalaxyFieldCaches cache in _galaxyFieldCaches.Values)
			{
				FindOldest(cache.Levels);
			}
			if (oldestOwner == null)
			{
				break;
			}
			StarMeshLevel evicted = oldestOwner[oldestIndex];
			bytes -= evicted.Ready!.HistoryChargeBytes;
			count--;
			evicted.Dispose();
			oldestOwner.RemoveAt(oldestIndex);
			PerfProbe.Count("MapView.FieldHistoryEvictions", 1);
		}
		PerfProbe.Count("MapView.FieldHistoryBytes", bytes);
		PerfProbe.Count("MapView.FieldHistoryLevels", count);
	}
	static double DefaultReference(double cellSize) => cellSize / PlanetLabelFadeInStartPx;
}
