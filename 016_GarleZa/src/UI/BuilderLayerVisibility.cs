using System.Collections.Generic;
using System.Globalization;
using GarleZa.Core.Rocket.Blueprint;
using GarleZa.Core.Rocket.Decal;

namespace GarleZa.UI;

/// <summary>
/// Per-editor-session fade state for the Builder's layer panel: which layers are hidden, which are
/// translucent, by how much. NOT blueprint state: nothing here is saved or undone.
/// </summary>
internal sealed class BuilderLayerVisibility
{
    /// <summary>Lowest per-layer fade opacity offered; 1 = fully visible. Below this, a layer is hidden outright.</summary>
    public const float MinOpacity = 0.01f;

    /// <summary>
    /// Layers hidden this session. IsHidden checks Count first, so the common nothing-hidden case
    /// skips the hash lookup.
    /// </summary>
    private readonly HashSet<int> _hidden = new();
    /// <summary>
    /// Holds only layers faded below 1. A fully opaque layer has no entry, so Count &gt; 0 means
    /// "some layer is translucent".
    /// </summary>
    private readonly Dictionary<int, float> _opacity = new();

    /// <summary>
    /// Monotonic stamp that bumps on every visible change (fade, toggle, stack move, reset, prune,
    /// remap), so consumers holding derived state can spot a stale cache with one int compare.
    /// </summary>
    public int Generation { get; private set; }

    /// <summary>Fade of a layer: 1 when it has none, fully visible.</summary>
    public float OpacityOf(int layer) =>
        _opacity.TryGetValue(layer, out float o) ? o : 1f;

    /// <summary>Fade of the layer a part sits on: 1 while no layer is faded.</summary>
    public float OpacityOf(GridPart part) =>
        _opacity.Count != 0 ? OpacityOf(part.Layer) : 1f;

    /// <summary>True while at least one layer is translucent.</summary>
    public bool AnyTranslucent => _opacity.Count > 0;

    /// <summary>
    /// Move a layer's fade, clamped to [<see cref="MinOpacity"/>, 1]; 1 clears it (fully opaque).
    /// Returns whether anything changed.
    /// </summary>
    public bool SetOpacity(int layer, float opacity)
    {
        // For example, 0 becomes 0.01 and 1.5 becomes 1.
        float o = System.Math.Clamp(opacity, MinOpacity, 1f);
        // Full opacity is stored as no entry at all, never as 1, which keeps the Count rule on
        // _opacity true.
        if (o >= 1f)
        {
            // Already absent means it was already opaque: no change, so Generation is left alone.
            if (!_opacity.Remove(layer)) return false;
        }
        else
        {
            // An equal value is a no-op and must not bump Generation.
            if (_opacity.TryGetValue(layer, out var cur) && cur == o) return false;
            _opacity[layer] = o;
        }
        Generation++;
        return true;
    }

    /// <summary>A layer's fade-slider position: 0 while hidden, else its opacity.</summary>
    public float SliderOpacity(int layer) => IsHidden(layer) ? 0f : OpacityOf(layer);

    /// <summary>
    /// Drag of a layer's fade slider: slid below its floor hides the layer (via
    /// <see cref="SetHidden"/>); above the floor unhides and sets its fade, so a drag back up shows it again.
    /// </summary>
    public bool SetSliderOpacity(int layer, float value)
    {
        // The non-short-circuit | makes both calls run, so the layer is hidden and its fade reset
        // even when hiding changed nothing.
        if (value < MinOpacity)
        {
            bool hid = SetHidden(layer, true);
            return SetOpacity(layer, 1f) | hid; // reset a hidden layer's fade
        }
        // Unhide before setting the fade. | again runs both steps whatever the first returns.
        bool unhid = SetHidden(layer, false);
        return SetOpacity(layer, value) | unhid;
    }

    /// <summary>
    /// Reset the whole session state: show every layer, clear every fade. Returns whether anything changed.
    /// </summary>
    public bool Reset()
    {
        // Nothing stored means nothing to clear, and Generation stays put.
        if (_hidden.Count == 0 && _opacity.Count == 0) return false;
        _hidden.Clear();
        _opacity.Clear();
        Generation++;
        return true;
    }

    /// <summary>True while any layer is hidden.</summary>
    public bool AnyHidden => _hidden.Count > 0;

    /// <summary>Number of layers currently hidden.</summary>
    public int HiddenCount => _hidden.Count;

