using System;

namespace GarleZa.Core.Colony;

//how legible a mark on the planet surface is at a given on-screen body size: invisible until the body's radius
//reaches HiddenBodyRadiusPx, opaque once it reaches FullBodyRadiusPx, and a smooth easing between. Divided by the
//user's Graphics Marks size first — the one knob that moves the whole fade, reveal included. Shared by the
//ORE MARKERS and the PROSPECTOR SWEEP bands, so the two read and fade as one overlay
public static class DepositMarkFade
{
    //on-screen radius (px) at which a mark is FULLY legible
    public const double FullBodyRadiusPx = 240d;

    //on-screen radius (px) below which a mark is fully hidden — so small a mark reads as noise, not signal
    public const double HiddenBodyRadiusPx = 120d;

    //a smoothstep factor spanning [HiddenBodyRadiusPx, FullBodyRadiusPx], in [0,1]; markScale is the Graphics
    //Marks size (1.0 = the default; non-positive or non-finite reads as 1.0). Returns 0 for a NaN radius
    public static double ForBodyRadius(double bodyRadiusPx, double markScale)
    {
        if (markScale <= 0d || !double.IsFinite(markScale)) markScale = 1d;
        // Math.Clamp passes NaN through, so NaN is caught here. Infinities clamp to 0 or 1.
        if (double.IsNaN(bodyRadiusPx)) return 0d;
        // HiddenBodyRadiusPx doubles as the ramp width, which holds while FullBodyRadiusPx is
        // twice it. E.g. 180 px at scale 1 gives t 0.5 and returns 0.5. At scale 1.5 the same body
        // reads 120 px and returns 0.
        var t = Math.Clamp((bodyRadiusPx / markScale - HiddenBodyRadiusPx) / HiddenBodyRadiusPx, 0d, 1d);
        return t * t * (3d - 2d * t);
    }
}
