/*
 * Serialises the dormant star-system archives that sit beside a root world as UTF-8 savegame text,
 * and restores them. Capture builds a savegame without vessels, debris or crew. It then drops
 * flags, flag pictures and rocks on bodies that neither the root system nor any archive knows, and
 * Finish encodes the result. Decode reverses this and rejects any frame that carries an active
 * vessel, another current system, restart records or a live journey.
 */
using GarleZa.Persistence;
using GarleZa.Core.Galaxy;
using GarleZa.Core.Rocket.Blueprint;
using GarleZa.Core.Sim;
using System.Text;

namespace GarleZa.Net.Authority;

internal sealed record RestartJourneyCheckpoint(string OwnerKey, string SourceSystemId, ulong Clock, bool Suspended, byte[] Payload)
{
    /// <summary>
    /// Re-declaring the property makes construction fail at once on a null or empty owner.
    /// </summary>
    internal string OwnerKey { get; } = string.IsNullOrEmpty(OwnerKey) ? throw new ArgumentException("A journey needs an owner.", nameof(OwnerKey)) : OwnerKey;
}

internal static class SessionRestartArchivesCodec
{
    internal static byte[] Encode(WorldState root, IReadOnlyDictionary<string, DormantStellarSystem> archives)
        => Finish(Capture(root, archives));

    // Compact wire format = root dormant archives + surviving history only.
    internal static Savegame Capture(WorldState root, IReadOnlyDictionary<string, DormantStellarSystem> archives)
    {
        var captured = SavegameAdapter.ToSavegame(root, [], [], "session-archives", root.SolarSystem.Sun.Id, GridBlueprint.Empty, null, includeDebris: false, seedCrew: false, externalDormantSystems: archives) with { ActiveVesselId = "", GalaxyGeneration = 9 };
        var surviving = captured.PlantedFlags.Where(flag => Exists(flag.BodyId)).ToList();
        // A picture is kept only when a surviving flag still references its hash. A flag whose
        // lookup fails adds null, which matches no dictionary key.
        var worn = surviving.Select(flag => FlagPictureStore.TryHashOf(flag.FlagDecalId, out var hash) ? hash : null).ToHashSet(StringComparer.Ordinal);
        captured = captured with
        {
            PlantedFlags = surviving,
            FlagPictures = captured.FlagPictures.Where(pair => worn.Contains(pair.Key)).ToDictionary(pair => pair.Key, pair => pair.Value, StringComparer.Ordinal),
            DroppedRocks = captured.DroppedRocks.Where(rock => Exists(rock.BodyId)).ToList(),
            CollectedRocks = captured.CollectedRocks.Where(record => Exists(record.BodyId)).ToList()
        };
        return captured;
        // A body counts as present when the root solar system or any archived system resolves its
        // id.
        bool Exists(string bodyId) => root.SolarSystem.TryById(bodyId) is not null || archives.Values.Any(archive => archive.System.TryById(bodyId) is not null);
    }

    internal static byte[] Finish(Savegame captured) => Encoding.UTF8.GetBytes(SavegameCodec.Encode(captured));

    internal static IReadOnlyDictionary<string, DormantStellarSystem> Decode(ReadOnlySpan<byte> bytes, WorldState root)
    {
        if (bytes.IsEmpty) throw new InvalidDataException("Missing dormant-system restart supplement.");
        var save = SavegameCodec.Decode(Encoding.UTF8.GetString(bytes));
        // Capture writes an empty ActiveVesselId, so a frame naming a vessel, sitting in another
        // current system or holding authority restart records is not one of these supplements.
        if (save.ActiveVesselId.Length != 0 || save.CurrentStarSystemId != root.Galaxy.CurrentSystemId || save.AuthorityRestart is not null || save.RejectedAuthorityRestart is not null) throw new InvalidDataException("Invalid dormant-system restart frame.");
        var restored = SavegameAdapter.RestoreNetworkJourney(save, root, null, true);
        // Any restored vessel, interstellar vessel or dormant formation means the frame holds more
        // than archives.
        if (restored.Vessels.Count != 0 || restored.Galaxy.InterstellarVessels.Count != 0 || restored.Galaxy.DormantFormations.Count != 0) throw new InvalidDataException("Dormant-system restart contains a live journey.");
        // The copy uses ordinal keys and is a separate dictionary from the restored galaxy's.
        return new Dictionary<string, DormantStellarSystem>(restored.Galaxy.DormantSystems, StringComparer.Ordinal);
    }
}
