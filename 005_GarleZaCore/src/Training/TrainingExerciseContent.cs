/*
 * Builds the mission definitions for the hands-on training lessons and adapts one archived mission
 * for training use. Lessons yields each lesson through Lesson, which wraps the given phases into
 * an isolated scenario mission whose objective list is the phases' objectives flattened in phase
 * order. BuilderLesson starts from the same result and turns it into a guided build with no
 * scenario. Phase and BuilderPhase pair every objective with exactly one guidance step, and
 * Milestone fills in the milestone objective records they use. AdaptExisting is separate: it
 * passes any mission through TrainingCopy.Adapt and reshapes only the first spacewalk.
 */
using GarleZa.Core.Missions;
using GarleZa.Core.Rocket.Parts;

namespace GarleZa.Core.Training;

/// <summary>
/// Data for the hands-on exercises: EVA repair, mechanisms, automation,
/// advanced building, colonies and interstellar flight. Each exercise is a
/// lesson with its own scenario, phases and guidance steps.
/// </summary>
public static class TrainingExerciseContent
{
  /// <summary>
  /// The EVA repair lesson's battery milestone targets this id. The same text is also written out
  /// by hand in that phase's focus key "vessel:eva-origin", so renaming the constant means updating
  /// that string as well.
  /// </summary>
  public const string EvaWorkshopCraftId = "eva-origin";

  public const int EvaWorkshopStartingBatteries = 1;

  /// <summary>
  /// The first spacewalk from the Chapter 3 archive. Only its exit and
  /// transfer phases are kept, and its objectives are rebuilt from them.
  /// </summary>
  public static MissionDef AdaptExisting(MissionDef source)
  {
    // Every source goes through TrainingCopy.Adapt first, so even a mission that is not reshaped
    // below comes back in its adapted form, not as the original instance.
    source = TrainingCopy.Adapt(source);
    // Only this one id is reshaped; for any other mission the adapted copy is the whole result.
    if (source.Id != "first_eva")
    {
      return source;
    }

    // Where keeps the source's phase order. If neither an "exit" nor a "transfer" phase exists,
    // both the phases and the objectives end up as empty arrays.
    var approach = source.Phases
      .Where(phase => phase.Id is "exit" or "transfer")
      .ToArray();
    // Objectives are rebuilt from the kept phases only, so objectives that belong to dropped
    // phases disappear along with them.
    var objectives = approach.SelectMany(phase => phase.Objectives).ToArray();
    return new MissionDef(source)
    {
      Title = Loc.Mark("Your first spacewalk"),
      Summary = Loc.Mark(
        "Target the other capsule, cross a short gap with suit RCS, and board safely."),
      EstimatedMinutes = 5,
      // The phases changed, so a save of the previous version must not
      // resume into this one.
      ScenarioVersion = source.ScenarioVersion + 1,
      Phases = approach,
      Objectives = objectives,
    };
  }

