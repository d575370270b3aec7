/*
 * Stages a replacement of the world's planted flags and flag pictures as a change that can be
 * installed and then either committed or rolled back. Prepare checks both the current and the
 * proposed sets against the admitted body catalogs and the picture hashes. The constructor then
 * snapshots every world field the change depends on. Install, ValidatePublication and Commit must
 * run in that order. Calling Dispose without a prior Commit restores the captured state if it was
 * installed. Each of these steps re-checks the snapshot through Validate and throws if the world
 * has moved on.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using GarleZa.Core.Bodies;
using GarleZa.Core.Maths;

namespace GarleZa.Core.Sim;

/// <summary>Validated, owned collection-only replacements for session-global permanent items.
/// Target world, content and flag artwork remain exact.</summary>
internal sealed class PreparedPermanentItems : IDisposable
{
    /// <summary>
    /// Applied in Prepare to both the current and the proposed flag counts.
    /// </summary>
    internal const int MaximumFlags = 16384;
    internal const int MaximumTextBytes = 4096;
    /// <summary>
    /// Strict encoder: the second argument makes byte counting throw on unpaired UTF-16 surrogates,
    /// which Text turns into an invalid-data error.
    /// </summary>
    private static readonly System.Text.UTF8Encoding Utf8 = new(false, true);
    private readonly WorldState _world;
    private readonly SolarSystem _system;
    private readonly string _systemId;
    private readonly string _homeId;
    private readonly WorldModReference[] _mods;
    private readonly double _time, _epoch;
    private readonly PreciseTime _universe;
    private readonly PlantedFlag[] _before, _after;
    private readonly FlagPictureStore.PreparedRoot _beforePictures, _afterPictures;
    private readonly string[] _beforePictureOrder, _afterPictureOrder;
    /// <summary>
    /// _installedIdentity and _rollbackIdentity are private tokens handed to the picture store on
    /// install and rollback, so Validate can tell whether the store's last mutation was this
    /// object's own. _beforeIdentity is the token the store held at preparation.
    /// </summary>
    private readonly object _installedIdentity = new(), _rollbackIdentity = new(), _beforeIdentity;
    private readonly bool _flagsChanged, _picturesChanged;
    /// <summary>
    /// Refreshed after installing pictures so later Validate calls accept the revision produced by
    /// this object's own install.
    /// </summary>
    private int _pictureRevision;
    /// <summary>
    /// _publicationValidated gates Commit. _finished makes Dispose a no-op and makes every later
    /// Validate throw.
    /// </summary>
    private bool _installed, _publicationValidated, _finished;

    private PreparedPermanentItems(WorldState world, PlantedFlag[] before, PlantedFlag[] after,
        FlagPictureStore.PreparedRoot beforePictures, FlagPictureStore.PreparedRoot afterPictures)
    {
        _world = world; _system = world.SolarSystem; _systemId = world.Galaxy.CurrentSystemId;
        // Copies the mod list element by element, so later edits to the world's list are detected
        // rather than mirrored.
        _homeId = world.Galaxy.HomeSystemId; _mods = new WorldModReference[world.ContentMods.Count];
        for (int i = 0; i < _mods.Length; i++) _mods[i] = world.ContentMods[i];
        _time = world.SimTime; _epoch = world.EpochSimTime; _universe = world.UniverseTime;
        _before = before; _after = after;
        _beforePictures = beforePictures; _afterPictures = afterPictures;
        _beforePictureOrder = beforePictures.Order.ToArray();
        _afterPictureOrder = afterPictures.Order.ToArray();
        _beforeIdentity = world.FlagPictures.MutationIdentity;
        _pictureRevision = world.FlagPictures.Revision;
        _flagsChanged = !SameFlags(before, after);
        _picturesChanged = !SamePictures(beforePictures, afterPictures);
        // When the flags are equal field by field, the current list references also serve as the
        // installed state. Install then skips the replacement, and Validate still compares against
        // the objects actually in the list.
        if (!_flagsChanged) _after = before;
    }

    internal static PreparedPermanentItems Prepare(WorldState world, IReadOnlyList<PlantedFlag> completeFlags,
        IReadOnlyList<KeyValuePair<string, string>> completePictures, IReadOnlyList<SolarSystem> admittedSystems)
    {
        ArgumentNullException.ThrowIfNull(world); ArgumentNullException.ThrowIfNull(completeFlags);
        ArgumentNullException.ThrowIfNull(completePictures); ArgumentNullException.ThrowIfNull(admittedSystems);
        // Both sides are bounded before anything is copied.
        if (completeFlags.Count > MaximumFlags || world.PlantedFlags.Count > MaximumFlags)
            throw new InvalidDataException("Permanent flag collection exceeds its budget.");
        // Ordinal map from body id to body across all admitted systems. A repeated id is accepted
        // only when both bodies share a definition; otherwise the owning body would be ambiguous.
        var admitted = new Dictionary<string, CelestialBody>(StringComparer.Ordinal);
        bool target = false;
        foreach (var system in admittedSystems)
        {
            if (system == null) throw new InvalidDataException("Missing admitted permanent-item catalog.");
            // The world's current system must itself appear, by reference, among the admitted
            // systems.
            target |= ReferenceEquals(system, world.SolarSystem);
            foreach (var body in system.Bodies)
            {
                if (!admitted.TryGetValue(body.Id, out var old)) admitted.Add(body.Id, body);
                else if (!old.SharesDefinition(body))
                    throw new InvalidDataException("Ambiguous admitted permanent-item body identity.");
            }
        }
        if (!target) throw new InvalidDataException("The target catalog has not been admitted.");
        // Both sides are copied into arrays, so later changes to the caller's list or the world
        // list cannot alter what gets installed or restored.
        var before = world.PlantedFlags.ToArray(); var after = new PlantedFlag[completeFlags.Count];
        for (int i = 0; i < after.Length; i++) after[i] = completeFlags[i];
        ValidateFlags(before, admitted); ValidateFlags(after, admitted);
        // The existing artwork must satisfy the same rules as the new artwork, since it is what a
        // rollback reinstalls.
        var beforePictures = world.FlagPictures.CapturePreparedRoot(); ValidatePictures(beforePictures.Order, beforePictures.Pictures, before);
        // Sixteen entries at most, the same limit ValidatePictures enforces on both sides.
        if (completePictures.Count > 16) throw new InvalidDataException("The session-global flag picture budget is exceeded.");
        var pictures = new Dictionary<string, string>(StringComparer.Ordinal); var order = new List<string>(completePictures.Count);
        foreach (var pair in completePictures)
        {
            // Null keys and repeated hashes are rejected. order keeps the caller's sequence, which
            // Validate later checks position by position against the store.
            if (pair.Key == null || !pictures.TryAdd(pair.Key, pair.Value)) throw new InvalidDataException("Duplicate or missing flag picture identity.");
            order.Add(pair.Key);
        }
        ValidatePictures(order, pictures, after);
        // For hashes that are already stored, the existing string replaces the incoming one; both
        // were validated to the same hash.
        foreach (var hash in order) if (beforePictures.Pictures.TryGetValue(hash, out var bytes)) pictures[hash] = bytes;
        var prepared = new PreparedPermanentItems(world, before, after, beforePictures, new FlagPictureStore.PreparedRoot(pictures, order));
        // Reserves room now for the larger of the two flag sets, so the Clear and AddRange used in
        // install or rollback fit without growing the list. Install and Dispose confirm the
        // reservation is still in place.
        world.PlantedFlags.EnsureCapacity(Math.Max(before.Length, after.Length));
        return prepared;
    }

    /// <summary>
    /// True when neither flags nor pictures differ. In that case Install changes nothing in the
    /// world but still marks the object installed.
    /// </summary>
    internal bool IsEmpty => !_flagsChanged && !_picturesChanged;

    internal void Validate()
    {
        // Every captured field must match exactly, with times compared by == and the system by
        // reference. Once installed, the expected picture token and flag references switch from
        // the before state to the after state.
        if (_finished || !ReferenceEquals(_world.SolarSystem, _system) || _world.Galaxy.CurrentSystemId != _systemId || _world.Galaxy.HomeSystemId != _homeId
            || _world.SimTime != _time || _world.EpochSimTime != _epoch || _world.UniverseTime != _universe || _world.ContentMods.Count != _mods.Length
            || _world.FlagPictures.Revision != _pictureRevision || _world.FlagPictures.MutationIdentity != (_installed && _picturesChanged ? _installedIdentity : _beforeIdentity)
            || !SameFlagReferences(_world.PlantedFlags, _installed ? _after : _before))
            throw new InvalidOperationException("The permanent-item installation boundary changed.");
        // Mods are compared in order with !=, so a reordering counts as a change.
        for (int i = 0; i < _mods.Length; i++) if (_world.ContentMods[i] != _mods[i]) throw new InvalidOperationException("Permanent-item content changed.");
        // If the pictures were unchanged, the before root stays the expected one even after
        // install.
        var expected = _installed && _picturesChanged ? _afterPictures : _beforePictures;
        var order = _installed && _picturesChanged ? _afterPictureOrder : _beforePictureOrder;
        if (_world.FlagPictures.Count != order.Length) throw new InvalidOperationException("Permanent-item artwork changed.");
        // The store's hash order, presence and string contents must all match the expected root.
        for (int i = 0; i < order.Length; i++)
            if (_world.FlagPictures.Hashes[i] != order[i] || !_world.FlagPictures.TryGet(order[i], out var actual) || actual != expected.Pictures[order[i]])
                throw new InvalidOperationException("Permanent-item artwork changed.");
    }

    internal void Install()
    {
        // Install runs once per object.
        if (_installed) throw new InvalidOperationException("Permanent items are already installed.");
        Validate();
        // A capacity below the reserved size means the list was trimmed after Prepare. This check
        // runs before anything is replaced.
        if (_world.PlantedFlags.Capacity < _after.Length) throw new InvalidOperationException("Permanent-item reserved capacity was changed.");
        if (_flagsChanged) ReplaceFlags(_after);
        // Pictures are installed under _installedIdentity, which Validate then requires as the
        // store's mutation token.
        if (_picturesChanged) { _world.FlagPictures.InstallPreparedRoot(_afterPictures, _installedIdentity); _pictureRevision = _world.FlagPictures.Revision; }
        _installed = true;
    }

    internal void ValidatePublication()
    {
        // Cleared first, so any throw below leaves Commit blocked.
        _publicationValidated = false;
        if (!_installed) throw new InvalidOperationException("Permanent items have not been installed.");
        Validate();
        // Confirms that a rollback from this point would still fit the before set within the
        // reserved storage.
        if (_world.PlantedFlags.Capacity < _before.Length) throw new InvalidOperationException("Permanent-item rollback capacity was changed.");
        _publicationValidated = true;
    }
    /// <summary>
    /// Commit only marks the object finished, so the following Dispose keeps the installed state.
    /// Its only check is the flag set by ValidatePublication.
    /// </summary>
    internal void Commit() { if (_finished || !_publicationValidated) throw new InvalidOperationException("Validate permanent-item publication before committing."); _finished = true; }

    public void Dispose()
    {
        // Already committed or rolled back: there is nothing to undo.
        if (_finished) return;
        // Rollback validates first, so if the world changed after install the exception leaves it
        // untouched; restored pictures carry _rollbackIdentity. Disposing an uninstalled object
        // just finishes it.
        if (_installed) { Validate(); if (_world.PlantedFlags.Capacity < _before.Length) throw new InvalidOperationException("Permanent-item rollback capacity was changed."); if (_flagsChanged) ReplaceFlags(_before); if (_picturesChanged) _world.FlagPictures.InstallPreparedRoot(_beforePictures, _rollbackIdentity); }
        _finished = true;
    }

    private void ReplaceFlags(PlantedFlag[] flags)
    {
        // Clear followed by AddRange keeps the same list instance, which Validate later compares
        // element by element by reference.
        _world.PlantedFlags.Clear(); _world.PlantedFlags.AddRange(flags);
    }

    private static void ValidateFlags(PlantedFlag[] flags, Dictionary<string, CelestialBody> bodies)
    {
        // Flag ids must be unique within one set, compared ordinally.
        var ids = new HashSet<string>(StringComparer.Ordinal);
        foreach (var flag in flags)
        {
            if (flag == null) throw new InvalidDataException("Missing permanent flag.");
            // Id and BodyId must be non-empty. The other texts may be empty but not null, and
            // FlagDecalId may be null.
            Text(flag.Id, true); Text(flag.BodyId, true); Text(flag.Name); Text(flag.PlantedByName);
            Text(flag.PlantedByCrewMemberId); if (flag.FlagDecalId != null) Text(flag.FlagDecalId);
            // A decal id is accepted only if PlantableId returns it unchanged. Every double,
            // including the optional anchor height, must be finite.
            if (!ids.Add(flag.Id) || !bodies.ContainsKey(flag.BodyId) || !double.IsFinite(flag.SurfaceAngle) || !double.IsFinite(flag.PlantedAtSimTime)
                || (flag.AnchorHeightMetres is { } anchor && !double.IsFinite(anchor)) || FlagPictureStore.PlantableId(flag.FlagDecalId) != flag.FlagDecalId)
                throw new InvalidDataException("Invalid permanent flag identity, body or fields.");
        }
    }
    private static void Text(string value, bool required = false)
    {
        if (value == null || required && value.Length == 0) throw new InvalidDataException("Missing permanent flag text.");
        // The limit counts UTF-8 bytes, not characters: 2049 copies of 'é' are 2049 characters but
        // 4098 bytes, so they are rejected.
        try { if (Utf8.GetByteCount(value) > MaximumTextBytes) throw new InvalidDataException("Permanent flag text exceeds its budget."); }
        catch (System.Text.EncoderFallbackException ex) { throw new InvalidDataException("Invalid permanent flag text.", ex); }
    }
    private static void ValidatePictures(IReadOnlyList<string> order, Dictionary<string, string> pictures, PlantedFlag[] flags)
    {
        // With the count equal to the dictionary size and every ordered hash distinct and present,
        // order and dictionary hold exactly the same keys.
        if (order.Count > 16 || order.Count != pictures.Count) throw new InvalidDataException("Invalid permanent picture collection.");
        var seen = new HashSet<string>(StringComparer.Ordinal);
        // Each entry's bytes must validate and hash back to its own key.
        foreach (var hash in order) if (!seen.Add(hash) || !pictures.TryGetValue(hash, out var bytes) || !FlagPictureStore.TryValidate(bytes, out var actual, out _) || actual != hash) throw new InvalidDataException("Invalid permanent picture bytes or hash.");
        // Flags whose decal id yields no hash need no artwork. Every other flag requires its hash
        // in this collection.
        foreach (var flag in flags) if (FlagPictureStore.TryHashOf(flag.FlagDecalId, out var hash) && !pictures.ContainsKey(hash)) throw new InvalidDataException("Permanent flag artwork is missing.");
    }
    private static bool SameFlagReferences(IReadOnlyList<PlantedFlag> flags, PlantedFlag[] expected)
    {
        // This compares references, not fields: a list holding equal but distinct flag objects
        // counts as changed.
        if (flags.Count != expected.Length) return false;
        for (int i = 0; i < expected.Length; i++) if (!ReferenceEquals(flags[i], expected[i])) return false;
        return true;
    }
    private static bool SameFlags(PlantedFlag[] left, PlantedFlag[] right)
    {
        if (left.Length != right.Length) return false;
        for (int i = 0; i < left.Length; i++)
        {
            var a = left[i]; var b = right[i];
            // Strings compare ordinally and doubles by bit pattern, so 0.0 against -0.0 counts as
            // a difference while identical values match.
            if (a.Id != b.Id || a.BodyId != b.BodyId || a.Name != b.Name || a.PlantedByName != b.PlantedByName || a.PlantedByCrewMemberId != b.PlantedByCrewMemberId
                || a.FlagDecalId != b.FlagDecalId || BitConverter.DoubleToInt64Bits(a.SurfaceAngle) != BitConverter.DoubleToInt64Bits(b.SurfaceAngle)
                || BitConverter.DoubleToInt64Bits(a.PlantedAtSimTime) != BitConverter.DoubleToInt64Bits(b.PlantedAtSimTime)
                || a.AnchorHeightMetres.HasValue != b.AnchorHeightMetres.HasValue || (a.AnchorHeightMetres.HasValue
                    && BitConverter.DoubleToInt64Bits(a.AnchorHeightMetres.Value) != BitConverter.DoubleToInt64Bits(b.AnchorHeightMetres.Value))) return false;
        }
        return true;
    }
    private static bool SamePictures(FlagPictureStore.PreparedRoot left, FlagPictureStore.PreparedRoot right)
    {
        if (left.Order.Count != right.Order.Count) return false;
        // Order matters: the same pictures in a different sequence count as changed.
        for (int i = 0; i < left.Order.Count; i++) if (left.Order[i] != right.Order[i] || left.Pictures[left.Order[i]] != right.Pictures[right.Order[i]]) return false;
        return true;
    }
}
