/*
 * Works out which problems the current rocket draft has, and sets the launch button and the issues
 * dialog from them. ComputeIssues checks the blueprint in a fixed order and adds Issue entries
 * that are errors, warnings or launch blockers. A draft built in the world takes its own short
 * path. SetLaunchReady takes a readiness flag from its caller and sets the button's state and
 * tooltip, which a pending refit or the tutorial can override. The list is rebuilt from scratch on
 * every call. The automation helpers check, rebind or remove the attached flight program.
 */
namespace GarleZa.UI;

using Godot;
using GarleZa.Core.Career;
using GarleZa.Core.Rocket;
using GarleZa.Core.Rocket.Blueprint;
using GarleZa.Core.Rocket.Parts;
using GarleZa.Core.Scripting;
using GarleZa.Core.Sim;
using GarleZa.Engine.Audio;
using GarleZa.Net;
using GarleZa.Persistence;
using System;
using GarleZa;
using System.Collections.Generic;
using System.Linq;

internal sealed partial class BuilderController
{
    private void SetLaunchReady(bool ready)
    {
        // In the embedded case, ready alone decides the button: the refit and tutorial gates below
        // never apply. The return stops the later branches from overwriting this tooltip.
        if (Embedded is not null)
        {
            _launchButton.Disabled = !ready;
            _launchButton.TooltipText = ready
                ? (ExternalWorldView
                    ? Loc.T("Confirm this draft and build it using carried parts and ores")
                    : Loc.T("Position this draft in the world. Nothing is built until you confirm."))
                : Loc.T("Change the draft before positioning it");
            return;
        }
        // A pending refit of a recovered craft enables the button even when ready is false, so the
        // player can always reach the refit review.
        if (BuilderHandoff.PendingRecoveredCraftId is not null)
        {
            _launchButton.Disabled = false;
            _launchButton.TooltipText = Loc.T("Review and apply refit");
            return;
        }
        // The tutorial gate overrides ready. The tooltip checks the tutorial first so that the
        // reason shown matches the reason the button is disabled.
        _launchButton.Disabled = !ready || BuilderTutorialBlocksLaunch;
        _launchButton.TooltipText = BuilderTutorialBlocksLaunch
            ? Loc.T("Complete the Mission Control builder tutorial to launch")
            : ready ? Loc.T("Launch") : Loc.T("Fix issues to launch");
    }

