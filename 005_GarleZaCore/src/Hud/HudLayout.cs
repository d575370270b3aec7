using System;
using System.Collections.Generic;

namespace GarleZa.Core.Hud
{
    /// <summary>
    /// The player's chosen HUD arrangement, in two parts: every window's frame (a <see cref="HudWindowState"/>
    /// per instrument), and which windows are on screen, either in all phases or just in one
    /// <see cref="HudContext"/>. An instrument needs no entry in <see cref="Windows"/>: until the player moves it,
    /// its default placement applies.
    /// </summary>
    public sealed class HudLayout
    {
        /// <summary>
        /// ScaleStepPercent is the grid SnapScale uses, counted from MinScalePercent: 50, 55, …
        /// 200.
        /// </summary>
        public const int MinScalePercent = 50;
        public const int DefaultScalePercent = 100;
        public const int MaxScalePercent = 200;
        public const int ScaleStepPercent = 5;

        /// <summary>
        /// Factor between a legacy desktop scale and the current HUD scale, used by
        /// <see cref="FromLegacyDesktopPercent"/>.
        /// </summary>
        public const double LegacyDesktopScaleFactor = 1.3;

        /// <summary>
        /// Most entries the window, all-phases and per-phase dictionaries each hold.
        /// </summary>
        public const int MaxWindows = 64;
        /// <summary>
        /// These caps are checked only when a new entry would be added; an edit to an existing
        /// entry is never refused by them.
        /// </summary>
        public const int MaxCustomWindows = 16;
        public const int MaxPinnedCards = 3;
        /// <summary>
        /// Sheet offsets are clamped into ±MaxTouchSheetOffset and each side is capped at
        /// MaxTouchSheetSize by SetSheetPosition.
        /// </summary>
        public const double MaxTouchSheetOffset = 20000;
        public const double MaxTouchSheetSize = 4000;

        private readonly Dictionary<string, HudWindowState> _windows = new Dictionary<string, HudWindowState>();
        private readonly List<CustomInstrumentDef> _custom = new List<CustomInstrumentDef>();
        private readonly Dictionary<string, bool> _shown = new Dictionary<string, bool>();
        /// <summary>
        /// Per-phase choices, keyed by instrument id; true shows and false hides in that phase.
        /// They win over _shown and the defaults.
        /// </summary>
        private readonly Dictionary<HudContext, Dictionary<string, bool>> _phases = new Dictionary<HudContext, Dictionary<string, bool>>();

        // Visible lists per phase, dropped whenever Revision has moved on since they were built.
        private readonly Dictionary<HudContext, List<string>> _visibleCache = new Dictionary<HudContext, List<string>>();
        /// <summary>
        /// Starts at -1 while Revision starts at 0, so the first VisibleIn call always clears the
        /// cache.
        /// </summary>
        private int _cacheRevision = -1;

        private readonly List<string> _pinned = new List<string>();
        private int _scalePercent = DefaultScalePercent;
        private string _lastPage;
        private bool _simple;
        private int _touchReadoutBackdrop;
        private TouchSheetPosition _portraitSheetPosition;
        private TouchSheetPosition _landscapeSheetPosition;

        /// <summary>
        /// Whether this layout belongs to the touch HUD. Touch uses its own phase defaults, and only a touch
        /// layout keeps a readout backdrop and sheet positions.
        /// </summary>
        public bool Touch { get; }

        public HudLayout(bool touch = false)
        {
            Touch = touch;
        }

        /// <summary>
        /// Bumped by every mutation.
        /// </summary>
        public int Revision { get; private set; }

        /// <summary>
        /// Which backdrop the touch HUD's readout sheets use, 0 to 2 (any other value reads as 0).
        /// Only a touch layout stores it.
        /// </summary>
        public int TouchReadoutBackdrop {
            get => _touchReadoutBackdrop;
            set {
                if (!Touch) {
                    return;
                }
                int v = value is >= 0 and <= 2 ? value : 0;
                if (_touchReadoutBackdrop == v) {
                    return;
                }
                _touchReadoutBackdrop = v;
                Revision++;
            }
        }

        /// <summary>Persisted drag/resize position for a sheet in orientation <paramref name="portrait"/>.</summary>
        public TouchSheetPosition SheetPosition(bool portrait) => portrait ? _portraitSheetPosition : _landscapeSheetPosition;

