using Godot;
using GarleZa.Core.Bodies;
using GarleZa.Core.Codec;
using GarleZa.UI;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;

using static GarleZa.Loc;

namespace GarleZa.UI
{
    // The terrain studio: the layer stack is composed and seen as one measured cross-section, with the
    // chosen profile window rendered on a clean full form below it.
    internal sealed partial class BodyStudioSceneController
    {
        // The surface as edited: the stack over the planet's own form (or the stack alone when the
        // terrain is layered), cut at the minimum height, and shaped by the water map where there is one.
        // `dry` is the same surface before the water map.
        Terrain EditedSurface(LayeredTerrain stack, out bool mapped, out Terrain dry)
        {
            mapped = false;
            // With a layered terrain the stack stands alone, or flat when there is none. Otherwise
            // the stack is overlaid on the planet's base form, and it falls back to the stack or
            // flat only when there is no base.
            Terrain surface = TerrainIsLayered()
                ? (stack ?? (Terrain)FlatTerrain.Instance)
                : PreviewBaseTerrain() is { } planetSurface
                    ? (stack is null ? planetSurface : new OverlaidTerrain(planetSurface, stack))
                    : stack ?? (Terrain)FlatTerrain.Instance;
            // The floor is applied only when the node is set and its displayed text parses. An
            // unparsable value leaves the surface uncut.
            if (_model.EffectiveNode("terrain.minimumHeightMetres") is not null
                && BodyNumberText.TryParse(_model.DisplayValue("terrain.minimumHeightMetres"), out double floor))
                surface = new MinimumHeightTerrain(surface, floor);
            // Captured after the floor and before the water map, so `dry` still carries the
            // minimum height.
            dry = surface;
            if (_model.BlockPresent("water"))
            {
                // The preview body, when open, wins over the planet's saved body.
                Water water = (_previewBody ?? _planet?.Controller.Body)?.Water;
                if (water?.Map is { } map)
                {
                    surface = new WaterMappedTerrain(surface, map, water.SeaLevel, water.CoastWidthMetres);
                    mapped = true;
                }
            }
            return surface;
        }

        // The physical form under the preview's edits: the preview opens the body itself, so a layer
        // tab's wrappers have to be peeled off rather than restarted from nothing. Wrappers this studio
        // adds carry their own meaning at the bottom of the chain (MinimumHeightTerrain's floor,
        // CaveFunnelTerrain's chance, CraterTerrain's cap); the noise beneath the preview's own
        // overlay is the planet's. A hand-set tuning value would be shadowed by the preview's wrapper
        // until the body is reopened saved, rather than applied twice.
        Terrain PreviewBaseTerrain()
        {
            // Returns null when there is no body to read. The loop stops at the first wrapper that
            // is not one of these.
            Terrain t = (_previewBody ?? _planet?.Controller.Body)?.Terrain;
            while (t is not null)
                switch (t)
                {
                    // Each peeled wrapper is the preview's own, so the studio can re-add it with
                    // the values being edited.
                    case WaterMappedTerrain m: t = m.Inner; break;
                    case MinimumHeightTerrain m: t = m.Inner; break;
                    case CaveFunnelTerrain f: t = f.Inner; break;
                    case CraterTerrain c: t = c.Inner; break;
                    // Only the overlay's base is kept, so the edited stack replaces the preview's
                    // overlay instead of being stacked on top of it.
                    case OverlaidTerrain o: return o.Base;
                    default: return t;
                }
            return null;
        }

        /// <summary>
        /// The share of 2048 evenly spaced angles whose height lies below the floor. For example,
        /// 512 low samples give 0.25. Each sample is taken over a width of Tau/1024, two steps.
        /// </summary>
        static double ClippedFraction(Terrain terrain, double floor)
        {
            const int samples = 2048;
            int below = 0;
            double step = Math.Tau / samples;
            for (int i = 0; i < samples; i++)
                if (terrain.HeightAt(i * step, Math.Tau / 1024) < floor)
                    below++;
            return (double)below / samples;
        }

        /// <summary>
        /// Heights at 2048 evenly spaced angles, sampled with zero width. Peaks narrower than one
        /// step (Tau/2048) can fall between samples.
        /// </summary>
        static (double Lowest, double Highest) HeightRange(Terrain terrain)
        {
            const int samples = 2048;
            double lowest = double.PositiveInfinity, highest = double.NegativeInfinity;
            double step = Math.Tau / samples;
            for (int i = 0; i < samples; i++)
            {
                double h = terrain.HeightAt(i * step, 0);
                lowest = Math.Min(lowest, h);
                highest = Math.Max(highest, h);
            }
            return (lowest, highest);
        }

