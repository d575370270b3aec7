/*
 * Draws star clusters on the galactic map and, when zoomed in, their generated member stars.
 * DrawStarClusters culls each catalog cluster against the view, paints a mottled knot whose alpha
 * drops by the share of light its readable members already carry, and passes visible clusters to
 * DrawClusterMembers. Members come either from meshes baked on a worker task
 * (ResolveClusterMemberGeometry and BakeClusterMembers) or are drawn one by one, and both fade in
 * by the rank ranges in ClusterChunkStarts. A ClusterMemberCache keyed by catalog index holds each
 * cluster's table, geometry, glyph-light sums and names, and picking, SOI halos and nearest-member
 * lookup read it. MaterializeClusterMemberHits consumes the hit sources recorded while drawing.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using GarleZa.Core.Galaxy;
using GarleZa.Core.Maths;
using Godot;

namespace GarleZa.Engine;

internal sealed partial class MapViewController
{
	/// <summary>
	/// Draws a 48-map-pixel line from a screen point toward a world direction, fading from the
	/// given colour to transparent. It returns early when the point is off the comm screen.
	/// </summary>
	private void DrawCommStarStub(Vec2D from, Vec2D direction, Color color, float width, Vector2 view)
	{
		if (!OnCommScreen(from, view))
			return;
		Vec2D screenDirection = _commCamera.WorldDirToScreenDir(direction);
		// The negated test also rejects NaN, so Normalized is only taken on a usable direction.
		if (!(screenDirection.LengthSquared > 1e-20))
			return;
		Vec2D to = from + screenDirection.Normalized() * (double)MapPx(48f);
		_commStubPoints[0] = ToGodot(from);
		_commStubPoints[1] = ToGodot(to);
		_commStubColors[0] = color;
		// The far vertex keeps the colour with zero alpha, so the stub fades out along its length.
		_commStubColors[1] = new Color(color, 0f);
		_painter.DrawPolylineColors(_commStubPoints, _commStubColors, width, antialiased: true);
	}

	/// <summary>
	/// Builds an opaque colour by narrowing each double channel to float.
	/// </summary>
	private static Color ToColour((double R, double G, double B) rgb)
		=> new((float)rgb.R, (float)rgb.G, (float)rgb.B);

	// ===================================================================
	// Star clusters, open and globular
	// ===================================================================

	/// <summary>
	/// Draws every cluster in view as a soft knot, fading it out as its own members become
	/// readable, then draws those members when zoomed in and queues the cluster's name.
	/// </summary>
	private void DrawStarClusters(Vec2D min, Vec2D max, double lightYearsPerPixel,
		Func<Vec2D, Vector2> toScreen, Vector2 view)
	{
		// Cleared before any early return, so picking only sees clusters registered in this call.
		_clusterMemberHitSources.Clear();
		if (_galacticStarPointTexture == null)
			return;
		// wash is the complement of the band value over 20 to 60 ly per pixel. When it is within
		// 0.01 of zero nothing is drawn, and the caches are not evicted on that path either.
		float clustered = GalacticMapScale.SmoothBand(lightYearsPerPixel, 20.0, 60.0);
		float wash = 1f - clustered;
		if (wash <= 0.01f)
			return;
		float knotAlpha = wash * GalacticMapScale.InterstellarAlpha(lightYearsPerPixel);
		float memberAlpha = 1f - GalacticMapScale.GalaxyAlpha(lightYearsPerPixel);
		var clusters = StarClusterCatalog.All;
		for (int c = 0; c < clusters.Count; c++)
		{
			StarClusterDef cluster = clusters[c];
			double strengthRadius = cluster.PlummerRadiusLightYears;
			double reach = StarClusterMembers.ReachLightYears(c);
			// The cull distance is the larger of the knot's extent (2.5 Plummer radii) and the
			// members' reach. A cluster whose members spread past its knot therefore stays in play
			// while the knot itself is off-screen.
			double cull = Math.Max(strengthRadius * 2.5, reach);
			Vec2D p = cluster.PositionLightYears;
			if (p.X + cull < min.X || p.X - cull > max.X
				|| p.Y + cull < min.Y || p.Y - cull > max.Y)
				continue;
			Vector2 center = toScreen(p);
			// Knot radius in pixels, with a floor of MapPx(LagrangeFocal). For example, a 4 ly
			// Plummer radius at 0.5 ly per pixel gives 4 × 2.5 / 0.5 = 20 px.
			float radius = (float)Math.Max(strengthRadius * 2.5 / lightYearsPerPixel, (double)MapPx(LagrangeFocal));
			float richness = StarClusterLook.Richness(cluster);
			Color tint = cluster.IsOld ? GlobularClusterColour : OpenClusterColour;

			int count = StarClusterMembers.MemberCount(cluster);
			// shown is a fractional member count. Its fractional part drives the partial fade of
			// the chunk being filled.
			double shown = GalacticStarLod.VisibleClusterMembers(reach, count, lightYearsPerPixel);
			float knotReceiptAlpha = knotAlpha * richness * 0.85f;
			double unresolvedKnotLight = knotReceiptAlpha
				* ClusterKnotLightPerSquareRadius * radius * radius;
			// Member light is only counted once this cluster's cache has a ready level. Until then
			// it is 0, so the knot keeps its full washed alpha.
			double readableMemberLight = _clusterMemberCaches.TryGetValue(c, out var warmCache)
				&& warmCache.HasReadyLevel
				? ClusterMemberGlyphLight(warmCache, shown, lightYearsPerPixel)
				: 0d;
			float viewLength = view.Length();
			// The knot alpha is first reduced by the share of its light already resolved into
			// member glyphs. It is then passed through Readable with 0.15 and a band over the
			// knot's radius between 0.6 and 2 view diagonals.
			float fundedKnotAlpha = UnresolvedLight.Readable(
				UnresolvedLight.WashAlpha(
					knotReceiptAlpha,
					UnresolvedLight.ResolvedShare(unresolvedKnotLight, readableMemberLight)),
				0.15f,
				GalacticMapScale.SmoothBand(radius, viewLength * 0.6f, viewLength * 2f));
			if (fundedKnotAlpha > 0.005f)
			{
				// Uses the dedicated knot texture when it exists and falls back to the point
				// texture otherwise. The white texture is tinted by the modulate colour.
				_painter.DrawTextureRect(
					_clusterKnotTexture ?? _galacticStarPointTexture,
					new Rect2(center - new Vector2(radius, radius),
						new Vector2(radius * 2f, radius * 2f)),
					false,
					new Color(tint, fundedKnotAlpha),
					false);
			}

			// Members are drawn only once at least half a member is shown. Their alpha is also
			// scaled by wash, so they leave along with the knot.
			if (memberAlpha > 0.001f && shown >= 0.5)
				DrawClusterMembers(c, shown, memberAlpha * wash, lightYearsPerPixel,
					min, max, toScreen, view);

			// Name alpha is the product of a band over 4 to 10 map pixels of radius and the
			// complement of a band over 0.5 to 1.2 view diagonals.
			float nameAlpha = knotAlpha * GalacticMapScale.SmoothBand(radius,
				MapPx(4f), MapPx(10f)) * (1f - GalacticMapScale.SmoothBand(radius,
				viewLength * 0.5f, viewLength * 1.2f));
			if (!(nameAlpha > 0.001f))
				continue;
			// The gap is 70% of the radius, capped at 12% of the view diagonal. The name sits that
			// far up and to the right of centre, plus 4 map pixels.
			float textGap = Math.Min(radius * 0.7f, view.Length() * 0.12f);
			Vector2 namePos = center + new Vector2(textGap + MapPx(4f), -textGap);
			// Richness is added to the label priority, so richer clusters rank higher against
			// other labels.
			QueueStarLabel(
				center, namePos, cluster.Name,
				MapFont(9), new Color(tint, nameAlpha * 0.85f),
				ClusterNameLabelPriority + richness, p, false, 0f, 0f);
		}

		// Runs after the loop, once DrawClusterMembers has stamped LastFrame on every cache used
		// this frame.
		EvictClusterMemberCaches();
	}

	/// <summary>
	/// The glyph light of the first <paramref name="shown"/> members, interpolated from the
	/// cached running sums and scaled by how far the star glyphs have grown at this zoom.
	/// </summary>
	private double ClusterMemberGlyphLight(ClusterMemberCache cache, double shown, double lightYearsPerPixel)
	{
		// Returns 0 when the table is still missing or nothing is shown.
		var table = cache.Table;
		if (table == null || shown <= 0)
			return 0;
		// The running sums are built once per cache and stored on it.
		double[] ceiling = cache.GlyphLight ?? (cache.GlyphLight = BuildClusterGlyphLight(table));
		// ceiling.Length - 1 equals the member count, so shown is clamped to the table. With shown
		// = 2.5, the result lies halfway between the sums for 2 and 3 members.
		double index = Math.Min(shown, ceiling.Length - 1);
		int lower = (int)index;
		double raw = lower + 1 < ceiling.Length
			? ceiling[lower] + (ceiling[lower + 1] - ceiling[lower]) * (index - lower)
			: ceiling[lower];
		// Raw light is scaled by the square of the glyph growth, as for an area.
		double growth = GalacticStarLod.StarGlyphGrowth(lightYearsPerPixel) * MapPx(1f);
		return raw * growth * growth;
	}

	/// <summary>Running sums, by rank, of the glyph light of the members that are present.</summary>
	private double[] BuildClusterGlyphLight(StarClusterMembers.Table table)
	{
		// light[k] is the summed glyph light of ranks 0 to k-1. light[0] stays 0, and absent ranks
		// add nothing.
		var light = new double[table.Count + 1];
		for (int rank = 0; rank < table.Count; rank++)
		{
			light[rank + 1] = light[rank] + (table.IsPresent(rank)
				? GalacticStarLod.StarGlyphLight(ClusterMemberBrightness(table, rank), double.MaxValue)
				: 0);
		}
		return light;
	}

	/// <summary>
	/// The knot shared by every cluster: a bright Gaussian core over a wide, faint pedestal,
	/// its light broken up by two octaves of value noise so it reads as many stars rather
	/// than a blur.
	/// </summary>
	private static Texture2D BuildClusterKnotTexture()
	{
		// The texture is 256 by 256 RGBA8. Half maps pixel 0 to -1 and pixel 255 to +1 on each
		// axis.
		const int Size = 256;
		const float Half = 127.5f;
		var image = Image.CreateEmpty(Size, Size, true, Image.Format.Rgba8);
		for (int y = 0; y < Size; y++)
		{
			for (int x = 0; x < Size; x++)
			{
				float u = (x - Half) / Half;
				float v = (y - Half) / Half;
				float r2 = u * u + v * v;
				// A narrow Gaussian core plus a weighted, wider term, clamped to [0,1].
				float falloff = Math.Clamp(MathF.Exp(-r2 * 8.5f)
					+ OpenOrbitEndAlpha * MathF.Exp(-r2 * DepositRingRadiusPx), 0f, 1f);
				float s = x / 256f;
				float t = y / 256f;
				// Two noise octaves, at 5 and 11 lattice cells across the texture, use different
				// salts so they do not line up. Their weights sum to 1, which keeps noise within
				// [0,1].
				float noise = 0.65f * KnotValueNoise(s * 5f, t * 5f, 11)
					+ 0.35f * KnotValueNoise(s * 11f, t * 11f, 37);
				// mottle ranges from 0.65 to 1.35 around the falloff.
				float mottle = 1f + 0.35f * (2f * noise - 1f);
				// Pixels are white, with the shape stored only in alpha, so each cluster's tint is
				// applied at draw time.
				image.SetPixel(x, y, new Color(1f, 1f, 1f, Math.Clamp(falloff * mottle, 0f, 1f)));
			}
		}
		// Mipmaps keep the knot smooth when it is drawn small.
		image.GenerateMipmaps(false);
		return ImageTexture.CreateFromImage(image);
	}

	/// <summary>Smoothed value noise on a hashed integer lattice, in [0,1].</summary>
	private static float KnotValueNoise(float x, float y, int salt)
	{
		// Hashes a lattice point and salt into [0,1] using wrapping integer multiplies and
		// unsigned shifts. Only the low 16 bits are kept.
		float Hash(int ix, int iy, int s)
		{
			int h = ix * 374761393 + iy * 668265263 + s * 982451653;
			int mixed = (h ^ h >>> 13) * 1274126177;
			return (uint)((mixed ^ mixed >>> LagrangeGridCells) & 65535) / 65535f;
		}
		int x0 = (int)MathF.Floor(x);
		int y0 = (int)MathF.Floor(y);
		float fx = x - x0;
		float fy = y - y0;
		// Smoothstep weights (3f² − 2f³) make the value change smoothly across cell edges.
		fx = fx * fx * (3f - 2f * fx);
		fy = fy * fy * (3f - 2f * fy);
		// Bilinear blend of the four corner hashes, first along x and then along y.
		float bottom = Hash(x0, y0, salt) + (Hash(x0 + 1, y0, salt) - Hash(x0, y0, salt)) * fx;
		float top = Hash(x0, y0 + 1, salt) + (Hash(x0 + 1, y0 + 1, salt) - Hash(x0, y0 + 1, salt)) * fx;
		return bottom + (top - bottom) * fy;
	}

	/// <summary>How far chunk <paramref name="chunk"/> of the members has faded in, in [0,1].</summary>
	private static float ClusterChunkAlpha(int chunk, double shown, int count)
	{
		// A chunk covers ranks [start, end), with end clipped to count. For start 100, end 200 and
		// shown 150, the result is 0.5.
		int start = ClusterChunkStarts[chunk];
		int end = Math.Min(ClusterChunkStarts[chunk + 1], count);
		// A chunk emptied by clipping counts as fully in or fully out.
		if (end <= start)
			return shown >= start ? 1f : 0f;
		return (float)Math.Clamp((shown - start) / (end - start), 0d, 1d);
	}

	/// <summary>
	/// The number of members up to the end of the last chunk, in order, that has faded in
	/// at least 0.3.
	/// </summary>
	private static int SolidClusterMembers(double shown, int count)
	{
		// Walks the chunks in order and stops at the first one below 0.3. The result is therefore
		// a prefix of ranks ending on a chunk boundary, clipped to count.
		int solid = 0;
		for (int chunk = 0;
			chunk + 1 < ClusterChunkStarts.Length &&
				ClusterChunkStarts[chunk] < count;
			chunk++)
		{
			if (ClusterChunkAlpha(chunk, shown, count) < 0.3f)
				break;
			solid = ClusterChunkStarts[chunk + 1];
		}
		return Math.Min(solid, count);
	}

	// ===================================================================
	// Cluster members
	// ===================================================================

	/// <summary>
	/// Draws a cluster's generated members: as baked meshes when close, otherwise one by one,
	/// then registers the solid ones for picking and labels them.
	/// </summary>
	private void DrawClusterMembers(int clusterIndex, double shown, float alpha,
		double lightYearsPerPixel, Vec2D min, Vec2D max, Func<Vec2D, Vector2> toScreen,
		Vector2 view)
	{
		var cluster = StarClusterCatalog.All[clusterIndex];
		// The cache is created on the first draw and then reused across frames.
		if (!_clusterMemberCaches.TryGetValue(clusterIndex, out var cache))
		{
			cache = new ClusterMemberCache { Cluster = clusterIndex };
			_clusterMemberCaches[clusterIndex] = cache;
		}
		// Stamping the frame keeps this cache from being evicted after the cluster loop.
		cache.LastFrame = _galaxyFrame;
		int count = StarClusterMembers.MemberCount(cluster);
		// near is the batched-field alpha while the view centre is within ClusterMeshReachPx
		// pixels of the cluster centre, and 0 otherwise.
		float near = (((min + max) * 0.5 - cluster.PositionLightYears).Length / lightYearsPerPixel)
			< ClusterMeshReachPx
				? GalacticStarLod.BatchedFieldAlpha(lightYearsPerPixel) : 0f;
		// The mesh path also runs when no table exists yet, because the table arrives with the
		// finished bake.
		if (near > 0.001f || cache.Table == null)
		{
			var field = ResolveClusterMemberGeometry(cache);
			// The scale is the cluster's reach, at least 1 ly, capped at a tenth of
			// ClusterMeshReachPx converted to light years.
			double scale = Math.Min(Math.Max(1.0,
					StarClusterMembers.ReachLightYears(clusterIndex)),
				lightYearsPerPixel * ClusterMeshReachPx * 0.1);
			var transform = LightYearMeshTransform(cluster.PositionLightYears, scale, toScreen);
			var (_, _, nearAlpha, coarseAlpha) = GalacticStarLod.MeshLevels(lightYearsPerPixel);
			// Near and coarse levels are both drawn, each with its own alpha from MeshLevels and
			// scaled by near.
			DrawClusterMemberGeometry(field, alpha * near * nearAlpha, coarse: false,
				shown, count, transform, lightYearsPerPixel, toScreen, view);
			DrawClusterMemberGeometry(field, alpha * near * coarseAlpha, coarse: true,
				shown, count, transform, lightYearsPerPixel, toScreen, view);
		}
		var table = cache.Table;
		if (table == null)
			return;
		// One-by-one drawing cross-fades with the meshes at alpha × (1 − near), and is skipped
		// once the meshes are fully in.
		if (near < 0.999f)
			DrawClusterMembersOneByOne(table, shown, alpha * (1f - near),
				lightYearsPerPixel, min, max, toScreen);
		int solid = SolidClusterMembers(shown, table.Count);
		// Picking is registered only at 0.5 ly per pixel or closer and with alpha of at least 0.3.
		// Every cluster registering in a frame passes the same projection and bounds from
		// DrawStarClusters, so overwriting these fields keeps them consistent.
		if (lightYearsPerPixel <= 0.5
			&& alpha >= 0.3f && solid > 0)
		{
			_clusterMemberHitSources.Add((table, solid));
			_clusterMemberHitProjection = toScreen;
			_clusterMemberHitView = view;
			_clusterMemberHitMin = min;
			_clusterMemberHitMax = max;
		}
		DrawClusterMemberLabels(cache, table, solid, shown, alpha, lightYearsPerPixel,
			min, max, toScreen, view);
	}

	private void DrawClusterMembersOneByOne(StarClusterMembers.Table table, double shown,
		float alpha, double lightYearsPerPixel, Vec2D min, Vec2D max,
		Func<Vec2D, Vector2> toScreen)
	{
		// The scratch rank list is shared by several methods, so it is cleared before each query.
		_clusterMemberRanks.Clear();
		table.QueryRectInto(min, max, int.MaxValue, _clusterMemberRanks);
		foreach (int rank in _clusterMemberRanks)
		{
			if (PreviewOwnsStar(table.Identity(rank)))
				continue;
			// Linear search for the chunk holding the rank. It relies on a later boundary in
			// ClusterChunkStarts exceeding every rank.
			int chunk = 0;
			while (ClusterChunkStarts[chunk + 1] <= rank)
				chunk++;
			float chunkAlpha = ClusterChunkAlpha(chunk, shown, table.Count) * alpha;
			if (chunkAlpha <= 0.001f)
				continue;
			// The identity is recorded in _drawnIndividualStarIds for every member drawn singly,
			// including remnants.
			_drawnIndividualStarIds.Add(table.Identity(rank));
			var generated = GeneratedStars.Appearance(table, rank);
			var pos = toScreen(table.Position(rank));
			if (generated.IsBlackHole)
			{
				DrawGeneratedBlackHole(pos, generated.Brightness, chunkAlpha, lightYearsPerPixel);
				continue;
			}
			if (generated.IsNeutronStar)
			{
				DrawGeneratedNeutronStar(pos, table.Identity(rank),
					generated.Brightness, chunkAlpha, lightYearsPerPixel);
				continue;
			}
			// A member's SOI radius is passed only when zoomed in past
			// InsideSoiMaxLightYearsPerPixel. Otherwise 0 is passed.
			DrawStarGlyph(pos, generated.Brightness,
				ProceduralStarColour(generated.TemperatureK), chunkAlpha, lightYearsPerPixel,
				lightYearsPerPixel <= GalacticStarLod.InsideSoiMaxLightYearsPerPixel(_viewHalfShortPx)
					? table.SoiLightYears(rank) : 0d);
		}
	}

	private void DrawClusterMemberGeometry(ClusterMemberGeometry level, float alpha,
		bool coarse, double shown, int count, Transform2D transform,
		double lightYearsPerPixel, Func<Vec2D, Vector2> toScreen, Vector2 view)
	{
		// Does nothing while the level is missing or has no uploaded meshes.
		var meshes = level?.Ready;
		if (meshes == null || alpha <= 0.001f)
			return;
		// Chunks cover ascending ranks and fade in in order, so the first faded chunk ends the
		// loop.
		for (int chunk = 0; chunk < meshes.Length && ClusterChunkStarts[chunk] < count; chunk++)
		{
			float chunkAlpha = ClusterChunkAlpha(chunk, shown, count) * alpha;
			if (chunkAlpha <= 0.001f)
				break;
			var mesh = meshes[chunk];
			if (mesh != null)
				_painter.DrawMesh(mesh, _galacticStarPointTexture, transform,
					new Color(1f, 1f, 1f, coarse ? -chunkAlpha : chunkAlpha));
			DrawMeshRemnants(level.Remnants[chunk], chunkAlpha, lightYearsPerPixel,
				toScreen, view);
		}
	}

	private ClusterMemberGeometry ResolveClusterMemberGeometry(ClusterMemberCache cache)
	{
		var geometry = cache.Geometry;
		// The pending bake is polled each frame. Once it is done, its chunks are uploaded to
		// ArrayMesh on this thread.
		if (geometry.Pending is { IsCompleted: true } finished)
		{
			geometry.Pending = null;
			if (finished.IsCompletedSuccessfully)
			{
				using (PerfProbe.Measure("MapView.ClusterMemberUpload"))
				using (var bake = finished.Result)
				{
					var meshes = new ArrayMesh[bake.Chunks.Length];
					for (int i = 0; i < meshes.Length; i++)
						meshes[i] = bake.Chunks[i].StarCount > 0
							? UploadStarQuads(bake.Chunks[i])
							: null;
					geometry.Ready = meshes;
					geometry.Remnants = bake.Remnants;
					// The bake's table is adopted only if none is held yet.
					cache.Table ??= bake.Table;
				}
			}
			else
			{
				// Setting Failed stops later calls from starting another bake for this cache.
				geometry.Failed = true;
				GD.PushWarning("Cluster member bake failed: "
					+ finished.Exception?.GetBaseException().Message);
			}
		}
		// A new bake starts only when nothing is ready, pending or failed, so at most one bake per
		// cache is in flight.
		if (geometry.Ready == null && geometry.Pending == null && !geometry.Failed)
		{
			int cluster = cache.Cluster;
			// GeneratedStars is copied into a local, so the worker uses the instance current when
			// it was scheduled.
			var stars = GeneratedStars;
			// Counts in-flight mesh jobs. The finally block decrements the count even if the bake
			// throws.
			Interlocked.Increment(ref _starMeshJobsInFlight);
			geometry.Pending = Task.Run(() =>
			{
				using var attribute =
					PerfProbe.MeasureWorkerAllocation("MapView.ClusterMemberBake");
				try
				{
					// The overlay's deep-sky catalog is put in use for the bake, and the scope
					// closes when the worker returns.
					using var deepSky = GarleZa.Core.Galaxy.DeepSkyCatalog.Use(stars.Overlay.DeepSky);
					return BakeClusterMembers(cluster, stars, _starMeshBuffers);
				}
				finally
				{
					Interlocked.Decrement(ref _starMeshJobsInFlight);
				}
			});
		}
		// Raises the awaiting-upload flag while a bake is still running.
		if (geometry.Pending != null)
			_starMeshAwaitingUpload = true;
		return geometry;
	}

	/// <summary>
	/// Bakes a cluster's generated members, chunk by chunk, into star quads placed relative
	/// to the cluster's centre. Remnants are kept apart so they can be drawn one by one.
	/// </summary>
	private static ClusterMemberBake BakeClusterMembers(int clusterIndex,
		GeneratedStarMapCache stars, StarMeshBuffers buffers)
	{
		// Each chunk takes two passes. The first counts non-remnant generated members and gathers
		// remnants, so the quad arrays are sized exactly. The second writes the quads. Offsets are
		// taken from the cluster centre, which keeps the float vertex coordinates small.
		var table = StarClusterMembers.For(clusterIndex);
		var relative = table.Cluster.PositionLightYears;
		var chunks = new StarMeshArrays[ClusterChunkStarts.Length - 1];
		var remnants = new MeshRemnant[chunks.Length][];
		for (int chunk = 0; chunk < chunks.Length; chunk++)
		{
			int from = Math.Min(ClusterChunkStarts[chunk], table.Count);
			int to = Math.Min(ClusterChunkStarts[chunk + 1], table.Count);
			int presentCount = 0;
			List<MeshRemnant> chunkRemnants = null;
			for (int rank = from; rank < to; rank++)
			{
				if (!table.IsGenerated(rank))
					continue;
				var generated = stars.Appearance(table, rank);
				if (MeshRemnant.Is(generated))
					(chunkRemnants ??= new()).Add(MeshRemnant.Of(table, rank, generated));
				else
					presentCount++;
			}
			// Chunks without remnants get an empty array rather than null, so Remnants[chunk] can
			// be drawn directly.
			remnants[chunk] = chunkRemnants?.ToArray() ?? Array.Empty<MeshRemnant>();
			if (presentCount == 0)
			{
				chunks[chunk] = StarMeshArrays.Empty;
				continue;
			}
			var arrays = new StarMeshArrays(buffers, presentCount);
			int write = 0;
			for (int rank = from; rank < to; rank++)
			{
				if (!table.IsGenerated(rank))
					continue;
				var generated = stars.Appearance(table, rank);
				if (MeshRemnant.Is(generated))
					continue;
				double brightness = generated.Brightness;
				var offset = table.Position(rank) - relative;
				// The quad size is 1.65 × the glyph radius. For example, a 4 px radius gives 6.6.
				float itemSize = (float)(GalacticStarLod.StarGlyphRadiusPixels(brightness) * 0.55
					* 3.0);
				var colour = new Color(ProceduralStarColour(generated.TemperatureK),
					GalacticStarLod.StarGlyphAlpha(brightness));
				var centre = new Vector2((float)offset.X, (float)offset.Y);
				WriteExpandableStarQuad(arrays, write++, centre, itemSize, colour);
			}
			chunks[chunk] = arrays;
		}
		return new ClusterMemberBake(table, chunks, remnants);
	}

	private float ClusterMemberBrightness(StarClusterMembers.Table table, int rank)
		=> GeneratedStars.Appearance(table, rank).Brightness;

	private void DrawClusterMemberLabels(ClusterMemberCache cache,
		StarClusterMembers.Table table, int solid, double shown, float alpha,
		double lightYearsPerPixel, Vec2D min, Vec2D max, Func<Vec2D, Vector2> toScreen,
		Vector2 view)
	{
		int font = MapFont(9);
		// Pinned labels for the stellar target and the current system are drawn only when the
		// batched field has faded out. The current system's label is skipped while the vessel is
		// interstellar.
		if (GalacticStarLod.BatchedFieldAlpha(lightYearsPerPixel) <= 0.001f)
		{
			DrawPinnedClusterMemberLabel(cache, table, _pinnedTargetMember,
				World.StellarTarget?.StarSystemId, shown, alpha, lightYearsPerPixel,
				toScreen, view, font);
			if (!World.Galaxy.IsInterstellar(World.ActiveVessel.Id))
				DrawPinnedClusterMemberLabel(cache, table, _pinnedCurrentMember,
					World.Galaxy.CurrentSystemId, shown, alpha, lightYearsPerPixel,
					toScreen, view, font);
		}
		float labelAlpha = GalacticMapScale.StarLabelAlpha(lightYearsPerPixel) * alpha;
		// General member names need visible label alpha, a close enough zoom and at least one
		// solid member.
		if (labelAlpha <= 0.001f || lightYearsPerPixel > ClusterMemberNamesLightYearsPerPixel
			|| solid <= 0)
			return;
		_clusterMemberRanks.Clear();
		// Only the solid prefix of ranks is queried.
		table.QueryRectInto(min, max, solid, _clusterMemberRanks);
		// If more than six candidates are in view, no member names are drawn at all.
		if (_clusterMemberRanks.Count > 6)
			return;
		// Sorted by rank, so the lowest ranks are labelled first, at most three of them and only
		// those on screen.
		_clusterMemberRanks.Sort();
		int drawn = 0;
		foreach (int rank in _clusterMemberRanks)
		{
			if (drawn >= 3)
				return;
			if (PreviewOwnsStar(table.Identity(rank)))
				continue;
			var screen = toScreen(table.Position(rank));
			if (screen.X < 0 || screen.Y < 0 || screen.X > view.X || screen.Y > view.Y)
				continue;
			drawn++;
			QueueStarLabel(screen, screen + new Vector2(MapPx(6f), -MapPx(5f)),
				ClusterMemberName(cache, table, rank), font,
				new Color(ProceduralStarColour(GeneratedStars.Appearance(table, rank).TemperatureK),
					labelAlpha * LoadedStarLabelAlpha),
				GeneratedMemberLabelPriority + ClusterMemberBrightness(table, rank),
				table.Position(rank));
		}
	}

	private void DrawPinnedClusterMemberLabel(ClusterMemberCache cache,
		StarClusterMembers.Table table, PinnedClusterMember pinned, string id, double shown,
		float alpha, double lightYearsPerPixel, Func<Vec2D, Vector2> toScreen,
		Vector2 view, int font)
	{
		// Only ids starting with "cl:" refer to cluster members. The current system is skipped
		// while its name is drawn locally.
		if (id is null || !id.StartsWith("cl:", StringComparison.Ordinal)
			|| id == World.Galaxy.CurrentSystemId && CurrentNameOwnedLocally(lightYearsPerPixel))
			return;
		pinned.Update(id);
		// The pinned id resolves to a cluster and rank, which must belong to this table and be
		// generated.
		if (pinned.Cluster != table.ClusterIndex || !table.IsGenerated(pinned.Rank))
			return;
		int rank = pinned.Rank;
		if (PreviewOwnsStar(table.Identity(rank)))
			return;
		int chunk = 0;
		while (ClusterChunkStarts[chunk + 1] <= rank)
			chunk++;
		float renderAlpha = alpha * ClusterChunkAlpha(chunk, shown, table.Count);
		// The label requires the member's effective glyph alpha to reach 0.3.
		if (renderAlpha * GalacticStarLod.StarGlyphAlpha(ClusterMemberBrightness(table, rank)) < 0.3f)
			return;
		var screen = toScreen(table.Position(rank));
		if (screen.X < 0 || screen.Y < 0 || screen.X > view.X || screen.Y > view.Y)
			return;
		string text = ClusterMemberName(cache, table, rank);
		var anchorScreen = screen + new Vector2(MapPx(6f), -MapPx(5f));
		// PlaceLabel may move the anchor. When it returns false, no label is shown.
		if (!PlaceLabel(screen, ref anchorScreen, text, font, pinned: true, view))
			return;
		PresentStarName(text, table.Position(rank), Vec2D.Zero, screen, anchorScreen,
			font, new Color(ProceduralStarColour(GeneratedStars.Appearance(table, rank).TemperatureK),
				renderAlpha * LoadedStarLabelAlpha), null, MapNameLayer.Star);
	}

	private string ClusterMemberName(ClusterMemberCache cache,
		StarClusterMembers.Table table, int rank)
	{
		// The names array is allocated per cache and filled lazily. An edited name takes
		// precedence over the table's name.
		cache.Names ??= new string[table.Count];
		return cache.Names[rank] ??= GeneratedStars.Edited(table, rank)?.Name
			?? table.Name(rank);
	}

	private void MaterializeClusterMemberHits()
	{
		// Uses the hit sources recorded by DrawClusterMembers and clears them at the end.
		if (_clusterMemberHitSources.Count == 0 || _clusterMemberHitProjection == null)
			return;
		var viewport = new Rect2(0, 0, _clusterMemberHitView.X, _clusterMemberHitView.Y);
		float radius = MapPx(12f);
		// The current system's member is excluded from picking. If the vessel is interstellar or
		// the id does not parse, the pair (-1, -1) matches no member.
		var (resolvedCluster, resolvedRank) =
			World.Galaxy.IsInterstellar(World.ActiveVessel.Id)
			|| !GarleZa.Core.Galaxy.StarClusterMembers.TryParseId(World.Galaxy.CurrentSystemId, out int currentCluster, out int currentRank)
				? (-1, -1) : (currentCluster, currentRank);
		foreach (var source in _clusterMemberHitSources)
		{
			var table = source.Item1;
			int clusterIndex = table.ClusterIndex;
			_clusterMemberRanks.Clear();
			table.QueryRectInto(_clusterMemberHitMin, _clusterMemberHitMax,
				source.Item2, _clusterMemberRanks);
			foreach (int rank in _clusterMemberRanks)
			{
				if (clusterIndex == resolvedCluster && rank == resolvedRank
					|| PreviewOwnsStar(table.Identity(rank)))
					continue;
				var screen = _clusterMemberHitProjection(table.Position(rank));
				if (viewport.HasPoint(screen))
					_starHitRegions.Add(new(
						new StarHitTarget(table, rank), screen, radius));
			}
		}
		_clusterMemberHitSources.Clear();
	}

	private void DrawClusterMemberSoiHalos(Vec2D min, Vec2D max, double lightYearsPerPixel,
		double fadeStartPx, double fadeEndPx, GarleZa.Core.Galaxy.StarSystemDef currentDef,
		Vec2D rootRelMetres, MapViewCamera cam, Vector2 view)
	{
		// 1 / lightYearsPerPixel is pixels per light year. When even a 1 ly SOI would be below the
		// fade start, the method returns early.
		if (1.0 / lightYearsPerPixel < fadeStartPx)
			return;
		var clusters = StarClusterCatalog.All;
		for (int c = 0; c < clusters.Count; c++)
		{
			var centre = clusters[c].PositionLightYears;
			// The cull margin is the members' reach plus 1 ly.
			double cluster = StarClusterMembers.ReachLightYears(c) + 1.0;
			if (centre.X + cluster < min.X || centre.X - cluster > max.X
				|| centre.Y + cluster < min.Y || centre.Y - cluster > max.Y)
				continue;
			// Only clusters whose table is already held are used, so no bake is started here.
			var table = HeldClusterTable(c);
			if (table == null)
				continue;
			double soi = table.MaximumSoiLightYears;
			if (soi / lightYearsPerPixel < fadeStartPx)
				continue;
			_clusterMemberRanks.Clear();
			// The query rectangle is widened by the largest SOI, so halos of stars just outside
			// the view that reach into it are still drawn.
			table.QueryRectInto(min - new Vec2D(soi, soi), max + new Vec2D(soi, soi),
				int.MaxValue, _clusterMemberRanks);
			foreach (int rank in _clusterMemberRanks)
				DrawStellarSoiHalo(table.Position(rank), table.SoiLightYears(rank),
					lightYearsPerPixel, fadeStartPx, fadeEndPx,
					currentDef, rootRelMetres, cam, view);
		}
	}

	private StarClusterMembers.Table HeldClusterTable(int clusterIndex)
		=> _clusterMemberCaches.TryGetValue(clusterIndex, out var cache) ? cache.Table : null;

	private bool TryNearestHeldClusterMember(Vec2D point, double maximumDistance,
		out StarClusterMembers.Table table, out int rank)
	{
		table = null;
		rank = -1;
		// bestDistance shrinks as matches are found, which tightens the search for the remaining
		// caches. For example, with a 5 ly maximum and a hit at 2 ly, a later cluster is only
		// searched if its centre lies within its reach plus 2 ly.
		double bestDistance = maximumDistance;
		foreach (var cache in _clusterMemberCaches.Values)
		{
			var held = cache.Table;
			if (held == null)
				continue;
			double limit = held.ReachLightYears + bestDistance;
			if ((point - held.Cluster.PositionLightYears).LengthSquared > limit * limit)
				continue;
			int found = held.Nearest(point, bestDistance, 16384);
			if (found < 0)
				continue;
			bestDistance = (held.Position(found) - point).Length;
			table = held;
			rank = found;
		}
		return rank >= 0;
	}
}
