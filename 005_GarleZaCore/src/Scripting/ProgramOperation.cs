using System.Collections.Generic;

namespace GarleZa.Core.Scripting;

/// <summary>A named action a part can call. A parameter is handed in by the caller.</summary>
public sealed class ProgramOperation
{
    public ProgramOperation(string name, IReadOnlyList<ProgramParameter> parameters, IReadOnlyList<ProgramBlock> blocks, IReadOnlyList<ProgramVariable>? locals = null, ProgramType? returnType = null)
    {
        // A blank name becomes "operation". Other names are trimmed.
        Name = string.IsNullOrWhiteSpace(name) ? "operation" : name.Trim();
        // The lists are copied, so later changes to the caller's lists do not reach the operation.
        Parameters = [.. parameters];
        Blocks = [.. blocks];
        Locals = locals is null ? [] : [.. locals];
        ReturnType = returnType;
    }

    public string Name { get; }
    public IReadOnlyList<ProgramParameter> Parameters { get; }
    public IReadOnlyList<ProgramBlock> Blocks { get; }
    public IReadOnlyList<ProgramVariable> Locals { get; }
    /// <summary>The value the operation gives back through a Return block, or null when it gives back nothing and is only run.</summary>
    public ProgramType? ReturnType { get; }

    /// <summary>Parameters first, then locals. This is the order a slot number in a compiled program refers to.</summary>
    public int SlotCount => Parameters.Count + Locals.Count;

    /// <summary>
    /// The slot must be in 0 to SlotCount-1. With 2 parameters and 3 locals, slot 3 is Locals[1].
    /// </summary>
    public string SlotName(int slot) => slot < Parameters.Count ? Parameters[slot].Name : Locals[slot - Parameters.Count].Name;

    public ProgramType SlotType(int slot) => slot < Parameters.Count ? Parameters[slot].Type : Locals[slot - Parameters.Count].Type;

    public bool IsLocalSlot(int slot) => slot >= Parameters.Count && slot < SlotCount;

    /// <summary>
    /// Exact ordinal match, parameters before locals. Returns -1 for null or an unknown name.
    /// </summary>
    public int SlotIndex(string? name)
    {
        if (name is null) return -1;
        for (var i = 0; i < SlotCount; i++)
            if (string.Equals(SlotName(i), name, StringComparison.Ordinal)) return i;
        return -1;
    }

    public int LocalIndex(string name)
    {
        var slot = SlotIndex(name);
        // Returns an index into Locals, or -1 when the name is a parameter or unknown.
        return IsLocalSlot(slot) ? slot - Parameters.Count : -1;
    }
}
