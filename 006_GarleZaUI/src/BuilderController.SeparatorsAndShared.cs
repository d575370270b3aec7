using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Godot;
using GarleZa.Core.Rocket.Blueprint;
using GarleZa.Core.Rocket.Parts;
using GarleZa.Core.Scripting;
using GarleZa.Core.Sim;
using GarleZa.Engine.Audio;
using GarleZa.Persistence;
using static GarleZa.Loc;
using Decal = GarleZa.Core.Rocket.Decal.Decal;

namespace GarleZa.UI;

internal sealed partial class BuilderController
{
    private void ClearAll()
    {
        // Nothing to clear means no undo snapshot is pushed, so a clear on an empty, unnamed
        // rocket leaves the undo stack as it was.
        if (_blueprint.Parts.Count == 0 && _blueprint.Decals.Count == 0 && !HasRocketName)
        {
            return;
        }

        // The untouchability check runs before the snapshot and the wipe, so a refused
        // clear leaves no undo entry behind.
        if (EmbeddedRemovalRefused(_blueprint.Parts.Select(p => p.InstanceId)))
        {
            return;
        }
        // The snapshot of the rocket before the wipe is pushed first, so this clear can be undone
        // back to it.
        PushUndo();
        // The entry just pushed is remembered as the one that undoes this clear, and any earlier
        // redo of a clear is dropped.
        _clearRocketUndoEntry = _undoStack.Last!.Value;
        _clearRocketRedoEntry = null;
        _blueprint = _blueprint.With(DefaultRocketName, Array.Empty<GridPart>(), Array.Empty<DockBond>(), Array.Empty<Decal>());
        SetNameField(DefaultRocketName);
        _flightProgram = null;
        // Both program fields are reset, so a stale unreadable program can't make a later share of
        // the empty rocket refuse in SharedRocketCode.
        _unreadableProgram = null;
        _paint?.Clear();
        _editingDrawTemplate = null;
        ClearSelection();
        RefreshAll();
        _canvas.QueueRedraw();
    }

    /// <summary>
    /// The retention preview: a button that names the section staying with the decoupler
    /// when it fires, or why it cannot fire, and flashes that section on the canvas,
    /// followed by its hint line.
    /// </summary>
    private int AddSeparatorRetentionPreview(VBoxContainer root, GridPart separator)
    {
        Label hint = PartSettingsHint(T("Shows the section that keeps this decoupler when it fires, as built."));
        hint.Name = "SeparatorRetentionHint";
        Button button = UiKit.TextButton(T("Show retained section"), () =>
        {
            var preview = SeparatorResolver.PreviewRetention(_blueprint, separator.InstanceId);
            // With no preview the hint keeps its last text and nothing is flashed.
            if (preview == null)
            {
                return;
            }
            hint.Text = preview.Blocked switch
            {
                SeparatorFireBlockedReason.NoCommandSection => T("Add a command module before this can separate."),
                SeparatorFireBlockedReason.SealedInShell => T("A closed shell holds it: it fires once the shell opens or jettisons."),
                SeparatorFireBlockedReason.StillAttached => T("Another connection holds both sides together."),
                SeparatorFireBlockedReason.NoDetachableSection => T("There is no separate section to release here."),
                _ => preview.CarrierPartIds.Count == 1
                    ? T("This decoupler releases on its own; it keeps no other parts.")
                    : T("The green section keeps this decoupler. Other sections separate from it."),
            };
            // The flash runs for every non-null preview, blocked ones included, while the hint
            // names the reason.
            _canvas.Controller.FlashRetainedSection(preview.CarrierPartIds);
        });
        button.Name = "SeparatorRetentionPreview";
        root.AddChild(button);
        root.AddChild(hint);
        // Reports two controls, the button and the hint, both added to root.
        return 2;
    }

    /// <summary>
    /// The separator the hot-staging control applies to: the primary selection if that
    /// one qualifies, otherwise the first qualifying separator in the selection.
    /// </summary>
    private GridPart FirstSelectedHotStagingSeparator()
    {
        // The primary selection wins; otherwise the first qualifying part met in the selection set
        // is used. Returns null when no selected part qualifies.
        if (_selectedInstanceId != null)
        {
            var primary = FindByInstanceId(_selectedInstanceId);
            if (primary != null && OffersHotStaging(primary))
            {
                return primary;
            }
        }
        foreach (var id in _selectedInstanceIds)
        {
            var part = FindByInstanceId(id);
            if (part != null && OffersHotStaging(part))
            {
                return part;
            }
        }
        return null;
    }

