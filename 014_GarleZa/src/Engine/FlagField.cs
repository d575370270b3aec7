using System;
using System.Collections.Generic;
using Godot;
using GarleZa.Core.Bodies;
using GarleZa.Core.Maths;
using GarleZa.Core.Sim;

namespace GarleZa.Engine;

/// <summary>
/// Planted flags: one node per placement in <see cref="WorldState.PlantedFlags"/>,
/// parented to the flag's body at its planted spot and rotated so the cloth hangs
/// up along local +Y. The cloth texture is resolved at build time from the flag's
/// decal id (see <see cref="FlagClothArt"/>), with a default cloth as fallback.
/// Read-only over the world.
/// </summary>
public sealed partial class FlagField : Node2D
{
    /// <summary>Tolerance for treating a rotating bridge deck as the flag's
    /// support surface. Keeps ordinary anchors beside a deck on their
    /// recorded terrain radius.</summary>
    private const double DeckAnchorToleranceMetres = 0.25;

    public WorldState? World;
    public Vec2D WorldOrigin;

    /// <summary>Padding around the flag for tap picking, m: selecting a flag
    /// needs a generous target, unlike bodies which are picked exactly.</summary>
    public const double TapPaddingMetres = 0.3;

    // Flag art dimensions, in metres.
    private const float PoleHeightM = 2.3f;
    private const float PoleXInArtM = 0.06f;
    private const float CrossbarReachM = 1.08f;
    private const float ClothWidthM = 1f;
    private const float ClothMaxHeightM = 0.78f;
    private const float ClothLeftM = 0.02f;
    private const float ClothTopM = 2.215f;       // top at the crossbar

    private readonly Dictionary<string, Node2D> _flags = new();

    /// <summary>Flags whose cloth image is stored on the host (the player
    /// pasted one) but hasn't arrived yet, by flag id → picture hash. While
    /// this is non-empty the field polls the picture store on a change of
    /// its revision (see <see cref="ResolveArrivedPictures"/>).</summary>
    private readonly Dictionary<string, string> _awaitingPicture = new();
    private readonly List<string> _resolvedScratch = new();
    private int _pictureRevision = -1;

    private readonly HashSet<string> _neededScratch = new();
    private readonly List<string> _staleScratch = new();
    private CelestialBody? _primary;
    private Texture2D? _poleTexture;
    private Texture2D? _defaultCloth;

    public override void _Ready()
    {
        _poleTexture = GD.Load<Texture2D>("res://assets/parts/images/FlagPole.png");
        _defaultCloth = GD.Load<Texture2D>("res://assets/parts/images/FlagClothDefault.png");
    }

    /// <summary>Reconcile node set with the world's planted flags and place
    /// each flag's anchor on its body's terrain, rotated to the local
    /// surface normal so its cloth hangs outward. Flags on other bodies
    /// are hidden until that body is primary (bodies are shown one at a time).</summary>
    public void Sync(CelestialBody primary)
    {
        WorldState? world = World;
        if (world is null)
        {
            return;
        }
        // Nodes are placed against one body, so a change of primary rebuilds them all and drops
        // pending picture swaps.
        if (!ReferenceEquals(_primary, primary))
        {
            foreach (Node2D flagNode in _flags.Values)
            {
                flagNode.QueueFree();
            }
            _flags.Clear();
            _awaitingPicture.Clear();
            // -1 marks that no revision has been seen yet for the new body.
            _pictureRevision = -1;
            _primary = primary;
        }
        HashSet<string> needed = _neededScratch;
        needed.Clear();
        foreach (PlantedFlag flag in world.PlantedFlags)
        {
            if (flag.BodyId != primary.Id)
            {
                continue; // hidden until that body becomes primary
            }
            needed.Add(flag.Id);
            if (!_flags.TryGetValue(flag.Id, out Node2D? node))
            {
                node = BuildFlagNode(flag);
                AddChild(node);
                _flags[flag.Id] = node;
            }
            (Vec2D point, Vec2D normal) = SurfacePoint(primary, flag.SurfaceAngle, flag.AnchorHeightMetres);
            // Positions are offsets from WorldOrigin, so the conversion to float happens on small
            // values.
            node.Position = new Vector2(
                (float)(point.X - WorldOrigin.X), (float)(point.Y - WorldOrigin.Y));
            node.Rotation = (float)normal.NoseAngle();
        }
        ResolveArrivedPictures(world);

        List<string> stale = _staleScratch;
        stale.Clear();
        // Stale ids are collected first because removing keys while enumerating the dictionary
        // throws.
        foreach (string id in _flags.Keys)
        {
            if (!needed.Contains(id))
            {
                stale.Add(id);
            }
        }
        foreach (string id in stale)
        {
            _flags[id].QueueFree();
            _flags.Remove(id);
            // The pending picture entry is dropped too, so a removed flag is never polled again.
            _awaitingPicture.Remove(id);
        }
    }

