namespace GarleZa.UI;

/// <summary>
/// One row of the variants list: its key, its overrides, and the editor
/// state it was left in.
/// </summary>
internal sealed class PartVariantRow
{
    /// <summary>
    /// A null key makes Label show the size instead of a name.
    /// </summary>
    public string Key;
    public string OverridesJson;
    public PartEditorState EditorState;
    public Core.Rocket.Parts.PartDef EditorTemplate;

    // Without a key the row shows its size; with one, its name, or the key
    // when unnamed.
    public string Label => Key == null
        ? $"{Width} × {Height} m"
        : string.IsNullOrEmpty(Name) ? Key : Name;

    /// <summary>
    /// An empty name falls back to the key in Label.
    /// </summary>
    public string Name = "";
    public string Width = "";
    public string Height = "";
}
