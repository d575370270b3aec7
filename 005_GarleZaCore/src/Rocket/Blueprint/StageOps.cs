using System;
using System.Collections.Generic;
using GarleZa.Core.Rocket.Parts;

namespace GarleZa.Core.Rocket.Blueprint;

/// <summary>
/// Pure transforms over stage plans. Every public function returns a new list (or value) and never mutates
/// its inputs, so every editor operation is a plain function of (current plan, blueprint) -> new plan.
/// </summary>
public static class StageOps
{
    /// <summary>
    /// The stage list with a new EMPTY stage either above the selected one, or at the very end when
    /// nothing is selected. The new index is reported explicitly (not inferred by the caller) so both
    /// placements share one code path.
    /// </summary>
    public static (List<StageSpec> Stages, int NewIndex) InsertEmptyAbove(IReadOnlyList<StageSpec> stages, int? selectedIndex)
    {
        // The new stage goes just after the selected index. For example, with 4 stages and stage 1
        // selected, it lands at 2. A null or out-of-range selection (such as 7) appends it at 4.
        int index = selectedIndex is { } sel && sel >= 0 && sel < stages.Count ? sel + 1 : stages.Count;
        List<StageSpec> result = new(stages);
        result.Insert(index, new StageSpec());
        return (result, index);
    }

    /// <summary>
    /// <paramref name="stages"/> restricted to the ids in <paramref name="liveIds"/>. The action maps are
    /// re-derived against the kept ids rather than copied. A stage left with no parts and no SAS calibration
    /// is dropped unless <paramref name="keepEmpty"/> is set.
    /// </summary>
    public static List<StageSpec> FilterTo(
        IReadOnlyList<StageSpec> stages, ICollection<string> liveIds, bool keepEmpty = false)
    {
        List<StageSpec> result = new();
        foreach (StageSpec stage in stages)
        {
            List<string> ids = new();
            foreach (string id in stage.PartIds) if (liveIds.Contains(id)) ids.Add(id);
            // A stage with no surviving parts is still kept while it carries its own SAS
            // calibration.
            if (ids.Count == 0 && stage.SasCalibration == null && !keepEmpty) continue;
            (IReadOnlySet<string> off, IReadOnlySet<string> forceOn, IReadOnlyDictionary<string, StagedAction> actions)
                = StageSpec.ActionSubsets(stage, ids, idMap: null);
            result.Add(new StageSpec
            {
                PartIds = ids, OffIds = off, ForceOnIds = forceOn, Actions = actions, SasCalibration = stage.SasCalibration,
            });
        }
        return result;
    }

    /// <summary>
    /// <paramref name="stages"/> without the stages a removal left with nothing: a stage goes when none of its
    /// parts is in <paramref name="liveIds"/> and at least one is in <paramref name="removedIds"/>. A stage
    /// carrying its own SAS calibration always stays.
    /// </summary>
    public static List<StageSpec> DropEmptiedBy(
        IReadOnlyList<StageSpec> stages, ICollection<string> removedIds, ICollection<string> liveIds)
    {
        List<StageSpec> kept = new(stages.Count);
        foreach (StageSpec stage in stages)
        {
            // The calibration check comes first, so such a stage is kept regardless of its parts.
            if (stage.SasCalibration != null || !LostEveryPart(stage, removedIds, liveIds)) kept.Add(stage);
        }
        return kept;
    }

    private static bool LostEveryPart(StageSpec stage, ICollection<string> removedIds, ICollection<string> liveIds)
    {
        bool lost = false;
        foreach (string id in stage.PartIds)
        {
            // One live part is enough to keep the stage.
            if (liveIds.Contains(id)) return false;
            lost |= removedIds.Contains(id);
        }
        // A stage with no parts, or whose parts are neither live nor removed, reports false and is
        // kept.
        return lost;
    }

    /// <summary>
    /// The same plan with every part id passed through <paramref name="idMap"/>. Ids absent from the map are
    /// passed through as-is.
    /// </summary>
    public static List<StageSpec> Remap(IReadOnlyList<StageSpec> stages, IReadOnlyDictionary<string, string> idMap)
    {
        List<StageSpec> result = new();
        foreach (StageSpec stage in stages)
        {
            List<string> ids = new(stage.PartIds.Count);
            foreach (string id in stage.PartIds) ids.Add(idMap.TryGetValue(id, out string mapped) ? mapped : id);
            (IReadOnlySet<string> off, IReadOnlySet<string> forceOn, IReadOnlyDictionary<string, StagedAction> actions)
                = StageSpec.ActionSubsets(stage, ids, idMap);
            result.Add(new StageSpec
            {
                PartIds = ids, OffIds = off, ForceOnIds = forceOn, Actions = actions, SasCalibration = stage.SasCalibration,
            });
        }
        return result;
    }

