/*
 * Expands a compound catalog part into its root plus one part per recipe child, laid out at the
 * root's current size, mirror and rotation, and keeps such compounds in step when the root
 * changes. Every part of a compound carries a CompoundRootId equal to the root's InstanceId.
 * Instantiate computes the layout with RecipeScale and ScaledCentre. FollowRoot and
 * RefreshWinchCables run it again and copy placement onto existing children matched by id or
 * catalog, and FollowRoot then lets CarryHung move structure that touches them. For winch
 * compounds, WinchCable finds the rope child and WithCableLength resizes it while moving the other
 * children.
 */
using GarleZa.Core.Rocket.Parts;

namespace GarleZa.Core.Rocket.Blueprint;

public static class CompoundParts
{
    /// <summary>
    /// Tolerance for treating a scale as exactly 1, and for absorbing float error when winch limits
    /// are divided by a step before Math.Ceiling and Math.Floor.
    /// </summary>
    private const double SizeEpsilon = 1e-9;

    /// <summary>
    /// Resolves a recipe child as a standalone part with its own catalog id, variant and any sizes
    /// the recipe sets; null means the catalog cannot resolve it.
    /// </summary>
    private static PartDef? ChildDefinition(CompoundPartChild child) => PartCatalog.Resolve(new GridPart
    {
        CatalogId = child.CatalogId,
        VariantId = child.VariantId,
        WidthMetres = child.WidthMetres,
        HeightMetres = child.HeightMetres
    });

    /// <summary>
    /// Instantiate dereferences every child's definition and throws on nesting, so callers check
    /// this first. It is true for a non-compound part or one whose children all resolve to
    /// non-compound parts, and an empty child list passes.
    /// </summary>
    public static bool CanInstantiate(PartDef def)
    {
        if (def.Compound is null) return true;
        foreach (var child in def.Compound.Children)
        {
            var childDef = ChildDefinition(child);
            if (childDef is null || childDef.Compound is not null) return false;
        }
        return true;
    }

    /// <summary>
    /// Compares the root resolved at its own size with the same catalog id and variant resolved at
    /// nominal size. A 3.2 m wide root over a 1.6 m nominal width gives ScaleX 2, equal heights
    /// give ScaleY 1, and Factor is the smaller, 1. Anything unresolved or of non-positive size
    /// yields (1, 1, 1).
    /// </summary>
    public static (double ScaleX, double ScaleY, double Factor) RecipeScale(GridPart root)
    {
        var recipe = PartCatalog.Resolve(root);
        var nominal = PartCatalog.Resolve(new GridPart { CatalogId = root.CatalogId, VariantId = root.VariantId });
        if (recipe is null || nominal is null || nominal.Width <= 0 || nominal.Height <= 0 ||
            recipe.Width <= 0 || recipe.Height <= 0)
            return (1, 1, 1);

        double scaleX = recipe.Width / nominal.Width, scaleY = recipe.Height / nominal.Height;
        // Snapping near-unit ratios to exactly 1 lets the != 1 checks in Instantiate skip
        // rescaling for float noise.
        if (Math.Abs(scaleX - 1) < SizeEpsilon) scaleX = 1;
        if (Math.Abs(scaleY - 1) < SizeEpsilon) scaleY = 1;
        return (scaleX, scaleY, Math.Min(scaleX, scaleY));
    }

    /// <summary>
    /// Maps a child's centre from the nominal recipe to the scaled one: inside [0, bound] it
    /// stretches by s, and past either end only the overhang scales by k. With bound 8, s 2 and k
    /// 1, centre 4 gives 8, centre 10 gives 16 + 2 = 18, and centre -2 stays -2.
    /// </summary>
    private static double ScaledCentre(double centre, double bound, double s, double k)
    {
        if (centre < 0) return centre * k;
        if (centre <= bound) return centre * s;
        return bound * s + (centre - bound) * k;
    }

