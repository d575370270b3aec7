/*
 * Handles star-system layers in a mod draft. It asks which world a new moon orbits, freezes a
 * generated system into the mod, removes what the mod did to one system, and places a new star at
 * a clear spot. Each dialog ends by handing CommitDraft a new manifest and a follow-up callback
 * that reopens the draft or opens an editor. The callbacks look the draft up again by id, because
 * the draft can change or disappear while a dialog is open. WithoutSystemLayers serves both the
 * removal message and the removal itself. ShowAddStarSystem fills in options for
 * ShowPlaceStarSystem, which checks the input, finds a spot with FindClearSpot and passes it to
 * options.Place.
 */
using System.Text.Json.Nodes;
using Godot;
using GarleZa.Core.Bodies;
using GarleZa.Core.Codec;
using GarleZa.Core.Galaxy;
using GarleZa.Core.Maths;
using GarleZa.Mods;
using GarleZa.Persistence;

namespace GarleZa.UI;

internal sealed partial class ModsScreenController
{
    /// <summary>Asks which world a new moon orbits.</summary>
    private void PickParentForMoon(string draftId, string systemId, IReadOnlyList<BodyDef> bodies,
        Func<bool> discardUnfinished)
    {
        var modal = UiModal.Open(_host, Loc.T("ADD A MOON"), 480f);
        modal.Content.AddChild(UiKit.BodyLabel(
            Loc.T("Which world should the new moon orbit?"), 13, AppTheme.TextSecondary));
        // Id lookup used by the star test and the row icons; if two bodies share an id, the later
        // one wins.
        var byId = new Dictionary<string, BodyDef>(StringComparer.Ordinal);
        foreach (var d in bodies)
            byId[d.Id] = d;
        // Keeps the bodies in tree order but drops stars, barycenters and black holes, so only
        // worlds a moon can orbit are offered.
        var planets = BodyTreeOrder.Ordered(bodies)
            .Where(body => !BodyShine.IsStar(body, byId)
                           && !body.IsBarycenter
                           && body.BlackHole is null)
            .ToList();
        // With no candidate worlds the modal stays open with only this note and no rows to pick.
        if (planets.Count == 0)
        {
            modal.Content.AddChild(UiKit.BodyLabel(
                Loc.T("Add a planet before adding a moon."), 11, AppTheme.TextSecondary));
            return;
        }

        foreach (var parent in planets)
        {
            // Copied into a local so each row's callback captures its own parent id.
            var parentId = parent.Id;
            modal.Content.AddChild(UiKit.ActionRow(
                BodyTreeRows.IconFor(parent, byId), parent.Name,
                () =>
                {
                    // The modal closes before discardUnfinished runs; if that returns false, the
                    // studio is not opened.
                    modal.Close();
                    if (!discardUnfinished())
                        return;
                    // Sol goes to the plain body studio, and every other system goes to the system
                    // body studio.
                    if (systemId == "sol")
                        OpenBodyStudio(draftId, null, null, newParentId: parentId);
                    else
                        OpenSystemBodyStudio(draftId, systemId, null, newParentId: parentId);
                }));
        }
    }

    // ---- Star systems in their own mod ---------------------------------