    /// <summary>
    /// Toggles one part in a stage. An absent part is added; a winch part then defaults to WINCH IN. A present
    /// part advances along its ring and leaves the stage at the ring's end: a crossfeed valve goes open → shut,
    /// anything else toggle → force on → force off, or reel in → pay out → hold for a winch.
    ///
    /// The def is optional (null = an unresolved part), which then only cycles the ordinary ring.
    /// </summary>
    public static List<StageSpec> TogglePart(
        IReadOnlyList<StageSpec> stages, int stageIndex, string partId, PartDef? def = null)
    {
        List<StageSpec> result = new(stages);
        // An out-of-range stage index returns an unchanged copy.
        if (stageIndex < 0 || stageIndex >= result.Count) return result;

        StageSpec stage = result[stageIndex];
        if (stage.Contains(partId))
        {
            StagedAction current = stage.ActionFor(partId);
            // The winch check comes first, so a part that is both a winch and a valve cycles the
            // ordinary/winch ring. On the valve ring, Toggle and ForceOn both step to
            // CrossfeedOpen. Any other current action yields null, which means the part leaves the
            // stage.
            StagedAction? next = CrossfeedValve.StagesAsValve(def) && def?.Winch == null
                ? current switch
                {
                    StagedAction.Toggle or StagedAction.ForceOn => StagedAction.CrossfeedOpen,
                    StagedAction.CrossfeedOpen => StagedAction.CrossfeedClose,
                    _ => null,
                }
                : current switch
                {
                    StagedAction.Toggle => StagedAction.ForceOn,
                    StagedAction.ForceOn => StagedAction.ForceOff,
                    StagedAction.WinchReelIn => StagedAction.WinchPayOut,
                    StagedAction.WinchPayOut => StagedAction.WinchHold,
                    _ => null,
                };

            // A null next is the end of the ring: ForceOff, WinchHold, CrossfeedClose or any
            // action off the ring removes the part rather than wrapping. NextAction, by contrast,
            // always wraps.
            if (next == null)
            {
                List<string> ids = new(stage.PartIds);
                ids.Remove(partId);
                (IReadOnlySet<string> off, IReadOnlySet<string> forceOn, IReadOnlyDictionary<string, StagedAction> actions)
                    = StageSpec.ActionSubsets(stage, ids, idMap: null);
                result[stageIndex] = new StageSpec
                {
                    PartIds = ids, OffIds = off, ForceOnIds = forceOn, Actions = actions,
                    SasCalibration = stage.SasCalibration,
                };
            }
            else
            {
                result[stageIndex] = SetAction(stage, partId, next.Value);
            }
        }
        else
        {
            // A newly added part is appended after the existing ones.
            List<string> ids = new(stage.PartIds) { partId };
            (IReadOnlySet<string> off, IReadOnlySet<string> forceOn, IReadOnlyDictionary<string, StagedAction> actions)
                = StageSpec.ActionSubsets(stage, ids, idMap: null);
            result[stageIndex] = new StageSpec
            {
                PartIds = ids, OffIds = off, ForceOnIds = forceOn, Actions = actions,
                SasCalibration = stage.SasCalibration,
            };

            // A winch part defaults to winching its cable in on this stage.
            if (def?.Winch != null)
            {
                // This runs after ActionSubsets so the winch default overrides whatever the
                // rebuilt subsets give the new part.
                result[stageIndex] = SetAction(result[stageIndex], partId, StagedAction.WinchReelIn);
            }
        }

        return result;
    }

    /// <summary>
    /// Toggles a SET, group-consistently: if EVERY part is already in the stage they all leave it, otherwise
    /// every absent one is added (a partial stage is completed rather than scrambled). With a blueprint, an
    /// added winch defaults to winching its cable in.
    /// </summary>
    public static List<StageSpec> ToggleParts(
        IReadOnlyList<StageSpec> stages, int stageIndex, IReadOnlyList<string> partIds, GridBlueprint? blueprint = null)
    {
        bool inStage = partIds.Count > 0 && stageIndex >= 0 && stageIndex < stages.Count;
        // The scan stops at the first absent part. An empty set or a bad index leaves inStage
        // false, so membership is requested as true. With a bad index, SetPartsMembership then
        // returns an unchanged copy.
        for (int i = 0; inStage && i < partIds.Count; i++) inStage = stages[stageIndex].Contains(partIds[i]);
        return SetPartsMembership(stages, stageIndex, partIds, member: !inStage, blueprint);
    }

