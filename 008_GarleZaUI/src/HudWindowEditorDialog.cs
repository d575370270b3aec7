/*
 * Edits a custom HUD window as a set of mutable drafts and turns them into a CustomInstrumentDef
 * only on save. Open loads the drafts into one shared Editor, adds the title field, and fills a
 * body container that Rebuild clears and recreates whenever rows or buttons are added, moved,
 * removed or re-picked. Typing only writes into a draft; formula and maximum edits also recompile
 * that row and refresh its preview, and a timer refreshes every preview against the active vessel.
 * Pickers open their own modal, set one draft field, close, and call Rebuild. Save runs Build,
 * then CustomInstrumentRules.Validate, and hands the definition to the caller only when no problem
 * is reported.
 */
using Godot;
using System;
using System.Collections.Generic;
using System.Globalization;
using GarleZa.Core.Hud;
using GarleZa.Core.Scripting;
using GarleZa.Core.Sim.Readout;
using GarleZa.Mods;
using GarleZa.UI.Hud;

namespace GarleZa.UI;

/// <summary>
/// The window editor: a title, then rows and buttons in order. Rows are stats,
/// formulas, bars or notes; a row's first line is its own label, a note's is its
/// text. Formulas type into a box with <see cref="ProgramFormula"/>'s vocabulary
/// behind pickers for sensors and units; every keystroke recompiles the formula
/// and the row shows its value against the live vehicle. Buttons are actions,
/// warp to an event, or press a Mission Lab program's button. Save checks
/// <see cref="CustomInstrumentRules"/> before the window is kept.
/// </summary>
public static class HudWindowEditorDialog
{
    /// <summary>
    /// Cached theme key for the colour override RefreshPreview applies to preview labels on every
    /// tick.
    /// </summary>
    private static readonly StringName FontColor = "font_color";

    /// <summary>The size of a card's icon buttons.</summary>
    private const float RowKeySize = 36;

    /// <summary>How often formula previews refresh against the live vehicle.</summary>
    private const double PreviewSeconds = 0.25;

    /// <summary>
    /// Opens the editor. <paramref name="delete"/> shows a DELETE action for a
    /// window that already exists; a fresh window starts with one blank
    /// formula row to fill in.
    /// </summary>
    public static UiModal Open(Node host, CustomInstrumentDef? existing, HudLayout layout,
        HudServices services, Action<CustomInstrumentDef> save, Action? delete)
    {
        var modal = UiModal.Open(host,
            existing == null ? Loc.T("NEW WINDOW") : Loc.T("EDIT WINDOW"), 600);

        // Body is the only part Rebuild clears, so the title field, added straight to the modal
        // content, keeps its text and focus across rebuilds.
        var editor = new Editor { Modal = modal, Services = services, Body = new VBoxContainer { Name = "Body", SizeFlagsHorizontal = Control.SizeFlags.ExpandFill } };
        // Drafts must exist before the first Rebuild, which draws its cards from editor.Rows and
        // editor.Buttons.
        Load(editor, existing);

        modal.Content.AddChild(UiKit.SectionLabel(Loc.T("TITLE")));
        // The 40-character limit matches the Clean(editor.Title, 40) that Build applies.
        var title = Field(existing?.Title ?? "", Loc.T("Window title"), 40, s => editor.Title = s);
        title.Name = "TitleField";
        modal.Content.AddChild(title);
        editor.Body.AddThemeConstantOverride("separation", Mathf.RoundToInt(AppTheme.S(8)));
        modal.Content.AddChild(editor.Body);
        Rebuild(editor);

        // Refreshes previews four times a second while the modal lives; RefreshPreviews checks the
        // modal is still valid, since a tick can come after it is gone.
        var pulse = new Timer { WaitTime = PreviewSeconds, Autostart = true };
        pulse.Timeout += () => RefreshPreviews(editor);
        modal.AddChild(pulse);

        if (delete != null)
        {
            // The delete path dereferences existing, so callers must pass delete only together
            // with an existing window; the confirm's callback runs delete first and then closes
            // the editor.
            modal.AddAction(Loc.T("DELETE"), () => UiModal.Confirm(host, Loc.T("DELETE WINDOW"),
                Loc.F("Delete \"{0}\"? Its rows and buttons are lost.", existing!.Title),
                Loc.T("DELETE"), () => { delete(); modal.Close(); }, destructive: true), destructive: true);
        }
        modal.AddAction(Loc.T("CANCEL"), modal.Close);
        modal.AddAction(existing == null ? Loc.T("CREATE") : Loc.T("SAVE"), () =>
        {
            // An existing window keeps its id; a new one gets an id from its title at the moment
            // of saving, and the predicate rejects any candidate already taken by the layout or by
            // a "custom:"-prefixed catalog entry.
            var id = existing?.Id ?? HudWindowIdentity.NewWindowId(editor.Title, candidate =>
                layout.CustomWindow(candidate) != null
                || HudInstrumentCatalog.TryGet("custom:" + candidate) != null);
            var def = Build(editor, id);
            // A failing definition leaves the modal open with nothing saved; the status shows the
            // first problem, so three problems read as the first one followed by "(2 more to
            // fix)".
            var problems = CustomInstrumentRules.Validate(def);
            if (problems.Count > 0)
            {
                modal.SetStatus(problems.Count == 1
                    ? Loc.T(problems[0])
                    : Loc.F("{0} ({1} more to fix)", Loc.T(problems[0]), problems.Count - 1), problem: true);
                return;
            }
            save(def);
            modal.Close();
        }, primary: true);

        // Deferred so focus is requested after the modal is built; only a new window takes focus,
        // and the validity check covers a modal closed before the call runs.
        Callable.From(() =>
        {
            if (GodotObject.IsInstanceValid(title) && existing == null)
            {
                title.GrabFocus();
            }
        }).CallDeferred();
        return modal;
    }

