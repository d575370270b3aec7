using System;
using System.Text.Json;
using GarleZa.Core.Orbit;
using GarleZa.Core.Rocket;
using GarleZa.Core.Scripting;
using GarleZa.Core.Sim;
using Vessel = GarleZa.Core.Sim.Vessel;

namespace GarleZa.Core.Hud;

/// <summary>
/// Read-only facts for HUD formulas.
///
/// The context owns its cached orbit/body references. WorldState identity preserves that cache only
/// while the whole WorldState instance survives; loads, restarts and debug restores therefore call
/// <see cref="Unbind"/>, which drops those references along with the attached vessel.
/// </summary>
public sealed class HudFormulaContext
{
    internal ProgramSensorReader Reader;

    /// <summary>Untouched for non-mission saves: mission_time falls back to the current sim clock.</summary>
    public double MissionStartSimTime { get; set; } = double.NaN;

    public bool IsBound => Reader.BoundVessel != null;

    /// <summary>
    /// Rebind to the focused vessel immediately before evaluating a HUD plan. Passing the exact needs
    /// computed from the whole plan makes a currently hidden widget still protect another visible one's
    /// apsis or burn-budget reference.
    /// </summary>
    public void Refresh(WorldState world, Vessel vessel, TimeWarp timeWarp, ProgramSensorNeeds needs)
    {
        Reader.Bind(world, vessel, world.Navigation, timeWarp);
        Reader.Piloted = true;
        // A fuel transfer counts as running when the vessel's own autopilot, or the world's active
        // script aimed at this vessel, is a flight program with an active transfer.
        Reader.FuelTransferRunning =
            vessel.Autopilot is FlightProgramRunner own && own.HasActiveFuelTransfer
            || world.ActiveScript is FlightProgramRunner s && s.HasActiveFuelTransfer
               && (s.VesselId ?? world.ActiveVesselId) == vessel.Id;
        // Without a recorded mission start, mission time is measured from the current sim clock.
        double missionStart = double.IsNaN(MissionStartSimTime) ? world.SimTime : MissionStartSimTime;
        // Only the sensor groups flagged in needs are filled. Values behind an unflagged group are
        // not refreshed.
        Reader.Fill(world, vessel, missionStart,
            needs.Apsides, needs.Fuel, needs.BurnBudget, needs.Heat, needs.Link);
    }

    /// <summary>
    /// After Unbind, Evaluate returns false with NaN until the next Refresh binds a vessel.
    /// </summary>
    public void Unbind() => Reader = default;

    /// <summary>Union of two sets of sensor needs.</summary>
    public static ProgramSensorNeeds Union(ProgramSensorNeeds a, ProgramSensorNeeds b) => new(
        a.Apsides || b.Apsides, a.Fuel || b.Fuel, a.BurnBudget || b.BurnBudget, a.Heat || b.Heat,
        a.Link || b.Link);
}

/// <summary>
/// One compiled numeric or Boolean formula. Formulas work in SI units; HUD output conversion must
/// stay inside display/.
/// </summary>
public sealed class HudFormula
{
    /// <summary>
    /// The length is checked before parsing. An over-long formula reports its error at this offset.
    /// </summary>
    public const int MaxTextLength = 400;

    /// <summary>HUD formulas have no variables or installed functions; never use null/empty search.</summary>
    private static readonly ProgramFormulaName[] NoNames = Array.Empty<ProgramFormulaName>();

    private readonly CompiledProgramExpression? _compiled;
    private readonly double[] _stack;
    private ulong _randomState;

    private HudFormula(string text, CompiledProgramExpression? compiled, ProgramSensorNeeds needs,
        string? error, int errorPosition)
    {
        Text = text; _compiled = compiled; Needs = needs; Error = error; ErrorPosition = errorPosition;
        // Keep at least one stack slot, so a failed compile still has a usable array.
        _stack = new double[Math.Max(1, compiled?.StackSize ?? 1)];
    }

    public string Text { get; }
    public bool IsValid => _compiled != null;
    public string? Error { get; }
    public int ErrorPosition { get; }
    public ProgramSensorNeeds Needs { get; }
    public ProgramType Type => _compiled?.Type ?? ProgramType.Number(ProgramUnit.Scalar);
    public ProgramUnit Unit => Type.Unit;
    public bool IsBoolean => Type.Kind == ProgramValueKind.Boolean;
    /// <summary>
    /// Instruction count, or 0 for a formula that did not compile.
    /// </summary>
    public int Cost => _compiled?.InstructionArray.Length ?? 0;
    /// <summary>Runtime fault detail from the last Evaluate.</summary>
    public string? LastFault { get; private set; }

