using GarleZa.Core.Rocket.Parts;

namespace GarleZa.Core.Rocket.Blueprint;

/// This is purely a rendering order: paint order, which pieces hide behind others, hull first
/// fairing last. Anything that reasons the other way round does so explicitly: attaching asks
/// which part a click actually lands on, ignition asks what is in the blast. Reading the sort as a
/// science, one that predicted contact forces, live staging, or which piece a click attached to, is
/// what kept producing wrong answers.
public static class PartRenderOrder
{
    /// <summary>
    /// This is also the band of a part whose definition does not resolve.
    /// </summary>
    public const int Hull = 0;

    /// Sleeved, the layer of a capsule on a booster, a second engine pod, a tail: layered over the
    /// hull it cladded, still well under the overlapping accessories that read as being IN the build.
    public const int Sleeve = 50;

    /// Accessories that sit over the build rather than behind it: wing placements (the fletching),
    /// camera, engine lighting, the numbered callout dots.
    public const int OverlapMount = 100;

    /// The fairing payload shells (the military payload bay and the habitat home) and the fairing above
    /// them: on top of whatever they wrap, under the face panels.
    public const int Shell = 200;

    /// Anything authored past this is clamped: nothing renders over the fairing unless it asks for the
    /// topmost band, which the face panels alone do.
    public const int MaxAuthoredLayer = 1000000;

    /// The face panels and the fairing panel lines: always the last thing on the hull.
    public const int AboveShell = 1000001;

    private const int BodyTier = 0;

    // Shells after every hull tier. Nothing paints between the body's last tier and this one, which
    // is what lets the shell parts share the face panels' canvas and stay one picture (CanopyKit).
    private const int ShellTier = 1;

    // Faces and Buckets only. Above-fairing mounts and markers stay on the body canvas.
    private const int AboveShellTier = 2;

    // Player layers run from -16 to 16: one area slot each.
    private const int LayerOffset = 16;

    /// <summary>
    /// There are 16 layers below zero, zero itself and 16 above. A slot is layer + LayerOffset, so
    /// -16 maps to 0 and 16 maps to 32.
    /// </summary>
    private const int LayerSlots = 33;

    /// A part definition's band: its authored layer clamped, else fairing, overlap mount or hull.
    public static int LayerOf(PartDef def) => def.RenderLayer
        is { } layer ? Math.Clamp(layer, -MaxAuthoredLayer, MaxAuthoredLayer)
        : def.Category == PartCategory.Fairing ? Shell
        : def.AllowsPartOverlap ? OverlapMount
        : Hull;

    /// A part's layer WITHIN its player layer: the floating layers.
    public static int BandOf(PartDef? def, GridPart part) => part.AboveFairings ? AboveShell : def is null ? Hull : LayerOf(def);

    /// Whether the part paints after anything its player layer covers: every overlap mount, markers
    /// and all. The STAGE tables follow this, not hull/fairing: igniting a part bursts whatever it
    /// clobbers, and a wing fins the block it is bolted on, not the fairing two layers over it.
    /// Above-fairing parts are the exception: they are numbered and staged exactly like body
    /// parts so the ignition order matches the attach order the player tapped out.
    public static bool PicksLast(PartDef? def, GridPart part)
    {
        var band = BandOf(def, part);
        // True for bands 100 to 1000000. Hull, sleeve and above-fairing parts
        // return false.
        return band is >= OverlapMount and < AboveShell;
    }

    /// A part that stages at all, minus what paints last: a fairing or an overlap mount is not where
    /// the colour sits, the block under it is.
    public static bool PicksLastForStaging(PartDef? def, GridPart part) => def is null || !StageOps.IsStageable(def) || PicksLast(def, part);

    /// The player's own sort layer, clamped: the sleeve, everything under it, the fairing, the
    /// makeup, the above-fairing band.
    public static int PlayerLayerOf(GridPart part) => GridPart.ClampLayer(part.Layer);

    /// Paint, depth and ignition order is one order (RSMisorderedLayersMisfire). A fairing or a
    /// makeup part keeps the band it was authored in.
    public static long DepthKey(PartDef def, GridPart part) => ((long)PlayerLayerOf(part) << 32) + BandOf(def, part);

    public static IReadOnlyList<GridPart> Resolve(GridBlueprint blueprint) => Entry(blueprint).Sorted;

