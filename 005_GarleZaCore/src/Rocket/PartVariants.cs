/*
 * Turns a part family's authored record, its listed sizes and its variants into finished part
 * definitions, and maps between those definitions and placed grid parts. EntriesOf lists every
 * authored finished part once per family instance. Resolve picks a configuration, scales it with
 * AtSize or takes a listed size's own definition, presents it under the family identity and
 * memoises the result per family. AtSize derives per-axis factors from the authored size and
 * rescales geometry, ratings and nested specs from them. The placed-part helpers go through
 * PartCatalog.Resolve and the catalogue's family record to read presets, scale factors and
 * templates back off a GridPart. Both caches are ConditionalWeakTables keyed on the family PartDef
 * instance, so their contents last only as long as that instance.
 */
using System.Collections.Concurrent;
using System.Runtime.CompilerServices;
using GarleZa.Core.Maths;
using GarleZa.Core.Rocket.Blueprint;
using GarleZa.Core.Rocket.Parts;

namespace GarleZa.Core.Rocket;

/// <summary>
/// The one answer to "what physical objects does this family have?". A part's authored sizes and
/// Variants are evaluated on demand as finished parts, a configuration is resolved at any requested
/// size by scaling its record, and placed parts are created from the finished definitions.
/// </summary>
public static class PartVariants
{
    /// <summary>
    /// Absolute tolerance in metres used by SameSize, so for example a request of 1.0000005 m
    /// matches a listed 1.0 m size.
    /// </summary>
    private const double SizeEpsilonMeters = 0.000001;

    // Candidates whose aspect ratios differ by no more than this count as tied; the one closer in size wins.
    private const double AspectTieEpsilon = 0.000001;

    /// <summary>
    /// Every finished part a family authors: one per listed size of each configuration (the base
    /// record and every variant), or the configuration itself when it lists no sizes. Evaluated once
    /// per Definition, and the table keys on the instance, so a reloaded catalogue forgets its old
    /// entries with its Definitions.
    /// </summary>
    private static readonly ConditionalWeakTable<PartDef, PartDef[]> Entries = new();

    /// <summary>Resolved parts per family, keyed by the requested choice and preset.</summary>
    private static readonly ConditionalWeakTable<PartDef, ConcurrentDictionary<ResolveKey, PartDef>> Resolved = new();

    /// <summary>
    /// A part with neither listed sizes nor variants gets an empty list and never enters the table;
    /// otherwise BuildEntries runs once for this instance and later calls return the same array.
    /// </summary>
    public static IReadOnlyList<PartDef> EntriesOf(PartDef part) => part.Sizes.Count != 0 || part.Variants.Count != 0 ? Entries.GetValue(part, BuildEntries) : [];

    /// <summary>
    /// Emits the base record first (variant key null), then each variant in declaration order, and
    /// presents every entry under the family's Id through View. For example, a family with two
    /// listed sizes plus one variant without sizes yields three entries.
    /// </summary>
    private static PartDef[] BuildEntries(PartDef part)
    {
        var entries = new List<PartDef>();
        Add(part, null);
        // A variant without its own Definition falls back to the family record, so its entries
        // repeat the base record's sizes but carry the variant's key.
        foreach (var configuration in part.Variants) Add(configuration.Definition ?? part, configuration.Key);
        return entries.ToArray();

        void Add(PartDef configuration, string? key)
        {
            // A configuration without listed sizes contributes itself once, at its authored size.
            if (configuration.Sizes.Count == 0)
            {
                entries.Add(View(configuration, part.Id, key));
                return;
            }
            // A listed size that has its own Definition is used as authored; any other listed size
            // is produced by scaling the configuration with AtSize.
            foreach (var size in configuration.Sizes)
                entries.Add(View(size.Definition ?? AtSize(configuration, size.Width, size.Height), part.Id, key));
        }
    }

    /// <summary>
    /// A view of a definition under the identity and presentation Resolve gives a placed part, arrived
    /// at by copying its record rather than by rebuilding it.
    /// </summary>
    private static PartDef View(PartDef def, string id, string? key) => new(def)
    {
        Id = id, VariantKey = key, IsResolved = true, Aliases = [], Sizes = [], Variants = [],
    };

