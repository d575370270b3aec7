using System.Collections.Generic;

namespace GarleZa.Core.Scripting;

/// <summary>A typed tree node. `If`, `Repeat`, and `While` own child blocks; leaves
/// may also carry inline `When` guards. The evaluator treats every tree uniformly.</summary>
public sealed class ProgramBlock
{
    /// <summary>
    /// A blank or whitespace id becomes "block", and any other id is trimmed, so "  a.1 " is stored
    /// as "a.1".
    /// </summary>
    public ProgramBlock(
        string id,
        ProgramBlockKind kind,
        ProgramAction? action = null,
        ProgramExpression? value = null,
        ProgramExpression? secondaryValue = null,
        ProgramExpression? condition = null,
        string? name = null,
        string? message = null,
        GuidanceTaskSpec? guidance = null,
        IReadOnlyList<ProgramBlock>? body = null,
        IReadOnlyList<ProgramBlock>? elseBody = null,
        IReadOnlyList<ProgramExpression>? arguments = null,
        bool takeOverGuidance = false,
        ProgramColor color = ProgramColor.Default,
        bool waitForCompletion = false,
        bool notice = false,
        bool noElse = false,
        bool askVariable = false,
        bool pauseGame = false)
    {
        Id = string.IsNullOrWhiteSpace(id) ? "block" : id.Trim();
        Kind = kind;
        Action = action;
        Value = value;
        SecondaryValue = secondaryValue;
        Condition = condition;
        Name = name;
        Message = message;
        Guidance = guidance;
        // Each list is copied into a fresh array, so later changes to the caller's list never
        // reach this block. A null list becomes empty, so evaluators can iterate without null
        // checks.
        Body = Copy(body);
        ElseBody = Copy(elseBody);
        Arguments = Copy(arguments);
        TakeOverGuidance = takeOverGuidance;
        Color = color;
        WaitForCompletion = waitForCompletion;
        Notice = notice;
        NoElse = noElse;
        AskVariable = askVariable;
        PauseGame = pauseGame;
    }

    /// <summary>Stable path id assigned by the editor/persistence, landmark for diagnostics.</summary>
    public string Id { get; }
    public ProgramBlockKind Kind { get; }
    public ProgramAction? Action { get; }
    public ProgramExpression? Value { get; }
    public ProgramExpression? SecondaryValue { get; }
    public ProgramExpression? Condition { get; }
    public string? Name { get; }
    public string? Message { get; }
    public GuidanceTaskSpec? Guidance { get; }
    public IReadOnlyList<ProgramBlock> Body { get; }
    public IReadOnlyList<ProgramBlock> ElseBody { get; }
    public IReadOnlyList<ProgramExpression> Arguments { get; }
    public bool TakeOverGuidance { get; }
    public ProgramColor Color { get; }
    public bool WaitForCompletion { get; }

    /// <summary>The Notice flag (DESIGN.md §10.1.3): an action shows its button for one
    /// frame of unsuppressed, unfocused work, animating the required touch. Any
    /// solved evaluation satisfies that pulse — note that, like every action
    /// lifecycle, a pulse elapses while the evaluator is not running (paused gameplay,
    /// explicit or Serial Digital modal). Leaf action blocks only.</summary>
    public bool Notice { get; }

    /// <summary>The ElseBlocked flag (DESIGN.md §10.1.5): an If block whose clause went
    /// unsolved with an inline Else in its chain shows its button once, until touched.
    /// If blocks only.</summary>
    public bool NoElse { get; }

    /// <summary>The ClickPrompt flag (DESIGN.md §10.8.1): a qualifying PlaySound block
    /// presents an OK prompt and waits for its touch instead of clicking immediately —
    /// a utility modal through the shared presenter. PlaySound blocks only.</summary>
    public bool AskVariable { get; }

    /// <summary>Surface-only (DESIGN.md §11.37): the runner calls the pause shell
    /// around this touch, choice or OK; the process's own simulation effect does
    /// not depend on the flag and the evaluator does not read it.</summary>
    public bool PauseGame { get; }

    /// <summary>
    /// Kinds whose Body holds child blocks. Besides If, Repeat and While, this includes Guidance,
    /// Disabled and Verbose.
    /// </summary>
    public static bool HoldsBlocks(ProgramBlockKind kind) => kind
        is ProgramBlockKind.If
        or ProgramBlockKind.Repeat
        or ProgramBlockKind.While
        or ProgramBlockKind.Guidance
        or ProgramBlockKind.Disabled
        or ProgramBlockKind.Verbose;

    private static IReadOnlyList<T> Copy<T>(IReadOnlyList<T>? source)
    {
        // Null and empty both yield an empty list, so no block ever exposes a null collection.
        if (source is null || source.Count == 0) return [];
        var copy = new T[source.Count];
        for (int i = 0; i < source.Count; i++) copy[i] = source[i];
        return copy;
    }
}