    /// <summary>
    /// Sets every member of a SET to one stage, group-consistently: the whole set is ADDED or REMOVED
    /// (subactions cleared), so a stage never keeps half of a set.
    /// </summary>
    public static List<StageSpec> SetPartsMembership(
        IReadOnlyList<StageSpec> stages, int stageIndex, IReadOnlyList<string> partIds, bool member,
        GridBlueprint? blueprint = null)
    {
        List<StageSpec> result = new(stages);
        if (stageIndex < 0 || stageIndex >= result.Count) return result;
        StageSpec stage = result[stageIndex];
        List<string> ids = new(stage.PartIds);
        foreach (string partId in partIds)
        {
            // When adding, the Contains check keeps ids unique.
            if (!member) ids.Remove(partId);
            else if (!ids.Contains(partId)) ids.Add(partId);
        }
        (IReadOnlySet<string> off, IReadOnlySet<string> forceOn, IReadOnlyDictionary<string, StagedAction> actions)
            = StageSpec.ActionSubsets(stage, ids, idMap: null);
        result[stageIndex] = new StageSpec
        {
            PartIds = ids, OffIds = off, ForceOnIds = forceOn, Actions = actions,
            SasCalibration = stage.SasCalibration,
        };
        if (member && blueprint != null)
        {
            foreach (string partId in partIds)
            {
                // This checks the stage as it was before the change, so parts already present keep
                // their action and only newly added winches get the WinchReelIn default.
                if (stage.Contains(partId)) continue;
                GridPart? part = blueprint.ByInstanceId(partId);
                if (part == null) continue;
                if (PartCatalog.Resolve(part)?.Winch != null)
                    result[stageIndex] = SetAction(result[stageIndex], partId, StagedAction.WinchReelIn);
            }
        }
        return result;
    }

    /// <summary>
    /// Adds each copy in <paramref name="copies"/> (source id → copy id) to every stage that holds its source,
    /// right after the source, carrying the source's staged action. Stages holding no source are returned as-is.
    /// </summary>
    public static List<StageSpec> IncludeCopies(
        IReadOnlyList<StageSpec> stages, IReadOnlyDictionary<string, string> copies)
    {
        List<StageSpec> result = new(stages.Count);
        foreach (StageSpec stage in stages)
        {
            bool anyCopy = false;
            foreach (string id in stage.PartIds)
                if (copies.ContainsKey(id)) { anyCopy = true; break; }
            if (!anyCopy) { result.Add(stage); continue; }
            // A copy joins the row its source occupies, so the stage keeps its order.
            List<string> ids = new(stage.PartIds.Count * 2);
            foreach (string id in stage.PartIds)
            {
                ids.Add(id);
                // Skipping a twin already in the stage keeps each id listed once. Its action is
                // still overwritten from the source in the loop below.
                if (copies.TryGetValue(id, out string twin) && !stage.Contains(twin)) ids.Add(twin);
            }
            (IReadOnlySet<string> off, IReadOnlySet<string> forceOn, IReadOnlyDictionary<string, StagedAction> actions)
                = StageSpec.ActionSubsets(stage, ids, idMap: null);
            // The grown sets are allocated only when some twin inherits an off, force-on or mapped
            // action. Otherwise the subsets from ActionSubsets are used as-is.
            HashSet<string>? offGrown = null;
            HashSet<string>? forceOnGrown = null;
            Dictionary<string, StagedAction>? actionsGrown = null;
            foreach (string id in stage.PartIds)
            {
                if (!copies.TryGetValue(id, out string twin)) continue;
                // An entry in Actions takes precedence over the off and force-on sets, matching
                // the single action a part carries.
                if (stage.Actions.TryGetValue(id, out StagedAction action))
                    (actionsGrown ??= new(actions))[twin] = action;
                else if (stage.IsOff(id)) (offGrown ??= new(off)).Add(twin);
                else if (stage.IsForceOn(id)) (forceOnGrown ??= new(forceOn)).Add(twin);
            }
            result.Add(new StageSpec
            {
                PartIds = ids, OffIds = offGrown ?? off, ForceOnIds = forceOnGrown ?? forceOn,
                Actions = actionsGrown ?? actions, SasCalibration = stage.SasCalibration,
            });
        }
        return result;
    }