    /// <summary>Asks before the game's generated bodies are written into
    /// the mod itself.</summary>
    private void ConfirmFreezeSystem(string draftId, string systemId)
    {
        var draft = FindDraft(draftId);
        if (draft is null)
            return;
        // Freeze returns null when the game cannot build the system for this mod's star.
        var frozen = StarSystemEditing.Freeze(_installed, draft.Manifest, systemId);
        if (frozen is null)
        {
            ShowMessage(Loc.T("CANNOT FREEZE"),
                Loc.T("The game cannot build this system for this mod's star, so there is nothing to freeze."));
            return;
        }
        var keep = Loc.T("Every body of this system is written into the mod as the game makes it now, and later changes to how the game generates stars will not touch it. Your edits stay separate and keep applying over it. Other mods' edits are not copied in: they keep applying over it too, whichever mod loads first, and leave with their mods. The mod file grows.");
        // When no edits are lost, the plain confirmation is shown; otherwise the dropped edits are
        // listed first.
        if (frozen.Dropped.Count == 0)
        {
            ShowConfirm(Loc.T("FREEZE SYSTEM?"), keep,
                Loc.T("FREEZE"), AppTheme.Warning,
                () => CommitDraft(draftId, frozen.Manifest, () => ReopenDraft(draftId)),
                "CANCEL");
            return;
        }
        // The system's generated bodies give EditLabels readable names for the dropped edits; a
        // system unknown to the catalog passes an empty list instead.
        var composed = GalacticCatalog.Default.TryById(systemId) is { } def
            ? StarSystemContent.BuildCatalog(def)
            : Array.Empty<BodyDef>();
        var dropped = StarSystemEditing.EditLabels(
            frozen.Dropped, composed, systemId);
        ShowConfirm(Loc.T("FREEZE SYSTEM?"),
            Loc.F<string, string>("{0} These edits no longer apply and will be dropped: {1}.",
                keep, string.Join(", ", dropped)),
            Loc.T("DROP AND FREEZE"), AppTheme.Warning,
            () => CommitDraft(draftId, frozen.Manifest, () => ReopenDraft(draftId)),
            "CANCEL");
    }

    /// <summary>Asks before deleting what this mod did to one system.</summary>
    private void ConfirmRemoveSystemEdits(string draftId, string systemId)
    {
        var draft = FindDraft(draftId);
        if (draft is null)
            return;
        // A layer with a placement means this mod created the star, so the dialog offers to delete
        // the star rather than revert edits.
        var layer = StarSystemEditing.Layer(draft.Manifest, systemId);
        var creates = layer?["placement"] is not null;
        // Orphans are counted here only for the message; the action recomputes them from the draft
        // as it is when confirmed.
        var orphans = WithoutSystemLayers(draft.Manifest, systemId).Orphans;
        // The count picks the wording: 0 adds nothing, 1 uses the singular sentence, and 3 gives
        // "The 3 launch sites and landmarks…".
        var removedSites = orphans.Count == 0
            ? "" : orphans.Count == 1
                ? Loc.T(" The launch site or landmark on its worlds is removed too.")
                : Loc.F(" The {0} launch sites and landmarks on its worlds are removed too.", orphans.Count);
        ShowConfirm(creates ? Loc.T("DELETE STAR?") : Loc.T("REMOVE ALL EDITS?"),
            (creates
                ? Loc.F("{0} and every world this mod gave it are deleted, with their pictures. This cannot be undone.",
                    SystemTitle(systemId, layer))
                : Loc.T("This system goes back to how the game makes it. Pictures this mod painted for its bodies are deleted too."))
            + removedSites,
            creates ? Loc.T("DELETE STAR") : Loc.T("REMOVE EDITS"), AppTheme.Danger,
            () =>
            {
                // Fetched again because the draft may have changed, or been deleted, while the
                // dialog was open.
                var current = FindDraft(draftId);
                if (current is null)
                    return;
                // Collects the ids of bodies this system patches or removes, with duplicates and
                // entries without a string id dropped, so their Body Studio workspaces can be
                // cleared after the commit.
                var drafts = StarSystemEditing.GlobalBodies(current.Manifest, systemId)
                    .OfType<JsonObject>()
                    .Select(patch => ((patch["id"] as JsonValue)?.ToString()))
                    .OfType<string>()
                    .Concat(StarSystemEditing.GlobalRemoved(current.Manifest, systemId))
                    .Distinct(StringComparer.Ordinal)
                    .ToArray();
                var (cleared, removedSites) = WithoutSystemLayers(current.Manifest, systemId);
                // If the mod starts in this system and the embedded catalog does not know it, the
                // start is cleared together with the layers.
                var addedSystems = (current.Manifest.Start?["system"] as JsonValue) is { } startSystem
                    && startSystem.ToString() == systemId
                    && GalacticCatalog.Embedded.TryById(systemId) is null;
                CommitDraft(draftId,
                    addedSystems
                        ? cleared.With(clearStart: true)
                        : cleared,
                    () =>
                    {
                        // Sprite and workspace cleanup runs only in the commit callback, after the
                        // new manifest is in place.
                        _store.DeleteSystemBodySprites(draftId, systemId);
                        foreach (var site in removedSites)
                            _store.DeleteStructureSprite(draftId, site);
                        try
                        {
                            foreach (var bodyId in drafts)
                                _store.WriteBodyWorkspace(draftId, bodyId, null, null);
                            // Also clears the workspace slot used for a new body in this system.
                            _store.WriteBodyWorkspace(draftId,
                                BodyStudioWorkspace.NewSystemBodySlot(systemId), null, null);
                        }
                        catch (Exception ex) when (ex is System.IO.IOException or UnauthorizedAccessException
                                                       or InvalidOperationException)
                        {
                            // A file error while clearing workspaces is shown, and the remaining
                            // steps still run.
                            ShowMessage(Loc.T("DRAFTS KEPT"), ex.Message);
                        }
                        // Runs whether or not the workspace cleanup threw, so the screen always
                        // reflects the committed draft.
                        ReopenDraft(draftId);
                    });
            }, "CANCEL");
    }