    /// <summary>
    /// Returns the root, tagged as its own compound root, followed by one part per recipe child in
    /// recipe order. Index 0 is the root, which FollowRoot and RefreshWinchCables rely on. A
    /// non-compound part comes back alone and untagged.
    /// </summary>
    public static List<GridPart> Instantiate(GridPart root)
    {
        var recipe = PartCatalog.Resolve(root);
        if (recipe.Compound is null) return [root];

        var result = new List<GridPart>(recipe.Compound.Children.Count + 1)
            { new(root) { CompoundRootId = root.InstanceId } };
        var (scaleX, scaleY, scaleFactor) = RecipeScale(root);

        for (int i = 0; i < recipe.Compound.Children.Count; i++)
        {
            var child = recipe.Compound.Children[i];
            var childDef = ChildDefinition(child)!;
            if (childDef.Compound is not null) throw new InvalidOperationException("Compound recipes cannot nest.");

            double? childWidth = child.WidthMetres, childHeight = child.HeightMetres;
            PartDef def = childDef;
            if (scaleFactor != 1)
            {
                // Child sizes follow the uniform factor rather than the per-axis scales, so a
                // child keeps its aspect ratio: under Factor 2 a 1.6 m child becomes 3.2 m after
                // quantizing. A rescaled definition that fails to resolve falls back to the
                // nominal one.
                childWidth = GridPart.NormalizeFreeSizeMetres(PartPlacement.Quantize(childDef.Width * scaleFactor), true);
                childHeight = GridPart.NormalizeFreeSizeMetres(PartPlacement.Quantize(childDef.Height * scaleFactor), true);
                def = PartCatalog.Resolve(new GridPart
                {
                    CatalogId = child.CatalogId, VariantId = child.VariantId,
                    WidthMetres = childWidth, HeightMetres = childHeight
                }) ?? childDef;
            }

            // From here on, positions and extents are in 0.2 m cells. w and h are the child's
            // extent, swapped for odd rotations, and rx and ry are its cell offset inside the
            // recipe.
            double childQuantum = 0.2;
            bool swap = (child.Rotation & 1) == 1;
            double w = (swap ? def.Height : def.Width) / childQuantum, h = (swap ? def.Width : def.Height) / childQuantum;
            double rx = child.GridX, ry = child.GridY;

            // cw and ch are the whole recipe's extent in cells at the root's current size; the
            // mirror and rotation steps reflect around them.
            double cw = recipe.Width / childQuantum, ch = recipe.Height / childQuantum;
            if (scaleX != 1 || scaleY != 1)
            {
                // Re-centres the child. Its nominal centre, which is the offset plus half the
                // nominal extent, goes through ScaledCentre with the nominal recipe extent cw /
                // scaleX as bound. The result is quantized in metres, and the new half-extent is
                // subtracted to give the offset.
                double nw = (swap ? childDef.Height : childDef.Width) / childQuantum;
                double nh = (swap ? childDef.Width : childDef.Height) / childQuantum;
                rx = PartPlacement.Quantize(ScaledCentre(rx + nw * 0.5, cw / scaleX, scaleX, scaleFactor) * childQuantum) / childQuantum - w * 0.5;
                ry = PartPlacement.Quantize(ScaledCentre(ry + nh * 0.5, ch / scaleY, scaleY, scaleFactor) * childQuantum) / childQuantum - h * 0.5;
            }

            var (rotation, mirror) = (child.Rotation, child.Mirrored);
            if (root.Mirrored)
            {
                // Reflects across the recipe's width, so with cw 8, rx 1 and w 2 the child moves
                // to 5; its own orientation is flipped to match.
                rx = cw - rx - w;
                (rotation, mirror) = PartOrientation.ComposeScreenFlipH(rotation, mirror);
            }
            // Applies the root's quarter turns one at a time, rotating the recipe extent too so
            // each later turn uses the right width. For example, rx 1, ry 3, cw 8 and w 2 become
            // (3, 5).
            for (int q = 0; q < (root.Rotation & 3); q++)
            {
                // A 90° turn maps local cell (x, y) to (y, W - x - w); the extent swaps with it.
                (rx, ry) = (ry, cw - rx - w);
                (w, h) = (h, w);
                (cw, ch) = (ch, cw);
                (rotation, mirror) = PartOrientation.ComposeRotateCW(rotation, mirror);
            }

            // Replica ids join the root id and the recipe child key, so instantiating the same
            // root again yields the same ids; FollowRoot's first matching pass depends on this.
            var replica = new GridPart
            {
                InstanceId = root.InstanceId + ":" + child.Key,
                CompoundRootId = root.InstanceId,
                CatalogId = child.CatalogId,
                VariantId = child.VariantId,
                WidthMetres = childWidth,
                HeightMetres = childHeight,
                Rotation = rotation,
                Mirrored = mirror
            };
            // An offset that is not whole cells is placed in metres from the root's origin.
            // Otherwise the child sits at the root's grid cell plus the rounded offset and takes
            // the root's precise flag and metre offsets.
            if (!PartPlacement.IsWholeCells(rx * childQuantum) || !PartPlacement.IsWholeCells(ry * childQuantum))
                result.Add(PartPlacement.PlacedAt(replica, def, root.OriginXMetres + rx * childQuantum, root.OriginYMetres + ry * childQuantum));
            else
                result.Add(new GridPart(replica)
                {
                    GridX = root.GridX + (long)Math.Round(rx),
                    GridY = root.GridY + (long)Math.Round(ry),
                    Precise = root.Precise,
                    OffsetXMetres = root.OffsetXMetres,
                    OffsetYMetres = root.OffsetYMetres
                });
        }
        return result;
    }

