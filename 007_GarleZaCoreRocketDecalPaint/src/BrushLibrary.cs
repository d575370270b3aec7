namespace GarleZa.Core.Rocket.Decal.Paint;

/// <summary>
/// The panel's view of its brushes: every built-in in its fixed place, with any stored edits applied,
/// followed by whatever custom brushes the player has saved. PaintPreferences stores only edited
/// built-ins and custom brushes.
/// </summary>
public static class BrushLibrary
{
    public static List<BrushPreset> Resolve(PaintPreferences prefs)
	{
        var result = new List<BrushPreset>(StockBrushes.All.Count + prefs.Brushes.Count);
        foreach (var stock in StockBrushes.All)
        {
            var modified = Find(prefs.Brushes, stock.Id);
            // A stored edit always keeps the stock name and stays built-in, whatever the stored
            // copy says.
            result.Add(modified is null ? stock : modified with { Name = stock.Name, BuiltIn = true });
		}
        foreach (var brush in prefs.Brushes)
            if (StockBrushes.TryById(brush.Id) is null) result.Add(brush with { BuiltIn = false });
        return result;
	}

    public static BrushPreset? Find(IReadOnlyList<BrushPreset> list, string id)
	{
        for (int i = 0; i < list.Count; i++) if (list[i].Id == id) return list[i];
        return null;
	}

    /// <summary>
    /// Records a brush's settings. A built-in set back to its stock settings drops its stored edits.
    /// </summary>
    public static void Store(PaintPreferences prefs, BrushPreset brush)
	{
        // Clamping first means a brush that differs only by out-of-range values still counts as
        // stock.
        brush = brush.Clamped();
        var stock = StockBrushes.TryById(brush.Id);
        var index = IndexOf(prefs.Brushes, brush.Id);
        if (stock is not null && stock.PaintsLike(brush))
		{
            // An edit set back to stock is removed rather than stored, so the built-in follows its
            // stock settings again.
            if (index >= 0) prefs.Brushes.RemoveAt(index);
            return;
		}
        if (index >= 0) prefs.Brushes[index] = brush;
        else if (prefs.Brushes.Count < PaintPreferences.MaxBrushes) prefs.Brushes.Add(brush);
	}

    public static bool IsModifiedStock(PaintPreferences prefs, string id)
        => StockBrushes.TryById(id) is not null && IndexOf(prefs.Brushes, id) >= 0;

    /// <summary>The reset context action: a built-in drops its stored edits and returns to its stock settings.</summary>
    public static void ResetStock(PaintPreferences prefs, string id)
	{
        var index = IndexOf(prefs.Brushes, id);
        if (index >= 0 && StockBrushes.TryById(id) is not null) prefs.Brushes.RemoveAt(index);
	}

    /// <summary>Saves a copy as a new custom brush. Null when the brush budget is spent.</summary>
    public static BrushPreset? SaveAsNew(PaintPreferences prefs, BrushPreset source, string name)
	{
        if (prefs.Brushes.Count >= PaintPreferences.MaxBrushes) return null;
        var cleanName = string.IsNullOrWhiteSpace(name) ? source.Name + " copy" : name.Trim();
        if (cleanName.Length > 40) cleanName = cleanName[..40];
        int n = 1;
        string id;
        // The lowest free number is taken, so ids of deleted custom brushes get reused, and ids
        // held by built-ins are skipped.
        do id = "custom_" + n++; while (IndexOf(prefs.Brushes, id) >= 0 || StockBrushes.TryById(id) is not null);
        var brush = (source with { Id = id, Name = cleanName, BuiltIn = false }).Clamped();
        prefs.Brushes.Add(brush);
        return brush;
	}

    public static bool DeleteCustom(PaintPreferences prefs, string id)
	{
        // A built-in can only be reset, never deleted.
        if (StockBrushes.TryById(id) is not null) return false;
        var index = IndexOf(prefs.Brushes, id);
        if (index < 0) return false;
        prefs.Brushes.RemoveAt(index);
        return true;
	}

    private static int IndexOf(List<BrushPreset> list, string id)
	{
        for (int i = 0; i < list.Count; i++) if (list[i].Id == id) return i;
        return -1;
	}
}
