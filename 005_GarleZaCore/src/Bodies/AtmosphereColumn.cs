/*
 * Builds an altitude lookup of temperature, pressure, density and radiation terms from a validated
 * profile, for one body's radius and surface gravity. The constructor precomputes pressure at
 * every layer. Tabulated profiles copy it from the rows. Hydrostatic profiles integrate it upward
 * from the reference pressure at the lowest layer, so each row depends on all rows beneath it.
 * Sample brackets the altitude by binary search, interpolates within that pair and extends an
 * exponential tail above the top.
 */
namespace GarleZa.Core.Bodies;
/// <summary>
/// Infrared terms default to zero and solar transmission to one, matching the layer defaults.
/// </summary>
public readonly record struct AtmosphereSample(double TemperatureK,double PressurePa,double DensityKgPerM3,
double UpwardInfraredWPerM2=0,double DownwardInfraredWPerM2=0,double SolarTransmission=1);
/// <summary>Immutable altitude lookup; hydrostatic rows form a path-dependent column.</summary>
public sealed class AtmosphereColumn
{
    /// <summary>
    /// _pressures[i] is the pressure at Layers[i]; hydrostatic sampling starts from the entry of
    /// the lower bracketing layer.
    /// </summary>
    readonly double _radius,_gravity;readonly double[] _pressures;
    public AtmosphereProfile Definition{get;}
    internal AtmosphereColumn(AtmosphereProfile definition,double radius,double gravity)
    {if(!double.IsFinite(radius)||radius<=0||!double.IsFinite(gravity)||gravity<0)throw new ArgumentException("Atmosphere reference radius and gravity are invalid.");
    // Keeps radius plus every sampled altitude positive, since Sample never goes below the first
    // layer and GravityAt divides by that sum.
    if(definition.Layers[0].AltitudeMetres<=-radius)throw new ArgumentException("Atmosphere layers cannot reach the body's center.");
    Definition=definition;_radius=radius;_gravity=gravity;IReadOnlyList<AtmosphereLayer> rows=definition.Layers;_pressures=new double[rows.Count];
    _pressures[0]=definition.Model=="tabulated"?rows[0].PressurePa:definition.ReferencePressurePa;
    // Hydrostatic example: with 101325 Pa at the first layer and an exponent of 1.2 up to the
    // second, the second gets 101325*e^-1.2, about 30500 Pa.
    for(int i=1;i<rows.Count;i++)_pressures[i]=definition.Model=="tabulated"
        ?rows[i].PressurePa:_pressures[i-1]*Math.Exp(-PressureExponent(rows[i-1],rows[i],rows[i].AltitudeMetres));}
    /// <summary>Piecewise-continuous state.</summary>
    public AtmosphereSample Sample(double altitudeMetres)
    {if(!double.IsFinite(altitudeMetres))throw new ArgumentOutOfRangeException(nameof(altitudeMetres));
    IReadOnlyList<AtmosphereLayer> rows=Definition.Layers;double z=Math.Max(altitudeMetres,rows[0].AltitudeMetres);
    // Keeps rows[lo].AltitudeMetres <= z. For layers at 0, 1000 and 5000 m and z = 3000, the
    // search ends at lo = 1, hi = 2 with fraction 0.5. Above the top it ends on the last pair with
    // fraction above one.
    int lo=0,hi=rows.Count-1;while(hi-lo>1){int mid=(lo+hi)/2;if(rows[mid].AltitudeMetres<=z)lo=mid;else hi=mid;}
    AtmosphereLayer a=rows[lo],b=rows[hi];double span=b.AltitudeMetres-a.AltitudeMetres,fraction=(z-a.AltitudeMetres)/span;
    // The clamped fraction makes temperature and radiation hold the top layer's values above it.
    double interpolationFraction=Math.Clamp(fraction,0,1),temperature=Mix(a.TemperatureK,b.TemperatureK,interpolationFraction),pressure;
    double density;
    if(Definition.Model=="tabulated")
    {pressure=LogMix(a.PressurePa,b.PressurePa,fraction);density=LogMix(a.DensityKgPerM3,b.DensityKgPerM3,fraction);}
    else
    {pressure=_pressures[lo]*Math.Exp(-PressureExponent(a,b,Math.Min(z,b.AltitudeMetres)));
     // Above the top layer the column continues isothermally, with gravity fixed at the top
     // layer's value.
     if(z>b.AltitudeMetres){double gravity=GravityAt(b.AltitudeMetres);
      pressure*=Math.Exp(-(z-b.AltitudeMetres)*gravity*Definition.MolarMassKgPerMol/(AtmosphereProfile.GasConstant*temperature));}
     density=pressure*Definition.MolarMassKgPerMol/(AtmosphereProfile.GasConstant*temperature);}
    return new AtmosphereSample(temperature,pressure,density,Mix(a.UpwardInfraredWPerM2,b.UpwardInfraredWPerM2,interpolationFraction),
        Mix(a.DownwardInfraredWPerM2,b.DownwardInfraredWPerM2,interpolationFraction),Mix(a.SolarTransmission,b.SolarTransmission,interpolationFraction));
    }
    /// <summary>
    /// For tabulated profiles this is the e-folding distance of density over the last two layers.
    /// For hydrostatic ones it is RT/(gM) at the top: 250 K, M = 0.02897 and g = 9.81 give about
    /// 7314 m. Gravity is floored because zero gravity is accepted.
    /// </summary>
    public double TailScaleHeight
    {get
    {IReadOnlyList<AtmosphereLayer> rows=Definition.Layers;AtmosphereLayer lower=rows[^2],upper=rows[^1];
    return Definition.Model=="tabulated"?(upper.AltitudeMetres-lower.AltitudeMetres)/Math.Log(lower.DensityKgPerM3/upper.DensityKgPerM3)
        :AtmosphereProfile.GasConstant*upper.TemperatureK/(Math.Max(GravityAt(upper.AltitudeMetres),1e-12)*Definition.MolarMassKgPerMol);}}
    /// <summary>
    /// Checks that density falls with height in every segment reaching above the altitude.
    /// Tabulated profiles always include the final pair. Hydrostatic segments need gM/R + dT/dz
    /// above zero, which is the ideal-gas condition for density to fall.
    /// </summary>
    internal bool ThinsAbove(double altitudeMetres)
    {IReadOnlyList<AtmosphereLayer> rows=Definition.Layers;bool density=Definition.Model=="tabulated";
    for(int i=1;i<rows.Count;i++)
    {AtmosphereLayer a=rows[i-1],b=rows[i];
     if(b.AltitudeMetres<=altitudeMetres&&(!density||i!=rows.Count-1))continue;
     if(density?b.DensityKgPerM3>a.DensityKgPerM3
         :GravityAt(b.AltitudeMetres)*Definition.MolarMassKgPerMol/AtmosphereProfile.GasConstant
             +(b.TemperatureK-a.TemperatureK)/(b.AltitudeMetres-a.AltitudeMetres)<=0)return false;}
    return true;}
    double GravityAt(double altitude){double ratio=_radius/(_radius+altitude);return _gravity*ratio*ratio;}
    /// <summary>
    /// Returns M/R times the integral of g(h)/T(h) from a's altitude to end, with T linear between
    /// a and b, or 0 when end is not above a.
    /// </summary>
    double PressureExponent(AtmosphereLayer a,AtmosphereLayer b,double end)
    {double Integrand(double h){double t=Mix(a.TemperatureK,b.TemperatureK,(h-a.AltitudeMetres)
        /(b.AltitudeMetres-a.AltitudeMetres));return GravityAt(h)/t;}
     if(end<=a.AltitudeMetres)return 0;
     // Equal temperatures use the closed form g0*R^2*(end-a)/((R+a)(R+end)).
     if(a.TemperatureK==b.TemperatureK)
         return _gravity*(_radius/(_radius+a.AltitudeMetres))*(_radius/(_radius+end))
             *(end-a.AltitudeMetres)*Definition.MolarMassKgPerMol/(AtmosphereProfile.GasConstant*a.TemperatureK);
     // Pieces are 1% of the radius wide, kept between 100 m and 10 km, at most 256. A 6371 km
     // radius splits a 25 km span into three pieces.
     int pieces=(int)Math.Clamp(Math.Ceiling((end-a.AltitudeMetres)/Math.Max(100,Math.Min(_radius*.01,10_000))),1,256);
     double integral=0;for(int i=0;i<pieces;i++)
     {double lo=a.AltitudeMetres+(end-a.AltitudeMetres)*i/pieces,hi=a.AltitudeMetres+(end-a.AltitudeMetres)*(i+1)/pieces;
      double mid=(lo+hi)*.5,half=(hi-lo)*.5;
      double Pair(double node,double weight)=>weight*(Integrand(mid-half*node)+Integrand(mid+half*node));
      // Applies a fixed symmetric rule of four node pairs on [-1,1], scaled by half the piece
      // width.
      integral+=half*(Pair(.1834346424956498,.3626837833783620)+Pair(.5255324099163290,.3137066458778873)
          +Pair(.7966664774136267,.2223810344533745)+Pair(.9602898564975363,.1012285362903763));}
     return integral*Definition.MolarMassKgPerMol/AtmosphereProfile.GasConstant;}
    static double Mix(double a,double b,double fraction)=>a+(b-a)*fraction;
    /// <summary>
    /// Fractions 0 and 1 return the endpoints exactly. Other fractions, including extrapolated
    /// ones, need positive inputs.
    /// </summary>
    static double LogMix(double a,double b,double fraction)=>fraction==0?a:fraction==1?b:Math.Exp(Math.Log(a)+(Math.Log(b)-Math.Log(a))*fraction);
}
