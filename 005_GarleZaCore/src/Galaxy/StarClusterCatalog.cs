using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Reflection;
using System.Text.Json;
using
GarleZa.Core.Maths;
using System.Text.Json.Nodes;

namespace GarleZa.Core.Galaxy
{
    /**<summary>
    The catalogue of star clusters: globular clusters, open clusters, young massive clusters and nuclear
    star clusters, whose position is given as x,y light years from the galaxy centre.
    </summary>
    */
    public static class StarClusterCatalog
    {
        private const string ResourceSuffix = "galaxy.clusters.json";

        public const double MaximumStars = 1e9;

        /// <summary>
        /// 13800 Myr is 13.8 Gyr.
        /// </summary>
        public const double MaximumAgeMyr = 13800.0;

        public const double MaximumRadiusLightYears = 1000.0;

        public const double MaximumBlackHoleSolarMasses = 1e7;

        private const double GlobularAgeBias = 1.0;

        private const double OpenAgeBias = -0.5;

        private const double YoungMassiveAgeBias = -1.0;

        /// <summary>
        /// The kind biases are used only for clusters without a catalogued age.
        /// </summary>
        private const double NuclearAgeBias = 0.8;

        /** Log10 of the anchor age in Myr (10^2.5 Myr), the age that maps to a bias of zero
        (see <see cref="AgeBiasOf"/>). */
        private const double NeighbourhoodAgeLogMyr = 2.5;

        /** Age bias per dex of age: 1.5 dex either side of the anchor reaches a bias of -1 or +1. */
        private const double AgeBiasPerDex = 1.0 / 1.5;

        /// <summary>
        /// Every star cluster in the active catalogue.
        /// </summary>
        public static IReadOnlyList<StarClusterDef> All => DeepSkyCatalog.Current.Clusters;

        /// <summary>The smallest cluster position, in light years, to index the sky grid by.</summary>
        public static Vec2D Min => DeepSkyCatalog.Current.ClusterMin;

        /// <summary>The largest cluster position, in light years, to index the sky grid by.</summary>
        public static Vec2D Max => DeepSkyCatalog.Current.ClusterMax;

        /// <summary>
        /// The cluster with this id in the active catalogue, or null.
        /// </summary>
        public static StarClusterDef? TryById(string id) => DeepSkyCatalog.Current.Cluster(id);

        /// <summary>The id's place in the active cluster list, or -1.</summary>
        public static int IndexOf(string id) => DeepSkyCatalog.Current.ClusterIndex(id);

        /// <summary>The id's place in the active cluster list as a span, or -1, without allocating.</summary>
        public static int IndexOf(ReadOnlySpan<char> id) => DeepSkyCatalog.Current.ClusterIndex(id);

        /***<summary>
        The stock catalogue embedded in the assembly, whatever catalogue is active. Read this rather than
        <see cref="All"/> when the answer should come from the catalogue itself.
        </summary>*/
        public static IReadOnlyList<StarClusterDef> Stock => StockData.Value;

        /// <summary>The stock cluster with this id, or null, whether or not it is inside the selected catalogue.</summary>
        public static StarClusterDef? TryStockById(string id) => id is not null && StockById.Value.TryGetValue(id, out StarClusterDef? cluster) ? cluster : null;

        /***<summary>
        The raw catalogue record for a stock cluster, or null. A copy, so editing it never touches the
        embedded catalogue.
        </summary>*/
        public static JsonObject? StockSource(string id) => id is not null && StockSources.Value.TryGetValue(id, out JsonObject? source) ? source.DeepClone().AsObject() : null;

        /// <summary>Every stock cluster's id, in catalogue order, for a surface to offer new entries.</summary>
        public static IEnumerable<string> StockIds => StockSources.Value.Keys;