    /// <summary>Whether a layer's parts are left out of the editor's live preview.</summary>
    public bool IsHidden(int layer) => _hidden.Count > 0 && _hidden.Contains(layer);

    /// <summary>Whether a part sits on a hidden layer and so drops out of the editor's live preview.</summary>
    public bool IsHidden(GridPart part) => IsHidden(part.Layer);

    /// <summary>Set a layer's hidden flag; returns true only when the stored state actually changed.</summary>
    public bool SetHidden(int layer, bool hidden)
    {
        // HashSet Add and Remove report whether membership changed, so Generation only moves on a
        // real change.
        bool changed = hidden ? _hidden.Add(layer) : _hidden.Remove(layer);
        if (changed) Generation++;
        return changed;
    }

    /// <summary>Flip a layer's hidden flag and return whether the stored state changed.</summary>
    public bool Toggle(int layer)
    {
        return SetHidden(layer, !IsHidden(layer));
    }

    /// <summary>Show every layer. Returns whether anything changed.</summary>
    public bool ShowAll()
    {
        if (_hidden.Count == 0) return false;
        _hidden.Clear();
        Generation++;
        return true;
    }

    /// <summary>Hide every layer in use: a clean slate to build the next layer in isolation.</summary>
    public bool HideAll(IReadOnlyList<BuilderLayerEntry> inUse)
    {
        // |= keeps visiting every layer after the first change. An empty list or all-hidden layers
        // return false.
        bool changed = false;
        for (int i = 0; i < inUse.Count; i++)
            changed |= SetHidden(inUse[i].Layer, true);
        return changed;
    }

    /// <summary>Show only <paramref name="layer"/>; soloing the sole shown layer shows everything instead, so the button always helps.</summary>
    public bool Solo(int layer, IReadOnlyList<BuilderLayerEntry> inUse)
    {
        // Going back from solo uses ShowAll, which also drops hidden flags for layers outside
        // inUse.
        if (IsSoloed(layer, inUse)) return ShowAll();
        // The soloed layer is unhidden first. With a single layer in use, this is the only change.
        bool changed = SetHidden(layer, false);
        for (int i = 0; i < inUse.Count; i++)
            if (inUse[i].Layer != layer)
                changed |= SetHidden(inUse[i].Layer, true);
        return changed;
    }

    /// <summary>
    /// Whether <paramref name="layer"/> is the only shown layer (with more than one layer in use).
    /// Fewer than two layers in use never count as soloed.
    /// </summary>
    public bool IsSoloed(int layer, IReadOnlyList<BuilderLayerEntry> inUse)
    {
        // Soloing needs the layer shown and at least one other in-use layer hidden.
        if (inUse.Count < 2 || IsHidden(layer)) return false;
        bool any = false;
        for (int i = 0; i < inUse.Count; i++)
        {
            if (inUse[i].Layer == layer) any = true;
            else if (!IsHidden(inUse[i].Layer)) return false;
        }
        // any stays false when layer is not in inUse, so a stray layer never reads as soloed.
        return any;
    }

    /// <summary>The soloed layer while some layers are hidden and exactly one is shown, else null.</summary>
    public int? SoloedLayer(IReadOnlyList<BuilderLayerEntry> inUse)
    {
        // With nothing hidden and two or more layers in use, every layer is shown, so none can be
        // soloed.
        if (_hidden.Count == 0) return null;
        for (int i = 0; i < inUse.Count; i++)
            if (IsSoloed(inUse[i].Layer, inUse)) return inUse[i].Layer;
        return null;
    }

    /// <summary>How many of the used layers are still shown.</summary>
    public int VisibleCount(IReadOnlyList<BuilderLayerEntry> inUse)
    {
        int n = 0;
        for (int i = 0; i < inUse.Count; i++)
            if (!IsHidden(inUse[i].Layer)) n++;
        return n;
    }

    /// <summary>
    /// The layer a blanket "Merge visible" folds the shown layers onto: the shown one nearest the main (lowest absolute; ties go toward the front). Null when fewer than two are shown (nothing to fold).
    /// </summary>
    public int? MergeTarget(IReadOnlyList<BuilderLayerEntry> inUse)
    {
        if (VisibleCount(inUse) < 2) return null;
        int? best = null;
        for (int i = 0; i < inUse.Count; i++)
        {
            int l = inUse[i].Layer;
            if (IsHidden(l)) continue;
            // A candidate is skipped when it is farther from 0, or equally far and not above best.
            // inUse is front-most first, so with 2, -2 and -3 shown, the result is 2.
            if (best is int b && (System.Math.Abs(l) > System.Math.Abs(b)
                || (System.Math.Abs(l) == System.Math.Abs(b) && l <= b))) continue;
            best = l;
        }
        return best;
    }

