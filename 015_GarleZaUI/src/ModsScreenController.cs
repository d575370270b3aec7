using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json.Nodes;
using GarleZa.Core.Galaxy;
using GarleZa.Core.Maths;
using GarleZa.Engine.Audio;
using GarleZa.Mods;
using GarleZa.Persistence;
using Godot;

namespace GarleZa.UI;

/// <summary>
/// Drives <see cref="ModsScreen"/>: builds the mod cards from the catalogue and runs the
/// install / update / remove actions.
/// </summary>
internal sealed partial class ModsScreenController
{
    private const float PreviewColumnWidth = 300f;
    private const float PreviewHeight = 270f;
    private const double DialStep = 0.01;
    private const double MinimumDialRatio = 0.05;
    private const string ShadersCardName = "ModShadersCard";

    private const double DefaultNewSystemOffsetLightYears = 3d;

    private const int ClearSpotSearchSteps = 48;

    private const double GalaxyDiskOffsetFraction = 0.3;

    private const int ResumeLabelNameLimit = 16;

    private const double ClearSpotStepAtCentreLightYears = 0.5;

    /// <summary>
    /// A token for the systems card of the screen now showing. A device disk is read on a
    /// thread pool while the card is still being built; this one lets that read drop its
    /// answer if the screen has since moved on, so a late result never lands on a screen it
    /// was not built for.
    /// </summary>
    private int _systemsCardRequest;

    /// <summary>One card row - enough to learn what a device holds. The rest wait for the button.</summary>
    private const int FirstSystemRows = 1;

    private string _pendingSystemsReveal;

    /// <summary>The rows are on screen, so later facts and refreshes only rewrite them.</summary>
    private bool _systemsCardReady;

    private readonly ModsScreen _host;

    private VBoxContainer _modsBox;

    /// <summary>
    /// The title line under the catalogue: how many mods are installed and what is on offer.
    /// It is the one label that changes in place when a download or a refresh finishes, so it
    /// is held on the controller rather than looked up in the tree.
    /// </summary>
    private Label _summary;

    private UiModal _modal;

    /// <summary>
    /// Set by <see cref="ApplySelected"/> when the mods turn on but the save still runs the
    /// mods it was made with, so the card shows it as it happens rather than after the fact.
    /// </summary>
    private string _saveApplyWarning;

    private JsonItemEditorSession _jsonItemEditor;

    /// <summary>
    /// Inside this screen's own margin, which is the page margin on a wide window and none
    /// at all when the window is narrow enough to fill the side pages.
    /// </summary>
    private MarginContainer _rootMargin;

    /// <summary>
    /// The list beside the opt-in preview column, so a position and the account that gates it
    /// can push the catalogue column in by the width it reserves.
    /// </summary>
    private Control _contentColumn;

    /// <summary>The catalogue margin, wider on a phone so its card border frames the content.</summary>
    private MarginContainer _catalogMargin;

    /// <summary>
    /// One <see cref="MenuPage"/> shared by everything that is not mask editing, so entering the
    /// mask editor is a real full-screen page switch rather than a hand-built overlay.
    /// </summary>
    private MenuPage _page;
    private Button _importButton;
    private Button _newModButton;
    private Button _toolsButton;

    /// <summary>The footer action row, rebuilt on a window resize so a landscape phone keeps it on one line.</summary>
    private HFlowContainer _footerFlow;
    private MarginContainer _viewSlot;
    private Control _newModPage;
    private VBoxContainer _newModColumn;
    private Control _draftEditorPage;
    private VBoxContainer _draftEditorColumn;

    /// <summary>The editable mod the editor page is working on.</summary>
    private string _draftEditorId;
    private const string PartSizesNodeName = "partSizes";

    /// <summary>
    /// Invalidates an older visibility refresh. Screen switches can overlap when a user taps
    /// quickly; only the latest request may rebuild mod cards or run per-item post-processing.
    /// </summary>
    private int _refreshRequest;

    /// <summary>The last player mod applied to the current save, with its report; null until one is applied.</summary>
    private (ModsScreenController.ApplyContext Context, ApplyReport Report, int Generation)? _lastApplied;
    private int _sandboxPickerRequest;
    private int _draftApplyRequest;

    /// <summary>The rows already on screen, so the first frame shows rows rather than a spinner.</summary>
    private const int FirstRows = 6;

    /// <summary>Rows added per idle frame - enough to keep scrolling smooth on a phone.</summary>
    private const int RowsPerFrame = 2;
    private ModsScreenController.PartEditorSession _partEditor;

