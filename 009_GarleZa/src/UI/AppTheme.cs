/*
 * Builds and caches the one Godot Theme every screen shares and supplies the tokens used to size
 * and colour the UI. Sizes come from a UI scale that mixes the viewport geometry, the user's
 * preference, mobile DPI and a mobile menu boost. Colours come as dark/light pairs, picked by the
 * current theme selection. Fonts are wrapped in variations whose international fallback chain can
 * be re-boxed to fit the measured ink of translation strings. Any change to scale, device class or
 * light mode sets _cachedTheme to null, so the next read of Shared rebuilds the theme, while the
 * nested Deck class keeps its own HUD density and announces changes through Revision and Changed.
 */
using System;
using System.Collections.Generic;
using Godot;
using GarleZa;
using GarleZa.Core;
using GarleZa.Core.Hud;
using GarleZa.Engine;
using GarleZa.Persistence;

namespace GarleZa.UI;

public static class AppTheme
{
    /// <summary>
    /// Exposes the face paths read-only. A face's position in the list is also its bit in every
    /// LineBox.Faces mask and its place in the fallback chain, so reordering the paths changes
    /// both.
    /// </summary>
    public static IReadOnlyList<string> InternationalFonts => InternationalFacePaths;

    /// <summary>
    /// Chain adds these faces in this order, so earlier faces take precedence as fallbacks. Index i
    /// maps to bit 1 &lt;&lt; i: Arabic (index 1) is bit 2 and the CJK face (index 3) is bit 8. An
    /// int mask holds at most 32 entries.
    /// </summary>
    private static readonly string[] InternationalFacePaths =
    [
        "res://assets/fonts/international/NotoSans.ttf",
        "res://assets/fonts/international/NotoSansArabic.ttf",
        "res://assets/fonts/international/NotoSansBengali.ttf",
        "res://assets/fonts/international/NotoSansCJKsc-Regular.otf",
        "res://assets/fonts/international/NotoSansDevanagari.ttf",
        "res://assets/fonts/international/NotoSansHebrew.ttf",
        "res://assets/fonts/international/NotoSansTamil.ttf",
        "res://assets/fonts/international/NotoSansThai.ttf",
    ];

    /// <summary>
    /// Lazily loaded unmodified faces, one slot per path index. A slot left null by a missing asset
    /// stays null, so CompactFace looks that path up again on the next call.
    /// </summary>
    private static readonly FontFile?[] _compactFaces = new FontFile?[InternationalFacePaths.Length];

    // Each provider glyph that crosses the primary's line box keeps its full extent.
    // Latin-only text never expands anything.
    private static readonly Dictionary<(int Face, int Ascent, int Descent), FontFile> _boxedFaces = new();

    /// <summary>
    /// One fallback array per distinct line box. Equal boxes return the same array instance, so
    /// every UI face given that box shares one chain object.
    /// </summary>
    private static readonly Dictionary<LineBox, Godot.Collections.Array<Font>> _chains = new();
    /// <summary>
    /// Every variation created by WithInternationalFallback is kept here so ApplyLanguageFonts can
    /// swap their Fallbacks in place when the language box changes.
    /// </summary>
    private static readonly List<FontVariation> _uiFaces = new();
    /// <summary>
    /// Per-text variations from TextFont, keyed by the asset font's instance id and the expanded
    /// box. They are not in _uiFaces, so a language change only clears this cache and leaves
    /// variations callers already hold unchanged.
    /// </summary>
    private static readonly Dictionary<(ulong Face, LineBox Box), FontVariation> _textFonts = new();
    /// <summary>
    /// Vertical ink per glyph, keyed by face index and glyph index packed into one long (see
    /// GlyphInk). X is the topmost contour Y and Y is the bottommost, both in pixels at
    /// InkMeasureSize.
    /// </summary>
    private static readonly Dictionary<long, Vector2> _glyphInk = new();

    /// <summary>
    /// Pixel size used to shape text and fetch glyph contours. Measure divides by this and
    /// multiplies by 1000 to get milli-em: 240 px of ink above the baseline becomes 1200.
    /// </summary>
    private const int InkMeasureSize = 200;
    /// <summary>
    /// Primary HUD font plus the compact chain, built on the first Measure call and reused for all
    /// later shaping.
    /// </summary>
    private static FontVariation? _measureFont;
    /// <summary>
    /// First RID of each compact face, by path index, so a shaped glyph's font_rid can be mapped
    /// back to its face bit. A missing face leaves a default RID that never matches.
    /// </summary>
    private static Rid[]? _measureFaceRids;

    // Primary bounds do not include the synthesized bold/italic variants, italic slant, or
    // outline, so the margin belongs in the reference and fallbacks too.
    private const int LineBoxMarginMilliEm = 30;
    /// <summary>
    /// Box applied to the UI faces, stored after WithMargin. None (all zeros, no faces) means the
    /// plain compact chain is in use.
    /// </summary>
    private static LineBox _languageBox = LineBox.None;

    /// <summary>
    /// Ascent and descent in thousandths of an em, plus the bit mask of international faces whose
    /// glyphs produced them. Record-struct value equality makes it usable as a dictionary key and
    /// lets callers detect "no change" with ==.
    /// </summary>
    private readonly record struct LineBox(int Ascent, int Descent, int Faces)
    {
        public static readonly LineBox None = new(0, 0, 0);

        /// <summary>
        /// Takes the larger extent on each side and ORs the masks: (900, 250, 0b1) ∪ (1100, 200,
        /// 0b100) = (1100, 250, 0b101).
        /// </summary>
        public LineBox Union(LineBox other) =>
            new(Math.Max(Ascent, other.Ascent), Math.Max(Descent, other.Descent), Faces | other.Faces);
    }

    /// <summary>
    /// Starts from the pinned box for the language code, if any, and widens it with ink measured
    /// from custom strings. It then adds the margin. If the result equals the current box, nothing
    /// else happens. Otherwise every UI face gets the matching chain and the per-text cache is
    /// dropped. A null code with no strings yields None, which also resets an expanded chain to the
    /// compact one.
    /// </summary>
    public static void ApplyLanguageFonts(string? code, Func<IEnumerable<string>>? customStrings = null)
    {
        var box = LineBox.None;
        // Pinned faces arrive as file names, and FaceMask turns them into bits. Names that match
        // no path are dropped.
        if (code is not null && LocLineBoxes.TryGet(code, out var pinned))
            box = new LineBox(pinned.AscentMilliEm, pinned.DescentMilliEm, FaceMask(pinned.Faces));
        if (customStrings is not null)
        {
            // Only a user file can carry a glyph outside the measured translation pack. The
            // common built-in path stays on the pinned reference box.
            var stopwatch = Time.GetTicksUsec();
            // The delegate is invoked once, here, and only when supplied; its result is measured
            // in one pass.
            box = box.Union(Measure(customStrings()));
            GD.Print($"Measured line box of a translation file in {(Time.GetTicksUsec() - stopwatch) / 1000.0:F0} ms");
        }
        // The margin is added only when the box exceeds the primary, so an in-bounds box stays
        // exactly None-comparable.
        box = WithMargin(box);
        // An unchanged box keeps the existing chain objects and the _textFonts cache intact.
        if (box == _languageBox)
            return;
        _languageBox = box;
        // Cleared before the new chain is built, because each cached entry was the union of its
        // text with the old language box.
        _textFonts.Clear();
        var chain = Chain(box);
        foreach (var face in _uiFaces)
            face.Fallbacks = chain;
    }

    /// <summary>
    /// Returns the given face unless the text has a visible character the HUD primary lacks and its
    /// margined ink, unioned with the language box, both exceeds the primary and differs from the
    /// language box. In that case it returns a cached variation of the asset font with a chain
    /// expanded to that union. The check uses HudFontResource whatever face is passed, and the text
    /// is re-measured on each call; only glyph ink is cached.
    /// </summary>
    public static Font TextFont(Font face, string text)
    {
        // The fast path keeps every ASCII control on the primary's own pixels.
        if (string.IsNullOrEmpty(text) || !NeedsFallback(text))
            return face;
        // With a hypothetical primary of 1000/250 and an empty language box, a text measuring
        // 1150/300 becomes 1180/330 here, which exceeds and differs, so a variation is built.
        var box = _languageBox.Union(WithMargin(Measure([text])));
        if (!Exceeds(box) || box == _languageBox)
            return face;
        // Re-expand a boxed UI face instead of keeping its expansion as the base, so the cap height
        // the controls were sized with is not applied twice.
        var primary = LayoutFont(face);
        // Keyed by the asset's instance id, so the same text box on different base fonts gets
        // separate variations and the same one on a given font is built once.
        var key = (primary.GetInstanceId(), box);
        if (!_textFonts.TryGetValue(key, out var variation))
        {
            variation = new FontVariation { BaseFont = primary };
            variation.Fallbacks = Chain(box);
            _textFonts[key] = variation;
        }
        return variation;
    }

    /// <summary>
    /// Measures raw ink without margin and reports, by file name, which international faces carried
    /// glyphs. The names use the same GetFile form FaceMask matches, so the result can feed a
    /// pinned box.
    /// </summary>
    public static (int Ascent, int Descent, string[] Faces) MeasureInternationalInk(IEnumerable<string> strings)
    {
        var box = Measure(strings);
        var faces = new List<string>();
        for (var i = 0; i < InternationalFacePaths.Length; i++)
            if ((box.Faces & (1 << i)) != 0)
                faces.Add(InternationalFacePaths[i].GetFile());
        return (box.Ascent, box.Descent, [.. faces]);
    }

    /// <summary>
    /// Adds 30 milli-em to each side only when the box exceeds the primary: 1100/260 becomes
    /// 1130/290, while an in-bounds box is returned unchanged.
    /// </summary>
    private static LineBox WithMargin(LineBox box)
    {
        if (!Exceeds(box))
            return box;
        return box with
        {
            Ascent = box.Ascent + LineBoxMarginMilliEm,
            Descent = box.Descent + LineBoxMarginMilliEm,
        };
    }

    /// <summary>
    /// True only when some international face contributed a glyph and either extent passes the
    /// primary's. The primary's metrics are read once at size 1000, where pixels equal milli-em,
    /// floored. A zero vector marks them as not yet read.
    /// </summary>
    private static bool Exceeds(LineBox box)
    {
        if (_primaryBox == default)
        {
            var primary = HudFontResource.Value;
            _primaryBox = new Vector2I(Mathf.FloorToInt(primary.GetAscent(1000)), Mathf.FloorToInt(primary.GetDescent(1000)));
        }
        return box.Faces != 0 && (box.Ascent > _primaryBox.X || box.Descent > _primaryBox.Y);
    }

    /// <summary>
    /// X is the primary's ascent and Y its descent in milli-em. BoxedFace reads it directly; inside
    /// Chain, Exceeds runs first and fills it.
    /// </summary>
    private static Vector2I _primaryBox;

    /// <summary>
    /// ORs in the bit of every path whose file name matches. Unknown names add nothing, and
    /// repeated names are harmless.
    /// </summary>
    private static int FaceMask(IReadOnlyList<string> files)
    {
        int mask = 0;
        foreach (var file in files)
            for (var i = 0; i < InternationalFacePaths.Length; i++)
                if (InternationalFacePaths[i].GetFile() == file)
                    mask |= 1 << i;
        return mask;
    }

    /// <summary>
    /// Builds the fallback array for a box once and caches it. When the box exceeds the primary,
    /// faces flagged in the mask get boxed copies and the others keep their compact asset. Faces
    /// that fail to load are skipped, so the array can be shorter than the path list.
    /// </summary>
    private static Godot.Collections.Array<Font> Chain(LineBox box)
    {
        if (!_chains.TryGetValue(box, out var chain))
        {
            var expand = Exceeds(box);
            chain = [];
            for (var i = 0; i < InternationalFacePaths.Length; i++)
            {
                // Only a face that actually carries an expanding glyph changes, and only while the
                // box is expanded. Every other provider stays the exact compact asset.
                var face = expand && (box.Faces & (1 << i)) != 0 ? BoxedFace(i, box) : CompactFace(i);
                if (face is not null)
                    chain.Add(face);
            }
            _chains[box] = chain;
        }
        return chain;
    }

    /// <summary>
    /// Loads with CacheMode.Reuse, so the same resource instance the loader already holds is
    /// reused. A missing path is warned about and stored as null.
    /// </summary>
    private static FontFile? CompactFace(int index)
    {
        var existing = _compactFaces[index];
        if (existing is not null)
            return existing;
        var path = InternationalFacePaths[index];
        var face = ResourceLoader.Exists(path)
            ? ResourceLoader.Load<FontFile>(path, cacheMode: ResourceLoader.CacheMode.Reuse)
            : null;
        if (face is null)
            GD.PushWarning("International font missing: " + path);
        return _compactFaces[index] = face;
    }

