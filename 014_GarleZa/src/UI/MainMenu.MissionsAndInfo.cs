using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using GarleZa;
using GarleZa.Core.Assets;
using GarleZa.Core.Career;
using GarleZa.Core.Orbit;
using GarleZa.Core.Sim;
using GarleZa.Persistence;

namespace GarleZa.UI;

public partial class MainMenu : Control
{
    /// <summary>
    /// Rebuilds the whole screen on every call. A tab tap stores the new index and calls Repaint,
    /// so the switch below reads the updated _missionLabTab.
    /// </summary>
    private void BuildMissionLab()
    {
        ClearStack();
        UiKit.AddScreenHeader(_stack, Loc.T("MISSION LAB"), () => { ClackFx(); PopScreen(); }, "MAIN MENU");
        _stack.AddChild(UiKit.TabRow([Loc.T("PLAY"), Loc.T("TEMPLATES"), Loc.T("CREATE")], _missionLabTab, i =>
        {
            ClickFx();
            _missionLabTab = i;
            Repaint();
        }));
        _stack.AddChild(UiKit.Spacer(8));
        var list = new VBoxContainer { SizeFlagsHorizontal = SizeFlags.ExpandFill, MouseFilter = MouseFilterEnum.Pass };
        list.AddThemeConstantOverride("separation", Mathf.RoundToInt(AppTheme.S(UtilityTileMinInnerPadding)));
        _stack.AddChild(list);
        // Shared by every loader on the chosen tab. A bad file adds a line here and the remaining
        // files still load.
        var errors = new List<string>();
        switch (_missionLabTab)
        {
            case 0:
                // The second argument marks a card MINE when the store holds that id. Because user
                // missions overlay stock ones by id, a user mission that replaces a stock mission
                // also shows as owned.
                foreach (var mission in LoadScriptMissions(errors))
                    AddMissionCard(list, mission, new ScriptMissionStore().Exists(mission.Id));
                break;
            case 1:
                IReadOnlyList<ScriptMissionDef> templates = LoadTemplateMissions(errors);
                // The empty-state notice goes to _page and not into the list. With no templates,
                // the loop below then adds nothing.
                if (templates.Count == 0)
                    _page.AddCentered(UiKit.EmptyState(LucideIcons.FolderOpen, Loc.T("No templates yet"), Loc.T("Templates arrive with the next content drop.")));
                foreach (var template in templates)
                    AddTemplateCard(list, template);
                break;
            // Covers tab 2 (Create) and any other index, so an unexpected tab value still shows
            // the Create view.
            default:
                list.AddChild(MakeHudBtn(Loc.T("+ NEW MISSION"), true, () => OpenStudio(null)));
                list.AddChild(UiKit.Spacer(4));
                foreach (var draft in new ScriptMissionStore().LoadUserMissions(errors))
                    AddDraftCard(list, draft);
                break;
        }
        // Warnings go last in the list, below whatever cards did load, and are joined one per
        // line.
        if (errors.Count > 0)
        {
            var warn = UiKit.SansLabel(string.Join("\n", errors), 11, AppTheme.Warning);
            warn.AutowrapMode = TextServer.AutowrapMode.WordSmart;
            list.AddChild(warn);
        }
        // The import button only appears on the Create tab and sits below the list, outside it.
        if (_missionLabTab == 2)
        {
            _stack.AddChild(UiKit.Spacer(8));
            _stack.AddChild(MakeHudBtn(Loc.T("IMPORT FROM CLIPBOARD"), true, ImportScriptMissionFromClipboard));
        }
    }

