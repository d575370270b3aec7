using System;
using Godot;
using GarleZa.Core.Career;
using GarleZa.Core.Sim;
using GarleZa.Engine;
using GarleZa.Net;

namespace GarleZa.UI;

internal sealed partial class PauseOverlayController
{
    private void DressRoomCode(string icon, string label)
    {
        // The chip's own text is cleared because the child box draws the icon and label. That box
        // ignores the mouse so presses still reach the button.
        _roomCode.Text = "";
        _roomCode.CustomMinimumSize = Vector2.Zero;
        UiKit.ApplyDialogButton(_roomCode, false);
        var stale = _roomCode.GetNodeOrNull(RoomCodeContentName);
        if (stale != null)
        {
            // Detach the old content before freeing it. QueueFree alone leaves it under the same
            // name until the frame ends, so the new box would be renamed and the "Label" path used
            // by RoomCodeLabel would still find the old one.
            _roomCode.RemoveChild(stale);
            stale.QueueFree();
        }
        var content = new HBoxContainer
        {
            Name = RoomCodeContentName,
            Alignment = BoxContainer.AlignmentMode.Center,
            MouseFilter = Control.MouseFilterEnum.Ignore,
        };
        int separation = Mathf.RoundToInt(AppTheme.S(6));
        content.AddThemeConstantOverride("separation", separation);
        content.SetAnchorsAndOffsetsPreset(Control.LayoutPreset.FullRect);
        var glyph = UiKit.IconLabel(icon, RoomCodeGlyph, AppTheme.TextPrimary);
        glyph.VerticalAlignment = VerticalAlignment.Center;
        var text = UiKit.SansLabel(label, RoomCodeFont, AppTheme.TextPrimary);
        text.AddThemeFontOverride("font", AppTheme.HudBoldFont);
        text.Name = "Label";
        text.VerticalAlignment = VerticalAlignment.Center;
        content.AddChild(glyph);
        content.AddChild(text);
        _roomCode.AddChild(content);
        var font = AppTheme.HudBoldFont;
        // The width covers whichever is wider, the label or the "copied" text. CopyRoomCode swaps
        // in that text for a moment, and the chip keeps its size while it does.
        float labelWidth = Math.Max(
            font.GetStringSize(label, HorizontalAlignment.Left, -1, AppTheme.FontSize(RoomCodeFont)).X,
            font.GetStringSize(CopiedLabel, HorizontalAlignment.Left, -1, AppTheme.FontSize(RoomCodeFont)).X);
        float glyphWidth = LucideIcons.Font.GetStringSize(icon, HorizontalAlignment.Left, -1, AppTheme.FontSize(RoomCodeGlyph)).X;
        // Width is text plus gap plus S(12) padding on each side plus the glyph. For example, with
        // an 80 px label, 6 px gap, 12 px padding and a 16 px glyph, the width is ceil(80 + 6 + 24
        // + 16) = 126. On the rail the height stays at the zero set above, so the container
        // decides it.
        _roomCode.CustomMinimumSize = new Vector2(
            Mathf.Ceil(labelWidth + separation + AppTheme.S(12) * 2 + glyphWidth),
            _rail ? _roomCode.CustomMinimumSize.Y : EditorTopBarChrome.ToolSide(40));
    }

    private Label RoomCodeLabel()
        => _roomCode.GetNodeOrNull<Label>(RoomCodeContentName + "/Label");

    private static string CopiedLabel => Loc.T("COPIED");

    private bool SectionAvailable(Section section)
    {
        var session = Bootstrap.Session;
        // A null session counts as not networked, and the && short-circuit keeps the permission
        // checks below from being reached on null.
        bool networked = session != null && session.IsNetworked;
        return section switch
        {
            Section.Flight or Section.Tools or Section.Settings => true,
            Section.Vessels => World != null,
            Section.Teleport => TeleportAvailable,
            Section.Cheats => CheatsAvailable,
            Section.Players or Section.World or Section.Chat => networked,
            Section.Everyone => networked && session.IsAdmin,
            Section.Bans => networked && session.CanManageBans,
            Section.Log => networked && session.CanReadServerLog,
            _ => false,
        };
    }