    /// Shell parts cluster on their body attachment (runs of one chain), like renderVehicleStableZOrder.
    public static IReadOnlyList<IReadOnlyList<GridPart>> ShellCanvasRuns(GridBlueprint blueprint, Func<GridPart, string> chainKey)
    {
        var runs = new List<IReadOnlyList<GridPart>>();
        var resolved = Resolve(blueprint);
        List<GridPart>? current = null;
        string? currentKey = null;
        // A piston travel joins every run: its modes share a cylinder wall, so each part clips
        // against walls that have already been painted, the documented chain-of-clips pattern.
        var currentIsPiston = false;
        for (var i = 0; i < resolved.Count; i++)
        {
            var part = resolved[i];
            var def = PartCatalog.Resolve(part);
            // Resolve's order puts every body-tier part first, so the runs cover the shell and
            // above-shell parts only.
            if (BandOf(def, part) < Shell)
            {
                continue;
            }
            var key = chainKey(part);
            var isPiston = PistonTravel.IsPiston(def);
            // A new run starts at the first shell part, on a change of chain key, or next to a
            // piston on either side, so a piston is always alone in its run.
            if (current is null || key != currentKey || isPiston || currentIsPiston)
            {
                current = [];
                runs.Add(current);
            }
            current.Add(part);
            currentKey = key;
            currentIsPiston = isPiston;
        }
        return runs;
    }

    /// The body's occupied player layers, ascending: one colour canvas each (BakeBodyCanvases), plus
    /// the empty layers one step either side so opacity brushes can reach beyond the hull. A needle
    /// alone is a hull with two layers.
    public static IReadOnlyList<int> BodyLayers(GridBlueprint blueprint) => Entry(blueprint).BodyLayers;

    /// The body canvas index of a player layer, or -1 when it is not a body layer (paint routing).
    public static int BodyLayerIndex(GridBlueprint blueprint, int layer)
    {
        // BinarySearch needs BodyLayers ascending, which the SortedSet copy guarantees. A miss
        // returns a negative insertion point, which is folded to -1.
        var index = Array.BinarySearch(Entry(blueprint).BodyLayers, layer);
        return index < 0 ? -1 : index;
    }

    /// One split: a canvas per hull player layer, the canopy shell, the face panels.
    public static int SplitRootCanvasCount(GridBlueprint blueprint) => Entry(blueprint).BodyLayers.Length + 2;

    /// The canopy shell's canvas index.
    public static int SplitGuestCanvas(GridBlueprint blueprint) => Entry(blueprint).BodyLayers.Length;

    /// The face panels' canvas index.
    public static int SplitShellCanvas(GridBlueprint blueprint) => Entry(blueprint).BodyLayers.Length + 1;

    /// A piston painting inside the root pass: one mode's motion, shown or hidden by the builder.
    public static bool PaintsInRootPistonPass(PartDef? def, GridPart part) => PistonTravel.IsPiston(def) && BandOf(def, part) < Shell;

    /// A root-pass piston's canvas in a split recording (BakePistonGhost): a piston above the fairings
    /// on the shell canvas, every other piston on the canvas its player layer sits over. Both it and its
    /// ghost wear entity 0, so they NEVER share a canvas (RSAttachPistonOverlayMultiCavity).
    public static int SplitRootPistonCanvas(GridBlueprint blueprint, PartDef? def, GridPart piston)
    {
        if (BandOf(def, piston) >= Shell)
        {
            return SplitShellCanvas(blueprint);
        }
        var index = BodyLayerIndex(blueprint, PlayerLayerOf(piston));
        // guest equals the number of body layers, so guest - 1 is the topmost body layer's index.
        // Example: body layers [-1, 0, 1] make guest 3, so a piston on layer 1 (index 2) goes to
        // canvas 3.
        var guest = SplitGuestCanvas(blueprint);
        // A non-body layer or the topmost body layer: the guest canvas.
        return index < 0 || index >= guest - 1 ? guest : index;
    }

    /// The canopy shell's canvas, when the build has one.
    public static bool HasFairingShell(GridBlueprint blueprint) => Entry(blueprint).HasFairingShell;

    /// The body layer the colour canvases are built on; 0 when there is no hull (RSUndersizedBodyCanvas).
    public static int DominantBodyLayer(GridBlueprint blueprint) => Entry(blueprint).DominantBodyLayer;

