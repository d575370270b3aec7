namespace GarleZa.Core.Rocket.Parts;

/// <summary>
/// Pure list edits behind the flame editor's per-plume tools: add, duplicate, mirror, repeat,
/// remove and look switches. Each edit returns a copy and never touches the input.
/// </summary>
public static class FlamePlumeEdits
{
    /// <summary>Offset step the editor gives a newly added or duplicated plume, in grid cells.</summary>
    public const double NewPlumeStepCells = 2d;

    /// <summary>Plume count; a style always has at least one.</summary>
    public static int Count(FlameStyle style) => style.Plumes.Count;

    /// <summary>
    /// The list never grows past 64 plumes; extra counts the plumes about to be inserted.
    /// </summary>
    public static bool CanAdd(FlameStyle style, int extra = 1) =>
        Count(style) + extra <= 64;

    /// <summary>
    /// Out-of-range indexes snap to the nearest end, e.g. 9 with 4 plumes gives 3. Needs at least
    /// one plume: with none the upper bound is -1 and Math.Clamp throws.
    /// </summary>
    public static int ClampIndex(FlameStyle style, int index) =>
        Math.Clamp(index, 0, Count(style) - 1);

    public static FlameOutlet PlumeAt(FlameStyle style, int index) => style.Plumes[ClampIndex(style, index)];

    /// <summary>The look one plume actually renders with.</summary>
    public static FlameStyle LookAt(FlameStyle style, int index) => style.StyleOf(PlumeAt(style, index)).LookOnly();

    public static bool HasOwnLook(FlameStyle style, int index) => PlumeAt(style, index).Style is not null;

    public static FlameStyle WithPlume(FlameStyle style, int index, FlameOutlet plume)
    {
        var outlets = new List<FlameOutlet>(style.Plumes);
        outlets[ClampIndex(style, index)] = plume;
        return style with { Outlets = [.. outlets] };
    }

    /// <summary>Inserts a copy right after its original so dragging one apart shows both plumes.</summary>
    public static FlameStyle Duplicate(FlameStyle style, int index, out int added)
    {
        index = ClampIndex(style, index);
        // Set before the cap check so a refused duplicate still reports the original's index.
        added = index;
        if (!CanAdd(style)) return style;
        var outlets = new List<FlameOutlet>(style.Plumes);
        var original = outlets[index];
        // The copy sits one step to the right, e.g. OffsetX 3 becomes 5.
        outlets.Insert(index + 1, original with { OffsetX = original.OffsetX + NewPlumeStepCells });
        added = index + 1;
        return style with { Outlets = [.. outlets] };
    }

    /// <summary>Whether mirroring would change anything: a flip of an untilted, centred plume is a no-op.</summary>
    public static bool CanMirror(FlameStyle style, int index)
    {
        var plume = PlumeAt(style, index);
        // The angle is folded first, so a plume at 360 degrees counts as untilted, while -180
        // folds to 180 and still counts.
        return CanAdd(style) && (plume.OffsetX != 0d || NormalizeAngle(plume.AngleDegrees) != 0d);
    }

    /// <summary>Inserts a left/right mirrored copy: the offset and angle are negated.</summary>
    public static FlameStyle Mirror(FlameStyle style, int index, out int added)
    {
        index = ClampIndex(style, index);
        added = index;
        if (!CanMirror(style, index)) return style;
        var outlets = new List<FlameOutlet>(style.Plumes);
        var original = outlets[index];
        outlets.Insert(index + 1, original with
        {
            OffsetX = -original.OffsetX,
            AngleDegrees = -original.AngleDegrees
        });
        added = index + 1;
        return style with { Outlets = [.. outlets] };
    }

    /// <summary>
    /// Inserts <paramref name="copies"/> extra plumes after the original, each one step further along
    /// the offset and angle axes, for fanning out a multi-plume engine.
    /// </summary>
    public static FlameStyle Repeat(
        FlameStyle style,
        int index,
        int copies,
        double stepX,
        double stepY,
        double stepAngle,
        out int added)
    {
        index = ClampIndex(style, index);
        added = 0;
        var outlets = new List<FlameOutlet>(style.Plumes);
        var original = outlets[index];
        // Stops at 64 plumes, so fewer than copies may be inserted and added says how many. Copies
        // of zero or less insert none.
        for (var copy = 1; copy <= copies && outlets.Count < 64; copy++)
        {
            // Copy k goes at index + k so the fan stays in order after the original, e.g. stepX
            // 1.5 puts copy 3 at +4.5.
            outlets.Insert(index + copy, original with
            {
                OffsetX = original.OffsetX + stepX * copy,
                OffsetY = original.OffsetY + stepY * copy,
                AngleDegrees = original.AngleDegrees + stepAngle * copy
            });
            added++;
        }

        // Nothing inserted returns the input unchanged.
        return added == 0 ? style : style with { Outlets = [.. outlets] };
    }

    /// <summary>Removes a plume; the last one can never be removed.</summary>
    public static FlameStyle Remove(FlameStyle style, int index)
    {
        // A style keeps at least one plume, so removing the last is ignored.
        if (Count(style) <= 1) return style;
        var outlets = new List<FlameOutlet>(style.Plumes);
        outlets.RemoveAt(ClampIndex(style, index));
        return style with { Outlets = [.. outlets] };
    }