  /// <summary>
  /// An iterator, so nothing is built until the caller enumerates it. Each pass creates fresh
  /// lesson, mission and phase objects, and yields them in the order written here.
  /// </summary>
  public static IEnumerable<TrainingLesson> Lessons()
  {
    // Phase order matters: the build milestone follows the exit, so the battery is added during
    // the EVA. Its threshold of 1 paired with the target craft id says one battery on that
    // capsule.
    yield return Lesson(
      "training_eva_repair",
      Loc.Mark("Repair from a spacesuit"),
      "construction",
      4,
      Loc.Mark("Leave the capsule and add a battery to it with BUILD during an EVA."),
      Phase(
        "exit",
        Loc.Mark("Leave the workshop capsule"),
        new EvaExitObjective { Id = "exit" },
        Loc.Mark("Select the workshop capsule, open CREW, and send its astronaut outside. Stay beside the hull."),
        "active-part:pod"),
      Phase(
        "build",
        Loc.Mark("Add a battery"),
        Milestone(
          "build",
          TrainingMilestone.BatteryAdded,
          Loc.Mark("Build a new battery onto the workshop capsule"),
          EvaWorkshopCraftId,
          1d),
        Loc.Mark("Open BUILD beside the capsule. Choose a battery from the parts list and place it against a free hull edge within reach, then choose CONFIRM BUILD. Nothing is built until you confirm; the supply crate floating nearby pays for its materials."),
        "vessel:eva-origin"));

    // Both milestones target "piston". The thresholds follow their labels: at least 0.9 m for the
    // extension, and within 0.05 m of the starting length for the return.
    yield return Lesson(
      "training_piston",
      Loc.Mark("Extend and retract a piston"),
      "mechanisms",
      3,
      Loc.Mark("Move a powered piston through its stroke, then bring its platform back to the built position."),
      Phase(
        "extend",
        Loc.Mark("Extend the piston"),
        Milestone(
          "extend",
          TrainingMilestone.PistonExtended,
          Loc.Mark("Extend the piston by at least 0.9 m"),
          "piston",
          0.9),
        Loc.Mark("Select the piston to extend it. Its powered head carries the platform along the joint; selecting it while moving stops it."),
        "active-part:piston"),
      Phase(
        "retract",
        Loc.Mark("Retract the platform"),
        Milestone(
          "retract",
          TrainingMilestone.PistonRetracted,
          Loc.Mark("Retract to within 0.05 m of the starting length"),
          "piston",
          0.05),
        Loc.Mark("Wait for the piston to stop at full extension, then select it again to retract. The platform must remain attached."),
        "active-part:piston"));

    // The two thresholds equal 15 and 5 degrees written in radians (15 × π / 180 ≈ 0.2618, 5 × π /
    // 180 ≈ 0.0873), which matches what each label states.
    yield return Lesson(
      "training_joint",
      Loc.Mark("Move an articulated arm"),
      "mechanisms",
      3,
      Loc.Mark("Move a powered hinge with its separate joint controls, then return the arm to its starting angle."),
      Phase(
        "turn",
        Loc.Mark("Move the arm"),
        Milestone(
          "turn",
          TrainingMilestone.JointTurned,
          Loc.Mark("Turn the hinge at least 15 degrees"),
          "joint",
          0.2617993877991494),
        Loc.Mark("The hinge is selected. Hold an arrow beside JOINT at the bottom of the screen to turn its powered arm by at least 15 degrees. The ordinary ship rotation controls turn the whole craft."),
        "active-part:joint"),
      Phase(
        "return",
        Loc.Mark("Bring the arm back"),
        Milestone(
          "return",
          TrainingMilestone.JointReturned,
          Loc.Mark("Return the hinge within 5 degrees of its starting angle"),
          "joint",
          0.08726646259971647),
        Loc.Mark("Hold the opposite JOINT arrow until the arm is within 5 degrees of its starting angle, then release. Select the hinge again to finish controlling it."),
        "active-part:joint"));

    // These milestones take no target or threshold, so Milestone stores null and 0.
    yield return Lesson(
      "training_grabber",
      Loc.Mark("Release and capture"),
      "mechanisms",
      3,
      Loc.Mark("Release a captured asteroid, then close the grabber to capture it again at low speed."),
      Phase(
        "release",
        Loc.Mark("Release the asteroid"),
        Milestone("release", TrainingMilestone.GrabReleased, Loc.Mark("Release the captured asteroid")),
        Loc.Mark("The supplied pusher starts gripping a small asteroid. Select its grabber to release. Keep relative speed low and avoid firing the engine."),
        "active-part:grab"),
      Phase(
        "capture",
        Loc.Mark("Capture it again"),
        Milestone("capture", TrainingMilestone.GrabCaptured, Loc.Mark("Capture the nearby asteroid again")),
        Loc.Mark("Toggle the grabber again while it still touches the asteroid. A real attachment joins the bodies; an open grabber or a distant target does not count."),
        "active-part:grab"));

    // The thresholds are passed by name with no target. That gives 16 for the pay-out and 8 for
    // the reel-in, matching the metres in the labels.
    yield return Lesson(
      "training_winch",
      Loc.Mark("Work a tether"),
      "mechanisms",
      3,
      Loc.Mark("Pay out a powered winch, then reel the tethered hook back toward its tug."),
      Phase(
        "out",
        Loc.Mark("Pay out cable"),
        Milestone("out", TrainingMilestone.WinchPaidOut, Loc.Mark("Pay out at least 16 m of cable"), threshold: 16d),
        Loc.Mark("Select the tug's winch and choose PAY OUT. Watch cable length and battery charge; stop after 16 m."),
        "active-part:winch"),
      Phase(
        "in",
        Loc.Mark("Reel the hook back"),
        Milestone("in", TrainingMilestone.WinchReeledIn, Loc.Mark("Reel the cable back below 8 m"), threshold: 8d),
        Loc.Mark("Select REEL IN. The motor pulls the hook toward the tug and slows its approach. Stop below 8 m; DETACH releases the tether and needs a restart."),
        "active-part:winch"));

    // The focus "sas" is one of the three keys that Phase maps to a HUD control instead of a live
    // training control.
    yield return Lesson(
      "training_automation",
      Loc.Mark("Run a small flight program"),
      "automation",
      3,
      Loc.Mark("Run a supplied pointing command, then stop the program and take control back."),
      Phase(
        "run",
        Loc.Mark("Run the pointing procedure"),
        Milestone("run", TrainingMilestone.ProgramRan, Loc.Mark("Press POINT to run the pointing procedure")),
        Loc.Mark("Open AUTOMATION in the data panel. Press POINT on the supplied program. Its event sets SAS and writes a log entry; watch the ship turn."),
        "sas"),
      Phase(
        "take_over",
        Loc.Mark("Take control back"),
        Milestone("take_over", TrainingMilestone.ProgramTakenOver, Loc.Mark("Stop the program with TAKE OVER")),
        Loc.Mark("In AUTOMATION, choose TAKE OVER and confirm. The program stops, releasing its held controls so you can fly manually. PAUSE only suspends it and does not finish this exercise."),
        "sas"));

    // BuilderPhase always focuses the "transform" builder control. This lesson and the livery
    // lesson below therefore open in the builder instead of a scenario.
    yield return BuilderLesson(
      "training_precision",
      Loc.Mark("Precision and rotated groups"),
      5,
      Loc.Mark("Move a part off the main grid and turn a selected group on its own orientation frame."),
      BuilderPhase(
        "precision",
        Loc.Mark("Make a precise placement"),
        TrainingMilestone.PrecisePlacement,
        Loc.Mark("Choose a small placement step, select a part, and move it slightly off its whole-cell position. Keep it touching the craft so it stays attached.")),
      BuilderPhase(
        "frame",
        Loc.Mark("Rotate a group"),
        TrainingMilestone.RotatedFrame,
        Loc.Mark("Select a connected section and use TRANSFORM to rotate it by a nonzero angle. The section keeps its own grid. Check the joint to the rest of the craft before launching.")));

    yield return BuilderLesson(
      "training_livery",
      Loc.Mark("Paint and decals"),
      4,
      Loc.Mark("Give the supplied tank a colour, add a decal, then inspect the result in flight."),
      BuilderPhase(
        "paint",
        Loc.Mark("Paint the tank"),
        TrainingMilestone.CustomPaint,
        Loc.Mark("Select the tank, open PART SETTINGS and choose a paint colour. Its appearance is separate from the rocket's physics.")),
      BuilderPhase(
        "decal",
        Loc.Mark("Place a decal"),
        TrainingMilestone.DecalPlaced,
        Loc.Mark("Open the decal editor, choose a decal and place it on the hull. Use TRANSFORM to move, rotate or resize it, then launch to inspect your livery.")));

    yield return Lesson(
      "training_colony",
      Loc.Mark("Survey and mine"),
      "colonies",
      5,
      Loc.Mark("Deploy a supplied lunar mining rig, discover its deposit and store the first extracted metal."),
      Phase(
        "survey",
        Loc.Mark("Start the mining rig"),
        Milestone("survey", TrainingMilestone.SurveyComplete, Loc.Mark("Discover the resource beneath the rig"), "moon"),
        Loc.Mark("Select the mining rig and deploy it. It stands on a real lunar resource region, with a connected battery and warehouse supplied. Open the map's resource information to inspect the discovery."),
        "active-part:rig"),
      Phase(
        "produce",
        Loc.Mark("Store mined metal"),
        Milestone("produce", TrainingMilestone.MaterialsProduced, Loc.Mark("Store at least 1 kg of mined metal"), "moon", 1d),
        Loc.Mark("Keep the rig deployed and powered. Its output goes into finite local storage; the warehouse must have space. Watch stock increase instead of spending an unlimited mining budget."),
        "active-part:rig"));

    // TrainingLesson.AllowsAdditionalLaunches names this lesson's id directly, so it is the only
    // scenario lesson here that permits more launches.
    yield return Lesson(
      "training_colony_launch",
      Loc.Mark("Build at a colony"),
      "colonies",
      4,
      Loc.Mark("Use a supplied lunar pad and finite local stocks to manufacture a small probe."),
      Phase(
        "launch",
        Loc.Mark("Launch from the lunar pad"),
        Milestone("launch", TrainingMilestone.LocalLaunch, Loc.Mark("Manufacture and launch a craft from the Moon's colony pad"), "moon"),
        Loc.Mark("Open DATA and choose COLONY, then select the supplied launch pad to build there. Build a small uncrewed probe, review the local material cost, and LAUNCH. Stocks are charged for the new parts; a missing resource prevents launch."),
        "vessel:training-pad"));

    // The "map", "sas" and "warp" focus keys make every step in this lesson a HUD control step.
    // The last milestone has no target and keeps the default threshold of 0.
    yield return Lesson(
      "training_stellar_departure",
      Loc.Mark("Leave a star system"),
      "interstellar",
      8,
      Loc.Mark("Pick another star, fly the planned departure burn from Earth orbit and coast out of the Solar System."),
      Phase(
        "destination",
        Loc.Mark("Choose a destination"),
        Milestone("destination", TrainingMilestone.InterstellarDestinationChosen, Loc.Mark("Set Alpha Centauri as the destination"), "cns5-3627"),
        Loc.Mark("This fusion cruiser is parked in low Earth orbit. Open MAP and zoom out past the Solar System until the nearby stars appear. Tap Alpha Centauri, choose NAVIGATE and pick the 5 km/s cruise speed: the cheapest, and the quickest burn."),
        "map"),
      Phase(
        "burn",
        Loc.Mark("Burn onto the departure course"),
        Milestone("burn", TrainingMilestone.InterstellarOnCourse, Loc.Mark("Reach the course to Alpha Centauri and cut the engine"), "cns5-3627"),
        Loc.Mark("The best departure date can be months away. Tap COAST TO EVENT, or select Burn here on the map and choose Time warp here. Set SAS to MANEUVER, then throttle up. The fusion drive runs only at full power. As Δv nears 0, return to 1× warp and cut the throttle at 0; any small correction it then asks for is part of the burn."),
        "sas"),
      Phase(
        "departure",
        Loc.Mark("Cross into interstellar space"),
        Milestone("departure", TrainingMilestone.InterstellarDeparted, Loc.Mark("Cross the Sun's stellar boundary")),
        Loc.Mark("You are on course. Raise time warp: leaving the Sun's sphere of influence takes centuries, which high warp covers in seconds. The galaxy view then follows the same craft between stars."),
        "warp"));

    yield return Lesson(
      "training_stellar_arrival",
      Loc.Mark("Arrive at another star"),
      "interstellar",
      6,
      Loc.Mark("Brake a fast fusion cruiser in time to stop at Alpha Centauri instead of flying straight through."),
      Phase(
        "brake",
        Loc.Mark("Brake before the star"),
        Milestone("brake", TrainingMilestone.InterstellarSlowedForArrival, Loc.Mark("Slow down enough to stop at Alpha Centauri"), "cns5-3627"),
        Loc.Mark("This cruiser is closing on Alpha Centauri at 6% of light speed, too fast to stop there. Raise time warp: it drops back to normal at the brake point. Set SAS to MANEUVER, wait for the cruiser to turn around to the brake marker, then throttle up and keep warping. The drive cuts itself when braking is done."),
        "sas"),
      Phase(
        "arrival",
        Loc.Mark("Enter Alpha Centauri"),
        Milestone("arrival", TrainingMilestone.InterstellarArrived, Loc.Mark("Enter Alpha Centauri's star system"), "cns5-3627"),
        Loc.Mark("Slow enough to stay. Keep warping to coast into the system; the map switches to Alpha Centauri when you arrive."),
        "warp"));
  }

