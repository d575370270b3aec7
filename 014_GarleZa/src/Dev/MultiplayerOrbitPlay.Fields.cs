/*
 * Holds the shared state of a multiplayer orbit scene: a notice list, per-key timestamps, an event
 * cursor, wave and pulse indices, per-key receive tallies, and three probe buffers of timed
 * samples, each with its own end time. It also supplies two static helpers, one for vector
 * rotation and one for building action program blocks.
 */
using Godot;
using GarleZa.Core.Maths;
using GarleZa.Core.Scripting;
using GarleZa.Engine;
using GarleZa.Net;
using System;
using System.Collections.Generic;

namespace GarleZa.Dev
{
public partial class MultiplayerOrbitPlay : Node
{
 private readonly List<string> _notices = new();
 /// <summary>
 /// The ordinal comparer matches keys by exact character codes, so differently cased keys count as
 /// separate entries.
 /// </summary>
 private readonly Dictionary<string,double> _lastEventAt = new(StringComparer.Ordinal);
 private readonly SimEventCursor _eventCursor = new();
 private int _pistonWaveIndex = -1, _jointWaveIndex = -1;
 private int _lastPulse = -1;
 private string _phase = "coast", _pulseKind = "pulse";
 /// <summary>
 /// Each entry pairs a frame count with a byte count under one key.
 /// </summary>
 private readonly Dictionary<string,(long Frames,long Bytes)> _rxMix = new();
 private string _dockDriveFrom = "";

 private readonly List<RemoteSample> _remoteProbe = new();
 /// <summary>
 /// Negative infinity lies below every finite wall time, so the window starts out already ended.
 /// </summary>
 private double _remoteProbeUntil = double.NegativeInfinity;
 private string _remoteProbeId = "";

 private readonly List<TagSample> _tagProbe = new();
 private readonly List<PlayerGalacticPosition> _tagScratch = new();
 private double _tagProbeUntil = double.NegativeInfinity;
 private string _tagProbePeer = "";
 private int _tagLastRevision = -1;

 private readonly List<ProbeSample> _probe = new();
 private double _probeUntil = double.NegativeInfinity;

 private readonly record struct RemoteSample(double Wall, bool Present,
 Vec2D Relative, Vec2D Absolute, double Angle, bool Ghost, bool Hidden,
 string PrimaryId, string ActiveId);

 private readonly record struct TagSample(double Wall, bool Present,
 bool Interstellar, string SystemId, Vec2D Point);

 private readonly record struct ProbeSample(double Wall, double Eval,
 string VesselId, string PrimaryId, Vec2D Craft, Vec2D Primary,
 double Angle, double Rate, double Speed, string Path);

 /// <summary>
 /// Applies the 2D rotation matrix with cosine c and sine sn, turning counterclockwise; for
 /// example, with c = 0 and sn = 1, the vector (1, 0) becomes (0, 1).
 /// </summary>
 internal static Vec2D RotateBy(Vec2D v, double c, double sn)
 => new(v.X * c - v.Y * sn, v.X * sn + v.Y * c);

 /// <summary>
 /// Builds an Action-kind block that carries only the given kind and value, with value defaulting
 /// to 0; every other slot is null, default or false.
 /// </summary>
 internal static ProgramBlock ActionBlock(string id, ActionKind kind,
 double value = 0.0) => new(id,
 ProgramBlockKind.Action,
 new(kind, value, null, null, default, default, default, null),
 null, null, null,
 null, null, null, null, null, null,
 false, default, false, false, false,
 false, false);
}}