    /// <summary>
    /// The finished part for a family's variant at a size: a listed size uses its authored definition,
    /// any other size scales the configuration. A tuned preset that differs from the requested size is
    /// stretched to that size and remembered as the part's SizePreset.
    /// </summary>
    public static PartDef? Resolve(PartDef family, string? key, double? width, double? height,
        double? presetWidth = null, double? presetHeight = null)
    {
        // An unknown variant key makes the whole request fail with null before anything is cached.
        var configuration = Configuration(family, key);
        if (configuration is null) return null;
        (double Width, double Height) size = (width ?? configuration.Width, height ?? configuration.Height);
        // A missing dimension falls back to the configuration's authored one; non-finite or
        // non-positive sizes return null and are never cached.
        if (!double.IsFinite(size.Width) || !double.IsFinite(size.Height) || size.Width <= 0 || size.Height <= 0) return null;

        // The preset is part of the key only when both of its dimensions are finite; every
        // preset-absent request keys on zeros.
        PartChoice choice = new(family.Id, key, size.Width, size.Height);
        // A preset counts only when both dimensions are present and finite; half a preset is
        // treated as no preset at all.
        var presetSupplied = presetWidth is { }
            && presetHeight is { }
            && double.IsFinite(presetWidth.Value)
            && double.IsFinite(presetHeight.Value);
        // The cache key is the choice plus the preset, so the same size requested with and without
        // a preset can map to different definitions.
        ResolveKey intended = presetSupplied
            ? new ResolveKey(choice, presetWidth!.Value, presetHeight!.Value)
            : new ResolveKey(choice, 0, 0);
        // GetOrCreateValue gives each family its own dictionary, created empty on first use.
        var cache = Resolved.GetOrCreateValue(family);
        // A cache hit returns the exact instance built earlier for this key.
        if (cache.TryGetValue(intended, out var built)) return built;

        PartDef? result;
        // With a preset, the tuned-preset path only applies when the preset differs from the
        // requested size.
        if (presetSupplied)
        {
            // A tuned listed preset other than the requested size keeps its own definition, stretched
            // to the requested size; otherwise the request resolves as if no preset had been given.
            var locked = SameSize(intended.PresetWidth, size.Width) && SameSize(intended.PresetHeight, size.Height)
                ? null
                : Listed(configuration, intended.PresetWidth, intended.PresetHeight);
            // Only a listed, tuned preset (OverridesJson set) that has its own Definition is
            // stretched; anything else recurses without the preset, which also fills the
            // zero-preset key. Example: tuned preset 1×2 requested at 2×4 scales that preset's
            // definition by 2 on both axes and records SizePreset (1, 2).
            result = locked?.Definition is { } hull && IsTuned(locked)
                ? new PartDef(View(AtSize(hull, size.Width, size.Height), family.Id, key)) { SizePreset = (locked.Width, locked.Height) }
                : Resolve(family, key, size.Width, size.Height);
            // Propagates a failed recursive resolve without caching anything under the preset key.
            if (result is null) return null;
        }
        else
        {
            // With no preset, a listed size's own Definition wins; otherwise AtSize scales the
            // configuration, returning the configuration itself when the size already matches, and
            // View then presents it under the family identity.
            result = View(Listed(configuration, size.Width, size.Height)?.Definition
                    ?? AtSize(configuration, size.Width, size.Height), family.Id, key);
        }

        // Bounds each family's cache: once 512 entries exist the whole dictionary is emptied
        // before adding, so later requests rebuild, while instances already handed out stay
        // usable.
        if (cache.Count >= 512) cache.Clear();
        // GetOrAdd keeps whichever value reached the key first, so concurrent callers resolving
        // the same key end up sharing one instance.
        return cache.GetOrAdd(intended, result);
    }

    /// <summary>The family's finished part for a variant, or its own when there is none.</summary>
    private static PartDef? Configuration(PartDef family, string? key)
    {
        // A null key means the family itself. The first variant with a matching key wins and
        // yields its Definition, or the family when it has none; an unmatched key yields null.
        if (key is null) return family;
        foreach (var configuration in family.Variants)
            if (configuration.Key == key) return configuration.Definition ?? family;
        return null;
    }

    /// <summary>
    /// Tuning is defined purely by the preset carrying override JSON.
    /// </summary>
    private static bool IsTuned(PartSizePreset size) => size.OverridesJson is not null;

    /// <summary>
    /// Compares within SizeEpsilonMeters on both sides, so the match is symmetric.
    /// </summary>
    private static bool SameSize(double a, double b) => Math.Abs(a - b) <= SizeEpsilonMeters;

    /// <summary>
    /// Returns the first listed size whose width and height both match within tolerance, or null.
    /// </summary>
    private static PartSizePreset? Listed(PartDef configuration, double width, double height)
    {
        foreach (var size in configuration.Sizes)
            if (SameSize(size.Width, width) && SameSize(size.Height, height)) return size;
        return null;
    }

