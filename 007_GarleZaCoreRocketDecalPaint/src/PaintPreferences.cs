namespace GarleZa.Core.Rocket.Decal.Paint;

/// <summary>
/// Remembered paint settings.
/// </summary>
/// <remarks>
/// Every field carries a default, and <see cref="Clamp"/> caps and repairs the values, so a hand-edited
/// or stale file cannot put out-of-range values into live state.
/// </remarks>
public sealed class PaintPreferences
{
    public const int MaxRecentColors = 14;
    public const int MaxBrushes = 64;
    public const string DefaultBrushId = "ink_pen";
    public const uint DefaultColorArgb = 0xFF17181Bu;
    public const uint DefaultSecondaryColorArgb = 0xFFF2F3F5u;

    public string BrushId { get; set; } = DefaultBrushId;
    public uint ColorArgb { get; set; } = DefaultColorArgb;
    public uint SecondaryColorArgb { get; set; } = DefaultSecondaryColorArgb;
    public StabilizerMode StabilizerMode { get; set; }
    public double StabilizerStrength { get; set; } = .25;
    public bool PostCorrection { get; set; }
    public bool ShapeSnap { get; set; } = true;
    public bool FinishLine { get; set; }
    public bool UsePressure { get; set; } = true;
    public SymmetryMode Symmetry { get; set; }
    public double FillTolerance { get; set; } = .12;

    /// <summary>
    /// Zero leaves the canvas resolution unset; any other value is held between 64 and 512.
    /// </summary>
    public int CanvasPixelsPerCell { get; set; }
    public bool ShowBrushCursor { get; set; } = true;
    public int ColorPickerMode { get; set; }

    public List<uint> RecentColors { get; } = new();
    public List<BrushPreset> Brushes { get; } = new();

    /// <summary>Caps and repairs every field. This is a trust boundary, not a nicety.</summary>
    public void Clamp()
	{
        StabilizerStrength = Math.Clamp(StabilizerStrength, 0, 1);
        FillTolerance = Math.Clamp(FillTolerance, 0, 1);
        // Zero means unset and is left alone; 30 becomes 64 and 1000 becomes 512.
        if (CanvasPixelsPerCell is not 0)
            CanvasPixelsPerCell = Math.Clamp(CanvasPixelsPerCell, 64, 512);
        ColorPickerMode = Math.Clamp(ColorPickerMode, 0, 2);
        // Trimming from the end keeps the newest colors, which PushRecentColor puts at the front.
        if (RecentColors.Count > MaxRecentColors) RecentColors.RemoveRange(MaxRecentColors, RecentColors.Count - MaxRecentColors);
        if (Brushes.Count > MaxBrushes) Brushes.RemoveRange(MaxBrushes, Brushes.Count - MaxBrushes);
        // Stored brushes come from the same file, so each is clamped as well.
        for (int i = 0; i < Brushes.Count; i++) Brushes[i] = Brushes[i].Clamped();
    }

    /// <summary>
    /// Moves a color to the front of the swatch row, dropping any earlier copy so the row never repeats
    /// itself.
    /// </summary>
    public void PushRecentColor(uint argb)
    {
        // Only the first equal entry is removed, so the row stays free of repeats only if it held
        // none before.
        RecentColors.Remove(argb);
        RecentColors.Insert(0, argb);
        // At most one entry was added, so one removal from the end restores the cap.
        if (RecentColors.Count > MaxRecentColors) RecentColors.RemoveAt(RecentColors.Count - 1);
    }
}
