/*
 * Development self-checks that drive the mission studio's ascent block options and event pickers
 * through the same handlers the inspector uses. Each step records DraftSignature before and after
 * a change and asserts, through the supplied require callback, that Undo restores and Redo
 * reapplies the exact signature. The ascent check also confirms that widening a three-argument
 * block to six keeps its values and that the chosen options survive an encode and decode. The
 * event check walks the grouped event menus and the guidance outcome picker, then confirms every
 * event kind has a group and help text. Both checks change the live draft and expect blocks with
 * ids "ascent" and "guidance-outcome" to exist.
 */
using System;
using Godot;
using GarleZa.Core.Scripting;
using GarleZa.Persistence;

namespace GarleZa.UI;

internal sealed partial class MissionStudioSceneController
{
    private void DevCheckHoustonAscentOptions(Action<bool, string> require)
    {
        // Builds a throwaway inspector only to reach the option button whose label starts with
        // first, then fires ItemSelected with index as a user pick would. The inspector is freed
        // right after, and each pick must change the signature and be exactly one undo step.
        void Choose(string first, int index)
        {
            DevSelectBlock("ascent");
            var before = DraftSignature();
            var inspector = new VBoxContainer();
            BuildInspectorInto(inspector);
            (FindOptionButtonStartingWith(inspector, first) ?? throw new InvalidOperationException("Missing ascent option " + first)).EmitSignal(OptionButton.SignalName.ItemSelected, index);
            inspector.Free();
            var after = DraftSignature();
            require(after != before, "ascent option changes program");
            Undo();
            require(DraftSignature() == before, "ascent option undo");
            Redo();
            require(DraftSignature() == after, "ascent option redo");
        }

        // Each pick ends with Redo, so all three stay applied; the reload check below expects the
        // resulting counterclockwise direction, stop at apoapsis and no auto-staging.
        Choose("Clockwise", 1);
        Choose("Circularize into orbit", 1);
        Choose("Automatic", 1);
        var guidance = FindAnyBlock("ascent");
        // Slot index 3 is past the end of these three arguments, so committing into it forces the
        // block to grow.
        require(guidance.Arguments.Count == 3, "legacy guidance arguments preserved before value edit");
        var turnSlot = new ExpressionSlotKey(guidance.Id, false, ExpressionField.Argument, 3);
        require(SlotExpectedType(turnSlot, guidance) == ProgramType.Number(ProgramUnit.Scalar), "turn shape is scalar");
        FocusExpressionSlot(turnSlot);
        var turnBefore = DraftSignature();
        // The turn shape is 1 / 0.5, a Divide node of two scalar constants, so the reload check
        // can recognise it by its kind alone.
        var shape = ProgramExpression.Apply("turn-shape", ProgramExpressionKind.Divide, ProgramType.Number(ProgramUnit.Scalar), [ProgramExpression.Constant("turn-one", 1, ProgramUnit.Scalar), ProgramExpression.Constant("turn-half", 0.5, ProgramUnit.Scalar)]);
        require(CommitExpression(shape, [], "turn edit failed"), "turn shape expression edit");
        var turnAfter = DraftSignature();
        Undo();
        require(DraftSignature() == turnBefore, "turn shape undo");
        Redo();
        require(DraftSignature() == turnAfter, "turn shape redo");
        var cleared = FindAnyBlock("ascent").Build();
        // After Redo the block must hold six arguments with the first still 150000 and the third
        // at the default time limit.
        require(cleared.Arguments.Count == 6 && cleared.Arguments[0].Number == 150000 && cleared.Arguments[2].Number == DefaultGuidanceTimeLimitSeconds, "expanding legacy slots retains values");
        // The whole program goes through the codec and back, so the checks below see what a saved
        // and reopened program holds.
        var control = FlightProgramCodec.Decode(FlightProgramCodec.Encode(BuildProgram())).EventStacks[0].Blocks;
        foreach (var block in control)
            if (block.Id == "ascent")
            {
                var reloadedBlock = DraftBlock.From(block, null).Build();
                require(reloadedBlock.Guidance.AscentDirection == LaunchDirection.Counterclockwise && reloadedBlock.Guidance.AscentStopAtApoapsis && !reloadedBlock.Guidance.AscentAutoStage, "ascent option reload");
                require(reloadedBlock.Arguments[3].Kind == ProgramExpressionKind.Divide, "turn shape expression reload");
            }
    }