    /// <summary>
    /// Re-key every stored layer through a layer remap (old -> new). Layers missing from the map keep
    /// their key. Returns true when anything changed, so the caller re-renders previews.
    /// </summary>
    public bool Remap(IReadOnlyDictionary<int, int> oldToNew)
    {
        // Empty state gives nothing to re-key, and there is no Generation bump.
        if (_hidden.Count == 0 && _opacity.Count == 0) return false;
        bool changed = false;

        // Built into a fresh set, so chained moves like {1→2, 2→3} don't clash with keys still
        // being read. Two old keys landing on one new key merge into one.
        var remapped = new HashSet<int>();
        foreach (var l in _hidden)
            remapped.Add(oldToNew.TryGetValue(l, out var n) ? n : l);
        // A map that leaves every stored key in place is not a change.
        if (!remapped.SetEquals(_hidden))
        {
            _hidden.Clear(); _hidden.UnionWith(remapped);
            changed = true;
        }
        if (_opacity.Count > 0)
        {
            // If two faded layers map to the same new key, the one enumerated later keeps its
            // fade.
            var opacities = new Dictionary<int, float>(_opacity.Count);
            foreach (var (l, o) in _opacity)
                opacities[oldToNew.TryGetValue(l, out var n) ? n : l] = o;
            // A lower count catches merged keys. The loop catches moved keys or changed values.
            bool differs = opacities.Count != _opacity.Count;
            foreach (var (l, o) in opacities) differs |= !_opacity.TryGetValue(l, out var cur) || cur != o;
            if (differs)
            {
                _opacity.Clear();
                foreach (var (l, o) in opacities) _opacity[l] = o;
                changed = true;
            }
        }
        if (!changed) return false;
        Generation++;
        return true;
    }

    /// <summary>
    /// Layer re-keying for a stack move: the in-use layers reordered by lifting
    /// <paramref name="from"/> to sit at <paramref name="to"/>, then each given a new stack index by
    /// its position. Empty when there is nothing to move. The old-to-new map feeds <see cref="Remap"/>.
    /// </summary>
    public static Dictionary<int, int> Restack(IReadOnlyList<BuilderLayerEntry> inUse,
        int from, int to)
    {
        var map = new Dictionary<int, int>();
        // A no-op or out-of-range move returns an empty map, and Remap treats that as no change.
        if (from == to || from < 0 || to < 0 || from >= inUse.Count || to >= inUse.Count) return map;
        var seq = new List<int>(inUse.Count);
        for (int i = 0; i < inUse.Count; i++) seq.Add(inUse[i].Layer);
        // For example, [2, 1, 0, -1] with from 0 and to 2 becomes [1, 0, 2, -1].
        int moved = seq[from];
        seq.RemoveAt(from);
        seq.Insert(to, moved);

        // New stack index per position, front-most first: counted from the main layer's position
        // when the main is in use, else the fronts take the positive indices and the backs the
        // negative ones, skipping 0. The whole run is then shifted back inside [-16, 16].
        var newRank = new int[seq.Count];
        // Ranks run mainIdx - i, so the main gets 0 before any shift. The example above ranks [1,
        // 0, -1, -2], giving 2→-1 and -1→-2.
        int mainIdx = seq.IndexOf(0);
        if (mainIdx >= 0)
            for (int i = 0; i < newRank.Length; i++) newRank[i] = mainIdx - i;
        else
        {
            // Counted on inUse, but seq holds the same layers, so the count is the same. For
            // example, seq [3, 1, -2] with two fronts ranks [2, 1, -1].
            int fronts = 0;
            for (int i = 0; i < inUse.Count; i++)
                if (inUse[i].Layer > 0) fronts++;
            for (int i = 0; i < newRank.Length; i++)
                newRank[i] = i < fronts ? fronts - i : fronts - i - 1; // 0 stays free for the main
        }
        int shift = 0;
        // Ranks descend, so only the first can pass 16 and only the last can pass -16. A main at
        // position 20 gives a shift of -4, which moves the main's rank too.
        if (newRank[0] > 16) shift = 16 - newRank[0];
        else if (newRank[newRank.Length - 1] < -16) shift = -16 - newRank[newRank.Length - 1];
        for (int i = 0; i < seq.Count; i++) map[seq[i]] = newRank[i] + shift;
        return map;
    }

