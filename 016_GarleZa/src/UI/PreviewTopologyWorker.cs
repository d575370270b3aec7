using System;
using System.Threading.Tasks;
using GarleZa.Core.Rocket.Blueprint;
using GarleZa.Core.Rocket.Parts;

namespace GarleZa.UI
{
    /// <summary>
    /// Where <see cref="PreviewTopologyWorker.Resolve"/> runs when it is worth it:
    /// requests keyed to the blueprint, the latest request winning, and the landing
    /// posted back to the main thread.
    /// </summary>
    internal sealed class PreviewTopologyWorker
    {
        /// <summary>
        /// The part count below which the resolve runs inline on the calling thread
        /// rather than on a worker.
        /// </summary>
        public const int WorkerParts = 200;

        private readonly Action<Action> _postToMain;
        private readonly Action _onLanded;

        /// <summary>
        /// The latest requested blueprint; the latest request wins.
        /// </summary>
        private GridBlueprint _requested;

        private GridBlueprint _landed;
        private bool _running;
        /// <summary>
        /// Bumped by every Clear and every inline landing; a worker run lands only if the epoch it
        /// captured still matches.
        /// </summary>
        private int _epoch;
        private GridBlueprint _source;
        private string _frame;
        private int _catalogGeneration = -1;

        public PreviewTopologyWorker(Action<Action> postToMain, Action onLanded)
        {
            _postToMain = postToMain;
            _onLanded = onLanded;
        }

        /// <remarks>
        /// The blueprint the last resolve landed for; null after a <see cref="Clear"/>.
        /// </remarks>
        public GridBlueprint Landed => _landed;

        /// <summary>
        /// Whether a worker run is in flight.
        /// </summary>
        public bool Busy => _running;

        /// <summary>
        /// Targets the next landing (latest request wins, one pending). Small targets
        /// resolve and land immediately on the calling thread.
        /// </summary>
        /// <param name="source">The blueprint the preview was made from; a change of
        /// source, frame or catalog generation clears what has landed.</param>
        public void Request(GridBlueprint preview, GridBlueprint source = null, string frame = null)
        {
            // Keyed to the source, the frame and the catalog as well as the blueprint.
            if (!ReferenceEquals(source, _source) || frame != _frame || _catalogGeneration != PartCatalog.Generation)
            {
                // Clearing bumps the epoch, so a run started under the old source, frame or
                // catalog cannot land under the new one.
                Clear();
                _source = source;
                _frame = frame;
                _catalogGeneration = PartCatalog.Generation;
            }

            // An unchanged request needs nothing more.
            if (ReferenceEquals(preview, _requested))
            {
                return;
            }

            _requested = preview;
            // Small blueprints resolve and land at once. The epoch bump keeps a worker run still
            // in flight from landing its older result over this one.
            if (preview.Parts.Count < WorkerParts)
            {
                Resolve(preview);
                _landed = preview;
                _epoch++;
                return;
            }

            // While a run is in flight only _requested moves; Land starts the newest request when
            // the current run finishes.
            if (!_running)
            {
                Start(preview);
            }
        }

        /// <summary>
        /// A Clear is a new world, in which the request never landed: bumping the epoch
        /// keeps a run still in flight from landing.
        /// </summary>
        public void Clear()
        {
            _requested = null;
            _landed = null;
            _epoch++;
        }

        /// <summary>
        /// The taper and sleeve resolve pass, shared by the inline and the worker path.
        /// </summary>
        public static void Resolve(GridBlueprint preview)
        {
            TankTaperResolver.Resolve(preview);
            FairingVisualTaperResolver.Resolve(preview);
            EngineSleeveResolver.Resolve(preview);
        }

        /// <summary>
        /// The same pass off the main thread, landing there when done.
        /// </summary>
        private void Start(GridBlueprint preview)
        {
            _running = true;
            // Captured before the task starts, so Land can tell whether a Clear or an inline
            // landing came in between.
            int epoch = _epoch;
            Task.Run(() =>
            {
                try
                {
                    Resolve(preview);
                }
                catch (Exception)
                {
                    // A failed resolve still lands, so the worker is never left busy.
                }

                // Land reads and writes _running, _epoch and _requested, so it has to run on the
                // main thread like Request and Clear.
                _postToMain(() => Land(preview, epoch));
            });
        }

        private void Land(GridBlueprint preview, int epoch)
        {
            // Cleared before the epoch check, so a discarded run frees the worker too.
            _running = false;
            if (epoch == _epoch)
            {
                _landed = preview;
                _onLanded();
            }

            GridBlueprint next = _requested;
            // Rerun when a different blueprint was requested, or when this one's landing was
            // discarded by an epoch change. Small requests have already landed inline.
            if (next != null && (epoch != _epoch || !ReferenceEquals(next, preview)) && next.Parts.Count >= WorkerParts)
            {
                Start(next);
            }
        }
    }
}