    private (Section Section, string Label, string Icon)[] Sections(GameSession session)
    {
        // The player count is shown only for a networked session with at least one player.
        int players = session != null && session.IsNetworked ? session.Players().Count : 0;
        // Array order is the navigation order. Unavailable sections are dropped, and Settings is
        // added separately.
        return Array.FindAll(
        [
            (Section.Flight, Loc.T("FLIGHT"), LucideIcons.Rocket),
            (Section.Players,
                players > 0 ? Loc.F("PLAYERS · {0}", players) : Loc.T("PLAYERS"),
                LucideIcons.Users),
            (Section.Everyone, Loc.T("EVERYONE"), LucideIcons.Crown),
            (Section.World, Loc.T("WORLD"), LucideIcons.Globe),
            (Section.Chat, Loc.T("CHAT"), LucideIcons.MessageSquare),
            (Section.Vessels, Loc.T("VESSELS"), LucideIcons.Satellite),
            (Section.Teleport, Loc.T("TELEPORT"), LucideIcons.MapPin),
            (Section.Tools, Loc.T("TOOLS"), LucideIcons.Wrench),
            (Section.Cheats, Loc.T("CHEATS"), LucideIcons.Sparkles),
            (Section.Bans, Loc.T("BANS"), LucideIcons.ShieldBan),
            (Section.Log, Loc.T("SERVER LOG"), LucideIcons.ScrollText),
        ], s => SectionAvailable(s.Item1));
    }

    private void BuildNavigation(GameSession session)
    {
        ClearChildren(_nav);
        ClearChildren(_tabs);
        var host = _rail ? (Container)_nav : _tabs;
        foreach (var section in Sections(session))
        {
            Section value = section.Section;
            host.AddChild(NavButton(section.Label, section.Icon, value == _section, () => SelectSliding(value)));
        }
        var settings = NavButton(Loc.T("SETTINGS"), LucideIcons.Settings, _section == Section.Settings, OpenSettings);
        if (_rail)
        {
            // The expanding spacer pushes Settings to the bottom of the rail.
            _nav.AddChild(new Control { SizeFlagsVertical = Control.SizeFlags.ExpandFill, MouseFilter = Control.MouseFilterEnum.Ignore });
            _nav.AddChild(settings);
        }
        else
        {
            _tabs.AddChild(settings);
        }
    }

    private Button NavButton(string label, string icon, bool selected, System.Action onPressed)
    {
        var button = UiKit.NavItem(label, icon, selected, onPressed, _rail);
        button.TooltipText = label;
        if (_rail) return button;
        button.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
        // Deferred because the button was just added and has no layout yet. Revealing it now would
        // scroll to the wrong place.
        if (selected)
            Callable.From(() => _tabsScroll.RevealHorizontal(button)).CallDeferred();
        return button;
    }

    private void Select(Section section)
    {
        // Reselecting the current section does nothing, so its page is not left, rebuilt and
        // scrolled back to the top.
        if (_section == section) return;
        // Leave runs before _section changes, so it sees the section being left.
        LeaveSection(_section);
        _section = section;
        _enteredSection = true;
        _openPowersFor = null;
        RebuildPageAtTop();
    }

