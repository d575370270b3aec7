/*
 * Headless check that moving-part display interpolation only changes what is drawn, never the
 * vessel's physical state. For a landing leg, presentation observes deploy fractions at two times,
 * and samples in between must reach the sprite while the physical dictionary stays untouched. For
 * a joint, the same applies to the angle, checked against per-part overlay bases and the cached
 * physical pose. Each failed Require throws, and _Ready turns that into an exit code.
 */
using System;
using System.Collections.Generic;
using Godot;
using GarleZa.Core.Bodies;
using GarleZa.Core.Rocket.Blueprint;
using GarleZa.Core.Rocket.Parts;
using GarleZa.Core.Sim;
using GarleZa.Engine;
using GarleZa.Net.Presentation;
namespace GarleZa.Dev;
/// <summary>Rendering-only deletable proof for leg and joint display interpolation.</summary>
public partial class MovingPartPresentationSmoke : Node
{
    /// <summary>
    /// True when "--moving-part-presentation-smoke" is among the user command-line arguments.
    /// </summary>
    public static bool Requested
        => Array.IndexOf(OS.GetCmdlineUserArgs(), "--moving-part-presentation-smoke") >= 0;
    public override void _Ready()
    {
        // Exit code 2 means wrong environment, 1 means a check threw, and 0 means both checks
        // passed.
        if (DisplayServer.GetName() != "headless" ||
            string.IsNullOrEmpty(OS.GetEnvironment("RF_DATA_ROOT"))) { GetTree().Quit(2); return; }
        int code = 0;
        try { CheckLeg(); CheckJoint(); GD.Print("MOVING_PART_PRESENTATION_PASS true"); }
        catch (Exception ex) { GD.PrintErr(ex); GD.Print("MOVING_PART_PRESENTATION_PASS false"); code = 1; }
        GetTree().Quit(code);
    }
    private void CheckLeg()
    {
        var part = new GridPart
        {
            InstanceId = "leg",
            CatalogId = "landing_leg",
            WidthMetres = 0.4,
            HeightMetres = 0.4,
        };
        var vessel = new Vessel("presentation", SolarSystem.Standard().Earth, new VesselState(),
            new GridBlueprint { Parts = new[] { part } });
        var presentation = new MovingPartPresentation();
        // Keyframes: fraction 0 at time 0 and 1 at time 1. The version is read after both so any
        // later write to the physical dictionary would change it.
        presentation.Observe(vessel, 0d);
        vessel.State.DeployableFraction[part.InstanceId] = 1d;
        presentation.Observe(vessel, 1d);
        int version = vessel.State.DeployableFraction.Version;
        var rocket = new RocketSprite { Vessel = vessel, MovingParts = presentation };
        AddChild(rocket);
        try
        {
            var state = new PartRenderState();
            var definition = PartCatalog.Resolve(part);
            for (int frame = 0; frame <= 60; frame++)
            {
                // Sampling at frame/60 should give a linear fraction, e.g. frame 30 gives 30/60 =
                // 0.5, which must reach FillMotionState to within 1e-12.
                presentation.Sample(vessel, frame / 60d);
                rocket._Process(1d / 60d);
                RocketSprite.FillMotionState(vessel, part, definition, state, rocket);
                Require(Math.Abs(state.DeployableFraction - frame / 60d) < 1e-12,
                    "Leg did not sample display time.");
            }
            Require(vessel.State.DeployableFraction.Version == version,
                "Display changed physical fraction.");
            presentation.Sample(vessel, 0.5);
            // With no presentation attached, the sprite must fall back to the physical fraction of
            // 1 even though a 0.5 sample was just taken.
            rocket.MovingParts = null;
            RocketSprite.FillMotionState(vessel, part, definition, state, rocket);
            Require(state.DeployableFraction == 1d, "Local leg did not use physical state.");
            GD.Print("MOVING_PART_PRESENTATION_LEG frames=61 physics_unchanged=true local_fallback=true");
        }
        finally { rocket.Free(); }
    }
    private void CheckJoint()
    {
        var world = DebugScenarios.JointArticulation();
        var vessel = world.ActiveVessel;
        var presentation = new MovingPartPresentation();
        // Angle keyframes 0 and π at times 0 and 1, so the 0.5 sample should present π/2. The
        // expected pose is built from that value directly.
        vessel.State.JointAngle["joint"] = 0d;
        presentation.Observe(vessel, 0d);
        vessel.State.JointAngle["joint"] = Math.PI;
        presentation.Observe(vessel, 1d);
        presentation.Sample(vessel, 0.5);
        var presented = VesselPoseSnapshot.ForPresentation(vessel,
            new Dictionary<string, double> { ["joint"] = Math.PI / 2 });
        var physical = VesselPoseSnapshot.For(vessel);
        var rocket = new RocketSprite { Vessel = vessel, World = world, MovingParts = presentation };
        AddChild(rocket);
        try
        {
            rocket._Process(1d / 60d);
            bool changed = false;
            foreach (var part in vessel.Blueprint.Parts)
            {
                var definition = PartCatalog.Resolve(part);
                // Every part's overlay basis must equal the basis posed at π/2. At least one part
                // must also differ from the basis with a null pose, proving the joint actually
                // moves something.
                var basis = rocket.ScorchPartBasis(part, definition, applyPose: true);
                Require(basis.IsEqualApprox(RocketSprite.PartBasisFor(vessel, part, definition,
                    true, presented)), "Part overlay did not follow presented joint.");
                changed |= !basis.IsEqualApprox(RocketSprite.PartBasisFor(vessel, part, definition, true, null));
            }
            Require(changed, "Joint fixture did not articulate.");
            // The physical pose snapshot must still be the same cached instance, so presentation
            // did not rebuild it.
            Require(ReferenceEquals(physical, VesselPoseSnapshot.For(vessel)), "Display replaced physical pose cache.");
            GD.Print("MOVING_PART_PRESENTATION_JOINT overlay_follows=true physics_unchanged=true");
        }
        finally { rocket.Free(); }
    }
    private static void Require(bool condition, string message)
    {
        if (!condition) throw new InvalidOperationException(message);
    }
}
