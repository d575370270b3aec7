using System;
using GarleZa.Core.Bodies;
using GarleZa.Core.Rocket.Blueprint;
using GarleZa.Core.Rocket.Decal;
using GarleZa.Core.Rocket.Parts;

namespace GarleZa.Core.Sim;

/// <summary>
/// Hand-authored scenarios for testing particular physics situations quickly.
/// </summary>
public static partial class DebugScenarios
{
    /// <summary>Per-scenario spawn anchor.</summary>
    public enum StarSpawn
    {
        LowOrbit,
        HighOrbit,
        EccentricOrbit,
        Landed,
        Flyby,
    }

    public sealed record StarSystemBench(string Key, string MenuLabel, string Group, Func<WorldState> Build);

    /// <summary>Parachute drop bench. Each entry pairs a fresh <see cref="WorldState"/> builder with the
    /// menu label, a short instruction text the debug menu shows, and the solar-system scale it uses.</summary>
    public sealed record ParachuteBench(
        string Key,
        string MenuLabel,
        string Instructions,
        SolarSystemScale Scale,
        Func<WorldState> Build);

    /// <summary>Reentry bench: a fresh <see cref="WorldState"/> builder with its menu label and
    /// menu group.</summary>
    public sealed record ReentryBench(
        string Key,
        string MenuLabel,
        string Group,
        Func<WorldState> Build);

    /// <summary>Heatshield bench: a fresh <see cref="WorldState"/> builder with its menu label.</summary>
    public sealed class HeatshieldBench
    {
        public HeatshieldBench(string key, string menuLabel, Func<WorldState> build)
        {
            Key = key;
            MenuLabel = menuLabel;
            Build = build;
        }

        public string Key { get; }

        public string MenuLabel { get; }

        public Func<WorldState> Build { get; }
    }

    /// <summary>
    /// The entry is appended to the active vessel's log, so active must not be null.
    /// </summary>
    private static void Log(double t, string text, FlightLogCategory c, ref Vessel active)
    {
        active.FlightLog.Add(new FlightLogEntry { SimTime = t, Text = text, Category = c });
    }

    /// <summary>Cargo-bay fairing body at (-10, y); the caller supplies the decals and door
    /// flags.</summary>
    private static GridPart MakePart(string id, int y, PartDecal[] decals = null, bool singleDoor = false, bool halfDoor = false) =>
        new GridPart(Part(id, new PartChoice("fairing_body", null, 4d, 1.6), -10, y, false, 0, 1d, true, 1, false, 1))
        {
            FairingIsCargoBay = true,
            CargoBayHasSingleDoor = singleDoor, CargoBayHasHalfDoor = halfDoor,
            Decals = decals ?? Array.Empty<PartDecal>(),
        };

    /// <summary>Length in 0.2-metre slots.</summary>
    internal static int SlipWidthFor(double metres) =>
        (int)System.Math.Round(metres / 0.2);

    /// <summary>Part size in 0.2-metre slots from the catalog (falls back to 8×8).</summary>
    internal static (int w, int h) PartSlotSize(PartChoice id)
    {
        // Example: 1.6 m gives 8 slots and 4 m gives 20. Math.Round sends exact halves to the even
        // neighbour.
        var d = PartCatalog.Resolve(id);
        return d is null
            ? (8, 8)
            : (SlipWidthFor(d.Width), SlipWidthFor(d.Height));
    }

    /// <summary>
    /// Same formula as SlipWidthFor.
    /// </summary>
    internal static int SlipWidthForX(double metres) =>
        (int)System.Math.Round(metres / 0.2);

    internal static (int w, int h) PartSlotSizeForX(PartChoice id)
    {
        var d = PartCatalog.Resolve(id);
        return d is null
            ? (8, 8)
            : (SlipWidthForX(d.Width), SlipWidthForX(d.Height));
    }

    /// <summary>
    /// Same formula as SlipWidthFor.
    /// </summary>
    internal static int SlipWidthForZ(double metres) =>
        (int)System.Math.Round(metres / 0.2);

    internal static (int w, int h) PartSlotSizeForZ(PartChoice id)
    {
        var d = PartCatalog.Resolve(id);
        return d is null
            ? (8, 8)
            : (SlipWidthForZ(d.Width), SlipWidthForZ(d.Height));
    }
}

public sealed record DeletedFlight(GridBlueprint Design)
{
    public string DeletedVesselId { get; init; }
    /// <summary>
    /// With the default of negative infinity no restored clock is earlier, so such a record is
    /// undone only when the deleted craft comes back.
    /// </summary>
    public double DeletedAtClock { get; init; } = double.NegativeInfinity;
    public string FallbackVesselId { get; init; }

    /// <summary>The flight clock — <c>SimTime + ClockShiftTotal</c>.</summary>
    public static double ClockOf(WorldState world) => world.SimTime + world.ClockShiftTotal;

    public bool UndoneByRestore(double restoredClock, bool deletedCraftBack) =>
        deletedCraftBack || restoredClock < DeletedAtClock;

    /// <summary>
    /// When steppedOutOf is null the fallback vessel stands in; boarding that same vessel keeps the
    /// record.
    /// </summary>
    public bool EndedByBoarding(string intoId, string steppedOutOf) =>
        intoId != (steppedOutOf ?? FallbackVesselId);

    /// <summary>
    /// Docking ends the record only when each lease is unowned or held by this peer.
    /// </summary>
    public static bool EndedByDocking(string hostLeaseOwnerId, string guestLeaseOwnerId, string ownPeerId) =>
        (hostLeaseOwnerId == null || hostLeaseOwnerId == ownPeerId) &&
        (guestLeaseOwnerId == null || guestLeaseOwnerId == ownPeerId);

    /// <summary>Folds one undoable deletion into the pending record. <paramref name="earlier"/> is the
    /// pending record before this one; while <paramref name="watching"/> it is kept as is. A deleted
    /// astronaut whose rocket is the fallback keeps the earlier record; an existing record only takes
    /// the new fallback vessel id. Otherwise a new record is made, with the deleted vessel's design
    /// unless it was deleted by or is controlled by another peer.</summary>
    public static DeletedFlight After(
        WorldState world, Vessel deleted, Vessel fallback, DeletedFlight earlier,
        bool watching, bool deletedWasOthers, bool networked, Func<Vessel, bool> controlledByOther)
    {
        if (watching)
        {
            return earlier;
        }
        // The cast makes this a reference comparison, so only that exact vessel instance counts as
        // the fallback.
        if (deleted is { Kind: VesselKind.Astronaut } && fallback != null &&
            (object)BuilderSeed.Rocket(world, deleted) == fallback)
        {
            return earlier;
        }
        if (earlier != null)
        {
            // The design, deleted id and deletion clock stay from the first deletion; only the
            // fallback moves.
            return earlier with { FallbackVesselId = fallback?.Id };
        }
        // Short-circuiting means controlledByOther is never called with a null vessel. A null
        // design still yields a record with the id and clock.
        var design = deleted == null || deletedWasOthers || controlledByOther(deleted)
            ? null
            : BuilderSeed.Design(world, deleted, null, null, networked, controlledByOther);
        return new DeletedFlight(design)
        {
            DeletedVesselId = deleted?.Id,
            DeletedAtClock = ClockOf(world),
            FallbackVesselId = fallback?.Id,
        };
    }
}