    // Expands only the glyphs crossing the primary's box (parsed primary metrics). Provider glyphs
    // inside the box are written back to their own metrics.
    private static FontFile? BoxedFace(int index, LineBox box)
    {
        // A missing compact face yields null, and Chain then leaves that slot out.
        var compact = CompactFace(index);
        if (compact is null)
            return null;
        // The mask is not part of the key: a face with the same extents reuses one boxed copy,
        // whichever other faces are flagged.
        var key = (index, box.Ascent, box.Descent);
        if (_boxedFaces.TryGetValue(key, out var existing))
            return existing;
        try
        {
            // Metrics are passed as em fractions and are never below the primary's own. A box of
            // 1130/290 against a hypothetical primary of 1000/320 gives 1.13 and 0.32.
            var data = SfntLineMetrics.WithLineBox(compact.Data,
                Math.Max(box.Ascent, _primaryBox.X) / 1000.0,
                Math.Max(box.Descent, _primaryBox.Y) / 1000.0);
            // Rendering settings are copied from the compact face so the boxed copy draws the same
            // and differs only in its line metrics.
            existing = new FontFile
            {
                Data = data,
                Antialiasing = compact.Antialiasing,
                GenerateMipmaps = compact.GenerateMipmaps,
                DisableEmbeddedBitmaps = compact.DisableEmbeddedBitmaps,
                MultichannelSignedDistanceField = compact.MultichannelSignedDistanceField,
                MsdfPixelRange = compact.MsdfPixelRange,
                MsdfSize = compact.MsdfSize,
                AllowSystemFallback = compact.AllowSystemFallback,
                ForceAutohinter = compact.ForceAutohinter,
                Hinting = compact.Hinting,
                SubpixelPositioning = compact.SubpixelPositioning,
                KeepRoundingRemainders = compact.KeepRoundingRemainders,
                Oversampling = compact.Oversampling,
                OpentypeFeatureOverrides = compact.OpentypeFeatureOverrides,
            };
        }
        catch (FormatException exception)
        {
            // When the font data cannot be rewritten, the compact face is cached under this key
            // instead, so the rewrite is not retried for these extents.
            GD.PushWarning($"International font {InternationalFacePaths[index]} keeps compact metrics: {exception.Message}");
            existing = compact;
        }
        return _boxedFaces[key] = existing;
    }

    /// <summary>
    /// True when any rune above U+0020 is missing from the HUD primary. Spaces and control
    /// characters are ignored, so "Hello" stays on the fast path while "日本" needs fallback.
    /// </summary>
    private static bool NeedsFallback(string text)
    {
        var primary = HudFontResource.Value;
        foreach (var rune in text.EnumerateRunes())
            if (rune.Value > 32 && !primary.HasChar(rune.Value))
                return true;
        return false;
    }

    /// <summary>
    /// Shapes each string that needs fallback with the primary plus compact chain at 200 px and
    /// walks the resulting glyphs. Only glyphs drawn by an international face count; for each,
    /// contour ink shifted by the glyph's vertical offset is folded into the maximum ascent and
    /// descent, and its face bit is set. Totals are converted to milli-em, rounded up. Strings the
    /// primary fully covers add nothing.
    /// </summary>
    private static LineBox Measure(IEnumerable<string> strings)
    {
        var server = TextServerManager.GetPrimaryInterface();
        if (_measureFont is null)
        {
            var measureFont = new FontVariation { BaseFont = HudFontResource.Value };
            // Uses the compact (None) chain, so ink is measured on unexpanded faces and the result
            // does not depend on the current box.
            measureFont.Fallbacks = Chain(LineBox.None);
            _measureFont = measureFont;
            var faceRids = new Rid[InternationalFacePaths.Length];
            for (var i = 0; i < faceRids.Length; i++)
            {
                var rids = CompactFace(i)?.GetRids();
                // Default RID when the face is missing or has no RIDs; IndexOf below then cannot
                // match it.
                faceRids[i] = rids is { Count: > 0 } ? rids[0] : default;
            }
            _measureFaceRids = faceRids;
        }
        var fonts = _measureFont.GetRids();
        float ascent = 0;
        float descent = 0;
        var faces = 0;
        foreach (var text in strings)
        {
            if (string.IsNullOrEmpty(text) || !NeedsFallback(text))
                continue;
            // Newlines become spaces so each string is shaped as one line and every glyph gets a
            // position on one baseline.
            var line = text.Replace('\n', ' ');
            var shaped = server.CreateShapedText();
            try
            {
                // fonts holds the RIDs of the measure font; shaping picks the primary first and
                // the chain for glyphs it lacks.
                server.ShapedTextAddString(shaped, line, fonts, InkMeasureSize);
                foreach (var glyph in server.ShapedTextGetGlyphs(shaped))
                {
                    var rid = glyph["font_rid"].AsRid();
                    var index = glyph["index"].AsInt64();
                    // Glyph index 0 is the font's missing-glyph slot and carries no real ink, so
                    // it is skipped along with invalid RIDs.
                    if (index == 0 || !rid.IsValid)
                        continue;
                    // Glyphs from the primary or any font outside the international list return -1
                    // and are ignored.
                    var face = Array.IndexOf(_measureFaceRids!, rid);
                    if (face < 0)
                        continue;
                    var ink = GlyphInk(server, face, rid, index);
                    var offset = glyph["offset"].AsVector2().Y;
                    // Contour Y grows downward, so the top value is negative above the baseline.
                    // With top -180 and offset -10, ascent is 190 px, which later becomes 950
                    // milli-em.
                    ascent = Math.Max(ascent, -(ink.X + offset));
                    descent = Math.Max(descent, ink.Y + offset);
                    faces |= 1 << face;
                }
            }
            finally
            {
                // Frees the shaped-text RID even if shaping or glyph reading throws.
                server.FreeRid(shaped);
            }
        }
        // Rounding up keeps partial units: 190.3 px × 1000 / 200 = 951.5, stored as 952.
        return new LineBox(
            Mathf.CeilToInt(ascent * 1000f / InkMeasureSize),
            Mathf.CeilToInt(descent * 1000f / InkMeasureSize),
            faces);
    }

    /// <summary>
    /// Returns and caches the topmost and bottommost contour Y of one glyph at InkMeasureSize. A
    /// glyph with no contour points records (0, 0), which adds no ink.
    /// </summary>
    private static Vector2 GlyphInk(TextServer server, int face, Rid rid, long index)
    {
        // Face index goes in the high 32 bits and the glyph index is ORed into the low bits, so
        // the same glyph index in two faces gets two keys.
        var key = (long)face << 32 | index;
        if (_glyphInk.TryGetValue(key, out var ink))
            return ink;
        ink = Vector2.Zero;
        // Only the Y component of each contour point is used; the extent spans every listed point.
        if (server.FontGetGlyphContours(rid, InkMeasureSize, index).TryGetValue("points", out var points))
        {
            var contour = points.AsVector3Array();
            if (contour.Length != 0)
            {
                var top = float.MaxValue;
                var bottom = float.MinValue;
                foreach (var point in contour)
                {
                    top = Math.Min(top, point.Y);
                    bottom = Math.Max(bottom, point.Y);
                }
                ink = new Vector2(top, bottom);
            }
        }
        return _glyphInk[key] = ink;
    }

    /// <summary>
    /// Keys set to DefaultMarginContainerMargin by AddContainers.
    /// </summary>
    private static readonly string[] MarginContainerSides =
    [
        "margin_left", "margin_right", "margin_top", "margin_bottom",
    ];

    /// <summary>
    /// Theme type-variation names for tooltip panels and labels, built on PopupPanel and Label in
    /// AddTooltips.
    /// </summary>
    private static readonly StringName TooltipPanelType = "TooltipPanel";
    private static readonly StringName TooltipLabelType = "TooltipLabel";

    /// <summary>
    /// Registers the tooltip variations: the panel uses Tooltip.Box at density 1, and the label
    /// uses HudFont, the tooltip font size and ink, 2 design px of line spacing and no background.
    /// </summary>
    private static void AddTooltips(Theme theme)
    {
        theme.SetTypeVariation(TooltipPanelType, "PopupPanel");
        theme.SetStylebox("panel", TooltipPanelType, Tooltip.Box());

        theme.SetTypeVariation(TooltipLabelType, "Label");
        theme.SetFont("font", TooltipLabelType, HudFont);
        theme.SetFontSize("font_size", TooltipLabelType, Tooltip.FontSize());
        theme.SetColor("font_color", TooltipLabelType, Tooltip.Ink);
        theme.SetConstant("line_spacing", TooltipLabelType, Mathf.RoundToInt(S(2)));
        theme.SetStylebox("normal", TooltipLabelType, Empty());
    }

    /// <summary>
    /// Design font sizes. FontSize multiplies them by UiScale, and Deck.FontSize adds HUD density.
    /// </summary>
    public const int FontCaption = 11;
    public const int FontSmall = 12;
    public const int FontBody = 13;
    public const int FontMedium = 14;
    public const int FontLarge = 16;
    public const int FontTitle = 18;
    public const int FontScreenTitle = 24;
    public const int FontDisplay = 26;

    /// <summary>
    /// Design spacings, scaled through S before use.
    /// </summary>
    public const float SpaceXs = 4;
    public const float SpaceSm = 8;
    public const float SpaceMd = 12;
    public const float SpaceLg = 16;
    public const float SpaceXl = 24;
    public const int Radius = 2;
    public const int RadiusMenu = 2;
    public const int RadiusLg = 2;
    public const int RadiusSm = 2;
    public const int RadiusXs = 1;
    /// <summary>
    /// Also used as a plain fraction: the accent alpha in Panel and the Window close-button offset
    /// in AddPanels.
    /// </summary>
    public const float BackdropAlpha = 0.62f;
    /// <summary>
    /// On mobile, TouchMin raises both sides of a positive request to this many design px.
    /// </summary>
    public const float MinTouch = 48;
    public const float DenseTitleTouch = 40;
    public const float DenseKeyTouch = 36;
    /// <summary>
    /// On desktop, TouchMin shrinks requests by DesktopDensity and then floors the height at
    /// MinDesktopControl design px.
    /// </summary>
    public const float DesktopDensity = 0.82f;
    public const float MinDesktopControl = 30;

    /// <summary>
    /// HUD tokens with their own density: AppTheme's UI scale times a screen/HUD factor. Density
    /// lives outside the shared Theme; consumers watch Revision or Changed to re-layout.
    /// </summary>
    public static class Deck
    {
        public const float Radius = 2f;
        public const float TitleRowHeight = 22f;
        public const float KeyHeight = 24f;
        public const float BodyPadX = 8f;
        public const float BodyPadY = 6f;
        public const float RowGap = 2f;
        public const float LabelGap = 16f;
        public const float UnitGap = 4f;
        public const float Caret = 5f;
        public const float ChipPadX = 3f;
        public const float ChipPadY = 1f;
        public const float BarHeight = 6f;
        public const float TitleGap = 6f;
        public const float KeyPadX = 8f;
        public const float WindowGap = 6f;

        /// <summary>
        /// Font roles alias the app tokens; Deck.FontSize scales them by UiScale and density
        /// together.
        /// </summary>
        public const int FontTitle = AppTheme.FontCaption;
        public const int FontLabel = AppTheme.FontSmall;
        public const int FontValue = AppTheme.FontMedium;
        public const int FontUnit = AppTheme.FontCaption;
        public const int FontPrimary = AppTheme.FontDisplay;
        public const int FontEmphasis = AppTheme.FontTitle;
        public const int FontKey = AppTheme.FontCaption;
        public const int FontHint = 10;

        /// <summary>
        /// Opaque HUD ink and accent colours. DarkPalette draws many of its entries from these, so
        /// editing one also changes the dark theme.
        /// </summary>
        public static readonly Color Ink = Color.FromHtml("eaf0f4");
        public static readonly Color Title = Color.FromHtml("c9d3db");
        public static readonly Color Label = Color.FromHtml("b3bec8");
        public static readonly Color Unit = Color.FromHtml("919ba4");
        /// <summary>
        /// Translucent tones built from opaque hex with an explicit alpha through Alpha.
        /// </summary>
        public static readonly Color Line = Alpha("ffffff", 0.16f);
        public static readonly Color LineStrong = Alpha("ffffff", 0.30f);
        public static readonly Color Scrim = Alpha("070b0f", 0.86f);
        public static readonly Color Glass = Alpha("0e151d", 0.76f);
        public static readonly Color GlassStrong = Alpha("0e151d", 0.84f);
        public static readonly Color ScrimSolid = Alpha("070b0f", 0.97f);
        public static readonly Color SheetFace = Alpha("070b0f", 1.00f);
        public static readonly Color ScrimSoft = Alpha("070b0f", 0.62f);
        public static readonly Color PressLift = Alpha("ffffff", 0.08f);
        public static readonly Color Cyan = Color.FromHtml("3fd0e6");
        public static readonly Color Magenta = Color.FromHtml("e070e8");
        public static readonly Color Green = Color.FromHtml("46d98a");
        public static readonly Color Amber = Color.FromHtml("ffb23e");
        public static readonly Color Red = Color.FromHtml("ff6870");
        public static readonly Color TapeFill = Alpha("eaf0f4", 0.85f);
        public static readonly Color Track = Alpha("ffffff", 0.10f);
        public static readonly Color Grid = Alpha("ffffff", 0.045f);
        public static readonly Color SasHold = Color.FromHtml("eaf0f4");
        public static readonly Color SasAscent = Color.FromHtml("5fa8ff");
        public static readonly Color SasPrograde = Color.FromHtml("46d98a");
        public static readonly Color SasRetrograde = Color.FromHtml("ff6b5e");
        public static readonly Color SasRadialIn = Color.FromHtml("b38cff");
        public static readonly Color SasRadialOut = Color.FromHtml("ff8fc8");
        public static readonly Color SasTarget = Color.FromHtml("3fd0e6");
        public static readonly Color SasAntiTarget = Color.FromHtml("e8c15a");
        public static readonly Color SasManeuver = Color.FromHtml("e070e8");
        public static readonly Color SasNode = Color.FromHtml("ff9f43");

