/*
 * Models the temperature of a part that absorbs power, radiates as σ·A·T⁴ and exchanges heat with
 * gas through a linear conductance. Equilibrium finds the steady temperature and Advance takes one
 * implicit time step. Both reduce to radiation·T⁴ + linear·T = target and hand that to
 * PositiveRoot's Newton iteration. GasContext precomputes per-gas terms so that Coefficient can be
 * evaluated cheaply for many lengths and part temperatures.
 */
using GarleZa.Core.Bodies;

namespace GarleZa.Core.Sim;
public static class PhysicalHeatBalance
{
public const double StefanBoltzmann = 5.670374419e-8;
public const double BackgroundTemperatureK = 2.725;
/// <summary>
/// Balances absorbed + G·Tgas = G·T + σA·T⁴. Without radiation the answer is Tgas + absorbed/G, or
/// NaN when G is also zero. Without gas it is a fourth root: for example, 1000 W on 1 m² gives
/// (1000/5.67e-8)^¼ ≈ 364 K.
/// </summary>
public static double Equilibrium(
double absorbedWatts,
double emissiveArea,
double gasConductance,
double gasTemperatureK,
double guessK = 0)
{
double input = System.Math.Max(0, absorbedWatts) + gasConductance * gasTemperatureK;
double radiation = System.Math.Max(0, emissiveArea) * StefanBoltzmann;
if (radiation == 0)
return gasConductance > 0 ? input / gasConductance : double.NaN;
if (gasConductance == 0)
return System.Math.Pow(input / radiation, 0.25);
return PositiveRoot(input, radiation, gasConductance, guessK);
}
/// <summary>
/// Backward-Euler step, where C/dt acts as an extra conductance tied to the current temperature:
/// σA·T'⁴ + (G + C/dt)·T' = input + (C/dt)·T. Large dt therefore settles toward equilibrium instead
/// of overshooting. A non-positive dt or capacity leaves the temperature unchanged.
/// </summary>
public static double Advance(
double temperatureK,
double heatCapacity,
double absorbedWatts,
double emissiveArea,
double gasConductance,
double gasTemperatureK,
double dt)
{
if (dt <= 0 || heatCapacity <= 0) return temperatureK;
double input = System.Math.Max(0, absorbedWatts) + gasConductance * gasTemperatureK;
double radiation = System.Math.Max(0, emissiveArea) * StefanBoltzmann;
if (radiation == 0 && gasConductance == 0)
return temperatureK + input * dt / heatCapacity;

double capacity = heatCapacity / dt;
double phiTarget = input + capacity * System.Math.Max(0, temperatureK);
double linear = gasConductance + capacity;
return PositiveRoot(phiTarget, radiation, linear, temperatureK);
}
/// <summary>
/// Newton's method on f(x) = radiation·x⁴ + linear·x − target, which is increasing and convex for x
/// &gt; 0. An iterate at or above the root therefore falls monotonically to it. A positive guess
/// gets one Newton step, which lands at or above the root. If that step moved by more than 10% of
/// the guess, or no usable guess left infinity, the start is capped by (target/radiation)^¼ and
/// target/linear. Both caps are upper bounds because every term is non-negative.
/// </summary>
private static double PositiveRoot(
double target,
double radiation,
double linear,
double guess)
{
if (target <= 0)
return 0;
if (radiation == 0)
return target / linear;
const int maximumIterations = 12;
const double tolerance = 1e-12;
double current = double.PositiveInfinity;
if (guess > 0 && double.IsFinite(guess))
{
double cubed = guess * guess * guess;
current = (3 * radiation * cubed * guess + target)
/ (4 * radiation * cubed + linear);
}
if (!(System.Math.Abs(current - guess) <= 0.1 * guess))
current = System.Math.Min(current, System.Math.Pow(target / radiation, 0.25));
if (linear > 0)
current = System.Math.Min(current, target / linear);
for (int iteration = 0; iteration < maximumIterations; iteration++)
{
double cubed = current * current * current;
double next = (3 * radiation * cubed * current + target)
/ (4 * radiation * cubed + linear);
// The tolerance is relative above 1 and absolute below it. After 12 iterations the last iterate is
// returned, converged or not.
if (System.Math.Abs(next - current) <= tolerance * System.Math.Max(1, next))
return next;
current = next;
}
return current;
}
public static double GasCoefficient(
AtmosphereSample gas,
AtmosphereProfile profile,
double lengthMetres,
double speedMps,
double gravity,
double partTemperatureK)
{
return new GasContext(gas, profile, speedMps, gravity)
.Coefficient(lengthMetres, partTemperatureK);
}
public readonly struct GasContext
{
private readonly bool _active;
private readonly double _rho;
private readonly double _gasTemperatureK;
private readonly double _conductivity;
private readonly double _viscosity;
private readonly double _cp;
private readonly double _gravity;
private readonly double _rhoSpeed;
private readonly double _cbrtPrandtl;
private readonly double _naturalDenominator;
private readonly double _viscosityConductivity;
private readonly double _molecular;
/// <summary>
/// The context is inactive when density or temperature is not positive, and Coefficient then
/// returns 0. With the default values the Prandtl number is 1005·1.8e-5/0.025 ≈ 0.72.
/// </summary>
public GasContext(
AtmosphereSample gas,
AtmosphereProfile profile,
double speedMps,
double gravity)
{
_rho = gas.DensityKgPerM3;
_gasTemperatureK = gas.TemperatureK;
_active = _rho > 0 && _gasTemperatureK > 0;
_conductivity = profile?.ThermalConductivityWPerMK ?? 0.025;
_viscosity = profile?.DynamicViscosityPaS ?? 0.000018;
_cp = profile?.SpecificHeatJPerKgK ?? 1005;
_gravity = gravity;
_rhoSpeed = 0;
_cbrtPrandtl = 0;
_naturalDenominator = 0;
_viscosityConductivity = 0;
_molecular = 0;
if (!_active) return;
double molarMass = profile?.MolarMassKgPerMol ?? 0.02897;
double thermalAccommodation = profile?.ThermalAccommodation ?? 0.9;
const double molarMassConstant = 8 * 8.31446261815324;
double prandtl = _cp * _viscosity / _conductivity;
_rhoSpeed = _rho * System.Math.Max(0, speedMps);
_cbrtPrandtl = System.Math.Cbrt(prandtl);
_naturalDenominator = System.Math.Pow(
1 + System.Math.Pow(0.492 / prandtl, 9.0 / 16.0),
8.0 / 27.0);
_viscosityConductivity = _viscosity * _conductivity;
// Mean molecular speed √(8RT/πM), about 459 m/s at 288 K with the default molar mass. It feeds the
// free-molecular limit α·ρ·v̄·cp/4.
double molecularSpeed = System.Math.Sqrt(
molarMassConstant * _gasTemperatureK / (System.Math.PI * molarMass));
_molecular = thermalAccommodation * _rho * molecularSpeed * _cp / 4.0;
}
/// <summary>
/// Takes the larger of a forced-convection Nusselt number (from the Reynolds number) and a
/// natural-convection one, then scales it by k/L. The resulting continuum coefficient is combined
/// in series with the molecular limit, so the smaller of the two dominates. Length is floored at 1
/// cm to keep the divisions finite.
/// </summary>
public double Coefficient(double lengthMetres, double partTemperatureK)
{
if (!_active) return 0;
double length = System.Math.Max(0.01, lengthMetres);
double reynolds = _rhoSpeed * length / _viscosity;
double forced = 2 + 0.6 * System.Math.Sqrt(reynolds) * _cbrtPrandtl;
// Grashof times Prandtl, i.e. the Rayleigh number, with an expansion coefficient of 1/Tgas as for
// an ideal gas.
double grashof = System.Math.Max(0, _gravity)
* System.Math.Abs(_gasTemperatureK - partTemperatureK)
/ _gasTemperatureK
* length * length * length * _rho * _rho * _cp
/ _viscosityConductivity;
double natural = System.Math.Pow(
0.825 + 0.387 * System.Math.Pow(grashof, 1.0 / 6.0)
/ _naturalDenominator,
2);
double continuum = _conductivity / length * System.Math.Max(forced, natural);
if (!(_molecular > 0)) return 0;
return 1 / (1 / continuum + 1 / _molecular);
}
}
}
