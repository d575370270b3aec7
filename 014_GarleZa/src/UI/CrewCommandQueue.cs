using System.Collections.Generic;
using Godot;
using GarleZa.Core.Sim;

namespace GarleZa.UI;

/// <summary>
/// Hands crew-management edits to the simulator, which owns the crew record.
///
/// <see cref="ControlInput"/> has ONE one-shot field per command, and a field
/// is only free to fill while it is NULL. Two renames queued in the same frame
/// must not overwrite each other, so they are queued here and fed out one at a
/// time as the field frees up.
/// </summary>
public sealed partial class CrewCommandQueue : Node
{
    const string NodeName = "CrewCommandQueue";

    readonly Queue<(string Id, string Name)> _renames = new();
    readonly Queue<(string Id, bool On)> _sidearms = new();
    Simulator _sim;

    /// <summary>
    /// Keeps one queue per host by node name, so edits still queued go to the newly given
    /// simulator.
    /// </summary>
    public static CrewCommandQueue For(Node host, Simulator sim)
    {
        var existing = host.GetNodeOrNull<CrewCommandQueue>(NodeName);
        if (existing != null)
        {
            existing._sim = sim;
            return existing;
        }
        var node = new CrewCommandQueue { Name = NodeName, _sim = sim };
        host.AddChild(node);
        return node;
    }

    /// <summary>
    /// Processing runs only while something is queued.
    /// </summary>
    public override void _Ready() => SetProcess(false);

    /// <summary>Rename crew member <paramref name="memberId"/>. This just
    /// carries what was typed.</summary>
    public void Rename(string memberId, string name)
    {
        _renames.Enqueue((memberId, name));
        SetProcess(true);
    }

    public void SetSidearmDamage(string memberId, bool on)
    {
        _sidearms.Enqueue((memberId, on));
        SetProcess(true);
    }

    public override void _Process(double delta)
    {
        var input = _sim?.Input;
        // Without a simulator, queued edits are kept and processing continues until one appears.
        if (input == null)
            return;
        // At most one rename and one sidearm change per frame. A slot counts as free only after
        // its id has gone back to null.
        if (_renames.Count > 0 && input.RenameCrewMemberId == null)
        {
            var (id, name) = _renames.Dequeue();
            input.RenameCrewMemberId = id;
            input.RenameCrewName = name;
        }
        if (_sidearms.Count > 0 && input.CrewSidearmDamageMemberId == null)
        {
            var (id, on) = _sidearms.Dequeue();
            input.CrewSidearmDamageMemberId = id;
            input.CrewSidearmDamage = on;
        }
        // Turn processing off only once both queues are empty.
        if (_renames.Count == 0 && _sidearms.Count == 0)
            SetProcess(false);
    }
}