    /// <summary>Switches one plume between the engine look and its own look.</summary>
    public static FlameStyle SetOwnLook(FlameStyle style, int index, bool own)
    {
        var plume = PlumeAt(style, index);
        // Already in the requested state, so the input comes back unchanged.
        if (own == (plume.Style is not null)) return style;
        // A new own look starts as the engine look, so switching alone does not change how the
        // plume renders.
        return WithPlume(style, index, plume with { Style = own ? style.LookOnly() : null });
    }

    /// <summary>Edits the look a plume renders with: its own look if it has one, otherwise the engine look.</summary>
    public static FlameStyle EditLook(FlameStyle style, int index, Func<FlameStyle, FlameStyle> edit)
    {
        var plume = PlumeAt(style, index);
        if (plume.Style is { } own)
        {
            return WithPlume(style, index, plume with { Style = edit(own).LookOnly() });
        }

        // Shared look: edit the engine look every plume without its own look renders with.
        return edit(style.LookOnly()) with { Outlets = style.Outlets };
    }

    /// <summary>Makes every plume render with the same look, dropping per-plume looks.</summary>
    public static FlameStyle ShareLook(FlameStyle style, int index)
    {
        // Taken before own looks are dropped, so the chosen plume's look becomes the engine look
        // for every plume.
        var look = LookAt(style, index);
        var outlets = new List<FlameOutlet>(style.Plumes);
        for (var i = 0; i < outlets.Count; i++)
        {
            if (outlets[i].Style is not null) outlets[i] = outlets[i] with { Style = null };
        }

        return look with { Outlets = [.. outlets] };
    }

    /// <summary>
    /// Cleans up an edited style: clamps every plume, collapses a plume that renders the same as the
    /// engine look back to the shared-look form, and turns a lone default plume back into the plain look.
    /// </summary>
    public static FlameStyle Normalize(FlameStyle style)
    {
        // An empty list is returned as is.
        if (style.Outlets.Count == 0) return style;
        var outlets = new List<FlameOutlet>(style.Outlets.Count);
        // Plumes past the 64th are dropped.
        for (var i = 0; i < style.Outlets.Count && i < 64; i++)
        {
            outlets.Add(Sanitize(style.Outlets[i]));
        }

        var engine = style.LookOnly();

        // A lone plume with its own look is the same on screen as a plain look.
        if (outlets.Count == 1 && outlets[0].Style is { } only)
        {
            // The lone plume's own look is promoted to the engine look, so its render is
            // unchanged.
            engine = only.LookOnly();
            outlets[0] = outlets[0] with { Style = null };
        }

        for (var i = 0; i < outlets.Count; i++)
        {
            // Record equality with the engine look: a match renders the same, so the own look is
            // dropped.
            if (outlets[i].Style is { } own && own.LookOnly() == engine)
            {
                outlets[i] = outlets[i] with { Style = null };
            }
        }

        // A single plume whose IsDefault holds reduces to the engine look alone.
        if (outlets.Count == 1 && outlets[0].IsDefault)
        {
            return engine;
        }

        return engine with { Outlets = [.. outlets] };
    }

    /// <summary>Clamps one plume into the ranges the engine assumes.</summary>
    public static FlameOutlet Sanitize(FlameOutlet plume)
    {
        // Non-finite limits fall back to the full 0..1 range. Min and max are reordered after
        // clamping, e.g. 0.8 and 0.2 become 0.2..0.8.
        var minA = Unit(plume.ThrottleMin, 0d);
        var maxA = Unit(plume.ThrottleMax, 1d);
        var minB = Unit(plume.AirMin, 0d);
        var maxB = Unit(plume.AirMax, 1d);
        return plume with
        {
            OffsetX = Finite(plume.OffsetX, 0d),
            OffsetY = Finite(plume.OffsetY, 0d),
            AngleDegrees = NormalizeAngle(Finite(plume.AngleDegrees, 0d)),
            Scale = Size(plume.Scale),
            LengthScale = Size(plume.LengthScale),
            WidthScale = Size(plume.WidthScale),
            ThrottleMin = Math.Min(minA, maxA),
            ThrottleMax = Math.Max(minA, maxA),
            AirMin = Math.Min(minB, maxB),
            AirMax = Math.Max(minB, maxB),
            Style = plume.Style?.LookOnly()
        };
    }

    /// <summary>Folds degrees into (-180, 180] degrees.</summary>
    public static double NormalizeAngle(double degrees)
    {
        if (!double.IsFinite(degrees)) return 0d;
        // C# % keeps the dividend's sign, so the fold runs both ways: 540 gives 180, -190 gives
        // 170, -180 gives 180.
        var folded = degrees % 360d;
        if (folded > 180d) folded -= 360d;
        else if (folded <= -180d) folded += 360d;
        return folded;
    }

    private static double Finite(double v, double fallback) => double.IsFinite(v) ? v : fallback;

    private static double Unit(double v, double fallback) => Math.Clamp(Finite(v, fallback), 0d, 1d);

    /// <summary>
    /// NaN or infinite sizes become 1; the rest clamp to 0.01..100.
    /// </summary>
    private static double Size(double v) => Math.Clamp(Finite(v, 1d), 0.01d, 100d);
}
