/*
 * Builds a modal listing the active vessel's flight log, with each row stamped by the time elapsed
 * since the first entry. Open shows only the last RowsPerPage entries. If earlier entries exist,
 * it adds a button at the top, and each press inserts the previous page above the rows already
 * shown. The captured shownFrom tracks the index of the first visible entry. Open returns null
 * when there is no active vessel, and otherwise returns the modal, scrolled to the bottom.
 */
using System;
using Godot;
using GarleZa.Engine.Audio;
using GarleZa.Core.Galaxy;
using GarleZa.Core.Sim;

namespace GarleZa.UI;

/// <summary>
/// The Flight Log sheet: the vessel's milestone record, oldest line first.
///
/// The newest rows render up front and "SHOW N EARLIER LINES" pages back 60 at a time, so a
/// heavy flight doesn't stamp every label row into the tree before anyone tapped the button.
/// Elapsed time is relative to the first line, since sim time reads as huge and meaningless numbers.
/// </summary>
public static class FlightLogDialog
{
    private const int RowsPerPage = 60;

    public static Control Open(Node parent, WorldState world)
    {
        if (!world.HasActiveVessel)
            return null;

        Vessel vessel = world.ActiveVessel;
        var modal = UiModal.Open(parent, Loc.F("FLIGHT LOG: {0}", vessel.Name.ToUpperInvariant()), 720);

        var log = vessel.FlightLog;
        if (log.Count == 0)
        {
            var empty = UiKit.SansLabel(Loc.T("Nothing logged yet. Milestones will appear here."), 12,
                AppTheme.TextSecondary);
            empty.HorizontalAlignment = HorizontalAlignment.Center;
            empty.AutowrapMode = TextServer.AutowrapMode.WordSmart;
            modal.Content.AddChild(empty);
            modal.AddAction(Loc.T("CLOSE"), () => { UiAudio.Instance?.PlayClick(); modal.Close(); });
            // Deferring lets layout finish first. int.MaxValue then scrolls to the end, where the
            // newest lines are.
            modal.Scroll.CallDeferred("set_v_scroll", int.MaxValue);
            return modal;
        }

        double start = log[0].SimTime;
        // With 150 entries, entries 90 to 149 are shown and shownFrom is 90.
        int shownFrom = Math.Max(0, log.Count - RowsPerPage);
        for (int i = shownFrom; i < log.Count; i++)
            modal.Content.AddChild(BuildRow(log[i], start));

        if (shownFrom > 0)
        {
            // Declared before assignment so the click handler can refer to its own button.
            Button earlier = null;
            earlier = UiKit.OutlinedButton(EarlierText(shownFrom), () =>
            {
                UiAudio.Instance?.PlayClick();
                int next = Math.Max(0, shownFrom - RowsPerPage);
                for (int i = next; i < shownFrom; i++)
                {
                    Control row = BuildRow(log[i], start);
                    modal.Content.AddChild(row);
                    // The index 1 + i - next keeps the batch in order just below the button at
                    // index 0. For example, with shownFrom 90 and next 30, entry 30 goes to index
                    // 1 and entry 89 to index 60.
                    modal.Content.MoveChild(row, 1 + i - next);
                }
                shownFrom = next;
                // Once entry 0 is shown there is nothing left to load, so the button is removed.
                if (shownFrom == 0)
                    earlier.QueueFree();
                else
                    earlier.Text = EarlierText(shownFrom);
            });
            earlier.SizeFlagsHorizontal = Control.SizeFlags.ShrinkCenter;
            modal.Content.AddChild(earlier);
            // Moved to the top so it sits above the rows it will load.
            modal.Content.MoveChild(earlier, 0);
        }

        modal.AddAction(Loc.T("CLOSE"), () => { UiAudio.Instance?.PlayClick(); modal.Close(); });
        modal.Scroll.CallDeferred("set_v_scroll", int.MaxValue);
        return modal;
    }

    /// <summary>
    /// Shows how many lines the next press adds, at most one page, so 90 hidden reads as 60.
    /// Passing 1 selects the singular text.
    /// </summary>
    private static string EarlierText(int hidden) =>
        Loc.P(hidden == 1 ? 1 : Math.Min(hidden, RowsPerPage),
            "SHOW {0} EARLIER LINE", "SHOW {0} EARLIER LINES");

    /// <summary>One log entry: a mono elapsed stamp and the line itself.</summary>
    internal static Control BuildRow(FlightLogEntry entry, double startTime)
    {
        var row = new HBoxContainer
        {
            SizeFlagsHorizontal = Control.SizeFlags.ExpandFill,
            MouseFilter = Control.MouseFilterEnum.Ignore,
        };
        row.AddThemeConstantOverride("separation", Mathf.RoundToInt(AppTheme.S(8)));

        var stamp = UiKit.MonoLabel("T+" + FormatElapsed(entry.SimTime - startTime), 11, AppTheme.TextSecondary);
        stamp.CustomMinimumSize = new Vector2(AppTheme.S(86), 0);
        stamp.HorizontalAlignment = HorizontalAlignment.Right;
        row.AddChild(stamp);

        // Any category other than the three listed uses the success colour.
        UiColor color = entry.Category switch
        {
            FlightLogCategory.Action => AppTheme.TextPrimary,
            FlightLogCategory.Caution => AppTheme.Caution,
            FlightLogCategory.Loss => AppTheme.DangerBright,
            _ => AppTheme.Success,
        };
        var text = UiKit.SansLabel(entry.Text, 12, color);
        text.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
        text.AutowrapMode = TextServer.AutowrapMode.WordSmart;
        row.AddChild(text);
        return row;
    }

    /// <summary>
    /// Negative spans show as zero. Spans under a day use two units, so 125 gives 2m05s and 3725
    /// gives 1h02m. From 365.25 days of seconds onward, formatting is handed to
    /// InterstellarReadout.
    /// </summary>
    internal static string FormatElapsed(double seconds)
    {
        if (seconds < 0)
            seconds = 0;
        if (seconds < 60)
            return $"{seconds:0}s";
        if (seconds < 3600)
            return $"{(int)(seconds / 60)}m{(int)(seconds % 60):00}s";
        if (seconds < 86400)
            return $"{(int)(seconds / 3600)}h{(int)(seconds % 3600 / 60):00}m";
        if (seconds >= 31557600.0)
            return InterstellarReadout.FormatDuration(seconds);
        // Between a day and that threshold, days and hours are shown, so 90061 gives 1d01h.
        return $"{(int)(seconds / 86400)}d{(int)(seconds % 86400 / 3600):00}h";
    }
}
