/*
 * Mirrors the world's rails hazard alerts into an alert stack every frame, removing entries for
 * vessels that left the alert set and re-pushing each active alert with fresh text. Action chips
 * are built only when an entry is first created: Forget mutes the vessel's hazard alerts, and a
 * second chip either switches to the vessel or makes it the navigation target, as the selection
 * policies allow. Both actions report persistent changes through PersistentWorldChanged.
 */
using System.Collections.Generic;
using Godot;
using GarleZa.Core.Sim;
using GarleZa.Engine;

namespace GarleZa.UI;

public partial class RailsHazardAlertOverlay : Node
{
    private const string IdPrefix = "rails-hazard:";

    /// <summary>
    /// Holds the unprefixed vessel ids that currently have a stack entry, so entries gone from the
    /// world can be found and removed.
    /// </summary>
    private readonly List<string> _seen = new();

    public AlertStack Stack;

    public WorldState World;
    public System.Func<Vessel, bool> SwitchRequested;
    public System.Action PersistentWorldChanged;

    public override void _Ready()
    {
        // Always processing keeps alerts updating while the tree is paused.
        ProcessMode = ProcessModeEnum.Always;
    }

    public override void _Process(double delta)
    {
        if (World == null || Stack == null) return;
        var active = World.RailsHazardAlerts;
        // Walking backwards lets RemoveAt drop items without skipping entries not yet visited.
        for (var i = _seen.Count - 1; i >= 0; i--)
        {
            var id = _seen[i];
            if (active.ContainsKey(id)) continue;
            Stack.Remove(IdPrefix + id);
            _seen.RemoveAt(i);
        }

        foreach (var (vesselId, alert) in active)
        {
            var stackId = IdPrefix + vesselId;
            AlertStack.ChipAction[] chips = null;
            // Chips are built only for a new entry, and on later frames the entry is re-pushed
            // with null chips.
            if (!Stack.Has(stackId))
            {
                var capturedId = vesselId;
                var vessel = World.ById(vesselId);
                var actions = new List<AlertStack.ChipAction>
                {
                    new(Loc.T("Forget"), () => OnForget(capturedId)),
                };
                var canActivate = vessel != null && VesselKindPolicy.IsControllable(vessel)
                    && ActiveVesselSelectionPolicy.Evaluate(World, vessel).Allowed;
                // Navigate is offered only when switching is not allowed, so at most one follow
                // chip appears.
                var canTarget = vessel != null && !canActivate
                    && NavigationTargetPolicy.Evaluate(World, World.ActiveVessel, vessel).Allowed;
                if (vessel != null && (canActivate || canTarget))
                {
                    var actionLabel = canActivate ? Loc.T("Switch to") : Loc.T("Navigate");
                    actions.Add(new AlertStack.ChipAction(actionLabel, () => OnFollow(capturedId)));
                }
                chips = actions.ToArray();
            }
            Stack.Push(stackId, FormatLine(alert), AppTheme.WarningBright, null, chips);
            if (!_seen.Contains(vesselId)) _seen.Add(vesselId);
        }
    }

    private void OnForget(string vesselId)
    {
        if (World == null) return;
        var target = World.ById(vesselId);
        if (target == null) return;
        target.HazardAlertsMuted = true;
        PersistentWorldChanged?.Invoke();
    }

    private void OnFollow(string vesselId)
    {
        if (World == null) return;
        var target = World.ById(vesselId);
        if (target == null) return;
        // The policies are checked again at click time because the world may have changed since
        // the chip was built. A target that cannot be switched to is set as the nav target
        // instead.
        if (!VesselKindPolicy.IsControllable(target) || !ActiveVesselSelectionPolicy.Evaluate(World, target).Allowed)
        {
            if (World.TrySetNavTargetVessel(vesselId))
            {
                NavigationUiRequests.ShowTarget(World);
                PersistentWorldChanged?.Invoke();
            }
            return;
        }
        // Prefer the app's switch path; the world setter is only the fallback
        // when no handler is attached.
        bool accepted = SwitchRequested?.Invoke(target) ?? World.TrySetActiveVessel(vesselId);
        if (accepted)
            PersistentWorldChanged?.Invoke();
    }

    /// <summary>One-line alert text: vessel name first, then the hazard.</summary>
    private static string FormatLine(RailsHazardAlert alert) =>
        alert.Kind switch
        {
            RailsHazardKind.Atmosphere => Loc.F("{0}: entering {1} atmosphere", alert.VesselName, alert.BodyName),
            RailsHazardKind.Impact => Loc.F("{0}: {1} impact trajectory", alert.VesselName, alert.BodyName),
            _ => Loc.F("{0}: hazard", alert.VesselName),
        };
}
