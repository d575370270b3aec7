namespace GarleZa;

/// <summary>
/// The game's untranslated texts, read from its PO template (.pot): the plain texts, the texts
/// under a msgctxt (context to keys), the plurals (singular to plural), and the texts that Godot
/// scenes show (referenced from a .tscn), which the scene translation is built from.
/// </summary>
public sealed class LocSourceCatalog
{
    public LocSourceCatalog(IReadOnlyList<string> strings, IReadOnlyDictionary<string, List<string>> contexts,
        IReadOnlyDictionary<string, string> plurals, IReadOnlyList<string> scene,
        IReadOnlyDictionary<string, List<string>> references)
    {
        Strings = strings;
        Contexts = contexts ?? new Dictionary<string, List<string>>();
        Plurals = plurals ?? new Dictionary<string, string>();
        Scene = scene ?? [];
        References = references ?? new Dictionary<string, List<string>>();
    }

    public IReadOnlyList<string> Strings { get; }
    public IReadOnlyDictionary<string, List<string>> Contexts { get; }
    public IReadOnlyDictionary<string, string> Plurals { get; }
    public IReadOnlyList<string> Scene { get; }

    /// <summary>Where in the sources each plain text is used ("file:line").</summary>
    public IReadOnlyDictionary<string, List<string>> References { get; }

    /// <summary>Every source text: plain, in a context, and plural.</summary>
    public int Count => Strings.Count + Contexts.Values.Sum(keys => keys.Count) + Plurals.Count;

    public static LocSourceCatalog Parse(string text)
    {
        var strings = new List<string>();
        var contexts = new Dictionary<string, List<string>>(StringComparer.Ordinal);
        var plurals = new Dictionary<string, string>(StringComparer.Ordinal);
        var scene = new List<string>();
        var references = new Dictionary<string, List<string>>(StringComparer.Ordinal);
        foreach (var entry in LocPo.Parse(text).Entries)
        {
            if (entry.Id.Length == 0)
            {
                continue;
            }

            if (entry.IdPlural is not null)
            {
                plurals[entry.Id] = entry.IdPlural;
            }
            else if (entry.Context is not null)
            {
                if (!contexts.TryGetValue(entry.Context, out var keys))
                {
                    contexts[entry.Context] = keys = [];
                }

                keys.Add(entry.Id);
            }
            else
            {
                strings.Add(entry.Id);
                references[entry.Id] = entry.References;
                if (entry.References.Any(reference => reference.Contains(".tscn", StringComparison.OrdinalIgnoreCase)))
                {
                    scene.Add(entry.Id);
                }
            }
        }

        return new LocSourceCatalog(strings, contexts, plurals, scene, references);
    }
}
