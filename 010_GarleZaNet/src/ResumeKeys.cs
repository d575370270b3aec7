using System;
using System.Security.Cryptography;
using System.Text;

namespace GarleZa.Net;

/// <summary>
/// The one-way proof of the address a player resumes from, and its spelling.
/// </summary>
/// <remarks>
/// <para>
/// The proof of who is resuming is the address they resume from. Storing the
/// address itself ties nothing to the caller: a hand-written request from
/// anywhere could name it. A proof is HMAC-SHA256 under a secret that never
/// leaves the host, so the proof can be recomputed from an address by the host,
/// and is useless to anyone who copies it out.
/// </para>
/// <para>
/// Both sides form it here, so the spelling cannot drift between them.
/// </para>
/// </remarks>
public static class ResumeKeys
{
    /// <summary>
    /// What every resume key is derived from, so a format change is visible
    /// here in one place.
    /// </summary>
    private const string Purpose = "garleza-multiplayer-resume\n";

    /// <summary>
    /// The proof of who is resuming an address, under the host's secret.
    /// Spelled in capitals, so membership is a plain lookup.
    /// </summary>
    /// <param name="secret">The host's secret, at least 16 bytes.</param>
    /// <param name="address">
    /// The resume address, in any spelling <see cref="NormalizeAddress"/> can
    /// meet. Normalized first, because the proof is of the address, and two
    /// spellings of the same one must not prove against each other.
    /// </param>
    public static string ForAddress(ReadOnlySpan<byte> secret, string address)
    {
        // A secret shorter than 16 bytes is refused outright rather than used.
        if (secret.Length < 16)
        {
            throw new ArgumentException("The secret is too short.", nameof(secret));
        }

        // The purpose text, newline included, comes before the normalized address. So " Host/ "
        // and "host" both sign the same message, "…\nhost".
        var message = Encoding.UTF8.GetBytes(Purpose + NormalizeAddress(address));
        // HMAC-SHA256 gives 32 bytes, which ToHexString spells as 64 uppercase digits, the length
        // IsWellFormed checks.
        return Convert.ToHexString(HMACSHA256.HashData(secret, message));
    }

    /// <summary>
    /// One spelling of an address, so surrounding space, a trailing slash and
    /// either case give the same key.
    /// </summary>
    public static string NormalizeAddress(string address) =>
        address.Trim().TrimEnd('/').ToLowerInvariant();

    /// <summary>True when <paramref name="key"/> is 64 hexadecimal digits.</summary>
    public static bool IsWellFormed(string? key)
    {
        if (key is null || key.Length != HexLength)
        {
            return false;
        }

        foreach (var character in key)
        {
            // Either case passes here. Matching a stored proof, which is spelled in capitals, is
            // left to the caller.
            if (!char.IsAsciiHexDigit(character))
            {
                return false;
            }
        }

        return true;
    }

    private const int HexLength = 64;
}