        public void SetSheetPosition(bool portrait, TouchSheetPosition position) {
            if (!Touch) {
                return;
            }
            // A null position clears the saved position for that orientation.
            if (position != null) {
                // A non-finite offset is rejected; the offset is clamped and the sides are capped.
                if (!double.IsFinite(position.OffsetX) || !double.IsFinite(position.OffsetY)) {
                    return;
                }
                position = new TouchSheetPosition(
                    Math.Clamp(position.OffsetX, -MaxTouchSheetOffset, MaxTouchSheetOffset),
                    Math.Clamp(position.OffsetY, -MaxTouchSheetOffset, MaxTouchSheetOffset),
                    SheetSide(position.Width), SheetSide(position.Height));
            }
            // An unchanged position leaves Revision alone, so cached views aren't rebuilt for
            // nothing.
            if (SheetPosition(portrait) == position) {
                return;
            }
            if (portrait) {
                _portraitSheetPosition = position;
            }
            else {
                _landscapeSheetPosition = position;
            }
            Revision++;
        }

        // A side that is non-finite or not positive reads as unset (0); any other is capped at MaxTouchSheetSize.
        private static double SheetSide(double value) =>
            double.IsFinite(value) && value > 0 ? Math.Min(value, MaxTouchSheetSize) : 0;

        /// <summary>
        /// Compact mode: a reduced detail level within the same windows.
        /// </summary>
        public bool Simple {
            get => _simple;
            set {
                if (_simple == value) {
                    return;
                }
                _simple = value;
                Revision++;
            }
        }

        /// <summary>
        /// The scale the HUD is drawn at, in whole percent, clamped to <see cref="MinScalePercent"/> through
        /// <see cref="MaxScalePercent"/>.
        /// </summary>
        public int ScalePercent {
            get => _scalePercent;
            set {
                int clamped = ClampScale(value);
                if (_scalePercent == clamped) {
                    return;
                }
                _scalePercent = clamped;
                Revision++;
            }
        }

        /// <summary>Every explicitly-placed window. Unplaced instruments aren't here (see <see cref="Window"/>).</summary>
        public IReadOnlyCollection<HudWindowState> Windows => _windows.Values;

        /// <summary>
        /// Cards the player chose to keep always on screen, in order, at most <see cref="MaxPinnedCards"/>.
        /// </summary>
        public IReadOnlyList<string> PinnedCards => _pinned;

        public bool IsPinned(string instrumentId) => _pinned.Contains(instrumentId);

        /// <summary>Pins or unpins a card. An id that fails <see cref="HudInstrumentIds.IsValid"/> is rejected.</summary>
        public HudPinResult SetPinned(string instrumentId, bool pinned) {
            // An invalid id changes nothing and is reported apart from Full.
            if (!HudInstrumentIds.IsValid(instrumentId)) {
                return HudPinResult.Invalid;
            }
            int existing = _pinned.IndexOf(instrumentId);
            // Unpinning an id that isn't pinned still reports Unpinned, with no change and no
            // Revision bump.
            if (!pinned) {
                if (existing < 0) {
                    return HudPinResult.Unpinned;
                }
                _pinned.RemoveAt(existing);
                Revision++;
                return HudPinResult.Unpinned;
            }
            // Checked before the Full test, so re-pinning a card already pinned succeeds even when
            // MaxPinnedCards are pinned.
            if (existing >= 0) {
                return HudPinResult.Pinned;
            }
            if (_pinned.Count >= MaxPinnedCards) {
                return HudPinResult.Full;
            }
            _pinned.Add(instrumentId);
            Revision++;
            return HudPinResult.Pinned;
        }

        /// <summary>Pinned when unpinned, unpinned when pinned; returns the resulting state.</summary>
        public HudPinResult TogglePinned(string instrumentId) =>
            SetPinned(instrumentId, !IsPinned(instrumentId));

        /// <summary>The page the player last had open; an invalid id is stored as null.</summary>
        public string LastPage {
            get => _lastPage;
            set => _lastPage = HudInstrumentIds.IsValid(value) ? value : null;
        }

        /// <summary>
        /// Null means the instrument has no explicit frame, and its default placement applies.
        /// </summary>
        public HudWindowState Window(string instrumentId) =>
            _windows.TryGetValue(instrumentId, out var state) ? state : null;

