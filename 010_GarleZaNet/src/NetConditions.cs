using System.Globalization;
using static System.FormattableString;

namespace GarleZa.Net;

/// <summary>
/// A deterministic loss-and-delay profile. Being a record, a set of
/// conditions compares and prints by value.
/// </summary>
public sealed record NetConditions {
  public double DelayMs { get; init; }
  public double JitterMs { get; init; }
  public double LossPercent { get; init; }
  public double DuplicatePercent { get; init; }
  public double StallPercent { get; init; }
  public double StallMs { get; init; } = 300;
  public double RateKbit { get; init; }
  public int Seed { get; init; } = 1;

  public override string ToString() =>
      Invariant($"delay={DelayMs:0.#}ms jitter={JitterMs:0.#}ms loss={LossPercent:0.##}% dup={DuplicatePercent:0.##}% stall={StallPercent:0.##}%/{StallMs:0}ms rate={(RateKbit > 0 ? RateKbit.ToString("0.#", CultureInfo.InvariantCulture) + "kbit" : "unlimited")} seed={Seed}");

  /// <summary>
  /// Parses a comma-separated key=value list such as
  /// <c>loss=5%,delay=80ms,jitter=20,rate=128kbit,seed=3</c>.
  /// </summary>
  public static bool TryParse(string text, out NetConditions conditions, out string? error) {
    // On failure, conditions holds the defaults and error says why.
    conditions = new NetConditions();
    error = null;
    if (string.IsNullOrWhiteSpace(text)) {
      error = "empty";
      return false;
    }

    // Commas, semicolons and spaces all separate pairs, so "delay = 80" splits into three parts
    // and fails.
    foreach (var part in text.Split(new[] { ',', ';', ' ' }, StringSplitOptions.RemoveEmptyEntries)) {
      var eq = part.IndexOf('=');
      if (eq <= 0) {
        error = $"'{part}' is not key=value";
        return false;
      }

      var key = part[..eq].Trim().ToLowerInvariant();
      var value = part[(eq + 1)..].Trim().ToLowerInvariant();
      // Units are stripped whatever the key is, so "loss=5ms" is read as 5.
      foreach (var unit in new[] { "kbit", "ms", "%" }) {
        if (value.EndsWith(unit, StringComparison.Ordinal)) {
          value = value[..^unit.Length];
        }
      }

      // Float allows exponents such as 1e2. An overflowing value like 1e400 parses to infinity and
      // is rejected, along with NaN and negatives.
      if (!double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out var number) ||
          !double.IsFinite(number) || number < 0) {
        error = $"'{part}' needs a number of zero or more";
        return false;
      }

      // A repeated key overrides the earlier one. Percentages are capped at 100, and a seed is
      // truncated and capped, so 3.7 becomes 3.
      NetConditions? next = key switch {
        "delay" => conditions with { DelayMs = number },
        "jitter" => conditions with { JitterMs = number },
        "loss" => conditions with { LossPercent = Math.Min(number, 100) },
        "dup" => conditions with { DuplicatePercent = Math.Min(number, 100) },
        "stall" => conditions with { StallPercent = Math.Min(number, 100) },
        "stallms" => conditions with { StallMs = number },
        "rate" => conditions with { RateKbit = number },
        "seed" => conditions with { Seed = (int)Math.Min(number, int.MaxValue) },
        _ => null,
      };
      if (next == null) {
        error = $"unknown key '{key}'";
        return false;
      }
      conditions = next;
    }

    return true;
  }

  /// <summary>
  /// One direction of the path. It keeps a link's virtual clock: ordered
  /// traffic is paced through a bottleneck and may not pass what was already
  /// sent, datagrams choose their time at send and may pass each other or be
  /// duplicated, and a stall holds back the ordered traffic behind it.
  /// </summary>
  public sealed class Direction {
    private readonly NetConditions _conditions;
    private readonly Random _random;
    private double _lastOrderedDue = double.NegativeInfinity;
    private double _busyUntil = double.NegativeInfinity;

    /// <summary>
    /// The seed is passed separately from the conditions' Seed. The same seed and the same sequence
    /// of calls give the same schedule.
    /// </summary>
    public Direction(NetConditions conditions, int seed) {
      _conditions = conditions;
      _random = new Random(seed);
    }

    public long Lost { get; private set; }
    public long Duplicated { get; private set; }
    public long Stalled { get; private set; }

    /// <summary>
    /// Decides when a packet arrives. Zero copies means it was lost; a second
    /// copy is only ever given to datagrams.
    /// </summary>
    public int Schedule(double now, int bytes, bool unordered, out double due, out double secondDue) {
      due = secondDue = now;
      // Only datagrams can be lost. The draw happens only for them, so the random sequence depends
      // on the mix of traffic.
      if (unordered && _random.NextDouble() * 100 < _conditions.LossPercent) {
        Lost++;
        return 0;
      }

      var releaseAt = now;
      if (_conditions.RateKbit > 0) {
        var startAt = Math.Max(now, _busyUntil);
        // This is transmission time in seconds: 1200 bytes at 128 kbit take 9600 / 128000 = 0.075
        // s. Lost datagrams never occupy the link.
        _busyUntil = startAt + bytes * 8.0 / (_conditions.RateKbit * 1000.0);
        releaseAt = _busyUntil;
      }

      due = releaseAt + Latency();
      if (!unordered) {
        if (_random.NextDouble() * 100 < _conditions.StallPercent) {
          Stalled++;
          due += _conditions.StallMs / 1000.0;
        }
        // An ordered packet never arrives before an earlier ordered one, so one stall delays
        // everything queued behind it.
        due = Math.Max(due, _lastOrderedDue);
        _lastOrderedDue = due;
        return 1;
      }

      if (_random.NextDouble() * 100 >= _conditions.DuplicatePercent) {
        return 1;
      }

      Duplicated++;
      // The copy draws its own latency and can arrive before the first.
      secondDue = releaseAt + Latency();
      return 2;
    }

    /// <summary>
    /// Latency is uniform in delay ± jitter and floored at zero. For example, delay 80 and jitter
    /// 20 give 0.06 to 0.1 s.
    /// </summary>
    private double Latency() => Math.Max(0, _conditions.DelayMs + _conditions.JitterMs * (2 * _random.NextDouble() - 1)) / 1000.0;
  }
}
