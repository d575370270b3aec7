using System;
using GarleZa.Core.Hud;
using GarleZa.UI;

namespace GarleZa.UI.Hud;

/// <summary>
/// Fill a deck grid's rows from simulation values <b>without allocating</b>.
/// <para>
/// Telemetry is read at the HUD's own rate, which is independent of the autopilot's tick; but it
/// still must not cost anything when the value has not changed. <see cref="Put"/> formats only
/// when the job or the physical unit changes — so the common case is a handful of comparisons and
/// no string. Once the panel has been built, ticking telemetry allocates nothing.
/// </para>
/// <para>
/// A value that is not finite, or whose row the mission does not use, does not leave a stale
/// reading on screen: the row is hidden (<see cref="DeckReadoutGrid.SetRowVisible"/>), and the
/// rest of the stack closes the gap. Per the handbook, what the mission cannot command does not
/// appear.
/// </para>
/// </summary>
public sealed class DeckRowWriter
{
    private readonly DeckReadoutGrid _grid;
    /// <summary>
    /// One cached key per row. long.MinValue means nothing is cached, so the next write always
    /// formats.
    /// </summary>
    private long[] _keys = Array.Empty<long>();

    public DeckRowWriter(DeckReadoutGrid grid) => _grid = grid;

    public DeckReadoutGrid Grid => _grid;

    public int Add(string label)
    {
        int index = _grid.AddRow(label);
        if (index >= _keys.Length)
        {
            // Doubles with a floor of 8. New slots start at the sentinel before the old keys are
            // copied in.
            var next = new long[Math.Max(8, _keys.Length * 2)];
            Array.Fill(next, long.MinValue);
            Array.Copy(_keys, next, _keys.Length);
            _keys = next;
        }

        // A fresh row is always drawn on its first write.
        _keys[index] = long.MinValue;
        return index;
    }

    /// <summary>Hide a row whose quantity the mission does not use (e.g. thrust on a passive airframe).</summary>
    public void Hide(int row)
    {
        _grid.SetRowVisible(row, false);
        // Clears the key, so when the row reappears it is rewritten even if the value is
        // unchanged.
        _keys[row] = long.MinValue;
    }

    private bool Show(int row, double value)
    {
        // NaN or infinity hides the row instead of leaving the last reading.
        if (!double.IsFinite(value))
        {
            Hide(row);
            return false;
        }

        _grid.SetRowVisible(row, true);
        return true;
    }

    private bool Fresh(int row, long key, Godot.Color color)
    {
        // Colour is part of the key: a reading can change colour without its job changing — when
        // it crosses a threshold (`signed`, `suffix`), and when an unfilled mission's centre fades.
        // A key of time or altitude alone repainted the old colour and left the new one off.
        // A colour IS part of the job the row draws.
        key = key * 31 + color.ToArgb32();
        if (_keys[row] == key)
            return false;
        _keys[row] = key;
        return true;
    }

    private void Put(int row, string text, Godot.Color color)
    {
        DeckReadoutText.SplitUnit(text, out string value, out string unit);
        _grid.SetValue(row, value, unit, color);
    }

    public void Length(int row, double metres, Godot.Color color)
    {
        if (!Show(row, metres))
            return;

        // The physical unit changes only where the scale does. Stable coarse-to-precise bands
        // keep the shown metres moving smoothly and retain the operator's more important change
        // signal: where precision changes.
        double granularityMetres = Granularity(metres);
        // Example: 523 m uses granularity 100, giving key 523, which changes each metre. 52 300 m
        // uses 1 000, giving key 5 230, which changes every 10 m.
        long key = (long)Math.Round(metres * 100.0 / granularityMetres);
        if (!Fresh(row, key, color))
            return;
        Put(row, TelemetryText.Length(metres), color);
    }

    public void Speed(int row, double mps, Godot.Color color)
    {
        if (!Show(row, mps))
            return;

        // The metric changes glyph count as it crosses 1 000 m/s; mirroring that boundary forces
        // every high-speed digit to allocate.
        long key = (long)Math.Round(mps * (Math.Abs(mps) >= 1000.0 ? 0.1 : 10.0));
        if (!Fresh(row, key, color))
            return;
        Put(row, TelemetryText.Speed(mps), color);
    }

    public void SignedSpeed(int row, double mps, Godot.Color color)
    {
        if (!Show(row, mps))
            return;

        long magnitude = (long)Math.Round(mps * (Math.Abs(mps) >= 1000.0 ? 0.1 : 10.0));
        // The low bit carries the sign, so readings equal in size but opposite in sign never share
        // a key.
        if (!Fresh(row, magnitude * 2 + (mps < 0.0 ? 1 : 0), color))
            return;
        DeckReadoutText.SplitUnit(TelemetryText.Speed(Math.Abs(mps)), out string value, out string unit);
        // Magnitudes under 0.05 show no sign, so a near-zero reading does not flicker between +
        // and −.
        string sign = Math.Abs(mps) < 0.05 ? "" : (mps < 0.0 ? "−" : "+");
        _grid.SetValue(row, sign + value, unit, color);
    }