    /// <summary>The rows being edited: a draft, compiled as it changes.</summary>
    private sealed class RowDraft
    {
        /// <summary>
        /// The kind selects which of the fields below are used: Stat and Label for stat rows, Text
        /// for notes, and Label, Formula, Unit and Decimals for formulas and bars.
        /// </summary>
        public CustomRowKind Kind;
        public ReadoutStat? Stat;
        public string Label = "";
        public string Formula = "";
        /// <summary>
        /// The bar maximum exactly as typed; Compile and Build each decide whether it is a plain
        /// number or a formula.
        /// </summary>
        public string Max = "";
        /// <summary>
        /// Null means the automatic display unit.
        /// </summary>
        public string? Unit;
        /// <summary>
        /// Null means automatic; the row card cycles it 0, 1, 2, 3 and back to null.
        /// </summary>
        public int? Decimals;
        public string Text = "";
        /// <summary>
        /// Set by Compile; stays null for stat and note rows and for a blank new row, which makes
        /// the preview show its typing hint.
        /// </summary>
        public HudFormula? Compiled;
        public HudFormula? CompiledMax;
        /// <summary>
        /// Created by RowCard for formula and bar rows only; every Rebuild replaces it, and the old
        /// label is freed.
        /// </summary>
        public Label? Preview;
    }

    /// <summary>A button being edited.</summary>
    private sealed class ButtonDraft
    {
        public HudActionKind Action;
        /// <summary>
        /// Only read for WarpTo; it stays set when the action changes, and Build drops it for every
        /// other action.
        /// </summary>
        public HudEventKind? Target;
        public string Label = "";
        /// <summary>
        /// Only read for ProgramSignal; Build saves it for that action alone.
        /// </summary>
        public string Signal = "";
    }

    /// <summary>Everything the dialog edits together: the rows, the buttons and the title.</summary>
    private sealed class Editor
    {
        /// <summary>
        /// The single piece of state every card, field and picker closure captures; the lists hold
        /// the order shown and saved.
        /// </summary>
        public required UiModal Modal;
        public required HudServices Services;
        public readonly List<RowDraft> Rows = [];
        public readonly List<ButtonDraft> Buttons = [];
        public required VBoxContainer Body;
        public string Title = "";
    }

    /// <summary>Fills the drafts from an existing definition, or one blank row for a new one.</summary>
    private static void Load(Editor editor, CustomInstrumentDef? def)
    {
        if (def == null)
        {
            // A blank formula row is not compiled, so its preview starts with the typing hint.
            editor.Rows.Add(new RowDraft { Kind = CustomRowKind.Formula });
            return;
        }
        editor.Title = def.Title;
        foreach (var row in def.Rows)
        {
            var draft = new RowDraft
            {
                Kind = row.Kind,
                Label = row.Label ?? "",
                Stat = row.Stat,
                Formula = row.Formula ?? "",
                Unit = row.Unit,
                Decimals = row.Decimals,
                Max = row.MaxFormula ?? row.MaxValue?.ToString("R", CultureInfo.InvariantCulture) ?? "",
                Text = row.Text ?? "",
            };
            // Compiled at load so previews and the unit picker work before any edit.
            Compile(draft);
            editor.Rows.Add(draft);
        }
        foreach (var button in def.Buttons)
        {
            editor.Buttons.Add(new ButtonDraft
            {
                Label = button.Label,
                Action = button.Action,
                Target = button.WarpTarget,
                Signal = button.Signal ?? "",
            });
        }
    }