    /// <summary>
    /// Issues appear in the order these checks run. Two cases return early: an embedded draft,
    /// which only gets the embedded checks, and an empty blueprint. Only issues with BlocksLaunch
    /// set are launch blockers. IsError alone only marks severity.
    /// </summary>
    private List<Issue> ComputeIssues()
    {
        List<Issue> issues = new();
        if (Embedded is not null)
        {
            // The embedded path validates a baked copy of the draft without the reference image. A
            // draft problem becomes the only issue, and the underground check is skipped.
            string? embeddedProblem = EmbeddedDraftProblem(BakedBlueprint(includeReferenceImage: false));
            if (embeddedProblem is not null)
            {
                AddEmbeddedProblemIssues(issues, embeddedProblem);
                return issues;
            }
            // Parts left inside solid ground could never be recovered, so
            // warn up front.
            var underground = EmbeddedFarEdits();
            // The null check comes first because EmbeddedFarEdits can return nothing at all, as
            // opposed to an empty result.
            if (underground != null && underground.Any)
                AddEmbeddedProblemIssues(
                    issues,
                    EvaBuildRefusals.Text(EvaBuildRefusal.InTheGround));
            return issues;
        }
        // With no parts, every later check would report on nothing, so this single blocking error
        // is the whole list.
        if (_blueprint.Parts.Count == 0)
        {
            issues.Add(new Issue { Text = Loc.T("no parts"), IsError = true, BlocksLaunch = true });
            return issues;
        }
        var colonyIssue = ColonyIssue();
        if (colonyIssue is not null) issues.Add(colonyIssue!.Value);

        // The stored damage report is used only if it was computed for this exact blueprint
        // instance. Once _blueprint has been replaced, a stale report is dropped without any
        // comparison of contents.
        if (_launchDamage is not null && ReferenceEquals(_launchDamageBlueprint, _blueprint))
            issues.Add(new Issue { Text = _launchDamage.IssueText, IsError = false, PartIds = _launchDamageIds });

        // One pass collects craft-wide flags that later checks reuse. Parts whose definition does
        // not resolve are skipped and set no flag.
        bool hasCommand = false, hasEngine = false, needsPropellant = false,
             hasElectricEngine = false, hasTank = false, hasBattery = false;
        foreach (var gp in _blueprint.Parts)
        {
            PartDef? def = PartCatalog.Resolve(gp);
            if (def is null) continue;
            hasCommand |= def.Command is not null;
            hasTank |= def.Tank is not null;
            // With no battery, the lifted comparison against null is false, so hasBattery stays
            // unchanged.
            hasBattery |= def.Battery?.CapacityKwh > 0;
            // Launch-escape motors do not count as propulsion, and they do not make the craft need
            // propellant or a battery.
            if (def.Engine is not null && def.LaunchEscape is null)
            {
                hasEngine = true;
                needsPropellant |= def.BurnsPropellant;
                hasElectricEngine |= def.IsElectricEngine;
            }
            // An RCS-only craft still maneuvers.
            hasEngine |= def.Rcs?.Nozzles?.Count > 0;
        }
        // Only the first matching command message is added. A missing pod is an error, but it does
        // not block launch.
        if (!hasCommand) issues.Add(new Issue { Text = Loc.T("no command pod"), IsError = true });
        else if (CrewSeats.LaunchesAwaitingCrew(_blueprint))
            issues.Add(new Issue
            {
                Text = Loc.T("the seat launches empty, an astronaut must board before it can drive"),
                IsError = false,
                PartIds = PartIdsWhere(def => def.Command is not null),
            });
        else if (CommandSwitch.LaunchesDark(_blueprint))
            issues.Add(new Issue
            {
                Text = Loc.T("every probe core starts off, tap one in flight to switch it on"),
                IsError = false,
                PartIds = PartIdsWhere(CommandSwitch.IsSwitchable),
            });

        // In story mode or under research rules, locked parts and spares
        // block launch.
        if (_storyMode || _progression.Program?.Rules.Research == true)
        {
            // The names set removes duplicates for the message, while the id list keeps every
            // instance for highlighting. For example, two copies of one locked tank give one name
            // and two ids.
            var lockedNames = new HashSet<string>();
            var lockedInstanceIds = new List<string>();
            // A cargo bay stays sealed until Cargo Run is accepted
            // (CareerCargoBayAccess) on the same gated path as a locked part.
            var cargoInstanceIds = new List<string>();
            foreach (var gp in _blueprint.Parts)
            {
                var def = PartCatalog.Resolve(gp);
                if (def is not null && IsPlacedPartLocked(gp, def))
                {
                    lockedNames.Add(def.Name);
                    lockedInstanceIds.Add(gp.InstanceId);
                }
                // This check is separate from the lock check, so one cargo-bay fairing can appear
                // in both issues.
                if (gp.FairingIsCargoBay && !CareerCargoBayAccess.CanConfigure(_progressionState))
                    cargoInstanceIds.Add(gp.InstanceId);
            }
            if (lockedNames.Count > 0)
                issues.Add(new Issue
                {
                    Text = Loc.F("locked parts: {0} (not yet unlocked)",
                        string.Join(", ", lockedNames)),
                    IsError = true, BlocksLaunch = true,
                    PartIds = lockedInstanceIds,
                });
            if (cargoInstanceIds.Count > 0)
                issues.Add(new Issue
                {
                    Text = Loc.T("cargo bays are locked: accept or complete Cargo Run"),
                    IsError = true, BlocksLaunch = true,
                    PartIds = cargoInstanceIds,
                });
            // Packed spares go through the same lock rule as placed parts, but the highlight
            // points at the part holding each spare.
            var lockedSpareNames = new HashSet<string>();
            var lockedSpareHolders = new List<string>();
            foreach (var spare in _blueprint.Spares)
            {
                var part = PackedSpares.PartOf(spare);
                var def = PartCatalog.Resolve(part);
                if (def is null || !IsPlacedPartLocked(part, def)) continue;
                lockedSpareNames.Add(def.Name);
                lockedSpareHolders.Add(spare.HolderPartId);
            }
            if (lockedSpareNames.Count > 0)
                issues.Add(new Issue
                {
                    Text = Loc.F("locked spares: {0} (not yet unlocked)",
                        string.Join(", ", lockedSpareNames)),
                    IsError = true, BlocksLaunch = true,
                    PartIds = lockedSpareHolders,
                });
        }
        // The shortage is summed per holder: what was requested minus what that holder's store
        // accepts.
        if (_blueprint.Spares.Count > 0)
        {
            var shortages = 0;
            var shortHolderIds = new List<string>();
            foreach (var spare in _blueprint.Spares)
            {
                // shortHolderIds also serves as the visited list. Each holder is processed once,
                // even when several spare entries share it.
                if (shortHolderIds.Contains(spare.HolderPartId)) continue;
                shortHolderIds.Add(spare.HolderPartId);
                // If no placed part matches the holder id, the cabin store is used instead.
                var holder = FindByInstanceId(spare.HolderPartId);
                var store = holder is not null
                    ? SuitInventory.StoreOf(holder)
                    : SuitInventory.CabinStore;
                PackedSpares.StoreFor(_blueprint.Spares, spare.HolderPartId,
                    store, out var spares);
                // Every entry for this holder counts. For example, entries of 3 and 2 request 5;
                // if the store takes 4, this adds 1 to shortages.
                var requested = 0;
                foreach (var packed in _blueprint.Spares)
                    if (packed.HolderPartId == spare.HolderPartId) requested += packed.Count;
                shortages += requested - spares;
            }
            // The choice between "its" and "their" depends on how many holders were visited. Loc.P
            // picks singular or plural from the shortage count.
            if (shortages > 0)
                issues.Add(new Issue
                {
                    Text = shortHolderIds.Count == 1
                        ? Loc.P(
                            shortages,
                            "{0} spare part will not fit in its storage and stay behind",
                            "{0} spare parts will not fit in its storage and stay behind")
                        : Loc.P(
                            shortages,
                            "{0} spare part will not fit in their storage and stay behind",
                            "{0} spare parts will not fit in their storage and stay behind"),
                    IsError = false,
                    PartIds = shortHolderIds,
                });
        }
        // The no-engine warning is skipped for an all-crew craft, for any aero or sail part, and
        // for two or more 16 m wing sections.
        if (!hasEngine)
        {
            // The early return above means the part list is not empty here, so All cannot be true
            // just because the list is empty.
            bool allCrew = _blueprint.Parts.All(p => CrewSpecies.IsSpecies(p.CatalogId));
            bool anyWing = _blueprint.Parts.Any(p =>
                PartCatalog.Resolve(p) is { } d
                && (d.Category == PartCategory.Aero || d.Sail is not null));
            if (!allCrew && !anyWing && _blueprint.Parts.Count(p => p.CatalogId == ChuteCatalog.WingSection16m) < 2)
                issues.Add(new Issue { Text = Loc.T("no engine, can't maneuver"), IsError = false });
        }
        if (needsPropellant && !hasTank)
            issues.Add(new Issue
            {
                Text = Loc.T("engine but no fuel tank"),
                IsError = false,
                PartIds = PartIdsWhere(def => def.Engine is not null
                                            && def.LaunchEscape is null
                                            && def.BurnsPropellant),
            });

        // A custom fuel that no matching tank feeds just sits there, so tell
        // the player rather than leave it baffling.
        var unpipedNames = new SortedSet<string>();
        // The second engine pass includes launch-escape motors, unlike the first pass, because it
        // matches on any Engine block.
        var unpipedIds = new List<string>();
        var airFailNames = new SortedSet<string>();
        var airFailIds = new List<string>();
        // A solid motor with no grain assigned burns nothing.
        var noGrainNames = new SortedSet<string>();
        var noGrainIds = new List<string>();
        // Fuel networks are resolved once for the whole blueprint.
        var networks = FuelNetworkResolver.Of(_blueprint);
        foreach (var gp in _blueprint.Parts)
        {
            var def = PartCatalog.Resolve(gp);
            if (def?.Engine is not { } engine) continue;
            if (engine.AirFailure != EngineAirFailure.None)
            {
                airFailNames.Add(def.Name);
                airFailIds.Add(gp.InstanceId);
            }
            // The no-grain check applies only to engines without a custom fuel.
            if (engine.CustomFuel is null && SolidGrain.HasNoGrain(_blueprint, gp.InstanceId))
            {
                noGrainNames.Add(def.Name);
                noGrainIds.Add(gp.InstanceId);
            }
            if (engine.CustomFuel is null) continue;
            // A custom-fuel engine is only checked if it burns or makes propellant. It passes when
            // its network can hold fuel mass greater than zero.
            if (!def.BurnsPropellant && !def.MakesPropellant) continue;
            var network = FuelNetworkResolver.ForPart(networks, gp.InstanceId);
            if (network is not null && network.MaxFuelMass > 0.0) continue;
            // The entry shows the fuel in parentheses after the name. The SortedSet sorts entries
            // and drops duplicates, so two identical engines give one entry.
            unpipedNames.Add(def.Name + " (" + engine.CustomFuel + ")");
            unpipedIds.Add(gp.InstanceId);
        }
        if (unpipedNames.Count > 0)
            issues.Add(new Issue
            {
                Text = Loc.F(
                    "no matching fuel touches: {0}. Custom fuels only flow between parts of the same fuel",
                    string.Join(", ", unpipedNames)),
                IsError = false,
                PartIds = unpipedIds,
            });
        // The grain warning needs hasTank from the first pass, because its advice refers to tanks
        // that are already on the craft.
        if (noGrainNames.Count > 0 && hasTank)
            issues.Add(new Issue
            {
                Text = Loc.F(
                    noGrainNames.Count == 1
                        ? "{0} has no solid grain and won't fire: set the tanks above to Solid grain"
                        : "{0} have no solid grain and won't fire: set the tanks above to Solid grain",
                    string.Join(", ", noGrainNames)),
                IsError = false,
                PartIds = noGrainIds,
            });

        if (airFailNames.Count > 0)
            issues.Add(new Issue
            {
                Text = Loc.F(
                    airFailNames.Count == 1
                        ? "{0} explodes if fired in air: only light it in space"
                        : "{0} explode if fired in air: only light them in space",
                    string.Join(", ", airFailNames)),
                IsError = false,
                PartIds = airFailIds,
            });

        // This needs a command part and no battery. The runtime info then decides whether any
        // command part on this craft really needs power.
        if (hasCommand && !hasBattery && VesselBlueprintRuntimeInfo.Of(_blueprint).CommandNeedsBattery)
            issues.Add(new Issue
            {
                Text = Loc.T("probe needs a battery, the craft is dark without one"),
                IsError = false,
                PartIds = PartIdsWhere(def => def.Command is { RequiresBattery: true }),
            });
        // The dish checks run only when the network is on. A missing dish is reported in
        // preference to a stowed one.
        if (hasCommand && CommNetworkOn)
        {
            if (CommNetwork.LaunchesWithoutDish(_blueprint))
                issues.Add(new Issue
                {
                    Text = Loc.T("no dish, only a program can fly this probe on the communication network: add a part with a dish"),
                    IsError = false,
                    PartIds = PartIdsWhere(def => def.Command is { RequiresCrew: false }),
                });
            else if (CommNetwork.LaunchesWithDishStowed(_blueprint))
                issues.Add(new Issue
                {
                    Text = Loc.T("the dish starts stowed, deploy it before relying on the communication network"),
                    IsError = false,
                    PartIds = PartIdsWhere(def => CommNetwork.IsDish(def) && def.Deploy is { HasMotion: true }),
                });
        }
        // hasElectricEngine came from non-escape engines only, and the highlighted parts use that
        // same filter plus a positive draw.
        if (hasElectricEngine && !hasBattery)
            issues.Add(new Issue
            {
                Text = Loc.T("electric engine but no battery, won't fire"),
                IsError = false, PartIds = PartIdsWhere(def =>
                    def.Engine is not null && def.LaunchEscape is null
                    && def.ElectricDrawKw > 0),
            });
        if (RcsPropellant.ThrustersCanNeverFire(_blueprint))
            issues.Add(new Issue
            {
                Text = Loc.T("Some RCS thrusters need a filled tank of matching propellant with RCS drain enabled."),
                IsError = false,
                PartIds = PartIdsWhere(def => def.Rcs is not null && !CrewSpecies.IsSpecies(def.Id)),
            });
        if (RcsResources.MissingBatteryAtLaunch(_blueprint))
            issues.Add(new Issue
            {
                Text = Loc.T("Electric RCS needs a connected battery to fire."),
                IsError = false,
                PartIds = PartIdsWhere(def => def.Rcs is { ElectricDrawKw: > 0 }),
            });

        var chuteWarning = BuilderRecoveryRules.MissingParachuteWarning(_blueprint);
        if (chuteWarning is not null) issues.Add(new Issue
        {
            Text = chuteWarning,
            IsError = false,
            PartIds = PartIdsWhere(BuilderRecoveryRules.IsCrewCapsule),
        });

        var suitsBeside = BuilderSuitRules.SuitsBesideCraft(_blueprint);
        if (suitsBeside.Count > 0)
            issues.Add(new Issue
            {
                Text = BuilderSuitRules.Text(suitsBeside.Count), IsError = false,
                PartIds = suitsBeside,
            });

        // Overlapping parts are an error unless clipping is enabled, and they
        // block launch in story mode. With clipping on, only what the overlap
        // breaks is reported.
        var overlappingIds = GridBlueprintOverlaps.Resolve(_blueprint);
        // Overlaps give an error only when clipping is off, and they block launch only in story
        // mode. The else branch runs both when clipping is on and when nothing overlaps.
        if (overlappingIds.Count > 0 && !ClippingEnabled)
            issues.Add(new Issue
            {
                Text = Loc.P(overlappingIds.Count, "{0} overlapping part", "{0} overlapping parts"), IsError = true,
                BlocksLaunch = _storyMode, PartIds = overlappingIds,
            });
        else
        {
            var clipping = ClippingEffects.Resolve(_blueprint);
            AddClippingIssue(issues, clipping.StuckSeparators,
                one => Loc.F("{0} won't separate: an overlapping part joins both sides", one),
                many => Loc.F("{0} separators won't separate: overlapping parts join both sides", many));
            AddClippingIssue(issues, clipping.LockedJoints,
                one => Loc.F("{0} won't move: an overlapping part joins both sides", one),
                many => Loc.F("{0} hinges won't move: overlapping parts join both sides", many));
        }

        AddPistonIssues(issues);
        AddHingeIssues(issues);

        // The partition uses mechanical pairs. The unjoined groups are the subset that touch other
        // parts without sharing a collision group.
        var joinedGroups = VesselPartitioner.Partition(_blueprint, VesselPartitioner.MechanicalPair);
        var unjoined = OverlapWeld.UnjoinedGroups(_blueprint, joinedGroups);
        var warnedPartIds = new HashSet<string>();
        // The unjoined parts are collected first so the disconnected-groups highlight below does
        // not repeat them.
        foreach (var group in unjoined) warnedPartIds.UnionWith(group.PartIds);
        if (unjoined.Count > 0)
        {
            // With one unjoined group, the message names the part it touches. If that part or its
            // definition cannot be found, a generic wording is used.
            string groupText = unjoined.Count == 1
                ? Loc.F("{0} isn't attached: it shares no collision group with the parts it touches",
                    _blueprint.ByInstanceId(unjoined[0].TouchingPartId) is { } touching
                    && PartCatalog.Resolve(touching) is { } touchingDef
                        ? Loc.T(touchingDef.Name) : Loc.T("A part"))
                : Loc.F("{0} groups aren't attached: they share no collision group with the parts they touch",
                    unjoined.Count);
            issues.Add(new Issue
            {
                Text = groupText,
                IsError = false,
                PartIds = new List<string>(warnedPartIds),
            });
        }
        // Unjoined groups are not counted as vessels. For example, 4 groups with 1 unjoined gives
        // "3 disconnected groups", and the warning appears only when more than one remains.
        if (joinedGroups.Count - unjoined.Count > 1)
        {
            var extras = PartsOutsideLargestGroup(joinedGroups);
            extras.RemoveAll(warnedPartIds.Contains);
            issues.Add(new Issue
            {
                Text = Loc.F("{0} disconnected groups; each launches as its own vessel", joinedGroups.Count - unjoined.Count),
                IsError = false,
                PartIds = extras,
            });
        }

        // Only the first cohort that cannot open is reported. The message checks, in order, for a
        // reshaped piece, then a one-side door, then the general stacking rule.
        foreach (var cohort in CargoBays.Resolve(_blueprint))
        {
            if (cohort.CanOpen) continue;
            issues.Add(new Issue
            {
                Text = CargoCohortHasReshapedPiece(cohort)
                    ? Loc.T("cargo bay won't open: a flagged piece has a free angle or corners moved other than straight inward (RESET TRANSFORM makes it square again)")
                    : CargoCohortHasOneSideDoor(cohort)
                        ? Loc.T("cargo bay won't open: a one-side bay needs every piece set to the same side and centered on one line, stacked one per row with no gaps")
                        : Loc.T("cargo bay won't open: flagged pieces must stack one per row (or one matched pair of halves) with no gaps, all turned the same way"),
                IsError = false, PartIds = cohort.MemberIds,
            });
            break;
        }

        // A broken role binding is an error only while the program is armed. For a paused program
        // it is a warning.
        if (BuilderAutomationAllowed)
        {
            var programProblem = ProgramRoleProblem();
            if (programProblem is not null)
                issues.Add(new Issue
                {
                    Text = _flightProgramArmed
                        ? Loc.F("automation role needs rebinding: {0}", programProblem)
                        : Loc.F("paused automation role needs rebinding: {0}", programProblem),
                    IsError = _flightProgramArmed,
                });
        }
        if (BuilderAutomationAllowed && _flightProgram is not null)
        {
            var unsupportedCommand = FlightProgramCraftValidator.UnsupportedPartCommand(
                _blueprint, _flightProgram);
            if (unsupportedCommand is not null)
                issues.Add(new Issue
                {
                    Text = unsupportedCommand,
                    IsError = false,
                });
        }
        // An unreadable program is mentioned only when no readable program is loaded.
        if (BuilderAutomationAllowed
            && _flightProgram is null
            && _unreadableProgram is not null)
            issues.Add(new Issue
            {
                Text = Loc.T("this rocket has a flight program this version can't read. It stays saved with the rocket but won't run"),
                IsError = false,
            });
        return issues;
    }