    /// <summary>The manifest without a system's layers, and the ids of the
    /// launch sites and landmarks whose worlds no longer exist there.</summary>
    private (ModManifest Manifest, IReadOnlyList<string> Orphans) WithoutSystemLayers(ModManifest manifest,
        string systemId)
    {
        // Works on a deep clone so the caller's manifest stays unchanged; iterating backwards
        // keeps RemoveAt from skipping the next entry.
        var layers = manifest.StarSystems.DeepClone().AsArray();
        for (var i = layers.Count - 1; i >= 0; i--)
        {
            if ((layers[i]?["system"] as JsonValue)?.ToString() == systemId)
                layers.RemoveAt(i);
        }
        var cleared = manifest.With(starSystems: layers);
        // Survivors are the bodies this system still has once this mod's layers are gone, composed
        // from the enabled mods and the game.
        var ids = AuthoringContext.EnabledIds(AuthoringSettings, _installed, manifest.Id);
        var survivors = new HashSet<string>(
            StarSystemEditing.ComposedBodies(_installed, ids, cleared, systemId).Select(body => body.Id),
            StringComparer.Ordinal);
        // A structure belongs to this system when its bodyId starts with "systemId:". For example,
        // with systemId "abc", the bodyId "abc:b" is orphaned if no surviving body has that id.
        var prefix = $"{systemId}:";
        var structures = new JsonArray();
        var orphans = new List<string>();
        foreach (var site in manifest.Structures)
        {
            var bodyId = (site?["bodyId"] as JsonValue)?.ToString() ?? "";
            if (bodyId.StartsWith(prefix, StringComparison.Ordinal) && !survivors.Contains(bodyId))
                orphans.Add((site?["id"] as JsonValue)?.ToString() ?? bodyId);
            else
                structures.Add(site?.DeepClone());
        }
        // The structures list is replaced only when something was removed; otherwise the cleared
        // manifest keeps its original array.
        var result = orphans.Count == 0 ? cleared : cleared.With(structures: structures);
        return (result, orphans);
    }

    // ---- Adding star systems (Editor sections and the authoring library)

