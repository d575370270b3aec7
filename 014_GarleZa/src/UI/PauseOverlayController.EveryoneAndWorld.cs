/*
 * Builds two pages of the pause overlay for networked sessions, plus the helpers they share. The
 * Everyone page offers whole-lobby acts and the powers flagged for everyone, each applied with a
 * null target. The World page shows a census of the world and the shared rules, as editable
 * toggles and choice rows for admins or as a one-paragraph summary for everyone else. Every
 * control hands its new value to a GameSession setter. Several controls call RebuildLater
 * afterwards so the page redraws from fresh state. Both page builders add nothing when there is no
 * shared session or it is not networked.
 */
using System;
using GarleZa.Core.Sim;
using GarleZa.Net;
using Godot;
using SizeFlags = Godot.Control.SizeFlags;

namespace GarleZa.UI;

// The host and co-hosts can see and change the rules the whole world plays by.
internal sealed partial class PauseOverlayController
{
    // Picks somewhere to send a craft. The sites are listed for the body the active craft
    // is at, or the first body when nothing is flying.
    private void OpenDestinationPicker(string title, Action<TeleportDestination> onPick)
    {
        // Without a loaded world there is no body to list sites for, so no modal opens at all.
        if (World is null)
        {
            return;
        }
        var modal = UiModal.Open(_buttonLayer, title, 760);
        // Uses the active craft's primary body when something is flying, otherwise index 0 of the
        // system's bodies, which must therefore be non-empty.
        string currentBody = World.HasActiveVessel ? World.ActiveVessel.PrimaryBody.Id
            : World.SolarSystem.Bodies[0].Id;
        // BodyId and HereBodyId are both the chosen body, so the picker opens on the body the
        // craft is already at.
        var spawnSites = SpawnSitePicker.Build(new SpawnSitePicker.Options
        {
            System = World.SolarSystem,
            Structures = World.Structures,
            BodyId = currentBody,
            HereBodyId = currentBody,
            SitesCaption = Loc.T("SEND"),
            SurfaceNeedsGround = true,
            RowAction = Loc.T("SEND"),
            OffersRandomSpot = true,
            OnPick = destination =>
            {
                // The caller's handler runs first and the modal closes after it, so one pick both
                // acts and dismisses the picker.
                onPick(destination);
                modal.Close();
            },
        });
        modal.Content.AddChild(spawnSites);
        // Cancel only closes the modal; onPick is never called on that path.
        modal.AddAction(Loc.T("CANCEL"), modal.Close);
    }

    // Two-press confirmation on the button itself: the first press arms it, the second
    // within the window fires.
    private Button ArmedRowAction(string label, string icon, string tooltip, Action onFire)
    {
        // Declared before the call so the press lambda can capture it; by the time any press
        // happens, RowAction has returned and the variable holds the button.
        Button button = null;
        // Per-button arming deadline in seconds, captured by the lambda and shared across presses;
        // 0 means disarmed.
        double armedUntil = 0;
        button = RowAction(label, icon, tooltip, () =>
        {
            // Engine milliseconds since start, turned into seconds to compare with armedUntil.
            double now = Time.GetTicksMsec() / 1000.0;
            // Example: a press at t=10 arms until 13 and shows the prompt; a press at t=12 fires
            // because 12 is not past 13; a press at t=14 would have re-armed instead.
            if (now > armedUntil)
            {
                armedUntil = now + 3.0;
                if (button is not null)
                {
                    SetButtonLabel(button, Loc.T("SURE?"));
                }
                // The label is restored 3 s after arming whether or not the action fired, so after
                // a fire it still shows the prompt until then. The validity check skips buttons
                // freed by a page rebuild in the meantime.
                _host.GetTree().CreateTimer(3.0).Timeout += () =>
                {
                    if (GodotObject.IsInstanceValid(button))
                    {
                        SetButtonLabel(button, label);
                    }
                };
            }
            else
            {
                // Disarms so the next press starts a new confirmation instead of firing again.
                armedUntil = 0;
                onFire();
            }
        }, destructive: true);
        return button;
    }

