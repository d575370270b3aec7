using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using Godot;
using GarleZa.Core.Bodies;
using GarleZa.Core.Codec;
using GarleZa.Core.Galaxy;
using GarleZa.Mods;
using GarleZa.Persistence;

namespace GarleZa.UI;

internal sealed partial class ModsScreenController
{
    // START LOCATION
    //
    // Where the player first wakes up in a new Sandbox world.

    /// <summary>Offers the spawn bodies of one star.</summary>
    private void ShowStartPicker(string draftId, string systemId, string systemName, string? currentBodyId)
    {
        (string, string)? current = currentBodyId is null ? null : (systemId, currentBodyId);
        // The draft's saved start wins over currentBodyId whenever it reads back, and read errors
        // are dropped; otherwise the passed body is paired with this system.
        if (FindDraft(draftId) is { } found &&
            StarSystemLayerCodec.TryReadStart(found.Manifest.Start, found.Manifest.Id, new CodecErrors()) is
                { } where)
            current = (where.SystemId, where.GlobalBodyId);
        StartLocationPicker.OpenSystem(_host, systemId, (system, body) =>
        {
            // The draft may have closed while the picker was open, and looking it up again commits
            // against its latest manifest.
            if (FindDraft(draftId) is not { } hosting)
                return;
            // Home bodies keep their global id, and other stars store an id local to their system.
            // Null means the body has no local id there, so no start is saved.
            var id = system == "sol"
                ? body.Id
                : StarSystemEditing.LocalIdIn(system, body.Id);
            if (id is null)
                return;
            // Reveal the star the picker was opened from once the draft reopens.
            var start = new JsonObject { ["system"] = system, ["body"] = id };
            // This is set before the commit, so the rebuilt row for this system opens expanded.
            _systemExpansion[(draftId, system)] = true;
            CommitDraft(draftId, hosting.Manifest.With(start: start), () => ReopenDraft(draftId));
        }, chosen: current, homeSystemName: systemName);
    }

    // SYSTEMS
    //
    // Every system this mod either adds or edits. Home is the system a world starts in.

    /// <summary>Adds the mod's system list, resolving its worlds on a worker thread.</summary>
    private void AddSystemsCard(
        VBoxContainer card, ModManifest manifest, Action<ModManifest> onChanged
    )
    {
        _systemRows.Clear();
        _expandSystemRows.Clear();
        // Until every row is added, reveal requests wait in _pendingSystemsReveal and are applied
        // at the end of FinishSystemsCard.
        _systemsCardReady = false;
        // Each load takes a new request number, and a finishing load whose number is no longer
        // current drops its result, so only the newest load fills the card.
        var request = ++_systemsCardRequest;
        // The worker gets its own list copy and catalog rather than reading these fields later.
        var installed = _installed.ToList();
        var enabled = AuthoringContext.EnabledIds(AuthoringSettings, installed, manifest.Id);
        var homeCatalog = Catalogs.System;
        var loading =
            UiKit.MonoLabel(Loc.T("SYSTEMS: loading…"), 11, AppTheme.TextSecondary);
        card.AddChild(loading);
        // FinishSystemsCard is not awaited: it returns at its first await and fills the card once
        // the worker is done.
        var work = Task.Run(() => ResolveSystems(installed, enabled, manifest, homeCatalog));
        FinishSystemsCard(work, card, loading, manifest, onChanged, request);
    }

    /// <summary>The heavy half of <see cref="AddSystemsCard"/>: worlds and their sources, off the frame.</summary>
    private static (IReadOnlyList<ModSystemsModel.Row> Rows,
                    Dictionary<string, ModSystemsModel.SystemContent> Contents)
        ResolveSystems(
            IReadOnlyList<InstalledMod> installed, IReadOnlyList<string> enabled,
            ModManifest manifest, IReadOnlyList<BodyDef> homeCatalog
        )
    {
        // Every enabled mod except this one, which is what this mod builds on.
        var inheritedReport = ModManager.ValidateAll(
            installed,
            [.. enabled.Where(id => id != manifest.Id)]);
        // A mod that replaces the Solar System inherits no home bodies.
        var inheritedHome = manifest.ReplaceSolarSystem ? Array.Empty<BodyDef>() : inheritedReport.Bodies;
        var sources = new Dictionary<string, ModSystemsModel.SystemContent>();
        // Build calls the callback once per system id and each call fills sources, so every row id
        // must pass through it or the contents lookup in FinishSystemsCard throws. A repeated id
        // overwrites its earlier entry.
        var rows = ModSystemsModel.Build(manifest, id => sources[id] = ValueContent(id));
        return (rows, sources);

        ModSystemsModel.SystemContent ValueContent(string id)
        {
            var usesSol = id == "sol";
            var system = usesSol ? null : GalacticCatalog.Default.TryById(id);
            var systemBodies = usesSol
                ? homeCatalog
                : system is null ? Array.Empty<BodyDef>() : StarSystemContent.BuildCatalog(system);
            var mods = usesSol
                ? inheritedHome
                : StarSystemEditing.Bodies(
                    StarSystemEditing.BaseOverlay(installed, enabled, manifest, id), id);
            return new ModSystemsModel.SystemContent(
                system?.Name ?? (usesSol ? Loc.T("Home system") : id),
                systemBodies, mods, manifest.HomeBodyId ?? inheritedReport.HomeBodyId);
        }
    }

