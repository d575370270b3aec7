namespace GarleZa.UI;

using System.Globalization;
using System.Text;
using GarleZa.Core.Colony;
using GarleZa.Core.Rocket;
using GarleZa.Core.Rocket.Parts;
using GarleZa.Core.Sim;

/// Finds parts by name and keywords (category, purpose, fuel, tab labels, tags).
/// The query is a sequence of words, and a part matches when every word matches. A word
/// can match a whole name word, the start of a name word or keyword, a word inside a
/// name word, a run across consecutive name words, or, for size families, the diameter
/// it names. Typos are tolerated only when nothing matches outright.
/// Ranking favours the part the user actually named: exact > prefix > infix, and an exact
/// whole name beats a name prefix. A size family answers with one hit: its best-scoring
/// member, else its recommended size, else the size fewest steps away from that.
public static class PartSearch
{
    /// Builds the search pool and the per-tab browse sections from the registry's parts.
    public static Index Build(
        IReadOnlyList<PartDef> parts,
        Func<PaletteTab, List<PartDef>> partsForTab,
        Func<PaletteTab, string> tabLabel,
        Func<PartDef, bool>? available = null,
        Func<PaletteTab, bool>? everySizeIn = null)
    {
        var tabs = PartPalette.ActiveTabs(parts, false);
        // What the active tabs list right now counts as in the palette.
        var recommended = new HashSet<PartChoice>();
        var tabLists = new List<List<PartDef>>(tabs.Count);
        foreach (var tab in tabs)
        {
            var tabParts = partsForTab(tab);
            tabLists.Add(tabParts);
            // Entries outside this set have InPalette false and sort after listed ones of equal
            // rank.
            foreach (var def in tabParts) recommended.Add(PartChoice.From(def));
        }

        // Parts grouped by catalogue id and variant.
        var members = new Dictionary<GroupKey, List<PartDef>>();
        foreach (var def in parts)
        {
            var key = new GroupKey(def.Id, def.VariantKey);
            if (!members.TryGetValue(key, out var group)) members[key] = group = [];
            group.Add(def);
        }
        var familySize = new Dictionary<GroupKey, int>();

        // Families with at least one buildable, available member.
        HashSet<GroupKey>? onHand = null;
        if (available is not null)
        {
            onHand = [];
            for (var partIndex = 0; partIndex < parts.Count; partIndex++)
            {
                var def = parts[partIndex];
                if (def.Buildable && available(def) && FamilyKeyOf(def) is { } key) onHand.Add(key);
            }
        }

        var all = new List<Entry>();
        var keywordCache = new Dictionary<PartChoice, string[]>();
        for (var partIndex = 0; partIndex < parts.Count; partIndex++)
        {
            var def = parts[partIndex];
            // Unbuildable parts and fuel setting configurations never enter the search pool.
            if (!def.Buildable || PartPalette.IsFuelSettingConfiguration(def)) continue;
            PaletteTab? primary = null;
            // A part belongs to the first active tab that lists it, in tab order.
            foreach (var tab in tabs)
                if (PartPalette.ListsInPaletteTab(def, tab)) { primary = tab; break; }
            if (primary is not PaletteTab tab0) continue; // listed in no active tab
            // Where a family has an available size, its unavailable sizes stay out.
            var key = FamilyKeyOf(def);
            // A family with some available size hides its unavailable sizes. A family with none
            // keeps them all, so it can still be found.
            if (key is not null && onHand is not null && onHand.Contains(key) && !available!(def))
                continue;
            if (key is not null) familySize[key] = familySize.GetValueOrDefault(key, 0) + 1;
            // all.Count is the arrival index, kept as the last sort key because List.Sort is not
            // stable.
            all.Add(new Entry(def, tab0, recommended.Contains(PartChoice.From(def)), key, KeywordsOf(def), all.Count));
        }

        // Tab order, then palette order, then the order the parts came in.
        all.Sort((a, b) =>
        {
            var byTab = tabs.IndexOf(a.Tab).CompareTo(tabs.IndexOf(b.Tab));
            if (byTab != 0) return byTab;
            var byPalette = PartPalette.ComparePaletteOrder(a.Def, b.Def);
            return byPalette != 0 ? byPalette : a.Order.CompareTo(b.Order);
        });

        // The step of each family's recommended size; every member counts its distance from it.
        var smallestInFamily = new Dictionary<GroupKey, int>();
        // Only members the palette lists count, and a later one overwrites an earlier one. A
        // family with none leaves StepDistance at 0.
        foreach (var entry in all)
            if (entry.FamilyKey is { } family && entry.InPalette)
                smallestInFamily[family] = PartSizeFamilies.StepOf(entry.Def);
        for (var index = 0; index < all.Count; index++)
        {
            // From here on, Order is the sorted position, which Search uses to break ties.
            all[index].Order = index;
            // A tab that lists every size gives each member its own row.
            if (all[index].FamilyKey is not { } familyKey) continue;
            // Own-row members skip family counting, so FamilySize stays 1 and StepDistance 0;
            // Collect never merges them.
            if (everySizeIn is not null && everySizeIn(all[index].Tab)) { all[index].OwnRow = true; continue; }
            all[index].FamilySize = familySize[familyKey];
            all[index].StepDistance = smallestInFamily.TryGetValue(familyKey, out var smallest)
                ? Math.Abs(PartSizeFamilies.StepOf(all[index].Def) - smallest)
                : 0;
        }

        // For each family, the palette step each ladder rung resolves to.
        var steps = new Dictionary<GroupKey, int[]>();
        foreach (var key in familySize.Keys)
        {
            // TokenScore looks up a diameter token's rung here and compares it with the member's
            // own step.
            var stepIn = new int[PartSizeLadder.Count];
            for (var step = 0; step < stepIn.Length; step++)
                stepIn[step] = PartPalette.PaletteStepFor(members[key], key.CatalogId, step, available, key.VariantId);
            steps[key] = stepIn;
        }

        // Tabs that list every size keep all of them, in ladder order; everywhere else
        // each listed part is one entry that knows its family's size.
        var browse = new List<Section>(tabs.Count);
        // Browse entries are numbered apart from the search pool; both start at 0.
        var browseOrder = 0;
        for (var tabIndex = 0; tabIndex < tabs.Count; tabIndex++)
        {
            if (tabLists[tabIndex].Count == 0) continue;
            var section = new List<Entry>(tabLists[tabIndex].Count);
            if (everySizeIn is not null && everySizeIn(tabs[tabIndex]))
            {
                // Several listed parts can share a family, so each member gets one row even when
                // it is reached twice.
                var rowed = new HashSet<PartChoice>();
                foreach (var def in tabLists[tabIndex])
                {
                    var memberKey = FamilyKeyOf(def);
                    var memberParts = new List<PartDef>();
                    if (memberKey is null) memberParts.Add(def);
                    else foreach (var member in members[memberKey])
                        if (member.Buildable && (available is null || available(member))
                            && PartPalette.ListsInPaletteTab(member, tabs[tabIndex]))
                            memberParts.Add(member);
                    // Smallest size first.
                    memberParts.Sort((a, b) => PartSizeFamilies.StepOf(a).CompareTo(PartSizeFamilies.StepOf(b)));
                    foreach (var member in memberParts)
                        if (rowed.Add(PartChoice.From(member)))
                            section.Add(new Entry(member, tabs[tabIndex], true, memberKey, KeywordsOf(member), browseOrder++)
                            {
                                OwnRow = memberKey is not null,
                            });
                }
                browse.Add(new Section(tabs[tabIndex], section));
                continue;
            }
            foreach (var def in tabLists[tabIndex])
            {
                var key = FamilyKeyOf(def);
                section.Add(new Entry(def, tabs[tabIndex], true, key, KeywordsOf(def), browseOrder++)
                {
                    FamilySize = key is not null ? familySize.GetValueOrDefault(key, 1) : 1,
                });
            }
            browse.Add(new Section(tabs[tabIndex], section));
        }

        return new Index(browse, all, steps);

        // A part's size family, or null when it holds no rung of one.
        GroupKey? FamilyKeyOf(PartDef def)
        {
            var key = new GroupKey(def.Id, def.VariantKey);
            // members holds every part by (Id, VariantKey), so the lookup always finds the part's
            // own group.
            return PartSizeFamilies.HoldsRung(members[key], def) ? key : null;
        }

        // Keywords are worked out once per part choice.
        string[] KeywordsOf(PartDef def)
        {
            // The first part seen for a PartChoice supplies the keywords for every part with that
            // choice.
            if (!keywordCache.TryGetValue(PartChoice.From(def), out var words))
            {
                words = Keywords(def, tabs, tabLabel);
                keywordCache[PartChoice.From(def)] = words;
            }
            return words;
        }
    }