    /// <summary>
    /// One shared texture asset for the preview for every edited part, overwritten in place the
    /// way the other art editors reuse one. It is deliberately not a content id, so it never
    /// reaches the Components page when the editor is first entered without a save, where every
    /// part should start out empty rather than showing some other part's draft.
    /// </summary>
    private const string PreviewSpriteId = "rf.__part-preview";
    private const float PortraitPreviewHeightFrac = 0.42f;
    private bool _previewDeployArtTouched;

    /// <summary>Suffix on a second sprite that overlays the main one glowing at night.</summary>
    private const string ShineSuffix = "_shine";

    /// <summary>Thumbnails rendered per idle frame, so the per-state pass never stalls input.</summary>
    private const int PartThumbnailsPerFrame = 12;

    /// <summary>The deep-sky card: a row per object the mod adds, changes or removes, and buttons to add new ones.</summary>
    private void AddDeepSkyCard(VBoxContainer card, string draftId)
    {
        InstalledMod draft = FindDraft(draftId);
        if (draft == null)
        {
            return;
        }
        IReadOnlyList<DeepSkyEditing.EditRow> rows = DeepSkyEditing.Rows(draft.Manifest);
        // When the mod empties the galaxy and edits nothing, only a note is shown, with no search
        // or add buttons. Once it has rows, the full card is shown.
        if (draft.Manifest.EmptyGalaxy && rows.Count == 0)
        {
            card.AddChild(UiKit.SectionLabel(Loc.T("DEEP SKY")));
            card.AddChild(UiKit.BodyLabel(Loc.T("This mod empties the galaxy, so its worlds have no nebulae, star clusters or galaxies."),
                11, AppTheme.TextSecondary));
            return;
        }
        card.AddChild(AlignedRow(UiKit.SectionLabel(Loc.F<int>("DEEP SKY ({0})", rows.Count)), new Control[]
        {
            UiKit.OutlinedButton(Loc.T("EDIT AN OBJECT"), () => PickDeepSkyObject(draftId), LucideIcons.Search),
        }));
        card.AddChild(UiKit.BodyLabel(Loc.T("Change, remove or add nebulae, star clusters and galaxies anywhere in the universe."),
            11, AppTheme.TextSecondary));
        card.AddChild(AlignedRow(new Control(), new Control[]
        {
            UiKit.OutlinedButton(Loc.T("ADD NEBULA"), () => ShowAddDeepSky(draftId, DeepSkyKind.Nebula), LucideIcons.Plus),
            UiKit.OutlinedButton(Loc.T("ADD CLUSTER"), () => ShowAddDeepSky(draftId, DeepSkyKind.Cluster), LucideIcons.Plus),
            UiKit.OutlinedButton(Loc.T("ADD GALAXY"), () => ShowAddDeepSky(draftId, DeepSkyKind.Galaxy), LucideIcons.Plus),
        }));
        foreach (DeepSkyEditing.EditRow row in rows)
        {
            DeepSkyKind kind = row.Kind;
            string id = row.Id;
            (string status, Color colour) = DeepSkyRowStatus(row.State);
            card.AddChild(UiKit.DetailActionRow(DeepSkyIcon(kind), DeepSkyTitle(draft.Manifest, kind, id), DeepSkyKindTitle(kind),
                () => ShowDeepSkyEditor(draftId, kind, id), status, (UiColor)colour));
        }
    }

    private static (string Status, Color Colour) DeepSkyRowStatus(DeepSkyEditing.EditState state)
    {
        (string Status, UiColor Colour) labelled = state switch
        {
            DeepSkyEditing.EditState.Removed => (Loc.T("REMOVED"), AppTheme.Danger),
            DeepSkyEditing.EditState.Added => (Loc.T("ADDED"), AppTheme.Success),
            _ => (Loc.T("CHANGED"), AppTheme.AccentBright),
        };
        return (labelled.Status, (Color)labelled.Colour);
    }

    /// <summary>
    /// The default arm covers Galaxy and any kind not listed.
    /// </summary>
    private static string DeepSkyIcon(DeepSkyKind kind) => kind switch
    {
        DeepSkyKind.Nebula => LucideIcons.Sparkles,
        DeepSkyKind.Cluster => LucideIcons.CircleDashed,
        _ => LucideIcons.Orbit,
    };

    private static string DeepSkyNoun(DeepSkyKind kind) => kind switch
    {
        DeepSkyKind.Nebula => Loc.T("nebula"),
        DeepSkyKind.Cluster => Loc.T("star cluster"),
        _ => Loc.T("galaxy"),
    };