    /// Re-lays a compound's children around its root's current size: the recipe is instantiated
    /// again and its replicas are matched to the existing children by instance id, then by catalog
    /// and variant, so the children keep their own ids and other fields. A winch cable keeps its
    /// length, scaled with the recipe, and structure hung on the compound moves along with it.
    public static GridBlueprint FollowRoot(GridBlueprint before, GridBlueprint after, string rootId)
    {
        var newRoot = after.ByInstanceId(rootId);
        // Only a part that is its own compound root is re-laid; any other id returns the blueprint
        // as it is.
        if (newRoot is null || newRoot.CompoundRootId != rootId) return after;
        var def = PartCatalog.Resolve(newRoot);
        if (def is null || def.Compound is null || !CanInstantiate(def)) return after;
        // With no prior root, the new root stands in, which makes the cable's length ratio exactly
        // 1.
        var oldRoot = before.ByInstanceId(rootId) ?? newRoot;
        double? cableLength = null;
        var oldCable = WinchCable(before, oldRoot);
        if (oldCable is not null)
        {
            var cableDef = PartCatalog.Resolve(oldCable);
            if (cableDef is not null)
            {
                // The cable keeps its length, scaled by the change of the recipe's scale factor.
                double lengthScale = RecipeScale(newRoot).Factor / RecipeScale(oldRoot).Factor;
                // A ratio that is not finite or not positive keeps the old length. Otherwise, a
                // 3.0 m cable becomes 6.0 m when the factor doubles from 1 to 2.
                cableLength = CableLength(cableDef, oldCable)
                    * (double.IsFinite(lengthScale) && lengthScale > 0 ? lengthScale : 1);
            }
        }

        var replicas = Instantiate(newRoot);
        var used = new Dictionary<string, GridPart>();
        var claimed = new bool[replicas.Count];
        // Pass 0 matches non-root children to replicas by their generated id, and pass 1 matches
        // by catalog and variant. claimed stops one replica from serving two children, used stops
        // one child from taking two replicas, and j starts at 1 to skip the root.
        for (int pass = 0; pass < 2; pass++)
            for (int i = 0; i < after.Parts.Count; i++)
            {
                var part = after.Parts[i];
                if (part.CompoundRootId != rootId || part.InstanceId == rootId || used.ContainsKey(part.InstanceId)) continue;
                for (int j = 1; j < replicas.Count; j++)
                {
                    if (claimed[j]) continue;
                    bool match = pass == 0 ? replicas[j].InstanceId == part.InstanceId : replicas[j].CatalogId == part.CatalogId && replicas[j].VariantId == part.VariantId;
                    if (!match) continue;
                    claimed[j] = true;
                    used[part.InstanceId] = new GridPart(part)
                    {
                        GridX = replicas[j].GridX, GridY = replicas[j].GridY,
                        Precise = replicas[j].Precise, OffsetXMetres = replicas[j].OffsetXMetres, OffsetYMetres = replicas[j].OffsetYMetres,
                        WidthMetres = replicas[j].WidthMetres, HeightMetres = replicas[j].HeightMetres,
                        Rotation = replicas[j].Rotation, Mirrored = replicas[j].Mirrored,
                        PresetWidthMetres = null, PresetHeightMetres = null
                    };
                    break;
                }
            }
        // With no child matched, neither the cable length nor hung structure is adjusted.
        if (used.Count == 0) return after;
        var parts = new List<GridPart>(after.Parts.Count);
        for (int i = 0; i < after.Parts.Count; i++)
            parts.Add(used.TryGetValue(after.Parts[i].InstanceId, out var p) ? p : after.Parts[i]);
        var result = after.With(parts: parts);
        // Step 0 skips step rounding, so the scaled length is only clamped to the winch limits and
        // snapped to the grid.
        if (cableLength is { } length) result = WithCableLength(result, newRoot, length, 0);
        return CarryHung(before, result, rootId);
    }