    /// <summary>The listed size a placed part sits on, if any; with tunedOnly, only a tuned one.</summary>
    public static (double, double)? PresetOf(GridPart part, bool tunedOnly = false)
    {
        // A placed part that does not resolve has no preset.
        var def = PartCatalog.Resolve(part);
        if (def is null) return null;
        // A definition carrying SizePreset, as Resolve's tuned path sets it, reports that preset
        // directly and is not re-checked against tunedOnly.
        if (def.SizePreset is { } preset) return preset;
        // Otherwise the family is looked up by id in the catalogue, and the part's size is checked
        // against that variant's listed sizes.
        var configuration = PartCatalog.TryById(def.Id) is { } family ? Configuration(family, def.VariantKey) : null;
        var size = configuration is null ? null : Listed(configuration, def.Width, def.Height);
        // With tunedOnly, an untuned listed size counts as no preset.
        return size is not null && (!tunedOnly || IsTuned(size)) ? (size.Width, size.Height) : null;
    }

    /// <summary>
    /// The factor by which a placed part is uniformly scaled from the nearest authored size: its preset
    /// when it has one, otherwise the authored size closest in aspect ratio (then in size).
    /// </summary>
    public static double UniformScale(GridPart part)
    {
        // A placed part with no explicit size sits at its authored size, so its factor is 1.
        if (part.WidthMetres is null && part.HeightMetres is null) return 1;
        var def = PartCatalog.Resolve(part);
        // The negated comparisons also reject NaN sizes, falling back to a factor of 1.
        if (def is null || !(def.Width > 0) || !(def.Height > 0)) return 1;
        // A part on a preset is measured against the preset size rather than the nearest authored
        // one.
        if (def.SizePreset is { } preset) return SharedFactor(def.Width / preset.Item1, def.Height / preset.Item2);
        var configuration = PartCatalog.TryById(def.Id) is { } family ? Configuration(family, def.VariantKey) : null;
        if (configuration is null) return 1;

        // Aspect ratios are compared in log space, so 2:1 and 1:2 lie equally far from 1:1.
        var aspect = Math.Log(def.Width / def.Height);
        double best = 1;
        var bestAspect = double.PositiveInfinity;
        var bestSize = double.PositiveInfinity;

        // Skips degenerate candidates. Size distance is the absolute log of the ratio of
        // geometric-mean sizes, so twice and half as large count equally far. A candidate wins
        // when its aspect gap is smaller by more than AspectTieEpsilon, or is tied within it and
        // is closer in size. Example: a 2×1 part against candidates 1×1 and 1×0.5 picks 1×0.5
        // (aspect gap 0) and returns SharedFactor(2, 2) = 2.
        void Consider(double w, double h)
        {
            if (!(w > 0) || !(h > 0)) return;
            var aspectGap = Math.Abs(Math.Log(w / h) - aspect);
            var factor = SharedFactor(def.Width / w, def.Height / h);
            var sizeGap = Math.Abs(Math.Log(Math.Sqrt(def.Width * def.Height / (w * h))));
            if (aspectGap < bestAspect - AspectTieEpsilon || aspectGap <= bestAspect + AspectTieEpsilon && sizeGap < bestSize)
            {
                best = factor;
                // Math.Min stops a tie winner from raising the recorded best aspect gap above the
                // earlier candidate's.
                bestAspect = Math.Min(bestAspect, aspectGap);
                bestSize = sizeGap;
            }
        }

        // The authored base size is considered first and listed sizes follow in order; because the
        // comparisons are strict, earlier candidates keep exact ties.
        Consider(configuration.Width, configuration.Height);
        foreach (var size in configuration.Sizes) Consider(size.Width, size.Height);
        return best;
    }

    /// <summary>The scale both axes share: the smaller growth or the smaller shrink, else 1.</summary>
    private static double SharedFactor(double sx, double sy)
    {
        // Non-finite ratios, for example from a zero-sized candidate, give 1.
        if (!double.IsFinite(sx) || !double.IsFinite(sy)) return 1;
        // Both axes grew beyond a tiny tolerance, so the smaller growth applies: (2, 3) gives 2.
        if (sx > 1.000000001 && sy > 1.000000001) return Math.Min(sx, sy);
        // Both axes shrank, so the smaller shrink applies: (0.5, 0.8) gives 0.8. Mixed directions
        // such as (2, 0.5) fall through to 1.
        if (sx < 0.999999999 && sy < 0.999999999) return Math.Max(sx, sy);
        return 1;
    }

    /// <summary>
    /// Carries a tuned preset from a part to its resized self, so the resized part keeps the preset's
    /// tuning; a part resized onto the preset itself, or changed to another part, carries none.
    /// </summary>
    public static GridPart KeepPreset(GridPart before, GridPart after)
    {
        // The preset is carried only when the part stays the same catalogue entry and variant, the
        // new part has an explicit size, the old part sits on a tuned preset, and the new size is
        // not exactly that preset. In every other case both preset fields are cleared.
        double? presetWidth = null, presetHeight = null;
        if (after.CatalogId == before.CatalogId && after.VariantId == before.VariantId
            && (after.WidthMetres is not null || after.HeightMetres is not null)
            && PresetOf(before, tunedOnly: true) is { } preset
            && !(after.WidthMetres is { } width && after.HeightMetres is { } height
                && SameSize(width, preset.Item1) && SameSize(height, preset.Item2)))
        {
            presetWidth = preset.Item1;
            presetHeight = preset.Item2;
        }

        // When the preset fields already match, the same instance is returned without copying.
        if (after.PresetWidthMetres == presetWidth && after.PresetHeightMetres == presetHeight) return after;
        return new GridPart(after) { PresetWidthMetres = presetWidth, PresetHeightMetres = presetHeight };
    }

