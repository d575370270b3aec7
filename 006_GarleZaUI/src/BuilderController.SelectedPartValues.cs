/*
 * Reads and edits per-part settings for the builder's current selection: tint, skin and appearance
 * styles, engine toggles and multipliers, solid-propellant loading and grain, tank fill, bomb and
 * weapon flags, cargo bays, half fairings and wheel hubs. Getters mostly report the first selected
 * part whose resolved PartDef passes a predicate. Setters build replacement GridPart copies
 * through UpdateSelectedParts or UpdateParts, where returning null from the lambda means that part
 * is left as it is. Many setters first widen the selection with mirror counterparts and check
 * career access through _progressionState. Grain and half-fairing edits instead swap in a whole
 * new _blueprint after PushUndo, then refresh and redraw.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using GarleZa.Core.Career;
using GarleZa.Core.Rocket;
using GarleZa.Core.Rocket.Blueprint;
using GarleZa.Core.Rocket.Parts;
using GarleZa.Core.Sim;

namespace GarleZa.UI {
    internal sealed partial class BuilderController {
        /// <summary>
        /// Tint RGB of the first selected part that is color-customisable,
        /// else <c>null</c>.
        /// </summary>
        int? SelectedPartTintRgb()
            => FirstSelectedPartWhere(def => def.SupportsTintColor)?.TintRgb;

        /// <summary>
        /// Packs the first tint-capable selected part's colour as opaque ARGB, e.g. TintRgb
        /// 0x336699 gives 0xFF336699. An explicit tint wins over the skin's tint.
        /// </summary>
        uint SelectedPartColorArgb() {
            foreach (var id in _selectedInstanceIds) {
                var p = FindByInstanceId(id);
                if (p is null || PartCatalog.Resolve(p)?.SupportsTintColor != true) continue;
                if (p.TintRgb is int rgb) return 0xFF000000u | (uint)rgb;
                if (p.SkinId is not null
                    && PartSkinCatalog.TryById(p.SkinId)?.TintRgb is int skinRgb) {
                    return 0xFF000000u | (uint)skinRgb;
                }
                // Only the first tint-capable part is consulted; if it has neither its own tint
                // nor a skin tint, later parts are not examined and the default shape tint is
                // used.
                break;
            }
            return DefaultShapeTintArgb;
        }

        /// <summary>
        /// Reads the style id for the requested channel from the first selected part whose def has
        /// a SkinTag; null when no such part is selected.
        /// </summary>
        string? SelectedAppearanceStyleId(PartAppearanceChannel channel) {
            var selected = FirstSelectedPartWhere(def => def.SkinTag != null);
            if (selected is null) return null;
            return channel == PartAppearanceChannel.Surface
                ? selected.SurfaceStyleId
                : selected.MarkingStyleId;
        }

        /// <summary>
        /// Applying a skin adopts the skin's tint when it defines one (otherwise the part keeps its
        /// tint) and clears both surface and marking styles plus the surface pack. A null skinId
        /// removes the skin but keeps the current tint.
        /// </summary>
        bool SetSelectedPartSkin(string? skinId) {
            var skin = skinId is null ? null : PartSkinCatalog.TryById(skinId);
            return UpdateSelectedParts(part => {
                // Parts already wearing this skin are skipped, so reapplying the same skin changes
                // nothing.
                if (part.SkinId == skinId) return null;
                return new GridPart(part) {
                    SkinId = skinId,
                    TintRgb = skin?.TintRgb ?? part.TintRgb,
                    SurfaceStyleId = null,
                    SurfacePackId = null,
                    MarkingStyleId = null
                };
            });
        }

        /// <summary>
        /// Stamp <paramref name="tintRgb"/> (or clear it when null) onto
        /// every selected part that is color-customisable. Skips parts
        /// already at that tint so repeated swatch clicks don't churn
        /// undo entries.
        /// </summary>
        bool SetSelectedPartTintRgb(int? tintRgb)
            => UpdateSelectedParts(part => {
                // A part is skipped when it cannot be tinted, or when its tint already matches and
                // either the tint is being cleared or no skin is set. Setting the same tint on a
                // skinned part therefore still writes, so the skin is dropped.
                if (PartCatalog.Resolve(part)?.SupportsTintColor != true
                    || (part.TintRgb == tintRgb && (!tintRgb.HasValue || part.SkinId is null))) {
                    return null;
                }
                // An explicit tint replaces any skin, while clearing the tint (null) leaves the
                // skin in place.
                return new GridPart(part) {
                    SkinId = tintRgb.HasValue ? null : part.SkinId,
                    TintRgb = tintRgb
                };
            });

        /// <summary>
        /// Applies a surface or marking style to every selected part that has a SkinTag, mapping
        /// the requested style to the matching style for each part's own tag.
        /// </summary>
        bool SetSelectedPartAppearance(PartAppearanceChannel channel, string? styleId) {
            var requested = styleId is null ? null : PartAppearanceStyleCatalog.TryById(styleId);
            // A style that belongs to the other channel is refused outright, with no part touched.
            if (requested is not null && requested.Channel != channel) return false;
            return UpdateSelectedParts(part => {
                var def = PartCatalog.Resolve(part);
                if (def?.SkinTag is null) return null;
                string? normalized = null;
                bool valid;
                if (styleId is null) {
                    // Clearing (null) is treated as valid only when the part's tag has at least
                    // one style on this channel; otherwise the part is left alone.
                    valid = PartAppearanceStyleCatalog.ForTag(def.SkinTag, channel).Count > 0;
                } else {
                    // An id that names no catalogued style changes no part.
                    if (requested is null) return null;
                    if (requested.Tags.Contains(def.SkinTag)) {
                        valid = true;
                        normalized = requested.Id;
                    } else {
                        // When the requested style is not tagged for this part, the style under
                        // the part's own tag with the same Name is used instead. If no same-named
                        // style exists, the part is skipped.
                        var counterpart = PartAppearanceStyleCatalog.ForTag(def.SkinTag, channel)
                            .FirstOrDefault(style => style.Name == requested.Name);
                        valid = counterpart is not null;
                        normalized = counterpart?.Id;
                    }
                }
                var current = channel == PartAppearanceChannel.Surface
                    ? part.SurfaceStyleId
                    : part.MarkingStyleId;
                // Invalid mappings and parts already on the resolved style produce no copy, so the
                // update reports no change for them.
                if (!valid || current == normalized) return null;
                return channel == PartAppearanceChannel.Surface
                    ? new GridPart(part) { SurfaceStyleId = normalized }
                    : new GridPart(part) { MarkingStyleId = normalized };
            });
        }

        /// <summary>
        /// Unlike the selection-wide helpers nearby, this checks only the primary
        /// _selectedInstanceId and not the whole selection set.
        /// </summary>
        bool SelectedPartIsCategory(PartCategory category) {
            if (_selectedInstanceId is null) return false;
            var part = FindByInstanceId(_selectedInstanceId);
            if (part is null) return false;
            var def = PartCatalog.Resolve(part);
            if (def is null) return false;
            return def.Category == category;
        }

        bool SelectedPartHasCabinLights()
            => FirstSelectedPartWhere(def => def.TextureLitRef != null) != null;

        bool SelectedPartHasDeploy()
            => FirstSelectedPartWhere(def => def.Deploy is { HasMotion: true }) != null;

        bool SelectionHasCategory(PartCategory category)
            => FirstSelectedPartWhere(def => def.Category == category) != null;

        bool SelectionHasConventionalEngine()
            => FirstSelectedPartWhere(IsToggleableBuilderEngine) != null;

        /// <summary>
        /// Launch-escape parts are excluded even when they carry an Engine, so engine toggles and
        /// the engine query below ignore them.
        /// </summary>
        static bool IsToggleableBuilderEngine(PartDef? def)
            => def?.Engine != null && def.LaunchEscape == null;

        static bool IsClusterableBuilderPart(PartDef? def)
            => def != null && def.SupportsEngineMultiplier && def.LaunchEscape == null;

        /// <summary>
        /// Smallest EngineMultiplier across the clusterable selected parts, e.g. multipliers 3 and
        /// 2 give 2. Null when none of the selected parts is clusterable.
        /// </summary>
        int? SelectedMinimumEngineMultiplier() {
            int? min = null;
            foreach (var id in _selectedInstanceIds) {
                var p = FindByInstanceId(id);
                if (p is null || !IsClusterableBuilderPart(PartCatalog.Resolve(p))) continue;
                min = min is null ? p.EngineMultiplier : Math.Min(min.Value, p.EngineMultiplier);
            }
            return min;
        }

        bool SelectedEnginesEnabledByDefault()
            => SelectedEnginesEnabledByDefault(_selectedInstanceIds);

        /// <summary>
        /// True only when at least one toggleable engine is among ids and every such engine is
        /// enabled. An empty set, or a set with no engines, gives false.
        /// </summary>
        bool SelectedEnginesEnabledByDefault(IEnumerable<string> ids) {
            var hasEngine = false;
            foreach (var id in ids) {
                var p = FindByInstanceId(id);
                if (p is null || !IsToggleableBuilderEngine(PartCatalog.Resolve(p))) continue;
                hasEngine = true;
                if (!p.EngineEnabled) return false;
            }
            return hasEngine;
        }

        /// <summary>
        /// Flips the enabled-by-default flag for the selection and its mirror counterparts. If
        /// every engine is on, all are turned off; otherwise all are turned on.
        /// </summary>
        bool ToggleSelectedEngineDefault() {
            if (_selectedInstanceIds.Count == 0) return false;
            var affected = ExpandPartIdsWithMirrorCounterparts(_selectedInstanceIds);
            // The current state is measured over the mirror-expanded set, so a mirror counterpart
            // that is off causes the whole group to switch on.
            bool nextEnabled = !SelectedEnginesEnabledByDefault(affected);
            var changedEngineIds = new List<string>();
            var changed = UpdateParts(affected,
                part => {
                    if (!IsToggleableBuilderEngine(PartCatalog.Resolve(part))
                        || part.EngineEnabled == nextEnabled) {
                        return null;
                    }
                    // Ids are collected inside the update so the canvas can flash only the engines
                    // whose flag actually changed.
                    changedEngineIds.Add(part.InstanceId);
                    return new GridPart(part) { EngineEnabled = nextEnabled };
                });
            foreach (var id in changedEngineIds)
                _canvas.Controller.FlashEngineToggle(id, nextEnabled);
            return changed;
        }

        // ------------------------------------------------------------------
        // Solid-propellant tanks
        // ------------------------------------------------------------------

        /// <summary>
        /// Propellant of the first selected solid-capable tank, else <c>null</c>.
        /// </summary>
        TankPropellant? SelectedTankPropellant()
            => FirstSelectedPartWhere(SolidPropellant.CanLoadSolid)?.Propellant;

        /// <summary>
        /// Set the propellant of the selected tanks and of every tank in
        /// their fuel networks. The grain profile is reset to Standard
        /// whenever the propellant is not solid. Returns true when anything
        /// changed.
        /// </summary>
        bool SetSelectedTankPropellant(TankPropellant propellant, string? customFuel = null) {
            // A Custom propellant needs a non-blank fuel name; otherwise nothing is changed.
            if (propellant == TankPropellant.Custom && string.IsNullOrWhiteSpace(customFuel)) return false;
            // Setting Liquid is allowed without career access, so reverting a tank is never
            // blocked. Loading any other propellant requires it.
            if (propellant != TankPropellant.Liquid
                && !CareerSolidMotorAccess.CanConfigure(_progressionState))
                return false;
            if (_selectedInstanceIds.Count == 0) return false;
            var affected = ExpandPartIdsWithMirrorCounterparts(_selectedInstanceIds);
            var networks = FuelNetworkResolver.Of(_blueprint);
            // Loops over a copy because the body adds whole fuel networks' tanks to affected, and
            // a set cannot be modified while it is being enumerated.
            foreach (var id in new List<string>(affected)) {
                var network = FuelNetworkResolver.ForPart(networks, id);
                if (network != null) affected.UnionWith(network.TankInstanceIds);
            }
            return UpdateParts(affected,
                part => {
                    var def = PartCatalog.Resolve(part);
                    if (def is null || !SolidPropellant.CanLoadSolid(def)) return null;
                    // Both the propellant and the custom fuel name are compared, so switching
                    // between two custom fuels still counts as a change.
                    if (part.Propellant == propellant && part.CustomTankFuel == customFuel) return null;
                    return new GridPart(part) {
                        Propellant = propellant,
                        CustomTankFuel = propellant == TankPropellant.Custom ? customFuel : null,
                        // Keep the requested grain when selecting Solid so a
                        // selected non-Standard profile persists across the
                        // Solid round-trip; the profile only resets when the
                        // propellant actually leaves Solid.
                        Grain = propellant == TankPropellant.Solid ? part.Grain : SolidGrainProfile.Standard
                    };
                });
        }

        /// <summary>
        /// Adds the grain selector and, when a burn profile can be computed, a burn preview and
        /// summary label to root. Returns how many controls were added: 0 without access or solid
        /// network, 3 with a preview, 2 with the hint instead.
        /// </summary>
        private int AddSolidGrainSettings(VBoxContainer root, UiChoiceRow.WrapGroup wrap) {
            if (!CareerSolidMotorAccess.CanConfigure(_progressionState)) return 0;
            var network = SelectedSolidGrainNetwork();
            if (network is null) return 0;
            // The grain profile is shared by every part in the fuel network.
            var profile = SolidGrain.NetworkProfile(_blueprint, network);
            // A profile missing from SolidGrainProfiles.All gives -1, which the choice row shows
            // as the first entry.
            int selectedIndex = Array.IndexOf(SolidGrainProfiles.All, profile);
            Container grainRow = UiKit.ChoiceRow(Loc.T("Grain"),
                Array.ConvertAll(SolidGrainLabels, Loc.T),
                selectedIndex < 0 ? 0 : selectedIndex,
                index => SetSelectedSolidGrain(SolidGrainProfiles.All[index]),
                Array.ConvertAll(SolidGrainTooltips, Loc.T),
                wrapGroup: wrap);
            root.AddChild(grainRow);
            // The burn profile is sampled with 64 points; the refresh closure below uses the same
            // count.
            var burn = SolidBurnProfile.ForNetwork(_blueprint, network, 64);
            if (burn != null) {
                var preview = new SolidBurnPreview();
                preview.Show(burn);
                root.AddChild(preview);
                string? shownText = SolidBurnPreview.SummaryText(burn);
                var summary = UiKit.MonoLabel(shownText, 11, AppTheme.TextSecondary);
                root.AddChild(summary);
                // Stored so later edits can update the preview in place. Both controls are checked
                // first because they may have been freed when the panel was rebuilt.
                _refreshSolidBurnPreview = () => {
                    if (!GodotObject.IsInstanceValid(preview)
                        || !GodotObject.IsInstanceValid(summary)) return;
                    var currentNetwork = SelectedSolidGrainNetwork();
                    if (currentNetwork is null) return;
                    var currentBurn = SolidBurnProfile.ForNetwork(_blueprint,
                        currentNetwork, 64);
                    preview.Show(currentBurn);
                    string? nextText = currentBurn is null
                        ? null : SolidBurnPreview.SummaryText(currentBurn);
                    // shownText is captured by the closure and tracks the last summary. Visibility
                    // and text are touched only when the summary changes, and a null summary hides
                    // both controls.
                    if (nextText == shownText) return;
                    shownText = nextText;
                    bool visible = nextText != null;
                    preview.Visible = summary.Visible = visible;
                    if (nextText != null) summary.Text = nextText;
                };
                // Three controls were added: grain row, preview and summary.
                return 3;
            }
            var hint = UiKit.BodyLabel(Loc.T("Add a solid motor nozzle to this grain to preview its burn."),
                12, AppTheme.TextSecondary);
            root.AddChild(hint);
            // Two controls were added: grain row and hint.
            return 2;
        }

        /// <summary>
        /// The solid fuel network of the first selected solid-loaded part.
        /// Null when the selection carries no solid fuel.
        /// </summary>
        FuelNetwork? SelectedSolidGrainNetwork() {
            // Networks are resolved once for the whole blueprint and reused for each selected id.
            var networks = FuelNetworkResolver.Of(_blueprint);
            foreach (var id in _selectedInstanceIds) {
                var p = FindByInstanceId(id);
                if (p is null) continue;
                var def = PartCatalog.Resolve(p);
                if (def is null || !SolidPropellant.IsSolidLoaded(p, def)) continue;
                var network = FuelNetworkResolver.ForPart(networks, id);
                // Parts that are solid-loaded but whose network is not marked solid are passed
                // over in favour of later selected parts.
                if (network is { IsSolid: true }) return network;
            }
            return null;
        }

        /// <summary>
        /// Set the grain profile of the selected parts' fuel networks.
        /// Returns true when anything changed.
        /// </summary>
        bool SetSelectedSolidGrain(SolidGrainProfile profile) {
            // Unlike SetSelectedTankPropellant, no mirror expansion of networks happens here;
            // SolidGrain.WithNetworkProfile receives the mirror-expanded part ids and returns null
            // when nothing changes.
            if (!CareerSolidMotorAccess.CanConfigure(_progressionState)) return false;
            if (_selectedInstanceIds.Count == 0) return false;
            var affected = ExpandPartIdsWithMirrorCounterparts(_selectedInstanceIds);
            var edited = SolidGrain.WithNetworkProfile(_blueprint, affected, profile);
            if (edited is null) return false;
            // PushUndo runs before _blueprint is replaced, so the pre-edit blueprint is what it
            // can capture.
            PushUndo();
            _blueprint = edited;
            RefreshAll();
            _canvas.QueueRedraw();
            return true;
        }

        // ------------------------------------------------------------------
        // Fuel-tank fill
        // ------------------------------------------------------------------

        /// <summary>
        /// Starting fuel fraction of the first selected fuel tank, or
        /// <c>null</c> when no tank is selected.
        /// </summary>
        double? SelectedTankFillFraction()
            => FirstSelectedPartWhere(def => def.Category == PartCategory.Fuel)
                ?.TankFillFraction;

        /// <summary>
        /// The first selected bomb part and its resolved def, or <c>null</c> when
        /// no bomb is selected.
        /// </summary>
        (GridPart Part, PartDef Def)? SelectedBomb() {
            // Returns the part together with its def so callers avoid a second catalog lookup;
            // null also when the def does not resolve.
            var part = FirstSelectedPartWhere(def => def.Category == PartCategory.Bomb);
            if (part is null) return null;
            var def = PartCatalog.Resolve(part);
            return def is null ? null : (part, def);
        }

        /// <summary>
        /// Impact behavior of the first selected bomb:
        /// <c>true</c> = explodes on touchdown, <c>false</c> = inert,
        /// <c>null</c> when no bomb is selected.
        /// </summary>
        bool? SelectedBombExplodesOnImpact()
            => FirstSelectedPartWhere(def => def.Category == PartCategory.Bomb)
                ?.BombExplodesOnImpact;

        /// <summary>
        /// Lasers and EVA sidearm carriers are the parts with a weapon-damage setting.
        /// </summary>
        static bool HasWeaponDamageSetting(PartDef? def)
            => def != null && (def.Laser != null || EvaSidearm.IsCarrier(def));

        bool? SelectedWeaponDamage()
            => FirstSelectedPartWhere(def => HasWeaponDamageSetting(def))
                ?.WeaponDamage;

        /// <summary>
        /// The new value is the inverse of the first applicable part's flag, applied to every
        /// applicable selected part. For example, first part true with others mixed sets all to
        /// false. Mirror counterparts are not added here.
        /// </summary>
        bool ToggleSelectedWeaponDamage() {
            if (SelectedWeaponDamage() is not { } current) return false;
            bool next = !current;
            return UpdateSelectedParts(part =>
                HasWeaponDamageSetting(PartCatalog.Resolve(part)) && part.WeaponDamage != next
                    ? new GridPart(part) { WeaponDamage = next }
                    : null);
        }

        /// <summary>
        /// Same first-part-decides rule as the weapon toggle: the first selected bomb's impact flag
        /// is inverted and written to every selected bomb that differs.
        /// </summary>
        bool ToggleSelectedBombImpactDefault() {
            if (SelectedBombExplodesOnImpact() is not { } current) return false;
            bool next = !current;
            return UpdateSelectedParts(part =>
                PartCatalog.Resolve(part)?.Category == PartCategory.Bomb
                    && part.BombExplodesOnImpact != next
                        ? new GridPart(part) { BombExplodesOnImpact = next }
                        : null);
        }

        /// <summary>
        /// True when any cohort member that still exists and resolves has the one-side door style.
        /// </summary>
        bool CargoCohortHasOneSideDoor(CargoBays.Cohort cohort) {
            for (int i = 0; i < cohort.MemberIds.Count; i++) {
                var part = FindByInstanceId(cohort.MemberIds[i]);
                var def = part is null ? null : PartCatalog.Resolve(part);
                if (part is not null && def is not null
                    && CargoBays.DoorStyleOf(part, def) == CargoBays.DoorStyle.OneSide) {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// True when any member's def supports cargo bays but this particular part cannot currently
        /// be one.
        /// </summary>
        bool CargoCohortHasReshapedPiece(CargoBays.Cohort cohort) {
            foreach (var id in cohort.MemberIds) {
                var part = FindByInstanceId(id);
                var def = part is null ? null : PartCatalog.Resolve(part);
                if (part is not null && def is not null
                    && CargoBays.DefSupportsCargoBay(def)
                    && !CargoBays.CanBeCargoBay(def, part)) {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Turns cargo-bay mode on or off for the selection and its mirror counterparts. The target
        /// is the inverse of whether the flag is already enabled across the applicable parts.
        /// </summary>
        bool ToggleSelectedCargoBay() {
            if (!CareerCargoBayAccess.CanConfigure(_progressionState)) return false;
            if (_selectedInstanceIds.Count == 0) return false;

            var affected = ExpandPartIdsWithMirrorCounterparts(_selectedInstanceIds);
            bool next = !SelectedPartFlagEnabled(
                affected,
                CargoBays.DefSupportsCargoBay,
                p => p.FairingIsCargoBay);
            return UpdateParts(affected, part => {
                var def = PartCatalog.Resolve(part);
                // Parts that cannot be cargo bays are skipped only when switching on, so switching
                // off always clears the flag.
                if (def is null
                    || !CargoBays.DefSupportsCargoBay(def)
                    || (next && !CargoBays.CanBeCargoBay(def, part))
                    || part.FairingIsCargoBay == next) {
                    return null;
                }

                return new GridPart(part) { FairingIsCargoBay = next };
            });
        }

        bool SetSelectedCargoBayDoorStyle(CargoBays.DoorStyle next, bool flipped) {
            if (!CareerCargoBayAccess.CanConfigure(_progressionState)) return false;
            // The flip flag is meaningful only for one-side doors and is forced false for every
            // other style.
            flipped &= next == CargoBays.DoorStyle.OneSide;
            // FullWidth sets the single-door flag, OneSide sets the half-door flag, and any other
            // style clears both.
            bool single = next == CargoBays.DoorStyle.FullWidth;
            bool half = next == CargoBays.DoorStyle.OneSide;
            var affected = ExpandPartIdsWithMirrorCounterparts(_selectedInstanceIds);
            return UpdateParts(affected, part => {
                var def = PartCatalog.Resolve(part);
                // Only parts already in cargo-bay mode, not fairing halves, and whose def supports
                // cargo bays are edited. Parts already matching all three door fields are skipped.
                if (!part.FairingIsCargoBay || def is null
                    || FairingHalves.IsHalf(def) || !CargoBays.DefSupportsCargoBay(def)
                    || (part.CargoBayHasSingleDoor == single && part.CargoBayHasHalfDoor == half
                        && part.CargoBayHalfDoorFlipped == flipped)) {
                    return null;
                }
                return new GridPart(part) {
                    CargoBayHasSingleDoor = single,
                    CargoBayHasHalfDoor = half,
                    CargoBayHalfDoorFlipped = flipped
                };
            });
        }

        /// <summary>
        /// State of the builder's "Half fairing" option for the selected
        /// fairings (the checkbox's pressed state). Null when nothing that
        /// supports half mode is selected, so the checkbox stays hidden.
        /// </summary>
        bool? SelectedHalfFairingState() {
            // An empty selection hides the option.
            if (_selectedInstanceIds.Count == 0) return null;
            // Same applicability rule the builder's checkbox uses to
            // decide whether to show, so a true state always implies an
            // applicable selection.
            if (FirstSelectedPartWhere(FairingHalves.SupportsHalfMode) == null) return null;
            // Reports the flag across the parts that support half mode in the current selection,
            // without mirror counterparts.
            return SelectedPartFlagEnabled(
                _selectedInstanceIds,
                FairingHalves.SupportsHalfMode,
                FairingHalves.IsHalf);
        }

        /// <summary>
        /// Toggle the "Half fairing" option for the selection and its
        /// mirror counterparts (see <see cref="FairingHalves.WithHalfMode"/>).
        /// Selected parts that no longer exist afterwards are dropped from
        /// the selection. Returns true when anything changed.
        /// </summary>
        bool ToggleSelectedHalfFairing() {
            // The toggle target is the inverse of the state the checkbox shows; a null state means
            // the option is hidden and nothing is done.
            if (SelectedHalfFairingState() is not { } current) return false;
            var affected = ExpandPartIdsWithMirrorCounterparts(_selectedInstanceIds);
            var edited = FairingHalves.WithHalfMode(_blueprint, affected, !current);
            if (edited == null) return false;
            PushUndo();
            _blueprint = edited;
            // Selection ids whose parts are gone from the new blueprint are pruned.
            _selectedInstanceIds.RemoveWhere(id => FindByInstanceId(id) == null);
            // Runs after the pruning so the primary selection is resynced against the surviving
            // ids.
            SyncPrimarySelection();
            RefreshAll();
            _canvas.QueueRedraw();
            return true;
        }

        /// <summary>
        /// State of the wheel popup's "Rolling hub" toggle for the selected
        /// wheel-hub-mount pieces (see <see cref="WheelHubMount.IsHub"/>).
        /// Null when there is no applicable part selected, so the checkbox
        /// stays hidden.
        /// </summary>
        bool? SelectedHubMountState() {
            // An empty selection, or one with no hub-mount-capable part, yields null.
            if (_selectedInstanceIds.Count == 0) return null;
            if (FirstSelectedPartWhere(WheelHubMount.Supports) == null) return null;
            return SelectedPartFlagEnabled(
                _selectedInstanceIds,
                WheelHubMount.Supports,
                p => {
                    // The enabled test resolves the def itself, and parts whose def does not
                    // resolve count as not being a hub.
                    var def = PartCatalog.Resolve(p);
                    return def is not null && WheelHubMount.IsHub(def);
                });
        }
    }
}