    private static bool OffersHotStaging(GridPart part)
    {
        // A part the catalog can't resolve never offers hot staging.
        var def = PartCatalog.Resolve(part);
        return def != null && SeparatorSettings.SupportsHotStaging(def);
    }

    /// <summary>The hot-staging toggle, with its one-line hint.</summary>
    private int AddSeparatorHotStagingSetting(VBoxContainer root, GridPart separator)
    {
        // The state is captured when the panel is built: the toggle always requests the opposite
        // of this value, not of whatever the toggle shows later.
        bool hot = separator.HotStaging;
        UiToggle toggle = AddPartSettingsToggleWithHint(
            root, T("Hot staging"), hot,
            hot
                ? T("Engines above it can fire while it is attached. Set them to start off and give them a stage before this decoupler.")
                : T("Off: engines above it wait until it separates."),
            () => SetSelectedHotStaging(!hot));
        toggle.Name = "HotStaging";
        toggle.TooltipText = T("Let the engines above fire before this decoupler separates");
        return 2;
    }

    /// <summary>
    /// Turns hot staging on or off for every selected separator that offers it.
    /// </summary>
    private bool SetSelectedHotStaging(bool on) =>
        UpdateSelectedParts(p => p.HotStaging == on || !OffersHotStaging(p)
            ? null
            : new GridPart(p) { HotStaging = on });

    /// <summary>
    /// The separator the cover-size controls apply to: the primary selection if it
    /// has a fitted cover shape, otherwise the first selected separator that has one.
    /// <paramref name="fitted"/> receives that shape.
    /// </summary>
    private GridPart FirstSelectedCoverSeparator(out EngineSleeveResolver.FittedShape fitted)
    {
        // Stays default when no selected part has a fitted shape and null is returned.
        fitted = default;
        if (_selectedInstanceId != null)
        {
            var primary = FindByInstanceId(_selectedInstanceId);
            if (primary != null
                && EngineSleeveResolver.TryFittedShape(_blueprint, primary.InstanceId, out fitted))
            {
                return primary;
            }
        }
        foreach (var id in _selectedInstanceIds)
        {
            var part = FindByInstanceId(id);
            if (part != null
                && EngineSleeveResolver.TryFittedShape(_blueprint, part.InstanceId, out fitted))
            {
                return part;
            }
        }
        return null;
    }

    /// <summary>
    /// Whether the separator keeps its own stored cover size: any stored side counts.
    /// </summary>
    private static bool HasOwnCoverSize(GridPart part) =>
        part.SleeveTopWidthMeters != null || part.SleeveLengthMeters != null;

    /// <summary>
    /// The cover toggle plus, while it is on, the cover size as two typed numbers. The
    /// fields show a stored size where there is one and the fitted size otherwise; typing
    /// a value is what pins that dimension.
    /// </summary>
    private int AddSeparatorCoverSettings(
        VBoxContainer root, GridPart separator, EngineSleeveResolver.FittedShape fitted)
    {
        // Captured at build time like the hot-staging flag: the toggle flips relative to this
        // value.
        bool custom = HasOwnCoverSize(separator);
        VBoxContainer row = SettingRow();
        UiToggle toggle = NewSettingToggle(
            T("Custom cover size"), custom, () => SetSelectedCoverCustom(!custom));
        toggle.Name = "CoverCustomSize";
        toggle.TooltipText = T("Set the engine cover's top width and height yourself");
        row.AddChild(toggle);
        row.AddChild(PartSettingsHint(custom
            ? T("Changes the look only, never which engines can fire.")
            : T("Off: the engine cover fits the stage above.")));
        root.AddChild(row);
        if (!custom)
        {
            // Without custom size only the toggle row and its hint are reported; with the fields
            // it is four.
            return 2;
        }

        // The fields start from the measured shape and pin only a dimension the player
        // writes: committing the displayed value unchanged writes nothing.
        double top = SleeveShape.CleanTopWidth(separator.SleeveTopWidthMeters)
            ?? fitted.TopWidthMeters;
        double height = SleeveShape.CleanLength(separator.SleeveLengthMeters)
            ?? fitted.LengthMeters;
        HBoxContainer fields = FieldPair(root);
        fields.Name = "CoverSize";
        LineEdit topEdit = NumericFieldRow(
            fields, T("Top width (m)"), CoverSizeText(top));
        topEdit.Name = "CoverTopWidth";
        LineEdit heightEdit = NumericFieldRow(
            fields, T("Height (m)"), CoverSizeText(height));
        heightEdit.Name = "CoverHeight";
        BindCoverSizeField(
            topEdit,
            v => SleeveShape.CleanTopWidth(v),
            (p, v) => new GridPart(p) { SleeveTopWidthMeters = v },
            p => p.SleeveTopWidthMeters);
        BindCoverSizeField(
            heightEdit,
            v => SleeveShape.CleanLength(v),
            (p, v) => new GridPart(p) { SleeveLengthMeters = v },
            p => p.SleeveLengthMeters);
        return 4;
    }

