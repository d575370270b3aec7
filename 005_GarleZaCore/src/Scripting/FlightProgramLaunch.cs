using GarleZa.Core.Rocket.Blueprint;
using GarleZa.Core.Rocket.Parts;
using GarleZa.Core.Sim;

namespace GarleZa.Core.Scripting;

/// <summary>
/// A flight program as configured for one launch.
/// </summary>
/// <param name="program">The reusable program.</param>
/// <param name="armed">Whether the vessel is committed to autopilot at ignition (false = manual flight).</param>
/// <param name="parameters">Configured values by parameter name, or null for the program defaults.</param>
public sealed class FlightProgramLaunch(
    FlightProgram program,
    bool armed,
    IReadOnlyDictionary<string, double>? parameters = null)
{
    /// <summary>
    /// The dictionary is copied into an ordinal-keyed one, so later edits to the caller's
    /// dictionary do not reach this launch.
    /// </summary>
    public FlightProgram Program { get; } = program ?? throw new ArgumentNullException(nameof(program));

    public bool Armed { get; } = armed;

    /// <summary>Configured values by parameter name. Names absent here fall back to the program's defaults.</summary>
    public IReadOnlyDictionary<string, double> Parameters { get; } = parameters is null
        ? new Dictionary<string, double>(StringComparer.Ordinal)
        : new Dictionary<string, double>(parameters, StringComparer.Ordinal);

    /// <summary>
    /// The flight program a vessel will fly, as seen from the vessel rather than from wherever it was built: the build installs it on the craft it launched, while a craft loaded with a program carries it without any build having made one. Returns null for a vessel without a flight program.
    /// </summary>
    public static FlightProgramLaunch? Capture(Vessel vessel, IFlightAutomation? worldActiveScript = null)
    {
        // The vessel's own autopilot wins. The world's active script is used only when it is
        // unbound or bound to this vessel, so another vessel's runner is never captured.
        FlightProgramRunner? runner = vessel.Autopilot as FlightProgramRunner;
        if (runner is null && worldActiveScript is FlightProgramRunner active
            && (active.VesselId is null || active.VesselId == vessel.Id))
        {
            runner = active;
        }

        // A program stored on the vessel takes precedence over whatever the runner is running.
        FlightProgram? program = vessel.FlightProgram ?? runner?.Program;
        if (program is null)
        {
            return null;
        }

        // When the vessel stores a program, its stored flag decides whether it is armed. Otherwise
        // the program is armed only if a runner exists and is not paused.
        bool armed = vessel.FlightProgram is not null ? vessel.FlightProgramArmed : runner is not null && !runner.Paused;
        Dictionary<string, double>? parameters = null;
        // Values are read by parameter index, so they are taken only when the runner runs this
        // exact program instance. Otherwise the launch falls back to defaults.
        if (runner is not null && ReferenceEquals(runner.Program, program))
        {
            parameters = new Dictionary<string, double>(StringComparer.Ordinal);
            for (int i = 0; i < program.Parameters.Count; i++)
            {
                parameters[program.Parameters[i].Name] = runner.ParameterValue(i);
            }
        }

        return new FlightProgramLaunch(program, armed, parameters);
    }

    /// <summary>World entry point for every prepared flight.</summary>
    public bool InstallOn(WorldState world, Vessel vessel)
    {
        // Clears an active script that is unbound, bound to this vessel, or bound to a vessel no
        // longer in the world. A script flying another live vessel is left alone.
        if (world.ActiveScript is FlightProgramRunner active
            && (active.VesselId == null
                || active.VesselId == vessel.Id
                || world.ById(active.VesselId) == null))
        {
            world.ActiveScript = null;
        }
        return AttachTo(vessel);
    }

    /// <summary>
    /// Installs the program on a vessel, armed only when the craft carries the parts its roles name. Returns whether the vessel is on automatic control afterwards.
    /// </summary>
    public bool AttachTo(Vessel vessel)
    {
        ArgumentNullException.ThrowIfNull(vessel);

        // The program is installed even when it cannot be armed, so the vessel keeps it for manual
        // flight.
        bool armed = Armed && RolesMatch(vessel);
        vessel.FlightProgram = Program;
        vessel.FlightProgramArmed = armed;
        // Any previous autopilot is dropped before the armed check, so an old runner never keeps
        // flying a vessel that was disarmed.
        vessel.Autopilot = null;
        vessel.AutopilotInput = null;

        if (!armed)
        {
            return false;
        }

        var runner = new FlightProgramRunner(Program, Parameters);
        runner.BindVessel(vessel.Id);
        vessel.Autopilot = runner;
        vessel.AutopilotInput = new ControlInput();
        return true;
    }

    /// <summary>
    /// The value each exposed parameter starts from: a remembered value when it still satisfies the parameter's own rules, the declared default otherwise. A remembered value outside the declared range — or a boolean that is no longer 0 or 1 — is ignored in favour of the default rather than dragged toward it.
    /// </summary>
    public static Dictionary<string, double> InitialParameterValues(
        FlightProgram program,
        IReadOnlyDictionary<string, double>? remembered)
    {
        var values = new Dictionary<string, double>(StringComparer.Ordinal);
        for (int i = 0; i < program.Parameters.Count; i++)
        {
            var parameter = program.Parameters[i];
            // Unexposed parameters are left out of the result entirely.
            if (!parameter.Exposed)
            {
                continue;
            }

            double value = parameter.DefaultValue;
            // NaN and infinities are rejected. Example: with range 0–100 and default 50, a
            // remembered 120 yields 50, not 100.
            if (remembered is not null
                && remembered.TryGetValue(parameter.Name, out double kept)
                && double.IsFinite(kept)
                && kept >= parameter.Minimum
                && kept <= parameter.Maximum
                && (parameter.Type.Kind != ProgramValueKind.Boolean || kept == 0 || kept == 1))
            {
                value = kept;
            }

            values[parameter.Name] = value;
        }

        return values;
    }

    private bool RolesMatch(Vessel vessel)
    {
        // A vessel without a blueprint can arm only a program that has no roles.
        if (vessel.Blueprint is null)
        {
            return Program.Roles.Count == 0;
        }

        // Validate reports a mismatch by throwing ArgumentException, which here simply means "do
        // not arm".
        try
        {
            FlightProgramCraftValidator.Validate(vessel.Blueprint, Program);
            return true;
        }
        catch (ArgumentException)
        {
            return false;
        }
    }
}
