using System.Collections.Generic;
using GarleZa.Core.Bodies;
using GarleZa.Core.Bodies.Structures;
using GarleZa.Core.Maths;

namespace GarleZa.Core.Sim;

/// <summary>One pass finds the point a moving hull has actually reached. Analytic primitives and baked field crossings are therefore always the same
/// rule.</summary>
public static partial class SurfaceContactResolver
{
    private readonly partial record struct SurfaceContact
    {
        /// <summary>
        /// Each init accessor writes its backing field directly, so the struct stays readonly and
        /// its values are fixed once an initializer finishes.
        /// </summary>
        public double SupportMidTangent { get => _supportMidTangent;
        init
            {
                _supportMidTangent = value;
            }
        }

        public double SupportHalfWidth { get => _supportHalfWidth;
        init
            {
                _supportHalfWidth = value;
            }
        }

        public bool UsesCollider { get => _usesCollider;
        init
            {
                _usesCollider = value;
            }
        }

        public Vec2D JointSweep { get => _jointSweep;
        init
            {
                _jointSweep = value;
            }
        }
    }

    /// <summary>
    /// Constructor parameters and Deconstruct share the order Radius, Normal, HalfWidth, so a
    /// positional pattern lines up with the constructor.
    /// </summary>
    private readonly record struct StructureSurfaceHit
    {
        private readonly double _radius;

        private readonly Vec2D _normal;

        private readonly double _halfWidth;

        public StructureSurfaceHit(double Radius, Vec2D Normal, double HalfWidth)
        {
            _radius = Radius;
            _normal = Normal;
            _halfWidth = HalfWidth;
        }

        public double Radius { get => _radius;
        init
            {
                _radius = value;
            }
        }

        public Vec2D Normal
        {
            get
            {
                return _normal;
            }

            init
            {
                _normal = value;
            }
        }

        public double HalfWidth
        {
            get
            {
                return _halfWidth;
            }

            init
            {
                _halfWidth = value;
            }
        }

        /// <summary>
        /// Reordering these outs would silently swap values at any call site that deconstructs
        /// positionally.
        /// </summary>
        public void Deconstruct(out double Radius, out Vec2D Normal, out double HalfWidth)
        {
            Radius = this.Radius;
            Normal = this.Normal;
            HalfWidth = this.HalfWidth;
        }
    }

    private readonly record struct SupportSurfaceProbe
    {
        private readonly double _radius;

        private readonly Vec2D _normal;

        private readonly Vessel _deck;

        /// <summary>
        /// Deck defaults to null, so probes of ground, world structures and cave walls can leave it
        /// out.
        /// </summary>
        public SupportSurfaceProbe(double Radius, Vec2D Normal, Vessel Deck = null)
        {
            _radius = Radius;
            _normal = Normal;
            _deck = Deck;
        }

        public double Radius { get => _radius;
        init
            {
                _radius = value;
            }
        }

        public Vec2D Normal
        {
            get
            {
                return _normal;
            }

            init
            {
                _normal = value;
            }
        }

        /// <summary>The vessel whose surface the point is actually on, when it is one: that surface is rigid, moving at that vessel's own motion. Left null
        /// for a planet's ground, the structures of the world and a cave's walls.</summary>
        public Vessel Deck
        {
            get
            {
                return _deck;
            }

            init
            {
                _deck = value;
            }
        }

        public void Deconstruct(out double Radius, out Vec2D Normal, out Vessel Deck)
        {
            Radius = this.Radius;
            Normal = this.Normal;
            Deck = this.Deck;
        }
    }

    /// <summary>The structures one hull can touch, with the world's single sweep the only point that builds that answer. Routes that hand a candidate
    /// list to a routine whose first step is the same shape test must not repeat that test before calling it: once is the discipline, not a courtesy.</summary>
    private readonly struct StructureSurfaceQuery
    {
        private readonly IReadOnlyList<StructureDef> _structures;

        private readonly ulong _candidateMask;

        private readonly bool _scanAll;

        private StructureSurfaceQuery(IReadOnlyList<StructureDef> structures, ulong candidateMask, bool scanAll)
        {
            _structures = structures;
            _candidateMask = candidateMask;
            _scanAll = scanAll;
        }

        /// <summary>Every structure registered on the vessel's body — the scan for a caller that tests a point rather than a hull, where no locality
        /// prefilter is offered.</summary>
        public IReadOnlyList<StructureDef> Structures => _structures;

        /// <summary>True when the sweep cleared the hull and nothing on this body can reach it.</summary>
        public bool IsEmpty => !_scanAll && _candidateMask == 0;

        /// <summary>True when the sweep has already decided the membership test in <see cref="Contains"/> for some caller, so a routine with the same
        /// first step must not rerun it.</summary>
        public bool Prefiltered => !_scanAll;

        /// <summary>Whether a structure of <see cref="Structures"/> may carry the vessel's surface. The scan passes everything, because with no
        /// prefilter there is nothing to know.</summary>
        public bool Contains(int index)
        {
            // _scanAll is tested first, so a full scan never depends on the mask. The mask holds
            // 64 bits, so the index must be 0–63; C# takes a ulong shift count modulo 64.
            return _scanAll || (_candidateMask & (1UL << index)) != 0;
        }

        public static StructureSurfaceQuery All(WorldState world, Vessel vessel)
        {
            // Only structures registered on the vessel's primary body are scanned.
            return All(world.Structures.ByBody(vessel.PrimaryBody.Id));
        }

        /// <summary>Every structure — for a caller whose query is a bare point, not a hull the sweep could clear.</summary>
        public static StructureSurfaceQuery All(IReadOnlyList<StructureDef> structures)
        {
            // IsEmpty is never true for this query, even when the list has no structures, because
            // _scanAll is set.
            return new StructureSurfaceQuery(structures, ulong.MaxValue, true);
        }

        /// <summary>The structures whose bounds overlap the hull's own — built by the one sweep there is.</summary>
        public static StructureSurfaceQuery Candidates(
            IReadOnlyList<StructureDef> structures, ulong candidateMask)
        {
            // A zero mask makes IsEmpty true, so callers can skip the body entirely.
            return new StructureSurfaceQuery(structures, candidateMask, false);
        }
    }

    /// <summary>The gas-cave face a contact was found on. The quake calls it by name — the floor of a cave a way off, its walls near — and the sweep and
    /// the placement resolve already keep the faces a hull may touch apart by the same three.</summary>
    private enum CaveContactKind
    {
        /// <summary>
        /// Floor is value 0, so default(CaveContactKind) reads as Floor.
        /// </summary>
        Floor,
        Ceiling,
        Wall
    }
}
