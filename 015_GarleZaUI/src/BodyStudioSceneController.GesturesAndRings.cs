/*
 * Handles mouse and touch input on the planet preview in the Plumes tab and builds the Rings pane.
 * Preview input enters through HandlePlumePreviewInput, which routes to the begin, move, end and
 * cancel steps; they share one pending gesture in _plumeGesture. Begin picks an eruption with
 * PickPlume and stores its original value and an undo snapshot. Each move rebuilds the plume or
 * group from that original plus the total angle moved. End writes the result and records history
 * only if something changed; cancel puts the original back. On the rings side, every control edits
 * the model through EditRings, which upgrades a legacy block, or creates a preset one, before it
 * applies the edit.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.Json.Nodes;
using Godot;
using GarleZa;
using GarleZa.Core.Bodies;
using GarleZa.Core.Codec;
using GarleZa.Core.Maths;
using Control = Godot.Control;

#pragma warning disable CS0618
namespace GarleZa.UI;

internal sealed partial class BodyStudioSceneController
{
    // ----- Eruptions (the Plumes tab): select, move and resize plumes by dragging on the planet. -----

    /// Drags and selects eruptions on the preview: a plume is an angle, a group is an arc.
    private bool HandlePlumePreviewInput(InputEvent @event)
    {
        // Off the Plumes tab, with the overlay hidden or with no planet yet, the event is reported
        // unhandled.
        if (!OnPlumesTab || _plumeOverlay is not { Visible: true } || OreBody() == null)
            return false;

        switch (@event)
        {
            // The mouse uses touch id -1, so it never shares an id with a finger, whose index is
            // zero or more.
            case InputEventMouseButton { ButtonIndex: MouseButton.Left } button:
                return button.Pressed ? BeginPlumeGesture(-1, button.Position) : EndPlumeGesture(-1, button.Position);
            // Mouse motion only matters while a mouse gesture is pending; plain hovering is
            // ignored.
            case InputEventMouseMotion motion when _plumeGesture is { Touch: -1 }:
                return MovePlumeGesture(-1, motion.Position);
            case InputEventScreenTouch { Pressed: true } touch:
                // A finger that arrives mid-drag (or while other fingers are still on the
                // planet) takes over: the gesture ends and the fingers become the camera.
                if (_plumeGesture != null && touch.Index != _plumeGesture.Touch)
                {
                    // The gesture is kept before cancelling clears the field. If it was claimed,
                    // its events were consumed here, so its finger is handed to _previewTouches at
                    // its last known position.
                    var yielded = _plumeGesture;
                    CancelPlumeGesture();
                    if (!yielded.PassThrough)
                        _previewTouches[yielded.Touch] = yielded.Last;
                    return false;
                }
                // A new finger starts a gesture only when no other finger is already on the
                // preview.
                return _previewTouches.Count == 0 && BeginPlumeGesture(touch.Index, touch.Position);
            case InputEventScreenTouch touch:
                return EndPlumeGesture(touch.Index, touch.Position);
            case InputEventScreenDrag drag:
                return MovePlumeGesture(drag.Index, drag.Position);
            default:
                return false;
        }
    }

    private bool BeginPlumeGesture(int touch, Vector2 position)
    {
        // Re-press: a click cancels any drag still recorded (mouse restage path).
        CancelPlumeGesture();

        // Passing touch >= 0 tells the picker whether this is a finger or the mouse.
        var pick = PickPlume(position, out var pointer, out var arcEnd, touch >= 0);
        var gesture = new PlumeGesture
        {
            Touch = touch, Start = position, Last = position,
            StartPointer = pointer, Item = pick, End = arcEnd,
        };
        // A touch reads through anything it misses, so the camera keeps working there.
        // A mouse click still reaches out and selects what it points at. And a finger
        // that didn't start right ON an eruption can never open the editor or a sheet,
        // however long it rests there: that is the camera, not a mistake.
        bool claims = pick.Any && (!pick.Group
            || (CurrentGroup(pick.Index) is { } scatter && scatter.ArcCenterRad != null
                && CurrentGroup(pick.Index).ArcWidthRad < System.Math.PI * 2.0));
        // A single plume always claims the press. A group claims it only if it has an arc center
        // and a width below 2π. A full-circle or centerless group passes through, as does a miss.
        gesture.PassThrough = !claims;
        // Read before SelectPlume below changes _plumeSel, so a release can tell a press on the
        // already selected item from the press that selected it.
        gesture.WasSelected = pick.Any && pick == _plumeSel;

        if (claims)
        {
            // The originals are captured once, so every drag step is computed from them.
            // Cancelling can also put them back.
            gesture.OriginalPlume = pick.Group ? null : _plumeList[pick.Index];
            gesture.OriginalGroup = pick.Group ? _plumeGroups[pick.Index] : null;
            // The undo snapshot is taken before any change and recorded only at release.
            gesture.Before = PlumesSnapshot();
            if (pick != _plumeSel)
                SelectPlume(pick);
        }

        _plumeGesture = gesture;
        // Only a claimed press is consumed; otherwise the event stays available to the camera.
        return claims;
    }

    private bool MovePlumeGesture(int touch, Vector2 position)
    {
        // Only the mouse or finger that started the gesture can move it.
        if (_plumeGesture is not { } gesture || gesture.Touch != touch) return false;
        // Last is updated even for pass-through, so a finger that takes over later hands the
        // camera its current position.
        gesture.Last = position;
        if (gesture.PassThrough) return false;

        if (!gesture.Dragging)
        {
            // Movement under 8 scaled pixels is swallowed without moving anything, so a small
            // wobble still counts as a tap.
            if (position.DistanceTo(gesture.Start) < AppTheme.S(8f)) return true;
            gesture.Dragging = true;
            // Called once per gesture, at the moment it becomes a drag.
            _plumeHistory.BreakCoalescing();
        }
        var world = _plumeOverlay.ToWorld(position);
        // The pointer angle, in radians, runs from the planet center in overlay world space, as
        // given by Atan2.
        var pointer = Math.Atan2(world.Y, world.X);
        DragPlumeTo(gesture, pointer);
        return true;
    }

    private void DragPlumeTo(PlumeGesture gesture, double pointer)
    {
        // The offset is measured from the angle at press, not from the previous move, so each step
        // starts from the original again.
        var delta = PlumeLayout.Wrap(pointer - gesture.StartPointer);
        if (!gesture.Item.Group)
        {
            var original = gesture.OriginalPlume;
            // Guards against the list having shrunk while the gesture was held.
            if (original is null || gesture.Item.Index >= _plumeList.Count) return;
            _plumeList[gesture.Item.Index] = original with { AngleRad = PlumeLayout.Wrap(original.AngleRad + delta) };
        }
        else
        {
            var original = gesture.OriginalGroup;
            if (original is null || gesture.Item.Index >= _plumeGroups.Count) return;
            // Without an end handle the whole arc moves by delta. With one, the dragged end starts
            // at center ∓ half the width. For example, center 1.0, width 0.6 and the Low end give
            // 0.7; a delta of 0.2 passes 0.9 to ResizedArc.
            _plumeGroups[gesture.Item.Index] = gesture.End == PlumeArcEnd.None
                ? BodyStudioPlumeEditing.MovedArc(original, (original.ArcCenterRad ?? 0.0) + delta)
                : BodyStudioPlumeEditing.ResizedArc(_plumeGroups[gesture.Item.Index], gesture.End,
                    (original.ArcCenterRad ?? 0.0) + (gesture.End == PlumeArcEnd.Low ? -0.5 : 0.5) * original.ArcWidthRad + delta);
        }
        // Only the preview and fields refresh while dragging; writing and the history entry wait
        // for release.
        RefreshPlumeFieldSnapshot();
        RefreshPlumeFields();
        RefreshPlumeRowLabels();
        RefreshPlumeOverlay();
        RefreshPlumeTimeline();
    }

    private bool EndPlumeGesture(int touch, Vector2 position)
    {
        if (_plumeGesture is not { } gesture || gesture.Touch != touch) return false;
        // Cleared first, so every return below leaves no gesture pending.
        _plumeGesture = null;
        // Uses the same 8 scaled pixel threshold as the drag dead zone.
        var tap = position.DistanceTo(gesture.Start) < AppTheme.S(8f);

        if (gesture.PassThrough)
        {
            // A tap through empty planet toggles that eruption's chip open or shut; a
            // tap in space does nothing, so a camera fumble never sends you to a sheet.
            if (tap && gesture.Item.Any)
                SelectPlume(gesture.Item == _plumeSel ? PlumeSelection.None : gesture.Item);
            return false;
        }
        if (!gesture.Dragging)
        {
            // Clicking the selected eruption again closes it. A touch that selected it
            // moments ago passes.
            if (tap && gesture.WasSelected)
                SelectPlume(PlumeSelection.None, false);
            return true;
        }
        // Record equality with the original, so a drag that ends back where it began records no
        // history and writes nothing.
        var changed = gesture.Item.Group
            ? gesture.Item.Index < _plumeGroups.Count && _plumeGroups[gesture.Item.Index] != gesture.OriginalGroup
            : gesture.Item.Index < _plumeList.Count && _plumeList[gesture.Item.Index] != gesture.OriginalPlume;
        if (changed)
        {
            // The snapshot from the press goes into history before the new plumes are written.
            _plumeHistory.Record(gesture.Before);
            WritePlumes();
            RefreshPlumeFields();
            RefreshPlumeRowLabels();
        }
        return true;
    }

    /// <summary>
    /// Puts back the value from the press without recording history or writing, then refreshes the
    /// views.
    /// </summary>
    private void CancelPlumeGesture()
    {
        if (_plumeGesture is not { } gesture) return;
        _plumeGesture = null;
        // A pass-through gesture, or one that never became a drag, changed nothing, so there is
        // nothing to restore.
        if (gesture.PassThrough || !gesture.Dragging) return;
        if (gesture.Item.Group && gesture.OriginalGroup is { } group && gesture.Item.Index < _plumeGroups.Count)
            _plumeGroups[gesture.Item.Index] = group;
        else if (!gesture.Item.Group && gesture.OriginalPlume is { } plume && gesture.Item.Index < _plumeList.Count)
            _plumeList[gesture.Item.Index] = plume;
        RefreshPlumeFieldSnapshot();
        RefreshPlumeFields();
        RefreshPlumeRowLabels();
        RefreshPlumeOverlay();
    }

    /// The eruption under a preview point, or none. Only points in a band around the
    /// surface count: plume sites there first, then the arcs of scattered groups.
    private PlumeSelection PickPlume(Vector2 position, out double pointer, out PlumeArcEnd end, bool touch = false)
    {
        end = PlumeArcEnd.None;
        pointer = 0;
        var body = OreBody();
        if (body == null || _plumeOverlay == null) return PlumeSelection.None;
        var zoom = CurrentPreviewCamera().Zoom;
        // The negated comparisons also reject a NaN zoom or radius.
        if (!(zoom > 0.0) || !(body.Radius > 0.0)) return PlumeSelection.None;

        var world = _plumeOverlay.ToWorld(position);
        pointer = Math.Atan2(world.Y, world.X);
        // Handles of the selected arc are tried first, but they count only when the selection is a
        // group.
        end = _plumeOverlay.PickSelectedHandle(position, touch);
        if (end != PlumeArcEnd.None && _plumeSel.Group)
            return _plumeSel;

        // Fingers get a wider pick margin than the mouse.
        var fieldHalf = AppTheme.S(AppTheme.IsMobile ? 20f : 8f);
        var mark = BodyStudioPlumeOverlay.MarkScale(body.Radius * zoom);
        var onLandBand = body.SurfaceRadiusAt(pointer);
        var withinField = (mark * AppTheme.S(19.5f) + fieldHalf) / zoom;
        var acceptedOuter = fieldHalf / zoom;
        // Accepts points from the inner reach below the local surface up to fieldHalf above it.
        // For example, at zoom 2 with a scaled mark width of 39 px and a fieldHalf of 8 px, that
        // is 23.5 world units inside and 4 units outside.
        if (world.Length < onLandBand - withinField || world.Length > onLandBand + acceptedOuter) return PlumeSelection.None;

        var pixelRadius = body.Radius * zoom;
        var sites = PlumeLayout.Sites(_plumeField);
        // Fills _plumeOwners, which is read below as the plume list index for site i.
        BodyStudioPlumeEditing.ExactOwners(_plumeField, sites, _plumeOwners);
        // Pixel margins divided by the surface radius in pixels become angles in radians at the
        // surface.
        var exactTolerance = (mark * AppTheme.S(5.5f) + fieldHalf) / pixelRadius;
        var groupTolerance = (mark * AppTheme.S(4f) + fieldHalf) / pixelRadius;
        var picked = PlumeSelection.None;
        var best = double.MaxValue;
        // Single plumes are tried first; the sites of scattered groups only when none is near.
        for (var pass = 0; pass < 2 && !picked.Any; pass++)
        {
            for (var i = 0; i < sites.Count; i++)
            {
                // A site whose Group is negative belongs to a single plume; other sites belong to
                // a scattered group.
                var worldCone = sites[i].Group < 0;
                if (worldCone != (pass == 0)) continue;
                // Sites are compared at their position at the previewed time.
                var separation = PlumeLayout.Separation(sites[i].AngleAt(_previewTime), pointer);
                if (separation > (worldCone ? exactTolerance : groupTolerance)) continue;
                // The closest site wins; on a tie the earlier one is kept.
                if (separation >= best) continue;
                best = separation;
                picked = worldCone ? new PlumeSelection(false, _plumeOwners[i]) : new PlumeSelection(true, sites[i].Group);
            }
        }
        if (picked.Any) return picked;

        var arcTolerance = fieldHalf / pixelRadius;
        var arcWidth = double.MaxValue;
        for (var i = 0; i < _plumeGroups.Count; i++)
        {
            var group = _plumeGroups[i];
            // Centerless and full-circle groups are skipped, the same rule a press uses to decide
            // whether to claim.
            if (group.ArcCenterRad is not { } center || group.ArcWidthRad >= System.Math.PI * 2.0) continue;
            if (!BodyStudioPlumeEditing.OnArc(center, group.ArcWidthRad, pointer, arcTolerance)) continue;
            // The selected arc wins; otherwise the narrowest arc under the pointer.
            var width = _plumeSel == new PlumeSelection(true, i) ? -1.0 : group.ArcWidthRad;
            if (width >= arcWidth) continue;
            arcWidth = width;
            picked = new PlumeSelection(true, i);
        }
        return picked;
    }

    /// Developer hook: open the Plumes tab, wait for the planet preview to build, then
    /// run one step — "exact" / "group" select, "drag" moves, "erupt" jumps the timeline
    /// to the next eruption, "add-group" adds one group.
    public void DevOpenPlumes(string mode, int index, bool revealPreview)
    {
        SelectTab(9);
        // Deferred so the tab switch takes effect before the step runs.
        Callable.From(() => DevApplyPlumeMode(mode, index, revealPreview)).CallDeferred();
    }

    private void DevApplyPlumeMode(string mode, int index, bool revealPreview, int attempt = 0)
    {
        if (revealPreview && attempt == 0) RevealPreview();
        // Retries every 0.1 s, up to 600 times, while a preview viewport exists but the planet is
        // not built yet.
        if (OreBody() == null && _previewViewport != null && attempt < 600)
        {
            _host.GetTree().CreateTimer(0.1).Timeout += () => DevApplyPlumeMode(mode, index, revealPreview, attempt + 1);
            return;
        }

        // A negative index is treated as 0.
        var i = Math.Max(0, index);
        switch (mode)
        {
            case "exact":
                SelectPlume(i < _plumeList.Count ? new PlumeSelection(false, i) : PlumeSelection.None);
                break;
            case "group":
                SelectPlume(i < _plumeGroups.Count ? new PlumeSelection(true, i) : PlumeSelection.None);
                break;
            // Simulates a drag from angle 0 to 0.2 rad, so the plume moves through DragPlumeTo
            // exactly as a real drag would. When the index is out of range, nothing happens.
            case "drag" when i < _plumeList.Count:
                SelectPlume(new PlumeSelection(false, i));
                var gesture = new PlumeGesture
                {
                    Item = new PlumeSelection(false, i), Dragging = true, StartPointer = 0,
                    OriginalPlume = _plumeList[i], Before = PlumesSnapshot(),
                };
                _plumeGesture = gesture;
                DragPlumeTo(gesture, 0.2);
                break;
            case "erupt":
                JumpToNextEruption();
                break;
            case "add-group":
                AddPlumeGroup(PlumePresets.LavaFountain);
                break;
        }
    }

    /// The "appearance.rings" block as the model currently has it, or null.
    private JsonObject RingsNode => _model.EffectiveNode("appearance.rings") as JsonObject;

    /// What the pane edits: the rings block in its upgraded shape, or null when there is none.
    private JsonObject RingsV2()
    {
        var rings = RingsNode;
        return rings == null ? null : RingEditing.Upgrade(rings);
    }

    /// Applies an edit to the upgraded rings block (a preset one when there is none yet)
    /// and writes it back. Upgrading a legacy block always rebuilds the preview.
    private void EditRings(Action<JsonObject> edit, bool rebuild = false)
    {
        EnsureIdentity();
        var current = RingsNode;
        // Checked on the block as stored, before Upgrade, so a legacy block forces a rebuild
        // below.
        var upgraded = current != null && RingEditing.IsLegacy(current);
        var rings = current != null
            ? RingEditing.Upgrade(current)
            : RingEditing.PresetJson(RingPreset.SaturnLike, null);
        edit(rings);
        _model.SetNode("appearance.rings", rings);
        // Clears any stale error for this block, such as one set by an invalid seed.
        _inputErrors.Remove("appearance.rings");
        // Upgrading a legacy block forces a rebuild even when the caller asked for none.
        MarkDirty(rebuild || upgraded);
    }

    /// The Rings pane: on/off, presets, view sliders, seed, source, layers and fade.
    private void BuildRingsLook(VBoxContainer col)
    {
        col = BeginSection(col, Loc.T("RINGS"));
        col.AddChild(UiKit.BodyLabel(Loc.T(
            "A ring system around the planet. It is only a look: nothing collides with it. " +
            "Rings fade away as a craft closes in, so they never hang in the sky while landing."),
            12, AppTheme.TextSecondary));
        var rings = RingsV2();
        col.AddChild(UiKit.ToggleRow(Loc.T("Rings"), rings != null, on =>
        {
            // Turning rings on uses the SaturnLike preset when there is no block yet.
            SetBlock("appearance.rings", on, RingEditing.PresetJson(RingPreset.SaturnLike, null));
            MarkDirty(true);
            if (on) FramePreviewWholePlanet();
        }));
        // Only the toggle shows while there are no rings.
        if (rings == null) return;
        RegisterRingPreview();

        col.AddChild(UiKit.SectionLabel(Loc.T("PRESETS")));
        col.AddChild(UiKit.BodyLabel(Loc.T(
            "A preset replaces the layers and keeps the angle, rotation, seed and fade."),
            12, AppTheme.TextSecondary));
        var presets = new HFlowContainer { Name = "RingPresets", SizeFlagsHorizontal = Control.SizeFlags.ExpandFill };
        presets.AddThemeConstantOverride("h_separation", Godot.Mathf.RoundToInt(AppTheme.S(8f)));
        presets.AddThemeConstantOverride("v_separation", Godot.Mathf.RoundToInt(AppTheme.S(8f)));
        foreach (var (preset, label) in RingEditing.Presets)
        {
            var chosen = preset;
            var chip = UiKit.Chip(Loc.T(label), false, () => EditRings(o =>
            {
                // The preset replaces the layers; the rest is kept from the current block.
                var made = RingEditing.PresetJson(chosen, o);
                o.Clear();
                foreach (var (key, value) in made)
                    o[key] = value?.DeepClone();
            }, rebuild: true), FieldAdornmentWidth);
            chip.SizeFlagsHorizontal = Control.SizeFlags.Fill;
            presets.AddChild(chip);
        }
        col.AddChild(presets);

        col.AddChild(UiKit.SectionLabel(Loc.T("VIEW")));
        // Degree sliders use whole steps and an input scale of 1, unlike the percent sliders,
        // which use the defaults.
        AddRingSlider(col, "tiltDeg", Loc.T("Viewing angle"), 25, 0, 90, Degrees, 1, 1);
        col.AddChild(UiKit.BodyLabel(Loc.T(
            "0° is the side view: the rings are a thin line through the planet. 90° looks down on " +
            "the pole: circles around the disc. In between the far half passes behind the planet " +
            "and the near half in front."), 12, AppTheme.TextSecondary));
        AddRingSlider(col, "rotationDeg", Loc.T("Rotation"), 0, -90, 90, Degrees, 1, 1);
        AddRingSlider(col, "opacity", Loc.T("Opacity"), 1, 0, 1, Percent);
        AddRingSlider(col, "detail", Loc.T("Fine detail"), 0.5, 0, 1, Percent);
        col.AddChild(UiKit.BodyLabel(Loc.T(
            "Extra ringlets, finer than the layers, that appear as you zoom in."),
            12, AppTheme.TextSecondary));
        AddRingSlider(col, "shadowStrength", Loc.T("Shadows"), 0.85, 0, 1, Percent);
        col.AddChild(UiKit.BodyLabel(Loc.T(
            "The planet's shadow on the rings and the rings' shadow on the planet. With Day and " +
            "night lighting on they follow the real star; otherwise a fixed light from the upper left."),
            12, AppTheme.TextSecondary));
        AddRingSeedRow(col, rings);

        col.AddChild(UiKit.SectionLabel(Loc.T("LOOK FROM")));
        // The presence of profileFile alone decides which source is shown as chosen.
        var stripSource = rings["profileFile"] != null;
        col.AddChild(UiKit.ChoiceRow(Loc.T("Source"),
            new[] { Loc.T(RingSourceLabels[0]), Loc.T(RingSourceLabels[1]) },
            stripSource ? 1 : 0, index => SetRingSource(index == 1)));
        if (stripSource) BuildRingStrip(col, rings);
        BuildRingLayers(col, rings);
        BuildRingFade(col);

        // Parsed with a throwaway error list only to drive the warnings. A block that does not
        // parse shows no warnings.
        var parsedRings = BodyDefCodec.ReadRingsObject(rings, "rings", new CodecErrors());
        if (parsedRings != null)
            foreach (var note in RingEditing.Checks(parsedRings))
                col.AddChild(UiKit.BodyLabel("• " + Loc.T(note), 12, AppTheme.Warning));
        AddEffectHint(col, BodyEffectHints.Rings);
        col.AddChild(UiKit.OutlinedButton(Loc.T("SEE THE WHOLE PLANET"), FramePreviewWholePlanet, LucideIcons.Expand));
        AddArrayReset(col, "appearance.rings", Loc.T("RESET RINGS"));
    }

    private static string Degrees(double value)
    {
        // Rounds to whole degrees, then formats in the current culture.
        FormattableString text = $"{Math.Round(value):0}°";
        return string.Create(CultureInfo.CurrentCulture, $"{text}");
    }

    /// One slider over a number in the rings block; the value is written rounded to
    /// four places.
    private void AddRingSlider(VBoxContainer col, string key, string label, double fallback,
        double min, double max, Func<double, string> format, double step = 0.01, double inputScale = PercentScale)
    {
        var rings = RingsV2();
        // Falls back when the key is missing or not a number. The shown value is clamped into the
        // slider range, but the model is not changed.
        var current = rings?[key] is JsonValue v && v.TryGetValue<double>(out var n) ? n : fallback;
        col.AddChild(UiKit.RangedSliderRow(label, Math.Clamp(current, min, max), min, max, changed =>
            EditRings(o => o[key] = Math.Round(changed, 4)),
            step, format, inputScale));
    }

    /// The ringlet pattern seed: a whole number, typed in or rolled at random.
    private void AddRingSeedRow(VBoxContainer col, JsonObject rings)
    {
        // A missing or non-integer seed shows as 0.
        var seed = rings["seed"] is JsonValue raw && raw.TryGetValue<int>(out var value) ? value : 0;
        var row = NewFieldRow(Loc.T("Pattern seed"), false, out var layout, out _);
        var number = new LineEdit
        {
            Name = "RingSeed", Text = seed.ToString(CultureInfo.InvariantCulture),
            SizeFlagsHorizontal = Control.SizeFlags.ExpandFill,
        };
        StyleStudioField(number, new Vector2(UiKit.StackFormFields ? 0 : FieldInputMinWidth, 36f), 12, true);
        number.TextChanged += NumberAware(number, BodyFieldKind.Integer, text =>
        {
            // Invalid text reports an error and status but leaves the model as it was.
            if (!int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out var parsed))
            {
                _inputErrors["appearance.rings"] = Loc.T("Ring seed: must be a whole number");
                SetStatus(_inputErrors["appearance.rings"], true, false);
                return;
            }
            // Typing a seed does not force a rebuild, while the random button below does. It draws
            // a seed from 0 to 999,999.
            EditRings(o => o["seed"] = parsed);
        });
        layout.AddChild(number);
        EndFieldRow(layout, FieldSlot(UnitSlotWidth()), FieldSlot(EditorTopBarChrome.ToolSide(40f)));
        col.AddChild(row);
        col.AddChild(UiKit.OutlinedButton(Loc.T("NEW RINGLET PATTERN"), () => EditRings(
            o => o["seed"] = Random.Shared.Next(0, 1_000_000), rebuild: true), LucideIcons.Dices));
    }

    /// The layer list: one card per layer in drawing order, and a button to add one.
    private void BuildRingLayers(VBoxContainer col, JsonObject rings)
    {
        var layers = RingEditing.Layers(rings);
        var sourced = rings["profileFile"] != null;
        col.AddChild(UiKit.SectionLabel(Loc.T("LAYERS")));
        col.AddChild(UiKit.BodyLabel(Loc.T(sourced
            ? "The strip image sets the colors. The layers below still set where it starts and ends " +
              "unless you set the radii above."
            : "Each layer is a band between two radii, in planet radii (1 is the surface). A gap is a " +
              "radius no layer covers. Ringlets break a layer into many fine rings and narrow gaps. " +
              "Later layers are drawn on top."), 12, AppTheme.TextSecondary));
        for (var index = 0; index < layers.Count; index++)
            if (layers[index] is JsonObject obj) col.AddChild(RingLayerCard(index, layers.Count, obj));
        // The add button disappears once there are 64 layers.
        if (layers.Count < 64)
            col.AddChild(UiKit.OutlinedButton(Loc.T("ADD LAYER"), () => EditRings(
                o => AotJson.Add(RingEditing.Layers(o), RingEditing.NextLayer(o)), rebuild: true), LucideIcons.Plus));
    }
}
