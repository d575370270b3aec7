/*
 * Builds and runs the mod editor's page for one deep-sky object: a nebula, a star cluster, or, for
 * any other kind, a galaxy. ShowDeepSkyEditor works out the object's JSON from the other enabled
 * mods plus this draft's own edit. If the draft removed the object or it cannot be found, the page
 * is a closed card; otherwise it is a DeepSkyForm beside a DeepSkyPreviewCanvas. The form's Edited
 * event redraws the preview, resets its caption and hides the save status. SAVE and the secondary
 * actions commit through CommitDraft with a callback that reopens this page or the draft. The
 * session kept in _deepSkyEditor lets RebuildDeepSkyEditor reopen the same object with the form's
 * values carried over.
 */
using System.Text.Json.Nodes;
using Godot;
using GarleZa.Core.Galaxy;
using GarleZa.Engine;
using GarleZa.Engine.Audio;
using GarleZa.Mods;
using static GarleZa.Loc;

namespace GarleZa.UI;

// Deep-sky object pages of the mod editor: a form per kind beside a live preview of what it draws.
internal sealed partial class ModsScreenController
{
    // The deep-sky editor session behind the page being shown, if any; RebuildDeepSkyEditor reopens
    // the page from it.
    private DeepSkyEditorSession _deepSkyEditor;