    /// <summary>How a cover dimension reads back in its field.</summary>
    private static string CoverSizeText(double meters) => InvariantStr(meters);

    /// <summary>
    /// Binds one custom-cover field to the separators selected when it was built. Writes
    /// a dimension ONLY when the player changed the shown number: a reopened panel
    /// showing the measured fit must write nothing.
    /// </summary>
    private void BindCoverSizeField(
        LineEdit edit, Func<double?, double?> clean,
        Func<GridPart, double, GridPart> with, Func<GridPart, double?> stored)
    {
        // Focusing selects the whole number, so typing replaces it instead of appending digits.
        edit.SelectAllOnFocus = true;
        edit.VirtualKeyboardType = LineEdit.VirtualKeyboardTypeEnum.NumberDecimal;
        // The field stays bound to the selection it was built for.
        var boundIds = new HashSet<string>(_selectedInstanceIds);
        // The baseline for "unchanged": it moves only when a commit actually changed a part.
        string shownText = edit.Text;
        // Enter and leaving the field both commit; a second commit of the same text returns early
        // at the unchanged check.
        edit.TextSubmitted += _ => Commit();
        edit.FocusExited += Commit;

        void Commit()
        {
            // Focus can leave after the panel was rebuilt and the field freed.
            if (!Godot.GodotObject.IsInstanceValid(edit))
            {
                return;
            }
            // The selection changed since the field was built: the shown text is restored and
            // nothing is written.
            if (!boundIds.SetEquals(_selectedInstanceIds))
            {
                edit.Text = shownText;
                return;
            }
            string typed = edit.Text.Trim();
            // Whitespace alone never counts as a change, so " 2.5 " against "2.5" writes nothing.
            if (typed == shownText.Trim())
            {
                return;
            }
            // Parsed with the invariant culture and no thousands separators: "1.5" is accepted,
            // "1,5" fails and the field reverts.
            if (!double.TryParse(typed, NumberStyles.Float, CultureInfo.InvariantCulture,
                out double parsed))
            {
                edit.Text = shownText;
                return;
            }
            // The cleaner may refuse a parsed value; a null result reverts the field instead of
            // writing.
            double? dim = clean(parsed);
            if (dim == null)
            {
                edit.Text = shownText;
                return;
            }
            // Skips parts outside the bound set, parts already storing this exact value, and parts
            // that no longer have a fitted shape in the current blueprint.
            bool changed = UpdateSelectedParts(p =>
                !boundIds.Contains(p.InstanceId)
                    || stored(p) == dim
                    || EngineSleeveResolver.TryFittedShape(_blueprint, p.InstanceId, out _)
                        is not true
                    ? null
                    : with(p, dim.Value));
            if (changed)
            {
                // The typed text becomes the new baseline only when at least one part took it.
                shownText = typed;
            }
            // When nothing took the value, the field goes back to the last committed text.
            edit.Text = shownText;
        }
    }

