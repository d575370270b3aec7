/*
 * Reads and flips per-part flags on the builder's selected parts, such as taper, RCS drain,
 * collider, gimbal, wheel and unbreakable. The read helpers report a flag as on only when every
 * applicable selected part has it on. Each toggle sets that state's opposite on the selection plus
 * its mirror counterparts, through UpdateParts, whose updater returns null for parts it leaves as
 * they are. Hub mounts take their own path with an optional clip check, bomb yield is clamped to a
 * shared yield range, and emergency solar deployment swaps the whole blueprint with an undo entry.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using GarleZa;
using GarleZa.Core;
using GarleZa.Core.Rocket.Blueprint;
using GarleZa.Core.Rocket.Decal;
using GarleZa.Core.Rocket.Parts;
using GarleZa.Core.Sim;

namespace GarleZa.UI;

internal sealed partial class BuilderController
{
    /// <summary>
    /// Toggles the hub mount for every selected part and its mirror counterparts; no-op without a
    /// hub-mountable part in the selection. Unless clipping is allowed, a switch that would clip
    /// into something new is refused.
    /// </summary>
    private bool ToggleSelectedHubMount()
    {
        var enable = SelectedHubMountState();
        if (enable is null) return false;
        // The set includes mirror counterparts, so a mirrored pair switches together.
        var affected = ExpandPartIdsWithMirrorCounterparts(_selectedInstanceIds);
        var switched = new Dictionary<string, GridPart>();
        foreach (var part in _blueprint.Parts)
        {
            if (!affected.Contains(part.InstanceId)) continue;
            // Each part is asked for the variant opposite to the value from SelectedHubMountState;
            // null means that part has no such variant.
            var picked = WheelHubMount.Switched(part, !enable.Value);
            if (picked is null) continue;
            var pickedDef = PartCatalog.Resolve(picked);
            // A variant that does not resolve, or is locked, leaves that part as it is.
            if (pickedDef is null || IsPlacedPartLocked(picked, pickedDef)) continue;
            switched[part.InstanceId] = picked;
        }

        if (switched.Count == 0) return false;
        if (!ClippingEnabled)
        {
            // The candidate list keeps blueprint order and replaces only switched parts, so
            // ClipsSomethingNew compares the old and new blueprints, limited to the switched ids.
            var candidateParts = new List<GridPart>(_blueprint.Parts.Count);
            foreach (var part in _blueprint.Parts)
                candidateParts.Add(switched.GetValueOrDefault(part.InstanceId, part));
            if (WheelHubMount.ClipsSomethingNew(
                    _blueprint,
                    _blueprint.With(parts: candidateParts),
                    switched.Keys.ToHashSet()))
            {
                ShowBuilderToast(
                    Loc.T("No room for the strut: something sits where it would go."),
                    notice: true);
                return false;
            }
        }
        // Affected parts missing from switched get null from GetValueOrDefault and are left
        // unchanged.
        return UpdateParts(
            affected,
            part => switched.GetValueOrDefault(part.InstanceId));
    }

    private static bool CanAutoTaper(PartDef def, GridPart part)
    {
        // A part qualifies if either the tank resolver or the fairing resolver accepts it.
        return TankTaperResolver.CanAutoTaper(def, part) || FairingVisualTaperResolver.CanAutoTaper(def, part);
    }

    private bool? SelectedTaperState()
    {
        if (_selectedInstanceIds.Count == 0) return null;
        // Null when nothing selected can taper, which lets the UI hide the control rather than
        // show "off".
        if (FirstSelectedPartWhereInstance(CanAutoTaper) is null) return null;
        return SelectedPartFlagEnabledInstance(_selectedInstanceIds, CanAutoTaper, p => !p.TaperDisabled);
    }

    private bool ToggleSelectedTaperOverride()
    {
        var state = SelectedTaperState();
        if (state is null) return false;
        // The new TaperDisabled equals the current state. If all qualifying parts taper (true),
        // taper is disabled on all. If any part has taper off (false), taper is re-enabled
        // everywhere.
        var nextDisabled = state.Value;
        return UpdateSelectedParts(part =>
        {
            var def = PartCatalog.Resolve(part);
            if (def is null || !CanAutoTaper(def, part) || part.TaperDisabled == nextDisabled) return null;
            return new GridPart(part) { TaperDisabled = nextDisabled };
        });
    }

    private bool SetSelectedBombYieldKilotons(double kilotons)
    {
        var bomb = SelectedBomb();
        if (bomb is null) return false;
        // The range comes from the first selected bomb's def. Only bombs whose def yields an equal
        // range are changed, so bombs of another kind in the same selection keep their value.
        var range = BombYield.For(bomb.Value.Item2);
        return UpdateSelectedParts(p =>
        {
            var def = PartCatalog.Resolve(p);
            if (def is null || def.Category != PartCategory.Bomb || BombYield.For(def) != range) return null;
            var clamped = range.Clamp(kilotons);
            // Each part gets the clamped value, and a part already at that value returns null.
            if (p.BombYieldKilotons == clamped) return null;
            return new GridPart(p) { BombYieldKilotons = clamped };
        });
    }

    /// <summary>
    /// Gives a comparison text for a yield. Non-conventional yields get text only at or above
    /// 49999.5 kt, or within 0.5 kt of 15 (e.g. 14.6 matches). Otherwise they get an empty string,
    /// while conventional yields always get some text.
    /// </summary>
    private static string BombYieldReference(double kt, bool conventional)
    {
        if (!conventional)
        {
            if (kt >= 49999.5) return Loc.T("As large as the Tsar Bomba.");
            if (Math.Abs(kt - 15.0) < 0.5) return Loc.T("About the Hiroshima bomb.");
            return "";
        }
        // This is a ratio test within 15%: kt = 0.000112 gives 1.12, and |0.12| < 0.15 matches,
        // while 0.00012 gives 0.2 and falls through.
        if (Math.Abs(kt / 0.0001 - 1.0) < 0.15) return Loc.T("About the charge of a 500 lb aircraft bomb.");
        if (Math.Abs(kt / 0.011 - 1.0) < 0.15) return Loc.T("About the largest conventional bomb ever dropped.");
        return Loc.T("Equal to this much TNT.");
    }

    private double? SelectedBatteryFillFraction()
    {
        // Takes the fill of the first selected part with positive battery capacity, or null if
        // there is none.
        return FirstSelectedPartWhere(def => def.MaxChargeKwh > 0.0)?.BatteryFillFraction;
    }

    private bool? SelectedReactionWheelEnabled()
    {
        if (FirstSelectedPartWhere(DefHasReactionWheel) is null) return null;
        return SelectedPartFlagEnabled(_selectedInstanceIds, DefHasReactionWheel, p => p.ReactionWheelEnabled);
    }

    private static bool CanFeedRcs(PartDef def, GridPart part)
    {
        // Swaps the argument order so RcsPropellant.CanFeedRcs fits the (def, part) predicate
        // shape used by the instance helpers.
        return RcsPropellant.CanFeedRcs(part, def);
    }

    private bool? SelectedTankRcsDrain()
    {
        if (FirstSelectedPartWhereInstance(CanFeedRcs) is null) return null;
        return SelectedPartFlagEnabledInstance(_selectedInstanceIds, CanFeedRcs, p => p.RcsDrainEnabled);
    }

    private bool ToggleSelectedTankRcsDrain()
    {
        return ToggleSelectedPartFlagInstance(
            CanFeedRcs,
            p => p.RcsDrainEnabled,
            (p, on) => new GridPart(p) { RcsDrainEnabled = on });
    }

    private bool? SelectedColliderEnabled()
    {
        // Null only when no selected part resolves to a def.
        if (FirstSelectedPartWhere(_ => true) is null) return null;
        return SelectedPartFlagEnabledInstance(_selectedInstanceIds, ColliderApplies(), p => !p.ColliderDisabled);
    }

    /// <summary>
    /// If any resolvable selected part does not bridge depths, the predicate drops bridging parts.
    /// For example, a bridging part selected with a plain one means only the plain one counts. If
    /// every resolvable part bridges, or none resolves, all parts apply.
    /// </summary>
    private Func<PartDef, GridPart, bool> ColliderApplies()
    {
        foreach (var id in _selectedInstanceIds)
        {
            var part = FindByInstanceId(id);
            if (part is null) continue;
            var def = PartCatalog.Resolve(part);
            if (def is not null && !DepthMount.BridgesDepths(part, def))
                return (d, p) => !DepthMount.BridgesDepths(p, d);
        }
        return (_, _) => true;
    }

    private bool ToggleSelectedPartFlag(
        Func<PartDef, bool> applies,
        Func<GridPart, bool> read,
        Func<GridPart, bool, GridPart> write)
    {
        // Lifts a def-only predicate into the (def, part) form, ignoring the part.
        return ToggleSelectedPartFlagInstance((def, _) => applies(def), read, write);
    }

    private bool ToggleSelectedPartFlagInstance(
        Func<PartDef, GridPart, bool> applies,
        Func<GridPart, bool> read,
        Func<GridPart, bool, GridPart> write)
    {
        if (_selectedInstanceIds.Count == 0) return false;
        // The new state is computed over the expanded ids. A mirror counterpart with the flag off
        // therefore turns the flag on for all of them.
        var ids = ExpandPartIdsWithMirrorCounterparts(_selectedInstanceIds);
        // With no applicable part the read gives false, so the target becomes true.
        var next = !SelectedPartFlagEnabledInstance(ids, applies, read);
        return UpdateParts(
            ids,
            p =>
            {
                var def = PartCatalog.Resolve(p);
                // Parts that don't apply, don't resolve, or already hold the target are left
                // unchanged.
                if (def is null || !applies(def, p) || read(p) == next) return null;
                return write(p, next);
            });
    }

    /// <summary>
    /// Returns false at the first applicable part with the flag off, and also when no part applies.
    /// Callers first check FirstSelectedPartWhere so they can tell "none" from "off".
    /// </summary>
    private bool SelectedPartFlagEnabled(
        IEnumerable<string> ids,
        Func<PartDef, bool> applies,
        Func<GridPart, bool> read)
    {
        var any = false;
        foreach (var id in ids)
        {
            var part = FindByInstanceId(id);
            if (part is null) continue;
            var def = PartCatalog.Resolve(part);
            if (def is null || !applies(def)) continue;
            any = true;
            if (!read(part)) return false;
        }
        return any;
    }

    /// <summary>
    /// Same rule as SelectedPartFlagEnabled, but the predicate also sees the part instance, for
    /// flags that depend on placement.
    /// </summary>
    private bool SelectedPartFlagEnabledInstance(
        IEnumerable<string> ids,
        Func<PartDef, GridPart, bool> applies,
        Func<GridPart, bool> read)
    {
        var any = false;
        foreach (var id in ids)
        {
            var part = FindByInstanceId(id);
            if (part is null) continue;
            var def = PartCatalog.Resolve(part);
            if (def is null || !applies(def, part)) continue;
            any = true;
            if (!read(part)) return false;
        }
        return any;
    }

    /// <summary>
    /// Checks ids in selection order and returns the first part that resolves and matches. Unknown
    /// ids and unresolved parts are skipped.
    /// </summary>
    private GridPart? FirstSelectedPartWhereInstance(Func<PartDef, GridPart, bool> applies)
    {
        foreach (var id in _selectedInstanceIds)
        {
            var part = FindByInstanceId(id);
            if (part is null) continue;
            var def = PartCatalog.Resolve(part);
            if (def is not null && applies(def, part)) return part;
        }
        return null;
    }

    private GridPart? FirstSelectedPartWhere(Func<PartDef, bool> applies)
    {
        foreach (var id in _selectedInstanceIds)
        {
            var part = FindByInstanceId(id);
            if (part is null) continue;
            var def = PartCatalog.Resolve(part);
            if (def is not null && applies(def)) return part;
        }
        return null;
    }

    private PartDef? FirstSelectedDefWhere(Func<PartDef, bool> applies)
    {
        // The def is resolved twice: once inside the search, and again here for the found part.
        var part = FirstSelectedPartWhere(applies);
        return part is null ? null : PartCatalog.Resolve(part);
    }

    private static bool DefIsWheel(PartDef def) => def.Category == PartCategory.Wheel;

    private static bool DefHasReactionWheel(PartDef def) => def.ReactionWheelTorque > 0.0;

    private static bool DefHasDeploy(PartDef def) => def.Deploy is not null;

    private static bool DefHasCabinLights(PartDef def) => def.TextureLitRef is not null;

    private static bool DefIsRcs(PartDef def) => RcsLaunchState.IsRcs(def);

    public bool SetEmergencySolarDeployment(bool enabled)
    {
        // WithEnabled hands back the same instance when nothing changes. In that case the
        // reference check returns false before any undo entry or refresh.
        var next = SolarEmergencyDeployment.WithEnabled(_blueprint, enabled);
        if (ReferenceEquals(next, _blueprint)) return false;
        // PushUndo runs while _blueprint still holds the old blueprint.
        PushUndo();
        _blueprint = next;
        RefreshAll();
        _canvas.QueueRedraw();
        return true;
    }

    private static bool PartGimbalOn(GridPart part)
    {
        // A part whose def does not resolve counts as gimbal off.
        var def = PartCatalog.Resolve(part);
        return def is not null && EngineGimbal.IsEnabled(part, def);
    }

    public bool ToggleSelectedEngineGimbal()
    {
        // Gimbal state is read through EngineGimbal.IsEnabled rather than a raw field, so the
        // toggle's read and write can differ.
        return ToggleSelectedPartFlag(
            EngineGimbal.SupportsToggle,
            PartGimbalOn,
            (p, v) => new GridPart(p) { GimbalEnabled = v });
    }

    public bool ToggleSelectedControlSurfaceDefault()
    {
        // Only defs with a positive control deflection take part.
        return ToggleSelectedPartFlag(
            def => def.WingControlDeflectionRad > 0.0,
            p => p.ControlSurfaceEnabled,
            (p, v) => new GridPart(p) { ControlSurfaceEnabled = v });
    }

    public bool ToggleSelectedWheelDefault()
    {
        // CopyPartWith is positional; only the slot holding v is non-null.
        return ToggleSelectedPartFlag(
            DefIsWheel,
            p => p.WheelEnabled,
            (p, v) => CopyPartWith(
                p, null, null, null, null, null, null, null, null, null, null, null,
                v,
                null, null, null, null, null, null, null, null, null, null, null, null, null));
    }

    private bool? SelectedUnbreakable()
    {
        if (FirstSelectedPartWhere(_ => true) is null) return null;
        return SelectedPartFlagEnabled(_selectedInstanceIds, _ => true, p => p.Unbreakable);
    }

    public bool ToggleSelectedUnbreakable()
    {
        return ToggleSelectedPartFlag(
            _ => true,
            p => p.Unbreakable,
            (p, v) => new GridPart(p) { Unbreakable = v });
    }

    /// <summary>
    /// v means "collider on", so the write stores !v in the disabled slot, which mirrors the read
    /// of !ColliderDisabled.
    /// </summary>
    public bool ToggleSelectedColliderDisabled()
    {
        // ColliderApplies is evaluated once, from the selection at toggle time, and is then also
        // applied to mirror counterparts.
        return ToggleSelectedPartFlagInstance(
            ColliderApplies(),
            p => !p.ColliderDisabled,
            (p, v) => CopyPartWith(
                p, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null,
                !v,
                null, null));
    }

    public bool ToggleSelectedReactionWheelDefault()
    {
        return ToggleSelectedPartFlag(
            DefHasReactionWheel,
            p => p.ReactionWheelEnabled,
            (p, v) => CopyPartWith(
                p, null, null, null, null, null, null, null, null, null, null, null, null, null, null,
                v,
                null, null, null, null, null, null, null, null, null, null));
    }

    public bool ToggleSelectedLegDefault()
    {
        // Any def with Deploy data qualifies; the flag toggled is DeployedAtSpawn.
        return ToggleSelectedPartFlag(
            DefHasDeploy,
            p => p.DeployedAtSpawn,
            (p, v) => CopyPartWith(
                p, null, null, null, null, null, null, null, null, null, null,
                v,
                null, null, null, null, null, null, null, null, null, null, null, null, null, null));
    }

    private static bool DefIsParachute(PartDef def) => def.Parachute is not null;
}