    /// <summary>
    /// Applies one <paramref name="action"/> across every part in <paramref name="partIds"/>, replacing
    /// whatever staged action each carried. ForceOff and ForceOn go to the off / force-on sets, winch and
    /// crossfeed actions to the action map; any other action just clears. Ids not in the stage are skipped.
    /// Returns a new list.
    /// </summary>
    public static List<StageSpec> SetPartsAction(
        IReadOnlyList<StageSpec> stages, int stageIndex, IEnumerable<string> partIds, StagedAction action)
    {
        List<StageSpec> result = new(stages);
        if (stageIndex < 0 || stageIndex >= result.Count) return result;

        StageSpec stage = result[stageIndex];
        HashSet<string> off = new(stage.OffIds);
        HashSet<string> forceOn = new(stage.ForceOnIds);
        Dictionary<string, StagedAction> actions = new(stage.Actions);
        foreach (string partId in partIds)
        {
            // Ids not in the stage are skipped, so no stray entries are created.
            if (!stage.Contains(partId)) continue;
            // All three entries are cleared first, so a part carries at most one staged action.
            // Toggle and any action not named in the switch just leave it cleared.
            off.Remove(partId);
            forceOn.Remove(partId);
            actions.Remove(partId);
            switch (action)
            {
                case StagedAction.ForceOff:
                    off.Add(partId);
                    break;
                case StagedAction.ForceOn:
                    forceOn.Add(partId);
                    break;
                case StagedAction.WinchReelIn:
                case StagedAction.WinchPayOut:
                case StagedAction.WinchHold:
                case StagedAction.CrossfeedOpen:
                case StagedAction.CrossfeedClose:
                    actions[partId] = action;
                    break;
            }
        }
        // PartIds is shared with the old stage rather than copied; membership does not change
        // here.
        result[stageIndex] = new StageSpec
        {
            PartIds = stage.PartIds, OffIds = off, ForceOnIds = forceOn, Actions = actions,
            SasCalibration = stage.SasCalibration,
        };
        return result;
    }

    /// <summary>
    /// Stages every listed part OUT (off / retract) or back IN (forced on).
    /// </summary>
    public static List<StageSpec> SetPartsOff(
        IReadOnlyList<StageSpec> stages, int stageIndex, IEnumerable<string> partIds, bool off)
        => SetPartsAction(stages, stageIndex, partIds, off ? StagedAction.ForceOff : StagedAction.ForceOn);

    /// <summary>Convenience wrapper for one part: replaces its action unconditionally.</summary>
    private static StageSpec SetAction(StageSpec stage, string partId, StagedAction action)
    {
        // Wrapping the stage in a one-element list reuses SetPartsAction; index 0 is always valid
        // here.
        IReadOnlyList<StageSpec> single = SetPartsAction(new[] { stage }, 0, new[] { partId }, action);
        return single[0];
    }

    /// <summary>
    /// Sets one stage's per-stage SAS calibration override to <paramref name="calibration"/> degrees
    /// (normalized; <c>null</c> clears it so the stage inherits the calibration in force before it).
    /// Pure, returns a new list.
    /// </summary>
    public static List<StageSpec> SetSasCalibration(IReadOnlyList<StageSpec> stages, int stageIndex, double? calibration)
    {
        List<StageSpec> result = new(stages);
        if (stageIndex < 0 || stageIndex >= result.Count) return result;
        StageSpec stage = result[stageIndex];
        // A null calibration clears the override so the stage inherits from earlier stages.
        result[stageIndex] = new StageSpec(stage) { SasCalibration = calibration is { } c ? SasCalibrationAngle.Normalize(c) : null };
        return result;
    }

    /// <summary>
    /// The calibration in force when the stage-plan walk leaves stage <paramref name="throughIndex"/>: scanning
    /// back from that stage, the nearest explicit override wins, else <paramref name="launchCalibration"/>
    /// (stage −1). A stage without its own override INHERITS — never snaps back to the rocket-wide value.
    /// </summary>
    public static double EffectiveSasCalibration(double launchCalibration, IReadOnlyList<StageSpec> stages, int throughIndex)
    {
        // Clamping means an index past the end reads from the last stage. A negative index or an
        // empty plan skips the loop and returns the launch value. For example, with overrides
        // [none, 30, none], index 2 gives 30 and index 0 gives launchCalibration.
        for (int t = Math.Min(throughIndex, stages.Count - 1); t >= 0; t--)
            if (stages[t].SasCalibration is { } c) return c;
        return launchCalibration;
    }

    /// <summary>
    /// Whether a staged toggle may stage a part OUT (off / retract). Flight-termination charges, launch-escape
    /// motors and separators only ever fire, so they refuse it. A lights-only part, thrusters, control wings,
    /// moving deployables, pistons, winches, hinges and the motor-driven categories accept it; a fairing only
    /// when it is a cargo bay.
    /// </summary>
    public static bool SupportsOff(PartDef def, GridPart? part)
    {
        // Fire-and-forget parts cannot be staged off.
        if (def.FlightTermination != null || def.LaunchEscape != null) return false;
        // Termination and launch-escape parts are refused first, whatever else they carry. A
        // lights-only part is accepted even though it has no action of its own.
        if (StagesLightsOnly(def)) return true;
        if (def.ActsAsSeparator) return false;
        if (def.Rcs != null) return true;  // thrusters can be shut off
        // A wing's deflection is its action.
        if (def.WingControlDeflectionRad > 0) return true;
        DeployableSpec? motion = def.Deploy;
        if (motion is { HasMotion: true }) return true;
        if (def.Piston != null || def.Winch != null) return true;
        if (def.Hinge != null) return true;
        return def.Category switch
        {
            PartCategory.Propulsion => true,                  // a motor can be cut mid-burn
            PartCategory.Recovery => true,                    // chutes / airbags can be cut loose
            PartCategory.Fairing => part?.FairingIsCargoBay ?? false, // a cargo bay can close; a nose cone cannot
            PartCategory.Rcs => true,                         // thrusters can be shut off
            PartCategory.Drill => true,                       // spinning bit can stop
            PartCategory.Wheel => true,                       // wheel motors can stop
            _ => false,
        };
    }