        /**<summary>
        Normalised cluster age bias: -1 for young clusters and +1 for globulars. Clusters with a catalogued
        age derive the bias from log10 age in Myr, zero at the anchor age (10^2.5 Myr) and clipped to
        [-1, 1]; the kind-based table applies only for entries without ages.
        </summary>*/
        public static double AgeBiasOf(StarClusterDef cluster)
        {
            // Zero or negative ages skip the logarithm and fall through to the kind table, the
            // same as a missing age.
            if (cluster.AgeMyr is double age && age > 0.0)
            {
                // The bias rises by two thirds per tenfold age around 10^2.5 Myr (about 316 Myr).
                // For example, 1000 Myr gives (3 - 2.5) * 2/3 = 0.33, and 10 Myr gives (1 - 2.5) *
                // 2/3 = -1. At the 13800 Myr ceiling the raw value is about 1.09, so it is clipped
                // to 1.
                return Math.Clamp(
                    (DeterministicMath.Log10(age) - NeighbourhoodAgeLogMyr) * AgeBiasPerDex,
                    -1.0,
                    1.0
                );
            }

            if (cluster.IsGlobular)
            {
                return GlobularAgeBias;
            }
            else if (cluster.IsNuclear)
            {
                return NuclearAgeBias;
            }
            else if (cluster.Kind == "young massive")
            {
                return YoungMassiveAgeBias;
            }
            else
            {
                return OpenAgeBias;
            }
        }

        /// <summary>Whether any cluster, out to its tidal radius, reaches into the rectangle, the inclusive edges included.</summary>
        public static bool Overlaps(Vec2D min, Vec2D max)
        {
            // Current is read once, so the bounds and the cluster list both come from the same
            // catalogue.
            DeepSkyCatalog catalog = DeepSkyCatalog.Current;
            Vec2D clusterMin = catalog.ClusterMin;
            Vec2D clusterMax = catalog.ClusterMax;
            // Rectangles wholly outside the catalogue's bounds are rejected here without scanning
            // the clusters.
            if (max.X < clusterMin.X
                || min.X > clusterMax.X
                || max.Y < clusterMin.Y
                || min.Y > clusterMax.Y)
            {
                return false;
            }

            IReadOnlyList<StarClusterDef> clusters = catalog.Clusters;
            // The scan returns at the first hit, so the cost grows with the catalogue only when
            // nothing overlaps.
            for (int i = 0; i < clusters.Count; i++)
            {
                StarClusterDef cluster = clusters[i];
                Vec2D clusterPosition = cluster.PositionLightYears;
                double radius = cluster.RadiusLightYears;
                // Each cluster is treated as a square with half-side equal to its tidal radius. A
                // rectangle that only touches the square's corner therefore counts as overlapping.
                // Both edges are inclusive, so touching is enough.
                if (
                    clusterPosition.X + radius >= min.X
                    && clusterPosition.X - radius <= max.X
                    && clusterPosition.Y + radius >= min.Y
                    && clusterPosition.Y - radius <= max.Y
                )
                {
                    return true;
                }
            }

            return false;
        }

        /**<summary>
        Reads the embedded catalogue text.
        </summary>*/
        private static string EmbeddedText()
        {
            Assembly assembly = typeof(StarClusterCatalog).Assembly;
            string[] names = assembly.GetManifestResourceNames();
            for (int i = 0; i < names.Length; i++)
            {
                // The first resource whose name ends with the suffix is used, ignoring case, so
                // the namespace prefix on the resource name does not matter.
                if (
                    names[i].EndsWith(ResourceSuffix, StringComparison.OrdinalIgnoreCase)
                )
                {
                    using Stream stream = assembly.GetManifestResourceStream(names[i])!;
                    using StreamReader reader = new StreamReader(stream);
                    return reader.ReadToEnd();
                }
            }

            throw new InvalidOperationException(
                "The embedded star cluster catalog was not found. Check the assets/galaxy EmbeddedResource entry."
            );
        }