    /// <summary>Replaces the loading line with the loaded system list.</summary>
    private async void FinishSystemsCard(
        Task<(IReadOnlyList<ModSystemsModel.Row> Rows,
              Dictionary<string, ModSystemsModel.SystemContent> Contents)> work,
        VBoxContainer card, Control loading, ModManifest manifest,
        Action<ModManifest> onChanged, int request)
    {
        IReadOnlyList<ModSystemsModel.Row> rows;
        Dictionary<string, ModSystemsModel.SystemContent> contents;
        try
        {
            (rows, contents) = await work;
        }
        catch (Exception ex) when (ex is System.IO.IOException or InvalidOperationException
                                      or UnauthorizedAccessException)
        {
            // A failed load that is stale or whose card is gone leaves nothing to report.
            if (!GodotObject.IsInstanceValid(card) || request != _systemsCardRequest)
                return;
            if (loading is Label label)
                label.Text = Loc.F("SYSTEMS: could not be read. {0}", ex.Message);
            return;
        }

        // The await may resume after the card was freed or a newer load began, so this result is
        // dropped in either case.
        if (!GodotObject.IsInstanceValid(card) || request != _systemsCardRequest)
            return;
        card.RemoveChild(loading);
        loading.QueueFree();

        // Home is row one, whether or not the mod replaces anything: this is the system a world starts in.
        var homeName = rows[0].Name;
        var systemLabel = UiKit.SectionLabel(Loc.F("SYSTEMS ({0})", rows.Count));
        var explore = UiKit.OutlinedButton(Loc.T("EDIT A SYSTEM"), () => StartLocationPicker.PickStarSystem(
            _host, Loc.T("EDIT A SYSTEM"),
            manifest.EmptyGalaxy
                ? Loc.T("Choose the home system or one of this mod's stars.")
                : Loc.T("Choose the home system or search for any star in the galaxy."),
            star =>
            {
                // The home system has no separate editor, so choosing it opens its row in this
                // card.
                if (star.Id == "sol")
                {
                    ExpandSystemRow(manifest.Id, star.Id);
                    RevealSystemsCard(star.Id);
                    return;
                }

                ShowStarSystemEditor(manifest.Id, star.Id);
            },
            reason => ShowMessage(Loc.T("EDIT A SYSTEM"), reason),
            homeSystemName: homeName), LucideIcons.Search);
        var header = AlignedRow(
            systemLabel,
            explore,
            UiKit.OutlinedButton(Loc.T("ADD STAR"),
                () => ShowAddStarSystem(manifest.Id), LucideIcons.Plus));
        header.Name = "SystemsHeader";
        card.AddChild(header);
        card.AddChild(UiKit.DimRule());
        // The galaxy this world sits in comes before the systems in it, since it decides which stars the
        // player can reach: every other star or an empty galaxy.
        AddGalaxySource(card, manifest, onChanged);

        for (var rowIndex = 0; rowIndex < rows.Count; rowIndex++)
        {
            if (rowIndex > 0)
            {
                // One row per frame keeps a long list from stalling a single frame, and the card
                // is checked again after each wait.
                await _host.ToSignal(_host.GetTree(), SceneTree.SignalName.ProcessFrame);
                if (!GodotObject.IsInstanceValid(card) || request != _systemsCardRequest)
                    return;
            }
            // Rebuilding calls AddSystemsCard, which bumps the request counter, so this loop's
            // next frame check sees a newer request and stops adding rows to the cleared card.
            AddSystemRow(card, manifest, rows[rowIndex], contents[rows[rowIndex].Id], updated =>
            {
                onChanged(updated);
                // Rebuild only this card, not the whole screen.
                foreach (var child in card.GetChildren())
                {
                    card.RemoveChild(child);
                    child.QueueFree();
                }
                AddSystemsCard(card, updated, onChanged);
            });
        }

        _systemsCardReady = true;
        // An empty string asks for the card with no particular system; null means nothing is
        // waiting.
        var revealSystem = _pendingSystemsReveal;
        if (revealSystem is not null)
        {
            _pendingSystemsReveal = null;
            RevealSystemsCard(revealSystem.Length == 0 ? null : revealSystem);
        }
    }

