using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using GarleZa.Core.Rocket.Decal;
using GarleZa.Core.Rocket.Parts;

namespace GarleZa.Core.Rocket.Blueprint;

/// <summary>
/// In-memory build grid. Immutable from the outside; edits produce a new
/// instance via <see cref="With"/>.
/// </summary>
public sealed class GridBlueprint
{
    /// <summary>
    /// One cell is 0.2 m, so metres convert as cells × 0.2; for example 5 cells span 1.0 m.
    /// </summary>
    public const double GridCellMetres = 0.2;
    public const double MaxCoordinateMetres = 2e13;

    /// <summary>
    /// <c>MaxCoordinateMetres / 0.2</c> as an integer cell count.
    /// </summary>
    public const long MaxCoordinateCells = 100_000_000_000_000;

    /// <summary>
    /// Inclusive ceiling on a cell coordinate (2⁶⁰).
    /// <seealso cref="IsSaneCell"/>
    /// </summary>
    public const long MaxReadableCells = 1L << 60;

    /// <summary>True when a cell coordinate lies within ±<see cref="MaxReadableCells"/>, inclusive.</summary>
    public static bool IsSaneCell(long cell) =>
        cell >= -MaxReadableCells && cell <= MaxReadableCells;

    /// <summary>
    /// Renderer memo holders. Null on a fresh instance.
    /// </summary>
    internal object[] MemoHolders;

    /// <summary>
    /// The blueprint whose parts this one reuses verbatim, set by <see cref="With"/> when neither
    /// the parts nor the frames change. Null wherever the parts or frames are new.
    /// </summary>
    internal GridBlueprint GeometrySource;

    public string Name { get; init; } = "Untitled";

    public IReadOnlyList<GridPart> Parts { get; init; } = Array.Empty<GridPart>();

    /// <summary>
    /// Authored reference image: rides along through edits unless explicitly cleared.
    /// </summary>
    public BlueprintReferenceImage ReferenceImage { get; init; }

    /// <summary>
    /// Build-wide calibration of the SAS capability wheel.
    /// </summary>
    public double SasCalibration { get; init; }

    /// <summary>Authored positional frames.</summary>
    public IReadOnlyList<BlueprintFrame> Frames { get; init; } = Array.Empty<BlueprintFrame>();

    /// <summary>True when the build has at least one authored frame.</summary>
    public bool HasFrames => Frames.Count > 0;
    public IReadOnlyList<DockBond> DockBonds { get; init; } = Array.Empty<DockBond>();

    /// <summary>
    /// Parts packed as spares, each tied to the part holding it.
    /// </summary>
    public IReadOnlyList<PackedSpare> Spares { get; init; } = Array.Empty<PackedSpare>();
    public IReadOnlyList<GarleZa.Core.Rocket.Decal.Decal> Decals { get; init; } = Array.Empty<GarleZa.Core.Rocket.Decal.Decal>();
    public IReadOnlyList<StageSpec> Stages { get; init; } = Array.Empty<StageSpec>();

    /// <summary>
    /// Display name per layer index; <see cref="NoLayerNames"/> by default.
    /// </summary>
    public IReadOnlyDictionary<int, string> LayerNames { get; init; } = NoLayerNames;

    /// <summary>
    /// Shared empty, read-only layer-name map.
    /// </summary>
    public static readonly IReadOnlyDictionary<int, string> NoLayerNames =
        new ReadOnlyDictionary<int, string>(new Dictionary<int, string>());

    public static readonly GridBlueprint Empty = new GridBlueprint();

    /// <summary>
    /// A layer name with control chars removed, surrounding whitespace trimmed and length bounded.
    /// Null means unset.
    /// </summary>
    public static string CleanLayerName(string name)
    {
        if (string.IsNullOrWhiteSpace(name))
        {
            return null;
        }

        var sb = new System.Text.StringBuilder(name.Length);
        // Control characters are dropped before trimming, so a name made only of control
        // characters and spaces ends up empty and comes back null.
        foreach (char c in name)
        {
            if (!char.IsControl(c))
            {
                sb.Append(c);
            }
        }

        var clean = sb.ToString().Trim();
        if (clean.Length > LayerNameMaxLength)
        {
            // Never split a surrogate pair: drop one extra unit instead.
            int cut = LayerNameMaxLength;
            // With a high surrogate at index 31 of a 40-unit name, the cut falls to 31 so its low
            // surrogate is not orphaned.
            if (char.IsHighSurrogate(clean[cut - 1]))
                cut--;
            // The cut can expose whitespace that the first trim never saw.
            clean = clean[..cut].TrimEnd();
        }

        return clean.Length == 0 ? null : clean;
    }

    /// <summary>
    /// Longest layer name kept by <see cref="CleanLayerName"/>.
    /// </summary>
    public const int LayerNameMaxLength = 32;