        // The extent of a feature for the hint under it, in the largest unit that stays readable.
        static string ShortSpan(double metres)
        {
            // Infinite or NaN extents show nothing rather than a number.
            if (!double.IsFinite(metres))
                return "";
            // For example, 25,000 m gives "25 km", 1,500 m gives "1.5 km" and 800 m gives "800 m".
            return metres >= 10000 ? $"{metres / 1000.0:#,0} km"
                : metres >= 1000 ? $"{metres / 1000.0:0.#} km" : $"{metres:0} m";
        }

        void FocusPreviewOnTerrain(double angle)
        {
            _terrainFocusAngle = angle;
            RefreshTerrainLayerPreview();
            if (_previewViewport is null)
                return;
            double radius = EditedRadius();
            // The window is the circumference times the zoom step's fraction. It is held above the
            // minimum width and below the smaller of the fraction cap and the metre cap. The zoom
            // index is clamped again so an out-of-range step cannot index past the table.
            double windowWidth = Math.Clamp(Math.Tau * radius * TerrainGraphWindowFractions[Math.Clamp(_terrainGraphZoom, 0, TerrainGraphWindowFractions.Length - 1)],
                TerrainFocusMinimumWidthMetres, Math.Min(Math.Tau * radius
                    * TerrainFocusMaximumWidthFraction, TerrainFocusMaximumWidthMetres));
            // Pixels per metre across the viewport, capped at 200.
            double zoom = Math.Clamp(_previewViewport.Size.X / windowWidth,
                PreviewMinZoom, 200);
            if (_previewMode != PreviewMode.Surface)
            {
                // Focusing lands on the surface view: the saved zoom belongs to the surface camera and
                // the graph's window does not, so it cannot be what the form opens at.
                SetPreviewMode(PreviewMode.Surface, zoom);
                return;
            }
            // The ground line's offset is converted from pixels into metres at this zoom.
            DevZoomPreviewGround(zoom, PreviewGroundLineFraction * PreviewViewportHeightPx / zoom, angle);
        }

        // Editing the stack as a whole: bringing the chosen builder onto a pointed preset, and typing a raw
        // array for the exact case.
        public void DevOpenTerrainLayers(bool convert)
        {
            SelectTab(TabIndex("SURFACE"));
            // Only a non-layered terrain is converted. The current noise is turned into layers
            // before the kind is switched, so the stack starts from what the body showed.
            if (convert && !TerrainIsLayered())
            {
                // An empty terrain object is created first when the block is absent, so the layers
                // and kind have an object to sit in.
                if (!_model.BlockPresent("terrain"))
                    _model.SetNode("terrain", new JsonObject());
                _model.SetNode(TerrainLayersPath, TerrainLayersFromNoise());
                _model.SetFromText("terrain.kind", "layers", BodyFieldKind.Text);
                MarkDirty(true);
            }
            // Bring the attached profile onto the screen; the graph is stamped into the shell's content
            // once the form has been built, so the scroll happens a frame later.
            Callable.From(DevScrollToTerrainProfile).CallDeferred();
        }

        public void DevScrollToTerrainProfile()
        {
            if (_terrainGraph is null || !GodotObject.IsInstanceValid(_terrainGraph))
                return;
            // The profile sits inside the scrolling column, so the nearest ScrollContainer is scrolled
            // to bring it near the top.
            for (Node parent = _terrainGraph.GetParent(); parent is not null; parent = parent.GetParent())
                if (parent is ScrollContainer scroll)
                {
                    // Leaves 120 scaled pixels above the profile rather than pinning it to the top
                    // edge.
                    scroll.ScrollVertical += Mathf.RoundToInt(_terrainGraph.GlobalPosition.Y - scroll.GlobalPosition.Y - AppTheme.S(120));
                    return;
                }
        }

        public void DevApplyTerrainPreset(string id)
        {
            // An unknown preset id does nothing.
            foreach (var preset in TerrainLayerPresets.All)
                if (preset.Id == id)
                {
                    PinTerrainKind();
                    // The preset is built at the edited radius, so its heights follow the body
                    // being edited.
                    _model.SetNode(TerrainLayersPath, BodyDefCodec.TerrainLayersToJson(TerrainLayerPresets.Build(preset, EditedRadius())));
                    MarkDirty(true);
                    EvaluateNow();
                    return;
                }
        }

