namespace GarleZa.UI;

/// <summary>
/// One thruster in the creator's list. The fields hold the text as the
/// player typed it, starting from the engine's own defaults.
/// </summary>
internal sealed class PartNozzleRow
{
    /// <summary>
    /// These fields are strings, so the row keeps the text exactly as typed.
    /// </summary>
    public string X = "0";
    public string Y = "0";
    public string AngleDeg = "0";
    public string Thrust = "1000";
    public bool Enabled = true;
}
