/*
 * Replaces a private simulator's terrain, planted flags and flag pictures with those of a source
 * snapshot as one unit, and names the network messages such a refresh stands in for. Install
 * checks that both worlds describe the same settled system body for body and prepares and
 * validates everything before touching live state. It then applies terrain in body order, swaps
 * the flag list and installs the picture root. On any exception it reverts the applied terrain and
 * restores the original flags and pictures before rethrowing.
 */
using GarleZa.Core.Bodies;
using GarleZa.Core.Sim;
using GarleZa.Net.Authority;

namespace GarleZa.Net;

/// <summary>
/// Whole-snapshot bridge from an ordinary private timeline to the exact shared origin.
/// Every candidate validates first and every live handle swaps only after a complete
/// set is prepared; any mid-transfer fault restores all terrain and flag carriers.
/// </summary>
internal static class CanonicalBubbleEnvironmentRefresh
{
    internal static void Install(Simulator simulator, WorldState source)
    {
        var state = simulator.State;
        // Equal body counts plus the per-id lookup below give every live body exactly one source
        // counterpart, and a mismatch throws before any state changes.
        if (!state.PrivateTimeline || state.PrivateInterstellarAuthority ||
            state.CanonicalBodies != null ||
            state.Galaxy.CurrentSystemId != source.Galaxy.CurrentSystemId ||
            state.PendingTerrainRestore || state.PendingStrikes.Count != 0 ||
            state.SolarSystem.Bodies.Count != source.SolarSystem.Bodies.Count)
            throw new InvalidDataException("Canonical refresh requires the same settled ordinary private environment.");

        var terrain = new TerrainBodyChange[state.SolarSystem.Bodies.Count];
        for (int i = 0; i < terrain.Length; i++)
        {
            var body = state.SolarSystem.Bodies[i];
            var source_body = source.SolarSystem.TryById(body.Id);
            if (source_body == null || !body.SharesDefinition(source_body)) throw new InvalidDataException(
                "Canonical refresh body definition does not match the private environment.");
            // Nothing is applied in this loop, so a throw here leaves the simulator untouched.
            terrain[i] = new(body.Id, body.PrepareTerrainReplacement(source_body.CaptureTerrainCheckpoint()));
        }
        var original_flags = state.PlantedFlags.ToArray();
        var snapshot_flags = source.PlantedFlags.ToArray();
        // Only the snapshot flags are checked here, and their body ids need not resolve in the
        // source system because allowUnloadedBodies is true.
        ValidateFlags(source.SolarSystem, snapshot_flags, allowUnloadedBodies: true);
        var original_pictures = state.FlagPictures.CapturePreparedRoot();
        var snapshot_pictures = source.FlagPictures.CapturePreparedRoot();
        // The original pictures are checked against the original flags because they are what the
        // catch block reinstalls.
        ValidatePictures(original_pictures.Pictures.ToArray(), original_flags);
        ValidatePictures(snapshot_pictures.Pictures.ToArray(), source.PlantedFlags);
        var pictures = snapshot_pictures;

        var transferLock = new object();
        var transferRoot = new object();
        // Reserves room for the larger of the two flag sets, so both the forward AddRange and the
        // rollback AddRange fit the reserved capacity.
        state.PlantedFlags.EnsureCapacity(Math.Max(original_flags.Length, snapshot_flags.Length));
        // Counts bodies whose terrain is already applied, so the catch reverts exactly those; if
        // body 2 throws, applied is 2 and bodies 1 then 0 are reverted.
        int applied = 0;
        try
        {
            // Terrain, then entity records, then the validated root publishes last.
            for (; applied < terrain.Length; applied++)
                state.SolarSystem.Bodies[applied].ApplyTerrainChanges(terrain[applied].Changes);
            state.PlantedFlags.Clear();
            state.PlantedFlags.AddRange(snapshot_flags);
            state.FlagPictures.InstallPreparedRoot(pictures, transferLock);
        }
        catch
        {
            for (int i = applied - 1; i >= 0; i--)
                state.SolarSystem.Bodies[i].RevertTerrainChanges(terrain[i].Changes);
            state.PlantedFlags.Clear();
            state.PlantedFlags.AddRange(original_flags);
            state.FlagPictures.InstallPreparedRoot(original_pictures, transferRoot);
            throw;
        }
        // Wake resolution runs only after the whole install has succeeded.
        TerrainWakeResolver.Apply(simulator, terrain, null);
    }