    /// Moves structure in the root's frame that touches the compound's children by the shift
    /// those children took, when the whole connected group agrees on one shift, does not touch
    /// the root itself and is unchanged in the new blueprint.
    private static GridBlueprint CarryHung(GridBlueprint before, GridBlueprint after, string rootId)
    {
        // Positions come from the pre-change blueprint, and only parts in the old root's frame
        // take part.
        var oldRoot = before.ByInstanceId(rootId);
        if (oldRoot is null) return after;
        var frameId = oldRoot.FrameId;

        var hung = new List<(GridPart Part, double X0, double Y0, double X1, double Y1)>();
        var hangers = new List<(GridPart Part, double X0, double Y0, double X1, double Y1)>();
        (double X0, double Y0, double X1, double Y1)? it = null;
        for (int i = 0; i < before.Parts.Count; i++)
        {
            var g = before.Parts[i];
            if (g.FrameId != frameId) continue;
            var def = PartCatalog.Resolve(g);
            if (def is null) continue;
            var (x, y, w, h) = PartPlacement.RectMetres(def, g);
            // Sorts the frame's parts into the root's rectangle, the compound's children (hangers)
            // and all other parts (hung candidates).
            if (g.InstanceId == rootId) it = (x, y, x + w, y + h);
            else if (g.CompoundRootId == rootId) hangers.Add((g, x, y, x + w, y + h));
            else hung.Add((g, x, y, x + w, y + h));
        }
        // Nothing moves unless the old root, at least one child and at least one other part share
        // that frame.
        if (it is not { } oldIt || hangers.Count == 0 || hung.Count == 0) return after;

        const double Eps = 1e-4;
        var deltaById = new Dictionary<string, (double DX, double DY)>(StringComparer.Ordinal);
        var attached = new bool[hung.Count];
        // Each unvisited hung part that touches a child seeds a group. A part touching no child is
        // skipped here but can still join a later group through adjacency.
        for (int s = 0; s < hung.Count; s++)
        {
            if (attached[s]) continue;
            var r = (hung[s].X0, hung[s].Y0, hung[s].X1, hung[s].Y1);
            bool seed = false;
            for (int h = 0; h < hangers.Count && !seed; h++)
            {
                var c = hangers[h];
                seed = Adjacent(r, (c.X0, c.Y0, c.X1, c.Y1));
            }
            if (!seed) continue;

            // Gather the connected group.
            var member = new List<int> { s };
            attached[s] = true;
            // A breadth-first flood over hung parts by Adjacent: member grows while it is
            // iterated, and attached puts each part in at most one group.
            for (int g = 0; g < member.Count; g++)
            {
                var m = hung[member[g]];
                var rm = (m.X0, m.Y0, m.X1, m.Y1);
                for (int t = 0; t < hung.Count; t++)
                {
                    if (attached[t]) continue;
                    var c = hung[t];
                    if (Adjacent(rm, (c.X0, c.Y0, c.X1, c.Y1))) { attached[t] = true; member.Add(t); }
                }
            }
            (double DX, double DY)? delta = null;
            bool uniform = true;
            // A group is rejected if any member touches the old root, or differs by reference in
            // after (changed or removed). It is also rejected if the children it touches are
            // missing or moved by different steps.
            foreach (int t in member)
            {
                var m = hung[t];
                var rm = (m.X0, m.Y0, m.X1, m.Y1);
                if (Adjacent(rm, oldIt) || !ReferenceEquals(after.ByInstanceId(m.Part.InstanceId), m.Part))
                {
                    uniform = false;
                    break;
                }
                for (int h = 0; h < hangers.Count; h++)
                {
                    var c = hangers[h];
                    if (!Adjacent(rm, (c.X0, c.Y0, c.X1, c.Y1))) continue;
                    var moved = after.ByInstanceId(c.Part.InstanceId);
                    if (moved is null) { uniform = false; break; }
                    // Each touching child's step is its quantized origin shift, and steps within
                    // Eps of each other count as one. Members that touch no child add no step.
                    var step = (PartPlacement.Quantize(moved.OriginXMetres - c.Part.OriginXMetres),
                        PartPlacement.Quantize(moved.OriginYMetres - c.Part.OriginYMetres));
                    if (delta is { } d)
                    {
                        if (Math.Abs(d.DX - step.Item1) > Eps || Math.Abs(d.DY - step.Item2) > Eps) { uniform = false; break; }
                    }
                    delta = step;
                }
                if (!uniform) break;
            }
            // Groups with no step or a zero shift stay in place.
            if (!uniform || delta is not { } dd || (dd.DX == 0 && dd.DY == 0)) continue;
            foreach (int t in member) deltaById[hung[t].Part.InstanceId] = dd;
        }
        if (deltaById.Count == 0) return after;

        var parts = new List<GridPart>(after.Parts.Count);
        for (int i = 0; i < after.Parts.Count; i++)
        {
            var p = after.Parts[i];
            parts.Add(deltaById.TryGetValue(p.InstanceId, out var d) ? PartPlacement.Translated(p, PartCatalog.Resolve(p), d.DX, d.DY) : p);
        }
        return after.With(parts: parts);
    }

