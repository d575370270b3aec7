namespace GarleZa.Core.Sim;

/// <summary>
/// "Clip through": a living astronaut may switch off its collision with craft so it can move
/// through a hull, and switch it back on once it stands clear. A clipped suit blocks nothing and
/// nothing blocks it; the world keeps the ids of clipped suits so contact checks can skip them cheaply.
/// </summary>
public static class AstronautClipResolver
{
    /// <summary>What a toggle would do now: nothing to toggle, clip, unclip, or an unclip refused while inside a craft.</summary>
    public enum ToggleResult { None, Clip, Unclip, Refused }

    /// <summary>Craft farther than this from the suit are not tested for overlap (m).</summary>
    private const double OverlapSearchMetres = 200.0;

    public static bool IsClipped(Vessel vessel) => vessel.State.Astronaut is { Clipped: true };

    /// <summary>Contacts between the two vessels are skipped when either is a clipped suit.</summary>
    public static bool PassesThrough(WorldState world, string vesselA, string vesselB)
        => world.ClippedSuitIds.Contains(vesselA) || world.ClippedSuitIds.Contains(vesselB);

    /// <summary>The suit overlaps some craft now, so switching collision back on would trap it.</summary>
    public static bool OverlapsCraft(WorldState world, Vessel suit)
    {
        foreach (var other in world.Vessels)
        {
            if (ReferenceEquals(other, suit) || other.Kind == VesselKind.Astronaut || other.Blueprint is null
                || !ReferenceEquals(other.PrimaryBody, suit.PrimaryBody)) continue;
            if ((other.State.Position - suit.State.Position).Length > OverlapSearchMetres) continue;
            if (OrbitalContactResolver.OverlapsNow(suit, other, 0.0)) return true;
        }
        return false;
    }

    public static ToggleResult Preview(WorldState world, Vessel vessel)
    {
        if (vessel.Kind != VesselKind.Astronaut || vessel.State.Astronaut is not { IsDead: false } suit)
            return ToggleResult.None;
        if (!suit.Clipped) return ToggleResult.Clip;
        return OverlapsCraft(world, vessel) ? ToggleResult.Refused : ToggleResult.Unclip;
    }

    /// <summary>Switches the suit's clip state where <see cref="Preview"/> allows it; returns what was done.</summary>
    public static ToggleResult Toggle(WorldState world, Vessel vessel)
    {
        var result = Preview(world, vessel);
        var suit = vessel.State.Astronaut;
        if (result == ToggleResult.Clip)
        {
            suit.Clipped = true;
            if (!world.ClippedSuitIds.Contains(vessel.Id)) world.ClippedSuitIds.Add(vessel.Id);
        }
        else if (result == ToggleResult.Unclip)
        {
            suit.Clipped = false;
            world.ClippedSuitIds.Remove(vessel.Id);
        }
        return result;
    }
}