    /// <summary>
    /// Whether a staged toggle can cycle this part's action: it supports off / retract, or it is a crossfeed
    /// valve with its open / shut actions.
    /// </summary>
    public static bool CanCycleAction(PartDef def, GridPart? part)
        => SupportsOff(def, part) || CrossfeedValve.Supports(def);

    /// <summary>
    /// Whether <paramref name="action"/> may target this part: winch actions need a winch, crossfeed actions a
    /// crossfeed valve, ForceOff <see cref="SupportsOff"/>, and Toggle / ForceOn a stageable part.
    /// </summary>
    public static bool SupportsAction(PartDef def, GridPart? part, StagedAction action) => action switch
    {
        StagedAction.WinchReelIn or StagedAction.WinchPayOut or StagedAction.WinchHold => def.Winch != null,
        StagedAction.CrossfeedOpen or StagedAction.CrossfeedClose => CrossfeedValve.Supports(def),
        StagedAction.ForceOff => SupportsOff(def, part),
        StagedAction.Toggle or StagedAction.ForceOn => IsStageable(def),
        _ => false,
    };

    /// <summary>
    /// Where single-action cycling goes next in the per-type ring. Winches and crossfeed valves carry
    /// their own rings; other parts keep the ordinary toggle / force-on / force-off ring.
    /// </summary>
    public static StagedAction NextAction(PartDef def, StagedAction action)
    {
        // The winch ring is checked before the valve ring. ForceOff counts as hold here, so it
        // steps to WinchReelIn; any other action starts the ring at WinchPayOut.
        if (def.Winch != null) return action switch
        {
            StagedAction.WinchPayOut => StagedAction.WinchHold,
            StagedAction.ForceOff or StagedAction.WinchHold => StagedAction.WinchReelIn,
            _ => StagedAction.WinchPayOut,
        };
        // The valve ring wraps through Toggle after CrossfeedClose; any other action re-enters at
        // CrossfeedOpen.
        if (CrossfeedValve.StagesAsValve(def)) return action switch
        {
            StagedAction.CrossfeedOpen => StagedAction.CrossfeedClose,
            StagedAction.CrossfeedClose => StagedAction.Toggle,
            _ => StagedAction.CrossfeedOpen,
        };
        return action switch
        {
            StagedAction.Toggle => StagedAction.ForceOn,
            StagedAction.ForceOn => StagedAction.ForceOff,
            _ => StagedAction.Toggle,
        };
    }

    /// <summary>The short chip word for a staged action on this part — the per-type verb, distinct from the ON/OFF state badge.</summary>
    public static string? ActionBadge(PartDef def, StagedAction action, bool freeHinge = false)
    {
        // Crossfeed actions read FLOW/SHUT on any part, ahead of the winch and type checks.
        if (action == StagedAction.CrossfeedOpen) return Loc.T("FLOW");
        if (action == StagedAction.CrossfeedClose) return Loc.T("SHUT");
        if (def.Winch != null) return action switch
        {
            StagedAction.WinchPayOut => Loc.T("OUT"),
            StagedAction.ForceOff or StagedAction.WinchHold => Loc.T("HOLD"),
            _ => Loc.T("IN"),
        };
        if (action == StagedAction.Toggle) return null; // launch default needs no chip
        // Past this point, any action that is not ForceOn is labelled as the off word.
        bool forceOn = action == StagedAction.ForceOn;   // else ForceOff
        if (def.Piston != null) return forceOn ? Loc.T("MOVE") : Loc.T("BACK");
        // With freeHinge set, a hinge reads FREE/LOCK instead of TURN/BACK.
        if (def.Hinge != null) return freeHinge ? (forceOn ? Loc.T("FREE") : Loc.T("LOCK")) : (forceOn ? Loc.T("TURN") : Loc.T("BACK"));
        if (def.Rcs != null || def.WingControlDeflectionRad > 0) return forceOn ? Loc.T("ON") : Loc.T("OFF");
        // A laser reads FIRE for both ForceOn and ForceOff.
        if (def.Laser != null) return Loc.T("FIRE");
        return def.Category switch
        {
            PartCategory.Propulsion or PartCategory.Wheel or PartCategory.Drill => forceOn ? Loc.T("ON") : Loc.T("OFF"),
            PartCategory.Grabber => forceOn ? Loc.T("GRAB") : Loc.T("FREE"),
            PartCategory.Recovery => forceOn ? Loc.T("OPEN") : Loc.T("CUT"),
            PartCategory.Fairing => forceOn ? Loc.T("OPEN") : Loc.T("SHUT"),
            _ => def.Deploy is { HasMotion: true } ? (forceOn ? Loc.T("OPEN") : Loc.T("SHUT")) : (forceOn ? Loc.T("ON") : Loc.T("OFF")),
        };
    }

