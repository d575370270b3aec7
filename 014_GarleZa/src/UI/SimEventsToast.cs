/*
 * Turns each frame's new sim events into short toast lines on an alert stack and plays the
 * matching UI sounds. _Process asks the event cursor where the unread events start. It makes
 * several counting passes over that range to decide which events merge into one summary line or
 * hide another line. It then walks the range again, formats each remaining event through
 * FormatLine, pushes it via PushLine, and finally pushes the merged lines. FormatLine returns null
 * for anything that should stay silent, and many of its cases play a sound while formatting, so it
 * should run only once per shown event. Star-pass lines keep a short running tally across frames
 * in instance fields.
 */
using Godot;
using GarleZa.Core.Bodies;
using GarleZa.Core.Career;
using GarleZa.Core.Colony;
using GarleZa.Core.Galaxy;
using GarleZa.Core.Missions;
using GarleZa.Core.Rocket.Parts;
using GarleZa.Core.Sim;
using GarleZa.Core.Training;
using GarleZa.Engine;
using GarleZa.Engine.Audio;
using GarleZa.Mods;

namespace GarleZa.UI;

/// <summary>
/// Turns the sim's one-shot events into toasts on the shared alert stack, naming bodies through the
/// loaded solar system and colouring lines with the app theme.
/// </summary>
public partial class SimEventsToast : Node
{
    /// <summary>
    /// Lifetime in seconds handed to the stack for ordinary lines; PushLine falls back to it when
    /// no duration is given.
    /// </summary>
    const float ToastSeconds = 3f;

    /// <summary>
    /// Keeps the reading position in World.SimEvents between frames; _Process only formats from the
    /// index it reports, so earlier events are not toasted again.
    /// </summary>
    readonly SimEventCursor _eventCursor = new();
    /// <summary>
    /// Appended to every id built by NextId and only ever incremented, so each pushed line gets a
    /// distinct id for the life of this node.
    /// </summary>
    int _nextToastId;

    /// <summary>
    /// Used only by Announce, two seconds longer than ToastSeconds.
    /// </summary>
    const float AnnounceSeconds = 5f;

    // Star passes in quick succession speak one running line instead of one line each.
    const string PassingToastId = "star-passing";
    /// <summary>
    /// Shared by the close-pass line and the warp-restored line, unlike the per-push ids from
    /// NextId.
    /// </summary>
    const string FlybyToastId = "star-flyby";
    /// <summary>
    /// First star of the current passing run; replaced only when a new run starts.
    /// </summary>
    string _passingFirst = "";
    /// <summary>
    /// Number of non-close passes in the current run, including the first, fed to PassingLine.
    /// </summary>
    int _passingCount;
    /// <summary>
    /// Tick time in milliseconds after which the next pass opens a fresh run; it starts at zero, so
    /// the very first pass always opens one.
    /// </summary>
    ulong _passingUntilMs;

    /// <summary>
    /// Must be set, together with Stack, before _Process does any work; while either is null every
    /// frame is skipped.
    /// </summary>
    public WorldState? World { get; set; }

    public AlertStack? Stack { get; set; }

    /// <summary>
    /// Tint for neutral information lines.
    /// </summary>
    static UiColor InfoTint => AppTheme.TextOnArtwork;

    /// <summary>
    /// Every line pushed through <see cref="PushLine"/> is handed here with its tint as it appears.
    /// </summary>
    public Action<string, UiColor>? LineShown { get; set; }

    /// <summary>
    /// Processing always, so events keep turning into toasts while the scene tree is paused.
    /// </summary>
    public override void _Ready() => ProcessMode = ProcessModeEnum.Always;

    /// <summary>Shows a line directly. Used for things that never pass through the sim's event log.</summary>
    public void Show(string text, UiColor? tint = null)
    {
        // Pushes straight to the stack instead of through PushLine, so LineShown is not told about
        // these lines; with no tint given the caution colour is used.
        if (Stack is null) return;
        Stack.Push(NextId("manual"), text, tint ?? AppTheme.Caution, ToastSeconds);
    }

    /// <summary>
    /// An announcement that stays up longer than an ordinary toast. Distinct id per call so a fresh
    /// pulse reads as new.
    /// </summary>
    public void Announce(string text, bool caution)
    {
        if (Stack is null) return;
        // Goes through PushLine, so unlike Show it reaches LineShown; caution picks the caution
        // colour, otherwise the success colour.
        PushLine(NextId("announce"), text, caution ? AppTheme.Caution : AppTheme.Success, AnnounceSeconds);
    }