        /// <summary>
        /// Incremented by Recompute and NotifyLayoutChanged, so a consumer can compare a stored
        /// value to detect missed changes.
        /// </summary>
        public static int Revision { get; private set; }
        /// <summary>
        /// Raised synchronously right after Revision increments.
        /// </summary>
        public static event Action? Changed;

        /// <summary>
        /// HUD scale, screen density, their combined density, and physical pixels per logical unit
        /// on each axis. Each starts at 1 until SetHudScale or Refresh changes it.
        /// </summary>
        private static float _hudScale = 1;
        private static float _screenDensity = 1;
        private static float _density = 1;
        private static float _physicalPerLogical = 1;
        private static float _physicalPerLogicalX = 1;

        public static float HudScale => _hudScale;
        public static float Density => _density;
        public static float PhysicalPerLogical => _physicalPerLogical;
        public static float PhysicalPerLogicalX => _physicalPerLogicalX;

        /// <summary>
        /// One physical pixel in logical units: with 2 physical per logical, a hairline is 0.5.
        /// </summary>
        public static float Hairline => 1f / _physicalPerLogical;

        /// <summary>
        /// With UiScale 1.5 and density 1.2, a value of 8 becomes 14.4.
        /// </summary>
        public static float S(float value) => AppTheme.S(value) * _density;

        public static Vector2 Size(float width, float height) => new(S(width), S(height));

        /// <summary>
        /// At least 1. The caption token 11 at UiScale 1.5 and density 1.2 gives 19.8, which rounds
        /// to 20.
        /// </summary>
        public static int FontSize(int token) =>
            Math.Max(1, Mathf.RoundToInt(token * AppTheme.UiScale * _density));

        /// <summary>
        /// Clamps to 0.5–2, so 3 becomes 2. It recomputes density only when the clamped value
        /// differs from the current one.
        /// </summary>
        public static void SetHudScale(float scale)
        {
            var next = Mathf.Clamp(scale, 0.5f, 2f);
            if (Mathf.IsEqualApprox(next, _hudScale))
                return;
            _hudScale = next;
            Recompute();
        }

        /// <summary>
        /// Derives physical-per-logical ratios from the root window and, on desktop, a screen
        /// density from physical height. Any non-positive dimension leaves everything unchanged.
        /// Recompute runs only when a ratio or the screen density moved.
        /// </summary>
        public static void Refresh(Window root)
        {
            var effective = root.GetVisibleRect().Size;
            // In viewport scale mode the content scale size is taken as the physical size;
            // otherwise the window size is.
            var physical = root.ContentScaleMode == Window.ContentScaleModeEnum.Viewport
                ? root.ContentScaleSize
                : root.Size;
            var vertical = effective.Y;
            var physicalHeight = physical.Y;
            if (vertical <= 0 || physicalHeight <= 0 || effective.X <= 0 || physical.X <= 0)
                return;
            // A 1080 px physical height shown as a 720-unit visible rect gives 1.5 physical pixels
            // per logical unit.
            var perLogical = physicalHeight / vertical;
            var perLogicalX = physical.X / effective.X;
            // Physical height is the accessibility scale basis. Packed sheet modes shrink the logical
            // canvas, which alone would make equal devices feel different.
            var screen = AppTheme.IsMobile ? 1f : DesktopScreenDensity(physicalHeight);
            if (Mathf.IsEqualApprox(perLogical, _physicalPerLogical)
                && Mathf.IsEqualApprox(perLogicalX, _physicalPerLogicalX)
                && Mathf.IsEqualApprox(screen, _screenDensity))
                return;
            _physicalPerLogical = perLogical;
            _physicalPerLogicalX = perLogicalX;
            _screenDensity = screen;
            Recompute();
        }

        /// <summary>
        /// Desktop only: true when the requested product is above DesktopDensityMax, so part of the
        /// HUD scale is being clipped in Recompute.
        /// </summary>
        public static bool HudScaleCapped =>
            !AppTheme.IsMobile && _screenDensity * _hudScale > DesktopDensityMax + 0.0001f;

        // The largest integral percent the cap still honours, so the settings slider stops where the
        // setting stops taking effect instead of offering steps that change nothing.
        public static int HudScaleLimitPercent =>
            AppTheme.IsMobile || _screenDensity <= 0 ? 200 : Mathf.FloorToInt(DesktopDensityMax / _screenDensity * 100f);

        /// <summary>
        /// Multiplier applied to the height-based factor, and the cap on the result.
        /// </summary>
        public const float DesktopBaseline = 1.43f;
        public const float DesktopCap = 1.3f;
        /// <summary>
        /// sqrt(720 / height) clamped to 0.55–1, times 1.43, capped at 1.3. At 720 px, 1.43 is
        /// capped to 1.3. At 1080 px, 0.816 × 1.43 ≈ 1.17. At 2160 px, 0.577 × 1.43 ≈ 0.83. Past
        /// about 2380 px the factor stays at 0.55, giving about 0.79.
        /// </summary>
        public static float DesktopScreenDensity(float physicalHeight)
        {
            const float reference = 720f;
            const float floor = 0.55f;
            var linear = Mathf.Clamp(Mathf.Sqrt(reference / physicalHeight), floor, 1f);
            return Mathf.Min(DesktopCap, linear * DesktopBaseline);
        }

        // The rasterizer resolves canvas-item coordinates on the physical grid. Snapping to that
        // grid draws the rule once; snapping to a coarser grid would widen it into a second
        // physical row.
        public static float SnapToPixel(float canvas) => PixelSnap.Nearest(canvas, _physicalPerLogical);

        /// <summary>
        /// Directional variants of SnapToPixel on the same physical grid.
        /// </summary>
        public static float SnapUpToPixel(float canvas) => PixelSnap.Up(canvas, _physicalPerLogical);
        public static float SnapDownToPixel(float canvas) => PixelSnap.Down(canvas, _physicalPerLogical);

        /// <summary>
        /// Announces a layout change without recomputing density, for changes made outside this
        /// class.
        /// </summary>
        public static void NotifyLayoutChanged()
        {
            Revision++;
            Changed?.Invoke();
        }

        /// <summary>
        /// On mobile, density is screen × HUD scale, uncapped. On desktop it is limited to
        /// DesktopDensityMax: 1.3 × 1.2 = 1.56 becomes 1.32.
        /// </summary>
        private static void Recompute()
        {
            _density = AppTheme.IsMobile
                ? _screenDensity * _hudScale
                : Mathf.Min(_screenDensity * _hudScale, DesktopDensityMax);
            Revision++;
            Changed?.Invoke();
        }

        /// <summary>
        /// Desktop density ceiling, used by Recompute, HudScaleCapped and HudScaleLimitPercent.
        /// </summary>
        public const float DesktopDensityMax = 1.32f;

        /// <summary>
        /// Parses the hex as an opaque colour and replaces its alpha.
        /// </summary>
        private static Color Alpha(string hex, float alpha)
        {
            var color = Color.FromHtml(hex);
            color.A = alpha;
            return color;
        }
    }

    /// <summary>
    /// Tooltip design tokens and styling used by AddTooltips; sizes are scaled through UiScale and
    /// an optional density.
    /// </summary>
    public static class Tooltip
    {
        public const float PadX = 8f;
        public const float PadY = 5f;
        public const float LineGap = 2f;
        public const float MaxTextWidth = 400f;
        public const int Font = 12;
        public const float ChipGap = 10f;
        public const float FillAlpha = 0.97f;

        /// <summary>
        /// The dark channel is raised surface at 0.97 alpha; the light channel keeps the opaque
        /// raised surface.
        /// </summary>
        public static UiColor Fill => new(WithA(SurfaceRaised.Dark, FillAlpha), SurfaceRaised.Light);
        public static UiColor Frame => RuleStrong;
        public static UiColor Ink => TextPrimary;

        /// <summary>
        /// AppTheme.Box scales the padding by UiScale; density multiplies the design padding first.
        /// </summary>
        public static UiStyleBox Box(float density = 1f)
            => AppTheme.Box(Fill, Frame, Radius, 1, PadX * density, PadY * density);

        /// <summary>
        /// At least 1: 12 × UiScale 1.25 × density 1 gives 15.
        /// </summary>
        public static int FontSize(float density = 1f)
            => Math.Max(1, Mathf.RoundToInt(Font * AppTheme.UiScale * density));
    }

    /// <summary>
    /// Holds the preferred mode, any active preview and a generation counter; the methods below
    /// forward to it and invalidate the theme only when it reports a change.
    /// </summary>
    private static readonly UiThemeSelection ThemeSelection = new();

    /// <summary>
    /// Reports dark whenever UiStyleScope.InFlight is set, whatever the selection says.
    /// </summary>
    public static bool IsLightMode => !UiStyleScope.InFlight && ThemeSelection.IsLight;
    public static bool PreferredLightMode => ThemeSelection.PreferredLight;
    public static long ThemeGeneration => ThemeSelection.Generation;

    /// <summary>
    /// Returns false and keeps the cached theme when the preference did not change.
    /// </summary>
    public static bool SetPreferredLightMode(bool light)
    {
        if (!ThemeSelection.SetPreferred(light))
            return false;
        InvalidatePalette();
        return true;
    }

    /// <summary>
    /// Starts a preview and returns its handle for SetThemePreview and EndThemePreview. The theme
    /// is dropped only if starting the preview moved the generation.
    /// </summary>
    public static long BeginThemePreview()
    {
        var before = ThemeGeneration;
        var preview = ThemeSelection.BeginPreview();
        if (before != ThemeGeneration)
            InvalidatePalette();
        return preview;
    }

    /// <summary>
    /// Applies light or dark for the given preview handle; a handle the selection rejects returns
    /// false and leaves the theme cached.
    /// </summary>
    public static bool SetThemePreview(long preview, bool light)
    {
        if (!ThemeSelection.SetPreview(preview, light))
            return false;
        InvalidatePalette();
        return true;
    }

    /// <summary>
    /// Ends the given preview; the theme is rebuilt only when the selection accepts the handle.
    /// </summary>
    public static bool EndThemePreview(long preview)
    {
        if (!ThemeSelection.EndPreview(preview))
            return false;
        InvalidatePalette();
        return true;
    }

    /// <summary>
    /// Nulling the cache is enough: Shared rebuilds on its next read.
    /// </summary>
    private static void InvalidatePalette() => _cachedTheme = null;

