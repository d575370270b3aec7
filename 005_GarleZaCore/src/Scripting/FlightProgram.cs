/*
 * Builds a named flight script from event stacks, parameters, variables, operations and part-role
 * bindings, copying each list into a fresh capped array. The constructor assigns every list first,
 * then requires at least one event stack, then runs ValidateNames, and finally passes the finished
 * object to FlightProgramCompiler.Validate. Any failed check throws ArgumentException, so a
 * constructed instance has passed all of these checks. Name lookups are ordinal linear scans that
 * return -1 when nothing matches. The records at the end carry compiled flight instructions and
 * expression instructions.
 */
using System.Collections.Immutable;

namespace GarleZa.Core.Scripting;

public sealed class FlightProgram
{
    /// <summary>
    /// MaxParameters, MaxVariables, MaxRoles, MaxEventStacks and MaxOperations cap the
    /// constructor's lists through Capped, and MaxOperationParameters caps each operation's
    /// parameters plus locals.
    /// </summary>
    public const int MaxParameters = 256, MaxVariables = 256, MaxRoles = 256;
    public const int MaxEventStacks = 128;
    public const int MaxOperations = 64, MaxOperationParameters = 16;
    public const int MaxBlocks = 512, MaxExpressionNodes = 2048;
    public const int MaxExpressionDepth = 32, MaxBlockDepth = 16;
    public const int MaxCallDepth = 8;
    public const int MaxFibers = 128;
    public const int MaxButtonText = 24;
    public const int MaxDisplayName = 32;
    public const int MaxAskPrompt = 120;
    public const string AskAnswerName = "ask:answer";
    public const string AskCancelName = "ask:cancel";

    public FlightProgram(string name,
                         IReadOnlyList<ProgramEventStack> eventStacks,
                         IReadOnlyList<ProgramParameter>? parameters = null,
                         IReadOnlyList<ProgramVariable>? variables = null,
                         IReadOnlyList<ProgramOperation>? operations = null,
                         IReadOnlyList<RoleBinding>? roles = null,
                         bool cinematicLock = false)
    {
        // A null, empty or whitespace-only name falls back to the default, and any other name is
        // trimmed, so "  Ascent " becomes "Ascent" before PublicText checks its length and
        // characters.
        Name = string.IsNullOrWhiteSpace(name) ? "Flight Program" : name.Trim();
        // Null lists become empty arrays, and a list over its cap throws, so 129 event stacks fail
        // here while 128 pass.
        EventStacks = Capped(eventStacks, MaxEventStacks, Loc.T("event stacks"));
        Parameters = Capped(parameters, MaxParameters, Loc.T("parameters"));
        Variables = Capped(variables, MaxVariables, Loc.T("variables"));
        Operations = Capped(operations, MaxOperations, Loc.T("operations"));
        Roles = Capped(roles, MaxRoles, Loc.T("roles"));
        CinematicLock = cinematicLock;
        // Capped accepts an empty list, so this separate check is what rejects a program with no
        // event stacks.
        if (EventStacks.Count == 0) throw new ArgumentException(Loc.T("a flight program needs an event stack"));
        // The properties must be assigned before this call, because ValidateNames reads them
        // through RoleIndex, VariableIndex and ParameterIndex.
        ValidateNames();
        // The compiler check runs last, on a program whose names and references have already
        // passed.
        FlightProgramCompiler.Validate(this);
    }

    public string Name { get; }
    public IReadOnlyList<ProgramEventStack> EventStacks { get; }
    public IReadOnlyList<ProgramParameter> Parameters { get; }
    public IReadOnlyList<ProgramVariable> Variables { get; }
    public IReadOnlyList<ProgramOperation> Operations { get; }
    public IReadOnlyList<RoleBinding> Roles { get; }
    public bool CinematicLock { get; }

    /// <summary>
    /// A null or empty name returns -1 without scanning.
    /// </summary>
    public int ParameterIndex(string name) => IndexOf(Parameters, name, x => x.Name);
    public int VariableIndex(string name) => IndexOf(Variables, name, x => x.Name);
    public int OperationIndex(string name) => IndexOf(Operations, name, x => x.Name);
    public int RoleIndex(string name) => IndexOf(Roles, name, x => x.Name);

