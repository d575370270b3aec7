/*
 * Builds the cave section of the body editor's terrain tab and the actions behind it. Caves live
 * as a JSON array at TerrainCavesPath. Most edits read that array with EffectiveArray, change one
 * object, write the whole array back with _model.SetNode and call MarkDirty. Each card registers
 * its subtitle label in _terrainCaveSubtitles, and RefreshTerrainCaveSubtitles fills those labels
 * from the parsed caves returned by EditedCaves. New caves go from a preset picker through
 * AddTerrainCave to FocusPreviewOnCave, which frames the new cave in the preview. A baked cave map
 * (free tracks plus material mask) is checked through BodyDefCodec against the edited radius
 * before either path is written.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
using Godot;
using GarleZa.Core;
using GarleZa.Core.Bodies;
using GarleZa.Core.Codec;
using GarleZa.Engine;

namespace GarleZa.UI
{
    internal sealed partial class BodyStudioSceneController
    {
        private void BuildTerrainCaves(VBoxContainer col)
        {
            // The subtitle list is rebuilt together with the cards, because each card appends its
            // own (label, index) pair; entries left from an earlier build would point at labels
            // that no longer exist.
            _terrainCaveSubtitles.Clear();
            col.AddChild(UiKit.Spacer(8));
            var heading = UiKit.SectionLabel(Loc.T("CAVES"));
            _cavesHeading = heading;
            col.AddChild(heading);
            col.AddChild(UiKit.BodyLabel(Loc.T(
                "Hollow spaces under the ground that craft can land in, drive through and drill into. Tap the profile above and choose Dig a cave here, or add one at the profile center. Caves keep their size in compact worlds."),
                12, AppTheme.TextSecondary));
            var unsupportedCaves = CavesUnavailableReason();
            if (unsupportedCaves is not null)
            {
                col.AddChild(UiKit.BodyLabel(unsupportedCaves, 12, AppTheme.Caution));
            }
            // Only the error message is used here; the parsed caves are discarded.
            EditedCaves(out var cavesError);
            if (cavesError is not null)
            {
                col.AddChild(UiKit.BodyLabel(cavesError, 12, AppTheme.DangerBright));
            }
            // Non-object entries are skipped but still use up their index, so each card's index
            // matches its position in the raw array that later edits address.
            var caves = EffectiveArray(TerrainCavesPath);
            for (var i = 0; i < caves.Count; i++)
            {
                if (caves[i] is not JsonObject cave)
                {
                    continue;
                }
                col.AddChild(BuildTerrainCaveCard(i, cave));
            }
            AddArrayReset(col, TerrainCavesPath, Loc.T("RESET CAVES"));
            var addCave = UiKit.OutlinedButton(Loc.T("ADD CAVE AT PROFILE CENTER"),
                () => OpenCavePresetPicker(TerrainGraphCentre()), LucideIcons.Plus);
            // The limit of 32 is also checked in AddCaveSpotAction and again in AddTerrainCave, so
            // each path to a new cave stops at the same count.
            addCave.Disabled = unsupportedCaves is not null || caves.Count >= 32;
            if (caves.Count >= 32)
            {
                addCave.TooltipText = Loc.F("A body can hold up to {0} caves", 32);
            }
            col.AddChild(addCave);
            BuildCaveMapControls(col);
            // Runs after every card has registered its label, so each new subtitle gets its
            // geometry line during this build.
            RefreshTerrainCaveSubtitles();
        }

        private Control BuildTerrainCaveCard(int index, JsonObject cave)
        {
            // The TryParse result is ignored, so a missing or unknown shape string leaves shape at
            // whatever TryParse writes, and that value indexes CaveShapeNames below.
            _ = TerrainCaveShapes.TryParse(StringAt(cave, "shape"), out var shape);
            // A missing entrance key reads as a skylight; the key is parsed only when present.
            var entrance = TerrainCaveEntrance.Skylight;
            if (cave["entrance"] is not null)
            {
                // Once the key is present, TryParse overwrites entrance even when parsing fails,
                // so the Skylight default applies only when the key is absent.
                _ = TerrainCaveEntrances.TryParse(StringAt(cave, "entrance"), out entrance);
            }
            var card = UiKit.RowCard();
            var content = new VBoxContainer();
            content.AddThemeConstantOverride("separation", Mathf.RoundToInt(AppTheme.S(4)));
            card.AddChild(content);

            var header = new HBoxContainer();
            header.AddThemeConstantOverride("separation", Mathf.RoundToInt(AppTheme.S(8)));
            content.AddChild(header);
            header.AddChild(UiKit.IconLabel(LucideIcons.CircleDashed,
                AppTheme.FontSize(13), AppTheme.TextSecondary));
            var titles = new VBoxContainer { SizeFlagsHorizontal = Control.SizeFlags.ExpandFill };
            titles.AddThemeConstantOverride("separation", 0);
            var shapeLabel = Loc.T(CaveShapeNames[(int)shape]);
            var caveName = StringAt(cave, "name");
            var title = UiKit.MonoLabel(!string.IsNullOrEmpty(caveName)
                ? Loc.F("{0} · {1}", caveName.ToUpperInvariant(), shapeLabel)
                : shapeLabel, 13, AppTheme.TextPrimary);
            title.ClipText = true;
            titles.AddChild(title);
            var subtitle = UiKit.SansLabel("", 11, AppTheme.TextSecondary);
            subtitle.ClipText = true;
            // The label starts empty and is filled by RefreshTerrainCaveSubtitles. The index lets
            // it find the matching parsed cave.
            _terrainCaveSubtitles.Add((subtitle, index));
            titles.AddChild(subtitle);
            header.AddChild(titles);
            var focus = UiKit.IconButton(LucideIcons.Crosshair,
                () => FocusPreviewOnCave(index), 44);
            focus.TooltipText = Loc.T("Fly the preview to this cave");
            header.AddChild(focus);
            var remove = UiKit.IconButton(LucideIcons.Trash,
                () => RemoveArrayItem(TerrainCavesPath, index), 44);
            remove.TooltipText = Loc.T("Remove this cave");
            header.AddChild(remove);

            content.AddChild(UiKit.ChoiceRow(Loc.T("Shape"),
                Array.ConvertAll(CaveShapeNames, x => Loc.T(x)), (int)shape,
                choice => SetCaveValue(index, "shape",
                    TerrainCaveShapes.Id((TerrainCaveShape)choice))));
            var currentKind = Array.Find(CaveEntranceKinds, x => x.Item1 == entrance).Item2;
            content.AddChild(FormRow(Loc.T("Entrance"),
                UiKit.OutlinedButton(Loc.T(currentKind),
                    () => OpenCaveEntrancePicker(index), LucideIcons.ChevronDown)));
            var spotButton = UiKit.OutlinedButton(Loc.T("ADD LAUNCH SPOT HERE"),
                () => AddCaveLaunchSpot(index), LucideIcons.Flag);
            spotButton.TooltipText = Loc.T(
                "Add a surface spot beside the entrance to the launch site list");
            content.AddChild(spotButton);
            // Only a JSON boolean true counts as shown; a missing key, null or a non-boolean value
            // reads as false.
            var showOnMap = cave["showOnMap"] is JsonValue marked
                && marked.TryGetValue<bool>(out var flag) && flag;
            content.AddChild(UiKit.ToggleRow(Loc.T("Show on the map"), showOnMap,
                enabled =>
                {
                    // The toggle reads the array again when clicked instead of using the captured
                    // cave object, so edits made since the card was built are kept. The index
                    // guard ignores a cave that has since been removed.
                    var caves = EffectiveArray(TerrainCavesPath);
                    if (index >= caves.Count || caves[index] is not JsonObject target)
                    {
                        return;
                    }
                    if (enabled)
                    {
                        target["showOnMap"] = true;
                        if (string.IsNullOrWhiteSpace(StringAt(target, "name")))
                        {
                            // The fallback label keeps the first character of the shape name and
                            // lowercases the rest, so a name such as "ABC DEF" becomes "Abc def".
                            // AddCaveLaunchSpot builds the same fallback.
                            target["name"] = CaveShapeNames[(int)shape].Substring(0, 1) + CaveShapeNames[(int)shape].Substring(1).ToLowerInvariant();
                        }
                    }
                    else
                    {
                        // Turning the toggle off deletes the key rather than storing false. Any
                        // name set earlier stays on the cave.
                        target.Remove("showOnMap");
                    }
                    _model.SetNode(TerrainCavesPath, caves);
                    MarkDirty();
                }));
            if (showOnMap)
            {
                AddArrayItemText(content, TerrainCavesPath, index, "name", Loc.T("Map label"), BodyFieldKind.Text);
            }
            AddArrayItemText(content, TerrainCavesPath, index, "angleRad", Loc.T("Position around the body"), BodyFieldKind.Number);
            AddArrayItemText(content, TerrainCavesPath, index, "lengthMetres", Loc.T("Length"), BodyFieldKind.Number);
            AddArrayItemText(content, TerrainCavesPath, index, "heightMetres", Loc.T("Height inside"), BodyFieldKind.Number);
            AddArrayItemText(content, TerrainCavesPath, index, "depthMetres", Loc.T("Rock above the roof"), BodyFieldKind.Number);
            // The opening width only affects shaft entrances, so it is shown only for them.
            if (TerrainCaveEntrances.IsShaft(entrance))
            {
                AddArrayItemText(content, TerrainCavesPath, index, "entranceWidthMetres", Loc.T("Opening width"), BodyFieldKind.Number);
            }
            if (shape == TerrainCaveShape.LavaTube)
            {
                AddArrayItemText(content, TerrainCavesPath, index, "seed", Loc.T("Wander seed"), BodyFieldKind.Number);
            }
            return card;
        }

        /// <summary>Refreshes every cave row's geometry line, whichever way the card was changed.</summary>
        private void RefreshTerrainCaveSubtitles()
        {
            // With no cards registered there are no labels to update, and the caves are not
            // parsed.
            if (_terrainCaveSubtitles.Count == 0)
            {
                return;
            }
            // EditedCaves returns null when the edited array does not parse; every label then
            // keeps its previous text instead of being cleared.
            var caves = EditedCaves(out _);
            foreach (var (subtitle, index) in _terrainCaveSubtitles)
            {
                // Labels freed since the build, and indexes past the parsed list, are skipped.
                if (caves is null || index >= caves.Count || !GodotObject.IsInstanceValid(subtitle))
                {
                    continue;
                }
                var cave = caves[index];
                var line = Loc.F("{0} long, {1} tall, {2} underground · {3}",
                    ShortSpan(cave.LengthMetres), ShortSpan(cave.HeightMetres),
                    ShortSpan(cave.DepthMetres), PadDistance(cave.AngleRad));
                // Text is written only when it differs, so an unchanged line does not touch the
                // label.
                if (subtitle.Text != line)
                {
                    subtitle.Text = line;
                }
            }
        }

        /// <summary>
        /// Replaces one key on one cave object and writes the whole array back. An index past the
        /// end, or an entry that is not an object, is ignored.
        /// </summary>
        private void SetCaveValue(int index, string key, JsonNode value)
        {
            var caves = EffectiveArray(TerrainCavesPath);
            if (index >= caves.Count || caves[index] is not JsonObject cave)
            {
                return;
            }
            cave[key] = value;
            _model.SetNode(TerrainCavesPath, caves);
            MarkDirty();
        }

        /// <summary>Adds a surface spot beside the cave on the map's stored candidate, so
        /// landing exists where the cave does. The spot carries the cave's exact angle,
        /// which is what makes the two meet; the manifest commits only when it still
        /// validates in full.</summary>
        private void AddCaveLaunchSpot(int index)
        {
            // The typed caves are needed for Name, Shape and the launch angle. An invalid edit or
            // a stale index adds nothing.
            var caves = EditedCaves(out _);
            if (caves is null || index >= caves.Count)
            {
                return;
            }
            var cave = caves[index];
            var name = string.IsNullOrWhiteSpace(cave.Name)
                ? CaveShapeNames[(int)cave.Shape].Substring(0, 1) + CaveShapeNames[(int)cave.Shape].Substring(1).ToLowerInvariant()
                : cave.Name;
            var angle = TerrainCaves.LaunchSpotAngle(in cave, EditedRadius());
            var manifest = _mod.Manifest;
            // The structures array is cloned so the current manifest is not changed before
            // CommitManifestGuarded accepts the new one. Both manifests are passed to that call.
            var structures = manifest.Structures.DeepClone().AsArray();
            AotJson.Add(structures, new JsonObject
            {
                ["id"] = MintStructureId(name, null),
                ["name"] = name,
                ["bodyId"] = CandidateId(),
                ["angle"] = angle - System.Math.Floor(angle / (2 * System.Math.PI)) * 2 * System.Math.PI,
            });
            // When the guarded commit fails, the cave is left unmarked and only the status line
            // reports the error.
            if (!CommitManifestGuarded(manifest, manifest.With(structures: structures), out var error))
            {
                SetStatus(Loc.F("Launch spot not added: {0}", error), true);
                return;
            }
            // The array is read again after the commit. The cave then gets the same name as the
            // spot and is shown on the map, which ties the map label to the launch spot.
            var refreshed = EffectiveArray(TerrainCavesPath);
            if (index < refreshed.Count && refreshed[index] is JsonObject marked)
            {
                marked["name"] = name;
                marked["showOnMap"] = true;
                _model.SetNode(TerrainCavesPath, refreshed);
                MarkDirty();
            }
            RefreshModAfterStructureChange();
            SetStatus(Loc.F("Added the launch spot \"{0}\" beside the cave. It is in the launch site list, and the cave is labeled on the map.", name), false);
        }

        private void OpenCaveEntrancePicker(int index)
        {
            // The modal is parented to the UI layer when there is one, and to the host otherwise.
            var modal = UiModal.Open(_uiLayer ?? (Node)_host, Loc.T("ENTRANCE"), 420);
            foreach (var (entrance, label, description) in CaveEntranceKinds)
            {
                modal.Content.AddChild(UiKit.ActionRow(LucideIcons.ChevronRight,
                    Loc.F("{0}: {1}", Loc.T(label), Loc.T(description)),
                    () =>
                    {
                        // The modal closes before the edit; a stale index then returns without
                        // changing anything.
                        modal.Close();
                        var caves = EffectiveArray(TerrainCavesPath);
                        if (index >= caves.Count || caves[index] is not JsonObject cave)
                        {
                            return;
                        }
                        cave["entrance"] = TerrainCaveEntrances.Id(entrance);
                        // Moving to a shaft fills in the default opening width only when none is
                        // stored, so an earlier width is kept. Moving away from a shaft leaves the
                        // width key in place.
                        if (TerrainCaveEntrances.IsShaft(entrance) && cave["entranceWidthMetres"] is null)
                        {
                            cave["entranceWidthMetres"] = new TerrainCaveDef().EntranceWidthMetres;
                        }
                        _model.SetNode(TerrainCavesPath, caves);
                        MarkDirty();
                    }));
            }
        }

        /// <summary>
        /// Every preset row captures the same angle, so the cave is placed where the picker was
        /// opened, whichever preset is chosen.
        /// </summary>
        private void OpenCavePresetPicker(double angle)
        {
            var modal = UiModal.Open(_uiLayer ?? (Node)_host, Loc.T("DIG A CAVE"), 420);
            foreach (var preset in CavePresets)
            {
                modal.Content.AddChild(UiKit.ActionRow(preset.Icon,
                    Loc.F("{0}: {1}", Loc.T(preset.Name), Loc.T(preset.Summary)),
                    () =>
                    {
                        modal.Close();
                        AddTerrainCave(preset, angle);
                    }));
            }
        }

        /// <summary>
        /// Adds the dig action to a sheet that is already open. The action is closed off under the
        /// same conditions as the ADD CAVE button.
        /// </summary>
        private void AddCaveSpotAction(UiModal sheet, double angle)
        {
            var dig = UiKit.ActionRow(LucideIcons.CircleDashed, Loc.T("Dig a cave here"),
                () =>
                {
                    sheet.Close();
                    OpenCavePresetPicker(angle);
                });
            dig.Disabled = CavesUnavailableReason() is not null
                || EffectiveArray(TerrainCavesPath).Count >= 32;
            sheet.Content.AddChild(dig);
        }

        /// <summary>Adds a cave near the requested angle: wrapped onto the perimeter,
        /// rounded to four decimals of a degree, with a fresh seed so a second dusty
        /// chamber differs from the first.</summary>
        private void AddTerrainCave(CavePreset preset, double angle)
        {
            var caves = EffectiveArray(TerrainCavesPath);
            // Guards the limit again, because a picker opened before the count reached 32 can
            // still call this method.
            if (caves.Count >= 32)
            {
                return;
            }
            // The with expression below produces a new value, so the preset's own cave definition
            // is left unchanged.
            var cave = preset.Cave;
            // Wraps the angle into [-π, π] with IEEERemainder, then rounds it in degrees to four
            // decimals before converting back. For example, 7.0 rad leaves a remainder of about
            // 0.7168 rad, which is about 41.0697 degrees before rounding.
            // Seeds follow the array count, so the first cave added gets 1 and the next gets 2.
            cave = cave with
            {
                AngleRad = Math.Round(Math.IEEERemainder(angle, Math.PI * 2) * 180 / Math.PI, 4) * Math.PI / 180,
                Seed = caves.Count + 1,
            };
            // The wrapped and rounded angle and the seed go in first, and FitToBody then adjusts
            // the cave against the edited radius.
            cave = TerrainCaves.FitToBody(in cave, EditedRadius());
            // The cave is serialized through the codec so the stored JSON matches the codec's
            // format. The node is cloned because it still belongs to the temporary array the codec
            // returned.
            var node = BodyDefCodec.TerrainCavesToJson(new[] { cave })[0].DeepClone();
            AotJson.Add(caves, node);
            PinTerrainKind();
            _model.SetNode(TerrainCavesPath, caves);
            // The raw requested angle stays as the focus only if FocusPreviewOnCave returns early;
            // otherwise that call replaces it with the cave's framing target.
            _terrainFocusAngle = angle;
            MarkDirty();
            // The new cave was appended, so it is the last entry.
            FocusPreviewOnCave(caves.Count - 1);
        }

        /// <summary>Aims the zoomed preview at one cave, centred on its entrance.</summary>
        private void FocusPreviewOnCave(int index)
        {
            // Uses the parsed caves for their typed fields. When the edit is invalid, neither the
            // focus angle nor the preview changes.
            var caves = EditedCaves(out _);
            if (caves is null || index >= caves.Count)
            {
                return;
            }
            var cave = caves[index];
            var radius = EditedRadius();
            TerrainCaves.AngularSpan(in cave, radius, out var minAngle, out var maxAngle);
            var halfLength = cave.LengthMetres * 0.5;
            // The half-length is turned into a central angle in radians. For example, a 200 m cave
            // on a 10,000 m radius gives 0.01 rad on each side of AngleRad.
            var chamberAngle = halfLength / radius;
            var rise = TerrainCaves.RampLengthMetres(in cave);
            // The opening is capped at the cave length, so a width larger than the cave cannot
            // push the shaft target past the chamber.
            var mouth = Math.Min(cave.EntranceWidthMetres, cave.LengthMetres);
            // Picks the point to frame and the span around it. A shaft aims half an opening inside
            // its chamber end, a ramp aims at the chamber end it climbs from (RampBoth uses the
            // left end), and a skylight aims at the centre.
            var (targetAngle, tilt) = cave.Entrance switch
            {
                TerrainCaveEntrance.LeftShaft => (cave.AngleRad - chamberAngle + mouth * 0.5 / radius, mouth),
                TerrainCaveEntrance.RightShaft => (cave.AngleRad + chamberAngle - mouth * 0.5 / radius, mouth),
                TerrainCaveEntrance.LeftRamp or TerrainCaveEntrance.RightRamp or TerrainCaveEntrance.BothRamps =>
                    (cave.AngleRad + (cave.Entrance == TerrainCaveEntrance.RightRamp ? 1 : -1) * chamberAngle, rise),
                TerrainCaveEntrance.Skylight => (cave.AngleRad, mouth),
                _ => (cave.AngleRad, cave.LengthMetres),
            };
            _terrainFocusAngle = targetAngle;
            RefreshTerrainLayerPreview();
            if (_previewViewport is null)
            {
                return;
            }
            // The half-width is at least 8 × height or 3 × tilt, whichever is larger, and never
            // below CaveFramingMinimumMetres. Its upper bound is the cave's angular span in metres
            // times CaveFramingMargin, raised to the minimum when that span is smaller. For
            // example, a 20 m tall cave with a 30 m tilt gives max(160, 90) = 160 m before
            // clamping.
            var halfWidth = Math.Clamp(
                Math.Max(8 * cave.HeightMetres, 3 * tilt),
                CaveFramingMinimumMetres,
                Math.Max(CaveFramingMinimumMetres, (maxAngle - minAngle) * radius * CaveFramingMargin));
            // Zoom is viewport width in pixels over that distance, clamped to [PreviewMinZoom,
            // 200]. For example, 800 px over 160 m gives 5.
            var zoom = Math.Clamp(_previewViewport.Size.X / halfWidth, PreviewMinZoom, 200);
            // Any mode other than Weather switches to Surface and skips the off-centre sky offset.
            if (_previewMode != PreviewMode.Weather)
            {
                SetPreviewMode(PreviewMode.Surface, zoom);
                return;
            }
            // Watching from above, the view sits slightly off-center: above the cave's
            // vertical middle, so the chamber fills the screen's lower part and the
            // rock between the sky and the roof makes the depth readable.
            var viewHeight = PreviewViewportHeightPx / zoom;
            // PreviewViewportHeightPx / zoom turns the view height into metres. The offset puts
            // that fraction of the view above the midpoint between the surface and the cave floor.
            var offset = CaveFramingSkyFraction * viewHeight - (cave.DepthMetres + cave.HeightMetres) * 0.5;
            DevZoomPreviewGround(zoom, offset, _terrainFocusAngle);
        }

        // ---------------- baked cave maps -------------------------------------

        private void BuildCaveMapControls(VBoxContainer col)
        {
            col.AddChild(UiKit.Spacer(4));
            col.AddChild(UiKit.SectionLabel(Loc.T("BAKED CAVE MAP")));
            // Both parts are read as effective nodes; either one can be missing or of another JSON
            // type, and then counts as absent.
            var tracks = _model.EffectiveNode(FreeTracksPath) as JsonArray;
            var mask = _model.EffectiveNode(MaterialMaskPath) as JsonObject;
            var describe = new List<string>();
            // An empty track array is not described, so it alone does not count as a baked map.
            if (tracks is { Count: > 0 } present)
            {
                describe.Add(Loc.P(present.Count, "{0} baked free track", "{0} baked free tracks"));
            }
            if (mask is not null)
            {
                describe.Add(Loc.F("concave material mask {0} × {1} px",
                    mask["width"], mask["height"]));
            }
            col.AddChild(UiKit.BodyLabel(describe.Count == 0
                    ? Loc.T("No baked cave map. Import the terrain JSON written by tools/body_baker/body_baker.py profile (its freeTracks and materialMask), or bake one from a picture with holes using BAKE COLLIDER FROM PLANET PICTURE.")
                    : Loc.F("Baked cave map: {0}. Contact, rendering and drilling use it as the body's voids.", string.Join(" · ", describe)),
                12, AppTheme.TextSecondary));
            col.AddChild(UiKit.OutlinedButton(Loc.T("IMPORT CAVE MAP JSON"),
                OpenCaveMapDialog, LucideIcons.FolderOpen));
            if (describe.Count > 0)
            {
                var remove = UiKit.OutlinedButton(Loc.T("REMOVE BAKED CAVE MAP"), () =>
                {
                    // Removal clears both paths together, so no track list is left without its
                    // mask or the other way round.
                    _model.SetNode(FreeTracksPath, null);
                    _model.SetNode(MaterialMaskPath, null);
                    MarkDirty();
                }, LucideIcons.Trash);
                col.AddChild(remove);
            }
        }

        private void OpenCaveMapDialog()
        {
            // Read and import errors inside the callback, and failures reported by the picker
            // itself, both end up in the status line instead of propagating.
            NativeFilePicker.OpenFile(_uiLayer ?? (Node)_host, "json",
                Loc.T("Terrain cave map"), Loc.T("Import cave map"),
                path =>
                {
                    try
                    {
                        ImportCaveMap(NativeFilePicker.ReadAllBytes(path));
                    }
                    catch (Exception exception)
                    {
                        SetStatus(Loc.F("Cave map import failed: {0}", exception.Message), true);
                    }
                },
                message => SetStatus(Loc.F("Cave map import failed: {0}", message), true));
        }

        /// <summary>Reads a terrain JSON (or a whole body document) carrying a baked
        /// free-track list and/or material mask. The pair is validated together against
        /// the body's radius before it is installed, so a map from a differently sized
        /// body is refused rather than half applied.</summary>
        private void ImportCaveMap(byte[] bytes)
        {
            var text = System.Text.Encoding.UTF8.GetString(bytes);
            // Malformed JSON makes JsonNode.Parse throw, and valid JSON that is not an object is
            // refused here. Both cases reach the status line through the handler in
            // OpenCaveMapDialog.
            var root = JsonNode.Parse(text) as JsonObject
                ?? throw new System.IO.InvalidDataException(Loc.T("The file is not a JSON object."));
            // Accepts either a whole body document with a terrain object or a bare terrain object.
            var body = root["terrain"] as JsonObject ?? root;
            var freeTracks = body["freeTracks"] as JsonArray;
            var mask = body["materialMask"] as JsonObject;
            if (freeTracks is null && mask is null)
            {
                throw new System.IO.InvalidDataException(Loc.T("It holds no freeTracks or materialMask."));
            }
            // Validate the pair together through the body codec.
            var candidate = new JsonObject
            {
                ["id"] = "cave-map-check",
                ["name"] = "Cave map check",
                ["radius"] = EditedRadius(),
                ["surfaceGravity"] = 1.0,
                ["terrain"] = new JsonObject
                {
                    ["kind"] = NoiseTerrainKind,
                    ["freeTracks"] = freeTracks?.DeepClone(),
                    ["materialMask"] = mask?.DeepClone(),
                },
            };
            var errors = new CodecErrors();
            // Only the collected errors matter; the decoded body is discarded, and just the first
            // error is shown.
            _ = BodyDefCodec.TryFromJson(candidate, "", errors);
            if (errors.IsNotEmpty)
            {
                throw new System.IO.InvalidDataException(errors.ToList()[0]);
            }
            EnsureIdentity();
            // The nodes are cloned again because freeTracks and mask still belong to the parsed
            // file. A part missing from the file sets its path to null, so importing tracks alone
            // also removes an existing mask.
            _model.SetNode(FreeTracksPath, freeTracks?.DeepClone());
            _model.SetNode(MaterialMaskPath, mask?.DeepClone());
            MarkDirty();
            SetStatus(mask is not null
                ? Loc.T("Imported the cave map and its material mask. Save Draft or Apply to keep it.")
                : Loc.T("Imported the cave map. Save Draft or Apply to keep it."), false);
        }

        // ---------------- development hooks ----------------------------------

        /// <summary>In-editor check of the cave tools: opens the Surface tab, adds the
        /// given preset beside the launch site and scrolls to the cave controls. A
        /// negative preset flies the preview to the first cave instead.</summary>
        public void DevOpenCaves(int preset)
        {
            // Switches to the Surface tab first, so the cave controls and preview belong to the
            // visible tab.
            SelectTab(TabIndex("SURFACE"));
            if (preset >= 0)
            {
                // Out-of-range preset numbers are clamped to the first or last preset. The cave is
                // placed 300 m of arc past the launch angle; for example, on a 600,000 m radius
                // that is 0.0005 rad.
                AddTerrainCave(CavePresets[Math.Clamp(preset, 0, CavePresets.Length - 1)],
                    LaunchAngle() + 300 / EditedRadius());
            }
            else
            {
                FocusPreviewOnCave(0);
            }
            // The scroll is deferred to later in the frame, after the tab switch and the cave
            // additions above have finished.
            Callable.From(DevScrollToCaves).CallDeferred();
        }
    }
}