    /// <summary>The drafts, cleaned, as the definition <see cref="CustomInstrumentRules.Validate"/> checks.</summary>
    private static CustomInstrumentDef Build(Editor editor, string id)
    {
        var rows = new List<CustomInstrumentRow>();
        foreach (var draft in editor.Rows)
        {
            var label = Clean(draft.Label, 32);
            // Formula and bar rows share the last arm. For bars, a Max of "2.5" saves MaxValue 2.5
            // and no formula; "apoapsis_altitude" saves it as MaxFormula; blank or spaces saves
            // neither; a formula row never saves a maximum.
            rows.Add(draft.Kind switch
            {
                // A stat row keeps the label only when the user rewrote it.
                CustomRowKind.Stat => new CustomInstrumentRow
                {
                    Kind = draft.Kind,
                    Stat = draft.Stat,
                    Label = label.Length > 0 ? label : null,
                },
                CustomRowKind.Text => new CustomInstrumentRow
                {
                    Kind = draft.Kind,
                    Text = Clean(draft.Text, 200),
                },
                _ => new CustomInstrumentRow
                {
                    Kind = draft.Kind,
                    Label = label,
                    Formula = draft.Formula.Trim(),
                    Unit = draft.Unit,
                    Decimals = draft.Decimals,
                    // A number wins over a formula.
                    MaxValue = draft.Kind == CustomRowKind.Bar && TryNumber(draft.Max, out var max) ? max : null,
                    MaxFormula = draft.Kind == CustomRowKind.Bar && !TryNumber(draft.Max, out _) && draft.Max.Trim().Length > 0
                        ? draft.Max.Trim() : null,
                },
            });
        }

        var buttons = new List<CustomInstrumentButton>();
        foreach (var draft in editor.Buttons)
        {
            // The 24-character cap matches the button label field's MaxLength.
            var label = Clean(draft.Label, 24);
            // WarpTarget and Signal are cleared for actions that do not use them, so stale picks
            // from an earlier action are not saved.
            buttons.Add(new CustomInstrumentButton
            {
                // An empty label keeps the action's own, as the line editor's placeholder said.
                Label = label.Length > 0 ? label : HudActionText.DefaultLabel(draft.Action, draft.Target, draft.Signal),
                Action = draft.Action,
                WarpTarget = draft.Action == HudActionKind.WarpTo ? draft.Target : null,
                Signal = draft.Action == HudActionKind.ProgramSignal ? Clean(draft.Signal, 64) : null,
            });
        }

        return new CustomInstrumentDef
        {
            Id = id,
            Title = Clean(editor.Title, 40),
            Rows = rows,
            Buttons = buttons,
        };
    }

    private static string Clean(string text, int max) => CustomInstrumentRules.CleanText(text, max);

    /// <summary>
    /// Invariant parsing with NumberStyles.Float accepts "1.5" or "2e3" but not "1,5", and IsFinite
    /// rejects the "NaN" and "Infinity" that parse, so those strings count as formulas.
    /// </summary>
    private static bool TryNumber(string text, out double value)
        => double.TryParse(text.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out value)
           && double.IsFinite(value);

    /// <summary>Recompiles a draft after its formula or maximum changed.</summary>
    private static void Compile(RowDraft draft)
    {
        // Only formula and bar rows read a formula; other kinds clear it.
        draft.Compiled = draft.Kind is CustomRowKind.Formula or CustomRowKind.Bar
            ? HudFormula.Compile(draft.Formula) : null;
        // The same test Build uses for MaxFormula, so the preview judges exactly the maximum that
        // would be saved.
        draft.CompiledMax = draft.Kind == CustomRowKind.Bar && draft.Max.Trim().Length > 0 && !TryNumber(draft.Max, out _)
            ? HudFormula.Compile(draft.Max) : null;
    }