    /// <summary>
    /// Adds nothing for an empty list. One id names its part and more than one uses the count, so
    /// callers supply both wordings.
    /// </summary>
    private void AddClippingIssue(
        List<Issue> issues,
        IReadOnlyList<string> partIds,
        Func<string, string> single,
        Func<int, string> several)
    {
        if (partIds.Count == 0) return;
        string text;
        if (partIds.Count == 1)
        {
            // If the id or its definition cannot be resolved, the text falls back to "a part".
            var part = _blueprint.ByInstanceId(partIds[0]);
            var def = part is null ? null : PartCatalog.Resolve(part);
            text = single(def is not null && part is not null
                ? def.Name : Loc.T("a part"));
        }
        else text = several(partIds.Count);
        issues.Add(new Issue
        {
            Text = text,
            IsError = false,
            PartIds = partIds,
        });
    }

    /// <summary>
    /// The network is always off in story mode or during training. A networked session, or one
    /// bound to this save, decides from its world. Otherwise the program rules decide, and a
    /// missing program counts as off.
    /// </summary>
    private bool CommNetworkOn
    {
        get
        {
            if (_storyMode || _trainingRequest is not null) return false;
            var session = FrontendHost.Session;
            bool authoritative = session is not null
                && (session.IsNetworked || session.IsBoundTo(_progression.BoundSaveName));
            return authoritative
                ? CommNetwork.Enabled(session!.World)
                : _progression.Program?.Rules.CommNetwork == true;
        }
    }

