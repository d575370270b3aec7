// Binds a part's raw art to the Engine sprite caches.
//
// Runs whenever the catalog changes. When a part declares `textureRef`, the caches load that file.
// Resolution is `ModAssetPathPolicy`'s job: an id resolves against the mod the catalog entry
// came from, and an absolute path does not. A part without a texture reference may pick up a
// conventionally named sprite from its mod folder.
//
// This is also the whole definition of load-failure visibility (docs/backlog/executing/2afe5e45): a path that
// does not resolve is warned here, and the caches then answer null, which the draw sites
// draw as a placeholder.  A part is never invisible because its art failed to load.

using System;
using System.Collections.Generic;
using Godot;
using GarleZa.Core.Rocket;
using GarleZa.Core.Rocket.Parts;
using GarleZa.Mods;

namespace GarleZa.Engine;

/// <summary>
/// All state is static, and each cache keeps one registration per key. Textures are only loaded
/// when a cache first asks for a key, because every binding registers a loader, not a texture.
/// </summary>
public static class PartArtBinder
{
    /// <summary>
    /// Guards against a second listener; with two, every catalog change would bind twice.
    /// </summary>
    private static bool _installed;

    /// <summary>
    /// Register the binding with the catalog once, then bind the current catalog.
    /// </summary>
    public static void Install()
    {
        if (_installed) { return; }
        _installed = true;
        // Install binds immediately as well as on later changes, so art is available before any
        // catalog change fires.
        Catalogs.AddListener(() => BindCurrent());
        BindCurrent();
    }

    /// <summary>
    /// Clear and repopulate every part cache from the live catalog. Call when the active
    /// catalog changes (Touch 3 — mod loader) so art follows the live catalog.
    /// </summary>
    public static void BindCurrent()
    {
        // Registrations below are keyed --- this call is what evicts what they replaced, so
        // dropping it grows the caches unbounded: mod switches, file add/delete at runtime.
        Cache.Clear();
        PartSpriteCache.Clear();
        PartInteriorSpriteCache.Clear();
        PartTintBaseSpriteCache.Clear();
        PartLitOverlaySpriteCache.Clear();
        PartUntintedOverlaySpriteCache.Clear();
        PartLampGlassSpriteCache.Clear();
        PartLampShineSpriteCache.Clear();
        PartStyleLitSpriteCache.Clear();
        PartBaseStyleSpriteCache.Clear();
        LayeredEngineArtCache.Clear();
        NozzleGlowArtCache.Clear();
        EngineSleeveTextureCache.Clear();
        ParachuteExpendedArtCache.Clear();
        DockingMatedArtCache.Clear();
        DeployableArtCache.Clear();
        PartSkinSpriteCache.Clear();
        PartAppearanceStyleSpriteCache.Clear();

        foreach (PartDef p in Catalogs.Parts)
        {
            // A pair half is generated from its fairing (PartCatalog.GenerateFairingHalves),
            // so it is not bound here.
            if (PartCatalog.IsGeneratedFairingHalf(p)) { continue; }

            // The base piece is the variant-less key.
            string baseDir = Catalogs.PartSourceFor(p.Id)?.BaseDir;
            // Part art resolves against the mod the part came from, and variants and flavours
            // reuse that same folder.
            BindPart(p, baseDir, PartArtKey.DefaultFor(p.Id, null));

            foreach (PartVariant v in p.Variants)
            {
                // A variant with no definition of its own registers nothing under its variant key.
                if (v.Definition is not { } vd) { continue; }
                // The variant definition is wrapped in a new PartDef carrying VariantKey and bound
                // under the part id plus variant key.
                BindPart(new PartDef(vd) { VariantKey = v.Key }, baseDir, PartArtKey.DefaultFor(p.Id, v.Key));
            }

            // Every declared flavour gets its own store key, which is what lets a
            // propellant change repaint the tank body.
            foreach (PartDef v in PartVariants.EntriesOf(p))
            {
                BindPart(v, baseDir, PartArtKey.For(v));
            }
        }

        // --- Second appearance: named skin overlays (backlog 7b9bbf48, Naming pass) ---
        // An overlay is one raw picture; each skin binds under its own id.
        foreach (PartSkinDef skin in PartSkinCatalog.All)
        {
            // A skin resolves against the mod that supplied the skin, not a part's mod.
            string skinBaseDir = Catalogs.SkinSourceFor(skin.Id);
            string? texture = skin.TextureRef;
            // A skin without TextureRef registers nothing and stays silent.
            if (texture is not null)
            {
                string? path = ResolvePath(skinBaseDir, texture);
                if (path is not null) { PartSkinSpriteCache.RegisterLoader(skin.Id, () => LoadTexture(path)); }
                else { WarnMissing(skin.Id, "skin texture", texture); }
            }
        }

        // --- Second appearance: appearance styles (backlog 6b4c87fd, Naming pass) ---
        // Each style binds its texture under its own id; an unresolved texture is warned and skipped.
        foreach (PartAppearanceStyleDef style in PartAppearanceStyleCatalog.All)
        {
            string styleBaseDir = Catalogs.AppearanceSourceFor(style.Id);
            string? path = ResolvePath(styleBaseDir, style.TextureRef);
            if (path is not null)
            {
                PartAppearanceStyleSpriteCache.RegisterLoader(style.Id, () => LoadTexture(path));
            }
            else
            {
                WarnMissing(style.Id, "style texture", style.TextureRef);
            }
        }
    }