    /// <summary>Rebuilds every part that depends on the shape of the content: rows and buttons.</summary>
    private static void Rebuild(Editor editor)
    {
        var body = editor.Body;
        // Walks backwards so removal does not shift the indexes still to visit; each child is
        // detached at once, so the new cards are never mixed with old ones awaiting QueueFree.
        for (var i = body.GetChildCount() - 1; i >= 0; i--)
        {
            var child = body.GetChild(i);
            body.RemoveChild(child);
            child.QueueFree();
        }

        body.AddChild(UiKit.Spacer(4));
        // The 24 in the heading is the same row cap that canAddRow enforces.
        body.AddChild(UiKit.SectionLabel(Loc.F("ROWS ({0} OF {1})", editor.Rows.Count, 24)));
        if (editor.Rows.Count == 0)
        {
            body.AddChild(UiKit.BodyLabel(Loc.T("No rows yet. Add a stat, a formula, a bar or a note."),
                13, AppTheme.TextSecondary));
        }
        for (var i = 0; i < editor.Rows.Count; i++)
        {
            body.AddChild(RowCard(editor, i));
        }
        // Additions last, since that is where a new row will appear.
        var add = Flow();
        // At 24 rows every add button is disabled instead of hidden.
        var canAddRow = editor.Rows.Count < 24;
        foreach (var (kind, caption) in new[]
        {
            (CustomRowKind.Stat, Loc.T("ADD STAT")), (CustomRowKind.Formula, Loc.T("ADD FORMULA")),
            (CustomRowKind.Bar, Loc.T("ADD BAR")), (CustomRowKind.Text, Loc.T("ADD NOTE")),
        })
        {
            // Each closure captures its own deconstructed kind, so each button adds the kind it
            // names.
            var button = UiKit.OutlinedButton(caption, () =>
            {
                var draft = new RowDraft { Kind = kind };
                if (kind == CustomRowKind.Stat)
                {
                    // A stat row needs a stat for its card's picker caption, so it starts on
                    // Throttle.
                    draft.Stat = ReadoutStat.Throttle;
                }
                if (kind == CustomRowKind.Bar)
                {
                    draft.Max = "1"; // A bar without a maximum has nothing to fill.
                }
                editor.Rows.Add(draft);
                Rebuild(editor);
            }, icon: LucideIcons.Plus);
            button.Disabled = !canAddRow;
            add.AddChild(button);
        }
        body.AddChild(add);

        body.AddChild(UiKit.Spacer(8));
        body.AddChild(UiKit.DimRule());
        // The 8 in the heading is the same cap that disables ADD BUTTON.
        body.AddChild(UiKit.SectionLabel(Loc.F("BUTTONS ({0} OF {1})", editor.Buttons.Count, 8)));
        body.AddChild(UiKit.BodyLabel(Loc.T("A button can stage, switch SAS, RCS or the engines, warp to an event, open the map or press a Mission Lab program's button."),
            11, AppTheme.TextDim));
        for (var i = 0; i < editor.Buttons.Count; i++)
        {
            body.AddChild(ButtonCard(editor, i));
        }
        var addButton = UiKit.OutlinedButton(Loc.T("ADD BUTTON"), () =>
        {
            editor.Buttons.Add(new ButtonDraft());
            Rebuild(editor);
        }, icon: LucideIcons.Plus);
        // Disabled once 8 buttons exist.
        addButton.Disabled = editor.Buttons.Count >= 8;
        addButton.SizeFlagsHorizontal = Control.SizeFlags.ShrinkBegin;
        body.AddChild(addButton);

        // New preview labels are filled at once instead of waiting up to a quarter second for the
        // timer.
        RefreshPreviews(editor);
    }

    /// <summary>A wrapping row of controls, so narrow panels reflow instead of overflowing.</summary>
    private static HFlowContainer Flow()
    {
        var flow = new HFlowContainer();
        flow.AddThemeConstantOverride("h_separation", Mathf.RoundToInt(AppTheme.S(8)));
        flow.AddThemeConstantOverride("v_separation", Mathf.RoundToInt(AppTheme.S(4)));
        return flow;
    }

    /// <summary>
    /// The default arm covers Text, the only kind without its own caption.
    /// </summary>
    private static string KindName(CustomRowKind kind) => kind switch
    {
        CustomRowKind.Stat => Loc.T("STAT"),
        CustomRowKind.Formula => Loc.T("FORMULA"),
        CustomRowKind.Bar => Loc.T("BAR"),
        _ => Loc.T("NOTE"),
    };

    /// <summary>
    /// A card for a row or a button, with its heading and reorder and remove
    /// buttons, returning the column its fields go into.
    /// </summary>
    private static (PanelContainer card, VBoxContainer fields) Card(string heading,
        Action? up, Action? down, Action remove)
    {
        // The heading row is the first child of fields, so the fields a caller adds sit below it.
        var card = UiKit.Card();
        card.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
        var fields = new VBoxContainer();
        fields.AddThemeConstantOverride("separation", Mathf.RoundToInt(AppTheme.S(4)));
        card.AddChild(fields);

        var head = new HBoxContainer();
        head.AddThemeConstantOverride("separation", Mathf.RoundToInt(AppTheme.S(4)));
        var caption = UiKit.SectionLabel(heading);
        caption.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
        caption.SizeFlagsVertical = Control.SizeFlags.ShrinkCenter;
        head.AddChild(caption);
        var upButton = UiKit.IconButton(LucideIcons.ChevronUp, up, RowKeySize);
        // A null mover disables its arrow, so the first card cannot move up and the last cannot
        // move down.
        upButton.Disabled = up == null;
        upButton.TooltipText = Loc.T("Move up");
        head.AddChild(upButton);
        var downButton = UiKit.IconButton(LucideIcons.ChevronDown, down, RowKeySize);
        downButton.Disabled = down == null;
        downButton.TooltipText = Loc.T("Move down");
        head.AddChild(downButton);
        var removeButton = UiKit.IconButton(LucideIcons.X, remove, RowKeySize);
        removeButton.TooltipText = Loc.T("Remove");
        head.AddChild(removeButton);
        fields.AddChild(head);
        return (card, fields);
    }