    /// <summary>
    /// Tier outranks player layer, so every hull part on every layer paints before any shell. The
    /// original index breaks ties, which keeps equal parts in blueprint order even though
    /// Array.Sort is not stable.
    /// </summary>
    private readonly record struct SortKey(int Tier, int PlayerLayer, int Band, int Index) : IComparable<SortKey>
    {
        public int CompareTo(SortKey other)
        {
            var tier = Tier.CompareTo(other.Tier);
            if (tier != 0) { return tier; }
            var layer = PlayerLayer.CompareTo(other.PlayerLayer);
            if (layer != 0) { return layer; }
            var band = Band.CompareTo(other.Band);
            return band != 0 ? band : Index.CompareTo(other.Index);
        }
    }

    /// <summary>
    /// This holds the single layer 0. It is shared by every empty or layer-0-only blueprint, so it
    /// must never be written to.
    /// </summary>
    private static readonly int[] DefaultBodyLayers = new int[1];

    /// <summary>
    /// Bands below 200, negative authored layers included, are body. 200 to 1000000 are shell. Only
    /// 1000001 is above-shell.
    /// </summary>
    private static int TierOf(int band) => band < AboveShell ? band >= Shell ? ShellTier : BodyTier : AboveShellTier;

    private sealed record Resolved(
        IReadOnlyList<GridPart> Sorted,
        int[] BodyLayers,
        bool HasFairingShell,
        int DominantBodyLayer);

    private static readonly BlueprintMemo<Resolved> Cache = new(Compute, false, false);

    private static Resolved Entry(GridBlueprint blueprint) => Cache.Get(blueprint);

    private static Resolved Compute(GridBlueprint blueprint)
    {
        var parts = blueprint.Parts;
        var count = parts.Count;
        // An empty blueprint gets body layers {0}, no shell and dominant layer 0.
        if (count == 0)
        {
            return new([], DefaultBodyLayers, false, Hull);
        }

        var sorted = new GridPart[count];
        var keys = new SortKey[count];
        SortedSet<int>? layers = null;
        double[]? cells = null;
        var hasShell = false;
        for (var i = 0; i < count; i++)
        {
            var part = parts[i];
            var def = PartCatalog.Resolve(part);
            var band = BandOf(def, part);
            var tier = TierOf(band);
            var layer = PlayerLayerOf(part);
            if (tier == BodyTier)
            {
                (layers ??= new()).Add(layer);
                // A part with no definition still claims its layer but adds no area.
                if (def is not null)
                {
                    var (cellCountX, cellCountZ) = PartOrientation.CellSize(part, def);
                    cells ??= new double[LayerSlots];
                    // The player layer must lie in -16..16 for this index to fit. Example: a 3 x 2
                    // part on layer -2 adds 6 to slot 14.
                    cells[layer + LayerOffset] += (double)cellCountX * cellCountZ;
                }
            }
            else if (tier == ShellTier && !part.FairingIsCargoBay)
            {
                // A cargo bay is hull: it paints with the body's canvas, not a payload shell.
                hasShell = true;
            }
            keys[i] = new(tier, layer, band, i);
            sorted[i] = part;
        }

        // This reorders the parts in step with their keys.
        Array.Sort(keys, sorted);
        // The common build (everything on layer 0) reuses one array.
        return new(sorted, layers is null || (layers.Count == 1 && layers.Min == 0) ? DefaultBodyLayers : [.. layers], hasShell, DominantLayer(cells));
    }

    /// The player layer under the most hull footprint area; the distance-to-zero tiebreak keeps a
    /// dumbbell (layer -1 and +1) on layer 0.
    private static int DominantLayer(double[]? layerCells)
    {
        var dominant = 0;
        // With no body area at all, layer 0 is returned.
        if (layerCells is null)
        {
            return dominant;
        }
        for (var slot = 0; slot < layerCells.Length; slot++)
        {
            var layer = slot - LayerOffset;
            var area = layerCells[slot];
            // A strictly larger area wins. On equal area the layer nearer zero wins. Between -k
            // and +k the negative one stays, since it is visited first. Example: 6 cells on -2 and
            // 6 on 1 give 1.
            if (area > layerCells[dominant + LayerOffset]
                || (area == layerCells[dominant + LayerOffset] && Math.Abs(layer) < Math.Abs(dominant)))
            {
                dominant = layer;
            }
        }
        return dominant;
    }
}