    /// <summary>
    /// Rectangles are adjacent when an edge coincides within 1e-4 and they overlap on the other
    /// axis by more than 1e-4, or when they overlap on both axes. (0,0,1,1) and (1,0.5,2,2) share
    /// an edge; (0,0,1,1) and (1,1,2,2) meet only at a corner and are not adjacent.
    /// </summary>
    internal static bool Adjacent((double X0, double Y0, double X1, double Y1) a, (double X0, double Y0, double X1, double Y1) b)
    {
        const double Eps = 1e-4;
        bool touchX = Math.Abs(a.X1 - b.X0) <= Eps || Math.Abs(b.X1 - a.X0) <= Eps;
        bool touchY = Math.Abs(a.Y1 - b.Y0) <= Eps || Math.Abs(b.Y1 - a.Y0) <= Eps;
        bool overX = a.X0 < b.X1 - Eps && a.X1 > b.X0 + Eps;
        bool overY = a.Y0 < b.Y1 - Eps && a.Y1 > b.Y0 + Eps;
        return (touchX && overY) || (touchY && overX) || (overX && overY);
    }

    /// Widens a selection to whole compounds: any selected part of a compound brings in
    /// the root and every child of that compound.
    public static void ExpandSelection(GridBlueprint blueprint, HashSet<string> ids)
    {
        // A root carries its own id as CompoundRootId, so selecting the root or any child
        // registers the compound; parts with no CompoundRootId add nothing.
        var roots = new HashSet<string>();
        for (int i = 0; i < blueprint.Parts.Count; i++)
        {
            var part = blueprint.Parts[i];
            if (!ids.Contains(part.InstanceId)) continue;
            if (part.CompoundRootId is { } root) roots.Add(root);
        }
        if (roots.Count == 0) return;
        for (int i = 0; i < blueprint.Parts.Count; i++)
        {
            var part = blueprint.Parts[i];
            if (part.CompoundRootId is { } root && roots.Contains(root)) ids.Add(part.InstanceId);
        }
    }

