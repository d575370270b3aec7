namespace GarleZa.Core.Rocket.Blueprint;

/// <summary>
/// Contract names for carried stage actions: the stable strings authored values travel under.
/// </summary>
public static class StagedActionNames
{
    /// <summary>The stable name of a carried action, or <see langword="null"/> for any action that is
    /// not carried (<see cref="StagedAction.Toggle"/> among them).</summary>
    public static string? Name(StagedAction action) => action switch
    {
        StagedAction.WinchReelIn => "reelIn",
        StagedAction.WinchPayOut => "payOut",
        StagedAction.WinchHold => "hold",
        StagedAction.CrossfeedOpen => "crossfeedOpen",
        StagedAction.CrossfeedClose => "crossfeedClose",
        _ => null,
    };

    /// <summary>Parses a carried action. An unknown or <see langword="null"/> name is a MISS, not
    /// <see cref="StagedAction.Toggle"/>: it returns <see langword="false"/> and leaves
    /// <paramref name="action"/> at a value that names no action.</summary>
    public static bool TryParse(string? name, out StagedAction action)
    {
        // -1 is a value that Name maps to null. The result below therefore comes from Name's
        // table: a string added here but not to Name still parses as a miss.
        action = name switch
        {
            "reelIn" => StagedAction.WinchReelIn,
            "payOut" => StagedAction.WinchPayOut,
            "hold" => StagedAction.WinchHold,
            "crossfeedOpen" => StagedAction.CrossfeedOpen,
            "crossfeedClose" => StagedAction.CrossfeedClose,
            _ => (StagedAction)(-1),
        };
        return Name(action) is not null;
    }
}