    private void BuildFlightPage(GameSession session, bool networked)
    {
        // Two columns only on a wide, landscape layout.
        _groups.Columns = _wide && !AppTheme.IsPortrait ? 2 : 1;
        int gap = Mathf.RoundToInt(AppTheme.S(16));
        _groups.AddThemeConstantOverride("h_separation", gap);
        _groups.AddThemeConstantOverride("v_separation", gap);
        _flightPage.AddThemeConstantOverride("separation", Mathf.RoundToInt(AppTheme.S(12)));

        // When the world is frozen or the layout is wide, the summary describes the page, with
        // different wording online and offline. Otherwise it warns that the world keeps running.
        StylePageHeading(_flightPage.GetNode<VBoxContainer>("PageHeading"), _flightTitle, _flightSummary,
            Loc.T("FLIGHT"), _worldFrozen || _wide
                ? networked ? Loc.T("This craft and leaving the world.")
                    : Loc.T("This craft, saves and rewind, and leaving the flight.")
                : Loc.T("The world keeps running while this menu is open."));
        _flightPage.GetNode<Control>("HeadingGap").CustomMinimumSize = new Vector2(0, AppTheme.S(0));
        var sideRoot = _groups.GetNode<VBoxContainer>("Side");
        StyleGroup(sideRoot, gap);
        StyleGroup(_groups.GetNode<VBoxContainer>("Flight"));
        StyleGroup(sideRoot.GetNode<VBoxContainer>("Session"));
        StyleGroup(sideRoot.GetNode<VBoxContainer>("Session/ManualSaves"));
        StyleGroup(sideRoot.GetNode<VBoxContainer>("Session/Recovery"));
        StyleGroup(sideRoot.GetNode<VBoxContainer>("Leave"));

        bool manualSaves = CanUseManualSaves?.Invoke() ?? true;
        // Saves and rewind are hidden in a networked session. Manual saves can be hidden
        // separately while rewind stays, and the heading follows.
        sideRoot.GetNode<Control>("Session").Visible = !networked;
        sideRoot.GetNode<Control>("Session/ManualSaves").Visible = manualSaves;
        sideRoot.GetNode<Label>("Session/Heading").Text = UiKit.SectionText(manualSaves ? Loc.T("SAVES & REWIND") : Loc.T("REWIND"));
        Row(sideRoot, "Session/ManualSaves/Save", LucideIcons.Save, Loc.T("Save"));
        Row(sideRoot, "Session/ManualSaves/Load", LucideIcons.FolderOpen, Loc.T("Load"));
        Row(sideRoot, "Session/Recovery/Undo10", LucideIcons.Rewind, Loc.T("Undo 10 s"));
        Row(sideRoot, "Session/Recovery/Undo30", LucideIcons.History, Loc.T("Undo 30 s"));
        var reassembleButton = Row(sideRoot, "Session/Recovery/RevertFlight", LucideIcons.RotateCcw, Loc.T("Revert flight"));
        reassembleButton.Visible = !networked && ((CanRevertToLaunch?.Invoke() ?? false) || (CanRevertToBuild?.Invoke() ?? false));
        reassembleButton.TooltipText = Loc.T("Restore the world and its funds to the launch or before it.");

        // A vessel belonging to another player can only be watched: everything
        // here would launch, change, or abandon someone else's flight.
        bool builderOpen = CanOpenBuilder?.Invoke() ?? true;
        var craft = World != null && World.HasActiveVessel ? World.ActiveVessel : null;
        // Without a session, remote control falls back to the craft's own Remote flag.
        bool ownCraft = craft != null && !(session?.IsRemotelyControlled(craft) ?? craft.Remote);
        _shownCraftActions = CraftActionsNow();
        bool buildable = ownCraft && _shownCraftActions;
        bool missionAttempt = IsIsolatedMission && builderOpen;

        var flightGroup = _groups.GetNode<VBoxContainer>("Flight");
        // Label priority is assignment, then contract program, then training, then plain missions.
        var missionsButton = Row(flightGroup, "Missions", LucideIcons.Flag,
            World?.Progression.IsAssignment ?? false ? Loc.T("Assignment goals")
                : World?.Progression.Program != null ? Loc.T("Contract goals")
                : World?.Progression.IsTraining ?? false ? Loc.T("Current lesson")
                : Loc.T("Missions"));
        missionsButton.Visible = World?.Progression.IsAssignment == true || World?.Progression.IsTraining == true
            || (World != null && ProgramAccess.HasSurface(World));
        var programButton = Row(flightGroup, "ProgramHQ", LucideIcons.Rocket, Loc.T("Program HQ"));
        programButton.Visible = networked && !IsBuilderTestFlight && !IsIsolatedMission && OnReturnToProgram != null
            && World != null && ProgramAccess.CanOpen(World, networked, SaveName?.Invoke());
        programButton.TooltipText = networked ? Loc.T("Open the shared program without leaving the multiplayer world.")
            : Loc.T("Save this world and open its research, missions and fleet.");
        var recoverButton = Row(flightGroup, "Recover", LucideIcons.Download,
            craft != null && craft.Kind == VesselKind.Astronaut ? Loc.T("Recover astronaut")
                : Loc.T("Recover craft"));
        recoverButton.Visible = !IsBuilderTestFlight && !IsIsolatedMission && craft != null && ownCraft && OwnsRecoveryCrew(craft)
            && RecoveryAssessment.CanRecover(World, craft, LaunchBodyId?.Invoke());
        recoverButton.TooltipText = Loc.T("Review this flight and safely return its crew and vehicle.");
        var rebuildButton = Row(flightGroup, "Rebuild", LucideIcons.Hammer, Loc.T("Rebuild"));
        rebuildButton.Visible = buildable && builderOpen && !IsIsolatedMission;
        rebuildButton.TooltipText = Loc.T("Edit this rocket in the builder. It is replaced when you launch again.");
        var launchButton = Row(flightGroup, "Launch", LucideIcons.Rocket, Loc.T("New rocket"));
        launchButton.Visible = builderOpen && (!IsIsolatedMission || World?.Progression.Mode == GameMode.Training);
        launchButton.TooltipText = Loc.T("Open the builder. This rocket stays in the world.");
        var missionLabReturnButton = Row(flightGroup, "MissionLab", LucideIcons.Terminal, Loc.T("Back to Mission Lab"));
        missionLabReturnButton.Visible = !IsBuilderTestFlight && MissionLabHandoff.ReturnToStudioMission != null;
        string elsewhere = IsIsolatedMission ? null : RelaunchElsewhere?.Invoke();
        var restartButton = Row(flightGroup, "Relaunch", LucideIcons.RotateCcw,
            World?.Progression.IsAssignment == true ? Loc.T("Restart sponsored flight")
                : World?.Progression.Mode == GameMode.Training ? Loc.T("Restart lesson")
                : IsIsolatedMission ? Loc.T("Restart mission")
                : elsewhere != null ? Loc.F("Relaunch at {0}", elsewhere)
                : Loc.T("Relaunch"), destructive: true);
        // Assignments and Playground lessons can always restart. Otherwise restart needs an own,
        // buildable craft outside an isolated mission with the builder open.
        restartButton.Visible = !IsBuilderTestFlight && (World?.Progression.IsAssignment == true || World?.Progression.Mode == GameMode.Training || (buildable && !missionAttempt));
        restartButton.TooltipText = IsIsolatedMission
            ? Loc.T("Back to the mission's starting state. This attempt is discarded.")
            : elsewhere != null
            ? Loc.F("A fresh copy of this rocket on the launch pad at {0}. This craft is removed.", elsewhere)
            : Loc.T("A fresh copy of this rocket on the pad. This craft is removed.");
        // The whole group hides when none of its rows is visible.
        flightGroup.Visible = missionsButton.Visible
            || programButton.Visible
            || recoverButton.Visible || rebuildButton.Visible || launchButton.Visible
            || missionLabReturnButton.Visible || restartButton.Visible;

        ClearChildren(_craftStatus);
        StyleGroup(_craftStatus);
        if (networked) BuildCraftStatus(_craftStatus, session);
        // The status box shows only if BuildCraftStatus added something, which happens only in a
        // networked session.
        _craftStatus.Visible = _craftStatus.GetChildCount() > 0;
    }