    // Replaces the tabs with one page -- the deep-sky editor (or a closed view of an object the
    // editor cannot show). An open _modal shuts with it: it belonged to the page being replaced.
    private void ShowDeepSkyEditor(string draftId, DeepSkyKind kind, string id, DeepSkyForm.State resume = null)
    {
        ApplyAuthoringContext(draftId);
        // Bails out before any modal or view is touched, so a call with no view slot or content
        // column mounted leaves the screen as it was.
        if (_viewSlot == null || _contentColumn == null)
        {
            return;
        }
        // The draft is looked up again on every call, so an id that no longer names a draft is a
        // silent no-op.
        var mod = FindDraft(draftId);
        if (mod == null)
        {
            return;
        }
        _modal?.QueueFree();
        _modal = null;
        // Any create-draft or draft-editor view is closed and the tab column hidden before the new
        // page goes into the view slot.
        CloseCreateDraftView();
        CloseDraftEditorView();
        _contentColumn.Visible = false;
        _viewSlot.Visible = true;
        var mf = mod.Manifest;
        // baseSource is what the composer, built from the enabled ids, gives for this object. edit
        // is this draft's own state for it, and source is the two combined. The form starts from
        // source, and SAVE diffs against baseSource.
        var baseIds = AuthoringContext.EnabledIds(AuthoringSettings, _installed, draftId);
        var baseSource = DeepSkyEditing.BaseComposer(_installed, baseIds, draftId).SourceOf(kind, id);
        var edit = DeepSkyEditing.StateOf(mf, kind, id);
        var source = DeepSkyEditing.Effective(mf, kind, id, baseSource);
        var session = new DeepSkyEditorSession { DraftId = draftId, Kind = kind, Id = id };
        // The session, page and draft id are recorded before any card is built.
        // RebuildDeepSkyEditor relies on _deepSkyEditor and _draftEditorId matching to know this
        // page is the one showing.
        var (pageRoot, page) = MountPage();
        _draftEditorPage = pageRoot;
        _draftEditorId = draftId;
        _deepSkyEditor = session;
        session.Page = page;
        var body = page.Body;
        _draftEditorColumn = body;
        // The header's back action reopens the draft editor, not the tab that led here.
        UiKit.AddScreenHeader(body, DeepSkyTitle(mf, kind, id).ToUpperInvariant(), () => ReopenDraft(draftId),
            T("EDIT MOD"), true);
        var content = new VBoxContainer { SizeFlagsHorizontal = Control.SizeFlags.ExpandFill, MouseFilter = Control.MouseFilterEnum.Pass };
        content.AddThemeConstantOverride("separation", Mathf.RoundToInt(AppTheme.S(10f)));
        var noun = DeepSkyNoun(kind);
        // Each card is a new section appended to content, so cards appear in the order they are
        // created below.
        VBoxContainer DeepSkyCard(string name) => AddSystemSection(content, name);

        // A removed object is checked first. It gets RESTORE even when its source is also missing,
        // and every other null-source case falls through to the missing card.
        if (edit == DeepSkyEditing.EditState.Removed || source == null)
        {
            body.AddChild(content);
            if (edit == DeepSkyEditing.EditState.Removed)
            {
                var card = DeepSkyCard("DeepSkyRemovedCard");
                card.AddChild(UiKit.SectionLabel(T("REMOVED BY THIS MOD"), false));
                card.AddChild(UiKit.BodyLabel(
                    Loc.F("This {0} is gone from worlds that use this mod. Restore it to bring it back as the game makes it.", noun),
                    13, AppTheme.TextSecondary));
                var restore = ActionFlow();
                // The manifest is fetched again at click time, so the null patch is applied to the
                // draft as it is then, not as it was when the page opened.
                restore.AddChild(UiKit.OutlinedButton(T("RESTORE"), () => CommitDraft(draftId,
                    DeepSkyEditing.WithPatch(FindDraft(draftId).Manifest, kind, id, null),
                    () => ShowDeepSkyEditor(draftId, kind, id)), LucideIcons.RotateCcw, true));
                card.AddChild(restore);
                return;
            }
            var missing = DeepSkyCard("DeepSkyMissingCard");
            // source is null here, yet the current catalog may still hold the id. In that case the
            // object exists, but only from a mod that the composer, built from the enabled ids,
            // did not include. The page words it as a mod loading after this one.
            var loadsLater = kind switch
            {
                DeepSkyKind.Nebula => DeepSkyCatalog.Current.Nebula(id) != null,
                DeepSkyKind.Cluster => DeepSkyCatalog.Current.Cluster(id) != null,
                _ => DeepSkyCatalog.Current.Galaxy(id) != null,
            };
            missing.AddChild(UiKit.BodyLabel(loadsLater
                ? Loc.F("This {0} comes from a mod that loads after this one, so these edits cannot change it. Remove them, or keep them for when this mod loads later.", noun)
                : Loc.F("This {0} is not in the galaxy any more. Remove its edits, or keep them for a galaxy that has it.", noun),
                13, AppTheme.TextSecondary));
            missing.AddChild(UiKit.OutlinedButton(T("REMOVE ITS EDITS"), () => CommitDraft(draftId,
                DeepSkyEditing.WithPatch(FindDraft(draftId).Manifest, kind, id, null),
                () => ShowDeepSkyEditor(draftId, kind, id)), LucideIcons.Trash, false, true));
            return;
        }

        // A resumed snapshot is applied after the form is built from source, so the carried-over
        // values replace the freshly loaded ones.
        var form = new DeepSkyForm(kind, source);
        if (resume != null)
        {
            form.Resume(resume);
        }
        // The form is stored on the session before any fields are built, because the Build*
        // helpers below take the session.
        session.Form = form;
        var preview = new DeepSkyPreviewCanvas { Name = "DeepSkyPreviewCanvas", SizeFlagsHorizontal = Control.SizeFlags.ExpandFill };
        session.Preview = preview;
        var previewCard = UiKit.Card();
        previewCard.Name = "DeepSkyPreviewCard";
        previewCard.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
        var previewBody = new VBoxContainer { SizeFlagsHorizontal = Control.SizeFlags.ExpandFill };
        previewBody.AddThemeConstantOverride("separation", Mathf.RoundToInt(AppTheme.S(8f)));
        previewCard.AddChild(previewBody);
        previewBody.AddChild(UiKit.SectionLabel(T("PREVIEW"), false));
        previewBody.AddChild(preview);
        var previewNote = UiKit.BodyLabel(T(PreviewCaption), 11, AppTheme.TextSecondary);
        previewNote.Name = "DeepSkyPreviewNote";
        previewBody.AddChild(previewNote);
        // When the canvas reports a problem it shows in place of the caption, and a null report
        // puts the caption back.
        preview.ProblemChanged += p => { previewNote.Text = p ?? T(PreviewCaption); };
        // A factory, not a value: each call builds a new Subject from the form's current values
        // and problem.
        preview.Source = () => new DeepSkyPreviewCanvas.Subject(kind, DeepSkyPreviewDef(kind, form), form.Problem);
        // Every edit redraws the preview and reads the caption from form.Problem, so a fixed value
        // clears the message without waiting for the canvas.
        form.Edited += () =>
        {
            preview.QueueRedraw();
            previewNote.Text = form.Problem ?? T(PreviewCaption);
        };

        // On narrow or short screens the preview sits in a disclosure at the top of the single
        // scrolling column, at a smaller height. Otherwise the form and preview sit side by side.
        if (AppTheme.IsPortrait || MenuPage.IsShortLandscape)
        {
            preview.CustomMinimumSize = new Vector2(0f, AppTheme.S(120f));
            var disclosure = UiKit.Disclosure(T("Preview"));
            disclosure.Body.AddChild(previewCard);
            content.AddChild(disclosure);
            body.AddChild(content);
        }
        else
        {
            // The page hands scrolling over to the form's own DragScroll, so the preview column
            // stays in place while the form scrolls.
            page.UseOwnScrolling();
            var split = new HBoxContainer { Name = "DeepSkySplit", SizeFlagsHorizontal = Control.SizeFlags.ExpandFill, SizeFlagsVertical = Control.SizeFlags.ExpandFill };
            split.AddThemeConstantOverride("separation", Mathf.RoundToInt(AppTheme.S(12f)));
            body.AddChild(split);
            var formScroll = new DragScroll { Name = "DeepSkyFormScroll", SizeFlagsHorizontal = Control.SizeFlags.ExpandFill, SizeFlagsVertical = Control.SizeFlags.ExpandFill, HorizontalScrollMode = ScrollContainer.ScrollMode.Disabled };
            formScroll.AddChild(content);
            ScrollEdgeFade.Attach(formScroll, content);
            split.AddChild(formScroll);
            var previewColumn = new VBoxContainer { Name = "DeepSkyPreviewColumn", CustomMinimumSize = new Vector2(AppTheme.S(PreviewColumnWidth), 0f) };
            preview.CustomMinimumSize = new Vector2(0f, AppTheme.S(PreviewHeight));
            previewColumn.AddChild(previewCard);
            split.AddChild(previewColumn);
        }

        // The about card comes after the preview disclosure in the narrow layout, so the preview
        // is the first thing in the column.
        var about = DeepSkyCard("DeepSkyAboutCard");
        about.AddChild(UiKit.SectionLabel(DeepSkyKindTitle(kind).ToUpperInvariant(), false));
        about.AddChild(UiKit.BodyLabel(DeepSkyOrigin(mf, kind, id, edit), 11, AppTheme.TextSecondary));
        // The nebula and galaxy forms get place, size and look cards; a cluster gets no look card.
        // The actions card is always created last.
        switch (kind)
        {
            case DeepSkyKind.Nebula:
                BuildNebulaForm(session, about, DeepSkyCard("DeepSkyPlaceCard"), DeepSkyCard("DeepSkySizeCard"), DeepSkyCard("DeepSkyLookCard"));
                break;
            case DeepSkyKind.Cluster:
                BuildClusterForm(session, about, DeepSkyCard("DeepSkyPlaceCard"), DeepSkyCard("DeepSkySizeCard"));
                break;
            default:
                BuildGalaxyForm(session, about, DeepSkyCard("DeepSkyPlaceCard"), DeepSkyCard("DeepSkySizeCard"), DeepSkyCard("DeepSkyLookCard"));
                break;
        }
        BuildDeepSkyActions(page, DeepSkyCard("DeepSkyActionsCard"), session, edit, baseSource);
    }

