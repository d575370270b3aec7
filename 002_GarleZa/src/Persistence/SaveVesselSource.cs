/*
 * Pairs a saved vessel with its world and timeline time.
 */
using GarleZa.Core.Sim;

namespace GarleZa.Persistence;

internal readonly record struct SaveVesselSource(WorldState World, Vessel Vessel, double TimelineTime);
