namespace GarleZa.UI;

/// <summary>
/// Catalog ids of the chute family that the builder's launch checks name. No stock part of
/// this version carries them; a part loaded from a part-definition file under the id does.
/// </summary>
internal static class ChuteCatalog
{
    /// <summary>The 16 m wing section: two of them let a craft glide without an engine.</summary>
    public const string WingSection16m = "wing_section_16m";
}