    /// <summary>Moves the item at an index by swapping it with a neighbour; null when there is none.</summary>
    private static Action? Mover<T>(Editor editor, List<T> list, int index, int by)
    {
        // For example, index 0 with by -1 gives target -1, so no mover; index 2 with by 1 in a
        // list of 3 gives target 3, so none either.
        var target = index + by;
        if (target < 0 || target >= list.Count)
        {
            return null;
        }
        // Swaps and then rebuilds, because every card's closures capture fixed indexes that the
        // swap has just made stale.
        return () =>
        {
            (list[index], list[target]) = (list[target], list[index]);
            Rebuild(editor);
        };
    }

    /// <summary>One row's card: a stat, a label and formula, bars' maximum, a unit and decimals, or a note.</summary>
    private static Control RowCard(Editor editor, int index)
    {
        // The remove closure captures this index; the Rebuild after RemoveAt recreates every card,
        // so the later cards get their shifted indexes.
        var draft = editor.Rows[index];
        var (card, fields) = Card(Loc.F("ROW {0}  ·  {1}", index + 1, KindName(draft.Kind)),
            Mover(editor, editor.Rows, index, -1), Mover(editor, editor.Rows, index, 1),
            () =>
            {
                editor.Rows.RemoveAt(index);
                Rebuild(editor);
            });

        switch (draft.Kind)
        {
            case CustomRowKind.Stat:
                // A stat row with no stat falls back to the enum's default value.
                var stat = ReadoutCatalog.Get(draft.Stat.GetValueOrDefault());
                var statButton = UiKit.OutlinedButton(Loc.T(stat.Name).ToUpperInvariant(), () => PickStat(editor, draft),
                    icon: LucideIcons.ChevronDown);
                statButton.SizeFlagsHorizontal = Control.SizeFlags.ShrinkBegin;
                statButton.TooltipText = Loc.T(stat.Description);
                fields.AddChild(statButton);
                // Label edits only store the text with no rebuild, so the field keeps focus while
                // typing.
                fields.AddChild(Field(draft.Label, Loc.T("Label (optional, the stat's own name otherwise)"),
                    32, s => draft.Label = s));
                break;
            case CustomRowKind.Text:
                fields.AddChild(Field(draft.Text, Loc.T("A note shown in the window"),
                    200, s => draft.Text = s));
                break;
            default:
                fields.AddChild(Field(draft.Label, Loc.T("Label"), 32, s => draft.Label = s));
                // Each keystroke recompiles and refreshes just this row's preview without a
                // rebuild, which would destroy the field and lose the caret.
                var formula = Field(draft.Formula,
                    Loc.T("Formula, for example apoapsis_altitude - periapsis_altitude"),
                    400, s =>
                    {
                        draft.Formula = s;
                        Compile(draft);
                        RefreshPreview(editor, draft);
                    });
                formula.Name = "Formula";
                fields.AddChild(formula);

                if (draft.Kind == CustomRowKind.Bar)
                {
                    fields.AddChild(Field(draft.Max, Loc.T("Maximum: a number or a formula"),
                        400, s =>
                        {
                            draft.Max = s;
                            Compile(draft);
                            RefreshPreview(editor, draft);
                        }));
                }

                // Pickers for what a formula says, so nobody has to remember the vocabulary.
                var buttons = Flow();
                // The picker gets this LineEdit itself, so the sensor name lands at its caret.
                buttons.AddChild(UiKit.OutlinedButton(Loc.T("INSERT SENSOR"), () => PickSensor(editor, formula), icon: LucideIcons.Plus));
                // The caption shows the picked unit in upper case, or AUTO when it is null.
                buttons.AddChild(UiKit.OutlinedButton(Loc.F("UNIT: {0}", draft.Unit?.ToUpperInvariant() ?? Loc.T("AUTO")),
                    () => PickUnit(editor, draft), icon: LucideIcons.ChevronDown));
                buttons.AddChild(UiKit.OutlinedButton(Loc.F("DECIMALS: {0}", draft.Decimals?.ToString(CultureInfo.InvariantCulture) ?? Loc.T("AUTO")),
                    () =>
                    {
                        // Cycles null to 0, then 1, 2, 3 and back to null: from null, null + 1 is
                        // null, so ?? gives 0; at 3 the pattern matches and resets to null.
                        draft.Decimals = draft.Decimals is >= 3 ? null : draft.Decimals + 1 ?? 0;
                        Rebuild(editor);
                    }));
                fields.AddChild(buttons);

                // The new label replaces the reference to the one freed by the last rebuild;
                // RefreshPreview only writes to a label that is still valid.
                draft.Preview = UiKit.BodyLabel("", 11, AppTheme.TextSecondary);
                draft.Preview.Name = "Preview";
                fields.AddChild(draft.Preview);
                break;
        }
        return card;
    }