    /// <summary>
    /// Parts whose definition does not resolve never match. Ids come back in blueprint order.
    /// </summary>
    private List<string> PartIdsWhere(Func<PartDef, bool> match)
    {
        var ids = new List<string>();
        foreach (var part in _blueprint.Parts)
        {
            var def = PartCatalog.Resolve(part);
            if (def is not null && match(def)) ids.Add(part.InstanceId);
        }
        return ids;
    }

    /// <summary>Every part outside the largest bonded group (an unjoined fragment included), the
    /// parts the "disconnected groups" issue points at.</summary>
    private static List<string> PartsOutsideLargestGroup(List<HashSet<string>> groups)
    {
        // On a tie the first group stays the largest. For example, sizes 3, 5, 5 choose index 1
        // and return 8 ids. An empty list returns an empty list.
        int largest = 0;
        for (int i = 1; i < groups.Count; i++)
            if (groups[i].Count > groups[largest].Count) largest = i;
        var extras = new List<string>();
        for (int i = 0; i < groups.Count; i++)
            if (i != largest) extras.AddRange(groups[i]);
        return extras;
    }

    // Checks the attached program's role bindings against the craft.
    // Null when the program is coherent (or absent, which is ordinary
    // manual flying).
    private string? ProgramRoleProblem()
    {
        if (_flightProgram is null) return null;
        try
        {
            // Validate reports problems by throwing ArgumentException, and its message becomes the
            // text of the issue. Any other exception type propagates to the caller.
            FlightProgramCraftValidator.Validate(_blueprint, _flightProgram);
            return null;
        }
        catch (ArgumentException error)
        {
            return error.Message;
        }
    }