    // Where worlds with this mod sit: a generated universe, the full galaxy, or an empty one holding
    // only the home system and the stars this mod adds.

    /// <summary>Adds the SOURCE block: which galaxy worlds with this mod sit in.</summary>
    private void AddGalaxySource(
        VBoxContainer card, ModManifest manifest, Action<ModManifest> changed
    )
    {
        // A generated universe is shown ahead of the empty galaxy flag.
        var woven = manifest.Universe;
        Label lead;
        Button action;
        if (woven is not null)
        {
            lead = UiKit.BodyLabel(Loc.F(
                "Generated universe: worlds with this mod sit in {0} made-up galaxies with their own nebulae and star systems, beside the stars this mod adds. Set its numbers in mod.json (\"galaxy\").",
                woven.Galaxies), fontSize: 11, color: AppTheme.TextSecondary);
            action = UiKit.OutlinedButton(Loc.T("RESTORE THE GALAXY"),
                () => SetEmptyGalaxy(manifest, false, changed), LucideIcons.RotateCcw);
        }
        else if (manifest.EmptyGalaxy)
        {
            lead = UiKit.BodyLabel(Loc.T(
                "Empty galaxy: worlds with this mod hold only their home system and the stars this mod adds. There are no other stars, nebulae, star clusters, galaxies or black holes. Add stars with ADD STAR to give players somewhere to travel."),
                fontSize: 11, color: AppTheme.TextSecondary);
            action = UiKit.OutlinedButton(Loc.T("RESTORE THE GALAXY"),
                () => SetEmptyGalaxy(manifest, false, changed), LucideIcons.RotateCcw);
        }
        else
        {
            lead = UiKit.BodyLabel(Loc.T(
                "Worlds with this mod sit in the full galaxy. Empty it to keep only the home system and the stars you add."),
                fontSize: 11, color: AppTheme.TextSecondary);
            action = UiKit.OutlinedButton(Loc.T("EMPTY THE GALAXY"), () =>
            {
                // A star system without a placement is a change to an existing star, which an empty
                // galaxy no longer holds.
                var changedSystems = 0;
                foreach (var node in manifest.StarSystems)
                    if (node is JsonObject entry && entry["placement"] is null)
                        changedSystems++;
                // Emptying is refused while the mod edits existing stars or the deep sky, since
                // those would have nothing left to change.
                if (changedSystems > 0 || manifest.HasDeepSky)
                {
                    // For example, 2 edited stars plus deep sky edits read "changes 2 existing
                    // stars and edits the deep sky".
                    var where = changedSystems == 0
                        ? Loc.T("edits the deep sky")
                        : manifest.HasDeepSky
                            ? changedSystems == 1
                                ? Loc.T("changes 1 existing star and edits the deep sky")
                                : Loc.F("changes {0} existing stars and edits the deep sky", changedSystems)
                            : changedSystems == 1
                                ? Loc.T("changes 1 existing star")
                                : Loc.F("changes {0} existing stars", changedSystems);
                    ShowMessage(Loc.T("GALAXY KEPT"), Loc.F(
                        "This mod {0}. An empty galaxy has none of them to change: remove those changes first with the trash buttons in SYSTEMS and DEEP SKY. Stars this mod adds can stay.",
                        where));
                    return;
                }
                ShowConfirm(Loc.T("EMPTY THE GALAXY?"), Loc.T(
                        "New worlds with this mod will hold only their home system and the stars this mod adds: every other star, nebula, star cluster, galaxy and black hole is gone. Existing Sandbox saves keep their own copy."),
                    Loc.T("EMPTY THE GALAXY"), AppTheme.Warning,
                    () => SetEmptyGalaxy(manifest, true, changed));
            }, LucideIcons.Eraser);
        }

        var row = AlignedRow(lead, action);
        row.Name = "GalaxySource";
        card.AddChild(row);
        card.AddChild(UiKit.DimRule());
    }

    /// <summary>
    /// A card header: the label on the left, already left-aligned by its role, and its actions on the
    /// right. Label and buttons sit on one centre line. In portrait the row stacks instead, with each
    /// action spanning the row.
    /// </summary>
    private static Control AlignedRow(
        Control lead, params Control[] actions
    ) => AlignedRow(lead, false, actions);