  /// <summary>
  /// The topic serves both as the lesson's topic and as the mission's chapter. The scenario id is
  /// the lesson id, and the objectives are taken from the phases in the order given.
  /// </summary>
  private static TrainingLesson Lesson(
    string id, string title, string topic, int minutes, string summary, params MissionPhaseDef[] phases) =>
    new()
    {
      TopicId = topic,
      Mission = new MissionDef
      {
        Id = id,
        Title = title,
        Summary = summary,
        ChapterId = topic,
        StartKind = MissionStartKind.Scenario,
        ScenarioId = id,
        ScenarioVersion = id switch
        {
          "training_stellar_arrival" => 3,
          "training_stellar_departure" or "training_colony_launch"
            or "training_automation" or "training_eva_repair" => 2,
          _ => 1,
        },
        WorldMode = MissionWorldMode.Isolated,
        EstimatedMinutes = minutes,
        AllowEva = true,
        Phases = phases,
        Objectives = phases.SelectMany(p => p.Objectives).ToArray(),
        CompleteFlavour = Loc.Mark("Lesson complete."),
        FailOnCrewDeath = true,
      },
    };

  private static TrainingLesson BuilderLesson(
    string id, string title, int minutes, string summary, params MissionPhaseDef[] phases)
  {
    // Going through Lesson keeps the shared defaults, such as isolation, EVA permission and
    // failure on crew death. The copy then overrides only the start kind and clears the scenario,
    // which makes TrainingLesson.StartsInBuilder true.
    var lesson = Lesson(id, title, "advanced_building", minutes, summary, phases);
    return new TrainingLesson
    {
      TopicId = lesson.TopicId,
      Mission = new MissionDef(lesson.Mission)
      {
        StartKind = MissionStartKind.GuidedBuild,
        ScenarioId = null,
      },
    };
  }

