/*
 * Turns a vessel's simulated state, plus optional anchor, rails and tag fields, into compact UTF-8
 * JSON objects with short keys, written straight into one growable byte buffer. Append and Encode
 * point a single reused Utf8JsonWriter at the end of that buffer. The static Write then emits one
 * object, and a flush makes the buffer's written count include it. Write hands per-part fields to
 * WriteDynamics, which nests them under a "dyn" object opened lazily through a shared flag. The
 * helpers leave out fields that are empty, false or not finite, so an absent key is the usual way
 * a default is sent.
 */
using System.Buffers;
using System.Globalization;
using System.Text.Json;
using GarleZa.Core.Maths;
using GarleZa.Core.Rocket.Blueprint;
using GarleZa.Core.Rocket.Parts;
using GarleZa.Core.Sim;

namespace GarleZa.Net;

/// <summary>
/// Encodes motion records without allocating a string. The buffer and the
/// writer are both reused from record to record.
/// </summary>
public sealed class MotionWriter {
  /// <summary>
  /// Holds every record since the last Clear back to back, with no separator between them; the
  /// offsets returned by Append index into this buffer.
  /// </summary>
  private readonly ArrayBufferWriter<byte> _buffer;
  /// <summary>
  /// Shared across records. With validation on, it throws if a record's objects and arrays are
  /// unbalanced or a property is written outside an object.
  /// </summary>
  private readonly Utf8JsonWriter _json;
  private int _recordStart;

  /// <summary>
  /// initialBytes is only the starting capacity; the buffer grows as records need more room.
  /// </summary>
  public MotionWriter(int initialBytes = 16 * 1024) {
    _buffer = new ArrayBufferWriter<byte>(initialBytes);
    _json = new Utf8JsonWriter(_buffer, new JsonWriterOptions { SkipValidation = false });
  }

  /// <summary>
  /// These spans view the live buffer, so after Clear they no longer describe the records written
  /// before it.
  /// </summary>
  public ReadOnlySpan<byte> Written => _buffer.WrittenSpan;
  public ReadOnlySpan<byte> Slice(int start, int length) =>
      _buffer.WrittenSpan.Slice(start, length);

  /// <summary>
  /// Rewinds the written count to zero without replacing the array, so the next record starts at
  /// offset 0 and overwrites the earlier bytes.
  /// </summary>
  public void Clear() => _buffer.ResetWrittenCount();

  /// <summary>
  /// Encodes one vessel and returns its offset and length. Records batch
  /// freely until the buffer is cleared. A consumer that keeps a record
  /// beyond that must copy it first.
  /// </summary>
  public (int Start, int Length) Append(Vessel v, double simTime, MotionAnchor? anchor, MotionTags tags) {
    _recordStart = _buffer.WrittenCount;
    // A writer accepts only one top-level value, so it is reset onto the buffer before each
    // record; bytes already written stay in place and the new object follows them.
    _json.Reset(_buffer);
    Write(_json, v, simTime, anchor, tags);
    // The writer commits its bytes to the buffer only when flushed, so WrittenCount is read after
    // this; if the buffer held 120 bytes and the record takes 300, the result is (120, 300).
    _json.Flush();
    return (_recordStart, _buffer.WrittenCount - _recordStart);
  }

  /// <summary>Encodes one payload containing only one vessel.</summary>
  public ReadOnlySpan<byte> Encode(Vessel v, double simTime, MotionAnchor? anchor, MotionTags tags) {
    // Clearing first puts the single record at offset 0, so the slice is the whole payload; it
    // aliases the shared buffer, and the next Clear or Append can overwrite it.
    Clear();
    var (start, length) = Append(v, simTime, anchor, tags);
    return Slice(start, length);
  }