    // What the preview draws: the form's values as a def, or null while they do not read.
    private static object DeepSkyPreviewDef(DeepSkyKind kind, DeepSkyForm form)
    {
        // If the form's values do not collect into an entry, the preview gets null to draw.
        if (!form.TryCollect(out var entry, out _))
        {
            return null;
        }
        // The parse's success flag is not read; the preview receives def as the parse leaves it.
        DeepSkyEditing.TryParse(kind, entry, out var def, out _);
        return def;
    }

    private static string DeepSkyOrigin(ModManifest manifest, DeepSkyKind kind, string id, DeepSkyEditing.EditState? state)
    {
        // A mod's own additions are described the same way whatever the catalogs say.
        if (state == DeepSkyEditing.EditState.Added)
        {
            return T("Added by this mod.");
        }
        // The stock catalog decides the wording, so an object this draft only changes still reads
        // as shipped or as from another mod. A state of null, meaning no edit yet, falls to the
        // "Change any field" line.
        var fromGame = kind switch
        {
            DeepSkyKind.Nebula => DeepSkyCatalog.Stock.Nebula(id) != null,
            DeepSkyKind.Cluster => DeepSkyCatalog.Stock.Cluster(id) != null,
            _ => DeepSkyCatalog.Stock.Galaxy(id) != null,
        };
        var where = fromGame ? T("A real object the game ships.") : T("Added by another selected mod.");
        return state == DeepSkyEditing.EditState.Changed
            ? Loc.F("{0} This mod changes it: fields show the changed values.", where)
            : Loc.F("{0} Change any field, then SAVE.", where);
    }