    /// <summary>
    /// Maps a power's icon name to its glyph; any name not listed falls back to the Zap icon.
    /// </summary>
    private static string PowerIcon(string name) => name switch
    {
        "magnet" => LucideIcons.Magnet,
        "map-pin" => LucideIcons.MapPin,
        "orbit" => LucideIcons.Orbit,
        "earth" => LucideIcons.Earth,
        "user" => LucideIcons.User,
        "fuel" => LucideIcons.Fuel,
        "droplet" => LucideIcons.Droplet,
        "chevrons-up" => LucideIcons.ChevronsUp,
        "rotate-cw" => LucideIcons.RotateCw,
        "log-out" => LucideIcons.LogOut,
        "shield" => LucideIcons.Shield,
        "paint-bucket" => LucideIcons.PaintBucket,
        "copy" => LucideIcons.Copy,
        "snowflake" => LucideIcons.Snowflake,
        "flame" => LucideIcons.Flame,
        "crosshair" => LucideIcons.Crosshair,
        "bomb" => LucideIcons.Bomb,
        "user-x" => LucideIcons.UserX,
        "shield-ban" => LucideIcons.ShieldBan,
        _ => LucideIcons.Zap,
    };

    private void Spectate(GameSession session, string peerId)
    {
        // A missing flight scene makes the null-conditional result non-true, so it counts as not
        // spectating; success resumes the game.
        if (FindFlightScene()?.Controller.SpectatePlayer(peerId) == true)
        {
            SetPaused(false);
            return;
        }
        // Only a missing flight scene shows the notice; if a scene exists but SpectatePlayer
        // returns false, nothing happens.
        if (FindFlightScene() is null)
        {
            session.Notify(Loc.T("That player has no craft to watch."));
        }
    }

