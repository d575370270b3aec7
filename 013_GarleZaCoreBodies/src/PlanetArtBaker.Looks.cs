using System;

namespace GarleZa.Core.Bodies;

/// <summary>
/// The looks each kind of world is painted from: the per-world data its Prepare step rolls from the
/// seed, and the feature records (storms, craters, vents, lineae...) it lays out.
/// </summary>
public static partial class PlanetArtBaker
{
    /// <summary>The painter a style id binds to (KindOf). Gas names the banded gas giant.</summary>
    private enum StyleKind { GiantBands, IceGiant, BrownDwarf, Terrestrial, Ocean, Desert, Ice, Lava, Cratered, Hazy, Star, Sulfur, Tholin, Eyeball, City, Comet, Asteroid, Grooved, Cloudy, Badlands }

    private enum TerraLayout { Supercontinent, Continents, Scattered, Archipelago, InlandSea, Chain, IslandArcs, Atolls }

    private enum TerraWeather { Frontal, Cumulus, Streaming, Hurricanes, Overcast, Tropical }

    private enum IceLineaKind { Thin, Band, Fresh, Cycloid, Branch }

    private enum DesertOrder { Erg, Shield, Badlands, Lava, Fields, Basin }

    private enum GroovedKind { Ganymede, Callisto, Iapetus, Dione, Miranda, Tethys }

    private enum TholinMode { Blotchy, Hemisphere, Polar, Belt, Uniform, Streaked }

    private enum GrooveMode { None, Parallel, Concentric, Chevron, Plaid }

    private struct AirlessBasin
    {
        public float CentreX, CentreY, CentreZ, CosPhase, Depth, Flood, Phase, Radius, SinPhase, X, Y;
        public int Rings;
    }

    private struct AirlessScarp
    {
        public float AxisX, AxisY, AxisZ, Offset, PatchX, PatchY, PatchZ, Strength, Width;
    }

    private struct Basin
    {
        public float CentreX, CentreY, CentreZ, Depth, Peak, Radius, X, Y;
    }

    private struct BoulderSpec
    {
        public float Angular, Density, Frequency, Relief;
        public int Levels, SeedBase, Stream;
    }

    private struct CloudVortex
    {
        public float A, Arms, B, CosLat, Lat, Lon, Phase, Strength, Swirl;
        public int Kind;
    }

    private struct Corona
    {
        public float Cos, DirX, DirY, Frequency, Rx, Ry, Sin, Tone, X, Y;
        public GrooveMode Mode;
    }

    private struct CraterSample
    {
        public float Bowl, Ejecta, Flood, Shade;
    }

    private struct CraterSpec
    {
        public float Density, Depth, Frequency, Freshness, Irregular, MaxRadius, MinRadius, Old, Pit, Rim, SizeBias, Slope;
        public int Levels, SeedBase, Stream;
    }

    private struct Cyclone
    {
        public float Arms, Ax, Ay, Az, InvRadius, Strength, Swirl, Tightness, Ux, Uy, Uz, Vx, Vy, Vz;
    }

    private sealed class DesertData
    {
        public float AlbedoFrequency, BandFrequency, BandStrength, CanyonLength, CanyonWidth, CanyonX, CanyonY, CanyonZ, CraterBias, DarkEdge, DarkLevel, DarkSplotch, DichotomyShare, DichotomyX, DichotomyY, DichotomyZ, DuneAmp, DuneFrequency, DuneShare, DuneX, DuneY, DuneZ, FractureAmp, FractureScale, PlateauShare, PlateauSharp, PlateauSteps, PlayaLevel, PlayaShare, RidgeAmp, RidgeFrequency, RockMix, Rockiness, Roughness, StormShare, StrataLayers, StreakStretch, TrunkShare, WindX, WindY, WindZ;
        public AirlessWorld Rock;
        public DesertVolcano[] Volcanoes = Array.Empty<DesertVolcano>();
        public int Kind;
        public uint StrataSeed;
    }

    private struct DesertVolcano
    {
        public float Caldera, Dark, Radius, X, Y, Z;
    }