  /// <summary>
  /// The objective's label is the phase title. The single guidance step sets no completion key.
  /// </summary>
  private static MissionPhaseDef BuilderPhase(
    string id, string title, TrainingMilestone kind, string instruction) =>
    new()
    {
      Id = id,
      Title = title,
      Objectives = [Milestone(id, kind, title)],
      GuidanceSteps =
      [
        new GuidanceStepDef
        {
          // Concatenating an enum value gives its member name. For example, PrecisePlacement
          // yields the step id "training:PrecisePlacement", so two builder phases that share a
          // milestone kind would also share a step id.
          Id = "training:" + kind,
          Title = title,
          Body = instruction,
          FocusKind = GuidanceFocusKind.BuilderControl,
          FocusKey = "transform",
        },
      ],
    };

  /// <summary>
  /// Target and threshold default to null and 0 for milestones that need neither a specific object
  /// nor an amount.
  /// </summary>
  private static TrainingMilestoneObjective Milestone(
    string id, TrainingMilestone kind, string label, string? target = null, double threshold = 0d) =>
    new() { Id = id, Kind = kind, Label = label, TargetId = target, Threshold = threshold };

  private static MissionPhaseDef Phase(
    string id, string title, MissionObjective objective, string instruction, string focus) =>
    new()
    {
      Id = id,
      Title = title,
      Objectives = [objective],
      GuidanceSteps =
      [
        new GuidanceStepDef
        {
          // The step id is the phase id plus "_guide". The completion key is "objective:" plus the
          // objective's id, which ties the step to that objective.
          Id = id + "_guide",
          Title = title,
          Body = instruction,
          FocusKind = focus is "map" or "sas" or "warp"
            ? GuidanceFocusKind.HudControl
            : GuidanceFocusKind.TrainingLiveControl,
          FocusKey = focus,
          CompletionKey = "objective:" + objective.Id,
        },
      ],
    };
}