        public void DevSetTerrainLayersJson(string json)
        {
            PinTerrainKind();
            // Malformed text throws from Parse.
            _model.SetNode(TerrainLayersPath, JsonNode.Parse(json));
            MarkDirty(true);
            EvaluateNow();
        }

        public void DevSetBodyJson(string path, string json)
        {
            _model.SetNode(path, JsonNode.Parse(json));
            MarkDirty(true);
            EvaluateNow();
        }
        public void DevPlaceFeatureAtPad(string shape, double widthMetres, double heightMetres)
        {
            // An unknown shape or a non-finite pad angle does nothing.
            if (!TerrainFeatureShapes.TryParse(shape, out var id) || !double.IsFinite(LaunchAngle()))
                return;
            // The whole features array is replaced with this single feature.
            var features = new JsonArray(new JsonObject
            {
                ["shape"] = TerrainFeatureShapes.Id(id),
                ["angleRad"] = LaunchAngle(),
                ["widthMetres"] = widthMetres,
                ["heightMetres"] = heightMetres
            });
            PinTerrainKind();
            _model.SetNode(TerrainFeaturesPath, features);
            // The preview focus follows the pad, so the placed feature is in view.
            _terrainFocusAngle = LaunchAngle();
            MarkDirty(true);
            EvaluateNow();
        }

        // How long the terrain tools take: refreshing the layer preview (the surface viewer's terrain
        // sampling), rebuilding the form (the editor's), and a full evaluation (the surface view and the
        // globe).
        public string DevTimeTerrainEditing(int repeats)
        {
            var watch = System.Diagnostics.Stopwatch.StartNew();
            for (int i = 0; i < repeats; i++)
                RefreshTerrainLayerPreview();
            // Only the refresh is averaged. With zero repeats this is 0/0, NaN. The form and
            // evaluation are timed once each.
            double refresh = watch.Elapsed.TotalMilliseconds / repeats;
            watch.Restart();
            RebuildForm();
            double form = watch.Elapsed.TotalMilliseconds;
            watch.Restart();
            EvaluateNow();
            double evaluate = watch.Elapsed.TotalMilliseconds;
            return $"refresh {refresh:0.0} ms · form {form:0.0} ms · evaluate {evaluate:0.0} ms · last finish {_lastPreviewFinishMs:0.0} ms";
        }

        // The zoom step of the terrain profile's window, kept to the steps there are.
        public void DevSetTerrainGraphView(int zoom)
        {
            _terrainGraphZoom = Math.Clamp(zoom, 0, TerrainGraphWindowFractions.Length - 1);
            RebuildForm();
        }

        // A pick on the profile at a fraction of its width focuses the preview there.
        public void DevPickTerrainProfile(double fraction)
        {
            // The window's width in radians. A fraction of 0 is its left edge and 0.5 its centre;
            // at a window fraction of 0.1, a fraction of 0.75 lands 0.157 rad right of centre.
            double width = Math.Tau * TerrainGraphWindowFractions[Math.Clamp(_terrainGraphZoom, 0, TerrainGraphWindowFractions.Length - 1)];
            FocusPreviewOnTerrain(TerrainGraphCentre() + (fraction - 0.5) * width);
        }

        // The new-layer picker (the STACK tab's ADD LAYER), which lists the landforms with a profile
        // preview the way the presets panel's preview does.
        public void DevOpenLandformPicker()
        {
            // An index of -1 means a new layer rather than a chosen one.
            OpenLandformPicker(-1);
        }

        // The preset picker (the STACK tab's PRESETS) as a catalogue: previews, names, summaries.
        public void DevOpenTerrainPresetPicker()
        {
            OpenTerrainPresetPicker();
        }

        // A layer's own menu (the STACK tab's per-layer opener), for the stack as it stands.
        public void DevOpenTerrainLayerMenu(int index)
        {
            // The stack's size decides whether Move down and Duplicate are offered.
            OpenTerrainLayerMenu(index, EffectiveArray(TerrainLayersPath).Count);
        }

