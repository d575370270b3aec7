/*
 * Pairs a body id with the terrain change set recorded for that body.
 */
using GarleZa.Core.Bodies;

namespace GarleZa.Core.Sim;

internal readonly record struct TerrainBodyChange(string BodyId, CelestialBody.TerrainChangeSet Changes);
