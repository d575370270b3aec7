using System;
using System.Collections.Generic;
using GarleZa.Core.Rocket.Decal.Paint;

namespace GarleZa.UI;

/// <summary>
/// The editor paint tool's decisions, on top of the rules that live in Core: the metres slider and
/// its 0.2 m cells, stabiliser feel in cells, erase versus source-over blending, recent colours,
/// and brush storage.
/// </summary>
public sealed class PaintToolState
{
    /// <summary>The rope a drag is corrected through, in screen pixels.</summary>
    public const double StabilizerRopePixels = 60.0;

    /// <summary>
    /// Post-stroke tolerance in screen pixels. PostCorrectToleranceCells scales it by stabiliser
    /// strength and turns it into cells.
    /// </summary>
    public const double PostCorrectPixels = 3.0;

    public const double ShapeSnapHoldMs = 600.0;

    /// <summary>
    /// Floor for CursorRadiusPx, so the ring stays visible however small the brush or zoom.
    /// </summary>
    public const double MinCursorRadiusPx = 2.0;

    private readonly List<BrushPreset> _library = new();

    public PaintToolState(PaintPreferences prefs)
    {
        Prefs = prefs;
        RefreshLibrary();
        // Fallback order is the saved id, then "ink_pen", then the stock hard round. The last
        // needs no library entry, so Brush always ends up set.
        Brush = BrushLibrary.Find(_library, prefs.BrushId) ?? BrushLibrary.Find(_library, "ink_pen") ?? StockBrushes.HardRound;
        // Writes back the brush that was actually found, so an id the library no longer lists is
        // replaced in the preferences.
        Prefs.BrushId = Brush.Id;
    }

    /// <summary>The account's settings this tool edits.</summary>
    public PaintPreferences Prefs { get; }

    /// <summary>The editor's current tool.</summary>
    public PaintTool Tool { get; set; }

    /// <summary>The brush a down uses. Changes through SelectBrush and UpdateBrush.</summary>
    public BrushPreset Brush { get; private set; }

    /// <summary>What source-over and erasure mean for a stroke over a baked image.</summary>
    public PaintBlend Blend { get; set; }

    /// <summary>Whether a closed line or a rectangle or ellipse drag also fills its inside.</summary>
    public bool FillShapes { get; set; }

    /// <summary>Whether shape drags snap to clean angles.</summary>
    public bool ConstrainShapes { get; set; }

    /// <summary>
    /// Set by every change this class makes to Prefs. Only MarkSaved clears it.
    /// </summary>
    public bool Dirty { get; private set; }

    /// <summary>The brushes the palette lists.</summary>
    public IReadOnlyList<BrushPreset> Library => _library;

    public uint Color
    {
        get => Prefs.ColorArgb;
        set
        {
            // Setting the colour it already has leaves Dirty untouched.
            if (Prefs.ColorArgb == value) return;
            Prefs.ColorArgb = value;
            Dirty = true;
        }
    }

    public uint SecondaryColor
    {
        get => Prefs.SecondaryColorArgb;
        set
        {
            if (Prefs.SecondaryColorArgb == value) return;
            Prefs.SecondaryColorArgb = value;
            Dirty = true;
        }
    }

    /// <summary>The blend a dab actually composites with right now: the eraser always erases.</summary>
    public PaintBlend EffectiveBlend => Tool == PaintTool.Eraser ? PaintBlend.Erase : Blend;

    /// <summary>
    /// The tools that lay down brush dabs. Fill and Eyedropper are the ones left out.
    /// </summary>
    public bool ToolUsesBrush => Tool is PaintTool.Brush or PaintTool.Eraser or PaintTool.Line or PaintTool.Rectangle or PaintTool.Ellipse or PaintTool.Curve;

    public void SwapColors()
    {
        (Prefs.ColorArgb, Prefs.SecondaryColorArgb) = (Prefs.SecondaryColorArgb, Prefs.ColorArgb);
        Dirty = true;
    }

