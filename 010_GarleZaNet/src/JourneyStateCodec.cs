/*
 * Turns a world's journey state into one binary blob and lays such a blob back onto an existing
 * world. Encode writes a header, the simulation time, the galaxy's timing and interstellar craft,
 * the active craft id, the navigation blob and one section per craft, and TryApply reads them back
 * in exactly that order. TryApply first decodes and checks everything into locals and assigns
 * nothing to the world until the whole buffer has been read, so a blob rejected by a check returns
 * false before any assignment. An InvalidDataException raised while reading also becomes false
 * rather than escaping.
 */
using System.Buffers.Binary;
using GarleZa.Core.Bodies;
using GarleZa.Core.Galaxy;
using GarleZa.Core.Maths;
using GarleZa.Core.Sim;
using GarleZa.Net.Authority;
using static GarleZa.Net.Authority.CheckpointBinary;

namespace GarleZa.Net;

internal static class JourneyStateCodec
{
    /// <summary>
    /// Every blob opens with these two ints, and TryApply returns false when either differs, so a
    /// blob written with another Version is refused before its header is read.
    /// </summary>
    private const int Magic = 0x534A4652;
    private const int Version = 1;

    /// <summary>
    /// TryApply compares only Shape against its caller's value; Acknowledged and WarpIndex are
    /// decoded and handed back untouched.
    /// </summary>
    internal readonly record struct Header(ulong Shape, ulong Acknowledged, int WarpIndex);

    internal static byte[] Encode(WorldState world, Header header)
    {
        Writer writer = new(4 * 1024 * 1024, "journey state", 512 * 1024);
        writer.Int(Magic); writer.Int(Version);
        // The ulong is stored as its long bit pattern; the read reverses the cast, so a value
        // above long.MaxValue round-trips exactly.
        writer.Long(unchecked((long)header.Shape));
        writer.Long(unchecked((long)header.Acknowledged));
        writer.Int(header.WarpIndex);
        writer.Double(world.SimTime);

        GalacticWorldState galaxy = world.Galaxy;
        Time(writer, galaxy.UniverseTimeOffset);
        Time(writer, galaxy.TransitDepartureUniverseTime);
        writer.Double(galaxy.TransitDepartureSimTime);
        Vector(writer, galaxy.TransitProperVelocity);
        writer.Bool(galaxy.HasInterstellarLocalFrame);
        Vector(writer, galaxy.PreciseFrameOriginLightYears.Hi);
        Vector(writer, galaxy.PreciseFrameOriginLightYears.Lo);
        // Interstellar entries are written in whatever order the dictionary yields; the reader
        // collects them into a list and installs each by its id, so that order does not matter.
        writer.LargeCount(galaxy.InterstellarVessels.Count, "interstellar craft");
        foreach ((string id, InterstellarVesselState state) in galaxy.InterstellarVessels)
        {
            writer.String(id, 4096); writer.String(state.DepartedSystemId, 4096);
            Vector(writer, state.PositionLightYears); Vector(writer, state.VelocityMetresPerSecond);
            writer.Double(state.EpochSimTime); writer.Bool(state.HasClearedDepartureBoundary);
        }
        writer.String(world.ActiveVesselId, 4096);
        writer.Blob(PilotNavigationWireCodec.Encode(world.Navigation, world.SolarSystem));
        // The count written here must equal the receiving world's craft count, or TryApply rejects
        // the blob.
        writer.LargeCount(world.Vessels.Count, "journey craft");
        foreach (Vessel vessel in world.Vessels)
        {
            writer.String(vessel.Id, 4096); writer.String(vessel.PrimaryBody.Id, 4096);
            writer.Bool(vessel.Sleeping); writer.Bool(vessel.TouchingSurface); writer.Bool(vessel.TouchedSurfaceLastTick);
            VesselStateCheckpointCodec.WriteSection(writer, vessel.State);
        }
        return writer.Finish();
    }