    /// <summary>
    /// Turns the custom cover size on or off for every selected separator: on pins
    /// the cover to the fit the player sees, off clears the stored size so the cover fits
    /// the stage again.
    /// </summary>
    private bool SetSelectedCoverCustom(bool custom)
    {
        // The fit is read from the blueprint as it stood before the edit; a part without
        // a fit gets nothing written.
        var blueprint = _blueprint;
        return UpdateSelectedParts(p =>
        {
            if (!custom)
            {
                // Off clears both dimensions together; a part storing neither is skipped.
                return HasOwnCoverSize(p)
                    ? new GridPart(p) { SleeveTopWidthMeters = null, SleeveLengthMeters = null }
                    : null;
            }
            // On pins both dimensions to the current fit, so the cover looks the same right after
            // the toggle.
            return EngineSleeveResolver.TryFittedShape(blueprint, p.InstanceId, out var shape)
                ? new GridPart(p) { SleeveTopWidthMeters = shape.TopWidthMeters, SleeveLengthMeters = shape.LengthMeters }
                : null;
        });
    }

    /// <summary>
    /// The community section: the share row for the current build and a searchable list
    /// of the world's shared rockets. A request the server refuses says so in the
    /// section instead of failing silently. <paramref name="modal"/> is the design
    /// modal this section lives in, closed once a rocket loads into the builder.
    /// </summary>
    private void AppendSharedRocketsSection(VBoxContainer page, UiModal modal)
    {
        var session = FrontendHost.Session;
        // Off a networked session the section shows only the explanatory line and starts no fetch.
        if (session == null || !session.IsNetworked)
        {
            page.AddChild(UiKit.BodyLabel(T("Shared rockets are part of a multiplayer world."),
                12, AppTheme.TextSecondary));
            return;
        }

        session.RefreshSharedRockets(); // fetch once per opened editor, not per repaint

        page.AddChild(UiKit.BodyLabel(
            T("Rockets everyone in this world can load. They are kept with the world on the host's computer."),
            11, AppTheme.TextSecondary));

        var name = new HBoxContainer { SizeFlagsHorizontal = Godot.Control.SizeFlags.ExpandFill };
        name.AddThemeConstantOverride("separation", Mathf.RoundToInt(AppTheme.S(8)));
        page.AddChild(name);
        var current = UiKit.SansLabel(
            F("This build: {0}", _blueprint.Name.Length > 0 ? _blueprint.Name : T(DefaultRocketName)),
            12, AppTheme.TextPrimary);
        current.SizeFlagsHorizontal = Godot.Control.SizeFlags.ExpandFill;
        current.ClipText = true;
        current.TextOverrunBehavior = Godot.TextServer.OverrunBehavior.TrimEllipsis;
        current.VerticalAlignment = Godot.VerticalAlignment.Center;
        name.AddChild(current);
        var share = UiKit.OutlinedButton(T("SHARE WITH WORLD"), null, LucideIcons.Upload, true);
        share.TooltipText = T("Upload this rocket so every player here can load it");
        name.AddChild(share);
        var status = UiKit.BodyLabel("", 11, AppTheme.TextSecondary);
        status.Visible = false;
        page.AddChild(status);

        var search = new LineEdit { PlaceholderText = T("Search shared rockets") };
        UiKit.ApplySearchField(search, new Godot.Vector2(0, 40), 13);
        page.AddChild(search);

        var rows = new VBoxContainer { SizeFlagsHorizontal = Godot.Control.SizeFlags.ExpandFill };
        rows.AddThemeConstantOverride("separation", Mathf.RoundToInt(AppTheme.S(4)));
        page.AddChild(rows);

        // Blocks a second upload while one is waiting; every Say, error or success or timeout,
        // clears it again.
        bool busy = false;
        // Repaint records the session revision it drew, and the frame hook repaints only when that
        // revision moves.
        int shownRevision = -1;
        void Say(string text, bool error)
        {
            busy = false;
            status.Visible = true;
            status.Text = text;
            status.AddThemeColorOverride("font_color", error ? AppTheme.Danger : AppTheme.TextSecondary);
        }
        void Repaint()
        {
            shownRevision = session.SharedRocketsRevision;
            // Rows are freed at the end of the frame, so the old rows and the new ones briefly
            // coexist in the tree.
            foreach (var child in rows.GetChildren()) child.QueueFree();
            foreach (var rocket in session.SharedRockets)
            {
                // An empty search shows every rocket; otherwise a case-insensitive substring of
                // either the name or the owner's name keeps the row.
                if (search.Text.Length > 0
                    && rocket.Name.IndexOf(search.Text, StringComparison.OrdinalIgnoreCase) < 0
                    && rocket.OwnerName.IndexOf(search.Text, StringComparison.OrdinalIgnoreCase) < 0)
                {
                    continue;
                }
                rows.AddChild(SharedRocketRow(session, rocket, modal, Upload, Say));
            }
        }

        int uploadNo = 0;
        void Upload(string replaceId)
        {
            string code = SharedRocketCode();
            // A refused share code has already flashed its reason; a busy upload ignores the
            // press.
            if (code == null || busy)
            {
                return;
            }
            // A listing of the player's with the same name, compared case-sensitively, turns a
            // plain share into a replace.
            // SharedRocket is a struct: a listing that is not there reads back with a null Id
            // and Name.
            string replaceTarget = replaceId
                ?? session.SharedRockets.FirstOrDefault(r => r.Mine && r.Name == _blueprint.Name).Id;
            bool replacing = replaceTarget != null;
            // A listing of the player's whose name differs only in case is refused rather
            // than shared a second time under a near-identical name.
            var sameName = session.SharedRockets.FirstOrDefault(
                r => r.Mine && string.Equals(r.Name, _blueprint.Name, StringComparison.OrdinalIgnoreCase));
            // An exact name match passes here and goes out as a replace.
            if (sameName.Name != null && sameName.Name != _blueprint.Name)
            {
                Say(Loc.F("You already shared a rocket called “{0}”. Rename this one, or update that listing.", sameName.Name), true);
                return;
            }
            busy = true;
            // Each upload gets its own number, so a timer left over from an earlier upload can't
            // report on a later one.
            int upload = ++uploadNo;
            AfterSharedRocketWait(share, () =>
            {
                // busy is already false once the answer arrived, so a timely answer suppresses the
                // timeout message.
                if (busy && upload == uploadNo)
                {
                    Say(T(SharedRocketNoAnswer), true);
                }
            });
            // Captured before the request, so the message names what was sent even if the rocket
            // is renamed while waiting.
            string built = _blueprint.Name;
            // The answer is the stored id, or an error.
            session.ShareRocket(replaceTarget, built, code, (storedId, error) =>
            {
                Say(error != null ? T(error) : (replacing
                    ? Loc.F("Updated “{0}” for your world.", built)
                    : Loc.F("Shared “{0}” with your world.", built)), error != null);
            });
        }
        share.Pressed += () =>
        {
            UiAudio.Instance?.PlayClick();
            Upload(null);
        };
        search.TextChanged += _ => Repaint();
        Repaint();
        // The list repaints whenever the session's copy changes, and is fetched again once
        // a client that was still joining has joined.
        bool wasJoined = session.Client is null
            || session.Client.State == GarleZa.Net.SessionClient.Phase.Joined;
        page.AddChild(new UiFrameHook { OnFrame = _ =>
        {
            bool joined = session.Client is null
                || session.Client.State == GarleZa.Net.SessionClient.Phase.Joined;
            // Fetches again only on the step into the joined state, not on every frame while
            // joined.
            if (joined && !wasJoined)
            {
                session.RefreshSharedRockets();
            }
            wasJoined = joined;
            if (session.SharedRocketsRevision != shownRevision)
            {
                Repaint();
            }
        } });
    }