    /// <summary>A Play card: name (uppercase mono), description, and markers for autopilot missions
    /// and the player's own missions. Taps open the briefing.</summary>
    private void AddMissionCard(VBoxContainer parent, ScriptMissionDef mission, bool userOwned)
    {
        var card = UiKit.RowCard(() => { ClickFx(); OpenMissionBriefing(mission, userOwned); });
        var col = new VBoxContainer { SizeFlagsHorizontal = SizeFlags.ExpandFill, MouseFilter = MouseFilterEnum.Ignore };
        var head = new HBoxContainer { MouseFilter = MouseFilterEnum.Ignore };
        head.AddThemeConstantOverride("separation", 8);
        head.AddChild(UiKit.MonoLabel(Loc.T(mission.Name).ToUpperInvariant(), 13, AppTheme.TextPrimary));
        var spacer = new Control { SizeFlagsHorizontal = SizeFlags.ExpandFill, MouseFilter = MouseFilterEnum.Ignore };
        head.AddChild(spacer);
        // Missions whose program sets CinematicLock are flown by autopilot, so they get the AUTO
        // marker.
        if (mission.Program.CinematicLock)
            head.AddChild(UiKit.MonoLabel(Loc.T("AUTO"), 10, AppTheme.AccentMuted));
        if (userOwned)
            head.AddChild(UiKit.MonoLabel(Loc.T("MINE"), 10, AppTheme.TextDim));
        col.AddChild(head);
        // A null, empty or whitespace description adds no label, so the card shows only its header
        // row.
        if (!string.IsNullOrWhiteSpace(mission.Description))
        {
            var desc = UiKit.SansLabel(Loc.T(mission.Description), 11, AppTheme.TextSecondary);
            desc.AutowrapMode = TextServer.AutowrapMode.WordSmart;
            desc.MouseFilter = MouseFilterEnum.Ignore;
            col.AddChild(desc);
        }
        card.AddChild(col);
        parent.AddChild(card);
    }

    /// <summary>A stock script mission shown in Templates: a tap opens an editable copy in the Studio;
    /// the stock file is the starting point and is never modified in place.</summary>
    private void AddTemplateCard(VBoxContainer parent, ScriptMissionDef template)
    {
        var card = UiKit.RowCard(() =>
        {
            ClickFx();
            // The copy is made at tap time, so its id is chosen against what the store holds at
            // that moment.
            OpenStudio(CopyForEditing(template));
        });
        var col = new VBoxContainer { SizeFlagsHorizontal = SizeFlags.ExpandFill, MouseFilter = MouseFilterEnum.Ignore };
        col.AddChild(UiKit.MonoLabel(Loc.T(template.Name).ToUpperInvariant(), 13, AppTheme.TextPrimary));
        var desc = UiKit.SansLabel(string.IsNullOrWhiteSpace(template.Description)
            ? Loc.T("Opens as an editable copy in the Studio.") : Loc.T(template.Description), 11, AppTheme.TextSecondary);
        desc.AutowrapMode = TextServer.AutowrapMode.WordSmart;
        desc.MouseFilter = MouseFilterEnum.Ignore;
        col.AddChild(desc);
        card.AddChild(col);
        parent.AddChild(card);
    }

    /// <summary>A Create draft, tappable to reopen in the Studio, with a trash icon. Delete confirms first.</summary>
    private void AddDraftCard(VBoxContainer parent, ScriptMissionDef mission)
    {
        var row = new HBoxContainer { SizeFlagsHorizontal = SizeFlags.ExpandFill };
        row.AddThemeConstantOverride("separation", 8);
        var card = UiKit.RowCard(() => { ClickFx(); OpenStudio(mission); });
        card.SizeFlagsHorizontal = SizeFlags.ExpandFill;
        var name = UiKit.MonoLabel(Loc.T(mission.Name).ToUpperInvariant(), 13, AppTheme.TextPrimary);
        name.MouseFilter = MouseFilterEnum.Ignore;
        card.AddChild(name);
        row.AddChild(card);
        // Deleting asks for confirmation first. After the store deletes the id, Repaint rebuilds
        // the tab so the row disappears.
        var trash = UiKit.IconButton(LucideIcons.Trash, () => UiModal.Confirm(this, Loc.T("Delete mission?"),
            Loc.F("\"{0}\" is removed from this device.", mission.Name), Loc.T("DELETE"), () => { new ScriptMissionStore().Delete(mission.Id); Repaint(); }, true), 44f);
        row.AddChild(trash);
        parent.AddChild(row);
    }

