using GarleZa.Core.Rocket.Blueprint;

namespace GarleZa.Core.Rocket.Parts;

/// <summary>
/// The pick candidates of a blueprint: every resolvable placed part in render order, with its
/// centre in screen metres and a padded radius that covers its drawn reach in every deployment
/// state.
/// </summary>
public sealed class PartPickIndex
{
    /// <summary>One pick candidate: the part, its definition, its screen-metres centre and its reach.</summary>
    public readonly record struct Entry(GridPart Part, PartDef Def, double CentreX, double CentreY, double ReachMetres);

    /// <summary>
    /// Nine samples take openness 0, 0.125, …, 1.
    /// </summary>
    private const int ReachSamples = 9;
    private const double ReachMargin = 1.05;
    /// <summary>
    /// A 2 m reach becomes 2 × 1.05 + 0.1 = 2.2 m.
    /// </summary>
    private const double ReachPadMetres = 0.1;

    private PartPickIndex(Entry[] entries)
    {
        Entries = entries;
    }

    /// <summary>The candidates, in render order.</summary>
    public IReadOnlyList<Entry> Entries { get; }

    /// <summary>The memoized index for a blueprint.</summary>
    public static PartPickIndex For(GridBlueprint blueprint) => Cache.Get(blueprint);

    private static readonly BlueprintMemo<PartPickIndex> Cache =
        new(Build, false, false);

    private static PartPickIndex Build(GridBlueprint blueprint)
    {
        IReadOnlyList<GridPart> ordered = PartRenderOrder.Resolve(blueprint);
        var entries = new List<Entry>(ordered.Count);
        for (int i = 0; i < ordered.Count; i++)
        {
            GridPart part = ordered[i];
            PartDef? def = PartCatalog.Resolve(part);
            // Unresolvable parts are left out, so entry positions need not match the render-order
            // list.
            if (def is null)
            {
                continue;
            }
            (double metresWidth, double metresHeight) = PartOrientation.EffectiveMetres(def, part);
            // For an odd rotation the placed extent swaps width and height.
            bool odd = (part.Rotation & 1) == 1;
            double width = odd ? metresHeight : metresWidth;
            double height = odd ? metresWidth : metresHeight;
            // The part's centre in screen metres: x right, y negated.
            double centreX = part.OriginXMetres + width * 0.5;
            // The origin is the placed corner in y-up metres. Origin (1,2) with 0.4 × 0.6 gives
            // centre (1.2, -2.3).
            double centreZ = -(part.OriginYMetres + height * 0.5);
            double reach = 0;
            // A part with no deploy pieces is measured once, at openness 0.
            int samples = def.Deploy is { Pieces.Count: > 0 }
                ? ReachSamples
                : 1;
            for (int s = 0; s < samples; s++)
            {
                double openness = samples == 1
                    ? 0
                    : s / (double)(samples - 1);
                reach = Math.Max(reach, PartDrawReach.RadiusMetres(def, part, openness));
            }
            entries.Add(new Entry(part, def, centreX, centreZ, reach * ReachMargin + ReachPadMetres));
        }
        return new PartPickIndex(entries.ToArray());
    }
}
