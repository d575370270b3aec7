using System;
using System.Collections.Generic;
using Godot;
using GarleZa.Core.Maths;
using GarleZa.Core.Rocket.Blueprint;
using GarleZa.Core.Sim;
using GarleZa.Engine;
using GarleZa.Net;
using GarleZa.UI;

namespace GarleZa.Dev;

/// <summary>The ladder/clip matrix (dev tree).</summary>
public partial class LadderSmoke : Node
{
	static GameSession? Session => Bootstrap.Session;

	/// <summary>The walk craft: a starter pod with a ladder clip and a dangling side ladder on each side.</summary>
	public static GridBlueprint LadderCraft()
	{
		var starter = DefaultBlueprints.Starter();
		// The starter's parts are copied, then the right side ladder (x 8) and clip ladder (x 6)
		// and their mirrors at -1 and 0 are added.
		var parts = new List<GridPart>(starter.Parts)
		{
			new()
			{
				InstanceId = "side_r", CatalogId = "side_ladder",
				GridX = 8, GridY = 0, WidthMetres = 0.2, HeightMetres = 3.2
			},
			new()
			{
				InstanceId = "clip_r", CatalogId = "ladder",
				GridX = 6, GridY = 0, WidthMetres = 0.4, HeightMetres = 3.2
			},
			new()
			{
				InstanceId = "side_l", CatalogId = "side_ladder",
				GridX = -1, GridY = 0, WidthMetres = 0.2, HeightMetres = 3.2
			},
			new()
			{
				InstanceId = "clip_l", CatalogId = "ladder",
				GridX = 0, GridY = 0, WidthMetres = 0.4, HeightMetres = 3.2
			}
		};
		return starter.With(parts: parts);
	}

	/// <summary>Client: stage the ladder workshop's craft (Earth launch) for main.tscn.</summary>
	public bool ClientStageLadderLaunch()
	{
		// Outside the builder scene nothing is staged and the handoff stays untouched.
		if (GetTree().CurrentScene?.SceneFilePath != "res://scenes/builder.tscn") return false;
		BuilderHandoff.PendingBlueprint = LadderCraft();
		BuilderHandoff.PendingSpawnBodyId = "earth";
		BuilderHandoff.PendingSpawnStructureId = null;
		return true;
	}

	// --- craft/suit probes (the guest's OWN view) ---

	Vessel? OwnCraft()
	{
		var session = Session;
		if (session == null) return null;
		foreach (var v in session.World.Vessels)
			if (!v.Remote && v.Kind == VesselKind.Player && v.Blueprint?.ByInstanceId("side_r") != null) return v;
		return null;
	}

	Vessel? OwnSuit()
	{
		var active = Session?.World.ActiveVessel;
		return active is { Remote: false, Kind: VesselKind.Astronaut } ? active : null;
	}

	static AstronautClimbResolver.LadderFrame? Frame(
		WorldState world, Vessel craft, Vessel suit, string part)
	{
		// Probe the part's frame without adopting anything.
		var a = suit.State.Astronaut;
		// Point the suit's grip at the part just long enough to read its frame, then put the old
		// grip back so the probe leaves the suit's hold as it was.
		var prevV = a.LadderVesselId;
		var prevP = a.LadderPartId;
		a.LadderVesselId = craft.Id;
		a.LadderPartId = part;
		var ok = AstronautClimbResolver.TryGetHeldFrame(world, suit, out var frame);
		a.LadderVesselId = prevV;
		a.LadderPartId = prevP;
		return ok ? frame : null;
	}

	/// <summary>Now: +1 craft right of the suit, -1 left, 0 unknown.</summary>
	public int TowardCraft()
	{
		var craft = OwnCraft();
		var suit = OwnSuit();
		if (craft == null || suit == null) return 0;
		var rightNow = VesselCollisionGeometry.BodyLocalToWorld(
			new Vec2D(1.0, 0.0), suit.State.Angle);
		// The sign of the suit's body +X against the offset to the craft. A craft exactly along
		// the suit's own up axis gives 0.
		return Math.Sign(rightNow.Dot(craft.State.Position - suit.State.Position));
	}

	/// <summary>Which part of the craft the suit stands on: "r" or "l", by arc.</summary>
	public string SuitSide()
	{
		var craft = OwnCraft();
		var suit = OwnSuit();
		if (craft == null || suit == null) return "r";
		// Up is the craft's direction from the origin, and right is up turned a quarter turn. An
		// offset of exactly zero counts as "r", as does a missing craft or suit.
		var up = craft.State.Position / craft.State.Position.Length;
		var right = new Vec2D(-up.Y, up.X);
		return (suit.State.Position - craft.State.Position).Dot(right) >= 0.0 ? "r" : "l";
	}