  /// <summary>
  /// Writes one motion record.
  /// </summary>
  public static void Write(Utf8JsonWriter w, Vessel v, double simTime,
                           MotionAnchor? anchor, MotionTags tags) {
    // Write is static, so it can emit into any writer positioned where an object value may start;
    // the keys come out in a fixed order, with the tags last.
    var s = v.State;
    w.WriteStartObject();
    w.WriteString("t"u8, "motion");
    if (anchor.HasValue) {
      var a = anchor.Value;
      w.WriteString("anc"u8, a.Id);
      Number(w, "ax"u8, a.Rel.X);
      Number(w, "ay"u8, a.Rel.Y);
      Number(w, "avx"u8, a.RelVel.X);
      Number(w, "avy"u8, a.RelVel.Y);
    }
    w.WriteString("id"u8, v.Id);
    Number(w, "st"u8, simTime);
    w.WriteString("b"u8, v.PrimaryBody.Id);
    Number(w, "px"u8, s.PrecisePosition.Hi.X);
    Number(w, "py"u8, s.PrecisePosition.Hi.Y);
    // The residual is paired with the high word it corrects; a client that
    // has not been upgraded ignores both. Taken together they are the exact
    // planet-local precise position.
    if (RailsState.NeedsPreciseEvaluation(s.PrecisePosition.Hi)) {
      // A low word is written only when it is non-zero and the high word needs precise evaluation,
      // so most records carry neither "pxr" nor "pyr".
      if (s.PrecisePosition.Lo.X != 0) {
        Number(w, "pxr"u8, s.PrecisePosition.Lo.X);
      }
      if (s.PrecisePosition.Lo.Y != 0) {
        Number(w, "pyr"u8, s.PrecisePosition.Lo.Y);
      }
    }
    Number(w, "vx"u8, s.Velocity.X);
    Number(w, "vy"u8, s.Velocity.Y);
    Number(w, "a"u8, s.Angle);
    Number(w, "w"u8, s.AngularVelocity);
    Number(w, "th"u8, s.Throttle);
    w.WriteBoolean("en"u8, s.EngineOn);
    w.WriteBoolean("rc"u8, s.RcsEnabled);
    w.WriteBoolean("sa"u8, s.SasEnabled);
    // The SAS mode goes out as its integer value, not its name.
    w.WriteNumber("sm"u8, (int)s.SasMode);
    Number(w, "so"u8, s.SasAngleOffset);
    Number(w, "sc"u8, s.SasCalibration);
    Number(w, "sh"u8, s.SasAscentAltitudeMetres);
    // The target angle appears only while it is marked valid; otherwise "sat" is absent.
    if (s.SasTargetValid) {
      Number(w, "sat"u8, s.SasTargetAngle);
    }
    if (s.SasReferenceAngle is { } sasReferenceAngle) {
      Number(w, "sr"u8, sasReferenceAngle);
    }
    Number(w, "gi"u8, s.GimbalAngle);
    w.WriteBoolean("sl"u8, v.Sleeping);
    // "hf" is written only when true, so an absent key means the vessel has not flown.
    if (v.HasFlown) {
      w.WriteBoolean("hf"u8, true);
    }
    // The grace timer and impact speed are sent only while the settle grace is active.
    if (LiftSettleGrace.IsActive(s)) {
      Number(w, "lg"u8, s.LiftGraceSeconds);
      Number(w, "li"u8, s.LiftGraceImpactMps);
    }
    w.WriteBoolean("ht"u8, s.AtmosphericEntryHeatingActive);
    Number(w, "ch"u8, s.ChargeKwh);
    Number(w, "mc"u8, s.MaxChargeKwh);
    // Packed tank map, omitted entirely when the vessel has no tanks.
    if (s.TankFuelKg.Count > 0) {
      // The same NegativeInfinity baseline is given to both Count and Write; keep the two in step,
      // as the temperature map does with 400.
      PackedNumberMap.Write(w, "fl"u8, s.TankFuelKg, PackedNumberMap.Count(s.TankFuelKg, double.NegativeInfinity), double.NegativeInfinity);
    }
    // "de" and "ls" sit at record level, outside "dyn", and the overloads used here do not touch
    // the open flag.
    Ids(w, "de"u8, s.DisabledEngineIds);
    Ids(w, "ls"u8, s.LitSolidIds);
    WriteDynamics(w, s);
    // Stages are sent only when the vessel has a blueprint and its stage list differs from the
    // blueprint's, so a vessel without a blueprint sends none.
    if (v.Blueprint is { } bp && !VesselWire.SameStages(v.Stages, bp.Stages)) {
      w.WriteStartArray("sg"u8);
      for (int i = 0; i < v.Stages.Count; i++) {
        StageSpec sp = v.Stages[i];
        w.WriteStartObject();
        // Each stage always carries a part-id array, even an empty one; the other stage keys
        // appear only when non-empty or set.
        w.WriteStartArray("p"u8);
        for (int k = 0; k < sp.PartIds.Count; k++) {
          w.WriteStringValue(sp.PartIds[k]);
        }
        w.WriteEndArray();
        if (sp.OffIds.Count > 0) {
          Ids(w, "o"u8, sp.OffIds);
        }
        if (sp.ForceOnIds.Count > 0) {
          Ids(w, "f"u8, sp.ForceOnIds);
        }
        if (sp.SasCalibration is { } sasCalibration) {
          Number(w, "c"u8, sasCalibration);
        }
        if (sp.Actions.Count > 0) {
          w.WriteStartObject("a"u8);
          foreach (var act in sp.Actions) {
            // Each action is written under its string key as the integer value of its enum.
            w.WriteNumber(act.Key, (int)act.Value);
          }
          w.WriteEndObject();
        }
        w.WriteEndObject();
      }
      w.WriteEndArray();
    }
    // Rails are left out when the tags ask for that or when the vessel has no rails.
    if (!tags.WithoutRails && v.Rails is { } r) {
      w.WriteStartObject("r"u8);
      Number(w, "mu"u8, r.Elements.Mu);
      Number(w, "sma"u8, r.Elements.SemiMajorAxis);
      Number(w, "e"u8, r.Elements.Eccentricity);
      Number(w, "ap"u8, r.Elements.ArgumentOfPeriapsis);
      Number(w, "ta"u8, r.Elements.TrueAnomalyAtEpoch);
      w.WriteBoolean("pro"u8, r.Elements.Prograde);
      Number(w, "ep"u8, r.Epoch);
      Number(w, "a0"u8, r.Angle0);
      Number(w, "w0"u8, r.AngularVelocity0);
      // Radial and near-parabolic conics also publish their epoch state, so a
      // client can draw them instead of guessing from the elements alone.
      if (r.Elements.EpochState is { } conicState &&
          (r.Elements.IsRadialRail || Math.Abs(r.Elements.Eccentricity - 1.0) < 0.001)) {
        // With e = 0.9995 the test passes, since |e - 1| = 0.0005, while e = 0.998 fails unless
        // the rail is radial; a missing epoch state writes nothing either way.
        Number(w, "rpx"u8, conicState.Position.X);
        Number(w, "rpy"u8, conicState.Position.Y);
        Number(w, "rvx"u8, conicState.Velocity.X);
        Number(w, "rvy"u8, conicState.Velocity.Y);
      }
      // The carried offset is the body-local origin offset at this same epoch.
      if (r.IsCarried) {
        Number(w, "ox"u8, r.CarriedOffset0.X);
        Number(w, "oy"u8, r.CarriedOffset0.Y);
      }
      // The handoff anchor sends its time and its position split by word. An
      // unmeasured anchor writes nothing.
      if (r.AnchorMeasured) {
        Number(w, "at"u8, r.ConicAnchorTime);
        Number(w, "ahx"u8, r.ConicAnchor.Hi.X);
        Number(w, "ahy"u8, r.ConicAnchor.Hi.Y);
        Number(w, "alx"u8, r.ConicAnchor.Lo.X);
        Number(w, "aly"u8, r.ConicAnchor.Lo.Y);
      }
      w.WriteEndObject();
    }
    if (tags.Domain is { } domain) {
      w.WriteNumber("domain"u8, domain);
    }
    if (tags.Ghost) {
      w.WriteBoolean("gh"u8, true);
    }
    if (tags.Topology is { } topology) {
      w.WriteNumber("topology"u8, topology);
    }
    if (tags.Sequence is { } sequence) {
      w.WriteNumber("ms"u8, sequence);
    }
    if (tags.HeldUntil is { } heldUntil && double.IsFinite(heldUntil)) {
      // Only a finite hold time is written.
      Number(w, "hu"u8, heldUntil);
    }
    if (tags.ClockRate is { } clockRate && double.IsFinite(clockRate) && clockRate >= 0.0) {
      // A negative or non-finite clock rate is dropped, while 0 is kept; a rate of -1 sends no
      // "cr" key.
      Number(w, "cr"u8, clockRate);
    }
    w.WriteEndObject();
  }

