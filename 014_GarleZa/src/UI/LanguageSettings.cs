using System;
using System.Collections.Generic;
using System.Text;
using Godot;
using GarleZa.Engine;
using GarleZa.Persistence;
using Button = Godot.Button;
using Control = Godot.Control;
using VBoxContainer = Godot.VBoxContainer;

namespace GarleZa.UI;

/// <summary>
/// The language rows of the settings screen: the language picker, and
/// loading, saving and removing translation files.
/// </summary>
public static class LanguageSettings
{
    /// <summary>
    /// Both the load and the save dialogs filter on this extension, so a template this screen saves
    /// can be picked again by Load.
    /// </summary>
    private const string TemplateExtension = "po";

    /// <summary>
    /// Adds nothing when there is no Bootstrap instance. The "Save current language" row appears
    /// only while a translation is active, and the remove row only while the setting names a loaded
    /// file.
    /// </summary>
    public static void Fill(VBoxContainer section, Node owner)
    {
        var bootstrap = Bootstrap.Instance;
        if (bootstrap is null)
            return;

        var picker = UiKit.ActionRow(LucideIcons.Globe, Loc.T("Language"), () => OpenPicker(owner),
            false, LocalizationService.LabelFor(bootstrap.Settings.Language));
        picker.Name = "LanguagePicker";
        section.AddChild(picker);
        section.AddChild(UiKit.BodyLabel(
            Loc.T("Automatic follows your device language. Text that is not translated yet shows in English."),
            11, AppTheme.TextDim));

        section.AddChild(UiKit.ActionRow(LucideIcons.Upload, Loc.T("Load translation file"),
            () => Import(owner), false, Loc.T("Use a translation you made or downloaded")));
        section.AddChild(UiKit.ActionRow(LucideIcons.Download, Loc.T("Save blank template"),
            () => Export(owner, filled: false), false,
            Loc.T("Every text in the game, ready to translate")));
        if (Loc.Active is not null)
            section.AddChild(UiKit.ActionRow(LucideIcons.Download, Loc.T("Save current language"),
                () => Export(owner, filled: true), false,
                Loc.F("{0}, to correct or complete it", Loc.Active.Name)));

        // A null setting means automatic; "?? \"\"" lets it fall through to no remove row instead
        // of throwing. The prefix match is ordinal, so culture rules cannot change it.
        if ((bootstrap.Settings.Language ?? "").StartsWith("custom:", System.StringComparison.Ordinal))
        {
            // The text after the prefix is the stored name, e.g. "custom:abc" gives "abc". The
            // remove row shows it, and Delete receives it.
            var current = bootstrap.Settings.Language!["custom:".Length..];
            section.AddChild(UiKit.ActionRow(LucideIcons.Trash, Loc.T("Remove this translation file"),
                () => RemoveCustom(owner, current), true, current));
        }
    }

    /// <summary>One row per language, with files that could not be read listed
    /// below. The picker is modal and closes before the switch applies. Opens
    /// centred above the screen rather than from the edge.</summary>
    private static void OpenPicker(Node owner)
    {
        var bootstrap = Bootstrap.Instance;
        if (bootstrap is null)
            return;

        var skipped = new List<string>();
        var choices = LocalizationService.Choices(skipped);
        var modal = UiModal.Open(owner, Loc.T("LANGUAGE"), 460f, true, 0.8f);
        // A null or blank setting is shown as "auto", the value Choose stores back as null.
        var selected = string.IsNullOrWhiteSpace(bootstrap.Settings.Language) ? "auto" : bootstrap.Settings.Language;
        Button? selectedRow = null;
        foreach (var choice in choices)
        {
            var value = choice.Value;
            var row = UiKit.ActionRow(value == selected ? LucideIcons.Check : "", choice.Label,
                () => { modal.Close(); Choose(owner, value); }, false, choice.Detail);
            // This runs after ActionRow has built the row, so the label holding the language name
            // already exists.
            GiveOwnScriptRoom(row, choice.Label);
            if (value == selected)
                selectedRow = row;
            modal.Content.AddChild(row);
        }

        // Choices fills the skipped list with the files it could not read; each one is listed in
        // red under the languages.
        foreach (var file in skipped)
            modal.Content.AddChild(UiKit.BodyLabel(Loc.F("Skipped {0}", file), 11, AppTheme.Danger));

        modal.AddAction(Loc.T("CLOSE"), modal.Close);
        // When the stored setting matches no choice, nothing is marked and the list is not
        // scrolled.
        if (selectedRow is not null)
            modal.RevealCentredWhenSettled(selectedRow);
    }