    private static string DeepSkyKindTitle(DeepSkyKind kind) => kind switch
    {
        DeepSkyKind.Nebula => Loc.T("Nebula"),
        DeepSkyKind.Cluster => Loc.T("Star cluster"),
        _ => Loc.T("Galaxy"),
    };

    /// <summary>The name a row shows: the mod's own name while it is added or changed, else the authored one.</summary>
    private static string DeepSkyTitle(ModManifest manifest, DeepSkyKind kind, string id)
    {
        // A layer the mod adds wins over a patch of an existing object. An empty or missing name
        // falls through to the catalogue name.
        JsonObject layer = DeepSkyEditing.Added(manifest, kind, id) ?? DeepSkyEditing.Patch(manifest, kind, id);
        string own = (layer?["name"] as JsonValue)?.ToString();
        if (own != null && own.Length > 0)
        {
            return own;
        }
        // The current catalogue is tried first, then the stock one, which still names objects the
        // mods remove. The id is the last fallback, so a row always has a title.
        GarleZa.Core.Galaxy.DeepSkyCatalog current = GarleZa.Core.Galaxy.DeepSkyCatalog.Current;
        string name = kind switch
        {
            DeepSkyKind.Nebula => current.Nebula(id)?.Name ?? GarleZa.Core.Galaxy.DeepSkyCatalog.Stock.Nebula(id)?.Name,
            DeepSkyKind.Cluster => current.Cluster(id)?.Name ?? GarleZa.Core.Galaxy.DeepSkyCatalog.Stock.Cluster(id)?.Name,
            _ => current.Galaxy(id)?.Name ?? GarleZa.Core.Galaxy.DeepSkyCatalog.Stock.Galaxy(id)?.Name,
        };
        return name ?? id;
    }

    /// <summary>A search over every nebula, cluster and galaxy in the world the selected mods make, then that object's page.</summary>
    private void PickDeepSkyObject(string draftId)
    {
        UiAudio.Instance?.PlayClick();
        string title = Loc.T("EDIT DEEP SKY");
        UiModal modal = UiModal.Open(_host, title, 560f, true, 0.76f, 4000f, 0.78f);
        modal.CloseOnBackdropTap = true;
        modal.DisableContentScroll();
        // On a short screen the hint line is dropped and the header tightened, leaving the height
        // for results.
        if (!StarSearchPanel.IsShortScreen)
        {
            modal.Content.AddChild(UiKit.BodyLabel(
                Loc.T("Pick a nebula, star cluster or galaxy to change or remove."), 11, AppTheme.TextSecondary));
        }
        else
        {
            modal.UseCompactHeaderSpacing();
        }
        StarSearchPanel.Build(modal.Content, new StarSearchPanel.Options
        {
            OriginLightYears = Vec2D.Zero,
            ResolveDesignation = (text, entries) =>
                GarleZa.Core.Galaxy.GalacticIndexLookup.ResolveDesignation(text, entries, null, null),
            Kinds = kind => kind is GarleZa.Core.Galaxy.GalacticIndexKind.Galaxy
                or GarleZa.Core.Galaxy.GalacticIndexKind.Nebula
                or GarleZa.Core.Galaxy.GalacticIndexKind.Cluster,
            Placeholder = Loc.T("Search nebulae, clusters and galaxies"),
            BrowseHint = Loc.T("Famous objects first. Type a name, like Orion, Pleiades or Andromeda."),
            HeaderHost = modal.HeaderExtras,
            OnPick = entry =>
            {
                DeepSkyKind kind = entry.Kind switch
                {
                    GarleZa.Core.Galaxy.GalacticIndexKind.Nebula => DeepSkyKind.Nebula,
                    GarleZa.Core.Galaxy.GalacticIndexKind.Cluster => DeepSkyKind.Cluster,
                    _ => DeepSkyKind.Galaxy,
                };
                // A refusal leaves the search modal open, so the creator can pick another object
                // without searching again.
                string refusal = DeepSkyPickRefusal(draftId, kind, entry.TargetId);
                if (refusal != null)
                {
                    ShowMessage(title, refusal);
                    return;
                }
                // The search closes before the editor opens, so the two modals are never stacked.
                modal.Close();
                ShowDeepSkyEditor(draftId, kind, entry.TargetId);
            },
        });
    }

