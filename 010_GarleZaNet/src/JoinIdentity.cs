using System.Security.Cryptography;
using System.Text;

namespace GarleZa.Net;

/// <summary>
/// Proof of control of a per-instance public key: the player names a seat,
/// signs a fresh nonce, and the host verifies the answer.
///
/// This file is the byte contract between client and host: the client signs
/// with these helpers and the host verifies with them.
///
/// Everything here fails closed. A malformed key is no instance; a malformed
/// signature verifies false.
/// </summary>
public static class JoinIdentity
{
    public const string ChallengeType = "identity_challenge";
    public const string ProofType = "identity_proof";

    /// <summary>The lobby-wire field carrying the claim on a join seat.</summary>
    public const string KeyField = "identityKey";

    /// <summary>
    /// The prefix of an identity derived from a key. It carries no more
    /// authority than the display name beside it.
    /// </summary>
    public const string KeyIdentityPrefix = "key-";

    /// <summary>
    /// SPKI DER of an ECDSA P-256 public key: 91 bytes, base64 124 characters.
    /// The bound rejects hostile megabyte claims before a single byte decodes.
    /// </summary>
    internal const int MaximumKeyChars = 256;

    /// <summary>
    /// Raw R||S for P-256: 64 bytes, base64 88 characters.
    /// </summary>
    internal const int MaximumSignatureChars = 128;

    /// <summary>The longest identity text accepted.</summary>
    internal const int MaximumIdentityChars = 128;

    /// <summary>Fresh per attempt; uniqueness is what stops a recorded answer replaying.</summary>
    internal const int MaximumNonceChars = 64;

    /// <summary>
    /// Part of every signed payload. Client and host must use the same text, or every proof fails.
    /// </summary>
    private const string Context = "garleza-mp-join-1";

    /// <summary>The instance identity a proven key speaks as.</summary>
    /// <remarks>
    /// Stable across sessions (it is derived from the key), and derived rather
    /// than trusted.
    /// </remarks>
    public static string? KeyIdentity(string publicKeySpki)
    {
        // Undecodable or oversized keys yield no identity rather than an exception.
        if (!TryDecode(publicKeySpki, MaximumKeyChars, out var spki))
            return null;
        var hash = SHA256.HashData(spki);
        // The first 16 bytes of SHA-256 as lowercase hex, giving "key-" followed by 32 characters.
        return KeyIdentityPrefix + Convert.ToHexString(hash, 0, 16).ToLowerInvariant();
    }

    /// <summary>
    /// A fresh challenge nonce as wire text — 256 bits, so a recorded answer
    /// cannot replay against a later challenge.
    /// </summary>
    public static string NewNonce() => Convert.ToBase64String(RandomNumberGenerator.GetBytes(32));

    /// <summary>The exact bytes a key signs for one challenge and one claimed name.</summary>
    /// <remarks>
    /// Context-prefixed so an answer is good only here, for this name: lifting
    /// the nonce to impersonate another seat changes the message and the
    /// signature fails.
    /// </remarks>
    internal static byte[] Payload(string nonce, string identity)
        => Encoding.UTF8.GetBytes(Context + "\n" + nonce + "\n" + identity);

    /// <summary>
    /// False for text the claim cannot represent: null, empty, too long, padded,
    /// or containing a line break.
    /// </summary>
    public static bool IsWellFormedIdentity(string? identity)
        => identity is { Length: > 0 and <= MaximumIdentityChars }
            && identity.Trim() == identity && !identity.Contains('\n');

    /// <summary>
    /// Verifies a challenge answer. Any failure to read either value is false,
    /// never an exception: both arrived from a peer that has not proven
    /// anything yet, and "cannot decode" means "not proven".
    /// </summary>
    public static bool Verify(string? publicKeySpki, string? identity, string? nonce, string? signature)
    {
        // Cheap length and shape checks run before any base64 decoding or key import.
        if (!IsWellFormedIdentity(identity) || nonce is not { Length: > 0 and <= MaximumNonceChars })
            return false;
        if (!TryDecode(publicKeySpki, MaximumKeyChars, out var spki) ||
            !TryDecode(signature, MaximumSignatureChars, out var raw))
        {
            return false;
        }

        try
        {
            using var ecdsa = ECDsa.Create();
            // Trailing bytes after the SPKI structure and keys of any size but 256 bits are
            // rejected.
            ecdsa.ImportSubjectPublicKeyInfo(spki, out int read);
            if (read != spki.Length || ecdsa.KeySize != 256) return false;
            // The signature must be raw fixed-width R||S (64 bytes), not DER.
            return ecdsa.VerifyData(Payload(nonce, identity), raw,
                                    HashAlgorithmName.SHA256,
                                    DSASignatureFormat.IeeeP1363FixedFieldConcatenation);
        }
        catch (Exception e) when (e is CryptographicException or ArgumentException
                                    or FormatException or PlatformNotSupportedException)
        {
            return false;
        }
    }

    /// <summary>Whether a name has the form of a key-derived identity.</summary>
    public static bool IsKeyIdentity(string identity)
        => identity.StartsWith(KeyIdentityPrefix, StringComparison.Ordinal);

    private static bool TryDecode(string? text, int maximumChars, out byte[] bytes)
    {
        bytes = Array.Empty<byte>();
        // Length is checked before decoding, so oversized text is never decoded.
        if (text is not { Length: > 0 } || text.Length > maximumChars) return false;
        try { bytes = Convert.FromBase64String(text); }
        catch (FormatException) { return false; }
        // Text that decodes to zero bytes counts as a failure.
        return bytes.Length > 0;
    }
}

/// <summary>
/// A signing key held by the client: the SPKI export names the instance, and
/// the signer answers challenges without the private key leaving its store.
/// </summary>
public sealed class JoinSigner
{
    /// <summary>
    /// Given the exact payload bytes. To verify, it must return a raw R||S P-256 signature over
    /// SHA-256 of them.
    /// </summary>
    private readonly Func<byte[], byte[]> _sign;

    public JoinSigner(string publicKeySpki, Func<byte[], byte[]> sign)
    {
        // Stored as given; KeyIdentity and Verify read it as base64 SPKI.
        PublicKeySpki = publicKeySpki;
        _sign = sign;
    }

    public string PublicKeySpki { get; }

    /// <summary>Signs the payload for one nonce and one claimed identity, as base64.</summary>
    public string Sign(string nonce, string identity)
        => Convert.ToBase64String(_sign(JoinIdentity.Payload(nonce, identity)));
}