        // What the terrain tools read back: the whole attached profile (so the web's normalisation can
        // be compared) and the stats panel's text.
        public string DevTerrainState()
        {
            // The layers and features are deep-cloned so the output is detached from the model. A
            // non-finite focus is written as null, since System.Text.Json will not write NaN by
            // default.
            return new JsonObject
            {
                ["layered"] = TerrainIsLayered(),
                ["layers"] = _model.EffectiveNode(TerrainLayersPath)?.DeepClone(),
                ["stats"] = _terrainStats?.Text,
                ["focus"] = double.IsFinite(_terrainFocusAngle) ? _terrainFocusAngle : (JsonNode)null,
                ["features"] = _model.EffectiveNode(TerrainFeaturesPath)?.DeepClone(),
                ["mode"] = _previewMode.ToString(),
                ["zoom"] = _previewZoom,
                ["validation"] = new JsonArray(_validation.Select(v => (JsonNode)JsonValue.Create(v)).ToArray())
            }.ToJsonString();
        }

        void SetTerrainLayerValue(int index, string key, JsonNode value, bool rebuild = false)
        {
            var array = EffectiveArray(TerrainLayersPath);
            // An index past the end, or an entry that is not an object, leaves the stack
            // untouched.
            if (index >= array.Count || array[index] is not JsonObject layer)
                return;
            // A null value removes the key rather than storing JSON null.
            if (value is null)
                layer.Remove(key);
            else
                layer[key] = value;
            _model.SetNode(TerrainLayersPath, array);
            MarkDirty(rebuild);
        }

        // A new layer starts from its landform's own repetitions and a height in proportion to the
        // body's radius, with a fresh seed.
        JsonObject NewTerrainLayer(TerrainLayerShape shape)
        {
            var info = Landform(shape);
            double radius = EditedRadius();
            return new JsonObject
            {
                ["shape"] = TerrainLayerShapes.Id(shape),
                ["repetitions"] = info.Repetitions,
                ["heightMetres"] = Math.Max(1, TerrainLayerPresets.RoundSignificant(info.HeightFraction * radius, 2)),
                ["seed"] = Random.Shared.Next(1, 100_000),
                ["detail"] = 0.5
            };
        }
        void OpenLandformPicker(int index)
        {
            bool chosenLayer = index >= 0;
            // A chosen layer's panel changes that layer's landform; a new layer's panel adds one. Both
            // list the landforms with profile previews.
            Node presenter = _uiLayer ?? (Node)_host;
            var picker = UiModal.Open(presenter, chosenLayer ? T("LANDFORM") : T("ADD A LAYER"), JumpPickerWidth);
            var grid = new GridContainer
            {
                Columns = AppTheme.IsCompact || AppTheme.IsPortrait ? 1 : 2,
                SizeFlagsHorizontal = Godot.Control.SizeFlags.ExpandFill
            };
            grid.AddThemeConstantOverride("h_separation", Mathf.RoundToInt(AppTheme.S(8)));
            grid.AddThemeConstantOverride("v_separation", Mathf.RoundToInt(AppTheme.S(8)));
            picker.Content.AddChild(grid);
            foreach (var info in Landforms)
            {
                var shape = info.Shape;
                // A demo of the shape alone, one layer of three repetitions at unit height: the card
                // shows what the shape looks like the way the presets panel's previews do, not
                // what a particular body does with it (that is the numbers' job).
                var demo = new LayeredTerrain(new TerrainLayerDef[]
                {
                    new() { Shape = shape, Repetitions = 3, HeightMetres = 1, Seed = 7 }
                });
                // The card is one button carrying the graph on the left, so the whole catalogue row is
                // the hit target (as in the beginnings catalogue) and nothing inside it competes for the
                // click.
                var card = UiKit.RowCard(() =>
                {
                    picker.Close();
                    if (!chosenLayer)
                    {
                        AddTerrainLayer(shape);
                        return;
                    }
                    // The stack is re-read when the card is clicked, since it may have changed
                    // while the picker was open. The index is checked again.
                    var array = EffectiveArray(TerrainLayersPath);
                    if (index >= array.Count || array[index] is not JsonObject layer)
                        return;
                    layer["shape"] = TerrainLayerShapes.Id(shape);
                    _model.SetNode(TerrainLayersPath, array);
                    MarkDirty(true);
                });
                card.SizeFlagsHorizontal = Godot.Control.SizeFlags.ExpandFill;
                var row = new HBoxContainer { MouseFilter = Godot.Control.MouseFilterEnum.Ignore };
                row.AddThemeConstantOverride("separation", Mathf.RoundToInt(AppTheme.S(8)));
                var graph = new TerrainProfileGraph
                {
                    Compact = true,
                    CustomMinimumSize = new Vector2(AppTheme.S(72), AppTheme.S(40)),
                    SizeFlagsVertical = Godot.Control.SizeFlags.ShrinkCenter
                };
                graph.ShowShape(demo, 0, 3, 3);
                row.AddChild(graph);
                var text = new VBoxContainer { SizeFlagsHorizontal = Godot.Control.SizeFlags.ExpandFill, MouseFilter = Godot.Control.MouseFilterEnum.Ignore };
                text.AddChild(UiKit.MonoLabel(T(info.Name), 12, AppTheme.TextPrimary));
                var summary = UiKit.BodyLabel(T(info.Summary), 11, color: AppTheme.TextSecondary);
                summary.MouseFilter = Godot.Control.MouseFilterEnum.Ignore;
                text.AddChild(summary);
                row.AddChild(text);
                card.AddChild(row);
                grid.AddChild(card);
            }
        }

