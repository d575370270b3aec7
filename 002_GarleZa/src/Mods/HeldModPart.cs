
namespace GarleZa.Mods;

// A labelled held miscellaneous-part choice for the workshop's part picker: a part from a mod, addressed by its stable
// (CatalogId, VariantId) pair. The label reads "PartName (ModName)".
public sealed record HeldModPart(string CatalogId, string VariantId, string PartName, string ModName)
{
    // The picker label, PartName followed by the source mod in parentheses; the held list may carry two parts with one display
    // name, and the full pair underneath addresses them independently.
    public string Label => PartName + " (" + ModName + ")";
}
