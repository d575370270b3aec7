using GarleZa.Core.Career;
using GarleZa.Core.Rocket.Blueprint;
using GarleZa.Core.Sim;

namespace GarleZa.Persistence;

/// <summary>Save-level Sandbox settings. The rule rows live in Core; the save, its programs,
/// and every carried design prove which world content they are compatible with.</summary>
public static class WorldSystemsChange
{
    /// <summary>
    /// Both must hold: Sandbox mode, and a save that CareerProgramMigration supports.
    /// </summary>
    public static bool Supports(Savegame save) => save.Mode == "sandbox" && CareerProgramMigration.Supports(save);

    /// <summary>
    /// A save without program state is treated as having Sandbox rules.
    /// </summary>
    public static ProgramRules RulesOf(Savegame save) => save.Program?.Rules ?? ProgramRules.Sandbox;

    public static ProgramWorldUse UseOf(Savegame save)
    {
        List<GridBlueprint> designs = new() { save.LaunchBlueprint };
        bool programs = save.LaunchAutomation is not null || save.ActiveProgram is not null, crewOutside = false;
        void Craft(VesselSnapshot craft)
        {
            // Kind is parsed ignoring case; an unknown kind counts as a rocket, so its design is
            // still checked.
            VesselKind kind = Enum.TryParse<VesselKind>(craft.Kind, true, out VesselKind parsed) ? parsed : VesselKind.Player;
            if (kind == VesselKind.Astronaut) crewOutside = true;
            // Only rockets and EVA crew carry designs and flight programs; every other kind adds
            // nothing.
            if (kind is not (VesselKind.Player or VesselKind.Astronaut)) return;
            designs.Add(craft.Blueprint);
            programs |= craft.FlightProgram is not null;
        }
        foreach (VesselSnapshot craft in save.Vessels) Craft(craft);
        foreach (RecoveredCraftSave craft in save.RecoveredCrafts) Craft(craft.Craft);
        return new ProgramWorldUse(designs, programs, crewOutside, save.HasTravelledBeyondHome);
    }

    /// <summary>Validate and install a new rule set on the single durable save.</summary>
    public static (Savegame Save, ProgramSystemsChange Change) Apply(Savegame save, ProgramRules rules)
    {
        if (!Supports(save)) throw new InvalidOperationException("Only Sandbox worlds can change their systems.");
        // Without saved program state, the change starts from default Sandbox rules.
        ProgramState current = save.Program?.Restore() ?? new ProgramState(ProgramRules.Sandbox);
        ProgramSystemsChange change = ProgramWorldSystems.Change(current, rules, UseOf(save));
        return (save with { Program = ProgramSave.Capture(change.Program) }, change);
    }

    public static (Savegame Save, ProgramSystemsChange Change) SaveChange(Savegame opened, ProgramRules rules,
        SavegameStore? store = null)
    {
        store ??= new SavegameStore();
        (Savegame save, ProgramSystemsChange change) = Apply(opened, rules);
        // Encoded before locking, so the comparison is against the world as it was opened.
        string expected = SavegameCodec.Encode(opened);
        // Shares the world-transaction lock so, in this process, nothing can commit between the
        // check and the save.
        lock (WorldSaveTransaction.Sync)
        {
            // The world may have been saved by someone else while the rules were being chosen.
            if (SavegameCodec.Encode(store.Load(opened.Name)) != expected)
                throw new InvalidDataException("This world changed while you were choosing its systems. Open World systems again.");
            store.Save(save);
        }
        return (save, change);
    }
}