    // Second-mode values. The dark channel is dark mode unchanged; the palette decision is one
    // lookup at theme build, never a per-draw branch.
    private static class LightPalette
    {
        /// <summary>
        /// Day values, opaque unless built with WithA. Several entries are aliases of another
        /// entry.
        /// </summary>
        public static readonly Color Canvas = Color.FromHtml("e8ecef");
        public static readonly Color Surface = Color.FromHtml("f4f6f7");
        public static readonly Color SurfaceRaised = Color.FromHtml("ffffff");
        public static readonly Color SurfaceBright = Color.FromHtml("dce2e7");
        public static readonly Color TextPrimary = Color.FromHtml("0d151c");
        public static readonly Color TextSecondary = Color.FromHtml("45535f");
        public static readonly Color TextDim = Color.FromHtml("5f6c77");
        public static readonly Color TextDisabled = Color.FromHtml("7d8893");
        public static readonly Color TitleText = Color.FromHtml("1e2a33");
        public static readonly Color Accent = Color.FromHtml("006b7e");
        public static readonly Color AccentBright = Accent;
        public static readonly Color AccentMuted = WithA(Accent, 0.12f);
        public static readonly Color SegmentSelected = AccentMuted;
        public static readonly Color AccentHot = Color.FromHtml("b04a0c");
        public static readonly Color AccentHotBright = Color.FromHtml("c4520e");
        public static readonly Color AccentHotMuted = WithA(AccentHot, 0.12f);
        public static readonly Color Cta = AccentHot;
        public static readonly Color CtaBright = AccentHotBright;
        public static readonly Color OnCta = Color.FromHtml("ffffff");
        public static readonly Color CtaEdge = AccentHot;
        public static readonly Color AccentEdge = Accent;
        public static readonly Color DangerSurfaceTop = Color.FromHtml("fbe9ea");
        public static readonly Color DangerSurfaceBottom = DangerSurfaceTop;
        public static readonly Color DangerEdge = WithA(Color.FromHtml("c21f2b"), 0.7f);
        public static readonly Color CardSurfaceTop = Surface;
        /// <summary>
        /// A faint wash of the dark ink, 2% alpha, that tints rows on light surfaces.
        /// </summary>
        public static readonly Color RowSurfaceTop = WithA(Color.FromHtml("0d151c"), 0.02f);
        public static readonly Color RowSurfaceBottom = RowSurfaceTop;
        public static readonly Color CardShadow = Color.FromHtml("0d151c");
        public static readonly Color Hairline = Color.FromHtml("0d151c");
        public static readonly Color LightCatch = WithA(Godot.Colors.White, 0.6f);
        public static readonly Color OnAccentHot = OnCta;
        public static readonly Color OnAccent = Color.FromHtml("ffffff");
        public static readonly Color Warning = Color.FromHtml("8a5a00");
        public static readonly Color WarningBright = Warning;
        public static readonly Color Caution = Color.FromHtml("9a4a10");
        public static readonly Color Danger = Color.FromHtml("c21f2b");
        public static readonly Color DangerBright = Danger;
        public static readonly Color Success = Color.FromHtml("13784a");
        public static readonly Color Guidance = Color.FromHtml("9c2a99");
        public static readonly Color SurfaceHigh = SurfaceRaised;
        public static readonly Color SurfaceLow = Canvas;
        public static readonly Color Stroke = TextDim;
        /// <summary>
        /// Track and rule strokes are the same dark ink at rising alpha: 0.12, 0.18 and 0.36.
        /// </summary>
        public static readonly Color ControlTrack = WithA(Hairline, 0.12f);
        public static readonly Color Rule = WithA(Hairline, 0.18f);
        public static readonly Color RuleStrong = WithA(Hairline, 0.36f);
        public static readonly Color KeyFace = WithA(Godot.Colors.White, 0.9f);
        public static readonly Color PressLift = WithA(Hairline, 0.06f);
        public static readonly Color InputFill = Godot.Colors.White;
        public static readonly Color Text = TextPrimary;
        public static readonly Color MutedText = TextSecondary;
        public static readonly Color AccentText = AccentBright;
        public static readonly Color Blue = Accent;
        public static readonly Color Green = Success;
        public static readonly Color Red = Danger;
        public static readonly Color ResourceMetal = Color.FromHtml("56626e");
        public static readonly Color ResourceRare = Color.FromHtml("9a6200");
        public static readonly Color ResourceExotic = Color.FromHtml("7442c4");
        // Green, not teal: a propulsion reserve is the same fact as helm's fuel, and the shared colour
        // is what makes cross-screen scanning work.
        public static readonly Color ResourceFuel = Color.FromHtml("16795d");
    }

    /// <summary>
    /// Night values, largely taken from Deck. Gauge and orbit entries exist only here and are
    /// exposed to both modes through the single-colour accessors below.
    /// </summary>
    private static class DarkPalette
    {
        public static readonly Color Canvas = Color.FromHtml("03060a");
        public static readonly Color Surface = Color.FromHtml("070b0f");
        public static readonly Color SurfaceRaised = Color.FromHtml("0d1318");
        public static readonly Color SurfaceBright = Color.FromHtml("19212a");
        public static readonly Color TextPrimary = Deck.Ink;
        public static readonly Color TextSecondary = Deck.Label;
        public static readonly Color TextDim = Deck.Unit;
        public static readonly Color TextDisabled = WithA(Deck.Label, 0.5f);
        public static readonly Color TitleText = Deck.Title;
        public static readonly Color Accent = Deck.Cyan;
        public static readonly Color AccentBright = Deck.Cyan;
        public static readonly Color AccentMuted = WithA(Deck.Cyan, 0.14f);
        public static readonly Color SegmentSelected = AccentMuted;
        public static readonly Color AccentHot = Color.FromHtml("ff7a2e");
        public static readonly Color AccentHotBright = Color.FromHtml("ff9a5c");
        public static readonly Color AccentHotMuted = WithA(AccentHot, 0.14f);
        public static readonly Color Cta = AccentHot;
        public static readonly Color CtaBright = Color.FromHtml("ff8d4a");
        public static readonly Color OnCta = Color.FromHtml("1a0e06");
        public static readonly Color CtaEdge = AccentHot;
        public static readonly Color AccentEdge = Deck.Cyan;
        public static readonly Color DangerSurfaceTop = WithA(Deck.Red, 0.14f);
        public static readonly Color DangerSurfaceBottom = DangerSurfaceTop;
        public static readonly Color DangerEdge = WithA(Deck.Red, 0.7f);
        public static readonly Color CardSurfaceTop = Surface;
        public static readonly Color RowSurfaceTop = WithA(Godot.Colors.White, 0.03f);
        public static readonly Color RowSurfaceBottom = RowSurfaceTop;
        public static readonly Color CardShadow = Color.FromHtml("000000");
        public static readonly Color Hairline = Godot.Colors.White;
        public static readonly Color LightCatch = WithA(Godot.Colors.White, 0.06f);
        public static readonly Color OnAccentHot = OnCta;
        public static readonly Color OnAccent = Color.FromHtml("03060a");
        public static readonly Color Warning = Deck.Amber;
        public static readonly Color WarningBright = Deck.Amber;
        public static readonly Color Caution = Deck.Amber;
        public static readonly Color Danger = Deck.Red;
        public static readonly Color DangerBright = Deck.Red;
        public static readonly Color Success = Deck.Green;
        public static readonly Color Guidance = Deck.Magenta;
        public static readonly Color GaugeFuel = Color.FromHtml("f7fafa");
        public static readonly Color GaugeCharge = Color.FromHtml("8dc33f");
        public static readonly Color ResourceMetal = Color.FromHtml("9aa7b4");
        public static readonly Color ResourceRare = Color.FromHtml("e3a33a");
        public static readonly Color ResourceExotic = Color.FromHtml("a879f0");
        public static readonly Color ResourceFuel = Color.FromHtml("4fc3a1");
        public static readonly Color SurfaceHigh = SurfaceRaised;
        public static readonly Color SurfaceLow = Canvas;
        public static readonly Color Stroke = Deck.Unit;
        public static readonly Color ControlTrack = Deck.Track;
        public static readonly Color Rule = Deck.Line;
        public static readonly Color RuleStrong = Deck.LineStrong;
        public static readonly Color KeyFace = Deck.Scrim;
        public static readonly Color PressLift = Deck.PressLift;
        public static readonly Color InputFill = WithA(Color.FromHtml("03060a"), 0.9f);
        public static readonly Color Text = TextPrimary;
        public static readonly Color MutedText = TextSecondary;
        public static readonly Color AccentText = AccentBright;
        public static readonly Color Blue = Accent;
        public static readonly Color Green = Success;
        public static readonly Color Red = Danger;
        public static readonly Color OrbitLine = WithA(Color.FromHtml("eceff4"), 0.65f);
        public static readonly Color OrbitOther = WithA(Color.FromHtml("9aa3b2"), 0.35f);
        public static readonly Color ManeuverNode = Color.FromHtml("5aa7ff");
        public static readonly Color ClosestApproach = Color.FromHtml("f5b83d");
        public static readonly Color SoiRing = Color.FromHtml("5f6879");
    }

    /// <summary>
    /// Artwork accessors take dark-palette colours through the implicit Color-to-UiColor
    /// conversion, except DimOnArtwork, which pairs dim for dark with secondary for light.
    /// </summary>
    public static UiColor TextOnArtwork => DarkPalette.TextPrimary;
    public static UiColor SecondaryOnArtwork => DarkPalette.TextSecondary;
    public static UiColor AccentOnArtwork => DarkPalette.Accent;
    public static UiColor CtaOnArtwork => DarkPalette.Cta;
    public static UiColor CtaBrightOnArtwork => DarkPalette.CtaBright;
    public static UiColor AccentBrightOnArtwork => DarkPalette.AccentBright;
    public static UiColor DimOnArtwork => new(DarkPalette.TextDim, DarkPalette.TextSecondary);
    public static UiColor SuccessOnArtwork => DarkPalette.Success;
    public static UiColor DangerOnArtwork => DarkPalette.Danger;
    public static UiColor DangerBrightOnArtwork => DarkPalette.DangerBright;
    public static UiColor WarningBrightOnArtwork => DarkPalette.WarningBright;
    public static UiColor WarningOnArtwork => DarkPalette.Warning;
    public static UiColor DimBackdrop => DarkPalette.Canvas;
    public static UiColor GaugeFuel => DarkPalette.GaugeFuel;
    public static UiColor GaugeCharge => DarkPalette.GaugeCharge;
    public static UiColor GaugeTrack => DarkPalette.Canvas;
    public static UiColor GaugeInk => DarkPalette.Canvas;
    public static UiColor GaugeText => DarkPalette.TextPrimary;

    /// <summary>
    /// Each accessor below creates a new pair from the two palettes on every read.
    /// </summary>
    private static UiColor Pair(Color dark, Color light) => new(dark, light);
    public static UiColor Canvas => Pair(DarkPalette.Canvas, LightPalette.Canvas);
    public static UiColor Surface => Pair(DarkPalette.Surface, LightPalette.Surface);
    public static UiColor SurfaceRaised => Pair(DarkPalette.SurfaceRaised, LightPalette.SurfaceRaised);
    public static UiColor SurfaceBright => Pair(DarkPalette.SurfaceBright, LightPalette.SurfaceBright);
    public static UiColor TextPrimary => Pair(DarkPalette.TextPrimary, LightPalette.TextPrimary);
    public static UiColor TextSecondary => Pair(DarkPalette.TextSecondary, LightPalette.TextSecondary);
    public static UiColor TextDim => Pair(DarkPalette.TextDim, LightPalette.TextDim);
    public static UiColor TextDisabled => Pair(DarkPalette.TextDisabled, LightPalette.TextDisabled);
    public static UiColor Accent => Pair(DarkPalette.Accent, LightPalette.Accent);
    public static UiColor AccentBright => Pair(DarkPalette.AccentBright, LightPalette.AccentBright);
    public static UiColor AccentMuted => Pair(DarkPalette.AccentMuted, LightPalette.AccentMuted);
    public static UiColor SegmentSelected => Pair(DarkPalette.SegmentSelected, LightPalette.SegmentSelected);
    public static UiColor AccentHot => Pair(DarkPalette.AccentHot, LightPalette.AccentHot);
    public static UiColor AccentHotBright => Pair(DarkPalette.AccentHotBright, LightPalette.AccentHotBright);
    public static UiColor AccentHotMuted => Pair(DarkPalette.AccentHotMuted, LightPalette.AccentHotMuted);
    public static UiColor Cta => Pair(DarkPalette.Cta, LightPalette.Cta);
    public static UiColor CtaBright => Pair(DarkPalette.CtaBright, LightPalette.CtaBright);
    public static UiColor OnCta => Pair(DarkPalette.OnCta, LightPalette.OnCta);
    public static UiColor CtaEdge => Pair(DarkPalette.CtaEdge, LightPalette.CtaEdge);
    public static UiColor AccentEdge => Pair(DarkPalette.AccentEdge, LightPalette.AccentEdge);
    public static UiColor DangerSurfaceTop => Pair(DarkPalette.DangerSurfaceTop, LightPalette.DangerSurfaceTop);
    public static UiColor DangerSurfaceBottom => Pair(DarkPalette.DangerSurfaceBottom, LightPalette.DangerSurfaceBottom);
    public static UiColor DangerEdge => Pair(DarkPalette.DangerEdge, LightPalette.DangerEdge);
    public static UiColor CardSurfaceTop => Pair(DarkPalette.CardSurfaceTop, LightPalette.CardSurfaceTop);
    public static UiColor RowSurfaceTop => Pair(DarkPalette.RowSurfaceTop, LightPalette.RowSurfaceTop);
    public static UiColor RowSurfaceBottom => Pair(DarkPalette.RowSurfaceBottom, LightPalette.RowSurfaceBottom);
    public static UiColor CardShadow => Pair(DarkPalette.CardShadow, LightPalette.CardShadow);
    public static UiColor Hairline => Pair(DarkPalette.Hairline, LightPalette.Hairline);
    public static UiColor LightCatch => Pair(DarkPalette.LightCatch, LightPalette.LightCatch);
    public static UiColor OnAccentHot => Pair(DarkPalette.OnAccentHot, LightPalette.OnAccentHot);
    public static UiColor OnAccent => Pair(DarkPalette.OnAccent, LightPalette.OnAccent);
    public static UiColor Warning => Pair(DarkPalette.Warning, LightPalette.Warning);
    public static UiColor WarningBright => Pair(DarkPalette.WarningBright, LightPalette.WarningBright);
    public static UiColor Caution => Pair(DarkPalette.Caution, LightPalette.Caution);
    public static UiColor Danger => Pair(DarkPalette.Danger, LightPalette.Danger);
    public static UiColor DangerBright => Pair(DarkPalette.DangerBright, LightPalette.DangerBright);
    public static UiColor Success => Pair(DarkPalette.Success, LightPalette.Success);
    public static UiColor SurfaceHigh => Pair(DarkPalette.SurfaceHigh, LightPalette.SurfaceHigh);
    public static UiColor SurfaceLow => Pair(DarkPalette.SurfaceLow, LightPalette.SurfaceLow);
    public static UiColor Stroke => Pair(DarkPalette.Stroke, LightPalette.Stroke);
    public static UiColor ControlTrack => Pair(DarkPalette.ControlTrack, LightPalette.ControlTrack);
    public static UiColor Text => Pair(DarkPalette.Text, LightPalette.Text);
    public static UiColor MutedText => Pair(DarkPalette.MutedText, LightPalette.MutedText);
    public static UiColor AccentText => Pair(DarkPalette.AccentText, LightPalette.AccentText);
    public static UiColor Blue => Pair(DarkPalette.Blue, LightPalette.Blue);
    public static UiColor Green => Pair(DarkPalette.Green, LightPalette.Green);
    public static UiColor Red => Pair(DarkPalette.Red, LightPalette.Red);
    public static UiColor Rule => Pair(DarkPalette.Rule, LightPalette.Rule);
    public static UiColor RuleStrong => Pair(DarkPalette.RuleStrong, LightPalette.RuleStrong);
    public static UiColor KeyFace => Pair(DarkPalette.KeyFace, LightPalette.KeyFace);
    public static UiColor PressLift => Pair(DarkPalette.PressLift, LightPalette.PressLift);
    public static UiColor TitleText => Pair(DarkPalette.TitleText, LightPalette.TitleText);
    public static UiColor Guidance => Pair(DarkPalette.Guidance, LightPalette.Guidance);
    /// <summary>
    /// Orbit-view colours come from the dark palette alone.
    /// </summary>
    public static UiColor OrbitLine => DarkPalette.OrbitLine;
    public static UiColor OrbitOther => DarkPalette.OrbitOther;
    public static UiColor ManeuverNode => DarkPalette.ManeuverNode;
    public static UiColor ClosestApproach => DarkPalette.ClosestApproach;
    public static UiColor SoiRing => DarkPalette.SoiRing;