    /// An entry for a single part, with the keywords it has in the given tab.
    public static Entry ForPart(PartDef def, PaletteTab tab,
        Func<PaletteTab, string>? tabLabel = null) =>
        new(def, tab, true, null, Keywords(def, [tab], tabLabel ?? (_ => "")), 0);

    /// The positions of the rows a query matches, best first. A blank query
    /// matches no rows.
    public static List<int> MatchRows(IReadOnlyList<Entry> rows, string query)
    {
        var matched = new List<int>();
        // Order is set to each row's position so results map back to it, and the limit is
        // rows.Count so every match comes back.
        if (rows.Count == 0 || IsBlank(query)) return matched;
        var entries = new List<Entry>(rows.Count);
        for (var position = 0; position < rows.Count; position++)
        {
            var row = rows[position];
            entries.Add(new Entry(row.Def, row.Tab, true, null, row.Keywords, position));
        }
        foreach (var entry in Search(new Index([], entries, new Dictionary<GroupKey, int[]>()), query, rows.Count))
            matched.Add(entry.Order);
        return matched;
    }

    /// <summary>
    /// A query of only punctuation or marks is blank too.
    /// </summary>
    public static bool IsBlank(string? query) => Tokenize(query).Length == 0;

    // Scoring weights.
    private const int WholeNameBonus = 140;
    private const int NamePrefixBonus = 70;
    private const int ExactWord = 100;       // a name word equals the token
    private const int FirstWordBonus = 12;   // the name's first word starts with the first token
    private const int WordPrefix = 80;       // a name word starts with the token
    private const int SpanningWords = 45;    // the token runs across consecutive name words
    private const int KeywordExact = 40;     // a keyword equals the token, or the token is the entry's ladder size
    private const int KeywordPrefix = 30;
    private const int WordInfix = 25;        // the token sits inside a name word
    private const int Typo = 20;
    private const int PluralCost = 2;
    private const int PluralMinLength = 4;
    private const int TypoMinLength = 3;
    private const int LongTypoLength = 8;
    private const int SpanningTailLength = 3;