    /// Copies a part under its mapped instance id; the compound root id is mapped too, or
    /// dropped when the map has no entry for it.
    public static GridPart RemapId(GridPart part, System.Collections.Generic.IReadOnlyDictionary<string, string> ids) =>
        new(part)
        {
            InstanceId = ids[part.InstanceId],
            CompoundRootId = part.CompoundRootId is { } root && ids.TryGetValue(root, out var mapped) ? mapped : null
        };

    /// <summary>
    /// Only a compound root whose definition has a winch has a cable. The cable is the first part
    /// of that compound, in blueprint order, whose definition has a rope.
    /// </summary>
    public static GridPart? WinchCable(GridBlueprint blueprint, GridPart root)
    {
        if (root.CompoundRootId != root.InstanceId || PartCatalog.Resolve(root)?.Winch is null) return null;
        for (int i = 0; i < blueprint.Parts.Count; i++)
        {
            var part = blueprint.Parts[i];
            if (part.CompoundRootId == root.InstanceId && PartCatalog.Resolve(part)?.Rope is not null) return part;
        }
        return null;
    }

    /// <summary>
    /// Resizes the winch cable along its rope axis and moves the rest of the compound by the
    /// change, toward the world direction of the root's local bottom face. Returns the blueprint
    /// unchanged when there is no cable or winch, the length is not finite, or the change is under
    /// 5e-7 m.
    /// </summary>
    public static GridBlueprint WithCableLength(GridBlueprint blueprint, GridPart root, double metres, double stepMetres = 0.2)
    {
        var cable = WinchCable(blueprint, root);
        var winch = PartCatalog.Resolve(root)?.Winch;
        if (cable is null || winch is null || !double.IsFinite(metres)) return blueprint;

        var cableDef = PartCatalog.Resolve(cable)!;
        double quantum = 0.2;
        bool alongWidth = PartVariants.RopeAxisAlongWidth(cableDef);
        double length = Math.Clamp(metres, winch.MinLengthMetres, winch.MaxLengthMetres);
        // For a positive step, rounds to a step multiple inside the step-aligned limits. With min
        // 1.0, max 5.0, step 0.2 and 3.13 m, round(15.65) = 16 steps gives 3.2 m.
        if (stepMetres > 0)
            length = Math.Clamp(Math.Round(length / stepMetres),
                Math.Ceiling(winch.MinLengthMetres / stepMetres - SizeEpsilon),
                Math.Floor(winch.MaxLengthMetres / stepMetres + SizeEpsilon)) * stepMetres;

        // A whole-cell length snaps to an exact multiple of 0.2 m; any other length goes through
        // PartPlacement.Quantize.
        length = PartPlacement.IsWholeCells(length)
            ? Math.Round(length / quantum) * quantum
            : PartPlacement.Quantize(length);
        double delta = length - CableLength(cableDef, cable);
        if (Math.Abs(delta) < 5e-7) return blueprint;

        // The direction sets the sign of the move: lengthening toward left or bottom gives a
        // negative dx or dy.
        int direction = PartOrientation.WorldDirOfLocalFace(root.Rotation, root.Mirrored, (int)BuildFace.Bottom);
        double dx = direction is (int)BuildFace.Left ? -delta : direction is (int)BuildFace.Right ? delta : 0;
        double dy = direction is (int)BuildFace.Bottom ? -delta : direction is (int)BuildFace.Top ? delta : 0;
        var parts = new List<GridPart>(blueprint.Parts!.Count);
        for (int i = 0; i < blueprint.Parts.Count; i++)
        {
            var part = blueprint.Parts[i];
            // Parts outside the compound and the root itself stay put, the cable is resized, and
            // every other child moves by the full (dx, dy).
            if (part.CompoundRootId != root.InstanceId || part.InstanceId == root.InstanceId)
                parts.Add(part);
            else if (part.InstanceId == cable.InstanceId)
            {
                var resized = new GridPart(part)
                {
                    WidthMetres = alongWidth ? length : part.WidthMetres,
                    HeightMetres = alongWidth ? part.HeightMetres : length
                };
                // Growing left or down moves the cable's origin by the change; growing right or up
                // extends past the unchanged origin.
                double px = direction == (int)BuildFace.Left ? dx : 0;
                double py = direction == (int)BuildFace.Bottom ? dy : 0;
                // A non-precise cable moves on the grid when both the length and the change are
                // whole cells; otherwise it is placed in metres.
                parts.Add(!part.Precise && PartPlacement.IsWholeCells(length) && PartPlacement.IsWholeCells(delta)
                    ? PartPlacement.Translated(resized, cableDef, px, py)
                    : PartPlacement.PlacedAt(resized, cableDef, part.OriginXMetres + px, part.OriginYMetres + py));
            }
            else parts.Add(PartPlacement.Translated(part, PartCatalog.Resolve(part), dx, dy));
        }
        return blueprint.With(parts: parts);
    }

