using System.Globalization;
using System.Text.Json;
using Godot;
using GarleZa.Core.Rocket.Blueprint;
using GarleZa.Core.Rocket.Parts;
using GarleZa.Core.Scripting;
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

    static string ReadStringArg(JsonElement data, string key) =>
        data.TryGetProperty(key, out JsonElement e) ? e.GetString() : null;

    /// <summary>
    /// A missing key gives the fallback, but a present value that is not a JSON integer in Int32
    /// range throws.
    /// </summary>
    static int ReadIntArg(JsonElement data, string key, int fallback) =>
        data.TryGetProperty(key, out JsonElement e) ? e.GetInt32() : fallback;

    /// <summary>
    /// An absent key counts as false. A non-boolean value throws.
    /// </summary>
    static bool ReadBoolArg(JsonElement data, string key) =>
        data.TryGetProperty(key, out JsonElement e) && e.GetBoolean();

    /// <summary>
    /// Null means the key is absent, so callers can tell it apart from an explicit 0.
    /// </summary>
    static double? ReadDoubleArg(JsonElement data, string key) =>
        data.TryGetProperty(key, out JsonElement e) ? e.GetDouble() : null;

    internal static ProgramEventStack BuildEventStack(
        string id, string name, ProgramColor color, params ProgramBlock[] blocks)
    {
        return new ProgramEventStack(id, name, ProgramEventKind.Custom, blocks,
            label: name, color: color);
    }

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
        // With no flight scene found, this does nothing and reports no failure.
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

    void FailUnlessModalBlocking()
    {
        if (UiModal.IsBlockingInput)
        {
            return;
        }
        Fail("UI inspection: save overflow opened Resume");
    }

    /// <summary>
    /// A missing index or text that fails to parse gives 0.0. Parsing uses the invariant culture,
    /// so "1.5" reads the same under any system locale.
    /// </summary>
    static double HoldArg(string[] holdArgs, int i) =>
        i < holdArgs.Length &&
        double.TryParse(holdArgs[i], NumberStyles.Float, CultureInfo.InvariantCulture, out double value)
            ? value
            : 0.0;
}