  /// <summary>
  /// The per-part dynamics the renderer needs, keyed by part id and grouped
  /// under one object that is only opened once something is written.
  /// </summary>
  private static void WriteDynamics(Utf8JsonWriter w, VesselState s) {
    // open records whether "dyn" has been started. Every writer below must call Open before
    // writing its property, or that property lands in the record instead of "dyn"; the final check
    // closes the object.
    var open = false;
    Numbers(w, ref open, "ja"u8, s.JointAngle);
    Numbers(w, ref open, "jv"u8, s.JointAngularVelocity);
    Numbers(w, ref open, "jt"u8, s.JointTargetAngle);
    if (s.ActiveJointId != null) {
      Open(w, ref open);
      w.WriteString("aj"u8, s.ActiveJointId);
    }
    Ids(w, ref open, "dg"u8, s.DiggingDrillIds);
    Numbers(w, ref open, "lz"u8, s.WeaponStartedAt);
    Ids(w, ref open, "uj"u8, s.UnlockedJointIds);
    var scorched = false;
    // The "sc" object opens on the first visible entry. This key lives inside "dyn", so it does
    // not clash with the record-level SAS calibration "sc".
    foreach (var (id, scorch) in s.PartScorch) {
      // Only visibly scorched parts are sent; the field is absent otherwise.
      if (!scorch.IsVisible) {
        continue;
      }
      if (!scorched) {
        Open(w, ref open);
        w.WriteStartObject("sc"u8);
        scorched = true;
      }
      // Each visible scorch is a three-number array: intensity step, direction sector, then
      // pattern.
      w.WriteStartArray(id);
      w.WriteNumberValue(scorch.VisualIntensityStep);
      w.WriteNumberValue((int)scorch.DirectionSector);
      w.WriteNumberValue((int)scorch.Pattern);
      w.WriteEndArray();
    }
    if (scorched) {
      w.WriteEndObject();
    }
    Ids(w, ref open, "es"u8, s.ElectricallyStarvedEngineIds);
    Ids(w, ref open, "dw"u8, s.DisabledWheelIds);
    Ids(w, ref open, "dc"u8, s.DisabledControlSurfaceIds);
    // Drive state is sent if any one of the three is active or non-zero.
    if (s.WheelDriveActive || s.WheelDriving || s.WheelDriveInput != 0.0) {
      Open(w, ref open);
      w.WriteStartObject("wd"u8);
      w.WriteBoolean("ground"u8, s.WheelDriveActive);
      w.WriteBoolean("drive"u8, s.WheelDriving);
      Number(w, "input"u8, s.WheelDriveInput);
      w.WriteEndObject();
    }
    Numbers(w, ref open, "df"u8, s.DeployableFraction);
    Ids(w, ref open, "dd"u8, s.DeployedDeployableIds);
    Ids(w, ref open, "cw"u8, s.CabinLightsOnIds);
    Numbers(w, ref open, "cf"u8, s.CargoBayFraction);
    Ids(w, ref open, "co"u8, s.CargoBayOpenIds);
    Numbers(w, ref open, "ws"u8, s.WheelSpinAngle);
    Numbers(w, ref open, "wc"u8, s.WheelCompression);
    Numbers(w, ref open, "wg"u8, s.WingControlDeflection);
    Numbers(w, ref open, "gc"u8, s.GimbalCentreRad);
    // When RCS is on and any nozzle entry exists, "rn" is written even if every value is zero, in
    // which case it is an empty object.
    if (s.RcsEnabled && s.RcsNozzleIntensity.Count > 0) {
      Open(w, ref open);
      w.WriteStartObject("rn"u8);
      foreach (var (id, values) in s.RcsNozzleIntensity) {
        var any = false;
        for (int i = 0; i < values.Count; i++) {
          // A nozzle whose values are all zero or negative is skipped entirely; otherwise all of
          // its values are written.
          if (values[i] > 0) {
            any = true;
            break;
          }
        }
        if (any) {
          w.WriteStartArray(id);
          for (int i = 0; i < values.Count; i++) {
            // Values here are positional, so NumberValue writes 0 in place of a non-finite value
            // to keep later indices aligned.
            NumberValue(w, values[i]);
          }
          w.WriteEndArray();
        }
      }
      w.WriteEndObject();
    }
    if (s.ParachuteState.Count > 0) {
      Open(w, ref open);
      w.WriteStartObject("ps"u8);
      foreach (var (id, state) in s.ParachuteState) {
        // Each state is sent by its enum name; a value with no defined name falls back to its
        // invariant integer text.
        w.WriteString(id, Enum.GetName(state) ?? ((int)state).ToString(CultureInfo.InvariantCulture));
      }
      w.WriteEndObject();
      // Deployment times follow under "pa" whenever "ps" is written, even if no part has a time
      // yet.
      w.WriteStartObject("pa"u8);
      foreach (var (id, t) in s.ParachuteDeployedAt) {
        Number(w, id, t);
      }
      w.WriteEndObject();
    }
    if (s.Astronaut is { } a) {
      Open(w, ref open);
      w.WriteStartObject("as"u8);
      Number(w, "wf"u8, a.WalkFacing);
      Number(w, "wp"u8, a.WalkPhaseM);
      w.WriteBoolean("gr"u8, a.GroundedThisTick);
      Number(w, "jd"u8, a.JetpackDutyThisTick);
      w.WriteBoolean("dead"u8, a.IsDead);
      Number(w, "o2"u8, a.OxygenSeconds);
      // The sidearm, clip and ladder fields appear only when true or non-null.
      if (a.SidearmDrawn) {
        w.WriteBoolean("sd"u8, true);
      }
      if (a.Clipped) {
        w.WriteBoolean("cl"u8, true);
      }
      if (a.LadderVesselId != null) {
        w.WriteString("lv"u8, a.LadderVesselId);
      }
      if (a.LadderPartId != null) {
        w.WriteString("lp"u8, a.LadderPartId);
      }
      if (a.HeldRock is { } held) {
        w.WriteStartObject("hr"u8);
        w.WriteString("id"u8, held.Id);
        w.WriteString("name"u8, held.Name);
        w.WriteString("bodyId"u8, held.BodyId);
        w.WriteNumber("cell"u8, held.Cell);
        Number(w, "size"u8, held.SizeMetres);
        w.WriteNumber("shape"u8, held.Shape);
        w.WriteBoolean("flip"u8, held.Flip);
        Number(w, "brightness"u8, held.Brightness);
        w.WriteEndObject();
      }
      w.WriteEndObject();
    }
    if (s.AtmosphericEntryHeatingActive && s.PartTemperatureK.Count > 0) {
      // Temperatures are sent only during entry heating, and only when some
      // part differs from the 400 K baseline.
      var count = PackedNumberMap.Count(s.PartTemperatureK, 400.0);
      // A count of zero skips Open, so entry heating alone never produces an empty "dyn".
      if (count > 0) {
        Open(w, ref open);
        PackedNumberMap.Write(w, "tk"u8, s.PartTemperatureK, count, 400.0);
      }
    }
    // "dyn" is closed only if some field opened it; otherwise the record has no "dyn" key at all.
    if (open) {
      w.WriteEndObject();
    }
  }

