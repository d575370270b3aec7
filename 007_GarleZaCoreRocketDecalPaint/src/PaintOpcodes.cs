/*
 * Declares the enumerations shared by the paint code, from operation kinds and blend modes to
 * brush, shape, stabilizer and symmetry choices; every member has an explicit value, and three of
 * the types use byte storage.
 */
#pragma warning disable IDE0059

namespace GarleZa.Core.Rocket.Decal.Paint;

public enum PaintOpKind : byte
{
    Stream = 0,
    Whole = 1,
    WholeFinal = 2,
    Outline = 3,
    FilledOutline = 4,
    Fill = 5,
    Resample = 6,
}

public enum PaintBlend
{
    Normal = 0,
    Erase = 1,
    Behind = 2,
    AlphaLock = 3,
}

public enum BrushShape { Round = 0, Square = 1, Nib = 2, Spray = 3 }

/// <summary>
/// No member has the value zero, so a default-initialized value matches none of the named kinds.
/// </summary>
public enum PaintPointSourceKind : byte { Interpolated = 1, PostCorrected = 2, Pen = 3, Ellipse = 4 }

public enum PaintStartKind : byte { Blank = 0, Picture = 1, Previous = 2 }

public enum RecognizedShape
{
    None = 0,
    Line = 1,
    Polyline = 2,
    Curve = 3,
    Triangle = 4,
    Rectangle = 5,
    Polygon = 6,
    Ellipse = 7,
    Star = 8,
    Heart = 9,
}

public enum StabilizerMode { Streamline = 0, Rope = 1 }

public enum SymmetryMode { Off = 0, Vertical = 1, Horizontal = 2, Quad = 3 }