    private sealed class GasData
    {
        /// <summary>Per band, for up to 43 bands; Train and TrainPhase per edge, so 44.</summary>
        public readonly float[] Chaos = new float[44], Rough = new float[44], Sharp = new float[44], Train = new float[44], TrainPhase = new float[44], Warm = new float[44];
        public float Contrast, FestoonAmp, FestoonEq, FestoonK, FestoonWidth, Hot, HotX, HotY, HotZ, JetAmp, JetLatFreq, JetLonFreq, Mottle, PitchSin, PolarStart, Serration, ShearA1, ShearA2, ShearF1, ShearF2, ShearP1, ShearP2, Soft, StreakLat, StreakLon, TrainM, ValueGain, WaveAmp, WaveM, WavePhase;
        /// <summary>Untilted (cos 1) unless the giant rolls a slight tilt.</summary>
        public float PitchCos = 1f;
        public GasStorm[] Storms = Array.Empty<GasStorm>();
        public bool Dwarf;
        public int PolarKind, StormCount;
    }

    private struct GasStorm
    {
        public float A, B, CosLat, Lat, Lon, Strength, Swirl;
        public Rgb Colour;
        public bool Great, White;
    }

    private struct GroovedTerrain
    {
        public float Across, Across2, Along, Along2, Bright, CentreX, CentreY, DirX, DirY, Frequency, Offset, Rim, Strength, W2;
        public GrooveMode Mode;
        public bool HasCoords;
        public int Set;
    }

    private sealed class GroovedWorld
    {
        public float AxisX, AxisY, AxisZ, BlockAspect, BlockScale, BrightGrain, Bury, CrossBias, DarkBias, DomainCount, DustAmount, EquatorRidge, GrooveAngle, GrooveBend, GrooveDirX, GrooveDirY, GrooveFrequency, GrooveSets, LaneFrequency, LaneLevel, LaneStretch, LaneWarp, Palimpsest, RegionCos, RegionCos2, RegionSin, RegionSin2, TrenchStrength, Warp, WispCos, WispSin, WispStrength;
        public AirlessWorld Rock;
        public Corona[] Coronas = Array.Empty<Corona>();
        public GroovedKind Kind;
        public Rgb Bright, Dark, Dust, Fresh, Frost;
        public bool Polygonal;
        public uint CellSeed, DomainSeed;
    }

    private sealed class IceData
    {
        public float AmplitudeSum, BandFade, CellFreq, CirrusAmount, CompanionStrength, Contrast, EquatorDark, EquatorWidth, Haze, Limb, Methane, MicroBands, MicroPhase, MottleAmp, MottleFreq, NetDensity, NetLat, NetLon, PitchCos, PitchSin, PolarStart, PolarStrength, RimHaze, Sharpness, StreakLat, StreakLon, Tilt, Vivid, Warm, Zonal;
        public BandLayout Layout;
        public GasStorm[] Spots = Array.Empty<GasStorm>();
        /// <summary>Up to four windows, and four band harmonics.</summary>
        public readonly IceWindow[] Windows = new IceWindow[4];
        /// <summary>
        /// Amplitude, Frequency and Phase are parallel: entry i of each describes the same
        /// harmonic.
        /// </summary>
        public readonly float[] Amplitude = new float[4], Frequency = new float[4], Phase = new float[4];
        public int PolarKind, Regime, SpotCount, WindowCount;
    }

    private struct IceLinea
    {
        public float AxisX, AxisY, AxisZ, Bend, CentreX, CentreY, CentreZ, CycloidA, CycloidK, Frequency, LatFade, PatchReach, PatchX, PatchY, PatchZ, Stain, Strength, TX, TY, TZ, Width;
        public IceLineaKind Kind;
    }

    private struct IceWindow
    {
        public float Lat, Strength, Width;
    }

    private struct Jet
    {
        public float DirX, DirY, Length, Round, Strength, Width, X, Y;
    }

    private struct RayCrater
    {
        public float Phase, Radius, T1X, T1Y, T1Z, T2X, T2Y, T2Z, X, Y, Z;
    }