    /// <summary>One button's card: its action, its target, its label.</summary>
    private static Control ButtonCard(Editor editor, int index)
    {
        var draft = editor.Buttons[index];
        var (card, fields) = Card(Loc.F("BUTTON {0}", index + 1),
            Mover(editor, editor.Buttons, index, -1), Mover(editor, editor.Buttons, index, 1),
            () =>
            {
                editor.Buttons.RemoveAt(index);
                Rebuild(editor);
            });

        var line = Flow();
        // The target picker appears only for WarpTo and the signal field only for ProgramSignal,
        // and changing the action rebuilds the card so these appear or go.
        var action = UiKit.OutlinedButton(Loc.T(HudActionText.ActionName(draft.Action)).ToUpperInvariant(),
            () => PickAction(editor, draft), icon: LucideIcons.ChevronDown);
        line.AddChild(action);
        if (draft.Action == HudActionKind.WarpTo)
        {
            var targetCaption = draft.Target is { } target
                ? Loc.T(HudActionText.TargetCaption(target))
                : Loc.T("PICK EVENT");
            line.AddChild(UiKit.OutlinedButton(targetCaption.ToUpperInvariant(),
                () => PickTarget(editor, draft), icon: LucideIcons.ChevronDown));
        }
        fields.AddChild(line);
        if (draft.Action == HudActionKind.ProgramSignal)
        {
            fields.AddChild(Field(draft.Signal, Loc.T("The program button's name, as in Mission Lab"),
                64, s => draft.Signal = s));
        }
        // The placeholder shows the label an empty field will save, computed from the draft as
        // this card is built.
        fields.AddChild(Field(draft.Label, Loc.F("Label: {0}", HudActionText.DefaultLabel(draft.Action, draft.Target, draft.Signal)),
            24, s => draft.Label = s));
        return card;
    }

    /// <summary>
    /// MaxLength caps typing at the limit Build later cleans to, and every change is passed on
    /// through changed.
    /// </summary>
    private static LineEdit Field(string text, string placeholder, int maxLength, Action<string> changed)
    {
        var field = new LineEdit
        {
            Text = text,
            PlaceholderText = placeholder,
            MaxLength = maxLength,
            SizeFlagsHorizontal = Control.SizeFlags.ExpandFill,
        };
        UiKit.ApplyLineEdit(field, new Vector2(0, 40), 13);
        field.TextChanged += value => changed(value);
        return field;
    }

    // ----- live values -----

    /// <summary>Pokes every formula row's live value while the editor is open.</summary>
    private static void RefreshPreviews(Editor editor)
    {
        // A timer tick can arrive after the modal is freed; the drafts' labels are not touched
        // then.
        if (!GodotObject.IsInstanceValid(editor.Modal))
        {
            return;
        }
        foreach (var draft in editor.Rows)
        {
            RefreshPreview(editor, draft);
        }
    }

