/*
 * Plans the approach markers for manual navigation. ManualGeometryRules classifies how the craft's
 * primary relates to the target. ManualApproachPlanner.TryCraftLeg builds the conic leg the craft
 * is on, first stepping out of a child body when the geometry is FromChildBody. Lines then uses
 * that leg with ApproachFinder to find next-pass and over-turns closest approaches, updating a
 * caller-held ApproachMemory. FinalApproach and Classify handle the short-range end.
 * BodyClockOffset converts track times into the clock PatchedConicsPredictor expects, and results
 * are converted back by subtracting it.
 */
using System;
using System.Collections.Generic;
using GarleZa.Core.Bodies;
using GarleZa.Core.Orbit;

namespace GarleZa.Core.Navigation.Manual;

/// <summary>
/// The encounter flags are set only when the matching point's distance is below the target body's
/// SOI radius. ParentFrame marks results computed after leaving a child body.
/// </summary>
public sealed record ManualApproachLines(
    ApproachPoint NextPass,
    bool NextPassEncounter,
    ApproachPoint OverTurns,
    int Turns,
    bool OverTurnsEncounter,
    bool ParentFrame)
{
    public static readonly ManualApproachLines Empty = new(
        ApproachPoint.None, false, ApproachPoint.None, 0, false, false);

    public bool Any => NextPass.Valid || OverTurns.Valid;
}

public sealed class ManualApproachRequest
{
    public required ManualGeometry Geometry { get; init; }
    public required double Now { get; init; }
    public required double BodyClockOffset { get; init; }
    public required ConicTrack Craft { get; init; }
    public required CelestialBody Origin { get; init; }
    public required ConicTrack Target { get; init; }
    public CelestialBody? TargetBody { get; init; }
    public bool TargetIsFinal { get; init; }
    public required IReadOnlyList<CelestialBody> Bodies { get; init; }
    public GravityParameters Gravity { get; init; }
    public ApproachNode Node { get; init; }
    /// <summary>
    /// +∞ means the target track never ends, which Lines requires before searching over turns.
    /// </summary>
    public double TargetValidUntil { get; init; } = double.PositiveInfinity;
    public int MaxTurns { get; init; } = ManualApproachPlanner.DefaultMaxTurns;
}

public static class ManualApproachPlanner
{
    public const int DefaultMaxTurns = 12;
    public const int MaxTurnsLimit = 24;
    public const double FinalApproachDistance = 5000;
    public const double FinalApproachSeconds = 60;
    public const double ImpactSpeed = 5;

    /// <summary>
    /// Start and End are in track time, and End is +∞ when neither an exit nor an entry is
    /// predicted. A leg ending on entry into a body other than TargetBody has a finite End with
    /// Escapes and EntersTarget both false.
    /// </summary>
    public readonly record struct CraftLeg(ConicTrack Track, double Start, double End, bool Escapes, bool EntersTarget)
    {
        public bool Endless => double.IsPositiveInfinity(End);
    }

    public static bool TryCraftLeg(ManualApproachRequest request, out CraftLeg leg)
    {
        leg = default;
        var shift = request.BodyClockOffset;
        var track = request.Craft;
        var primary = request.Origin;
        var start = request.Now;

        if (request.Geometry == ManualGeometry.FromChildBody)
        {
            // Without an exit from the child body, no leg is produced.
            var child = PatchedConicsPredictor.PredictExit(track.Elements, primary, track.Epoch + shift, request.Gravity);
            if (child is null)
                return false;
            var childEntry = FirstEntry(request, in track, primary, child);
            // Entering another body before leaving the child fails the whole request.
            if (childEntry is not null && childEntry.EntryEvalTime < child.ExitEvalTime)
                return false;
            // The leg continues on the post-exit elements, and its start moves to the exit time.
            track = new ConicTrack(child.PostElements, child.ExitEvalTime - shift);
            primary = child.PostPrimary;
            start = track.Epoch;
        }
        else if (request.Geometry != ManualGeometry.Local)
            return false;

        var exit = PatchedConicsPredictor.PredictExit(track.Elements, primary, track.Epoch + shift, request.Gravity);
        var entry = FirstEntry(request, in track, primary, exit);
        // Entry only ends the leg if it comes before the exit. Entry at 500 and exit at 800 give
        // End = 500 − shift and Escapes false.
        var entersTarget = entry is not null && (exit is null || entry.EntryEvalTime < exit.ExitEvalTime);
        var end = entersTarget ? entry!.EntryEvalTime - shift
                  : exit is not null ? exit.ExitEvalTime - shift
                  : double.PositiveInfinity;
        leg = new CraftLeg(track, start, end, exit is not null && !entersTarget, entersTarget
            && request.TargetBody is not null && ReferenceEquals(entry!.EntryPrimary, request.TargetBody));
        return true;
    }

