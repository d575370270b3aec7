using System.Collections.Generic;

namespace GarleZa.Core.Hud;

/// <summary>The floor a full sheet may rise to, from rows the host already sized.</summary>
public static class HudSheetRise
{
    /// <summary>The floor: the bottom of the last row the wanted top reaches (or the wanted top
    /// where it reaches none), never above the bottom of the <paramref name="kept"/>th row, since
    /// the card must keep that many rows, and never above <paramref name="screenTop"/>: a card
    /// taller than the screen takes the whole of it.</summary>
    public static double Top(double wanted, IReadOnlyList<float> rowBottoms, int kept, double screenTop)
    {
        var top = wanted;
        for (var i = 0; i < rowBottoms.Count; i++)
            if (rowBottoms[i] <= wanted + 0.5)
                top = rowBottoms[i];
        if (rowBottoms.Count > 0 && kept > 0)
        {
            // A kept count beyond the rows falls back to the last row. Bottoms 100, 140, 180, 220
            // with wanted 150 and kept 3: the reach gives 140, and the third row lifts it to 180.
            var widest = (double)rowBottoms[System.Math.Min(kept, rowBottoms.Count) - 1];
            if (widest > top)
                top = widest;
        }
        return System.Math.Max(screenTop, top);
    }
}
