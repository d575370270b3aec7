/*
 * Writes and restores the galaxy part of a world checkpoint: system ids, universe-time offset,
 * transit departure state, the interstellar local frame and per-craft interstellar records.
 * WriteSection and ReadSection must keep the same field order, with each precise time and vector
 * stored as two doubles in Hi/Lo or X/Y order. Writing and the legacy-default test throw on a
 * galaxy still holding dormant systems or formations. ReadSection checks read values against the
 * live world and an admitted world before setting the frame origin.
 */
using System;
using System.IO;
using GarleZa.Core.Galaxy;
using GarleZa.Core.Maths;
using GarleZa.Core.Sim;

namespace GarleZa.Net.Authority;

internal static class GalacticFrameCheckpointCodec
    {
        /// <summary>True only for an ordinary current interplanetary state without retained transit memory.</summary>
        internal static bool CanUseLegacyDefault(WorldState world)
        {
            var galaxy = world.Galaxy;
            RequireNoArchives(galaxy);
            // Archives throw rather than give false; otherwise both ids must be "sol" and every
            // other field its zero default with no interstellar craft, and any difference gives
            // false.
            return galaxy.CurrentSystemId == "sol" && galaxy.HomeSystemId == "sol"
                && galaxy.UniverseTimeOffset == PreciseTime.Zero
                && galaxy.TransitDepartureUniverseTime == PreciseTime.Zero
                && galaxy.TransitDepartureSimTime == 0D
                && galaxy.TransitProperVelocity.Equals(Vec2D.Zero)
                && !galaxy.HasInterstellarLocalFrame
                && galaxy.PreciseFrameOriginLightYears == PreciseVec2.Zero
                && galaxy.InterstellarVessels.Count == 0;
        }

        private static void RequireNoArchives(GalacticWorldState galaxy)
        {
            // Dormant systems or formations throw, since this section has no fields to hold them.
            if (galaxy.DormantSystems.Count != 0 || galaxy.DormantFormations.Count != 0)
                throw new InvalidOperationException("Encounter archives must be retained by the session before checkpointing.");
        }

        internal static void WriteSection(CheckpointBinary.Writer w, WorldState world)
        {
            var galaxy = world.Galaxy;
            RequireNoArchives(galaxy);
            // Field order here is the order ReadSection consumes; each id is capped at 4096 by
            // this writer.
            w.String(galaxy.CurrentSystemId, 4096); w.String(galaxy.HomeSystemId, 4096);
            Time(w, galaxy.UniverseTimeOffset); Time(w, galaxy.TransitDepartureUniverseTime);
            w.Double(galaxy.TransitDepartureSimTime); Vector(w, galaxy.TransitProperVelocity);
            w.Bool(galaxy.HasInterstellarLocalFrame);
            Vector(w, galaxy.PreciseFrameOriginLightYears.Hi); Vector(w, galaxy.PreciseFrameOriginLightYears.Lo);
            w.LargeCount(galaxy.InterstellarVessels.Count, "interstellar craft");
            foreach (var (id, state) in galaxy.InterstellarVessels)
            {
                // Each map key must equal its record's VesselId and name a craft present in world.
                if (id != state.VesselId || world.ById(id) is null)
                    throw new InvalidOperationException("Interstellar frame references a craft outside its encounter.");
                w.String(id, 4096); w.String(state.DepartedSystemId, 4096);
                Vector(w, state.PositionLightYears); Vector(w, state.VelocityMetresPerSecond);
                w.Double(state.EpochSimTime); w.Bool(state.HasClearedDepartureBoundary);
            }
        }

        internal static void ReadSection(ref CheckpointBinary.Reader r, WorldState world, WorldState admitted)
        {
            var current = r.RequiredString(); var home = r.RequiredString();
            // Both ids must match the admitted world, so a checkpoint cannot switch the session to
            // another system.
            if (current != admitted.Galaxy.CurrentSystemId || home != admitted.Galaxy.HomeSystemId)
                throw new InvalidDataException("Checkpoint belongs to another stellar environment.");
            var galaxy = world.Galaxy;
            // Fields are assigned as they are read, so an exception later in this method leaves
            // these already changed on world.
            galaxy.CurrentSystemId = current; galaxy.HomeSystemId = home;
            galaxy.UniverseTimeOffset = Time(ref r); galaxy.TransitDepartureUniverseTime = Time(ref r);
            galaxy.TransitDepartureSimTime = Finite(ref r); galaxy.TransitProperVelocity = Vector(ref r);
            var occupied = r.Bool();
            // Arguments evaluate left to right, giving Hi then Lo as written.
            var origin = new PreciseVec2(Vector(ref r), Vector(ref r));
            var count = r.LargeCount(8);
            // The craft count cannot exceed the world's vessels, and the occupied flag must agree
            // with it: true with 0 craft, or false with 2, throws.
            if (count > world.Vessels.Count || occupied != (count > 0)) throw new InvalidDataException("Invalid checkpoint interstellar frame membership.");
            for (var i = 0; i < count; i++)
            {
                var id = r.RequiredString(); var departed = r.RequiredString();
                // Each id must exist in world and not already be interstellar, which also rejects
                // an id repeated within the record.
                if (world.ById(id) is null || galaxy.IsInterstellar(id) || string.IsNullOrWhiteSpace(departed))
                    throw new InvalidDataException("Invalid checkpoint interstellar vessel.");
                // Object initializer assignments run in source order, so position, velocity, epoch
                // and the flag are read in their written order.
                galaxy.PutInterstellar(new InterstellarVesselState { VesselId = id, DepartedSystemId = departed,
                    PositionLightYears = Vector(ref r), VelocityMetresPerSecond = Vector(ref r), EpochSimTime = Finite(ref r),
                    HasClearedDepartureBoundary = r.Bool() });
            }
            // The origin is applied only after the craft are in place; without occupancy it must
            // be zero.
            if (occupied) galaxy.SetInterstellarLocalFrameOrigin(origin);
            else if (origin != PreciseVec2.Zero) throw new InvalidDataException("Unoccupied checkpoint interstellar frame.");
        }

        private static void Time(CheckpointBinary.Writer w, PreciseTime value) { w.Double(value.Hi); w.Double(value.Lo); }
        private static PreciseTime Time(ref CheckpointBinary.Reader r) => new(Finite(ref r), Finite(ref r));
        private static void Vector(CheckpointBinary.Writer w, Vec2D value) { w.Double(value.X); w.Double(value.Y); }
        private static Vec2D Vector(ref CheckpointBinary.Reader r) => new(Finite(ref r), Finite(ref r));
        /// <summary>
        /// Rejects NaN and infinities for every time and vector component read.
        /// </summary>
        private static double Finite(ref CheckpointBinary.Reader r)
        {
            var value = r.Double();
            if (!double.IsFinite(value)) throw new InvalidDataException("Nonfinite checkpoint galactic state.");
            return value;
        }
    }