    /// <summary>The catalogue's family record for a definition, or the definition itself.</summary>
    public static PartDef PartOf(PartDef def) => PartCatalog.TryById(def.Id) ?? def;

    /// <summary>Whether a part's rope runs along its width rather than its height.</summary>
    public static bool RopeAxisAlongWidth(PartDef def) =>
        def.FaceLeft == FaceKind.Mount && def.FaceRight == FaceKind.Mount
        || (def.FaceTop != FaceKind.Mount || def.FaceBottom != FaceKind.Mount) && PartOf(def).Width >= PartOf(def).Height;

    /// <summary>
    /// A definition stretched to a size: its geometry scales per axis and its ratings by the part's
    /// scaling laws (area by default).
    /// </summary>
    public static PartDef AtSize(PartDef part, double width, double height)
    {
        // Factors are relative to the authored size; an axis with a non-positive authored size
        // keeps a factor of 1.
        var sx = part.Width > 0 ? width / part.Width : 1;
        var sy = part.Height > 0 ? height / part.Height : 1;
        // An unchanged size returns the input instance itself rather than a copy.
        if (sx == 1 && sy == 1) return part;

        // Each rating picks its own scaling law and falls back to PartScaleLaw.Area when Scaling
        // or that entry is null.
        var mass = (part.Scaling?.Mass ?? PartScaleLaw.Area).Factor(sx, sy);
        var capacity = (part.Scaling?.Capacity ?? PartScaleLaw.Area).Factor(sx, sy);
        var generation = (part.Scaling?.Generation ?? PartScaleLaw.Area).Factor(sx, sy);
        var torque = (part.Scaling?.Torque ?? PartScaleLaw.Area).Factor(sx, sy);
        var lift = (part.Scaling?.Lift ?? PartScaleLaw.Area).Factor(sx, sy);
        var power = (part.Scaling?.Power ?? PartScaleLaw.Area).Factor(sx, sy);
        // The raw area factor is applied directly to sails, parachutes, winches, engines, drills
        // and RCS nozzles whatever the laws say, and its square root scales lengths such as canopy
        // radius and winch length. Example: sx 2 and sy 0.5 give area 1, so those ratings stay
        // unchanged.
        var area = sx * sy;

        // Copies the record and overrides the scaled members. Rope length scales along the axis
        // RopeAxisAlongWidth picks, and only for parts that have a Rope. Storage slots are floored
        // with a 1e-9 nudge, so 4 × 1.5 stays 6 even when the product lands just under it, then
        // clamped to 1–24. Engine electric draw uses the generation law when negative and the
        // power law otherwise. Face spans scale with the axis they lie along.
        return new PartDef(part)
        {
            Width = width,
            Height = height,
            RopeLengthMetres = part.Rope is null ? part.RopeLengthMetres : part.RopeLengthMetres * (RopeAxisAlongWidth(part) ? sx : sy),
            DryMass = part.DryMass * mass,
            Tank = part.Tank?.WithCapacity(part.Tank.Capacity * capacity),
            Battery = part.Battery is null ? null : new BatterySpec
            {
                CapacityKwh = part.Battery.CapacityKwh * capacity,
            },
            Storage = part.Storage is null ? null : new StorageSpec
            {
                Slots = Math.Clamp((int)Math.Floor(part.Storage.Slots * capacity + 1e-9), 1, 24),
                MaxMassKg = Math.Clamp(part.Storage.MaxMassKg * capacity, 1, 50000),
            },
            Solar = part.Solar is null ? null : new SolarSpec
            {
                GenerationKw = part.Solar.GenerationKw * generation,
            },
            Radioisotope = part.Radioisotope is null ? null : new RadioisotopeSpec
            {
                Kw = part.Radioisotope.Kw * generation,
                HalfLifeYears = part.Radioisotope.HalfLifeYears,
                OffHalfLifeYears = part.Radioisotope.OffHalfLifeYears,
            },
            FuelCell = part.FuelCell is null ? null : new FuelCellSpec
            {
                Kw = part.FuelCell.Kw * generation,
                KgPerKwh = part.FuelCell.KgPerKwh,
                CustomFuel = part.FuelCell.CustomFuel,
            },
            Sail = part.Sail is null ? null : new SailSpec
            {
                ThrustAt1Au = part.Sail.ThrustAt1Au * area,
                TearPressurePa = part.Sail.TearPressurePa,
            },
            Parachute = part.Parachute is null ? null : new ParachuteSpec
            {
                CanopyRadius = part.Parachute.CanopyRadius * Math.Sqrt(area),
                CanopyMass = part.Parachute.CanopyMass * area,
                SafeDeploySpeed = part.Parachute.SafeDeploySpeed,
                MinDeploySpeed = part.Parachute.MinDeploySpeed,
                PartialDeployScaleHeights = part.Parachute.PartialDeployScaleHeights,
                FullDeployScaleHeights = part.Parachute.FullDeployScaleHeights,
                DragCoefficient = part.Parachute.DragCoefficient,
                ExpendedTexture = part.Parachute.ExpendedTexture,
            },
            Winch = part.Winch is null ? null : new WinchSpec
            {
                MinLengthMetres = part.Winch.MinLengthMetres * Math.Sqrt(area),
                MaxLengthMetres = part.Winch.MaxLengthMetres * Math.Sqrt(area),
                MaxForceNewtons = part.Winch.MaxForceNewtons * area,
                PowerDrawKw = part.Winch.PowerDrawKw * power,
                ReelSpeedMetresPerSecond = part.Winch.ReelSpeedMetresPerSecond,
                Efficiency = part.Winch.Efficiency,
            },
            ReactionWheelTorque = part.ReactionWheelTorque * torque,
            Engine = part.Engine is null ? null : new EngineSpec(part.Engine)
            {
                MaxThrust = part.Engine.MaxThrust * area,
                FuelFlowRate = part.Engine.FuelFlowRate * area,
                ReferenceGrainKg = part.Engine.ReferenceGrainKg * area,
                ElectricDrawKw = part.Engine.ElectricDrawKw * (part.Engine.ElectricDrawKw < 0 ? generation : power),
                FlameLengthCells = part.Engine.FlameLengthCells * sy,
                FlameWidthCells = part.Engine.FlameWidthCells * sx,
                Flame = ScaledFlame(part.Engine.Flame, sx, sy),
            },
            Wheel = part.Wheel is null ? null : new WheelSpec
            {
                Radius = part.Wheel.Radius * sy,
                SuspensionTravel = part.Wheel.SuspensionTravel * sy,
                DriveTorque = part.Wheel.DriveTorque * torque,
                GripMu = part.Wheel.GripMu,
                Tuning = part.Wheel.Tuning,
            },
            Drill = part.Drill is null ? null : new DrillSpec
            {
                WidthMetres = part.Drill.WidthMetres * sx,
                RateMetresPerSecond = part.Drill.RateMetresPerSecond * area,
                PowerDrawKw = part.Drill.PowerDrawKw * power,
            },
            Hinge = part.Hinge is null ? null : new HingeSpec
            {
                MinAngle = part.Hinge.MinAngle,
                MaxAngle = part.Hinge.MaxAngle,
                RestAngle = part.Hinge.RestAngle,
                ServoDrawKw = part.Hinge.ServoDrawKw * power,
            },
            Piston = part.Piston is null ? null : new PistonSpec
            {
                ServoDrawKw = part.Piston.ServoDrawKw * power,
                SpeedMetresPerSecond = part.Piston.SpeedMetresPerSecond,
                MinSpeedMetresPerSecond = part.Piston.MinSpeedMetresPerSecond,
                MaxSpeedMetresPerSecond = part.Piston.MaxSpeedMetresPerSecond,
                MinLengthMetres = part.Piston.MinLengthMetres,
                MaxLengthMetres = part.Piston.MaxLengthMetres,
            },
            Wing = part.Wing is null ? null : new WingSpec
            {
                LiftAreaM2 = part.Wing.LiftAreaM2 * lift,
                LiftSlopePerRad = part.Wing.LiftSlopePerRad,
                StallAngleRad = part.Wing.StallAngleRad,
                ControlDeflectionRad = part.Wing.ControlDeflectionRad,
            },
            Collider = ScaledCollider(part.Collider, sx, sy),
            CentreOfMassOffset = part.CentreOfMassOffset is { } offset ? new Vec2D(offset.X * sx, offset.Y * sy) : null,
            Attachments = ScaledAttachments(part.Attachments, sx, sy),
            FaceTopSpan = part.FaceTopSpan?.Scaled(sx),
            FaceBottomSpan = part.FaceBottomSpan?.Scaled(sx),
            FaceLeftSpan = part.FaceLeftSpan?.Scaled(sy),
            FaceRightSpan = part.FaceRightSpan?.Scaled(sy),
            TextureCellSize = ScaledTile(part, width, height),
            TextureTilesAcross = part.TextureCellSize is null ? null : PartTextureTiling.HorizontalTiles(part),
            Deploy = ScaledDeploy(part.Deploy, sx, sy),
            Rcs = ScaledRcs(part.Rcs, sx, sy, power),
            LaunchEscape = ScaledLaunchEscape(part.LaunchEscape, sx, sy),
            Laser = ScaledLaser(part.Laser, sx, sy),
            Crew = ScaledCrew(part.Crew, sx, sy),
        };
    }