    /// Words that only say size. When a query finds nothing, it is tried again
    /// without them.
    private static readonly HashSet<string> SizeWords =
        new(StringComparer.Ordinal) { "small", "large", "big", "mini", "medium", "huge", "tiny" };

    /// Each ladder diameter as a query token, in ladder order.
    private static readonly string[] LadderTokens = LadderDiameterTokens();

    /// A size family: a catalogue id and a variant.
    internal sealed record GroupKey(string CatalogId, string VariantId);

    public sealed class Entry
    {
        internal readonly string Name;
        internal readonly string CompactName;
        internal readonly string[] NameWords;
        internal readonly string[] Keywords;
        internal readonly GroupKey? FamilyKey;

        public PartDef Def { get; }
        public PaletteTab Tab { get; }

        /// Listed in the palette right now.
        public bool InPalette { get; }

        internal bool OwnRow;

        /// How many search entries share this entry's size family.
        public int FamilySize { get; internal set; } = 1;
        internal int Order;

        /// How many ladder steps this size is from the family's recommended size.
        internal int StepDistance;

        internal Entry(PartDef def, PaletteTab tab, bool inPalette, GroupKey? familyKey,
            string[] keywords, int order)
        {
            Def = def;
            Tab = tab;
            InPalette = inPalette;
            FamilyKey = familyKey;
            Keywords = keywords;
            Order = order;
            NameWords = Tokenize(PartPalette.DisplayName(def));
            Name = string.Join(' ', NameWords);
            CompactName = string.Concat(NameWords);
        }
    }

    /// One tab's entries in browse order.
    public sealed class Section
    {
        public PaletteTab Tab { get; }
        public IReadOnlyList<Entry> Entries { get; }

        internal Section(PaletteTab tab, IReadOnlyList<Entry> entries)
        {
            Tab = tab;
            Entries = entries;
        }
    }

    public sealed class Index
    {
        public IReadOnlyList<Section> Browse { get; }
        public IReadOnlyList<Entry> All { get; }
        public int BrowseCount { get; }
        internal readonly Dictionary<GroupKey, int[]> PaletteSteps;
        internal readonly HashSet<string> NameVocabulary = new(StringComparer.Ordinal);

        internal Index(IReadOnlyList<Section> browse, IReadOnlyList<Entry> all, Dictionary<GroupKey, int[]> paletteSteps)
        {
            Browse = browse;
            All = all;
            PaletteSteps = paletteSteps;
            foreach (var entry in all)
                foreach (var word in entry.NameWords) NameVocabulary.Add(word);
            var count = 0;
            foreach (var section in browse) count += section.Entries.Count;
            BrowseCount = count;
        }
    }