    private void OpenMissionBriefing(ScriptMissionDef mission, bool userOwned)
    {
        var modal = UiModal.Open(this, Loc.T(mission.Name));
        if (!string.IsNullOrWhiteSpace(mission.Description))
        {
            modal.Content.AddChild(UiKit.BodyLabel(Loc.T(mission.Description)));
            modal.Content.AddChild(UiKit.Spacer(8));
        }
        // Example: 3 phases, 12 parts and a StartOrbitAltitudeM of 250000 give "3 phases · 12
        // parts · starts at <body> (250 km orbit)". Any altitude of zero or less reads as " launch
        // pad" instead.
        var meta = UiKit.SansLabel(Loc.F(
            "{0} · {1} · starts at {2}{3}{4}",
            Loc.P(mission.Program.Phases.Count, "{0} phase", "{0} phases"),
            Loc.P(mission.Blueprint.Parts.Count, "{0} part", "{0} parts"),
            mission.StartBodyId,
            mission.StartOrbitAltitudeM > 0 ? Loc.F(" ({0:0} km orbit)", mission.StartOrbitAltitudeM / 1000.0) : Loc.T(" launch pad"),
            mission.Program.CinematicLock ? Loc.T(" · autopilot flies") : ""), 11, AppTheme.TextSecondary);
        meta.AutowrapMode = TextServer.AutowrapMode.WordSmart;
        modal.Content.AddChild(meta);
        modal.Content.AddChild(UiKit.Spacer(10));
        var actions = new HBoxContainer();
        actions.AddThemeConstantOverride("separation", 8);
        actions.AddChild(UiKit.TextButton(Loc.T("COPY JSON"), () => { DisplayServer.ClipboardSet(ScriptMissionCodec.Encode(mission)); ShowMessage(Loc.T("Copied"), Loc.T("Mission JSON copied to clipboard.")); }, LucideIcons.Copy));
        // Only the player's own missions can be deleted here. The briefing closes first so that
        // the confirmation dialog replaces it.
        if (userOwned)
            actions.AddChild(UiKit.TextButton(Loc.T("DELETE"), () =>
            {
                modal.Close();
                UiModal.Confirm(this, Loc.T("Delete mission?"), Loc.F("\"{0}\" is removed from this device.", mission.Name), Loc.T("DELETE"), () => { new ScriptMissionStore().Delete(mission.Id); Repaint(); }, true);
            }, LucideIcons.Trash));
        modal.Content.AddChild(actions);
        // An owned mission opens in the Studio as itself, so saving overwrites it. A stock mission
        // opens as a copy, so its file stays untouched.
        modal.AddAction(userOwned ? Loc.T("EDIT") : Loc.T("EDIT A COPY"), () => OpenStudio(userOwned ? mission : CopyForEditing(mission)));
        modal.AddAction(Loc.T("▶ PLAY"), () =>
        {
            modal.Close();
            LaunchScriptMission(mission);
        }, primary: true);
    }

    private void LaunchScriptMission(ScriptMissionDef mission)
    {
        try
        {
            // Any exception thrown inside this try is caught below and shown as "Mission launch
            // failed", and then the scene does not change.
            DebugHandoff.StageScenario(() => SavegameAdapter.FreshScriptMissionWorld(mission));
            // The flight's Back to Mission Lab opens the Studio on this mission, a stock one as an
            // editable copy.
            MissionLabHandoff.ReturnToStudioMission = new ScriptMissionStore().Exists(mission.Id) ? mission : CopyForEditing(mission);
            // The scene change is queued with CallDeferred rather than run inside this button
            // callback.
            Callable.From(ChangeToFlightDeferred).CallDeferred();
        }
        catch (Exception ex) { ShowMessage(Loc.T("Mission launch failed"), ex.Message); }
    }

    private void OpenStudio(ScriptMissionDef mission)
    {
        ClackFx();
        // A null mission (from + NEW MISSION) hands the Studio an empty slot. The handoff fields
        // must be set before the scene change, because the Studio scene reads them and this menu
        // is replaced.
        MissionLabHandoff.EditMission = mission;
        // The Studio returns to this menu when it closes.
        MissionLabHandoff.ReturnScene = "res://scenes/main_menu.tscn";
        GetTree().ChangeSceneToFile("res://scenes/mission_studio.tscn");
    }

    /// <summary>A stock script mission opens as a fresh, unsaved session, named and id'd so an accidental
    /// save becomes a recognizable new draft rather than overwriting the original.</summary>
    private static ScriptMissionDef CopyForEditing(ScriptMissionDef mission)
    {
        var store = new ScriptMissionStore();
        // Picks the first free id. For "orbit1", the candidates run "orbit1_copy", then
        // "orbit1_copy2", "orbit1_copy3" and so on, until the store reports that the candidate
        // does not exist.
        var id = mission.Id + "_copy"; var n = id; var i = 2;
        while (store.Exists(n)) n = $"{id}{i++}";
        // IsUserAuthored is set to true, so the copy counts as the player's own once it is saved.
        return new ScriptMissionDef
        {
            Id = n, Name = mission.Name + " Copy", Description = mission.Description, VesselName = mission.VesselName, StartBodyId = mission.StartBodyId,
            SpawnStructureId = mission.SpawnStructureId, SpawnAngleRad = mission.SpawnAngleRad,
            ExtraClearanceMetres = mission.ExtraClearanceMetres, StartOrbitAltitudeM = mission.StartOrbitAltitudeM, NavTargetBodyId = mission.NavTargetBodyId,
            Blueprint = mission.Blueprint, Program = mission.Program, IsUserAuthored = true,
        };
    }

