/*
 * Backs the crew manager for one cabin in flight with a list of seated crew that is copied once at
 * construction, so later boarding or leaving is not reflected here. Seats rebuilds its views on
 * every call and asks the supplied callbacks about edit and exit permission for each member. Edits
 * update the local copy first, so the next Seats call shows them, and are then sent through the
 * command queue.
 */
using System;
using System.Collections.Generic;
using Godot;
using GarleZa.Core.Sim;

namespace GarleZa.UI;

/// <summary>Crew manager source for a cabin in flight. It lists the crew seated in the cabin, sends renames and
/// sidearm damage changes through the crew command queue, and lets a member leave the seat.</summary>
public sealed class FlightCrewSource : ICrewManagerSource
{
    private readonly CrewCommandQueue _queue;
    private readonly List<CrewMember> _members;
    private readonly Func<string, bool> _canEdit;
    private readonly Func<string, (bool Allowed, string Reason)> _exitState;
    private readonly Action<string> _exit;
    /// <summary>
    /// This does nothing until Attach supplies the real close action, so ExitSeat can be called
    /// before attachment.
    /// </summary>
    private Action _close = () => { };

    public FlightCrewSource(Node host, WorldState world, Simulator sim, Vessel vessel, string cabinId, string cabinName,
                            int capacity, Func<string, bool> canEdit, Func<string, (bool, string)> exitState, Action<string> exit)
    {
        _queue = CrewCommandQueue.For(host, sim);
        _members = new List<CrewMember>(CrewRoster.Seated(vessel.State, cabinId));
        CabinName = cabinName;
        Capacity = capacity;
        _canEdit = canEdit;
        _exitState = exitState;
        _exit = exit;
        // Notice stays null when weapon damage is allowed, which leaves no notice to show.
        Notice = WeaponResolver.DamageAllowed(world) ? null : Loc.T("Weapon damage is off in this shared world. The host can allow it in the pause menu.");
    }

    public string CabinName { get; }
    public string Heading => Loc.T("Aboard");
    public int Capacity { get; }
    public bool CanChangeCount => false;       // who is aboard is decided by boarding, not here
    public bool ShowsIdentity => true;
    public bool AllowBlankName => false;
    public string NamePlaceholder => Loc.T("Crew name");
    public string? Notice { get; }

    public void Attach(Action close) => _close = close;

    public IReadOnlyList<CrewSeatView> Seats()
    {
        var views = new CrewSeatView[_members.Count];
        for (var i = 0; i < views.Length; i++)
        {
            var m = _members[i];
            var (allowed, reason) = _exitState(m.Id);
            views[i] = new CrewSeatView(m.Species, m.Name, m.SidearmDamage, _canEdit(m.Id), Loc.T("Another player's crew"),
                                        Loc.T("EVA"), allowed, reason);
        }
        return views;
    }

    /// <summary>
    /// Ignored, because CanChangeCount is false.
    /// </summary>
    public void SetCount(int count) { }

    public void Rename(int seat, string name)
    {
        // seat indexes the constructor's snapshot, in the same order that Seats returns, and must
        // be in range.
        _members[seat] = _members[seat] with { Name = name };
        _queue.Rename(_members[seat].Id, name);
    }

    public void SetSidearmDamage(int seat, bool on)
    {
        _members[seat] = _members[seat] with { SidearmDamage = on };
        _queue.SetSidearmDamage(_members[seat].Id, on);
    }

    public void ExitSeat(int seat)
    {
        // The exit callback runs before the panel closes, and the member is not removed from the
        // local list.
        _exit(_members[seat].Id);
        _close();
    }
}