    /// The entries a query finds, best first, at most `limit` of them.
    public static List<Entry> Search(Index index, string? query, int limit = 60)
    {
        var tokens = Tokenize(query);
        var matched = new List<Entry>();
        // A zero or negative limit finds nothing.
        if (tokens.Length == 0 || limit <= 0) return matched;
        // The query without its size words; null when that would leave nothing or change nothing.
        var nameWords = WithoutSizeWords(tokens);
        // Exact words first, then without the size words, then the same two with typos allowed.
        var hits = Collect(index, tokens, false);
        // Each fallback runs only when the step before found nothing. nameWords is null when the
        // query has no size words or only size words, and then those retries are skipped.
        if (hits.Count == 0 && nameWords is not null) hits = Collect(index, nameWords, false);
        if (hits.Count == 0) hits = Collect(index, tokens, true);
        if (hits.Count == 0 && nameWords is not null) hits = Collect(index, nameWords, true);
        // InPalette true sorts first because true compares above false. Order is the sorted
        // position from Build, so remaining ties follow tab and palette order.
        hits.Sort((a, b) =>
        {
            var byRank = b.Rank.CompareTo(a.Rank);
            if (byRank != 0) return byRank;
            var byPalette = b.Entry.InPalette.CompareTo(a.Entry.InPalette);
            return byPalette != 0 ? byPalette : a.Entry.Order.CompareTo(b.Entry.Order);
        });
        for (int shown = Math.Min(limit, hits.Count), part = 0; part < shown; part++)
            matched.Add(hits[part].Entry);
        return matched;
    }

    /// A matched entry: its word score, its rank with the name bonus added, and whether
    /// some word matched only inside a name word.
    private readonly record struct Hit(Entry Entry, int Words, int Rank, bool Infix);

    /// Scores every entry against all tokens. When some entry matched without an infix
    /// word, infix hits are dropped; each size family keeps only its best hit.
    private static List<Hit> Collect(
        Index index,
        string[] tokens,
        bool typos)
    {
        var joined = string.Concat(tokens);
        var phrase = string.Join(' ', tokens);
        var hits = new List<Hit>();
        var full = false; // some part matched without an infix word
        // Typo neighbours are looked up once per token, not once per entry.
        Dictionary<string, HashSet<string>>? typoMatches = typos ? new(StringComparer.Ordinal) : null;
        foreach (var entry in index.All)
        {
            var words = WordScore(index, entry, tokens, typoMatches, out var infix);
            if (words <= 0) continue;
            full |= !infix;
            // The name bonus goes into Rank only, which orders the results.
            hits.Add(new Hit(entry, words, words + NameBonus(entry, tokens[0], phrase, joined), infix));
        }
        // One hit per size family, in the place of the family's first hit.
        var kept = new List<Hit>();
        Dictionary<GroupKey, int>? heldBy = null;
        foreach (var hit in hits)
        {
            // Infix hits are dropped only when some entry matched with no infix token; if every
            // hit is infix, all of them stay.
            if (full && hit.Infix) continue;
            var family = hit.Entry.FamilyKey;
            // Parts outside a family, and members with a row of their own, stand for themselves.
            if (family is null || hit.Entry.OwnRow)
            {
                kept.Add(hit);
                continue;
            }
            // heldBy maps a family to its slot in kept, so a better member replaces the held one
            // in place and the family keeps the position of its first hit in index.All order.
            if (!(heldBy ??= []).TryGetValue(family, out var heldAt))
            {
                heldBy[family] = kept.Count;
                kept.Add(hit);
            }
            else if (NamesFamilyMemberBetter(hit, kept[heldAt])) kept[heldAt] = hit;
        }
        return kept;
    }

    /// Of two members of one family: the higher word score, else the one in the palette,
    /// else the one fewer steps from the recommended size.
    private static bool NamesFamilyMemberBetter(Hit candidate, Hit held)
    {
        // Only Words is compared, not Rank, so the name bonus never picks the member. A tie at
        // every step keeps the held hit.
        if (candidate.Words != held.Words) return candidate.Words > held.Words;
        if (candidate.Entry.InPalette != held.Entry.InPalette) return candidate.Entry.InPalette;
        return candidate.Entry.StepDistance < held.Entry.StepDistance;
    }

    /// How strongly the query names this part as a whole: the phrase is its name, the
    /// name starts with it, or the name's first word starts with the first token.
    private static int NameBonus(Entry entry, string firstToken, string phrase, string compactQuery)
    {
        // A whole-name match returns 140 on its own. The other path tops out at 82 (12 + 70), so
        // an exact name always outranks a name prefix on bonus.
        if (entry.Name == phrase) return WholeNameBonus;
        var lead = entry.NameWords.Length > 0
            && entry.NameWords[0].StartsWith(firstToken, StringComparison.Ordinal)
            ? FirstWordBonus
            : 0;
        // The prefix also counts with the spaces left out: "solidrocket".
        if (entry.Name.StartsWith(phrase, StringComparison.Ordinal)
            || entry.CompactName.StartsWith(compactQuery, StringComparison.Ordinal))
            lead += NamePrefixBonus;
        return lead;
    }