    // Colony resource colours are equipment identity, not status: the same four values identify
    // a biome, a shop line, a route cost, and a starting crate. Dark mode keeps the shipped
    // values. Day mode only darkens them, so they remain legible as text on light surfaces.
    public static UiColor ResourceMetal => Pair(DarkPalette.ResourceMetal, LightPalette.ResourceMetal);
    public static UiColor ResourceRare => Pair(DarkPalette.ResourceRare, LightPalette.ResourceRare);
    public static UiColor ResourceExotic => Pair(DarkPalette.ResourceExotic, LightPalette.ResourceExotic);
    public static UiColor ResourceFuel => Pair(DarkPalette.ResourceFuel, LightPalette.ResourceFuel);

    /// <summary>
    /// Metal, Rare and Exotic map to their own colours; every other kind value falls to the fuel
    /// colour.
    /// </summary>
    public static UiColor Resource(Core.Colony.ResourceKind kind) => kind switch
    {
        Core.Colony.ResourceKind.Metal => ResourceMetal,
        Core.Colony.ResourceKind.Rare => ResourceRare,
        Core.Colony.ResourceKind.Exotic => ResourceExotic,
        _ => ResourceFuel,
    };

    // Identity glyphs authored on the dark tinted header do not follow theme mode.
    public static Color ResourceOnArtwork(Core.Colony.ResourceKind kind) => Resource(kind).Dark;

    /// <summary>
    /// Takes the dark channel of the first colour and the light channel of the second.
    /// </summary>
    public static UiColor ForModes(UiColor dark, UiColor light) => new(dark.Dark, light.Light);

    /// <summary>
    /// Only the dark channel gets the alpha; the light channel is passed through untouched.
    /// </summary>
    public static UiColor SurfaceFill(UiColor surface, float darkAlpha = 1.0f)
        => new(WithA(surface.Dark, darkAlpha), surface.Light);

    /// <summary>
    /// The dark channel keeps the input's RGB at reduced alpha, while the light channel is
    /// LightPalette.TextDisabled whatever colour is passed.
    /// </summary>
    public static UiColor DisabledColor(UiColor color, float darkAlpha = 0.35f)
        => new(WithA(color.Dark, darkAlpha), LightPalette.TextDisabled);

    /// <summary>
    /// The dark channel is the identity colour as given. The light channel converts it to linear
    /// light, multiplies RGB by the factor UiContrast.LinearScaleForWhite returns, forces it opaque
    /// and converts it back to sRGB.
    /// </summary>
    public static UiColor PanelIdentity(Color identity)
    {
        // Only text sampled from the solid identity band needs this contrast.
        var linear = identity.SrgbToLinear();
        linear *= (float)UiContrast.LinearScaleForWhite(linear.R, linear.G, linear.B);
        linear.A = 1f;
        return new(identity, linear.LinearToSrgb());
    }

    public static UiColor DangerText => Pair(DarkPalette.Danger, LightPalette.Danger);
    public static UiColor HudText => Pair(DarkPalette.TextPrimary, LightPalette.TextPrimary);
    public static UiColor ArtworkPreviewSurface => DarkPalette.Surface;

    /// <summary>
    /// Input styling: the fill comes from the palettes, while the border and placeholder reuse the
    /// rule and dim text pairs.
    /// </summary>
    public static UiColor InputFill => Pair(DarkPalette.InputFill, LightPalette.InputFill);
    public static UiColor InputBorder => Rule;
    public static UiColor InputPlaceholder => TextDim;

    /// <summary>
    /// Each font is wrapped on first access and kept, so every caller gets the same variation
    /// instance.
    /// </summary>
    private static Font? _hudFont, _hudBoldFont, _codeFont, _decalSansFont, _decalSansMediumFont, _decalGroteskFont, _decalGroteskBoldFont;

    /// <summary>
    /// Wrapping registers the variation in _uiFaces, so later ApplyLanguageFonts calls reach it.
    /// The aliases below share these instances.
    /// </summary>
    public static Font HudFont => _hudFont ??= WithInternationalFallback(HudFontResource.Value);
    public static Font HudBoldFont => _hudBoldFont ??= WithInternationalFallback(HudBoldFontResource.Value);
    public static Font MonoFont => HudFont;
    public static Font SansFont => HudFont;
    public static Font SansMediumFont => HudFont;
    public static Font DisplayFont => HudBoldFont;
    public static Font HeadingFont => HudBoldFont;
    public static Font CodeFont => _codeFont ??= WithInternationalFallback(CodeFontResource.Value);
    public static Font DecalSansFont => _decalSansFont ??= WithInternationalFallback(DecalSansResource.Value);
    public static Font DecalSansMediumFont => _decalSansMediumFont ??= WithInternationalFallback(DecalSansMediumResource.Value);
    public static Font DecalGroteskFont => _decalGroteskFont ??= WithInternationalFallback(DecalGroteskResource.Value);
    public static Font DecalGroteskBoldFont => _decalGroteskBoldFont ??= WithInternationalFallback(DecalGroteskBoldResource.Value);
    public static Font DecalMonoFont => CodeFont;

    // Consumers resolve the asset face for size queries, not the fallback variation.
    public static Font LayoutFont(Font font) => font is FontVariation { BaseFont: { } asset } ? asset : font;

    /// <summary>
    /// Wraps an asset font in a variation that uses the current language chain and registers it. A
    /// null asset is returned as null without being registered.
    /// </summary>
    private static Font WithInternationalFallback(Font? font)
    {
        if (font is null)
            return font!;
        var variation = new FontVariation { BaseFont = font };
        variation.Fallbacks = Chain(_languageBox);
        _uiFaces.Add(variation);
        return variation;
    }

    /// <summary>
    /// Asset fonts, loaded on first Value. HudFontResource is also the primary whose metrics and
    /// coverage drive fallback measurement.
    /// </summary>
    private static readonly LazyResource<Font> HudFontResource = new("res://assets/fonts/B612-Regular.ttf");
    private static readonly LazyResource<Font> HudBoldFontResource = new("res://assets/fonts/B612-Bold.ttf");
    private static readonly LazyResource<Font> CodeFontResource = new("res://assets/fonts/JetBrainsMono-Medium.ttf");
    private static readonly LazyResource<Font> DecalSansResource = new("res://assets/fonts/Inter-Regular.ttf");
    private static readonly LazyResource<Font> DecalSansMediumResource = new("res://assets/fonts/Inter-Medium.ttf");
    private static readonly LazyResource<Font> DecalGroteskResource = new("res://assets/fonts/SpaceGrotesk-Medium.ttf");
    private static readonly LazyResource<Font> DecalGroteskBoldResource = new("res://assets/fonts/SpaceGrotesk-Bold.ttf");

    /// <summary>
    /// Assumed viewport until SetViewportSize supplies a real one.
    /// </summary>
    private static Vector2 _viewportSize = new(1280, 720);
    private static float _uiScale = 1;
    private static float _userUiScale = 1;
    /// <summary>
    /// -1 can never match a real scale, so the first read of Shared builds the theme.
    /// </summary>
    private static float _cachedThemeScale = -1;

    /// <summary>
    /// Meta key set on the built theme to mark it as the shared one.
    /// </summary>
    internal static readonly StringName SharedThemeKey = "rf_shared_theme";
    private static bool _cachedThemeMobile;
    /// <summary>
    /// Device class and light mode the cached theme was built for; Shared compares them on every
    /// read.
    /// </summary>
    private static bool _cachedThemeLight;

    public static float UiScale => _uiScale;
    public static Vector2 ViewportSize => _viewportSize;

    /// <summary>
    /// Extra scale for mobile menus. DropdownArrowIcon also uses it as the minimum stroke width in
    /// pixels.
    /// </summary>
    private const float MobileMenuBoost = 1.20f;
    private static bool _menuContext;
    /// <summary>
    /// DPI factor used while simulating a phone, and the upper clamp for the real mobile DPI
    /// factor.
    /// </summary>
    private const float SimulatedMobileDpiScale = 2.5f;

    public static float UserUiScale => _userUiScale;

    // Identical to the ordinary formula on desktop; mobile boosts are presentation multipliers
    // over already-clamped geometry.
    public static float MobileMenuBoostFactor => _menuContext && IsMobile ? MobileMenuBoost : 1;

    /// <summary>
    /// Records the context and then recomputes the scale. The theme is dropped only when the scale
    /// moves by at least 0.001, which on desktop it does not, since the boost applies only on
    /// mobile.
    /// </summary>
    public static void SetMenuContext(bool menuContext)
    {
        if (_menuContext == menuContext)
            return;
        _menuContext = menuContext;
        var next = ComputeUiScale(_viewportSize);
        if (Math.Abs(_uiScale - next) < 0.001f)
            return;
        _uiScale = next;
        _cachedTheme = null;
    }

    /// <summary>
    /// Returns true only when the effective UI scale changed. A new preference that the clamps
    /// absorb is stored but returns false.
    /// </summary>
    public static bool SetUserUiScale(double preference)
    {
        var clamped = (float)UserSettings.ClampUiScale(preference);
        if (Math.Abs(_userUiScale - clamped) < 0.001f)
            return false;
        _userUiScale = clamped;
        var next = ComputeUiScale(_viewportSize);
        if (Math.Abs(_uiScale - next) < 0.001f)
            return false;
        _uiScale = next;
        _cachedTheme = null;
        return true;
    }

    // True when this desktop run is simulating a phone.
    public static bool MobileSimulated { get; private set; }

    public static void EnableMobileSimulation() => SetMobileSimulation(true);

    /// <summary>
    /// Drops the cached theme so the next Shared read reflects the new device class. UiScale itself
    /// changes only on the next scale-affecting setter.
    /// </summary>
    public static void SetMobileSimulation(bool enabled)
    {
        if (MobileSimulated == enabled)
            return;
        MobileSimulated = enabled;
        _cachedTheme = null;
    }

    /// <summary>
    /// A simulated phone counts as mobile everywhere IsMobile is read, including DPI and the scale
    /// formula.
    /// </summary>
    public static bool IsMobile => MobileSimulated || OS.HasFeature("mobile");
    public static bool IsDesktop => !IsMobile;

    // Portrait ratio or a small viewport switches the HUD into its sheet layout instead of
    // stretching side panels across a narrow canvas.
    public static bool UseDesktopFlightHud => IsDesktop && !IsCompact;
    /// <summary>
    /// Height must exceed width by more than 8%: 1000×1080 is not portrait, while 1000×1100 is.
    /// </summary>
    public static bool IsPortrait => _viewportSize.Y > _viewportSize.X * 1.08f;
    /// <summary>
    /// Portrait, narrower than 760 or shorter than 520 logical px.
    /// </summary>
    public static bool IsCompact => IsPortrait || _viewportSize.X < 760 || _viewportSize.Y < 520;

    // Logical design width (pre-upscale), used to detect "HUD occupies screen"
    // situations (e.g. dense 4-panel row) without relying on a device breakpoint.
    public static float LogicalWidth => (float)(_viewportSize.X / (_uiScale > 0.5f ? _uiScale : 0.5f));