    public void Duration(int row, double seconds, Godot.Color color)
    {
        if (!Show(row, seconds))
            return;

        if (!Fresh(row, MissionClock.CountdownKey(seconds), color))
            return;
        Put(row, MissionClock.FormatCountdown(seconds), color);
    }

    public void Eta(int row, double seconds, Godot.Color color)
    {
        if (!Show(row, seconds))
            return;

        // Finite or placeholder text changes shape; ordinary ticking digits do not. The formatted
        // text is the key, so it is only split and shown when it changes.
        string formatted = TelemetryText.Duration(seconds);
        // Formatting runs every call; splitting and setting only run when the text's hash changes.
        if (!Fresh(row, formatted.GetHashCode(StringComparison.Ordinal), color))
            return;
        Put(row, formatted, color);
    }

    public void Reading(int row, string text, Godot.Color color)
    {
        if (text.Length == 0)
        {
            Hide(row);
            return;
        }

        // Labels can share an abstract math bus with degrees or percent. Hashing the formatted
        // whole value repaints only when the text or its colour changes.
        _grid.SetRowVisible(row, true);
        if (!Fresh(row, text.GetHashCode(StringComparison.Ordinal), color))
            return;
        Put(row, text, color);
    }

    public void Countdown(int row, double seconds, Godot.Color color)
    {
        if (!Show(row, seconds))
            return;

        bool future = seconds >= 0.0;
        // The low bit separates past from future. Zero counts as future and reads "T−".
        if (!Fresh(row, MissionClock.CountdownKey(Math.Abs(seconds)) * 2 + (future ? 0 : 1), color))
            return;

        DeckReadoutText.SplitUnit(MissionClock.FormatCountdown(Math.Abs(seconds)), out string value, out string unit);
        _grid.SetValue(row, (future ? "T−" : "T+") + value, unit, color);
    }

    public void Degrees(int row, double radians, Godot.Color color, bool signed = false, string suffix = "")
    {
        if (!Show(row, radians))
            return;

        double degrees = radians * 180.0 / Math.PI;
        // The key must carry EVERYTHING the text carries, including `suffix`.
        long angle = (long)Math.Round(degrees * 10.0) * 2 + (signed ? 1 : 0);
        if (!Fresh(row, (angle << 32) ^ (uint)suffix.GetHashCode(StringComparison.Ordinal), color))
            return;
        // The magnitude is formatted and the sign added separately, so a reading that rounds to
        // 0.0 carries no sign.
        string text = Math.Abs(degrees).ToString("0.0");
        if (signed)
            text = (degrees < -0.05 ? "−" : degrees > 0.05 ? "+" : "") + text;
        _grid.SetValue(row, text + "°", suffix.Trim(), color);
    }

    /// <summary>
    /// A formatted number with its unit kept separate, so the unit can be set small and in the
    /// lower-case muted colour the standard reserves for units.
    /// </summary>
    public void Fixed(int row, double value, int decimals, string unit, Godot.Color color, bool signed = false)
    {
        if (!Show(row, value))
            return;

        // Index into FixedFormats: a negative count becomes 0, and anything above 3 becomes 3.
        decimals = Math.Clamp(decimals, 0, FixedFormats.Length - 1);
        long rounded = (long)Math.Round(value * Math.Pow(10.0, decimals));
        // Decimals × 2 (0–6) plus the signed bit stays below 8. Example: 1.26 at 1 decimal,
        // signed, gives rounded 13 and key 13 × 8 + 2 + 1 = 107.
        if (!Fresh(row, rounded * 8 + decimals * 2 + (signed ? 1 : 0), color))
            return;

        string text = Math.Abs(value).ToString(FixedFormats[decimals]);
        // A value that rounds to zero is shown unsigned.
        if (signed && rounded != 0)
            text = (value < 0 ? "−" : "+") + text;
        else if (value < 0 && rounded != 0)
            text = "−" + text;
        _grid.SetValue(row, text, unit, color);
    }

    public void Text(int row, string text, Godot.Color color)
    {
        if (text.Length == 0)
        {
            Hide(row);
            return;
        }

        _grid.SetRowVisible(row, true);
        // Text rows are already formatted by their authority (TelemetryText, missile names,
        // phase labels).
        _keys[row] = long.MinValue;
        _grid.SetText(row, text, color);
    }

    public void Label(int row, string label) => _grid.SetLabel(row, label);

    // One coarse step above each metric decade.
    private static double Granularity(double metres)
    {
        double magnitude = Math.Abs(metres);
        if (magnitude < 1_000) return 100.0;
        if (magnitude < 1_000_000) return 1_000.0;
        if (magnitude < 1_000_000_000) return 1_000_000.0;
        return 1_000_000_000.0;
    }

    private static readonly string[] FixedFormats = { "0", "0.0", "0.00", "0.000" };
}