    // Points the people at the field that said no: scroll to it and put its cursor there, so reading
    // the message and fixing the field is one motion and not a hunt.
    private static void PointAtDeepSkyField(DeepSkyEditorSession session, string path)
    {
        // Nothing happens for a null path, a path with no bound input, or an input that is freed
        // or hidden. A hidden field could not take focus or be scrolled to.
        if (path == null || !session.Inputs.TryGetValue(path, out var input)
            || !GodotObject.IsInstanceValid(input) || !input.IsVisibleInTree())
        {
            return;
        }
        // Only the nearest ScrollContainer ancestor scrolls; any outer scroll is left where it is.
        for (var parent = input.GetParent(); parent != null; parent = parent.GetParent())
        {
            if (parent is ScrollContainer scroll)
            {
                scroll.EnsureControlVisible(input);
                break;
            }
        }
        input.GrabFocus();
    }

    // SAVE in the footer, then the secondary actions in one "MORE" card.
    private void BuildDeepSkyActions(MenuPage sheet, VBoxContainer card, DeepSkyEditorSession session,
        DeepSkyEditing.EditState? state, JsonObject baseSource)
    {
        var draftId = session.DraftId;
        var kind = session.Kind;
        var id = session.Id;
        var form = session.Form;
        // The status label lives in the page footer beside SAVE and stays hidden until a save is
        // refused.
        var status = UiKit.BodyLabel("", 11, AppTheme.Caution);
        status.Name = "DeepSkySaveStatus";
        status.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
        status.SizeFlagsVertical = Control.SizeFlags.ShrinkCenter;
        status.Visible = false;
        // Wiped the moment the user edits a field, so a refused save does not keep scolding
        // after the refusal has been answered.
        form.Edited += () =>
        {
            if (status.Visible)
            {
                status.Visible = false;
            }
        };
        sheet.Footer.AddChild(status);
        sheet.FooterJoinsHeaderWhenShort = false;

        var save = UiKit.DialogButton(T("SAVE"), () =>
        {
            var mod = FindDraft(draftId);
            if (mod == null)
            {
                return;
            }
            // There are two checks in order. The form first reports values that do not collect,
            // with the offending path. Then DeepSkyEditing.Problem judges the collected entry as a
            // whole, and form.Friendly turns that into a message and the field to point at.
            if (!form.TryCollect(out var merged, out var problem, out var badPath))
            {
                status.Text = problem;
                status.Visible = true;
                PointAtDeepSkyField(session, badPath);
                return;
            }
            var friendly = DeepSkyEditing.Problem(kind, merged);
            if (friendly != null)
            {
                status.Text = form.Friendly(friendly, out var badField);
                status.Visible = true;
                PointAtDeepSkyField(session, badField);
                return;
            }
            // The draft's own additions, or objects with no base source, are stored as the whole
            // merged entry. Anything else is stored as the Diff between baseSource and the merged
            // values, so the manifest keeps a patch on what the other mods provide.
            var next = state == DeepSkyEditing.EditState.Added || baseSource == null
                ? DeepSkyEditing.WithAdded(mod.Manifest, kind, merged)
                : DeepSkyEditing.WithPatch(mod.Manifest, kind, id, DeepSkyEditing.Diff(baseSource, merged));
            CommitDraft(draftId, next, () => ShowDeepSkyEditor(draftId, kind, id));
        }, true);
        save.Name = "DeepSkySaveButton";
        sheet.Footer.AddChild(save);

        card.AddChild(UiKit.SectionLabel(T("MORE"), false));
        var noun = DeepSkyNoun(kind);
        var actions = ActionFlow();
        // Added objects offer only DELETE, which drops the addition and returns to the draft.
        // Others offer REMOVE, plus UNDO CHANGES when this draft already patches them.
        if (state == DeepSkyEditing.EditState.Added)
        {
            actions.AddChild(UiKit.OutlinedButton(T("DELETE"), () => ConfirmLosingDeepSkyEdits(form,
                Loc.F("DELETE {0}?", noun.ToUpperInvariant()), Loc.F("The {0} this mod adds is deleted.", noun), T("DELETE"),
                () => CommitDraft(draftId, DeepSkyEditing.WithoutAdded(FindDraft(draftId).Manifest, kind, id),
                    () => ReopenDraftAtDeepSky(draftId))), LucideIcons.Trash, false, true));
        }
        else
        {
            if (state == DeepSkyEditing.EditState.Changed)
            {
                // UNDO CHANGES clears this draft's patch by writing a null one, then reopens this
                // page so the form shows the base values again.
                actions.AddChild(UiKit.OutlinedButton(T("UNDO CHANGES"), () => GuardDeepSkyEdits(form, () =>
                    CommitDraft(draftId, DeepSkyEditing.WithPatch(FindDraft(draftId).Manifest, kind, id, null),
                        () => ShowDeepSkyEditor(draftId, kind, id))), LucideIcons.RotateCcw));
            }
            // Once REMOVE is committed, this object's page only offers RESTORE, so the draft
            // editor is reopened at its deep-sky card instead.
            actions.AddChild(UiKit.OutlinedButton(T("REMOVE"), () => ConfirmLosingDeepSkyEdits(form,
                Loc.F("REMOVE {0}?", noun.ToUpperInvariant()), Loc.F("Worlds that use this mod will not have this {0}. RESTORE on its page brings it back.", noun), T("REMOVE"),
                () => CommitDraft(draftId, DeepSkyEditing.WithRemoved(FindDraft(draftId).Manifest, kind, id, true),
                    () => ReopenDraftAtDeepSky(draftId))), LucideIcons.Trash, false, true));
        }
        card.AddChild(actions);
    }