    /// <summary>
    /// Runs in three phases in this order: counting passes, the per-event loop, then the merged
    /// lines, so every suppression flag is known before any single line is pushed.
    /// </summary>
    public override void _Process(double delta)
    {
        if (World is null || Stack is null) return;
        // Events from this index to the end of World.SimEvents make up this frame's batch.
        int from = _eventCursor.ReadFrom(World);
        // Nothing unread, so no sounds and no lines this frame.
        if (from == World.SimEvents.Count) return;

        // A main story mission completing this frame carries the news; the unlock list would repeat it.
        bool suppressUnlockToast = World.Progression.IsStory && HasMainStoryCompletionThisFrame();
        // A discovery this frame already speaks for the landing; the landing milestone must not repeat it.
        bool hasDiscoveryThisFrame = false;
        // This scan starts at index zero rather than at from, so it looks over the whole event
        // list.
        for (int k = 0; k < World.SimEvents.Count; k++)
        {
            if (World.SimEvents[k] is DiscoveryCompletedEvent) { hasDiscoveryThisFrame = true; break; }
        }

        // Two or more crew lost in one frame collapse to a single crew-lost line below; a lone loss
        // keeps the name+cause line. Counted before the loop so the suppression is order-independent.
        int crewDiedCount = 0;
        // Example: three CrewDiedEvent in the batch give crewDiedCount 3, so the per-crew lines
        // are skipped and one "3 crew lost" line is pushed after the main loop.
        for (int k = from; k < World.SimEvents.Count; k++)
        {
            if (World.SimEvents[k] is CrewDiedEvent) crewDiedCount++;
        }
        bool suppressCrewDiedLines = crewDiedCount > 1;

        // Several separations of the active ship in one frame collapse into one "Stage separated" line.
        int separatorEventCount = 0;
        int radialEventCount = 0;
        for (int k = from; k < World.SimEvents.Count; k++)
        {
            SimEvent ev = World.SimEvents[k];
            // Active separations are split by sound into radial separators and all other
            // separators; fairing staging sounds are left out because fairings keep their own
            // "Fairing jettisoned" line.
            if (ev is StageSeparatedEvent sep && sep.WasActive) { if (sep.IsRadialSeparator) radialEventCount += 1; else separatorEventCount += 1; }
            else if (ev is StagingHeardEvent stagingHeard && stagingHeard.WasActive && stagingHeard.Kind != StagingSoundKind.Fairing) { if (stagingHeard.Kind == StagingSoundKind.RadialSeparator) radialEventCount += 1; else separatorEventCount += 1; }
        }
        // Example: one radial decoupler and one stage separator give 1 + 1 = 2, so both single
        // lines are dropped, each sound plays once and one "Stage separated" line is pushed; with
        // exactly one event the flag stays false and FormatLine handles it as usual.
        bool suppressStageLines = separatorEventCount + radialEventCount > 1;

        // The same piston releasing more than once in a frame counts once; a different piston
        // releasing in the same frame still counts.
        int armReleasedCount = 0;
        for (int k = from; k < World.SimEvents.Count; k++)
        {
            if (World.SimEvents[k] is PistonDetachedEvent armReleased && armReleased.WasActive)
            {
                bool alreadyClaimed = false;
                // Looks back over earlier events in the batch for an active release with the same
                // PistonInstanceId, so only the first occurrence counts. Example: releases of
                // pistons A, A, B give armReleasedCount 2, shown as "2 arms released".
                for (int earlier = from; earlier < k && !alreadyClaimed; earlier++)
                {
                    alreadyClaimed = World.SimEvents[earlier] is PistonDetachedEvent other && other.WasActive && other.PistonInstanceId == armReleased.PistonInstanceId;
                }
                if (!alreadyClaimed) armReleasedCount += 1;
            }
        }

        // Collected first so a frame carrying several passes speaks ONE combined line. A close pass
        // reads as its own line.
        string? firstStar = null, closeStar = null;
        int passingExtra = 0;
        for (int k = from; k < World.SimEvents.Count; k++)
        {
            if (World.SimEvents[k] is StarPassedEvent sp)
            {
                // Close passes stay out of the running count; if several arrive in one batch, the
                // last one's star name is used.
                if (sp.ClosePass) { closeStar = sp.StarName; continue; }
                // The run is headed by the first non-close star of the batch.
                firstStar ??= sp.StarName;
                passingExtra += 1;
            }
        }

        // A weld this frame already says what happened to its vessel's parts; ore regions found this
        // frame are counted for one combined line below.
        string? weldedVesselId = null;
        // Counts reveals made by any method other than sampling; the last one seen is kept for the
        // single-reveal wording.
        int depositRevealedCount = 0;
        DepositRevealedEvent? depositRevealed = null;
        for (int k = from; k < World.SimEvents.Count; k++)
        {
            if (World.SimEvents[k] is EvaWeldedEvent welded)
            {
                // With several welds in one batch, only the last weld's vessel id is kept.
                weldedVesselId = welded.VesselId;
            }
            else if (World.SimEvents[k] is DepositRevealedEvent revealed && revealed.Method != RevealMethod.Sample)
            {
                // Sample reveals are not counted; they are still skipped in the main loop, and
                // sampling is reported through SectorSampledEvent instead.
                depositRevealedCount++;
                depositRevealed = revealed;
            }
        }

        // Each event is either skipped because a summary or another line covers it, or formatted
        // and pushed under an id built from its type name.
        for (int k = from; k < World.SimEvents.Count; k++)
        {
            SimEvent ev = World.SimEvents[k];
            if (suppressCrewDiedLines && ev is CrewDiedEvent) continue;
            if (weldedVesselId != null)
            {
                // New placements and drops on the welded vessel are left to the weld line; a
                // placement that only moved a part still shows.
                if (ev is EvaPartPlacedEvent placed && !placed.Moved && placed.VesselId == weldedVesselId) continue;
                if (ev is EvaPartDroppedEvent dropped && dropped.VesselId == weldedVesselId) continue;
            }
            // Every deposit reveal, sampled or not, is held back from single lines; the non-sample
            // ones are summarised after the loop.
            if (ev is DepositRevealedEvent) continue;
            // These three kinds are only ever reported through the combined lines further down.
            if (ev is PistonDetachedEvent or StarPassedEvent or WarpResumedEvent) continue;
            // The patterns here match the counting pass exactly, so the same events that were
            // counted are skipped and FormatLine does not play their sounds a second time.
            if (suppressStageLines
                && ev is StageSeparatedEvent { WasActive: true } or StagingHeardEvent { WasActive: true, Kind: not StagingSoundKind.Fairing })
                continue;
            (string Text, UiColor Tint)? line = FormatLine(ev, suppressUnlockToast, hasDiscoveryThisFrame);
            if (line is { } shown)
                PushLine(NextId(ev.GetType().Name), shown.Text, shown.Tint);
        }

        if (suppressCrewDiedLines)
            PushLine(NextId(nameof(CrewDiedEvent)), Loc.F("{0} crew lost", crewDiedCount), AppTheme.DangerBright);
        if (suppressStageLines)
        {
            // Each sound kind plays once for the whole batch, because FormatLine was not called
            // for these events.
            if (radialEventCount > 0) UiAudio.Instance?.PlayRadialDecoupler();
            if (separatorEventCount > 0) UiAudio.Instance?.PlayStageSeparator();
            PushLine(NextId(nameof(StageSeparatedEvent)), Loc.T("Stage separated"), InfoTint);
        }
        if (passingExtra > 0)
        {
            ulong now = Time.GetTicksMsec();
            // If the previous run has expired, this batch starts a new one headed by its first
            // star; firstStar is always set when passingExtra is above zero.
            if (now >= _passingUntilMs) { _passingFirst = firstStar!; _passingCount = 0; }
            _passingCount += passingExtra;
            // Each batch with passes keeps the run alive for another 3000 ms. Example: two passes
            // now and one more 1.5 s later read "PASSING X AND 1 MORE" and then "PASSING X AND 2
            // MORE"; a pass 4 s after that starts again at "PASSING Y".
            _passingUntilMs = now + 3000UL;
            // Pushed directly under the fixed id instead of through PushLine, so LineShown does
            // not receive pass lines; the same holds for the flyby and warp lines below.
            Stack.Push(PassingToastId, PassingLine(_passingFirst, _passingCount), InfoTint, ToastSeconds);
        }
        if (closeStar != null)
            Stack.Push(FlybyToastId, Loc.F("FLYING THROUGH THE {0} SYSTEM", closeStar.ToUpperInvariant()), InfoTint, ToastSeconds);
        // Warp-resumed events are read here rather than in the main loop, each one pushed under
        // the flyby id.
        for (int k = from; k < World.SimEvents.Count; k++)
            if (World.SimEvents[k] is WarpResumedEvent resumed)
                Stack.Push(FlybyToastId, Loc.F("WARP RESTORED TO {0}", WarpHud.FormatRate(resumed.Rate)), InfoTint, ToastSeconds);

        // A single reveal gets the full DepositLine with body, ore and richness; two or more only
        // get a count.
        if (depositRevealedCount > 0)
            PushLine(NextId(nameof(DepositRevealedEvent)),
                depositRevealedCount == 1 && depositRevealed != null
                    ? DepositLine(depositRevealed)
                    : Loc.F("{0} ore regions found", depositRevealedCount),
                AppTheme.Success);

        if (armReleasedCount > 0)
        {
            // The undock sound plays once however many arms were released.
            UiAudio.Instance?.PlayUndocking();
            PushLine(NextId(nameof(PistonDetachedEvent)), Loc.P(armReleasedCount, "{0} arm released", "{0} arms released"), InfoTint);
        }
    }