    /// <summary>What a formula row says now, against the vehicle being flown.</summary>
    private static void RefreshPreview(Editor editor, RowDraft draft)
    {
        // Stat and note rows have no preview, and a label freed by a rebuild is skipped.
        var label = draft.Preview;
        if (label == null || !GodotObject.IsInstanceValid(label))
        {
            return;
        }

        string text;
        var bad = false;
        var formula = draft.Compiled;
        // Checks in order and shows only the first that applies: no formula, an unreadable
        // formula, an unreadable maximum, a unit that does not fit, and only then the live value.
        if (formula == null || draft.Formula.Trim().Length == 0)
        {
            text = Loc.T("Type a formula: sensors, numbers, + − × ÷ and functions such as min, max, abs and sqrt.");
        }
        else if (!formula.IsValid)
        {
            text = formula.Error != null ? Loc.T(formula.Error) : Loc.T("This formula cannot be read.");
            bad = true;
        }
        else if (draft.CompiledMax is { IsValid: false } badMax)
        {
            text = Loc.F("Maximum: {0}", badMax.Error != null ? Loc.T(badMax.Error) : Loc.T("this formula cannot be read."));
            bad = true;
        }
        else if (draft.Unit != null && HudDisplayUnits.BaseUnit(draft.Unit) != formula.Unit)
        {
            // Reached when the picked unit's base unit differs from the formula's, for example
            // after editing the formula to read a different kind of quantity.
            text = Loc.F("The unit {0} does not fit this formula.", draft.Unit);
            bad = true;
        }
        else
        {
            text = Loc.F("Now: {0}", LiveValue(editor, draft, formula));
        }

        // Skips identical text so the label is not reassigned on each timer tick.
        if (label.Text != text)
        {
            label.Text = text;
        }
        // Errors show in the danger colour, and the colour is reset to the normal one once they
        // clear.
        UiThemeBinding.AddUiColorOverride(label, FontColor, bad ? AppTheme.DangerBright : AppTheme.TextSecondary);
    }

    /// <summary>
    /// Evaluates the row against a formula context for the active vessel and formats it as the row
    /// would show it; bars also get their fill percentage.
    /// </summary>
    private static string LiveValue(Editor editor, RowDraft draft, HudFormula formula)
    {
        var services = editor.Services;
        // With no active vessel there is nothing to evaluate, so the preview reads "no craft".
        if (services.World is not { HasActiveVessel: true } world)
        {
            return Loc.T("no craft");
        }
        var needs = formula.Needs;
        if (draft.CompiledMax is { IsValid: true } maxFormula)
        {
            // The context must supply what both the value and the maximum read, since both are
            // evaluated against it.
            needs = HudFormulaContext.Union(needs, maxFormula.Needs);
        }
        var context = editor.Services.Formulas.For(world, world.ActiveVessel,
            services.TimeWarp(), needs);
        if (!formula.Evaluate(context, out var value))
        {
            // A failed evaluation shows the formula's last fault, or the not-available text when
            // it gives none.
            return formula.LastFault ?? Loc.T(HudValueFormat.NotAvailable);
        }

        HudValueFormat.Format(value, formula.Type, draft.Unit, draft.Decimals, out var number, out var unit);
        var shown = unit.Length > 0 ? number + " " + unit : number;
        if (draft.Kind != CustomRowKind.Bar)
        {
            return shown;
        }

        // The literal maximum is the fallback; a valid maximum formula that evaluates replaces it,
        // and one that fails leaves NaN.
        var maximum = TryNumber(draft.Max, out var literal) ? literal : double.NaN;
        if (draft.CompiledMax is { IsValid: true } compiledMax && compiledMax.Evaluate(context, out var evaluated))
        {
            maximum = evaluated;
        }
        // !(maximum > 0) also catches NaN, because any comparison with NaN is false.
        if (!(maximum > 0) || !double.IsFinite(value))
        {
            return Loc.F("{0} (the maximum must be above zero)", shown);
        }

        // For example, a value of 50 against a maximum of 200 gives 25 %; 300 is clamped to 100 %
        // and -5 to 0 %.
        return Loc.F("{0} ({1} % of the bar)", shown, (Math.Clamp(value / maximum, 0, 1) * 100).ToString("0", CultureInfo.InvariantCulture));
    }

    // ----- pickers -----

    private static UiModal Picker(Editor editor, string title)
        => UiModal.Open(editor.Modal.GetParent(), title, 480);

    /// <summary>A stat to read: its group as a header, its name, its example reading, its definition as tip text.</summary>
    private static void PickStat(Editor editor, RowDraft draft)
    {
        // Opened under the editor's parent, so it is a separate modal and not a child of the
        // editor.
        var modal = Picker(editor, Loc.T("PICK A STAT"));
        ReadoutStatGroup? group = null;
        foreach (var stat in ReadoutCatalog.All)
        {
            // A header is added whenever the group changes from the previous stat, so a group
            // whose stats are not adjacent in the catalog gets a second header.
            if (group != stat.Group)
            {
                group = stat.Group;
                modal.Content.AddChild(UiKit.SectionLabel(Loc.T(ReadoutCatalog.GroupName(stat.Group))));
            }
            var stat2 = stat.Stat;
            var row = UiKit.LinkRow(Loc.T(stat.Name), () =>
            {
                // Rebuilt after closing so the card's button shows the new stat's name and
                // description.
                draft.Stat = stat2;
                modal.Close();
                Rebuild(editor);
            }, stat.Example);
            row.TooltipText = Loc.T(stat.Description);
            modal.Content.AddChild(row);
        }
    }

