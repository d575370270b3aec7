using GarleZa.Core.Rocket.Decal;
using System.Security.Cryptography;

namespace GarleZa.Core.Sim;

/// <summary>
/// The world's embedded flag-picture library, content-addressed by its PNG's
/// SHA-256.
/// <para>
/// Identical pictures share one hash, so standards that share a picture
/// store it once. A designer provides the <c>picture:</c> id; the hash is
/// content, not a choice.
/// </para>
/// </summary>
public sealed class FlagPictureStore
{
    /// <summary>The prefix of a designer-made picture's id.</summary>
    public const string IdPrefix = "picture:";

    /// <summary>
    /// A SHA-256's hex length. The store only ever hashes — it never
    /// truncates — because two different pictures MUST be two different
    /// regions: a short hash turns that hard guarantee into a birthday-bound
    /// hope, and a collision would hand one designer another's decal.
    /// </summary>
    public const int HashChars = 64;

    /// <summary>The largest accepted PNG edge, matching the decal exporter.</summary>
    public const int MaxEdgePixels = 256;

    /// <summary>The largest stored PNG (bytes).</summary>
    public const int MaxPngBytes = 65536;

    /// <summary>The smallest accepted PNG edge.</summary>
    public const int MinEdgePixels = 8;

    /// <summary>The largest number of DISTINCT pictures one world stores.</summary>
    public const int MaxPictures = 16;

    /// <summary>
    /// The largest accepted base64 picture payload, in CHARACTERS, before the
    /// codec decodes it, so an oversized payload is refused before it is
    /// decoded into memory. 4·⌈MaxPngBytes/3⌉ admits exactly the largest
    /// accepted PNG — tighter, and legitimate 64 KiB flags would refuse.
    /// </summary>
    public const int MaxBase64Chars = ((MaxPngBytes + 2) / 3) * 4;

    /// <summary>
    /// The id prefix of a SHARED library entry. A plant carrying such an id
    /// keeps no picture id on the flag (see <see cref="PlantableId"/>).
    /// </summary>
    public const string LibraryIdPrefix = "import:";

    /// <summary>
    /// Bumped by every add, clear and install that changes the stored pictures. Re-asserting a
    /// picture already stored leaves it unchanged.
    /// </summary>
    public int Revision { get; private set; }

    /// <summary>Pictures held by this world.</summary>
    public int Count => _order.Count;

    /// <summary>Every held picture's hash, oldest first, for the manifest.</summary>
    public IReadOnlyList<string> Hashes => _order;

    /// <summary>Id of the picture with this hash.</summary>
    public static string IdFor(string hash) => IdPrefix + hash;

    /// <summary>
    /// The id a plant may carry on a flag: null when unset, LIBRARY-sourced,
    /// or a <c>picture:</c> id that is not well-formed; otherwise the
    /// proposed id unchanged.
    /// </summary>
    public static string? PlantableId(string? flagDecalId)
    {
        if (flagDecalId == null) return null;
        // A library id is dropped whatever follows the prefix.
        if (flagDecalId.StartsWith(LibraryIdPrefix, StringComparison.Ordinal))
            return null;
        // Only a picture id with a malformed hash is dropped. Ids with any other prefix pass
        // through unchanged.
        if (IsPictureId(flagDecalId) && !TryHashOf(flagDecalId, out _)) return null;
        return flagDecalId;
    }

    /// <summary>Whether an id names a designer-made flag (a <c>picture:</c> id).</summary>
    public static bool IsPictureId(string? flagDecalId)
        => flagDecalId != null && flagDecalId.StartsWith(IdPrefix, StringComparison.Ordinal);

    /// <summary>Whether a string is a full SHA-256 hex digest.</summary>
    public static bool IsHash(string? text)
    {
        // Lowercase hex only, because HashOf lowercases its output. An uppercase digest never
        // matches a stored key under ordinal comparison.
        if (text == null || text.Length != HashChars) return false;
        foreach (char c in text)
            if (!((c is >= '0' and <= '9') || (c is >= 'a' and <= 'f'))) return false;
        return true;
    }

