/*
 * Turns an EncounterPilot into a versioned binary section and rebuilds it against a WorldState.
 * Shared objects such as input, navigation, automation, transfer, transfer solutions and gravity
 * multipliers are not written inline. They are written as integer handles from a reference writer
 * and resolved through a matching reference reader, so decoding needs the reference table built
 * during encoding. The planner writes its state into a separate nested writer, which is embedded
 * as a blob and on read must be consumed exactly. ReadSection has to mirror WriteSection field by
 * field, in the same order.
 */
namespace GarleZa.Net.Authority;

using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;
using System.Numerics;

using GarleZa.Core.Bodies;
using GarleZa.Core.Maths;
using GarleZa.Core.Orbit;
using GarleZa.Core.Scripting;
using GarleZa.Core.Sim;

internal static class PilotCheckpointCodec
{
    /// <summary>
    /// ReadSection throws unless the first two ints equal these, so a section with another layout
    /// is rejected rather than misread.
    /// </summary>
    private const int Magic = 0x50434652;
    private const int Version = 4;

    internal static byte[] Encode(EncounterPilot pilot, CheckpointReferences.Writer references)
    {
        // 4194304 is the same byte cap that TryDecode enforces on input and that ReadSection
        // applies to the planner blob, and 524288 matches the value passed to the reader.
        var writer = new CheckpointBinary.Writer(
            4194304,
            "pilot",
            524288);
        WriteSection(writer, pilot, references);
        return writer.Finish();
    }
    internal static bool TryDecode(
        ReadOnlySpan<byte> bytes, WorldState world, CheckpointReferences.Reader references,
        out EncounterPilot? pilot)
    {
        pilot = null;
        // Input shorter than 8 bytes or larger than the encode cap is refused before any parsing.
        if (bytes.Length < 8 || bytes.Length > 4194304)
            return false;
        try
        {
            var reader = new CheckpointBinary.Reader(bytes, 524288);
            var restored = ReadSection(ref reader, world, references);
            // Bytes left after a complete section make the whole decode fail.
            if (!reader.Finished)
                return false;
            pilot = restored;
            return true;
        }
        catch (InvalidDataException)
        {
            return false;
        }
        catch (ArgumentException)
        {
            return false;
        }
    }

    internal static void WriteSection(
        CheckpointBinary.Writer writer, EncounterPilot pilot, CheckpointReferences.Writer references)
    {
        writer.Int(Magic);
        writer.Int(Version);
        writer.String(pilot.Id, 4096);
        writer.String(pilot.VesselId, 4096);
        writer.Bool(pilot.HasControl);
        writer.Bool(pilot.IsAutonomous);
        // Each handle is an int from the reference writer, and ReadSection resolves the four
        // handles in this same order.
        writer.Int(references.Register(pilot.Input));
        writer.Int(references.Register(pilot.Navigation));
        writer.Int(references.Register(pilot.Automation));
        writer.Int(references.Register(pilot.Transfer));
        WriteRest(writer, pilot.Rest);
        // A presence flag comes before the optional action, and the reader reads its four fields
        // only when the flag is true.
        writer.Bool(pilot.PendingAction is not null);
        if (pilot.PendingAction is { } action)
        {
            writer.Int((int)action.Kind);
            writer.String(action.TargetId, 4096);
            writer.String(action.SubjectId, 4096);
            writer.Double(action.Value);
        }
        writer.Int((int)pilot.LastActionResult);
        writer.String(pilot.OwnerKey, 4096);
        writer.Bool(pilot.PlanObservation is not null);
        if (pilot.PlanObservation is { } observation)
            WriteObservation(writer, observation, references);
        // The planner gets its own writer, so its output forms one length-bounded blob, and its
        // element count is carried into the outer writer before the blob is appended.
        var planner = new CheckpointBinary.Writer(
            4194304,
            "pilot planner",
            524288);
        pilot.Planner.VisitCheckpoint(new CheckpointStateArchive.Writer(planner, references));
        writer.IncludeElements(planner.ElementCount);
        writer.Blob(planner.Finish());
    }

    internal static EncounterPilot ReadSection(
        ref CheckpointBinary.Reader reader, WorldState world, CheckpointReferences.Reader references)
    {
        // The reference reader is tied to the world's solar system before any field is read.
        references.RequireSystem(world.SolarSystem);
        // Because of short-circuiting, Version is read only when Magic matches, and a mismatch
        // throws either way.
        if (reader.Int() != Magic || reader.Int() != Version)
            throw new InvalidDataException("Invalid pilot checkpoint schema.");
        var id = reader.RequiredString();
        var vesselId = reader.RequiredString();
        // Empty or whitespace-only identifiers are rejected, not just null ones.
        if (string.IsNullOrWhiteSpace(id) || string.IsNullOrWhiteSpace(vesselId))
            throw new InvalidDataException("Missing pilot checkpoint identity.");
        var hasControl = reader.Bool();
        var isAutonomous = reader.Bool();
        // Input and navigation must resolve, while Automation and Transfer may resolve to null and
        // are accepted as they are.
        var input = references.Resolve<ControlInput>(reader.Int())
            ?? throw new InvalidDataException("Missing pilot checkpoint input.");
        var navigation = references.Resolve<PilotNavigationState>(reader.Int())
            ?? throw new InvalidDataException("Missing pilot checkpoint navigation.");
        // The constructor arguments are evaluated first, then the initializer runs in textual
        // order, so Automation, Transfer and Rest are read in the order they were written.
        var pilot = new EncounterPilot(world, id, vesselId, input, navigation)
        {
            HasControl = hasControl,
            IsAutonomous = isAutonomous,
            Automation = references.Resolve<IPilotFlightAutomation>(reader.Int()),
            Transfer = references.Resolve<FuelTransfer>(reader.Int()),
            Rest = ReadRest(ref reader)
        };
        if (reader.Bool())
        {
            // Arguments are evaluated left to right, giving Kind, TargetId, SubjectId and Value,
            // which is the write order.
            var action = new PilotAction(
                ReadEnum<PilotActionKind>(ref reader),
                reader.String(4096),
                reader.String(4096),
                reader.Double());
            if (!action.IsValid)
                throw new InvalidDataException("Invalid checkpoint pilot action.");
            pilot.PendingAction = action;
        }
        pilot.LastActionResult = ReadEnum<PilotActionResult>(ref reader);
        pilot.OwnerKey = reader.String(4096);
        pilot.PlanObservation = reader.Bool() ? ReadObservation(ref reader, references) : null;
        // The blob is copied to an array for the archive and is capped at the same 4194304 bytes.
        var planner = new CheckpointStateArchive.Reader(
            reader.Blob(4194304).ToArray(), references);
        pilot.Planner.VisitCheckpoint(planner);
        if (!planner.Finished)
            throw new InvalidDataException("Trailing checkpoint planner state.");
        // A count other than zero left on the planner archive after visiting is treated as
        // corrupt.
        if (planner.ElementCount != 0)
            throw new InvalidDataException("Unexpected checkpoint planner collection.");
        return pilot;
    }