    /// <summary>
    /// True when the part is STAGEABLE at all: it either acts on its own (an action below) or is a
    /// LIGHTS-ONLY part whose light cue can still be timed by staging. False for a plain static part.
    /// </summary>
    public static bool IsStageable(PartDef def) => HasStageAction(def) || def.TextureLitRef != null;

    /// <summary>
    /// True when the part's ONLY stageable behavior is its light cue — no action of its own (a bare
    /// beacon or floodlight).
    /// </summary>
    public static bool StagesLightsOnly(PartDef def) => def.TextureLitRef != null && !HasStageAction(def);

    // The part's OWN action, ignoring its light cue — shared by the two above.
    private static bool HasStageAction(PartDef def)
    {
        if (def.ActsAsSeparator) return true;
        DeployableSpec? motion = def.Deploy;
        if (motion is { HasMotion: true }) return true;
        if (def.Rcs != null) return true;     // Thrusters have an on/off toggle
        if (def.WingControlDeflectionRad > 0) return true; // A wing's deflection is its action
        if (def.FlightTermination != null) return true; // Destruct charges fire when staged
        if (def.Piston != null || def.Winch != null) return true;
        if (def.Hinge != null) return true;               // Rotation motor toggle
        if (def.Laser != null) return true;
        return def.Category switch
        {
            PartCategory.Propulsion => true,      // a motor can be cut mid-burn
            PartCategory.Recovery => true,        // chutes / airbags can cut away
            PartCategory.Fairing => true,
            PartCategory.Docking => true,
            PartCategory.Rcs => true,
            PartCategory.Drill => true,           // spinning bit can stop
            PartCategory.FlightTermination => true,
            PartCategory.Bomb => true,
            PartCategory.Wheel => true,           // wheel motors can stop
            PartCategory.Grabber => true,         // a grabber can be staged open or closed
            _ => false,
        };
    }

    // ------------------------------------------------------------------
    // Auto-generation
    // ------------------------------------------------------------------

    /// <summary>
    /// Builds a stage plan from the blueprint's layering: first the engines of the top layer, forced on;
    /// then one stage per separator together with the engines of the layer below it. When the plan ends in a
    /// final layer, its launch-escape motors get a stage right after the first separation and its recovery
    /// parts a stage at the end. Payload fairings get stages of their own last.
    /// </summary>
    public static List<StageSpec> AutoGenerate(GridBlueprint blueprint)
    {
        IReadOnlyList<StagePlan.Stage> plan = StagePlan.Of(blueprint);
        List<StageSpec> result = new();
        // An empty plan also skips fairing stages.
        if (plan.Count == 0) return result;

        // Group 0: the first layer's engines, forced on.
        List<string> startGroup = new(plan[0].EngineIds);
        // A top layer without engines gets no start stage.
        if (startGroup.Count > 0)
        {
            result.Add(new StageSpec { PartIds = startGroup, ForceOnIds = new HashSet<string>(startGroup) });
        }

        // One stage per separator, firing the engines of the layer below with it.
        int firstRealStage = -1;
        for (int building = 0; building < plan.Count; building++)
        {
            StagePlan.Stage stage = plan[building];
            // Layers after the final one are ignored.
            if (stage.IsFinal) break;
            List<string> members = new() { stage.SeparatorId };
            HashSet<string>? forceOn = null;
            // The last non-final layer has no layer below it, so its stage holds the separator
            // alone.
            if (building + 1 < plan.Count)
            {
                IReadOnlyList<string> below = plan[building + 1].EngineIds;
                members.AddRange(below);
                if (below.Count > 0) forceOn = new HashSet<string>(below);
            }
            // The first separator stage is index 0, or 1 when a start group of engines exists.
            if (firstRealStage < 0) firstRealStage = result.Count;
            // An empty force-on set is stored rather than null.
            result.Add(new StageSpec { PartIds = members, ForceOnIds = forceOn ?? new HashSet<string>() });
        }

        // Final layer: launch-escape motors and recovery parts still aboard.
        if (plan[plan.Count - 1].IsFinal)
        {
            HashSet<string> liveIds = ComputeFinalLiveSet(blueprint, plan);

            List<string> ejectGroup = new();
            List<string> parachuteGroup = new();
            foreach (GridPart p in blueprint.Parts)
            {
                if (!liveIds.Contains(p.InstanceId)) continue;
                PartDef? d = PartCatalog.Resolve(p);
                if (d == null) continue;
                // A launch-escape part needs an engine to join the eject group. The else-if means
                // a part matching both groups goes only to the eject group.
                if (d.LaunchEscape != null && d.Engine != null) ejectGroup.Add(p.InstanceId);
                else if (d.Category == PartCategory.Recovery) parachuteGroup.Add(p.InstanceId);
            }

            // Launch escape stages right after the first separation.
            if (ejectGroup.Count > 0)
            {
                // The eject stage goes directly after the first separator stage. For example, with
                // an engine group at 0 and the first separator at 1, it lands at 2. With no
                // separator stage, it is appended at the end.
                result.Insert(firstRealStage >= 0 ? firstRealStage + 1 : result.Count,
                    new StageSpec { PartIds = ejectGroup });
            }
            if (parachuteGroup.Count > 0)
            {
                result.Add(new StageSpec { PartIds = parachuteGroup });
            }
        }

        // Fairing stages are inserted last so their positions are measured against the finished
        // plan.
        InsertFairingStages(blueprint, result);
        return result;
    }

