/*
 * Nested helper classes for the pause overlay keep the state that one dialog, player row, rules
 * panel, chat field or teleport pick needs, and each exposes small methods that call back into the
 * owning PauseOverlayController or the GameSession. RoomPublisher runs an asynchronous chain that
 * creates a relay room and attaches it to the session host, guarded by the owner's _publishingRoom
 * flag. RenameActions and ChatActions validate text before they change the session or the stored
 * chat draft. AnalyticsNoticeDialog builds a separate modal layer that records the player's
 * analytics choice in the shared settings.
 */
using System;
using System.Collections.Generic;
using GarleZa.Community;
using GarleZa.Core.Sim;
using GarleZa.Engine;
using GarleZa.Net;
using Godot;

namespace GarleZa.UI;

internal sealed partial class PauseOverlayController
{
    private sealed partial class RoomPublisher
    {
        // The dialog a room is published from: the overlay, its key and status line, the host
        // the room is attached to, and whether the dialog is still the current one.
        public PauseOverlayController owner;
        public Button publish;
        public Label status;
        public SessionHost host;
        public UiModal modal;
        public Func<bool> stillCurrent;

        /// <summary>
        /// Runs relay creation, then room code, then host transport, then attach; any exception
        /// lands in the catch, and the finally always clears the busy flag.
        /// </summary>
        internal async void PublishRoom()
        {
            // The flag lives on the owner, so a second press while a publish is in progress does
            // nothing.
            if (owner._publishingRoom)
                return;
            owner._publishingRoom = true;
            publish.Disabled = true;
            status.Text = Loc.T("Creating a room...");
            RelayHostListener listener = null;
            try
            {
                var relay = await MultiplayerRelay.CreateAsync();
                // Each await can resume after the overlay's state has changed, so stillCurrent() is checked
                // again before every next step.
                if (!stillCurrent())
                    return;
                var code = await relay.CreateRoomAsync();
                if (!stillCurrent())
                    return;
                var transport = await relay.OpenHostAsync(code, host.HostName, TimeSpan.FromSeconds(10));
                // Besides the open transport, the listener gets a callback that opens a fresh host
                // transport for the same room code and host name, again with a 10 second timeout.
                listener = new RelayHostListener(transport, async () => await relay.OpenHostAsync(code, host.HostName, TimeSpan.FromSeconds(10))) { Log = GD.Print };
                if (!stillCurrent())
                    return;
                // On refusal the listener is still held locally, so the finally block closes it.
                if (!host.TryAttachRoom(code, listener))
                {
                    status.Text = Loc.T("This session can no longer create a room.");
                    return;
                }
                // The host owns the listener after a successful attach; clearing the local
                // reference keeps the finally block from closing it.
                listener = null;
                modal.Close();
                owner.RebuildLater();
            }
            catch (Exception)
            {
                // A failure after the dialog was replaced leaves the newer dialog's status
                // untouched.
                if (stillCurrent())
                    status.Text = Loc.T("Could not create a room. Check your connection and try again. Current players are still connected.");
            }
            finally
            {
                listener?.Close();
                owner._publishingRoom = false;
                // The button may already be freed by a rebuild, so it is re-enabled only while it
                // is still a valid Godot object.
                if (owner._publishRoomButton != null && GodotObject.IsInstanceValid(owner._publishRoomButton))
                    owner._publishRoomButton.Disabled = false;
            }
        }
    }
    private sealed class RenameActions
    {
        public PauseOverlayController owner;
        public LineEdit edit;
        public Label hint;
        public GameSession session;
        public UiModal modal;