    // Powers that reach every player your own covers, in the same groups as for one person.
    // A section with nothing to offer is left out, along with its heading.
    private void BuildEveryoneContent()
    {
        var session = Shared;
        // Only admins in a networked session get this page; anyone else sees it empty.
        if (session is null || !session.IsNetworked || !session.IsAdmin)
        {
            return;
        }
        // The subtitle depends on this count and the host role. Example: hosting with 2 targets
        // gives "Reaches the other 2 players."; Loc.P picks singular or plural from the count.
        int targets = session.AdminTargets().Count;
        AddPageHeading(Loc.T("EVERYONE"), targets == 0 ? Loc.T("Nobody else is here yet.")
            : session.Hosting ? Loc.P(targets, "Reaches the other {0} player.", "Reaches the other {0} players.")
            : Loc.P(targets, "Reaches the other {0} guest. The host is never affected.", "Reaches the other {0} guests. The host is never affected."));

        var grid = ActionGrid(_pageSlot, 3);

        // Sync everyone is not a power, but it belongs with the other whole-lobby acts.
        int drifted = 0;
        foreach (var p in session.Players())
        {
            // Your own clock is not out of sync with itself.
            if (p.OutOfSync && !p.IsSelf)
            {
                drifted++;
            }
        }
        // The count shows only when someone has drifted. Example: 3 drifted players gives "SYNC
        // EVERYONE (3)". The button always goes through a confirm modal before SyncEveryone, then
        // resumes the game.
        Button sync = RowAction(drifted > 0
            ? Loc.F("SYNC EVERYONE ({0})", drifted)
            : Loc.T("SYNC EVERYONE"),
            LucideIcons.RefreshCw,
            Loc.T("Bring every player who warped out of sync back to the shared clock at once, for a group event."),
            () => UiModal.Confirm(_buttonLayer, Loc.T("SYNC EVERYONE?"),
                Loc.T("Every player who warped returns to the shared clock now. Players on a transfer will need to correct it."),
                Loc.T("SYNC EVERYONE"), () =>
                {
                    session.SyncEveryone();
                    SetPaused(false);
                }, destructive: false));
        // Each row stretches to fill its grid cell so the buttons line up in equal widths.
        sync.SizeFlagsHorizontal = SizeFlags.ExpandFill;
        grid.AddChild(sync);

        // Only while something is actually frozen; otherwise it would do nothing.
        if (session.AnyFrozen())
        {
            Button unfreezeAll = RowAction(Loc.T("UNFREEZE ALL"), LucideIcons.Snowflake,
                Loc.T("Let every frozen craft move again."), () =>
                {
                    session.SetFrozenAll(false);
                    // Rebuilding drops this button once nothing is frozen, since it is only added
                    // while AnyFrozen is true.
                    RebuildLater();
                }, destructive: false);
            unfreezeAll.SizeFlagsHorizontal = SizeFlags.ExpandFill;
            grid.AddChild(unfreezeAll);
        }

        // Fixes the order the group sections appear in, regardless of the order of
        // PlayerPowers.All.
        foreach (var group in new[] { PowerGroup.Craft, PowerGroup.Moderate, PowerGroup.Move, PowerGroup.Mischief })
        {
            var groupGrid = new GridContainer
            {
                Columns = ToggleGridColumns == 1 ? 1 : 3,
                SizeFlagsHorizontal = SizeFlags.ExpandFill,
            };
            groupGrid.AddThemeConstantOverride("h_separation", Mathf.RoundToInt(AppTheme.S(8)));
            groupGrid.AddThemeConstantOverride("v_separation", Mathf.RoundToInt(AppTheme.S(8)));
            foreach (var power in PlayerPowers.All)
            {
                // Keeps only powers in the current group that are flagged for use on everyone.
                if (power.Group != group || !power.Everyone)
                {
                    continue;
                }
                // Copied into locals so each button's lambda captures its own power's kind and
                // label.
                string kind = power.Kind;
                // The everyone-specific label is used when the power defines one; otherwise its
                // single-player label is used.
                string label = Loc.T(power.EveryoneLabel ?? power.Label);
                var button = RowAction(label, PowerIcon(power.Icon), Loc.T(power.Tooltip), () =>
                {
                    // Non-destructive powers run at once with a null target. Destructive ones
                    // first show a confirm modal whose text adds that every covered player is
                    // reached.
                    if (!power.Destructive)
                    {
                        UsePower(session, kind, null);
                        return;
                    }
                    UiModal.Confirm(_buttonLayer, label + "?",
                        Loc.F("{0} This reaches every player your powers cover.", Loc.T(power.Tooltip)),
                        label, () => UsePower(session, kind, null),
                        destructive: true);
                }, destructive: power.Destructive);
                button.SizeFlagsHorizontal = SizeFlags.ExpandFill;
                // With nobody to reach, the buttons still show but are disabled.
                button.Disabled = targets == 0;
                groupGrid.AddChild(button);
            }
            // A group with no qualifying powers leaves an empty grid, which is freed and skipped
            // so its heading is never added.
            if (groupGrid.GetChildCount() == 0)
            {
                groupGrid.QueueFree();
                continue;
            }
            // The heading is added only after the grid is known to be non-empty, and it sits
            // directly above that grid.
            _pageSlot.AddChild(UiKit.SectionLabel(Loc.T(PlayerPowers.GroupLabel(group))));
            _pageSlot.AddChild(groupGrid);
        }
    }

    // Seconds as a lifetime a host reads off, in minutes once they divide cleanly.
    private static string FormatDebrisLifetime(double seconds)
        => seconds >= 60 && seconds % 60 == 0
            ? Loc.F("{0:0} min", seconds / 60)
            : Loc.F("{0:0} s", seconds);