    /// The sum of each token's best score; zero when any token matches nothing.
    /// `infix` when some token matched no better than inside a name word.
    private static int WordScore(Index index, Entry entry, string[] tokens,
        Dictionary<string, HashSet<string>>? typoMatches, out bool infix)
    {
        var total = 0;
        infix = false;
        foreach (var token in tokens)
        {
            var best = TokenScore(index, entry, token);
            // Plural fallback for tokens of four or more letters ending in a single "s". "tanks"
            // also tries "tank", and "batteries" tries "battery" and "batterie", each at two
            // points below the stem's score. "glass" is left alone.
            if (token.Length >= PluralMinLength && token[^1] == 's' && token[^2] != 's')
            {
                // "ies" counts only past four letters, so "ties" strips to "tie".
                var stem = token.Length > PluralMinLength && token.EndsWith("ies", StringComparison.Ordinal)
                    ? token[..^3] + "y" : token[..^1];
                best = Math.Max(best, TokenScore(index, entry, stem) - PluralCost);
                // An "-ies" word also tries the plain "-s" stem.
                if (stem.Length < token.Length - 1)
                    best = Math.Max(best, TokenScore(index, entry, token[..^1]) - PluralCost);
            }
            // Typos are tried only for a token nothing else matched.
            if (best <= 0 && typoMatches is not null)
                best = TypoScore(index, entry, token, typoMatches);
            // Every token must match; one miss drops the entry.
            if (best <= 0) return 0;
            // Typo (20) and a plural-discounted infix (23) also fall at or under WordInfix, so
            // they mark the entry as infix too.
            if (best <= WordInfix) infix = true;
            total += best;
        }
        return total;
    }

    /// A token is a catalogue rung when it is a whole diameter from the ladder.
    private static int LadderStepOf(string token)
    {
        // A token that doesn't start with a digit can't be a diameter, so the scan is skipped.
        if (token.Length == 0 || !char.IsDigit(token[0])) return -1;
        for (var step = 0; step < LadderTokens.Length; step++)
            if (LadderTokens[step] == token) return step;
        return -1;
    }

    /// The best way the entry answers for a token: its ladder size, a name word (whole,
    /// leading, or inside), a run across name words, or a keyword.
    private static int TokenScore(Index index, Entry entry, string token)
    {
        // A diameter token that resolves to this member's own step scores 110, above an exact name
        // word (100), so "2" picks the member the palette puts at that rung. MatchRows passes an
        // empty step table, so its rows never score this way.
        if (entry.FamilyKey is { } family && LadderStepOf(token) is var stepIn and >= 0
            && index.PaletteSteps.TryGetValue(family, out var stepInPages) && stepInPages[stepIn] == PartSizeFamilies.StepOf(entry.Def))
            return 110;
        var best = 0;
        foreach (var name in entry.NameWords)
        {
            int score;
            if (name == token) score = ExactWord;
            else if (name.StartsWith(token, StringComparison.Ordinal)) score = WordPrefix;
            else if (name.Contains(token, StringComparison.Ordinal)) score = WordInfix;
            else continue;
            if (score > best) best = score;
        }
        // A prefix or exact name hit already beats any span (45) or keyword (40), so the rest is
        // skipped.
        if (best >= WordPrefix) return best;
        if (entry.FamilyKey is { } familyOverKeywords && LadderStepOf(token) is var stepOverKeyword and >= 0
            && index.PaletteSteps.TryGetValue(familyOverKeywords, out var stepOverPages) && stepOverPages[stepOverKeyword] == PartSizeFamilies.StepOf(entry.Def))
            best = Math.Max(best, KeywordExact);
        // "structuralgirder" runs across "structural" and "girder".
        if (SpansWords(entry.NameWords, token))
            best = Math.Max(best, SpanningWords);
        foreach (var keyword in entry.Keywords)
        {
            var value = keyword == token ? KeywordExact
                : keyword.StartsWith(token, StringComparison.Ordinal) ? KeywordPrefix : 0;
            if (value > best) best = value;
        }
        return best;
    }

    /// True when the token is whole name words in a row followed by the start of the next
    /// one: that whole next word, or at least three of its letters.
    private static bool SpansWords(string[] words, string token)
    {
        // start stops one short of the last word, so a span always covers at least two words.
        for (int start = 0; start < words.Length - 1; start++)
        {
            var covered = 0;
            for (int word = start; word < words.Length; word++)
            {
                var remaining = token.Length - covered;
                // With name words "structural" and "girder": "structuralgir" spans (three tail
                // letters), "structuralgi" does not (two), and "structuralgirder" does (the whole
                // word).
                if (remaining <= words[word].Length)
                {
                    if (word > start // one word's own hit is WordInfix's business, not this span
                        && words[word].AsSpan().StartsWith(token.AsSpan(covered), StringComparison.Ordinal)
                        && (remaining == words[word].Length || remaining >= SpanningTailLength))
                        return true;
                    break;
                }
                // The check above leaves the token with more characters than this word has, so
                // equality over the word's length means the word sits whole in the token.
                if (string.CompareOrdinal(token, covered, words[word], 0, words[word].Length) != 0) break;
                covered += words[word].Length;
            }
        }
        return false;
    }