    private static Button Row(Node parent, string path, string icon, string label, bool destructive = false)
    {
        var button = parent.GetNode<Button>(path);
        UiKit.ApplyActionRow(button, icon, label, destructive);
        return button;
    }

    private static void StyleGroup(BoxContainer group, int? separation = null)
    {
        // Groups default to a tight S(2) gap unless a separation is given.
        group.AddThemeConstantOverride("separation", separation ?? Mathf.RoundToInt(AppTheme.S(2)));
        var heading = group.GetNodeOrNull<Label>("Heading");
        if (heading != null)
            UiKit.ApplySectionLabel(heading, false);
    }

    private static void StylePageHeading(BoxContainer box, Label title, Label summary, string titleText, string summaryText)
    {
        box.AddThemeConstantOverride("separation", Mathf.RoundToInt(AppTheme.S(4)));
        title.Text = titleText ?? "";
        // A null title hides the title label. The heading box hides when there is neither a title
        // nor a summary.
        title.Visible = titleText != null;
        box.Visible = titleText != null || !string.IsNullOrEmpty(summaryText);
        UiKit.ApplyHeadingLabel(title, 14, AppTheme.TitleText, true);
        summary.Text = summaryText ?? "";
        UiKit.ApplyBodyLabel(summary, 12, AppTheme.TextSecondary);
        summary.AutowrapMode = TextServer.AutowrapMode.WordSmart;
        summary.Visible = !string.IsNullOrEmpty(summaryText);
    }

