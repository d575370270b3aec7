/*
 * Gives UI code one lazily loaded icon font, a table of one-character strings that are codepoints
 * in that font, and helpers that put such a glyph on a Button or Label. The Font getter loads the
 * font file on first use and keeps it in a static field, and both ApplyTo overloads read that
 * getter, so the first ApplyTo call triggers the load. Callers take a glyph from a static string
 * field, or map a ResourceKind through Resource, and pass it to ApplyTo. ApplyTo sets the
 * control's font override and its text together so the codepoint is drawn with the icon font
 * rather than the theme font.
 */
using Godot;
using GarleZa.Core.Colony;

namespace GarleZa.UI;

/// <summary>
/// Codepoints for the subset of Lucide icons the UI uses. The font is loaded
/// once and cached.
/// </summary>
public static class LucideIcons
{
    /// <summary>
    /// Cached font, null until a load succeeds. A failed load leaves it null, so every later read
    /// of Font tries the load again and pushes the same error again.
    /// </summary>
    private static Font? _font;

    /// <summary>
    /// Nullable because the load can fail; the ApplyTo overloads pass the result straight on
    /// without checking it for null.
    /// </summary>
    public static Font? Font
    {
        get
        {
            // Fast path: once a load has succeeded, no further call reaches ResourceLoader.
            if (_font is not null) return _font;
            // The null second argument passes no type hint. CacheMode.Reuse lets Godot's resource
            // cache return an instance already loaded for this path instead of reading the file
            // again.
            _font = ResourceLoader.Load<Font>("res://assets/fonts/lucide.ttf", null, ResourceLoader.CacheMode.Reuse);
            // A missing or unreadable font is reported to Godot's error log, not thrown, so UI
            // setup keeps running and the getter returns null.
            if (_font is null)
                GD.PushError("Lucide font missing at res://assets/fonts/lucide.ttf");
            // Every call after the first successful load returns this same instance, so all
            // controls that go through ApplyTo share one Font object.
            return _font;
        }
    }

