/*
 * Defines the value types and interpreter state that FlightProgramRunner uses to run program
 * fibers: an execution context, ask requests, an expression host, the per-fiber state, queued
 * messages, pending action writes and trace entries. ExpressionHost lets an expression evaluator
 * read the runner's parameters, variables and sensors together with one fiber's call arguments,
 * message data and guidance outcome. Fiber holds a program counter, a repeat stack and a call
 * stack whose frames index into shared argument and repeat-base arrays. Start resets a fiber for a
 * fresh run, and CopyFrom duplicates one into another.
 */
using System;
using GarleZa.Core.Sim;

namespace GarleZa.Core.Scripting;

public sealed partial class FlightProgramRunner : IPilotFlightAutomation, IFlightAutomation
{
    private readonly record struct Execution(
        Simulator Simulator,
        FlightGuidanceContext Pilot,
        bool AllowVoyage,
        double Elapsed = 0d);
    public readonly record struct AskRequest(
        string Prompt,
        string Label,
        ProgramType Type,
        double Minimum,
        double Maximum,
        double Current,
        bool IsVariable,
        bool PauseGame,
        string BlockId,
        double AskedAt);

    private readonly struct ExpressionHost : IProgramExpressionHost
    {
        private readonly FlightProgramRunner _runner;
        private readonly Fiber _fiber;
        private readonly bool _programGuidanceOutcome;

        public ExpressionHost(FlightProgramRunner runner, Fiber fiber, bool programGuidanceOutcome)
        {
            _runner = runner; _fiber = fiber; _programGuidanceOutcome = programGuidanceOutcome;
        }
        public double Parameter(int index) => _runner._parameters[index];
        public double Variable(int index) => _runner._variables[index];
        /// <summary>
        /// Reads from the innermost call frame's argument block. At CallDepth 0 the Math.Max clamp
        /// uses frame 0's base. Example: with CallDepth 2, CallArgumentBase[1] = 4 and index 1,
        /// this reads CallArguments[5].
        /// </summary>
        public double OperationArgument(int index) =>
            _fiber.CallArguments[_fiber.CallArgumentBase[Math.Max(0, _fiber.CallDepth - 1)] + index];
        /// <summary>
        /// Boolean sensors yield 1 or 0. GuidanceOutcomeIs uses the runner-wide last outcome when
        /// the host was built with programGuidanceOutcome set, or when the fiber has no outcome of
        /// its own (-1). Any kind without its own arm goes to the reader with the fiber's message
        /// data.
        /// </summary>
        public double Sensor(in ExpressionInstruction op) => op.Sensor switch
        {
            ProgramSensorKind.GuidanceOutcomeIs => (_programGuidanceOutcome || _fiber.LastGuidanceOutcome < 0
                ? _runner._lastGuidanceOutcome : _fiber.LastGuidanceOutcome) == op.Index ? 1d : 0d,
            ProgramSensorKind.PrimaryBodyIs => _runner._reader.PrimaryBodyIs(op.Selection) ? 1d : 0d,
            ProgramSensorKind.TargetPrimaryBodyIs => _runner._reader.TargetPrimaryBodyIs(op.Selection) ? 1d : 0d,
            ProgramSensorKind.SasModeIs => _runner._reader.SasModeIs(op.Index) ? 1d : 0d,
            _ => _runner._reader.Read(op.Sensor, _fiber.MessageData)
        };
        /// <summary>
        /// When op.Number is nonzero, op.Index is resolved through TryPartArgument first. If that
        /// fails, the method returns false and leaves value at 0.
        /// </summary>
        public bool TryPartSensor(in ExpressionInstruction op, out double value)
        {
            value = 0d;
            var sourceIndex = op.Index;
            if (op.Number != 0d && !_runner.TryPartArgument(_fiber, op.Index, op.SourceId, out sourceIndex))
                return false;
            value = _runner.PartSensorValue(op.Sensor, sourceIndex);
            return true;
        }

        public void Fault(in ExpressionInstruction op, string message) => _runner.ExpressionFault(op, message);
        public ref ulong RandomState() => ref _runner.RandomState();
        public bool TracesReads => _runner._traceValues != null;
        public void Trace(in ExpressionInstruction op, double value) => _runner.TraceExpressionRead(op, value);
    }

