using System;

namespace GarleZa.Core.Sim;

// A scoped, per-thread kill-switch for every opt-in fast path in the
// simulation. One switch so a faster path is measured against the
// exact code it replaces by bit-identical replay, rather than a
// bespoke reference implementation per path.
internal static class SimFastPaths
{
    /// <summary>
    /// One switch per thread, off by default. Disabling it for a replay leaves other threads on
    /// their fast paths.
    /// </summary>
    [ThreadStatic]
    private static bool _disabled;

    internal static bool Disabled => _disabled;

    internal static Scope Disable() => new(true);

    internal readonly struct Scope : IDisposable
    {
        private readonly bool _previous;

        /// <summary>
        /// Dispose restores the earlier value, so nested scopes unwind correctly when disposed
        /// innermost first.
        /// </summary>
        internal Scope(bool disabled)
        {
            _previous = _disabled;
            _disabled = disabled;
        }

        public void Dispose() => _disabled = _previous;
    }
}