    // What is in this world and the rules the host sets. Players who are not host or
    // co-host see only a summary of the rules.
    private void BuildWorldContent()
    {
        var session = Shared;
        // Unlike the Everyone page, this also needs a loaded World, which later reads such as
        // ClearDebrisInProgress use.
        if (session is null || !session.IsNetworked || World is null)
        {
            return;
        }
        var rules = session.World.SharedRules;

        // Non-admins get one read-only sentence chain built from the rules, then the room line,
        // and nothing else.
        if (!session.IsAdmin)
        {
            AddPageHeading(Loc.T("WORLD"), Loc.T("The host's rules for this world."));
            // Optional clauses are appended only when relevant. The debris clause needs a lifetime
            // above 0, the hinge clause needs a cap below π rad/s, and the cheats clause is left
            // out entirely in story progression.
            string summary = Loc.F("Drilling {0} · bombs and weapon damage {1} · ", rules.AllowDrills ? Loc.T("on") : Loc.T("off"), rules.AllowBombs ? Loc.T("on") : Loc.T("off"))
                + (rules.AllowTakeover ? Loc.T("unattended craft may be taken · ") : Loc.T("craft stay with their owners · "))
                + (rules.AllowTeleport ? Loc.T("everyone may teleport.") : Loc.T("only the host teleports."))
                + (rules.DebrisLifetimeSeconds > 0
                    ? Loc.F(" Debris is removed after {0}.", FormatDebrisLifetime(rules.DebrisLifetimeSeconds))
                    : string.Empty)
                + (rules.MaxHingeSpeedRadPerSec < Math.PI
                    ? Loc.F(" Hinge motors turn at most {0}.", HingeSettingText.Speed(rules.MaxHingeSpeedRadPerSec))
                    : string.Empty)
                + (rules.EveryoneCoHost ? Loc.T(" Everyone who joins is a co-host.") : string.Empty)
                + (rules.CommNetwork
                    ? Loc.T(" Uncrewed craft need a link to crew or a ground station.")
                    : string.Empty)
                + (session.World.Progression.IsStory
                    ? string.Empty
                    : rules.AllowedCheats.IsNone
                    ? Loc.T(" Players may not use cheats.")
                    : Loc.F(" Players may use {0} on their own craft.", rules.AllowedCheats.DescribeLabels()));
            _pageSlot.AddChild(UiKit.BodyLabel(summary, 12, AppTheme.TextSecondary));
            // Called without a container, so AddRoomLine adds its own ROOM heading to the page.
            AddRoomLine(session);
            return;
        }

        var census = WorldCensus.Of(session.World);
        AddPageHeading(Loc.T("WORLD"), Loc.T("What this world holds right now, as your game sees it. Only the host and co-hosts see this page's tools."));

        // The tile grid is four columns when wide, three on the rail layout and two otherwise.
        var grid = new GridContainer { Columns = _wide ? 4 : (_rail ? 3 : 2), SizeFlagsHorizontal = SizeFlags.ExpandFill };
        grid.AddThemeConstantOverride("h_separation", Mathf.RoundToInt(AppTheme.S(8)));
        grid.AddThemeConstantOverride("v_separation", Mathf.RoundToInt(AppTheme.S(8)));
        _pageSlot.AddChild(grid);

        int online = session.Players().Count;
        grid.AddChild(UiKit.MetricTile(Loc.T("PLAYERS"), online.ToString(), Loc.T("online")));
        // The subtitle counts uncrewed craft when there are any. Example: 2 gives "+2 without a
        // pod"; 0 gives "flyable".
        grid.AddChild(UiKit.MetricTile(Loc.T("CRAFT"), census.Craft.ToString(),
            census.Uncrewed > 0 ? Loc.F("+{0} without a pod", census.Uncrewed) : Loc.T("flyable")));
        grid.AddChild(UiKit.MetricTile(Loc.T("ASTRONAUTS"), census.Astronauts.ToString(), Loc.T("on EVA")));
        grid.AddChild(UiKit.MetricTile(Loc.T("DEBRIS"), census.Debris.ToString(), Loc.T("pieces")));
        // "N0" prints the part count with group separators and no decimals, in the current
        // culture's format.
        grid.AddChild(UiKit.MetricTile(Loc.T("PARTS"), census.Parts.ToString("N0"), Loc.T("in every hull")));
        grid.AddChild(UiKit.MetricTile(Loc.T("FROZEN"), census.Frozen.ToString(), Loc.T("craft")));
        grid.AddChild(UiKit.MetricTile(Loc.T("TERRAIN"), census.EditedBodies.ToString(),
            census.EditedBodies == 1 ? Loc.T("world edited") : Loc.T("worlds edited")));
        var clockTile = UiKit.MetricTile(Loc.T("CLOCK"), FormatWorldTime(session.World.SimTime), Loc.T("world time"));
        grid.AddChild(clockTile);
        // Kept so the clock's value can be updated in place.
        _worldClockLabel = clockTile.GetChildOrNull<VBoxContainer>(0)?.GetChildOrNull<Label>(0);

        // The cards read in two columns once the page is wide; on a narrow window they
        // stay as one.
        var columns = new GridContainer
        {
            Columns = _wide ? 2 : 1,
            SizeFlagsHorizontal = SizeFlags.ExpandFill,
        };
        columns.AddThemeConstantOverride("h_separation", Mathf.RoundToInt(AppTheme.S(12)));
        columns.AddThemeConstantOverride("v_separation", Mathf.RoundToInt(AppTheme.S(12)));
        _pageSlot.AddChild(columns);
        var rulesCard = WorldCard(columns, Loc.T("RULES"));
        // Each toggle resends all four flags, taking the other three from the captured rules, so
        // the argument order must stay drills, bombs, takeover, teleport.
        AddToggle(rulesCard, Loc.T("Allow drilling"), rules.AllowDrills, on => session.SetRules(on, rules.AllowBombs, rules.AllowTakeover, rules.AllowTeleport));
        AddToggle(rulesCard, Loc.T("Allow bombs and weapon damage"), rules.AllowBombs, on => session.SetRules(rules.AllowDrills, on, rules.AllowTakeover, rules.AllowTeleport));
        AddToggle(rulesCard, Loc.T("Anyone may take unattended craft"), rules.AllowTakeover, on => session.SetRules(rules.AllowDrills, rules.AllowBombs, on, rules.AllowTeleport));
        AddToggle(rulesCard, Loc.T("Anyone may teleport"), rules.AllowTeleport, on => session.SetRules(rules.AllowDrills, rules.AllowBombs, rules.AllowTakeover, on));
        // The comm network toggle appears only when the world allows it to be switched.
        if (CommNetwork.CanSwitch(session.World))
        {
            AddToggle(rulesCard, Loc.T("Communication network"), rules.CommNetwork,
                session.SetCommNetwork).TooltipText = Loc.T(CommNetworkRuleHint);
        }
        // The selected entry is the preset nearest the current lifetime, and a pick sends the
        // preset at the same index. The labels and presets arrays must therefore line up index for
        // index.
        var debrisLifetimeRow = UiKit.ChoiceRow(Loc.T("Debris cleanup"),
            Array.ConvertAll(SharedWorldRules.DebrisLifetimeLabels, s => Loc.T(s)),
            SharedWorldRules.NearestDebrisLifetimePreset(rules.DebrisLifetimeSeconds),
            i => session.SetDebrisLifetime(SharedWorldRules.DebrisLifetimePresets[i]),
            fillColumn: true);
        debrisLifetimeRow.TooltipText = Loc.T("The host removes stages, fairings and other debris this long after they appear. Craft with crew, craft someone is watching and anything held by a grabber or rope stay.");
        rulesCard.AddChild(debrisLifetimeRow);
        // Works the same way as the debris row, with the hinge speed labels and presets paired by
        // index.
        var hingeSpeedRow = UiKit.ChoiceRow(Loc.T("Max hinge speed"),
            Array.ConvertAll(SharedWorldRules.MaxHingeSpeedLabels, s => Loc.T(s)),
            SharedWorldRules.NearestMaxHingeSpeedPreset(rules.MaxHingeSpeedRadPerSec),
            i => session.SetMaxHingeSpeed(SharedWorldRules.MaxHingeSpeedPresets[i]),
            fillColumn: true);
        hingeSpeedRow.TooltipText = Loc.T(HingeSpeedRuleHint);
        rulesCard.AddChild(hingeSpeedRow);
        // Story progression hides the cheats card, matching the summary that omits cheats in story
        // mode.
        if (!session.World.Progression.IsStory)
        {
            BuildAllowedCheatsCard(session, columns);
        }

        var accessCard = WorldCard(columns, Loc.T("ACCESS"));
        // The co-host toggle needs the right to name co-hosts; the room line below is shown either
        // way.
        if (session.CanNameCoHosts)
        {
            AddToggle(accessCard, Loc.T("Everyone who joins is a co-host"), rules.EveryoneCoHost, on => session.SetEveryoneCoHost(on));
        }
        // Passing the card suppresses the separate ROOM heading, since the card already has its
        // own title.
        AddRoomLine(session, into: accessCard);

        var actions = ActionGrid(PageGroup(Loc.T("MAINTENANCE")), 2);
        if (session.CanManageBans)
        {
            // The count is read once at build time for the label. Example: 0 gives "No bans" and 4
            // gives "Bans (4)"; the row opens the Bans section.
            int banned = session.BanRows().Count;
            var bansAction = AddActionRow(actions, LucideIcons.ShieldBan,
                banned == 0 ? Loc.T("No bans") : Loc.F("Bans ({0})", banned),
                () => Select(Section.Bans), destructive: false);
            bansAction.TooltipText = Loc.T("See and lift bans.");
        }
        // With a local host the clear runs here and reports progress; otherwise the branch below
        // only asks the host.
        if (session.Host is not null)
        {
            _clearDebris = AddActionRow(actions, LucideIcons.Trash,
                census.Debris == 0 ? Loc.T("No debris") : Loc.F("Clear {0} debris", census.Debris),
                ClearDebris, destructive: false);
            _clearDebris.TooltipText = Loc.T("Remove everyone's wreckage and abandoned stages, for everyone. Craft someone is flying or riding in stay.");
            // Enabled while there is debris or a clear is running, then disabled again below
            // whenever a clear is in progress. The net effect is enabled only when there is debris
            // and no clear is running.
            SetRowEnabled(_clearDebris, census.Debris > 0 || World.ClearDebrisInProgress);
            if (World.ClearDebrisInProgress)
            {
                SetButtonLabel(_clearDebris, ClearDebrisProgressLabel(World.ClearDebrisPlannedCount));
                SetRowEnabled(_clearDebris, false);
                // Marks that the button is showing progress so later updates know to keep it in
                // that state.
                _clearDebrisUiRunning = true;
            }
            var saveNow = AddActionRow(actions, LucideIcons.Save, Loc.T("Save world now"), () =>
            {
                // A missing flight scene yields null, which the check below reports as a failed
                // save.
                bool? ok = FindFlightScene()?.Controller.Autosave(synchronous: true);
                session.Notify(ok == true ? Loc.T("World saved.") : Loc.T("The world could not be saved."));
            }, destructive: false);
            saveNow.TooltipText = Loc.T("Write the world to disk now, without waiting for the autosave.");
        }
        else
        {
            var askClear = AddActionRow(actions, LucideIcons.Trash,
                census.Debris == 0 ? Loc.T("No debris") : Loc.F("Clear {0} debris", census.Debris),
                () => { session.ClearAllDebris(); RebuildLater(); }, destructive: false);
            askClear.TooltipText = Loc.T("Ask the host to remove everyone's wreckage, for everyone.");
            SetRowEnabled(askClear, census.Debris > 0);
        }
        // The unfreeze row exists only while the census counts frozen craft, and it rebuilds the
        // page after use.
        if (census.Frozen > 0)
        {
            var unfreeze = AddActionRow(actions, LucideIcons.Snowflake,
                Loc.F("Unfreeze {0}", census.Frozen),
                () => { session.SetFrozenAll(false); RebuildLater(); }, destructive: false);
            unfreeze.TooltipText = Loc.T("Let every frozen craft move again.");
        }
        var restoreTerrain = AddActionRow(actions, LucideIcons.Mountain,
            Loc.T("Restore all terrain"),
            ConfirmRestoreAllTerrain);
        // The tooltip says the action asks the host whenever this game is not hosting.
        restoreTerrain.TooltipText = session.Host is not null
            ? Loc.T("Remove every crater, drill cut and cave from every world, for everyone. Cannot be undone.")
            : Loc.T("Ask the host to remove every crater, drill cut and cave from every world, for everyone. Cannot be undone.");
        // Disabled when no body has edited terrain, since there would be nothing to restore.
        SetRowEnabled(restoreTerrain, census.EditedBodies > 0);
    }