    public void CommitColorToRecents()
    {
        Prefs.PushRecentColor(Prefs.ColorArgb);
        Dirty = true;
    }

    public void MarkSaved() => Dirty = false;

    public void RefreshLibrary()
    {
        _library.Clear();
        _library.AddRange(BrushLibrary.Resolve(Prefs));
    }

    public bool SelectBrush(string id)
    {
        BrushPreset? chosen = BrushLibrary.Find(_library, id);
        if (chosen is null) return false;
        Brush = chosen;
        Prefs.BrushId = id;
        Dirty = true;
        return true;
    }

    /// <summary>The palette's field editors call this with the brush as they would now stand.</summary>
    public void UpdateBrush(BrushPreset edited)
    {
        // Id and BuiltIn always come from the current brush, so a field edit can neither rename
        // nor reclassify it. Clamped then applies the range rules.
        BrushPreset clamped = (edited with { Id = Brush.Id, BuiltIn = Brush.BuiltIn }).Clamped();
        // Compared by value after clamping, so an edit that clamps back to the current brush
        // stores nothing and leaves Dirty unset.
        if (clamped == Brush) return;

        Brush = clamped;
        BrushLibrary.Store(Prefs, clamped);
        RefreshLibrary();
        // Takes the instance from the rebuilt library. Falls back to the clamped copy if the store
        // did not list it.
        Brush = BrushLibrary.Find(_library, clamped.Id) ?? clamped;
        Dirty = true;
    }

    public void SetBrushSize(double sizeCells) => UpdateBrush(Brush with { SizeCells = sizeCells });

    public void SetBrushOpacity(double opacity) => UpdateBrush(Brush with { Opacity = opacity });

    public bool CurrentBrushIsModifiedStock => BrushLibrary.IsModifiedStock(Prefs, Brush.Id);

    public void ResetCurrentBrush()
    {
        BrushLibrary.ResetStock(Prefs, Brush.Id);
        RefreshLibrary();
        Brush = BrushLibrary.Find(_library, Brush.Id) ?? Brush;
        Dirty = true;
    }

    /// <summary>Saves the current brush, as edited, under a new name and selects it.</summary>
    public BrushPreset? SaveCurrentAsNew(string name)
    {
        BrushPreset? saved = BrushLibrary.SaveAsNew(Prefs, Brush, name);
        if (saved is null) return null;

        RefreshLibrary();
        Brush = saved;
        Prefs.BrushId = saved.Id;
        Dirty = true;
        return saved;
    }

    public bool DeleteBrush(string id)
    {
        if (!BrushLibrary.DeleteCustom(Prefs, id)) return false;

        RefreshLibrary();
        if (Brush.Id == id)
        {
            // Deleting the brush in use falls back the same way the constructor does.
            Brush = BrushLibrary.Find(_library, "ink_pen") ?? StockBrushes.HardRound;
            Prefs.BrushId = Brush.Id;
        }
        Dirty = true;
        return true;
    }

    /// <summary>Scales the brush by a fixed factor per step, clamped at each end of the cell range.</summary>
    public void NudgeBrushSize(int steps)
    {
        const double step = 1.15;
        double factor = Math.Pow(step, steps);
        // Example: 1 cell nudged by +2 steps gives 1.15² = 1.3225 cells. The clamp matches the
        // slider's 0.005..10 cell range.
        SetBrushSize(Math.Clamp(Brush.SizeCells * factor, 0.005, 10.0));
    }

    /// <summary>Brush size mapped to a 0..1 slider, geometric in cells.</summary>
    public static double SizeFromSlider(double t)
    {
        t = Math.Clamp(t, 0.0, 1.0);
        // Interpolates in log space. t = 0 gives 0.005 cells, t = 1 gives 10 cells, and t = 0.5
        // gives √(0.005·10) ≈ 0.224 cells.
        double min = Math.Log(0.005);
        double max = Math.Log(10.0);
        return Math.Exp(min + (max - min) * t);
    }