    /// <inheritdoc cref="AlignedRow(Control, Control[])"/>
    /// <param name="lead">The label; left-aligned by the callers that mean it.</param>
    /// <param name="stack">
    /// The label and its buttons never share a row, at every size, not only in portrait.
    /// </param>
    private static Control AlignedRow(
        Control lead, bool stack, params Control[] actions
    )
    {
        // The expanding label pushes the buttons to the right edge.
        lead.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
        if (lead is Label headerLabel)
            headerLabel.VerticalAlignment = VerticalAlignment.Center;
        var buttonGap = Mathf.RoundToInt(AppTheme.S(8));
        if (stack || AppTheme.IsPortrait)
        {
            var stacked = new VBoxContainer { SizeFlagsHorizontal = Control.SizeFlags.ExpandFill };
            stacked.AddThemeConstantOverride("separation", buttonGap);
            stacked.AddChild(lead);
            foreach (var action in actions)
            {
                action.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
                stacked.AddChild(action);
            }

            return stacked;
        }
        var row = new HBoxContainer { SizeFlagsHorizontal = Control.SizeFlags.ExpandFill };
        row.AddThemeConstantOverride("separation", Mathf.RoundToInt(AppTheme.S(12)));
        row.AddChild(lead);
        // The buttons keep their own height and centre on the label's line.
        var buttons = new HBoxContainer { SizeFlagsVertical = Control.SizeFlags.ShrinkCenter };
        buttons.AddThemeConstantOverride("separation", buttonGap);
        foreach (var action in actions)
        {
            action.SizeFlagsVertical = Control.SizeFlags.ShrinkCenter;
            buttons.AddChild(action);
        }
        row.AddChild(buttons);
        return row;
    }

    /// <summary>Turns the empty galaxy on or off and reopens the draft.</summary>
    private void SetEmptyGalaxy(
        ModManifest manifest, bool on, Action<ModManifest> changed
    )
    {
        // The latest draft manifest is used, not the passed one, so other committed changes are
        // kept.
        if (FindDraft(manifest.Id) is not { } hosting)
            return;
        var updated = hosting.Manifest.With(emptyGalaxy: on);
        CommitDraft(manifest.Id, updated, () =>
        {
            // The caller hears of the change before the draft reopens.
            changed(updated);
            ReopenDraft(manifest.Id);
        });
    }

    // A SYSTEM ROW: one system the mod adds or changes. Tapping it expands what the Mods menu can say
    // about that ONE system.