    // ------------------------------------------------------------------
    // Fairing cohorts: one stage per separated payload fairing.
    // ------------------------------------------------------------------

    /// <summary>
    /// Inserts a stage for each payload fairing COHORT before the EARLIEST stage that holds any part the
    /// cohort covers (at the end when none does). Insertions run from the highest index down so earlier
    /// ones do not shift later positions.
    /// </summary>
    private static void InsertFairingStages(GridBlueprint blueprint, List<StageSpec> result)
    {
        List<(List<string> cohortOrder, int insertAt)> inserts = new();
        foreach (List<string> cohort in FairingCohorts(blueprint))
        {
            HashSet<string> covered = CoveredPartIds(blueprint, cohort);
            // Positions are measured against the plan before any fairing stage is inserted. A
            // cohort covering nothing in the plan is appended at the end.
            int at = result.Count;
            for (int i = 0; i < result.Count; i++)
            {
                bool hit = false;
                foreach (string id in result[i].PartIds) if (covered.Contains(id)) { hit = true; break; }
                if (hit) { at = i; break; }
            }
            inserts.Add((cohort, at));
        }

        List<(List<string> cohort, int insertAt, int birth)> ordered = new(inserts.Count);
        for (int i = 0; i < inserts.Count; i++) ordered.Add((inserts[i].cohortOrder, inserts[i].insertAt, i));
        // Sorting by insertAt descending keeps every precomputed index valid, because each Insert
        // only shifts stages at or after it. For example, with inserts at 1 and 3, doing 3 first
        // leaves index 1 untouched, while doing 1 first would push the stage meant for 3 to 4.
        // Ties keep discovery order, so each later Insert at the same index lands in front of the
        // earlier one. Cohorts sharing a position therefore end up in reverse discovery order.
        ordered.Sort((a, b) => b.insertAt.CompareTo(a.insertAt) != 0 ? b.insertAt.CompareTo(a.insertAt) : a.birth.CompareTo(b.birth));
        inserts = new List<(List<string>, int)>(ordered.Count);
        foreach (var o in ordered) inserts.Add((o.cohort, o.insertAt));

        foreach ((List<string> cohort, int at) in inserts)
        {
            result.Insert(at, new StageSpec { PartIds = cohort });
        }
    }

    /// <summary>Connected components (edge-adjacent in the SAME frame) of the payload fairings.</summary>
    private static List<List<string>> FairingCohorts(GridBlueprint bp)
    {
        List<GridPart> fairings = new();
        foreach (GridPart p in bp.Parts)
            if (PartCatalog.Resolve(p)?.Category == PartCategory.Fairing && !p.FairingIsCargoBay)
                fairings.Add(p);
        var result = new List<List<string>>();
        var visited = new HashSet<string>();
        foreach (GridPart start in fairings)
        {
            // Add returns false for a fairing already reached from an earlier start, so that
            // fairing starts no new cohort.
            if (!visited.Add(start.InstanceId)) continue;
            List<string> cohort = new();
            Stack<GridPart> stack = new();
            stack.Push(start);
            while (stack.Count > 0)
            {
                GridPart cur = stack.Pop();
                cohort.Add(cur.InstanceId);
                foreach (GridPart other in fairings)
                {
                    if (visited.Contains(other.InstanceId)) continue;
                    if (cur.FrameId != other.FrameId) continue;
                    if (ConnectedEdgeAdjacent(cur, other))
                    {
                        // A fairing is marked visited when pushed, so it is pushed and added to a
                        // cohort only once.
                        visited.Add(other.InstanceId);
                        stack.Push(other);
                    }
                }
            }
            result.Add(cohort);
        }
        return result;
    }

