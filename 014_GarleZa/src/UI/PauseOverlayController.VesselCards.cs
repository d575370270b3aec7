/*
 * Builds the cards on the pause overlay's Vessels page: craft loaded around the current star,
 * archived craft in other systems, craft waiting in dormant interstellar formations, a networked
 * client's waiting journey, and a list of recent incidents. Each card comes from VesselCardShell,
 * gets status badges on its header and RowAction buttons on its action row, and EqualizeActions
 * runs once all buttons are added. Button callbacks pass work to the flight scene controller or
 * the session, then either unpause or call RebuildLater so the page redraws. In a networked
 * session, pilots, owners, craft locks and comm-link closure decide which badges and actions
 * appear. VesselsPageKey folds the page's session state into one string, and
 * TickWaitingJourneyRoster asks for a rebuild when the waiting journey changes.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Godot;
using GarleZa.Core.Galaxy;
using GarleZa.Core.Maths;
using GarleZa.Core.Sim;
using GarleZa.Engine;
using GarleZa.Net;

namespace GarleZa.UI;

internal sealed partial class PauseOverlayController
{
    /// <summary>The detail line for one craft kept loaded around the current system.</summary>
    private string LoadedVesselDetail(
        WorldState world, VesselWarpReport report, GameSession? session)
    {
        // Pilot, holder and lock lookups happen only when networked; offline they stay null, so
        // the line is just kind, place and speed.
        Vessel vessel = report.Vessel;
        bool networked = session?.IsNetworked == true;
        string? heldBy = networked ? session!.PlayerNameOf(vessel) : null;
        string? flownBy = networked ? session!.PilotOf(vessel) : null;
        // An interstellar craft is described as between stars instead of being classified against
        // its primary body.
        bool interstellar = world.Galaxy.IsInterstellar(vessel.Id);
        string where = interstellar
            ? Loc.T("Between stars")
            : LocationText(vessel, world.EffectiveMu(vessel.PrimaryBody));

        string speed;
        // The interstellar readout is used only when TryFor succeeds; otherwise even an
        // interstellar craft falls back to its plain velocity magnitude.
        if (interstellar
            && InterstellarReadout.TryFor(world, vessel, out InterstellarReadout readout))
        {
            speed = readout.FormatSpeedShort();
        }
        else
        {
            speed = FormatVesselSpeed(vessel.State.Velocity.Length);
        }

        string detail = $"{KindText(vessel)} · {where} · {speed}";
        bool othersCraft = networked && IsOthersCraft(session!, vessel);
        // A takeover refusal is asked for only for another player's craft that nobody is flying,
        // evaluated for the admin view.
        string? locked = othersCraft && flownBy == null
            ? session!.TakeoverRefusal(vessel, SessionView.Admin)
            : null;
        // Only the first matching suffix is added: a pilot wins over a refusal, which wins over
        // the holder's name, which wins over the owner lookup. So a craft with both a pilot and a
        // holder shows only "· {pilot} is flying it".
        if (flownBy is not null)
        {
            detail += Loc.F(" · {0} is flying it", flownBy);
        }
        else if (locked is not null)
        {
            // The refusal reason is localised and its trailing full stop trimmed so it sits inside
            // the dot-separated line.
            detail += Loc.T(" · Unattended · ") + Loc.T(locked).TrimEnd('.');
        }
        else if (heldBy is not null)
        {
            detail += Loc.F(" · {0}'s, unattended", heldBy);
        }
        else if (othersCraft)
        {
            string? owner = session!.OwnerNameOf(vessel);
            // With no known owner the suffix is just "Unattended".
            detail += owner is null ? Loc.T(" · Unattended") : Loc.F(" · {0}'s, unattended", owner);
        }

        return detail;
    }

    /// <summary>
    /// A craft counts as someone else's when it is remotely controlled or when the session reports
    /// it as another's craft that nobody holds.
    /// </summary>
    private static bool IsOthersCraft(GameSession session, Vessel vessel)
    {
        return session.IsRemotelyControlled(vessel) || session.OthersCraftHeldByNobody(vessel);
    }

    /// <summary>
    /// Returns the card together with the text the vessel search matches against. The active craft
    /// gets watch, lock, comm and delete actions and returns early; any other craft gets a watch,
    /// switch or take row, then lock, comm, mute and delete.
    /// </summary>
    private (Control Card, string SearchText) LoadedVesselCard(
        WorldState world, VesselWarpReport report, GameSession? session)
    {
        Vessel vessel = report.Vessel;
        bool networked = session?.IsNetworked == true;
        string? flownBy = networked ? session!.PilotOf(vessel) : null;
        bool busy = flownBy is not null;
        bool othersCraft = networked && IsOthersCraft(session!, vessel);
        // TAKE is offered only for another player's craft with no pilot, and only when the session
        // says the admin view could take it over.
        bool claimCraft = othersCraft && !busy && session!.CouldTakeOver(vessel, SessionView.Admin);
        // Offline no lock is queried, and the default CraftLockView is used in its place.
        CraftLockView access = networked ? session!.CraftLockOf(vessel) : default;
        string detail = LoadedVesselDetail(world, report, session);
        var (card, header, actions) = VesselCardShell(vessel.Name, detail, report.IsActive);

        if (report.IsActive)
        {
            // The active craft shows WATCHING instead of ACTIVE while the networked session is
            // spectating it.
            header.AddChild(IsWatchedCraft(session, vessel)
                ? UiKit.StatusBadge(Loc.T("WATCHING"), AppTheme.AccentBright)
                : UiKit.StatusBadge(Loc.T("ACTIVE"), AppTheme.Success));
        }

        if (report.HoldsWarpCap)
        {
            header.AddChild(UiKit.StatusBadge(Loc.T("LIMITS WARP"), AppTheme.Warning));
        }

        if (busy)
        {
            header.AddChild(UiKit.StatusBadge(flownBy!.ToUpperInvariant(), AppTheme.AccentBright));
        }

        if (vessel.HazardAlertsMuted)
        {
            header.AddChild(UiKit.StatusBadge(Loc.T("MUTED"), AppTheme.TextSecondary));
        }

        // CommLinkText.Shows decides from the comm network query whether this craft's link state
        // deserves a warning badge.
        if (CommLinkText.Shows(CommNetwork.Query(world, vessel)))
        {
            header.AddChild(UiKit.StatusBadge(CommLinkText.Title, AppTheme.Danger));
        }

        if (access.Applies)
        {
            header.AddChild(UiKit.StatusBadge(
                access.ShownUnlocked ? Loc.T("UNLOCKED") : Loc.T("LOCKED"),
                access.ShownUnlocked ? AppTheme.Warning : AppTheme.TextSecondary));
        }

        // LINK CLOSED needs three things: a lock view that applies, at least one CommClosedBy
        // entry, and the comm network enabled in this world.
        if (access.Applies
            && vessel.CommClosedBy.Length > 0
            && CommNetwork.Enabled(world))
        {
            header.AddChild(UiKit.StatusBadge(Loc.T("LINK CLOSED"), AppTheme.TextSecondary));
        }
        // The search word comes from access.Unlocked, while the badge above uses
        // access.ShownUnlocked.
        string lockWord = !access.Applies ? "" : access.Unlocked ? " unlocked" : " locked";
        // The current system's name is appended, so searching for a system name finds every craft
        // loaded there.
        string searchText = $"{vessel.Name} {detail}{lockWord} {SystemDisplayName(CurrentStar())}";

        if (report.IsActive)
        {
            if (IsWatchedCraft(session, vessel))
            {
                AddVesselWatchActions(actions, session!, vessel, claimCraft);
            }

            AddVesselLockAction(actions, session, vessel, access);
            AddVesselCommAction(actions, session, vessel, access);
            // Networked, only an admin may delete the active craft; offline, the world's deletion
            // policy decides.
            if (networked ? SessionView.IsAdmin(session!) : VesselDeletion.AllowsDeletingActiveCraft(world))
            {
                AddVesselDeleteAction(actions, world, session, vessel);
            }

            // Both return paths equalize the action row only after the last button is added.
            EqualizeActions(actions);
            return (card, searchText);
        }

        bool controllable = VesselKindPolicy.IsControllable(vessel);
        // A craft that cannot be watched gets no watch, switch or take button, but it still gets
        // lock, comm, mute and delete.
        if (VesselKindPolicy.CanWatch(vessel))
        {
            // One policy result gates every button in this branch, so watch, take and switch are
            // enabled or disabled together.
            ActiveVesselSelectionPolicyResult switchResult = ActiveVesselSelectionPolicy.Evaluate(world, vessel);
            Vessel target = vessel;
            // For another player's controllable craft the main button watches through
            // WatchVesselFromMenu instead of switching; the tooltip changes with whether someone
            // is flying it.
            if (othersCraft && controllable)
            {
                Button watch = RowAction(Loc.T("WATCH"), LucideIcons.Eye,
                    busy
                        ? Loc.T("Watch their craft. Yours stays where it is; stop any time from the chip on screen.")
                        : Loc.T("Watch it without taking it. Yours stays where it is; stop any time from the chip on screen."),
                    () =>
                    {
                        FindFlightScene()?.Controller.WatchVesselFromMenu(target);
                        SetPaused(false);
                    });
                watch.Disabled = !switchResult.Allowed;
                actions.AddChild(watch);

                if (claimCraft)
                {
                    Button claim = RowAction(Loc.T("TAKE"), LucideIcons.Rocket,
                        Loc.T("Nobody is flying this craft: take control of it."),
                        () =>
                        {
                            FindFlightScene()?.Controller.SwitchToVesselFromMenu(target);
                            SetPaused(false);
                        });
                    claim.Disabled = !switchResult.Allowed;
                    actions.AddChild(claim);
                }
            }
            else
            {
                // Own craft, or any craft that is not controllable, gets a single button: WATCH
                // when not controllable, SWITCH otherwise. Both labels call
                // SwitchToVesselFromMenu, and a refused switch shows the policy's message as the
                // tooltip.
                string verb = !controllable ? Loc.T("WATCH") : Loc.T("SWITCH");
                string tip = !controllable
                    ? Loc.T("Follow it. There is nothing left to control.")
                    : switchResult.Allowed ? Loc.T("Fly this craft.") : Loc.T(switchResult.Message);
                // The icon is picked by comparing the localised label with the localised WATCH.
                Button row = RowAction(verb, verb == Loc.T("WATCH") ? LucideIcons.Eye : LucideIcons.Rocket,
                    tip, () =>
                    {
                        FindFlightScene()?.Controller.SwitchToVesselFromMenu(target);
                        SetPaused(false);
                    });
                row.Disabled = !switchResult.Allowed;
                actions.AddChild(row);
            }
        }

        AddVesselLockAction(actions, session, vessel, access);
        AddVesselCommAction(actions, session, vessel, access);
        Button muteButton = RowAction(
            vessel.HazardAlertsMuted ? Loc.T("UNMUTE") : Loc.T("MUTE"),
            LucideIcons.TriangleAlert,
            vessel.HazardAlertsMuted ? Loc.T("Warn again when this craft is in danger.") : Loc.T("Stop hazard warnings for this craft."),
            () =>
            {
                // The mute flag is flipped directly on the vessel; the rebuild redraws both the
                // button label and the MUTED badge.
                vessel.HazardAlertsMuted = !vessel.HazardAlertsMuted;
                RebuildLater();
            });
        actions.AddChild(muteButton);
        // Everyone may delete their own; an admin may take any craft down.
        if (!othersCraft || SessionView.IsAdmin(session!))
        {
            // othersCraft can only be true when networked, so the session! dereference in the
            // condition is reached only when a session exists.
            AddVesselDeleteAction(actions, world, session, vessel);
        }

        EqualizeActions(actions);
        return (card, searchText);
    }

    /// <summary>
    /// True only in a networked session whose spectated vessel id matches this craft.
    /// </summary>
    private static bool IsWatchedCraft(GameSession? session, Vessel vessel)
    {
        return session != null && session.IsNetworked && session.SpectatingVesselId == vessel.Id;
    }

    /// <summary>
    /// STOP is always added; TAKE is added only when the caller found the craft takeable.
    /// </summary>
    private void AddVesselWatchActions(Container actions, GameSession session, Vessel vessel, bool takeable)
    {
        actions.AddChild(RowAction(Loc.T("STOP"), LucideIcons.EyeOff,
            Loc.T("Stop watching and go back to your craft."),
            () =>
            {
                FindFlightScene()?.Controller.StopSpectating();
                SetPaused(false);
            }));

        if (!takeable)
        {
            return;
        }

        actions.AddChild(RowAction(Loc.T("TAKE"), LucideIcons.Rocket,
            Loc.T("Nobody is flying this craft: take control of it."),
            () =>
            {
                FindFlightScene()?.Controller.SwitchToVesselFromMenu(vessel);
                SetPaused(false);
            }));
    }

    /// <summary>
    /// The button is added only for the viewer's own craft, and only when the session allows
    /// changing its lock. It flips the shown state: a craft shown unlocked gets LOCK.
    /// </summary>
    private void AddVesselLockAction(
        Container actions, GameSession? session, Vessel vessel, CraftLockView access)
    {
        if (session is null || !access.Mine ||
            !session.CanChangeCraftLock(vessel))
        {
            return;
        }

        bool unlocked = access.ShownUnlocked;
        actions.AddChild(RowAction(
            unlocked ? Loc.T("LOCK") : Loc.T("UNLOCK"),
            unlocked ? LucideIcons.Lock : LucideIcons.LockOpen,
            unlocked
                ? Loc.T("Only you and players with host powers can fly it then.")
                : Loc.T("While you are away anyone may take it, and it becomes theirs."),
            () =>
            {
                // Passing the shown unlocked flag as the new locked value inverts it: an unlocked
                // craft becomes locked, and the reverse.
                session.SetCraftLocked(vessel, unlocked);
                RebuildLater();
            }));
    }

    private void AddVesselCommAction(
        Container actions, GameSession? session, Vessel vessel, CraftLockView access)
    {
        if (session is null || !access.Mine ||
            !session.CanChangeCommClosed(vessel))
        {
            return;
        }

        // The label follows session.CommClosedShown rather than the lock view, and the click
        // stores the opposite of what is shown.
        bool closed = session.CommClosedShown(vessel);
        actions.AddChild(RowAction(
            closed ? Loc.T("OPEN LINK") : Loc.T("CLOSE LINK"),
            LucideIcons.Satellite,
            closed ? CommNetworkSharing.OpenHint : CommNetworkSharing.CloseHint,
            () =>
            {
                session.SetCraftCommClosed(vessel, !closed);
                RebuildLater();
            }));
    }

    private void AddVesselDeleteAction(Container actions, WorldState world, GameSession? session, Vessel vessel)
    {
        // Archived and waiting cards pass a null session, so the flight scene's session, if any,
        // is used for the refusal check and the dialog.
        session ??= FindFlightScene()?.Controller.Session;
        Button deleteButton = RowAction(Loc.T("DELETE"), LucideIcons.Trash,
            Loc.T("Remove this craft from the world."),
            () =>
            {
                // Whether the craft was active is captured at click time, before the dialog
                // deletes anything. Either the stored active id or the active vessel's own id can
                // match.
                bool wasActive = world.ActiveVesselId == vessel.Id || world.HasActiveVessel && world.ActiveVessel.Id == vessel.Id;
                // The dialog gets one callback for after deletion and one that flushes pending
                // saves; the flush counts as successful when no flight scene exists.
                VesselDeletionDialog.Open(_buttonLayer, world, session, vessel,
                    () => AfterVesselDeleted(session, wasActive),
                    () => FindFlightScene()?.Controller.FlushPendingSaves() ?? true);
            },
            destructive: true);
        // Any refusal from the session disables the button and shows the localised reason as its
        // tooltip.
        string? deletionRefusal = session?.VesselDeletionRefusal(vessel);
        if (deletionRefusal is not null)
        {
            deleteButton.Disabled = true;
            deleteButton.TooltipText = Loc.T(deletionRefusal);
        }

        actions.AddChild(deleteButton);
    }

    /// <summary>
    /// Always rebuilds, but a networked session stops there. Offline it autosaves, and if the
    /// deleted craft was active it unpauses through a deferred call, which Godot runs at idle time
    /// after the current frame's work.
    /// </summary>
    private void AfterVesselDeleted(GameSession? session, bool wasActive)
    {
        RebuildLater();
        if (session is { IsNetworked: true })
        {
            return;
        }

        FindFlightScene()?.Controller.Autosave();
        if (wasActive)
        {
            Callable.From(() => SetPaused(false)).CallDeferred();
        }
    }

    /// <summary>
    /// Archived craft use their primary body's own Mu, not world.EffectiveMu, and never use the
    /// interstellar readout.
    /// </summary>
    private string ArchivedVesselDetail(Vessel vessel)
    {
        return $"{KindText(vessel)} · {LocationText(vessel, vessel.PrimaryBody.Mu)} · {FormatVesselSpeed(vessel.State.Velocity.Length)}";
    }

    private Control ArchivedVesselCard(WorldState world, Vessel vessel, string systemName)
    {
        string detail = ArchivedVesselDetail(vessel);
        var (card, _, actions) = VesselCardShell(vessel.Name, detail, false);
        // The callback captures only the id, so it looks the craft up again when clicked.
        string vesselId = vessel.Id;
        Button goToButton = RowAction(Loc.T("GO TO"), LucideIcons.ArrowRight,
            Loc.F("Travel to {0} and fly this craft. Craft here wait where they are.", systemName),
            () =>
            {
                FindFlightScene()?.Controller.GoToArchivedVessel(vesselId);
                SetPaused(false);
            });
        // GO TO is disabled for craft that cannot be watched and in any networked session; delete
        // is added only offline.
        goToButton.Disabled = !VesselKindPolicy.CanWatch(vessel) || Shared?.IsNetworked == true;

        actions.AddChild(goToButton);
        if (Shared is not { IsNetworked: true })
        {
            AddVesselDeleteAction(actions, world, null, vessel);
        }
        EqualizeActions(actions);
        return card;
    }

    /// <summary>
    /// Builds the list of craft parked in dormant formations, nearest first, with each one's
    /// distance in metres and a speed label.
    /// </summary>
    private List<WaitingCraft> WaitingBetweenStars(WorldState world)
    {
        var craft = new List<WaitingCraft>();
        if (world.Galaxy.DormantFormations.Count == 0)
        {
            return craft;
        }

        PreciseTime now = world.UniverseTime;
        Vessel? reference =
            world.HasActiveVessel ? world.ActiveVessel : null;
        foreach (DormantFormation formation in world.Galaxy.DormantFormations.Values)
        {
            foreach (Vessel vessel in formation.Vessels)
            {
                // Pods are skipped here, as they are in VesselsPageKey.
                if (vessel.Kind == VesselKind.Pod)
                {
                    continue;
                }

                double distance;
                // The distance is measured from the active craft when TryRelativeTarget succeeds.
                // Without an active craft, or when that call fails, it is measured from the
                // current star to the member's formation position at the current universe time.
                if (reference is null ||
                    !InterstellarFlightResolver.TryRelativeTarget(world, reference, vessel.Id,
                        out Vec2D position, out _, out _))
                {
                    Vec2D stellar = formation.MemberAt(vessel, now).Value - CurrentStar().PositionLightYears;
                    // Scales the light-year difference into the metres that DistanceMetres is
                    // sorted and shown in.
                    distance = stellar.Length * 9.4607304725808e15;
                }
                else
                {
                    distance = position.Length;
                }

                // The speed comes from the formation's proper velocity with the other readout
                // inputs set to zero, so every member of one formation shows the same speed.
                craft.Add(new WaitingCraft(vessel, distance,
                    new InterstellarReadout(formation.ProperVelocity, 0.0, 0.0).FormatSpeedShort()));
            }
        }

        // Sorts ascending by distance, so the nearest waiting craft is listed first.
        craft.Sort((a, b) => a.DistanceMetres.CompareTo(b.DistanceMetres));
        return craft;
    }

    private (Control Card, string SearchText) WaitingVesselCard(WorldState world, WaitingCraft craft)
    {
        Vessel vessel = craft.Vessel;
        // The distance reads as "away" while the active craft is interstellar; the interstellar
        // lookup runs only when the world has vessels.
        bool away = world.Vessels.Count > 0 && world.Galaxy.IsInterstellar(world.ActiveVesselId);
        string where = away ? Loc.T("away") : Loc.F("from {0}", SystemDisplayName(CurrentStar()));
        string detail = $"{KindText(vessel)} · {InterstellarReadout.FormatDistanceMetres(craft.DistanceMetres)} {where} · {craft.Speed}";
        var (card, header, actions) = VesselCardShell(vessel.Name, detail, false);
        string vesselId = vessel.Id;

        // The TARGET badge marks the craft already set as nav target, and the TARGET button below
        // appears only when away and the craft is not already the target.
        if (world.NavTargetVesselId == vesselId)
        {
            header.AddChild(UiKit.StatusBadge(Loc.T("TARGET"), AppTheme.Accent));
        }

        if (away && world.NavTargetVesselId != vesselId)
        {
            Button targetButton = RowAction(Loc.T("TARGET"), LucideIcons.Crosshair,
                Loc.T("Meet this craft: guidance aims you at it."),
                () =>
                {
                    // The target view opens only when setting the target succeeded; the page is
                    // rebuilt either way.
                    if (world.TrySetNavTargetVessel(vesselId))
                    {
                        NavigationUiRequests.ShowTarget(world);
                    }

                    RebuildLater();
                });
            targetButton.Disabled = !VesselKindPolicy.IsNavigableTarget(vessel);
            actions.AddChild(targetButton);
        }

        Button goToButton = RowAction(Loc.T("GO TO"), LucideIcons.ArrowRight,
            Loc.T("Fly this craft. Craft where you are now wait where they are."),
            () =>
            {
                FindFlightScene()?.Controller.GoToFormationVessel(vesselId);
                SetPaused(false);
            });
        // GO TO needs the world to allow switching to the formation craft and is always disabled
        // when networked.
        goToButton.Disabled = !world.CanSwitchToFormationVessel(vesselId)
            || Shared?.IsNetworked == true;
        actions.AddChild(goToButton);
        if (Shared is not { IsNetworked: true })
        {
            AddVesselDeleteAction(actions, world, null, vessel);
        }
        EqualizeActions(actions);

        // "between stars" is added so searching that phrase lists every waiting craft.
        string searchText = vessel.Name + " " + detail + " between stars";
        return (card, searchText);
    }

    /// <summary>
    /// Lists the newest incidents first and stops after eight.
    /// </summary>
    private void AddIncidentsGroup(WorldState world)
    {
        VBoxContainer group = PageGroup(Loc.T("RECENT INCIDENTS"));
        var entries = world.Incidents.Entries;
        double now = world.EvalTime;
        // Example: with 20 entries the loop visits indices 19 down to 12; with 3 entries it visits
        // 2 down to 0.
        for (int index = entries.Count - 1; index >= 0 && index >= entries.Count - 8; index--)
        {
            WorldIncident incident = entries[index];
            // The place is the body's name, else its id, else a generic phrase.
            string reason = incident.Kind switch
            {
                WorldIncidentKind.Crashed => Loc.F("crashed on {0}", incident.BodyName ?? incident.BodyId ?? Loc.T("an unknown body")),
                WorldIncidentKind.BurnedUp => Loc.F("burned up at {0}", incident.BodyName ?? incident.BodyId ?? Loc.T("an unknown body")),
                _ => Loc.T("was destroyed")
            };
            // The age is the current evaluation time minus the incident's evaluation time.
            group.AddChild(UiKit.BodyLabel(Loc.F("{0} {1}, {2}.", incident.VesselName, reason, FormatAgo(now - incident.EvalTime)),
                12, AppTheme.TextSecondary));
        }
    }

    private static string LocationText(Vessel vessel, double mu)
    {
        return SituationText(VesselSituation.Classify(vessel, mu), Loc.T(vessel.PrimaryBody.DisplayName));
    }

    private static string SituationText(VesselSituationKind situation, string body)
    {
        return situation switch
        {
            VesselSituationKind.Landed => Loc.F("Landed on {0}", body),
            VesselSituationKind.Orbiting => Loc.F("Orbiting {0}", body),
            VesselSituationKind.Escaping => Loc.F("Leaving {0}", body),
            _ => Loc.F("Flying over {0}", body)
        };
    }

    private static string KindText(Vessel vessel)
    {
        return vessel.Kind switch
        {
            VesselKind.Player => VesselKindPolicy.IsControllable(vessel) ? Loc.T("Ship") : Loc.T("No pod"),
            VesselKind.Asteroid => Loc.T("Asteroid"),
            VesselKind.Astronaut => Loc.T("Astronaut"),
            _ => vessel.Kind.ToString()
        };
    }

    /// <summary>
    /// Example: 9999.9 m/s prints as "9999.9 m/s" and 12345 m/s as "12.3 km/s". Interpolation uses
    /// the current culture for the decimal separator.
    /// </summary>
    private static string FormatVesselSpeed(double mps)
    {
        return mps >= 10000.0 ? $"{mps / 1000.0:0.#} km/s" : $"{mps:0.#} m/s";
    }

    /// <summary>
    /// Example: 5400 s gives "1.5 h ago", and 59 s gives "just now". From ten years up, the count
    /// is rounded and grouped with invariant separators, so 12345.6 years reads "12,346 years ago".
    /// </summary>
    private static string FormatAgo(double seconds)
    {
        if (seconds < 60.0)
        {
            return Loc.T("just now");
        }

        if (seconds < 3600.0)
        {
            return Loc.F("{0:0} min ago", seconds / 60.0);
        }

        if (seconds < 86400.0)
        {
            return Loc.F("{0:0.#} h ago", seconds / 3600.0);
        }

        if (seconds < SecondsPerYear)
        {
            return Loc.F("{0:0.#} days ago", seconds / 86400.0);
        }

        double years = seconds / SecondsPerYear;
        return years >= 10.0
            ? Loc.F("{0} years ago", years.ToString("N0", CultureInfo.InvariantCulture))
            : Loc.F("{0:0.#} years ago", years);
    }

    /// <summary>
    /// Hashes the state the Vessels page depends on: active craft, client state and revision, lock
    /// revision, spectated craft, admin status, and each non-pod vessel's id, pilot peer and lease
    /// owner, in order. HashCode is seeded per process, so keys compare equal only within one run.
    /// </summary>
    private static string VesselsPageKey(GameSession session)
    {
        WorldState world = session.World;
        var key = new HashCode();
        key.Add(world.ActiveVesselId);
        key.Add(session.Client?.State);
        key.Add(session.Client?.CraftsElsewhereRevision);
        key.Add(session.CraftLocksRevision);
        key.Add(session.SpectatingVesselId);
        key.Add(SessionView.IsAdmin(session));
        foreach (Vessel vessel in world.Vessels)
        {
            if (vessel.Kind == VesselKind.Pod)
            {
                continue;
            }

            key.Add(vessel.Id);
            key.Add(session.PilotPeerOf(vessel));
            key.Add(vessel.LeaseOwnerId);
        }
        return key.ToHashCode().ToString(CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Opens the Vessels section. An empty query leaves the stored search untouched; any other
    /// query replaces it and rebuilds the page scrolled to the top.
    /// </summary>
    public void DevOpenVessels(string query = "")
    {
        Select(Section.Vessels);
        if (query.Length == 0)
        {
            return;
        }

        _vesselQuery = query;
        RebuildPageAtTop();
    }

    /// <summary>
    /// Snapshot of the client's waiting journey, with zero and false defaults when there is no
    /// shared client.
    /// </summary>
    private (SessionClient? Client, ulong Clock, int CraftCount, bool Resumable, bool Discardable) WaitingJourneyNow()
    {
        SessionClient? client = Shared?.Client;
        return (
            client,
            client?.SuspendedJourneyClock ?? 0,
            client?.SuspendedJourneyCraftCount ?? 0,
            client?.CanResumeSuspendedJourney ?? false,
            client?.CanDiscardSuspendedJourney ?? false);
    }

    /// <summary>
    /// Runs only while paused on the Vessels section, and requests a rebuild when any field differs
    /// from _shownWaitingJourney, including the client object itself.
    /// </summary>
    private void TickWaitingJourneyRoster()
    {
        if (!_pausedState || _section != Section.Vessels)
        {
            return;
        }

        var (client, clock, craftCount, resumable, discardable) = _shownWaitingJourney;
        var now = WaitingJourneyNow();
        if (!ReferenceEquals(client, now.Client)
            || clock != now.Clock
            || craftCount != now.CraftCount
            || resumable != now.Resumable
            || discardable != now.Discardable)
        {
            RebuildLater();
        }
    }

    private void AddWaitingJourneyCard(SessionClient client)
    {
        // A zero clock means there is no waiting journey, so nothing is added.
        if (client.SuspendedJourneyClock == 0)
        {
            return;
        }

        VBoxContainer group = BeginVesselGroup(Loc.T("WAITING JOURNEY"));
        var (card, _, actions) = VesselCardShell(
            client.SuspendedJourneyName ?? Loc.T("Your journey"),
            Loc.P(
                client.SuspendedJourneyCraftCount,
                "{0} craft waiting on your journey. Engines off.",
                "{0} craft waiting on your journey. Engines off."),
            false);
        Button resumeButton = RowAction(Loc.T("RESUME"), LucideIcons.ArrowRight,
            Loc.T("Fly this journey again. Your craft in the shared world stay where they are."),
            () =>
            {
                // The game unpauses only when resuming succeeds.
                if (client.ResumeSuspendedJourney())
                {
                    SetPaused(false);
                }
            });
        resumeButton.Disabled = !client.CanResumeSuspendedJourney;
        actions.AddChild(resumeButton);
        // The clock is captured when the card is built, so DISCARD acts on the journey this card
        // showed.
        ulong clock = client.SuspendedJourneyClock;
        Button discardButton = RowAction(Loc.T("DISCARD"), LucideIcons.Trash,
            Loc.T("Permanently discard this journey."),
            () =>
            {
                // Discarding goes through a confirmation modal first.
                UiModal.Confirm(_buttonLayer, Loc.T("DISCARD JOURNEY?"),
                    Loc.T(JourneyTravelText.DiscardWarning),
                    Loc.T("DISCARD"), () => client.DiscardSuspendedJourney(clock), true);
            },
            destructive: false);
        discardButton.Disabled = !client.CanDiscardSuspendedJourney;
        actions.AddChild(discardButton);
        EqualizeActions(actions);
        // The card is added with the search text "waiting journey".
        AddVesselCard(group, (card, Loc.T("waiting journey")));
        EndVesselGroup(group);
    }
}