    internal static void WriteRest(CheckpointBinary.Writer writer, PilotRestState rest)
    {
        writer.String(rest.VesselId, 4096);
        writer.Double(rest.Seconds);
        writer.Double(rest.AnchorPosition.X);
        writer.Double(rest.AnchorPosition.Y);
        writer.Double(rest.AnchorAngle);
        writer.Double(rest.HeadingSum);
        writer.Double(rest.FractionSum);
        writer.Int(rest.Count);
    }

    /// <summary>
    /// The initializer order is the read order: the two Double calls inside Vec2D yield X and then
    /// Y, matching WriteRest.
    /// </summary>
    internal static PilotRestState ReadRest(ref CheckpointBinary.Reader reader) => new()
    {
        VesselId = reader.String(4096),
        Seconds = reader.Double(),
        AnchorPosition = new Vec2D(reader.Double(), reader.Double()),
        AnchorAngle = reader.Double(),
        HeadingSum = reader.Double(),
        FractionSum = reader.Double(),
        Count = reader.Int()
    };

    private static void WriteObservation(
        CheckpointBinary.Writer writer, PilotPlanObservation observation,
        CheckpointReferences.Writer references)
    {
        writer.String(observation.VesselId, 4096);
        writer.Double(observation.EvalTime);
        writer.Int(references.Register(observation.Gravity.CheckpointMultipliers));
        writer.String(observation.ContextKey, 4096);
        writer.Int(references.Register(observation.Publication.Solution));
        writer.Bool(observation.Publication.RequestEvalTime is not null);
        if (observation.Publication.RequestEvalTime is { } requestEvalTime)
            writer.Double(requestEvalTime);
        writer.Bool(observation.Publication.RequestEnginesActive);
        // The five gravity-assist fields are packed into a fresh PilotNavigationState so they
        // travel through the reference table, and ReadObservation resolves it and unpacks only
        // those five fields.
        writer.Int(references.Register(new PilotNavigationState
        {
            GravityAssistProposal = observation.GravityAssistProposal,
            GravityAssistStage = observation.GravityAssistStage,
            GravityAssistFinalEncounterConfirmed = observation.GravityAssistFinalEncounterConfirmed,
            GravityAssistSearchStatus = observation.GravityAssistSearchStatus,
            GravityAssistSearchGeneration = observation.GravityAssistSearchGeneration
        }));
    }

    private static PilotPlanObservation ReadObservation(
        ref CheckpointBinary.Reader reader, CheckpointReferences.Reader references)
    {
        var vesselId = reader.RequiredString();
        var evalTime = reader.Double();
        var multipliers = references.Resolve<IReadOnlyDictionary<string, double>>(reader.Int());
        // A null multiplier handle produces default GravityParameters rather than an empty
        // dictionary.
        var gravity = multipliers is null
            ? default
            : new GravityParameters(multipliers);
        var contextKey = reader.String(4096);
        var solution = references.Resolve<TransferSolution>(reader.Int());
        // The optional request time is read before the engines flag, because WriteObservation
        // writes it first.
        var requestEvalTime = reader.Bool() ? reader.Double() : (double?)null;
        var publication = new TransferPlanPublication(
            solution,
            requestEvalTime,
            reader.Bool());
        var navigation = references.Resolve<PilotNavigationState>(reader.Int())
            ?? throw new InvalidDataException("Missing pilot gravity-assist observation.");
        return new(
                   vesselId,
                   evalTime,
                   gravity,
                   contextKey,
                   publication,
                   navigation.GravityAssistProposal,
                   navigation.GravityAssistStage,
                   navigation.GravityAssistFinalEncounterConfirmed,
                   navigation.GravityAssistSearchStatus,
                   navigation.GravityAssistSearchGeneration);
    }

    private static T ReadEnum<T>(ref CheckpointBinary.Reader reader) where T : struct, Enum
    {
        var raw = reader.Int();
        var value = (T)Enum.ToObject(typeof(T), raw);
        // The round-trip check catches raw values truncated by a narrower underlying type: for a
        // byte enum, raw 256 becomes 0, and 0 differs from 256, so it is rejected. IsDefined then
        // rejects in-range values that name no member.
        if (Convert.ToInt64(value) != raw || !Enum.IsDefined(value))
            throw new InvalidDataException("Invalid checkpoint enum.");
        return value;
    }
}
