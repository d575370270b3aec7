using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Godot;
using GarleZa.Core.Bodies;
using GarleZa.Core.Galaxy;
using GarleZa.Core.Maths;
using Color = Godot.Color;

namespace GarleZa.Engine;

/// <summary>
/// Renders the star map: bodies, orbits, labels, Lagrange points and
/// navigation markers.
/// </summary>
internal sealed partial class MapViewController
{
	/// <summary>
	/// A finished haze bake: the texture and the region it was baked for.
	/// </summary>
	private sealed partial record CosmicHazeBake(ImageTexture Texture, CosmicHazeBaker.Region Region);

	/// <summary>
	/// A haze bake in flight: the region asked for, the background job producing
	/// its bytes, and the token source that cancels it.
	/// </summary>
	private sealed record CosmicHazeRequest(CosmicHazeBaker.Region Region, Task<byte[]> Job, CancellationTokenSource Cancel);

	/// <summary>
	/// Identifies one cached orbit label: the kind of site, an optional id and an index.
	/// </summary>
	private readonly record struct OrbitLabelKey(OrbitLabelSite Site, string? Id = null, int Index = 0);

	/// <summary>
	/// Fade state of one orbit label: where it is shown, its current opacity and
	/// the frame it was last drawn.
	/// </summary>
	private sealed class OrbitLabelSpot
	{
		public int Shown;
		public float Alpha;
		public ulong Draw;
	}

	/// <summary>
	/// Tests a rectangle against one craft keepout from the grid.  A struct so
	/// the query needs no allocation.
	/// </summary>
	private readonly struct CraftKeepoutTest(List<Vector3> keepouts, Rect2 rect) : KeepoutRectGrid.IIndexTest
	{
		/// <summary>
		/// The index is used directly on keepouts, so every index the grid hands back must be valid
		/// for this list.
		/// </summary>
		public bool Test(int index) => TouchesKeepout(keepouts[index], rect);
	}

	/// <summary>A rolling record of recent map draw times, for the debug readout.</summary>
	private sealed class DrawStats
	{
		private readonly double[] _samples = new double[120];
		private int _next;
		private int _count;

		public void Record(double milliseconds)
		{
			_samples[_next] = milliseconds;
			// Wraps around so the newest sample overwrites the oldest. With 120 slots, the 121st
			// call writes slot 0 again and the summary covers only the latest 120 frames.
			_next = (_next + 1) % _samples.Length;
			// _count stops growing at the buffer length. It tells Summary how many slots hold real
			// samples.
			if (_count < _samples.Length)
			{
				_count++;
			}
		}

		/// <summary>(mean ms, worst ms, samples) over the recorded frames.</summary>
		public (double Mean, double Worst, int Samples) Summary()
		{
			var sum = 0.0;
			var worst = 0.0;
			// Slots are read in storage order, not time order. That is fine here: before the first
			// wrap, slots 0 to _count-1 are exactly the written ones, and after it every slot is
			// used. A mean and a maximum do not depend on order.
			for (var i = 0; i < _count; i++)
			{
				sum += _samples[i];
				if (_samples[i] > worst)
				{
					worst = _samples[i];
				}
			}
			// With nothing recorded this returns (0, 0, 0) rather than dividing by zero.
			return (_count > 0 ? sum / _count : 0.0, worst, _count);
		}
	}

	/// <summary>The cache and the builder's scratch for one field.</summary>
	private sealed class GalaxyFieldCaches
	{
		public required GalaxyStarField Field;
		public required Func<StarMeshRegion, float, bool, GeneratedStarMapCache, StarMeshBuffers, StarMeshData> Bake;
		public readonly List<StarMeshLevel> Levels = new(3);
		/// <summary>
		/// Starts as an empty array rather than null, so it can be read before any samples are
		/// assigned.
		/// </summary>
		public ProceduralStarSample[] DotSamples = [];
		public ulong LastFrame;
	}

	/// <summary>A habitable-zone label placed on screen this frame: the star it belongs to,
	/// where it sits, its opacity, the zone's inner and outer radii in pixels and whether it is stable.</summary>
	private readonly record struct HabitableZoneLabelSpot(
		string StarId, Vector2 Centre, float Alpha, float InnerPx, float OuterPx, bool Stable);

	/// <summary>Identifies one cached map name: its text and the layer it is drawn on.</summary>
	private readonly record struct MapNameKey(string Text, MapNameLayer Layer);

	/// <summary>A map name as it is laid out: its text, styling, anchors and optional caption.</summary>
	private sealed class MapName
	{
		/// <summary>The name's text.</summary>
		public string Text = "";

		public int Spot = -1;

		public MapNameMotion Motion;

		public Color Colour;

		public int Font;

		/// <summary>The laid-out width of the text.</summary>
		public float Width;

		/// <summary>The anchor position in metres.</summary>
		public Vec2D AnchorMetres;

		/// <summary>The anchor position in light-years.</summary>
		public Vec2D AnchorLightYears;

		public string? Caption;

		public int CaptionFont;

		/// <summary>Where the caption sits relative to the text.</summary>
		public Vector2 CaptionOffset;

		public float CaptionShare;

		public ulong? ProceduralId;
	}

	/// <summary>A Lagrange point drawn this frame: its primary and secondary bodies, its number,
	/// whether it is stable, and its on-screen centre and bounds.</summary>
	private readonly record struct LagrangeHit(
		CelestialBody Primary,
		CelestialBody Secondary,
		int Number,
		bool Stable,
		Vector2 Centre,
		Rect2 Bounds);

	/// <summary>
	/// A navigation marker for a Lagrange point: its slot, screen position, title and
	/// detail text, opacity, the warp time and relative position it targets, its tint,
	/// and an optional second screen position.
	/// </summary>
	private readonly partial record struct LagrangeNavMarker(
		NavMarkerSlot Slot,
		Vector2 Centre,
		string Title,
		string Detail,
		float Alpha,
		double WarpTime,
		Vec2D WarpRel,
		Color Tint,
		Vector2? Secondary);
}