    private void AddPageHeading(string title, string summary = null)
    {
        var heading = new VBoxContainer { SizeFlagsHorizontal = Control.SizeFlags.ExpandFill };
        var titleLabel = new Label();
        var summaryLabel = new Label { SizeFlagsHorizontal = Control.SizeFlags.ExpandFill };
        heading.AddChild(titleLabel);
        heading.AddChild(summaryLabel);
        StylePageHeading(heading, titleLabel, summaryLabel, title, summary);
        var margin = new MarginContainer { SizeFlagsHorizontal = Control.SizeFlags.ExpandFill };
        margin.AddThemeConstantOverride("margin_bottom", Mathf.RoundToInt(AppTheme.S(12)));
        margin.AddChild(heading);
        _pageSlot.AddChild(margin);
    }

    private VBoxContainer PageGroup(string caption = null)
    {
        var group = new VBoxContainer { SizeFlagsHorizontal = Control.SizeFlags.ExpandFill };
        if (caption != null) group.AddChild(UiKit.SectionLabel(caption, false));
        StyleGroup(group);
        _pageSlot.AddChild(group);
        return group;
    }

    private void CopyRoomCode()
    {
        // With no code to copy, the same chip opens the sharing dialog instead.
        if (_roomCodeToCopy == null)
        {
            // On a direct host this chip is the network sharing button.
            OpenSessionSharing();
            return;
        }
        DisplayServer.ClipboardSet(_roomCodeToCopy);
        var label = RoomCodeLabel();
        if (label == null) return;
        string before = label.Text;
        label.Text = CopiedLabel;
        _host.GetTree().CreateTimer(1.2).Timeout += () =>
        {
            // Restore only if the label still exists and still shows the copied text. A redress or
            // other change in the meantime is not overwritten. A second press within 1.2 s records
            // the copied text as "before", but this check makes its timer do nothing.
            if (GodotObject.IsInstanceValid(label) && label.Text == CopiedLabel) label.Text = before;
        };
    }

