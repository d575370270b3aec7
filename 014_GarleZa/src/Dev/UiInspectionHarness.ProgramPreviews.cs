using System;
using Godot;
using GarleZa.Core.Scripting;
using GarleZa.Core.Sim;
using GarleZa.Engine;
using GarleZa.UI;

namespace GarleZa.Dev
{
    // Dev-only smoke entry point, reached only when Godot was started with the custom
    // user-arg `--ui-inspect <id>`. It builds the requested UI screen(s) onto a MenuShell
    // inside a real game Viewport, grabs the viewport texture, and writes per-state PNGs.
    // Pure UI composition + render + exit. Never shipped.
    public partial class UiInspectionHarness : Node
    {
        // Clear the transient one-shot scene handoffs so builder / mission-lab / save
        // screens a prior run left pending cannot bleed into the next screen.
        private static void ResetSceneHandoffs()
        {
            // Only clear the transient request fields each screen reads on Configure, so the
            // persistent purchasable-part scope stays as the inspection state set it.
            BuilderHandoff.Consume();
            // Each call runs only for its clearing effect, and any returned value is dropped. The
            // purchasable-part scope is left alone because none of these calls touch it.
            BuilderHandoff.ConsumeFlightProgram();
            BuilderHandoff.ConsumeFlightProgramArmed();
            BuilderHandoff.ConsumeFlightProgramParameters();
            BuilderHandoff.ConsumeSpawnBodyId();
            BuilderHandoff.ConsumeSpawnStructureId();
            BuilderHandoff.ConsumeOpenedFromFlight();
            // Clear the pending builder state and the parked reference image so a prior
            // state cannot leak.
            BuilderHandoff.PendingBuilderSavedSignature = null;
            // The pending progression and active mission are nulled so the builder opens without a
            // prior run's career context.
            BuilderHandoff.PendingProgression = null;
            BuilderHandoff.PendingActiveMissionId = null;
            BuilderHandoff.ParkReferenceImage("", null);
            SaveHandoff.Consume();
            SaveHandoff.ConsumeNew();
            SaveHandoff.ConsumeNewMode();
            SaveHandoff.ConsumeNewVehicleBalance();
            SaveHandoff.ConsumeNewSolarSystemScale();
            // Both outputs are discarded; the call is made only so the pending debug request is
            // cleared.
            DebugHandoff.Consume(out _, out _);
            DebugHandoff.ConsumeReturnToMissionList();
            CareerHubHandoff.Consume();
            CareerHubHandoff.ConsumePreview();
            CareerHubHandoff.ConsumeDestination();
            BodyStudioHandoff.Consume();
            BodyStudioHandoff.ConsumeReturnDraftId();
            // This handoff exposes Clear rather than Consume, and it is reset the same way as the
            // others.
            EngineLabHandoff.Clear();
            // Drain the transient mission-lab one-shot handoffs so a prior mission-editor
            // deep-link / save-return cannot leak into the next inspected screen.
            MissionLabHandoff.ConsumeEditMission();
            MissionLabHandoff.ConsumeReturnMission();
            // Reset the mission editor's sticky ReturnScene to its main-menu default.
            MissionLabHandoff.ReturnScene = "res://scenes/main_menu.tscn";
            // Bootstrap.Instance can be null here, so the save name is cleared only when an
            // instance exists.
            var bootstrap = Bootstrap.Instance;
            if (bootstrap != null)
            {
                // A null save name keeps a save chosen by a prior screen from reaching the next
                // one.
                bootstrap.SaveName = null;
            }
        }