    /// <summary>Pushes a line onto the stack and hands it to <see cref="LineShown"/>.</summary>
    void PushLine(string id, string text, UiColor tint, float seconds = ToastSeconds)
    {
        // Assumes Stack is not null; Announce and _Process both check it before calling.
        Stack!.Push(id, text, tint, seconds);
        LineShown?.Invoke(text, tint);
    }

    /// <summary>
    /// Example: with the counter at 2, a DockedEvent line gets the id "toast:DockedEvent:2" and the
    /// counter moves to 3.
    /// </summary>
    string NextId(string kind) => $"toast:{kind}:{_nextToastId++}";

    /// <summary>
    /// Falls back to the raw body id when the world is missing, the body is not found or it has no
    /// display name.
    /// </summary>
    string BodyLabel(string bodyId) => World?.SolarSystem.TryById(bodyId)?.DisplayName is { } name ? Loc.T(name) : bodyId;

    string DepositLine(DepositRevealedEvent revealed)
    {
        string bodyName = BodyLabel(revealed.BodyId);
        string oreName = Loc.T(ResourceKinds.Name(revealed.Kind)).ToLowerInvariant();
        // Richness of 3 or more reads "Rich", exactly 2 reads "Good", and anything lower has no
        // adjective.
        string text = revealed.Richness switch
        {
            >= 3 => Loc.F("Rich {0} region found on {1}", oreName, bodyName),
            2 => Loc.F("Good {0} region found on {1}", oreName, bodyName),
            _ => Loc.F("{0} region found on {1}", oreName, bodyName),
        };
        // The mine cap is appended only when both the body and the deposit on it can be resolved.
        if (World?.SolarSystem.TryById(revealed.BodyId) is CelestialBody body &&
            ResourceDeposits.ById(body, revealed.DepositId) is { } deposit)
            text += Loc.F(", up to {0} mines", deposit.MineCap);
        // The ore name was lowercased and may open the sentence, so the first character is raised
        // again, e.g. "iron region found on ..." becomes "Iron region found on ...".
        return char.ToUpperInvariant(text[0]) + text[1..];
    }