        void AddTerrainLayer(TerrainLayerShape shape)
        {
            var array = EffectiveArray(TerrainLayersPath);
            // The stack holds at most 12 layers. The menu's Duplicate and DuplicateTerrainLayer
            // keep the same cap.
            if (array.Count >= 12)
                return;
            // A new layer goes last, so it can mask on every existing layer.
            AotJson.Add(array, NewTerrainLayer(shape));
            PinTerrainKind();
            _model.SetNode(TerrainLayersPath, array);
            MarkDirty(true);
        }

        // Where a masked layer appears: everywhere, or only where an earlier layer is high or low. Each
        // earlier layer offers both choices.
        void OpenMaskPicker(int index)
        {
            var array = EffectiveArray(TerrainLayersPath);
            // An index past the end opens nothing.
            if (index >= array.Count)
                return;
            var picker = UiModal.Open(_uiLayer ?? (Node)_host, T("WHERE THIS LAYER APPEARS"), 460);
            picker.Content.AddChild(UiKit.BodyLabel(
                T("A mask uses an earlier layer's pattern as a map: this layer rises only where that pattern is high, or only where it is low. Hide the earlier layer to use it purely as a map, for example to place mountain ranges on continents."),
                12, color: AppTheme.TextSecondary));
            picker.Content.AddChild(UiKit.ActionRow(LucideIcons.Globe, T("Everywhere"), () =>
            {
                picker.Close();
                // Re-read at click time, for the same reason as the landform picker.
                var layers = EffectiveArray(TerrainLayersPath);
                if (index >= layers.Count || layers[index] is not JsonObject layer)
                    return;
                layer.Remove("maskLayer");
                layer.Remove("maskInverted");
                _model.SetNode(TerrainLayersPath, layers);
                MarkDirty(true);
            }));
            // Only earlier layers are offered, matching the rule RewriteTerrainLayers enforces
            // that a mask points strictly below its layer.
            for (int source = 0; source < index; source++)
            {
                if (array[source] is not JsonObject sourceLayer)
                    continue;
                // A failed parse leaves the default shape, so the row still gets a name.
                TerrainLayerShapes.TryParse(StringAt(sourceLayer, "shape"), out TerrainLayerShape sourceShape);
                // A per-iteration copy is needed because a for-loop variable is shared by every
                // closure. Without it, each row would mask on `index`.
                int sourceNumber = source;
                string sourceRef = F("{0} · {1}", source + 1, T(Landform(sourceShape).Name));
                picker.Content.AddChild(UiKit.ActionRow(LucideIcons.ArrowUp, F("Where {0} is high", sourceRef),
                    () => ApplyMask(index, sourceNumber, inverted: false)));
                picker.Content.AddChild(UiKit.ActionRow(LucideIcons.ArrowDown, F("Where {0} is low", sourceRef),
                    () => ApplyMask(index, sourceNumber, inverted: true)));
            }

            // Masks the layer on an earlier one; only a low-part mask stores maskInverted.
            void ApplyMask(int layerIndex, int source, bool inverted)
            {
                picker.Close();
                // Re-read at click time, for the same reason as the landform picker.
                var layers = EffectiveArray(TerrainLayersPath);
                if (layerIndex >= layers.Count || layers[layerIndex] is not JsonObject layer)
                    return;
                layer["maskLayer"] = source;
                if (inverted) layer["maskInverted"] = true;
                else layer.Remove("maskInverted");
                _model.SetNode(TerrainLayersPath, layers);
                MarkDirty(true);
            }
        }
        void OpenTerrainLayerMenu(int index, int count)
        {
            var menu = UiModal.Open(_uiLayer ?? (Node)_host, F("LAYER {0}", index + 1), 380);
            menu.Content.AddChild(UiKit.ActionRow(LucideIcons.Mountain, T("Change landform"), () =>
            {
                menu.Close();
                OpenLandformPicker(index);
            }));
            if (index > 0)
                menu.Content.AddChild(UiKit.ActionRow(LucideIcons.ChevronUp, T("Move up"), () =>
                {
                    menu.Close();
                    MoveTerrainLayer(index, index - 1);
                }));
            if (index + 1 < count)
                menu.Content.AddChild(UiKit.ActionRow(LucideIcons.ChevronDown, T("Move down"), () =>
                {
                    menu.Close();
                    MoveTerrainLayer(index, index + 1);
                }));
            if (count < 12)
                menu.Content.AddChild(UiKit.ActionRow(LucideIcons.CopyPlus, T("Duplicate"), () =>
                {
                    menu.Close();
                    DuplicateTerrainLayer(index);
                }));
            menu.Content.AddChild(UiKit.ActionRow(LucideIcons.Dices, T("New random seed"), () =>
            {
                menu.Close();
                SetTerrainLayerValue(index, "seed", Random.Shared.Next(1, 100_000), rebuild: true);
            }));
            menu.Content.AddChild(UiKit.ActionRow(LucideIcons.Trash, T("Delete layer"), () =>
            {
                menu.Close();
                DeleteTerrainLayer(index);
            }));
        }