        // A representative FlightProgram (an event stack, a pitch-hold action driven by a
        // formula expression, and a conditional throttle block). Hardcoded — no file or
        // user:// read — so the flight editor's expression-panel states render
        // deterministically.
        private static FlightProgram BuildExpressionProgramPreview()
        {
            // The pitch-hold operand is a formula: a right-angle constant times the sign of
            // the horizontal speed (with unit casts around the sensor read).
            var names = Array.Empty<ProgramFormulaName>();
            int next = 0;
            // One radians type serves both the outer multiply and the ApplyUnit cast. The strip,
            // apply, strip chain leaves Sign a unitless input, and only the product carries
            // radians.
            ProgramType number = ProgramType.Number(ProgramUnit.Radians);
            // The constant is π/2 rad (90°). Sign gives ±1 for the horizontal speed, so the held
            // pitch is about ±1.5708 rad.
            ProgramExpression operand = ProgramExpression.Apply(
                "pitch-value",
                ProgramExpressionKind.Multiply,
                number,
                new ProgramExpression[]
                {
                    ProgramExpression.Constant("ninety", 1.5707963267948966, ProgramUnit.Radians),
                    ProgramExpression.Apply(
                        "sign",
                        ProgramExpressionKind.Sign,
                        ProgramType.Number(),
                        new ProgramExpression[]
                        {
                            ProgramExpression.Apply(
                                "cast-a",
                                ProgramExpressionKind.AsNumber,
                                ProgramType.Number(),
                                new ProgramExpression[]
                                {
                                    ProgramExpression.Apply(
                                        "cast-b",
                                        ProgramExpressionKind.AsUnit,
                                        number,
                                        new ProgramExpression[]
                                        {
                                            ProgramExpression.Apply(
                                                "cast-c",
                                                ProgramExpressionKind.AsNumber,
                                                ProgramType.Number(),
                                                new ProgramExpression[]
                                                {
                                                    ProgramExpression.SensorValue("hspeed", ProgramSensorKind.HorizontalSpeed),
                                                }),
                                        }),
                                }),
                        }),
                });

            // The shared counter is captured, so successive Parse calls continue one sequence
            // instead of each restarting at zero. The climb condition is parsed before the
            // throttle formula, so swapping them changes what each receives.
            ProgramExpression Parse(string text, ProgramType type) =>
                ProgramFormula.Parse(text, type, names, () => "formula-" + next++).Expression;

            // The throttle formula clamps to [0.2, 1]. At 100 m/s vertical it gives 1 − 0.5 = 0.5.
            // At 300 m/s it gives −0.5, raised to 0.2. A negative vertical speed gives more than
            // 1, which is cut to 1.
            var programBody = new ProgramBlock[]
            {
                new("hold", ProgramBlockKind.Action, action: new ProgramAction(ActionKind.HoldPitch), value: operand),
                new(
                    "climb",
                    ProgramBlockKind.If,
                    condition: Parse("altitude_agl > 1000 m and not landed", ProgramType.Boolean),
                    body:
                    [
                        new ProgramBlock(
                            "throttle",
                            ProgramBlockKind.Action,
                            action: new ProgramAction(ActionKind.SetThrottle),
                            value: Parse("clamp(1 - vertical_speed / 200 m/s, 0.2, 1)", ProgramType.Number(ProgramUnit.Fraction)))
                    ]),
            };
            // All three previews share one event stack id and the Launch kind, so only the title
            // and body differ between them.
            return new FlightProgram(
                "Gravity Turn",
                eventStacks:
                [
                    new ProgramEventStack("launch", "On launch", ProgramEventKind.OnStart, programBody)
                ]);
        }

        // A representative FlightProgram with a fairing deployment defined by a single
        // `when` guidance: a flyable event (flight editor) and an armable subprogram
        // (mission editor's sub-program editor) whose completion is met when the vehicle
        // climbs above the deploy threshold. Hardcoded inline (no file/user:// read) so the
        // guidance author:ui states render deterministically.
        private static FlightProgram BuildHelpProgramPreview()
        {
            // The fairing guidance is a named comparison (`fairing-height`).
            var condition = ProgramExpression.Apply(
                "fairing-height",
                ProgramExpressionKind.Greater,
                ProgramType.Boolean,
                new ProgramExpression[]
                {
                    ProgramExpression.SensorValue("asl", ProgramSensorKind.AltitudeAsl),
                    ProgramExpression.Constant("fairing-threshold", 98_000d, ProgramUnit.Metres),
                });
            // The wait uses sea-level altitude above 98,000, but the log reads radar altitude
            // above ground. The stability hold and the log run only after the wait's condition is
            // met.
            var programBody = new ProgramBlock[]
            {
                new(
                    "fairing-wait",
                    ProgramBlockKind.WaitUntil,
                    condition: condition),
                new(
                    "sas",
                    ProgramBlockKind.Action,
                    action: new ProgramAction(ActionKind.SetSasMode, sasMode: SasHoldMode.Hold)),
                new(
                    "log-alt",
                    ProgramBlockKind.Log,
                    value: ProgramExpression.SensorValue("agl", ProgramSensorKind.AltitudeAgl),
                    message: "Height above ground"),
            };
            return new FlightProgram(
                "Fairing Sequence",
                eventStacks:
                [
                    new ProgramEventStack("launch", "On launch", ProgramEventKind.OnStart, programBody)
                ]);
        }

        // A flyable FlightProgram — one event stack whose body holds a conditional block with
        // EMPTY then / otherwise regions, the default the flow editors offer to add.
        // Inspects flow region positioning for an empty branch. Hardcoded inline (no
        // file/user:// read, no Parse) so the author:ui state renders deterministically.
        private static FlightProgram BuildEmptyFlowProgramPreview()
        {
            // Both regions are empty arrays, not null, because the empty-branch layout is the
            // state under inspection.
            var gate = new ProgramBlock(
                "empty-branch",
                ProgramBlockKind.If,
                condition: ProgramExpression.Apply(
                    "above-target",
                    ProgramExpressionKind.Greater,
                    ProgramType.Boolean,
                    new ProgramExpression[]
                    {
                        ProgramExpression.SensorValue("altitude", ProgramSensorKind.AltitudeAgl),
                        ProgramExpression.Constant("threshold", 100_000d, ProgramUnit.Metres),
                    }),
                body: Array.Empty<ProgramBlock>(),
                elseBody: Array.Empty<ProgramBlock>());
            // Blocks render in array order: the log, the stop block, then the empty conditional.
            var programBody = new ProgramBlock[]
            {
                new(
                    "ready",
                    ProgramBlockKind.Log,
                    message: "Guidance ready"),
                new(
                    "stop",
                    ProgramBlockKind.StopEvent),
                gate,
            };
            return new FlightProgram(
                "Orbital Launch",
                eventStacks:
                [
                    new ProgramEventStack("launch", "On launch", ProgramEventKind.OnStart, programBody)
                ]);
        }
    }
}