        /***<summary>
        Parses a catalogue file: a sources map and a clusters array, every cluster verified before the
        catalogue is used. Any error, including a repeated id, rejects the whole catalogue.
        </summary>*/
        public static List<StarClusterDef> Parse(string json)
        {
            // Malformed text throws a JsonException from the parser. A root that is valid JSON but
            // not an object, such as null or an array, fails here instead.
            JsonObject root = JsonNode.Parse(json) as JsonObject
                ?? throw new InvalidDataException("The cluster catalog must hold a JSON object.");
            // Top-level keys other than these two are rejected. "sources" is accepted but not read
            // here.
            DeepSkyJson.Only(root, "cluster catalog", "sources", "clusters");
            if (root["clusters"] is not JsonArray clusters)
            {
                throw new InvalidDataException(
                    "The cluster catalog needs a 'clusters' array."
                );
            }

            List<StarClusterDef> results = new List<StarClusterDef>(clusters.Count);
            // Ids are compared ordinally, so ids that differ only in case count as distinct.
            HashSet<string> ids = new HashSet<string>(StringComparer.Ordinal);
            foreach (JsonNode? node in clusters)
            {
                // A null element in the array also fails this check.
                if (node is not JsonObject entry)
                {
                    throw new InvalidDataException("Every cluster must be a JSON object.");
                }

                StarClusterDef cluster;
                try
                {
                    cluster = ParseEntry(entry);
                }
                catch (InvalidDataException error)
                {
                    // The cluster's id is prefixed to the message. An entry with no id shows as
                    // empty quotes.
                    throw new InvalidDataException(
                        $"Cluster '{entry["id"] as JsonValue}': {error.Message}",
                        error
                    );
                }

                // The duplicate check runs after the entry has parsed, so a faulty entry reports
                // its own error first.
                if (!ids.Add(cluster.Id))
                {
                    throw new InvalidDataException(
                        $"The cluster catalog lists '{cluster.Id}' twice."
                    );
                }

                results.Add(cluster);
            }

            return results;
        }

        /// <summary>The full rule set for one catalogue entry: only the cluster's own fields are accepted, and every value is checked against its limits.</summary>
        public static StarClusterDef ParseEntry(JsonObject entry)
        {
            ArgumentNullException.ThrowIfNull(entry);
            // The id is read before the try, so it can be used as the context for every later
            // error.
            string id = DeepSkyJson.Text(entry, "id", "cluster");
            try
            {
                return ParseEntry(entry, id);
            }
            catch (Exception error) when (error is InvalidOperationException or FormatException)
            {
                throw new InvalidDataException(error.Message, error);
            }
        }