    /// <summary>
    /// Shared by ParachuteCutEvent and the heard variant, so both play the cut sound and show the
    /// same line.
    /// </summary>
    static (string Text, UiColor Tint) ParachuteCutLine()
    {
        UiAudio.Instance?.PlayParachuteCut();
        return (Loc.T("Parachute cut"), InfoTint);
    }

    static (string Text, UiColor Tint)? ParachuteRefusedLine(ParachuteDeployResult reason, double limit)
    {
        // A positive limit adds the figure to the too-fast line (m/s) and the too-high line
        // (formatted length); a reason without a case yields null and no toast.
        string? refused = reason switch
        {
            ParachuteDeployResult.TooFast when limit > 0 => Loc.F("Parachute: too fast, max {0:F0} m/s", limit),
            ParachuteDeployResult.TooFast => Loc.T("Parachute: too fast"),
            ParachuteDeployResult.TooSlow => Loc.T("Parachute: too slow"),
            ParachuteDeployResult.TooHigh when limit > 0 => Loc.F("Parachute: too high, opens below {0}", TelemetryText.Length(limit)),
            ParachuteDeployResult.TooHigh => Loc.T("Parachute: too high"),
            ParachuteDeployResult.NoAtmosphere => Loc.T("Parachute: no atmosphere"),
            ParachuteDeployResult.InsideFairing => Loc.T("Parachute: inside fairing"),
            _ => null,
        };
        return refused == null ? null : (refused, AppTheme.Caution);
    }

    /// <summary>
    /// Returns null for any refusal without a matching text.
    /// </summary>
    static (string Text, UiColor Tint)? FlagRefusedLine(FlagPlantRefusal reason) => reason switch
    {
        FlagPlantRefusal.NotOnGround => (Loc.T("Flag: stand on the ground first"), AppTheme.Caution),
        FlagPlantRefusal.Water => (Loc.T("Flag: cannot plant in water"), AppTheme.Caution),
        FlagPlantRefusal.NoSurface => (Loc.T("Flag: no solid surface here"), AppTheme.Caution),
        FlagPlantRefusal.BetweenStars => (Loc.T("Flag: no ground between stars"), AppTheme.Caution),
        _ => null,
    };

    (string Text, UiColor Tint)? FormatCraftHeard(CraftHeardEvent heard)
    {
        // Maps a heard craft event, already known to be this client's ship, to the same lines and
        // sounds the matching direct events produce.
        switch (heard.Kind)
        {
            case CraftHeardKind.Docked:
                UiAudio.Instance?.PlayDocking();
                return (Loc.T("Docked"), AppTheme.Success);
            case CraftHeardKind.Undocked:
                UiAudio.Instance?.PlayUndocking();
                return (Loc.T("Undocked"), InfoTint);
            case CraftHeardKind.EvaExited:
                // A missing name leaves that part of the line empty.
                return (Loc.F("{0} on EVA", heard.Name ?? ""), InfoTint);
            case CraftHeardKind.FlagPlanted:
                return (Loc.F("Flag planted: {0}", heard.Name ?? ""), AppTheme.Success);
            case CraftHeardKind.CargoBayOpening:
                return (Loc.T("Cargo bay opening"), InfoTint);
            case CraftHeardKind.CargoBayClosing:
                return (Loc.T("Cargo bay closing"), InfoTint);
            case CraftHeardKind.ParachuteCut:
                return ParachuteCutLine();
            case CraftHeardKind.ParachuteRefused:
                return ParachuteRefusedLine(heard.Refusal, heard.RefusalLimit);
            case CraftHeardKind.FlagRefused:
                return FlagRefusedLine(heard.FlagRefusal);
            case CraftHeardKind.BombRefused:
                return (Loc.T(BombDetonationResolver.BombsOffNotice), AppTheme.WarningBright);
            default:
                // Any other kind, including parachute deploys, is rebuilt as a
                // ParachuteDeployedEvent with WasActive set, so FormatLine's parachute case picks
                // the sound and text; FullDeploy is true only for ParachuteFull.
                return FormatLine(new ParachuteDeployedEvent
                    {
                        VesselId = heard.VesselId,
                        PartInstanceId = "",
                        BodyId = "",
                        WasActive = true,
                        FullDeploy = heard.Kind == CraftHeardKind.ParachuteFull,
                        LowClearance = heard.LowClearance,
                        AutoFullDeploy = heard.AutoFullDeploy,
                        SpeedMps = heard.SpeedMps,
                    }, false);
        }
    }

