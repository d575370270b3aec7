using System.Collections.Generic;
using GarleZa.Core.Rocket.Blueprint;
using GarleZa.Core.Rocket.Parts;

namespace GarleZa.UI
{
    /// <summary>
    /// What the part images of the planet preview are rasterised from: the camera
    /// they are rendered for, which is their whole cache key.
    /// </summary>
    internal readonly record struct PartsLayerView(
        double PanX,
        double PanY,
        double PxPerCell,
        double Width,
        double Height)
    {
        /// <summary>
        /// How far a baked layer may be scaled between view changes before it must be
        /// rebaked, as a ratio of px/cell over px/cell. One threshold for both
        /// directions.
        /// </summary>
        public const double MaxCarryScale = 2;

        /// <summary>
        /// 0.5, so a layer carries from half to twice the px/cell it was baked at.
        /// </summary>
        public const double MinCarryScale = 1 / MaxCarryScale;

        /// <summary>
        /// The narrower scale range for layers that bake pixels.
        /// </summary>
        public const double MaxBakedCarryScale = 1.3333333333333333;

        public const double MinBakedCarryScale = 0.75;

        /// <summary>
        /// What past the visible window the cover test keeps covered: a fixed extra
        /// screen margin on every side.
        /// </summary>
        public const double CoverMarginPixels = 2;

        /// <summary>
        /// How long the view must have been still before a zoom change settles.
        /// </summary>
        public const ulong SettleMs = 250;

        /// <summary>
        /// The scale and screen offset that carry this view's raster onto <paramref name="now"/>.
        /// </summary>
        public (double, double, double) CarryTo(PartsLayerView now)
        {
            // Baked at 10 px/cell on an 800-px-wide screen and shown at 20 px/cell with the same
            // pan: scale 2, offsetX = 400 - 2 * 400 = -400, so the doubled raster stays centred.
            // Raising PanX moves the raster left but raising PanY moves it down, so screen y runs
            // opposite to pan y.
            double scale = now.PxPerCell / PxPerCell;
            return (
                scale,
                now.Width * 0.5 - scale * Width * 0.5 + (PanX - now.PanX) * now.PxPerCell,
                now.Height * 0.5 - scale * Height * 0.5 + (now.PanY - PanY) * now.PxPerCell);
        }

        /// <summary>
        /// Whether this view's raster, with its overscan, still covers the screen of
        /// <paramref name="now"/> with the margin to spare.
        /// </summary>
        public bool Covers(PartsLayerView now, double overscan)
        {
            (double scale, double offsetX, double offsetY) = CarryTo(now);
            // Overscan is a fraction of the raster's own size added on each side. With scale 1,
            // Width 800, overscan 0.25 and offset 0, the raster spans -200 to 1000 and covers an
            // 800-px screen beyond the 2-px margin.
            double left = offsetX - scale * Width * overscan;
            double right = offsetX + scale * Width * (1 + overscan);
            double top = offsetY - scale * Height * overscan;
            double bottom = offsetY + scale * Height * (1 + overscan);
            return left <= -CoverMarginPixels
                && right >= now.Width + CoverMarginPixels
                && top <= -CoverMarginPixels
                && bottom >= now.Height + CoverMarginPixels;
        }

        /// <summary>
        /// Layers that bake pixels get the narrower 0.75 to 1.333 window. With culled false only
        /// the scale is checked, not coverage.
        /// </summary>
        public bool CanCarryTo(PartsLayerView now, double overscan, bool bakesPixels = false, bool culled = true)
        {
            double scale = now.PxPerCell / PxPerCell;
            double min;
            double max;
            if (!bakesPixels)
            {
                min = MinCarryScale;
                max = MaxCarryScale;
            }
            else
            {
                min = MinBakedCarryScale;
                max = MaxBakedCarryScale;
            }

            return scale >= min && scale <= max && (!culled || Covers(now, overscan));
        }

        public static bool RasterFollowsZoom(double pxPerMetre, double rasterMinPxPerMetre, double rasterMaxPxPerMetre)
        {
            // True when pxPerMetre lies within a factor of two of the raster's range, strict at
            // both ends. For a range of 100 to 400, 60 px/m follows (120 > 100) but 40 does not
            // (80 is not above 100).
            return pxPerMetre * MaxCarryScale > rasterMinPxPerMetre && pxPerMetre * MinCarryScale < rasterMaxPxPerMetre;
        }

        /// <summary>
        /// A zoom change settles once the view has been still for <see cref="SettleMs"/>.
        /// </summary>
        public bool ShouldSettle(PartsLayerView now, ulong nowMs, ulong lastViewMoveMs)
        {
            // Only a zoom change settles; a pan at unchanged px/cell never does.
            return now.PxPerCell != PxPerCell && nowMs - lastViewMoveMs >= SettleMs;
        }
    }