        private static StarClusterDef ParseEntry(JsonObject c, string id)
        {
            // Any key outside this list rejects the entry, so a misspelt field fails instead of
            // being silently ignored.
            DeepSkyJson.Only(
                c,
                id,
                "id",
                "name",
                "kind",
                "galacticLongitudeDeg",
                "galacticLatitudeDeg",
                "rightAscensionDeg",
                "declinationDeg",
                "xLightYears",
                "yLightYears",
                "distanceLightYears",
                "stars",
                "plummerRadiusLightYears",
                "radiusLightYears",
                "blackHoleSolarMasses",
                "ageMyr"
            );
            // The id's format is checked only after the key check, so unknown keys are reported
            // first.
            if (!DeepSkyJson.ValidId(id))
            {
                throw new InvalidDataException(DeepSkyJson.IdRule);
            }

            string name = DeepSkyJson.Name(c, id);
            string kind = DeepSkyJson.Text(c, "kind", id);
            // Kinds must match exactly, including case.
            if (Array.IndexOf(Kinds, kind) < 0)
            {
                throw new InvalidDataException(Loc.F("unknown kind '{0}' (use {1})", kind, string.Join(", ", Kinds)));
            }

            (Vec2D position, double distance) = DeepSkyJson.ReadPlacement(c, id);

            double stars = DeepSkyJson.Number(c, "stars", id);
            // The negated comparisons also reject NaN, because every comparison with NaN is false.
            // The same form is used for each limit below.
            if (!(stars >= 1.0) || !(stars <= MaximumStars))
            {
                throw new InvalidDataException(Loc.F("stars must be from 1 to {0:0.#e0}", MaximumStars));
            }

            double plummer = DeepSkyJson.Number(c, "plummerRadiusLightYears", id);
            double radius = DeepSkyJson.Number(c, "radiusLightYears", id);
            if (!(plummer > 0.0))
            {
                throw new InvalidDataException(Loc.T("plummerRadiusLightYears must be positive"));
            }

            if (!(radius > 0.0) || !(radius <= MaximumRadiusLightYears))
            {
                throw new InvalidDataException(Loc.F("radiusLightYears must be positive and at most {0:0}", MaximumRadiusLightYears));
            }

            // The inequality is strict: a Plummer radius equal to the tidal radius is rejected.
            if (!(plummer < radius))
            {
                throw new InvalidDataException(Loc.T("plummerRadiusLightYears must be smaller than radiusLightYears (the tidal radius)"));
            }

            // A missing black hole mass is allowed. One that is given must lie in (0, 1e7] solar
            // masses.
            double? blackHole = DeepSkyJson.OptionalNumber(c, "blackHoleSolarMasses", id);
            if (
                blackHole is double mass
                && (!(mass > 0.0) || !(mass <= MaximumBlackHoleSolarMasses))
            )
            {
                throw new InvalidDataException(Loc.F("blackHoleSolarMasses must be positive and at most {0:0.#e0}", MaximumBlackHoleSolarMasses));
            }

            // A missing age is allowed, and AgeBiasOf then falls back to the kind table. A given
            // age must lie in (0, 13800] Myr.
            double? age = DeepSkyJson.OptionalNumber(c, "ageMyr", id);
            if (age is double ageValue && (!(ageValue > 0.0) || !(ageValue <= MaximumAgeMyr)))
            {
                throw new InvalidDataException(Loc.F("ageMyr must be positive and at most {0:0}", MaximumAgeMyr));
            }

            return new StarClusterDef
            {
                Id = id,
                Name = name,
                Kind = kind,
                PositionLightYears = position,
                DistanceLightYears = distance,
                Stars = stars,
                PlummerRadiusLightYears = plummer,
                RadiusLightYears = radius,
                CentralBlackHoleSolarMasses = blackHole,
                AgeMyr = age,
            };
        }

        /// <summary>The recognised cluster kinds: globulars, opens, young massive clusters, and nuclear star clusters.</summary>
        public static readonly string[] Kinds =
        [
            "globular",
            "open",
            "young massive",
            "nuclear",
        ];

        /***<summary>
        The placement options a cluster entry accepts, shared with the deep-sky catalogue.
        </summary>*/
        public static readonly string[][][] Alternatives = [DeepSkyJson.PlacementOptions];

        /// <summary>
        /// The embedded catalogue is parsed on first use. If the parse throws, Lazy keeps that
        /// exception and rethrows it on every later read of Stock.
        /// </summary>
        private static readonly Lazy<IReadOnlyList<StarClusterDef>> StockData = new(() => Parse(EmbeddedText()).AsReadOnly(), isThreadSafe: true);

        /// <summary>The stock catalogue keyed by id.</summary>
        private static readonly Lazy<Dictionary<string, StarClusterDef>> StockById = new(() =>
        {
            Dictionary<string, StarClusterDef> byId = new(StringComparer.Ordinal);
            foreach (StarClusterDef cluster in StockData.Value)
            {
                // Repeated ids cannot reach here, because Parse has already rejected them.
                byId[cluster.Id] = cluster;
            }

            return byId;
        }, isThreadSafe: true);

