/*
 * Draws one part tile of the builder palette: the part art rotated and scaled to fit, a two-line
 * name caption over a metric line, optional material cost badges or pills, a lock overlay, and
 * pulsing highlight or "found" rings. _Draw layers these in a fixed order, and later layers paint
 * over earlier ones. The art is drawn lazily: DrawPartArt defers while LazyArtDraw refuses,
 * _Process polls and queues a redraw once it may draw, and after the first real draw the art is
 * redrawn directly. _Process also advances the highlight phase and counts down the found timer,
 * redrawing every frame while either is active. The name wrapping is cached per caption width and
 * font size, and drag and tap are handed to Builder with drag blocked while Locked.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using GarleZa.Core.Colony;
using GarleZa.Core.Rocket.Parts;

namespace GarleZa.UI;

public partial class PaletteTile : PalettePointerTile
{
    /// <summary>
    /// The part shown; the null-forgiving default means it must be set before the tile draws or
    /// receives input, since the art, caption, metric, drag and tap all read it.
    /// </summary>
    public PartDef Def = null!;
    /// <summary>
    /// Blocks drags through DragBlocked, dims the caption colours and adds the dark overlay with a
    /// lock glyph.
    /// </summary>
    public bool Locked;
    /// <summary>
    /// Null means no cost area at all; a non-null list reserves 54 scaled pixels at the bottom for
    /// pills, or the right-hand badge column on mobile, and an empty list shows FREE or NO
    /// MATERIALS.
    /// </summary>
    public IReadOnlyList<(ResourceKind kind, double kg)>? MaterialCost;
    /// <summary>
    /// Draws a pulsing ring that takes precedence over the found ring; _Process redraws every frame
    /// while it is set.
    /// </summary>
    public bool Highlight;
    /// <summary>
    /// Set after the first budgeted draw; from then on each _Draw paints the art without asking
    /// LazyArtDraw again.
    /// </summary>
    private bool _artDrawn;

    /// <summary>
    /// Set when the art draw was deferred, so _Process knows to keep polling for a chance to
    /// redraw.
    /// </summary>
    private bool _artPending;

    /// <summary>
    /// Handed by reference to LazyArtDraw.NearView together with _artScrollResolved, so whatever it
    /// stores there persists on this tile between calls.
    /// </summary>
    private Godot.ScrollContainer? _artScroll;

    private bool _artScrollResolved;

    

    /// <summary>
    /// Fill colours per part category, returned by FillColourFor; categories without an entry use
    /// CatFallback.
    /// </summary>
    private static readonly Godot.Color CatCommand = new(0.78f, 0.82f, 0.92f, 1f);

    private static readonly Godot.Color CatFuel = new(0.94f, 0.96f, 0.99f, 1f);

    private static readonly Godot.Color CatPropulsion = new(0.32f, 0.34f, 0.40f, 1f);

    private static readonly Godot.Color CatSeparator = new(0.55f, 0.85f, 0.65f, 1f);

    private static readonly Godot.Color CatGeneric = new(0.70f, 0.72f, 0.78f, 1f);

    private static readonly Godot.Color CatRcs = new(0.55f, 0.60f, 0.70f, 1f);

    private static readonly Godot.Color CatSolarPanel = new(0.36f, 0.48f, 0.72f, 1f);

    private static readonly Godot.Color CatDocking = new(0.65f, 0.68f, 0.75f, 1f);

    private static readonly Godot.Color CatGrabber = new(0.46f, 0.62f, 0.56f, 1f);

    private static readonly Godot.Color CatJoint = new(0.48f, 0.54f, 0.70f, 1f);

    private static readonly Godot.Color CatRecovery = new(0.95f, 0.45f, 0.35f, 1f);

    private static readonly Godot.Color CatHeatShield = new(0.42f, 0.30f, 0.22f, 1f);

    private static readonly Godot.Color CatPower = new(0.30f, 0.55f, 0.30f, 1f);

    private static readonly Godot.Color CatWheel = new(0.20f, 0.20f, 0.25f, 1f);

    private static readonly Godot.Color CatFairing = new(0.92f, 0.94f, 0.96f, 1f);

    private static readonly Godot.Color CatRope = new(0.45f, 0.36f, 0.26f, 1f);

    private static readonly Godot.Color CatFin = new(0.60f, 0.72f, 0.82f, 1f);

    private static readonly Godot.Color CatAero = new(0.55f, 0.75f, 0.90f, 1f);

    private static readonly Godot.Color CatDrill = new(0.55f, 0.48f, 0.38f, 1f);

    private static readonly Godot.Color CatSail = new(0.80f, 0.78f, 0.70f, 1f);

    private static readonly Godot.Color CatFallback = new(0.60f, 0.60f, 0.66f, 1f);

    /// <summary>
    /// A locked tile can still be tapped for info but cannot be dragged into the build.
    /// </summary>
    protected override bool DragBlocked => Locked;

    protected override void OnBeginDrag(Godot.Vector2 globalPos) => Builder.BeginPalettePartDrag(Def, globalPos);

    protected override void OnTap(Godot.Vector2 globalPos) => Builder.ShowPartInfo(Def, globalPos, null, this);

    // ---------------------------------------------------------------------------
    // Part art fit
    // ---------------------------------------------------------------------------

    /// <summary>
    /// Draws <paramref name="def"/>'s art into <paramref name="box"/> (pixel space of
    /// <paramref name="canvas"/>), rotated to its default placement orientation and uniformly
    /// scaled to fit. The fitted bounds cover the def's footprint, the layered art's
    /// <c>RotorRect</c> and any deployable pieces, and the art is centred on those bounds.
    /// </summary>
    internal static void DrawFittedPart(Godot.CanvasItem canvas, Godot.Rect2 box, PartDef def)
    {
        // An empty or inverted box leaves nothing to fit into, so nothing is drawn.
        float boxW = box.Size.X;
        float boxH = box.Size.Y;
        if (boxW <= 0 || boxH <= 0) return;

        // The art's default placement orientation, in quarter turns.
        int rot = BuilderController.DefaultPlacementRotation(def);
        // Odd quarter turns (90° or 270°) swap the art's width and height on screen.
        bool oddRot = (rot & 1) == 1;

        // Visible art bounds in normalized def coords (0..1 is the footprint).
        double minX = 0, maxX = 1, minY = 0, maxY = 1;
        var art = def.LayeredArt;
        if (art != null)
        {
            // The rotor rect may widen the bounds, but never past half a footprint beyond either
            // edge (-0.5..1.5).
            minX = Math.Max(Math.Min(minX, art.RotorRect.X), -0.5);
            maxX = Math.Min(Math.Max(maxX, art.RotorRect.X + art.RotorRect.W), 1.5);
            minY = Math.Max(Math.Min(minY, art.RotorRect.Y), -0.5);
            maxY = Math.Min(Math.Max(maxY, art.RotorRect.Y + art.RotorRect.H), 1.5);
        }

        // Deployable pieces are def-centred metres; normalize them into the same frame.
        var deploy = def.Deploy;
        if (deploy != null && deploy.Pieces != null && deploy.Pieces.Count > 0)
        {
            foreach (var piece in deploy.Pieces)
            {
                // Adding 0.5 after dividing by the def size maps def-centred metres into the 0..1
                // footprint frame; e.g. Width 2 and a piece at X -1, W 2 gives l 0 and r 1.
                // Deployables may reach a footprint and a half past each edge (-1.5..2.5).
                double l = 0.5 + piece.Rect.X / def.Width;
                double r = 0.5 + (piece.Rect.X + piece.Rect.W) / def.Width;
                double t = 0.5 + piece.Rect.Y / def.Height;
                double b = 0.5 + (piece.Rect.Y + piece.Rect.H) / def.Height;
                minX = Math.Max(Math.Min(minX, l), -1.5);
                maxX = Math.Min(Math.Max(maxX, r), 2.5);
                minY = Math.Max(Math.Min(minY, t), -1.5);
                maxY = Math.Min(Math.Max(maxY, b), 2.5);
            }
        }

        // Size of the visible art in metres, swapped for quarter-turn placements.
        double artW = (maxX - minX) * def.Width, artH = (maxY - minY) * def.Height;
        // Sizes of the bounds as they will appear on screen after rotation.
        double rotX = oddRot ? artH : artW;
        double rotY = oddRot ? artW : artH;
        float aspect = (float)(rotX / rotY);

        // Largest rect of that aspect that fits inside the box.
        double fitW, fitH;
        // Wide art fills the box width first, tall art its height, then shrinks if the other side
        // overflows; e.g. box 100×40 with aspect 1.5 gives 100×66.7, too tall, so 60×40.
        if (aspect >= 1f)
        {
            fitW = boxW;
            fitH = fitW / aspect;
            if (fitH > boxH)
            {
                fitH = boxH;
                fitW = fitH * aspect;
            }
        }
        else
        {
            fitH = boxH;
            fitW = fitH * aspect;
            if (fitW > boxW)
            {
                fitW = boxW;
                fitH = fitW / aspect;
            }
        }
        // The fitted rect is centred in the box on both axes.
        double fitLeft = box.Position.X + (boxW - fitW) / 2;
        double fitTop = box.Position.Y + (boxH - fitH) / 2;
        // Pixels per metre; both ratios match because the fitted rect has the art's aspect, and
        // Min keeps rounding from overflowing either side.
        float sc = (float)Math.Min(fitW / rotX, fitH / rotY);

        // Rotate by rot × 90° and move the visible art's centre onto the fitted rect's centre.
        float rotAngle = rot * Godot.Mathf.Pi * 0.5f;
        float co = Godot.Mathf.Cos(rotAngle), si = Godot.Mathf.Sin(rotAngle);
        // Offset in metres from the def centre to the centre of the visible bounds; e.g. minX
        // -0.5, maxX 1 and Width 2 give a centre at 0.25, so ox is -0.5.
        float ox = (float)(((minX + maxX) * 0.5 - 0.5) * def.Width);
        float oy = (float)(((minY + maxY) * 0.5 - 0.5) * def.Height);
        // The first two columns rotate by rotAngle and scale by sc; the origin is chosen so the
        // rotated, scaled offset (ox, oy) lands on the fitted rect's centre rather than the
        // footprint centre.
        var xform = new Godot.Transform2D(
            new Godot.Vector2(co * sc, si * sc),
            new Godot.Vector2(-si * sc, co * sc),
            new Godot.Vector2(
                (float)(fitLeft + fitW * 0.5) - sc * (co * ox - si * oy),
                (float)(fitTop + fitH * 0.5) - sc * (si * ox + co * oy)));

        // Every draw call after this is in def metres centred on the origin, which is why the
        // preview rect below is centred on zero.
        canvas.DrawSetTransformMatrix(xform);
        // Ropes get a minimum drawn height so they stay visible at small scales.
        double drawH = def.Rope == null
            ? def.Height
            : Math.Max(def.Height, AppTheme.S(NameCaptionHeight) / Math.Max((double)sc, 1e-6));
        // Width stays the def width; only the rope height may be stretched by drawH.
        PartPreviewDrawing.DrawPartPreview(
            canvas,
            new Godot.Rect2(-(float)def.Width * 0.5f, -(float)drawH * 0.5f, (float)def.Width, (float)drawH),
            def, 1f, null);

        // Restore the identity transform for any subsequent draws.
        canvas.DrawSetTransformMatrix(Godot.Transform2D.Identity);
    }

    /// <summary>
    /// Draws the tile art only once the tile is near the visible scroll area and the
    /// <see cref="LazyArtDraw"/> budget allows it; until then the tile stays pending and
    /// <see cref="_Process"/> requests a redraw when it may draw.
    /// </summary>
    private void DrawPartArt()
    {
        // A canvas item's drawing is rebuilt on each _Draw, so an already drawn tile must paint
        // its art again every time or it would go blank.
        if (_artDrawn)
        {
            DrawFittedPart(this, PartPreviewRect, Def);
            return;
        }

        // Either a tile away from the scroll view or an exhausted budget defers the art; _Process
        // retries later.
        if (!LazyArtDraw.NearView(this, ref _artScroll, ref _artScrollResolved)
            || !LazyArtDraw.MayDraw())
        {
            _artPending = true;
            return;
        }

        // Begin and End bracket the draw so its cost is reported back to LazyArtDraw.
        ulong time = LazyArtDraw.Begin();
        DrawFittedPart(this, PartPreviewRect, Def);
        LazyArtDraw.End(time);
        _artDrawn = true;
        _artPending = false;
    }

    public override void _Draw()
    {
        // The caption is laid out against textSize, which excludes the desktop pill area so the
        // name sits above the pills.
        Godot.Vector2 size = Size;
        var textSize = size;
        if (MaterialCost != null && !UsesMaterialBadges)
            textSize.Y -= AppTheme.S(54);
        float pad = AppTheme.S(8);
        // Order matters: plate and art go under the caption, the lock overlay covers both, and
        // costs and rings stay on top.
        DrawHoverFace();
        if (_foundLeft > 0) DrawFoundPlate(size);
        DrawPartArt();
        // In light mode a locked tile draws its caption after the overlay instead, so the overlay
        // does not dim it.
        if (!Locked || !AppTheme.IsLightMode) DrawMetricLabel(textSize, pad);
        if (Locked)
        {
            // Dims the whole tile with the canvas colour at 62% alpha and centres the lock glyph a
            // little below the middle.
            DrawRect(new Godot.Rect2(Godot.Vector2.Zero, size), AppTheme.WithA(AppTheme.Canvas, 0.62f), true);
            DrawString(LucideIcons.Font, new Godot.Vector2(0, size.Y * 0.5f + AppTheme.S(8)), LucideIcons.Lock,
                Godot.HorizontalAlignment.Center, (int)size.X, AppTheme.FontSize(20), AppTheme.WithA(AppTheme.TextPrimary, 0.85f));
            if (AppTheme.IsLightMode) DrawMetricLabel(textSize, pad);
        }
        if (MaterialCost != null)
        {
            if (UsesMaterialBadges)
                DrawMaterialBadges(MaterialCost);
            else
                DrawMaterialPills(MaterialCost, size, textSize.Y);
        }
        if (Highlight)
        {
            // The highlight pulse swings between 0.2 and 0.9 alpha; the found ring is drawn only
            // when no highlight is active.
            float pulse = 0.55f + 0.35f * Godot.Mathf.Sin((float)_highlightPhase);
            DrawMarkRing(size, pulse);
        }
        else if (_foundLeft > 0)
            DrawMarkRing(size, FoundStrength());
    }

    /// <summary>
    /// Badges replace pills only on mobile, and only when a cost list exists.
    /// </summary>
    internal bool UsesMaterialBadges => AppTheme.IsMobile && MaterialCost != null;

    /// <summary>
    /// Square badges stack down the right edge; with the scaled sizes 40, 8 and 2, slot 0 starts at
    /// y 8 and slot 1 at y 50.
    /// </summary>
    internal Godot.Rect2 MaterialBadgeRect(int slot)
    {
        float width = AppTheme.S(40), margin = AppTheme.S(8), gap = AppTheme.S(2);
        return new Godot.Rect2(Size.X - margin - width, margin + slot * (width + gap), width, width);
    }

    /// <summary>
    /// Art area inside an 8-pixel pad, leaving 38 scaled pixels at the bottom for the caption, 54
    /// more for desktop pills and 44 on the right for badges; clamping at zero makes DrawFittedPart
    /// draw nothing on tiles too small.
    /// </summary>
    internal Godot.Rect2 PartPreviewRect
    {
        get
        {
            var size = Size;
            if (MaterialCost != null && !UsesMaterialBadges)
                size.Y -= AppTheme.S(54);
            float pad = AppTheme.S(8);
            float w = size.X - pad * 2 - (UsesMaterialBadges ? AppTheme.S(44) : 0);
            return new(pad, pad, Godot.Mathf.Max(0, w), Godot.Mathf.Max(0, size.Y - pad * 2 - AppTheme.S(38)));
        }
    }

    private void DrawMaterialBadges(IReadOnlyList<(ResourceKind kind, double kg)> costs)
    {
        // Bags already mounted take precedence over the cost list, showing one warning badge with
        // the count.
        int mountedBags = Builder.EmbeddedBagCount(Def);
        if (mountedBags > 0)
        {
            EvaCostPills.DrawBadge(this, MaterialBadgeRect(0), EvaIcons.Symbol.Bag,
                EvaCostPills.BadgeCount(mountedBags), AppTheme.WarningBright, false);
            return;
        }
        // An empty cost list shows a single FREE badge.
        if (costs.Count == 0)
        {
            EvaCostPills.DrawBadge(this, MaterialBadgeRect(0), null, Loc.T("FREE"), AppTheme.TextSecondary, false, LucideIcons.Check);
            return;
        }
        for (int s = 0; s < costs.Count && s < 2; s++)
        {
            // A third kind would need a third 40 px column; "+N" spends the same second one.
            if (s == 1 && costs.Count > 2)
            {
                EvaCostPills.DrawBadge(this, MaterialBadgeRect(s), null,
                    $"+{costs.Count - 1}", AppTheme.TextSecondary, false, LucideIcons.Ellipsis);
                return;
            }
            (ResourceKind kind, double kg) = costs[s];
            // The last argument flags a shortage when the embedded stock is below the part's cost.
            double stockKg = Builder.EmbeddedStockKg(kind);
            EvaCostPills.DrawBadge(this, MaterialBadgeRect(s), EvaIcons.Resource(kind),
                EvaCostPills.BadgeAmount(kg), AppTheme.Resource(kind), stockKg < kg);
        }
    }

    /// <summary>
    /// Same precedence as the badges, but as full-width rows 24 scaled pixels high and 2 apart,
    /// starting just below top.
    /// </summary>
    private void DrawMaterialPills(IReadOnlyList<(ResourceKind kind, double kg)> costs, Godot.Vector2 size, float top)
    {
        int font = AppTheme.FontSize(11);
        float margin = AppTheme.S(6), height = AppTheme.S(24);
        float width = size.X - margin * 2;
        int mountedBags = Builder.EmbeddedBagCount(Def);
        if (mountedBags > 0)
        {
            DrawBagPill(new Godot.Rect2(margin, top + AppTheme.S(2), width, height), mountedBags, font);
            return;
        }
        if (costs.Count == 0)
        {
            DrawString(AppTheme.HudFont, new Godot.Vector2(margin, top + AppTheme.S(13)), Loc.T("NO MATERIALS"),
                Godot.HorizontalAlignment.Center, width, font, AppTheme.TextSecondary);
            return;
        }
        for (int i = 0; i < costs.Count && i < 2; i++)
        {
            var rect = new Godot.Rect2(margin, top + AppTheme.S(2) + i * (height + AppTheme.S(2)), width, height);
            // With more than two kinds, the second row becomes "+N more", where N counts every
            // kind after the first.
            if (i == 1 && costs.Count > 2)
            {
                DrawString(AppTheme.HudFont, new Godot.Vector2(rect.Position.X, rect.Position.Y + height * 0.5f + font * 0.36f),
                    Loc.F("+{0} more", costs.Count - 1), Godot.HorizontalAlignment.Center, width, font, AppTheme.TextSecondary);
                return;
            }
            (ResourceKind kind, double kg) = costs[i];
            double stockKg = Builder.EmbeddedStockKg(kind);
            EvaCostPills.Draw(this, rect, kind, kg, stockKg < kg, font);
        }
    }

    /// <summary>
    /// Centres the bag icon and its label as one group; a label too wide to centre starts at a
    /// 4-pixel inset, and the text width passed to DrawString is at least 1.
    /// </summary>
    private void DrawBagPill(Godot.Rect2 rect, int held, int font)
    {
        var warning = AppTheme.WarningBright;
        DrawStyleBox(AppTheme.Box(AppTheme.WithA(warning, 0.14f), AppTheme.WithA(warning, 0.55f), 2, 1), rect);
        string amount = Loc.F("{0} IN BAG", held.ToString(CultureInfo.InvariantCulture));
        var font2 = AppTheme.HudBoldFont;
        float icon = AppTheme.S(20), gap = AppTheme.S(3);
        float textWidth = font2.GetStringSize(amount, Godot.HorizontalAlignment.Left, -1, font).X;
        float x = rect.Position.X + Godot.Mathf.Max(AppTheme.S(4), (rect.Size.X - icon - gap - textWidth) * 0.5f);
        float baseline = rect.Position.Y + rect.Size.Y * 0.5f + font * 0.36f;
        EvaIcons.Draw(this, EvaIcons.Symbol.Bag,
            new Godot.Rect2(x, rect.Position.Y + (rect.Size.Y - icon) * 0.5f, icon, icon));
        x += icon + gap;
        DrawString(font2, new Godot.Vector2(x, baseline), amount, Godot.HorizontalAlignment.Left,
            Godot.Mathf.Max(1, rect.End.X - x - AppTheme.S(2)), font, AppTheme.TextPrimary);
    }

    /// <summary>Marks this tile as found for a short hold-and-fade.</summary>
    /// <param name="secondsLeft">How much of the hold-and-fade remains; clamped to
    /// <see cref="FoundSeconds"/>, so a stale value clears instead of overrunning.</param>
    public void ShowFound(double secondsLeft = 5.2)
    {
        // Redraws at once so the plate and ring appear without waiting for _Process.
        _foundLeft = Math.Clamp(secondsLeft, 0, FoundSeconds);
        QueueRedraw();
    }

    public void ClearFound()
    {
        // Clearing an unmarked tile returns early to skip a needless redraw.
        if (_foundLeft <= 0) return;
        _foundLeft = 0;
        QueueRedraw();
    }

    /// <summary>Held at full strength this long, THEN fade — a searcher needs a beat to spot the
    /// mark before it dims.</summary>
    private const double FoundHoldSeconds = 4.0;
    private const double FoundFadeSeconds = 1.2;

    /// <summary>Hold + fade: the whole lifetime of the found mark.</summary>
    internal const double FoundSeconds = FoundHoldSeconds + FoundFadeSeconds;
    private const double FoundPulseHz = 1.1;
    /// <summary>
    /// Seconds left on the found mark; _Process counts it down, and any value above zero draws the
    /// plate and ring.
    /// </summary>
    private double _foundLeft;
    private string _nameLine1 = "";
    private string _nameLine2 = "";
    /// <summary>
    /// -1 never matches a real width, forcing the first NameCaption call to wrap.
    /// </summary>
    private float _nameCaptionWidth = -1;
    /// <summary>Line height of the two-line name caption, before UI scaling.</summary>
    private const float NameCaptionHeight = 12f;
    private const int NameCaptionLines = 2;
    private int _nameCaptionFontSize;
    private bool _line2IsSize;
    private int _nameFontSize;
    /// <summary>
    /// Rewraps only when width or font size changes; tries the full size, then one scaled pixel
    /// smaller, keeping the first size at which the name fits, and otherwise rewraps at full size
    /// with ellipses.
    /// </summary>
    private void NameCaption(float width, int fontSize)
    {
        if (Godot.Mathf.IsEqualApprox(width, _nameCaptionWidth) && fontSize == _nameCaptionFontSize) return;
        _nameCaptionWidth = width;
        _nameCaptionFontSize = fontSize;
        string name = (Def.Name ?? "").Trim();
        // Never below 1, so the smaller size stays a valid font size.
        int small = Math.Max(1, fontSize - Godot.Mathf.RoundToInt(AppTheme.S(1f)));
        _line2IsSize = false;
        foreach (int size in new[] { fontSize, small })
        {
            _nameFontSize = size;
            // WrapName writes the lines even when it fails, so the final call after the loop
            // restores the full-size lines.
            if (!WrapName(name, width, size)) continue;
            AddSizeLine(width);
            return;
        }
        _nameFontSize = fontSize;
        WrapName(name, width, fontSize);
    }

    /// <summary>Fills an empty second name line with the part's dimensions when they fit.</summary>
    private void AddSizeLine(float width)
    {
        // Only a name that fits on one line gets the size line, and only for a resolved def; e.g.
        // 1.25 by 2 reads "1.25×2 m".
        if (_nameLine2.Length > 0 || !Def.IsResolved) return;
        string text = string.Format(System.Globalization.CultureInfo.InvariantCulture, "{0:0.##}×{1:0.##} m", Def.Width, Def.Height);
        if (AppTheme.SansFont.GetStringSize(text, Godot.HorizontalAlignment.Left, -1, _nameFontSize).X > width) return;
        _nameLine2 = text;
        _line2IsSize = true;
    }

    /// <summary>Greedy word wrap onto two lines, using <see cref="AppTheme.SansMediumFont"/>.
    /// Returns whether both lines fit at this size.</summary>
    private bool WrapName(string name, float width, int fontSize)
    {
        var font = AppTheme.SansMediumFont;
        bool Fits(string text) { return font.GetStringSize(text, Godot.HorizontalAlignment.Left, -1, fontSize).X <= width; }
        // A blank or all-space name yields two empty lines and counts as fitting.
        string[] words = name.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (words.Length == 0)
        {
            _nameLine1 = "";
            _nameLine2 = "";
            return true;
        }
        string line1 = words[0];
        int next = 1;
        while (next < words.Length && Fits(line1 + " " + words[next])) line1 += " " + words[next++];
        string line2 = string.Join(' ', words, next, words.Length - next);
        // Fit is judged before trimming, so a name that needed an ellipsis reports false.
        bool fits = Fits(line1) && (line2.Length == 0 || Fits(line2));
        _nameLine1 = TrimToWidth(line1, width, fontSize);
        _nameLine2 = line2.Length == 0 ? "" : TrimToWidth(line2, width, fontSize);
        return fits;
    }

    private string? _metric;

    /// <summary>
    /// Computed on first use and kept afterwards.
    /// </summary>
    private string Metric => _metric ??= PartPalette.TileMetricLabel(Def);

    private static string TrimToWidth(string text, float width, int fontSize)
    {
        var font = AppTheme.SansMediumFont;
        // Drops characters from the end one at a time, measuring with the ellipsis each step; if
        // nothing fits, a bare ellipsis is returned.
        if (font.GetStringSize(text, Godot.HorizontalAlignment.Left, -1, fontSize).X <= width) return text;
        int end = text.Length;
        while (end > 0 && font.GetStringSize(text[..end].TrimEnd() + "…", Godot.HorizontalAlignment.Left, -1, fontSize).X > width) end--;
        return end <= 0 ? "…" : text[..end].TrimEnd() + "…";
    }

    private void DrawMetricLabel(Godot.Vector2 size, float pad)
    {
        // Caption width leaves 2 scaled pixels each side and never falls below 1.
        float x = AppTheme.S(2), captionWidth = (float)Math.Max(1, size.X - x * 2);
        int fontSize = AppTheme.FontSize(11);
        NameCaption(captionWidth, fontSize);
        UiColor nameColor = Locked ? AppTheme.DisabledColor(AppTheme.TextPrimary, 0.85f) : AppTheme.TextPrimary;
        float namesTop = size.Y - AppTheme.S(4) - AppTheme.S(14) - AppTheme.S(NameCaptionHeight);
        float metricY = size.Y - AppTheme.S(4);
        DrawString(AppTheme.SansMediumFont, new Godot.Vector2(x, namesTop), _nameLine1, Godot.HorizontalAlignment.Center,
            captionWidth, _nameFontSize, nameColor);
        if (_nameLine2.Length > 0)
            DrawString(AppTheme.SansMediumFont, new Godot.Vector2(x, namesTop + AppTheme.S(NameCaptionHeight)), _nameLine2,
                Godot.HorizontalAlignment.Center, captionWidth, _nameFontSize,
                _line2IsSize
                    ? (Locked ? AppTheme.DisabledColor(AppTheme.TextDim, 0.85f) : AppTheme.TextDim)
                    : nameColor);
        DrawString(AppTheme.SansFont, new Godot.Vector2(x, metricY), Metric, Godot.HorizontalAlignment.Center,
            captionWidth, AppTheme.FontSize(11), Locked ? AppTheme.DisabledColor(AppTheme.TextSecondary, 0.85f) : AppTheme.TextSecondary);
    }

    private double _highlightPhase;

    public override void _Process(double delta)
    {
        // Only queues a redraw; DrawPartArt checks the conditions again before drawing.
        if (_artPending && LazyArtDraw.MayDraw()
            && LazyArtDraw.NearView(this, ref _artScroll, ref _artScrollResolved))
            QueueRedraw();
        if (Highlight)
        {
            // The phase advances 4 radians per second, so one highlight pulse lasts about 1.57 s.
            _highlightPhase += delta * 4.0;
            QueueRedraw();
        }
        if (_foundLeft > 0)
        {
            // Count the found mark down, redrawing each tick while it is visible.
            _foundLeft = Math.Max(0, _foundLeft - delta);
            QueueRedraw();
        }
        // The base class keeps its own per-frame processing after this tile's.
        base._Process(delta);
    }

    public static Godot.Color FillColourFor(PartCategory cat) => cat switch
    {
        PartCategory.Command => CatCommand,
        PartCategory.Fuel => CatFuel,
        PartCategory.Propulsion => CatPropulsion,
        PartCategory.Separator => CatSeparator,
        PartCategory.Generic => CatGeneric,
        PartCategory.Rcs => CatRcs,
        PartCategory.SolarPanel => CatSolarPanel,
        PartCategory.Docking => CatDocking,
        PartCategory.Grabber => CatGrabber,
        PartCategory.Joint => CatJoint,
        PartCategory.Recovery => CatRecovery,
        PartCategory.HeatShield => CatHeatShield,
        PartCategory.Power => CatPower,
        PartCategory.Wheel => CatWheel,
        PartCategory.Fairing => CatFairing,
        PartCategory.Rope => CatRope,
        PartCategory.Fin => CatFin,
        PartCategory.Aero => CatAero,
        PartCategory.Drill => CatDrill,
        PartCategory.Sail => CatSail,
        _ => CatFallback,
    };

    private void DrawFoundPlate(Godot.Vector2 size)
    {
        // The plate follows the found strength at a fifth of its alpha.
        DrawColoredPolygon(MarkOutline(size), AppTheme.WithA(AppTheme.Accent, 0.2f * FoundStrength()));
    }

    /// <summary>Found-mark strength: full during the hold, then fading over the last
    /// <see cref="FoundFadeSeconds"/>, with a gentle pulse at <see cref="FoundPulseHz"/>.</summary>
    private float FoundStrength()
    {
        // Fade stays 1 until the last 1.2 s; the pulse starts at 1 when the mark is shown and
        // swings between 0.56 and 1.
        float fade = (float)Math.Clamp(_foundLeft / FoundFadeSeconds, 0, 1);
        double since = FoundSeconds - _foundLeft;
        float pulse = 0.78f + 0.22f * Godot.Mathf.Cos((float)(since * FoundPulseHz * Math.PI * 2));
        return fade * pulse;
    }

    private void DrawMarkRing(Godot.Vector2 size, float strength)
    {
        var points = MarkOutline(size);
        // Repeats the first point so the polyline closes into a ring.
        var ring = new Godot.Vector2[points.Length + 1];
        points.CopyTo(ring, 0);
        ring[^1] = ring[0];
        DrawPolyline(ring, AppTheme.WithA(AppTheme.AccentBright, strength), MarkStroke, true);
    }

    /// <summary>
    /// Stroke is at least 2 pixels even at small UI scales.
    /// </summary>
    private static float MarkStroke => (float)Math.Max(2, AppTheme.S(2));

    private static Godot.Vector2[] MarkOutline(Godot.Vector2 size)
    {
        // Insetting by half the stroke plus 2 keeps the whole ring inside the tile.
        float inset = MarkStroke * 0.5f + AppTheme.S(2);
        return HudChrome.RoundedRect(new(inset, inset, size.X - inset * 2, size.Y - inset * 2), AppTheme.S(2));
    }
}