    internal static bool TryApply(ReadOnlySpan<byte> bytes, WorldState world, ulong shape,
        out Header header, VesselStatePresentationCopy.CopyScratch scratch)
    {
        header = default;
        try
        {
            Reader reader = new(bytes);
            // With ||, the version is not read once the magic has already failed, which is
            // harmless because the method returns either way.
            if (reader.Int() != Magic || reader.Int() != Version) return false;
            // Arguments are evaluated left to right, matching the write order: Shape,
            // Acknowledged, then WarpIndex.
            header = new Header(unchecked((ulong)reader.Long()), unchecked((ulong)reader.Long()), reader.Int());
            if (header.Shape != shape) return false;
            double simTime = Finite(reader.Double());
            PreciseTime universeOffset = Time(ref reader);
            PreciseTime departureTime = Time(ref reader);
            double departureSimTime = Finite(reader.Double());
            Vec2D velocity = Vector(ref reader);
            bool hasFrame = reader.Bool();
            PreciseVec2 frame = new(Vector(ref reader), Vector(ref reader));
            int interstellarCount = reader.LargeCount(8);
            List<InterstellarVesselState> interstellar = new(interstellarCount);
            for (int i = 0; i < interstellarCount; i++)
                interstellar.Add(new InterstellarVesselState
                {
                    VesselId = reader.RequiredString(), DepartedSystemId = reader.RequiredString(),
                    PositionLightYears = Vector(ref reader), VelocityMetresPerSecond = Vector(ref reader),
                    EpochSimTime = Finite(reader.Double()), HasClearedDepartureBoundary = reader.Bool()
                });
            string activeVesselId = reader.RequiredString();
            if (!PilotNavigationWireCodec.TryDecode(reader.Blob(), world.SolarSystem, out PilotNavigationState navigation)) return false;
            int vesselCount = reader.LargeCount(1);
            // The frame flag must agree with the interstellar list: a blob with the flag set and
            // zero interstellar craft, or cleared with one or more, is refused.
            if (vesselCount != world.Vessels.Count || world.ById(activeVesselId) is null || hasFrame != interstellarCount > 0) return false;
            (Vessel Vessel, CelestialBody Body, bool Sleeping, bool Landed, bool TouchedLandingSurface, VesselState State)[] crafts =
                new (Vessel, CelestialBody, bool, bool, bool, VesselState)[vesselCount];
            for (int i = 0; i < vesselCount; i++)
            {
                Vessel? vessel = world.ById(reader.RequiredString());
                CelestialBody? body = world.SolarSystem.TryById(reader.RequiredString());
                bool sleeping = reader.Bool(), landed = reader.Bool(), touched = reader.Bool();
                VesselState state = VesselStateCheckpointCodec.ReadSection(ref reader);
                if (vessel is null || body is null) return false;
                crafts[i] = (vessel, body, sleeping, landed, touched, state);
            }
            // Interstellar ids are checked only after all craft sections have been read, since
            // they name craft of this world.
            foreach (InterstellarVesselState state in interstellar) if (world.ById(state.VesselId) is null) return false;
            // Bytes left after the last section make the blob invalid, so a longer or differently
            // laid-out buffer cannot pass as a shorter one.
            if (!reader.Finished) return false;

            // From here on the method always returns true; every value applied below has already
            // been decoded and checked.
            world.SimTime = simTime;
            // Clearing first means interstellar craft held before the apply but absent from the
            // blob do not survive it.
            GalacticWorldState galaxy = world.Galaxy; galaxy.ClearInterstellar();
            galaxy.UniverseTimeOffset = universeOffset;
            galaxy.TransitDepartureUniverseTime = departureTime;
            galaxy.TransitDepartureSimTime = departureSimTime;
            galaxy.TransitProperVelocity = velocity;
            foreach (InterstellarVesselState state in interstellar) galaxy.PutInterstellar(state);
            if (hasFrame) galaxy.SetInterstellarLocalFrameOrigin(frame);
            world.ActiveVesselId = activeVesselId;
            world.Navigation.CopyFrom(navigation, world.SolarSystem);
            foreach ((Vessel vessel, CelestialBody body, bool sleeping, bool landed, bool touched, VesselState state) in crafts)
            {
                VesselStatePresentationCopy.CopyInto(state, vessel.State, scratch);
                vessel.State.PrecisePosition = state.PrecisePosition;
                vessel.State.Velocity = state.Velocity;
                vessel.State.Angle = state.Angle;
                vessel.State.AngularVelocity = state.AngularVelocity;
                // Rails and HazardPoint have no field in the blob, so they are reset to null.
                vessel.PrimaryBody = body; vessel.Rails = null; vessel.HazardPoint = null;
                vessel.Sleeping = sleeping; vessel.TouchingSurface = landed; vessel.TouchedSurfaceLastTick = touched;
                // These were timeline-managed-craft placements in their source bubbles. Preserve the naked state as the
                // new bubble's baseline instead of importing a stale cross-bubble prediction stamp.
                vessel.TimelineTime = double.NaN;
            }
            return true;
        }
        catch (InvalidDataException) { return false; }
    }

    /// <summary>
    /// The throw is caught by TryApply, so a NaN or infinity in any time or vector field rejects
    /// the whole blob instead of reaching the world.
    /// </summary>
    private static double Finite(double value)
    {
        if (!double.IsFinite(value)) throw new InvalidDataException("Nonfinite journey state.");
        return value;
    }
    private static void Time(Writer w, PreciseTime value) { w.Double(value.Hi); w.Double(value.Lo); }
    /// <summary>
    /// Hi is read before Lo, the order Time(Writer, PreciseTime) writes them.
    /// </summary>
    private static PreciseTime Time(ref Reader r) => new(Finite(r.Double()), Finite(r.Double()));
    private static void Vector(Writer w, Vec2D value) { w.Double(value.X); w.Double(value.Y); }
    private static Vec2D Vector(ref Reader r) => new(Finite(r.Double()), Finite(r.Double()));
}