    /// <summary>
    /// Where Bring to Front / Send to Back puts a part: one step past the other parts' most front
    /// (<paramref name="front"/>) or most behind layer <paramref name="othersExtreme"/>.
    /// null for no move: no other parts, a part already past that end, or a clamped target equal
    /// to the part's own layer.
    /// </summary>
    public static int? PastStack(int layer, int? othersExtreme, bool front)
    {
        // No other parts means there is nothing to move past.
        if (othersExtreme is not int extreme) return null;
        // A layer equal to the extreme still moves one past it. Only one strictly beyond stays
        // put.
        if (front ? layer > extreme : layer < extreme) return null;
        // For example, front with layer 1 and extreme 3 gives 4. At the stack's limit, the clamp
        // can hand back the part's own layer.
        int target = GridPart.ClampLayer(front ? extreme + 1 : extreme - 1);
        return target == layer ? null : target;
    }

    /// <summary>
    /// Drop this session's hidden flags and fades for layers that no longer have parts, so a
    /// vanished layer doesn't count among the hidden ones. False when nothing changed.
    /// </summary>
    public bool Prune(IReadOnlyList<BuilderLayerEntry> inUse)
    {
        // Neither collection is touched when both are empty.
        if (_hidden.Count == 0 && _opacity.Count == 0) return false;
        int n = _hidden.RemoveWhere(layer => Emptied(layer, inUse));
        // Allocated only once a stale fade turns up.
        List<int>? stale = null;
        foreach (var l in _opacity.Keys)
            if (Emptied(l, inUse)) (stale ??= new()).Add(l);
        if (stale != null)
        {
            foreach (var l in stale) _opacity.Remove(l);
            n += stale.Count;
        }
        if (n == 0) return false;
        Generation++;
        return true;
    }

    /// <summary>
    /// A linear scan of inUse for each stored layer checked.
    /// </summary>
    private static bool Emptied(int layer, IReadOnlyList<BuilderLayerEntry> inUse)
    {
        for (int i = 0; i < inUse.Count; i++)
            if (inUse[i].Layer == layer) return false;
        return true;
    }

    /// <summary>
    /// Unhide every hidden layer the given parts sit on and return those layers, front-most first.
    /// Null when no layer was revealed.
    /// </summary>
    public List<int>? RevealLayersOf(IEnumerable<GridPart> parts)
    {
        // Nothing hidden means nothing to reveal, and parts is not enumerated.
        if (_hidden.Count == 0) return null;
        List<int>? layers = null;
        // SetHidden is true only on the first unhide, so each layer is listed once however many
        // parts sit on it.
        foreach (var part in parts)
            if (SetHidden(part.Layer, false))
                (layers ??= new()).Add(part.Layer);
        // Front-most first (descending), the order the rest of the app uses for a stack.
        layers?.Sort(static (a, b) => b.CompareTo(a));
        return layers;
    }

    /// <summary>Whether the decal's parts are all hidden away: it is then left off the live preview too.</summary>
    public bool IsDecalHidden(Decal decal, GridBlueprint blueprint)
    {
        // With no hidden layers, no decal can be hidden.
        if (_hidden.Count == 0) return false;
        bool anyResolved = false;
        IReadOnlyList<string>? targets = decal.TargetPartInstanceIds;
        // One shown, resolvable target keeps the decal visible. Ids that don't resolve are
        // ignored. If none resolve, the anchor decides.
        if (targets is not null && targets.Count > 0)
        {
            for (int i = 0; i < targets.Count; i++)
            {
                GridPart? part = blueprint.ByInstanceId(targets[i]);
                if (part is null) continue;
                if (!IsHidden(part)) return false;
                anyResolved = true;
            }
            if (anyResolved) return true;
        }
        // The anchor is used when there are no targets or none resolve. An anchor that doesn't
        // resolve leaves the decal shown.
        string? anchor = decal.AnchorPartInstanceId;
        if (anchor is not null)
        {
            GridPart? part = blueprint.ByInstanceId(anchor);
            if (part is not null) return IsHidden(part);
        }
        return false;
    }

    // -- Naming: shown layers, duplicate handling, and how names ride layer re-keying.