    /// <summary>
    /// Checks the format of each name and label first, then checks for duplicates within each list,
    /// then checks each operation's slot count, locals, return type and parameters.
    /// </summary>
    private void ValidateNames()
    {
        PublicText(Name, 80, Loc.T("program name"));
        for (int i = 0; i < Parameters.Count; i++)
        {
            Identifier(Parameters[i].Name, Loc.T("parameter name"));
            PublicText(Parameters[i].Label, 80, Loc.T("parameter label"));
        }
        for (int i = 0; i < Variables.Count; i++)
        {
            Identifier(Variables[i].Name, Loc.T("variable name"));
        }
        for (int i = 0; i < Operations.Count; i++)
        {
            Identifier(Operations[i].Name, Loc.T("operation name"));
        }
        for (int i = 0; i < Roles.Count; i++)
        {
            Identifier(Roles[i].Name, Loc.T("role name"));
            Identifier(Roles[i].CatalogId, Loc.T("role catalog id"));
            if (Roles[i].PartInstanceIds.Count == 0)
                throw new ArgumentException(Loc.F("role '{0}' needs at least one part", Roles[i].Name));
        }
        for (int i = 0; i < EventStacks.Count; i++)
        {
            Identifier(EventStacks[i].Id, Loc.T("event id"));
            PublicText(EventStacks[i].Label, 80, Loc.T("event label"));
            // The role is optional, but when one is set it must exactly match a declared role
            // name.
            if (EventStacks[i].Role is not null && RoleIndex(EventStacks[i].Role!) < 0)
                throw new ArgumentException(Loc.F("event '{0}' needs a valid part role", EventStacks[i].Label));
        }
        EnsureUnique(Parameters, x => x.Name, Loc.T("parameter"));
        EnsureUnique(Variables, x => x.Name, Loc.T("variable"));
        EnsureUnique(Operations, x => x.Name, Loc.T("operation"));
        EnsureUnique(Roles, x => x.Name, Loc.T("role"));
        EnsureUnique(EventStacks, x => x.Id, Loc.T("event id"));
        for (int operationIndex = 0; operationIndex < Operations.Count; operationIndex++)
        {
            // SlotCount is compared with MaxOperationParameters, so an operation whose SlotCount
            // is 17 is rejected.
            if (Operations[operationIndex].SlotCount > MaxOperationParameters)
                throw new ArgumentException(Loc.F("operation '{0}' exceeds {1} parameters and local variables",
                                                  Operations[operationIndex].Name, MaxOperationParameters));
            EnsureUnique(Operations[operationIndex].Parameters, x => x.Name, Loc.T("operation parameter"));
            for (int localIndex = 0; localIndex < Operations[operationIndex].Locals.Count; localIndex++)
            {
                ProgramVariable local = Operations[operationIndex].Locals[localIndex];
                Identifier(local.Name, Loc.T("local variable name"));
                ProgramType localType = local.Type;
                if (localType.Kind == ProgramValueKind.Part)
                    throw new ArgumentException(Loc.F("local variable '{0}' cannot hold a part", local.Name));
                // The check fails whenever SlotIndex resolves the local to any slot other than
                // Parameters.Count + localIndex. For example, with 2 parameters the first local
                // must resolve to slot 2. A local also may not reuse a program variable, program
                // parameter or role name.
                if (Operations[operationIndex].SlotIndex(local.Name) != Operations[operationIndex].Parameters.Count + localIndex ||
                    VariableIndex(local.Name) >= 0 || ParameterIndex(local.Name) >= 0 || RoleIndex(local.Name) >= 0)
                    throw new ArgumentException(Loc.F("local variable '{0}' needs a name no parameter, variable or part role uses", local.Name));
            }
            ProgramType? returnType = Operations[operationIndex].ReturnType;
            if (returnType is { Kind: ProgramValueKind.Part })
                throw new ArgumentException(Loc.F("operation '{0}' cannot return a part", Operations[operationIndex].Name));
            for (int parameterIndex = 0; parameterIndex < Operations[operationIndex].Parameters.Count; parameterIndex++)
            {
                ProgramParameter parameter = Operations[operationIndex].Parameters[parameterIndex];
                Identifier(parameter.Name, Loc.T("operation parameter name"));
                ProgramType parameterType = parameter.Type;
                // Only part-typed parameters are checked against role names; parameters of other
                // kinds may share a role's name.
                if (parameterType.Kind == ProgramValueKind.Part && RoleIndex(parameter.Name) >= 0)
                    throw new ArgumentException(Loc.F("part parameter '{0}' has the same name as a part role", parameter.Name));
            }
        }
    }
    private static void Bounded(string value, int maximum, string label)
    {
        if (string.IsNullOrWhiteSpace(value) || value.Length > maximum)
            throw new ArgumentException(Loc.F("{0} must be 1–{1} characters", label, maximum));
    }
    /// <summary>
    /// Returns false rather than throwing for null, blank or over-length text, and for any control
    /// character or any of the listed format characters.
    /// </summary>
    public static bool IsSafeDisplayText(string? value, int maximum)
    {
        if (string.IsNullOrWhiteSpace(value) || value.Length > maximum) return false;
        for (int i = 0; i < value.Length; i++)
        {
            char character = value[i];
            if (char.IsControl(character) || character is
                    '\u200b' or '\u200c' or '\u200d' or '\u200e' or '\u200f' or
                    '\u202a' or '\u202b' or '\u202c' or '\u202d' or '\u202e' or
                    '\u2060' or '\u2061' or '\u2062' or '\u2063' or '\u2064' or '\u2065' or
                    '\u2066' or '\u2067' or '\u2068' or '\u2069' or '\u206a' or '\u206b' or '\u206c' or '\u206d' or '\u206e' or '\u206f')
                return false;
        }
        return true;
    }