    private static void BindPart(PartDef def, string? baseDir, string key)
    {
        // An explicit textureRef always wins. The convention sprite is only tried when there is no
        // textureRef, no layered art and a known source folder.
        if (!string.IsNullOrEmpty(def.TextureRef))
        {
            string? path = ResolvePath(baseDir, def.TextureRef);
            if (path is not null)
            {
                PartSpriteCache.RegisterLoader(key, () => LoadTexture(path));
            }
            else
            {
                // An explicit ref that fails does not fall back to the convention sprite. The key
                // stays unregistered, so the draw site gets null and draws the placeholder.
                WarnMissing(key, "texture", def.TextureRef);
            }
        }
        else if (def.LayeredArt is null && baseDir is not null)
        {
            // A convention sprite that is not found is silent, since none was declared.
            string? id = GarleZa.Mods.ModPartArtPolicy.ConventionSpriteId(def);
            if (id is not null)
            {
                string? conv = ModAssetPathPolicy.FindPartConventionSprite(baseDir, id, ModTextureLoader.Exists);
                if (conv is not null)
                {
                    PartSpriteCache.RegisterLoader(key, () => LoadTexture(conv));
                }
            }
        }

        // Interior sprite: the asset arrives through the same contract and
        // the same fallbacks as the part art.
        BindRef(key, baseDir, def.InteriorTextureRef, "interiorTexture",
            path => PartInteriorSpriteCache.RegisterLoader(key, () => LoadTexture(path)));

        // Whole-piece style tint (backlog 7b9bbf48): the white base and the lit overlay.
        BindRef(key, baseDir, def.TextureWhiteRef, "textureWhite",
            path => PartTintBaseSpriteCache.RegisterLoader(key, () => LoadTexture(path)));
        BindRef(key, baseDir, def.TextureLitRef, "textureLit",
            path => PartLitOverlaySpriteCache.RegisterLoader(key, () => LoadTexture(path)));
        // Untinted overlay. Unresolved → null → tint without overlay.
        BindRef(key, baseDir, def.TextureUntintedRef, "textureUntinted",
            path => PartUntintedOverlaySpriteCache.RegisterLoader(key, () => LoadTexture(path)));
        // Lamp glass and shine.
        BindRef(key, baseDir, def.LampGlassRef, "lampGlass",
            path => PartLampGlassSpriteCache.RegisterLoader(key, () => LoadTexture(path)));
        BindRef(key, baseDir, def.LampShineRef, "lampShine",
            path => PartLampShineSpriteCache.RegisterLoader(key, () => LoadTexture(path)));
        for (int i = 0; i < def.TextureStyles.Count; i++)
        {
            GarleZa.Core.Rocket.Parts.PartTextureStyleRef style = def.TextureStyles[i];
            // The same existence gate that `textureRef` goes through: a declared style that
            // resolves to a missing file is skipped with a warning, and a missing `textureWhite`
            // falls back to the style's own texture.
            string? path = ResolvePath(baseDir, style.Texture);
            // A skipped style registers neither its base nor its white loader.
            if (path is null) { WarnMissing(key, $"textureStyles '{style.Id}'", style.Texture); continue; }
            string styleId = style.Id;
            // Each style registers two loaders under (key, styleId), one for each value of
            // `white`.
            PartBaseStyleSpriteCache.RegisterLoader(key, styleId, white: false, () => LoadTexture(path));
            // If TextureWhite is unset or does not resolve, the base texture is reused with no
            // missing-file warning. For example, a style with texture "a" and textureWhite "b"
            // where "b" is absent binds "a" for both.
            string? whitePath = style.TextureWhite is null ? path : ResolvePath(baseDir, style.TextureWhite) ?? path;
            PartBaseStyleSpriteCache.RegisterLoader(key, styleId, white: true, () => LoadTexture(whitePath));
            if (!string.IsNullOrEmpty(style.TextureLit))
            {
                string? litPath = ResolvePath(baseDir, style.TextureLit);
                if (litPath is not null) { PartStyleLitSpriteCache.RegisterLoader(key, styleId, () => LoadTexture(litPath)); }
                else { WarnMissing(key, $"textureStyles '{style.Id}' textureLit", style.TextureLit!); }
            }
        }

        // Layered real-art engine package (Touch 8).
        LayeredArtRef? layered = def.LayeredArt;
        if (layered is not null)
        {
            // Both layers must resolve. If either is missing, no layered art is registered and a
            // single warning names both.
            string? mainPath = ResolvePath(baseDir, layered.MainTexture);
            string? rotorPath = ResolvePath(baseDir, layered.RotorTexture);
            if (mainPath is not null && rotorPath is not null)
            {
                // Matching is case-insensitive, and any unrecognised kind becomes EngineGimbal.
                LayeredPartKind kind = layered.LayerKind.Equals("wheelSpin", StringComparison.OrdinalIgnoreCase)
                    ? LayeredPartKind.WheelSpin
                    : layered.LayerKind.Equals("controlSurface", StringComparison.OrdinalIgnoreCase)
                        ? LayeredPartKind.ControlSurface
                        : layered.LayerKind.Equals("propellerSpin", StringComparison.OrdinalIgnoreCase)
                            ? LayeredPartKind.PropellerSpin
                            : LayeredPartKind.EngineGimbal;
                // The tuple is read as (x, y, width, height), narrowed from double to float.
                Rect2 rotorRect = new(
                    (float)layered.RotorRect.Item1, (float)layered.RotorRect.Item2,
                    (float)layered.RotorRect.Item3, (float)layered.RotorRect.Item4);
                Vector2 rotorPivot = new((float)layered.RotorPivot.Item1, (float)layered.RotorPivot.Item2);
                // Both layers are loaded before the check, and if either fails to load the whole
                // layered art is null.
                LayeredEngineArtCache.RegisterLoader(key, () =>
                {
                    Texture2D? main = LoadTexture(mainPath);
                    Texture2D? rotor = LoadTexture(rotorPath);
                    return main is null || rotor is null ? null : new LayeredPartArt(main, rotor, rotorRect, rotorPivot, kind);
                });
            }
            else
            {
                WarnMissing(key, "layeredArt", layered.MainTexture + " / " + layered.RotorTexture);
            }

            // The glow is bound even when the main or rotor layer did not resolve.
            if (layered.Glow is { } glow)
            {
                BindRef(key, baseDir, glow.Texture, "layeredArt.glow.texture",
                    path => NozzleGlowArtCache.RegisterLoader(key, () => LoadTexture(path)));
            }
        }

        // Engine-tipped sleeve (docs/backlog/planned/19ebb728).
        if (def.ActsAsSeparator)
        {
            // Sleeve textures are only bound for parts that act as separators.
            BindRef(key, baseDir, def.Separator.SleeveTexture, "engineSleeveTexture",
                path => EngineSleeveTextureCache.RegisterLoader(key, () => LoadTexture(path)));
            BindRef(key, baseDir, def.Separator.SleeveCapTexture, "sleeveCapTexture",
                path => EngineSleeveTextureCache.RegisterCapLoader(key, () => LoadTexture(path)));
            BindRef(key, baseDir, def.Separator.SleeveCapShortTexture, "sleeveCapShortTexture",
                path => EngineSleeveTextureCache.RegisterCapShortLoader(key, () => LoadTexture(path)));
            // The white variants pass no label, so an unresolved one is skipped silently. An
            // unsafe one is still warned by ResolvePath.
            BindRef(key, baseDir, def.Separator.SleeveTextureWhite, null,
                path => EngineSleeveTextureCache.RegisterWhiteLoader(key, () => LoadTexture(path)));
            BindRef(key, baseDir, def.Separator.SleeveCapTextureWhite, null,
                path => EngineSleeveTextureCache.RegisterCapWhiteLoader(key, () => LoadTexture(path)));
            BindRef(key, baseDir, def.Separator.SleeveCapShortTextureWhite, null,
                path => EngineSleeveTextureCache.RegisterCapShortWhiteLoader(key, () => LoadTexture(path)));
        }

        // Parachute and Docking authored art.
        BindRef(key, baseDir, def.Parachute?.ExpendedTexture, "expendedTexture",
            path => ParachuteExpendedArtCache.RegisterLoader(key, () => LoadTexture(path)));
        // A part without a Docking block passes null here and registers nothing.
        BindRef(key, baseDir, def.Docking?.MatedTexture, "matedTexture",
            path => DockingMatedArtCache.RegisterLoader(key, () => LoadTexture(path)));

        // Deployable geometry art.
        DeployableSpec? deploy = def.Deploy;
        if (deploy is not null)
        {
            // Each piece binds under (key, piece.Id), so pieces of one part do not replace each
            // other.
            foreach (DeployablePieceSpec piece in DeployableGeometry.EffectivePieces(deploy))
            {
                BindRef(key, baseDir, piece.Texture, $"deploy piece '{piece.Id}'",
                    path => DeployableArtCache.RegisterLoader(key, piece.Id, () => LoadTexture(path)));
            }
        }
    }