        public void SetWindow(HudWindowState state) {
            // An invalid id is ignored.
            if (!HudInstrumentIds.IsValid(state.InstrumentId)) {
                return;
            }
            // An update to a window already here is compared by value; a new one is refused once MaxWindows are placed.
            if (_windows.TryGetValue(state.InstrumentId, out var existing)) {
                if (existing.Equals(state)) {
                    return;
                }
            }
            else if (_windows.Count >= MaxWindows) {
                return;
            }
            _windows[state.InstrumentId] = state;
            Revision++;
        }

        public void ForgetWindow(string instrumentId) {
            if (_windows.Remove(instrumentId)) {
                Revision++;
            }
        }

        /// <summary>The player's custom cards.</summary>
        public IReadOnlyList<CustomInstrumentDef> CustomWindows => _custom;

        /// <summary>
        /// Linear search; returns null when no card has this id.
        /// </summary>
        public CustomInstrumentDef CustomWindow(string defId) {
            for (int i = 0; i < _custom.Count; i++) {
                if (_custom[i].Id == defId) {
                    return _custom[i];
                }
            }
            return null;
        }

        /// <summary>Replaces any card with the same id. Refuses a new card once <see cref="MaxCustomWindows"/>
        /// already exist (an edit of an existing one always goes through).</summary>
        public bool SetCustomWindow(CustomInstrumentDef def) {
            if (!CustomInstrumentRules.IsValidId(def.Id)) {
                return false;
            }
            for (int i = 0; i < _custom.Count; i++) {
                if (_custom[i].Id == def.Id) {
                    // The same instance already stored counts as no change, so Revision stays put.
                    if (ReferenceEquals(_custom[i], def)) {
                        return true;
                    }
                    _custom[i] = def;
                    Revision++;
                    return true;
                }
            }
            if (_custom.Count >= MaxCustomWindows) {
                return false;
            }
            _custom.Add(def);
            Revision++;
            return true;
        }

        public void RemoveCustomWindow(string defId) {
            // SetCustomWindow keeps ids unique, so at most one card matches here.
            int index = -1;
            for (int i = 0; i < _custom.Count; i++) {
                if (_custom[i].Id == defId) {
                    index = i;
                }
            }
            if (index < 0) {
                return;
            }
            // The instrument id is read before RemoveAt. The card's frame, all-phases flag and
            // per-phase flags then go too, so no visibility entry outlives the card.
            string instrumentId = _custom[index].InstrumentId;
            _custom.RemoveAt(index);
            _windows.Remove(instrumentId);
            _shown.Remove(instrumentId);
            foreach (var overrides in _phases.Values) {
                overrides.Remove(instrumentId);
            }
            Revision++;
        }

        /// <summary>Whether the player has set any of this phase's windows.</summary>
        public bool IsCustom(HudContext context) => _phases.TryGetValue(context, out var o) && o.Count > 0;

        /// <summary>The layout-wide flag for an instrument, or null when none is set (the context's default
        /// then applies).</summary>
        public bool? ShownOverride(string instrumentId) =>
            _shown.TryGetValue(instrumentId, out bool shown) ? shown : null;

        public IReadOnlyDictionary<string, bool> ShownOverrides => _shown;

        /// <summary>The instruments the player chose to see (true) or hide (false) in this phase, over the default.</summary>
        public IReadOnlyDictionary<string, bool> PhaseOverrides(HudContext context) =>
            _phases.TryGetValue(context, out var o) ? o : EmptyOverrides;

        /// <summary>The instruments to show in this phase: the defaults, then the all-phases and per-phase choices,
        /// each kept only where <see cref="IsVisible"/> says so.</summary>
        public IReadOnlyList<string> VisibleIn(HudContext context) {
            // Any mutation since the last build makes every cached phase list stale. The list
            // returned is the cached instance itself, shared between callers until the next
            // mutation.
            if (_cacheRevision != Revision) {
                _visibleCache.Clear();
                _cacheRevision = Revision;
            }
            if (_visibleCache.TryGetValue(context, out var cached)) {
                return cached;
            }

            // Order is the phase defaults first, then all-phases ids, then this phase's ids, each
            // listed once. Example: defaults [orbit, minimap, stages], _shown {nav: true}, phase
            // {minimap: false} gives orbit, stages, nav.
            var result = new List<string>();
            var defaults = HudLayoutDefaults.VisibleIn(context, Touch);
            for (int i = 0; i < defaults.Count; i++) {
                AddIfVisible(result, context, defaults[i]);
            }
            foreach (string shownId in _shown.Keys) {
                AddIfVisible(result, context, shownId);
            }
            if (_phases.TryGetValue(context, out var overrides)) {
                foreach (string phaseId in overrides.Keys) {
                    AddIfVisible(result, context, phaseId);
                }
            }
            _visibleCache[context] = result;
            return result;
        }

