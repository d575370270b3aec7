/*
 * Turns draft program blocks into the captions and short summaries shown in the mission studio. It
 * also builds the parallel label and help arrays used by the guidance, sound and SAS pickers, and
 * the body and voyage-destination pickers in the inspector. BlockTitle switches on the block kind
 * and hands value and condition text to the summary helpers. Those helpers prefer an edited
 * expression, then the original expression if the value is not dirty, and otherwise fall back to
 * block.Number. The static event arrays, and the recursive searches that find OptionButtons in a
 * Godot node tree, sit alongside them, and SelectInspectorOption uses those searches to drive an
 * inspector picker from code.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Godot;
using GarleZa.Core.Bodies;
using GarleZa.Core.Scripting;
using GarleZa.Core.Sim;

namespace GarleZa.UI;

internal sealed partial class MissionStudioSceneController
{
    /// <summary>
    /// Builds the uppercase caption for a block by formatting a template with a summary of its
    /// value, condition or message. Any kind without a case falls back to its enum name in upper
    /// case, so every kind still gets a caption.
    /// </summary>
    private static string BlockTitle(DraftBlock block)
    {
        switch (block.Kind)
        {
            case ProgramBlockKind.Action:
                if (block.Action == ActionKind.SetThrottle) return Loc.F<string>("SET THROTTLE  {0}", BlockValueSummary(block));
                if (block.Action == ActionKind.HoldPitch) return Loc.F<string>("HOLD PITCH  {0}", HoldPitchSummary(block));
                // Part-command actions show the command label followed by the block's Role, or
                // PART when Role is null. Other actions show only their uppercased ActionLabel.
                return IsPartCommandBlock(block) ? Loc.F<string, string>("{0}  {1}", PartCommandLabel(block.Action).ToUpperInvariant(), block.Role ?? Loc.T("PART")) : ActionLabel(block.Action).ToUpperInvariant();
            case ProgramBlockKind.WaitSeconds: return Loc.F<string>("WAIT  {0}", WaitSummary(block));
            case ProgramBlockKind.WaitUntil: return Loc.F<string>("WAIT UNTIL  {0}", ConditionSummary(block));
            case ProgramBlockKind.If: return Loc.F<string>("IF  {0}", ConditionSummary(block));
            case ProgramBlockKind.While: return Loc.F<string>("WHILE  {0}", ConditionSummary(block));
            case ProgramBlockKind.Verbose: return Loc.F<string>("VERBOSE WHEN  {0}", ConditionSummary(block));
            case ProgramBlockKind.Repeat:
                // The name of OriginalSecondaryValue is the counter variable. When it is absent,
                // only the count is shown. The {0:0} format drops decimals, so a Number of 3 reads
                // "REPEAT 3×" and 2.6 reads "REPEAT 3×".
                string count = block.OriginalSecondaryValue?.Name;
                return count == null
                    ? Loc.F<double>("REPEAT  {0:0}×", block.Number)
                    : Loc.F<double, string>("REPEAT  {0:0}×  COUNTING IN  {1}", block.Number, count);
            case ProgramBlockKind.Guidance: return GuidanceKindName(block.GuidanceKind).ToUpperInvariant();
            case ProgramBlockKind.SetVariable:
                return block.ChangeVariable ? Loc.F<string>("CHANGE  {0}", block.Name ?? Loc.T("VARIABLE")) : Loc.F<string>("SET  {0}", block.Name ?? Loc.T("VARIABLE"));
            case ProgramBlockKind.CallOperation:
                // For calls, the secondary value's name is the variable that receives the result,
                // which adds the INTO part.
                string output = block.OriginalSecondaryValue?.Name;
                return output == null
                    ? Loc.F<string>("CALL  {0}", block.Name)
                    : Loc.F<string, string>("CALL  {0}  INTO  {1}", block.Name, output);
            case ProgramBlockKind.SendMessage: return Loc.F<string>("SEND  {0}", block.Message);
            case ProgramBlockKind.BroadcastMessage: return Loc.F<string>("BROADCAST  {0}", block.Message);
            case ProgramBlockKind.SendTargetMessage: return Loc.F<string>("TARGET  {0}", block.Message);
            case ProgramBlockKind.Log:
                return block.Notice ? Loc.F<string>("NOTICE  {0}", block.Message) : Loc.F<string>("LOG  {0}", block.Message);
            case ProgramBlockKind.SetButtonColor:
                return Loc.F<string, string>("BUTTON  {0}  {1}",
                    ButtonTitle(block.Name),
                    block.Color == ProgramColor.Default ? Loc.T("ORIGINAL") : ProgramColorStyle.LabelOf(block.Color).ToUpperInvariant());
            case ProgramBlockKind.SetButtonText:
                // An empty Message and a null Message are different states: "" shows NO TEXT,
                // while null shows the quoted word "original".
                return block.Message == ""
                    ? Loc.F<string>("BUTTON  {0}  NO TEXT", ButtonTitle(block.Name))
                    : Loc.F<string, string>("BUTTON  {0}  “{1}”", ButtonTitle(block.Name), block.Message ?? Loc.T("original"));
            case ProgramBlockKind.ShowValue:
            case ProgramBlockKind.ShowGauge:
            case ProgramBlockKind.ClearDisplays:
                return DisplayBlockTitle(block);
            case ProgramBlockKind.AskPlayer: return Loc.F<string>("ASK  {0}", block.Name ?? "?");
            case ProgramBlockKind.Comment: return "//  " + block.Message;
            case ProgramBlockKind.Disabled:
                return string.IsNullOrWhiteSpace(block.Message) ? Loc.T("TURNED OFF") : Loc.F<string>("TURNED OFF  {0}", block.Message);
            case ProgramBlockKind.EndSuccess: return Loc.T("END SUCCESS");
            case ProgramBlockKind.EndFailure: return Loc.T("END FAILURE");
            case ProgramBlockKind.StopEvent: return Loc.T("STOP THIS EVENT");
            case ProgramBlockKind.BreakLoop: return Loc.T("EXIT LOOP");
            case ProgramBlockKind.ContinueLoop: return Loc.T("NEXT LOOP PASS");
            case ProgramBlockKind.Return:
                // A Return with no current value gets the bare caption. Otherwise the returned
                // expression is summarized after RETURN.
                ProgramExpression returnValue = CurrentBlockValue(block);
                return returnValue == null ? Loc.T("RETURN") : Loc.F<string>("RETURN  {0}", ExpressionSummary(returnValue));
            default: return block.Kind.ToString().ToUpperInvariant();
        }
    }

    /// <summary>
    /// True only for ExecuteBurn with one of the four DeltaV burn kinds. Every other guidance kind
    /// or burn kind gives false.
    /// </summary>
    private static bool IsFixedDeltaVBurn(DraftBlock block) =>
        block.GuidanceKind == GuidanceTaskKind.ExecuteBurn &&
        block.GuidanceBurn is BurnKind.DeltaVPrograde or BurnKind.DeltaVRetrograde or BurnKind.DeltaVRadialIn or BurnKind.DeltaVRadialOut;

    /// <summary>
    /// Ascent profiles always use the altitude input. ExecuteBurn uses it only when the burn is not
    /// a fixed delta-v. For example, RaiseApoapsisTo gives true and DeltaVPrograde gives false, and
    /// every other guidance kind gives false.
    /// </summary>
    private static bool UsesGuidanceAltitude(DraftBlock block) =>
        block.GuidanceKind == GuidanceTaskKind.AscentProfile ||
        (block.GuidanceKind == GuidanceTaskKind.ExecuteBurn && !IsFixedDeltaVBurn(block));

    private static double DefaultGuidanceTimeout(GuidanceTaskKind kind) =>
        GuidanceTask.DefaultTimeoutSeconds(kind);

    /// <summary>
    /// Five kinds have explicit labels. Any other enum value is shown through SplitPascal of its
    /// name, so added kinds still get readable text.
    /// </summary>
    private static string GuidanceKindName(GuidanceTaskKind kind) => kind switch
    {
        GuidanceTaskKind.AscentProfile => Loc.T("Ascent to orbit"),
        GuidanceTaskKind.Circularize => Loc.T("Circularize"),
        GuidanceTaskKind.ExecuteBurn => Loc.T("Execute burn"),
        GuidanceTaskKind.PoweredLanding => Loc.T("Powered landing"),
        GuidanceTaskKind.AutoVoyage => Loc.T("Auto voyage"),
        _ => SplitPascal(kind.ToString())
    };

    /// <summary>
    /// GuidanceKindNames and GuidanceHelps both follow Enum.GetValues order, so entry i of each
    /// array describes the same kind and a picker index maps straight back to that enum value.
    /// </summary>
    private static string[] GuidanceKindNames()
    {
        GuidanceTaskKind[] kinds = Enum.GetValues<GuidanceTaskKind>();
        string[] result = new string[kinds.Length];
        for (int i = 0; i < kinds.Length; i++) result[i] = GuidanceKindName(kinds[i]);
        return result;
    }

    private static string[] GuidanceHelps()
    {
        GuidanceTaskKind[] kinds = Enum.GetValues<GuidanceTaskKind>();
        string[] result = new string[kinds.Length];
        for (int i = 0; i < kinds.Length; i++) result[i] = GuidanceDescription(kinds[i]);
        return result;
    }

    /// <summary>
    /// Keeps the first character as it is and lowercases the rest, so a label "PROGRADE" becomes
    /// "Prograde". An empty label is returned as is, which avoids indexing label[0] on an empty
    /// string.
    /// </summary>
    private static string SasModeName(SasHoldMode mode)
    {
        string label = SasModeStyle.LabelOf(mode);
        return label.Length > 0
            ? label[0] + label[1..].ToLowerInvariant()
            : label;
    }

    private static string[] SoundNames()
    {
        ProgramSound[] sounds = Enum.GetValues<ProgramSound>();
        string[] result = new string[sounds.Length];
        for (int i = 0; i < sounds.Length; i++) result[i] = ProgramSounds.Label(sounds[i]);
        return result;
    }

    private static string[] SoundHelps()
    {
        ProgramSound[] sounds = Enum.GetValues<ProgramSound>();
        string[] result = new string[sounds.Length];
        for (int i = 0; i < sounds.Length; i++) result[i] = ProgramSounds.Description(sounds[i]);
        return result;
    }

    /// <summary>
    /// Aim is left out of the modes offered to programs. SasModeNames and SasModeHelps both use
    /// this filtered array, so their indices match each other but not raw enum positions.
    /// </summary>
    private static SasHoldMode[] ProgramSasModes() =>
        Array.FindAll(Enum.GetValues<SasHoldMode>(), mode => mode != SasHoldMode.Aim);

    private static string[] SasModeNames()
    {
        SasHoldMode[] modes = ProgramSasModes();
        string[] result = new string[modes.Length];
        for (int i = 0; i < modes.Length; i++) result[i] = SasModeName(modes[i]);
        return result;
    }

    private static string[] SasModeHelps()
    {
        SasHoldMode[] modes = ProgramSasModes();
        string[] result = new string[modes.Length];
        for (int i = 0; i < modes.Length; i++) result[i] = ProgramHelp.SasMode(modes[i]);
        return result;
    }

    /// <summary>
    /// Resolution order is block.Name first, then the target body id in the original guidance's
    /// advanced voyage config. Blank strings are skipped at each step, and null means no
    /// destination was found.
    /// </summary>
    private static string VoyageDestination(DraftBlock block) =>
        !string.IsNullOrWhiteSpace(block.Name) ? block.Name :
        block.OriginalGuidance?.VoyageConfig?.TargetBodyId is string bodyId && !string.IsNullOrWhiteSpace(bodyId) ? bodyId :
        null;

    /// <summary>
    /// Linear ordinal search of the body catalog. A match with a non-blank name returns Loc.T of
    /// that name, a match with a blank name returns the id, and an id not in the catalog is
    /// returned unchanged.
    /// </summary>
    private static string BodyDisplayName(string bodyId)
    {
        IReadOnlyList<BodyDef> bodies = Mods.Catalogs.System;
        for (int i = 0; i < bodies.Count; i++)
            if (string.Equals(bodies[i].Id, bodyId, StringComparison.Ordinal))
                return !string.IsNullOrWhiteSpace(bodies[i].Name) ? Loc.T(bodies[i].Name) : bodies[i].Id;
        return bodyId;
    }

    private void AddBodyPicker(VBoxContainer target, string label, string current, string unsetLabel,
        Action<string> changed, bool enabled = true)
    {
        // Position 0 in both lists is the unset choice with a null id, so selecting it calls
        // changed with null. The ids and labels lists stay parallel, so the selected index maps
        // back to an id.
        List<string> ids = new() { null };
        List<string> labels = new() { unsetLabel };
        IReadOnlyList<BodyDef> bodies = Mods.Catalogs.System;
        int index = 0;
        for (int i = 0; i < bodies.Count; i++)
        {
            BodyDef body = bodies[i];
            if (string.IsNullOrWhiteSpace(body.Id)) continue;
            // Bodies with blank ids are skipped. index stays 0 (unset) when current is null or
            // matches no listed body.
            if (string.Equals(body.Id, current, StringComparison.Ordinal)) index = ids.Count;
            ids.Add(body.Id);
            labels.Add(string.IsNullOrWhiteSpace(body.Name) ? body.Id : body.Name);
        }

        // A current id missing from the catalog is appended as an extra entry and selected, so the
        // stored value is still visible. For example, with bodies a, b and c and current X, ids
        // become [null, a, b, c, X] and index becomes 4.
        if (!string.IsNullOrWhiteSpace(current) && index == 0)
        {
            index = ids.Count;
            ids.Add(current);
            labels.Add(Loc.F<string>("{0} (not in this solar system)", current));
        }

        // Disabling reaches into child 1 of the returned container and expects the OptionButton
        // there. If that child is something else, the picker stays enabled.
        VBoxContainer picker = Picker(label, labels.ToArray(), index, selected => changed(ids[selected]), null, true);
        if (!enabled && picker.GetChildCount() > 1 && picker.GetChild(1) is OptionButton option)
            option.Disabled = true;
        target.AddChild(picker);
    }

    private void AddVoyageDestinationPicker(VBoxContainer target, DraftBlock block)
    {
        // When the original guidance carries an advanced voyage config, the body picker below is
        // shown but disabled, and a note explains that the config's destination is kept.
        bool advancedDestination = block.OriginalGuidance?.VoyageConfig != null;

        target.AddChild(Picker(Loc.T("DESTINATION TYPE"),
            new[] { Loc.T("Body"), Loc.T("Target craft") },
            block.GuidanceVoyageToCraft ? 1 : 0,
            index => block.GuidanceVoyageToCraft = index == 1,
            new[] { Loc.T("Flies to the chosen body."), Loc.T("Meets the craft chosen by Set target: stops nearby with matched velocity, or lands beside it if it is on the ground. It does not dock.") },
            true));

        // Craft mode returns before the body picker, so block.Name is neither shown nor changed
        // while this mode is selected.
        if (block.GuidanceVoyageToCraft)
        {
            target.AddChild(InspectorHint(Loc.T("Use Set target before this block. The voyage follows that craft and stops beside it. A missing or unavailable target runs the failure handler.")));
            return;
        }

        // The picker shows the resolved destination, which may come from the advanced config, but
        // a change writes only block.Name.
        AddBodyPicker(target, Loc.T("DESTINATION"), VoyageDestination(block),
            Loc.T("Choose a destination"), value => block.Name = value, !advancedDestination);
        if (advancedDestination)
            target.AddChild(UiKit.BodyLabel(Loc.T("This voyage keeps the destination from its advanced tuning."),
                11, AppTheme.TextSecondary));
        else if (VoyageDestination(block) == null)
            target.AddChild(UiKit.BodyLabel(Loc.T("Pick where the voyage should fly."), 11, AppTheme.Red));
    }

    private void AddGuidanceTimeLimit(VBoxContainer target, DraftBlock block)
    {
        // Guidance expression slot 2 holds the time limit for this block.
        AddGuidanceExpressionField(target, block, 2, Loc.T("TIME LIMIT (S)"));
        target.AddChild(UiKit.BodyLabel(Loc.T("Zero means no time limit. Values are read when this guidance starts."),
            11, AppTheme.TextSecondary));
    }

    /// <summary>
    /// Gives lowercase phrases for guidance kinds. Several end in "to" because the caller adds a
    /// target value after them. Kinds not listed use the lowercased GuidanceKindName.
    /// </summary>
    private static string GuidanceLabel(DraftBlock block)
    {
        switch (block.GuidanceKind)
        {
            case GuidanceTaskKind.AscentProfile: return block.GuidanceStopAtApoapsis ? Loc.T("ascent to apoapsis") : Loc.T("ascent to orbit");
            case GuidanceTaskKind.AutoVoyage: return Loc.T("auto voyage to");
            case GuidanceTaskKind.Circularize: return Loc.F<string>("circularize at {0}", block.GuidanceAt.ToString().ToLowerInvariant());
            case GuidanceTaskKind.ExecuteBurn:
                return block.GuidanceBurn switch
                {
                    BurnKind.RaiseApoapsisTo => Loc.T("apoapsis to"),
                    BurnKind.RaisePeriapsisTo => Loc.T("periapsis to"),
                    BurnKind.DeltaVPrograde => Loc.T("burn prograde"),
                    BurnKind.DeltaVRetrograde => Loc.T("burn retrograde"),
                    BurnKind.DeltaVRadialIn => Loc.T("burn radial in"),
                    BurnKind.DeltaVRadialOut => Loc.T("burn radial out"),
                    _ => Loc.T("execute burn")
                };
            default: return GuidanceKindName(block.GuidanceKind).ToLowerInvariant();
        }
    }

    /// <summary>
    /// Shows the original expression only when the condition is unchanged, exists, and cannot be
    /// read back by ProgramConditionProjection.TryRead. In every other case the selected sensor's
    /// label is shown.
    /// </summary>
    private static string ConditionSummary(DraftBlock block) => !block.ConditionDirty && block.OriginalCondition != null && !ProgramConditionProjection.TryRead(block.OriginalCondition, out _, out _, out _)
            ? ExpressionSummary(block.OriginalCondition)
            : SensorLabel(block.Sensor);

    private static string BlockValueSummary(DraftBlock block, bool includeUnits = true)
    {
        // An edited expression wins. The original is used only while the value is not dirty, and
        // otherwise Number is shown with up to two decimals in invariant culture, so 1.234 shows
        // as "1.23" and 0.5 as "0.5".
        ProgramExpression value = block.EditedValue ?? (block.ValueDirty ? null : block.OriginalValue);
        return value != null ? ExpressionSummary(value, includeUnits) : block.Number.ToString("0.##", CultureInfo.InvariantCulture);
    }

    private static string WaitSummary(DraftBlock block)
    {
        ProgramExpression value = block.EditedValue ?? (block.ValueDirty ? null : block.OriginalValue);
        // With no expression, negative Numbers are clamped to 0 before being formatted as seconds,
        // so -4 shows as zero seconds.
        return value != null
            ? ExpressionSummary(value)
            : FormatProgramValue(Math.Max(0, block.Number), ProgramUnit.Seconds);
    }

    private static string HoldPitchSummary(DraftBlock block)
    {
        ProgramExpression value = block.EditedValue ?? (block.ValueDirty ? null : block.OriginalValue);
        return value != null
            ? ExpressionSummary(value)
            : block.Number.ToString("0.##", CultureInfo.InvariantCulture) + "°";
    }

    private static UiColor EventColor(ProgramEventKind kind) => ProgramBlockPalette.Event;
    private static UiColor BlockColor(ProgramBlockKind kind) => ProgramBlockPalette.For(kind);

    /// <summary>
    /// Kinds that hold nested blocks are checked first, so they become Flow even if also listed as
    /// terminal below. The six listed stop kinds are Terminal, and everything else is Command.
    /// </summary>
    private static ProgramBlockShape BlockShape(ProgramBlockKind kind)
    {
        if (ProgramBlock.HoldsBlocks(kind)) return ProgramBlockShape.Flow;

        switch (kind)
        {
            case ProgramBlockKind.EndSuccess:
            case ProgramBlockKind.EndFailure:
            case ProgramBlockKind.StopEvent:
            case ProgramBlockKind.Return:
            case ProgramBlockKind.BreakLoop:
            case ProgramBlockKind.ContinueLoop:
                return ProgramBlockShape.Terminal;
        }

        return ProgramBlockShape.Command;
    }

    private static readonly StringName ChatOpenAction = "chat_open";
    /// <summary>
    /// The group arrays below collect related event kinds. EventGroups lists single kinds, and
    /// several of them (OnSeparation, OnDocked, OnLinkLost, OnPartLost, OnParachuteDeployed,
    /// OnCrewBoarded, OnCargoCaptured, OnGuidanceFailed, OnPlayerStage) are the first entries of
    /// those arrays.
    /// </summary>
    private static readonly ProgramEventKind[] DockingEvents =
        { ProgramEventKind.OnDocked, ProgramEventKind.OnUndocked };
    private static readonly ProgramEventKind[] SeparationEvents =
        { ProgramEventKind.OnSeparation, ProgramEventKind.OnSeparationBlocked };
    private static readonly ProgramEventKind[] PartLossEvents = {
        ProgramEventKind.OnPartLost, ProgramEventKind.OnPartCrushed,
        ProgramEventKind.OnPartOverheated, ProgramEventKind.OnPartShot
    };
    private static readonly ProgramEventKind[] ParachuteEvents = {
        ProgramEventKind.OnParachuteDeployed, ProgramEventKind.OnParachuteCut,
        ProgramEventKind.OnParachuteRefused
    };
    private static readonly ProgramEventKind[] CrewEvents = {
        ProgramEventKind.OnCrewBoarded, ProgramEventKind.OnCrewExited,
        ProgramEventKind.OnCrewDied, ProgramEventKind.OnLifeSupportCritical
    };
    private static readonly ProgramEventKind[] CargoEvents = {
        ProgramEventKind.OnCargoCaptured, ProgramEventKind.OnCargoReleased,
        ProgramEventKind.OnCargoCloseBlocked
    };
    private static readonly ProgramEventKind[] GuidanceFailureEvents = {
        ProgramEventKind.OnGuidanceFailed,
        ProgramEventKind.OnGuidanceTimedOut, ProgramEventKind.OnGuidanceOutOfFuel,
        ProgramEventKind.OnGuidanceLostControl,
        ProgramEventKind.OnGuidanceUnreachable
    };
    private static readonly ProgramEventKind[] PlayerControlEvents = {
        ProgramEventKind.OnPlayerStage, ProgramEventKind.OnPlayerAbort
    };
    private static readonly ProgramEventKind[] LinkEvents = {
        ProgramEventKind.OnLinkLost, ProgramEventKind.OnLinkRestored
    };

    private static readonly ProgramEventKind[] EventGroups = {
        ProgramEventKind.OnStart, ProgramEventKind.OnHandoff,
        ProgramEventKind.When, ProgramEventKind.OnMessage,
        ProgramEventKind.OnSeparation, ProgramEventKind.OnSplashdown,
        ProgramEventKind.OnDocked, ProgramEventKind.OnCollision,
        ProgramEventKind.OnSoiChanged,
        ProgramEventKind.OnLinkLost, ProgramEventKind.OnPlayerSignal,
        ProgramEventKind.OnPlayerKey, ProgramEventKind.OnError,
        ProgramEventKind.OnPartLost, ProgramEventKind.OnParachuteDeployed,
        ProgramEventKind.OnAbort, ProgramEventKind.OnCrewBoarded,
        ProgramEventKind.OnCargoCaptured, ProgramEventKind.OnGuidanceFailed,
        ProgramEventKind.OnPlayerStage, ProgramEventKind.OnTargetLost
    };

    private static readonly string ExpressionLibraryCategory = Loc.Mark("VALUES AND MATH");
    private static readonly string PaletteValueTooltip =
        Loc.Mark("Drag onto a value in a block, or select a value and tap to use it");
    /// <summary>
    /// Unlike the marked strings around them, these are plain identifiers and are not passed
    /// through Loc.Mark.
    /// </summary>
    private static readonly string[] GuidanceOutcomeChoices = {
        "None", "Done", "TimedOut", "InsufficientFuel", "LostControl",
        "PlayerOverrode", "TargetUnreachable", "EndedEarly"
    };
    private static readonly string PartsCategory = Loc.Mark("PARTS");
    private static readonly StringName CancelAction = "ui_cancel";
    private static readonly int StackSeparation = 0; // blocks form a contiguous chain
    private static readonly string BlankButtonLabel = Loc.Mark("Blank button");

    /// <summary>
    /// Depth-first, pre-order search. The node itself is tested before its children, and the first
    /// OptionButton whose item 0 text equals first is returned. Buttons with no items are skipped,
    /// and null means no match anywhere in the subtree.
    /// </summary>
    internal static OptionButton FindOptionButtonStartingWith(Node node, string first)
    {
        if (node is OptionButton button && button.ItemCount > 0 && button.GetItemText(0) == first) return button;
        foreach (Node child in node.GetChildren())
        {
            OptionButton found = FindOptionButtonStartingWith(child, first);
            if (found != null) return found;
        }

        return null;
    }

    /// <summary>
    /// Like the search above, but it matches an OptionButton containing the label at any item
    /// position, not just the first.
    /// </summary>
    private static OptionButton FindOptionButtonWithItem(Node node, string label)
    {
        if (node is OptionButton button)
            for (int i = 0; i < button.ItemCount; i++)
                if (button.GetItemText(i) == label)
                    return button;
        foreach (Node child in node.GetChildren())
        {
            OptionButton found = FindOptionButtonWithItem(child, label);
            if (found != null) return found;
        }

        return null;
    }

    /// <summary>
    /// Throws InvalidOperationException with a fixed prefix on the message when condition is false,
    /// and does nothing otherwise.
    /// </summary>
    internal static void AssertAuthoring(bool condition, string message)
    {
        if (!condition) throw new InvalidOperationException("Houston authoring: " + message);
    }

    /// <summary>
    /// Selects the block before building, so the inspector is built for that block. It then finds
    /// the first OptionButton in a throwaway inspector, emits ItemSelected with choice so the
    /// picker's handler runs as if the player chose it, and frees the inspector. It throws if the
    /// inspector contains no OptionButton.
    /// </summary>
    private void SelectInspectorOption(string id, int choice)
    {
        DevSelectBlock(id);
        VBoxContainer inspector = new();
        BuildInspectorInto(inspector);
        OptionButton picker = FindFirstOptionButton(inspector) ?? throw new InvalidOperationException("Missing flight mode picker");
        picker.EmitSignal(OptionButton.SignalName.ItemSelected, choice);
        inspector.Free();
    }

    /// <summary>
    /// Returns the node itself when it is an OptionButton, otherwise the first one found in a
    /// depth-first search of its children, or null.
    /// </summary>
    internal static OptionButton FindFirstOptionButton(Node node)
    {
        if (node is OptionButton result) return result;
        foreach (Node child in node.GetChildren())
        {
            OptionButton found = FindFirstOptionButton(child);
            if (found != null) return found;
        }

        return null;
    }

    /// <summary>
    /// Same pre-order search and test as FindOptionButtonStartingWith: the first OptionButton whose
    /// item 0 text equals first, or null.
    /// </summary>
    internal static OptionButton FindPickerStartingWith(Node node, string first)
    {
        if (node is OptionButton button && button.ItemCount > 0 && button.GetItemText(0) == first)
            return button;
        foreach (Node child in node.GetChildren())
        {
            OptionButton found = FindPickerStartingWith(child, first);
            if (found != null)
                return found;
        }

        return null;
    }
}
