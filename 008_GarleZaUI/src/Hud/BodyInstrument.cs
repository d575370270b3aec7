using Godot;
using GarleZa.Core.Bodies;
using GarleZa.Core.Hud;
using GarleZa.Core.Sim;

namespace GarleZa.UI.Hud;

/// <summary>
/// The body the vessel is at, or one tapped on the map, with its name, radius, surface gravity,
/// atmosphere and sphere of influence. The rows are rewritten only when the body shown changes.
/// </summary>
public sealed class BodyInstrument : IHudInstrument
{
    private DeckRowWriter _rows;
    private int _nameRow, _radiusRow, _gravityRow, _atmosphereRow, _soiRow;
    private CelestialBody _shown;
    // A body routed here from the map, shown until the vessel's primary changes.
    private CelestialBody _tapped;
    private double _tappedMu;
    private CelestialBody _tappedPrimary;
    private string _mini = "";

    public string Id => "body";
    public string Title => Loc.T("Body");
    public bool HasContent => _shown != null;
    public string EmptyText => "";
    public string MiniSummary => _mini;

    public bool IsRelevant(HudContext context) => context != HudContext.Interstellar;

    public Control BuildContent()
    {
        _rows = new DeckRowWriter(new DeckReadoutGrid { Name = "Body" });
        _nameRow = _rows.Add(Loc.T("Body"));
        _radiusRow = _rows.Add(Loc.T("Radius"));
        _gravityRow = _rows.Add(Loc.T("Surface gravity"));
        _atmosphereRow = _rows.Add(Loc.T("Atmosphere"));
        _soiRow = _rows.Add(Loc.T("Sphere of influence"));
        _shown = null;
        return _rows.Grid;
    }

    /// <summary>Shows a tapped body's rows in place of the primary's until the vessel's primary
    /// changes from <paramref name="activePrimary"/>.</summary>
    public void ShowBody(CelestialBody body, SolarSystem system, CelestialBody? activePrimary, WorldState world)
    {
        _tapped = body;
        // A body of another system pulls with its own gravity, not the loaded world's model.
        _tappedMu = ReferenceEquals(system, world.SolarSystem) ? world.EffectiveMu(body) : body.Mu;
        _tappedPrimary = activePrimary;
        _shown = null;
    }

    public void Refresh(HudFrame frame)
    {
        if (_tapped != null && (frame.VesselChanged || !ReferenceEquals(frame.Vessel.PrimaryBody, _tappedPrimary)))
            _tapped = null;
        var body = _tapped ?? frame.Vessel.PrimaryBody;
        if (ReferenceEquals(body, _shown)) return;
        _shown = body;
        var ink = AppTheme.Deck.Ink;
        _mini = Loc.T(body.DisplayName);
        _rows.Text(_nameRow, _mini, ink);
        _rows.Length(_radiusRow, body.Radius, ink);
        double mu = _tapped != null ? _tappedMu : frame.World.EffectiveMu(body);
        _rows.Fixed(_gravityRow, body.Radius > 0 ? mu / (body.Radius * body.Radius) : double.NaN, 2, "m/s²", ink);
        if (body.Atmosphere != null) _rows.Length(_atmosphereRow, body.AtmosphereTopAltitude, ink);
        else _rows.Text(_atmosphereRow, Loc.T("None"), AppTheme.Deck.Label);
        // The outermost body has no finite sphere of influence; its row is hidden.
        _rows.Length(_soiRow, double.IsFinite(body.SoiRadius) ? body.SoiRadius : double.NaN, ink);
    }
}
