/*
 * Runs a scripted in-game check of EVA editing. Starting from a flight scene whose active vessel
 * is an astronaut, it imports a 24-tank column through the EVA builder and confirms it, then twice
 * deletes the part nearest the suit and quotes the resulting construction batch. It reaches
 * private members of the flight controller and the builder controller by reflection, and waits
 * fixed frame counts between steps so the scene can process each action. After the first deletion
 * it asserts that no untouched part is read as edited. Callers watch Finished and Passed, and
 * failures go to Godot's error log.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using Godot;
using GarleZa.Core.Maths;
using GarleZa.Core.Rocket.Blueprint;
using GarleZa.Core.Rocket.Parts;
using GarleZa.Core.Sim;
using GarleZa.Engine;
using GarleZa.UI;

namespace GarleZa.Dev;

public partial class EvaRetainedReachSmoke : Node
{
    /// <summary>
    /// All reflected lookups use these flags, so only instance members that are not public are
    /// found; public or static members are invisible to Call and the field reads.
    /// </summary>
    private const BindingFlags Private = BindingFlags.Instance | BindingFlags.NonPublic;
    /// <summary>
    /// Set at the end of every run, whether it passed or failed; poll this before reading Passed.
    /// </summary>
    public bool Finished { get; private set; }
    /// <summary>
    /// Becomes true only if every check in Run succeeds.
    /// </summary>
    public bool Passed { get; private set; }
    private static void Check(bool condition, string message)
    {
        // The exception is caught in Run, so the first failed check stops all later steps.
        if (!condition) throw new InvalidOperationException(message);
    }

    private static object Call(object owner, string name, params object[] args)
    {
        // Single requires exactly one private instance method with that name and argument count;
        // none or several throw. Exceptions raised inside the target come back wrapped in
        // TargetInvocationException and are unwrapped when logged.
        return owner.GetType().GetMethods(Private).Single(m => m.Name == name && m.GetParameters().Length == args.Length)
            .Invoke(owner, args);
    }

    /// <summary>
    /// Each iteration resumes after the tree's next ProcessFrame signal; a count of zero returns
    /// without waiting.
    /// </summary>
    private async Task Frames(int count) { for (int i = 0; i < count; i++) await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame); }

    private static GridBlueprint TallRocket()
    {
        var parts = new List<GridPart>();
        // Stacks 24 empty tanks in one column at GridX 0, 12 grid units apart, so the last tank
        // sits at GridY 23 * 12 = 276.
        for (int i = 0; i < 24; i++)
            parts.Add(new GridPart
            {
                InstanceId = "tank" + i,
                CatalogId = "fuel_tank",
                GridX = 0,
                GridY = i * 12L,
                WidthMetres = 2.4,
                HeightMetres = 2.4,
                TankFillFraction = 0,
            });
        return new GridBlueprint { Name = "Tall import", Parts = parts };
    }

    /// <summary>
    /// An async void method gives callers no task to await, so completion is signalled only through
    /// Finished. Resetting both flags first lets the check be rerun.
    /// </summary>
    public async void Run()
    {
        Finished = Passed = false;
        try
        {
            // If the current scene is not a FlightScene, the null-forgiving access throws and the
            // run is logged as failed.
            var flight = (GetTree().CurrentScene as FlightScene)!.Controller;
            var world = flight.DevSession.World;
            world.UnlimitedResources = true;
            var suit = world.ActiveVessel;
            Check(suit.Kind == VesselKind.Astronaut, "Fixture did not select an astronaut.");
            // This snapshot of vessel ids lets the newly built vessel be told apart from the
            // existing ones.
            var before = world.Vessels.Select(v => v.Id).ToHashSet();
            flight.DevOpenEvaDraft(); await Frames(10);

            // The builder is read from the flight controller's private _evaWorkspace field, and
            // its private MergeEmbeddedImport must return true.
            Check((bool)Call(
                       ((BuilderScene)flight.GetType().GetField("_evaWorkspace", Private)!.GetValue(flight))!.Controller,
                       "MergeEmbeddedImport", TallRocket()),
                "The import was refused.");
            await Frames(10);

            flight.DevConfirmEvaDraft(); await Frames(4);
            // Confirmation may open a discard warning, which is accepted here so confirmation
            // proceeds.
            if (flight.DevEvaConfirmDiscardWarningOpen) flight.DevAcceptEvaDiscardWarning();
            await Frames(10);
            Check(flight.DevEvaDraftError == null, "First confirmation refused: " + flight.DevEvaDraftError);
            // Of the new vessels with a blueprint, the one with the most parts is taken; First
            // throws if none was built.
            var built = world.Vessels.Where(v => !before.Contains(v.Id) && v.Blueprint != null)
                .OrderByDescending(v => v.Blueprint!.Parts.Count).First();
            Check(built.Blueprint!.Parts.Count == 24, "The tall import was not built whole.");

            await Frames(120);
            // Distance is measured in world space: each part's body-local centre is rotated by the
            // vessel angle, shifted by the vessel position, and compared with the suit position.
            var nearest = built.Blueprint.Parts.OrderBy(p =>
                (built.State.Position + VesselPoseSnapshot.For(built)
                    .PartCentreBodyLocal(p, PartCatalog.Resolve(p)).Rotated(built.State.Angle) - suit.State.Position)
                    .Length).First();
            flight.DevEditEvaCraft(built.Id, nearest.InstanceId); await Frames(10);
            var editor = (BuilderScene)flight.GetType().GetField("_evaWorkspace", Private)!.GetValue(flight)!;
            // Workspace part ids are obtained by mapping the vessel id and instance id, rather
            // than by using the vessel's instance ids directly.
            var nearestId = flight.DevEvaWorkspacePartId(built.Id, nearest.InstanceId);
            // Casting the array to object passes it as one argument instead of letting params
            // expand it into separate strings.
            Check((bool)Call(editor.Controller, "DeleteParts", (object)new[] { nearestId }),
                "Deleting the nearest part was refused in the editor.");
            await Frames(10);
            var draft = flight.DevEvaDraftBlueprint!;
            var ops = (IReadOnlyList<EvaDraftConstruction.BatchOperation>)Call(
                flight, "EvaWorkspaceOperations", draft, suit);
            foreach (var op in ops)
            {
                // An operation with no Original has nothing to compare against, so it is only
                // logged.
                if (op.Original == null) { GD.Print("RETAINED_REACH free op parts=", op.Draft.Parts.Count); continue; }
                int changed = 0;
                foreach (var part in op.Draft.Parts)
                {
                    // Parts absent from the original are skipped; only retained parts can count as
                    // edited.
                    var o = op.Original.ByInstanceId(part.InstanceId); if (o == null) continue;
                    if (!EvaDraftConstruction.SamePlace(op.Original, o, op.Draft, part) ||
                        !EvaDraftConstruction.SameSettingsAtPose(o, part))
                    {
                        // Details are printed for the first three changed parts only, while
                        // changed keeps counting all of them.
                        if (changed++ < 3)
                        {
                            var def = PartCatalog.Resolve(part);
                            var oldCentre = PartFrameOps.CraftCentre(op.Original, o, PartCatalog.Resolve(o));
                            var newCentre = PartFrameOps.CraftCentre(op.Draft, part, def);
                            GD.Print("RETAINED_REACH changed ", part.InstanceId, " place=",
                                EvaDraftConstruction.SamePlace(op.Original, o, op.Draft, part),
                                " settings=", EvaDraftConstruction.SameSettingsAtPose(o, part),
                                " dCentre=", (newCentre - oldCentre).Length,
                                " frame ", o.FrameId, "->", part.FrameId,
                                " origPose=", op.Original.PoseOf(o), " draftPose=", op.Draft.PoseOf(part),
                                " grid ", o.GridX, ",", o.GridY, " ", o.Precise, " -> ",
                                part.GridX, ",", part.GridY, " ", part.Precise);
                        }
                    }
                }
                GD.Print("RETAINED_REACH op target=", op.TargetVesselId, " parts=", op.Draft.Parts.Count, " changed=", changed);
                // Only the deleted part should differ. Because it is no longer in the draft, any
                // nonzero count means untouched parts were misread.
                Check(changed == 0, changed + " untouched parts were read as edited.");
            }
            var quote = EvaDraftConstruction.BatchQuote(world, suit, ops);
            // While the suit is still moving, the ops are rebuilt and requoted up to 20 times, 60
            // frames apart, at most 1200 frames in all.
            for (int wait = 0; quote.Refusal == EvaBuildRefusal.SuitMoving && wait < 20; wait++)
            {
                await Frames(60);
                draft = flight.DevEvaDraftBlueprint!;
                ops = (IReadOnlyList<EvaDraftConstruction.BatchOperation>)Call(
                    flight, "EvaWorkspaceOperations", draft, suit);
                quote = EvaDraftConstruction.BatchQuote(world, suit, ops);
            }
            GD.Print("RETAINED_REACH refusal=", quote.Refusal);
            Check(quote.Refusal == EvaBuildRefusal.None, "Removing one in-reach part was refused: " + quote.Refusal);
            flight.DevConfirmEvaDraft(); await Frames(4);
            if (flight.DevEvaConfirmDiscardWarningOpen) flight.DevAcceptEvaDiscardWarning();
            await Frames(10);
            Check(flight.DevEvaDraftError == null, "First edit refused at confirmation: " + flight.DevEvaDraftError);
            await Frames(240);
            // The craft is looked up again as the largest player vessel, since the first edit may
            // have replaced the vessel found earlier.
            var craft = world.Vessels.Where(v => v.Kind == VesselKind.Player && v.Blueprint != null)
                .OrderByDescending(v => v.Blueprint!.Parts.Count).First();
            var next = craft.Blueprint!.Parts.OrderBy(p =>
                (craft.State.Position + VesselPoseSnapshot.For(craft)
                    .PartCentreBodyLocal(p, PartCatalog.Resolve(p)).Rotated(craft.State.Angle) - suit.State.Position)
                    .Length).First();
            GD.Print("RETAINED_REACH second craft=", craft.Id, " parts=", craft.Blueprint.Parts.Count,
                " removing=", next.InstanceId, " frames=", craft.Blueprint.Frames.Count,
                " speed=", craft.State.Velocity.Length);
            flight.DevEditEvaCraft(craft.Id, next.InstanceId); await Frames(10);
            Check((bool)Call(
                ((BuilderScene)flight.GetType().GetField("_evaWorkspace", Private)!.GetValue(flight))!.Controller,
                "DeleteParts",
                (object)new[] { flight.DevEvaWorkspacePartId(craft.Id, next.InstanceId) }),
                "Deleting the next part was refused in the editor.");
            await Frames(10);
            draft = flight.DevEvaDraftBlueprint!;
            ops = (IReadOnlyList<EvaDraftConstruction.BatchOperation>)Call(
                flight, "EvaWorkspaceOperations", draft, suit);
            foreach (var op in ops)
            {
                // Each operation is also quoted on its own, for the log only; these per-operation
                // results are not asserted.
                var alone = EvaDraftConstruction.BatchQuote(world, suit,
                    new[] { op }).Refusal;
                // A value of -1 marks an operation with no Original, which separates it from a
                // real zero count.
                int changed = op.Original == null ? -1 : op.Draft.Parts.Count(part =>
                {
                    var original = op.Original.ByInstanceId(part.InstanceId);
                    return original != null &&
                        (!EvaDraftConstruction.SamePlace(op.Original, original, op.Draft, part) ||
                         !EvaDraftConstruction.SameSettingsAtPose(original, part));
                });
                GD.Print("RETAINED_REACH second op target=", op.TargetVesselId, " parts=", op.Draft.Parts.Count,
                    " original=", op.Original?.Parts.Count, " changed=", changed, " alone=", alone);
            }
            quote = EvaDraftConstruction.BatchQuote(world, suit, ops);
            GD.Print("RETAINED_REACH second refusal=", quote.Refusal);
            // There is no waiting loop this time, so SuitMoving is accepted as well as None.
            Check(quote.Refusal == EvaBuildRefusal.None || quote.Refusal == EvaBuildRefusal.SuitMoving,
                "Second removal was refused: " + quote.Refusal);
            Passed = true;
        }
        catch (Exception e)
        {
            // Errors raised inside reflected calls are reported as their inner exception instead
            // of the reflection wrapper.
            GD.PushError("EVA retained reach smoke failed: " +
                         (e is TargetInvocationException { InnerException: { } inner } ? inner : e));
        }
        // Reached on both the success path and the failure path, after the catch.
        Finished = true;
    }
}