        /// <summary>
        /// Contains is a linear scan, which stays cheap because each source holds at most
        /// MaxWindows ids.
        /// </summary>
        private void AddIfVisible(List<string> ids, HudContext context, string id) {
            if (!ids.Contains(id) && IsVisible(context, id)) {
                ids.Add(id);
            }
        }

        /// <summary>
        /// Precedence is per-phase choice, then the all-phases flag, then membership in the phase
        /// defaults.
        /// </summary>
        public bool IsVisible(HudContext context, string instrumentId) {
            if (_phases.TryGetValue(context, out var overrides) && overrides.TryGetValue(instrumentId, out bool shown)) {
                return shown;
            }
            if (_shown.TryGetValue(instrumentId, out bool global)) {
                return global;
            }
            var defaults = HudLayoutDefaults.VisibleIn(context, Touch);
            for (int i = 0; i < defaults.Count; i++) {
                if (defaults[i] == instrumentId) {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Shows or hides an instrument in every phase at once, clearing any per-phase choice for it.
        /// </summary>
        public void SetShown(string instrumentId, bool shown) {
            if (!HudInstrumentIds.IsValid(instrumentId)) {
                return;
            }
            // A change is either a missing entry or a different stored value.
            bool dirty = !_shown.TryGetValue(instrumentId, out bool current) || current != shown;
            // A new id is refused once _shown holds MaxWindows entries; the per-phase choices for
            // it are then left as they were.
            if (dirty && !_shown.ContainsKey(instrumentId) && _shown.Count >= MaxWindows) {
                return;
            }
            if (dirty) {
                _shown[instrumentId] = shown;
            }
            // Without this the all-phases choice would do nothing in any phase that already chose a value for it.
            foreach (var overrides in _phases.Values) {
                // |= makes removing a per-phase choice count as a change even when the all-phases
                // value was already equal.
                dirty |= overrides.Remove(instrumentId);
            }
            if (dirty) {
                Revision++;
            }
        }

        /// <summary>Same as <see cref="SetShown"/>.</summary>
        public void SetVisibleEverywhere(string instrumentId, bool visible) => SetShown(instrumentId, visible);

        public void SetVisible(HudContext context, string instrumentId, bool visible) {
            if (!HudInstrumentIds.IsValid(instrumentId)) {
                return;
            }
            // The phase dictionary is made on first use, and the id is always stored in it right
            // after, so IsCustom sees it.
            if (!_phases.TryGetValue(context, out var overrides)) {
                overrides = new Dictionary<string, bool>();
                _phases[context] = overrides;
            }
            if (overrides.TryGetValue(instrumentId, out bool current) && current == visible) {
                return;
            }
            // A new id is refused once this phase already holds MaxWindows choices.
            if (!overrides.ContainsKey(instrumentId) && overrides.Count >= MaxWindows) {
                return;
            }
            overrides[instrumentId] = visible;
            Revision++;
        }

        /// <summary>
        /// Replaces a phase's windows wholesale with <paramref name="instrumentIds"/> (the checkboxes), recording an
        /// explicit value for every other default too so a default that would otherwise show doesn't sneak back in.
        /// </summary>
        public void SetVisibleSet(HudContext context, IEnumerable<string> instrumentIds) {
            // The listed ids are capped at MaxWindows, invalid ones are skipped, and duplicates
            // collapse into one true entry.
            var overrides = new Dictionary<string, bool>();
            foreach (var id in instrumentIds) {
                if (overrides.Count >= MaxWindows) {
                    break;
                }
                if (HudInstrumentIds.IsValid(id)) {
                    overrides[id] = true;
                }
            }
            var defaults = HudLayoutDefaults.VisibleIn(context, Touch);
            foreach (string id in defaults) {
                if (!overrides.ContainsKey(id)) {
                    overrides[id] = false;
                }
            }
            // Instruments set for all phases are hidden here too unless listed.
            foreach (string id in _shown.Keys) {
                if (!overrides.ContainsKey(id)) {
                    overrides[id] = false;
                }
            }
            // The old choices for this phase are dropped, not merged, and Revision is bumped even
            // when the result matches them.
            _phases[context] = overrides;
            Revision++;
        }

        public void ResetContext(HudContext context) {
            // With the phase's choices gone, the all-phases flags and defaults apply again.
            if (_phases.Remove(context)) {
                Revision++;
            }
        }

        public void ResetAll() {
            _windows.Clear();
            _shown.Clear();
            _phases.Clear();
            _pinned.Clear();
            _lastPage = null;
            _simple = false;
            _scalePercent = DefaultScalePercent;
            _touchReadoutBackdrop = 0;
            _portraitSheetPosition = null;
            _landscapeSheetPosition = null;
            Revision++;
        }

        /// <summary>
        /// Each collection is rebuilt under this layout's own caps. Phase dictionaries are copied
        /// into new ones, so later per-phase edits on either layout don't reach the other.
        /// </summary>
        public void CopyFrom(HudLayout source) {
            _windows.Clear();
            foreach (var w in source.Windows) {
                if (_windows.Count >= MaxWindows) {
                    break;
                }
                _windows[w.InstrumentId] = w;
            }
            _shown.Clear();
            foreach (var (id, visible) in source.ShownOverrides) {
                _shown[id] = visible;
            }
            _phases.Clear();
            // Only phases with at least one choice are copied, so no empty phase entry is created.
            foreach (var context in HudContexts.All) {
                if (source.IsCustom(context)) {
                    _phases[context] = new Dictionary<string, bool>(source.PhaseOverrides(context));
                }
            }
            _custom.Clear();
            foreach (var def in source.CustomWindows) {
                if (_custom.Count >= MaxCustomWindows) {
                    break;
                }
                _custom.Add(def);
            }
            _pinned.Clear();
            // Stops at MaxPinnedCards and drops invalid or repeated ids, keeping the source's
            // order.
            for (int i = 0; i < source.PinnedCards.Count && _pinned.Count < MaxPinnedCards; i++) {
                string id = source.PinnedCards[i];
                if (HudInstrumentIds.IsValid(id) && !_pinned.Contains(id)) {
                    _pinned.Add(id);
                }
            }
            _lastPage = source.LastPage;
            _simple = source.Simple;
            _scalePercent = source.ScalePercent;
            // Backdrop and sheet positions travel only between two touch layouts; otherwise they
            // are reset.
            _touchReadoutBackdrop = Touch && source.Touch ? source.TouchReadoutBackdrop : 0;
            _portraitSheetPosition = Touch && source.Touch ? source.SheetPosition(portrait: true) : null;
            _landscapeSheetPosition = Touch && source.Touch ? source.SheetPosition(portrait: false) : null;
            Revision++;
        }

        /// <summary>True when every field still holds its default: no window placed, no visibility changed,
        /// no custom or pinned card, no last page, simple off, default scale, and no backdrop or sheet position.</summary>
        public bool IsDefault =>
            _windows.Count == 0 &&
            _shown.Count == 0 &&
            _phases.Count == 0 &&
            !_simple &&
            _scalePercent == DefaultScalePercent &&
            _custom.Count == 0 &&
            _pinned.Count == 0 &&
            _lastPage == null &&
            _touchReadoutBackdrop == 0 &&
            _portraitSheetPosition == null &&
            _landscapeSheetPosition == null;

        public static int ClampScale(int percent) => Math.Clamp(percent, MinScalePercent, MaxScalePercent);

        /// <summary>
        /// The input is clamped to ±1,000,000 first, so the int cast can't overflow. Examples: 130
        /// gives 100, 300 gives 230.8, rounded to 231 and clamped to 200, and 50 gives 38, clamped
        /// to 50.
        /// </summary>
        public static int FromLegacyDesktopPercent(double legacyPercent) =>
            ClampScale((int)Math.Round(Math.Clamp(legacyPercent, -1_000_000, 1_000_000) / LegacyDesktopScaleFactor, MidpointRounding.AwayFromZero));

        /// <summary>
        /// Snaps to the nearest 5 % step above MinScalePercent. Example: 103 gives 50 + round(53 /
        /// 5) * 5 = 50 + 11 * 5 = 105, and 52 gives 50.
        /// </summary>
        public static int SnapScale(int percent) {
            int clamped = Math.Clamp(percent, MinScalePercent, MaxScalePercent);
            return MinScalePercent + (int)Math.Round((clamped - MinScalePercent) / (double)ScaleStepPercent) * ScaleStepPercent;
        }

        private static readonly IReadOnlyDictionary<string, bool> EmptyOverrides = new Dictionary<string, bool>();
    }
}