    /// <summary>
    /// Runs <paramref name="onTimeout"/> once <see cref="SharedRocketAnswerSeconds"/> have
    /// passed while <paramref name="owner"/> is still in the tree. Nothing is cancelled —
    /// an answer that turns up late still lands — so this only stops the builder from
    /// waiting forever on a reply that will never come.
    /// </summary>
    private static void AfterSharedRocketWait(Godot.Control owner, Action onTimeout)
    {
        // Outside the tree no timer is made and onTimeout never runs.
        if (!owner.IsInsideTree())
        {
            return;
        }
        owner.GetTree().CreateTimer(SharedRocketAnswerSeconds).Timeout += () =>
        {
            // The control may have been freed or left the tree before the timer fired.
            if (!Godot.GodotObject.IsInstanceValid(owner) || !owner.IsInsideTree())
            {
                return;
            }
            onTimeout();
        };
    }

    private Godot.Control SharedRocketRow(
        Net.GameSession session, Net.SessionHost.SharedRocket rocket, UiModal modal,
        Action<string> upload, Action<string, bool> say)
    {
        var row = UiKit.RowCard();
        row.SizeFlagsHorizontal = Godot.Control.SizeFlags.ExpandFill;
        // Narrow portrait: the name stacks above its own action buttons instead of
        // squeezing the clipped title between them.
        Godot.BoxContainer line =
            AppTheme.IsPortrait ? new VBoxContainer() : new HBoxContainer();
        line.AddThemeConstantOverride("separation", Mathf.RoundToInt(AppTheme.S(8)));
        // Clicks pass on to the card behind the line; the buttons still take their own.
        line.MouseFilter = Godot.Control.MouseFilterEnum.Pass;
        row.AddChild(line);
        var heading = new VBoxContainer { SizeFlagsHorizontal = Godot.Control.SizeFlags.ExpandFill, MouseFilter = Godot.Control.MouseFilterEnum.Ignore };
        line.AddChild(heading);
        var nameLabel = UiKit.SansLabel(rocket.Name, 13, AppTheme.TextPrimary);
        nameLabel.ClipText = true;
        nameLabel.TextOverrunBehavior = Godot.TextServer.OverrunBehavior.TrimEllipsis;
        heading.AddChild(nameLabel);
        var byline = UiKit.MonoLabel(
            P(rocket.PartCount, "{1} · v{2} · {0} part", "{1} · v{2} · {0} parts",
                rocket.Mine ? T("You") : rocket.OwnerName, rocket.Version)
            + (SharedRocketAge(rocket.UpdatedUtc) is { } age ? $" · {age}" : ""),
            11, AppTheme.TextSecondary);
        heading.AddChild(byline);
        var actions = new HBoxContainer { MouseFilter = Godot.Control.MouseFilterEnum.Ignore };
        actions.AddThemeConstantOverride("separation", Mathf.RoundToInt(AppTheme.S(4)));
        actions.SizeFlagsHorizontal = AppTheme.IsPortrait
            ? Godot.Control.SizeFlags.ExpandFill
            : Godot.Control.SizeFlags.ShrinkEnd; // narrow column keeps the heading its share
        line.AddChild(actions);
        var load = UiKit.OutlinedButton(T("LOAD"), null, LucideIcons.Download, false);
        load.TooltipText = T("Open this rocket in the builder");
        load.Pressed += () =>
        {
            UiAudio.Instance?.PlayClick();
            // The disabled state doubles as the pending marker the timeout checks.
            load.Disabled = true;
            AfterSharedRocketWait(load, () =>
            {
                // An answer already re-enabled it.
                if (!load.Disabled)
                {
                    return;
                }
                load.Disabled = false;
                say(T(SharedRocketNoAnswer), true);
            });
            session.LoadSharedRocket(rocket.Id, (code, error) =>
            {
                // The answer can arrive after the row was freed by a repaint.
                if (Godot.GodotObject.IsInstanceValid(load))
                {
                    load.Disabled = false;
                }
                if (code == null)
                {
                    say(T(error ?? Loc.Mark("That rocket could not be loaded.")), true);
                    return;
                }
                // A failed adopt has already flashed its reason, and the modal stays open.
                if (!AdoptSharedRocket(code, rocket.Name))
                {
                    return;
                }
                // The modal closes so the player lands on the builder with the
                // rocket just loaded.
                if (!modal.IsClosing)
                {
                    modal.Close();
                }
            });
        };
        actions.AddChild(load);
        if (rocket.Mine)
        {
            var update = UiKit.OutlinedButton(T("UPDATE"), null, LucideIcons.Upload, false);
            // The tooltip names the version number the update would become, one past the listed
            // one.
            update.TooltipText = F("Replace it with the rocket on the canvas as version {0}", rocket.Version + 1);
            update.Pressed += () => { UiAudio.Instance?.PlayClick(); upload(rocket.Id); };
            actions.AddChild(update);
        }
        if (rocket.CanDelete)
        {
            var remove = UiKit.IconButton(LucideIcons.Trash, null, 44);
            remove.TooltipText = rocket.Mine
                ? T("Remove it from this world")
                : T("Remove it from this world (host powers)");
            remove.Pressed += () =>
            {
                UiAudio.Instance?.PlayClick();
                UiModal.Confirm(_host, T("REMOVE SHARED ROCKET?"),
                    rocket.Mine
                        ? F("“{0}” will no longer be available to the players in this world.", rocket.Name)
                        : F("“{0}” by {1} will no longer be available to anyone in this world.", rocket.Name, rocket.OwnerName),
                    T("REMOVE"), () =>
                    {
                        session.DeleteSharedRocket(rocket.Id, (_, error) => say(
                            error != null ? T(error) : F("Removed “{0}”.", rocket.Name), error != null));
                    }, true);
            };
            actions.AddChild(remove);
        }
        // In portrait the buttons share the row's full width.
        foreach (Godot.Node node in actions.GetChildren(false))
        {
            // IsPortrait is read once when the row is built; a rotation takes effect on the next
            // repaint.
            if (node is Godot.Control c && AppTheme.IsPortrait)
            {
                c.SizeFlagsHorizontal = Godot.Control.SizeFlags.ExpandFill;
            }
        }
        return row;
    }

