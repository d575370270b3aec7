namespace GarleZa.Core.Bodies;

/// <summary>How prominent a body is on the system map, from a star's headline worlds down to a fly-by's afterthought.</summary>
public enum MapImportance
{
    /// <summary>A headline body worthy of its own band on the map.</summary>
    Major = 0,

    /// <summary>A body named on the map but subordinate to the headline set.</summary>
    Notable = 1,

    /// <summary>The leftover dots, drawn at map zoom and folded into collapsed runs.</summary>
    Minor = 2,
}
