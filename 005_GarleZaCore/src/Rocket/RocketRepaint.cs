using GarleZa.Core.Rocket.Blueprint;
using GarleZa.Core.Rocket.Parts;

namespace GarleZa.Core.Rocket;

/// <summary>
/// Reskins a rocket with a random three-colour scheme: one colour for the
/// body of the rocket, one for its trim, one for its smaller detail parts.
///
/// The colours live on the part instances. Every part is classified by its
/// <see cref="PartDef.Category"/> on the spot. A blueprint saved before the
/// colour fields existed therefore comes out painted too.
///
/// It is purely cosmetic: a recoloured part keeps its <see cref="PartDef"/>.
/// </summary>
public static class RocketRepaint
{
    /// <summary>
    /// Three interacting colours, as packed RGB. <c>Hull</c> is the body of
    /// the vehicle, <c>Trim</c> its trim, <c>Accent</c> its detail.
    /// </summary>
    public readonly record struct Scheme(int Hull, int Trim, int Accent);

    /// <summary>
    /// What a part is, for the purpose of painting it. Habitation, fuel,
    /// generic, docking and power parts carry <see cref="Hull"/>; the
    /// command capsule, a fairing and an aero panel carry
    /// <see cref="Trim"/>; the small helpers carry <see cref="Accent"/>.
    /// </summary>
    public enum Role
    {
        /// <summary>
        /// Bare is the default value and the role of any category not listed below. A Bare part is
        /// left with its own tint and skin.
        /// </summary>
        Bare = 0,
        Hull = 1,
        Trim = 2,
        Accent = 3,
    }

    /// <summary>The role a part of this category plays in a <see cref="Scheme"/>.</summary>
    public static Role RoleOf(PartCategory category) => category switch
    {
        PartCategory.Habitation or PartCategory.Fuel or PartCategory.Generic
            or PartCategory.Docking or PartCategory.Power => Role.Hull,
        PartCategory.Command or PartCategory.Fairing or PartCategory.Aero => Role.Trim,
        PartCategory.Rcs or PartCategory.Wheel or PartCategory.Separator or PartCategory.Fin
            => Role.Accent,
        _ => Role.Bare,
    };

    /// <summary>
    /// The palette a rocket is painted from.
    /// </summary>
    public static readonly IReadOnlyList<Scheme> Schemes = new[]
    {
        new Scheme(Hull: 0xF2F1EC, Trim: 0x26282B, Accent: 0xD8483C),
        new Scheme(Hull: 0xF2F1EC, Trim: 0x26282B, Accent: 0x8A8F94),
        new Scheme(Hull: 0xE8742C, Trim: 0xF2F1EC, Accent: 0x26282B),
        new Scheme(Hull: 0x24365E, Trim: 0xC9A227, Accent: 0xF2F1EC),
        new Scheme(Hull: 0x2FA39A, Trim: 0xF2F1EC, Accent: 0xEFB93C),
        new Scheme(Hull: 0xD8483C, Trim: 0xF2F1EC, Accent: 0x3B6ED8),
        new Scheme(Hull: 0x4A4D52, Trim: 0x26282B, Accent: 0xE07A2F),
        new Scheme(Hull: 0xEFD76C, Trim: 0x26282B, Accent: 0xD8483C),
        new Scheme(Hull: 0x46C776, Trim: 0xF2F1EC, Accent: 0x24365E),
        new Scheme(Hull: 0x3B6ED8, Trim: 0xF2F1EC, Accent: 0xEFD76C),
        new Scheme(Hull: 0xC5589E, Trim: 0x26282B, Accent: 0x40CCEC),
        new Scheme(Hull: 0xC9CCD1, Trim: 0x24365E, Accent: 0xD8483C),
    };

    /// <summary>
    /// Repaints <paramref name="blueprint"/> with a scheme drawn from
    /// <see cref="Schemes"/>. The drawn scheme's hull differs from the hull
    /// colour the rocket wears now, so pressing the dice always changes
    /// something.
    /// </summary>
    public static GridBlueprint Apply(GridBlueprint blueprint, Random random)
    {
        // The hull colour is the one the player reads, so it is the one a
        // re-roll must change — a draw can land on the same Accent twice.
        var current = CurrentHull(blueprint);
        // Only the hull is compared. The palette shares hulls between schemes, so a rocket wearing
        // 0xF2F1EC rejects both schemes that carry it. The palette must keep at least two distinct
        // hull colours, or this loop never ends for a rocket wearing the only one.
        Scheme scheme;

        do
        {
            // A null current hull equals no scheme's hull, so a rocket with no hull part takes the
            // first draw.
            scheme = Schemes[random.Next(Schemes.Count)];
        }
        while (current == scheme.Hull);

        return Apply(blueprint, scheme);
    }

    /// <summary>
    /// The rocket's hull colour as it stands — the tint of the first
    /// hull-role part, or <c>null</c> when there is none.
    /// </summary>
    private static int? CurrentHull(GridBlueprint blueprint)
    {
        // Parts whose definition does not resolve are skipped. Only the first hull-role part
        // counts, even if later hull parts wear other colours.
        foreach (var part in blueprint.Parts)
        {
            var def = PartCatalog.Resolve(part);

            if (def is not null && RoleOf(def.Category) == Role.Hull)
            {
                return part.TintRgb;
            }
        }

        return null;
    }

    /// <summary>
    /// Repaints <paramref name="blueprint"/> with an explicit scheme. The
    /// result is <see cref="ReferenceEquals">the same instance</see> when
    /// nothing is paintable, so the caller can tell the difference between
    /// "repainted" and "there was nothing to paint".
    /// </summary>
    public static GridBlueprint Apply(GridBlueprint blueprint, Scheme scheme)
    {
        // Every part is carried over, painted or not, so the part count and order stay as they
        // were.
        var parts = new List<GridPart>(blueprint.Parts.Count);
        var changed = false;

        foreach (var part in blueprint.Parts)
        {
            var def = PartCatalog.Resolve(part);
            // A part with no resolvable definition is treated as Bare and copied unchanged.
            var role = def is null ? Role.Bare : RoleOf(def.Category);

            var tint = role switch
            {
                Role.Hull => scheme.Hull,
                Role.Trim => scheme.Trim,
                Role.Accent => scheme.Accent,
                _ => (int?)null,
            };

            parts.Add(tint is null
                ? part
                : new GridPart(part)
                {
                    TintRgb = tint,

                    // A skin is a texture that replaces the colour outright,
                    // so a tinted part drops it.
                    SkinId = null,
                });

            // This is set when any part is tinted, even with the colour it already wore. So a
            // repaint with an identical scheme still returns a new instance.
            if (tint is not null)
            {
                changed = true;
            }
        }

        return changed
            ? blueprint.With(null, parts, null, null, null, null, false, null, null, null, null)
            : blueprint;
    }
}