    private void OpenSessionSharing()
    {
        // Only one sharing dialog at a time. A second open while it is alive does nothing.
        if (_sharingModal != null && GodotObject.IsInstanceValid(_sharingModal))
            return;
        var session = Bootstrap.Session;
        if (session == null || !session.IsNetworked) return;
        var modal = UiModal.Open(_buttonLayer, Loc.T("SHARE SESSION"), 460);
        _sharingModal = modal;
        bool dismissed = false;
        // Closed sets the flag that the async handler checks after its await. It clears
        // _sharingModal only if a newer dialog has not already replaced this one.
        modal.Closed += () =>
        {
            dismissed = true;
            if (ReferenceEquals(_sharingModal, modal)) _sharingModal = null;
            _publishRoomButton = null;
        };
        modal.Content.AddChild(UiKit.BodyLabel(
            session.Hosting
                ? Loc.T("Create a room code so friends can join this world from another network. Current players stay connected.")
                : Loc.F("This is a direct session. Ask the host to create a room code from {0} to invite friends on another network.", ShareCaption),
            12,
            AppTheme.TextSecondary));

        // Port errors only concern a server running on this machine, so they show only when the
        // session is hosted here.
        if (session.HostedHere != null && LocalServer.PortError is string portError)
        {
            modal.Content.AddChild(UiKit.SectionLabel(Loc.T("SAME WI-FI"), false));
            modal.Content.AddChild(UiKit.BodyLabel(Loc.T(portError), 12, AppTheme.Warning));
        }

        var addressHost = session.Host ?? session.HostedHere;
        if (addressHost?.DirectPort is int port)
        {
            modal.Content.AddChild(UiKit.SectionLabel(Loc.T("SAME WI-FI"), false));
            modal.Content.AddChild(UiKit.BodyLabel(
                Loc.T("On the other device, use MULTIPLAYER → JOIN BY ADDRESS and enter this computer's address with its port. Your firewall must allow the connection."),
                12,
                AppTheme.TextSecondary));
            var addresses = new System.Collections.Generic.HashSet<string>();
            foreach (string raw in IP.GetLocalAddresses())
            {
                if (!System.Net.IPAddress.TryParse(raw, out System.Net.IPAddress address)
                    || address.AddressFamily != System.Net.Sockets.AddressFamily.InterNetwork)
                    continue;
                if (System.Net.IPAddress.IsLoopback(address)) continue;
                byte[] bytes = address.GetAddressBytes();
                if (bytes[0] == 0 || (bytes[0] == 169 && bytes[1] == 254)) continue;
                string endpoint = $"{raw}:{port}";
                if (!addresses.Add(endpoint)) continue;
                modal.Content.AddChild(UiKit.DialogButton(
                    Loc.F("COPY {0}", endpoint),
                    () => DisplayServer.ClipboardSet(endpoint),
                    false,
                    false,
                    false));
            }
            // If no usable address remains, ask the user to connect and give the port to append by
            // hand.
            if (addresses.Count == 0)
                modal.Content.AddChild(UiKit.BodyLabel(
                    Loc.F("No network address found. Connect to Wi-Fi, then share your computer's IP address followed by :{0}.", port),
                    12,
                    AppTheme.TextSecondary));
        }

        var status = UiKit.BodyLabel("", 12, AppTheme.TextSecondary);
        modal.Content.AddChild(status);
        modal.AddAction(Loc.T("CLOSE"), modal.Close);

        var host = session.Host ?? session.HostedHere;
        // With neither a host nor a local server, only CLOSE is offered and the body text explains
        // whom to ask.
        if (host == null) return;
        var publish = modal.AddAction(Loc.T("CREATE ROOM CODE"), null, primary: true);
        _publishRoomButton = publish;
        // The publish latch lives on the controller, not the dialog. Reopening the dialog during a
        // request shows the button disabled until that request returns.
        publish.Disabled = _publishingRoom;
        if (_publishingRoom)
        {
            status.Text = Loc.T("The previous room request is finishing. Please wait.");
        }
#if GARLEZA_OTHER_VERSION
        publish.Pressed += async () =>
        {
            // The press may come after the session or host has gone. It may also come while a
            // request started from an earlier dialog is still running, since the latch outlives
            // the dialog.
            if (_publishingRoom || !GodotObject.IsInstanceValid(session) || !GodotObject.IsInstanceValid(host) || !host.IsConnected)
            {
                if (!GodotObject.IsInstanceValid(host) || !host.IsConnected)
                    status.Text = Loc.T("Session has ended.");
                return;
            }
            _publishingRoom = true;
            publish.Disabled = true;
            status.Text = Loc.T("Requesting a room code…");
            try
            {
                var published = await host.PublishBrokeredRoomAsync();
                // The dialog may have been closed, replaced, or freed while the request was
                // awaited. Only write to its status when it is still the current one.
                if (dismissed
                    || !ReferenceEquals(_sharingModal, modal)
                    || !GodotObject.IsInstanceValid(modal)
                    || !GodotObject.IsInstanceValid(status)
                    || !GodotObject.IsInstanceValid(host))
                {
                    return;
                }
                status.Text = published ? Loc.T("Room code created. Share it with friends.") : Loc.T("Could not create a room code. Check the connection and try again.");
                if (published && host.RoomCode is string roomCode)
                    CelebratePublishedRoom(roomCode);
            }
            catch (Exception caught)
            {
                // The connection work is asynchronous: a reload may discard
                // this modal and group while it is in flight.
                if (dismissed
                    || !ReferenceEquals(_sharingModal, modal)
                    || !GodotObject.IsInstanceValid(modal)
                    || !GodotObject.IsInstanceValid(status)
                    || !GodotObject.IsInstanceValid(host))
                    return;
                status.Text = Loc.T("Online play is not configured.");
                GD.PrintErr("Could not publish a room code: " + caught.Message);
            }
            finally
            {
                // Only drop the latch once the request really returned. A
                // dismissed modal must not invite a second concurrent request.
                _publishingRoom = false;
                // The latch is always dropped here. The button is re-enabled whether or not this
                // dialog is still current.
                if (!dismissed
                    && ReferenceEquals(_sharingModal, modal)
                    && GodotObject.IsInstanceValid(modal)
                    && GodotObject.IsInstanceValid(publish))
                    publish.Disabled = _publishingRoom;
                else if (GodotObject.IsInstanceValid(publish))
                    publish.Disabled = false;
                // Forget the button only if a newer dialog has not already taken the field.
                if (ReferenceEquals(_publishRoomButton, publish))
                    _publishRoomButton = null;
            }
        };
#else
        // The request runs in the publisher; it writes to this dialog only while the dialog is
        // still the current one.
        publish.Pressed += new RoomPublisher
        {
            owner = this,
            publish = publish,
            status = status,
            host = host,
            modal = modal,
            stillCurrent = () => !dismissed
                && ReferenceEquals(_sharingModal, modal)
                && GodotObject.IsInstanceValid(modal)
                && GodotObject.IsInstanceValid(status),
        }.PublishRoom;
#endif
    }
}
