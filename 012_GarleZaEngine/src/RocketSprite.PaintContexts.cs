using System.Collections.Generic;
using GarleZa.Core.Rocket.Blueprint;
using GarleZa.Core.Rocket.Decal;

namespace GarleZa.Engine;

public partial class RocketSprite
{
    /// <summary>What the root canvas's item queue is built from: the list being filled, the
    /// blueprint, its tank and fairing tapers, its decal paint order and whether parts may lift.</summary>
    private struct RootPaintContext
    {
        public List<RootItem> items;
        public GridBlueprint bp;
        public Dictionary<string, TankTaper> tankTapers;
        public Dictionary<string, TankTaper> fairingTapers;
        public IReadOnlyList<DecalPainterOrder.Entry> entries;
        public bool lift;
    }

    /// <summary>What one chain group's item queue is built from.</summary>
    private struct ChainGroupPaintContext
    {
        public List<RootItem> items;
        public ChainGroupSprite group;
        public GridBlueprint bp;
        public Dictionary<string, TankTaper> tankTapers;
        public Dictionary<string, TankTaper> fairingTapers;
    }

    /// <summary>A running key hash (see MixKey).</summary>
    private struct KeyHash
    {
        public int h;
    }

    /// <summary>A running draw hash (see MixDraw), a type of its own so the two never mix.</summary>
    private struct DrawHash
    {
        public int h;
    }

    /// <summary>A running hash of painted inputs: each value folds in as h * 31 plus its own hash,
    /// so the result depends on the order values are mixed in.</summary>
    private struct HashState
    {
        public int h;

        public void Int(long v) => h = unchecked(h * 31 + v.GetHashCode());

        public void Bool(bool v) => Int(v ? 1 : 0);

        /// <summary>Rounds to whole 1/scale steps first, so changes under half a step keep the hash.</summary>
        public void Fixed(double v, double scale) => Int((long)System.Math.Round(v * scale));

        /// <summary>The length, then each character, so "ab"+"c" and "a"+"bc" differ.</summary>
        public void Str(string v)
        {
            Int(v.Length);
            for (int k = 0; k < v.Length; k++) Int(v[k]);
        }
    }
}
