namespace GarleZa.Mods;


/// <summary>Writes or deletes one body's art files as a group that can be rolled back (ModStore.ReadBodyArt/WriteBodyArt/DeleteBodyArt).</summary>
/// <remarks>If a write or delete fails, the files the group already changed are put back before the error is rethrown.</remarks>
public sealed class BodyArtStaging
{
    private readonly ModStore _store;
    private readonly string _modId;
    private readonly string _stem;
    /// <summary>
    /// A null Previous means the kind had no file, so rollback deletes it rather than writing it.
    /// </summary>
    private readonly List<(BodyArtFile File, byte[]? Previous)> _previous = [];

    private BodyArtStaging(ModStore store, string modId, string stem)
    {
        _store = store;
        _modId = modId;
        _stem = stem;
    }

    /// <summary>The kinds this group wrote or deleted.</summary>
    public IReadOnlyList<BodyArtFile> Changed => [.. _previous.Select(change => change.File)];

    /// <summary>Reconciles a body's art with one target state: each kind with bytes is written there, each kind with none loses its file. An entry naming the bytes already there changes nothing and is not recorded.</summary>
    /// <exception cref="IOException">The OS refused an art file.</exception>
    public static BodyArtStaging Apply(ModStore store, string modId, string stem, IReadOnlyList<(BodyArtFile File, byte[]? Bytes)> changes)
    {
        var staging = new BodyArtStaging(store, modId, stem);
        try
        {
            foreach (var (file, bytes) in changes)
            {
                // The current bytes are read before any change, because they are what rollback
                // restores.
                var existing = store.ReadBodyArt(modId, stem, file);
                if (bytes is null && existing is null)
                    continue;
                if (bytes is not null && existing is not null && bytes.AsSpan().SequenceEqual(existing))
                    continue;
                // The entry is recorded before the write or delete, so a call that fails partway
                // is still undone.
                staging._previous.Add((file, existing));
                if (bytes is null)
                    store.DeleteBodyArt(modId, stem, file);
                else
                    store.WriteBodyArt(modId, stem, file, bytes);
            }
        }
        catch
        {
            staging.Rollback();
            throw;
        }
        return staging;
    }

    /// <summary>Puts every changed kind back the way the group found it, in reverse order, and empties the record so a second call does nothing.</summary>
    public void Rollback()
    {
        // Reverse order means that if a kind appears twice, the state it first had is restored
        // last and stays.
        for (var i = _previous.Count - 1; i >= 0; i--)
        {
            var (file, previous) = _previous[i];
            if (previous is null)
                _store.DeleteBodyArt(_modId, _stem, file);
            else
                _store.WriteBodyArt(_modId, _stem, file, previous);
        }
        // Clearing the record makes a second Rollback a no-op instead of replaying old bytes.
        _previous.Clear();
    }
}