    /// <summary>
    /// Ignores non-positive sizes. A change counts when the size moves more than 1 px (squared
    /// distance over 1) or the scale moves more than 0.01. Only a scale change drops the theme. The
    /// return value tells the caller whether anything was stored.
    /// </summary>
    public static bool SetViewportSize(Vector2 viewportSize)
    {
        if (viewportSize.X <= 0 || viewportSize.Y <= 0)
            return false;
        var next = ComputeUiScale(viewportSize);
        var sizeChanged = _viewportSize.DistanceSquaredTo(viewportSize) > 1.0f;
        var scaleChanged = Math.Abs(_uiScale - next) > 0.01f;
        if (!sizeChanged && !scaleChanged)
            return false;
        _viewportSize = viewportSize;
        _uiScale = next;
        if (scaleChanged)
            _cachedTheme = null;
        return true;
    }
    /// <summary>
    /// Geometry scale from UiScaleModel times the user preference, clamped to 0.55–4. In a mobile
    /// menu it is then boosted by 1.2, capped at 4.8. For example, geometry 2.0 with preference 1.1
    /// gives 2.2, and 2.64 in a mobile menu.
    /// </summary>
    private static float ComputeUiScale(Vector2 size)
    {
        var geomScale = (float)UiScaleModel.AutoScale(
            size.X,
            size.Y,
            IsMobile,
            DpiScaleFactor());
        var userScale = Mathf.Clamp(geomScale * _userUiScale, 0.55f, 4.00f);
        if (_menuContext && IsMobile)
            userScale = Mathf.Min(userScale * MobileMenuBoost, 4.80f);
        return userScale;
    }

    /// <summary>
    /// Simulation returns 2.5 and desktop returns 1. On mobile it is DPI/160 clamped to 1–2.5: 320
    /// dpi gives 2, 420 dpi gives 2.5. A DPI query that throws or reports zero gives 1.
    /// </summary>
    private static float DpiScaleFactor()
    {
        if (MobileSimulated)
            return SimulatedMobileDpiScale;
        if (!OS.HasFeature("mobile"))
            return 1f;
        int dpi;
        try
        {
            dpi = DisplayServer.ScreenGetDpi();
        }
        catch
        {
            dpi = 0;
        }
        if (dpi <= 0)
            return 1f;
        return Mathf.Clamp(dpi / 160f, 1f, SimulatedMobileDpiScale);
    }

    /// <summary>
    /// Converts design units to scaled pixels; the double overload keeps double precision.
    /// </summary>
    public static float S(float value) => value * _uiScale;
    public static double S(double value) => value * _uiScale;
    /// <summary>
    /// At least 1: 13 at scale 1.2 gives 15.6, which rounds to 16.
    /// </summary>
    public static int FontSize(int value) => Math.Max(1, Mathf.RoundToInt(value * _uiScale));
    /// <summary>
    /// Zero or negative sides pass through unscaled, so sentinels such as 0 or -1 keep their
    /// meaning.
    /// </summary>
    public static Vector2 Size(float width, float height)
    {
        return new Vector2(width <= 0 ? width : S(width), height <= 0 ? height : S(height));
    }

    private static Theme? _cachedTheme;

    // The single, cached theme shared by every screen. Rebuilds when the UI scale, the
    // mobile/desktop class or the light mode changes so text sizing and colours stay correct.
    public static Theme Shared
    {
        // Reuses the cache while the scale is within 0.005 of the built one and the device class
        // and light mode match; otherwise it builds and records the new inputs.
        get
        {
            if (_cachedTheme is not null
                && Math.Abs(_cachedThemeScale - _uiScale) < 0.005f
                && _cachedThemeMobile == IsMobile
                && _cachedThemeLight == IsLightMode)
                return _cachedTheme;
            _cachedTheme = Build();
            _cachedThemeScale = _uiScale;
            _cachedThemeMobile = IsMobile;
            _cachedThemeLight = IsLightMode;
            return _cachedTheme;
        }
    }

    /// <summary>
    /// Delegates to UiThemeBinding, which attaches the shared theme to the control.
    /// </summary>
    public static void ApplyTo(Control control)
    {
        UiThemeBinding.ApplySharedTheme(control);
    }


    /// <summary>
    /// Zero or negative request sides pass through unscaled. On desktop, height 44 at scale 1
    /// becomes 36.08, and height 30 becomes 24.6, which is raised to the 30 floor; width has no
    /// floor. On mobile at scale 2, a request of 40 becomes 80, which is raised to 96.
    /// </summary>
    public static Vector2 TouchMin(Vector2 requested)
    {
        // Desktop keeps visual hierarchy tight while never dropping below a clear mouse target.
        if (!IsMobile)
        {
            return new Vector2(
                requested.X <= 0 ? requested.X : S(requested.X * DesktopDensity),
                requested.Y <= 0 ? requested.Y : Math.Max(S(requested.Y * DesktopDensity), S(MinDesktopControl)));
        }

        var min = S(MinTouch);
        var x = requested.X <= 0 ? requested.X : Math.Max(S(requested.X), min);
        var y = requested.Y <= 0 ? requested.Y : Math.Max(S(requested.Y), min);
        return new Vector2(x, y);
    }

    /// <summary>
    /// The vertical size a compact control asks for when its drawn height is the contract. Desktop
    /// mice carry the 30 px floor; mobile asks only for its own density.
    /// </summary>
    public static float DenseTouchHeight(float design)
        => IsMobile ? S(design) : TouchMin(new Vector2(0, design)).Y;

    /// <summary>
    /// Half the gap between a control's drawn height and the touch minimum.
    /// </summary>
    public static float DenseTouchSlop(float drawnHeight)
        => Math.Max(0f, (TouchMin(new Vector2(0, MinTouch)).Y - drawnHeight) * 0.5f);

    /// <summary>
    /// The design font size and height of a one-line text field whose label and text must both
    /// fit across the screen: the medium size, stepped down toward the small size while the
    /// longer of the two is wider than the viewport at the current scale; the height holds that
    /// line with small spacing above and below. Both are design units, as ApplyLineEdit takes them.
    /// </summary>
    public static (float ControlHeight, int ControlFontSize) AdaptiveTextMetrics(string label, string text)
    {
        // Measures with the asset font, not the fallback variation, to match how other layout code
        // reads sizes.
        var font = LayoutFont(SansFont);
        // Usable width is the viewport less a scaled large gap on each side.
        float room = ViewportSize.X - S(2 * SpaceLg);
        int size = FontMedium;
        // Both strings share one size, so the wider one decides. Stepping stops at FontSmall even
        // if the text still overflows.
        foreach (var line in new[] { label ?? "", text ?? "" })
            while (size > FontSmall && font.GetStringSize(line, HorizontalAlignment.Left, -1, FontSize(size)).X > room)
                size--;
        // Converts the pixel line height back to design units; the 0.01 floor guards a zero scale.
        float lineHeight = font.GetHeight(FontSize(size)) / Math.Max(0.01f, UiScale);
        return (Mathf.Ceil(lineHeight + 2 * SpaceSm), size);
    }

    /// <summary>
    /// Replaces the alpha and keeps RGB.
    /// </summary>
    public static Color WithA(Color c, float a) => new(c.R, c.G, c.B, a);

    public static UiColor WithA(UiColor color, float alpha) => color.WithAlpha(alpha);

    /// <summary>
    /// Multiplies each RGB channel of a color by a factor (clamped at 1), preserving its alpha.
    /// </summary>
    public static Color MultiplyRgb(Color color, float factor) =>
        new(Mathf.Min(1f, color.R * factor), Mathf.Min(1f, color.G * factor),
            Mathf.Min(1f, color.B * factor), color.A);

    /// <summary>
    /// Flattens each mode's border over that mode's fill on its own.
    /// </summary>
    public static UiColor SolidEdge(UiColor fill, UiColor border)
        => new(SolidEdge(fill.Dark, border.Dark), SolidEdge(fill.Light, border.Light));

    /// <summary>
    /// Only a fill of at least 0.9 alpha with a partly transparent border is flattened. For
    /// example, an opaque fill with a 0.16 border yields the blended colour at the fill's alpha, so
    /// the rounded edge does not show the fill through the border.
    /// </summary>
    private static Color SolidEdge(Color fill, Color border)
    {
        // For a nearly solid fill, flatten the translucent edge over that exact fill.
        if (fill.A < 0.9f || border.A <= 0.001f || border.A >= 1f)
            return border;
        var solid = fill.Blend(border);
        solid.A = fill.A;
        return solid;
    }

    /// <summary>
    /// Borders are flattened only on rounded, bordered boxes. Border width scales but stays at
    /// least 1 px when requested: at scale 1.25, 1 gives 1.25, which rounds to 1. Rounded corners
    /// get 6 segments and antialiasing; square corners get neither. Margins are scaled.
    /// </summary>
    public static UiStyleBox Box(UiColor fill, UiColor border, int radius = 0, int borderWidth = 1,
        float marginX = 10, float marginY = 6)
    {
        if (radius > 0 && borderWidth > 0)
            border = SolidEdge(fill, border);
        var border_px = borderWidth <= 0 ? 0 : Math.Max(1, (int)Math.Round(S(borderWidth)));
        var radius_px = (int)Math.Round(S(Math.Max(0, radius)));
        var box = new UiStyleBox
        {
            BgColor = fill,
            BorderColor = border,
            BorderWidthLeft = border_px,
            BorderWidthTop = border_px,
            BorderWidthRight = border_px,
            BorderWidthBottom = border_px,
            CornerRadiusTopLeft = radius_px,
            CornerRadiusTopRight = radius_px,
            CornerRadiusBottomLeft = radius_px,
            CornerRadiusBottomRight = radius_px,
            CornerDetail = radius_px > 0 ? 6 : 1,
            AntiAliasing = radius_px > 0,
            ContentMarginLeft = S(marginX),
            ContentMarginRight = S(marginX),
            ContentMarginTop = S(marginY),
            ContentMarginBottom = S(marginY),
        };
        return box;
    }

    /// <summary>
    /// Border stroke for hairlines, chosen from the shared rule colours by dark-mode alpha.
    /// </summary>
    public static UiColor EdgeColor(float darkAlpha = 0.09f, float lightAlpha = 0.16f)
    {
        // lightAlpha is retained for call-site compatibility.
        return darkAlpha >= 0.15f ? RuleStrong
            : darkAlpha >= 0.08f ? Rule
            : WithA(Rule, Rule.Dark.A * 0.75f);
    }

    /// <summary>
    /// Status strip cell: tinted fill, stroke ring, and optional bottom accent. Without
    /// <paramref name="fill"/> the cell is a bare ring.
    /// </summary>
    public static UiStyleBox LitBox(UiColor tint, float marginX = 0, float marginY = 0, bool bar = true, bool leftBar = false,
        bool fill = true)
    {
        // With fill off, the tint is used at alpha 0, leaving only the 1 px ring.
        var box = Box(WithA(tint, fill ? 0.14f : 0f), tint, Radius, 1, marginX, marginY);
        if (!bar)
            return box;
        // A 4 design px bar on mobile or 3 on desktop replaces the bottom border, or the left one
        // with leftBar.
        var thick = Mathf.RoundToInt(S(IsMobile ? 4 : 3));
        if (leftBar)
            box.BorderWidthLeft = thick;
        else
            box.BorderWidthBottom = thick;
        return box;
    }

    /// <summary>
    /// Has no border by default. accentTop adds a 2 design px top border in the accent at
    /// BackdropAlpha.
    /// </summary>
    public static UiStyleBox Panel(bool accentTop = false, float fillAlpha = 1.0f, float marginX = 10, float marginY = 8)
    {
        var box = Box(WithA(Surface, fillAlpha), accentTop ? WithA(Accent, BackdropAlpha) : (UiColor)Godot.Colors.Transparent, Radius, 0, marginX, marginY);
        if (accentTop)
            box.BorderWidthTop = Math.Max(1, Mathf.RoundToInt(S(2)));
        return box;
    }

    /// <summary>
    /// A transparent, borderless, zero-margin box used to hide focus outlines.
    /// </summary>
    public static UiStyleBox EmptyFocus() => Box(Godot.Colors.Transparent, Godot.Colors.Transparent, 0, 0, 0, 0);
    public static StyleBoxEmpty Empty() => new();

    /// <summary>
    /// Later steps overwrite earlier keys: AddButtons replaces some Button colours AddBase set, and
    /// AddNativeColorControls adjusts OptionButton after AddButtons. Each step reads IsLightMode
    /// and UiScale at build time, so the result is fixed until the next rebuild.
    /// </summary>
    private static Theme Build()
    {
        var theme = new Theme();
        theme.SetMeta(SharedThemeKey, true);
        theme.DefaultFont = SansFont;
        theme.DefaultFontSize = FontSize(FontBody);
        AddBase(theme);
        AddButtons(theme);
        AddTextInputs(theme);
        AddPanels(theme);
        AddListsAndPopups(theme);
        AddTooltips(theme);
        AddNativeColorControls(theme);
        AddSlidersAndScroll(theme);
        AddContainers(theme);
        return theme;
    }