    /// <summary>
    /// Every part in the cohort's frame whose footprint sits inside the cohort's bounding cells — the "cover
    /// cell-set".
    /// </summary>
    internal static HashSet<string> CoveredPartIds(GridBlueprint bp, List<string> cohort)
    {
        var cohortSet = new HashSet<string>(cohort);
        double minCX = double.MaxValue, minCY = double.MaxValue, maxCX = double.MinValue, maxCY = double.MinValue;
        bool precise = false;
        foreach (string id in cohort)
        {
            GridPart? p = bp.ByInstanceId(id);
            if (p == null) continue;
            PartDef? d = PartCatalog.Resolve(p);
            if (d == null) continue;
            precise |= p.Precise;
            (double minX, double minY, double maxX, double maxY) = CellSpan(p, d);
            minCX = Math.Min(minCX, minX);
            minCY = Math.Min(minCY, minY);
            maxCX = Math.Max(maxCX, maxX);
            maxCY = Math.Max(maxCY, maxY);
        }
        var covered = new HashSet<string>();
        // When no cohort member resolves, the bounds keep their sentinels and nothing is covered.
        if (minCX == double.MaxValue) return covered;

        // Cohorts only join parts of one frame, so the first member's frame stands for all. If
        // that id is not found, the frame is null and only parts with a null FrameId are compared.
        string? cohortFrame = cohort.Count > 0 ? bp.ByInstanceId(cohort[0])?.FrameId : null;
        foreach (GridPart other in bp.Parts)
        {
            if (cohortSet.Contains(other.InstanceId)) continue;
            if (other.FrameId != cohortFrame) continue;
            PartDef? d = PartCatalog.Resolve(other);
            if (d == null) continue;
            (double ox1, double oy1, double ox2, double oy2) = CellSpan(other, d);
            // A 0.0001-cell tolerance applies only when a precise (fractional) rectangle is
            // involved; integer spans compare exactly. For example, a cohort spanning x 2..5
            // covers a precise part at 1.99995..5.
            double fuzz = other.Precise || precise ? 0.0001 : 0.0;
            // Coverage needs full containment on both axes; a part that merely overlaps the bounds
            // is not covered.
            bool insideX = ox1 >= minCX - fuzz && ox2 <= maxCX + fuzz;
            bool insideY = oy1 >= minCY - fuzz && oy2 <= maxCY + fuzz;
            if (insideX && insideY) covered.Add(other.InstanceId);
        }
        return covered;
    }

    // Axis-aligned cell span. Precise parts read their placement rectangle in cells; coarse parts read
    // their rotated integer footprint from the grid origin.
    private static (double minX, double minY, double maxX, double maxY) CellSpan(GridPart p, PartDef def)
    {
        if (p.Precise)
        {
            (double x, double y, double w, double h) = PartPlacement.RectCells(def, p);
            return (x, y, x + w, y + h);
        }
        (long fw, long fh) = PartOrientation.CellSize(p, def);
        // A coarse span starts at the grid cell and extends by the rotated footprint. For example,
        // GridX 3 with width 2 gives 3..5.
        return ((double)p.GridX, (double)p.GridY, p.GridX + fw, p.GridY + fh);
    }

    private static bool ConnectedEdgeAdjacent(GridPart a, GridPart b)
    {
        PartDef? da = PartCatalog.Resolve(a);
        PartDef? db = PartCatalog.Resolve(b);
        // A part that does not resolve is never adjacent to anything.
        if (da == null || db == null) return false;
        return PartPlacement.ConnectedEdgeAdjacent(da, a, db, b);
    }

    // ------------------------------------------------------------------
    // Final-layer analysis
    // ------------------------------------------------------------------

    /// <summary>Live part set at the final layer: every part not dropped by any stage of the plan.</summary>
    private static HashSet<string> ComputeFinalLiveSet(
        GridBlueprint blueprint,
        IReadOnlyList<StagePlan.Stage> stagePlan)
    {
        HashSet<string> live = new();
        foreach (GridPart p in blueprint.Parts) live.Add(p.InstanceId);
        foreach (StagePlan.Stage stage in stagePlan)
        {
            // Drops from every plan stage, the final one included, are removed from the live set.
            foreach (string dropped in stage.DroppedPartIds) live.Remove(dropped);
        }
        return live;
    }
}
