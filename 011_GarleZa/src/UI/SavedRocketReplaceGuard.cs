using System;
using System.Collections.Generic;
using Godot;
using Core = GarleZa.Core;
using Mods = GarleZa.Mods;
using GarleZa.Engine.Audio;

namespace GarleZa.UI;

/// <summary>
/// The check a save runs before it writes a rocket over one already held under
/// the same name. When the rocket on disk holds parts from installed mods, the
/// player is asked to confirm before it is replaced. The check lives here once
/// so every builder answers the question the same way.
/// </summary>
internal static class SavedRocketReplaceGuard
{
    private static readonly Mods.ModStore Library = new(null, "mods");

    /// <summary>
    /// Each call takes a new number. An asynchronous check whose number is no longer current drops
    /// its result.
    /// </summary>
    private static int _request;
    private static Action<bool>? _shownChecking;
    private static Node? _shownCheckingHost;

    /// <summary>
    /// Fill the library in ahead of the save, so pressing Save does not have
    /// to wait for reading the library.
    /// </summary>
    public static void Prefetch() => Library.Prefetch();

    /// <summary>
    /// Judge whether writing onto the rocket already on disk should warn,
    /// then carry on. <paramref name="proceed"/> is not called when a newer
    /// request replaced this one, the host was freed, the name changed in
    /// the meantime, or the warning was cancelled.
    /// </summary>
    public static void BeforeReplacing(
        Node host,
        Core.Rocket.Blueprint.GridBlueprint onDisk,
        string name,
        Func<string> currentName,
        Action<bool> checking,
        Action renamed,
        Action<bool> proceed)  // called with true only after the warning was accepted
    {
        // Taking a new number first makes any check still running stale, and the checking state an
        // earlier request showed is turned off.
        int request = ++_request;
        ClearShownChecking();
        // When the rocket on disk needs no mod check, this carries on at once without scanning the
        // library.
        if (!Mods.SavedRocketReplaceCheck.NeedsModCheck(onDisk))
        {
            proceed(false);
            return;
        }

        CheckThenProceed(request, host, onDisk, name, currentName, checking, renamed, proceed);
    }

    /// <summary>
    /// The caller does not wait on this. Results arrive later through the callbacks, and the
    /// exceptions the scan throws are caught here.
    /// </summary>
    private static async void CheckThenProceed(
        int request,
        Node host,
        Core.Rocket.Blueprint.GridBlueprint onDisk,
        string name,
        Func<string> currentName,
        Action<bool> checking,
        Action renamed,
        Action<bool> proceed)
    {
        // Show the checking state only when the scan is not cached yet.
        if (!Library.IsScanCached)
        {
            checking(true);
            _shownChecking = checking;
            _shownCheckingHost = host;
        }

        IReadOnlyList<Mods.HeldModPart>? held;
        try
        {
            Mods.LibraryScan scan = await Library.ScanAsync();
            held = Mods.InstalledModParts.HeldBy(onDisk, scan.Mods);
        }
        catch (Exception ex)
        {
            // If the scan fails, held stays null and Warning decides from that.
            GD.PushWarning("blueprint save: could not list installed mods: " + ex.Message);
            held = null;
        }

        // For a stale request, the newer call has already cleared the checking state. For a freed
        // host, ClearShownChecking skips the callback on a later call.
        if (request != _request || !GodotObject.IsInstanceValid(host))
            return;
        ClearShownChecking();
        // If the name was edited during the scan, the save is abandoned through renamed rather
        // than written under the old name.
        if (currentName() != name)
        {
            renamed();
            return;
        }

        string? warning = Mods.SavedRocketReplaceCheck.Warning(name, onDisk, held);
        if (warning is null)
        {
            proceed(false);
            return;
        }

        // proceed runs only from accepting the dialog. Cancelling calls nothing.
        UiModal.Confirm(
            host,
            Mods.SavedRocketReplaceCheck.Title,
            warning,
            Mods.SavedRocketReplaceCheck.AcceptLabel,
            () => { UiAudio.Instance?.PlayClick(); proceed(true); },
            true);
    }

    /// <summary>
    /// Turn off a checking state that was shown, if its host is still alive.
    /// </summary>
    private static void ClearShownChecking()
    {
        // The fields are cleared before apply runs, so the stored state is dropped even when its
        // host has been freed.
        Action<bool>? apply = _shownChecking;
        Node? host = _shownCheckingHost;
        _shownChecking = null;
        _shownCheckingHost = null;
        if (apply is not null && GodotObject.IsInstanceValid(host))
            apply(false);
    }
}