    private void DevCheckHoustonEventGroups(Action<bool, string> require)
    {
        const string id = "houston-event-choice";

        // The event picks go through the same context the checks of the event selector share.
        var events = new EventSelectorObjectionContext { Studio = this, require = require, eventId = id };
        // Role, label and HideInFlight are set so later mode switches can show they keep them; the
        // event stays in the draft afterwards.
        _events.Add(new DraftEvent { Id = id, Label = "Watch canopy", Kind = ProgramEventKind.OnParachuteDeployed, Role = "canopies", HideInFlight = true });
        var before = DraftSignature();
        events.SelectEvent("Refused");
        var after = DraftSignature();
        require(events.DefaultEvent().Kind == ProgramEventKind.OnParachuteRefused && events.DefaultEvent().Role == "canopies" && events.DefaultEvent().Label == "Watch canopy" && events.DefaultEvent().HideInFlight, "event mode preserves role and display settings");
        Undo();
        require(DraftSignature() == before, "event mode one-step undo");
        Redo();
        require(DraftSignature() == after, "event mode redo");
        // A group title is picked first to open the group, then a mode within it.
        events.SelectEvent("On docking"); events.SelectEvent("Undocked");
        require(events.DefaultEvent().Kind == ProgramEventKind.OnUndocked, "docking group undocked option");
        events.SelectEvent("On separation"); events.SelectEvent("Blocked");
        require(events.DefaultEvent().Kind == ProgramEventKind.OnSeparationBlocked, "separation blocked option");
        events.SelectEvent("On part lost");
        foreach (var kind in PartLossEvents)
        {
            events.SelectEvent(EventModeTitle(kind));
            require(events.DefaultEvent().Kind == kind && events.DefaultEvent().Role == "canopies", "damage reason retains role");
        }
        events.SelectEvent("On parachute");
        foreach (var kind in ParachuteEvents)
        {
            events.SelectEvent(EventModeTitle(kind));
            require(events.DefaultEvent().Kind == kind, "parachute event state");
        }
        // Each group is opened by the title of its first kind, then every kind in it is picked in
        // turn.
        ProgramEventKind[][] crewAndOps = [CrewEvents, CargoEvents, GuidanceFailureEvents, PlayerControlEvents];
        foreach (var group in crewAndOps)
        {
            events.SelectEvent(EventGroupTitle(group[0]));
            foreach (var kind in group)
            {
                events.SelectEvent(EventModeTitle(kind));
                require(events.DefaultEvent().Kind == kind, "crew/cargo event mode");
            }
        }

        var condition = ConditionSlot(FindAnyBlock("guidance-outcome"));
        FocusExpressionSlot(condition);
        // An empty path selects the root of the condition slot, so the picked outcome replaces the
        // whole condition.
        SelectExpression(condition, []);
        var beforeOutcome = DraftSignature();
        var picker = new VBoxContainer();
        // A picked outcome is committed as the guidance-result sensor at the selected root.
        AddGuidanceOutcomePicker(picker, "None", events.SelectResult);
        // PlayerOverrode is left out, and the picker must list exactly the remaining choices.
        var outcomes = Array.FindAll(GuidanceOutcomeChoices, value => value != "PlayerOverrode");
        // Depth-first search that keeps the last OptionButton it finds.
        events.outcomePicker = null;
        events.Adopt(picker);
        var outcomePicker = events.outcomePicker;
        require(outcomePicker is not null && outcomePicker.ItemCount == outcomes.Length, "guidance result options");
        var timedOut = Array.IndexOf(outcomes, "TimedOut");
        // Select only changes the shown item without emitting ItemSelected, so the signal is
        // emitted by hand to run the commit handler.
        outcomePicker!.Select(timedOut);
        outcomePicker.EmitSignal(OptionButton.SignalName.ItemSelected, timedOut);
        picker.Free();
        require(FindAnyBlock("guidance-outcome").Build().Condition.Name == "TimedOut", "guidance result selection");
        var afterOutcome = DraftSignature();
        Undo();
        require(DraftSignature() == beforeOutcome, "guidance result one-step undo");
        Redo();
        require(DraftSignature() == afterOutcome, "guidance result redo");

        var program = FlightProgramCodec.Encode(BuildProgram());
        // Encoding, decoding and encoding again must give identical output, so grouped event kinds
        // survive a save.
        require(FlightProgramCodec.Encode(FlightProgramCodec.Decode(program)) == program, "grouped event codec reload");
        foreach (var kind in Enum.GetValues<ProgramEventKind>())
        {
            var family = EventFamily(kind);
            // A kind with no family must itself be in EventGroups; otherwise the first member of
            // its family stands in for it.
            require((Array.IndexOf(EventGroups, family.Length == 0 ? kind : family[0]) >= 0), "every event has a group");
            require(!string.IsNullOrWhiteSpace(ProgramHelp.Event(kind)), "every event has help");
        }
    }
}
