/*
 * Supplies small building blocks: readers for optional typed arguments in a JSON command object,
 * constructors for program event stacks and grid parts, and thin forwarders that run dev hooks on
 * the flight scene's controller. The forwarders silently do nothing when FindFlightScene returns
 * null, while the multiplayer helpers report a missing scene or refusal through Fail.
 */
using System.Globalization;
using System.Text.Json;
using Godot;
using GarleZa.Core.Rocket.Blueprint;
using GarleZa.Core.Rocket.Parts;
using GarleZa.Core.Scripting;
using GarleZa.Engine;
using GarleZa.Net;
using GarleZa.UI;

namespace GarleZa.Dev;

// Small constructors and parsing helpers.
public partial class UiInspectionHarness
{
    string _state = "idle";
    int _frameCountdown = -1;
    int _waitFrames = 60;
    Vector2I _size = new Vector2I(1280, 720);
    double _mapZoomOut = 1.0;

    /// <summary>
    /// A missing key gives null; a present value that is neither a string nor JSON null makes
    /// GetString throw.
    /// </summary>
    static string ReadStringArg(JsonElement data, string key) =>
        data.TryGetProperty(key, out JsonElement e) ? e.GetString() : null;

    /// <summary>
    /// Only a missing key falls back; a present non-integer value throws instead of using the
    /// fallback.
    /// </summary>
    static int ReadIntArg(JsonElement data, string key, int fallback) =>
        data.TryGetProperty(key, out JsonElement e) ? e.GetInt32() : fallback;

    /// <summary>
    /// A missing key reads as false, the same as an explicit false.
    /// </summary>
    static bool ReadBoolArg(JsonElement data, string key) =>
        data.TryGetProperty(key, out JsonElement e) && e.GetBoolean();

    /// <summary>
    /// Returns null rather than 0 when absent, so callers can tell "not given" from zero.
    /// </summary>
    static double? ReadDoubleArg(JsonElement data, string key) =>
        data.TryGetProperty(key, out JsonElement e) ? e.GetDouble() : null;

    internal static ProgramEventStack BuildEventStack(
        string id, string name, ProgramColor color, params ProgramBlock[] blocks)
    {
        // Each stack built here is an OnPlayerSignal stack whose message is its own name.
        return new ProgramEventStack(id, name, ProgramEventKind.OnPlayerSignal, blocks,
            message: name, color: color);
    }

    /// <summary>
    /// Size and variant come from the catalog choice, so only position, layer and tint vary per
    /// call; with caseKey "layerjointflat" a requested layer 2 still becomes 0.
    /// </summary>
    static GridPart BuildGridPart(string caseKey, string id, PartChoice catalog, int x, int y,
        int layer = 0, int? tint = null) =>
        new GridPart()
        {
            InstanceId = id,
            CatalogId = catalog.CatalogId,
            GridX = x,
            GridY = y,
            WidthMetres = catalog.Width,
            HeightMetres = catalog.Height,
            VariantId = catalog.VariantId,
            // A flat layer joint always sits on layer 0.
            Layer = caseKey == "layerjointflat" ? 0 : layer,
            TintRgb = tint,
        };

    void RemoveOtherFlightVessels()
    {
        FindFlightScene()?.Controller.DevRemoveOtherVessels();
    }

    void OpenFlightEvaDraft()
    {
        FindFlightScene()?.Controller.DevOpenEvaDraft();
    }

    void DrawFlightSidearm()
    {
        FindFlightScene()?.Controller.DevDrawSidearm();
    }

    void FireFlightSidearm()
    {
        FindFlightScene()?.Controller.DevFireSidearm();
    }

    void ReportFailure(string message)
    {
        Fail(message);
    }

    void ShowFlightSurveyStatus()
    {
        FindFlightScene()?.Controller.DevSurveyStatus();
    }

    // The EVA draft preset an "eva-draft-preset:" shot opens once its timer fires.
    string _draftPreset;

    void DevOpenDraftPreset()
    {
        FindFlightScene()?.Controller.DevEvaDraftPreset(_draftPreset);
    }

    void DevBagAll(string catalogIds)
    {
        FindFlightScene()?.Controller.DevFillEvaBag(catalogIds);
    }

    /// <summary>
    /// A multiplayer shot over the flight with the pause menu closed: the chat panel, the feed of
    /// recent lines, or an orbital strike on the first guest.
    /// </summary>
    void DevShowMpOverlay(FlightScene flight, PauseOverlay pause, string action)
    {
        if (!GodotObject.IsInstanceValid(flight)) { Fail($"UI inspection: no FlightScene for {action}"); return; }
        // Chat returns early, before the pause is closed or the presence overlay is ensured.
        if (action == "flight-mp-chat")
        {
            flight.Controller.DevOpenChat();
            return;
        }
        flight.Controller.DevClosePause();
        flight.Controller.DevEnsurePresenceOverlay();
        // Other actions stop here, after the overlay is shown.
        if (action != "flight-mp-strike") return;
        GameSession session = flight.Controller.DevSession;
        // Only the first player that is not self is targeted; the loop returns after that attempt
        // whether or not it was refused.
        foreach (GameSession.PlayerRow row in session.Players())
        {
            if (row.IsSelf) continue;
            // A non-empty string from UsePower is the refusal reason.
            if (session.UsePower(PlayerPowers.Strike, row.Id) is { Length: > 0 } refusal)
                Fail($"UI inspection: strike refused: {refusal}");
            return;
        }
        // Reached only when the player list is empty or holds only self.
        Fail("UI inspection: no guest to strike");
    }

    /// <summary>A "flight-pause-mp-…" shot: the pause menu's page named after the prefix, the
    /// players page for the bare "flight-pause-mp".</summary>
    void DevOpenMpPauseSection(FlightScene flight, PauseOverlay pause, string action)
    {
        const string prefix = "flight-pause-mp-";
        if (!GodotObject.IsInstanceValid(pause)) { Fail($"UI inspection: no PauseOverlay for {action}"); return; }
        // "flight-pause-mp-chat" opens "chat"; the bare "flight-pause-mp" lacks the trailing dash,
        // so it opens "players".
        pause.Controller.DevOpenSection(action.StartsWith(prefix, StringComparison.Ordinal) ? action[prefix.Length..] : "players");
    }

    void FailUnlessModalBlocking()
    {
        // Succeeds silently while a modal blocks input; otherwise the failure is raised.
        if (UiModal.IsBlockingInput)
        {
            return;
        }
        Fail("UI inspection: save overflow opened Resume");
    }

    /// <summary>
    /// With holdArgs ["2.5"], index 0 gives 2.5; index 1 (out of range) or an unparseable entry
    /// gives 0.0.
    /// </summary>
    static double HoldArg(string[] holdArgs, int i) =>
        i < holdArgs.Length &&
        double.TryParse(holdArgs[i], NumberStyles.Float, CultureInfo.InvariantCulture, out double value)
            ? value
            : 0.0;
}
