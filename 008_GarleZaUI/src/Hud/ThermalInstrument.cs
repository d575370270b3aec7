using Godot;
using GarleZa.Core.Hud;
using GarleZa.UI;

namespace GarleZa.UI.Hud;

/// <summary>
/// A wrapper around the existing <see cref="HeatWarningPanel"/>. The panel is hosted as a child
/// and keeps its own behaviour; the instrument has content while the panel reports active warnings.
/// </summary>
public sealed class ThermalInstrument : IHudInstrument
{
    readonly HudServices _services;

    public ThermalInstrument(HudServices services) => _services = services;

    public string Id => "heat";
    public string Title => Loc.T("Thermal");
    public string MiniSummary => "";
    public string EmptyText => Loc.T("Shows while a part runs hot");
    public bool HasContent => _services.HeatWarnings is { ActiveCount: > 0 };
    public bool IsRelevant(HudContext context) => context is not HudContext.Eva;

    public Control BuildContent()
    {
        var container = new MarginContainer
        {
            Name = "Thermal",
            MouseFilter = Control.MouseFilterEnum.Ignore
        };
        // The panel is moved from wherever it currently lives into this container.
        if (_services.HeatWarnings is { } heat)
        {
            heat.GetParent()?.RemoveChild(heat);
            container.AddChild(heat);
        }
        return container;
    }

    public void Refresh(HudFrame frame)
    {
    }
}