    // Tries to move broken role bindings onto matching parts of the craft.
    // Returns a notice for the status line, null when nothing changed.
    private string? AutoRebindProgramRoles()
    {
        if (!BuilderAutomationAllowed || _flightProgram is null) return null;
        // Rebinding is attempted only when validation currently fails, so a program that is
        // already coherent is left alone.
        if (ProgramRoleProblem() is null) return null;
        FlightProgramRoleRebindResult rebind;
        // If the rebinder throws an ArgumentException, the program is left unchanged and no notice
        // is returned.
        try { rebind = FlightProgramRoleRebinder.RebindToCraft(_blueprint, _flightProgram); }
        catch (ArgumentException) { return null; }
        if (rebind.ReboundRoles == 0) return null;
        // The program is replaced only after at least one role actually moved.
        _flightProgram = rebind.Program;
        return rebind.ReboundRoles == 1
            ? Loc.T("automation role moved to the matching part")
            : Loc.F("{0} automation roles moved to the matching parts", rebind.ReboundRoles);
    }

    /// <summary>
    /// The confirmation is shown for an unreadable program as well, because removing also clears
    /// that.
    /// </summary>
    private void ConfirmRemoveAutomation()
    {
        // Nothing to remove: say so instead of asking.
        if (_flightProgram is null && _unreadableProgram is null)
        {
            FlashIssues(Loc.T("this rocket has no automation"));
            return;
        }
        UiModal.Confirm(
            _host,
            Loc.T("REMOVE AUTOMATION"),
            Loc.T("Remove the flight program from this rocket? The rocket itself is unchanged. Saving afterwards removes the program from the saved rocket too; Undo brings it back until then."),
            Loc.T("REMOVE"),
            () => { UiAudio.Instance?.PlayClick(); RemoveAutomation(); },
            destructive: true);
    }

