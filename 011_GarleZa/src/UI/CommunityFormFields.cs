using Godot;

namespace GarleZa.UI;

/// <summary>Small text inputs shared by the community forms.</summary>
internal static class CommunityFormFields
{
    /// <summary>A multi-line text box sized for a description or a report reason.</summary>
    /// <remarks>Drag-scrolled on touch screens.</remarks>
    public static TextEdit MultiLine(string text, string placeholder, float minHeight)
    {
        // With ScrollFitContentHeight off, the box keeps its minimum height and scrolls rather
        // than growing with the text.
        var box = new TextEdit
        {
            Text = text,
            PlaceholderText = placeholder,
            WrapMode = TextEdit.LineWrappingMode.Boundary,
            ScrollFitContentHeight = false,
            SizeFlagsHorizontal = Control.SizeFlags.ExpandFill,
            CustomMinimumSize = AppTheme.Size(0, minHeight),
        };
        box.AddThemeFontSizeOverride("font_size", AppTheme.FontSize(14));
        TextEditTouchScroll.Attach(box);
        return box;
    }
}
