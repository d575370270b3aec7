namespace GarleZa.Core.Galaxy
{
    /// <summary>
    /// One random draw of a star from a stellar population.
    /// </summary>
    /// <param name="Component">The population component the star is drawn from.</param>
    /// <param name="Position">A uniform draw placing the star.</param>
    /// <param name="Detail">A second uniform draw, following <see cref="Position"/>.</param>
    public readonly record struct StellarDraw(
        StellarPopulationComponent Component,
        double Position,
        double Detail,
        double TemperatureK,
        double AgeBias = 0,
        double InitialMassSolar = 0,
        double AgeMyr = 0)
    {
        /// <summary>Whether this draw carries an initial mass.</summary>
        public bool IsCoevalMassive => InitialMassSolar > 0;
    }
}