    private struct Storm
    {
        public float A, B, CosLat, Lat, Lon, Strength, Swirl;
        public Rgb Colour;
    }

    private sealed class SulfurWorld
    {
        public float BasaltLevel, FrostBias, FrostFreq, FrostLevel, MottleFreq, MountainLevel, MountainShare, Ox, Oy, Oz, RedLevel, RingFrost, StreakX, StreakY, StreakZ, TintAmount, VentScale, Warm;
        public Rgb Tint;
    }

    private struct TerraBlob
    {
        public float CosR, InvSpan, Weight, X, Y, Z;
    }

    private sealed class TholinWorld
    {
        /// <summary>20 three-coordinate noise offsets, k runs 0..19.</summary>
        public readonly float[] Off = new float[60];
        /// <summary>
        /// Offset k occupies Off[3k..3k+2]; for example k = 2 reads Off[6], Off[7] and Off[8]. k
        /// must stay within 0..19.
        /// </summary>
        public float Ox(int k) => Off[k * 3];
        public float Oy(int k) => Off[k * 3 + 1];
        public float Oz(int k) => Off[k * 3 + 2];
        public float BasinAmount, BiasX, BiasY, BiasZ, CantFreq, CantLevel, CantShare, CellFreq, CellTone, ChasmFreq, ChasmScale, CraterScale, FrostFreq, FrostLevel, FrostShare, MottleAmp, MottleFreq, PlainsFreq, PlainsLevel, PlainsScale, StreakAmt, StreakX, StreakY, StreakZ, TholinContrast, TholinCover, TholinFreq, TholinLevel, TholinSoft, UnitContrast, UnitEdge, UnitFreq, UnitShift, Warp;
        public TholinMode Mode;
        public uint CellSeed;
    }

    private sealed class TitanGroundData
    {
        /// <summary>Up to TitanBasinsMaximum impact basins.</summary>
        public readonly float[] BasinFloor = new float[TitanBasinsMaximum], BasinRadius = new float[TitanBasinsMaximum], BasinRings = new float[TitanBasinsMaximum],
            BasinX = new float[TitanBasinsMaximum], BasinY = new float[TitanBasinsMaximum], BasinZ = new float[TitanBasinsMaximum];
        public float Channels, Deposits, Detail, DuneComb, Frequency, Highland, HighlandLevel, LakeFrequency, Lakes, Plains, Pole, RangeAmount, RangeCos, RangeFrequency, RangeSin, Relief, Ridges, SeaAmount, SeaBias, Streaks;
        public int BasinCount, Layout, Terrain;
    }

    private struct Vent
    {
        public float F1X, F1Y, F1Z, F2X, F2Y, F2Z, FlowReach, Phase, Radius, Reach, Ring, X, Y, Z;
        public bool Giant, Halo;
    }

    /// <summary>
    /// The jittered feature points round a lattice cell, 27 points of x, y, z and hue, kept per slot
    /// so neighbouring pixels of one cell reuse them. One per thread (Context.ForAnotherThread).
    /// </summary>
    private sealed class GranuleNeighbourhoods
    {
        /// <summary>
        /// Nullable so an unused slot is told apart from a memo. There are eight slots at first,
        /// and more on demand.
        /// </summary>
        private (int X, int Y, int Z, uint Seed, float[] Points)?[] _slots = new (int, int, int, uint, float[])?[8];