    /// <summary>
    /// Example: count 1 gives "PASSING X", count 3 gives "PASSING X AND 2 MORE", since the count
    /// includes the first star.
    /// </summary>
    internal static string PassingLine(string firstStar, int count) => count <= 1
        ? Loc.F("PASSING {0}", firstStar.ToUpperInvariant())
        : Loc.F("PASSING {0} AND {1} MORE", firstStar.ToUpperInvariant(), count - 1);

    (string Text, UiColor Tint)? FormatLine(SimEvent ev, bool suppressUnlockToast, bool hasDiscoveryThisFrame = false)
    {
        // Most cases first require WasActive and return null otherwise; cases with a sound play it
        // here before returning their line.
        switch (ev)
        {
            case SessionNoticeEvent notice:
                return (Loc.Show(notice.Text), AppTheme.WarningBright);

            case DiscoveryCompletedEvent discovery:
            {
                UiAudio.Instance?.PlayMissionComplete();
                string bodyName = BodyLabel(discovery.BodyId);
                // The XP suffix appears only when research was awarded.
                string award = discovery.ResearchAwarded > 0 ? Loc.F("  +{0} XP", discovery.ResearchAwarded) : "";
                string heading = discovery.Kind switch
                {
                    DiscoveryKind.EnteredSoi => Loc.T("New world"),
                    DiscoveryKind.StableOrbit => Loc.T("Orbit logged"),
                    DiscoveryKind.SafeLanding => Loc.T("Landing logged"),
                    DiscoveryKind.Flag => Loc.T("Flag logged"),
                    DiscoveryKind.SampleCollected => Loc.T("Sample logged"),
                    _ => Loc.T("Discovery"),
                };
                return (Loc.F("{0}: {1}{2}", heading, bodyName, award), AppTheme.Success);
            }

            case StageSeparatedEvent separated:
                // Separations of other ships stay silent; one that passes this check plays the
                // radial or standard separator sound.
                if (!separated.WasActive) return null;
                if (separated.IsRadialSeparator) UiAudio.Instance?.PlayRadialDecoupler();
                else UiAudio.Instance?.PlayStageSeparator();
                return (Loc.T("Stage separated"), InfoTint);

            case StagingHeardEvent stagingHeard:
                if (!stagingHeard.WasActive) return null;
                switch (stagingHeard.Kind)
                {
                    case StagingSoundKind.RadialSeparator:
                        UiAudio.Instance?.PlayRadialDecoupler();
                        return (Loc.T("Stage separated"), InfoTint);
                    case StagingSoundKind.Fairing:
                        UiAudio.Instance?.PlayFairingSeparation();
                        return (Loc.T("Fairing jettisoned"), InfoTint);
                    default:
                        UiAudio.Instance?.PlayStageSeparator();
                        return (Loc.T("Stage separated"), InfoTint);
                }

            // WasActive says whether this client's ship was the one heard.
            case CraftHeardEvent heard:
                return heard.WasActive ? FormatCraftHeard(heard) : null;

            case SeparatorFireBlockedEvent blocked:
            {
                if (!blocked.WasActive) return null;
                string text;
                switch (blocked.Reason)
                {
                    // Sealed behind a shell: an explanation the player can act on, not a reason code.
                    case SeparatorFireBlockedReason.SealedInShell:
                        // The hint depends on the shell: a cargo bay must be opened, any other
                        // shell jettisoned; a known shell part name is put into the line.
                        if (blocked.ShellIsCargoBay)
                            text = blocked.ShellPartName != null
                                ? Loc.F("Separator sealed inside {0}: open its doors first", Loc.T(blocked.ShellPartName))
                                : Loc.T("Separator sealed inside the cargo bay: open its doors first");
                        else
                            text = blocked.ShellPartName != null
                                ? Loc.F("Separator sealed inside {0}: jettison it first", Loc.T(blocked.ShellPartName))
                                : Loc.T("Separator sealed inside the fairing: jettison it first");
                        break;
                    case SeparatorFireBlockedReason.StillAttached:
                        // Both ends of the bridging link must be named to be used; the same name
                        // on both ends reads as two parts of that kind.
                        if (blocked.BridgeNearPartName is { } near && blocked.BridgeFarPartName is { } far)
                            text = near == far
                                ? Loc.F("Separator blocked: two {0} parts are joined across it", Loc.T(near))
                                : Loc.F("Separator blocked: {0} is attached to {1}", Loc.T(near), Loc.T(far));
                        else
                            text = Loc.T("Separator blocked: a part clipped through it joins both sides");
                        break;
                    case SeparatorFireBlockedReason.NoCommandSection:
                        text = Loc.T("Separator blocked: neither side has a command part");
                        break;
                    default:
                        text = Loc.T("Separator blocked: nothing to detach");
                        break;
                }
                return (text, AppTheme.Caution);
            }

            case UndockBlockedEvent undockBlocked:
                if (!undockBlocked.WasActive) return null;
                return (undockBlocked.BridgeNearPartName is { } undockNear && undockBlocked.BridgeFarPartName is { } undockFar
                    ? Loc.F("Undock blocked: {0} is attached to {1}", Loc.T(undockNear), Loc.T(undockFar))
                    : Loc.T("Undock blocked: still attached elsewhere"), AppTheme.Caution);

            case LaunchEscapeActivatedEvent escape:
                if (!escape.WasActive) return null;
                UiAudio.Instance?.PlayStageSeparator();
                return (Loc.T("Abort: escape motor fired"), AppTheme.Danger);

            case LaunchEscapeJettisonedEvent tower:
                if (!tower.WasActive) return null;
                UiAudio.Instance?.PlayStageSeparator();
                return (Loc.T("Escape tower jettisoned"), InfoTint);

            case FlightTerminationActivatedEvent termination:
                if (!termination.WasActive) return null;
                return (Loc.T("FTS was activated"), AppTheme.DangerBright);

            case FairingJettisonedEvent fairing:
                // The line shows whether or not the ship was active; only the sound depends on
                // WasActive.
                if (fairing.WasActive) UiAudio.Instance?.PlayFairingSeparation();
                return (Loc.T("Fairing jettisoned"), InfoTint);

            // Deployable toggles never produce a line.
            case DeployableToggledEvent:
                return null;

            case CargoBayToggledEvent cargo:
                if (!cargo.WasActive) return null;
                return (cargo.Opening ? Loc.T("Cargo bay opening") : Loc.T("Cargo bay closing"), InfoTint);

            case CargoBayCloseBlockedEvent closeBlocked:
                if (!closeBlocked.WasActive) return null;
                return (Loc.T("Cargo bay blocked: payload in the doors"), AppTheme.Caution);

            case CargoCapturedEvent captured:
                if (!captured.WasActive) return null;
                UiAudio.Instance?.PlayDocking();
                return (Loc.F("Cargo secured: {0}", captured.CapturedVesselName), AppTheme.Success);

            case WinchLoadSeatedEvent seated:
                if (!seated.WasActive) return null;
                UiAudio.Instance?.PlayDocking();
                return (Loc.F("Load secured: {0}", seated.LoadName), AppTheme.Success);

            case WinchLoadReleasedEvent winchReleased:
                if (!winchReleased.WasActive) return null;
                return (Loc.T("Load released"), InfoTint);

            case ParachuteDeployedEvent parachute:
                if (!parachute.WasActive) return null;
                // Full and initial deploys play different sounds, each given the speed in m/s.
                if (parachute.FullDeploy) UiAudio.Instance?.PlayParachuteFullDeploy(parachute.SpeedMps);
                else UiAudio.Instance?.PlayParachuteInitialDeploy(parachute.SpeedMps);
                // Low clearance overrides the normal wording and switches to the caution tint.
                if (parachute.LowClearance)
                    return (parachute.FullDeploy ? Loc.T("Main opening: low clearance") : Loc.T("Chute reefed: low clearance; tap to open"), AppTheme.Caution);
                return parachute.FullDeploy
                    ? (Loc.T("Parachute fully deployed"), AppTheme.Success)
                    : (parachute.AutoFullDeploy
                        ? Loc.T("Parachute reefed: opens fully when low and slow")
                        : Loc.T("Parachute reefed: tap again to fully deploy"), InfoTint);

            case ParachuteCutEvent:
                return ParachuteCutLine();

            case ParachuteDeployRefusedEvent refused:
                return ParachuteRefusedLine(refused.Reason, refused.Limit);

            case AtmosphereEnteredEvent entered:
                if (!entered.WasActive) return null;
                return (Loc.F("Entering {0} atmosphere", entered.BodyName), AppTheme.Caution);

            case VesselShatteredEvent shattered:
                if (!shattered.WasActive) return null;
                return (Loc.T("Vessel destroyed"), AppTheme.DangerBright);

            case PartsCrushedEvent crushed:
                if (!crushed.WasActive) return null;
                return (Loc.P(crushed.PartCount, "Part broke off", "{0} parts broke off"), AppTheme.DangerBright);

            case DockedEvent docked:
                if (!docked.WasActive) return null;
                UiAudio.Instance?.PlayDocking();
                return (Loc.T("Docked"), AppTheme.Success);

            // This case has no WasActive check, so the sound and line follow every undock event.
            case UndockedEvent:
                UiAudio.Instance?.PlayUndocking();
                return (Loc.T("Undocked"), InfoTint);

            // A blocked piston speaks for the active vessel; every other notice only for this client's ship.
            case PistonNoticeEvent notice:
                // A Blocked notice is kept only when its vessel is the world's active vessel; for
                // every other notice WasActive decides.
                if (notice.Notice == PistonNotice.Blocked ? notice.VesselId != World?.ActiveVesselId : !notice.WasActive)
                    return null;
                return notice.Notice switch
                {
                    PistonNotice.NoPower => (Loc.T("Piston needs power"), AppTheme.Caution),
                    PistonNotice.Locked => (Loc.T("Piston locked: its ends are joined another way"), AppTheme.Caution),
                    PistonNotice.Blocked => (Loc.F("PISTON BLOCKED AT {0:0.0} m", notice.LengthMetres), AppTheme.Caution),
                    PistonNotice.Extending => (Loc.F("PISTON EXTENDING TO {0:0.0} m · {1:0.0} s", notice.LengthMetres, notice.Seconds), InfoTint),
                    PistonNotice.Retracting => (Loc.F("PISTON RETRACTING TO {0:0.0} m · {1:0.0} s", notice.LengthMetres, notice.Seconds), InfoTint),
                    _ => (Loc.F("PISTON STOPPED AT {0:0.0} m", notice.LengthMetres), InfoTint),
                };

            case SplashdownEvent splash:
                if (!splash.WasActive) return null;
                return (Loc.T("Splashdown"), InfoTint);

            case MissionCompletedEvent missionCompleted:
            {
                UiAudio.Instance?.PlayMissionComplete();
                // Career path: a non-training progression that has a program.
                if (World?.Progression is { IsTraining: false, Program: { } program })
                {
                    // A mission id found among the contract instances reads as a contract; any
                    // other id reads as a milestone.
                    string heading = program.Contracts.Instances.ContainsKey(missionCompleted.MissionId)
                        ? Loc.T("Contract complete")
                        : Loc.T("Milestone reached");
                    // Rewards come from the transaction keyed "reward:" plus the mission id, and
                    // only positive deltas are listed; e.g. funds 500 and science 0 give " · +500
                    // funds".
                    string rewards = program.Economy.Transactions.TryGetValue("reward:" + missionCompleted.MissionId, out var reward)
                        ? (reward.FundsDelta > 0 ? Loc.F(" · +{0:N0} funds", reward.FundsDelta) : "")
                            + (reward.ScienceDelta > 0 ? Loc.F(" · +{0:N0} science", reward.ScienceDelta) : "")
                        : "";
                    return (Loc.F("{0}: {1}{2}", heading, Loc.T(missionCompleted.Title), rewards), AppTheme.Success);
                }
                // Otherwise the definition is looked up in the training catalog during training
                // and in the stock catalog at all other times.
                MissionDef? mission = (World?.Progression.IsTraining ?? false ? TrainingCatalog.Stock.Missions : Catalogs.Missions)
                    .TryById(missionCompleted.MissionId);
                // In story mode a main mission shows nothing here, though the completion sound
                // above has already played; a mission missing from the catalog still gets the
                // "Mission complete" line.
                if ((World?.Progression.IsStory ?? false) && mission?.SideMission == false) return null;
                string label = mission?.SideMission == true ? Loc.T("Side mission complete") : Loc.T("Mission complete");
                return (Loc.F("{0}: {1}", label, Loc.T(missionCompleted.Title)), AppTheme.Success);
            }

            case MissionFailedEvent failed:
                return (Loc.F("Mission failed: {0}", Loc.T(failed.Title)), AppTheme.DangerBright);

            case MissionBonusCompletedEvent bonus:
                UiAudio.Instance?.PlayMissionComplete();
                return (Loc.F("Bonus complete: {0}", Loc.T(bonus.BonusLabel)), AppTheme.Success);

            case PartsUnlockedEvent unlocked:
                // Set when _Process found a main-story completion in story mode.
                if (suppressUnlockToast) return null;
                // Part ids not found in the catalog are listed as the raw id.
                return (Loc.F("NEW PARTS: {0}", string.Join(", ",
                    unlocked.PartIds.Select(id =>
                        PartCatalog.TryById(id)?.Name is { } partName ? Loc.T(partName) : id))), InfoTint);

            case FlightMilestoneEvent milestone:
                if (!milestone.WasActive) return null;
                // When a discovery is in the list, the landing milestone is dropped because the
                // discovery line already covers the landing.
                if (hasDiscoveryThisFrame && milestone.IsLanding) return null;
                return (Loc.T(milestone.Text), milestone.Category switch
                {
                    FlightLogCategory.Milestone => AppTheme.Success,
                    FlightLogCategory.Caution => AppTheme.Caution,
                    FlightLogCategory.Loss => AppTheme.DangerBright,
                    _ => InfoTint,
                });

            case EvaPartTakenEvent:
                return null;

            case EvaPartPlacedEvent placed:
                if (!placed.WasActive) return null;
                // Moved takes precedence over Staged; a staged fit mentions the new last stage.
                return (placed.Moved ? Loc.F("{0} moved", Loc.T(placed.PartName))
                    : placed.Staged ? Loc.F("{0} fitted, on a new last stage", Loc.T(placed.PartName))
                    : Loc.F("{0} fitted", Loc.T(placed.PartName)), AppTheme.Success);

            case EvaPartDroppedEvent dropped:
                if (!dropped.WasActive) return null;
                return (Loc.F("{0} set down", Loc.T(dropped.PartName)), InfoTint);

            case EvaItemMovedEvent:
                return null;

            case EvaBuildRefusedEvent buildRefused:
                if (!buildRefused.WasActive) return null;
                return (Loc.T(EvaBuildRefusals.Text(buildRefused.Refusal, buildRefused.Op)), AppTheme.Caution);

            case EvaParachuteRepackedEvent repacked:
                if (!repacked.WasActive) return null;
                return (Loc.T("Parachute repacked"), AppTheme.Success);

            case EvaWeldedEvent welded:
            {
                if (!welded.WasActive) return null;
                // No spending text is added when local resources are unlimited.
                string spent = World?.LocalResourcesUnlimited == true
                    ? ""
                    : WeldBudgetText.SpentLine(welded.Cost, welded.Spent, welded.CratesPaid);
                // Welding fewer parts than planned switches to the partial wording and the caution
                // tint.
                bool complete = welded.PartCount == welded.Planned;
                return ((complete
                        ? Loc.P(welded.PartCount, "Welded {0} part", "Welded {0} parts")
                        : Loc.F("Welded {0} of {1} parts. The rest no longer fit", welded.PartCount, welded.Planned))
                    + spent + DeployHint(welded),
                    complete ? AppTheme.Success : AppTheme.Caution);
            }

            case SectorSampledEvent sampled:
                // A sample that found zero regions shows nothing.
                if (!sampled.WasActive || sampled.Found <= 0) return null;
                return (Loc.P(sampled.Found, "Sample analyzed: {0} ore region found on {1}",
                    "Sample analyzed: {0} ore regions found on {1}", BodyLabel(sampled.BodyId)), AppTheme.Success);

            case VesselAnchoredEvent:
                return null;

            case VesselAnchorReleasedEvent anchorReleased:
                if (!anchorReleased.WasActive) return null;
                return (Loc.T("Anchor released"), InfoTint);

            case ColonyRefueledEvent filled:
                if (!filled.WasActive) return null;
                return (Loc.F("Refueled: {0}", BodyResourceSummary.FormatBudget(filled.Kg)), AppTheme.Success);

            case ColonyRefuelRefusedEvent refuelRefused:
                if (!refuelRefused.WasActive) return null;
                return (Loc.T(ColonyRefuel.Text(refuelRefused.Refusal)), AppTheme.Caution);

            case EvaHatchesBlockedEvent hatches:
                if (!hatches.WasActive) return null;
                return (Loc.T("All hatches are blocked"), AppTheme.Caution);

            case EvaExitedEvent exited:
                if (!exited.WasActive) return null;
                return (Loc.F("{0} on EVA", exited.CrewName), InfoTint);

            case EvaBoardedEvent boarded:
                if (!boarded.WasActive) return null;
                return (Loc.F("{0} aboard", boarded.CrewName), AppTheme.Success);

            case CrewLifeSupportCriticalEvent lifeSupport:
                if (!lifeSupport.WasActive) return null;
                return (Loc.T("Life support critical: no power"), AppTheme.DangerBright);

            case CrewDiedEvent died:
                // Reached only when at most one crew member died in the batch; with more, _Process
                // skips this case and pushes the count line instead.
                return (Loc.F("{0} died: {1}", died.CrewName, Loc.T(died.Cause)), AppTheme.DangerBright);

            case BombRefusedEvent bombRefused:
                if (!bombRefused.WasActive) return null;
                return (Loc.T(BombDetonationResolver.BombsOffNotice), AppTheme.WarningBright);

            case FlagPlantRefusedEvent flagRefused:
                if (!flagRefused.WasActive) return null;
                return FlagRefusedLine(flagRefused.Reason);

            case FlagPlantedEvent flagPlanted:
                if (!flagPlanted.WasActive) return null;
                return (Loc.F("Flag planted: {0}", flagPlanted.FlagName), AppTheme.Success);

            case RockGrabbedEvent grabbed:
                if (!grabbed.WasActive) return null;
                return (Loc.F("Collected: {0}", grabbed.SampleName), AppTheme.Success);

            case RockStowedEvent stowed:
                if (!stowed.WasActive) return null;
                return (Loc.F("Stowed: {0}", stowed.SampleName), AppTheme.Success);

            case RockTakenEvent taken:
                if (!taken.WasActive) return null;
                return (Loc.F("Retrieved: {0}", taken.SampleName), InfoTint);

            case VesselSignalLostEvent:
                return null;

            default:
                return null;
        }
    }

