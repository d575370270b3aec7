/*
 * Wraps a decoded flight program; ProgramArmed reports false for every import.
 */
using GarleZa.Core.Scripting;

namespace GarleZa.Persistence;

public readonly record struct ImportedFlightProgram(FlightProgram Program)
{
    public bool ProgramArmed => false;
}