    // Asks before values typed on the page are thrown away; with nothing typed it goes straight on.
    private void GuardDeepSkyEdits(DeepSkyForm form, System.Action proceed)
    {
        // With no form or no typed changes there is nothing to lose, so proceed runs at once
        // without a dialog.
        if (form == null || !form.AnyChanged)
        {
            proceed();
            return;
        }
        // Any modal already open is freed before this one replaces it in _modal.
        _modal?.QueueFree();
        var modal = UiModal.Open(_host, T("DISCARD CHANGES?"), 440f, false);
        _modal = modal;
        // The check matters: if a newer modal has taken _modal by the time this one closes, that
        // newer reference is kept.
        modal.Closed += () =>
        {
            if (_modal == modal)
            {
                _modal = null;
            }
        };
        modal.Content.AddChild(UiKit.BodyLabel(T("The values you typed on this page are not saved yet."), 13, AppTheme.TextPrimary));
        modal.AddAction(T("KEEP EDITING"), () =>
        {
            UiAudio.Instance?.PlayClack();
            modal.Close();
        }, false, false);
        // The modal is closed before proceed runs, so whatever proceed shows does not open under
        // this dialog.
        modal.AddAction(T("DISCARD"), () =>
        {
            UiAudio.Instance?.PlayClick();
            modal.Close();
            proceed();
        }, false, true);
    }

