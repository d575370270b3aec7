/*
 * Buffers signal and parameter inputs for flight automation runners in two separate first-in,
 * first-out queues. Each Pump call copies at most one of each into a ControlInput. Before handing
 * anything over, Pump discards entries queued for a vessel or runner other than the selected one.
 * A null input or no selection empties both queues.
 */
using System.Collections.Generic;
using GarleZa.Core.Sim;

namespace GarleZa.Core.Scripting;

public sealed class ProgramInputQueue
{
    private readonly Queue<Entry> _signals = new();
    private readonly Queue<Entry> _parameters = new();

    public int Count => _signals.Count + _parameters.Count;

    public void EnqueueSignal(string vesselId, IFlightAutomation runner, string name)
    {
        // A null vessel or runner drops the request silently. The name is not checked.
        if (vesselId is null || runner is null) return;
        // Signals carry no value of their own, so 0 is stored.
        _signals.Enqueue(new Entry(vesselId, runner, name, 0));
    }

    public void EnqueueParameter(string vesselId, IFlightAutomation runner, string name, double value)
    {
        if (vesselId is null || runner is null) return;
        _parameters.Enqueue(new Entry(vesselId, runner, name, value));
    }

    public void Clear()
    {
        _signals.Clear();
        _parameters.Clear();
    }

    public void Pump(ControlInput input, string? selectedVesselId, IFlightAutomation? selectedRunner)
    {
        if (input is null || selectedVesselId is null || selectedRunner is null)
        {
            Clear();
            return;
        }

        // Stale entries are dropped first, so the entry handed over below always matches the
        // current selection.
        DropStale(_signals, selectedVesselId, selectedRunner);
        DropStale(_parameters, selectedVesselId, selectedRunner);

        // A slot is filled only when it is empty. A signal still unread from an earlier pump holds
        // back the next one, which keeps its place in the queue.
        if (input.ProgramSignalName is null && _signals.Count > 0)
        {
            var entry = _signals.Dequeue();
            input.ProgramSignalName = entry.Name;
            input.ProgramSignalValue = entry.Value;
        }

        if (input.ProgramParameterName is null && _parameters.Count > 0)
        {
            var entry = _parameters.Dequeue();
            input.ProgramParameterName = entry.Name;
            input.ProgramParameterValue = entry.Value;
        }
    }

    private static void DropStale(Queue<Entry> queue, string vesselId, IFlightAutomation runner)
    {
        var count = queue.Count;
        // Each entry is rotated through the queue exactly once. The count is captured first so
        // re-enqueued entries are not visited again, and survivors keep their order. For example,
        // [A(v1), B(v2), C(v1)] filtered for v1 becomes [A, C].
        for (var i = 0; i < count; i++)
        {
            var entry = queue.Dequeue();
            if (entry.VesselId == vesselId && SameFlight(entry.Runner, runner)) queue.Enqueue(entry);
        }
    }

    /// <summary>
    /// The same runner instance matches. Two FlightProgramRunner instances also match when
    /// SameFlightAs says they belong to one flight.
    /// </summary>
    private static bool SameFlight(IFlightAutomation queued, IFlightAutomation current) =>
        ReferenceEquals(queued, current)
        || queued is FlightProgramRunner a && current is FlightProgramRunner b && a.SameFlightAs(b);

    private readonly record struct Entry(string VesselId, IFlightAutomation Runner, string Name, double Value);
}