    private static void ValidateFlags(SolarSystem system, PlantedFlag[] flags, bool allowUnloadedBodies = false)
    {
        var ids = new HashSet<string>(StringComparer.Ordinal);
        // The 16384-flag cap is enforced before any per-flag work.
        if (flags.Length > 16384) throw new InvalidDataException("Refresh flag budget exceeded.");
        foreach (var flag in flags)
        {
            ValidateId(flag.Id); ValidateId(flag.BodyId);
            // Rejects duplicate flag ids, non-finite times and angles, a present but non-finite
            // anchor, decal ids not already in plantable form, and null name fields; a null anchor
            // passes.
            if (!ids.Add(flag.Id) || !(allowUnloadedBodies || system.TryById(flag.BodyId) != null) ||
                !double.IsFinite(flag.SurfaceAngle) || !double.IsFinite(flag.PlantedAtSimTime) ||
                flag.AnchorHeightMetres is { } anchor && !double.IsFinite(anchor) ||
                FlagPictureStore.PlantableId(flag.FlagDecalId) != flag.FlagDecalId ||
                flag.Name == null || flag.PlantedByName == null || flag.PlantedByCrewMemberId == null)
                throw new InvalidDataException("Invalid refreshed flag.");
        }
    }

    private static void ValidateId(string? value)
    {
        // The limit is on UTF-8 bytes, not characters.
        if (string.IsNullOrEmpty(value) || CheckpointBinary.Utf8.GetByteCount(value) > 4096)
            throw new InvalidDataException("Invalid refreshed identity.");
    }

    private static void ValidatePictures(
        KeyValuePair<string, string>[] pictures,
        IReadOnlyList<PlantedFlag> flags)
    {
        if (pictures.Length > 16)
            throw new InvalidDataException("Refresh picture budget exceeded.");
        // A throwaway store detects duplicate hashes and failed claims without touching the live
        // picture store.
        var review = new FlagPictureStore();
        foreach (var (hash, base64) in pictures)
            if (review.Contains(hash) || !review.TryAddClaimed(hash, base64, flags, out _))
                throw new InvalidDataException("Invalid or duplicate refreshed picture.");
        // Every flag whose decal id yields a hash must have that picture among the validated ones.
        foreach (var flag in flags)
            if (FlagPictureStore.TryHashOf(flag.FlagDecalId, out var hash) && !review.Contains(hash))
                throw new InvalidDataException("Refreshed flag artwork is missing.");
    }
}

/// <summary>Protocol names for the indivisible private-bubble environment refresh.</summary>
internal static class CanonicalEnvironmentRefreshProtocol
{
    internal const string Message = "authority_environment_refresh";
    internal const string SystemKey = "canonicalRefreshSystem";
    internal const string PendingGenerationKey = "canonicalRefreshGeneration";

    /// <summary>
    /// Vessel and world-item messages always qualify, while fx messages qualify only for the nuke,
    /// dig and restore_terrain kinds.
    /// </summary>
    internal static bool CanCover(System.Text.Json.Nodes.JsonObject message) =>
        NetProtocol.TypeOf(message) is { } type &&
        (type is "vessel_added" or "vessel_removed" or "world_items" ||
         type == "fx" && NetProtocol.Str(message, "kind") is "nuke" or "dig" or "restore_terrain");

    /// <summary>
    /// The message's system key must also match the given system exactly (ordinal comparison).
    /// </summary>
    internal static bool Covers(System.Text.Json.Nodes.JsonObject message, string system) =>
        string.Equals(NetProtocol.OptStr(message, SystemKey), system, StringComparison.Ordinal) &&
        CanCover(message);
}
