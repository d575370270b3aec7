/*
 * Lets the player switch Career systems on or off for one saved world. Open reads the world's
 * current rules and keeps a second copy, chosen, that each toggle rewrites; Refresh then rebuilds
 * the preview notes and enables APPLY only while chosen differs from current. APPLY hands chosen
 * to ApplyAsync, which writes the change off the main thread and then either reports an error in
 * the dialog or closes it, passes the written save to the caller and tells what the change
 * granted.
 */
using Godot;
using GarleZa.Core.Career;
using GarleZa.Engine;
using GarleZa.Net;
using GarleZa.Persistence;

namespace GarleZa.UI;

/// <summary>
/// Changes a running world's game rules.
/// </summary>
public static class WorldSystemsDialog
{
    public static void Open(
        Node owner, Savegame save, SavegameStore store,
        Action<Savegame> saved, Action<string, string, string?> message, Action click)
    {
        // ProgramRules compares by value and is copied with `with`, so current stays the baseline
        // while chosen moves away from it and can return to it.
        var current = WorldSystemsChange.RulesOf(save);
        var chosen = current;

        UiModal modal = UiModal.Open(
            owner, Loc.T("World systems"), 480, portraitContentHeightFraction: 0.7f,
            landscapeContentHeightFraction: 0.7f, backdropAlpha: 0.72f);
        modal.Content.AddChild(UiKit.BodyLabel(
            Loc.T("Choose which parts of Career this world uses. You can change them again later."),
            fontSize: 11, color: AppTheme.TextSecondary));

        var notes = new VBoxContainer { SizeFlagsHorizontal = Control.SizeFlags.ExpandFill };
        notes.AddThemeConstantOverride("separation", Mathf.RoundToInt(AppTheme.S(8)));
        // Declared before the toggles so their callbacks can reach it, but it is assigned only
        // after them; Refresh checks it for null.
        Button? apply = null;
        var shown = new List<string>();

        void Refresh()
        {
            List<string> needed = Notes(save, current, chosen);
            // Labels are rebuilt only when the wording changes, so flicking a toggle that leaves
            // the notes the same does not recreate them.
            if (!needed.SequenceEqual(shown))
            {
                shown = needed;
                foreach (Node child in notes.GetChildren())
                {
                    // Detaching first takes the old label out of the container at once; QueueFree
                    // alone would leave it shown until it is freed later.
                    notes.RemoveChild(child);
                    child.QueueFree();
                }
                foreach (string note in needed)
                {
                    notes.AddChild(UiKit.BodyLabel(note, fontSize: 11, color: AppTheme.TextSecondary));
                }
            }
            notes.Visible = needed.Count > 0;
            if (apply != null)
            {
                // Turning a system on and back off makes chosen equal current again, which
                // disables APPLY once more.
                apply.Disabled = chosen == current;
            }
        }

        void Toggle(string label, bool value, Func<ProgramRules, bool, ProgramRules> set)
        {
            modal.Content.AddChild(UiKit.ToggleRow(label, value, on =>
            {
                chosen = set(chosen, on);
                Refresh();
            }));
        }

        // Each toggle starts at the world's current value and sets one field on a copy of chosen.
        Toggle(Loc.T("Research technology"), current.Research, (r, on) => r with { Research = on });
        Toggle(Loc.T("Contracts"), current.Contracts, (r, on) => r with { Contracts = on });
        Toggle(Loc.T("Launch funding"), current.Funding, (r, on) => r with { Funding = on });
        Toggle(Loc.T("Consumable colony resources"), current.ResourceLimits, (r, on) => r with { ResourceLimits = on });
        Toggle(Loc.T("Communication network"), current.CommNetwork, (r, on) => r with { CommNetwork = on });

        modal.Content.AddChild(notes);
        Button cancel = modal.AddAction(Loc.T("CANCEL"), () =>
        {
            click();
            modal.Close();
        });
        apply = modal.AddAction(Loc.T("APPLY"), () =>
        {
            click();
            GameSession? live = Bootstrap.Session;
            // A world bound to a networked session cannot be changed here; the dialog stays open
            // with the reason shown.
            if (live != null && live.IsNetworked && live.IsBoundTo(save.Name))
            {
                modal.SetStatus(Loc.T("Leave the multiplayer session on this world first."), problem: true);
                return;
            }
            apply.Disabled = true;
            apply.Text = Loc.T("APPLYING");
            Busy(modal, cancel, true);
            modal.SetStatus("", problem: true);
            ApplyAsync(modal, apply, cancel, save, chosen, store, saved, message);
        }, true);
        // Runs once the APPLY button exists, so it starts disabled and the notes start hidden.
        Refresh();
    }

    private static void Busy(UiModal modal, Button cancel, bool busy)
    {
        cancel.Disabled = busy;
        // While a change is being written the dialog cannot be dismissed, so a second change
        // cannot be begun on top of it.
        modal.EscapeDismissEnabled = !busy;
    }