    /// Typo when a word of the part's name is within one edit of the token (two for long
    /// tokens), or starts with something that is. The vocabulary is scanned once per token.
    static int TypoScore(Index index, Entry entry, string token,
        Dictionary<string, HashSet<string>> cache)
    {
        // Tokens under three characters, and numbers, are never fuzzed.
        if (token.Length < TypoMinLength || !char.IsLetter(token[0])) return 0;
        if (!cache.TryGetValue(token, out var near))
        {
            near = new HashSet<string>(StringComparer.Ordinal);
            // Tokens of eight or more characters allow two edits.
            var limit = token.Length >= LongTypoLength ? 2 : 1;
            // A word's start, cut to the token's length, counts too.
            foreach (var word in index.NameVocabulary)
            {
                // For a name word "parachute", "paarch" is too short (a length gap of 3) but one
                // swap from "parach", its first six letters, so it still counts. The vocabulary
                // holds only name words, so keywords never match by typo.
                var clipped = word.AsSpan(0, Math.Min(word.Length, token.Length));
                if (EditDistance(token, word, limit) <= limit || clipped.Length != word.Length
                    && EditDistance(token, clipped, limit) <= limit)
                    near.Add(word);
            }
            // The cache lives for one Collect call, so each token scans the vocabulary once for
            // all entries.
            cache[token] = near;
        }
        foreach (var name in entry.NameWords)
            if (near.Contains(name)) return Typo;
        return 0;
    }

    /// Damerau-Levenshtein (optimal string alignment) with an early out: distances past
    /// `limit` come back as `limit + 1`, which keeps the per-word scan cheap.
    internal static int EditDistance(ReadOnlySpan<char> a, ReadOnlySpan<char> b, int limit)
    {
        // A length gap beyond limit needs more than limit inserts or deletes, so no table is
        // built.
        if (Math.Abs(a.Length - b.Length) > limit) return limit + 1;
        int width = b.Length + 1;
        // Up to 128 columns, the three rows (384 ints) go on the stack; longer words use the heap.
        Span<int> rows = width <= 128 ? stackalloc int[width * 3] : new int[width * 3];
        Span<int> before = rows[..width], above = rows.Slice(width, width), current = rows.Slice(width * 2, width);
        // before is read only from row 2 on, when the rotation has put row 0 in it.
        for (var column = 0; column <= b.Length; column++) above[column] = column;
        for (var row = 1; row <= a.Length; row++)
        {
            current[0] = row;
            var best = current[0];
            for (var column = 1; column <= b.Length; column++)
            {
                var cost = a[row - 1] == b[column - 1] ? 0 : 1;
                var value = Math.Min(Math.Min(above[column] + 1, current[column - 1] + 1), above[column - 1] + cost);
                // A transposition costs one edit: "girdre" is one swap from "girder".
                if (row > 1 && column > 1 && a[row - 1] == b[column - 2] && a[row - 2] == b[column - 1])
                    value = Math.Min(value, before[column - 2] + 1);
                current[column] = value;
                if (value < best) best = value;
            }
            // Once a whole row is past limit, the result is reported as limit + 1.
            if (best > limit) return limit + 1;
            // Three rolling rows: the transposition check reads two rows back.
            var spare = before;
            before = above;
            above = current;
            current = spare;
        }
        // After the last rotation the final row sits in above. With an empty a that is row 0,
        // which gives b.Length.
        return above[b.Length];
    }