    private void ShowAddStarSystem(string draftId)
    {
        ShowPlaceStarSystem(draftId, new PlaceStarSystemOptions
        {
            Title = Loc.T("ADD A STAR"),
            Intro = FindDraft(draftId)?.Manifest.EmptyGalaxy == true
                ? Loc.T("A new star joins this mod's empty galaxy, near the home system or another of its stars, as far away as you choose. Give it planets in Body Studio afterwards.")
                : Loc.T("A new star joins the galaxy near a star, nebula, cluster or galaxy you pick, in empty space. Give it planets in Body Studio afterwards."),
            DefaultName = Loc.T("New Star"),
            Confirm = Loc.T("ADD STAR"),
            Star = StellarParameters.Sun,
            Place = (draft, id, displayName, spot) =>
            {
                // A new star layer: its placement, a Sun-like G2V star, and replaceBodies so the
                // system starts with no generated bodies.
                var layer = new JsonObject
                {
                    ["system"] = id,
                    ["name"] = displayName,
                    ["placement"] = new JsonObject { ["xLightYears"] = spot.X, ["yLightYears"] = spot.Y },
                    ["star"] = new JsonObject
                    {
                        ["spectralType"] = "G2V",
                        ["temperatureK"] = 5772.0,
                        ["massSolar"] = 1.0,
                        ["radiusSolar"] = 1.0,
                        ["luminositySolar"] = 1.0,
                    },
                    ["replaceBodies"] = true
                };
                // Appended to a clone, so the draft's manifest is changed only through
                // CommitDraft.
                var layers = draft.Manifest.StarSystems.DeepClone().AsArray();
                AotJson.Add(layers, layer);
                CommitDraft(draftId, draft.Manifest.With(starSystems: layers),
                    () => ShowStarSystemEditor(draftId, id));
            }
        });
    }

    /// <summary>One form for every way a mod adds a star: near any star,
    /// nebula, cluster or galaxy the galactic index offers, home system
    /// included.</summary>
    private void ShowPlaceStarSystem(string draftId, PlaceStarSystemOptions options)
    {
        var modal = UiModal.Open(_host, options.Title, 520f);
        modal.Content.AddChild(UiKit.BodyLabel(options.Intro, 13, AppTheme.TextSecondary));
        if (options.Note is not null)
            modal.Content.AddChild(UiKit.BodyLabel(options.Note, 11, AppTheme.Warning));
        modal.Content.AddChild(DraftLine(Loc.T("Name"), "", out var name));
        name.PlaceholderText = options.DefaultName;
        // The default distance is written with the invariant culture so it reads back as 3 in any
        // locale.
        modal.Content.AddChild(DraftLine(Loc.T("Light-years away"),
            3d.ToString(System.Globalization.CultureInfo.InvariantCulture), out var offset));
        // The search centre starts at Sol; picking a neighbour replaces it, and the confirm action
        // reads the updated value.
        var near = GalacticCatalog.Default.Sol.PositionLightYears;
        var nearLabel = UiKit.BodyLabel(Loc.T("Near: Sol"), 11, AppTheme.TextSecondary);
        modal.Content.AddChild(nearLabel);
        modal.Content.AddChild(UiKit.OutlinedButton(Loc.T("CHOOSE A NEIGHBOR"), () =>
            PickDeepSkyPlace(entry =>
            {
                near = entry.PositionLightYears;
                // Offset from the galaxy's center: a fraction of its radius
                // out is in its disk, not on top of its core.
                var galaxy = entry.Kind == GalacticIndexKind.Galaxy
                    ? GalaxyCatalog.TryById(entry.TargetId) : null;
                // A known galaxy gets a rounded fraction of its radius, and anything else 3
                // light-years: a star too, since its own spot is never clear.
                var away = galaxy is not null
                    ? Math.Round(galaxy.RadiusLightYears * GalaxyDiskOffsetFraction)
                    : 3;
                // A galaxy gets Math.Round(RadiusLightYears × GalaxyDiskOffsetFraction); every
                // other pick resets the field to 3.
                offset.Text = away.ToString(System.Globalization.CultureInfo.InvariantCulture);
                nearLabel.Text = galaxy is not null
                    ? Loc.F("Near: {0}. The distance is from its center, out in its disk.", entry.Name)
                    : Loc.F("Near: {0}", entry.Name);
            }),
            LucideIcons.Search));
        modal.AddAction(Loc.T("CANCEL"), modal.Close);
        modal.AddAction(options.Confirm, () =>
        {
            var liveDraft = FindDraft(draftId);
            if (liveDraft is null)
                return;
            // Typed text is parsed with the current culture; negative numbers are rejected, while
            // 0 asks for the chosen point itself.
            if (!DeepSkyForm.TryParseNumber(offset.Text,
                    System.Globalization.CultureInfo.CurrentCulture, false, out var away)
                || away < 0)
            {
                ShowMessage(Loc.T("INVALID DISTANCE"),
                    Loc.T("Light-years away must be 0 or more."));
                return;
            }
            // A blank or whitespace-only name falls back to the default name.
            var displayName = name.Text.Trim().Length > 0 ? name.Text.Trim() : options.DefaultName;
            // Ids already used by this mod's layers are compared case-insensitively, and the
            // candidate is also checked against the galactic catalog, so the new id matches
            // neither.
            var taken = new HashSet<string>(liveDraft.Manifest.StarSystems
                .OfType<JsonObject>()
                .Select(layer => (layer["system"] as JsonValue)?.ToString() ?? ""),
                StringComparer.OrdinalIgnoreCase);
            var id = ModIdentity.ComposeUniqueId(ModIdentity.OwnerNamespace(draftId), displayName,
                "star", candidate =>
                    taken.Contains(candidate) || GalacticCatalog.Default.TryById(candidate) is not null);
            // On failure the modal stays open so the user can change the neighbour or distance.
            if (FindClearSpot(id, options.Star, near, away) is not { } spot)
            {
                ShowMessage(Loc.T("NO ROOM"), Loc.T(
                    "No empty space was found there. Try another neighbor or a larger distance."));
                return;
            }
            // Spots more than 1e13 light-years from the origin are refused.
            if (spot.Length > 1e13)
            {
                ShowMessage(Loc.T("TOO FAR"),
                    Loc.T("That is past the edge of the universe. Choose a shorter distance."));
                return;
            }
            // The modal closes before Place runs, which commits and moves on.
            modal.Close();
            options.Place(liveDraft, id, displayName, spot);
        }, primary: true);
    }

