/*
 * Draws the open doors of cargo bays, with their decals, and rebuilds the child sprites that draw
 * articulated parts in separate groups. Both door layers centre the grid on the physics bounding
 * box and draw with a filter that leaves out sealed contents. For each openable cohort, the widest
 * member open fraction becomes a signed width factor that picks the pass and sizes each flap, and
 * the flap is hinged through `CargoBayLayout.FlapTransform`. Every draw reuses one scratch render
 * state and resets the canvas transform afterwards. RebuildChainGroups groups posed parts by joint
 * chain and body layer, reuses or frees `ChainGroupSprite` children by key, resizes the
 * `RootSliceSprite` list and reorders children so layers paint in sequence with shell runs last.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Godot;
using GarleZa.Core.Rocket.Blueprint;
using GarleZa.Core.Rocket.Decal;
using GarleZa.Core.Rocket.Parts;
using GarleZa.Core.Sim;

namespace GarleZa.Engine;

/// <summary>
/// Renderer for a vessel's parts. Articulated parts are drawn by one
/// <c>ChainGroupSprite</c> per joint chain and body layer, shells by one
/// group per shell run, and the rest by the root and its
/// <c>RootSliceSprite</c> layers.
/// </summary>
public partial class RocketSprite : Node2D
{
    /// <summary>
    /// Draws the open doors of every openable cargo-bay cohort, each flap
    /// rotated about its hinge by the cohort's widest open fraction.
    /// <paramref name="covering"/> selects the pass: false draws doors seen
    /// from the inside; true draws outward-facing doors, one-sided doors,
    /// and their decals.
    /// </summary>
    private void DrawCargoBayDoors(CanvasItem canvas, GridBlueprint bp, double offX, double offY, float cell, bool applyPose, bool covering, Func<GridPart, bool> includePart)
    {
        // With no vessel, or no cargo-bay open fractions in its state, there is nothing to open.
        if (Vessel == null || Vessel.State.CargoBayFraction.Count == 0)
        {
            return;
        }
        IReadOnlyList<CargoBays.Cohort> cohorts = CargoBays.Resolve(bp);
        // Resolved on first need at the member loop, so passes where every cohort is shut never
        // build the blueprint-wide taper map.
        Dictionary<string, TankTaper>? wallTapers = null;
        for (int ci = 0; ci < cohorts.Count; ci++)
        {
            CargoBays.Cohort cohort = cohorts[ci];
            if (!cohort.CanOpen)
            {
                continue;
            }
            // The cohort opens as a unit at its widest member, e.g. members at 0.3 and 0.7 give
            // 0.7 for every door in the cohort.
            double fraction = 0d;
            for (int m = 0; m < cohort.MemberIds.Count; m++)
            {
                double memberFraction = CargoFraction(cohort.MemberIds[m]);
                if (memberFraction > fraction)
                {
                    fraction = memberFraction;
                }
            }
            if (fraction <= 0d)
            {
                continue;
            }
            // The sign of the width factor carries meaning: below zero the flap is drawn as its
            // interior (see InteriorView in the draw helpers).
            float widthFactor = (float)CargoDoorGeometry.WidthFactor(fraction);
            bool oneSided = cohort.Shape is CargoBays.BayShape.LeftDoor or CargoBays.BayShape.RightDoor;
            if (oneSided)
            {
                widthFactor = (float)CargoDoorGeometry.OneSideWidthFactor(fraction);
            }
            // Pass selection: one-sided cohorts are drawn only in the covering pass. Other cohorts
            // are drawn in the covering pass when the factor is at or above zero, and in the other
            // pass when it is negative. E.g. factor 0.4 with covering false gives (true != false),
            // so the cohort is skipped.
            if (oneSided ? !covering : (widthFactor >= 0f) != covering)
            {
                continue;
            }
            Transform2D bayToCanvas = CargoBayLayout.BayToCanvas(cohort.Rotation);
            // Hinge positions come from the cohort, so every member of a bay swings about the same
            // pair of hinges.
            var (hingeL, hingeR) = CargoBayLayout.BayHinges(cohort, offX, offY, cell);
            for (int m = 0; m < cohort.MemberIds.Count; m++)
            {
                GridPart? p = bp.ByInstanceId(cohort.MemberIds[m]);
                if (p == null || !includePart(p))
                {
                    continue;
                }
                PartDef? def = PartCatalog.Resolve(p);
                if (def == null)
                {
                    continue;
                }
                // A part that is already a half is used as its own half definition. Any other part
                // needs a half counterpart, or it is not drawn at all, not even as a single door.
                bool isHalf = FairingHalves.IsHalf(def);
                PartDef? halfDef = isHalf ? def : FairingHalves.HalfDefOf(def);
                if (halfDef == null)
                {
                    continue;
                }
                float w = EffW(def, p, false);
                float h = EffH(def, p, false);
                var (left, top) = CargoBayLayout.BayRectOrigin(p, def, cohort.Rotation, w, h, offX, offY, cell);
                float cy = top + h * 0.5f;
                float halfW = w * 0.5f;
                float right = left + w;
                // In Godot products the right operand applies first, so the bay-to-canvas mapping
                // acts before the live pose, which is used only when applyPose is set.
                Transform2D pose = (applyPose ? LivePoseBasis(p) : Transform2D.Identity) * bayToCanvas;
                wallTapers ??= FairingVisualTaperResolver.Resolve(bp);
                TankTaper? wallTaper = CargoBayLayout.WallTaper(p, wallTapers);
                // A single-door bay or a half part swings as one flap across its full width,
                // hinged on the right when mirrored and on the left otherwise.
                if (p.CargoBayHasSingleDoor || isHalf)
                {
                    float hinge = p.Mirrored ? hingeR : hingeL;
                    DrawSingleCargoDoor(canvas, p, def, wallTaper, hinge, left, right, cy, widthFactor, w, h, pose);
                    if (covering)
                    {
                        DrawSingleCargoDoorDecals(canvas, p, def, wallTaper, hinge, left, right, cy, widthFactor, w, h, pose);
                    }
                }
                else
                {
                    var (taperL, taperR) = FlapTapersFor(bp, p);
                    if (oneSided)
                    {
                        float mid = left + halfW;
                        bool doorOnLeft = !CargoBays.OneSideDoorOnBayRight(p);
                        var leftRect = new Rect2(left, top, halfW, h);
                        var rightRect = new Rect2(mid, top, halfW, h);
                        // The fixed half stays shut; the door half opens about the bay centre.
                        DrawCargoDoor(canvas, p, halfDef, doorOnLeft ? rightRect : leftRect, mid, 1f, doorOnLeft != p.Mirrored, pose, doorOnLeft ? taperR : taperL);
                        DrawCargoDoor(canvas, p, halfDef, doorOnLeft ? leftRect : rightRect, mid, widthFactor, doorOnLeft == p.Mirrored, pose, doorOnLeft ? taperL : taperR);
                        // One-sided cohorts reach this branch only in the covering pass, so their
                        // decals need no covering check. The door half gets the live factor and
                        // the fixed half gets 1.
                        DrawCargoDoorDecals(canvas, p, def, wallTaper, mid, mid, left, right, cy, doorOnLeft ? widthFactor : 1f, doorOnLeft ? 1f : widthFactor, w, h, pose);
                    }
                    else
                    {
                        // A two-door bay splits the rect into equal halves that swing about
                        // opposite hinges, and rightHalf flips with mirroring so each flap keeps
                        // its own texture half.
                        DrawCargoDoor(canvas, p, halfDef, new Rect2(left, top, halfW, h), hingeL, widthFactor, p.Mirrored, pose, taperL);
                        DrawCargoDoor(canvas, p, halfDef, new Rect2(left + halfW, top, halfW, h), hingeR, widthFactor, !p.Mirrored, pose, taperR);
                        if (covering)
                        {
                            DrawCargoDoorDecals(canvas, p, def, wallTaper, hingeL, hingeR, left, right, cy, widthFactor, widthFactor, w, h, pose);
                        }
                    }
                }
            }
        }
    }

    /// <summary>
    /// Builds the unrotated frame a door is drawn in. When the part's rotation has a quarter turn
    /// in its low two bits (e.g. 1 or 3, but not 4), only an x-flip for mirroring and a move to
    /// (cx, cy) are used. Otherwise it uses the normal part draw basis.
    /// </summary>
    private Transform2D CargoRestBasis(GridPart p, float cx, float cy)
    {
        if ((p.Rotation & 3) != 0)
        {
            return new Transform2D(new Vector2(p.Mirrored ? -1f : 1f, 0f), new Vector2(0f, 1f), new Vector2(cx, cy));
        }
        return PartDrawBasis(p, cx, cy, false);
    }

    private void DrawSingleCargoDoor(CanvasItem canvas, GridPart p, PartDef def, TankTaper? taper, float hinge, float leftEdge, float rightEdge, float cy, float widthFactor, float w, float h, Transform2D pose)
    {
        // The rest basis moves the origin to the part centre, which is why the drawn rect below is
        // centred on zero.
        Transform2D rest = CargoRestBasis(p, (leftEdge + rightEdge) * 0.5f, cy);
        float alpha = (float)p.EffectiveOpacity;
        if (SeamsOverlap(alpha))
        {
            rest *= PartSeamOverlap.Scale(w, h);
        }
        // Applied right to left: rest frame, then the flap swing about the hinge, then the pose.
        canvas.DrawSetTransformMatrix(pose * CargoBayLayout.FlapTransform(hinge, widthFactor) * rest);
        // The scratch state is shared by every draw here, so Reset must come first to clear fields
        // a previous draw set, such as TankTaper or the texture-half flags.
        PartRenderState state = _scratchRenderState;
        state.Reset();
        state.SkinId = p.SkinId;
        state.BaseStyleId = p.BaseStyleId;
        state.MarkingStyleId = p.MarkingStyleId;
        state.SurfaceStyleId = p.SurfaceStyleId;
        state.TintRgb = p.TintRgb;
        state.Alpha = alpha;
        state.Mirrored = p.Mirrored;
        state.TankTaper = taper;
        state.HideFairingCentreSeam = true;
        state.InteriorView = widthFactor < 0f;
        // Negative factors show the flap's inside, drawn with the interior shade instead of full
        // brightness.
        state.Shade = widthFactor < 0f ? CargoInteriorShade : 1f;
        PartVisualRenderer.Draw(canvas, new Rect2(-w * 0.5f, -h * 0.5f, w, h), def, state);
        // Restores the identity transform so later draws on this canvas are not left in the flap's
        // frame.
        canvas.DrawSetTransformMatrix(Transform2D.Identity);
    }

    private void DrawSingleCargoDoorDecals(CanvasItem canvas, GridPart p, PartDef def, TankTaper? wallTaper, float hinge, float leftEdge, float rightEdge, float cy, float widthFactor, float w, float h, Transform2D pose)
    {
        if (p.Decals.Count == 0)
        {
            return;
        }
        // Uses the same rest, hinge and pose chain as DrawSingleCargoDoor, but without the
        // seam-overlap scale.
        Transform2D rest = CargoRestBasis(p, (leftEdge + rightEdge) * 0.5f, cy);
        Transform2D xform = pose * CargoBayLayout.FlapTransform(hinge, widthFactor) * rest;
        PartSurfaceShadingProfile? surfaceShading = SurfaceShadingForDecals(p);
        for (int i = 0; i < p.Decals.Count; i++)
        {
            DecalDraw.DrawPartDecal(canvas, p.Decals[i], def, p.Decals[i].ClipToPartShape, w, h, xform, 1f, wallTaper, surfaceShading, null);
        }
    }

    /// <summary>
    /// Draws the decals of a two-flap bay. The part's full decal set is drawn twice, once per flap,
    /// each time clipped to that flap's half of the part.
    /// </summary>
    private void DrawCargoDoorDecals(CanvasItem canvas, GridPart p, PartDef def, TankTaper? wallTaper, float hingeL, float hingeR, float leftEdge, float rightEdge, float cy, float widthFactorL, float widthFactorR, float w, float h, Transform2D pose)
    {
        IReadOnlyList<PartDecal> decals = p.Decals;
        if (decals.Count == 0)
        {
            return;
        }
        float mid = (leftEdge + rightEdge) * 0.5f;
        Transform2D rest = CargoRestBasis(p, mid, cy);
        // The inverse maps a flap's canvas-space bounds back into the part frame the decal clip is
        // expressed in.
        Transform2D restInv = rest.AffineInverse();
        float top = cy - h * 0.5f;
        PartSurfaceShadingProfile? surfaceShading = SurfaceShadingForDecals(p);

        void DrawFlapDecals(float hinge, float widthFactor, float x0, float x1)
        {
            // Flaps showing their inside carry no decals.
            if (widthFactor < 0f)
            {
                return;
            }
            Transform2D xform = pose * CargoBayLayout.FlapTransform(hinge, widthFactor) * rest;
            Vector2 a = restInv * new Vector2(x0, top);
            Vector2 b = restInv * new Vector2(x1, top + h);
            // Min and Abs normalise the clip because mirroring reverses x. E.g. a quarter-turned
            // mirrored part spanning x 0..2 with cy 0 and h 1 has its left flap corners map to
            // (1,-0.5) and (0,0.5), giving the clip (0,-0.5,1,1).
            var clip = new Rect2(Mathf.Min(a.X, b.X), Mathf.Min(a.Y, b.Y), Mathf.Abs(b.X - a.X), Mathf.Abs(b.Y - a.Y));
            for (int i = 0; i < decals.Count; i++)
            {
                DecalDraw.DrawPartDecalClipped(canvas, decals[i], w, h, xform, clip, 1f, surfaceShading, decals[i].ClipToPartShape ? def : null, wallTaper);
            }
        }

        DrawFlapDecals(hingeL, widthFactorL, leftEdge, mid);
        DrawFlapDecals(hingeR, widthFactorR, mid, rightEdge);
    }

    /// <summary>
    /// Returns a shading profile only when at least one decal asks for surface shading and the
    /// part's definition resolves. Otherwise it returns null, and the profile lookup is skipped.
    /// </summary>
    private static PartSurfaceShadingProfile? SurfaceShadingForDecals(GridPart part)
    {
        bool anyShaded = false;
        for (int i = 0; i < part.Decals.Count; i++)
        {
            if (part.Decals[i].SurfaceShading)
            {
                anyShaded = true;
                break;
            }
        }
        if (!anyShaded)
        {
            return null;
        }
        PartDef? def = PartCatalog.Resolve(part);
        if (def != null)
        {
            return PartVisualRenderer.ResolveSurfaceShading(def, part);
        }
        return null;
    }

    private (TankTaper? Left, TankTaper? Right) FlapTapersFor(GridBlueprint bp, GridPart p)
    {
        // The cache holds good only for one blueprint instance and one catalog generation. A
        // change in either clears it.
        if (bp != _flapTaperBp || _flapTaperGeneration != PartCatalog.Generation)
        {
            _flapTapers.Clear();
            _flapTaperBp = bp;
            _flapTaperGeneration = PartCatalog.Generation;
        }
        if (_flapTapers.TryGetValue(p.InstanceId, out var cached))
        {
            return cached;
        }
        (TankTaper? Left, TankTaper? Right) tapers = (null, null);
        // On a miss this resolves the tapers for the whole blueprint just to pick this part's wall
        // taper.
        TankTaper? wallTaper = CargoBayLayout.WallTaper(p, FairingVisualTaperResolver.Resolve(bp));
        if (wallTaper != null)
        {
            tapers = CargoBayLayout.FlapTapers(wallTaper, p.Mirrored);
        }
        // Null pairs are cached too, so parts without a wall taper are not resolved again.
        _flapTapers[p.InstanceId] = tapers;
        return tapers;
    }

    private void DrawCargoDoor(CanvasItem canvas, GridPart p, PartDef halfDef, Rect2 flapRect, float hinge, float widthFactor, bool rightHalf, Transform2D pose, TankTaper? flapTaper)
    {
        // Unlike the single door, the flap rect is already in bay coordinates, so only the hinge
        // transform and pose are applied.
        Transform2D xform = pose * CargoBayLayout.FlapTransform(hinge, widthFactor);
        float alpha = (float)p.EffectiveOpacity;
        if (SeamsOverlap(alpha))
        {
            // Multiplying on the right applies the seam-overlap scale about the flap rect before
            // the flap swing.
            xform *= PartSeamOverlap.ScaleAbout(flapRect);
        }
        canvas.DrawSetTransformMatrix(xform);
        PartRenderState state = _scratchRenderState;
        state.Reset();
        state.SkinId = p.SkinId;
        state.BaseStyleId = p.BaseStyleId;
        state.MarkingStyleId = p.MarkingStyleId;
        state.SurfaceStyleId = p.SurfaceStyleId;
        state.TintRgb = p.TintRgb;
        state.Alpha = alpha;
        state.TankTaper = flapTaper;
        // RightTextureHalf picks which half of the part texture the flap shows, and
        // ReverseTextureHalf reverses that choice for mirrored parts.
        state.RightTextureHalf = rightHalf;
        state.ReverseTextureHalf = p.Mirrored;
        state.InteriorView = widthFactor < 0f;
        state.Shade = widthFactor < 0f ? CargoInteriorShade : 1f;
        PartVisualRenderer.Draw(canvas, flapRect, halfDef, state);
        canvas.DrawSetTransformMatrix(Transform2D.Identity);
    }

    private void DrawCoveringCargoDoors(CanvasItem canvas)
    {
        GridBlueprint? bp = _vessel?.Blueprint;
        if (bp == null)
        {
            return;
        }
        GridBlueprintPhysics? physics = Vessel!.Physics;
        // The grid is centred on the midpoint of the physics bounding box, or left unshifted when
        // there is no physics data.
        double offX = physics != null ? (physics.BboxMin.Item1 + physics.BboxMax.Item1) * 0.5 : 0d;
        double offY = physics != null ? (physics.BboxMin.Item2 + physics.BboxMax.Item2) * 0.5 : 0d;
        // Covering pass with live pose and a cell size of 0.2, skipping parts that are sealed
        // contents of a bay.
        DrawCargoBayDoors(canvas, bp, offX, offY, 0.2f, true, true, p => !IsSealedContents(bp, p.InstanceId));
        _coveringDoorScorch.Draw(canvas, this, Vessel, bp.Parts, 200, int.MaxValue, false, false, ScorchSelectionVersion(), true, null);
    }

    private void DrawBayInteriorLayer(CanvasItem canvas)
    {
        Vessel? vessel = _vessel;
        GridBlueprint? bp = vessel?.Blueprint;
        if (vessel == null || bp == null)
        {
            return;
        }
        GridBlueprintPhysics? physics = vessel.Physics;
        double offX = physics != null ? (physics.BboxMin.Item1 + physics.BboxMax.Item1) * 0.5 : 0d;
        double offY = physics != null ? (physics.BboxMin.Item2 + physics.BboxMax.Item2) * 0.5 : 0d;
        float cell = 0.2f;
        IReadOnlySet<string> coveredEngines = VesselFuel.CoveredEngineIds(bp);
        // Covered engine ids are passed so the interior drawing can account for engines inside the
        // bay.
        DrawCargoBayInteriors(canvas, bp, coveredEngines, offX, offY, cell, true, p => !IsSealedContents(bp, p.InstanceId));
    }

    /// <summary>
    /// Rebuilds the chain and shell groups from the current pose. Sprites whose key survives are
    /// reused, and the rest are freed.
    /// </summary>
    private void RebuildChainGroups(VesselPoseSnapshot? pose)
    {
        // Cleared on every rebuild, so the set lists only the parts grouped by this pose.
        _groupedPartIds.Clear();
        GridBlueprint? bp = _vessel?.Blueprint;

        List<(string Key, List<GridPart> Parts)>? chains = null;
        // Without articulation, chains stays null. That frees every chain group and trims the root
        // slices to none.
        if (pose != null && pose.HasArticulation && bp != null)
        {
            // Walking in render order makes each chain's member list, and so its anchor (the first
            // member), follow render order.
            IReadOnlyList<GridPart> order = PartRenderOrder.Resolve(bp);
            Dictionary<string, List<GridPart>>? byKey = null;
            for (int i = 0; i < order.Count; i++)
            {
                GridPart part = order[i];
                IReadOnlyList<VesselPoseSnapshot.AppliedJoint> chain = pose.AppliedChainForPart(part.InstanceId);
                // Parts with no applied joints, or rigid to the root, stay with the root sprite.
                if (chain.Count == 0 || pose.RigidToRoot(part.InstanceId))
                {
                    continue;
                }
                string key = ChainKey(chain);
                byKey ??= new Dictionary<string, List<GridPart>>();
                if (!byKey.TryGetValue(key, out var members))
                {
                    members = new List<GridPart>();
                    byKey[key] = members;
                    // The list keeps chains in first-seen order, while the dictionary gives lookup
                    // by key.
                    chains ??= new List<(string Key, List<GridPart> Parts)>();
                    chains.Add((key, members));
                }
                members.Add(part);
                _groupedPartIds.Add(part.InstanceId);
            }
        }

        IReadOnlyList<int> bodyLayers = bp == null ? Array.Empty<int>() : PartRenderOrder.BodyLayers(bp);
        // Body-layer slicing is used only when there are chains and more than one body layer.
        bool layered = chains != null && bodyLayers.Count > 1;

        Dictionary<string, (string Anchor, int Slice, bool Shells, List<GridPart> Parts)>? groups = null;
        if (chains != null)
        {
            groups = new Dictionary<string, (string Anchor, int Slice, bool Shells, List<GridPart> Parts)>();
            int lastLayer = bodyLayers.Count - 1;
            foreach (var (chainKey, members) in chains)
            {
                string anchor = members[0].InstanceId;
                foreach (GridPart part in members)
                {
                    // Parts in band 200 or above are left out of the per-layer chain groups.
                    if (PartRenderOrder.BandOf(PartCatalog.Resolve(part), part) >= 200)
                    {
                        continue;
                    }
                    // Unlayered groups use slice -1. A part whose player layer is not a body layer
                    // falls into the last body layer. E.g. slice 2 gives a key ending in "#2", and
                    // no layering gives "#-1".
                    int slice = layered ? PartRenderOrder.BodyLayerIndex(bp!, PartRenderOrder.PlayerLayerOf(part)) : -1;
                    if (layered && slice < 0)
                    {
                        slice = lastLayer;
                    }
                    string key = chainKey + "#" + slice.ToString();
                    if (!groups.TryGetValue(key, out var group))
                    {
                        // Every slice of a chain shares the chain's anchor, even when the anchor
                        // part itself is filtered out by band.
                        group = (anchor, slice, false, new List<GridPart>());
                        groups[key] = group;
                    }
                    group.Parts.Add(part);
                }
            }

            // Shell runs are split by chain key and each becomes a group "shell#n" with no slice,
            // anchored at its first part.
            IReadOnlyList<IReadOnlyList<GridPart>> shellRuns = PartRenderOrder.ShellCanvasRuns(bp!, p => ChainKey(pose!.AppliedChainForPart(p.InstanceId)));
            for (int run = 0; run < shellRuns.Count; run++)
            {
                var parts = new List<GridPart>(shellRuns[run]);
                groups["shell#" + run.ToString()] = (parts[0].InstanceId, -1, true, parts);
                foreach (GridPart part in parts)
                {
                    _groupedPartIds.Add(part.InstanceId);
                }
            }
        }

        if (_chainGroups.Count > 0)
        {
            // Stale keys are collected and removed after the loop because the dictionary cannot
            // change while it is being enumerated. QueueFree frees the node later.
            List<string>? stale = null;
            foreach (var (key, sprite) in _chainGroups)
            {
                if (groups == null || !groups.ContainsKey(key))
                {
                    stale ??= new List<string>();
                    stale.Add(key);
                    sprite.QueueFree();
                }
            }
            if (stale != null)
            {
                foreach (string key in stale)
                {
                    _chainGroups.Remove(key);
                }
            }
        }

        // Root slices are numbered from 1, one fewer than the split root canvas count. The list is
        // trimmed or grown from its end.
        int sliceCount = layered ? PartRenderOrder.SplitRootCanvasCount(bp!) - 1 : 0;
        while (_rootSlices.Count > sliceCount)
        {
            _rootSlices[_rootSlices.Count - 1].QueueFree();
            _rootSlices.RemoveAt(_rootSlices.Count - 1);
        }
        while (_rootSlices.Count < sliceCount)
        {
            var rootSlice = new RootSliceSprite { Host = this, Slice = _rootSlices.Count + 1 };
            rootSlice.Name = "RootLayer" + (_rootSlices.Count + 1).ToString();
            AddChild(rootSlice);
            _rootSlices.Add(rootSlice);
        }
        // Returns only after the slices are resized, so the root slices always match the current
        // layering.
        if (groups == null)
        {
            return;
        }

        var groupOfPart = new Dictionary<string, ChainGroupSprite>();
        foreach (var (key, spec) in groups)
        {
            if (!_chainGroups.TryGetValue(key, out var sprite))
            {
                sprite = new ChainGroupSprite { Host = this };
                AddChild(sprite);
                _chainGroups[key] = sprite;
            }
            sprite.Slice = spec.Slice;
            sprite.DrawsShells = spec.Shells;
            // A reused sprite gets its parts and paint order rebuilt in full, never merged.
            sprite.Parts.Clear();
            sprite.Parts.AddRange(spec.Parts);
            sprite.PaintOrder.Clear();
            foreach (GridPart part in spec.Parts)
            {
                // Add throws if a part is already mapped, so each part may belong to only one
                // group.
                groupOfPart.Add(part.InstanceId, sprite);
            }
            sprite.AnchorPartId = spec.Anchor;
        }

        // Decal paint entries are handed to their owning group in global order. Entries for
        // ungrouped parts are left to the root.
        IReadOnlyList<DecalPainterOrder.Entry> paintOrder = ResolveDecalPaintOrder(bp);
        for (int i = 0; i < paintOrder.Count; i++)
        {
            DecalPainterOrder.Entry entry = paintOrder[i];
            if (groupOfPart.TryGetValue(entry.Part.InstanceId, out var owner))
            {
                owner.PaintOrder.Add(entry);
            }
        }

        // Godot draws lower child indices first. With three body layers the order is groups of
        // layer 0, slice 1, groups 1, slice 2, slice 3, groups 2, slice 4, then shells. Layered
        // ordering indexes _rootSlices up to the body-layer count, so the split canvas count must
        // be at least layers plus two.
        int index = 0;
        int layerCount = layered ? bodyLayers.Count : 1;
        for (int layer = 0; layer < layerCount; layer++)
        {
            if (layer >= 1)
            {
                MoveChild(_rootSlices[layer - 1], index++);
            }
            if (layered && layer == layerCount - 1)
            {
                MoveChild(_rootSlices[layer], index++);
            }
            foreach (var (key, spec) in groups)
            {
                if (!spec.Shells && spec.Slice == (layered ? layer : -1))
                {
                    MoveChild(_chainGroups[key], index++);
                }
            }
        }
        if (layered)
        {
            MoveChild(_rootSlices[layerCount], index++);
        }
        foreach (var (key, spec) in groups)
        {
            if (spec.Shells)
            {
                MoveChild(_chainGroups[key], index++);
            }
        }
    }

    /// <summary>
    /// The separator after each id keeps ids from running together, e.g. "a","bc" and "ab","c" give
    /// different keys. An empty chain gives an empty key.
    /// </summary>
    private static string ChainKey(IReadOnlyList<VesselPoseSnapshot.AppliedJoint> chain)
    {
        var sb = new StringBuilder();
        foreach (VesselPoseSnapshot.AppliedJoint joint in chain)
        {
            sb.Append(joint.Id).Append('\u0001');
        }
        return sb.ToString();
    }

    /// <summary>
    /// Each joint rotates about its pivot and then shifts by its offset, and later joints are
    /// applied after earlier ones. E.g. angle π/2 with pivot (1,0) gives origin (1,0)-(0,1)=(1,-1),
    /// so (1,0) maps to itself.
    /// </summary>
    private static Transform2D ChainTransform(IReadOnlyList<VesselPoseSnapshot.AppliedJoint> chain)
    {
        Transform2D xform = Transform2D.Identity;
        foreach (VesselPoseSnapshot.AppliedJoint joint in chain)
        {
            float angle = (float)joint.Angle;
            Vector2 pivot = ToVector2(joint.Pivot);
            var rotation = new Transform2D(angle, Vector2.Zero);
            xform = new Transform2D(angle, pivot - rotation.BasisXform(pivot) + ToVector2(joint.Offset)) * xform;
        }
        return xform;
    }

    /// <summary>
    /// Linear scan over the group's parts.
    /// </summary>
    private static bool GroupContainsPart(ChainGroupSprite group, string id)
    {
        foreach (GridPart part in group.Parts)
        {
            if (part.InstanceId == id)
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Sets the static flag that switches part culling on or off.
    /// </summary>
    public static void DevSetPartCulling(bool on)
    {
        PartCullingEnabled = on;
    }
}
