using System.Numerics;
using GarleZa.Core.Bodies;
using GarleZa.Core.Maths;
using GarleZa.Core.Sim;

namespace GarleZa.Net;

public sealed partial class RemoteMotion
{
    /// <summary>The last line written while <see cref="Tracing"/> was set.</summary>
    public string? LastTrace { get; private set; }

    /// <summary>The conic the wire is currently sending for this vessel.</summary>
    public RailsState? Rails { get; private set; }

    /// <summary>True while the owner reports the vessel asleep.</summary>
    public bool Resting { get; private set; }

    /// <summary>Owner simulated time of the newest arrival, NaN when there is none.</summary>
    public double NewestTime => _count > 0 ? Newest.Time : double.NaN;

    /// <summary>The playback lag right now, in seconds.</summary>
    public double PlaybackDelay => _delay;

    /// <summary>
    /// The anchor named by the newest record, null before any arrival.
    /// </summary>
    public string? AnchorId => _count > 0 ? Newest.AnchorId : null;

    /// <summary>
    /// The vessel's offset from its anchor, as the owner computed it. Zero until the first arrival.
    /// </summary>
    public Vec2D AnchorRel => _count > 0 ? Newest.AnchorRel : Vec2D.Zero;
    /// <summary>
    /// The owner's anchor-relative velocity from the newest record. It is zero until the first
    /// arrival.
    /// </summary>
    public Vec2D AnchorRelVel => _count > 0 ? Newest.AnchorRelVel : Vec2D.Zero;

    /// <summary>
    /// Newest is read only when records exist.
    /// </summary>
    public string DebugState => _count == 0
        ? "count=0"
        : $"count={_count} newest={Newest.Time:0.000} delay={_delay:0.000} resting={Resting} rails={Rails is not null} pos={Newest.Position.Value} anchor={Newest.AnchorId} path={_lastPath} offset={_offset.Length:0.00} correction={_lastCorrection:0.00} split={_splitTime:0.000}{(_fromPrediction ? " predicted" : "")}";

    /// <summary>True when the last draw came from the playback history.</summary>
    public bool DrewByPlayback => _drawnByPlayback && Rails is null && !Resting;

    /// <summary>True while a rejoining vessel is still easing onto its history.</summary>
    public bool Rejoining => !double.IsNaN(_rejoinEaseLeft);

    /// <summary>
    /// Valid only while _count &gt; 0. Before the first record it refers to an empty slot.
    /// </summary>
    private ref Record Newest => ref _records[_head];

    /// <summary>
    /// back 0 is the newest record and back _count − 1 the oldest. back must stay below Capacity.
    /// </summary>
    private ref Record At(int back) => ref _records[(_head - back + Capacity) % Capacity];

    /// <summary>
    /// The path name of the last draw, set only while tracing.
    /// </summary>
    private string? _lastPath = "";
}