    /// <summary>
    /// Sets shared font colours and a medium font size on the listed control types, then gives
    /// Label its own body size and a disabled shadow.
    /// </summary>
    private static void AddBase(Theme theme)
    {
        foreach (var type in new[]
        {
            "Label", "RichTextLabel", "Button", "OptionButton", "CheckBox", "CheckButton",
            "LineEdit", "TextEdit", "Tree", "ItemList", "PopupMenu", "TabBar",
        })
        {
            theme.SetColor("font_color", type, TextPrimary);
            theme.SetColor("font_disabled_color", type, DisabledColor(TextPrimary, 0.35f));
            theme.SetColor("font_hover_color", type, TextPrimary);
            theme.SetColor("font_hover_pressed_color", type, TextPrimary);
            theme.SetColor("font_pressed_color", type, Accent);
            // The focus colour is set only in light mode; in dark mode the engine default stays.
            if (IsLightMode)
                theme.SetColor("font_focus_color", type, TextPrimary);
            theme.SetFontSize("font_size", type, FontSize(FontMedium));
        }
        if (IsLightMode)
        {
            // Light-mode links use Accent so they stay in tone on light surfaces.
            foreach (var key in new[] { "font_color", "font_focus_color", "font_hover_color", "font_hover_pressed_color", "font_pressed_color" })
                theme.SetColor(key, "LinkButton", Accent);
            theme.SetColor("font_disabled_color", "LinkButton", TextDisabled);
        }

        // Crisp primary-colour labels with a transparent shadow.
        theme.SetColor("font_color", "Label", TextPrimary);
        // Overrides the medium size the loop above gave Label.
        theme.SetFontSize("font_size", "Label", FontSize(FontBody));
        theme.SetColor("font_shadow_color", "Label", Godot.Colors.Transparent);
        theme.SetConstant("shadow_offset_x", "Label", 0);
        theme.SetConstant("shadow_offset_y", "Label", 0);
    }

    /// <summary>
    /// Button, OptionButton and MenuButton share the same four box instances; each box uses 14×8
    /// design px of padding.
    /// </summary>
    private static void AddButtons(Theme theme)
    {
        var normal = Box(KeyFace, Rule, Radius, 1, 14, 8);
        var hover = Box(KeyFace, RuleStrong, Radius, 1, 14, 8);
        var pressed = Box(SurfaceBright, RuleStrong, Radius, 1, 14, 8);
        var disabled = Box(Godot.Colors.Transparent, WithA(Rule, 0.10f), Radius, 1, 14, 8);

        theme.SetFont("font", "Button", HudBoldFont);
        theme.SetStylebox("normal", "Button", normal);
        theme.SetStylebox("hover", "Button", hover);
        theme.SetStylebox("pressed", "Button", pressed);
        theme.SetStylebox("disabled", "Button", disabled);
        theme.SetStylebox("focus", "Button", EmptyFocus());
        theme.SetColor("font_color", "Button", TextPrimary);
        theme.SetColor("font_hover_color", "Button", TextPrimary);
        theme.SetColor("font_pressed_color", "Button", AccentBright);
        theme.SetColor("font_disabled_color", "Button", TextDisabled);
        theme.SetColor("font_shadow_color", "Button", Godot.Colors.Transparent);
        theme.SetConstant("shadow_offset_x", "Button", 0);
        theme.SetConstant("shadow_offset_y", "Button", 0);

        foreach (var type in new[] { "OptionButton", "MenuButton" })
        {
            theme.SetStylebox("normal", type, normal);
            theme.SetStylebox("hover", type, hover);
            theme.SetStylebox("pressed", type, pressed);
            theme.SetStylebox("disabled", type, disabled);
            theme.SetStylebox("focus", type, EmptyFocus());
        }
        // The arrow and check icons are rasterised at the current scale and colours, so a theme
        // rebuild redraws them.
        theme.SetIcon("arrow", "OptionButton", DropdownArrowIcon());
        theme.SetConstant("arrow_margin", "OptionButton", Mathf.RoundToInt(S(8)));

        theme.SetColor("font_color", "CheckBox", TextPrimary);
        theme.SetColor("font_pressed_color", "CheckBox", Accent);
        theme.SetColor("font_hover_color", "CheckBox", TextPrimary);
        theme.SetColor("icon_normal_color", "CheckBox", Accent);
        theme.SetColor("icon_hover_color", "CheckBox", AccentBright);
        theme.SetColor("icon_pressed_color", "CheckBox", AccentBright);
        theme.SetColor("icon_hover_pressed_color", "CheckBox", AccentBright);
        theme.SetIcon("checked", "CheckBox", CheckBoxIcon(true));
        theme.SetIcon("unchecked", "CheckBox", CheckBoxIcon(false));
        theme.SetConstant("h_separation", "CheckBox", Mathf.RoundToInt(S(8)));
        theme.SetConstant("check_v_offset", "CheckBox", 0);
        // Every CheckBox background state is empty, so only the icon and the text draw.
        foreach (var key in new[] { "normal", "pressed", "hover", "disabled", "hover_pressed" })
            theme.SetStylebox(key, "CheckBox", Empty());
        theme.SetStylebox("focus", "CheckBox", EmptyFocus());
    }

    /// <summary>
    /// Focus swaps the border to the accent and read-only halves the fill alpha. Any other state
    /// string gets the normal box.
    /// </summary>
    public static UiStyleBox InputBox(string state) => state switch
    {
        "focus" => Box(InputFill, Accent, Radius, 1, 10, 6),
        "read_only" => Box(WithA(InputFill, 0.5f), Rule, Radius, 1, 10, 6),
        _ => Box(InputFill, Rule, Radius, 1, 10, 6),
    };

    /// <summary>
    /// States AddTextInputs styles; each is a key InputBox handles.
    /// </summary>
    public static readonly string[] InputStates = ["normal", "focus", "read_only"];

    private static void AddTextInputs(Theme theme)
    {
        foreach (var type in new[] { "LineEdit", "TextEdit" })
        {
            foreach (var state in InputStates)
                theme.SetStylebox(state, type, InputBox(state));
            theme.SetColor("font_color", type, TextPrimary);
            if (IsLightMode)
                theme.SetColor(type == "LineEdit" ? "font_uneditable_color" : "font_readonly_color", type, TextDisabled);
            theme.SetColor("caret_color", type, Accent);
            theme.SetColor("selection_color", type, WithA(Accent, 0.30f));
            theme.SetColor("font_placeholder_color", type, InputPlaceholder);
        }
    }

    /// <summary>
    /// In light mode only, GraphEdit gets its own canvas fill and grid. Panels and windows then get
    /// their surface boxes and title settings.
    /// </summary>
    private static void AddPanels(Theme theme)
    {
        if (IsLightMode)
        {
            // GraphEdit carries its own day-canvas fill, with the grid composited over it.
            theme.SetStylebox("panel", "GraphEdit", Box(Canvas, Godot.Colors.Transparent, 0, 0, 0, 0));
            theme.SetColor("grid_minor", "GraphEdit", WithA(TextSecondary, 0.12f));
            theme.SetColor("grid_major", "GraphEdit", WithA(TextSecondary, 0.25f));
        }

        var panel = Box(WithA(Surface, 0.97f), Godot.Colors.Transparent, Radius, 0, SpaceLg, SpaceMd);
        foreach (var type in new[] { "Panel", "PanelContainer", "PopupPanel" })
            theme.SetStylebox("panel", type, panel);

        // Windows draw no fill of their own, only a top rule; the embedded border below supplies
        // the surface.
        var window = new UiStyleBox
        {
            BgColor = Godot.Colors.Transparent,
            BorderColor = WithA(TextDim, 0.55f),
            BorderWidthTop = Math.Max(1, Mathf.RoundToInt(S(1))),
            ContentMarginLeft = S(20),
            ContentMarginRight = S(20),
            ContentMarginTop = S(SpaceLg),
            ContentMarginBottom = S(SpaceLg),
        };
        theme.SetStylebox("panel", "Window", window);
        var titleHeight = Mathf.RoundToInt(S(44));
        var embedded = Box(WithA(Surface, 0.99f), Godot.Colors.Transparent, Radius, 0, SpaceLg, SpaceMd);
        // Pushes the surface up over the title bar so title and body read as one panel.
        embedded.ExpandMarginTop = titleHeight;
        theme.SetStylebox("embedded_border", "Window", embedded);
        theme.SetStylebox("embedded_unfocused_border", "Window", embedded);
        theme.SetConstant("title_height", "Window", titleHeight);
        theme.SetColor("title_color", "Window", TextPrimary);
        theme.SetFont("title_font", "Window", HeadingFont);
        theme.SetFontSize("title_font_size", "Window", FontSize(FontTitle));
        theme.SetConstant("close_h_offset", "Window", Mathf.RoundToInt(S(34)));
        // 44 design px title at scale 1 × 0.62 = 27.28, which rounds to a 27 px close-button
        // offset.
        theme.SetConstant("close_v_offset", "Window", Mathf.RoundToInt(titleHeight * BackdropAlpha));
    }

    /// <summary>
    /// The tint pair at 14% alpha in both modes.
    /// </summary>
    public static UiColor StatusSurface(UiColor tint)
        => tint.WithAlpha(0.14f);

    /// <summary>
    /// Styles PopupMenu panels, hover, colours, spacing and check icons, then gives ItemList and
    /// Tree a faint canvas panel with accent selection fills.
    /// </summary>
    private static void AddListsAndPopups(Theme theme)
    {
        var menu = Box(SurfaceRaised, RuleStrong, Radius, 1, 4, 6);
        theme.SetStylebox("panel", "PopupMenu", menu);
        theme.SetStylebox("hover", "PopupMenu", Box(PressLift, Godot.Colors.Transparent, Radius, 0, 10, 6));
        theme.SetColor("font_color", "PopupMenu", TextPrimary);
        theme.SetColor("font_hover_color", "PopupMenu", TextPrimary);
        theme.SetColor("font_disabled_color", "PopupMenu", DisabledColor(TextSecondary, 0.72f));
        theme.SetColor("font_accelerator_color", "PopupMenu", TextSecondary);
        theme.SetColor("font_separator_color", "PopupMenu", DisabledColor(TextSecondary, 0.72f));
        theme.SetConstant("v_separation", "PopupMenu", Mathf.RoundToInt(S(8)));
        theme.SetConstant("h_separation", "PopupMenu", Mathf.RoundToInt(S(8)));
        theme.SetConstant("item_start_padding", "PopupMenu", Mathf.RoundToInt(S(8)));
        theme.SetConstant("item_end_padding", "PopupMenu", Mathf.RoundToInt(S(14)));
        var @checked = MenuCheckIcon(true);
        var @unchecked = MenuCheckIcon(false);
        foreach (var key in new[] { "checked", "radio_checked" })
            theme.SetIcon(key, "PopupMenu", @checked);
        foreach (var key in new[] { "unchecked", "radio_unchecked" })
            theme.SetIcon(key, "PopupMenu", @unchecked);
        // Disabled check and radio states reuse the enabled icons.
        theme.SetIcon("checked_disabled", "PopupMenu", @checked);
        theme.SetIcon("radio_checked_disabled", "PopupMenu", @checked);
        theme.SetIcon("unchecked_disabled", "PopupMenu", @unchecked);
        theme.SetIcon("radio_unchecked_disabled", "PopupMenu", @unchecked);

        foreach (var type in new[] { "ItemList", "Tree" })
        {
            theme.SetStylebox("panel", type, Box(WithA(Canvas, 0.55f), Godot.Colors.Transparent, Radius, 0, 6, 4));
            theme.SetStylebox("selected", type, Box(WithA(Accent, 0.18f), Godot.Colors.Transparent, Radius, 0, 6, 4));
            theme.SetStylebox("selected_focus", type, Box(WithA(Accent, 0.26f), Godot.Colors.Transparent, Radius, 0, 6, 4));
        }
    }

    // Native controls read some tokens from the application default theme, not from this shared
    // theme. In light mode those are overridden here.
    private static void AddNativeColorControls(Theme theme)
    {
        // Dark mode keeps the engine defaults for these native controls.
        if (!IsLightMode)
            return;

        theme.SetConstant("modulate_arrow", "OptionButton", 1);
        var colors = ThemeDB.GetDefaultTheme();
        foreach (var key in new[] { "tab_unselected", "tab_selected" })
        {
            // The default theme's stylebox is duplicated before recolouring, so the application
            // default stays unchanged.
            var box = (StyleBoxFlat)colors.GetStylebox(key, "TabContainer").Duplicate();
            box.BgColor = key == "tab_selected" ? AccentMuted : SurfaceBright;
            box.BorderColor = InputBorder;
            theme.SetStylebox(key, "TabContainer", box);
        }
        // Recolour the native ColorPicker icons to the readable ink while keeping their alpha,
        // and therefore their shape, intact.
        foreach (var name in new[] { "menu_option", "screen_picker", "expanded_arrow", "folded_arrow", "add_preset", "shape_rect", "shape_rect_wheel", "shape_circle", "bar_arrow" })
        {
            // Each pixel takes the primary text RGB and keeps its own alpha, so the icon shape
            // survives while its colour follows the theme.
            using var image = colors.GetIcon(name, "ColorPicker").GetImage();
            for (var y = 0; y < image.GetHeight(); y++)
                for (var x = 0; x < image.GetWidth(); x++)
                    image.SetPixel(x, y, WithA(TextPrimary, image.GetPixel(x, y).A));
            theme.SetIcon(name, "ColorPicker", ImageTexture.CreateFromImage(image));
        }
        foreach (var side in new[] { "up", "down" })
        {
            theme.SetColor(side + "_icon_modulate", "SpinBox", TextPrimary);
            theme.SetColor(side + "_hover_icon_modulate", "SpinBox", Accent);
            theme.SetColor(side + "_pressed_icon_modulate", "SpinBox", Accent);
            theme.SetColor(side + "_disabled_icon_modulate", "SpinBox", TextDisabled);
        }
    }

