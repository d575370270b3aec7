/*
 * Declares shared enums and two small interfaces: camera transition kinds, grid rectangle drag
 * handles, measured quantities, marquee selection modes, a sin/cos/pow provider and a one-argument
 * scalar cost function.
 */
namespace GarleZa.Core.Maths;

public enum FlightCameraTransitionKind { Glide, Switch }
public enum GridRectHandle
{
    None, CornerMinXMinY, CornerMaxXMinY, CornerMinXMaxY, CornerMaxXMaxY,
    EdgeMinX, EdgeMaxX, EdgeMinY, EdgeMaxY
}
public enum MeasureQuantity
{
    Length, Mass, Time, Speed, Acceleration, Density, Angle, AngularRate,
    Temperature, Pressure, TemperatureGradient, Viscosity, HeatTransfer
}
public enum MarqueeMode { Replace, Add, Subtract }
public interface IScalarMath
{
    double Sin(double x);
    double Cos(double x);
    double Pow(double x, double y);
}
public interface IScalarCost { double Evaluate(double x); }