	/// <summary>The render trace's input: is the craft's ladder actually in reach?</summary>
	public bool LadderInReach()
	{
		var session = Session;
		var suit = OwnSuit();
		return session != null && suit != null
			&& AstronautClimbResolver.TryFindLadderInReach(
				session.World, suit, out _, out _);
	}

	/// <summary>1/-1: hold that walk key (releases the other). 0 releases both.</summary>
	public void WalkKey(int direction)
	{
		// Both keys are released first, so at most one walk direction is ever held.
		Input.ActionRelease("rcs_left");
		Input.ActionRelease("rcs_right");
		if (direction > 0) Input.ActionPress("rcs_right");
		else if (direction < 0) Input.ActionPress("rcs_left");
	}

	/// <summary>Hold rcs_up to climb; false releases it.</summary>
	public void ClimbKey(bool down)
	{
		if (down) Input.ActionPress("rcs_up");
		else Input.ActionRelease("rcs_up");
	}

	/// <summary>Request a clip toggle (host: direct; client: rides the next ship input).</summary>
	public bool RequestClip()
	{
		var session = Session;
		if (session == null) return false;
		// This sets a flag rather than counting, so two calls before it is consumed still make one
		// toggle.
		session.Sim.Input.ToggleClipRequested = true;
		return true;
	}

	/// <summary>The own suit holds a ladder, clipped or not as asked.</summary>
	public bool SuitHolds(bool clipped)
	{
		var a = OwnSuit()?.State.Astronaut;
		return a != null && a.LadderVesselId != null && a.Clipped == clipped;
	}

	/// <summary>The own suit is clipped but holds no ladder.</summary>
	public bool SuitClippedFree()
	{
		var a = OwnSuit()?.State.Astronaut;
		return a != null && a.LadderVesselId == null && a.Clipped;
	}

	/// <summary>The own suit neither holds a ladder nor is clipped.</summary>
	public bool SuitFree()
	{
		var a = OwnSuit()?.State.Astronaut;
		return a != null && a.LadderVesselId == null && !a.Clipped;
	}

	/// <summary>The suit's feet along the given part's ladder, NaN when unknown.</summary>
	public double Along(string part)
	{
		var session = Session;
		if (session == null) return double.NaN;
		var craft = OwnCraft();
		if (craft == null) return double.NaN;
		var suit = OwnSuit();
		if (suit == null) return double.NaN;
		if (Frame(session.World, craft, suit, part) is not { } frame) return double.NaN;
		// Half the suit height comes off the projected position: a 1.8 m suit at 2.5 along reports
		// 1.6.
		return frame.Along(frame.Of(suit)) - suit.Height * 0.5;
	}

	/// <summary>The own suit's grip, clip and facing.</summary>
	public string Report()
	{
		var a = OwnSuit()?.State.Astronaut;
		if (a != null)
			return $"grip={a.LadderPartId ?? "-"} clipped={a.Clipped} facing={a.WalkFacing}";
		return "no own suit";
	}

	/// <summary>Milestones the role's own matrix has OBSERVED (guest: own suit; host: the
	/// authoritative roster's guest suit). Only these count.</summary>
	public bool SawSideClimb { get; private set; }

	public bool SawClipClimb { get; private set; }

	public bool SawClippedFree { get; private set; }

	public bool SawClipRelease { get; private set; }

	/// <summary>Host: watch the guest suit the roster actually holds.</summary>
	public bool HostObserves()
	{
		var host = Session?.Host ?? LocalServer.Host;
		if (host == null) return false;
		foreach (var v in host.ServerWorld.Vessels)
		{
			if (v.Kind != VesselKind.Astronaut) continue;
			var a = v.State.Astronaut;
			if (a == null || a.IsDead) continue;
			var owner = host.LeaseOwner(v.Id);
			// Suits leased to this peer, or to "host" when there is no client, are skipped, so
			// only a guest's suit counts.
			if (owner == null || owner == (Session?.Client?.PeerId ?? "host"))
				continue; // unowned or host-owned
			var report = $"grip={a.LadderPartId ?? "-"} clipped={a.Clipped} facing={a.WalkFacing}";
			// Prints only when the report changes, not on every poll.
			if (report != _lastSeen)
			{
				_lastSeen = report;
				GD.Print("LADDERTEST host sees guest suit: ", report);
			}
			// At most one flag is set per suit per call, and flags never reset, so a release
			// counts only once a clipped climb has been seen first.
			if (a.LadderVesselId != null && !a.Clipped) SawSideClimb = true;
			else if (a.LadderVesselId != null && a.Clipped) SawClipClimb = true;
			else if (a.Clipped)
			{
				SawClippedFree = true;
				if (SawClipClimb) SawClipRelease = true;
			}
		}
		return SawSideClimb && SawClipClimb && SawClippedFree && SawClipRelease;
	}

	public string HostReport() =>
		$"side={SawSideClimb} clip={SawClipClimb} clippedFree={SawClippedFree} " +
		$"release={SawClipRelease}";

	private string _lastSeen = "";
}
