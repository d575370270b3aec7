using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace GarleZa.Core.Galaxy
{
    /// <summary>Formats and resolves the written designations of places: stars on the Milky Way grid, galaxies, stars
    /// found inside a galaxy, galaxy nuclei and members of star clusters.</summary>
    /// <remarks>
    /// <para>A grid cell is written as <c>x</c> followed by the signed <c>y</c>, so <c>12-5</c> or <c>-3+7</c>. A star
    /// of the grid takes its catalogue's head before the cell, a galaxy the <see cref="Prefix"/> head, and a star inside
    /// a galaxy the galaxy's handle. A nucleus is the galaxy's head followed by <c>*</c>.</para>
    /// <para>The legacy prefix <c>RFG</c> followed by a digit 0-7 is still accepted as a galaxy tier.</para>
    /// </remarks>
    public static partial class GalacticDesignation
    {
        /// <summary>The head of a galaxy designation.</summary>
        public const string Prefix = "RF";

        // The legacy tiered prefix — still accepted on input.
        private const string LegacyGalaxyPrefix = "RFG";

        // The star catalogue heads.
        private const string CopsPrefix = "CoPS";
        private const string ScopsPrefix = "SCoPS";
        private const string PulsarPrefix = "PSR";
        private const string ObjectOfInterestPrefix = "COI";
        private const string AnomalyPrefix = "OAMIA";

        // Marks the nucleus of a galaxy after the galaxy's head.
        private const char NucleusMark = '*';

        // Andromeda goes by its catalogue handle rather than by its name.
        private const string AndromedaId = "andromeda";
        private const string AndromedaHandle = "M31";

        /// <summary>
        /// The leading space means a name needs a word before Cluster, so a bare "Cluster" head
        /// does not match.
        /// </summary>
        private const string ClusterWord = " Cluster";

        /// <summary>Every tier at once.</summary>
        private const int AllTiers = -1;

        /// <summary>The head a star catalogue writes before a grid cell.</summary>
        public static string CatalogPrefix(StarCatalog catalog) => catalog switch
        {
            StarCatalog.Scops => ScopsPrefix,
            StarCatalog.Pulsar => PulsarPrefix,
            StarCatalog.ObjectOfInterest => ObjectOfInterestPrefix,
            StarCatalog.Anomaly => AnomalyPrefix,
            _ => CopsPrefix,
        };

        /// <summary>A grid cell: <i>x</i> as written, then <i>y</i> with its sign always written.</summary>
        public static string Cell(long x, long y)
        {
            string sign(long v) => v < 0 ? "-" : "+";
            // Negating through v + 1 keeps long.MinValue from overflowing before the cast, so it
            // writes 9223372036854775808 under the default unchecked arithmetic. Such a y cannot
            // be read back, since TrySplitCell parses the magnitude into a long.
            string magnitude(long v) => v < 0 ? ((ulong)(-(v + 1) + 1)).ToString(System.Globalization.CultureInfo.InvariantCulture) : v.ToString(System.Globalization.CultureInfo.InvariantCulture);
            // x.ToString writes its own minus sign, so only y needs the explicit sign.
            return x.ToString(System.Globalization.CultureInfo.InvariantCulture) + sign(y) + magnitude(y);
        }

        /// <summary>A star of the Milky Way's grid, under the head of its catalogue.</summary>
        public static string MilkyWayStar(StarCatalog catalog, long x, long y) => CatalogPrefix(catalog) + ' ' + Cell(x, y);

        /// <summary>Rewrites the catalogue head of a star designation to the head of <paramref name="catalog"/>. A name
        /// that does not start with a catalogue head, or is not a catalogue head followed by a cell, is left as it is.</summary>
        public static bool TryRecatalog(string name, StarCatalog catalog, out string renamed)
        {
            renamed = name;
            int space = name.IndexOf(' ');
            // The first word must be a catalogue head.
            if (space <= 0 || !IsStarCatalogPrefix(name[..space]))
                return false;
            // The whole head before the cell must also be a catalogue head. "PSR 12-5" becomes
            // "CoPS 12-5" for Cops, while "PSR Foo 12-5" is left as it is.
            if (!TrySplitCell(name, out string written, out long _, out long _, out bool _) || !IsStarCatalogPrefix(written))
                return false;
            // Everything from the first space on is kept as written.
            renamed = string.Concat(CatalogPrefix(catalog), name.AsSpan(space));
            return true;
        }

        /// <summary>A galaxy addressed by its cell.</summary>
        public static string Galaxy(long x, long y) => Prefix + ' ' + Cell(x, y);

        /// <summary>A star found in a galaxy: the galaxy's handle and the cell it was found in.</summary>
        public static string GalaxyStar(GalaxyDef galaxy, long x, long y) => Handle(galaxy) + ' ' + Cell(x, y);

        /// <summary>The name a galaxy goes by as a place. Andromeda's is its catalogue handle; a name with a catalogue
        /// number in parentheses goes by that number; a name with a Roman numeral in parentheses keeps it as a tier;
        /// any other name goes by what stands before the parentheses.</summary>
        public static string Handle(GalaxyDef galaxy)
        {
            if (galaxy.Id == AndromedaId)
                return AndromedaHandle;
            string name = galaxy.Name;
            // The last pair of parentheses decides, and it must be in order and hold something.
            // "Foo (IC 0342)" gives "IC 0342", "Leo (II)" gives "Leo II", and "Sculptor (Dwarf)"
            // gives "Sculptor".
            int open = name.LastIndexOf('(');
            int close = name.LastIndexOf(')');
            if (open >= 0 && close > open + 1)
            {
                string parenthetical = name[(open + 1)..close].Trim();
                if (IsCatalogueNumber(parenthetical))
                    return parenthetical;
                // A common name with a Roman tier keeps the tier.
                string romanName = name[..open].Trim();
                // A name that is only a parenthetical goes by it.
                if (romanName.Length == 0)
                    return parenthetical;
                return IsRomanNumeral(parenthetical) ? romanName + ' ' + parenthetical : romanName;
            }

            return name;
        }

        /// <summary>Whether a parenthetical is a catalogue number — letters, an optional space, then digits, as in
        /// IC 0342 or Mrk 116.</summary>
        private static bool IsCatalogueNumber(string text)
        {
            int i = 0;
            while (i < text.Length && char.IsAsciiLetter(text[i]))
                i++;
            if (i == 0)
                return false;
            if (i < text.Length && text[i] == ' ')
                i++;
            int digits = i;
            while (i < text.Length && char.IsAsciiDigit(text[i]))
                i++;
            // Digits are required and must end the text. "IC 0342" and "Mrk116" pass, while "NGC
            // 1" with two spaces does not.
            return i > digits && i == text.Length;
        }

        private static bool IsRomanNumeral(string text)
        {
            // Each letter is checked alone, not their order, and D and M are not read as numerals.
            foreach (char c in text)
                if (c is not ('I' or 'V' or 'X' or 'L' or 'C'))
                    return false;
            return text.Length > 0;
        }

        /// <summary>A member of a star cluster: the cluster's handle and the member's number, counted from one.</summary>
        public static string ClusterMember(StarClusterDef cluster, int rank) => ClusterHandle(cluster) + ' ' + (rank + 1).ToString(System.Globalization.CultureInfo.InvariantCulture);

        /// <summary>The name a cluster goes by, taken from the current deep-sky catalogue when the cluster is one of
        /// its own, and composed on its own otherwise.</summary>
        public static string ClusterHandle(StarClusterDef cluster)
        {
            var deep = DeepSkyCatalog.Current;
            int index = deep.ClusterIndex(cluster.Id);
            // Handles are stored by position. Only the very instance held by the current catalogue
            // takes its handle from there; any other cluster is composed without the shared-head
            // rule.
            if (index < 0 || !ReferenceEquals(deep.Clusters[index], cluster))
                return ComposeClusterHandle(cluster, false);
            return ClusterHandles.Of(deep)[index];
        }

        private static string ComposeClusterHandle(StarClusterDef cluster, bool sharedHead)
        {
            var (head, number) = SplitName(cluster.Name);
            if (head.Length == 0 || char.IsAsciiDigit(head[0]))
                return CatalogueDesignationOf(cluster.Id) ?? number ?? head;
            // A head shared by several clusters gives way to the cluster's own designation.
            if (sharedHead && number is not null)
                return number;
            // "Double Cluster (NGC 869)" goes by NGC 869. A parenthetical that is not a catalogue
            // number keeps the head.
            if (number is not null && IsCatalogueNumber(number) && head.EndsWith(ClusterWord, StringComparison.Ordinal))
                return number;
            return head;
        }

        private static (string Head, string? Number) SplitName(string name)
        {
            int open = name.LastIndexOf('(');
            int close = name.LastIndexOf(')');
            if (open < 0 || close <= open + 1)
                return (name.Trim(), null);
            return (name[..open].Trim(), name[(open + 1)..close].Trim());
        }

        /// <summary>A cluster id of lower-case letters, a dash and digits, written in the catalogue's own spelling:
        /// <c>ngc-457</c> is <c>NGC 457</c>. Any other id gives null.</summary>
        private static string? CatalogueDesignationOf(string id)
        {
            int dash = id.IndexOf('-');
            if (dash <= 0 || dash == id.Length - 1)
                return null;
            for (int i = 0; i < id.Length; i++)
            {
                // Letters before the dash must be lower-case and only digits may follow it, so a
                // second dash gives null.
                bool ok = i < dash ? char.IsAsciiLetterLower(id[i]) : i == dash || char.IsAsciiDigit(id[i]);
                if (!ok)
                    return null;
            }
            return id[..dash].ToUpperInvariant() + ' ' + id[(dash + 1)..];
        }

        /// <summary>A cluster member, written as a name the cluster is known by and a member number:
        /// <c>Jewel Box 7</c>.</summary>
        private static bool TryClusterMember(string text, List<Candidate> candidates)
        {
            int digits = text.Length;
            while (digits > 0 && char.IsAsciiDigit(text[digits - 1]))
                digits--;
            // The number must follow whitespace with at least one character before it. "Jewel Box
            // 7" splits into "Jewel Box" and 7, while "7" alone or "Box7" does not.
            if (digits == text.Length || digits < 2 || !char.IsWhiteSpace(text[digits - 1]))
                return false;
            string head = text[..(digits - 1)].Trim();
            if (head.Length == 0 || !ClusterAliases.Value.TryGetValue(Normalize(head), out var clusters))
                return false;
            // A number too long to parse still claims the text for the cluster, with no member found.
            if (!long.TryParse(text.AsSpan(digits), System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out long number))
                return true;
            foreach (int index in clusters)
            {
                var cluster = StarClusterCatalog.All[index];
                // Member numbers count from one, as ClusterMember writes them, so "Jewel Box 7" is
                // member index 6. Each cluster sharing the alias gets its own candidate when the
                // number is in its range.
                if (number >= 1 && number <= StarClusterMembers.MemberCount(cluster))
                    candidates.Add(new Candidate(StarClusterMembers.SystemId(cluster, (int)(number - 1)), Kind.StarSystem));
            }
            return true;
        }

        /// <summary>Resolves a designation, adding every galaxy or star system it can name. Several places can claim
        /// the same designation, so the result is a list; <paramref name="candidates"/> is cleared first.</summary>
        public static bool Resolve(string text, List<Candidate> candidates)
        {
            ArgumentNullException.ThrowIfNull(candidates);
            // The list is cleared before any check, so false always leaves it empty. True can also
            // leave it empty, when a cluster alias matches but no member number is in range.
            candidates.Clear();
            if (string.IsNullOrWhiteSpace(text))
                return false;
            // The minus sign and the en dash, which a pasted signed cell may come as, read as the hyphen.
            string trimmed = text.Trim().Replace('−', '-').Replace('–', '-');
            // This is tried before any cell reading. Once a cluster alias matches, the text is
            // taken as a cluster member and nothing else is tried.
            if (TryClusterMember(trimmed, candidates))
                return true;
            // A nucleus is a galaxy's head, a * and an optional S-number.
            int star = trimmed.LastIndexOf(NucleusMark);
            // A leading * is not a nucleus. The S-number is only checked, and every S-number gives
            // the same core id.
            if (star > 0 && IsSStarSuffix(trimmed.AsSpan(star + 1)))
                return ResolveNucleus(trimmed[..star].TrimEnd(), candidates);
            if (!TrySplitCell(trimmed, out string head, out long x, out long y, out bool xSigned))
                return false;

            if (head.Length == 0 || IsPrefix(head))
            {
                // With no head and no written x sign, x is read both ways. "12+5" gives proc:12:5
                // and proc:-12:5, each with eight galaxies, so 18 candidates. "RF 12+5" gives 9,
                // and "0+5" gives 9 because zero has one sign.
                foreach (long xx in SignVariants(x, exact: xSigned || head.Length > 0))
                {
                    candidates.Add(new Candidate(MilkyWayStarId(xx, y), Kind.StarSystem));
                    AddGalaxies(xx, y, tier: AllTiers, candidates);
                }
                return true;
            }

            if (IsStarCatalogPrefix(head))
            {
                // The catalogue head does not enter the id, so "CoPS 12-5" and "PSR 12-5" both
                // give proc:12:-5.
                candidates.Add(new Candidate(MilkyWayStarId(x, y), Kind.StarSystem));
                return true;
            }

            if (TryLegacyGalaxyTier(head, out int tier))
            {
                AddGalaxies(x, y, tier, candidates);
                return true;
            }

            // A star inside a galaxy: the head names the galaxy, by its cell or by its catalogued handle.
            var galaxies = new List<Candidate>(16);
            if (!TryGalaxyHead(head, galaxies))
            {
                // A handle is tried only when the head does not read as a galaxy cell, and it
                // names one galaxy.
                if (!CataloguedHandles.Value.TryGetValue(Normalize(head), out string? named))
                    return false;
                galaxies.Add(new Candidate(named, Kind.Galaxy));
            }
            // True only when the galaxy head is itself a bare cell such as 12-5. A head under a
            // prefix, or a handle, makes the star's unsigned x exact. "12-5 3+4" gives 16 galaxies
            // (±12 in eight tiers) times ±3, so 32 candidates.
            bool fromName = TrySplitCell(head, out string tierHead, out long _, out long _, out bool _) && tierHead.Length == 0;

            foreach (var galaxy in galaxies)
                foreach (long hx in SignVariants(x, exact: xSigned || !fromName))
                    candidates.Add(new Candidate(GalaxyStarId(galaxy.Id, hx, y), Kind.StarSystem));
            return true;
        }

        /// <summary>Resolves a nucleus to the core star of every galaxy its head names.</summary>
        private static bool ResolveNucleus(string text, List<Candidate> candidates)
        {
            List<Candidate> galaxies = new(16);
            if (!TryGalaxyHead(text, galaxies))
                return false;
            foreach (var galaxy in galaxies)
                candidates.Add(new("core-" + galaxy.Id, Kind.StarSystem));
            return true;
        }

        /// <summary>A galaxy named by its cell, bare or under <see cref="Prefix"/> (every tier), or under the legacy
        /// tiered prefix (that tier only).</summary>
        private static bool TryGalaxyHead(string head, List<Candidate> galaxies)
        {
            if (!TrySplitCell(head, out string cataloguePrefix, out long x, out long y, out bool xSigned))
                return false;
            // This must equal AllTiers, which AddGalaxies compares against.
            const int all = -1;
            if (cataloguePrefix.Length == 0 || IsPrefix(cataloguePrefix))
            {
                foreach (long xx in SignVariants(x, exact: xSigned || cataloguePrefix.Length > 0))
                {
                    AddGalaxies(xx, y, all, galaxies);
                }

                return true;
            }

            if (TryLegacyGalaxyTier(cataloguePrefix, out int tier))
            {
                AddGalaxies(x, y, tier, galaxies);
                return true;
            }

            return false;
        }

        private static void AddGalaxies(long x, long y, int tier, List<Candidate> output)
        {
            if (tier != AllTiers)
            {
                output.Add(new Candidate(CosmicWeb.GalaxyId(tier, x, y), Kind.Galaxy));
                return;
            }
            // There are eight tiers, 0 to 7, the same range TryLegacyGalaxyTier accepts.
            for (int i = 0; i < 8; i++)
                output.Add(new Candidate(CosmicWeb.GalaxyId(i, x, y), Kind.Galaxy));
        }

        /// <summary>The id of a system on the Milky Way's grid.</summary>
        private static string MilkyWayStarId(long x, long y) => "proc:" + x.ToString(System.Globalization.CultureInfo.InvariantCulture) + ':' + y.ToString(System.Globalization.CultureInfo.InvariantCulture);

        /// <summary>The id of a star found in a galaxy.</summary>
        private static string GalaxyStarId(string galaxyId, long x, long y) => "gx:" + galaxyId + ':' + x.ToString(System.Globalization.CultureInfo.InvariantCulture) + ':' + y.ToString(System.Globalization.CultureInfo.InvariantCulture);

        /// <summary>The value, and also its negation when the sign was not written and the value is not zero.</summary>
        private static SignPair SignVariants(long x, bool exact) => new SignPair(x, !exact && x != 0);

        /// <summary>Whether what follows a nucleus mark is empty, or an S followed by digits.</summary>
        private static bool IsSStarSuffix(ReadOnlySpan<char> text)
        {
            // Whitespace around the suffix is allowed. "S" alone fails, and "s12" passes.
            text = text.Trim();
            if (text.Length == 0)
                return true; // A bare nucleus.
            if (text[0] is not ('S' or 's') || text.Length == 1)
                return false;
            foreach (char c in text[1..])
                if (c is < '0' or > '9')
                    return false;
            return true;
        }

        private static bool IsPrefix(string head) => string.Equals(head, Prefix, StringComparison.OrdinalIgnoreCase);

        private static bool IsStarCatalogPrefix(string head) => TryStarCatalog(head, out _);

        public static bool TryStarCatalog(string text, out StarCatalog catalog)
        {
            // On false the out value is Cops.
            catalog = StarCatalog.Cops;
            var trimmed = text.AsSpan().Trim();
            foreach (StarCatalog c in StarCatalogsInOrder)
                if (trimmed.Equals(CatalogPrefix(c), StringComparison.OrdinalIgnoreCase))
                {
                    catalog = c;
                    return true;
                }

            return false;
        }

        /// <summary>Reads the legacy tiered prefix: <c>RFG</c> followed by a tier digit 0-7.</summary>
        private static bool TryLegacyGalaxyTier(string head, out int tier)
        {
            tier = -1;
            // The head must be exactly the prefix plus one character.
            if (head.Length != LegacyGalaxyPrefix.Length + 1 || !head.StartsWith(LegacyGalaxyPrefix, StringComparison.OrdinalIgnoreCase))
                return false;
            // A non-digit gives a value outside 0-7 and fails. "RFG3" and "rfg3" both give tier 3.
            int digit = head[^1] - '0';
            if (digit is < 0 or >= 8)
                return false;
            tier = digit;
            return true;
        }

        /// <summary>Splits <c>HEAD [±]x ±y</c>, read from the end: the sign before <i>y</i> is required, the sign before
        /// <i>x</i> is optional but must stand apart from the head. <c>X 12 -8</c> and <c>X 12-8</c> are the same
        /// cell.</summary>
        /// <param name="xSigned">Whether <paramref name="x"/> was written with its sign.</param>
        private static bool TrySplitCell(string text, out string galaxyHead, out long x, out long y, out bool xSigned)
        {
            galaxyHead = "";
            x = y = 0;
            xSigned = false;

            int i = text.Length - 1;
            while (i >= 0 && char.IsWhiteSpace(text[i]))
                i--;
            int yEnd = i;
            while (i >= 0 && char.IsAsciiDigit(text[i]))
                i--;
            // y needs at least one digit and something before it, where the sign must stand.
            if (i == yEnd || i < 0)
                return false;
            var yTokenText = text.AsSpan(i + 1, yEnd - i);
            while (i >= 0 && char.IsWhiteSpace(text[i]))
                i--;
            if (i < 0 || (text[i] is not ('-' or '+')))
                return false;
            bool ySigned = text[i] == '-';
            i--;
            while (i >= 0 && char.IsWhiteSpace(text[i]))
                i--;
            int xEnd = i;
            while (i >= 0 && char.IsAsciiDigit(text[i]))
                i--;
            if (i == xEnd)
                return false;
            var xTokenText = text.AsSpan(i + 1, xEnd - i);

            bool xNeg = false;
            if (i >= 0 && text[i] is '-' or '+')
            {
                // The sign of x must open the text or follow whitespace. One glued to the head
                // rejects the whole text, so "RF-3+7" fails while "RF -3+7" reads x as -3.
                if (i == 0 || char.IsWhiteSpace(text[i - 1]))
                {
                    xNeg = text[i] == '-';
                    xSigned = true;
                    i--;
                }
                else
                    return false;
            }

            // NumberStyles.None takes digits only, and a run that overflows a long fails the whole
            // split.
            if (!long.TryParse(xTokenText, System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out x) ||
                !long.TryParse(yTokenText, System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out y))
                return false;
            if (xNeg)
                x = -x;
            if (ySigned)
                y = -y;
            galaxyHead = text[..(i + 1)].Trim();
            return true;
        }

        // The handle of every cluster of a deep-sky catalogue, in the catalogue's order.
        private static readonly DeepSkyDerived<string[]> ClusterHandles = new(deep =>
        {
            var clusters = deep.Clusters;
            var generic = new Dictionary<string, int>(StringComparer.Ordinal);
            foreach (var cluster in clusters)
            {
                // This counts clusters per normalized head. A head used more than once makes each
                // such cluster go by its parenthetical when it has one, so "Foo (A)" and "Foo (B)"
                // become "A" and "B".
                string head = Normalize(SplitName(cluster.Name).Head!);
                generic[head] = generic.TryGetValue(head, out int count) ? count + 1 : 1;
            }

            var handles = new string[clusters.Count];
            for (int i = 0; i < clusters.Count; i++)
                handles[i] = ComposeClusterHandle(clusters[i], generic[Normalize(SplitName(clusters[i].Name).Head!)] > 1);
            return handles;
        });

        // Every name a cluster can be written by, mapped to the clusters it names.
        private static readonly DeepSkyDerived<Dictionary<string, int[]>> ClusterAliases = new(deep =>
        {
            var table = new AliasTable { lists = new Dictionary<string, List<int>>(StringComparer.Ordinal) };
            var clusters = deep.Clusters;
            for (int i = 0; i < clusters.Count; i++)
            {
                var cluster = clusters[i];
                var (head, number) = SplitName(cluster.Name);
                // The handle first, so "NGC 7789" on a generic head is that cluster's own and not the next one's number.
                Add(ClusterHandle(cluster), i, ref table);
                Add(cluster.Name, i, ref table);
                Add(head, i, ref table);
                Add(number, i, ref table);
                Add(CatalogueDesignationOf(cluster.Id), i, ref table);
                Add(cluster.Id, i, ref table);
            }

            var aliases = new Dictionary<string, int[]>(table.lists.Count, StringComparer.Ordinal);
            foreach (var (alias, list) in table.lists)
                aliases[alias] = list.ToArray();
            return aliases;
        });

        /// <summary>The catalogues tried, in order, when reading a head.</summary>
        private static readonly StarCatalog[] StarCatalogsInOrder = [StarCatalog.Cops, StarCatalog.Scops, StarCatalog.Pulsar, StarCatalog.ObjectOfInterest, StarCatalog.Anomaly];

        /// <summary>Galaxies of a deep-sky catalogue by their handle and by their name, the Milky Way left out.</summary>
        private static readonly DeepSkyDerived<Dictionary<string, string>> CataloguedHandles = new(deep =>
        {
            var named = new Dictionary<string, string>(StringComparer.Ordinal);
            foreach (var galaxy in deep.Galaxies)
            {
                if (galaxy.Id == "milky-way")
                    continue;

                // TryAdd keeps the first galaxy for a key in catalogue order. Within one galaxy
                // the handle goes in before the name.
                named.TryAdd(Normalize(Handle(galaxy)), galaxy.Id);
                named.TryAdd(Normalize(galaxy.Name), galaxy.Id);
            }

            return named;
        });

        /// <summary>Adds a cluster index under a normalized alias, once.</summary>
        private static void Add(string? alias, int index, ref AliasTable table)
        {
            if (string.IsNullOrWhiteSpace(alias))
                return;
            string key = Normalize(alias);
            if (key.Length == 0)
                return;
            if (!table.lists.TryGetValue(key, out var list))
            {
                list = new List<int>(1);
                table.lists[key] = list;
            }

            // An alias repeated for one cluster, such as a name equal to its head, lists that
            // cluster once.
            if (!list.Contains(index))
                list.Add(index);
        }

        [StructLayout(LayoutKind.Auto)]
        private struct AliasTable
        {
            public Dictionary<string, List<int>> lists;
        }

        /// <summary>A value and, when asked for, its negation, enumerated without allocating.</summary>
        private readonly struct SignPair
        {
            private readonly long _x;
            private readonly bool _both;

            public SignPair(long x, bool both)
            {
                _x = x;
                _both = both;
            }

            public Enumerator GetEnumerator() => new Enumerator(_x, _both);

            public struct Enumerator
            {
                private readonly long _x;
                private readonly bool _both;
                private int _index;

                public Enumerator(long x, bool both)
                {
                    _x = x;
                    _both = both;
                    _index = -1;
                }

                /// <summary>
                /// The second step gives the negation, and SignVariants asks for it only for a
                /// nonzero x.
                /// </summary>
                public long Current => _index == 0 ? _x : -_x;

                public bool MoveNext() => ++_index < (_both ? 2 : 1);
            }
        }

        public enum Kind
        {
            /// <summary>A star system.</summary>
            StarSystem,

            /// <summary>A galaxy.</summary>
            Galaxy,
        }

        public readonly record struct Candidate(string Id, Kind Kind);
    }
}
