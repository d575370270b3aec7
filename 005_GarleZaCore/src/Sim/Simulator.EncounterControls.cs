namespace GarleZa.Core.Sim;

public sealed partial class Simulator
{
    /// <summary>
    /// Refuses an encounter step that cannot be taken: a step that is not a positive finite
    /// length, or a control with no input, a vessel outside this world, or a vessel listed twice.
    /// </summary>
    internal void ValidateEncounterPhysicsStep(double stepSeconds, ReadOnlySpan<VesselControl> controls)
    {
        if (!double.IsFinite(stepSeconds) || stepSeconds <= 0)
            throw new ArgumentOutOfRangeException(nameof(stepSeconds), "An encounter step must be a positive finite length.");
        for (int i = 0; i < controls.Length; i++)
        {
            var control = controls[i];
            if (control.Vessel is null || control.Input is null)
                throw new ArgumentException("An encounter control needs a vessel and an input.", nameof(controls));
            if (!State.ContainsVessel(control.Vessel))
                throw new ArgumentException("An encounter control names a vessel outside the world.", nameof(controls));
            for (int j = 0; j < i; j++)
                if (ReferenceEquals(controls[j].Vessel, control.Vessel))
                    throw new ArgumentException("An encounter control lists a vessel twice.", nameof(controls));
        }
    }

    /// <summary>
    /// The vessels the controls fly this step, in control order, with their autonomous flags
    /// written to the matching slots of the autonomous scratch buffer.
    /// </summary>
    private ReadOnlySpan<Vessel> LivePilots(ReadOnlySpan<VesselControl> controls)
    {
        if (_encounterPilotsScratch.Length < controls.Length)
        {
            _encounterPilotsScratch = new Vessel[controls.Length];
            _encounterAutonomousScratch = new bool[controls.Length];
        }
        for (int i = 0; i < controls.Length; i++)
        {
            _encounterPilotsScratch[i] = controls[i].Vessel;
            _encounterAutonomousScratch[i] = controls[i].Autonomous;
        }
        return _encounterPilotsScratch.AsSpan(0, controls.Length);
    }

    /// <summary>
    /// A vessel's physical input in a step with explicit pilots: its own control's input when a
    /// control flies it, else what <see cref="PhysicalInputFor(Vessel, ControlInput?)"/> gives
    /// (the selected input for the active vessel, its automation input otherwise).
    /// </summary>
    private ControlInput? PhysicalInputFor(Vessel vessel, ControlInput? selectedInput,
        ReadOnlySpan<VesselControl> controls, bool explicitPilots)
    {
        if (explicitPilots)
        {
            for (int i = 0; i < controls.Length; i++)
                if (ReferenceEquals(controls[i].Vessel, vessel))
                    return CommandSwitch.IsDark(vessel) ? null : controls[i].Input;
            // With explicit pilots, an unpiloted vessel flies only its own automation.
            return CommandSwitch.IsDark(vessel) ? null : vessel.AutopilotInput;
        }
        return PhysicalInputFor(vessel, selectedInput);
    }
}