  /// <summary>
  /// Idempotent: the first caller starts "dyn", and later calls return at once.
  /// </summary>
  private static void Open(Utf8JsonWriter w, ref bool open) {
    if (open) {
      return;
    }

    w.WriteStartObject("dyn"u8);
    open = true;
  }

  /// <summary>
  /// An empty map returns before Open, so it neither writes a key nor starts "dyn"; the Dictionary
  /// overload below behaves the same way.
  /// </summary>
  private static void Numbers(Utf8JsonWriter w, ref bool open, ReadOnlySpan<byte> key,
                              VersionedDictionary<string, double> values) {
    if (values.Count == 0) {
      return;
    }

    Open(w, ref open);
    w.WriteStartObject(key);
    foreach (var (id, value) in values) {
      Number(w, id, value);
    }

    w.WriteEndObject();
  }

  private static void Numbers(Utf8JsonWriter w, ref bool open, ReadOnlySpan<byte> key,
                              Dictionary<string, double> values) {
    if (values.Count == 0) {
      return;
    }

    Open(w, ref open);
    w.WriteStartObject(key);
    foreach (var (id, value) in values) {
      Number(w, id, value);
    }
    w.WriteEndObject();
  }

  /// <summary>
  /// Emptiness is checked before Open so an empty set leaves "dyn" unopened; the set is then handed
  /// to the overload without the flag.
  /// </summary>
  private static void Ids(Utf8JsonWriter w, ref bool open, ReadOnlySpan<byte> key, HashSet<string> ids) {
    if (ids.Count == 0) {
      return;
    }

    Open(w, ref open);
    Ids(w, key, ids);
  }