    private static PatchedConicsEntry? FirstEntry(ManualApproachRequest request, in ConicTrack track,
        CelestialBody primary, PatchedConicsPrediction? exit)
    {
        var shift = request.BodyClockOffset;
        // Limits the entry search to the time before exit, measured from the track epoch; null
        // leaves it unbounded.
        double? horizon = exit is null ? null : exit.ExitEvalTime - (track.Epoch + shift);
        return PatchedConicsPredictor.PredictEntry(
            track.Elements, primary, track.Epoch + shift, request.Bodies, horizon, request.Gravity);
    }

    public static ManualApproachLines Lines(ManualApproachRequest request, in CraftLeg leg,
        bool transferCoversLeg, bool locked, ref ApproachMemory memory)
    {
        // Disabled turns or a leg that enters the target clear the memory, so stale state is not
        // reused.
        if (request.MaxTurns <= 0 || leg.EntersTarget)
        {
            memory = ApproachMemory.Empty;
            return ManualApproachLines.Empty;
        }

        var target = request.Target;
        // The search window is clipped by the current time, the leg's bounds and the target's
        // validity.
        var from = Math.Max(request.Now, leg.Start);
        var until = Math.Min(leg.End, request.TargetValidUntil);
        var endless = double.IsPositiveInfinity(request.TargetValidUntil);

        var nextPass = transferCoversLeg ? ApproachPoint.None
            : ApproachFinder.NextPass(leg.Track, !leg.Escapes, target, endless, from, until);

        var turns = 0;
        var overTurns = ApproachPoint.None;
        // Over-turns search needs an endless leg and an endless target, and is skipped only when a
        // transfer covers the leg and is locked. Every other case clears the memory.
        if (leg.Endless && endless && (!transferCoversLeg || !locked))
        {
            overTurns = ApproachFinder.OverTurns(leg.Track, target, from, request.MaxTurns,
                request.Node, ref memory, out turns);
            // A valid over-turns point replaces the next-pass point.
            if (overTurns.Valid)
                nextPass = ApproachPoint.None;
        }
        else
            memory = ApproachMemory.Empty;
        // Without a target body, soi is 0, and neither flag can be set for a non-negative
        // distance.
        var soi = request.TargetBody?.SoiRadius ?? 0;
        return new ManualApproachLines(nextPass, nextPass.Valid && nextPass.Distance < soi, overTurns, turns,
            overTurns.Valid && overTurns.Distance < soi, request.Geometry == ManualGeometry.FromChildBody);
    }

    public static bool FinalApproach(ManualApproachRequest request, out ApproachPoint closest)
    {
        closest = ApproachPoint.None;
        if (request.Geometry != ManualGeometry.Local || !request.TargetIsFinal)
            return false;
        // The closest point in the next 60 time units is tried first. If it is not close enough,
        // the current distance decides, and true can then be returned with closest left as None.
        var window = ApproachFinder.InShortWindow(request.Craft, request.Target, request.Now,
            request.Now + FinalApproachSeconds);
        if (window.Valid && window.Distance < FinalApproachDistance)
        {
            closest = window;
            return true;
        }
        return ApproachFinder.At(request.Craft, request.Target, request.Now).Distance < FinalApproachDistance;
    }

    /// <summary>
    /// Distance 10 with contact 20 and speed 3 gives Encounter; speed 5 or more gives Impact.
    /// Distance at or beyond contact gives Closest.
    /// </summary>
    public static ManualFinalKind Classify(in ApproachPoint closest, double contactDistance)
    {
        if (!closest.Valid)
            return ManualFinalKind.Near;
        if (closest.Distance >= contactDistance)
            return ManualFinalKind.Closest;
        return closest.RelativeSpeed < ImpactSpeed
            ? ManualFinalKind.Encounter
            : ManualFinalKind.Impact;
    }
}

public static class ManualGeometryRules
{
    public static ManualGeometry Classify(
        string craftPrimary,
        string? craftPrimaryParent,
        string? targetBody,
        string? targetPrimary)
    {
        // Checks run in order. A target that is the craft's primary or that primary's parent wins
        // before the target's own primary is compared. A craft around M with parent P and a target
        // orbiting P gives FromChildBody.
        if (targetBody is not null && targetBody == craftPrimary)
            return ManualGeometry.ReturnToBody;
        if (targetBody is not null && craftPrimaryParent is not null && targetBody == craftPrimaryParent)
            return ManualGeometry.ReturnFromMoon;
        if (targetPrimary is null)
            return ManualGeometry.Unsupported;
        if (targetPrimary == craftPrimary)
            return ManualGeometry.Local;
        if (craftPrimaryParent is not null && targetPrimary == craftPrimaryParent)
            return ManualGeometry.FromChildBody;
        return ManualGeometry.Unsupported;
    }
}
