using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http.Json;
using System.Text.Json;
using GarleZa.Core.Assets;
using GarleZa.Core.Rocket;
using GarleZa.Core.Rocket.Parts;
using GarleZa.Persistence;

namespace GarleZa.Community;

/// <summary>
/// What a Community form is currently telling the player: its help text, a plain message, or a
/// refusal the player has to act on before the screen can do anything more.
/// </summary>
/// <remarks>
/// <see cref="Show"/> carries no severity at all and is always safe; the only way to record a
/// refusal is <see cref="ShowRefusal"/>. That is the whole point of this being more than a
/// string: an error being drawn as a refusal and a plain message no longer come from the same
/// assignment.
/// </remarks>
public sealed class CommunityFormStatus
{
    /// <summary>Starts out showing the help text: there is nothing wrong.</summary>
    public CommunityFormStatus(string help)
    {
        // Help and Text start out equal, with ShowsRefusal false.
        Help = help;
        Text = help;
    }

    /// <summary>The request to show when nothing is in the way.</summary>
    public string Help { get; }

    /// <summary>What is being said. Only ever settable here, so the two values that belong
    /// together — the text and whether it is a refusal — are always assigned together.</summary>
    public string Text { get; private set; }

    /// <summary>A refused request: that the form does not say what it needs. False for plain
    /// information.</summary>
    public bool ShowsRefusal { get; private set; }

    /// <summary>Something worth telling the player that is not a refusal: a result, or plain
    /// information.</summary>
    public void Show(string text)
    {
        Text = text;
        ShowsRefusal = false;
    }

    /// <summary>Like <see cref="Show"/>, but as a message the player has to act on before this
    /// screen can do anything more.</summary>
    public void ShowRefusal(string text)
    {
        Text = text;
        ShowsRefusal = true;
    }

    /// <summary>Called when the player edits the form: a standing refusal gives way to the help
    /// text again. True when anything changed, so the screen knows whether to lay out again.</summary>
    public bool FieldEdited()
    {
        // Only a refusal gives way to an edit. A plain message or result stays until something
        // replaces it.
        if (!ShowsRefusal)
            return false;
        // Show also clears the refusal flag.
        Show(Help);
        return true;
    }
}

/// <summary>One mod a rocket depends on, with the ids of the parts it supplies.</summary>
public sealed record ModRequirement(string PackageId, string Name, string Version, IReadOnlyList<string> Ids);

/// <summary>The outcome of asking what a rocket needs, kept whole so that parts nobody could
/// look up are never taken to mean the rocket needs nothing.</summary>
public sealed record DependencyScan(
    IReadOnlyList<ModRequirement> Required,
    IReadOnlyList<string> Unresolved)
{
    /// <summary>True only when every part the rocket uses was found and none of them need a mod.</summary>
    public bool IsStock => Required.Count == 0 && Unresolved.Count == 0;
}

/// <summary>
/// What the game ships, in the vocabulary the publish policy speaks, taken from the stock
/// catalogues rather than from names typed a second time.
/// </summary>
public sealed class StockContent
{
    public required IReadOnlySet<string> Parts { get; init; }
    public required IReadOnlySet<string> Variants { get; init; }
    public required IReadOnlySet<string> Skins { get; init; }
    public required IReadOnlySet<string> Styles { get; init; }
    /// <summary>
    /// Optional, unlike the other sets. An instance built without it sees no fairings.
    /// </summary>
    public IReadOnlySet<string> Fairings { get; init; } = new HashSet<string>(StringComparer.Ordinal);

    public static StockContent FromCatalogs()
    {
        // Ordinal comparison means ids match only exactly, so Tank and tank are different entries.
        var parts = new HashSet<string>(StringComparer.Ordinal);
        var variants = new HashSet<string>(StringComparer.Ordinal);
        var styles = new HashSet<string>(StringComparer.Ordinal);
        var fairings = new HashSet<string>(StringComparer.Ordinal);
        foreach (PartDef def in PartCatalog.StockAll)
        {
            parts.Add(def.Id);
            // Only parts whose definition has a fairing are listed, by part id.
            if (def.Fairing != null)
                fairings.Add(def.Id);
            foreach (PartVariant variant in def.Variants)
            {
                // Variants are keyed as part id, then #, then variant key. For example, part tank
                // with variant long gives tank#long.
                variants.Add($"{def.Id}#{variant.Key}");
                AddStyles(styles, variant.Definition);
            }
            // Styles come from the base definition, every variant and every size preset. The set
            // drops duplicates.
            AddStyles(styles, def);
            foreach (PartSizePreset size in def.Sizes)
                AddStyles(styles, size.Definition);
        }

        HashSet<string> skins = new(StringComparer.Ordinal);
        foreach (PartSkinDef skin in PartSkinCatalog.Stock)
            skins.Add(skin.Id);

        // Appearance styles not tied to any part are stock content too.
        foreach (PartAppearanceStyleDef style in PartAppearanceStyleCatalog.Stock)
            styles.Add(style.Id);

        return new StockContent { Parts = parts, Variants = variants, Skins = skins, Styles = styles, Fairings = fairings };
    }

    private static void AddStyles(HashSet<string> styles, PartDef def)
    {
        // A variant or size with no definition of its own adds nothing.
        if (def == null)
            return;
        foreach (PartTextureStyleRef reference in def.TextureStyles)
            styles.Add(reference.Id);
    }
}
