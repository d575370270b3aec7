using GarleZa.Core.Missions;
using GarleZa.Core.Rocket.Parts;
using GarleZa.Core.Sim;

namespace GarleZa.Core.Training;

/// <summary>
/// Guidance for the parachute lesson while the craft cannot deploy its
/// parachute yet. It might be above the deployment ceiling, or too fast.
/// Instead of leaving the parachute step unreachable, the player is told
/// to coast until the craft is below the ceiling and slow enough. The
/// player may shorten the wait with time warp.
///
/// The limits come from the craft's own parachutes, so nothing here is
/// tied to a particular body or scenario.
/// </summary>
public static class TrainingDescentGuidance
{
  // Round the live limits DOWN to a fixed step before they reach the
  // hint text. Unrounded, the text would reword itself whenever the
  // limits moved slightly. Floored, not rounded, so the text never
  // promises the wait is already over while the real limit is still
  // below the shown one. 100 m and 10 m/s are small at the scales this
  // lesson flies at.
  private const double CeilingStep = 100d;

  private const double SpeedStep = 10d;

  // The step is rebuilt only when the rounded limits or the language
  // change.
  private static volatile CachedWait? _cached;

  private static GuidanceStepDef Wait(double ceiling, double speed)
  {
    // Read the cache once into a local, so the three key checks and the returned step all come
    // from the same record.
    var cached = _cached;
    if (cached is not null
      && cached.Ceiling == ceiling
      && cached.Speed == speed
      && cached.Language == Loc.Generation)
    {
      return cached.Step;
    }

    var char_limits = Loc.F("Keep ignition off. Coast over the top and let the atmosphere slow the craft. The parachute step returns once you are falling, below {0} and slower than {1:0} m/s.", MissionScaleText.FormatDistance(ceiling), speed);
    var time_warp = Loc.T("but everything happens faster: slow back down before you deploy.");
    var step = new GuidanceStepDef
    {
      Id = "training:wait-for-safe-descent",
      Title = Loc.T("Coast to safe descent"),
      Body = Loc.F("{0} If you like, shorten the wait with time warp, {1}", char_limits, time_warp),
      DesktopBody = Loc.F(
        "{0} If you like, shorten the wait with the warp keys at the top (or , and .), {1}",
        char_limits,
        time_warp),
      MobileBody = Loc.F(
        "{0} If you like, shorten the wait with the − and + warp control, {1}",
        char_limits,
        time_warp),
      FocusKind = GuidanceFocusKind.HudReadout,
      FocusKey = "altitude",
      Pinned = true,
    };
    // A whole new record replaces the old one, so a reader never pairs keys from one build with
    // another build's step. Two callers racing here both build the same text, and the last write
    // stays.
    _cached = new CachedWait(ceiling, speed, Loc.Generation, step);
    return step;
  }

  /// <summary>
  /// A waiting step for when the lesson's next open flight step is the
  /// parachute step and the craft carries a stowed parachute that cannot
  /// deploy yet. Returns null outside training, without an active vessel,
  /// when the next open flight step is a different one, or when no
  /// parachute needs to wait.
  /// </summary>
  public static GuidanceStepDef? WaitingStep(WorldState world, MissionDef lesson)
  {
    if (!world.Progression.IsTraining || !world.HasActiveVessel)
    {
      return null;
    }

    foreach (var phase in lesson.Phases)
    {
      foreach (var step in phase.GuidanceSteps)
      {
        // Steps already completed are passed over. So are steps whose focus kind lies outside
        // HudControl..TrainingLiveControl, a range that depends on the enum's declared order.
        var advancable = world.FlightGuidanceCompletedStepIds.Contains(step.Id)
          || step.FocusKind is not (>= GuidanceFocusKind.HudControl
            and <= GuidanceFocusKind.TrainingLiveControl);
        if (!advancable)
        {
          // Only the first open flight step is examined: whatever it is, the search ends here.
          // CompletionKey wins over FocusKey when both are set.
          return (step.CompletionKey ?? step.FocusKey) == "parachute_semi"
            && MustWait(world.ActiveVessel, out var ceiling, out var speedLimit)
              ? Wait(ceiling, speedLimit)
              : null;
        }
      }
    }

    return null;
  }

  // The craft must wait when none of its parachutes is open, at least
  // one is still stowed, and no stowed parachute could deploy right now.
  // The limits handed back are the loosest among the stowed parachutes,
  // floored to the display steps.
  private static bool MustWait(Vessel craft, out double ceiling, out double speedLimit)
  {
    // Out values must be set on every path, and they are 0 whenever the result is false.
    ceiling = 0d;
    speedLimit = 0d;
    if (craft.Blueprint is not { } blueprint)
    {
      return false;
    }

    var position = craft.State.Position;
    // On airless bodies, height is the distance from the centre minus the contact radius at the
    // craft's angle in the X-Y plane. Bodies with gas report their own altitude.
    var height = craft.PrimaryBody.Gas is null
      ? position.Length - craft.PrimaryBody.ContactRadiusAt(Math.Atan2(position.Y, position.X))
      : craft.PrimaryBody.AtmosphereAltitudeAt(position);
    var speed = craft.State.Velocity.Length;
    // Negative radial velocity means falling. Zero, at the top of the arc, counts as not
    // descending.
    var descending = craft.State.Velocity.Dot(position) < 0d;

    var any_waiting = false;
    foreach (var part in blueprint.Parts)
    {
      var definition = PartCatalog.Resolve(part);
      if (definition?.Parachute is null)
      {
        continue;
      }

      var state = ParachuteResolver.StateOf(craft, part.InstanceId);
      // One open parachute ends the wait at once, whatever was seen before it.
      if (ParachuteStates.IsOpen(state))
      {
        return false;
      }

      if (state != ParachuteState.Stowed)
      {
        continue;
      }

      any_waiting = true;
      var envelope = ParachuteEnvelope.Evaluate(craft, part, definition, full: false);
      // Example: stowed ceilings of 2,350 m and 1,980 m floor to 2,300 and 1,900, and the larger,
      // 2,300, is handed back. Limits are gathered even while climbing or out of air, so the hint
      // can always name them.
      ceiling = Math.Max(ceiling, Math.Floor(envelope.CeilingAgl / CeilingStep) * CeilingStep);
      speedLimit = Math.Max(
        speedLimit,
        Math.Floor(envelope.MaximumSpeed / SpeedStep) * SpeedStep);
      if (!descending || !envelope.HasAir)
      {
        continue;
      }

      // This compares against the raw limits, not the floored ones. A craft slower than the
      // parachute's minimum is also outside.
      if (height <= envelope.CeilingAgl && speed <= envelope.MaximumSpeed
        && speed >= definition.ParachuteMinDeploySpeed)
      {
        // Already inside the envelope: the parachute step's own text
        // applies and tells the player to press the button here.
        return false;
      }
    }

    // True only when some parachute is stowed and none of them fits its envelope now.
    return any_waiting;
  }

  private sealed record CachedWait(double Ceiling, double Speed, int Language, GuidanceStepDef Step);
}