        // Removing, moving and duplicating a layer all leave the remaining masks pointing at layers they
        // no longer mean: what followed an index now follows what is there, and a mask whose target was
        // removed drops out, the way the node editor drops a link to a removed node.
        void RewriteTerrainLayers(Func<JsonArray, JsonArray> edit, Func<int, int> remapMask)
        {
            var array = edit(EffectiveArray(TerrainLayersPath));
            for (int layer = 0; layer < array.Count; layer++)
            {
                if (array[layer] is not JsonObject masked)
                    continue;
                // A maskLayer that is not an integer is left as it is.
                if (masked["maskLayer"] is JsonValue node && node.TryGetValue(out int source))
                {
                    int now = remapMask(source);
                    // A mask must point strictly below its own layer. Otherwise both mask keys go
                    // together, so no maskInverted is left without a target.
                    if (now < 0 || now >= layer)
                    {
                        masked.Remove("maskLayer");
                        masked.Remove("maskInverted");
                    }
                    else
                        masked["maskLayer"] = now;
                }
            }
            _model.SetNode(TerrainLayersPath, array);
            // Errors recorded against the old indices no longer match the rewritten layers.
            ClearInputErrors(TerrainLayersPath);
            MarkDirty(true);
        }

        void MoveTerrainLayer(int from, int to)
        {
            RewriteTerrainLayers(array =>
            {
                var moved = array[from];
                array.RemoveAt(from);
                array.Insert(to, moved);
                return array;
            }, mask => mask == from ? to : mask == to ? from : mask);
        }

        void DuplicateTerrainLayer(int index)
        {
            var array = EffectiveArray(TerrainLayersPath);
            // A negative index is not guarded here. The 12-layer cap applies before the copy.
            if (index >= array.Count || array.Count >= 12)
                return;
            // The copy keeps its mask, which points below the original and so stays valid. Layers
            // masked on the original keep following it, not the copy.
            var copy = array[index].DeepClone();
            array.Insert(index + 1, copy);
            // Only layers above the copy can point at what it now points past.
            for (int masked = index + 2; masked < array.Count; masked++)
                if (array[masked] is JsonObject layer && layer["maskLayer"] is JsonValue node
                    && node.TryGetValue(out int source) && source > index)
                    layer["maskLayer"] = source + 1;
            _model.SetNode(TerrainLayersPath, array);
            MarkDirty(true);
        }

        void DeleteTerrainLayer(int index)
        {
            RewriteTerrainLayers(array =>
            {
                array.RemoveAt(index);
                return array;
            }, mask => mask == index ? -1 : mask > index ? mask - 1 : mask);
        }

        void RerollTerrainSeeds()
        {
            var array = EffectiveArray(TerrainLayersPath);
            // Every layer gets a new seed; entries that are not objects are skipped.
            foreach (var node in array)
                if (node is JsonObject layer)
                    layer["seed"] = Random.Shared.Next(1, 100_000);
            _model.SetNode(TerrainLayersPath, array);
            MarkDirty(true);
        }
    }
}