    /// <summary>Why editing the picked object cannot happen, or null when it can - the one built-in galaxy nothing may change, and an object this mod set does not place.</summary>
    private string DeepSkyPickRefusal(string draftId, DeepSkyKind kind, string id)
    {
        // The Milky Way is refused by its id before any catalogue lookup, so it can never be
        // opened for editing, whatever the loaded mods place.
        if (kind == DeepSkyKind.Galaxy && id == "milky-way")
        {
            return Loc.T("The Milky Way is built into the game and cannot be changed.");
        }
        string noun = DeepSkyNoun(kind);
        bool placed = kind switch
        {
            DeepSkyKind.Nebula => GarleZa.Core.Galaxy.DeepSkyCatalog.Current.Nebula(id) != null,
            DeepSkyKind.Cluster => GarleZa.Core.Galaxy.DeepSkyCatalog.Current.Cluster(id) != null,
            _ => GarleZa.Core.Galaxy.DeepSkyCatalog.Current.Galaxy(id) != null,
        };
        // Only objects in the current catalogue can be edited. Galaxies the game generates are not
        // in it, so they get their own message pointing to ADD GALAXY.
        if (!placed)
        {
            return kind == DeepSkyKind.Galaxy
                ? Loc.T("Generated galaxies cannot be changed. Use ADD GALAXY to place a galaxy of your own.")
                : Loc.F<string>("This {0} is not in the galaxy the selected mods make.", noun);
        }
        InstalledMod draft = FindDraft(draftId);
        // An object this mod already adds, changes or removes can always be reopened. A missing
        // draft is not refused here either.
        if (draft == null || DeepSkyEditing.StateOf(draft.Manifest, kind, id) != null)
        {
            return null;
        }
        // An object the mods loading up to this one do not place comes from a mod that loads after it.
        List<string> enabled = AuthoringContext.EnabledIds(AuthoringSettings, _installed, draftId);
        // Only the mods enabled up to this one are composed. An object with no source among them
        // can only have come later in the load order.
        if (DeepSkyEditing.BaseComposer(_installed, enabled, draftId).SourceOf(kind, id) != null)
        {
            return null;
        }
        return Loc.F<string>("This {0} comes from a mod that loads after this one, so this mod cannot change it.", noun);
    }