    private static async void ApplyAsync(
        UiModal modal, Button apply, Button cancel, Savegame save, ProgramRules rules, SavegameStore store,
        Action<Savegame> saved, Action<string, string, string?> message)
    {
        (Savegame written, ProgramSystemsChange change) result;
        try
        {
            // Task.Run keeps the save write off the main thread while the dialog shows APPLYING.
            result = await System.Threading.Tasks.Task.Run(() => WorldSystemsChange.SaveChange(save, rules, store));
        }
        catch (Exception e)
        {
            // The modal may have been freed while the write ran, so its buttons are left alone.
            if (!GodotObject.IsInstanceValid(modal))
            {
                return;
            }
            GD.PushWarning($"world systems change failed: {e.Message}");
            apply.Text = Loc.T("APPLY");
            apply.Disabled = false;
            Busy(modal, cancel, false);
            // An InvalidDataException is reported as the world having changed since the dialog
            // opened; any other failure gets the general message.
            modal.SetStatus(e is System.IO.InvalidDataException
                ? Loc.T("This world changed while this dialog was open. Close it and try again.")
                : Loc.T("The world systems could not be changed."), problem: true);
            return;
        }

        if (!GodotObject.IsInstanceValid(modal))
        {
            return;
        }
        // The dialog closes before saved runs, so the caller receives the written save with the
        // dialog already gone.
        modal.Close();
        saved(result.written);
        string granted = Granted(result.change);
        // A change that granted nothing produces no message.
        if (granted.Length > 0)
        {
            message(Loc.T("World systems changed"), granted, null);
        }
    }

    /// <summary>
    /// What moving into a system gives back, said once the change is on disk. Empty when nothing
    /// was given back, so the change reports nothing it did not do.
    /// </summary>
    private static string Granted(ProgramSystemsChange change)
    {
        var lines = new List<string>();
        if (change.FundsGranted > 0)
        {
            // N0 groups thousands with no decimals, so 25000 reads as "25,000" in an English
            // culture.
            lines.Add(Loc.F("Your program received {0:N0} starting credits.", change.FundsGranted));
        }
        if (change.TechnologiesGranted.Count > 0)
        {
            lines.Add(Loc.P(change.TechnologiesGranted.Count,
                "{0} technology your craft already use is now researched.",
                "{0} technologies your craft already use are now researched."));
        }
        return string.Join("\n", lines);
    }

    /// <summary>
    /// What the change makes true of this world, in the words Career uses to describe the systems.
    /// </summary>
    private static List<string> Notes(Savegame save, ProgramRules current, ProgramRules chosen)
    {
        var notes = new List<string>();
        if (chosen == current)
        {
            return notes;
        }
        // A preview change is worked out only when Research or Funding is being turned on, since
        // only those two notes read it; for example, with Research off and now chosen on, a
        // preview granting 3 technologies gives "the 3 technologies ... stay unlocked".
        ProgramSystemsChange change = chosen.Research && !current.Research || chosen.Funding && !current.Funding
            ? WorldSystemsChange.Apply(save, chosen).Item2
            : null!;
        if (chosen.Research && !current.Research)
        {
            int granted = change.TechnologiesGranted.Count;
            notes.Add(granted > 0
                ? Loc.P(granted,
                    "Research: the {0} technology your craft already use stays unlocked. New hardware costs science, earned by exploring.",
                    "Research: the {0} technologies your craft already use stay unlocked. New hardware costs science, earned by exploring.")
                : Loc.T("Research: new hardware costs science, earned by exploring."));
        }
        if (chosen.Contracts && !current.Contracts)
        {
            notes.Add(Loc.T("Contracts: offers appear in Program HQ and pay rewards when completed."));
        }
        if (chosen.Funding && !current.Funding)
        {
            // With no new funds granted, the note quotes the balance the program already holds
            // instead.
            notes.Add(change.FundsGranted > 0
                ? Loc.F("Launch funding: you start with {0:N0} credits. Each launch costs credits.", change.FundsGranted)
                : Loc.F("Launch funding: your balance of {0:N0} credits returns. Each launch costs credits.", change.Program.Economy.Funds));
        }
        if (chosen.ResourceLimits && !current.ResourceLimits)
        {
            notes.Add(Loc.T("Colony resources: colony stores start empty. Mines fill them, and colony launches and refills spend them."));
        }
        // Turning off any of these four systems adds this one shared note, however many are turned
        // off; the communication network adds no note either way.
        if ((current.Research && !chosen.Research) || (current.Contracts && !chosen.Contracts)
            || (current.Funding && !chosen.Funding) || (current.ResourceLimits && !chosen.ResourceLimits))
        {
            notes.Add(Loc.T("A system you turn off stops limiting this world. Its progress is kept if you turn it on again."));
        }
        return notes;
    }
}
