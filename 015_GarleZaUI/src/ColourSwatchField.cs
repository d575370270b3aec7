using System;
using Godot;
using GarleZa.Engine;

namespace GarleZa.UI;

/// <summary>
/// A colour <see cref="LineEdit"/> with its value drawn as a swatch in the right-hand icon
/// slot — so it reads as a colour at a glance, no swatch control alongside it. Clicking the
/// swatch opens the colour-picker dialog, stashed on the field via
/// <see cref="PickerMeta"/>; <see cref="Refresh"/> redraws after the dialog applies.
/// </summary>
internal static class ColourSwatchField
{
    /// <summary>Meta key under which <see cref="Attach"/> stores the open-picker action.</summary>
    public const string PickerMeta = "colour_swatch_picker";

    /// <summary>
    /// Both sizes are in unscaled units and go through AppTheme.S before use. The hit zone is wider
    /// than the icon so that the padding around the swatch also counts as a click.
    /// </summary>
    const float SwatchSide = 22f;
    const float HitZone = 40f;

    /// <summary>
    /// Attaches to <paramref name="edit"/>: the text is used as given, <paramref name="argbOf"/>
    /// parses it for the icon on each change, and a click anywhere within
    /// <see cref="HitZone"/> of the right edge runs <paramref name="openPicker"/> — the whole
    /// zone is the hit target (the icon only marks it). The cursor flips to a pointing hand
    /// over the zone, and a drag-scroll tap there opens the picker too.
    /// </summary>
    public static void Attach(LineEdit edit, Func<string, uint?> argbOf, Action openPicker,
        string tooltip)
    {
        // Draws the first swatch now, because TextChanged only fires on later edits.
        edit.RightIcon = Texture(argbOf(edit.Text));
        edit.SetMeta(PickerMeta, Callable.From(openPicker));
        edit.SetMeta("drag_scroll_tap_action",
            Callable.From<Vector2, bool>(local =>
            {
                // Returning false reports the tap as not consumed, so a drag-scroll tap outside
                // the zone is left to other handling.
                if (!InSwatch(edit, local))
                {
                    return false;
                }

                openPicker();
                return true;
            }));
        edit.TooltipText = tooltip;
        edit.TextChanged += text => edit.RightIcon = Texture(argbOf(text));
        edit.GuiInput += input =>
        {
            if (input is InputEventMouseMotion motion)
            {
                edit.MouseDefaultCursorShape = InSwatch(edit, motion.Position)
                    ? Control.CursorShape.PointingHand
                    : Control.CursorShape.Ibeam;
            }
            else if (input is InputEventMouseButton { ButtonIndex: MouseButton.Left,
                Pressed: true } button && InSwatch(edit, button.Position))
            {
                // Marking the click handled keeps the LineEdit from also acting on it, such as
                // placing the caret, before the picker opens.
                edit.AcceptEvent();
                openPicker();
            }
        };
        // Resets the cursor so the next entry doesn't start with a stale pointing hand.
        edit.MouseExited += () => edit.MouseDefaultCursorShape = Control.CursorShape.Ibeam;
    }

    /// <summary>Redraws the swatch icon to reflect <paramref name="argb"/>.</summary>
    public static void Refresh(LineEdit edit, uint? argb) => edit.RightIcon = Texture(argb);

    /// <summary>Runs the open-picker stashed on <paramref name="edit"/> by
    /// <see cref="Attach"/>; false when none was attached.</summary>
    public static bool Open(LineEdit edit)
    {
        // Without the meta, Attach never ran on this field.
        if (!edit.HasMeta(PickerMeta))
        {
            return false;
        }

        var action = edit.GetMeta(PickerMeta);
        action.AsCallable().Call();
        return true;
    }

    /// <summary>Whether a click at <paramref name="localPosition"/> lands in the swatch's
    /// hit zone at the right edge.</summary>
    static bool InSwatch(Control edit, Vector2 localPosition) =>
        localPosition.X >= edit.Size.X - AppTheme.S(HitZone);

    /// <summary>
    /// A small square of <paramref name="argb"/> with a 1px <see cref="AppTheme.TextPrimary"/>
    /// outline (visible against black or bright colours); null fills it with the surface colour.
    /// </summary>
    static Texture2D Texture(uint? argb)
    {
        // The floor of 8 keeps a visible interior at small scales: 8 minus the 1px border on each
        // side leaves 6.
        int side = Math.Max(8, Mathf.RoundToInt(AppTheme.S(SwatchSide)));
        using var image = Image.CreateEmpty(side, side, false, Image.Format.Rgba8);
        // Fills the whole square with the outline colour, and the inset rect then covers all but a
        // 1px rim. A side of 22 gives a 20×20 fill at (1,1).
        image.Fill(AppTheme.WithA(AppTheme.TextPrimary, 0.55f));
        image.FillRect(new Rect2I(1, 1, side - 2, side - 2),
            argb.HasValue ? DecalDraw.ColorFromArgb(argb.Value) : AppTheme.Surface);
        return ImageTexture.CreateFromImage(image);
    }
}
