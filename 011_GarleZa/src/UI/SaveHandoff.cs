/*
 * Values are passed from one caller to another through static fields, each read once.
 * PrepareBuilderForSave converts a savegame and then fills these fields and the matching
 * BuilderHandoff fields from the converted result. Each Consume method returns its field and
 * resets it, so a second read without a new write gets the default value instead.
 */
using System.Collections.Generic;

namespace GarleZa.UI;

public static class SaveHandoff
{
    public static string? PendingLoadError;

    public static IReadOnlyList<Core.Sim.WorldModReference>? PendingNewWorldMods;

    public static string? PendingSaveName;
    public static string? PendingNewSaveName;

    // The mode, vehicle balance and solar system scale a new save starts with.
    public static Core.Sim.GameMode PendingNewSaveMode = Core.Sim.GameMode.Sandbox;
    public static Core.Sim.VehicleBalance PendingNewVehicleBalance = Core.Sim.VehicleBalance.Standard;
    public static double PendingNewSolarSystemScale = 1;

    public static void PrepareBuilderForSave(Persistence.Savegame save)
    {
        // The three conversions run in this order, each on the previous result. Every value read
        // below comes from the converted save, not from the argument as passed in.
        save = Persistence.CareerProgramMigration.Upgrade(save);
        save = new Persistence.SavedGalaxyMap(save, Core.Galaxy.GalacticCatalog.Default, null).Normalize(save);
        save = Mods.WorldContent.WithoutColonyPadStart(save);
        // Clearing PendingSaveName while setting PendingNewSaveName means a later Consume returns
        // null and ConsumeNew returns this save's name.
        PendingSaveName = null;
        PendingNewSaveName = save.Name;
        BuilderHandoff.PendingSpawnBodyId = save.StartBodyId;
        BuilderHandoff.PendingSpawnStructureId = save.StartStructureId;
        BuilderHandoff.PendingSpawnOrbit = save.StartOrbit;
        BuilderHandoff.PendingHomeSystemId = save.HomeStarSystemId;
        // When the save is not pre-flight, the three pending settings keep whatever they held
        // before. For the mode, any string other than an exact "story" becomes Sandbox.
        if (save.IsPreFlight)
        {
            // A save that has not flown yet carries its chosen settings over.
            PendingNewSaveMode = save.Mode == "story" ? Core.Sim.GameMode.Story : Core.Sim.GameMode.Sandbox;
            // Only the exact, case-sensitive "forgiving" selects Forgiving; any other value,
            // including null, gives Standard.
            PendingNewVehicleBalance = save.VehicleBalance == "forgiving"
                ? Core.Sim.VehicleBalance.Forgiving
                : Core.Sim.VehicleBalance.Standard;
            PendingNewSolarSystemScale = save.SolarSystemScale;
        }

        BuilderHandoff.PendingProgression = ProgressionSnapshot.FromSave(save);
        BuilderHandoff.PendingActiveMissionId = save.AcceptedMissionId;
    }

    /// <summary>
    /// Returns null when nothing was set, or when the value has already been consumed.
    /// </summary>
    public static string? Consume()
    {
        string? n = PendingSaveName;
        PendingSaveName = null;
        return n;
    }

    public static string? ConsumeNew()
    {
        string? n = PendingNewSaveName;
        PendingNewSaveName = null;
        return n;
    }

    /// <summary>
    /// The reset values here and in the next two methods match the field initialisers: Sandbox,
    /// Standard and 1.
    /// </summary>
    public static Core.Sim.GameMode ConsumeNewMode()
    {
        Core.Sim.GameMode m = PendingNewSaveMode;
        PendingNewSaveMode = Core.Sim.GameMode.Sandbox;
        return m;
    }

    public static Core.Sim.VehicleBalance ConsumeNewVehicleBalance()
    {
        Core.Sim.VehicleBalance b = PendingNewVehicleBalance;
        PendingNewVehicleBalance = Core.Sim.VehicleBalance.Standard;
        return b;
    }

    public static double ConsumeNewSolarSystemScale()
    {
        double s = PendingNewSolarSystemScale;
        PendingNewSolarSystemScale = 1;
        return s;
    }
}