    /// <summary>Each language's name in its own script, because that is what a
    /// reader looks for first.</summary>
    private static void GiveOwnScriptRoom(Godot.Node node, string text)
    {
        // The label can sit at any depth inside the row, so the whole subtree is searched. Every
        // label whose text equals the name is changed.
        foreach (Godot.Node child in node.GetChildren())
        {
            if (child is Godot.Label label && label.Text == text)
            {
                // Without an override the label draws in the sans font, so that is what TextFont
                // is compared against.
                var current = label.HasThemeFontOverride("font")
                    ? label.GetThemeFont("font") : AppTheme.SansFont;
                var proper = AppTheme.TextFont(current, text);
                // The override is set only when TextFont picks a different font.
                if (!ReferenceEquals(proper, current))
                    label.AddThemeFontOverride("font", proper);
            }
            GiveOwnScriptRoom(child, text);
        }
    }

    /// <summary>Pick a value directly: from the pop-up, or after a file is
    /// loaded. On the settings screen the page reloads so the change shows at
    /// once; elsewhere the player is told it applies to screens opened from
    /// now on.</summary>
    public static void Choose(Node owner, string value)
    {
        var bootstrap = Bootstrap.Instance;
        if (bootstrap is null)
            return;

        // "auto" is stored as null. The setting is saved before it is applied, so the choice
        // persists even if applying it fails.
        bootstrap.Settings.Language = value == "auto" ? null : value;
        bootstrap.SaveSettings();
        LocalizationService.Apply(bootstrap.Settings.Language);

        // Callbacks from the file picker or a modal can arrive after the owner has been freed or
        // removed from the tree. The setting is still saved and applied.
        if (!GodotObject.IsInstanceValid(owner) || !owner.IsInsideTree())
            return;
        var tree = owner.GetTree();
        if (tree.CurrentScene is SettingsScreen)
        {
            // Reloading rebuilds every row, so the settings screen shows the new language at once.
            tree.ReloadCurrentScene();
        }
        else
        {
            UiModal.Confirm(owner, Loc.T("LANGUAGE"), Loc.T("The new language shows on every screen you open from now on. Leave this screen to see it everywhere."),
                Loc.T("OK"), () => { });
        }
    }

    private static void Import(Node owner)
    {
        NativeFilePicker.OpenFile(owner, TemplateExtension, Loc.T("Translation file"),
            Loc.T("Load translation file"), path =>
            {
                string failure;
                // Only format, I/O and access errors become a message. Any other exception leaves
                // this callback.
                try
                {
                    // Reads at most 32 × 1024 × 1024 = 33,554,432 bytes.
                    var bytes = NativeFilePicker.ReadAllBytes(path, 32 * 1024 * 1024);
                    // Import stores the file on the device and validates it,
                    // so a wrong file is refused here rather than becoming
                    // the game's language.
                    var stored = TranslationStore.Import(bytes);
                    // The "custom:" prefix is the one Fill looks for to offer removal.
                    Choose(owner, "custom:" + stored);
                    return;
                }
                catch (System.FormatException ex) { failure = ex.Message; }
                catch (System.IO.IOException ex) { failure = ex.Message; }
                catch (System.UnauthorizedAccessException ex) { failure = ex.Message; }

                // The player may have left the screen while the picker was open.
                if (!GodotObject.IsInstanceValid(owner))
                    return;
                UiModal.Confirm(owner, Loc.T("NOT A TRANSLATION FILE"),
                    Loc.F("{0} could not be loaded: {1}", NativeFilePicker.DisplayName(path), failure),
                    Loc.T("OK"), () => { });
            }, error =>
            {
                UiModal.Confirm(owner, Loc.T("LANGUAGE"), error, Loc.T("OK"), () => { });
            });
    }

    private static void Export(Node owner, bool filled)
    {
        // The text is built when Save is pressed, not when the path is chosen.
        var text = LocalizationService.Template(filled);

        // The current language is written under its own name, so its file can
        // be corrected and loaded back. The empty template keeps a neutral name.
        var fileName = filled && Loc.Active is not null
            ? "garleza-" + TranslationStore.FileNameFor(Loc.Active.Code)
            : "garleza-translation-template.po";
        NativeFilePicker.SaveFile(owner, TemplateExtension, Loc.T("Translation file"),
            filled ? Loc.T("Save current language") : Loc.T("Save blank template"), fileName, path =>
            {
                // UTF-8 is written without a byte order mark.
                NativeFilePicker.WriteAllBytes(path, new UTF8Encoding(false).GetBytes(text));
                return true;
            }, saved =>
            {
                UiModal.Confirm(owner, Loc.T("TEMPLATE SAVED"),
                    Loc.F("Saved {0}. Translate the empty values, then load the file here.",
                        NativeFilePicker.DisplayName(saved)),
                    Loc.T("OK"), () => { });
            }, error =>
            {
                UiModal.Confirm(owner, Loc.T("LANGUAGE"), error, Loc.T("OK"), () => { });
            });
    }

    private static void RemoveCustom(Node owner, string file)
    {
        UiModal.Confirm(owner, Loc.T("REMOVE TRANSLATION"),
            Loc.F("Delete {0} from the translations folder? The game switches back to automatic.", file),
            Loc.T("REMOVE"), () =>
            {
                // The file is deleted before the switch, so the automatic language is applied with
                // the file already gone.
                TranslationStore.Delete(file);
                Choose(owner, "auto");
            }, true);
    }
}