    private static void BuildAllowedCheatsCard(GameSession session, GridContainer columns)
    {
        var allowedCheatsCard = WorldCard(columns, Loc.T("CHEATS PLAYERS MAY USE"));
        allowedCheatsCard.AddChild(UiKit.BodyLabel(Loc.T(AllowedCheatsHint),
            12, AppTheme.TextSecondary));
        var cheats = new GridContainer
        {
            Columns = columns.Columns > 1 ? 1 : ToggleGridColumns,
            SizeFlagsHorizontal = SizeFlags.ExpandFill,
        };
        cheats.AddThemeConstantOverride("h_separation", Mathf.RoundToInt(AppTheme.S(8)));
        cheats.AddThemeConstantOverride("v_separation", Mathf.RoundToInt(AppTheme.S(4)));
        allowedCheatsCard.AddChild(cheats);
        var rules = session.World.SharedRules;
        foreach (string cheat in WorldCheats.Names)
        {
            // This cheat name is never offered as a toggle here.
            if (cheat == "evaparts")
            {
                continue;
            }
            // Each toggle builds a new set from the current allowed cheats with one entry changed
            // and sends the whole set.
            AddToggle(cheats, Loc.T(WorldCheats.Label(cheat)), rules.AllowedCheats.Get(cheat),
                on => session.SetAllowedCheats(rules.AllowedCheats.With(cheat, on)));
        }
    }