    bool HasMainStoryCompletionThisFrame()
    {
        // Looks for a completed mission anywhere in the event list that resolves in the stock
        // mission catalog with SideMission false; ids not found there do not count.
        if (World is null) return false;
        for (int k = 0; k < World.SimEvents.Count; k++)
        {
            if (World.SimEvents[k] is MissionCompletedEvent completed
                && Catalogs.Missions.TryById(completed.MissionId) is { SideMission: false })
                return true;
        }
        return false;
    }

    /// <summary>
    /// A welded part that is deployed by hand gets a hint on how to deploy it.
    /// </summary>
    string DeployHint(EvaWeldedEvent welded)
    {
        // The first made part that resolves and is deployed by hand decides the hint; parts whose
        // vessel or blueprint entry cannot be found are skipped, and if none qualifies the result
        // is empty.
        for (int k = 0; k < welded.Made.Count; k++)
        {
            WeldMadePart made = welded.Made[k];
            var part = World?.ById(made.VesselId)?.Blueprint?.ByInstanceId(made.PartId);
            if (part is null) continue;
            PartDef? def = PartCatalog.Resolve(part);
            if (def != null && EvaConstruction.HandDeploys(def))
                return Loc.F(". Open BUILD, select the {0} and set it to Deployed in its settings", Loc.T(def.Name));
        }
        return "";
    }
}
