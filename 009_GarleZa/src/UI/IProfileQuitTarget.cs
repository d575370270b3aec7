namespace GarleZa.UI
{
    /// <summary>Implemented by a content control that needs its own quit (e.g. Profile).</summary>
    public interface IProfileQuitTarget
    {
        /// <summary>
        /// Queues rather than quits at once, like the host's QueueApplicationQuit.
        /// </summary>
        void QueueProfileQuit();
    }
}
