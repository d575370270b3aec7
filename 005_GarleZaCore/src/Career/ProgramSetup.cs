namespace GarleZa.Core.Career;

/// <summary>
///     The single choke point for making a program, so a program never comes into being
///     without its bookkeeping. The one concrete rule: a funded program begins with
///     <see cref="StartingFunds" />; every other reserve begins at zero.
/// </summary>
public static class ProgramSetup
{
    /// <summary>What a funded program opens its books with.</summary>
    public const long StartingFunds = 50000;

    /// <summary>A fresh program under a mode's defaults; the program may change its own rules afterwards.</summary>
    public static ProgramState Create(ProgramRules rules)
    {
        // Only the funding rule earns the starting sum; otherwise every reserve, money included,
        // opens at zero. Career starts with 50000 and Sandbox with 0.
        var economy = new ProgramEconomy(rules.Funding ? StartingFunds : 0, 0, 0);
        return new ProgramState(rules, economy);
    }
}
