using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Godot;
using GarleZa.Core.Maths;
using GarleZa.Core.Rocket.Parts;

namespace GarleZa.Engine;

/// <summary>The engine-side source of <see cref="PartPickShape"/>: alpha silhouettes traced from art.
/// Traces are shared per texture by <see cref="PartAlphaSilhouettes"/>, which this routes to instead
/// of holding a second cache -- only the Vector2-to-Vec2D boundary conversion lives here.
///
/// Static shapes are keyed by the part choice and size preset rather than by Def instance. Piece
/// shapes are weakly keyed by their texture.</summary>
public sealed class PartPickShapes : IPartPickShapes
{
    public static readonly PartPickShapes Instance = new();

    /// <summary>
    /// Every Def with the same choice and size preset shares one shape. A null preset is its own
    /// key.
    /// </summary>
    private readonly Dictionary<(PartChoice Choice, (double W, double H)? Size), PartPickShape> _static = new();
    private readonly ConditionalWeakTable<Texture2D, PieceSlot> _pieces = new();
    private readonly PartPickShape?[] _occupants = new PartPickShape?[2];
    /// <summary>
    /// Separate resolved flags are needed because null is a valid cached result. Both arrays use
    /// index 0 when alien is false and 1 when it is true.
    /// </summary>
    private readonly bool[] _occupantResolved = new bool[2];
    private int _generation = -1;
    private int _alphaVersion = -1;

    public PartPickShape? StaticArt(PartDef def)
    {
        Validate();
        var lookupKey = (PartChoice.From(def), def.SizePreset);
        if (_static.TryGetValue(lookupKey, out var known)) return known;
        var shape = ComputeStatic(def);
        _static[lookupKey] = shape;
        return shape;
    }

    public PartPickShape? PieceArt(PartDef def, string pieceId)
    {
        Validate();
        var map = DeployableArtCache.For(PartArtKey.For(def));
        if (map == null || !map.TryGetValue(pieceId, out var texture)) return null;
        // The PieceSlot wrapper lets a traced null shape stay cached, so a texture without regions
        // is not traced again.
        if (_pieces.TryGetValue(texture, out var hit)) return hit.Shape;

        var regions = PartAlphaSilhouettes.RegionsForTexture(texture);
        // No regions gives null, and the caller falls back to the bounding rect.
        var shape = regions.Length == 0 ? null : new PartPickShape(ToCore(regions));
        _pieces.AddOrUpdate(texture, new PieceSlot(shape));
        return shape;
    }

    /// <summary>The seated avatar's own silhouette, traced from its texture. It is stored in metres of the
    /// texture's frame rather than normalised.</summary>
    public PartPickShape? OccupantArt(bool alien)
    {
        Validate();
        int slot = alien ? 1 : 0;
        if (_occupantResolved[slot]) return _occupants[slot];
        // The slot is marked resolved before the lookup, so a null result is also kept until
        // Validate clears it.
        _occupantResolved[slot] = true;

        var texture = SeatedOccupantArt.TextureFor(alien);
        if (texture == null) return _occupants[slot] = null;
        var regions = PartAlphaSilhouettes.RegionsForTexture(texture);
        if (regions.Length == 0) return _occupants[slot] = null;
        var frame = AstronautVisual.FrameSizeMetres(texture);
        var scaled = ToCore(regions);
        // ToCore builds fresh arrays, so scaling them in place leaves the shared traces untouched.
        for (int r = 0; r < scaled.Length; r++)
        {
            var polygon = scaled[r];
            for (int i = 0; i < polygon.Length; i++)
                polygon[i] = new Vec2D(polygon[i].X * frame.X, polygon[i].Y * frame.Y);
        }
        return _occupants[slot] = new PartPickShape(scaled);
    }

    /// <summary>Catalogue rebuilds make fresh Defs, so every cache is dropped wholesale when the catalogue
    /// generation changes. The caches are also dropped when the silhouette version changes.</summary>
    private void Validate()
    {
        int version = PartAlphaSilhouettes.Instance.Version;
        // Both markers start at -1, so the first call always clears and records the current
        // values.
        if (_generation == PartCatalog.Generation && _alphaVersion == version) return;
        _static.Clear();
        _pieces.Clear();
        System.Array.Clear(_occupants);
        System.Array.Clear(_occupantResolved);
        _generation = PartCatalog.Generation;
        _alphaVersion = version;
    }

    /// <summary>Null when the part has no art to trace: the caller falls back to the bounding rect.</summary>
    private static PartPickShape? ComputeStatic(PartDef def)
    {
        var inputs = PartAlphaInputs.For(def);
        if (inputs == null) return null;
        // A part with neither main nor rotor art but with deploy art has no body to pick: an empty shape.
        if (inputs.MainTexture == null && inputs.RotorTexture == null && inputs.HasDeployArt)
            return PartPickShape.Empty;
        var mask = PartAlphaSilhouettes.Instance.TryGetMask(def);
        // A part without a mask returns null and picks by its bounding rect.
        return mask == null ? null : new PartPickShape(ToCore(mask.Regions));
    }

    private static Vec2D[][] ToCore(Godot.Vector2[][] regions)
    {
        var core = new Vec2D[regions.Length][];
        for (int r = 0; r < regions.Length; r++)
        {
            var polygon = regions[r];
            var points = new Vec2D[polygon.Length];
            for (int i = 0; i < polygon.Length; i++) points[i] = new Vec2D(polygon[i].X, polygon[i].Y);
            core[r] = points;
        }
        return core;
    }

    private sealed record PieceSlot(PartPickShape? Shape);
}
