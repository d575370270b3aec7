/*
 * Hands out string identities for one encounter by appending a hexadecimal counter to a prefix
 * built from a session guid and a nonzero scope, with an optional caller prefix in front. A
 * checkpoint is the prefix and the next counter value. RestoreCheckpoint rebuilds the prefix from
 * session and scope and rejects a checkpoint whose stored prefix differs, so a counter is never
 * resumed under another identity.
 */
using System.Globalization;
using GarleZa.Core.Bodies;

namespace GarleZa.Core.Sim;

/// <summary>
/// Monotonic per-encounter identities.
/// </summary>
internal sealed class EncounterSpawnIds
{
    internal readonly Guid Session;
    internal readonly ulong Scope;

    private ulong _next = 1;
    private readonly string _prefix;

    internal EncounterSpawnIds(Guid session, ulong scope)
    {
        if (session == Guid.Empty || scope == 0)
            throw new ArgumentException("Spawn identities require a session and scope.");
        Session = session;
        Scope = scope;
        // The prefix is fixed here and has the form "mp-" plus the 32-digit guid, then the scope
        // in hex, each followed by a dash. With scope 255 it ends in "-ff-".
        _prefix = string.Create(CultureInfo.InvariantCulture, $"mp-{session:N}-{scope:x}-");
    }

    private EncounterSpawnIds(EncounterSpawnIds source)
    {
        Session = source.Session;
        Scope = source.Scope;
        _prefix = source._prefix;
        _next = source._next;
    }

    /// <summary>
    /// The copy shares session, scope and prefix but keeps its own counter, so later calls on
    /// either object do not advance the other.
    /// </summary>
    internal EncounterSpawnIds Copy() => new(this);
    internal ulong CheckpointNext => _next;
    internal string CheckpointPrefix => _prefix;

    internal static EncounterSpawnIds RestoreCheckpoint(
        Guid session, ulong scope, ulong next, string prefix)
    {
        var result = new EncounterSpawnIds(session, scope);
        if (result._prefix != prefix)
            throw new ArgumentException("Invalid checkpoint spawn prefix.");
        result._next = next;
        return result;
    }

    /// <summary>
    /// With the counter at 26, the result is the semantic prefix, then the fixed prefix, then "1a",
    /// and the counter moves to 27.
    /// </summary>
    internal string Next(string semanticPrefix = "")
    {
        if (_next == 0)
            throw new InvalidOperationException("Spawn identity space exhausted.");
        string result = string.Create(CultureInfo.InvariantCulture,
            $"{semanticPrefix}{_prefix}{_next:x}");
        // Zero is never a valid counter value, so it marks exhaustion. ulong.MaxValue is issued
        // once, and the next call throws.
        _next = _next == ulong.MaxValue ? 0 : _next + 1;
        return result;
    }
}
