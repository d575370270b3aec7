namespace GarleZa.Core.Bodies;

/// <summary>The shape produced by a localized terrain feature.</summary>
public enum TerrainFeatureShape
{
    /// <summary>A terrain depression.</summary>
    Crater = 0,

    /// <summary>A conical terrain mound.</summary>
    Volcano = 1,

    /// <summary>A broad mountain.</summary>
    Mountain = 2,

    /// <summary>A low full-bowl hill.</summary>
    Hill = 3,

    /// <summary>An exactly flat-topped raised platform with smoothed shoulders.</summary>
    Mesa = 4,

    /// <summary>A broad tent-shaped concave basin.</summary>
    Basin = 5,
}
