/*
 * Runs a headless-only smoke check of the encounter HUD. It builds a docking scenario with both
 * vessels on one circular orbit and confirms that the plan reaches final approach. It then drives
 * the attitude dial's target and anti-target dots through private hit-testing and simulated
 * presses. Next it moves the target to show that redraws and hiding follow. Last, it checks when
 * the map controller hides Closest for a velocity match. Failed expectations throw; false means
 * the run was skipped.
 */
using System;
using System.Reflection;
using Godot;
using GarleZa.Core.Bodies;
using GarleZa.Core.Maths;
using GarleZa.Core.Orbit;
using GarleZa.Core.Rocket;
using GarleZa.Core.Sim;
using GarleZa.Engine;
using GarleZa.UI;

namespace GarleZa.Dev;

/// <summary>Runtime catalogue and composition witnesses for the Encounter HUD.
/// The flight controller remains the sole mutation owner; the smoke only reads
/// the same private draw state back and routes visible input through it.</summary>
public partial class RendezvousHudSmoke : Node
{
    public bool Check(bool mobile)
    {
        // Returns false rather than throwing, so the check is skipped outside a headless run that
        // has a data root set.
        if (DisplayServer.GetName() != "headless"
            || string.IsNullOrEmpty(OS.GetEnvironment("RF_DATA_ROOT")))
            return false;
        // Theme state must be set before the AppTheme.S sizes below are computed.
        AppTheme.SetMobileSimulation(mobile);
        AppTheme.SetMenuContext(false);
        AppTheme.SetViewportSize(GetViewport().GetVisibleRect().Size);

        var world = DebugScenarios.OrbitDockingFar();
        var active = world.ActiveVessel;
        var target = world.ById("dock-b")!;
        // The orbit radius is 300 km above the surface, and sqrt(Mu/r) gives the circular speed at
        // that radius.
        var center = active.PrimaryBody.Radius + 300000.0;
        active.State.Position = new Vec2D(0, -center);
        active.State.Velocity = new Vec2D(
            Math.Sqrt(active.PrimaryBody.Mu / center), 0);
        // Puts the target 1000 m farther out on the same radial line with identical velocity, so
        // relative velocity is zero.
        target.State.Position = active.State.Position + new Vec2D(0, -1000);
        target.State.Velocity = active.State.Velocity;
        var simulator = new Simulator(world, null);
        world.ManeuverPlan = ManeuverSystem.Resolve(world);
        Require(world.ManeuverPlan.NextMove
            == ManeuverPhase.FinalApproach, "final approach fixture");

        var dial = new AttitudeDial {
            VesselGetter = () => active,
            Size = new Vector2(AppTheme.S(58), AppTheme.S(58)),
        };
        AddChild(dial);
        SasDialInput.Bind(dial, () => simulator, () => active, () => false);
        // The dots sit at 0.74 of the ring radius above and below the centre, where the ring
        // radius is half the dial width less S(1).
        var ring = dial.Size.X / 2f - AppTheme.S(1f);
        var c = dial.Size / 2f;
        var onTarget = c + Vector2.Up * ring * 0.74f;
        var antiTarget = c + Vector2.Down * ring * 0.74f;
        // Runs every hold mode, including Off, to show that dot hit-testing and tap requests do
        // not depend on the current mode.
        foreach (var mode in new[] {
            SasHoldMode.Off, SasHoldMode.Retrograde, SasHoldMode.Target,
            SasHoldMode.AntiTarget,
        }) {
            active.State.SasMode = mode;
            active.State.SasEnabled = mode != SasHoldMode.Off;
            Require((SasHoldMode?)Invoke(dial, "HitDot", onTarget)
                == SasHoldMode.Target, "target dot");
            Require((SasHoldMode?)Invoke(dial, "HitDot", antiTarget)
                == SasHoldMode.AntiTarget, "anti-target dot");
            Tap(dial, onTarget, mobile);
            Require(simulator.Input.SasModeRequest
                == SasHoldMode.Target, "target request");
            Tap(dial, antiTarget, mobile);
            Require(simulator.Input.SasModeRequest
                == SasHoldMode.AntiTarget, "anti-target request");
        }
        // With SAS off, the snapshot key must still change when only the target moves.
        active.State.SasEnabled = false;
        var offKey = Invoke(dial, "DrawKey");
        target.State.MoveBy(new Vec2D(100, 0));
        Require(!Equals(offKey, Invoke(dial, "DrawKey")),
            "target motion invalidates drawing while SAS is off");
        // Undoes the sideways shift, then moves the target 100 km away so that re-resolving leaves
        // final approach.
        target.State.MoveBy(-new Vec2D(100, 0));
        target.State.MoveBy(new Vec2D(0, -100_000));
        world.ManeuverPlan = ManeuverSystem.Resolve(world);
        Require(world.ManeuverPlan.NextMove
            != ManeuverPhase.FinalApproach, "leave final approach");
        Require(!Equals(offKey, Invoke(dial, "DrawKey")),
            "phase change invalidates drawing");
        // HitDot returns null where no dot is drawn.
        Require(Invoke(dial, "HitDot", onTarget) == null
            && Invoke(dial, "HitDot", antiTarget) == null,
            "pair hidden outside final approach");

        var map = new MapView { World = world };
        AddChild(map);
        // With no transfer and a non-matching plan, Closest must stay visible.
        Require(!(bool)Invoke(map.Controller,
            "ClosestHiddenForVelocityMatch"), "Closest permitted before Match velocity");
        // A predicted transfer whose velocity match is at the current evaluation time with zero
        // relative velocity.
        world.Transfer = new TransferSolution {
            TargetBodyId = "",
            TargetVesselId = target.Id,
            SharedParentId = active.PrimaryBody.Id,
            Kind = TransferKind.Predicted,
            VelocityMatch = new RendezvousPass {
                EncounterTime = world.EvalTime,
                MinDistance = 1000,
                VesselPosition = active.State.Position,
                TargetPosition = target.State.Position,
                RelativeVelocity = Vec2D.Zero,
            },
        };
        Require((bool)Invoke(map.Controller,
            "ClosestHiddenForVelocityMatch"), "retained match suppresses Closest");
        // The plan is resolved while the transfer exists and then the transfer is cleared, so the
        // next check rests on the plan alone.
        world.ManeuverPlan = ManeuverSystem.Resolve(world);
        world.Transfer = null;
        Require((bool)Invoke(map.Controller,
            "ClosestHiddenForVelocityMatch"), "semantic match suppresses Closest");
        map.Free();
        dial.QueueFree();
        return true;
    }

    private static object? Invoke(object instance, string method,
        params object[] args)
    {
        // If the method is missing, GetMethod yields null and the Invoke call throws
        // NullReferenceException.
        var info = instance.GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.NonPublic)!;
        return info.Invoke(instance, args);
    }

    private static void Require(bool condition, string message)
    {
        if (!condition)
            throw new InvalidOperationException(message);
    }

    /// <summary>
    /// Sends only a press: touch on mobile, a left click otherwise; the event is disposed after
    /// use.
    /// </summary>
    private static void Tap(AttitudeDial dial, Vector2 position, bool mobile)
    {
        using InputEvent e = mobile
            ? new InputEventScreenTouch {
                Position = position, Pressed = true,
            }
            : new InputEventMouseButton {
                Position = position, Pressed = true,
                ButtonIndex = MouseButton.Left,
            };
        // Calling _GuiInput directly bypasses viewport routing, so positions are in dial-local
        // coordinates.
        dial._GuiInput(e);
    }
}
