namespace GarleZa.Core.Hud;

/// <summary>Names an EVA action whose enabled state drives an orange key cap. There is not a
/// member for BackToKsc, which has no binding and therefore no cap.</summary>
public enum EvaActionKey
{
    /// <summary>
    /// Values are implicit, so inserting or reordering members renumbers those after it.
    /// </summary>
    Build,
    Clip,
    Board,
    TakeRock,
    ThrowRock,
    PlantFlag,
    GrabRock,
}