    /// <summary>
    /// The placed part takes identity, size, preset, bomb yield and look from Template, then gets
    /// its instance id and grid position.
    /// </summary>
    public static GridPart NewPart(PartDef def, string instanceId, long gridX, long gridY) =>
        new(Template(def)) { InstanceId = instanceId, GridX = gridX, GridY = gridY };

    /// <summary>
    /// Resolves by catalogue id alone; an unknown id yields a bare part with identity and position
    /// but no size.
    /// </summary>
    public static GridPart NewPart(string catalogId, string instanceId, long gridX, long gridY)
    {
        var def = PartCatalog.Resolve(new GridPart { CatalogId = catalogId });
        if (def is null)
            return new GridPart { CatalogId = catalogId, InstanceId = instanceId, GridX = gridX, GridY = gridY };
        return NewPart(def, instanceId, gridX, gridY);
    }

    /// <summary>
    /// The requested size and variant go through PartCatalog.Resolve. An unresolved request returns
    /// the part as requested, while a resolved one is rebuilt from the definition's own size and
    /// preset.
    /// </summary>
    public static GridPart NewPart(string catalogId, double width, double height, string instanceId, long gridX, long gridY, string? variant = null)
    {
        var placed = new GridPart
        {
            CatalogId = catalogId, VariantId = variant, WidthMetres = width, HeightMetres = height,
            InstanceId = instanceId, GridX = gridX, GridY = gridY,
        };
        var def = PartCatalog.Resolve(placed);
        return def is null ? placed : NewPart(def, instanceId, gridX, gridY);
    }

