namespace GarleZa.UI
{
    /// <summary>
    /// Implemented by a scene control that reacts to the on-screen keyboard height.
    /// </summary>
    public interface IKeyboardInsetHost
    {
        /// <summary>
        /// The height arrives in whole pixels, not fractional units.
        /// </summary>
        void ApplyKeyboardInset(int keyboardPx);
    }
}
