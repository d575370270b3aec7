using Godot;
using Godot.Collections;

namespace GarleZa.UI.Hud;

/// <summary>
/// One box (header or footer) of a <see cref="DeckTable"/>. Each band is its own <c>Control</c> whose rect
/// is its bounds: it clips to that rect and redraws on its own, the drawing itself is left to the table.
/// </summary>
public partial class DeckTablePart : Control
{
    private readonly DeckTable _table;
    private readonly bool _footer;

    public DeckTablePart(DeckTable table, bool footer)
    {
        _table = table; _footer = footer;
        MouseFilter = MouseFilterEnum.Ignore;
        ClipContents = true; // a row draws into its own part only
    }

    /// <summary>
    /// Without a table this part takes no height, draws nothing and does not clip its contents.
    /// </summary>
    public DeckTablePart()
    {
        MouseFilter = MouseFilterEnum.Ignore;
    }

    // The table decides each part's height; a part without a live table takes none.
    public override Vector2 _GetMinimumSize() =>
        new(0, _table is null || !GodotObject.IsInstanceValid(_table) ? 0 : _table.PartHeight(_footer));

    /// <summary>
    /// The table can be freed before its parts, so drawing is skipped once it is no longer a valid
    /// instance.
    /// </summary>
    public override void _Draw() { if (_table is not null && GodotObject.IsInstanceValid(_table)) _table.DrawPart(this, _footer); }
}