        internal void ClearRenameModal() { owner._renameModal = null; }
        internal void SaveName()
        {
            if (!PlayerProfile.TryCleanName(edit.Text, out var value, out var message))
            {
                // A blank field is ignored silently instead of showing a validation message.
                if (String.IsNullOrWhiteSpace(edit.Text))
                    return;
                hint.Text = Loc.T(message);
                UiThemeBinding.AddUiColorOverride(hint, "font_color", AppTheme.Warning);
                return;
            }
            var connection = session.Client;
            // A null Client skips this check; only a client that exists but is not Joined blocks
            // the rename.
            if (connection != null && connection.State != SessionClient.Phase.Joined)
            {
                hint.Text = Loc.T("Reconnecting. Save your name again once you are back.");
                UiThemeBinding.AddUiColorOverride(hint, "font_color", AppTheme.Warning);
                return;
            }
            // The cleaned value, not the raw text, is both stored through Bootstrap and sent to
            // the session.
            Bootstrap.Instance?.SetPlayerName(value);
            session.Rename(value);
            modal.Close();
            owner.RebuildLater();
        }
        internal void OnNameSubmitted(string a) { SaveName(); }
    }
    private sealed class PlayerRowActions
    {
        public PauseOverlayController owner;
        public GameSession session;
        public string id;

        internal void Rename() { owner.OpenRename(session); }
        internal void Spectate() { owner.Spectate(session, id); }
        internal void TeleportToPlayer()
        {
            // A non-null result is a message key shown as a notice; the overlay is unpaused
            // whether or not the teleport succeeded.
            var failure = session.TeleportTo(id);
            if (failure != null)
                session.Notify(Loc.T(failure));
            owner.SetPaused(false);
        }
    }
    private sealed class WorldRulesActions
    {
        public GameSession session;
        public SharedWorldRules rules;
        public PauseOverlayController owner;

        /// <summary>
        /// Each toggle sends all four flags: the changed one from the argument, the other three
        /// read from the rules object this helper holds.
        /// </summary>
        internal void ToggleDrills(bool on) { session.SetRules(on, rules.AllowBombs, rules.AllowTakeover, rules.AllowTeleport); }
        internal void ToggleBombs(bool on) { session.SetRules(rules.AllowDrills, on, rules.AllowTakeover, rules.AllowTeleport); }
        internal void ToggleTakeover(bool on) { session.SetRules(rules.AllowDrills, rules.AllowBombs, on, rules.AllowTeleport); }
        internal void ToggleTeleport(bool on) { session.SetRules(rules.AllowDrills, rules.AllowBombs, rules.AllowTakeover, on); }
        /// <summary>
        /// The index maps to the preset array, so index 0 selects DebrisLifetimePresets[0]; an
        /// index outside the array throws.
        /// </summary>
        internal void SelectDebrisLifetime(int i) { session.SetDebrisLifetime(SharedWorldRules.DebrisLifetimePresets[i]); }
        internal void SelectMaxHingeSpeed(int i) { session.SetMaxHingeSpeed(SharedWorldRules.MaxHingeSpeedPresets[i]); }
        internal void ToggleEveryoneCoHost(bool on) { session.SetEveryoneCoHost(on); }
        internal void OpenBans() { owner.Select(Section.Bans); }
        internal void SaveWorld()
        {
            var saved = owner.FindFlightScene()?.Controller.Autosave(synchronous: true);
            // saved is a nullable bool, and only an explicit false shows the failure message;
            // null, from no flight scene, shows "World saved.".
            session.Notify(saved == false ? Loc.T("The world could not be saved.") : Loc.T("World saved."));
        }
        internal void ClearDebris() { session.ClearAllDebris(); owner.RebuildLater(); }
        internal void UnfreezeAll() { session.SetFrozenAll(false); owner.RebuildLater(); }
    }
    private sealed class ChatActions
    {
        public PauseOverlayController owner;
        public LineEdit input;
        public ChatFieldFocus focus;
        public GameSession session;
        public Label refusal;

        internal void StoreDraft(string text) { owner._chatDraft = text; }
        internal void Send()
        {
            // Text that cleans to nothing, such as only spaces, is cleared with the draft and ends
            // typing as EmptyEnter without sending.
            if (ChatText.Clean(input.Text).Length == 0)
            {
                input.Clear();
                owner._chatDraft = "";
                focus?.End(ChatFocusRules.TypingEnd.EmptyEnter);
                return;
            }
            var failure = session.SendChat(input.Text);
            if (failure != null)
            {
                refusal.Text = Loc.T(failure);
                refusal.Visible = true;
                focus?.End(ChatFocusRules.TypingEnd.Refused);
                return;
            }
            input.Clear();
            owner._chatDraft = "";
            focus?.End(ChatFocusRules.TypingEnd.Sent);
        }
        internal void OnSubmitted(string a) { Send(); }
    }
    private sealed class ElsewhereSearch
    {
        public StarSearchPanel.Options elsewhere;
        public PauseOverlayController owner;