    /// <summary>The first spot near the chosen point where the new star does
    /// not crowd the galaxy, searched in widening rings around the point;
    /// null when none of them is clear.</summary>
    private static Vec2D? FindClearSpot(string id, StellarParameters star,
        Vec2D near, double distance)
    {
        // A spot is clear when it is not the origin and the placement check reports no crowding
        // for a trial star with this id and star parameters.
        bool Clear(Vec2D p) => p.Length > 0 && GalaxyPlacementCheck.Crowding(
            new StarSystemDef
            {
                Id = id, Name = id, PositionLightYears = p,
                DistanceFromSolLightYears = p.Length, Seed = 0, Star = star
            }, GalaxyOverlay.Current) is null;
        // With a distance of zero, the point itself is tried first.
        if (distance <= 0 && Clear(near))
            return near;
        // Four rings are searched. With distance 3 the radii are 3, 4.5, 6 and 7.5; with distance
        // 0 they are 0.5, 1, 1.5 and 2.
        var radius = distance > 0 ? distance : 0.5;
        for (var ring = 0; ring < 4; ring++)
        {
            var r = distance > 0 ? radius * (1 + 0.5 * ring) : radius * (ring + 1);
            for (var turn = 0; turn < ClearSpotSearchSteps; turn++)
            {
                // Candidates are evenly spaced around each ring, starting along the positive x
                // axis, and the first clear one is returned.
                var theta = turn * (2 * Math.PI) / ClearSpotSearchSteps;
                var candidate = near + new Vec2D(Math.Cos(theta), Math.Sin(theta)) * r;
                if (Clear(candidate))
                    return candidate;
            }
        }
        // Returned after all four rings, each with ClearSpotSearchSteps candidates, are crowded.
        return null;
    }
}