  private static void Ids(Utf8JsonWriter w, ReadOnlySpan<byte> key, HashSet<string> ids) {
    if (ids.Count == 0) {
      return;
    }

    w.WriteStartArray(key);
    foreach (var id in ids) {
      w.WriteStringValue(id);
    }

    w.WriteEndArray();
  }

  private static void Ids(Utf8JsonWriter w, ref bool open, ReadOnlySpan<byte> key,
                          VersionedSet<string> ids) {
    if (ids.Count == 0) {
      return;
    }

    Open(w, ref open);
    w.WriteStartArray(key);
    foreach (var id in ids) {
      w.WriteStringValue(id);
    }

    w.WriteEndArray();
  }

  private static void Ids(Utf8JsonWriter w, ReadOnlySpan<byte> key, VersionedSet<string> ids) {
    if (ids.Count == 0) {
      return;
    }

    w.WriteStartArray(key);
    foreach (var id in ids) {
      w.WriteStringValue(id);
    }

    w.WriteEndArray();
  }

  /// <summary>
  /// A set that is not a HashSet writes its array even when empty, unlike the other overloads,
  /// which skip empty sets.
  /// </summary>
  private static void Ids(Utf8JsonWriter w, ReadOnlySpan<byte> key, IReadOnlySet<string> ids) {
    if (ids is HashSet<string> set) {
      Ids(w, key, set);
      return;
    }

    w.WriteStartArray(key);
    foreach (var id in ids) {
      w.WriteStringValue(id);
    }

    w.WriteEndArray();
  }

  /// <summary>
  /// A non-finite value drops the whole property, so NaN or infinity shows up as an absent key.
  /// </summary>
  private static void Number(Utf8JsonWriter w, ReadOnlySpan<byte> key, double value) {
    if (double.IsFinite(value)) {
      w.WriteNumber(key, value);
    }
  }

  private static void Number(Utf8JsonWriter w, string key, double value) {
    if (double.IsFinite(value)) {
      w.WriteNumber(key, value);
    }
  }

  /// <summary>
  /// Inside an array a value cannot be skipped without shifting the rest, so a non-finite value
  /// becomes 0.
  /// </summary>
  private static void NumberValue(Utf8JsonWriter w, double value) {
    if (double.IsFinite(value)) {
      w.WriteNumberValue(value);
    } else {
      w.WriteNumberValue(0);
    }
  }
}