    /// <summary>The hash a picture id names, or false when it names none.</summary>
    public static bool TryHashOf(string? flagDecalId, out string hash)
    {
        // The out value is "" on every false return.
        hash = "";
        if (!IsPictureId(flagDecalId)) return false;
        // IsPictureId has ruled out null, so the text after the prefix is the candidate hash.
        var candidate = flagDecalId![IdPrefix.Length..];
        if (!IsHash(candidate)) return false;
        hash = candidate;
        return true;
    }

    /// <summary>The SHA-256 hex of PNG bytes.</summary>
    public static string HashOf(ReadOnlySpan<byte> png)
        => Convert.ToHexString(SHA256.HashData(png)).ToLowerInvariant();

    /// <summary>
    /// Validates a base64 PNG without storing it — the structured-error gate
    /// that runs BEFORE a picture joins a staged save, so a rejected plant
    /// leaves the world untouched.
    /// </summary>
    public static bool TryValidate(string? base64, out string hash, out string? error)
    {
        hash = "";
        error = null;
        // Bound the ENCODED text first: the codec decodes the whole token
        // into a byte array, so rejecting only after decoding lets one small
        // accepted PNG cost a payload-sized round array (bd TlfX).
        if (string.IsNullOrEmpty(base64) || base64.Length > MaxBase64Chars)
        {
            // A null or empty payload also gets the size message.
            error = Loc.T("That flag picture is too large.");
            return false;
        }
        // Passing the length bound means at most (65536 + 2) / 3 = 21846 groups of 4, or 87,384
        // characters.
        byte[] bytes;
        // Only FormatException (bad characters or padding) becomes a structured error. Other
        // exceptions propagate.
        try { bytes = Convert.FromBase64String(base64); }
        catch (FormatException) { error = Loc.T("That flag picture is not a valid image."); return false; }
        // 87,384 characters can decode to 21846·3 = 65,538 bytes, so the byte cap is checked again
        // here. Edges must lie between 8 and 256 inclusive.
        if (bytes.Length == 0 || bytes.Length > MaxPngBytes
            || !DecalPngHeader.TryRead(bytes, out var width, out var height)
            || width < MinEdgePixels || height < MinEdgePixels
            || width > MaxEdgePixels || height > MaxEdgePixels)
        {
            error = Loc.T("That flag picture is not a PNG of a size flags can use.");
            return false;
        }
        // Hashed from the BYTES that were measured, so the measurement and
        // the identity cannot diverge.
        hash = HashOf(bytes);
        return true;
    }

    /// <summary>Whether a picture is stored under a hash.</summary>
    public bool Contains(string hash) => _pngByHash.ContainsKey(hash);

    /// <summary>The exact base64 stored under a hash.</summary>
    public bool TryGet(string hash, out string base64)
    {
        if (_pngByHash.TryGetValue(hash, out var stored)) { base64 = stored; return true; }
        base64 = "";
        return false;
    }

    /// <summary>
    /// Durable mutation identity: a fresh reference-type token minted at
    /// each add, install or clear that changes the stored pictures, never
    /// when a picture already stored is re-asserted.
    /// </summary>
    private object _mutationIdentity = new();
    internal object MutationIdentity => _mutationIdentity;

    /// <summary>
    /// Validates a picture and stores it under its content hash, returning
    /// that hash — or an error when it is invalid or the library's picture
    /// cap would be exceeded. Before a new picture would exceed the cap,
    /// pictures none of <paramref name="flags"/> references are dropped.
    /// </summary>
    public bool TryAdd(string base64, IReadOnlyList<PlantedFlag> flags,
                       out string hash, out string? error)
    {
        // A picture that fails validation never reaches Keep, so the pictures, Revision and
        // identity stay untouched.
        if (!TryValidate(base64, out hash, out error)) return false;
        return Keep(hash, base64, flags, out error); // Keep minted a fresh identity on a genuinely new picture (byte-identical re-assert kept the token).
    }

    /// <summary>
    /// Stores a provided picture under the hash it claims. A picture whose
    /// content hashes to a different name is refused, never relabeled.
    /// </summary>
    public bool TryAddClaimed(string claimedHash, string base64,
                              IReadOnlyList<PlantedFlag> flags,
                              out string? error)
    {
        if (!TryValidate(base64, out var hash, out error)) return false;
        // Ordinal comparison: a claimed hash in uppercase never matches the lowercase computed
        // hash.
        if (!string.Equals(hash, claimedHash, StringComparison.Ordinal))
        {
            error = Loc.T("That flag picture does not match its name.");
            return false;
        }
        return Keep(hash, base64, flags, out error);
    }

