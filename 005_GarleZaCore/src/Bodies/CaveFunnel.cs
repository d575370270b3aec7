/*
 * Wraps another terrain and lowers its height over angular ranges towards each range's target
 * height. A smoothstep flare on both sides blends the lowered stretch back into the inner surface.
 * The constructor moves each start angle into [0, 2π), shifting its end by the same amount, and
 * precomputes the lowest target and a widened slope bound for the height and slope queries. Height
 * queries take the inner value and pass it through Funnelled, which keeps the lowest result across
 * all funnels.
 */
using System;
using System.Collections.Generic;

namespace GarleZa.Core.Bodies
{
	public readonly record struct CaveFunnel(double StartRad, double EndRad, double FlareRad, double TargetHeightMetres);

	/// <summary>A terrain whose height is lowered towards each cave funnel's target height.</summary>
	public sealed class CaveFunnelTerrain : Terrain
	{
		private readonly CaveFunnel[] _funnels;
		private readonly double _maxSlope;
		private readonly double _lowestTarget;

		/// <summary>
		/// A lowered sample is <c>target + (x - target) * S(u)</c> with <c>S(u) = u² (3 - 2u)</c> and
		/// <c>u = d / flare</c>; it never rises above the inner value. <c>S'</c> peaks at <c>1.5</c>, so a
		/// funnel of depth <c>D</c> adds at most <c>1.5 · D / flare</c> to the slope.
		/// </summary>
		private const double SmoothstepMaxSlope = 1.5;

		public CaveFunnelTerrain(Terrain inner, IReadOnlyList<CaveFunnel> funnels)
		{
			Inner = inner;
			_funnels = new CaveFunnel[funnels.Count];
			var extra = 0.0;
			// Starting at zero means only targets below zero can raise the absolute-height bounds.
			_lowestTarget = 0.0;
			for (var i = 0; i < funnels.Count; i++)
			{
				var funnel = funnels[i];
				var shift = Math.Floor(funnel.StartRad / (2 * Math.PI)) * (2 * Math.PI);
				funnel = funnel with { StartRad = funnel.StartRad - shift, EndRad = funnel.EndRad - shift };
				_funnels[i] = funnel;
				// Depth is measured from the inner maximum height, and a target above it adds no
				// slope. With max 500 m, target −100 m and flare 0.1 rad, the extra slope is 600 ×
				// 1.5 / 0.1 = 9000.
				var depth = Math.Max(0, inner.MaxHeight - funnel.TargetHeightMetres);
				if (funnel.FlareRad > 0) extra = Math.Max(extra, depth * SmoothstepMaxSlope / funnel.FlareRad);
				_lowestTarget = Math.Min(_lowestTarget, funnel.TargetHeightMetres);
			}
			_maxSlope = inner.MaxSlopePerRadian + extra;
		}

		public Terrain Inner { get; }
		public IReadOnlyList<CaveFunnel> Funnels => _funnels;
		public override int AuthoredSampleCount => Inner.AuthoredSampleCount;
		public override double MaxHeight => Inner.MaxHeight;
		public override double MaxAbsHeight => Math.Max(Inner.MaxAbsHeight, -_lowestTarget);
		public override double MaxAbsHeightUpperBound => Math.Max(Inner.MaxAbsHeightUpperBound, -_lowestTarget);

		internal override double MaxAbsHeightCeiling =>
			Math.Max(Inner.MaxAbsHeightCeiling, -_lowestTarget);

		public override double MaxSlopePerRadian => _maxSlope;

		public override double MaxSlopePerRadianNear(double angle, double halfSpan)
		{
			// A NaN, negative or nearly full-turn span gets the global bound.
			if (!(halfSpan >= 0) || halfSpan >= Math.PI) return _maxSlope;
			var a = angle - Math.Floor(angle / (2 * Math.PI)) * (2 * Math.PI);
			for (var i = 0; i < _funnels.Length; i++)
			{
				var funnel = _funnels[i];
				// The copies at −2π and +2π catch funnels whose end or flare crosses the 0/2π
				// seam.
				for (var k = -1; k <= 1; k++)
				{
					var offset = k * 2 * Math.PI;
					if (a + halfSpan >= funnel.StartRad - funnel.FlareRad + offset &&
						a - halfSpan <= funnel.EndRad + funnel.FlareRad + offset) return _maxSlope;
				}
			}
			return Inner.MaxSlopePerRadianNear(angle, halfSpan);
		}

		public override double MaxCarvedDepressionMetres => Inner.MaxCarvedDepressionMetres;
		public override double HeightAt(double angle, double minPeriodRad = 0) => Funnelled(angle, Inner.HeightAt(angle, minPeriodRad));
		public override double PlacementHeightAt(double angle) => Funnelled(angle, Inner.PlacementHeightAt(angle));

		private double Funnelled(double angle, double h)
		{
			var a = angle - Math.Floor(angle / (2 * Math.PI)) * (2 * Math.PI);
			for (var i = 0; i < _funnels.Length; i++)
			{
				var funnel = _funnels[i];
				for (var k = -1; k <= 1; k++)
				{
					var x = a + k * 2 * Math.PI;
					if (x < funnel.StartRad - funnel.FlareRad || x > funnel.EndRad + funnel.FlareRad) continue;
					var d = x < funnel.StartRad ? funnel.StartRad - x : (x > funnel.EndRad ? x - funnel.EndRad : 0.0);
					// With zero flare the lowering is a step: the full target inside the range and
					// none outside it.
					var u = funnel.FlareRad > 0 ? Math.Clamp(d / funnel.FlareRad, 0.0, 1.0) : (d > 0 ? 1.0 : 0.0);
					var s = u * u * (3 - 2 * u);
					// With target −100 m, h = 200 m and u = 0.5, s = 0.5 and the lowered height is
					// 50 m.
					var lowered = funnel.TargetHeightMetres + (h - funnel.TargetHeightMetres) * s;
					// Taking the minimum means a funnel never raises the terrain, and overlapping
					// funnels keep the deepest cut.
					if (lowered < h) h = lowered;
				}
			}
			return h;
		}
	}
}
