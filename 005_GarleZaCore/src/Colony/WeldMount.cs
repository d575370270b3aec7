namespace GarleZa.Core.Colony;

/// <summary>How a building is secured, which decides how many welds it takes and what levelling demands of it.</summary>
public enum WeldMount : byte
{
    /// <summary>To the craft, at build time through a port. Four welds.</summary>
    Craft = 0,

    /// <summary>To the ground inside the pad perimeter. Twelve welds.</summary>
    Ground = 1,

    /// <summary>Not moored yet, so it is ignored entirely.</summary>
    Loose = 2,
}