    /// <summary>
    /// Shared intake for <see cref="TryAdd"/> and <see cref="TryAddClaimed"/>:
    /// a hash already stored is accepted as is; a genuinely NEW picture with
    /// the cap full first drops unreferenced pictures and is refused
    /// (nothing stored) when still full.
    /// </summary>
    /// <param name="flags">
    /// The planted flags whose pictures must survive pruning.
    /// </param>
    private bool Keep(string hash, string base64, IReadOnlyList<PlantedFlag> flags,
                      out string? error)
    {
        error = null;
        // A stored hash is accepted without checking the cap. The base64 already stored, the
        // order, Revision and identity are all kept.
        if (_pngByHash.ContainsKey(hash)) return true;
        var newMinted = new object();
        // Pruning runs only when the cap is reached, so unreferenced pictures stay stored until
        // room is needed.
        if (_order.Count >= MaxPictures) DropUnused(flags);
        if (_order.Count >= MaxPictures)
        {
            error = Loc.F("This world already has {0} different flag pictures.", MaxPictures);
            return false;
        }
        // The dictionary and the order list grow together. Count and Hashes read the list.
        _pngByHash.Add(hash, base64);
        _order.Add(hash);
        _mutationIdentity = newMinted;
        Revision++;
        return true;
    }

    /// <summary>
    /// Drops every picture none of the planted flags references. Ids are
    /// authoritative: uppercase or malformed <c>picture:</c> strings are
    /// never normalized into a stored picture — they simply do not reference
    /// it.
    /// </summary>
    private void DropUnused(IReadOnlyList<PlantedFlag> flags)
    {
        // Walks backwards so RemoveAt(i) never shifts an index still to be visited. Survivors keep
        // their oldest-first order.
        for (int i = _order.Count - 1; i >= 0; i--)
        {
            var referenced = false;
            for (int j = 0; j < flags.Count && !referenced; j++)
                referenced = TryHashOf(flags[j].FlagDecalId, out var k) && k == _order[i];
            if (!referenced)
            {
                _pngByHash.Remove(_order[i]);
                _order.RemoveAt(i);
            }
        }
    }

    public void Clear()
    {
        // Clearing an ALREADY-empty store is a true no-op (no identity churn).
        if (_order.Count == 0) return;
        // Revision and identity change only when something was actually cleared.
        var minted = new object();
        _pngByHash.Clear();
        _order.Clear();
        _mutationIdentity = minted;
        Revision++;
    }

    /// <summary>
    /// Ordinal keys: two hashes that differ only in case are never merged.
    /// </summary>
    private Dictionary<string, string> _pngByHash = new(StringComparer.Ordinal);
    private List<string> _order = new();

    /// <summary>
    /// Copy of this store's current pictures and their order. Never aliases
    /// the live store.
    /// </summary>
    internal sealed class PreparedRoot
    {
        internal readonly Dictionary<string, string> Pictures;
        internal readonly List<string> Order;
        internal PreparedRoot(Dictionary<string, string> pictures, List<string> order)
        {
            Pictures = pictures;
            Order = order;
        }
    }

    /// <summary>
    /// Fresh copies of the dictionary and the list, so later changes to the live store do not reach
    /// the captured root.
    /// </summary>
    internal PreparedRoot CapturePreparedRoot() => new(
        new Dictionary<string, string>(_pngByHash, StringComparer.Ordinal),
        new List<string>(_order));

    /// <summary>
    /// Installs a prepared copy's pictures and order, taking the given
    /// mutation identity.
    /// </summary>
    internal void InstallPreparedRoot(PreparedRoot root, object identity)
    {
        // The store takes the root's own collections, not copies, so it shares them with that root
        // from here on.
        _pngByHash = root.Pictures;
        _order = root.Order;
        _mutationIdentity = identity;
        // Bumped on every install, even when the installed pictures equal the current ones.
        Revision++;
    }
}