    // REMOVE and DELETE would otherwise switch this page away -- and throw away what was typed on
    // it -- the instant they were pressed. One line says what is going, another what stays at risk,
    // when there is anything to lose.
    private void ConfirmLosingDeepSkyEdits(DeepSkyForm form, string title, string message, string confirm, System.Action onConfirm)
    {
        // With typed values pending, the confirm adds a sentence about losing them and names its
        // cancel KEEP EDITING; otherwise the cancel is a plain CANCEL.
        if (form.AnyChanged)
        {
            ShowConfirm(title, message + T(" The values you typed on this page are lost too."), confirm,
                AppTheme.Danger, onConfirm, T("KEEP EDITING"));
            return;
        }
        ShowConfirm(title, message, confirm, AppTheme.Danger, onConfirm, "CANCEL");
    }

    // Returns to the mod editor with its deep-sky card in view.
    private void ReopenDraftAtDeepSky(string draftId)
    {
        // A draft that has since gone is a no-op rather than a reopen.
        var mod = FindDraft(draftId);
        if (mod == null)
        {
            return;
        }
        ShowDraftEditor(mod);
        RevealDraftCard("ModDeepSkyCard");
    }

    // The reopened editor's card is laid out a few frames later: wait for that, then reveal it.
    private void RevealDraftCard(string cardName)
    {
        // The handler runs once per processed frame. It unsubscribes as soon as the page is freed.
        // On its third run it unsubscribes and calls "reveal" on the first descendant named
        // cardName, if there is one.
        var frames = 0;

        void WaitForLayout()
        {
            if (!GodotObject.IsInstanceValid(_draftEditorPage))
            {
                _host.GetTree().ProcessFrame -= WaitForLayout;
                return;
            }
            // Counting from zero, runs one and two only increment the counter; the reveal happens
            // on run three.
            if (++frames < 3)
            {
                return;
            }

            _host.GetTree().ProcessFrame -= WaitForLayout;
            if (GodotObject.IsInstanceValid(_draftEditorPage))
            {
                _draftEditorPage.FindChild(cardName, true, false)?.Call("reveal");
            }
        }

        _host.GetTree().ProcessFrame += WaitForLayout;
    }

    /// <summary>
    /// Returns false when no deep-sky page is recorded or the editor now belongs to a different
    /// draft, and true once the same object is reopened. On the closed views Form is null, so the
    /// page reopens with nothing to resume.
    /// </summary>
    private bool RebuildDeepSkyEditor()
    {
        var session = _deepSkyEditor;
        if (session == null || _draftEditorId != session.DraftId)
        {
            return false;
        }
        // Reopens the same object, carrying the form's values over.
        ShowDeepSkyEditor(session.DraftId, session.Kind, session.Id, session.Form?.Snapshot());
        return true;
    }