    /// <summary>
    /// ADD NEBULA / ADD CLUSTER / ADD GALAXY: the mod the page edits, plus a name and how far
    /// beyond the chosen object to place it before opening it, because the only mandatory field -
    /// its position - is not usually done by hand.
    /// </summary>
    private void ShowAddDeepSky(string draftId, DeepSkyKind kind)
    {
        string noun = DeepSkyNoun(kind);
        // Names already used by the current catalogue and by this draft, for this kind. The unique
        // name is only a placeholder, so an empty field is passed on as typed.
        HashSet<string> namesInUse = DeepSkyEditing.NamesInUse(
            GarleZa.Core.Galaxy.DeepSkyCatalog.Current, kind, FindDraft(draftId)?.Manifest);
        string suggested = DeepSkyEditing.UniqueName(DeepSkyEditing.DefaultName(kind),
            candidate => DeepSkyEditing.NameInUse(namesInUse, candidate));
        UiModal modal = UiModal.Open(_host, Loc.F<string>("ADD {0}", noun.ToUpperInvariant()), 520f, true);
        modal.Content.AddChild(UiKit.BodyLabel(
            Loc.F<string>("The new {0} is placed away from the Sun beyond the object you pick, beside it when that spot is taken. Its page opens next to change everything else.", noun),
            13, AppTheme.TextSecondary));
        modal.Content.AddChild(DraftLine(Loc.T("Name"), "", out LineEdit name));
        name.PlaceholderText = suggested;
        // This caps the typed name at 64 characters.
        name.MaxLength = 64;
        Label nameError = UiKit.BodyLabel("", 11, AppTheme.Caution);
        nameError.Name = "DeepSkyAddNameError";
        nameError.Visible = false;
        modal.Content.AddChild(nameError);
        // Any earlier error is hidden as soon as the field is edited again.
        name.TextChanged += _ => nameError.Visible = false;
        modal.Content.AddChild(DraftLine(Loc.T("Light-years beyond"),
            BodyFieldText.Number(DeepSkyEditing.DefaultOffsetLightYears(kind)), out LineEdit offset));
        Label offsetError = UiKit.BodyLabel("", 11, AppTheme.Caution);
        offsetError.Name = "DeepSkyAddOffsetError";
        offsetError.Visible = false;
        modal.Content.AddChild(offsetError);
        offset.TextChanged += _ => offsetError.Visible = false;
        // Placement starts from the Sun at the origin. CHOOSE A PLACE replaces it through the
        // closure, and the label follows.
        Vec2D near = Vec2D.Zero;
        Label nearLabel = UiKit.BodyLabel(Loc.T("Near: the Sun"), 11, AppTheme.TextSecondary);
        modal.Content.AddChild(nearLabel);
        modal.Content.AddChild(UiKit.OutlinedButton(Loc.T("CHOOSE A PLACE"), () => PickDeepSkyPlace(entry =>
        {
            near = entry.PositionLightYears;
            nearLabel.Text = Loc.F<string>("Near: {0}", entry.Name);
        }), LucideIcons.Search));
        modal.AddAction(Loc.T("CANCEL"), modal.Close, false);
        modal.AddAction(Loc.F<string>("ADD {0}", noun.ToUpperInvariant()), () =>
        {
            // The draft is looked up again at click time, because it may have changed or gone
            // while the modal was open. If it is gone, nothing happens and the modal stays open.
            InstalledMod draft = FindDraft(draftId);
            if (draft == null)
            {
                return;
            }
            // The negated > rejects NaN as well as zero and negative distances. Parsing follows
            // the current culture, so a comma decimal works where the locale uses one.
            if (!DeepSkyForm.TryParseNumber(offset.Text, CultureInfo.CurrentCulture, false, out double distance)
                || !(distance > 0d))
            {
                offsetError.Text = Loc.F<string>("Type a distance in light-years greater than zero, like {0}.",
                    BodyFieldText.Number(DeepSkyEditing.DefaultOffsetLightYears(kind)));
                offsetError.Visible = true;
                return;
            }
            Vec2D placed = DeepSkyEditing.PlaceNear(near, distance);
            // Written as a negated <= so that NaN and infinity, from a huge typed distance, are
            // refused too. For example, 1e14 light-years beyond the Sun is refused.
            if (!(placed.Length <= 1e13))
            {
                offsetError.Text = Loc.T("That is past the edge of the universe. Choose a shorter distance.");
                offsetError.Visible = true;
                return;
            }
            JsonObject layer = DeepSkyEditing.NewEntryNear(kind, draftId, draft.Manifest, name.Text,
                near, distance, GarleZa.Core.Galaxy.DeepSkyCatalog.Current, out DeepSkyEditing.NewEntryProblem problem);
            // This is tested before the null layer, so a name clash gets its own message on the
            // name field. Any other null layer is reported as no room.
            if (problem == DeepSkyEditing.NewEntryProblem.NameInUse)
            {
                nameError.Text = Loc.F<string, string>("Another {0} is already called {1}. Choose another name.",
                    noun, name.Text.Trim());
                nameError.Visible = true;
                return;
            }
            if (layer == null)
            {
                offsetError.Text = Loc.F<string>("There is no room for a new {0} there. Choose another place or a longer distance.", noun);
                offsetError.Visible = true;
                return;
            }
            // The id is read back from the new layer, because NewEntryNear makes it. It is taken
            // before the commit so the callback can open that object's page.
            string id = GarleZa.Core.Galaxy.DeepSkyLayerCodec.IdOf(layer);
            // The modal closes and the editor opens only inside CommitDraft's callback, not
            // straight after the call.
            CommitDraft(draftId, DeepSkyEditing.WithAdded(draft.Manifest, kind, layer), () =>
            {
                modal.Close();
                ShowDeepSkyEditor(draftId, kind, id);
            });
        }, true);
    }

    /// <summary>
    /// Picks where a new nebula, cluster or galaxy goes - named or catalogued, since a new one is
    /// usually placed by a famous object and offset by a distance. Named with CHOOSE A PLACE: the
    /// button names the thing being picked, this modal names its kind.
    /// </summary>
    private void PickDeepSkyPlace(System.Action<GarleZa.Core.Galaxy.GalacticIndexEntry> onPick)
    {
        UiModal modal = UiModal.Open(_host, Loc.T("CHOOSE A PLACE"), 560f, true, 0.76f, 4000f, 0.78f);
        modal.CloseOnBackdropTap = true;
        modal.DisableContentScroll();
        if (StarSearchPanel.IsShortScreen)
        {
            modal.UseCompactHeaderSpacing();
        }
        // Unlike the object search, this one sets no Kinds filter and uses tabs, so the anchor can
        // be any entry the index offers.
        StarSearchPanel.Build(modal.Content, new StarSearchPanel.Options
        {
            OriginLightYears = Vec2D.Zero,
            ResolveDesignation = (text, entries) =>
                GarleZa.Core.Galaxy.GalacticIndexLookup.ResolveDesignation(text, entries, null, null),
            Tabs = true,
            HeaderHost = modal.HeaderExtras,
            OnPick = entry =>
            {
                // The modal closes before the callback runs, so the callback acts on the add form
                // beneath it.
                modal.Close();
                onPick(entry);
            },
        });
    }
}