    // Split a query or a name into lowercase words without accents. A decimal number keeps
    // its point (a comma becomes one) and loses trailing zeros.
    internal static string[] Tokenize(string? text)
    {
        if (string.IsNullOrWhiteSpace(text)) return [];
        // FormD splits an accented letter into its base letter and a mark, and the marks are
        // skipped, so "é" becomes "e".
        var decomposed = text.Normalize(NormalizationForm.FormD);
        var words = new List<string>();
        var word = new StringBuilder();
        var wordIsNumber = false;
        var wordIsTag = false;
        void Flush()
        {
            // Only numbers with a point lose trailing zeros: "2.50" becomes "2.5" and "3.0"
            // becomes "3", but "100" stays.
            if (wordIsNumber && word.ToString().Contains('.'))
            {
                while (word.Length > 0 && word[^1] == '0') word.Length--;
                while (word.Length > 0 && word[^1] == '.') word.Length--;
            }
            if (word.Length > 0) words.Add(word.ToString());
            word.Clear();
            wordIsTag = false;
        }
        for (var index = 0; index < decomposed.Length; index++)
        {
            var character = decomposed[index];
            if (CharUnicodeInfo.GetUnicodeCategory(character) == UnicodeCategory.NonSpacingMark) continue;
            if (char.IsDigit(character))
            {
                // A lone letter followed by digits stays one word, like "v2".
                if (wordIsTag || (word.Length == 1 && !wordIsNumber
                    && (index < 2 || !char.IsLetterOrDigit(decomposed[index - 2]))))
                {
                    wordIsTag = true;
                    word.Append(character);
                    continue;
                }
                // Otherwise letters and digits are separate words, and a run of digits is one word.
                if (word.Length > 0 && !wordIsNumber) Flush();
                wordIsNumber = true;
                word.Append(character);
            }
            else if (char.IsLetter(character))
            {
                // A letter after a number or tag starts a new word: "2m" is "2" and "m".
                if (word.Length > 0 && (wordIsNumber || wordIsTag)) Flush();
                wordIsNumber = false;
                word.Append(char.ToLowerInvariant(character));
            }
            else if ((character == '.' || character == ',') && wordIsNumber && word.Length > 0
                && index + 1 < decomposed.Length && char.IsDigit(decomposed[index + 1]))
                word.Append('.');
            else Flush();
        }
        Flush();
        return words.ToArray();
    }

    // Words a part answers for besides its name: the labels of the tabs that list it, its
    // tags, id and dimensions, and words for what it does.
    private static string[] Keywords(PartDef def, List<PaletteTab> tabs,
        Func<PaletteTab, string>? tabLabel)
    {
        var words = new HashSet<string>(StringComparer.Ordinal);
        void add(string text) { foreach (var word in Tokenize(text)) words.Add(word); }

        foreach (var tab in tabs)
            if (PartPalette.ListsInPaletteTab(def, tab)) add(tabLabel?.Invoke(tab) ?? "");
        foreach (var tag in def.Tags) add(SplitCamelCase(tag)); // "SECommand" is "SE" + "Command"
        add(def.Id.Replace('_', ' '));
        // "0.##" gives "2" for 2 and "1.25" for 1.25, the same forms a typed number tokenizes to.
        add(def.Width.ToString("0.##", CultureInfo.InvariantCulture));
        add(def.Height.ToString("0.##", CultureInfo.InvariantCulture));

        // Crew species return early and get none of the function words below.
        if (CrewSpecies.IsSpecies(def.Id))
        {
            add("crew astronaut eva suit");
            return Sorted(words);
        }
        if (def.Command is not null)
            add(def.Command.RequiresCrew ? "command seat"
                : def.CrewCapacity > 0 ? "command capsule pod cockpit crew cabin"
                : def.Command.RequiresBattery ? "command probe core drone dish antenna"
                : "command probe core drone");
        // Escape towers have an engine but get only the escape words.
        if (def.Engine is not null && def.LaunchEscape is null)
        {
            // The fuel type adds its enum name as one lowercased word, since Tokenize does not
            // split on case.
            add("engine rocket motor thruster propulsion " + def.Engine.FuelType);
            if (def.Engine.FuelType == FuelType.Solid) add("solid booster srb srm");
            if (def.Engine.FuelType == FuelType.Nuclear) add("nuke");
            // An engine that needs air and isn't a propeller is a jet.
            if (def.Engine.NeedsMedium && def.LayeredArt?.LayerKind != "propellerSpin")
                add("jet air breathing");
            else if (PartPalette.EngineRoleLabel(def)?.StartsWith("Booster", StringComparison.Ordinal) == true)
                add("booster lifter");
        }
        if (def.LayeredArt?.LayerKind == "propellerSpin") add("propeller prop");
        if (def.Category == PartCategory.Fuel && !PartPalette.IsMaterialBin(def))
            add("tank fuel propellant");
        if (def.Rcs is not null) add("rcs thruster attitude control");
        if (def.Parachute is not null) add("parachute chute recovery landing");
        if (def.HeatShield is not null) add("heat shield reentry ablator");
        if (def.LaunchEscape is not null) add("launch escape abort tower les");
        if (def.FlightTermination is not null) add("flight termination fts self destruct");
        if (def.ActsAsSeparator) add("separator decoupler stage staging");
        if (def.Fin is not null) add("fin stabilizer aero");
        if (def.Fairing is not null) add("fairing payload shroud cargo bay");
        if (def.Wheel is not null) add("wheel rover drive");
        if (def.Drill is not null) add("drill dig excavate mining");
        if (def.Docking is not null) add("dock docking port");
        if (def.Hinge is not null) add("hinge joint servo rotate rotor motor");
        if (def.Piston is not null) add("piston joint actuator extend");
        if (def.Grabber is not null) add("grabber claw grab");
        if (def.Rope is not null) add("rope cable tether");
        if (def.Winch is not null) add("winch cable reel");
        if (def.Sail is not null) add("solar sail sunlight photon propulsion fuel free");
        if (def.Solar is not null) add("solar panel power electricity");
        if (def.Radioisotope is not null) add("rtg radioisotope generator power electricity");
        if (def.Bomb is not null) add("bomb explosive weapon");
        if (def.Laser is not null) add("laser cannon weapon");
        if (def.Wing is not null) add("wing lift aircraft plane");
        if (def.Ballast is not null) add("ballast weight mass");
        if (def.Balloon is not null) add("balloon aerostat lift float helium hydrogen gas");
        if (def.Storage is not null) add("storage cargo container crate box spares inventory");
        // Reaction wheels and batteries among the parts that are neither solar nor radioisotope.
        if (def.Category == PartCategory.Power && def.Solar is null && def.Radioisotope is null)
        {
            if (def.ReactionWheelTorque > 0) add("reaction wheel gyro sas torque attitude control");
            else if (PartPalette.IsDedicatedBattery(def)) add("battery power electricity");
        }
        AddColonyKeywords(def, add);
        if (def.Category == PartCategory.Habitation) add("habitat crew station module");
        if (PartPalette.IsLandingLeg(def)) add("landing leg gear");
        if (PartPalette.IsNoseCone(def)) add("nose cone aero");
        // This runs last so that "truss" from any earlier source (tab label, tag, id) brings in
        // its synonyms.
        if (words.Contains("truss")) add("strut beam girder frame");

        return Sorted(words);
    }