        public float[] Points(int slot, int cellX, int cellY, int cellZ, uint seed)
        {
            // Grows to exactly slot + 1 entries; slot must not be negative.
            if (slot >= _slots.Length) Array.Resize(ref _slots, slot + 1);
            // A hit needs the same cell and seed. On a miss the slot's array is rewritten in
            // place, so a caller must be done with a returned array before asking the same slot
            // for another cell.
            if (_slots[slot] is { } memo && memo.X == cellX && memo.Y == cellY && memo.Z == cellZ && memo.Seed == seed)
                return memo.Points;
            // 108 floats: 27 neighbour cells times x, y, z and hue.
            float[] points = _slots[slot]?.Points ?? new float[108];
            int o = 0;
            for (int dz = -1; dz <= 1; dz++)
            for (int dy = -1; dy <= 1; dy++)
            for (int dx = -1; dx <= 1; dx++)
            {
                // z outermost and x innermost, so the cell at (dx, dy, dz) starts at 4·((dz+1)·9 +
                // (dy+1)·3 + dx+1); the centre cell starts at 52.
                uint h = Hash(cellX + dx, cellY + dy, cellZ + dz, seed);
                // Each neighbour's hash seeds one chain of draws: x, y and z jitter, then the hue.
                points[o++] = cellX + dx + Unit(h);
                h = Next(h);
                points[o++] = cellY + dy + Unit(h);
                h = Next(h);
                points[o++] = cellZ + dz + Unit(h);
                points[o++] = Unit(Next(h));
            }
            _slots[slot] = (cellX, cellY, cellZ, seed, points);
            return points;
        }
    }

    /// <summary>
    /// Walks the feature points near a sphere point at a lattice frequency: a 3D cell grid, one
    /// point per cell with the given chance, kept only within half a cell of the sphere's shell, so
    /// the points lie about one per unit area with no seam. Reach is in lattice units.
    /// </summary>
    private struct SphereLattice
    {
        private readonly float _frequency, _ox, _oy, _oz, _density;
        private readonly uint _seed;
        private readonly int _x0, _y0, _z0, _span;
        private int _index;

        public SphereLattice(Context c, int stream, float frequency, float x, float y, float z, uint seed, float density, float reach)
        {
            _frequency = frequency;
            _ox = c.Ox(stream);
            _oy = c.Oy(stream);
            _oz = c.Oz(stream);
            _seed = seed;
            _density = density;
            // A kept point is at most 0.5 from the shell, so every one within reach lies in this box.
            float r = reach + 0.5f;
            float px = x * frequency + _ox, py = y * frequency + _oy, pz = z * frequency + _oz;
            _x0 = FastFloor(px - r);
            _y0 = FastFloor(py - r);
            _z0 = FastFloor(pz - r);
            // The box is a cube of the largest extent over the three axes. For example reach 1
            // gives r = 1.5, and px = 3.2 spans cells 1 to 4, so span 4.
            _span = FastFloor(px + r) - _x0 + 1;
            _span = Math.Max(_span, Math.Max(FastFloor(py + r) - _y0 + 1, FastFloor(pz + r) - _z0 + 1));
            _index = 0;
        }

        /// <summary>The next point: its hash after the position draws, its unit-sphere centre, and its lattice x and y.</summary>
        public bool NextCentre(out uint hash, out float centreX, out float centreY, out float centreZ, out float cellX, out float cellY)
        {
            // _index persists across calls, so each call resumes the scan where the last one
            // stopped.
            int count = _span * _span * _span;
            while (_index < count)
            {
                int i = _index++;
                // x varies fastest, then y, then z.
                int ix = _x0 + i % _span, iy = _y0 + i / _span % _span, iz = _z0 + i / (_span * _span);
                uint h = Hash(ix, iy, iz, _seed);
                // The cell's first draw decides whether it holds a point, with density as the
                // chance.
                if (Unit(h) >= _density) continue;
                h = Next(h);
                float qx = ix + Unit(h);
                h = Next(h);
                float qy = iy + Unit(h);
                h = Next(h);
                float qz = iz + Unit(h);
                // Removing the offsets puts the sphere at the origin with radius equal to the
                // frequency.
                float sx = qx - _ox, sy = qy - _oy, sz = qz - _oz;
                float length = MathF.Sqrt(sx * sx + sy * sy + sz * sz);
                // A point at the origin is skipped before it could divide by zero. Points more
                // than half a lattice unit off the shell are dropped.
                if (length <= 0f || MathF.Abs(length - _frequency) > 0.5f) continue;
                hash = h;
                centreX = sx / length;
                centreY = sy / length;
                centreZ = sz / length;
                cellX = qx;
                cellY = qy;
                return true;
            }
            // Once the box is exhausted, every out value is zeroed.
            hash = 0;
            centreX = centreY = centreZ = cellX = cellY = 0f;
            return false;
        }
    }
}
