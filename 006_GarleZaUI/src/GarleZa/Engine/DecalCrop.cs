using System;

namespace GarleZa.Engine;

/// <summary>The part of an imported picture kept as the decal: each edge as a fraction of the
/// picture, Left and Top from 0, Right and Bottom up to 1.</summary>
public readonly record struct DecalCrop(double Left, double Top, double Right, double Bottom)
{
    /// <summary>The narrowest span an edge pair keeps, as a fraction of the picture.</summary>
    private const double MinSpan = 0.01;

    /// <summary>The whole picture.</summary>
    public static DecalCrop None => new(0, 0, 1, 1);

    /// <summary>The largest square centred in a <paramref name="width"/> × <paramref name="height"/> picture.</summary>
    public static DecalCrop CentredSquare(int width, int height)
    {
        if (width <= 0 || height <= 0) return None;
        if (width >= height)
        {
            double span = (double)height / width, left = (1 - span) * 0.5;
            return new DecalCrop(left, 0, left + span, 1);
        }
        double tall = (double)width / height, top = (1 - tall) * 0.5;
        return new DecalCrop(0, top, 1, top + tall);
    }

    /// <summary>Every edge inside the picture, each far edge at least <see cref="MinSpan"/> past its near edge.</summary>
    public DecalCrop Normalized()
    {
        double left = Math.Clamp(Left, 0, 1 - MinSpan), top = Math.Clamp(Top, 0, 1 - MinSpan);
        return new DecalCrop(left, top, Math.Clamp(Right, left + MinSpan, 1), Math.Clamp(Bottom, top + MinSpan, 1));
    }

    /// <summary>The crop in the pixels of a <paramref name="width"/> × <paramref name="height"/> picture, at least one pixel each way.</summary>
    public (int X, int Y, int Width, int Height) ToPixels(int width, int height)
    {
        DecalCrop crop = Normalized();
        int x = Math.Clamp((int)Math.Floor(crop.Left * width), 0, Math.Max(width - 1, 0));
        int y = Math.Clamp((int)Math.Floor(crop.Top * height), 0, Math.Max(height - 1, 0));
        int right = Math.Clamp((int)Math.Ceiling(crop.Right * width), x + 1, Math.Max(width, x + 1));
        int bottom = Math.Clamp((int)Math.Ceiling(crop.Bottom * height), y + 1, Math.Max(height, y + 1));
        return (x, y, right - x, bottom - y);
    }
}