    /// <summary>
    /// Forwards a choice's catalogue id, size and variant to the sized overload.
    /// </summary>
    public static GridPart NewPart(PartChoice choice, string instanceId, long gridX, long gridY) =>
        NewPart(choice.CatalogId, choice.Width, choice.Height, instanceId, gridX, gridY, choice.VariantId);

    /// <summary>A placed part re-identified and resized as a finished definition.</summary>
    public static GridPart Sized(GridPart placed, PartDef def) => new(placed)
    {
        CatalogId = def.Id,
        VariantId = def.VariantKey,
        WidthMetres = def.Width,
        HeightMetres = def.Height,
        PresetWidthMetres = def.SizePreset?.Item1,
        PresetHeightMetres = def.SizePreset?.Item2,
    };

    /// <summary>A fresh placed part for a finished definition, with its default yield and starting look.</summary>
    public static GridPart Template(PartDef def)
    {
        // Size and preset come from the definition, so a definition from Resolve's tuned path
        // produces a placed part that remembers its preset.
        var template = new GridPart
        {
            CatalogId = def.Id,
            VariantId = def.VariantKey,
            WidthMetres = def.Width,
            HeightMetres = def.Height,
            PresetWidthMetres = def.SizePreset?.Item1,
            PresetHeightMetres = def.SizePreset?.Item2,
        };
        // Only bomb parts get a yield, taken from BombYield.For's default for this definition.
        if (def.Bomb is not null)
            template = new GridPart(template) { BombYieldKilotons = BombYield.For(def).DefaultKt };
        var look = def.StartingLook;
        // A missing or empty starting look leaves the template's style fields unset.
        if (look is null || look.IsEmpty) return template;
        return new GridPart(template)
        {
            SkinId = look.SkinId,
            BaseStyleId = look.BaseStyleId,
            MarkingStyleId = look.MarkingStyleId,
            SurfaceStyleId = look.SurfaceStyleId,
            TintRgb = look.TintRgb,
        };
    }

    /// <summary>
    /// Two placed parts match when PartChoice.From extracts equal choices from both.
    /// </summary>
    public static bool SameSizedPart(GridPart a, GridPart b) => PartChoice.From(a) == PartChoice.From(b);

    private static (int, int)? ScaledTile(PartDef part, double width, double height)
    {
        // Parts without a texture cell size have no tiling to scale.
        if (part.TextureCellSize is not { } cells) return null;
        // Cell counts come from a fixed 0.2 m grid, each at least 1. Example: width 1.0 gives 5
        // cells across; a 2-cell tile on 4 authored cells becomes Math.Round(2.5), which rounds to
        // even and gives 2.
        var cellMetres = 0.2;
        var (authoredAcross, authoredDown) = PartOrientation.AuthoredCells(part);
        var across = Math.Max(1L, (long)Math.Round(width / cellMetres));
        var down = Math.Max(1L, (long)Math.Round(height / cellMetres));
        var tileWidth = Math.Max(1, (int)Math.Round((double)cells.Item1 * across / authoredAcross));
        // A tile covering the whole authored part grows to the new full cell height (capped at
        // int.MaxValue); any other tile keeps its authored height.
        var tileHeight = cells.Item1 == authoredAcross && cells.Item2 == authoredDown ? (int)Math.Min(down, int.MaxValue) : cells.Item2;
        return (tileWidth, tileHeight);
    }

