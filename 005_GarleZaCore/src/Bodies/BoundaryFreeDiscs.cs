using GarleZa.Core.Maths;

namespace GarleZa.Core.Bodies
{
	/// <summary>
	/// Discs around points already known to be boundary-free, to answer that question faster next time.
	/// </summary>
	/// <remarks>
	/// Only an unedited field with a base mask is cached; any other query goes straight to the field. A
	/// query whose disc lies inside a cached disc is answered "no boundary" without a search; otherwise the
	/// field is searched out to the reach plus <see cref="SlackMetres"/>, and a miss is remembered.
	/// </remarks>
	internal sealed class BoundaryFreeDiscs
	{
		/// <summary>
		/// Added to the reach when a disc is proven and stored, so that nearby queries with slightly
		/// different centres can still be answered from it.
		/// </summary>
		internal const double SlackMetres = 0.25;

		// The number of discs kept; the oldest is overwritten once the ring is full.
		private const int Capacity = 32;

		/// <summary>
		/// Added to whatever is asked for, so a floating-point difference in how a boundary is measured from
		/// this point rather than from the disc's own centre cannot flip a near-miss into a disagreement.
		/// </summary>
		private const double MarginMetres = 1e-6;
		/// <summary>
		/// Grows with the point's distance from the origin, where coordinates carry larger rounding
		/// error. At 1e6 m it adds another 1e-6 m.
		/// </summary>
		private const double MarginPerMetre = 1e-12;

		private readonly Vec2D[] _centres = new Vec2D[Capacity];
		private readonly double[] _radii = new double[Capacity];
		private int _count;
		private int _next;
		private MaterialField2D _field;

		/// <summary>How often a lookup found the answer already worked out.</summary>
		internal long Hits { get; private set; }

		/// <summary>
		/// <see cref="MaterialField2D.MayHaveBoundaryWithin"/>, answered from the cache where possible.
		/// </summary>
		/// <remarks>
		/// Queries on an edited field, a field without a base mask, a non-finite point or a reach that is
		/// negative, non-finite or beyond 128 metres minus <see cref="SlackMetres"/> are passed through.
		/// </remarks>
		internal bool MayHaveBoundaryWithin(MaterialField2D field, Vec2D point, double reach)
		{
			// !(reach >= 0) also rejects NaN.
			if (field.HasEdits || field.BaseMask == null || !(reach >= 0) || !double.IsFinite(reach) ||
				reach + SlackMetres > 128 || !double.IsFinite(point.X) || !double.IsFinite(point.Y))
				return field.MayHaveBoundaryWithin(point, reach);
			// Fields are compared by reference, so a new field instance clears the cache even if
			// it holds the same data.
			if (!ReferenceEquals(_field, field))
			{
				// Earlier discs were measured against another field, so their claims cannot transfer.
				_field = field;
				_count = 0;
				_next = 0;
			}
			// A disc only answers a query that it contains with some margin to spare.
			var q = reach + MarginMetres + MarginPerMetre * point.Length;
			for (var i = 0; i < _count; i++)
			{
				var d = point - _centres[i];
				// The query disc lies wholly inside a stored disc, and that stored disc was proven
				// free of boundaries.
				if (d.Length + q <= _radii[i])
				{
					Hits++;
					return false;
				}
			}
			var cached = reach + SlackMetres;
			// A boundary found within the wider search may still lie beyond reach, so the exact
			// query decides.
			if (field.TryNearestBoundary(point, cached, out _))
				return field.MayHaveBoundaryWithin(point, reach);
			// Only a proven miss is stored, and it overwrites the oldest disc once all 32 slots
			// are in use.
			_centres[_next] = point;
			_radii[_next] = cached;
			_next = (_next + 1) % Capacity;
			if (_count < Capacity) _count++;
			return false;
		}
	}
}
