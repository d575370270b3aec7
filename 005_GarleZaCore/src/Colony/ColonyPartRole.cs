namespace GarleZa.Core.Colony;

/// <summary>Which part gives a station the role it can serve. They are delivered by the tower that built them.</summary>
public enum ColonyPartRole : byte
{
    /// <summary>A supply deck: extra housing and more of everything the single start module keeps in reserve.</summary>
    Supply = 0,

    /// <summary>A launch pad: somewhere to build a ship and moor it until its owners lift off.</summary>
    Pad = 1,

    /// <summary>A colony deck: what a crossing needs back at home and what a colonist lives in.</summary>
    Colony = 2,
}
