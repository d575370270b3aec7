using Godot;
using GarleZa.Core.Colony;

namespace GarleZa.UI;

/// <summary>The infographic symbols used wherever a resource, craft work, or
/// storage is identified.</summary>
public static class EvaIcons
{
    /// <summary>
    /// Declaration order doubles as the index into Paths, Textures and Attempted.
    /// </summary>
    public enum Symbol { Metal, Rare, Exotic, Fuel, Hammer, Bag }

    // Eva metrics: 40 for gauges, 36 for object storage, 20 asset-side.
    public const float GaugeSize = 40f;
    /// <summary>
    /// Logical sizes, passed through AppTheme.Size before use.
    /// </summary>
    public const float CompactGaugeSize = 28f;
    public const float TitleSize = 32f;
    public const float StorageSize = 36f;
    public const float InlineSize = 20f;
    public const float CostHeaderSize = 24f;

    /// <summary>
    /// Unlisted kinds fall back to the metal symbol.
    /// </summary>
    public static Symbol Resource(ResourceKind kind) => kind switch
    {
        ResourceKind.Metal => Symbol.Metal,
        ResourceKind.Rare => Symbol.Rare,
        ResourceKind.Exotic => Symbol.Exotic,
        ResourceKind.Fuel => Symbol.Fuel,
        _ => Symbol.Metal,
    };

    /// <summary>
    /// Entries must stay in Symbol order. A Symbol without an entry here throws on lookup.
    /// </summary>
    public static readonly string[] Paths =
    {
        "res://assets/ui/eva/metal.png",
        "res://assets/ui/eva/rare.png",
        "res://assets/ui/eva/exotic.png",
        "res://assets/ui/eva/fuel.png",
        "res://assets/ui/eva/hammer.png",
        "res://assets/ui/eva/bag.png",
    };

    private static readonly Texture2D[] Textures = new Texture2D[Paths.Length];
    private static readonly bool[] Attempted = new bool[Paths.Length];

    public static Texture2D? Texture(Symbol symbol)
    {
        var index = (int)symbol;
        // Each symbol is tried only once, so a missing file stays null and warns once rather than
        // on every draw.
        if (!Attempted[index])
        {
            Attempted[index] = true;
            // Check before loading: GD.Load on a missing path raises a Godot
            // error that the debugger reports as a script fault even though
            // the null result is handled. Lazy: a missing icon is an asset
            // defect, never a reason to stall startup.
            if (ResourceLoader.Exists(Paths[index]))
                Textures[index] = GD.Load<Texture2D>(Paths[index]);
            if (Textures[index] is null)
                GD.PushWarning("EVA icon missing: " + Paths[index]);
        }
        return Textures[index];
    }

    public static void Draw(CanvasItem canvas, Symbol symbol, Rect2 rect)
    {
        var texture = Texture(symbol);
        // A missing icon draws nothing. Its warning already came from Texture.
        if (texture is not null)
            canvas.DrawTextureRect(texture, rect, false);
    }

    /// <summary>Keep an existing icon in step with a profile text-scale
    /// change (screens are built once and reapplied, never rebuilt).</summary>
    public static void Resize(TextureRect icon, float logicalSize)
    {
        var size = AppTheme.Size(logicalSize, logicalSize);
        if (icon.CustomMinimumSize != size)
            icon.CustomMinimumSize = size;
    }

    /// <summary>
    /// With a null texture the control still reserves its minimum size, so the layout keeps its
    /// spacing.
    /// </summary>
    public static TextureRect Create(Symbol symbol, float logicalSize) => new()
    {
        Texture = Texture(symbol),
        TextureFilter = CanvasItem.TextureFilterEnum.LinearWithMipmaps,
        CustomMinimumSize = AppTheme.Size(logicalSize, logicalSize),
        ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize,
        StretchMode = TextureRect.StretchModeEnum.KeepAspectCentered,
        SizeFlagsHorizontal = Control.SizeFlags.ShrinkCenter,
        SizeFlagsVertical = Control.SizeFlags.ShrinkCenter,
        MouseFilter = Control.MouseFilterEnum.Ignore,
    };
}
