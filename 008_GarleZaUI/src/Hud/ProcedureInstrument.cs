using Godot;
using GarleZa.Core.Hud;

namespace GarleZa.UI.Hud;

/// <summary>
/// The Procedure window. The mission guide's step card, now living as a window on the HUD like every
/// other readout, softkeyed in underneath it.
/// </summary>
/// <remarks>
/// <para>
/// It is the thinnest instrument we have, because the guidance overlay already knows how to run every
/// piece of that card: the typewriter, the attention ring, the step progression, the hotkey strip, the
/// tutorial's hand-off. An instrument adapter that rebuilt any of it would be two copies. So this window
/// *hosts* the overlay rather than reimplementing it: we hand the overlay the window's body, it builds
/// its card inside it with the same stylebox and layout it always had, and every mission runs exactly as
/// it did.
/// </para>
/// <para>
/// Because the same node now serves both places. As a standalone overlay it drew itself in the bottom
/// right corner it has always drawn; once <see cref="GarleZa.UI.GuidanceOverlay.WindowHost"/> is
/// set it builds no card of its own and the window carries the frame. The window opens with the mission,
/// the card stops covering the navball, and the player can put it down, close it, or stack it with
/// whatever else they want on screen.
/// </para>
/// <para>
/// Its window softkeys (the tutorial's REPEAT and SKIP) travel with it. They used to be buttons at the
/// foot of the card, and the card no longer owns a frame to put buttons in.
/// </para>
/// <para>
/// Named <see cref="ProcedureInstrument"/> because the window is called the Procedure: what the player
/// remembers.
/// </para>
/// </remarks>
public sealed class ProcedureInstrument : IHudInstrument
{
    private readonly HudServices _services;
    private MarginContainer _host;

    public ProcedureInstrument(HudServices services)
    {
        _services = services;
    }

    public string Id => "procedure";
    public string Title => Loc.T("Procedure");

    // No mini summary: the card is step text that scrolls, and reducing it to one line of its body
    // would be neither this readout nor a summary. The one-line statement for this window is its own
    // title, which is where the player already looks.
    public string MiniSummary => "";
    public string EmptyText => Loc.T("Shows the steps of a guided mission");

    /// <summary>
    /// Whether there is a step to show. The mission, not the window: the window is built whenever the
    /// HUD is, and asking it would compare a control against itself and come out true forever.
    /// </summary>
    public bool HasContent =>
        Attach() is { HostedInWindow: true, ShowsStep: true };

    /// <summary>
    /// Always relevant: whether there is anything to show is left to HasContent.
    /// </summary>
    public bool IsRelevant(HudContext context) => true;

    public Control BuildContent()
    {
        // The host itself ignores the pointer, but the card controls the overlay builds inside it
        // still take their own input.
        _host = new MarginContainer { Name = "Procedure", MouseFilter = Control.MouseFilterEnum.Ignore };
        // Attach only hands the host over once _host exists, so it runs here and again on every
        // HasContent read. An overlay that turns up after the window was built is adopted on the
        // next read.
        Attach();
        return _host;
    }

    public void Refresh(HudFrame frame)
    {
        // Nothing to push. The overlay runs its own typewriter and handlers; this instrument reads it
        // and nothing else.
    }

    private GuidanceOverlay Attach()
    {
        var overlay = _services.Guidance();
        // With no overlay, null goes back and the HasContent pattern fails, so the window shows
        // its empty text. Before BuildContent the overlay is returned untouched and stays
        // standalone.
        if (overlay is null || !GodotObject.IsInstanceValid(overlay)) return null;
        if (_host is null) return overlay;

        // Setting it is what switches the overlay from standalone to windowed.
        overlay.WindowHost = _host;
        return overlay;
    }
}