    private static DeployableSpec? ScaledDeploy(DeployableSpec? source, double sx, double sy)
    {
        // Piece rectangles, pivots and tracks scale per axis; only Offset motions have their
        // amounts scaled, while other motion amounts are kept and FaceDepth follows the vertical
        // factor.
        if (source is null) return null;
        var pieces = new DeployablePieceSpec[source.Pieces.Count];
        for (var i = 0; i < pieces.Length; i++)
        {
            var piece = source.Pieces[i];
            var rect = piece.Rect;
            var motions = new PieceMotionSpec[piece.Motions.Count];
            for (var m = 0; m < motions.Length; m++)
            {
                var motion = piece.Motions[m];
                motions[m] = motion with
                {
                    Amount = motion.Property == PieceMotionProperty.Offset ? new Vec2D(motion.Amount.X * sx, motion.Amount.Y * sy) : motion.Amount,
                    FaceDepth = motion.FaceDepth * sy,
                };
            }
            pieces[i] = new DeployablePieceSpec(piece)
            {
                Rect = new PartLocalRect(rect.X * sx, rect.Y * sy, rect.W * sx, rect.H * sy),
                Pivot = piece.Pivot is { } pivot ? new Vec2D(pivot.X * sx, pivot.Y * sy) : null,
                Translate = ScaledTrack(piece.Translate, sx, sy),
                Motions = motions,
            };
        }

        // Collision thickness scales by the geometric mean of the two factors, and polygons reuse
        // ScaledCollider through a temporary collider spec.
        var collision = new DeployableCollisionSpec[source.Collision.Count];
        for (var i = 0; i < collision.Length; i++)
        {
            var shape = source.Collision[i];
            collision[i] = new DeployableCollisionSpec
            {
                Piece = shape.Piece,
                Shape = shape.Shape,
                ThicknessMetres = shape.ThicknessMetres * Math.Sqrt(sx * sy),
                Polygons = shape.Polygons is null ? null : ScaledCollider(new PartColliderSpec { Polygons = shape.Polygons }, sx, sy)!.Polygons,
            };
        }
        // Centre-of-mass travel is scaled like the piece tracks.
        return new DeployableSpec(source) { Pieces = pieces, Collision = collision, CentreOfMassTravel = ScaledTrack(source.CentreOfMassTravel, sx, sy) };
    }

    private static DeployableLerpVec2? ScaledTrack(DeployableLerpVec2? source, double sx, double sy)
    {
        // Stowed, deployed and every mid key's value scale per axis, while each key's At position
        // is kept.
        if (source is not { } track) return null;
        DeployableVec2Key[]? mids = null;
        if (track.Mids is { } authored)
        {
            mids = new DeployableVec2Key[authored.Count];
            for (var i = 0; i < mids.Length; i++)
                mids[i] = new DeployableVec2Key(authored[i].At, new Vec2D(authored[i].Value.X * sx, authored[i].Value.Y * sy));
        }
        return new DeployableLerpVec2(new Vec2D(track.Stowed.X * sx, track.Stowed.Y * sy), new Vec2D(track.Deployed.X * sx, track.Deployed.Y * sy)) { Mids = mids };
    }

    private static PartColliderSpec? ScaledCollider(PartColliderSpec? source, double sx, double sy)
    {
        // Every polygon point scales per axis into new lists.
        if (source is null) return null;
        var polygons = new List<PartColliderPolygon>(source.Polygons.Count);
        foreach (var polygon in source.Polygons)
        {
            var points = new List<Vec2D>(polygon.Points.Count);
            foreach (var point in polygon.Points) points.Add(new Vec2D(point.X * sx, point.Y * sy));
            polygons.Add(new PartColliderPolygon { Points = points });
        }
        return new PartColliderSpec { Polygons = polygons };
    }

    private static IReadOnlyList<AttachmentPoint> ScaledAttachments(IReadOnlyList<AttachmentPoint> source, double sx, double sy)
    {
        // An empty list is returned as is. Ids and facings are copied unchanged even when the
        // scaling is non-uniform.
        if (source.Count == 0) return source;
        var attachments = new List<AttachmentPoint>(source.Count);
        foreach (var point in source)
            attachments.Add(new AttachmentPoint { Id = point.Id, Position = new Vec2D(point.Position.X * sx, point.Position.Y * sy), Facing = point.Facing });
        return attachments;
    }

