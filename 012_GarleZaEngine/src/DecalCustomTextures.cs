/*
 * Turns custom decal art strings into cached Godot textures. A string is a stroke recipe, a text
 * recipe, or base64 PNG data. Results are cached by string instance and by the SHA-256 of its
 * UTF-8 bytes, so equal content from different instances shares one texture. Failures are
 * remembered the same two ways so bad input is not parsed again. Text recipes render
 * asynchronously: the callback stores the result and raises ArtworkGeneration, and PrepareText
 * gathers the pending tasks so callers can await them.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using Godot;
using GarleZa.Core.Rocket.Blueprint;
using GarleZa.Core.Rocket.Decal;
using GarleZa.Core.Rocket.Decal.Paint;
using GarleZa.UI;

namespace GarleZa.Engine;

public static class DecalCustomTextures
{
    private const int MaxImageEdgePx = 4096;
    /// <summary>
    /// When the set reaches 256 entries, Fail clears it entirely before adding, so older failures
    /// are forgotten all at once.
    /// </summary>
    private const int MaxFailedHashes = 256;
    /// <summary>
    /// After this many insertions, PruneUnused drops hash entries whose textures were collected.
    /// </summary>
    private const int PruneAfterInsertions = 64;

    /// <summary>
    /// ConditionalWeakTable compares keys by reference, so only the same string instance hits. An
    /// entry lasts as long as that string is reachable and keeps its texture alive.
    /// </summary>
    private static readonly ConditionalWeakTable<string, Texture2D> ByReference = new();
    /// <summary>
    /// Held weakly, so a texture here survives only while something else, such as a ByReference
    /// entry, holds it.
    /// </summary>
    private static readonly Dictionary<string, WeakReference<Texture2D>> ByContentHash = new(StringComparer.Ordinal);
    private static readonly ConditionalWeakTable<string, object> FailedByReference = new();
    private static readonly HashSet<string> FailedHashes = new(StringComparer.Ordinal);
    private static readonly object FailedMarker = new();

    private static int _insertionsSincePrune;
    /// <summary>
    /// An entry exists only while a text rasterization for that hash is running.
    /// </summary>
    private static readonly Dictionary<string, TaskCompletionSource<bool>> TextRasters
        = new(StringComparer.Ordinal);
    private static int _textGeneration;

    /// <summary>
    /// Changes whenever either source finishes new work, for example each completed text render.
    /// </summary>
    public static int ArtworkGeneration =>
        PaintedDecalArt.Generation + _textGeneration;

    /// <summary>
    /// Never waits. Pending strokes and any text still being rendered yield null.
    /// </summary>
    public static Texture2D Resolve(string? pngBase64) =>
        Resolve(pngBase64, waitForStrokes: false);

    /// <summary>
    /// Waits for pending strokes through GetNow, but text recipes still render asynchronously.
    /// </summary>
    public static Texture2D? ResolveNow(string art) => Resolve(art, waitForStrokes: true);

    /// <summary>
    /// Checks, in order: the instance cache, instance failures, hash failures, and the shared hash
    /// texture. Only then does it decode the input by kind.
    /// </summary>
    private static Texture2D? Resolve(string? pngBase64, bool waitForStrokes)
    {
        if (string.IsNullOrEmpty(pngBase64))
            return null;
        if (ByReference.TryGetValue(pngBase64, out var texture))
            return texture;
        if (FailedByReference.TryGetValue(pngBase64, out _))
            return null;

        var hash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(pngBase64)));
        if (FailedHashes.Contains(hash))
        {
            // Records the failure on this instance so its next lookup skips hashing.
            FailedByReference.AddOrUpdate(pngBase64, FailedMarker);
            return null;
        }
        if (ByContentHash.TryGetValue(hash, out var reference) &&
            reference.TryGetTarget(out var canonicalTexture))
        {
            // Add cannot hit a duplicate key here, because the instance lookup above just missed.
            ByReference.Add(pngBase64, canonicalTexture);
            return canonicalTexture;
        }

        // Recipes are recognised before any base64 decoding is attempted.
        if (PaintedDecalArt.IsRecipe(pngBase64))
            return ResolveStrokes(pngBase64, hash, waitForStrokes);

        if (TextDecalRecipe.IsRecipe(pngBase64))
            return ResolveText(pngBase64, hash);

        try
        {
            // Invalid base64 throws here, and the catch below turns it into a cached failure.
            var bytes = Convert.FromBase64String(pngBase64);
            if (!DecalPngHeader.Allows(bytes))
            {
                GD.PushWarning($"Rejected custom decal raster: not a PNG within {MaxImageEdgePx} px.");
                return Fail(pngBase64, hash);
            }

            var image = new Image();
            using var _ = image;
            // Load the validated signature contract, not the liberal loadpng() extension guess.
            if (image.LoadPngFromBuffer(bytes) != Error.Ok)
                return Fail(pngBase64, hash);
            // Checks the decoded size itself. Zero-sized images are rejected too.
            if (image.GetWidth() > MaxImageEdgePx ||
                image.GetHeight() > MaxImageEdgePx ||
                image.GetWidth() <= 0 || image.GetHeight() <= 0)
            {
                GD.PushWarning($"Rejected custom decal raster {image.GetWidth()}×{image.GetHeight()} (limit {MaxImageEdgePx}).");
                return Fail(pngBase64, hash);
            }
            // Ensures the bytes read next are in the Rgba8 layout that SetData writes back.
            if (image.GetFormat() != Image.Format.Rgba8)
                image.Convert(Image.Format.Rgba8);

            var canonicalData = image.GetData();
            // The bytes are processed in place and written back with the same size and format,
            // without mipmaps.
            DecalCoverage.BleedTransparent(canonicalData, image.GetWidth(), image.GetHeight(),
                1);
            image.SetData(image.GetWidth(), image.GetHeight(), false, Image.Format.Rgba8, canonicalData);

            var created = ImageTexture.CreateFromImage(image);
            // Overwrites any dead weak entry left for this hash.
            ByContentHash[hash] = new(created);
            ByReference.Add(pngBase64, created);
            if (++_insertionsSincePrune >= PruneAfterInsertions)
                PruneUnused();
            return created;
        }
        catch
        {
            // Any exception, such as from bad base64 or image calls, becomes a cached failure, so
            // the input is not retried.
            return Fail(pngBase64, hash);
        }
    }

    /// <summary>Replays a drawn decal's strokes into a texture, cached by recipe.</summary>
    private static Texture2D? ResolveStrokes(string recipe, string hash, bool wait)
    {
        var flat = PaintedDecalArt.TryGet(recipe, out var state);
        // The synchronous replay runs only when the caller allows waiting and the replay is still
        // pending.
        if (flat == null && wait && state == PaintedArtState.Pending)
            flat = PaintedDecalArt.GetNow(recipe);
        if (flat == null)
        {
            if (state == PaintedArtState.Pending && !wait)
                return null; // do not fail/cache — a later synchronous path may replay it.
            GD.PushWarning($"Rejected drawn decal: its strokes could not be replayed.");
            return Fail(recipe, hash);
        }

        // Clones the array so the in-place processing leaves the buffer held by flat unchanged.
        var bytes = (byte[])flat.Rgba.Clone();
        DecalCoverage.BleedTransparent(bytes, flat.Width, flat.Height,
            1);
        using var image = Image.CreateFromData(flat.Width, flat.Height, false, Image.Format.Rgba8, bytes);
        var texture = ImageTexture.CreateFromImage(image);
        ByContentHash[hash] = new WeakReference<Texture2D>(texture);
        ByReference.Add(recipe, texture);
        if (++_insertionsSincePrune >= PruneAfterInsertions)
            PruneUnused();
        return texture;
    }

    private static Texture2D? ResolveText(string recipe, string hash)
    {
        // No second job starts for a hash already rendering.
        if (TextRasters.ContainsKey(hash)) return null; // already rendering.

        var parts = TextDecalRecipe.TryDecode(recipe);
        if (parts == null)
        {
            GD.PushWarning("Rejected text decal: its text could not be read.");
            return Fail(recipe, hash);
        }
        var node = FrontendHost.Current?.Node;
        // Without a node in the scene tree nothing is cached, so a later call tries again.
        if (node == null || !node.IsInsideTree()) return null; // rebuilt on the next tick.

        var done = new TaskCompletionSource<bool>();
        TextRasters[hash] = done;
        // The callback clears the pending entry, stores or fails the result, raises the
        // generation, and only then completes the task awaited by PrepareText.
        DecalAuthoring.RasterizeTextAsync(node, parts.Text, parts.Outline,
            image =>
            {
                TextRasters.Remove(hash);
                if (image == null)
                    Fail(recipe, hash);
                else
                    Store(recipe, hash, image);
                _textGeneration++; // make the next refresh cross any cached failure.
                done.SetResult(image != null);
            },
            parts.Font, parts.Bold, parts.Italic, parts.LetterSpacing);
        // Always null here. The texture appears on a later Resolve after the callback has stored
        // it.
        return null;
    }

    /// <summary>
    /// Uses the same hash as Resolve, so a later Resolve of equal content finds this texture.
    /// </summary>
    public static void Remember(string recipe, Image image) =>
        Store(recipe, Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(recipe))), image);

    /// <summary>
    /// Resolving each text recipe starts its render if uncached. Only recipes with a job in flight
    /// add a task. Failed recipes, or a missing node, add none, and an empty list completes at
    /// once.
    /// </summary>
    public static Task PrepareText(GridBlueprint blueprint)
    {
        var pending = new List<Task>();
        void Prepare(string? art)
        {
            if (!TextDecalRecipe.IsRecipe(art) || Resolve(art) != null) return;
            var hash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(art!)));
            if (TextRasters.TryGetValue(hash, out var done)) pending.Add(done.Task);
        }
        foreach (var decal in blueprint.Decals)
            Prepare(decal.CustomPngBase64);
        foreach (var part in blueprint.Parts)
            foreach (var decal in part.Decals)
                Prepare(decal.CustomPngBase64);
        return Task.WhenAll(pending);
    }

    private static Texture2D Store(string art, string hash, Image image)
    {
        // Works on a duplicate so the caller's image is never altered.
        using var copy = (Image)image.Duplicate();
        if (copy.GetFormat() != Image.Format.Rgba8)
            copy.Convert(Image.Format.Rgba8);
        var data = copy.GetData();
        DecalCoverage.BleedTransparent(data, copy.GetWidth(), copy.GetHeight(),
            1);
        copy.SetData(copy.GetWidth(), copy.GetHeight(), false, Image.Format.Rgba8, data);
        var texture = ImageTexture.CreateFromImage(copy);
        ByContentHash[hash] = new WeakReference<Texture2D>(texture);
        // AddOrUpdate, because the same instance may already be cached, for example when Remember
        // follows a Resolve.
        ByReference.AddOrUpdate(art, texture);
        if (++_insertionsSincePrune >= PruneAfterInsertions)
            PruneUnused();
        return texture;
    }

    private static Texture2D? Fail(string pngBase64, string hash)
    {
        if (FailedHashes.Count >= MaxFailedHashes)
        {
            FailedHashes.Clear();
        }
        FailedHashes.Add(hash);
        // The instance is marked failed too, so the fast check at the top of Resolve catches it
        // next time.
        FailedByReference.AddOrUpdate(pngBase64, FailedMarker);
        return null;
    }

    /// <summary>
    /// Drops canonical memory entries whose textures are no longer owned by any
    /// reference cache or live UI resource.
    /// </summary>
    public static void PruneUnused()
    {
        // Dead keys are gathered first and removed after the loop, so the dictionary is not
        // changed while being enumerated. FailedHashes is not pruned here.
        _insertionsSincePrune = 0;
        List<string>? dead = null;
        foreach (var (hash, reference) in ByContentHash)
        {
            if (reference.TryGetTarget(out _))
                continue;
            (dead ??= new()).Add(hash);
        }

        if (dead == null)
            return;
        foreach (var hash in dead)
            ByContentHash.Remove(hash);
    }
}