        /// <summary>
        /// This reads the embedded text separately from StockData and keeps the raw records.
        /// StockSource hands out deep copies of them.
        /// </summary>
        private static readonly Lazy<IReadOnlyDictionary<string, JsonObject>> StockSources = new(() => DeepSkyJson.EntriesById(EmbeddedText(), "clusters"), isThreadSafe: true);
    }

/**<summary>
    A cluster: a compact star population at a known place, of the globular, open, young massive or
    nuclear kind, with its size, star count and optional central black hole and age.
    </summary>
*/
    public sealed record StarClusterDef
    {

        /// <summary>Its id, unique within a catalogue.</summary>
        public required string Id { get; init; }

        /// <summary>Its display name.</summary>
        public required string Name { get; init; }

        /// <summary>Its catalogued kind: globular, open, young massive, or nuclear.</summary>
        public required string Kind { get; init; }

        /***<summary>
        Its position as Cartesian light years from the galaxy centre in the galaxy's own xy plane.
        </summary>*/
        public required Vec2D PositionLightYears { get; init; }

        /// <summary>Its distance from Earth, in light years.</summary>
        public required double DistanceLightYears { get; init; }

        /// <summary>Its number of stars.</summary>
        public required double Stars { get; init; }

        /// <summary>Its Plummer scale radius, in light years, smaller than its tidal radius.</summary>
        public required double PlummerRadiusLightYears { get; init; }

        /// <summary>Its tidal radius, in light years.</summary>
        public required double RadiusLightYears { get; init; }

        /// <summary>Its central black hole mass, in solar masses; null where none is catalogued.</summary>
        public double? CentralBlackHoleSolarMasses { get; init; }

        /// <summary>Its catalogued age in Myr: positive and at most the Hubble time of 13.8 Gyr. Null where none is catalogued.</summary>
        public double? AgeMyr { get; init; }

        /// <summary>Whether this is a globular cluster.</summary>
        public bool IsGlobular => Kind == "globular";

        /// <summary>Whether this is a nuclear star cluster.</summary>
        public bool IsNuclear => Kind == "nuclear";

        /// <summary>Whether this is one of the old clusters, globular or nuclear, gold where the rest are blue.</summary>
        public bool IsOld => IsGlobular || IsNuclear;
    }

/***<summary>
    How a cluster is drawn: the knot of light painted over its place and the brightness of its members.
    </summary>*/
    public static class StarClusterLook
    {
        /// <summary>The knot radius, in Plummer scales, where its glow has fallen to nothing.</summary>
        public const double GlowPlummerRadii = 2.5;

        /// <summary>The knot's strength on its old or young tone.</summary>
        public const float KnotStrength = 0.85f;

        /// <summary>The floor on a spawned member's brightness, so the dimmest still shows as a star at the brightest stop.</summary>
        public const float MemberMinimumBrightness = 0.32f;

        /// <summary>The knot's tone for old clusters.</summary>
        public static readonly (double, double, double) OldColour = (1.0, 0.86, 0.64);

        /// <summary>The knot's tone for young clusters.</summary>
        public static readonly (double, double, double) YoungColour = (0.72, 0.84, 1.0);

        /// <summary>The knot's old or young tone.</summary>
        public static (double, double, double) KnotColour(StarClusterDef cluster) => cluster.IsOld ? OldColour : YoungColour;

        /// <summary>A cluster's richness from its star count, 0.25 for a sparse one up to 1 for a rich one.</summary>
        public static float Richness(StarClusterDef cluster) => (float)Math.Clamp(
            (Math.Log10(Math.Max(cluster.Stars, 1.0)) - 3.5) / 2.8,
            0.25,
            1.0
        );

        /// <summary>A cluster member's brightness from its luminosity in solar units, floored at <see cref="MemberMinimumBrightness"/> so the faintest still shows as a star.</summary>
        public static float MemberBrightness(double luminositySolar) => (float)Math.Max(
            MemberMinimumBrightness,
            GalacticStarLod.LuminosityBrightness(luminositySolar)
        );
    }
}