    /// <summary>
    /// Each field converts its codepoint to a string once, during static initialization. Every
    /// value in this table is below 0x10000, so each string is a single UTF-16 char. The codepoint
    /// draws as the named icon only when the control uses the font from Font, which ApplyTo
    /// arranges. A new icon needs a new field with its codepoint taken from the same font file.
    /// </summary>
    public static readonly string Brush = char.ConvertFromUtf32(0xE1D3);
    public static readonly string Eraser = char.ConvertFromUtf32(0xE28F);
    public static readonly string Pipette = char.ConvertFromUtf32(0xE13B);
    public static readonly string PaintBucket = char.ConvertFromUtf32(0xE2E6);
    public static readonly string PenTool = char.ConvertFromUtf32(0xE131);
    public static readonly string Slash = char.ConvertFromUtf32(0xE51D);
    public static readonly string FlipHorizontal2 = char.ConvertFromUtf32(0xE35E);
    public static readonly string SlidersHorizontal = char.ConvertFromUtf32(0xE29A);
    public static readonly string Contrast = char.ConvertFromUtf32(0xE09D);
    public static readonly string ArrowUp = char.ConvertFromUtf32(0xE04A);
    public static readonly string ArrowDown = char.ConvertFromUtf32(0xE042);
    public static readonly string ArrowLeft = char.ConvertFromUtf32(0xE048);
    public static readonly string ArrowRight = char.ConvertFromUtf32(0xE049);
    public static readonly string Bug = char.ConvertFromUtf32(0xE20C);
    public static readonly string Check = char.ConvertFromUtf32(0xE06C);
    public static readonly string ChevronDown = char.ConvertFromUtf32(0xE06D);
    public static readonly string ChevronRight = char.ConvertFromUtf32(0xE06F);
    public static readonly string Circle = char.ConvertFromUtf32(0xE076);
    public static readonly string CircleCheck = char.ConvertFromUtf32(0xE226);
    public static readonly string CircleDot = char.ConvertFromUtf32(0xE345);
    public static readonly string Infinity = char.ConvertFromUtf32(0xE1E7);
    public static readonly string Square = char.ConvertFromUtf32(0xE167);
    public static readonly string ChevronLeft = char.ConvertFromUtf32(0xE06E);
    public static readonly string ChevronsDown = char.ConvertFromUtf32(0xE071);
    public static readonly string ChevronsUp = char.ConvertFromUtf32(0xE074);
    public static readonly string ClipboardPaste = char.ConvertFromUtf32(0xE3E8);
    public static readonly string Cog = char.ConvertFromUtf32(0xE30B);
    public static readonly string Copy = char.ConvertFromUtf32(0xE09E);
    public static readonly string CopyPlus = char.ConvertFromUtf32(0xE3FD);
    public static readonly string Droplet = char.ConvertFromUtf32(0xE0B4);
    public static readonly string Ellipsis = char.ConvertFromUtf32(0xE0B6);
    public static readonly string Earth = char.ConvertFromUtf32(0xE1F3);
    public static readonly string FolderOpen = char.ConvertFromUtf32(0xE247);
    public static readonly string Folder = char.ConvertFromUtf32(0xE0D7);
    public static readonly string FolderPlus = char.ConvertFromUtf32(0xE0D9);
    public static readonly string FolderOutput = char.ConvertFromUtf32(0xE337);
    public static readonly string Expand = char.ConvertFromUtf32(0xE21A);
    public static readonly string Flame = char.ConvertFromUtf32(0xE0D2);
    public static readonly string FlipHorizontal = char.ConvertFromUtf32(0xE35D);
    public static readonly string FlipVertical = char.ConvertFromUtf32(0xE35F);
    public static readonly string ArrowLeftRight = char.ConvertFromUtf32(0xE24A);
    public static readonly string ArrowUpDown = char.ConvertFromUtf32(0xE37D);
    /// <summary>
    /// Fuel is also the glyph Resource returns for any ResourceKind value that has no arm of its
    /// own in the switch.
    /// </summary>
    public static readonly string Fuel = char.ConvertFromUtf32(0xE2AF);
    public static readonly string Info = char.ConvertFromUtf32(0xE0F9);
    public static readonly string Lock = char.ConvertFromUtf32(0xE10B);
    public static readonly string LockOpen = char.ConvertFromUtf32(0xE10C);
    public static readonly string Minus = char.ConvertFromUtf32(0xE11C);
    public static readonly string Pencil = char.ConvertFromUtf32(0xE1F9);
    public static readonly string Play = char.ConvertFromUtf32(0xE13C);
    public static readonly string Plus = char.ConvertFromUtf32(0xE13D);
    public static readonly string CalendarPlus = char.ConvertFromUtf32(0xE2BC);
    public static readonly string Puzzle = char.ConvertFromUtf32(0xE29C);
    public static readonly string FlaskConical = char.ConvertFromUtf32(0xE0D5);
    public static readonly string Rocket = char.ConvertFromUtf32(0xE286);
    public static readonly string Satellite = char.ConvertFromUtf32(0xE447);
    public static readonly string Save = char.ConvertFromUtf32(0xE14D);
    public static readonly string Search = char.ConvertFromUtf32(0xE151);
    public static readonly string Settings = char.ConvertFromUtf32(0xE154);
    public static readonly string Sun = char.ConvertFromUtf32(0xE178);
    public static readonly string Power = char.ConvertFromUtf32(0xE140);
    public static readonly string PowerOff = char.ConvertFromUtf32(0xE209);
    public static readonly string Recycle = char.ConvertFromUtf32(0xE2E9);
    public static readonly string Redo = char.ConvertFromUtf32(0xE143);
    public static readonly string RotateCcw = char.ConvertFromUtf32(0xE148);
    public static readonly string RotateCw = char.ConvertFromUtf32(0xE149);
    public static readonly string Shrink = char.ConvertFromUtf32(0xE220);
    public static readonly string Trash = char.ConvertFromUtf32(0xE18E);
    public static readonly string TriangleAlert = char.ConvertFromUtf32(0xE193);
    public static readonly string CircleX = char.ConvertFromUtf32(0xE084);
    public static readonly string Triangle = char.ConvertFromUtf32(0xE192);
    public static readonly string Undo = char.ConvertFromUtf32(0xE19B);
    public static readonly string Unlock = char.ConvertFromUtf32(0xE10C);
    public static readonly string Users = char.ConvertFromUtf32(0xE1A4);
    public static readonly string X = char.ConvertFromUtf32(0xE1B2);
    public static readonly string Zap = char.ConvertFromUtf32(0xE1B4);
    public static readonly string Star = char.ConvertFromUtf32(0xE176);
    public static readonly string Flag = char.ConvertFromUtf32(0xE0D1);
    public static readonly string Download = char.ConvertFromUtf32(0xE0B2);
    public static readonly string CloudUpload = char.ConvertFromUtf32(0xE091);
    public static readonly string Tag = char.ConvertFromUtf32(0xE17F);
    public static readonly string Package = char.ConvertFromUtf32(0xE129);
    public static readonly string Clock = char.ConvertFromUtf32(0xE087);
    public static readonly string Hourglass = char.ConvertFromUtf32(0xE296);
    public static readonly string EyeOff = char.ConvertFromUtf32(0xE0BB);
    public static readonly string Eye = char.ConvertFromUtf32(0xE0BA);
    public static readonly string Dices = char.ConvertFromUtf32(0xE2C5);
    public static readonly string Mountain = char.ConvertFromUtf32(0xE231);
    public static readonly string MountainSnow = char.ConvertFromUtf32(0xE232);
    public static readonly string Layers = char.ConvertFromUtf32(0xE529);
    public static readonly string Layers2 = char.ConvertFromUtf32(0xE52A);
    public static readonly string ListOrdered = char.ConvertFromUtf32(0xE1D1);
    public static readonly string ChevronUp = char.ConvertFromUtf32(0xE070);
    public static readonly string Crosshair = char.ConvertFromUtf32(0xE0AC);
    public static readonly string CircleDashed = char.ConvertFromUtf32(0xE4B0);
    public static readonly string MapPin = char.ConvertFromUtf32(0xE111);
    public static readonly string Trophy = char.ConvertFromUtf32(0xE373);
    public static readonly string Sparkles = char.ConvertFromUtf32(0xE412);
    public static readonly string Send = char.ConvertFromUtf32(0xE152);
    public static readonly string Globe = char.ConvertFromUtf32(0xE0E8);
    public static readonly string MoveDiagonal = char.ConvertFromUtf32(0xE1C4);
    public static readonly string MessageSquare = char.ConvertFromUtf32(0xE117);
    public static readonly string Terminal = char.ConvertFromUtf32(0xE181);
    public static readonly string Ban = char.ConvertFromUtf32(0xE051);
    public static readonly string Snowflake = char.ConvertFromUtf32(0xE165);
    public static readonly string Bomb = char.ConvertFromUtf32(0xE2FF);
    public static readonly string UserX = char.ConvertFromUtf32(0xE1A3);
    public static readonly string User = char.ConvertFromUtf32(0xE19F);
    public static readonly string Crown = char.ConvertFromUtf32(0xE1D6);
    public static readonly string RefreshCw = char.ConvertFromUtf32(0xE145);
    public static readonly string RefreshCcwDot = char.ConvertFromUtf32(0xE4B2);
    public static readonly string Magnet = char.ConvertFromUtf32(0xE2B5);
    public static readonly string Upload = char.ConvertFromUtf32(0xE19E);
    public static readonly string LogOut = char.ConvertFromUtf32(0xE10E);
    public static readonly string Wrench = char.ConvertFromUtf32(0xE1B1);
    public static readonly string ScrollText = char.ConvertFromUtf32(0xE45F);
    public static readonly string History = char.ConvertFromUtf32(0xE1F5);
    public static readonly string Rewind = char.ConvertFromUtf32(0xE147);
    public static readonly string Orbit = char.ConvertFromUtf32(0xE3E7);
    public static readonly string ShieldBan = char.ConvertFromUtf32(0xE159);
    public static readonly string Shield = char.ConvertFromUtf32(0xE158);
    public static readonly string Pause = char.ConvertFromUtf32(0xE12E);
    public static readonly string Hammer = char.ConvertFromUtf32(0xE0EC);
    public static readonly string Construction = char.ConvertFromUtf32(0xE3B4);
    public static readonly string Gauge = char.ConvertFromUtf32(0xE1BF);
    public static readonly string Image = char.ConvertFromUtf32(0xE0F6);
    public static readonly string Images = char.ConvertFromUtf32(0xE5C4);
    public static readonly string Move = char.ConvertFromUtf32(0xE121);
    public static readonly string Video = char.ConvertFromUtf32(0xE1A5);
    public static readonly string Maximize = char.ConvertFromUtf32(0xE112);
    public static readonly string Activity = char.ConvertFromUtf32(0xE038);
    public static readonly string Lightbulb = char.ConvertFromUtf32(0xE1C2);
    public static readonly string Link = char.ConvertFromUtf32(0xE102);
    public static readonly string Fan = char.ConvertFromUtf32(0xE379);
    public static readonly string Repeat = char.ConvertFromUtf32(0xE146);
    public static readonly string MoveVertical = char.ConvertFromUtf32(0xE1C7);
    public static readonly string Scaling = char.ConvertFromUtf32(0xE2EC);
    public static readonly string Blend = char.ConvertFromUtf32(0xE59C);
    public static readonly string BringToFront = char.ConvertFromUtf32(0xE4EF);
    public static readonly string SendToBack = char.ConvertFromUtf32(0xE4F3);
    public static readonly string Weight = char.ConvertFromUtf32(0xE530);
    public static readonly string Diamond = char.ConvertFromUtf32(0xE2D2);
    public static readonly string Film = char.ConvertFromUtf32(0xE0D0);
    public static readonly string Scan = char.ConvertFromUtf32(0xE257);
    public static readonly string Timer = char.ConvertFromUtf32(0xE1E0);
    /// <summary>
    /// Pickaxe and Gem, along with Atom below, are the glyphs that Resource returns for the Metal,
    /// Rare and Exotic kinds.
    /// </summary>
    public static readonly string Pickaxe = char.ConvertFromUtf32(0xE5C6);
    public static readonly string Gem = char.ConvertFromUtf32(0xE242);
    /// <summary>
    /// Resource maps only Metal, Rare and Exotic. Any other kind, including one added to
    /// ResourceKind later, gets the fuel glyph through the discard arm with no compiler warning.
    /// </summary>
    public static readonly string Atom = char.ConvertFromUtf32(0xE3D7);