    public static HudFormula Compile(string text, ProgramType? expected = null)
    {
        // Null text is treated as empty and gets the "type a formula" hint.
        var source = text ?? "";
        if (source.Length > MaxTextLength)
            return Failed(source, Loc.F<int>("Formulas can be at most {0} characters long.", MaxTextLength), MaxTextLength);
        if (string.IsNullOrWhiteSpace(source))
            return Failed(source, Loc.T("Type a formula, for example apoapsis_altitude - periapsis_altitude."), 0);

        // HUD formulas are one self-contained expression: no assignments, variables or blocks.
        int next = 0;
        // The counter is local, so each compile labels its expressions hud0, hud1 and so on from
        // zero.
        var parsed = ProgramFormula.Parse(source, expected, NoNames, () => "hud" + next++);
        if (parsed.Expression == null)
            return Failed(source, parsed.Error ?? Loc.T("This formula cannot be read."), parsed.ErrorPosition);
        try
        {
            // Only ArgumentException becomes a player message. Other exceptions propagate.
            var program = FlightProgramCompiler.CompileStandalone(parsed.Expression, expected, out var needs);
            // -1 means the error has no position in the text.
            return new HudFormula(source, program, needs, null, -1);
        }
        catch (ArgumentException e)
        {
            // "expression 'hud5' mixes units" is shown as "it mixes units".
            return Failed(source, Loc.F<string>("This formula cannot be shown here: {0}", PlayerMessage(e.Message)), -1);
        }
    }

    /// <summary>The compiler's internal label ("expression 'hud5'") is useless next to the text box.</summary>
    private static string PlayerMessage(string message) =>
        message.StartsWith("expression '", StringComparison.Ordinal)
        && message.IndexOf('\'', "expression '".Length) is > 0 and var close
            ? "it" + message.Substring(close + 1)
            : message;

    public bool Evaluate(HudFormulaContext context, out double value)
    {
        // LastFault is set by the host during evaluation, so it must be cleared first or an old
        // fault would void this result.
        LastFault = null;
        if (_compiled == null || context.Reader.BoundVessel == null)
        {
            value = double.NaN;
            return false;
        }
        var host = new Host(this, context);
        value = ProgramExpressionEvaluator.Evaluate(_compiled, _stack, ref host);
        // A fault raised mid-evaluation discards whatever value the evaluator returned.
        if (LastFault != null) { value = double.NaN; return false; }
        return true;
    }

    private static HudFormula Failed(string text, string error, int position) =>
        new(text, null, default, error, position);

    private readonly struct Host : IProgramExpressionHost
    {
        private readonly HudFormula _formula;
        private readonly HudFormulaContext _context;

        public Host(HudFormula formula, HudFormulaContext context)
        {
            _formula = formula; _context = context;
        }

        /// <summary>
        /// HUD formulas have no parameters, variables or operation arguments, so these read as 0.
        /// </summary>
        public double Parameter(int index) => 0;
        public double Variable(int index) => 0;
        public double OperationArgument(int index) => 0;
        /// <summary>
        /// Selection sensors yield 1 or 0. GuidanceOutcomeIs is always false here.
        /// </summary>
        public double Sensor(in ExpressionInstruction op) => op.Sensor switch
        {
            ProgramSensorKind.GuidanceOutcomeIs => 0,
            ProgramSensorKind.PrimaryBodyIs =>
                _context.Reader.PrimaryBodyIs(op.Selection) ? 1 : 0,
            ProgramSensorKind.TargetPrimaryBodyIs =>
                _context.Reader.TargetPrimaryBodyIs(op.Selection) ? 1 : 0,
            ProgramSensorKind.SasModeIs =>
                _context.Reader.SasModeIs(op.Index) ? 1 : 0,
            _ => _context.Reader.Read(op.Sensor, 0)
        };
        /// <summary>
        /// Part readouts always fault, which makes the whole evaluation return NaN.
        /// </summary>
        public bool TryPartSensor(in ExpressionInstruction op, out double value)
        {
            value = 0;
            _formula.LastFault = Loc.T("part readouts need a flight program");
            return false;
        }

        public void Fault(in ExpressionInstruction op, string message) => _formula.LastFault = message;
        public ref ulong RandomState()
        {
            // Zero marks an unseeded state. Seeding from the text gives the same formula the same
            // random sequence.
            if (_formula._randomState == 0)
                _formula._randomState = ProgramRandom.Seed("hud", 0, _formula.Text);
            return ref _formula._randomState;
        }
        public bool TracesReads => false;
        public void Trace(in ExpressionInstruction op, double value) { }

        double IProgramExpressionHost.Sensor(in ExpressionInstruction op) => Sensor(in op);
        bool IProgramExpressionHost.TryPartSensor(in ExpressionInstruction op, out double value) => TryPartSensor(in op, out value);
        void IProgramExpressionHost.Fault(in ExpressionInstruction op, string message) => Fault(in op, message);
        void IProgramExpressionHost.Trace(in ExpressionInstruction op, double value)=>Trace(in op, value);
    }
}
