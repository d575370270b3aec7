namespace GarleZa.Core.Hud;


/// <summary>
/// Whether a legend's glyphs, centred on the key cap they sit on, clear the bar struck across its foot.
/// </summary>
public static class DeckLegendFit
{
    /// <summary>
    /// Whether content of this height, centred on a key of this height, keeps at least
    /// <paramref name="clearance"/> between its foot and a bar of height <paramref name="barCut"/>.
    /// </summary>
    public static bool CentresInWholeKey(double keyHeight, double contentHeight, double barCut, double clearance)
        => (keyHeight - contentHeight) * 0.5 - barCut >= clearance;
}