    /// <summary>
    /// The rocket on the canvas as a share code, or null after flashing why it cannot
    /// be shared.
    /// </summary>
    private string SharedRocketCode()
    {
        if (_blueprint.Parts.Count == 0)
        {
            FlashIssues(T("nothing to share"));
            return null;
        }
        // A draw stroke logs on release; capture it before reading back.
        CommitPendingDrawStrokes();
        // Only an unreadable program with no readable one refuses, so a share never silently drops
        // automation.
        if (_flightProgram == null && _unreadableProgram != null)
        {
            FlashIssues(T("this rocket's program can't be read by this version. Remove the automation to share it"));
            return null;
        }
        try
        {
            // One share format for rockets and missions alike: the program rides
            // along, so a shared rocket loads its autopilot and its armed state.
            string code = BlueprintShareCode.Encode(
                new CraftBlueprint(BakedBlueprint(false), _flightProgram, null, _flightProgramArmed, null));
            // Too large a rocket is refused here, so the player is told why.
            if (code.Length > 184320)
            {
                FlashIssues(T("this rocket is too large to share in a world"));
                return null;
            }
            return code;
        }
        catch (Exception ex)
        {
            FlashIssues(F("share failed: {0}", ex.Message));
            return null;
        }
    }

    private bool AdoptSharedRocket(string code, string name)
    {
        CraftBlueprint craft;
        try
        {
            craft = BlueprintShareCode.DecodeCraft(code, long.MaxValue);
        }
        catch (Exception ex)
        {
            FlashIssues(F("load failed: {0}", ex.Message));
            return false;
        }
        string issues = AdoptBlueprint(craft.Blueprint, craft.Program, false, craft.UnreadableProgram);
        // Any issues from adopting the rocket are named together with it.
        FlashIssues(issues != null
            ? F("loaded “{0}”: {1}", name, issues)
            : craft.Program != null
                ? F("loaded “{0}”, its program is paused for review", name)
                : F("loaded “{0}”", name));
        return true;
    }

    /// <summary>How long ago a UTC timestamp was, in the largest unit that says anything.</summary>
    private static string SharedRocketAge(string updatedUtc)
    {
        // RoundtripKind keeps a trailing "Z" as UTC; a time without a zone is treated as local by
        // ToUniversalTime. An unparseable stamp means no age is shown.
        if (!DateTime.TryParse(updatedUtc, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var at))
        {
            return null;
        }
        // A stamp in the future gives a negative span and reads as "just now".
        var span = DateTime.UtcNow - at.ToUniversalTime();
        if (span.TotalMinutes < 1)
        {
            return T("just now");
        }
        if (span.TotalHours < 1)
        {
            // Counts are truncated, not rounded: 59.9 minutes reads "59 min ago", 90 minutes "1 h
            // ago", 47 hours "1 d ago".
            return F("{0} min ago", (int)span.TotalMinutes);
        }
        if (span.TotalDays < 1)
        {
            return F("{0} h ago", (int)span.TotalHours);
        }
        return F("{0} d ago", (int)span.TotalDays);
    }
}
