using System;
using System.Globalization;

namespace GarleZa.Core.Sim
{
    /// <summary>
    /// The deterministic version-id family for one edited vessel. A derived id is
    /// the source's STEM followed by a "-" suffix, so every derivation of one
    /// source shares that stem. Short source ids are their own stem; long ones
    /// collapse to a bounded head plus a hash, so derived ids stay bounded no
    /// matter how often a design is re-derived.
    ///
    /// Ids are sim identity that several callers key on, so the stem math lives
    /// in this one implementation every caller shares.
    /// </summary>
    internal static class DerivedVesselId
    {
        /// <summary>
        /// Longest source id used verbatim as a stem. Longer ids collapse to a
        /// bounded head plus a hash (see <see cref="Stem"/>).
        /// </summary>
        internal const int MaxStemLength = 48;

        // Collapsed stem = 24 chars + "~" + 8 fnv hex = 33.
        private const int HeadLength = 24;
        private const char HashMarker = '~';

        /// <summary>
        /// The stem derivations key off (the text before the "-" suffix): a
        /// bounded form of <paramref name="sourceId"/>. A source id within
        /// <see cref="MaxStemLength"/> answers itself byte-for-byte. A longer
        /// source collapses to its first 24 chars (23 when that would split a
        /// surrogate pair), a "~" and the FNV-1a hash of the whole id.
        /// </summary>
        internal static string Stem(string sourceId)
        {
            // A collapsed stem is 33 chars, under this limit, so stemming a stem returns it
            // unchanged.
            if (sourceId.Length <= MaxStemLength)
            {
                return sourceId;
            }

            int escape = HeadLength;
            // Index 23 is the last head char; if it opens a surrogate pair, cutting at 24 would
            // leave a lone high surrogate.
            if (char.IsHighSurrogate(sourceId[escape - 1]))
            {
                escape--;
            }

            // x8 zero-pads, so the hash is always 8 hex digits and a collapsed stem always 33
            // chars. Hashing the whole id keeps long ids that share a head apart.
            return sourceId.Substring(0, escape) + HashMarker + Fnv1a(sourceId).ToString("x8", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// The lineage test: a candidate id is a derivation of the source when it
        /// is the source's own stem followed by a "-" and at least nothing less
        /// than that separator. Stem equality, not source-id equality, so every
        /// generation of one lineage matches.
        /// </summary>
        internal static bool IsMintedFrom(string candidateId, string sourceId)
        {
            string stem = Stem(sourceId);
            // The length test keeps the index in range, and an id equal to the stem is not a
            // derivation. The ordinal match ignores culture.
            return candidateId.Length > stem.Length
                && candidateId[stem.Length] == '-'
                && candidateId.StartsWith(stem, StringComparison.Ordinal);
        }

        /// <summary>32-bit FNV-1a over the id text. Deterministic across hosts and
        /// .NET runtimes (string.GetHashCode is randomized), fixed constants.</summary>
        internal static uint Fnv1a(string value)
        {
            uint hash = 2166136261u;
            for (int i = 0; i < value.Length; i++)
            {
                // Hashes UTF-16 code units, not bytes. unchecked makes the multiply wrap mod 2^32
                // even in a checked build.
                hash = unchecked((hash ^ value[i]) * 16777619u);
            }

            return hash;
        }
    }
}