    /// <summary>Loads the Templates tab's list: every stock .json under res://assets/scripts/templates/.
    /// Read-only stock files, open as an editable copy — see <see cref="CopyForEditing"/>.</summary>
    private IReadOnlyList<ScriptMissionDef> LoadTemplateMissions(List<string> errors)
    {
        // Keyed by mission id: when two template files share an id, the one read later replaces
        // the earlier one.
        var byId = new Dictionary<string, ScriptMissionDef>();
        LoadStockMissionDir("res://assets/scripts/templates", byId, errors);
        var list = new List<ScriptMissionDef>(byId.Values);
        // Case-insensitive ordinal sort by display name, so the card order does not depend on file
        // names.
        list.Sort((a, b) => string.Compare(a.Name, b.Name, StringComparison.OrdinalIgnoreCase));
        return list;
    }

    private static void LoadStockMissionDir(string dirPath, Dictionary<string, ScriptMissionDef> byId, List<string> errors)
    {
        // DirAccess is disposed at the end of the method by the using declaration.
        using var dir = DirAccess.Open(dirPath);
        // With no directory, the caller's dictionary simply stays empty.
        if (dir == null) return; // empty/missing dir is not an error worth surfacing
        // Files are visited in OrdinalListing order, which decides which file wins when two share
        // an id. GetFiles lists only files, so subfolders such as templates are not read here.
        foreach (var file in OrdinalListing.Sort(dir.GetFiles()))
        {
            // The extension check is case-sensitive, so a file ending in ".JSON" is skipped.
            if (!file.EndsWith(".json")) continue;
            LoadStockScriptMission(dirPath + "/" + file, byId, errors);
        }
    }

    /// <summary>Play tab: stock .json mission files, overlaid by the player's own authored missions with the same id.</summary>
    private IReadOnlyList<ScriptMissionDef> LoadScriptMissions(List<string> errors)
    {
        var byId = new Dictionary<string, ScriptMissionDef>();
        // Stock files load first so that the user missions written next replace stock entries with
        // the same id. Reversing the order would hide the player's versions.
        LoadStockMissionDir("res://assets/scripts", byId, errors);
        foreach (var mission in new ScriptMissionStore().LoadUserMissions(errors))
            byId[mission.Id] = mission;
        var list = new List<ScriptMissionDef>(byId.Values);
        list.Sort((a, b) => string.Compare(a.Name, b.Name, StringComparison.OrdinalIgnoreCase));
        return list;
    }

    private static void LoadStockScriptMission(string path, Dictionary<string, ScriptMissionDef> byId, List<string> errors)
    {
        try
        {
            var json = FileAccess.GetFileAsString(path);
            // A blank or whitespace-only file is reported as a missing stock mission and is not
            // decoded.
            if (string.IsNullOrWhiteSpace(json))
            {
                errors.Add(Loc.F("missing stock script mission: {0}", path));
                return;
            }
            var mission = ScriptMissionCodec.Decode(json);
            // Decode failures land in the catch, so one malformed file costs one error line and
            // the others still load.
            byId[mission.Id] = mission;
        }
        catch (Exception ex)
        {
            errors.Add(path + ": " + ex.Message);
        }
    }

    private void ImportScriptMissionFromClipboard()
    {
        ClickFx();
        try
        {
            var mission = ScriptMissionCodec.Decode(DisplayServer.ClipboardGet());
            // A world is built from the mission and then discarded. If that throws, the catch runs
            // before SaveUserMission, so a mission that cannot start is never stored.
            SavegameAdapter.FreshScriptMissionWorld(mission);
            new ScriptMissionStore().SaveUserMission(mission);
            Repaint();
            ShowMessage(Loc.T("Imported"), Loc.F("Imported script mission \"{0}\".", mission.Name));
        }
        catch (Exception ex)
        {
            ShowMessage(Loc.T("Import failed"), ex.Message);
        }
    }