    /// <summary>The layers the blueprint actually uses, each with its part count, in stack order.</summary>
    public static List<BuilderLayerEntry> InUse(GridBlueprint blueprint)
    {
        // Ascending keys here. The reverse below gives the front-most-first order that
        // MergeTarget's tie rule and Restack rely on.
        var counts = new SortedDictionary<int, int>();
        IReadOnlyList<GridPart> parts = blueprint.Parts;
        for (int i = 0; i < parts.Count; i++)
        {
            int l = parts[i].Layer;
            counts[l] = counts.TryGetValue(l, out var c) ? c + 1 : 1;
        }
        var result = new List<BuilderLayerEntry>(counts.Count);
        foreach (var (layer, count) in counts)
            result.Add(new BuilderLayerEntry(layer, count));
        result.Reverse(); // front-most first
        return result;
    }

    /// <summary>A layer's fixed name: "Main" for 0, "Front n" above it, "Back n" below it.</summary>
    public static string Name(int layer) => layer == 0 ? Loc.T("Main") : layer > 0
        ? Loc.F("Front {0}", layer)
        : Loc.F("Back {0}", -layer);

    /// <summary>A layer's name as this session shows it: its custom label when it has one, else <see cref="Name"/>.</summary>
    public static string DisplayName(int layer, IReadOnlyDictionary<int, string> names) =>
        names.TryGetValue(layer, out var custom) ? custom : Name(layer);

    /// <summary>
    /// What a rename should actually store for <paramref name="layer"/>: the wanted text cleaned
    /// the way blueprint editors store it, then made distinct from every other layer in use's shown
    /// name (case exact) with a " (n)" tag. Null when the text cleans to nothing or to the layer's
    /// fixed name: clearing a rename removes it.
    /// </summary>
    public static string? UniqueName(string wanted, int layer,
        IReadOnlyList<BuilderLayerEntry> inUse, IReadOnlyDictionary<int, string> names)
    {
        string? clean = GridBlueprint.CleanLayerName(wanted);
        if (clean is null || clean == Name(layer)) return null; // renaming back to the fixed name is just clearing the override
        // Ordinal comparison: "main" and "Main" are different names.
        var taken = new HashSet<string>(System.StringComparer.Ordinal);
        for (int i = 0; i < inUse.Count; i++)
            if (inUse[i].Layer != layer) taken.Add(DisplayName(inUse[i].Layer, names));
        if (!taken.Contains(clean)) return clean;
        // Tries " (1)", " (2)", and so on. taken is finite, so some tag is always free.
        for (int suffix = 1; ; suffix++)
        {
            string tag = " (" + suffix.ToString(CultureInfo.InvariantCulture) + ")";
            // Keeps the candidate within 32 characters. For example, " (1)" is 4 characters, which
            // leaves a head of up to 28.
            int budget = 32 - tag.Length;
            string head = clean.Length > budget ? clean[..budget] : clean;
            // A cut between a surrogate pair would leave a lone high surrogate.
            if (head.Length > 0 && char.IsHighSurrogate(head[^1])) head = head[..^1];
            // A cut that lands on a space would otherwise put a double space before the tag.
            string candidate = head.TrimEnd() + tag;
            if (!taken.Contains(candidate)) return candidate;
        }
    }

    /// <summary>The name with a trailing " (n)" duplicate tag removed; unchanged when it has none.</summary>
    public static string BaseName(string name)
    {
        // The shortest tagged name is one character plus " (n)", for example "A (1)".
        if (name.Length < 5 || name[^1] != ')') return name;
        int tag = name.LastIndexOf(" (", System.StringComparison.Ordinal);
        // Rejects names that are only a tag, and "()" with no digits between the brackets.
        if (tag <= 0 || tag + 2 >= name.Length - 1) return name;
        for (int i = tag + 2; i < name.Length - 1; i++)
            if (name[i] is < '0' or > '9') return name;
        // For example, "Fuel (12)" becomes "Fuel".
        return name[..tag];
    }

    /// <summary>
    /// Layer names through a layer re-key, the shape <see cref="Remap"/> gives the fade state: each
    /// name follows its layer to the layer's new key; names whose layer is not in the map are dropped.
    /// </summary>
    public static Dictionary<int, string> RemapNames(IReadOnlyDictionary<int, string> names,
        IReadOnlyDictionary<int, int> oldToNew)
    {
        // Unlike Remap, keys missing from the map are dropped, not kept. A Restack map only lists
        // layers in use.
        var remapped = new Dictionary<int, string>(names.Count);
        foreach (var (layer, name) in names)
            if (oldToNew.TryGetValue(layer, out var n)) remapped[n] = name;
        return remapped;
    }
}