    /// <summary>
    /// How a paint is split while parts are dragged: one contiguous run of moving
    /// parts, with the resting parts below and above it.
    /// </summary>
    internal struct DragPaintSplit
    {
        private bool _seenMoving;
        /// <summary>
        /// 0 before any moving part, 1 inside the moving run, 2 once a resting part has followed
        /// the run.
        /// </summary>
        private int _run;

        /// <summary>
        /// Set when the moving parts do not form one contiguous run.
        /// </summary>
        public bool Broken { get; private set; }

        public PartsSegment Next(bool isMoving)
        {
            if (isMoving)
            {
                // A moving part after the run has ended means the run is not contiguous, and
                // Broken stays set for the rest of the paint. Rest, move, move, rest gives Below,
                // Moving, Moving, Above; a further move then sets Broken.
                Broken |= _run == 2;
                _run = 1;
                _seenMoving = true;
                return PartsSegment.Moving;
            }

            if (_run == 1)
            {
                _run = 2;
            }

            return _seenMoving ? PartsSegment.Above : PartsSegment.Below;
        }
    }

    /// <summary>
    /// The settle schedule's state: the last noted view and when it was noted.
    /// </summary>
    internal struct PartsLayerSettle
    {
        /// <summary>
        /// How long motion may keep postponing a settle before it settles anyway.
        /// </summary>
        public const ulong MaxHeldMs = 1500;

        private PartsLayerView _lastView;

        /// <summary>
        /// The time of the last noted change. Due needs SettleMs of stillness since then, or
        /// MaxHeldMs while held.
        /// </summary>
        private ulong _movedMs;
        /// <summary>
        /// Keeps the first Note from matching a default _lastView.
        /// </summary>
        private bool _seen;

        /// <summary>
        /// Notes a view: true on a first note or a change, which is what resets the
        /// hold clock.
        /// </summary>
        public bool Note(PartsLayerView view, ulong nowMs)
        {
            if (_seen && view == _lastView)
            {
                return false;
            }

            _seen = true;
            _lastView = view;
            _movedMs = nowMs;
            return true;
        }

        /// <summary>
        /// The settle trigger; while `held`, it settles only past `MaxHeldMs`.
        /// </summary>
        public readonly bool Due(PartsLayerView recorded, PartsLayerView now, ulong nowMs, bool held) =>
            (!held || nowMs - _movedMs >= MaxHeldMs) && recorded.ShouldSettle(now, nowMs, _movedMs);
    }

    /// <summary>
    /// One step of the builder's paint order: an entry step, or a sleeve step.
    /// </summary>
    internal readonly record struct PaintStep(
        int EntryIndex,
        int SleeveIndex)
    {
        /// <summary>
        /// Which species: `SleeveIndex < 0` means an entry step.
        /// </summary>
        public bool IsSleeve => SleeveIndex >= 0;
    }