    /// <summary>
    /// Reads the length along the rope axis: in metres for a precise cable, otherwise cells times
    /// 0.2, so 15 cells give 3.0 m.
    /// </summary>
    private static double CableLength(PartDef cableDef, GridPart cable)
    {
        bool alongWidth = PartVariants.RopeAxisAlongWidth(cableDef);
        if (cable.Precise)
        {
            var (widthMetres, heightMetres) = PartOrientation.EffectiveMetres(cableDef, cable);
            return alongWidth ? widthMetres : heightMetres;
        }
        var (widthCells, heightCells) = PartOrientation.EffectiveCells(cableDef, cable);
        return (alongWidth ? widthCells : heightCells) * 0.2;
    }

    /// Gives each winch cable the rope catalog id and variant its recipe names, re-laying the
    /// compound's children from the recipe while the cable keeps its length.
    public static GridBlueprint RefreshWinchCables(GridBlueprint blueprint)
    {
        var result = blueprint;
        for (int i = 0; i < blueprint.Parts!.Count; i++)
        {
            var root = blueprint.Parts[i];
            // The cable is looked up in result, not blueprint, so changes made for earlier roots
            // are seen.
            var cable = WinchCable(result, root);
            if (cable is null) continue;
            var def = PartCatalog.Resolve(root)!;
            if (def.Compound is null || !CanInstantiate(def)) continue;
            string? catalog = null, variant = null;
            foreach (var child in def.Compound.Children)
                if (ChildDefinition(child)?.Rope is not null) { catalog = child.CatalogId; variant = child.VariantId; break; }
            if (catalog is null || (cable.CatalogId == catalog && cable.VariantId == variant)) continue;
            double length = CableLength(PartCatalog.Resolve(cable)!, cable);
            // The layout source is a fresh instantiation of the root with the cable set to its old
            // length (step 0); spawn.Parts[0] is the root.
            var spawn = new GridBlueprint { Parts = Instantiate(root) };
            spawn = WithCableLength(spawn, spawn.Parts![0], length, 0);
            var parts = new System.Collections.Generic.List<GridPart>(result.Parts!.Count);
            foreach (var old in result.Parts!)
            {
                GridPart? replica = null;
                // Existing children match a spawned part by id. The cable also matches the spawned
                // part of the new rope catalog, because its catalog id is what changes.
                if (old.CompoundRootId == root.InstanceId && old.InstanceId != root.InstanceId)
                    for (int j = 1; j < spawn.Parts.Count; j++)
                        if (spawn.Parts[j].InstanceId == old.InstanceId ||
                            (old.InstanceId == cable.InstanceId && spawn.Parts[j].CatalogId == catalog)) { replica = spawn.Parts[j]; break; }
                // Matched children keep their id and other fields but take catalog, variant,
                // placement, orientation and size from the spawn.
                parts.Add(replica is null ? old : new GridPart(old)
                {
                    CatalogId = replica.CatalogId, GridX = replica.GridX, GridY = replica.GridY,
                    VariantId = replica.VariantId, Rotation = replica.Rotation, Mirrored = replica.Mirrored,
                    Precise = replica.Precise, OffsetXMetres = replica.OffsetXMetres, OffsetYMetres = replica.OffsetYMetres,
                    WidthMetres = replica.WidthMetres, HeightMetres = replica.HeightMetres
                });
            }
            result = result.With(parts: parts);
        }
        return result;
    }
}