    /// <summary>
    /// Bind ONE resolving reference: an unset optional reference is no request and stays silent.
    /// A reference that does not resolve is warned when a label is given; an unsafe one is
    /// rejected by `ResolvePath` with its own warning.
    /// </summary>
    private static void BindRef(string id, string? baseDir, string? reference, string? warnLabel,
        Action<string> register)
    {
        // Null and empty strings are treated alike, as "not declared".
        if (string.IsNullOrEmpty(reference)) { return; }
        string? path = ResolvePath(baseDir, reference);
        if (path is not null)
        {
            register(path);
            return;
        }
        if (warnLabel is not null) { WarnMissing(id, warnLabel, reference); }
    }

    /// <summary>
    /// Resolve a part's texture/interior reference through ModAssetPathPolicy.
    /// `res://` results are returned as they are.  Returns null when the path is unsafe
    /// (ModAssetPathPolicy refusal) or the file does not exist — the caller then skips
    /// the binding and warns.
    /// </summary>
    private static string? ResolvePath(string? baseDir, string name)
    {
        // Id → filesystem path → contained file: one owner (ModAssetPathPolicy.ResolveTextureRef).
        string? abs = ModAssetPathPolicy.ResolveTextureRef(baseDir, name);
        // A refused ref is warned here, and callers that pass a label warn again as missing, so it
        // can show two warnings.
        if (abs is null) { GD.PushWarning($"PartArtBinder: unsafe texture ref '{name}' rejected"); return null; }
        // Engine resource paths skip the existence check. A bad one surfaces as a load failure in
        // LoadTexture.
        if (abs.StartsWith("res://", StringComparison.Ordinal)) { return abs; }
        return ModTextureLoader.Exists(abs) ? abs : null;
    }