    // About, place and size cards for a nebula; its look follows its kind.
    private void BuildNebulaForm(DeepSkyEditorSession session, VBoxContainer about, VBoxContainer place, VBoxContainer size, VBoxContainer look)
    {
        var form = session.Form;

        about.AddChild(FormText(session, "name", T("Name"), true, false));
        // The look card's bindings, released each time the kind rebuilds it.
        var lookPaths = new System.Collections.Generic.HashSet<string>(System.StringComparer.Ordinal);
        // Releases the old look bindings, empties the card, and rebuilds it inside form.Section,
        // which yields the paths bound this time. Without the release, bindings to the freed rows
        // would stay on the form.
        void PreviewNebulaArt()
        {
            form.Release(lookPaths);
            ClearChildren(look);
            lookPaths = form.Section(() => BuildGalaxyLook(session, look));
        }
        // The kind picker runs the rebuild whenever the kind changes, so the look fields always
        // match the chosen kind.
        about.AddChild(FormPicker(form, "kind", T("Kind"), NebulaKinds, true, PreviewNebulaArt));
        about.AddChild(FormText(session, "description", T("Description"), true, true));
        about.AddChild(FormText(session, "centralSystemId", T("Central star id"), false, false));
        about.AddChild(UiKit.BodyLabel(T("The central star id is optional: a star system the nebula sits on, like crab-pulsar."),
            11, AppTheme.TextSecondary));

        // A nebula whose central star is charted moves with that star. Its placement fields are
        // replaced by a note saying how to free it.
        if (DeepSkyEditing.ChartedStarName(form.Json) is { } charted)
        {
            place.AddChild(UiKit.SectionLabel(T("PLACE"), false));
            place.AddChild(UiKit.BodyLabel(Loc.F("This nebula surrounds {0} and moves with it. To place it yourself, clear its central star id and save.", charted),
                13, AppTheme.TextSecondary));
        }
        else
        {
            BuildPlacement(session, place);
        }
        place.AddChild(UiKit.SectionLabel(T("ORIENTATION"), false));
        // Which angle field appears is decided once, at build time, by whether the JSON already
        // holds mapAngleDeg. Clearing it while the page is open does not switch the field.
        place.AddChild(form.Json["mapAngleDeg"] != null
            ? FormNumber(session, "mapAngleDeg", T("Map angle (°)"), false)
            : FormNumber(session, "angleFromSightDeg", T("Angle from line of sight (°)"), false));
        place.AddChild(FormNumber(session, "motionPositionAngleDeg", T("Bow shock motion (°)"), false));
        place.AddChild(FormNumber(session, "standoffLightYears", T("Bow shock standoff (ly)"), false));
        place.AddChild(UiKit.BodyLabel(T("A bow shock is set by its star's motion (a sky position angle) and how far ahead its arc stands. Other kinds leave those two empty."),
            11, AppTheme.TextSecondary));

        size.AddChild(UiKit.SectionLabel(T("SIZE"), false));
        size.AddChild(FormNumber(session, "radiusLightYears",
            Loc.F("Radius (up to {0} ly)", BodyFieldText.Number(2000d)), true));
        size.AddChild(FormDial(form, "axisRatio", T("Axis ratio"), 1.0, true));
        // Called once here so the look card is filled on first open, not only after the kind
        // changes.
        PreviewNebulaArt();
    }

    private static void ClearChildren(Node parent)
    {
        // Each child is taken out of the tree at once and freed later. Old rows therefore leave
        // the layout before the replacements are added in the same frame.
        foreach (var child in parent.GetChildren())
        {
            parent.RemoveChild(child);
            child.QueueFree();
        }
    }

    /// <summary>
    /// A cluster's kind is a plain choice with no rebuild hook, because the cluster page has no
    /// look card for it to change.
    /// </summary>
    private void BuildClusterForm(DeepSkyEditorSession session, VBoxContainer about, VBoxContainer place, VBoxContainer size)
    {
        var form = session.Form;
        about.AddChild(FormText(session, "name", T("Name"), true, false));
        about.AddChild(FormChoice(form, "kind", T("Kind"), ClusterKinds));

        BuildPlacement(session, place);

        size.AddChild(UiKit.SectionLabel(T("STARS"), false));
        size.AddChild(FormNumber(session, "stars", T("Stars"), true));
        size.AddChild(FormNumber(session, "plummerRadiusLightYears",
            T("Core radius (ly)"), true));
        size.AddChild(FormNumber(session, "radiusLightYears",
            Loc.F("Tidal radius (up to {0} ly)", BodyFieldText.Number(1000d)), true));
        size.AddChild(FormNumber(session, "ageMyr", T("Age (million years)"), false));
        size.AddChild(FormNumber(session, "blackHoleSolarMasses", T("Black hole (Suns)"), false));
        size.AddChild(UiKit.BodyLabel(
            T("The brightest stars (up to 16,384) are real systems to fly to, laid out on the cluster's profile inside the tidal radius. An empty age uses the kind's typical age."),
            11, AppTheme.TextSecondary));
    }
}
