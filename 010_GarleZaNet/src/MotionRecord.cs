/*
 * Parses one compact JSON motion packet for a single vessel into reusable fields, then writes that
 * state onto a Vessel. TryRead clears every field, streams the bytes with Utf8JsonReader and
 * routes each top-level key through ReadTop to nested readers for rails, dynamics, stages and
 * keyed groups. Optional groups keep a presence flag, so ApplyTo can tell a group the packet left
 * out from one it sent empty. ApplyTo is meant to follow a TryRead that returned true: it copies
 * scalars, replaces sets and maps whole, keeps or rebuilds the stage plan, and finally keeps,
 * rebuilds or drops the vessel's RailsState. Parsing and applying share per-instance scratch
 * collections and a string pool, so calls on one instance must not overlap.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using GarleZa.Core.Bodies;
using GarleZa.Core.Maths;
using GarleZa.Core.Orbit;
using GarleZa.Core.Rocket.Blueprint;
using GarleZa.Core.Rocket.Parts;
using GarleZa.Core.Sim;

namespace GarleZa.Net;

/// <summary>
/// The latest movement state for one vessel, in the same meaning as a full vessel record: position,
/// velocity, and rails.
/// </summary>
public sealed class MotionRecord
{
	// Identifiers repeat from record to record. Pooling them per instance avoids one allocation per
	// occurrence, and the pool is cleared once it reaches its size limit.
	private const int MaximumPooledStrings = 65_536;
	/// <summary>
	/// Identifiers whose raw UTF-8 value is longer than this many bytes skip the pool and are
	/// allocated by GetString, because the unescaped text must fit in _chars.
	/// </summary>
	private const int MaximumPooledChars = 512;
	/// <summary>
	/// Passed to the reader as MaxDepth; deeper nesting makes the reader throw JsonException, which
	/// TryRead reports as false.
	/// </summary>
	private const int MaximumDepth = 8;
	/// <summary>
	/// Limit on group rows and values counted by CountEntry over one packet; Reset zeroes the count
	/// at the start of each TryRead.
	/// </summary>
	internal const int MaximumEntries = 524_288;
	/// <summary>
	/// Keyed only by the hash of the characters, so each hash holds one string; a different string
	/// with the same hash overwrites the slot.
	/// </summary>
	private readonly Dictionary<int, string> _strings = new();
	/// <summary>
	/// Scratch target for CopyString; its contents are valid only until the next PooledString call.
	/// </summary>
	private readonly char[] _chars = new char[MaximumPooledChars];
	/// <summary>
	/// Shared scratch set for FillKeys, ApplySet and ApplyScorch; each clears it before use, so it
	/// carries nothing from one call to the next.
	/// </summary>
	private readonly HashSet<string> _keys = new(StringComparer.Ordinal);
	/// <summary>
	/// Scratch sets that SameStages refills for each stage it compares.
	/// </summary>
	private readonly HashSet<string> _stageOff = new(StringComparer.Ordinal);
	private readonly HashSet<string> _stageOn = new(StringComparer.Ordinal);
	/// <summary>
	/// Number of entries counted so far in the current packet.
	/// </summary>
	private int _entries;
	public string Id = "";
	public string? Type;
	public string? Body;
	public double Stamp;
	/// <summary>
	/// False when `st` is missing or not a finite number; Stamp is then 0.
	/// </summary>
	public bool HasStamp;

	public Vec2D Position;
	/// <summary>
	/// Adds the sub-double remainder to the rounded Position; TryRead recomputes PositionRemainder
	/// relative to Position before returning true.
	/// </summary>
	public PreciseVec2 PrecisePosition => PreciseVec2.From(Position) + PositionRemainder;
	public Vec2D Velocity;
	public Vec2D PositionRemainder;
	public double Angle;
	public double AngularVelocity;
	public double? Throttle;
	public double? Charge;
	public double? MaxCharge;
	public double? SasTarget;
	public double? SasReference;
	public int? SasMode;
	/// <summary>
	/// NaN when the packet omits `hu` or sends a non-number; the same NaN fallback holds for
	/// ClockRate, JourneyRate, JourneyHostClock and the journey galactic components.
	/// </summary>
	public double HeldUntil = double.NaN;
	public bool EngineOn;
	public bool Rcs;
	public bool Sas;
	public bool Sleeping;
	public bool HasFlown;
	public bool Heating;
	public bool Ghost;
	public double SasOffset;
	public double SasCalibration;
	public double SasAscentAltitude;
	public double Gimbal;
	public double LiftGraceSeconds;
	public double LiftGraceImpact;
	public string? AnchorId;
	public Vec2D AnchorRel;
	public Vec2D AnchorRelVel;
	public ulong? Domain;
	public ulong? Topology;
	public ulong? Sequence;
	public ulong? JourneyClock;
	public PreciseTime JourneyProperOffset;
	public double ClockRate = double.NaN;
	public double JourneyRate = double.NaN;
	public string? JourneySystem;
	public bool JourneyInterstellar;
	/// <summary>
	/// Each component stays NaN on its own when its key is missing or invalid.
	/// </summary>
	public Vec2D JourneyGalactic = new(double.NaN, double.NaN);
	public Vec2D JourneyGalacticVelocity;
	public double JourneyHostClock = double.NaN;
	public bool HasRails;
	/// <summary>
	/// Orbit fields from the `r` object; they matter only when HasRails is set, and they feed both
	/// SameRails and the KeplerianElements that ApplyTo builds.
	/// </summary>
	private double _mu;
	private double _sma;
	private double _e;
	private double _ap;
	private double _ta;
	private double _epoch;
	private double _a0;
	private double _w0;
	/// <summary>
	/// Defaults to true, both in Reset and when `pro` is not a boolean.
	/// </summary>
	private bool _prograde;
	/// <summary>
	/// Set when the rails object carried `rpx`; it selects the epoch-state form of the elements.
	/// </summary>
	private bool _radial;
	private Vec2D _radialPosition;
	private Vec2D _radialVelocity;
	private Vec2D _carried;
	private bool _hasAnchor;
	private double _anchorTime;
	private Vec2D _anchorHi;
	private Vec2D _anchorLo;
	/// <summary>
	/// The five anchor bits set by `at`, `ahx`, `ahy`, `alx` and `aly`: 1 + 2 + 4 + 8 + 16 = 31.
	/// </summary>
	private const int AllAnchorParts = 31;
	/// <summary>
	/// Presence flags that decide whether ApplyTo replaces, merges or clears the matching vessel
	/// collections.
	/// </summary>
	private bool _hasFuel, _hasDisabled, _hasLit, _hasDynamics, _hasStages;
	/// <summary>
	/// Tank id to fuel mass pairs from `fl`, applied as an update of the listed tanks only.
	/// </summary>
	private readonly List<KeyValuePair<string, double>> _fuel = new();
	private readonly List<string> _disabled = new();
	private readonly List<string> _lit = new();
	// Each group records whether it was present in the packet.
	private readonly Numbers[] _numbers =
	{
		new Numbers(), new Numbers(), new Numbers(), new Numbers(), new Numbers(), new Numbers(),
		new Numbers(), new Numbers(), new Numbers(), new Numbers(), new Numbers(), new Numbers()
	};
	/// <summary>
	/// One slot per IdGroup member in declaration order; IdGroup.Count is 8, matching the eight
	/// entries.
	/// </summary>
	private readonly Ids[] _ids =
	{
		new Ids(), new Ids(), new Ids(), new Ids(), new Ids(), new Ids(), new Ids(), new Ids()
	};
	/// <summary>
	/// Applied only when `dyn` was present; otherwise the active joint is cleared.
	/// </summary>
	private string? _activeJoint;
	private bool _hasScorch;
	/// <summary>
	/// Rows from `sc`: part id and the first three integers of its array.
	/// </summary>
	private readonly List<(string Id, int Intensity, int Direction, int Pattern)> _scorch = new();
	private bool _hasWheel, _wheelGround, _wheelDrive;
	private double _wheelInput;
	private bool _hasNozzles;
	/// <summary>
	/// Each entry is a slice of _nozzleValues, so all nozzles share one flat value list.
	/// </summary>
	private readonly List<(string Id, int Start, int Count)> _nozzles = new();
	private readonly List<double> _nozzleValues = new();
	private bool _hasChutes;
	private readonly List<(string Id, ParachuteState State)> _chutes = new();
	private bool _hasSuit, _suitGrounded, _suitDead, _suitSidearm, _suitClipped;
	/// <summary>
	/// Null means the suit feed left the value out, and ApplyTo keeps the astronaut's previous
	/// value.
	/// </summary>
	private double? _suitFacing, _suitPhase, _suitOxygen;
	private string? _suitLadderVessel, _suitLadderPart;
	private double _suitJet;
	private bool _hasRock;
	private string? _rockId, _rockName, _rockBody;
	private long _rockCell;
	/// <summary>
	/// Reset and ResetRock start these at 0.4 and 1, the same values ReadRock uses as fallbacks, so
	/// a missing field and an invalid one give the same result.
	/// </summary>
	private double _rockSize, _rockBrightness;
	private int _rockShape;
	private bool _rockFlip;
	/// <summary>
	/// Flat list holding the part, off and force-on ids of every stage; the _stages rows refer to
	/// it by start and count.
	/// </summary>
	private readonly List<string> _stageIds = new();
	/// <summary>
	/// Start and count into _stageIds for `p`, `o` and `f`, the start into _stageActions, then the
	/// action count and the optional calibration.
	/// </summary>
	private readonly List<(int PartStart, int PartCount, int OffStart, int OffCount, int OnStart,
		int OnCount, int ActionStart, (int Count, double? Calibration))> _stages = new();
	private readonly List<KeyValuePair<string, double>> _stageActions = new();
	/// <summary>
	/// Receives one stage's `a` group first, because the packed form clears its target list and
	/// would otherwise wipe earlier stages' actions.
	/// </summary>
	private readonly List<KeyValuePair<string, double>> _stageActionScratch = new();
	/// <summary>
	/// Rebuilt by FillStageActions for the stage being built or compared.
	/// </summary>
	private readonly Dictionary<string, StagedAction> _stageActionLookup = new(StringComparer.Ordinal);
	/// <summary>
	/// Passed by reference so PackedNumberMap.Decode can replace the buffer.
	/// </summary>
	private byte[] _packedPlanes = new byte[1024];

	/// <summary>
	/// Number of strings currently held by the pool.
	/// </summary>
	internal int PooledStrings => _strings.Count;

	/// <summary>
	/// Increments before comparing, so the 524,289th entry of a packet throws and TryRead returns
	/// false.
	/// </summary>
	private void CountEntry()
	{
		if (++_entries > MaximumEntries)
			throw new InvalidOperationException("Motion record entry limit exceeded.");
	}

	/// <summary>One number-valued snapshot group.</summary>
	private sealed class Numbers
	{
		internal bool Present;
		internal readonly List<KeyValuePair<string, double>> Items = new();
	}

	/// <summary>One identifier-valued snapshot group.</summary>
	private sealed class Ids
	{
		internal bool Present;
		internal readonly List<string> Items = new();
	}

	/// <summary>
	/// Every field TryRead can write returns to its default, so nothing from an earlier packet
	/// survives into a record that leaves it out. The string pool is kept, and the stage-action
	/// scratch list and lookup are cleared where they are used.
	/// </summary>
	private void Reset()
	{
		_entries = 0;
		Type = null;
		Id = "";
		Body = null;
		Stamp = 0;
		HasStamp = false;
		Position = PositionRemainder = Velocity = Vec2D.Zero;
		Angle = AngularVelocity = 0;
		Throttle = Charge = MaxCharge = SasTarget = SasReference = null;
		SasMode = null;
		Ghost = Heating = HasFlown = Sleeping = Sas = Rcs = EngineOn = false;
		SasOffset = SasCalibration = SasAscentAltitude = Gimbal = 0;
		LiftGraceSeconds = LiftGraceImpact = 0;
		AnchorId = null;
		AnchorRel = AnchorRelVel = Vec2D.Zero;
		Domain = Topology = Sequence = null;
		HeldUntil = double.NaN;
		ClockRate = double.NaN;
		JourneyClock = null;
		JourneyProperOffset = PreciseTime.Zero;
		ClockRate = JourneyRate = double.NaN;
		JourneySystem = null;
		JourneyInterstellar = false;
		JourneyGalactic = new Vec2D(double.NaN, double.NaN);
		JourneyGalacticVelocity = Vec2D.Zero;
		JourneyHostClock = double.NaN;
		HasRails = false;
		_mu = _sma = _e = _ap = _ta = _epoch = _a0 = _w0 = 0;
		// Matches the fallback for a `pro` value that is not a boolean.
		_prograde = true;
		_radial = false;
		_radialPosition = _radialVelocity = _carried = Vec2D.Zero;
		_hasAnchor = false;
		_anchorTime = 0;
		_anchorHi = _anchorLo = Vec2D.Zero;
		_hasStages = _hasDynamics = _hasLit = _hasDisabled = _hasFuel = false;
		_fuel.Clear();
		_disabled.Clear();
		_lit.Clear();
		foreach (var numbers in _numbers)
		{
			numbers.Present = false;
			numbers.Items.Clear();
		}
		foreach (var ids in _ids)
		{
			ids.Present = false;
			ids.Items.Clear();
		}
		_activeJoint = null;
		_hasScorch = false;
		_scorch.Clear();
		_hasWheel = _wheelGround = _wheelDrive = false;
		_wheelInput = 0;
		_hasNozzles = false;
		_nozzles.Clear();
		_nozzleValues.Clear();
		_hasChutes = false;
		_chutes.Clear();
		_hasSuit = _suitGrounded = _suitDead = _suitSidearm = _suitClipped = false;
		_suitFacing = _suitPhase = _suitOxygen = null;
		_suitLadderVessel = _suitLadderPart = null;
		_suitJet = 0;
		ResetRock();
		_stageIds.Clear();
		_stages.Clear();
		_stageActions.Clear();
	}

	/// <summary>
	/// Called by Reset and at the start of each `hr` object, so a repeated or non-object `hr` drops
	/// any earlier rock.
	/// </summary>
	private void ResetRock()
	{
		_hasRock = false;
		_rockId = _rockName = _rockBody = null;
		_rockCell = 0;
		_rockSize = 0.4;
		_rockBrightness = 1;
		_rockShape = 0;
		_rockFlip = false;
	}

	/// <summary>One packet may replace a stale instance. A bad optional field skips itself rather
	/// than allocating a temporary tree or rejecting the essential transform.</summary>
	public bool TryRead(ReadOnlySpan<byte> json)
	{
		// If this returns false, the fields hold whatever was parsed before the failure, so
		// ApplyTo is meaningful only after true.
		Reset();
		var r = new Utf8JsonReader(json, new JsonReaderOptions { MaxDepth = MaximumDepth });
		try
		{
			// The packet must be a single JSON object.
			if (!r.Read() || r.TokenType != JsonTokenType.StartObject)
				return false;
			while (r.Read() && r.TokenType == JsonTokenType.PropertyName)
			{
				// An escaped property name becomes an empty key, which matches no case in ReadTop
				// and has its value skipped.
				var key = r.ValueIsEscaped ? default : r.ValueSpan;
				// Moves onto the value, which ReadTop must consume fully, leaving the reader on
				// its last token so the next Read reaches the next name or the closing brace.
				if (!r.Read())
					return false;
				ReadTop(ref r, key);
			}
			// The loop stops at the first token that is not a property name; only the closing
			// brace of the outer object is accepted.
			if (r.TokenType != JsonTokenType.EndObject || r.CurrentDepth != 0)
				return false;
			// Recomputes PositionRemainder as the difference between the precise value built from
			// Position plus the sent remainder and Position alone, so PrecisePosition matches that
			// precise value.
			PositionRemainder = PreciseVec2.FromRounded(Position, PositionRemainder) - PreciseVec2.From(Position);
			return true;
		}
		catch (Exception e) when (e is JsonException or InvalidOperationException)
		{
			return false;
		}
	}

	/// <summary>
	/// Dispatches first on key length, then on bytes; each branch reads or skips exactly one value.
	/// A value of the wrong kind falls back to the default given to Number, or to null or false,
	/// and does not keep an earlier value.
	/// </summary>
	private void ReadTop(ref Utf8JsonReader r, ReadOnlySpan<byte> key)
	{
		switch (key.Length)
		{
			case 1:
				switch (key[0])
				{
					// Single-byte keys are matched on the one byte.
					case (byte)'t': Type = String(ref r); return;
					case (byte)'b': Body = String(ref r); return;
					case (byte)'a': Angle = Number(ref r, Angle); return;
					case (byte)'w': AngularVelocity = Number(ref r, AngularVelocity); return;
					case (byte)'r': ReadRails(ref r); return;
				}
				break;
			case 2:
				// A missing or non-string `id` leaves Id as the empty string, never null.
				if (key.SequenceEqual("id"u8)) { Id = String(ref r) ?? ""; return; }
				if (key.SequenceEqual("st"u8)) { HasStamp = TryNumber(ref r, out Stamp); return; }
				// A bad `px` reads as 0 while Y keeps what `py` set; the same holds for each split
				// vector pair below.
				if (key.SequenceEqual("px"u8)) { Position = new Vec2D(Number(ref r, 0), Position.Y); return; }
				if (key.SequenceEqual("py"u8)) { Position = new Vec2D(Position.X, Number(ref r, 0)); return; }
				if (key.SequenceEqual("vx"u8)) { Velocity = new Vec2D(Number(ref r, 0), Velocity.Y); return; }
				if (key.SequenceEqual("vy"u8)) { Velocity = new Vec2D(Velocity.X, Number(ref r, 0)); return; }
				if (key.SequenceEqual("th"u8)) { Throttle = OptNumber(ref r); return; }
				if (key.SequenceEqual("en"u8)) { EngineOn = Bool(ref r); return; }
				if (key.SequenceEqual("rc"u8)) { Rcs = Bool(ref r); return; }
				if (key.SequenceEqual("sa"u8)) { Sas = Bool(ref r); return; }
				// SAS mode must be a JSON integer that fits an int; anything else gives null, and
				// ApplyTo then leaves the vessel's mode unchanged.
				if (key.SequenceEqual("sm"u8))
				{
					SasMode = r.TokenType == JsonTokenType.Number && r.TryGetInt32(out var mode)
						? mode : null;
					return;
				}
				if (key.SequenceEqual("so"u8)) { SasOffset = Number(ref r, 0); return; }
				if (key.SequenceEqual("sc"u8)) { SasCalibration = Number(ref r, 0); return; }
				if (key.SequenceEqual("sh"u8)) { SasAscentAltitude = Number(ref r, 0); return; }
				if (key.SequenceEqual("sr"u8)) { SasReference = OptNumber(ref r); return; }
				if (key.SequenceEqual("gi"u8)) { Gimbal = Number(ref r, 0); return; }
				if (key.SequenceEqual("sl"u8)) { Sleeping = Bool(ref r); return; }
				if (key.SequenceEqual("hf"u8)) { HasFlown = Bool(ref r); return; }
				if (key.SequenceEqual("lg"u8)) { LiftGraceSeconds = Number(ref r, 0); return; }
				if (key.SequenceEqual("li"u8)) { LiftGraceImpact = Number(ref r, 0); return; }
				if (key.SequenceEqual("ht"u8)) { Heating = Bool(ref r); return; }
				if (key.SequenceEqual("ch"u8)) { Charge = OptNumber(ref r); return; }
				if (key.SequenceEqual("mc"u8)) { MaxCharge = OptNumber(ref r); return; }
				// Fuel, disabled and lit groups record presence, so an empty array still clears
				// the vessel's set.
				if (key.SequenceEqual("fl"u8)) { _hasFuel = ReadNumbers(ref r, _fuel); return; }
				if (key.SequenceEqual("de"u8)) { _hasDisabled = ReadIds(ref r, _disabled); return; }
				if (key.SequenceEqual("ls"u8)) { _hasLit = ReadIds(ref r, _lit); return; }
				// `sg` replaces the stage plan whenever it is an array, even an empty one.
				if (key.SequenceEqual("sg"u8)) { _hasStages = ReadStages(ref r); return; }
				if (key.SequenceEqual("ax"u8)) { AnchorRel = new Vec2D(Number(ref r, 0), AnchorRel.Y); return; }
				if (key.SequenceEqual("ay"u8)) { AnchorRel = new Vec2D(AnchorRel.X, Number(ref r, 0)); return; }
				if (key.SequenceEqual("gh"u8)) { Ghost = Bool(ref r); return; }
				if (key.SequenceEqual("ms"u8)) { Sequence = Counter(ref r); return; }
				// NaN marks an absent or invalid value for these clock and hold fields.
				if (key.SequenceEqual("hu"u8)) { HeldUntil = Number(ref r, double.NaN); return; }
				if (key.SequenceEqual("cr"u8)) { ClockRate = Number(ref r, double.NaN); return; }
				if (key.SequenceEqual("jc"u8)) { JourneyClock = Counter(ref r); return; }
				if (key.SequenceEqual("jr"u8)) { JourneyRate = Number(ref r, double.NaN); return; }
				if (key.SequenceEqual("js"u8)) { JourneySystem = String(ref r); return; }
				if (key.SequenceEqual("ji"u8)) { JourneyInterstellar = Bool(ref r); return; }
				break;
			case 3:
				if (key.SequenceEqual("pxr"u8)) { PositionRemainder = new Vec2D(Number(ref r, 0), PositionRemainder.Y); return; }
				if (key.SequenceEqual("pyr"u8)) { PositionRemainder = new Vec2D(PositionRemainder.X, Number(ref r, 0)); return; }
				if (key.SequenceEqual("sat"u8)) { SasTarget = OptNumber(ref r); return; }
				if (key.SequenceEqual("dyn"u8)) { _hasDynamics = ReadDynamics(ref r); return; }
				if (key.SequenceEqual("anc"u8)) { AnchorId = String(ref r); return; }
				if (key.SequenceEqual("avx"u8)) { AnchorRelVel = new Vec2D(Number(ref r, 0), AnchorRelVel.Y); return; }
				if (key.SequenceEqual("avy"u8)) { AnchorRelVel = new Vec2D(AnchorRelVel.X, Number(ref r, 0)); return; }
				// `jpo` and `jpl` fill the high and low halves of the proper-time offset
				// separately.
				if (key.SequenceEqual("jpo"u8)) { JourneyProperOffset = new PreciseTime(Number(ref r, double.NaN), JourneyProperOffset.Lo); return; }
				if (key.SequenceEqual("jpl"u8)) { JourneyProperOffset = new PreciseTime(JourneyProperOffset.Hi, Number(ref r, double.NaN)); return; }
				if (key.SequenceEqual("jgx"u8)) { JourneyGalactic = new Vec2D(Number(ref r, double.NaN), JourneyGalactic.Y); return; }
				if (key.SequenceEqual("jgy"u8)) { JourneyGalactic = new Vec2D(JourneyGalactic.X, Number(ref r, double.NaN)); return; }
				if (key.SequenceEqual("jvx"u8)) { JourneyGalacticVelocity = new Vec2D(Number(ref r, 0), JourneyGalacticVelocity.Y); return; }
				if (key.SequenceEqual("jvy"u8)) { JourneyGalacticVelocity = new Vec2D(JourneyGalacticVelocity.X, Number(ref r, 0)); return; }
				if (key.SequenceEqual("jhc"u8)) { JourneyHostClock = Number(ref r, double.NaN); return; }
				break;
			case 6:
				if (key.SequenceEqual("domain"u8)) { Domain = Counter(ref r); return; }
				break;
			case 8:
				if (key.SequenceEqual("topology"u8)) { Topology = Counter(ref r); return; }
				break;
		}
		// Skip leaves a primitive value as it is and moves past an object or array to its end
		// token, so an unknown key of any shape is consumed.
		r.Skip();
	}

	/// <summary>
	/// A rails value that is not an object is skipped and leaves HasRails false, so ApplyTo
	/// detaches the vessel from rails.
	/// </summary>
	private void ReadRails(ref Utf8JsonReader r)
	{
		if (r.TokenType != JsonTokenType.StartObject) { r.Skip(); return; }
		HasRails = true;
		int radial = 0, anchor = 0;
		while (r.Read() && r.TokenType == JsonTokenType.PropertyName)
		{
			var key = r.ValueIsEscaped ? default : r.ValueSpan;
			r.Read();
			// A repeated key overwrites the earlier value. Only `rpx` marks the conic as radial,
			// while each anchor key sets its bit only when its number is finite.
			if (key.SequenceEqual("mu"u8)) _mu = Number(ref r, 0);
			else if (key.SequenceEqual("sma"u8)) _sma = Number(ref r, 0);
			else if (key.SequenceEqual("e"u8)) _e = Number(ref r, 0);
			else if (key.SequenceEqual("ap"u8)) _ap = Number(ref r, 0);
			else if (key.SequenceEqual("ta"u8)) _ta = Number(ref r, 0);
			else if (key.SequenceEqual("pro"u8)) _prograde = r.TokenType is JsonTokenType.True or JsonTokenType.False ? r.GetBoolean() : true;
			else if (key.SequenceEqual("ep"u8)) _epoch = Number(ref r, 0);
			else if (key.SequenceEqual("a0"u8)) _a0 = Number(ref r, 0);
			else if (key.SequenceEqual("w0"u8)) _w0 = Number(ref r, 0);
			else if (key.SequenceEqual("rpx"u8)) { _radialPosition = new Vec2D(Number(ref r, 0), _radialPosition.Y); radial++; }
			else if (key.SequenceEqual("rpy"u8)) _radialPosition = new Vec2D(_radialPosition.X, Number(ref r, 0));
			else if (key.SequenceEqual("rvx"u8)) _radialVelocity = new Vec2D(Number(ref r, 0), _radialVelocity.Y);
			else if (key.SequenceEqual("rvy"u8)) _radialVelocity = new Vec2D(_radialVelocity.X, Number(ref r, 0));
			else if (key.SequenceEqual("ox"u8)) _carried = new Vec2D(Number(ref r, 0), _carried.Y);
			else if (key.SequenceEqual("oy"u8)) _carried = new Vec2D(_carried.X, Number(ref r, 0));
			else if (key.SequenceEqual("at"u8)) { if (TryNumber(ref r, out _anchorTime)) anchor |= 1; }
			else if (key.SequenceEqual("ahx"u8)) { if (TryNumber(ref r, out var v)) { _anchorHi = new Vec2D(v, _anchorHi.Y); anchor |= 2; } }
			else if (key.SequenceEqual("ahy"u8)) { if (TryNumber(ref r, out var v)) { _anchorHi = new Vec2D(_anchorHi.X, v); anchor |= 4; } }
			else if (key.SequenceEqual("alx"u8)) { if (TryNumber(ref r, out var v)) { _anchorLo = new Vec2D(v, _anchorLo.Y); anchor |= 8; } }
			else if (key.SequenceEqual("aly"u8)) { if (TryNumber(ref r, out var v)) { _anchorLo = new Vec2D(_anchorLo.X, v); anchor |= 16; } }
			else r.Skip();
		}
		// The anchor is all-or-nothing: every part must be present and the sums finite.
		_radial = radial > 0;
		// Example: all five anchor keys finite give 1+2+4+8+16 = 31; without `aly` the mask is 15
		// and no anchor is applied. Two finite halves can still overflow when added, such as 1e308
		// + 1e308, and that also rejects the anchor.
		_hasAnchor = anchor == AllAnchorParts &&
			double.IsFinite(_anchorHi.X + _anchorLo.X) && double.IsFinite(_anchorHi.Y + _anchorLo.Y);
	}

	/// <summary>
	/// Members index _numbers; Count is 12, equal to that array's length, so a new member needs
	/// another Numbers slot.
	/// </summary>
	internal enum NumberGroup
	{
		JointAngle,
		JointVelocity,
		JointTarget,
		DeployFraction,
		CargoFraction,
		WheelSpin,
		WheelCompression,
		Wing,
		Weapon,
		ChuteDeployedAt,
		Temperature,
		GimbalCentre,
		Count
	}

	/// <summary>
	/// Members index _ids; Count is 8, equal to that array's length.
	/// </summary>
	internal enum IdGroup
	{
		Digging,
		Unlocked,
		Starved,
		DisabledWheels,
		DisabledControlSurfaces,
		Deployed,
		CabinLights,
		CargoOpen,
		Count
	}

	/// <summary>
	/// Returns true once `dyn` is an object, even an empty one; that flag gates the active joint
	/// and the scorch group in ApplyDynamics.
	/// </summary>
	private bool ReadDynamics(ref Utf8JsonReader r)
	{
		if (r.TokenType != JsonTokenType.StartObject) { r.Skip(); return false; }
		while (r.Read() && r.TokenType == JsonTokenType.PropertyName)
		{
			var key = r.ValueIsEscaped ? default : r.ValueSpan;
			r.Read();
			// Group keys are tested before the named keys, so a two-letter key listed in
			// NumberGroupOf or IdGroupOf never reaches the branches below.
			if (NumberGroupOf(key) is { } numberGroup)
			{
				var numbers = _numbers[(int)numberGroup];
				numbers.Present = ReadNumbers(ref r, numbers.Items);
			}
			else if (IdGroupOf(key) is { } idGroup)
			{
				var ids = _ids[(int)idGroup];
				ids.Present = ReadIds(ref r, ids.Items);
			}
			else if (key.SequenceEqual("aj"u8)) _activeJoint = String(ref r);
			else if (key.SequenceEqual("sc"u8)) _hasScorch = ReadScorch(ref r);
			else if (key.SequenceEqual("wd"u8)) { ReadWheel(ref r); }
			else if (key.SequenceEqual("rn"u8)) _hasNozzles = ReadNozzles(ref r);
			else if (key.SequenceEqual("ps"u8)) _hasChutes = ReadChutes(ref r);
			else if (key.SequenceEqual("as"u8)) ReadSuit(ref r);
			else r.Skip();
		}
		return true;
	}

	/// <summary>
	/// Maps a two-byte `dyn` key to its number group; any other length or pair gives null.
	/// </summary>
	private static NumberGroup? NumberGroupOf(ReadOnlySpan<byte> key)
	{
		if (key.Length != 2) return null;
		byte first = key[0], second = key[1];
		return first switch
		{
			(byte)'j' when second == (byte)'a' => NumberGroup.JointAngle,
			(byte)'j' when second == (byte)'v' => NumberGroup.JointVelocity,
			(byte)'j' when second == (byte)'t' => NumberGroup.JointTarget,
			(byte)'d' when second == (byte)'f' => NumberGroup.DeployFraction,
			(byte)'c' when second == (byte)'f' => NumberGroup.CargoFraction,
			(byte)'w' when second == (byte)'s' => NumberGroup.WheelSpin,
			(byte)'w' when second == (byte)'c' => NumberGroup.WheelCompression,
			(byte)'w' when second == (byte)'g' => NumberGroup.Wing,
			(byte)'l' when second == (byte)'z' => NumberGroup.Weapon,
			(byte)'p' when second == (byte)'a' => NumberGroup.ChuteDeployedAt,
			(byte)'t' when second == (byte)'k' => NumberGroup.Temperature,
			(byte)'g' when second == (byte)'c' => NumberGroup.GimbalCentre,
			_ => null
		};
	}

	/// <summary>
	/// Maps a two-byte `dyn` key to its id group; any other length or pair gives null.
	/// </summary>
	private static IdGroup? IdGroupOf(ReadOnlySpan<byte> key)
	{
		if (key.Length != 2) return null;
		byte first = key[0], second = key[1];
		return first switch
		{
			(byte)'d' when second == (byte)'g' => IdGroup.Digging,
			(byte)'u' when second == (byte)'j' => IdGroup.Unlocked,
			(byte)'e' when second == (byte)'s' => IdGroup.Starved,
			(byte)'d' when second == (byte)'w' => IdGroup.DisabledWheels,
			(byte)'d' when second == (byte)'c' => IdGroup.DisabledControlSurfaces,
			(byte)'d' when second == (byte)'d' => IdGroup.Deployed,
			(byte)'c' when second == (byte)'w' => IdGroup.CabinLights,
			(byte)'c' when second == (byte)'o' => IdGroup.CargoOpen,
			_ => null
		};
	}

	/// <summary>
	/// Each property is a part id with an array whose first three integers are intensity, direction
	/// and pattern. Example: [12,3,1] is kept, [12,3,1,9] is kept with 9 ignored, [12,3] is dropped
	/// because count is 2, and [12,"x",1] is dropped as unclean.
	/// </summary>
	private bool ReadScorch(ref Utf8JsonReader r)
	{
		if (r.TokenType != JsonTokenType.StartObject) { r.Skip(); return false; }
		while (r.Read() && r.TokenType == JsonTokenType.PropertyName)
		{
			// The property name itself is the part id; an escaped or long name still yields a
			// string here.
			string? id = PooledString(ref r);
			r.Read();
			if (r.TokenType != JsonTokenType.StartArray) { r.Skip(); continue; }
			Span<int> values = stackalloc int[3];
			int count = 0;
			bool clean = true;
			while (r.Read() && r.TokenType != JsonTokenType.EndArray)
			{
				if (r.TokenType == JsonTokenType.Number && r.TryGetInt32(out int value))
				{
					// Elements past the third are counted but not stored.
					if (count < 3) values[count] = value;
				}
				else
				{
					clean = false;
					r.Skip();
				}
				count++;
			}
			// One entry per row, whether or not the row is kept.
			CountEntry();
			// A malformed row is ignored.
			if (clean && count >= 3 && id is not null)
				_scorch.Add((id, values[0], values[1], values[2]));
		}
		// Once `sc` is present, the group is final even when all of its rows are invalid.
		return true;
	}

	/// <summary>
	/// Sets _hasWheel for any object value; fields it leaves out keep the Reset defaults of false
	/// and 0.
	/// </summary>
	private void ReadWheel(ref Utf8JsonReader r)
	{
		if (r.TokenType != JsonTokenType.StartObject) { r.Skip(); return; }
		_hasWheel = true;
		while (r.Read() && r.TokenType == JsonTokenType.PropertyName)
		{
			var key = r.ValueIsEscaped ? default : r.ValueSpan;
			r.Read();
			if (key.SequenceEqual("ground"u8)) _wheelGround = Bool(ref r);
			else if (key.SequenceEqual("drive"u8)) _wheelDrive = Bool(ref r);
			else if (key.SequenceEqual("input"u8)) _wheelInput = Number(ref r, 0);
			else r.Skip();
		}
	}

	/// <summary>
	/// Each property is a nozzle key with an array of intensities appended to the flat list. A
	/// non-number element is stored as 0, so {"n":[0.5,"x"]} records start 0, count 2 and values
	/// 0.5 and 0.
	/// </summary>
	private bool ReadNozzles(ref Utf8JsonReader r)
	{
		if (r.TokenType != JsonTokenType.StartObject) { r.Skip(); return false; }
		while (r.Read() && r.TokenType == JsonTokenType.PropertyName)
		{
			string? key = PooledString(ref r);
			r.Read();
			if (r.TokenType != JsonTokenType.StartArray || key is null) { r.Skip(); continue; }
			int start = _nozzleValues.Count;
			// One entry for the row and one more for each value.
			CountEntry();
			while (r.Read() && r.TokenType != JsonTokenType.EndArray)
			{
				CountEntry();
				_nozzleValues.Add(Number(ref r, 0));
			}
			_nozzles.Add((key, start, _nozzleValues.Count - start));
		}
		return true;
	}

	/// <summary>
	/// Each value must be a string naming a ParachuteState; the name is copied into a 64-character
	/// stack buffer.
	/// </summary>
	private bool ReadChutes(ref Utf8JsonReader r)
	{
		if (r.TokenType != JsonTokenType.StartObject) { r.Skip(); return false; }
		Span<char> chars = stackalloc char[64];
		while (r.Read() && r.TokenType == JsonTokenType.PropertyName)
		{
			string? key = PooledString(ref r);
			r.Read();
			// The raw byte length bounds the unescaped character count, so a value that passes
			// this check always fits the buffer.
			if (r.TokenType != JsonTokenType.String || key is null || r.ValueSpan.Length > chars.Length)
			{
				r.Skip();
				continue;
			}
			int count = r.CopyString(chars);
			CountEntry();
			// Enum.TryParse also accepts numeric text and comma-separated flag lists; the digit
			// and comma checks reject "3" and "A, B", and IsDefined rejects any undefined value.
			// An empty string fails TryParse first, so chars[0] is never read for it.
			if (Enum.TryParse<ParachuteState>(chars[..count], out var state) &&
				Enum.IsDefined(state) && !char.IsAsciiDigit(chars[0]) && chars[..count].IndexOf(',') < 0)
			{
				_chutes.Add((key, state));
			}
		}
		return true;
	}

	/// <summary>
	/// Any object sets _hasSuit, even an empty one; suit fields it leaves out keep their Reset
	/// values.
	/// </summary>
	private void ReadSuit(ref Utf8JsonReader r)
	{
		// `as` carries the whole spacesuit feed.
		if (r.TokenType != JsonTokenType.StartObject) { r.Skip(); return; }
		_hasSuit = true;
		while (r.Read() && r.TokenType == JsonTokenType.PropertyName)
		{
			var key = r.ValueIsEscaped ? default : r.ValueSpan;
			r.Read();
			if (key.SequenceEqual("wf"u8)) _suitFacing = OptNumber(ref r);
			else if (key.SequenceEqual("wp"u8)) _suitPhase = OptNumber(ref r);
			else if (key.SequenceEqual("gr"u8)) _suitGrounded = Bool(ref r);
			else if (key.SequenceEqual("jd"u8)) _suitJet = Number(ref r, 0);
			else if (key.SequenceEqual("dead"u8)) _suitDead = Bool(ref r);
			else if (key.SequenceEqual("o2"u8)) _suitOxygen = OptNumber(ref r);
			else if (key.SequenceEqual("sd"u8)) _suitSidearm = Bool(ref r);
			else if (key.SequenceEqual("cl"u8)) _suitClipped = Bool(ref r);
			else if (key.SequenceEqual("lv"u8)) _suitLadderVessel = PooledString(ref r);
			else if (key.SequenceEqual("lp"u8)) _suitLadderPart = PooledString(ref r);
			else if (key.SequenceEqual("hr"u8)) ReadRock(ref r);
			else r.Skip();
		}
	}

	/// <summary>
	/// A rock counts only when its id is a non-empty string; other fields fall back to the
	/// ResetRock defaults.
	/// </summary>
	private void ReadRock(ref Utf8JsonReader r)
	{
		ResetRock();
		if (r.TokenType != JsonTokenType.StartObject) { r.Skip(); return; }
		while (r.Read() && r.TokenType == JsonTokenType.PropertyName)
		{
			var key = r.ValueIsEscaped ? default : r.ValueSpan;
			r.Read();
			if (key.SequenceEqual("id"u8)) _rockId = String(ref r);
			else if (key.SequenceEqual("name"u8)) _rockName = String(ref r);
			else if (key.SequenceEqual("bodyId"u8)) _rockBody = String(ref r);
			else if (key.SequenceEqual("cell"u8))
				_rockCell = r.TokenType == JsonTokenType.Number && r.TryGetInt64(out var cell) ? cell : 0;
			else if (key.SequenceEqual("size"u8)) _rockSize = Number(ref r, 0.4);
			else if (key.SequenceEqual("shape"u8))
				_rockShape = r.TokenType == JsonTokenType.Number && r.TryGetInt32(out var shape) ? shape : 0;
			else if (key.SequenceEqual("flip"u8)) _rockFlip = Bool(ref r);
			else if (key.SequenceEqual("brightness"u8)) _rockBrightness = Number(ref r, 1);
			else r.Skip();
		}
		_hasRock = !string.IsNullOrEmpty(_rockId);
	}

	/// <summary>
	/// Each array element is a stage object: `p`, `o` and `f` are id arrays appended to _stageIds,
	/// `a` is its action group and `c` its calibration. Elements that are not objects are skipped.
	/// </summary>
	private bool ReadStages(ref Utf8JsonReader r)
	{
		// An explicitly empty array is still a present plan and replaces the current one.
		if (r.TokenType != JsonTokenType.StartArray) { r.Skip(); return false; }
		while (r.Read() && r.TokenType != JsonTokenType.EndArray)
		{
			if (r.TokenType != JsonTokenType.StartObject) { r.Skip(); continue; }
			// ps of -1 marks a stage without `p`; the off and force-on slices start as empty
			// slices at the current end of the list.
			int ps = -1, pc = 0, os = _stageIds.Count, oc = 0, fs = _stageIds.Count, fc = 0;
			int actionStart = _stageActions.Count, actionCount = 0;
			double? calibration = null;
			while (r.Read() && r.TokenType == JsonTokenType.PropertyName)
			{
				var key = r.ValueIsEscaped ? default : r.ValueSpan;
				r.Read();
				if (key.SequenceEqual("c"u8)) { calibration = Number(ref r, 0); }
				else if (key.SequenceEqual("a"u8))
				{
					// A repeated `a` key restarts the slice; the earlier actions stay in the list
					// but no stage refers to them.
					actionStart = _stageActions.Count;
					_stageActionScratch.Clear();
					// The result is ignored, so an invalid action group just gives the stage no
					// actions.
					ReadNumbers(ref r, _stageActionScratch);
					_stageActions.AddRange(_stageActionScratch);
					actionCount = _stageActions.Count - actionStart;
				}
				else if (r.TokenType != JsonTokenType.StartArray) { r.Skip(); }
				else
				{
					int start = _stageIds.Count;
					// An array under an unknown key still appends its ids to _stageIds, but no
					// slice refers to them.
					int count = ReadIdsInto(ref r, _stageIds);
					if (key.SequenceEqual("p"u8)) { ps = start; pc = count; }
					else if (key.SequenceEqual("o"u8)) { os = start; oc = count; }
					else if (key.SequenceEqual("f"u8)) { fs = start; fc = count; }
				}
			}
			// One entry per stage object, kept or dropped.
			CountEntry();
			// A stage without `p` is dropped.
			if (ps >= 0) _stages.Add((ps, pc, os, oc, fs, fc, actionStart, (actionCount, calibration)));
		}
		return true;
	}

	/// <summary>
	/// Accepts either an object of id-to-number pairs or the packed array form. In object form a
	/// null value is skipped and any other non-number is stored as 0. Entries are appended, so a
	/// key repeated in one group appears twice and the later value wins when applied.
	/// </summary>
	private bool ReadNumbers(ref Utf8JsonReader r, List<KeyValuePair<string, double>> into)
	{
		if (r.TokenType == JsonTokenType.StartArray)
			return ReadPackedNumbers(ref r, into);
		if (r.TokenType != JsonTokenType.StartObject) { r.Skip(); return false; }
		while (r.Read() && r.TokenType == JsonTokenType.PropertyName)
		{
			string? key = PooledString(ref r);
			r.Read();
			if (r.TokenType == JsonTokenType.Null || key is null) { r.Skip(); continue; }
			CountEntry();
			into.Add(new KeyValuePair<string, double>(key, Number(ref r, 0)));
		}
		return true;
	}

	/// <summary>
	/// The first element is a string that PackedNumberMap.Decode turns into _packedPlanes and a
	/// value count, negative when invalid; each later string is the key for the next value in
	/// order. Example: a map string decoding to 2, then "a" and "b", gives a→value 0 and b→value 1.
	/// With only "a", value ends at 1, not 2, so the group is cleared and reported absent.
	/// </summary>
	private bool ReadPackedNumbers(ref Utf8JsonReader r, List<KeyValuePair<string, double>> into)
	{
		into.Clear();
		// Ends the loop only at the closing bracket of this array, not at one nested inside it.
		int depth = r.CurrentDepth;
		int keysCount = -1;
		int value = 0;
		bool first = true;
		bool valid = true;
		while (r.Read() && (r.TokenType != JsonTokenType.EndArray || r.CurrentDepth != depth))
		{
			if (!valid)
			{
				r.Skip();
				continue;
			}
			if (first)
			{
				first = false;
				// Decode reads the raw value bytes, so an escaped or segmented string cannot be
				// used and marks the whole array invalid.
				valid = r.TokenType == JsonTokenType.String && !r.ValueIsEscaped &&
					!r.HasValueSequence &&
					(keysCount = PackedNumberMap.Decode(r.ValueSpan, ref _packedPlanes)) >= 0;
				// Once the array is invalid, every later element is skipped without being read.
				r.Skip();
				continue;
			}
			string? key = r.TokenType == JsonTokenType.String ? PooledString(ref r) : null;
			// A non-string element or a key beyond the decoded count invalidates the array.
			valid = key is not null && value < keysCount;
			r.Skip();
			if (!valid)
				continue;
			CountEntry();
			into.Add(new KeyValuePair<string, double>(key!,
				PackedNumberMap.Value(_packedPlanes, keysCount, value++)));
		}
		// An empty array leaves first set and fails, as does a key count that differs from the
		// decoded count.
		if (valid && !first && value == keysCount)
			return true;
		// Clears partial results so an invalid packed group leaves nothing behind.
		into.Clear();
		return false;
	}

	/// <summary>
	/// Any array counts as present even if none of its elements is a string, so the applied set is
	/// then cleared.
	/// </summary>
	private bool ReadIds(ref Utf8JsonReader r, List<string> into)
	{
		if (r.TokenType != JsonTokenType.StartArray) { r.Skip(); return false; }
		ReadIdsInto(ref r, into);
		return true;
	}

	/// <summary>
	/// Each element counts as an entry; only strings are added. The return value is the number
	/// added, used as the slice length by ReadStages.
	/// </summary>
	private int ReadIdsInto(ref Utf8JsonReader r, List<string> into)
	{
		int count = 0;
		while (r.Read() && r.TokenType != JsonTokenType.EndArray)
		{
			CountEntry();
			if (r.TokenType == JsonTokenType.String && PooledString(ref r) is { } id)
			{ into.Add(id); count++; }
			else r.Skip();
		}
		return count;
	}

	/// <summary>
	/// A non-string value, including null or a container, is skipped and gives null.
	/// </summary>
	private string? String(ref Utf8JsonReader r) =>
		r.TokenType != JsonTokenType.String ? SkipNull(ref r) : PooledString(ref r);

	private static string? SkipNull(ref Utf8JsonReader r) { r.Skip(); return null; }

	/// <summary>Pools short identifiers through a fixed buffer; a longer one, or one split across
	/// segments, is allocated directly.</summary>
	private string? PooledString(ref Utf8JsonReader r)
	{
		if (r.TokenType is not (JsonTokenType.String or JsonTokenType.PropertyName)) return null;
		// A byte length within the buffer size guarantees the unescaped characters fit, since
		// unescaping never yields more chars than bytes.
		if (r.HasValueSequence || r.ValueSpan.Length > _chars.Length) return r.GetString();
		int count = r.CopyString(_chars);
		var value = new ReadOnlySpan<char>(_chars, 0, count);
		int hash = string.GetHashCode(value);
		// The text comparison keeps a hash match from returning a different string.
		if (_strings.TryGetValue(hash, out var existing) && value.SequenceEqual(existing))
			return existing;
		// When the pool reaches 65,536 strings it is emptied entirely, not trimmed.
		if (_strings.Count >= MaximumPooledStrings) _strings.Clear();
		var created = value.ToString();
		_strings[hash] = created;
		return created;
	}

	/// <summary>
	/// Anything other than true or false reads as false and is skipped.
	/// </summary>
	private static bool Bool(ref Utf8JsonReader r)
	{
		var type = r.TokenType;
		if (type is JsonTokenType.True or JsonTokenType.False) return r.GetBoolean();
		r.Skip();
		return false;
	}

	/// <summary>
	/// Accepts only JSON numbers that parse to a finite double; everything else yields 0 and is
	/// skipped.
	/// </summary>
	private static bool TryNumber(ref Utf8JsonReader r, out double value)
	{
		value = 0;
		if (r.TokenType == JsonTokenType.Number && r.TryGetDouble(out value) && double.IsFinite(value))
			return true;
		// Zeroed again because TryGetDouble may have written a value before the check failed.
		value = 0;
		r.Skip();
		return false;
	}

	private static double Number(ref Utf8JsonReader r, double fallback) =>
		TryNumber(ref r, out double value) ? value : fallback;

	private static double? OptNumber(ref Utf8JsonReader r) =>
		TryNumber(ref r, out var value) ? value : null;

	/// <summary>
	/// Accepts only integers that fit in an unsigned 64-bit value; negative or fractional numbers
	/// give null.
	/// </summary>
	private static ulong? Counter(ref Utf8JsonReader r)
	{
		if (r.TokenType == JsonTokenType.Number && r.TryGetUInt64(out var value))
			return value;
		r.Skip();
		return null;
	}

	/// <summary>Writes this record onto a vessel. Returns the rails state it now follows, or null
	/// if it rides on the live simulation — a nil slot releases whatever the vessel was on before.</summary>
	public RailsState? ApplyTo(Vessel v, SolarSystem system, bool keepStages = false)
	{
		// The body changes only when the packet names a different one that the system can resolve;
		// an unknown id keeps the current body.
		if (Body is not null && v.PrimaryBody.Id != Body && system.TryById(Body) is { } body)
			v.PrimaryBody = body;
		var s = v.State;
		s.PrecisePosition = PrecisePosition;
		s.Velocity = Velocity;
		s.Angle = Angle;
		s.AngularVelocity = AngularVelocity;
		// Throttle, Charge and MaxCharge keep the vessel's values when the packet left them out.
		s.Throttle = Throttle ?? s.Throttle;
		s.EngineOn = EngineOn;
		s.RcsEnabled = Rcs;
		s.SasEnabled = Sas;
		// An integer outside the SasHoldMode values is ignored.
		if (SasMode is { } mode && Enum.IsDefined((SasHoldMode)mode))
			s.SasMode = (SasHoldMode)mode;
		s.SasAngleOffset = GuidanceAttitudeController.ShortestAngleError(SasOffset, 0);
		s.SasCalibration = SasCalibrationAngle.Normalize(SasCalibration);
		s.SasAscentAltitudeMetres = AscentGuidance.CleanTargetAltitude(SasAscentAltitude);
		(s.LiftGraceSeconds, s.LiftGraceImpactMps) = LiftSettleGrace.Sanitize(LiftGraceSeconds, LiftGraceImpact);
		// Without a target, the target angle falls back to the Angle written just above.
		s.SasTargetValid = SasTarget is not null;
		s.SasTargetAngle = SasTarget ?? s.Angle;
		s.SasReferenceAngle = SasReference;
		s.GimbalAngle = Gimbal;
		v.Sleeping = Sleeping;
		// HasFlown can only be set by a packet, never cleared.
		v.HasFlown |= HasFlown;
		s.AtmosphericEntryHeatingActive = Heating;
		s.ChargeKwh = Charge ?? s.ChargeKwh;
		s.MaxChargeKwh = MaxCharge ?? s.MaxChargeKwh;
		// Only listed tanks are updated, each only when its value changes; unlisted tanks keep
		// their fuel.
		if (_hasFuel)
			foreach (var (tank, mass) in _fuel)
				if (!s.TankFuelKg.TryGetValue(tank, out var current) || current != mass) s.TankFuelKg[tank] = mass;
		// These sets are replaced whole so that stale entries never persist.
		ApplySet(s.DisabledEngineIds, _hasDisabled, _disabled);
		ApplySet(s.LitSolidIds, _hasLit, _lit);
		ApplyDynamics(s);
		if (!keepStages) ApplyStages(v);
		// A record without rails detaches the vessel from any rails it had.
		if (!HasRails) { v.Rails = null; return null; }
		// An unchanged conic keeps its rails and only refreshes its signatures and anchor.
		if (v.Rails is { } same && SameRails(same, v.PrimaryBody))
		{
			// The signatures take the state just written above.
			same.PositionSignature = s.PrecisePosition;
			same.VelocitySignature = s.Velocity;
			same.AngleSignature = s.Angle;
			same.AngularVelocitySignature = s.AngularVelocity;
			if (_hasAnchor)
				same.AnchorConicAt(_anchorTime, new PreciseVec2(_anchorHi, _anchorLo));
			return same;
		}
		KeplerianElements elements;
		if (_radial)
		{
			// A radial conic carries its epoch state; the semi-latus rectum follows from its
			// specific angular momentum.
			var epochState = new OrbitState(_radialPosition, _radialVelocity);
			// The 2D cross product r × v gives the specific angular momentum h, and p = h²/μ.
			// Example: r = (7e6, 0), v = (0, 7.5e3), μ = 3.986e14 give h = 5.25e10 and p ≈
			// 6.915e6.
			double momentum = epochState.Position.X * epochState.Velocity.Y - epochState.Position.Y * epochState.Velocity.X;
			elements = new KeplerianElements(_mu, _sma, _e, _ap, _ta, _prograde,
				momentum * momentum / _mu, epochState);
		}
		else
			elements = new KeplerianElements(_mu, _sma, _e, _ap, _ta, _prograde);
		// The new rails start from the state just written and carry the parsed carried offset.
		var rails = new RailsState(elements, _epoch, v.PrimaryBody,
			_a0, _w0, s.PrecisePosition, s.Velocity, s.Angle, s.AngularVelocity)
			{ CarriedOffset0 = _carried };
		if (_hasAnchor)
			rails.AnchorConicAt(_anchorTime, new PreciseVec2(_anchorHi, _anchorLo));
		v.Rails = rails;
		return rails;
	}

	/// <summary>
	/// Requires the same parent instance and exactly equal elements, epoch, angles and carried
	/// offset; the radial form must also match, with no epoch state for a non-radial record.
	/// </summary>
	private bool SameRails(RailsState rails, CelestialBody parent)
	{
		var elements = rails.Elements;
		if (!ReferenceEquals(rails.Parent, parent) || elements.Mu != _mu || elements.SemiMajorAxis != _sma ||
			elements.Eccentricity != _e || elements.ArgumentOfPeriapsis != _ap ||
			elements.TrueAnomalyAtEpoch != _ta || elements.Prograde != _prograde || rails.Epoch != _epoch ||
			rails.Angle0 != _a0 || rails.AngularVelocity0 != _w0 || !Same(rails.CarriedOffset0, _carried))
		{
			return false;
		}
		if (!_radial)
			return elements.EpochState is null;
		return elements.EpochState is { } epochState && Same(epochState.Position, _radialPosition) &&
			Same(epochState.Velocity, _radialVelocity);
	}

	/// <summary>
	/// Exact equality; a NaN component never matches.
	/// </summary>
	private static bool Same(Vec2D a, Vec2D b) => a.X == b.X && a.Y == b.Y;

	/// <summary>
	/// Most groups replace the vessel's map or set whole, clearing it when the group was absent.
	/// Temperature and chute-deployment times instead only overwrite the ids they list.
	/// </summary>
	private void ApplyDynamics(VesselState s)
	{
		ApplyNumbers(s.JointAngle, NumberGroup.JointAngle);
		ApplyNumbers(s.JointAngularVelocity, NumberGroup.JointVelocity);
		ApplyNumbers(s.JointTargetAngle, NumberGroup.JointTarget);
		// The active joint comes only from a present `dyn`; otherwise it is cleared.
		s.ActiveJointId = _hasDynamics ? _activeJoint : null;
		ApplyNumbers(s.DeployableFraction, NumberGroup.DeployFraction);
		ApplySet(s.DeployedDeployableIds, IdGroup.Deployed);
		ApplySet(s.CabinLightsOnIds, IdGroup.CabinLights);
		ApplyNumbers(s.CargoBayFraction, NumberGroup.CargoFraction);
		ApplySet(s.CargoBayOpenIds, IdGroup.CargoOpen);
		ApplyNumbers(s.WheelSpinAngle, NumberGroup.WheelSpin);
		ApplyNumbers(s.WheelCompression, NumberGroup.WheelCompression);
		ApplyNumbers(s.WingControlDeflection, NumberGroup.Wing);
		ApplyNumbers(s.GimbalCentreRad, NumberGroup.GimbalCentre);
		ApplySet(s.DiggingDrillIds, IdGroup.Digging);
		ApplyNumbers(s.WeaponStartedAt, NumberGroup.Weapon);
		ApplySet(s.UnlockedJointIds, IdGroup.Unlocked);
		ApplyScorch(s);
		ApplySet(s.ElectricallyStarvedEngineIds, IdGroup.Starved);
		ApplySet(s.DisabledWheelIds, IdGroup.DisabledWheels);
		ApplySet(s.DisabledControlSurfaceIds, IdGroup.DisabledControlSurfaces);
		// Without a wheel object, drive is off and input is 0; input is clamped, so 1.7 becomes 1.
		s.WheelDriveActive = _hasWheel && _wheelGround;
		s.WheelDriving = _hasWheel && _wheelDrive;
		s.WheelDriveInput = _hasWheel ? Math.Clamp(_wheelInput, -1, 1) : 0;
		// Nozzle intensities are cleared on every record so that no older plume survives.
		s.ClearRcsNozzleIntensities();
		// Each nozzle's list is reused when present and refilled from its slice.
		if (_hasNozzles)
		{
			for (int i = 0; i < _nozzles.Count; i++)
			{
				var (key, start, count) = _nozzles[i];
				if (!s.RcsNozzleIntensity.TryGetValue(key, out var values))
				{
					values = new List<double>(count);
					s.RcsNozzleIntensity[key] = values;
				}
				values.Clear();
				for (int j = 0; j < count; j++) values.Add(_nozzleValues[start + j]);
			}
		}
		// Each chute state goes through ParachuteResolver for its part id.
		if (_hasChutes) foreach (var (id, state) in _chutes) ParachuteResolver.FollowStage(s, id, state);
		// `as` is the whole optional spacesuit feed; optional values it leaves out keep their
		// previously applied values.
		if (_hasSuit && s.Astronaut is { } astronaut)
		{
			// Facing collapses to a sign: -0.3 gives -1, 0 or 0.8 give 1; without a value the
			// previous facing's sign is kept.
			astronaut.WalkFacing = (_suitFacing ?? astronaut.WalkFacing) < 0 ? -1 : 1;
			astronaut.WalkPhaseM = _suitPhase ?? astronaut.WalkPhaseM;
			astronaut.GroundedThisTick = _suitGrounded;
			astronaut.JetpackDutyThisTick = _suitJet;
			astronaut.IsDead = _suitDead;
			astronaut.OxygenSeconds = _suitOxygen ?? astronaut.OxygenSeconds;
			astronaut.SidearmDrawn = _suitSidearm;
			astronaut.Clipped = _suitClipped;
			// Ladder ids are written even when null, so a suit feed without them clears them.
			astronaut.LadderVesselId = _suitLadderVessel;
			astronaut.LadderPartId = _suitLadderPart;
			// An unchanged rock id leaves the held sample untouched; a new id rebuilds it.
			string? targetRock = _hasRock ? _rockId : null;
			// Rebuilds the sample only when the id changes; a matching id keeps the existing
			// object even if other rock fields differ.
			if (targetRock != astronaut.HeldRock?.Id)
				astronaut.HeldRock = targetRock is null ? null : new RockSample
				{
					Id = targetRock,
					Name = _rockName ?? targetRock,
					BodyId = _rockBody ?? "",
					Cell = _rockCell,
					SizeMetres = _rockSize,
					Shape = _rockShape,
					Flip = _rockFlip,
					Brightness = _rockBrightness
				};
		}
		// Temperatures merge: listed parts are overwritten and unlisted ones keep their values.
		var engine = _numbers[(int)NumberGroup.Temperature];
		if (engine.Present)
			foreach (var (id, temperature) in engine.Items) s.PartTemperatureK[id] = temperature;
		var deploy = _numbers[(int)NumberGroup.ChuteDeployedAt];
		if (deploy.Present)
			foreach (var (id, time) in deploy.Items) s.ParachuteDeployedAt[id] = time;
	}

	/// <summary>
	/// Removes keys the record does not list, or all keys when the group is absent, then writes the
	/// listed values. Example: target {a:1, b:2} and record {b:5, c:3} give {b:5, c:3}.
	/// </summary>
	private void ApplyNumbers(VersionedDictionary<string, double> target, NumberGroup which)
	{
		var numbers = _numbers[(int)which];
		var items = numbers.Present ? numbers.Items : null;
		if (target.Count > 0)
		{
			FillKeys(items);
			foreach (var key in target.Keys)
				if (!_keys.Contains(key))
					target.Remove(key);
		}
		if (items is null) return;
		foreach (var (key, value) in items) target[key] = value;
	}

	/// <summary>
	/// Same replacement rule as the overload above, for a plain Dictionary target.
	/// </summary>
	private void ApplyNumbers(Dictionary<string, double> target, NumberGroup which)
	{
		var numbers = _numbers[(int)which];
		var items = numbers.Present ? numbers.Items : null;
		if (target.Count > 0)
		{
			FillKeys(items);
			foreach (var key in target.Keys)
				if (!_keys.Contains(key))
					target.Remove(key);
		}
		if (items is null) return;
		foreach (var (key, value) in items) target[key] = value;
	}

	/// <summary>One reused key set serves every map group of the frame.</summary>
	private void FillKeys(List<KeyValuePair<string, double>>? items)
	{
		_keys.Clear();
		if (items is null) return;
		for (int i = 0; i < items.Count; i++) _keys.Add(items[i].Key);
	}

	/// <summary>
	/// Looks up the group's presence and ids, then replaces the target set.
	/// </summary>
	private void ApplySet<TSet>(TSet target, IdGroup which) where TSet : ISet<string>
	{
		var ids = _ids[(int)which];
		ApplySet(target, ids.Present, ids.Items);
	}

	/// <summary>
	/// An absent or empty group clears the target. Otherwise the target is rebuilt only when it
	/// differs. Example: target {x,y} with ids [x,y] stays; ids [x] give one key against two and
	/// rebuild; ids [x,x] against {x} count as the same.
	/// </summary>
	private void ApplySet<TSet>(TSet target, bool present, List<string> ids) where TSet : ISet<string>
	{
		if (!present || ids.Count == 0)
		{
			if (target.Count > 0) target.Clear();
			return;
		}
		bool same = true;
		_keys.Clear();
		for (int i = 0; i < ids.Count && same; i++)
		{
			if (!target.Contains(ids[i])) same = false;
			else _keys.Add(ids[i]);
		}
		if (same && _keys.Count == target.Count) return;
		target.Clear();
		for (int i = 0; i < ids.Count; i++) target.Add(ids[i]);
	}

	/// <summary>A missing group means no scorch. Removed parts are pruned, and an unchanged entry
	/// is left untouched.</summary>
	private void ApplyScorch(VesselState s)
	{
		// Scorch needs both `dyn` and `sc`; without either, all part scorch is cleared.
		if (!_hasDynamics || !_hasScorch)
		{
			s.ClearPartScorch();
			return;
		}
		if (s.PartScorch.Count > 0)
		{
			_keys.Clear();
			for (int i = 0; i < _scorch.Count; i++) _keys.Add(_scorch[i].Id);
			foreach (var key in s.PartScorch.Keys)
				if (!_keys.Contains(key)) s.RemovePartScorch(key);
		}
		foreach (var row in _scorch)
		{
			// Intensity is clamped to 0..32 and scaled: 16 gives 0.5, 40 gives 1.0, and -5 gives
			// 0.
			int intensity = Math.Clamp(row.Intensity, 0, 32);
			var normalised = new PartScorchState(intensity / 32d,
				(byte)row.Direction, (byte)row.Pattern);
			// Writes only when the stored entry is missing or differs in any compared field.
			if (!s.PartScorch.TryGetValue(row.Id, out var current) ||
				current.VisualIntensityStep != normalised.VisualIntensityStep ||
				current.DirectionSector != normalised.DirectionSector ||
				current.Pattern != normalised.Pattern)
				s.SetPartScorch(row.Id, normalised);
		}
	}

	/// <summary>
	/// A plan from the record replaces the vessel's stages only when SameStages finds a difference.
	/// </summary>
	private void ApplyStages(Vessel v)
	{
		// Without a plan in the record, the blueprint's own stages are restored whenever the
		// running plan no longer agrees with them.
		if (!_hasStages)
		{
			var bp = v.Blueprint;
			if (bp is not null && !VesselWire.SameStages(v.Stages, bp.Stages))
			{
				v.Stages.Clear();
				v.Stages.AddRange(bp.Stages);
			}
			return;
		}
		// An unchanged plan keeps the existing StageSpec objects.
		if (SameStages(v.Stages)) return;
		var stages = new List<StageSpec>(_stages.Count);
		foreach (var (ps, pc, os, oc, fs, fc, actionStart, rest) in _stages)
		{
			// Copies the part slice so the new stage does not share the scratch list.
			var ids = _stageIds.GetRange(ps, pc);
			var off = new HashSet<string>(StringComparer.Ordinal);
			for (int i = 0; i < oc; i++) off.Add(_stageIds[os + i]);
			var on = new HashSet<string>(StringComparer.Ordinal);
			for (int i = 0; i < fc; i++) on.Add(_stageIds[fs + i]);
			// The lookup is refilled for this stage and then copied into the stage's own Actions
			// dictionary.
			FillStageActions(actionStart, rest.Count);
			stages.Add(new StageSpec
			{
				PartIds = ids, OffIds = off, ForceOnIds = on,
				Actions = new Dictionary<string, StagedAction>(_stageActionLookup, StringComparer.Ordinal),
				SasCalibration = rest.Calibration
			});
		}
		v.Stages.Clear();
		v.Stages.AddRange(stages);
	}

	/// <summary>
	/// Compares stage count, calibration, the set sizes, part order and each part's effective
	/// action.
	/// </summary>
	private bool SameStages(List<StageSpec> current)
	{
		if (current.Count != _stages.Count) return false;
		for (int i = 0; i < current.Count; i++)
		{
			var (ps, pc, os, oc, fs, fc, actionStart, rest) = _stages[i];
			var stage = current[i];
			Fill(_stageOff, os, oc);
			Fill(_stageOn, fs, fc);
			FillStageActions(actionStart, rest.Count);
			if (stage.PartIds.Count != pc || stage.OffIds.Count != _stageOff.Count ||
				stage.ForceOnIds.Count != _stageOn.Count || stage.SasCalibration != rest.Calibration)
				return false;
			for (int j = 0; j < pc; j++)
			{
				string id = _stageIds[ps + j];
				if (stage.PartIds[j] != id) return false;
				// A part's expected action comes from an explicit action first, then the off set,
				// then the force-on set, else Toggle. It must equal what ActionFor reports for the
				// running stage.
				StagedAction expected = _stageActionLookup.TryGetValue(id, out var action) ? action
					: _stageOff.Contains(id) ? StagedAction.ForceOff
					: _stageOn.Contains(id) ? StagedAction.ForceOn : StagedAction.Toggle;
				// Off and force-on membership is checked only through the actions of the stage's
				// parts, beyond the set sizes compared above.
				if (stage.ActionFor(id) != expected) return false;
			}
		}
		return true;
	}

	/// <summary>
	/// Only whole values from 3 to 7 become actions: 4.0 is kept, while 4.5 or 2 are dropped; a
	/// later entry for the same id wins.
	/// </summary>
	private void FillStageActions(int start, int count)
	{
		_stageActionLookup.Clear();
		for (int i = 0; i < count; i++)
		{
			var action = _stageActions[start + i];
			if (action.Value is < 3 or > 7 || action.Value != (int)action.Value) continue;
			_stageActionLookup[action.Key] = (StagedAction)(int)action.Value;
		}
	}

	/// <summary>
	/// Fills the set with a slice of _stageIds, so duplicate ids collapse and the count can be
	/// smaller than the slice.
	/// </summary>
	private void Fill(HashSet<string> set, int start, int count)
	{
		set.Clear();
		for (int i = 0; i < count; i++) set.Add(_stageIds[start + i]);
	}
}