    private static void PublicText(string value, int maximum, string label)
    {
        if (!IsSafeDisplayText(value, maximum))
            throw new ArgumentException(Loc.F("{0} must be 1–{1} visible characters", label, maximum));
    }
    /// <summary>
    /// Accepts 1 to 80 characters with no leading or trailing whitespace, drawn only from ASCII
    /// letters, digits, space, '.', '-', '_' and ':'. For example, "ask:answer" passes, while " x"
    /// fails the trim check and "é" fails the ASCII test.
    /// </summary>
    public static bool IsIdentifier(string value)
    {
        if (string.IsNullOrEmpty(value) || value.Length > 80 || value.Trim() != value) return false;
        for (int i = 0; i < value.Length; i++)
        {
            char c = value[i];
            if (!(char.IsAsciiLetterOrDigit(c) || c is ' ' or '.' or '-' or '_' or ':'))
                return false;
        }
        return true;
    }
    private static void Identifier(string value,string label){if(!IsIdentifier(value))throw new ArgumentException(Loc.F("{0} must use letters, numbers, spaces, '.', ':', '_' or '-'",label));}
    /// <summary>
    /// Copying into a new array means that later changes to the caller's list do not change the
    /// program's lists.
    /// </summary>
    private static IReadOnlyList<T> Capped<T>(IReadOnlyList<T>? source, int cap, string label)
    {
        source ??= Array.Empty<T>();
        if (source.Count > cap) throw new ArgumentException(Loc.F("{0} exceeds cap of {1}", label, cap));
        var values = new T[source.Count];
        for (int i = 0; i < source.Count; i++) values[i] = source[i];
        return values;
    }
    /// <summary>
    /// The comparison is ordinal and case-sensitive, and the first match wins.
    /// </summary>
    private static int IndexOf<T>(IReadOnlyList<T> values, string name, Func<T, string> selector)
    {
        if (string.IsNullOrEmpty(name)) return -1;
        for (int i = 0; i < values.Count; i++) if (string.Equals(selector(values[i]), name, StringComparison.Ordinal)) return i;
        return -1;
    }
    /// <summary>
    /// Compares every pair, so at the 256-item cap this makes 32,640 comparisons. It throws on the
    /// first duplicate found, naming that value.
    /// </summary>
    private static void EnsureUnique<T>(IReadOnlyList<T> values, Func<T, string> selector, string label)
    {
        for (int pivot = 0; pivot < values.Count; pivot++)
        {
            string current = selector(values[pivot]);
            for (int i = pivot + 1; i < values.Count; i++) if (string.Equals(current, selector(values[i]), StringComparison.Ordinal)) throw new ArgumentException(Loc.F("duplicate {0} '{1}'", label, current));
        }
    }
}
/// <summary>
/// Every field after Opcode has a default of 0, null or ProgramColor.Default, so a construction can
/// name only the operands it sets.
/// </summary>
public readonly record struct FlightInstruction(FlightOpcode Opcode, int A=0,int B=0,ProgramAction? Action=null,GuidanceTaskSpec? Guidance=null,CompiledProgramExpression? Expression=null,IReadOnlyList<CompiledProgramExpression>? Arguments=null,string? Text=null,string? SourceId=null,ProgramColor Color=ProgramColor.Default,IReadOnlyList<string>? TextParts=null,int C=0,IReadOnlyList<FlightTraceScope>? TraceScopes=null);
public readonly record struct FlightTraceScope(string Id,CompiledProgramExpression Condition);
public readonly record struct ExpressionInstruction(ExpressionOpcode Opcode,double Number=0,int Index=0,ProgramSensorKind Sensor=ProgramSensorKind.MissionElapsed,string? SourceId=null,string? Selection=null);
/// <summary>
/// The constructor is internal, so only code in the same assembly can create one. It stores its
/// arguments exactly as given. Instructions exposes the array as a read-only list, while
/// InstructionArray gives internal code the array itself.
/// </summary>
public sealed class CompiledProgramExpression
{
    internal CompiledProgramExpression(string sourceId, ProgramType type,
                                       ExpressionInstruction[] instructions, int stackSize)
    { SourceId = sourceId; Type = type; InstructionArray = instructions; StackSize = stackSize; }
    public string SourceId { get; }
    public ProgramType Type { get; }
    public IReadOnlyList<ExpressionInstruction> Instructions => InstructionArray;
    internal ExpressionInstruction[] InstructionArray { get; }
    public int StackSize { get; }
}
