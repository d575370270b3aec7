using System;
using System.Collections.Generic;
using Godot;
using GarleZa.Engine;

namespace GarleZa.UI;

/// <summary>
/// The data and actions a crew panel works from for one cabin. Species editing is a separate
/// interface that extends this one, so a source opts in by implementing it.
/// </summary>
public interface ICrewManagerSource
{
    string CabinName { get; }
    string Heading { get; }
    int Capacity { get; }
    bool CanChangeCount { get; }

    /// <summary>True when the compartment's seats carry identity; otherwise it is a bare count.</summary>
    bool ShowsIdentity { get; }
    /// <summary>Whether a blank name is allowed.</summary>
    bool AllowBlankName { get; }
    string NamePlaceholder { get; }
    string Notice { get; }

    IReadOnlyList<CrewSeatView> Seats();
    void SetCount(int count);
    void Rename(int seat, string name);
    void SetSidearmDamage(int seat, bool on);
    void ExitSeat(int seat);

    /// <summary>Hands the source the action that closes the panel.</summary>
    void Attach(Action close);
}

/// <summary>A crew source whose seats' species can be changed.</summary>
public interface ISpeciesEditableCrewSource : ICrewManagerSource
{
    /// <summary>
    /// Only sources implementing this interface accept a species change per seat.
    /// </summary>
    void SetSpecies(int seat, string species);
}
