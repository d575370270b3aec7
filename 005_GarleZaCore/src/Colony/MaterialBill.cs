/*
 * Holds one immutable mass per grade, with component-wise arithmetic and two checks of whether one
 * bill covers another. Both checks forgive a shortfall of up to a thousandth of a kilogram per
 * grade.
 */
namespace GarleZa.Core.Colony;

/// <summary>
/// A mass in kilograms of each resource grade.
/// </summary>
public readonly record struct MaterialBill(double Metal, double Rare, double Exotic, double Fuel = 0)
{
    /// <summary>
    /// Left at its default, so every grade is zero.
    /// </summary>
    public static readonly MaterialBill Zero;

    /// <summary>
    /// Worked: 9.9995 + 0.001 ≥ 10, so holding 9.9995 kg against a 10 kg need counts as covered.
    /// </summary>
    const double Slack = 0.001;

    /// <summary>
    /// Any kind other than metal, rare or exotic reads the fuel mass.
    /// </summary>
    public double this[ResourceKind kind] => kind switch
    {
        ResourceKind.Metal => Metal,
        ResourceKind.Rare => Rare,
        ResourceKind.Exotic => Exotic,
        _ => Fuel,
    };

    public MaterialBill With(ResourceKind kind, double kg) => kind switch
    {
        ResourceKind.Metal => this with { Metal = kg },
        ResourceKind.Rare => this with { Rare = kg },
        ResourceKind.Exotic => this with { Exotic = kg },
        _ => this with { Fuel = kg },
    };

    /// <summary>
    /// Leaves fuel out, while TotalKg adds it.
    /// </summary>
    public double MaterialKg => Metal + Rare + Exotic;

    public double TotalKg => Metal + Rare + Exotic + Fuel;

    /// <summary>
    /// Negative grades also count as zero, so a bill pushed below zero by subtraction reads as
    /// empty.
    /// </summary>
    public bool IsZero => Metal <= 0 && Rare <= 0 && Exotic <= 0 && Fuel <= 0;

    public static MaterialBill operator +(MaterialBill a, MaterialBill b) =>
        new(a.Metal + b.Metal, a.Rare + b.Rare, a.Exotic + b.Exotic, a.Fuel + b.Fuel);

    public static MaterialBill operator -(MaterialBill a, MaterialBill b) =>
        new(a.Metal - b.Metal, a.Rare - b.Rare, a.Exotic - b.Exotic, a.Fuel - b.Fuel);

    public static MaterialBill operator *(MaterialBill a, double k) =>
        new(a.Metal * k, a.Rare * k, a.Exotic * k, a.Fuel * k);

    /// <summary>Whether <paramref name="have"/> covers every grade of this bill, within a small slack.</summary>
    public bool CoveredBy(MaterialBill have) =>
        have.Metal + Slack >= Metal &&
        have.Rare + Slack >= Rare &&
        have.Exotic + Slack >= Exotic &&
        have.Fuel + Slack >= Fuel;

    /// <summary>The first grade <paramref name="have"/> falls short of, or <c>null</c> when it covers them all.</summary>
    public ResourceKind? FirstShort(MaterialBill have)
    {
        // Grades are checked in the order of ResourceKinds.All, so when several fall short the
        // earliest listed is returned.
        for (var index = 0; index < ResourceKinds.All.Length; index++)
        {
            var kind = ResourceKinds.All[index];

            if (have[kind] + Slack < this[kind])
            {
                return kind;
            }
        }

        return null;
    }
}