    /// <summary>
    /// A flag's cloth size, in image pixels. Null until the cloth node
    /// exists.
    /// </summary>
    public Vector2I? ClothSizeOf(string flagId)
    {
        if (!_flags.TryGetValue(flagId, out Node2D? node))
        {
            return null;
        }
        Sprite2D? cloth = node.GetNodeOrNull<Sprite2D>("Cloth");
        Texture2D? texture = cloth?.Texture;
        return texture is null ? null : new Vector2I(texture.GetWidth(), texture.GetHeight());
    }

    /// <summary>
    /// Upgrades a flag whose player-pasted cloth wasn't in the picture store
    /// when it was first shown: once it has arrived, the sprite swaps to the
    /// real image in place. Cost is one integer compare per frame while
    /// nothing is awaiting (the steady state).
    /// </summary>
    private void ResolveArrivedPictures(WorldState world)
    {
        int revision = world.FlagPictures.Revision;
        // The revision is recorded even while nothing awaits, so a flag queued at this revision,
        // which was just tried, isn't retried until the store changes.
        if (_awaitingPicture.Count == 0 || revision == _pictureRevision)
        {
            _pictureRevision = revision;
            return;
        }
        _pictureRevision = revision;
        List<string> resolved = _resolvedScratch;
        resolved.Clear();
        foreach ((string flagId, string hash) in _awaitingPicture)
        {
            Texture2D? texture = FlagClothArt.PictureTexture(
                world.FlagPictures, hash, out bool decoded);
            // Not decoded means the picture hasn't arrived yet. Decoded with a null texture still
            // ends the wait, and the flag keeps the default cloth.
            if (!decoded)
            {
                continue; // still in flight — keep waiting
            }
            resolved.Add(flagId);
            // A node may have no cloth sprite if the default cloth failed to load.
            if (texture is not null && _flags.TryGetValue(flagId, out Node2D? node))
            {
                Sprite2D? sprite = node.GetNodeOrNull<Sprite2D>("Cloth");
                if (sprite is not null)
                {
                    ShowCloth(sprite, texture);
                }
            }
        }
        // Entries are removed after the loop because _awaitingPicture is being enumerated above.
        foreach (string flagId in resolved)
        {
            _awaitingPicture.Remove(flagId);
        }
    }

    /// <summary>
    /// Cloth texture and scale in one place: the image is scaled uniformly
    /// to fit within the cloth's width and maximum height.
    /// </summary>
    private static void ShowCloth(Sprite2D sprite, Texture2D cloth)
    {
        // The scale fits the image within both limits. For example, a 200×100 image gives
        // min(1/200, 0.78/100) = 0.005, so it shows as 1 m × 0.5 m.
        float scale = Mathf.Min(
            ClothWidthM / cloth.GetWidth(), ClothMaxHeightM / cloth.GetHeight());
        sprite.Texture = cloth;
        sprite.Scale = new Vector2(scale, scale);
    }

    /// <summary>
    /// Flag node anchored on the body's terrain at the flag's point: the
    /// anchor is where it touches, the pole rises from it and the cloth
    /// hangs from the crossbar along local +Y.
    /// </summary>
    private Node2D BuildFlagNode(PlantedFlag flag)
    {
        var node = new Node2D { Name = "Flag_" + flag.Id, ZIndex = 2 };
        if (_poleTexture is not null)
        {
            // The art is scaled to PoleHeightM tall and placed with its bottom edge on the anchor
            // and its left edge PoleXInArtM to the left of it.
            float poleScale = PoleHeightM / _poleTexture.GetHeight();
            node.AddChild(new Sprite2D
            {
                Name = "Pole",
                Texture = _poleTexture,
                Centered = false,
                Position = new Vector2(-PoleXInArtM, -PoleHeightM),
                Scale = new Vector2(poleScale, poleScale),
            });
        }
        // The cloth is its own node, drawn below the pole (ZIndex -1).
        Texture2D? cloth = ClothTextureFor(flag);
        if (cloth is not null)
        {
            var clothSprite = new Sprite2D
            {
                Name = "Cloth",
                Centered = false,
                Position = new Vector2(ClothLeftM, -ClothTopM),
                ShowBehindParent = false,
                ZIndex = -1,
            };
            ShowCloth(clothSprite, cloth);
            node.AddChild(clothSprite);
        }
        return node;
    }