        internal IReadOnlyList<SpawnSitePicker.ElsewhereMatch> Search(string query)
        {
            // The search options are built on the first query and cached in the field for later
            // queries.
            return owner.SearchOtherSystems(elsewhere ??= owner.TeleportSearchOptions(), query);
        }
    }
    private sealed class TeleportSystemPick
    {
        public string systemId;
        public string bodyId;
        public PauseOverlayController owner;

        internal void Choose() { owner.ChooseTeleportSystem(systemId, bodyId); }
    }
    private sealed class OtherSystemTeleport
    {
        public TeleportSystemChoice choice;
        public PauseOverlayController owner;

        internal void Teleport(TeleportDestination destination)
        {
            owner.TeleportToOtherSystem(choice, destination);
        }
    }

    enum Section { Flight, Players, Everyone, World, Chat, Vessels, Teleport, Tools, Cheats, Bans, Log, Settings }
}

public static class AnalyticsNoticeDialog
{
    /// <summary>
    /// Does nothing without a Bootstrap instance; unless force is set it also returns once the
    /// stored notice version is 2 or higher.
    /// </summary>
    public static void Show(Node parent, bool force = false)
    {
        var bootstrap = Bootstrap.Instance;
        if (bootstrap == null) return;
        if (!force && bootstrap.Settings.AnalyticsNoticeVersion >= 2) return;

        // The dialog gets its own canvas layer, added to the current scene or, failing that, to
        // the given parent.
        var layer = new CanvasLayer { Layer = 210 };
        (parent.GetTree().CurrentScene ?? parent).AddChild(layer);
        // The backdrop covers the screen but ignores the mouse, so input reaches the modal.
        var backdrop = new ColorRect { MouseFilter = Control.MouseFilterEnum.Ignore };
        backdrop.SetUiColor(AppTheme.Canvas);
        backdrop.SetAnchorsAndOffsetsPreset(Control.LayoutPreset.FullRect);
        layer.AddChild(backdrop);
        var modal = UiModal.Open(layer, Loc.T("PRIVACY & ANALYTICS"), 560);
        // Escape is disabled, so the dialog closes only through a button that calls Close.
        modal.EscapeDismissEnabled = false;
        // Closing the modal frees the whole layer, backdrop included.
        modal.Closed += layer.QueueFree;
        var body = UiKit.BodyLabel(Loc.T("Help improve GarleZa by sharing limited gameplay and performance data. Nothing is sent unless you choose Allow. The data contains no player ID, device ID, save names, content, exact location, or advertising. You can change this anytime in Settings."), 13, AppTheme.TextPrimary);
        body.AutowrapMode = TextServer.AutowrapMode.WordSmart;
        modal.Content.AddChild(body);
        var notice = UiKit.BodyLabel(Loc.T("Read the full data categories, retention periods, and controls online."), 11, AppTheme.TextPrimary);
        notice.AutowrapMode = TextServer.AutowrapMode.WordSmart;
        modal.Content.AddChild(notice);
        modal.AddAction(Loc.T("PRIVACY"), () => OS.ShellOpen("https://studio.example/privacy/"), false);
        // Both choices record version 2 so the notice is not shown again, save settings, and tell
        // the telemetry client the preference changed before closing.
        modal.AddAction(Loc.T("NO THANKS"), () =>
        {
            bootstrap.Settings.AnonymousAnalyticsEnabled = false;
            bootstrap.Settings.AnalyticsNoticeVersion = 2;
            bootstrap.SaveSettings();
            GarleZa.Engine.Telemetry.TelemetryClient.Instance?.PreferenceChanged();
            modal.Close();
        }, false);
        modal.AddAction(Loc.T("ALLOW"), () =>
        {
            bootstrap.Settings.AnonymousAnalyticsEnabled = true;
            bootstrap.Settings.AnalyticsNoticeVersion = 2;
            bootstrap.SaveSettings();
            GarleZa.Engine.Telemetry.TelemetryClient.Instance?.PreferenceChanged();
            modal.Close();
        }, false);
    }
}