    /// <summary>Opens one system's row from outside the row itself.</summary>
    private void ExpandSystemRow(string draftId, string systemId)
    {
        // Recorded even when no row is built yet, so a later AddSystemRow opens it from this
        // state.
        _systemExpansion[(draftId, systemId)] = true;
        if (_expandSystemRows.TryGetValue(systemId, out var expand))
            expand();
    }
    /// <summary>
    /// One system the mod adds or edits: expand it for its worlds, START and REMOVE, and take a
    /// world to its page.
    /// </summary>
    private void AddSystemRow(
        VBoxContainer card, ModManifest manifest, ModSystemsModel.Row model,
        ModSystemsModel.SystemContent content, Action<ModManifest> changed
    )
    {
        var wrap = new VBoxContainer { SizeFlagsHorizontal = Control.SizeFlags.ExpandFill };
        wrap.AddThemeConstantOverride("separation", Mathf.RoundToInt(AppTheme.S(8)));
        card.AddChild(wrap);
        // A remembered choice wins; otherwise only the start system opens.
        var expanded = _systemExpansion.GetValueOrDefault((manifest.Id, model.Id), model.IsStart);
        var region = UiKit.DisclosureRegion(expanded);
        // The detail block is built on the first expand and only once.
        var built = false;
        // Reveal dereferences chevron, so it must not run before chevron is assigned below.
        Label? chevron = null;
        Control? title = null;
        void Reveal()
        {
            chevron!.Text = expanded ? LucideIcons.ChevronUp : LucideIcons.ChevronDown;
            region.Visible = expanded;
            region.SetExpanded(expanded);
            region.TooltipText = expanded ? Loc.T("Show this system's worlds") : "";
            if (expanded && !built)
            {
                var detail = new VBoxContainer { SizeFlagsHorizontal = Control.SizeFlags.ExpandFill };
                detail.AddThemeConstantOverride("separation", Mathf.RoundToInt(AppTheme.S(6)));
                region.Body.AddChild(detail);
                var indent = new MarginContainer();
                indent.AddThemeConstantOverride("margin_left", Mathf.RoundToInt(AppTheme.S(22)));
                detail.AddChild(indent);
                var worlds = new VBoxContainer { SizeFlagsHorizontal = Control.SizeFlags.ExpandFill };
                indent.AddChild(worlds);
                BuildExpandedSystem(worlds, manifest, model, content, changed);
                built = true;
            }
        }
        // REMOVE sits in the system's row, beside its chevron.
        var removal = SystemRemoval(manifest, model);
        // The whole top part of a system's row expands it.
        title = UiKit.DetailActionRow(model.IsHome ? LucideIcons.Sun : LucideIcons.Star,
            model.Name, model.Summary, () =>
            {
                expanded = !expanded;
                Reveal();
            }, status: model.IsStart ? Loc.T("START") : null,
            statusTint: model.IsStart ? AppTheme.Accent : null, trailingIcon:
            expanded ? LucideIcons.ChevronUp : LucideIcons.ChevronDown);
        // The chevron is found by the name "TrailingIcon"; the cast throws if that child is not a
        // Label.
        chevron = (Label)title.FindChild("TrailingIcon", true, false);
        if (removal is (var statement, var taken))
        {
            // The plain glyph over a transparent button, so it lines up with the row's chevron.
            var remove = UiKit.PlainIconButton(LucideIcons.Trash, taken);
            remove.TooltipText = statement;
            remove.AddUiColorOverride("font_color", AppTheme.DangerBright);
            // Moving the trash button to the chevron's index places it just left of the chevron.
            var parent = chevron.GetParent();
            parent.AddChild(remove);
            parent.MoveChild(remove, chevron.GetIndex());
        }
        // Keyed by system id, one per row of the current load.
        _systemRows[model.Id] = title;
        Reveal();
        wrap.AddChild(title);
        wrap.AddChild(region);
        // Lets ExpandSystemRow open this row from outside, building its detail if it is not built
        // yet.
        _expandSystemRows[model.Id] = () =>
        {
            expanded = true;
            Reveal();
            if (built) return;
            var detail = new VBoxContainer { SizeFlagsHorizontal = Control.SizeFlags.ExpandFill };
            detail.AddThemeConstantOverride("separation", Mathf.RoundToInt(AppTheme.S(6)));
            region.Body.AddChild(detail);
            var indent = new MarginContainer();
            indent.AddThemeConstantOverride("margin_left", Mathf.RoundToInt(AppTheme.S(22)));
            detail.AddChild(indent);
            var worlds = new VBoxContainer { SizeFlagsHorizontal = Control.SizeFlags.ExpandFill };
            indent.AddChild(worlds);
            BuildExpandedSystem(worlds, manifest, model, content, changed);
            built = true;
        };
        if (expanded)
            Reveal();
        card.AddChild(UiKit.DimRule());
    }

    /// <summary>What the row's trash button says and does, or null when the mod has nothing there
    /// to remove.</summary>
    private (string Statement, Action Taken)? SystemRemoval(
        ModManifest manifest, ModSystemsModel.Row model
    )
    {
        // A replaced home system can always be removed. Otherwise the trash shows only when the
        // mod adds bodies or home structures or removes any; for example, 0 bodies, 1 home
        // structure and 0 removals counts 1.
        if (model.IsHome)
            return manifest.ReplaceSolarSystem
                ? (Loc.F("Remove {0} and bring back the Solar System", model.Name),
                   () => ChangeHomeSystemSource(manifest, false, _ => ReopenDraft(manifest.Id)))
                : (manifest.Bodies.Count
                          + manifest.Structures.Count(SolarSystemTemplate.IsHomeStructure)
                          + manifest.RemovedBodyIds.Count
                          + manifest.RemovedStructureIds.Count
                       == 0
                        ? null
                        : (Loc.T("Remove this mod's edits to the Solar System"),
                  () => ChangeHomeSystemSource(manifest, false, _ => ReopenDraft(manifest.Id))));
        // No layer means the mod neither adds nor edits this system, so there is nothing to
        // remove.
        var entry = StarSystemEditing.Layer(manifest, model.Id);
        return entry is null
            ? null
            : (entry["placement"] is null
                  ? Loc.F("Remove this mod's edits to {0}", model.Name)
                  : Loc.F("Delete {0}", model.Name),
              () => ConfirmRemoveSystemEdits(manifest.Id, model.Id));
    }

    /// <summary>The line saying which body new Sandboxes start on.</summary>
    private static string StartLine(ModSystemsModel.Row model)
    {
        // The name is entered text echoed back, so it is never a translation key: the placeholders are.
        var where = model.StartBodyName ?? Loc.T("the home planet");
        return model.IsDefaultStart
            ? Loc.F("New Sandboxes start on {0}, the default.", where)
            : Loc.F("New Sandboxes start on {0}.", where);
    }
}
