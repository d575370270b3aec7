/*
 * Builds a modal that sums up a vessel resting on its primary body: a safe badge, a facts grid,
 * the crew list and every flight log row, then the Keep Flying and Recover actions. The recovery
 * itself is left to the caller's callback. A non-null reason it returns is localized and shown in
 * the error label while the modal stays open, and null closes the modal. Mission time and log row
 * times are measured from the first log entry.
 */
using System;
using System.Collections.Generic;
using Godot;
using GarleZa.Core.Sim;

namespace GarleZa.UI;

public static class RecoveryDialog
{
    public static Control Open(Node parent, WorldState world, Vessel vessel, Func<Vessel, string?> recover)
    {
        var modal = UiModal.Open(parent, Loc.T("MISSION RECOVERY"));
        string body = Loc.T(vessel.PrimaryBody.DisplayName);
        modal.Content.AddChild(UiKit.StatusBadge(Loc.F("SAFE ON {0}", body.ToUpperInvariant()), AppTheme.Success));
        List<string> crewNames = CrewNames(vessel);
        var position = vessel.State.Position;
        // The polar angle of the position lies in -π..π, so (0, 5) gives π/2, and the body's ocean
        // test at that angle decides splashdown or landing.
        double bodyAngle = Math.Atan2(position.Y, position.X);
        string returnEvent = vessel.PrimaryBody.IsOceanAt(bodyAngle)
            ? Loc.F("{0} splashdown", body)
            : Loc.F("{0} landing", body);
        // An empty log gives 0. A first entry at 100 with SimTime 460 gives 360.
        double mission = vessel.FlightLog.Count > 0 ? world.SimTime - vessel.FlightLog[0].SimTime : 0;
        modal.Content.AddChild(UiKit.FactsGrid([
            (Loc.T("VESSEL"), vessel.Name),
            (Loc.T("RETURN"), returnEvent),
            (Loc.T("MISSION TIME"), FlightLogDialog.FormatElapsed(mission)),
            (Loc.T("LOGGED EVENTS"), vessel.FlightLog.Count.ToString()),
            (Loc.T("CREW RETURNED"), crewNames.Count.ToString())]));
        modal.Content.AddChild(UiKit.SectionLabel(Loc.T("RETURNED CREW")));
        string crewText = crewNames.Count == 0 ? Loc.T("Uncrewed vehicle") : string.Join("  ·  ", crewNames);
        modal.Content.AddChild(UiKit.BodyLabel(crewText, 12, crewNames.Count == 0 ? AppTheme.TextSecondary : AppTheme.TextPrimary));
        modal.Content.AddChild(UiKit.SectionLabel(Loc.T("MISSION LOG")));
        if (vessel.FlightLog.Count == 0)
            modal.Content.AddChild(UiKit.BodyLabel(Loc.T("No individual events were retained for this flight."), 12, AppTheme.TextSecondary));
        else
        {
            double launch = vessel.FlightLog[0].SimTime;
            for (int i = 0; i < vessel.FlightLog.Count; i++)
                modal.Content.AddChild(FlightLogDialog.BuildRow(vessel.FlightLog[i], launch));
        }
        var note = UiKit.BodyLabel(Loc.T("Recovery removes this vehicle from the world and opens the builder for your next launch."), 12, AppTheme.TextSecondary);
        modal.Content.AddChild(note);
        // The label starts hidden and empty and is only filled when recovery returns a reason.
        var error = UiKit.BodyLabel("", 12, AppTheme.DangerBright);
        error.Visible = false;
        modal.Content.AddChild(error);
        modal.AddAction(Loc.T("KEEP FLYING"), modal.Close);
        modal.AddAction(Loc.T("RECOVER"), () =>
        {
            string? reason = recover(vessel);
            if (reason is not null) { error.Text = Loc.T(reason); error.Visible = true; }
            else modal.Close();
        }, primary: true);
        return modal;
    }

    private static List<string> CrewNames(Vessel vessel)
    {
        var names = new List<string>();
        // An astronaut is listed under its own name, and only while its state exists and it is not
        // dead. Otherwise the list is empty and "Uncrewed vehicle" is shown.
        if (vessel.Kind == VesselKind.Astronaut)
        {
            var eva = vessel.State.Astronaut;
            if (eva is not null && !eva.IsDead) names.Add(vessel.Name);
            return names;
        }
        foreach ((string _, IReadOnlyList<CrewMember> crew) in vessel.State.CrewByPart)
            for (int i = 0; i < crew.Count; i++) names.Add(crew[i].Name);
        // Ordinal sorting keeps the crew order independent of the order parts are enumerated.
        names.Sort(StringComparer.Ordinal);
        return names;
    }
}