    /// <summary>
    /// A sensor whose name is inserted where the cursor is. Part sensors and
    /// sensors that need a selection are left out.
    /// </summary>
    private static void PickSensor(Editor editor, LineEdit formula)
    {
        var modal = Picker(editor, Loc.T("INSERT SENSOR"));
        modal.Content.AddChild(UiKit.BodyLabel(Loc.T("The sensor's name goes into the formula where the cursor is."),
            11, AppTheme.TextSecondary));
        foreach (var kind in Enum.GetValues<ProgramSensorKind>())
        {
            // Part sensors and sensors that need a selection are not offered.
            if (ProgramSensorTypes.IsPartSensor(kind) || ProgramSensorTypes.HasSelection(kind))
            {
                continue;
            }
            var name = ProgramFormula.SensorName(kind);
            var type = ProgramSensorTypes.TypeOf(kind);
            // Boolean sensors show yes/no; others show their unit suffix, trimmed.
            var unit = type.Kind == ProgramValueKind.Boolean ? Loc.T("yes/no") : ProgramUnitDisplay.Suffix(type.Unit).Trim();
            var row = UiKit.LinkRow(name, () =>
            {
                modal.Close();
                // A rebuild may have freed the formula field while the picker was open.
                if (!GodotObject.IsInstanceValid(formula))
                {
                    return;
                }
                formula.InsertTextAtCaret(name);
                // Sends the new text through the field's TextChanged handler, so the draft is
                // updated, recompiled and previewed as if typed.
                formula.EmitSignal(LineEdit.SignalName.TextChanged, formula.Text);
                formula.GrabFocus();
            }, unit);
            row.TooltipText = ProgramHelp.Sensor(kind);
            modal.Content.AddChild(row);
        }
    }

    /// <summary>A display unit to read the value in, offering only the ones the formula's reading fits.</summary>
    private static void PickUnit(Editor editor, RowDraft draft)
    {
        var modal = Picker(editor, Loc.T("PICK A UNIT"));
        // Units are filtered only when the formula compiles; otherwise every unit is listed along
        // with a hint to fix the formula.
        var formula = draft.Compiled?.IsValid == true ? draft.Compiled.Unit : (ProgramUnit?)null;
        void Choose(string? id)
        {
            draft.Unit = id;
            modal.Close();
            Rebuild(editor);
        }
        modal.Content.AddChild(UiKit.LinkRow(Loc.T("Automatic"), () => Choose(null), Loc.T("picks a readable scale")));
        foreach (var unit in HudDisplayUnits.Ids)
        {
            // Keeps only units whose base unit equals the formula's unit, the same test
            // RefreshPreview uses to flag a mismatch.
            if (formula.HasValue && HudDisplayUnits.BaseUnit(unit) != formula.Value)
            {
                continue;
            }
            var chosen = unit;
            modal.Content.AddChild(UiKit.LinkRow(unit, () => Choose(chosen)));
        }
        if (!formula.HasValue)
        {
            modal.Content.AddChild(UiKit.BodyLabel(Loc.T("Fix the formula to see only the units that fit it."),
                11, AppTheme.TextDim));
        }
    }

    /// <summary>
    /// Each action is offered by name; picking one replaces the draft's action and rebuilds its
    /// card.
    /// </summary>
    private static void PickAction(Editor editor, ButtonDraft draft)
    {
        var modal = Picker(editor, Loc.T("BUTTON ACTION"));
        foreach (var action in HudActionText.Actions)
        {
            var chosen = action;
            modal.Content.AddChild(UiKit.LinkRow(Loc.T(HudActionText.ActionName(action)), () =>
            {
                draft.Action = chosen;
                if (chosen == HudActionKind.WarpTo)
                {
                    // A warp needs an event, so Periapsis fills in only when no target is set yet;
                    // a target kept from an earlier warp pick stays.
                    draft.Target ??= HudEventKind.Periapsis;
                }
                modal.Close();
                Rebuild(editor);
            }));
        }
    }

    /// <summary>
    /// Lists each warp target; the choice is stored in the draft and the card is rebuilt to show
    /// its caption.
    /// </summary>
    private static void PickTarget(Editor editor, ButtonDraft draft)
    {
        var modal = Picker(editor, Loc.T("WARP TO"));
        foreach (var target in HudActionText.WarpTargets)
        {
            var chosen = target;
            modal.Content.AddChild(UiKit.LinkRow(Loc.T(HudActionText.TargetCaption(target)), () =>
            {
                draft.Target = chosen;
                modal.Close();
                Rebuild(editor);
            }));
        }
    }
}
