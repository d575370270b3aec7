using Godot;
using GarleZa.Net;
using GarleZa.Persistence;

namespace GarleZa.UI
{
    /// <summary>
    /// The seam between a page and the shell that hosts it. Pages reach for
    /// <see cref="Settings"/> and <see cref="Session"/>, and signal the shell through these methods.
    /// </summary>
    public interface IFrontendHost
    {
        /// <summary>
        /// Typed as a plain Godot Node, so pages need no concrete shell class.
        /// </summary>
        Node Node { get; }
        UserSettings Settings { get; }
        GameSession Session { get; }
        void SaveSettings();
        /// <summary>
        /// Paired with CancelFlightLoad so a page can back out of a load it began.
        /// </summary>
        void BeginFlightLoad();
        void CancelFlightLoad();
        void QueueApplicationQuit();
        void RecordJit(string phase);
        void RecordScreen(string screen);
    }
}