    /// <summary>
    /// One cell is 0.2 m, so the slider spans 1 mm to 2 m.
    /// </summary>
    public static double SizeMetresFromSlider(double value)
        => SizeFromSlider(value) * 0.2;

    public static double SliderFromMetres(double metres)
        => SliderFromSize(metres / 0.2);

    /// <summary>
    /// Example: 0.005 cells reads "0.001 m".
    /// </summary>
    public static string SizeInputLabel(double sizeCells) => $"{sizeCells * 0.2:0.####} m";

    /// <summary>Inverse of SizeFromSlider, for placing a loaded brush's handle on the slider.</summary>
    public static double SliderFromSize(double sizeCells)
    {
        double min = Math.Log(0.005);
        double max = Math.Log(10.0);
        // The clamp keeps the log finite and the result in 0..1. A size outside the range pins the
        // handle to an end.
        return (Math.Log(Math.Clamp(sizeCells, 0.005, 10.0)) - min) / (max - min);
    }

    /// <summary>The stabiliser's rope in cells, from today's screen magnification. Zero off.</summary>
    public double RopeRadiusCells(double pixelsPerCell)
        => Prefs.StabilizerStrength * StabilizerRopePixels / Math.Max(pixelsPerCell, 1e-6);

    /// <summary>
    /// Example: strength 0.5 at 10 px per cell gives 0.5·3/10 = 0.15 cells. The 1e-6 floor avoids
    /// dividing by a zero zoom.
    /// </summary>
    public double PostCorrectToleranceCells(double pixelsPerCell)
        => Prefs.StabilizerStrength * PostCorrectPixels / Math.Max(pixelsPerCell, 1e-6);

    /// <summary>A fresh stabiliser set up exactly as preferences ask.</summary>
    public StrokeStabilizer MakeStabilizer(double pixelsPerCell) => new()
    {
        Mode = Prefs.StabilizerMode,
        Strength = Prefs.StabilizerStrength,
        RopeRadiusCells = RopeRadiusCells(pixelsPerCell),
        FinishLine = Prefs.FinishLine,
        SmoothPressure = true,
    };

    /// <summary>The cursor ring's radius in screen pixels, floored so tiny brushes still show.</summary>
    public double CursorRadiusPx(double pixelsPerCell)
        => Math.Max(MinCursorRadiusPx, Brush.SizeCells * 0.5 * pixelsPerCell);

    public void CycleSymmetry()
    {
        // Cycles Off, Horizontal, Vertical, Quad. Any other value goes back to Off.
        Prefs.Symmetry = Prefs.Symmetry switch
        {
            SymmetryMode.Off => SymmetryMode.Horizontal,
            SymmetryMode.Horizontal => SymmetryMode.Vertical,
            SymmetryMode.Vertical => SymmetryMode.Quad,
            _ => SymmetryMode.Off,
        };
        Dirty = true;
    }

    public void SetStabilizer(double strength)
    {
        strength = Math.Clamp(strength, 0.0, 1.0);
        // A change under 1e-9 counts as none and does not mark the state dirty.
        if (Math.Abs(Prefs.StabilizerStrength - strength) < 1e-9) return;
        Prefs.StabilizerStrength = strength;
        Dirty = true;
    }

    /// <summary>
    /// Marks the state dirty for changes made to Prefs from outside this class.
    /// </summary>
    public void Touch() => Dirty = true;

    public static string SizeLabel(double sizeCells)
    {
        double metres = sizeCells * 0.2;
        // Under 10 cm it shows tenths of a cm, under 1 m whole cm, otherwise metres. Examples:
        // 0.25 cells reads "5.0 cm", 2 cells reads "40 cm", 10 cells reads "2.00 m".
        return metres < 0.1 ? $"{metres * 100:0.0} cm" : metres < 1 ? $"{metres * 100:0} cm" : $"{metres:0.00} m";
    }
}