    /// <summary>
    /// Icon glyph for a resource: pickaxe, gem or atom for the three
    /// resource kinds, fuel for anything else.
    /// </summary>
    public static string Resource(ResourceKind kind) => kind switch
    {
        ResourceKind.Metal => Pickaxe,
        ResourceKind.Rare => Gem,
        ResourceKind.Exotic => Atom,
        _ => Fuel,
    };

    /// <summary>
    /// Puts an icon on a button by overriding only the "font" theme item and then replacing the
    /// whole Text with the glyph. Any label text the button had is lost, so this overload fits
    /// icon-only buttons.
    /// </summary>
    public static void ApplyTo(Button button, string iconChar)
    {
        // Reading Font here is what loads the font on the first call. If that load failed, null is
        // what gets passed as the override.
        button.AddThemeFontOverride("font", Font);
        // The text is the single glyph string, which renders as an icon only with the override set
        // on the line above.
        button.Text = iconChar;
    }

    /// <summary>
    /// Same steps as the Button overload. A separate overload is needed because Text is declared on
    /// Button and on Label separately, not on their shared Control base.
    /// </summary>
    public static void ApplyTo(Label label, string iconChar)
    {
        // The override uses the same "font" theme item name as the Button overload, so both
        // control types switch fonts the same way.
        label.AddThemeFontOverride("font", Font);
        // Any text the label had is replaced by the single glyph.
        label.Text = iconChar;
    }
}
