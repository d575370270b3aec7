/*
 * Builds a lowercase hex SHA-256 digest over the part, body, structure and mission definitions.
 * Only each definition's Id feeds the hash, so changes to other fields leave the digest unchanged.
 * Ids are sorted ordinally within each section, so the input order does not matter. The sections
 * are hashed in a fixed order, each behind its name tag.
 */
namespace GarleZa.Net.Authority;

using System.Collections.Concurrent;
using System.Text;
using System.Security.Cryptography;
using GarleZa.Core.Bodies;
using GarleZa.Core.Bodies.Structures;
using GarleZa.Core.Missions;
using GarleZa.Core.Rocket.Parts;

/// <summary>Stable current-content identity for one shared explicit simulation host.</summary>
internal static partial class SimulationContentFingerprint
{
    /// <summary>Canonical SHA-256 hex digest of the bounded effective content.</summary>
    public static string Of(IEnumerable<PartDef> parts, IEnumerable<BodyDef> bodies, IEnumerable<StructureDef>? structures = null, IEnumerable<MissionDef>? missions = null)
    {
        using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        // A null collection is hashed as empty, but its section tag is still appended. Null and
        // empty therefore give the same digest.
        Write(hash, "parts", parts ?? [], d => d.Id);
        Write(hash, "bodies", bodies ?? [], d => d.Id);
        Write(hash, "structures", structures ?? [], d => d.Id);
        Write(hash, "missions", missions ?? [], d => d.Id);
        // The 32 hash bytes become 64 lowercase hex characters.
        return Convert.ToHexString(hash.GetHashAndReset()).ToLowerInvariant();
    }

    private static void Write<T>(IncrementalHash hash, string section, IEnumerable<T> values, Func<T, string> id)
    {
        // The section tag goes in without a length prefix, ahead of that section's ids.
        var bytes = Encoding.UTF8.GetBytes(section); hash.AppendData(bytes);
        // Ordinal sorting keeps the order free of culture and of enumeration order. Each id's
        // UTF-8 byte length is hashed before its bytes, so ["ab","c"] and ["a","bc"] give
        // different digests. Duplicate ids are each hashed.
        try { foreach (var d in values.OrderBy(id, StringComparer.Ordinal)) { bytes = Encoding.UTF8.GetBytes(id(d)); hash.AppendData(BitConverter.GetBytes(bytes.Length)); hash.AppendData(bytes); } }
        catch (Exception exception) { throw new InvalidOperationException("Canonical simulation content identity fields are incomplete.", exception); }
    }
}