    // A titled panel inside the Rules/Access columns.
    private static VBoxContainer WorldCard(Container parent, string title)
    {
        // The panel goes into the parent, but the inner box is returned, so callers add rows
        // beneath the title.
        var panel = UiKit.Card(12, 12);
        panel.SizeFlagsHorizontal = SizeFlags.ExpandFill;
        panel.SizeFlagsVertical = SizeFlags.Fill;
        parent.AddChild(panel);
        var box = new VBoxContainer { SizeFlagsHorizontal = SizeFlags.ExpandFill };
        box.AddThemeConstantOverride("separation", Mathf.RoundToInt(AppTheme.S(4)));
        panel.AddChild(box);
        box.AddChild(UiKit.SectionLabel(title));
        return box;
    }

    // How friends join: the room code, or the header's list of ways to invite them.
    private void AddRoomLine(GameSession session, Container into = null)
    {
        // With no container given, the text goes to the page slot under its own ROOM heading; a
        // given container gets the text alone.
        var target = into ?? _pageSlot;
        if (into is null)
        {
            target.AddChild(UiKit.SectionLabel(Loc.T("ROOM")));
        }
        // Shows the room code when the session has one, otherwise it points to the header's share
        // control for a direct session.
        target.AddChild(UiKit.BodyLabel(
            session.RoomCode is not null
                ? Loc.F("Friends join with the room code {0}. Tap the code in the header to copy it.", session.RoomCode)
                : Loc.F("This is a direct session. {0} in the header lists the ways to invite a friend.", ShareCaption),
            12, AppTheme.TextSecondary));
    }

    // World time since the sim epoch, with seconds under a day and whole days beyond.
    private static string FormatWorldTime(double seconds)
    {
        // NaN, infinities and negative times show "-" instead of a clock.
        if (!double.IsFinite(seconds) || seconds < 0)
        {
            return "-";
        }
        // Clamped below TimeSpan's largest span so FromSeconds cannot overflow on huge values.
        var total = TimeSpan.FromSeconds(Math.Min(seconds, TimeSpan.MaxValue.TotalSeconds - 1));
        // Example: 3725 s gives "01:02:05". 90061 s is 1 day, 1 h, 1 min and 1 s, which shows as
        // "1 d 01:01", since seconds are dropped past a day.
        return total.TotalDays < 1
            ? $"{total.Hours:00}:{total.Minutes:00}:{total.Seconds:00}"
            : $"{(int)total.TotalDays} d {total.Hours:00}:{total.Minutes:00}";
    }
}