    // Colony parts and material bins: words for what each one does, and the resource
    // a warehouse or bin holds.
    private static void AddColonyKeywords(PartDef def, Action<string> add)
    {
        var bin = PartPalette.IsMaterialBin(def);
        if (!bin && !PartPalette.IsColonyPart(def)) return;
        add("colony base resource");
        if (def.Extractor is not null)
            add("mine mining rig ore extractor excavate");
        // Fuel warehouses get depot words; the others name their resource.
        if (def.Warehouse is { } warehouse)
            add(warehouse.Resource == ResourceKind.Fuel ? "storage depot fuel propellant"
                : "storage warehouse ore material " + ResourceWord(warehouse.Resource));
        if (def.Telescope is not null)
            add("telescope survey observatory deep space stars");
        if (def.GeoScanner is not null)
            add("scanner survey geo ore orbit prospect");
        if (def.Anchor is not null)
            add("anchor ground stake pin hold");
        if (def.LaunchPad is not null)
            add("pad launch site");
        // A bin's resource comes from its tank's CustomFuel; a value that doesn't parse adds no
        // bin words.
        if (bin && ResourceKinds.TryParse(def.Tank.CustomFuel, out var binKind))
            add("bin storage crate ore material " + ResourceWord(binKind));
    }

    // Spelled words, not enum names: "rare elements" reads, "RareElement" is not a keyword.
    private static string ResourceWord(ResourceKind kind) => kind switch
    {
        ResourceKind.Metal => "metal",
        ResourceKind.Rare => "rare elements",
        ResourceKind.Exotic => "exotic matter",
        _ => "fuel",
    };

    private static string[] Sorted(HashSet<string> words)
    {
        var sorted = new string[words.Count];
        words.CopyTo(sorted);
        Array.Sort(sorted, StringComparer.Ordinal);
        return sorted;
    }

    private static string[] LadderDiameterTokens()
    {
        var tokens = new string[PartSizeLadder.Count];
        for (var step = 0; step < tokens.Length; step++)
            tokens[step] = Tokenize(PartSizeLadder.DiametersMetres[step]
                .ToString("0.0#", CultureInfo.InvariantCulture))[0];
        return tokens;
    }

    /// The tokens without size words. Null when there were none, or when the query
    /// was nothing but size words.
    private static string[]? WithoutSizeWords(string[] tokens)
    {
        var names = new List<string>(tokens.Length);
        foreach (var token in tokens)
            if (!SizeWords.Contains(token)) names.Add(token);
        // "big tank" gives ["tank"]; "tank" and "big" both give null.
        return names.Count > 0 && names.Count < tokens.Length ? [.. names] : null;
    }

    private static string SplitCamelCase(string text)
    {
        var spaced = new StringBuilder(text.Length + 4);
        for (var index = 0; index < text.Length; index++)
        {
            // A space goes in only where a lowercase letter meets an uppercase one: "FuelTank"
            // becomes "Fuel Tank".
            if (index > 0 && char.IsUpper(text[index]) && char.IsLower(text[index - 1]))
                spaced.Append(' ');
            spaced.Append(text[index]);
        }
        return spaced.ToString();
    }
}