    /// <summary>
    /// Copy with selected fields replaced. <c>null</c> means “unchanged”;
    /// <paramref name="clearReferenceImage"/> drops the reference image.
    /// </summary>
    public GridBlueprint With(
        string name = null,
        IReadOnlyList<GridPart> parts = null,
        IReadOnlyList<DockBond> dockBonds = null,
        IReadOnlyList<GarleZa.Core.Rocket.Decal.Decal> decals = null,
        IReadOnlyList<StageSpec> stages = null,
        BlueprintReferenceImage referenceImage = null,
        bool clearReferenceImage = false,
        double? sasCalibration = null,
        IReadOnlyList<BlueprintFrame> frames = null,
        IReadOnlyList<PackedSpare> spares = null,
        IReadOnlyDictionary<int, string> layerNames = null) =>
        new GridBlueprint
        {
            GeometrySource = parts != null && !ReferenceEquals(parts, Parts) ||
                             (frames != null && !ReferenceEquals(frames, Frames))
                ? null
                : GeometrySource ?? this,
            LayerNames = layerNames ?? LayerNames,
            Spares = spares ?? Spares,
            Name = name ?? Name,
            Parts = parts ?? Parts,
            Frames = frames ?? Frames,
            DockBonds = dockBonds ?? DockBonds,
            Decals = decals ?? Decals,
            Stages = stages ?? Stages,
            ReferenceImage = clearReferenceImage ? null : referenceImage ?? ReferenceImage,
            SasCalibration = sasCalibration ?? SasCalibration
        };

    /// <summary>
    /// Removes the parts with the given instance ids together with the bonds touching them, the
    /// decals anchored to them and the spares they hold. Returns <c>this</c> when no part is removed.
    /// </summary>
    public GridBlueprint WithoutParts(System.Collections.Generic.ISet<string> ids)
    {
        List<GridPart> kept = new List<GridPart>(Parts.Count);
        foreach (GridPart p in Parts)
        {
            if (!ids.Contains(p.InstanceId))
            {
                kept.Add(p);
            }
        }

        // Returning the same instance lets callers spot a no-op with a reference check; ids that
        // match no part change nothing.
        if (kept.Count == Parts.Count)
        {
            return this;
        }

        // A bond goes when either end is in ids, even if that end matched no part.
        List<DockBond> bonds = new List<DockBond>(DockBonds.Count);
        foreach (DockBond b in DockBonds)
        {
            if (!ids.Contains(b.A) && !ids.Contains(b.B))
            {
                bonds.Add(b);
            }
        }

        // Spares and decals are filtered by the surviving ids rather than by ids, so a spare whose
        // holder was already absent is dropped as well.
        var keptIds = new HashSet<string>(kept.Count);
        foreach (GridPart p in kept)
        {
            keptIds.Add(p.InstanceId);
        }

        // Left null when there are no spares, so With keeps the current list.
        List<PackedSpare> cargo = null;
        if (Spares.Count > 0)
        {
            cargo = new List<PackedSpare>(Spares.Count);
            foreach (PackedSpare s in Spares)
            {
                // Keep only spares whose holder survived.
                if (keptIds.Contains(s.HolderPartId))
                {
                    cargo.Add(s);
                }
            }
        }

        // The parts list is new, so the copy's GeometrySource is null.
        return With(parts: kept, dockBonds: bonds, decals: DecalTargets.FilterToParts(Decals, keptIds), spares: cargo);
    }

    private Dictionary<string, int> _indexByInstanceId;
    private Dictionary<string, FramePose> _poseByFrameId;

    /// <summary>
    /// Built on the first lookup and then kept for the life of this instance.
    /// </summary>
    private Dictionary<string, int> Index()
    {
        if (_indexByInstanceId != null)
        {
            return _indexByInstanceId;
        }

        // First occurrence wins, so with duplicate ids ByInstanceId and IndexOfInstanceId report
        // the earliest part.
        var built = new Dictionary<string, int>(Parts.Count);
        for (int i = 0; i < Parts.Count; i++)
        {
            // First wins: a duplicate id must not throw.
            built.TryAdd(Parts[i].InstanceId, i);
        }

        _indexByInstanceId = built;
        return built;
    }

    /// <summary>
    /// Pose of the frame with the given id; identity for a null or unknown id.
    /// </summary>
    public FramePose PoseOfFrame(string frameId)
    {
        // Skips building the map when there are no frames; a null id would also throw as a
        // dictionary key.
        if (frameId == null || Frames.Count == 0)
        {
            return FramePose.Identity;
        }

        var built = _poseByFrameId;
        if (built == null)
        {
            built = new Dictionary<string, FramePose>(Frames.Count);
            foreach (BlueprintFrame frame in Frames)
            {
                // As with parts, the earliest frame wins for a duplicated id.
                built.TryAdd(frame.Id, frame.Pose); // first wins
            }

            _poseByFrameId = built;
        }

        return built.TryGetValue(frameId, out FramePose pose) ? pose : FramePose.Identity;
    }

    /// <summary>Pose a part is authored in, by frame id (<see cref="GridPart.FrameId"/>).</summary>
    public FramePose PoseOf(GridPart part) => PoseOfFrame(part.FrameId);

    /// <summary>
    /// Null for an unknown id; a null id throws from the dictionary lookup.
    /// </summary>
    public GridPart ByInstanceId(string id) => Index().TryGetValue(id, out int idx) ? Parts[idx] : null;

    /// <summary>
    /// -1 for an unknown id, matching the list index convention.
    /// </summary>
    public int IndexOfInstanceId(string id) => Index().TryGetValue(id, out int idx) ? idx : -1;
}
