using System;
using System.Collections.Generic;
using GarleZa.Core.Rocket;
using GarleZa.Core.Rocket.Blueprint;
using GarleZa.Core.Rocket.Parts;

namespace GarleZa.Core.Sim;

/// <summary>
/// A blueprint's parts with every per-part lookup the buoyancy pass would otherwise repeat
/// resolved once: the catalogued definition, the taper, and the part's contribution to its
/// vessel's displaced mass at full fuel. What it resolves is fixed by the blueprint alone.
/// See <see cref="BlueprintMemo{T}"/>.
/// </summary>
/// <remarks>
/// What is held is each part's contribution at <em>full fuel</em>, so the pass can do one
/// multiply and one add per part. A part with no catalogued definition contributes nothing.
/// </remarks>
internal sealed class FluidDisplacementParts
{
    /// <summary>
    /// Of hands out this shared, memoised instance, so nothing here may depend on a particular
    /// vessel's fuel or state.
    /// </summary>
    private static readonly BlueprintMemo<FluidDisplacementParts> Cache = new BlueprintMemo<FluidDisplacementParts>(
        bp => new FluidDisplacementParts(bp));

    private readonly double[] _fullDisplacedMass;
    private readonly double[] _envelopeVolume;
    private readonly double[] _gasMoles;

    /// <summary>
    /// The sum over all parts of their most air: a balloon's envelope volume, otherwise the
    /// part's volume.
    /// </summary>
    internal double MaxAirVolume { get; }

    /// <summary>
    /// Ordinal comparison means instance ids match exactly, case included.
    /// </summary>
    private readonly Dictionary<string, int> _indices =
        new Dictionary<string, int>(StringComparer.Ordinal);

    private FluidDisplacementParts(GridBlueprint blueprint)
    {
        this._fullDisplacedMass = new double[blueprint.Parts.Count];

        Dictionary<string, TankTaper> tapers = TankTaperResolver.Resolve(blueprint);

        for (int i = 0; i < blueprint.Parts.Count; i++)
        {
            GridPart raw = blueprint.Parts[i];
            // The index is recorded before the catalogue check, so an uncatalogued part keeps its
            // slot with zero displaced mass. Dictionary.Add throws if two parts share an
            // InstanceId.
            this._indices.Add(raw.InstanceId, i);

            PartDef? def = PartCatalog.Resolve(raw);
            if (def == null)
            {
                continue;
            }

            tapers.TryGetValue(raw.InstanceId, out TankTaper? taper);

            // - The part's own dry weight, scaled by its engine multiplier where it supports one,
            //   plus the full charge of any tank it holds.
            double full = def.Ballast != null
                ? def.DryMass * TankTaperResolver.OverrideMassRatio(def, raw)
                : TankTaperResolver.EffectiveDryMass(raw, def, taper);
            full *= def.SupportsEngineMultiplier ? raw.EngineMultiplier : 1;
            if (def.Tank != null)
            {
                full += TankTaperResolver.EffectiveFuelCapacity(raw, def, taper);
            }

            // - A balloon's gas is taken out of its mass, and its filled envelope adds displaced
            //   volume of its own.
            double gasMass = 0.0;
            if (def.Balloon != null)
            {
                full -= BalloonGas.GasMass(def, raw);
                // Both balloon arrays are created together, and only when a balloon exists.
                // HasBalloons and the accessors read the null as "no balloons".
                if (this._envelopeVolume == null)
                {
                    this._envelopeVolume = new double[blueprint.Parts.Count];
                    this._gasMoles = new double[blueprint.Parts.Count];
                }
                this._envelopeVolume[i] = BalloonGas.EnvelopeVolume(def, raw);
                this._gasMoles![i] = BalloonGas.Moles(def, raw);
                gasMass = this._envelopeVolume[i] * BalloonGas.Fill(raw);
            }

            // - The mass over the part's relative density, plus the filled envelope's volume
            //   as water mass.
            this._fullDisplacedMass[i] = Math.Max(0.0, full) / def.EffectiveRelativeDensity + gasMass * 1000.0;

            // The part's most air, which is its envelope for a balloon and its volume otherwise.
            this.MaxAirVolume += this.EnvelopeVolume(i) > 0.0 ? this.EnvelopeVolume(i) : this.Volume(i);
        }
    }

    /// <summary>
    /// The balloon's inflated envelope volume. Zero for anything that is not a balloon.
    /// </summary>
    internal double EnvelopeVolume(int index) => this._envelopeVolume == null ? 0.0 : this._envelopeVolume[index];

    /// <summary>
    /// The balloon's gas in moles at full fill.
    /// </summary>
    internal double GasMoles(int index) => this._gasMoles == null ? 0.0 : this._gasMoles[index];

    /// <summary>Whether any part is a balloon – the displaced volume then includes their air.</summary>
    internal bool HasBalloons => this._envelopeVolume != null;

    /// <summary>
    /// This throws for an id that is not in the blueprint. Use TryIndexOf when the id may come from
    /// another design.
    /// </summary>
    internal int IndexOf(string partId) => this._indices[partId];

    /// <summary>
    /// Whether this blueprint has a part of that instance, without risking a missing key on one it
    /// has not.
    /// </summary>
    internal bool TryIndexOf(string partId, out int index) => this._indices.TryGetValue(partId, out index);

    internal static FluidDisplacementParts Of(GridBlueprint blueprint) => Cache.Get(blueprint);

    internal int Count => this._fullDisplacedMass.Length;

    /// <summary>
    /// The part's contribution to its vessel's displaced mass at full fuel.
    /// </summary>
    internal double FullDisplacedMass(int index) => this._fullDisplacedMass[index];

    /// <summary>
    /// The part's volume: its full displaced mass over the density of water. Zero for a part
    /// that displaces nothing.
    /// </summary>
    internal double Volume(int index) => this._fullDisplacedMass[index] / 1000.0;
}
