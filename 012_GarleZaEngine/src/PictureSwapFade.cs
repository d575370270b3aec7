using Godot;
using GarleZa.Core.Bodies;

namespace GarleZa.Engine;

/// <summary>
/// Cross-dissolve on a planet block's texture identity (tier hand-over or a new picture),
/// observed at the drawing pools: drawn- not promised-texture driven, so a superseding
/// page re-targets rather than orphans the veil.
/// </summary>
internal sealed class PictureSwapFade
{
    public const double Seconds = 0.35;

    static readonly PlanetTileRect Whole = new(0, 0, 1);
    Texture2D _shown;                    // identity last drawn
    PlanetTileRect _shownRect = Whole;
    bool _paintedFlat;                   // had no picture and nothing superseded it yet
    Color _flatColour = new(-1, -1, -1, 1);
    Texture2D _from;
    Vector4 _uv;
    ulong _startMs;
    ImageTexture _flat;
    Image _flatImage;

    /// <summary>The outgoing picture and its map onto the block quad (xy scale, zw offset).</summary>
    public Texture2D From => _from;
    public Vector4 Uv => _uv;
    public Vector2I ShownSize { get; private set; } = new(-1, -1);

    /// <param name="drawn">What this block paints this frame; null while flat.</param>
    public void Observe(Texture2D drawn, PlanetTileRect rect, Color flatColour, bool visible)
    {
        // Hidden frames leave all state untouched.
        if (!visible) return;            // off screen ⇒ nothing seen; the next page swaps cold
        if (drawn == null)
        {
            _paintedFlat = true;
            _shown = null;
            _flatColour = flatColour;
            return;
        }
        // Same texture on the same rect: any running fade continues.
        if (drawn == _shown && rect == _shownRect) return;
        // A freed previous picture cannot be faded from. It falls back to the flat veil only if
        // the block was flat.
        if (_shown != null && GodotObject.IsInstanceValid(_shown)) Start(_shown, Map(rect, _shownRect));
        else if (_paintedFlat) Start(FlatTexture(_flatColour), new Vector4(0, 0, 0.5f, 0.5f));
        _shown = drawn;
        ShownSize = new(drawn.GetWidth(), drawn.GetHeight());
        _shownRect = rect;
        _paintedFlat = false;
    }

    /// <summary>Outgoing weight for the incoming picture; 0 when no fade is running.</summary>
    public float Amount()
    {
        if (_from == null) return 0;
        // u runs 0→1 over 0.35 s.
        var u = (Time.GetTicksMsec() - _startMs) / 1000d / Seconds;
        if (u >= 1 || !GodotObject.IsInstanceValid(_from)) { _from = null; return 0; }
        var rem = 1 - u;
        // Smoothstep of the remaining time: 1 at start, 0 at end. At 0.175 s rem=0.5 gives 0.5.
        return (float)(rem * rem * (3 - 2 * rem));
    }

    /// <summary>Profile collection: a later measured frame must rebuild its drawn picture.</summary>
    public void Reset()
    {
        _shown = null;
        _from = null;
        _paintedFlat = false;
    }

    void Start(Texture2D from, Vector4 uv) { _from = from; _uv = uv; _startMs = Time.GetTicksMsec(); }

    static Vector4 Map(PlanetTileRect now, PlanetTileRect before)
    {
        // Example: before (0,0,1), now (0.5,0,0.5) gives scale 0.5 and offset (0.5,0).
        var f = now.Size / before.Size;
        return new((float)f, (float)f, (float)((now.U0 - before.U0) / before.Size),
            (float)((now.V0 - before.V0) / before.Size));
    }

    Texture2D FlatTexture(Color colour)
    {
        // Alpha is forced to 1 so the flat veil is opaque.
        colour.A = 1;
        _flatImage ??= Image.CreateEmpty(1, 1, false, Image.Format.Rgba8);
        _flatImage.SetPixel(0, 0, colour);
        // One 1×1 texture per instance, updated in place on later flat fades.
        if (_flat == null) _flat = ImageTexture.CreateFromImage(_flatImage);
        else _flat.Update(_flatImage);
        return _flat;
    }
}