    /// <summary>
    /// The cloth a flag shows: a fitted picture from the world's picture store,
    /// else the bundled preset cloth its decal id names, else the default.
    /// A player-pasted picture that hasn't arrived yet shows the default for
    /// now and queues the swap for when it lands.
    /// </summary>
    private Texture2D? ClothTextureFor(PlantedFlag flag)
    {
        if (flag.FlagDecalId is not null)
        {
            if (FlagPictureStore.TryHashOf(flag.FlagDecalId, out string? hash))
            {
                Texture2D? texture = FlagClothArt.PictureTexture(
                    World!.FlagPictures, hash, out bool decoded);
                if (texture is not null)
                {
                    return texture;
                }
                // Only a picture still in flight is queued. A decoded but unusable picture stays
                // on the default cloth.
                if (!decoded)
                {
                    _awaitingPicture[flag.Id] = hash;
                }
            }
            else if (!FlagPictureStore.IsPictureId(flag.FlagDecalId))
            {
                Texture2D? texture = FlagClothArt.TextureFor(flag.FlagDecalId);
                if (texture is not null)
                {
                    return texture;
                }
            }
        }
        return _defaultCloth;
    }

    /// <summary>
    /// The planted flag whose art covers a point (tap picking, always against
    /// the primary body), or null; the nearest anchor wins. Point in the frame
    /// of the flag's own anchor: `along` from it up the pole, `across` from the
    /// pole toward the crossbar's tip.
    /// </summary>
    public PlantedFlag? HitTest(Vec2D simWorldPoint)
    {
        WorldState? world = World;
        // _primary is set only by Sync, so no flag is hit before the first sync.
        CelestialBody? body = _primary;
        if (world is null || body is null)
        {
            return null;
        }
        PlantedFlag? best = null;
        double bestSq = double.PositiveInfinity;
        foreach (PlantedFlag flag in world.PlantedFlags)
        {
            if (flag.BodyId != body.Id)
            {
                continue;
            }
            (Vec2D point, Vec2D normal) = SurfacePoint(body, flag.SurfaceAngle, flag.AnchorHeightMetres);
            Vec2D local = simWorldPoint - point;
            double along = local.Dot(normal);
            // across runs along the normal rotated +90°. The box spans along −0.3 to 2.6 m and
            // across −0.36 to 1.38 m.
            double across = local.Dot(new Vec2D(-normal.Y, normal.X));
            if (along < -TapPaddingMetres || along > PoleHeightM + TapPaddingMetres
                || across < -PoleXInArtM - TapPaddingMetres
                || across > CrossbarReachM + TapPaddingMetres)
            {
                continue;
            }
            // Overlapping flags are ranked by distance from the anchor, not from the art. On a
            // tie, the strict compare keeps the earlier flag in PlantedFlags.
            double distSq = local.LengthSquared;
            if (distSq < bestSq)
            {
                bestSq = distSq;
                best = flag;
            }
        }
        return best;
    }

    /// <summary>The flag's anchor on the surface: the resolved terrain (at
    /// its recorded height, for an elevated flag) with the local outward
    /// normal. Bridge landing anchors that match a dynamic deck use the
    /// deck's rotated radius, so the flag follows the deck.</summary>
    private (Vec2D Point, Vec2D Normal) SurfacePoint(
        CelestialBody body, double angle, double? anchorHeight)
    {
        // An elevated flag probes for support from 0.05 m above its recorded height. A flag
        // without a height uses the plain terrain radius.
        double radius = anchorHeight is double height
            ? body.AnchorSupportRadiusAt(angle, body.Radius + height + 0.05)
            : body.SurfaceRadiusAt(angle);
        if (anchorHeight is double deckHeight && World is WorldState world)
        {
            double deckRadius = body.Radius + deckHeight;
            // The deck radius replaces the support radius only when the recorded height sits more
            // than 0.05 m above that support and a deck measures within DeckAnchorToleranceMetres
            // of it. For example, with body radius 1000 and height 12 the recorded radius is 1012:
            // a deck at 1012.2 is used, but one at 1012.3 is not.
            if (deckRadius > radius + 0.05
                && SurfaceContactResolver.StructureDeckRadiusAt(world, body, angle) is double measuredDeckRadius
                && Math.Abs(measuredDeckRadius - deckRadius) <= DeckAnchorToleranceMetres)
            {
                radius = measuredDeckRadius;
            }
        }
        Vec2D point = new(
            Math.Cos(angle) * radius, Math.Sin(angle) * radius);
        // The normal is sampled at the final point, so on a deck it follows the deck's radius
        // rather than the terrain below.
        Vec2D normal = SurfaceContactResolver.SurfaceNormalAt(body, point, 0);
        return (point, normal);
    }
}