    /// <summary>
    /// The builder's paint order as data: the passes, and the entries and sleeves
    /// each pass paints.
    /// </summary>
    internal static class BuilderPaintSequence
    {
        /// <summary>
        /// Two passes per body layer (below band 50 with the sleeves after it, then
        /// from 50 up to 200), then one pass for everything from band 200 up. A
        /// single body layer needs no player-layer filter.
        /// </summary>
        public static void Passes(GridBlueprint layerSource, List<Pass> into)
        {
            into.Clear();
            IReadOnlyList<int> layers = PartRenderOrder.BodyLayers(layerSource);
            bool single = layers.Count == 1;
            for (int i = 0; i < layers.Count; i++)
            {
                int? playerLayer = single ? null : layers[i];
                // Sleeves paint right after each layer's band below 50, so they sit under that
                // layer's 50 to 200 parts. With no body layers, only the pass from 200 up remains.
                into.Add(new Pass(int.MinValue, 50, playerLayer, true));
                into.Add(new Pass(50, 200, playerLayer, false));
            }

            // The top band paints once, after every layer, with no layer filter.
            into.Add(new Pass(200, int.MaxValue, null, false));
        }

        /// <summary>
        /// Whether a part's band falls in the pass and, for a player-layer pass, the
        /// part is on that layer.
        /// </summary>
        public static bool InBand(PartDef def, GridPart part, int minLayer, int maxLayerExclusive, int? playerLayer)
        {
            int band = PartRenderOrder.BandOf(def, part);
            if (band < minLayer || band >= maxLayerExclusive)
            {
                return false;
            }

            return playerLayer is { } live
                ? PartRenderOrder.PlayerLayerOf(part) == live
                : true;
        }

        /// <summary>
        /// A sleeve paints with the separator part above it, so a pass's test has to
        /// ask the separator, not the sleeve.
        /// </summary>
        public static bool SleevePaints(GridBlueprint sleeveSource, EngineSleeveResolver.Sleeve sleeve, int? playerLayer)
        {
            GridPart separator = sleeveSource.ByInstanceId(sleeve.SeparatorInstanceId);
            if (separator == null)
            {
                return false;
            }

            // A missing separator, an unresolved def, or a part that does not act as a separator
            // keeps the sleeve out. Only the player layer is checked, not the band.
            PartDef def = PartCatalog.Resolve(separator);
            return def != null
                && def.ActsAsSeparator
                && (playerLayer is not { } live || PartRenderOrder.PlayerLayerOf(separator) == live);
        }

        /// <summary>
        /// Every pass's steps in paint order: the entries its band takes, then, where
        /// the pass paints sleeves, the sleeves whose separator it paints.
        /// </summary>
        public static void Steps(
            GridBlueprint layerSource,
            IReadOnlyList<GridPart> entries,
            IReadOnlyList<EngineSleeveResolver.Sleeve> sleeves,
            GridBlueprint sleeveSource,
            List<Pass> passes,
            List<PaintStep> into)
        {
            into.Clear();
            // This also refills passes, so the caller's list holds the passes the steps were built
            // from.
            Passes(layerSource, passes);
            for (int p = 0; p < passes.Count; p++)
            {
                Pass pass = passes[p];
                for (int i = 0; i < entries.Count; i++)
                {
                    GridPart part = entries[i];
                    // A part whose def does not resolve gets no step in any pass.
                    PartDef def = PartCatalog.Resolve(part);
                    if (def != null && InBand(def, part, pass.MinLayer, pass.MaxLayerExclusive, pass.PlayerLayer))
                    {
                        // Steps hold indices into entries and sleeves, with -1 in the unused slot.
                        into.Add(new PaintStep(i, -1));
                    }
                }

                if (pass.SleevesAfter)
                {
                    for (int i = 0; i < sleeves.Count; i++)
                    {
                        if (SleevePaints(sleeveSource, sleeves[i], pass.PlayerLayer))
                        {
                            into.Add(new PaintStep(-1, i));
                        }
                    }
                }
            }
        }

        /// <summary>
        /// One pass's part band in render order, end-exclusive, with its optional
        /// player layer and whether the sleeves paint after it.
        /// </summary>
        public readonly record struct Pass(int MinLayer, int MaxLayerExclusive, int? PlayerLayer, bool SleevesAfter);
    }
}