    private void RemoveAutomation()
    {
        // The undo snapshot is taken before clearing, so Undo can bring the program back until the
        // rocket is saved.
        PushUndo();
        _flightProgram = null;
        // Reset to armed so a later attach starts from the default.
        _flightProgramArmed = true;
        _unreadableProgram = null;
        // RefreshAll runs after the fields are cleared, so the issues and UI reflect the removal.
        RefreshAll();
        FlashIssues(Loc.T("automation removed"));
    }

    public void ShowIssuesPopup(Vector2 globalPos)
    {
        // The panel always opens as the Issues kind.
        OpenStyledInfoPanel(StyledInfoPanelKind.Issues);
    }

    private string IssuesDialogTitle()
    {
        // This recomputes the whole issue list, which is only needed for the title.
        return IssuesDialogTitle(ComputeIssues());
    }

    private static string IssuesDialogTitle(List<Issue> issues)
    {
        // An empty list gets READY instead of a zero count.
        string title = Loc.P(issues.Count, "{0} ISSUE", "{0} ISSUES");
        if (issues.Count == 0) title = Loc.T("READY");
        return title;
    }

    private void BuildIssuesRows(UiModal modal)
    {
        // The list is computed once here, so the title and the rows always agree.
        var issues = ComputeIssues();
        modal.SetTitle(IssuesDialogTitle(issues));
        if (issues.Count == 0)
        {
            AddInfoTextLine(
                modal.Content,
                Loc.T("Ready to launch."),
                AppTheme.Green);
            return;
        }
        foreach (var issue in issues)
        {
            modal.Content.AddChild(IssueListRow(issue));
        }
    }
}