    private static IReadOnlyList<RcsNozzle> ScaledNozzles(IReadOnlyList<RcsNozzle> source, double sx, double sy)
    {
        // Nozzle positions scale per axis, thrust scales by sx·sy and direction is kept.
        if (source.Count == 0) return source;
        var nozzles = new RcsNozzle[source.Count];
        for (var i = 0; i < nozzles.Length; i++)
        {
            var nozzle = source[i];
            nozzles[i] = new RcsNozzle
            {
                Position = new Vec2D(nozzle.Position.X * sx, nozzle.Position.Y * sy),
                ThrustDirection = nozzle.ThrustDirection,
                MaxThrust = nozzle.MaxThrust * sx * sy,
            };
        }
        return nozzles;
    }

    private static FlameStyle? ScaledFlame(FlameStyle? source, double sx, double sy)
    {
        // When every outlet sits at a zero offset, scaling would change nothing, so the source
        // instance is returned.
        if (source is null || source.Outlets.Count == 0) return source;
        var offset = false;
        for (var i = 0; i < source.Outlets.Count && !offset; i++)
            offset = source.Outlets[i].OffsetX != 0 || source.Outlets[i].OffsetY != 0;
        if (!offset) return source;
        var outlets = new FlameOutlet[source.Outlets.Count];
        for (var i = 0; i < outlets.Length; i++)
        {
            var outlet = source.Outlets[i];
            outlets[i] = outlet with { OffsetX = outlet.OffsetX * sx, OffsetY = outlet.OffsetY * sy };
        }
        return source with { Outlets = outlets };
    }

    /// <summary>
    /// RCS electric draw uses the power law passed in by AtSize, and flame cells scale like an
    /// engine's.
    /// </summary>
    private static RcsSpec? ScaledRcs(RcsSpec? source, double sx, double sy, double power) =>
        source is null ? null : new RcsSpec(source)
        {
            Nozzles = ScaledNozzles(source.Nozzles, sx, sy),
            ElectricDrawKw = source.ElectricDrawKw * power,
            FlameLengthCells = source.FlameLengthCells * sy,
            FlameWidthCells = source.FlameWidthCells * sx,
        };

    /// <summary>
    /// Escape speeds are kept; only the plume nozzle positions and thrusts scale.
    /// </summary>
    private static LaunchEscapeSpec? ScaledLaunchEscape(LaunchEscapeSpec? source, double sx, double sy) =>
        source is null ? null : new LaunchEscapeSpec
        {
            LateralKickMetresPerSecond = source.LateralKickMetresPerSecond,
            JettisonSpeedMetresPerSecond = source.JettisonSpeedMetresPerSecond,
            PlumeNozzles = ScaledNozzles(source.PlumeNozzles, sx, sy),
        };

    /// <summary>
    /// Only the muzzle position scales; every weapon rating is copied unchanged.
    /// </summary>
    private static LaserSpec? ScaledLaser(LaserSpec? source, double sx, double sy) =>
        source is null ? null : new LaserSpec
        {
            MuzzleX = source.MuzzleX * sx,
            MuzzleY = source.MuzzleY * sy,
            DirectionX = source.DirectionX,
            DirectionY = source.DirectionY,
            Mode = source.Mode,
            MuzzleSpeedMetresPerSecond = source.MuzzleSpeedMetresPerSecond,
            RangeMetres = source.RangeMetres,
            ShotsPerSecond = source.ShotsPerSecond,
            BoltLengthMetres = source.BoltLengthMetres,
            BoltWidthMetres = source.BoltWidthMetres,
            PowerDrawKw = source.PowerDrawKw,
            ChargeSeconds = source.ChargeSeconds,
            BeamSeconds = source.BeamSeconds,
            CooldownSeconds = source.CooldownSeconds,
            BoltColor = source.BoltColor,
        };

    /// <summary>
    /// Hatch and seat offsets scale per axis, while crew capacity, launch count and life-support
    /// draw are kept.
    /// </summary>
    private static CrewSpec? ScaledCrew(CrewSpec? source, double sx, double sy) =>
        source is null ? null : new CrewSpec
        {
            Capacity = source.Capacity,
            LaunchCount = source.LaunchCount,
            LifeSupportDrawKw = source.LifeSupportDrawKw,
            HatchOffsetX = source.HatchOffsetX * sx,
            HatchOffsetY = source.HatchOffsetY * sy,
            OpenSeat = source.OpenSeat,
            SeatPointX = source.SeatPointX * sx,
            SeatPointY = source.SeatPointY * sy,
        };

    /// <summary>
    /// As a record struct, the key compares by value over the choice and both preset dimensions,
    /// which is what the dictionary lookups in Resolve rely on.
    /// </summary>
    private readonly record struct ResolveKey(PartChoice Choice, double PresetWidth, double PresetHeight);
}