    /// <summary>
    /// Draws a square icon, 14 design px and at least 8 px. The checked icon is a tick made of two
    /// segments (a→b, b→c) with antialiased coverage; the unchecked icon is fully transparent.
    /// </summary>
    private static Texture2D MenuCheckIcon(bool check)
    {
        var size = Math.Max(8, (int)Math.Round(S(14)));
        var image = Image.CreateEmpty(size, size, false, Image.Format.Rgba8);
        image.Fill(Godot.Colors.Transparent);
        if (check)
        {
            var a = new Vector2(size * 0.18f, size * 0.52f);
            var b = new Vector2(size * 0.42f, size * 0.76f);
            var c = new Vector2(size * 0.84f, size * 0.26f);
            var radius = Math.Max(0.9f, S(1.1f));
            Color color = AccentBright;
            for (var y = 0; y < size; y++)
            {
                for (var x = 0; x < size; x++)
                {
                    var point = new Vector2(x + 0.5f, y + 0.5f);
                    var distance = Math.Min(SegmentDistance(point, a, b), SegmentDistance(point, b, c));
                    // Coverage is 1 inside the stroke radius and fades to 0 over the next pixel,
                    // measured from the pixel centre.
                    var coverage = Mathf.Clamp(radius + 0.5f - distance, 0, 1);
                    if (coverage > 0)
                        image.SetPixel(x, y, WithA(color, coverage));
                }
            }
        }
        return ImageTexture.CreateFromImage(image);
    }

    /// <summary>
    /// Projects the point onto the segment, clamps to its ends and returns the distance to that
    /// nearest point.
    /// </summary>
    private static float SegmentDistance(Vector2 point, Vector2 a, Vector2 b)
    {
        var segment = b - a;
        var t = Mathf.Clamp((point - a).Dot(segment) / segment.LengthSquared(), 0, 1);
        return point.DistanceTo(a + segment * t);
    }

    // The dropdown arrow colour travels through the texture itself.
    private static Texture2D DropdownArrowIcon()
    {
        // Same nearest-point distance as SegmentDistance, kept local to this icon.
        float Distance(Vector2 point, Vector2 from, Vector2 to)
        {
            var segment = to - from;
            var t = Math.Clamp((point - from).Dot(segment) / segment.LengthSquared(), 0f, 1f);
            return point.DistanceTo(from + segment * t);
        }

        // About 10×6 design px, with at least 8×5 px.
        var width = Math.Max(8, (int)Math.Round(S(10.0f)));
        var height = Math.Max(5, (int)Math.Round(S(6.0f)));
        // The stroke is at least 1.2 px wide, and the image is padded by the stroke width on every
        // side so the rounded ends are not clipped.
        var outlineWidth = Math.Max(MobileMenuBoost, S(1.5f));
        var pad = (int)Math.Ceiling(outlineWidth);
        var image = Image.CreateEmpty(width + 2 * pad, height + 2 * pad, false, Image.Format.Rgba8);
        image.Fill(Godot.Colors.Transparent);
        Color color = TextSecondary;
        var left = new Vector2(pad, pad);
        // Left and right sit at the top corners and the apex at the bottom middle, giving a
        // downward chevron.
        var apex = new Vector2(pad + width * 0.5f, pad + height);
        var right = new Vector2(pad + width, pad);
        for (var y = 0; y < image.GetHeight(); y++)
            for (var x = 0; x < image.GetWidth(); x++)
            {
                var point = new Vector2(x + 0.5f, y + 0.5f);
                var distance = Math.Min(Distance(point, left, apex), Distance(point, apex, right));
                // Coverage is full within half the stroke width of either segment and fades out
                // over one pixel.
                var coverage = Math.Clamp(
                    outlineWidth * 0.5f + 0.5f - distance,
                    0f, 1f);
                if (coverage > 0f)
                {
                    var tint = color;
                    tint.A = coverage;
                    image.SetPixel(x, y, tint);
                }
            }
        return ImageTexture.CreateFromImage(image);
    }

    /// <summary>
    /// Draws a rounded-square checkbox, 20 design px wide with a 10 px minimum. It has a hairline
    /// ring, a faint accent wash inside when checked, and a tick stamped on top.
    /// </summary>
    private static Texture2D CheckBoxIcon(bool check)
    {
        var width = (int)Math.Round(S(20f));
        if (width < 10)
            width = 10;
        var strokeWidth = Math.Max(1f, S(1f));

        // Hairline stroke plus a faint accent wash when checked.
        Color outlineColor = check ? Accent : RuleStrong;
        var outlineFill = check ? WithA(Accent, 0.14f) : (UiColor)Godot.Colors.Transparent;

        var image = Image.CreateEmpty(width, width, false, Image.Format.Rgba8);
        image.Fill(Godot.Colors.Transparent);

        // Signed-distance rounded-rectangle coverage for antialiased edges.
        var half = width * 0.5f;
        var radius = S(2f);
        for (var y = 0; y < width; y++)
        {
            for (var x = 0; x < width; x++)
            {
                var px = x + 0.5f;
                var py = y + 0.5f;
                // Distance past the inner rectangle on each axis, for a rounded-box signed
                // distance.
                var qx = Math.Abs(px - half) - (half - radius);
                var qy = Math.Abs(py - half) - (half - radius);
                var outside = (float)Math.Sqrt(Math.Max(qx, 0) * Math.Max(qx, 0) + Math.Max(qy, 0) * Math.Max(qy, 0));
                var inside = Math.Min(Math.Max(qx, qy), 0);
                // Positive inside the rounded square, giving the depth from its edge in pixels.
                var sdf = -(outside + inside) + radius;
                var shapeCoverage = Math.Clamp(sdf + 0.5f, 0, 1);
                if (shapeCoverage <= 0)
                    continue;

                // Reaches 1 once a pixel lies deeper than the stroke width; pixels below 1 belong,
                // at least partly, to the ring.
                var strokeCoverage = Math.Clamp(sdf - strokeWidth + 0.5f, 0, 1);
                if (strokeCoverage < 1f)
                {
                    // The ring alpha is the shape coverage minus the inner part.
                    var shape = shapeCoverage * (1f - strokeCoverage);
                    image.SetPixel(x, y, new Color(outlineColor.R, outlineColor.G, outlineColor.B, shape));
                }
                // Blends the wash over whatever the ring wrote, adding its alpha capped at 1. The
                // wash is skipped when unchecked, since that fill is transparent.
                if (strokeCoverage > 0f && outlineFill.A > 0f)
                {
                    var existing = image.GetPixel(x, y);
                    var mixed = outlineFill.A * strokeCoverage;
                    var blended = new Color(
                        existing.R * (1f - mixed) + outlineFill.R * mixed,
                        existing.G * (1f - mixed) + outlineFill.G * mixed,
                        existing.B * (1f - mixed) + outlineFill.B * mixed,
                        Math.Min(1f, existing.A + mixed));
                    image.SetPixel(x, y, blended);
                }
            }
        }

        // Stamps squares along a polyline. The first 40% of t moves right and down; the rest moves
        // right and up. At width 20 and scale 1, the inset is round(1 + 3) = 4, t takes 13 steps,
        // and each stamp is 3×3 px.
        if (check)
        {
            var strokeColor = AccentBright;
            var thickness = Math.Max(2, (int)Math.Round(S(2f)));
            var half_t = thickness / 2;
            var inset = (int)Math.Round(strokeWidth + S(3f));
            for (var step = 0; step <= width - 2 * inset; step++)
            {
                var t = (float)step / (width - 2 * inset);
                int cx;
                int cy;
                if (t < 0.4f)
                {
                    cx = inset + (int)((t / 0.4f) * (width * 0.30f));
                    cy = inset + (int)((width - 2 * inset) * 0.5f + (t / 0.4f) * (width - 2 * inset) * 0.3f);
                }
                else
                {
                    cx = inset + (int)(width * 0.30f + ((t - 0.4f) / 0.6f) * (width * 0.55f));
                    cy = inset + (int)((width - 2 * inset) * 0.8f - ((t - 0.4f) / 0.6f) * (width - 2 * inset) * 0.7f);
                }
                for (var oy = -half_t; oy <= half_t; oy++)
                {
                    for (var ox = -half_t; ox <= half_t; ox++)
                    {
                        var px = cx + ox;
                        var py = cy + oy;
                        // Stamps are clipped to the image bounds.
                        if (px >= 0 && px < width && py >= 0 && py < width)
                            image.SetPixel(px, py, strokeColor);
                    }
                }
            }
        }
        return ImageTexture.CreateFromImage(image);
    }

    /// <summary>
    /// A filled rectangle, about 8×20 design px, with a translucent surface-coloured border. The
    /// inside is the accent when active and the primary text colour otherwise.
    /// </summary>
    private static Texture2D DeckSliderCaret(bool active)
    {
        var width = Math.Max(4, (int)Math.Round(S(8f)));
        var height = Math.Max(8, (int)Math.Round(S(20f)));
        var border = Math.Max(1, (int)Math.Round(S(1.5f)));
        var image = Image.CreateEmpty(width, height, false, Image.Format.Rgba8);
        image.Fill(Godot.Colors.Transparent);
        var ink = active ? Accent : TextPrimary;
        for (var y = 0; y < height; y++)
        {
            for (var x = 0; x < width; x++)
            {
                var edge = x < border || x >= width - border || y < border || y >= height - border;
                image.SetPixel(x, y, edge ? WithA(Surface, 0.90f) : ink);
            }
        }
        return ImageTexture.CreateFromImage(image);
    }

    /// <summary>
    /// Sliders get a thin track, a filled grabber area and caret icons. Scroll bars get a
    /// transparent rail, sized by margins, with a grabber that colours by state.
    /// </summary>
    private static void AddSlidersAndScroll(Theme theme)
    {
        foreach (var type in new[] { "HSlider", "VSlider" })
        {
            theme.SetStylebox("slider", type, Box(ControlTrack, Godot.Colors.Transparent, 1, 0, 3, 2));
            theme.SetStylebox("grabber_area", type, Box(WithA(TextPrimary, 0.85f), Godot.Colors.Transparent, 1, 0, 3, 2));
            theme.SetStylebox("grabber_area_highlight", type, Box(TextPrimary, Godot.Colors.Transparent, 1, 0, 3, 2));
            // The disabled grabber reuses the inactive caret.
            var caret = DeckSliderCaret(false);
            theme.SetIcon("grabber", type, caret);
            theme.SetIcon("grabber_highlight", type, DeckSliderCaret(true));
            theme.SetIcon("grabber_disabled", type, caret);
        }

        foreach (var type in new[] { "VScrollBar", "HScrollBar" })
        {
            // The rail's width comes only from the content margins: half the thickness on each
            // side, scaled by Box.
            var thickness = IsDesktop ? DesktopScrollBarThickness : ScrollBarThickness;
            theme.SetStylebox("scroll", type, Box(Godot.Colors.Transparent, Godot.Colors.Transparent, 0, 0, thickness / 2f, thickness / 2f));
            theme.SetStylebox("grabber", type, Box(RuleStrong, Godot.Colors.Transparent, 1, 0, 2, 2));
            theme.SetStylebox("grabber_highlight", type, Box(WithA(TextSecondary, 0.75f), Godot.Colors.Transparent, 1, 0, 2, 2));
            theme.SetStylebox("grabber_pressed", type, Box(Accent, Godot.Colors.Transparent, 1, 0, 2, 2));
        }
        // Keeps 8 design px between the content and each scroll bar.
        theme.SetConstant("scrollbar_h_separation", "ScrollContainer", ScrollBarContentGapPx());
        theme.SetConstant("scrollbar_v_separation", "ScrollContainer", ScrollBarContentGapPx());
    }

    // Ordinary scroll containers keep a 6 px rail (8 px on desktop).
    private const float ScrollBarThickness = 6f;
    private const float DesktopScrollBarThickness = 8f;

    /// <summary>
    /// Exposed so layout code can reserve the same gap the ScrollContainer constants use.
    /// </summary>
    public static int ScrollBarContentGapPx() => Mathf.RoundToInt(S(8));

    /// <summary>
    /// MarginContainer sides default to no margin.
    /// </summary>
    public const int DefaultMarginContainerMargin = 0;

    /// <summary>
    /// Sets a 6 design px gap for box and grid containers and zero MarginContainer margins on all
    /// four sides.
    /// </summary>
    private static void AddContainers(Theme theme)
    {
        theme.SetConstant("separation", "VBoxContainer", Mathf.RoundToInt(S(6)));
        theme.SetConstant("separation", "HBoxContainer", Mathf.RoundToInt(S(6)));
        theme.SetConstant("h_separation", "GridContainer", Mathf.RoundToInt(S(6)));
        theme.SetConstant("v_separation", "GridContainer", Mathf.RoundToInt(S(6)));
        foreach (var side in MarginContainerSides)
            theme.SetConstant(side, "MarginContainer", DefaultMarginContainerMargin);
    }
}
