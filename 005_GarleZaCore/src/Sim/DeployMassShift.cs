/*
 * Caches, per vessel, the summed product of each deployable part's deployment travel and its mass,
 * so repeated reads of the mass-shift moment skip recomputation. For binds the cached instance to
 * the vessel's blueprint and the part catalog generation, swapping in that blueprint's Layout and
 * a fresh Entry array when either changes. Moment re-sums only when deploy fractions change or,
 * for parts whose mass depends on vessel state, the fuel, crew or inventory versions change.
 * Travel answers single-part lookups from the same entries, and Refresh is the shared step that
 * re-resolves a part's travel when its fraction moves.
 */
using GarleZa.Core.Maths;
using GarleZa.Core.Rocket;
using GarleZa.Core.Rocket.Blueprint;
using GarleZa.Core.Rocket.Parts;

namespace GarleZa.Core.Sim;

internal sealed class DeployMassShift
{
    /// <summary>
    /// Layouts come from a memo keyed by blueprint, and Bind fetches one only when the blueprint
    /// reference or the catalog generation changes.
    /// </summary>
    static readonly BlueprintMemo<Layout> Layouts = new(static blueprint => new Layout(blueprint));
    /// <summary>
    /// Used when the vessel has no blueprint, so Moment sums nothing and returns zero.
    /// </summary>
    static readonly Layout Empty = new(new GridBlueprint());
    GridBlueprint _blueprint;
    Layout _layout;
    int _generation = -1;
    Entry[] _entries = [];
    VesselState _state;
    object _fractions;
    int _fractionVersion = -1;
    int _fuelVersion = -1;
    int _crewVersion = -1;
    int _storedVersion = -1;
    Vec2D _moment;
    /// <summary>
    /// Cleared by Bind, so the first Moment after a rebind always recomputes the sum.
    /// </summary>
    bool _momentValid;

    internal long TravelResolves { get; private set; }
    internal long TravelReads { get; private set; }

    internal static DeployMassShift For(Vessel vessel)
    {
        var caches = vessel.Caches ??= new VesselCaches();
        var shift = caches.DeployMassShift ??= new DeployMassShift();
        shift.Bind(vessel);
        return shift;
    }

    internal Vec2D Moment(Vessel vessel)
    {
        var layout = _layout;
        var state = vessel.State;
        // Parts with fixed mass keep the mass set in Bind; only state-dependent masses are
        // re-read, and only when the state object or one of the three versions has moved.
        var masses = layout.AnyMassReadsState
            && (!ReferenceEquals(_state, state)
                || _fuelVersion != state.TankFuelKg.Version
                || _crewVersion != state.CrewByPart.Version
                || _storedVersion != state.InventoryByPart.Version);
        if (_momentValid && !masses && ReferenceEquals(_fractions, state.DeployableFraction)
            && _fractionVersion == state.DeployableFraction.Version)
            return _moment;
        var moment = Vec2D.Zero;
        for (var i = 0; i < _entries.Length; i++)
        {
            ref var entry = ref _entries[i];
            // The fraction is read on every pass, but Refresh resolves geometry again only when it
            // differs from the cached one.
            var fraction = DeployableTweenResolver.FractionFor(vessel, layout.Parts[i].InstanceId);
            var tweened = Refresh(vessel, i, ref entry, fraction);
            if (masses && layout.MassReadsState[i])
                entry.Mass = VesselPoseSnapshot.PartMass(vessel, layout.Parts[i], layout.Defs[i]);
            // An unchanged entry reuses its stored moment; for example, travel (0.2, 0) with mass
            // 50 gives (10, 0).
            if (tweened || (masses && layout.MassReadsState[i]))
                entry.Moment = entry.Travel * entry.Mass;
            moment += entry.Moment;
        }
        _moment = moment;
        _state = state;
        _fractions = state.DeployableFraction;
        _fractionVersion = state.DeployableFraction.Version;
        _fuelVersion = state.TankFuelKg.Version;
        _crewVersion = state.CrewByPart.Version;
        _storedVersion = state.InventoryByPart.Version;
        _momentValid = true;
        return moment;
    }

