using Godot;
using GarleZa.Core.Bodies;
using GarleZa.Core.Hud;

namespace GarleZa.UI.Hud;

/// <summary>
/// The body the vessel is at: its name, radius, surface gravity, atmosphere and sphere of
/// influence. The rows are rewritten only when the primary body changes.
/// </summary>
public sealed class BodyInstrument : IHudInstrument
{
    private DeckRowWriter _rows;
    private int _nameRow, _radiusRow, _gravityRow, _atmosphereRow, _soiRow;
    private CelestialBody _shown;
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

    public void Refresh(HudFrame frame)
    {
        var body = frame.Vessel.PrimaryBody;
        if (ReferenceEquals(body, _shown) && !frame.VesselChanged) return;
        _shown = body;
        var ink = AppTheme.Deck.Ink;
        _mini = Loc.T(body.DisplayName);
        _rows.Text(_nameRow, _mini, ink);
        _rows.Length(_radiusRow, body.Radius, ink);
        double mu = frame.World.EffectiveMu(body);
        _rows.Fixed(_gravityRow, body.Radius > 0 ? mu / (body.Radius * body.Radius) : double.NaN, 2, "m/s²", ink);
        if (body.Atmosphere != null) _rows.Length(_atmosphereRow, body.AtmosphereTopAltitude, ink);
        else _rows.Text(_atmosphereRow, Loc.T("None"), AppTheme.Deck.Label);
        // The outermost body has no finite sphere of influence; its row is hidden.
        _rows.Length(_soiRow, double.IsFinite(body.SoiRadius) ? body.SoiRadius : double.NaN, ink);
    }
}