    /// <summary>Drop every loaded sprite; registrations survive (8909d004).</summary>
    public static void ReleaseLoadedTextures()
    {
        // The path memo holds texture references. Clearing it lets released textures go and forces
        // a fresh load on the next draw.
        Cache.Clear();
        PartSpriteCache.ReleaseLoadedTextures();
        PartInteriorSpriteCache.ReleaseLoadedTextures();
        PartTintBaseSpriteCache.ReleaseLoadedTextures();
        PartLitOverlaySpriteCache.ReleaseLoadedTextures();
        PartUntintedOverlaySpriteCache.ReleaseLoadedTextures();
        PartLampGlassSpriteCache.ReleaseLoadedTextures();
        PartLampShineSpriteCache.ReleaseLoadedTextures();
        PartStyleLitSpriteCache.ReleaseLoadedTextures();
        PartBaseStyleSpriteCache.ReleaseLoadedTextures();
        LayeredEngineArtCache.ReleaseLoadedTextures();
        NozzleGlowArtCache.ReleaseLoadedTextures();
        EngineSleeveTextureCache.ReleaseLoadedTextures();
        ParachuteExpendedArtCache.ReleaseLoadedTextures();
        DockingMatedArtCache.ReleaseLoadedTextures();
        DeployableArtCache.ReleaseLoadedTextures();
    }

    /// <summary>
    /// Keyed by the resolved path string, so the same file reached through two different strings
    /// loads twice.
    /// </summary>
    private static readonly Dictionary<string, Texture2D?> Cache = new();

    /// <summary>
    /// The one texture load for this binder (`ModTextureLoader.Load`),
    /// memoised per path so a texture shared by several parts or keys is
    /// loaded once.  A failed load is memoised as null too, so it is
    /// warned only once until the cache is cleared.
    /// </summary>
    private static Texture2D? LoadTexture(string godotPath)
    {
        // A memoised null counts as a hit, so a failed path is not retried until a clear.
        if (Cache.TryGetValue(godotPath, out Texture2D? hit)) { return hit; }
        Texture2D? tex = ModTextureLoader.Load(godotPath, false);
        Cache[godotPath] = tex;
        if (tex is null) { GD.PushWarning($"PartArtBinder: texture '{godotPath}' failed to load"); }
        return tex;
    }

    /// <summary>
    /// The id may be a part key, a skin id or a style id.
    /// </summary>
    private static void WarnMissing(string partId, string field, string path)
    {
        GD.PushWarning($"PartArtBinder: part '{partId}' {field} '{path}' " +
                       "missing or not loadable");
    }
}
