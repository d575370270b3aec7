/*
 * Builds the inspector panel for a selected draft event, and for the ask-player and button-restyle
 * blocks, by adding Godot controls to a VBoxContainer whose callbacks write straight back into the
 * DraftEvent or DraftBlock. BuildEventInspector decides from the event's Kind which sections
 * appear, then adds the flight-panel ordering section, clipboard actions and a delete button.
 * Several edits call PushUndo before changing data, then RebuildAll or RefreshCanvasAndValidation.
 * MoveEvent reorders the shared _events list, and that order drives the "place in list" numbering.
 * The button and ask-target pickers are filled from _events, _variables and _parameters as they
 * stand when the panel is built.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using GarleZa.Core.Scripting;

namespace GarleZa.UI;

internal sealed partial class MissionStudioSceneController
{
    private void BuildEventInspector(VBoxContainer target, DraftEvent evt)
    {
        AddInspectorHeader(target, Loc.T("EVENT"), true);
        target.AddChild(InspectorCaption(Loc.T("NAME")));
        LineEdit nameBox = NewEdit(evt.Label, value =>
        {
            evt.Label = value;
            RebuildWorkspace();
        }, true);
        target.AddChild(nameBox);
        // Changing the kind rebuilds everything and re-renders this panel, because which sections
        // appear below depends on Kind.
        BuildEventKindControls(target, evt, () =>
        {
            RebuildAll();
            RefreshDetachedInspector(target);
        });
        // Signal and key events skip the generic help hint, since they add their own explanatory
        // labels further down.
        switch (evt.Kind)
        {
            case ProgramEventKind.OnPlayerSignal:
            case ProgramEventKind.OnPlayerKey:
                break;
            default:
                target.AddChild(InspectorHint(ProgramHelp.Event(evt.Kind)));
                break;
        }
        if (evt.Kind == ProgramEventKind.OnMessage)
        {
            // The box shows "signal" when Message is null, but Message is only written once the
            // text is edited.
            target.AddChild(NewEdit(evt.Message ?? "signal", value => evt.Message = value, true));
        }
        if (evt.Kind == ProgramEventKind.OnPlayerSignal)
        {
            target.AddChild(InspectorCaption(Loc.T("BUTTON NAME")));
            // The name is trimmed, so "  Go " is stored as "Go", and a whitespace-only name
            // becomes empty, which selects the shared blank button.
            target.AddChild(NewEdit(evt.Message ?? "Go", value => evt.Message = value.Trim(), true));
            // The picker index is cast through byte to ProgramColor, so the order of the labels
            // has to match the enum's values.
            target.AddChild(Picker(Loc.T("BUTTON COLOR"), ProgramColorStyle.Labels(), (int)evt.Color,
                index => evt.Color = (ProgramColor)(byte)index, null, true));
            Label buttonInfo = UiKit.BodyLabel(Loc.T("The flight panel shows a button with this name while the program runs. Pressing it starts every event with this button name. Use different button names to get separate buttons. Leave the name empty for a button with only its color; all empty-named events share that one button."), 11, AppTheme.TextSecondary);
            buttonInfo.AutowrapMode = TextServer.AutowrapMode.WordSmart;
            target.AddChild(buttonInfo);
        }
        if (evt.Kind == ProgramEventKind.OnPlayerKey)
        {
            AddHotkeyInspector(target, evt);
        }
        if (evt.Kind == ProgramEventKind.When)
        {
            AddConditionInspector(target, evt);
        }
        // Separation events and part-role events edit the same Role field and differ only in
        // caption and empty-choice text.
        if (evt.Kind == ProgramEventKind.OnSeparation || evt.Kind == ProgramEventKind.OnSeparationBlocked)
        {
            AddOptionalRolePicker(target, Loc.T("SEPARATOR ROLE"), evt.Role,
                value => evt.Role = value, Loc.T("Any separator"));
        }
        if (EventHasPartRole(evt.Kind))
        {
            AddOptionalRolePicker(target, Loc.T("PART ROLE"), evt.Role,
                value => evt.Role = value, Loc.T("Any part"));
        }
        AddFlightPanelInspector(target, evt);
        AddInspectorSection(target, null);
        AddEventClipboardActions(target);
        HFlowContainer actions = InspectorActionRow();
        // The index is looked up when the button is clicked, so it stays correct after the event
        // has been moved.
        actions.AddChild(InspectorActionButton(Loc.T("DELETE EVENT"), () => DeleteEvent(evt, _events.IndexOf(evt)),
            LucideIcons.Trash, true));
        target.AddChild(actions);
    }

    private void AddFlightPanelInspector(VBoxContainer target, DraftEvent evt)
    {
        // An event that is not in _events has no position to show or change, so it gets no
        // flight-panel section.
        int index = _events.IndexOf(evt);
        if (index < 0)
        {
            return;
        }
        AddInspectorSection(target, Loc.T("FLIGHT PANEL"));
        target.AddChild(UiKit.ToggleRow(Loc.T("Show in the event list"), !evt.HideInFlight, value =>
        {
            PushUndo();
            // The toggle means "show", so the stored HideInFlight is its inverse.
            evt.HideInFlight = !value;
            RefreshCanvasAndValidation();
        }, false));
        target.AddChild(InspectorHint(Loc.T("Hidden events still run. The flight panel just leaves out their row to save space.")));
        // The position is shown one-based, so index 0 in a list of 5 reads "1 OF 5".
        target.AddChild(InspectorCaption(Loc.F("PLACE IN LIST  {0} OF {1}", index + 1, _events.Count)));
        HFlowContainer row = InspectorActionRow();
        Button up = InspectorActionButton(Loc.T("MOVE UP"), () => MoveEvent(target, evt, -1), LucideIcons.ArrowUp, false);
        // The buttons are disabled at either end, and MoveEvent repeats the bounds check in case
        // it is called another way.
        up.Disabled = index == 0;
        row.AddChild(up);
        Button down = InspectorActionButton(Loc.T("MOVE DOWN"), () => MoveEvent(target, evt, 1), LucideIcons.ArrowDown, false);
        down.Disabled = index == _events.Count - 1;
        row.AddChild(down);
        target.AddChild(row);
    }

    private void MoveEvent(VBoxContainer inspector, DraftEvent evt, int step)
    {
        int index = _events.IndexOf(evt);
        int target = index + step;
        // An out-of-range move returns before PushUndo and adds no undo entry; for example, index
        // 4 of 5 with step +1 gives target 5, which is not below Count.
        if (index < 0 || target < 0 || target >= _events.Count)
        {
            return;
        }
        PushUndo();
        // Removing and then inserting at index + step swaps the event with its neighbour; moving
        // index 2 up removes it at 2 and inserts it at 1.
        _events.RemoveAt(index);
        _events.Insert(target, evt);
        RebuildAll();
        // The panel is re-rendered so the position caption and the disabled states of the buttons
        // match the new order.
        RefreshDetachedInspector(inspector);
    }

    private void AddHotkeyInspector(VBoxContainer target, DraftEvent evt)
    {
        IReadOnlyList<string> keys = ProgramHotkeys.All;
        // If Message matches no key, the picker shows the first key, but Message stays unchanged
        // until the player picks one; if keys repeat, the last match wins.
        int choice = 0;
        for (int i = 0; i < keys.Count; i++)
        {
            if (keys[i] == evt.Message)
            {
                choice = i;
            }
        }
        string[] labels = new string[keys.Count];
        for (int i = 0; i < labels.Length; i++)
        {
            labels[i] = keys[i].ToUpperInvariant();
        }
        target.AddChild(Picker(Loc.T("KEY"), labels, choice, index => evt.Message = keys[index], null, true));
        // Intercept can be null; only true selects index 1, so null and false both show Detect,
        // and a pick always stores a plain bool.
        target.AddChild(Picker(Loc.T("WHEN PRESSED"), new[]
        {
            Loc.T("Detect: game still reacts"), Loc.T("Intercept: game ignores key"),
        }, evt.Intercept == true ? 1 : 0, index => evt.Intercept = index == 1, new[]
        {
            Loc.T("Runs this event, and the key still does its normal job in flight."),
            Loc.T("Runs this event and hides the key from the normal flight controls until the program ends."),
        }, true));
        Label info = UiKit.BodyLabel(Loc.T("Runs this event whenever the player presses the key while the program flies. Intercept hides the key from the normal flight controls until the program ends. Menu and system keys (Escape, Tab, F1, F11, F12) and the pause key are never taken over."), 11, AppTheme.TextSecondary);
        info.AutowrapMode = TextServer.AutowrapMode.WordSmart;
        target.AddChild(info);
    }

    /// <summary>
    /// Collects distinct button names in event order. Null messages are skipped, while empty names
    /// are kept because they stand for the shared blank button. Duplicates collapse into one entry.
    /// </summary>
    private List<string> ButtonNames()
    {
        List<string> names = new();
        for (int i = 0; i < _events.Count; i++)
        {
            DraftEvent candidate = _events[i];
            if (candidate.Kind == ProgramEventKind.OnPlayerSignal
                && candidate.Message != null
                && !names.Contains(candidate.Message))
            {
                names.Add(candidate.Message);
            }
        }
        return names;
    }

    /// <summary>
    /// An empty name is shown with the localized blank-button label.
    /// </summary>
    private static string ButtonLabel(string name)
        => name.Length == 0 ? Loc.T(BlankButtonLabel) : name;

    /// <summary>
    /// A title tells a null name ("?") apart from an empty one ("BLANK").
    /// </summary>
    private static string ButtonTitle(string? name)
        => name == null ? "?" : name.Length == 0 ? Loc.T("BLANK") : name;

    /// <summary>
    /// Only Number and Boolean values are offered as targets the player can be asked to set.
    /// </summary>
    private List<string> AskTargetNames(bool variables)
    {
        List<string> names = new();
        if (variables)
        {
            for (int i = 0; i < _variables.Count; i++)
            {
                ProgramValueKind kind = _variables[i].Type.Kind;
                if (kind == ProgramValueKind.Number || kind == ProgramValueKind.Boolean)
                {
                    names.Add(_variables[i].Name);
                }
            }
        }
        else
        {
            for (int i = 0; i < _parameters.Count; i++)
            {
                ProgramValueKind kind = _parameters[i].Type.Kind;
                if (kind == ProgramValueKind.Number || kind == ProgramValueKind.Boolean)
                {
                    names.Add(_parameters[i].Name);
                }
            }
        }
        return names;
    }

    private void BuildAskPlayerInspector(VBoxContainer target, DraftBlock block)
    {
        target.AddChild(Picker(Loc.T("ASK FOR"), new[] { Loc.T("PARAMETER"), Loc.T("VARIABLE") },
            block.AskVariable ? 1 : 0, choice =>
            {
                PushUndo();
                block.AskVariable = choice == 1;
                // The name is cleared because it came from the other list, parameters or
                // variables.
                block.Name = null;
                RebuildAll();
            }, null, true));
        List<string> names = AskTargetNames(block.AskVariable);
        if (names.Count == 0)
        {
            Label none = UiKit.BodyLabel(block.AskVariable
                ? Loc.T("Add a number or switch variable from the program inspector first.")
                : Loc.T("Add a number or switch parameter from the program inspector first."), 11, AppTheme.Red);
            none.AutowrapMode = TextServer.AutowrapMode.WordSmart;
            target.AddChild(none);
        }
        else
        {
            // A null or unknown name falls back to the first entry and is written into the block,
            // so a shown block always has a valid target.
            int current = block.Name == null ? -1 : names.IndexOf(block.Name);
            if (current < 0)
            {
                current = 0;
                block.Name = names[0];
            }
            target.AddChild(Picker(block.AskVariable ? Loc.T("VARIABLE") : Loc.T("PARAMETER"), names.ToArray(), current,
                choice => block.Name = names[choice], null, true));
        }
        target.AddChild(InspectorCaption(Loc.T("PROMPT (OPTIONAL)")));
        // A whitespace-only prompt is stored as null; any other prompt is stored trimmed.
        target.AddChild(NewEdit(block.Message ?? "", value => block.Message = string.IsNullOrWhiteSpace(value) ? null : value.Trim(), true));
        target.AddChild(UiKit.ToggleRow(Loc.T("Pause the game while asking"), block.PauseGame, value =>
        {
            PushUndo();
            block.PauseGame = value;
            RefreshCanvasAndValidation();
        }, false));
        Label info = UiKit.BodyLabel(Loc.T("The event waits for the answer. Canceling keeps the value it had. A shared multiplayer world keeps running while the menu is open."), 11, AppTheme.TextSecondary);
        info.AutowrapMode = TextServer.AutowrapMode.WordSmart;
        target.AddChild(info);
    }

    private void AddButtonTargetPicker(VBoxContainer target, DraftBlock block)
    {
        List<string> names = ButtonNames();
        // With no named button events there is nothing to target, so only a hint is shown and
        // block.Name is left as it is.
        if (names.Count == 0)
        {
            Label none = UiKit.BodyLabel(Loc.T("Add an On player button event first. This block restyles one of its buttons."), 11, AppTheme.TextSecondary);
            none.AutowrapMode = TextServer.AutowrapMode.WordSmart;
            target.AddChild(none);
            return;
        }
        // This uses the same fallback as the ask inspector: a missing or stale name becomes the
        // first button name.
        int current = block.Name == null ? -1 : names.IndexOf(block.Name);
        if (current < 0)
        {
            current = 0;
            block.Name = names[0];
        }
        string[] labels = new string[names.Count];
        for (int i = 0; i < labels.Length; i++)
        {
            labels[i] = ButtonLabel(names[i]);
        }
        // The picker shows labels but stores the raw names, so choosing the blank button stores an
        // empty string, not its display label.
        target.AddChild(Picker(Loc.T("BUTTON"), labels, current, choice => block.Name = names[choice], null, true));
    }
}