    internal Vec2D Travel(Vessel vessel, GridPart part, PartDef def)
    {
        // TravelReads counts every call and TravelResolves counts geometry resolves with a
        // positive fraction, so comparing them shows how often the cache answered.
        TravelReads++;
        var fraction = DeployableTweenResolver.FractionFor(vessel, part.InstanceId);
        if (fraction <= 0)
            return Vec2D.Zero;
        // A part outside the layout, or a different object sharing the same id, is resolved
        // directly and never cached.
        if (!_layout.Index.TryGetValue(part.InstanceId, out var index) ||
            !ReferenceEquals(_layout.Parts[index], part))
            return VesselCollisionGeometry.ResolveDeployMassTravel(vessel, part, def, fraction);
        ref var entry = ref _entries[index];
        // Keeps the entry's moment in step with its new travel for the next sum in Moment.
        if (Refresh(vessel, index, ref entry, fraction))
            entry.Moment = entry.Travel * entry.Mass;
        return entry.Travel;
    }

    bool Refresh(Vessel vessel, int index, ref Entry entry, double fraction)
    {
        // Exact equality: any change in fraction re-resolves, and a fraction of zero or below
        // yields zero travel without a geometry call.
        if (entry.Resolved && entry.Fraction == fraction)
            return false;
        entry.Fraction = fraction;
        entry.Resolved = true;
        entry.Travel = fraction <= 0
            ? Vec2D.Zero
            : VesselCollisionGeometry.ResolveDeployMassTravel(vessel, _layout.Parts[index], _layout.Defs[index], fraction);
        if (fraction > 0)
            TravelResolves++;
        return true;
    }

    void Bind(Vessel vessel)
    {
        var blueprint = vessel.Blueprint;
        if (_layout != null && ReferenceEquals(_blueprint, blueprint) && _generation == PartCatalog.Generation)
            return;
        _blueprint = blueprint;
        _generation = PartCatalog.Generation;
        _layout = blueprint == null ? Empty : Layouts.Get(blueprint);
        // New entries start unresolved, so the first Moment or Travel resolves each part.
        _entries = _layout.Parts.Length == 0 ? [] : new Entry[_layout.Parts.Length];
        for (var i = 0; i < _entries.Length; i++)
        {
            ref var entry = ref _entries[i];
            entry.Mass = _layout.MassReadsState[i]
                ? VesselPoseSnapshot.PartMass(vessel, _layout.Parts[i], _layout.Defs[i])
                : _layout.FixedMass[i];
        }
        _momentValid = false;
        _fuelVersion = _crewVersion = _storedVersion = -1;
    }

    sealed class Layout
    {
        public readonly GridPart[] Parts;
        public readonly PartDef[] Defs;
        public readonly bool[] MassReadsState;
        public readonly double[] FixedMass;
        public readonly Dictionary<string, int> Index;
        public readonly bool AnyMassReadsState;

        public Layout(GridBlueprint blueprint)
        {
            var parts = new List<GridPart>();
            var defs = new List<PartDef>();
            for (var i = 0; i < blueprint.Parts.Count; i++)
            {
                var part = blueprint.Parts[i];
                var def = PartCatalog.Resolve(part);
                // Only parts with a Deploy definition are kept, so index i lines up across Parts,
                // Defs, MassReadsState, FixedMass and entries.
                if (def == null || def.Deploy == null)
                    continue;
                parts.Add(part);
                defs.Add(def);
            }
            Parts = [.. parts];
            Defs = [.. defs];
            MassReadsState = new bool[Parts.Length];
            FixedMass = new double[Parts.Length];
            Index = new Dictionary<string, int>(Parts.Length, StringComparer.Ordinal);
            // Tank tapers are resolved only when at least one deployable part exists.
            var tapers = Parts.Length == 0 ? null : TankTaperResolver.Resolve(blueprint);
            for (var i = 0; i < Parts.Length; i++)
            {
                var def = Defs[i];
                Index[Parts[i].InstanceId] = i;
                MassReadsState[i] = def.Tank != null || def.Crew != null || SuitInventory.IsHolder(def);
                AnyMassReadsState |= MassReadsState[i];
                TankTaper taper = null;
                tapers?.TryGetValue(Parts[i].InstanceId, out taper);
                // Dry mass is floored at 0.001, so a computed 0 becomes 0.001.
                FixedMass[i] = Math.Max(0.001, VesselPoseSnapshot.DryPartMass(Parts[i], def, taper));
            }
        }
    }

    struct Entry
    {
        public double Fraction;
        public bool Resolved;
        public Vec2D Travel;
        public double Mass;
        public Vec2D Moment;
    }
}