    private void BuildGuideList()
    {
        ClearStack();
        UiKit.AddScreenHeader(_stack, Loc.T("GUIDE"), () => { ClackFx(); PopScreen(); }, Loc.T("MORE"));
        var list = new VBoxContainer { SizeFlagsHorizontal = SizeFlags.ExpandFill, MouseFilter = MouseFilterEnum.Pass };
        list.AddThemeConstantOverride("separation", 8);
        _stack.AddChild(list);
        // The foreach variable is fresh on each pass, so each row's lambda opens its own section.
        foreach (var s in InfoContent.Sections)
            AddInfoEntry(list, s.Title, s.Subtitle, () => { PushScreen(() => BuildInfoSection(s)); });
    }

    /// <summary>An info section. Capped measure, 16px gaps, 13px body, 4px under a header.</summary>
    private void BuildInfoSection(InfoSection section)
    {
        ClearStack();
        UiKit.AddScreenHeader(_stack, Loc.T(section.Title), () => { ClackFx(); PopScreen(); }, Loc.T("GUIDE"));
        var measure = new HBoxContainer { SizeFlagsHorizontal = SizeFlags.ExpandFill, MouseFilter = MouseFilterEnum.Pass };
        _stack.AddChild(measure);
        var inner = new VBoxContainer { SizeFlagsHorizontal = SizeFlags.ShrinkBegin, MouseFilter = MouseFilterEnum.Pass };
        inner.AddThemeConstantOverride("separation", Mathf.RoundToInt(AppTheme.S(16)));
        measure.AddChild(inner);
        // Caps the text column at the smaller of the available width and the scaled GuideMeasure.
        // Example: with a scaled measure of 640, a 900-wide row gives 640 and a 400-wide row gives
        // 400. The value is only written when it changes.
        measure.Resized += () =>
        {
            var cap = Mathf.Min(measure.Size.X, AppTheme.S(GuideMeasure));
            if (!Mathf.IsEqualApprox(inner.CustomMinimumSize.X, cap))
                inner.CustomMinimumSize = new Vector2(cap, 0);
        };
        inner.AddChild(UiKit.BodyLabel(SentenceCase(Loc.T(section.Subtitle)), 13, AppTheme.TextSecondary));
        foreach (var b in section.Blocks)
        {
            var card = new VBoxContainer { SizeFlagsHorizontal = SizeFlags.ExpandFill, MouseFilter = MouseFilterEnum.Pass };
            card.AddThemeConstantOverride("separation", Mathf.RoundToInt(AppTheme.S(4)));
            inner.AddChild(card);
            // A block without a header adds only its body text.
            if (b.Header != null) card.AddChild(UiKit.SectionLabel(Loc.T(b.Header), false));
            card.AddChild(UiKit.BodyLabel(Loc.T(b.Body), 13, AppTheme.TextPrimary));
        }
    }

    private void BuildCredits()
    {
        ClearStack();
        UiKit.AddScreenHeader(_stack, Loc.T("CREDITS"), () => { ClackFx(); PopScreen(); }, Loc.T("MORE"));
        _stack.AddChild(UiKit.BodyLabel(Loc.T("GarleZa is made by"), 13, AppTheme.TextSecondary));
        _stack.AddChild(UiKit.Spacer(4));
        AddCreditLine("Alex Example", "@example_dev");
        AddCreditLine("Sam Sample", null);
    }

    /// <summary>
    /// A null handle adds no second line. Every entry ends with a dim rule under it.
    /// </summary>
    private void AddCreditLine(string name, string handle)
    {
        var col = new VBoxContainer { SizeFlagsHorizontal = SizeFlags.ExpandFill, MouseFilter = MouseFilterEnum.Pass };
        col.AddThemeConstantOverride("separation", Mathf.RoundToInt(AppTheme.S(2)));
        col.AddChild(UiKit.HeadingLabel(name, 14, AppTheme.TextPrimary));
        if (handle != null) col.AddChild(UiKit.SansLabel(handle, 12, AppTheme.TextSecondary));
        _stack.AddChild(col);
        _stack.AddChild(UiKit.DimRule());
    }