    /// <summary>
    /// Interpreter state for one concurrently running program thread. The runner, the expression
    /// host and CopyFrom all share the arrays through index bases, so the repeat and call counters
    /// must stay consistent with them.
    /// </summary>
    private sealed class Fiber
    {
        public bool Active;
        public int Pc;
        public readonly int[] RepeatPc;
        public readonly int[] RepeatRemaining;
        public int RepeatDepth;
        public int[] CallRepeatBase;
        public int[] ReturnPc;
        public int[] CallArgumentBase;
        public double[] CallArguments;
        public int CallDepth;
        public GuidanceTask Guidance;
        public double GuidanceStartedAt;
        /// <summary>
        /// Starts as NaN, and Start sets it back to NaN.
        /// </summary>
        public double WaitUntil = double.NaN;
        /// <summary>
        /// -1 means this fiber has recorded no guidance outcome, so the GuidanceOutcomeIs sensor
        /// falls back to the runner's outcome.
        /// </summary>
        public int LastGuidanceOutcome = -1;
        public double MessageData;
        public string MessageSender;

        public Fiber()
        {
            RepeatPc = new int[RepeatStackCapacity];
            // Every repeat slot starts at -1, and Start refills it the same way.
            Array.Fill(RepeatPc, -1);
            RepeatRemaining = new int[RepeatStackCapacity];
            // The call stack holds eight frames, and CallArguments gives all frames 128 argument
            // slots between them.
            ReturnPc = new int[8];
            CallArgumentBase = new int[8];
            CallRepeatBase = new int[8];
            CallArguments = new double[128];
        }

        public Fiber(Fiber source) : this() => CopyFrom(source);

        public void CopyFrom(Fiber source)
        {
            Active = source.Active; Pc = source.Pc; WaitUntil = source.WaitUntil;
            // Copies into this fiber's existing arrays, so the copied lengths are this fiber's.
            // The constructor gives both fibers the same sizes.
            Array.Copy(source.RepeatPc, RepeatPc, RepeatPc.Length);
            Array.Copy(source.RepeatRemaining, RepeatRemaining, RepeatRemaining.Length);
            RepeatDepth = source.RepeatDepth;
            Array.Copy(source.CallRepeatBase, CallRepeatBase, CallRepeatBase.Length);
            Array.Copy(source.ReturnPc, ReturnPc, ReturnPc.Length);
            Array.Copy(source.CallArgumentBase, CallArgumentBase, CallArgumentBase.Length);
            Array.Copy(source.CallArguments, CallArguments, CallArguments.Length);
            CallDepth = source.CallDepth;
            // Cloning keeps the two fibers from sharing one guidance task. A null task stays null.
            Guidance = source.Guidance?.Clone();
            // Each CloneState is a fresh stage that starts un-warped; the
            // hold must travel with the program's mid-burn perception state.
            if (source.Guidance != null) Guidance.CarryWarpHoldFrom(source.Guidance);
            GuidanceStartedAt = source.GuidanceStartedAt;
            LastGuidanceOutcome = source.LastGuidanceOutcome;
            MessageData = source.MessageData; MessageSender = source.MessageSender;
        }

        /// <summary>
        /// Repeat depth at which the current call frame began, or 0 outside any call.
        /// </summary>
        public int FrameRepeatBase => CallDepth == 0 ? 0 : CallRepeatBase[CallDepth - 1];

        /// <summary>
        /// Resets the counters, the repeat stack, the guidance state and the message state, then
        /// marks the fiber active at the given pc.
        /// </summary>
        public void Start(int pc)
        {
            Active = true; Pc = pc; WaitUntil = double.NaN; Array.Fill(RepeatPc, -1);
            Array.Clear(RepeatRemaining); RepeatDepth = 0;
            Array.Clear(CallRepeatBase);
            CallDepth = 0; Guidance = null; GuidanceStartedAt = 0d; LastGuidanceOutcome = -1; MessageData = 0;
            MessageSender = null;
        }
    }
    /// <summary>
    /// A message waiting for delivery, holding its name, its numeric payload and the sending
    /// vessel's id.
    /// </summary>
    private readonly record struct QueuedMessage(string Name, double Data, string SenderVesselId);
    /// <summary>One action write awaiting flight application, with its
    /// owning instance.</summary>
    private readonly record struct PendingEdge(ProgramAction Action, string InstanceId, double Value);
    public readonly partial record struct TraceEntry(
        double SimTime,
        string Text,
        string BlockId,
        int Count = 1);
}
