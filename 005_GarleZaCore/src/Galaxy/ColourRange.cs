/*
 * Describes a box in HSV space with a minimum and maximum for each of hue, saturation and value.
 * It can produce colours from inside that box, either randomly or at given fractions, and test
 * whether a packed colour falls inside it, with tolerances that widen where the colour is dark or
 * grey.
 */
namespace GarleZa.Core.Galaxy;
readonly record struct ColourRange(double HueMin, double HueMax, double SaturationMin, double SaturationMax, double ValueMin, double ValueMax)
{
    /// <summary>
    /// Draws three separate random fractions, one for each axis, so the result can land anywhere in
    /// the box.
    /// </summary>
    public uint Sample(ProceduralStarSystemGenerator.StableRandom random, uint alpha = 255)=>
        GeneratedColour.Hsv(Lerp(HueMin,HueMax,random.NextDouble()),Lerp(SaturationMin,SaturationMax,random.NextDouble()),
            Lerp(ValueMin,ValueMax,random.NextDouble()),alpha);
    public uint At(double hue, double saturation, double value, uint alpha = 255)=>
        GeneratedColour.Hsv(Lerp(HueMin,HueMax,hue),Lerp(SaturationMin,SaturationMax,saturation),
            Lerp(ValueMin,ValueMax,value),alpha);
    /// <summary>
    /// The comparisons are strict, so two ranges that only share an edge on any axis do not count
    /// as overlapping.
    /// </summary>
    public bool Overlaps(ColourRange other)=> HueMin<other.HueMax && other.HueMin<HueMax && SaturationMin<other.SaturationMax
        && other.SaturationMin<SaturationMax && ValueMin<other.ValueMax && other.ValueMin<ValueMax;
    public bool Contains(uint argb)
    {
        var (hue,saturation,value)=GeneratedColour.ToHsv(argb);
        // The hue tolerance grows as saturation times value falls. For example, with a product of
        // 1 it is about 2.35, and with a product of 0.1 it is about 5.53. The floor of .001 keeps
        // the division finite for black or grey input.
        var near=Math.Max(saturation*value,.001);
        var hueEpsilon=2+90.0/255/near;
        var saturationEpsilon=.01+1.5/255/Math.Max(value,.001);
        const double valueEpsilon=.01;
        return hue>=HueMin-hueEpsilon && hue<=HueMax+hueEpsilon && saturation>=SaturationMin-saturationEpsilon
            && saturation<=SaturationMax+saturationEpsilon && value>=ValueMin-valueEpsilon && value<=ValueMax+valueEpsilon;
    }
    /// <summary>
    /// Clamping t means fractions outside 0 to 1 stick to the nearest bound instead of
    /// extrapolating.
    /// </summary>
    private static double Lerp(double a, double b, double t)=>a+(b-a)*Math.Clamp(t,0,1);
}
