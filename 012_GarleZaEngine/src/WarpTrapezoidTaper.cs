using System.Collections.Generic;
using System.Runtime.CompilerServices;
using GarleZa.Core.Maths;
using GarleZa.Core.Rocket.Blueprint;
using GarleZa.Core.Rocket.Parts;

namespace GarleZa.Engine;

/// <summary>
/// Builds a <c>TankTaper</c> from a warp offsets array.
///
/// Cached per offsets array. The cache value is a per-offsets <c>(def, taper)</c> entry, so a swap
/// of a warped part's definition invalidates by definition mismatch, not just by offsets mismatch.
/// </summary>
internal static class WarpTrapezoidTaper
{
    /// <summary>
    /// Keys match by reference and do not keep the array alive. Editing an offsets array in place
    /// never invalidates its entry; only a new array does.
    /// </summary>
    private static readonly ConditionalWeakTable<IReadOnlyList<double>, Slot> Cache = new();

    public static TankTaper? For(PartDef def, IReadOnlyList<double>? offsets)
    {
        // Non-tank defs return null without creating a cache slot.
        if (offsets is null || def.Category != PartCategory.Fuel) return null;

        var slot = Cache.GetValue(offsets, static _ => new Slot());
        // One slot per array, so alternating two defs over the same offsets recomputes on every
        // switch. An equal but distinct def instance also misses.
        if (ReferenceEquals(slot.Def, def)) return slot.Taper;

        // A null (non-trapezoid) result is cached too and is not rechecked until the def changes.
        slot.Taper = PartWarp.IsTankTrapezoid(def, offsets, out var insets) ? FromInsets(insets) : null;
        slot.Def = def;
        return slot.Taper;
    }

    private sealed class Slot
    {
        public PartDef? Def;
        public TankTaper? Taper;
    }

    // Shape-only variant: no part def involved, cached per offsets array.
    private static readonly ConditionalWeakTable<IReadOnlyList<double>, ShapeSlot> ShapeCache = new();

    public static TankTaper? ForShape(IReadOnlyList<double>? offsets)
    {
        if (offsets is null) return null;
        // The factory runs once per array, so the taper, including null, is fixed for that array's
        // lifetime.
        var slot = ShapeCache.GetValue(offsets, static o =>
        {
            TankTaperInsets insets = default;
            return new ShapeSlot { Taper = PartWarp.IsTrapezoid(o, out insets) ? FromInsets(insets) : null };
        });
        return slot.Taper;
    }

    /// <summary>
    /// Only the insets come from the warp. The world corners stay zero and AreaRatio stays 1.
    /// </summary>
    private static TankTaper FromInsets(TankTaperInsets insets) => new()
    {
        TopLeftInset = insets.TopLeft,
        TopRightInset = insets.TopRight,
        BottomLeftInset = insets.BottomLeft,
        BottomRightInset = insets.BottomRight,
        TopLeftWorld = Vec2D.Zero,
        TopRightWorld = Vec2D.Zero,
        BottomLeftWorld = Vec2D.Zero,
        BottomRightWorld = Vec2D.Zero,
        AreaRatio = 1.0,
        CellInsets = insets
    };

    private sealed class ShapeSlot { public TankTaper? Taper; }
}
