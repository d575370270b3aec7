/*
 * Serves a cabin's launch crew to the crew editor as seat views and turns each edit into a
 * callback the host supplies. Every read and edit calls the part getter afresh, so the seats
 * follow the part's current species and name fields. Each edit rebuilds the whole per-seat string
 * from the current value and hands it to a setter, which leaves storage to the host.
 */
using Godot;
using System.CodeDom.Compiler;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using GarleZa.Net;
using GarleZa.Core.Rocket.Blueprint;
using GarleZa.Core.Rocket.Decal;
using GarleZa.Core.Rocket.Parts;
using GarleZa.Core;
using GarleZa.Core.Sim;
using GarleZa.Core.Maths;
using GarleZa.Engine.Audio;
using GarleZa.Persistence;
using GarleZa.Core.Colony;
using GarleZa.Core.Galaxy;
using static GarleZa.Loc;

namespace GarleZa.UI;

/// <summary>An empty cabin's crew-rating editor: per-unit species and the count,
/// into the block's own params. A cabin already holding pawns takes the generic
/// act-as board instead, whose units carry a species of their own.</summary>
public sealed class BuilderCrewSource : ISpeciesEditableCrewSource, ICrewManagerSource
{
    /// <summary>
    /// This getter is called again on every read or edit rather than cached, so a replaced or
    /// removed part is seen. It may return null.
    /// </summary>
    private readonly System.Func<GridPart?> _part;
    private readonly System.Action<int> _setCount;
    private readonly System.Action<string?> _setSpeciesCodes;
    private readonly System.Action<string?> _setNames;

    public BuilderCrewSource(
        string cabinName,
        System.Func<GridPart?> part,
        int capacity,
        System.Action<int> setCount,
        System.Action<string?> setSpeciesCodes,
        System.Action<string?> setNames)
    {
        CabinName = cabinName;
        _part = part;
        Capacity = capacity;
        _setCount = setCount;
        _setSpeciesCodes = setSpeciesCodes;
        _setNames = setNames;
    }

    public string CabinName { get; }
    public string Heading => T("Crew at launch");
    public int Capacity { get; }
    public bool CanChangeCount => true;
    public bool ShowsIdentity => false;
    public bool AllowBlankName => true;
    public string? NamePlaceholder => T("Named at launch");

    public string? Notice => null;

    public void Attach(System.Action close) { }

    public IReadOnlyList<CrewSeatView> Seats()
    {
        var part = _part();
        // No part, or a part the catalog cannot resolve, yields an empty seat list rather than an
        // error.
        if (part is null || PartCatalog.Resolve(part) is not { } def) return System.Array.Empty<CrewSeatView>();
        int count = CrewSeats.EffectiveLaunchCount(def, part);
        var seats = new CrewSeatView[count];
        for (int i = 0; i < count; i++)
        {
            // A seat with no stored name shows as empty text, which the blank-name allowance and
            // the placeholder cover.
            seats[i] = new CrewSeatView(CrewSpecies.ForSeat(part.CrewSpeciesCodes, i),
                CrewRoster.NameForSeat(part.CrewNames, i) ?? "", false, true);
        }
        return seats;
    }

    public void SetCount(int count) => _setCount(count);
    /// <summary>
    /// With no part, the current codes are passed as null.
    /// </summary>
    public void SetSpecies(int seat, string species) =>
        _setSpeciesCodes(CrewSpecies.WithSeat(_part()?.CrewSpeciesCodes, seat, species));
    public void Rename(int seat, string name) =>
        _setNames(CrewRoster.WithSeatName(_part()?.CrewNames, seat, name));
    public void SetSidearmDamage(int seat, bool on) { }
    public void ExitSeat(int seat) { }
}