    /// <summary>A game menu row: icon + sentence-case title + subtitle.</summary>
    private void AddInfoEntry(VBoxContainer parent, string title, string subtitle, Action onPressed)
    {
        parent.AddChild(UiKit.ActionRow(InfoIcon(title), SentenceCase(Loc.T(title)),
            () => { ClickFx(); onPressed(); }, detail: SentenceCase(Loc.T(subtitle))));
    }

    /// <summary>
    /// Matches the raw, unlocalized uppercase title, because AddInfoEntry passes the title before
    /// Loc.T. Any unmatched title, including a translated one, falls back to the Info icon.
    /// </summary>
    private static string InfoIcon(string title) => title switch
    {
        "THE GAME" => LucideIcons.Rocket,
        "SOLAR SYSTEM" => LucideIcons.Globe,
        "BUILDING" => LucideIcons.Hammer,
        "FLIGHT" => LucideIcons.Play,
        "ASTRONAUTS" => LucideIcons.User,
        "NAVIGATION" => LucideIcons.Orbit,
        "THE SIMULATION" => LucideIcons.Wrench,
        "YOUR FILES" => LucideIcons.FolderOpen,
        "CREDITS" => LucideIcons.Users,
        "PRIVACY POLICY" => LucideIcons.Shield,
        "DEMO" => LucideIcons.FlaskConical,
        _ => LucideIcons.Info,
    };

    /// <summary>Sentence case for in-app copy (readability: no ALL-CAPS blocks). Known
    /// acronyms stay uppercase; the game's own name keeps its caps.</summary>
    private static string SentenceCase(string text)
    {
        // Splits on single spaces only, so double spaces give empty words, which pass through
        // unchanged. Example: "THE SIMULATION, EVA." becomes "The simulation, EVA.".
        var words = text.Split(' ');
        for (var i = 0; i < words.Length; i++)
        {
            // Trailing commas and periods are ignored when matching acronyms. An acronym in first
            // position also stays fully uppercase.
            var bare = words[i].TrimEnd(',', '.');
            if (bare is "EVA" or "SAS" or "RCS") continue;
            var lower = words[i].ToLowerInvariant();
            // Only the first word is capitalized, and only its first character. All other words
            // are fully lowercased.
            words[i] = i == 0 && lower.Length > 0 ? char.ToUpperInvariant(lower[0]) + lower[1..] : lower;
        }
        // The replacement runs after lowercasing, so every occurrence of the game's name gets its
        // caps back, for example "ABOUT GARLEZA" becomes "About GarleZa".
        return string.Join(' ', words).Replace("garleza", "GarleZa");
    }

    private void BuildDebugList()
    {
        ClearStack();
        // The strings on this screen are passed without Loc.T.
        UiKit.AddScreenHeader(_stack, "TEST SCENARIOS", () => { ClackFx(); PopScreen(); }, "MORE");
        var list = new VBoxContainer { SizeFlagsHorizontal = SizeFlags.ExpandFill, MouseFilter = MouseFilterEnum.Pass };
        list.AddThemeConstantOverride("separation", 8);
        _stack.AddChild(list);
        // The career entry always comes first, followed by one entry per item of
        // DebugScenarioCategories, in their order.
        AddDebugCareerCategory(list);
        foreach (var category in DebugScenarioCategories)
            AddDebugCategory(list, category);
    }

    private void BuildShaderLab()
    {
        ClearStack();
        ShaderLabView.BuildList(this, _stack,
            () => { ClackFx(); PopScreen(); },
            name =>
            {
                ClackFx();
                // The chosen name is kept in a field because BuildShaderEditor takes no arguments
                // and reads _shaderLabName when it builds.
                _shaderLabName = name;
                PushScreen(BuildShaderEditor);
            }, Repaint);
    }

    private void BuildShaderEditor()
    {
        ClearStack();
        ShaderLabView.BuildEditor(this, _stack, _shaderLabName,
            () => { ClackFx(); PopScreen(); }, Repaint, target: null);
    }

    private void AddDebugCareerCategory(VBoxContainer parent)
    {
        // The detail line shows how many stock career missions exist, counted when this row is
        // built.
        var missions = CareerCatalog.Stock.Missions.All.Count;
        parent.AddChild(UiKit.ActionRow(LucideIcons.Trophy, "Career missions",
            () => { ClickFx(); PushScreen(BuildDebugCareerMissionList); },
            detail: $"Start any of {missions} missions without touching a save"));
    }
}
