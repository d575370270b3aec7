using System;
using System.Collections.Generic;
using Godot;
using GarleZa.Core.Rocket.Blueprint;
using GarleZa.Core.Sim;
using GarleZa.Engine;
using GarleZa.Net;

namespace GarleZa.Dev;

/// <summary>Dev rig only: stands up <see cref="ManualPeerListener"/>-backed <see cref="SessionClient"/>s
/// beside an installed host session. Each guest launches a starter craft and posts a queued chat line
/// once it is in the world.</summary>
public partial class DevGuestRoom : Node
{
	private readonly List<SessionClient> _clients = new();
	private readonly HashSet<SessionClient> _launched = new();
	private readonly List<string> _chat = new();
	private readonly HashSet<SessionClient> _parked = new();
	private SessionHost _host;
	private bool _lockScenario;
	private string _suitCraft;
	private double _suitAt = -1, _clock;

	/// <summary>
	/// Opens the room without the lock scenario.
	/// </summary>
	public static DevGuestRoom Open(Node parent, GameSession session, params string[] names) => Open(parent, session, false, names);

	/// <summary>With <paramref name="lockScenario"/>, every guest after the first has its launched craft
	/// parked in orbit at a rising altitude and then launches again; the first parked guest requests a
	/// craft lock, and the last guest's craft later uses the EVA power. Returns null for a networked
	/// session.</summary>
	public static DevGuestRoom Open(Node parent, GameSession session, bool lockScenario, params string[] names)
	{
		// Callers must handle null, since a networked session gets no guests.
		if (session.IsNetworked) return null;
		var host = new SessionHost(session, Bootstrap.PlayerName) { Log = Godot.GD.Print };
		var listener = new ManualPeerListener();
		host.AddListener(listener);
		Bootstrap.Session = session;
		var room = new DevGuestRoom { ProcessMode = ProcessModeEnum.Always, _host = host, _lockScenario = lockScenario };
		foreach (var name in names)
		{
			// Each guest gets its own in-memory link pair. The host end goes to the listener and
			// the guest end drives the client.
			var (hostEnd, guestEnd) = InMemoryLink.CreatePair(name.ToLowerInvariant());
			listener.Offer(hostEnd);
			var client = new SessionClient(guestEnd, name);
			client.Connect();
			room._clients.Add(client);
		}
		// Queued lines are taken front-first, one per guest as it first reaches the world. Guests
		// past the second post nothing.
		room._chat.Add("anyone up for a moon race?");
		room._chat.Add("give me a minute, staging is weird");
		room.Name = "DevGuestRoom";
		parent.AddChild(room);
		return room;
	}

	public SessionClient Guest(string name)
	{
		foreach (var c in _clients)
			if (c.PlayerName == name && c.State == SessionClient.Phase.Joined && c.Session != null) return c;
		return null;
	}

	// With the lock scenario and at least three guests: once the last guest's craft is parked, it uses the
	// EVA power; three seconds later that craft is made the active vessel again.
	private void LeaveAnAstronautBehind()
	{
		if (!_lockScenario || _clients.Count < 3) return;
		var last = _clients[_clients.Count - 1];
		var session = last.Session;
		// Waits until the last guest has been parked and no launch of its is still awaiting a
		// craft.
		if (session == null || !_parked.Contains(last) || last.LaunchAwaitingCraft) return;
		// _suitCraft is never cleared, so the EVA power is used at most once per room.
		if (_suitCraft == null)
		{
			string id = last.LastLaunchedVesselId;
			if (id == null || session.World.ById(id) == null) return;
			_suitCraft = id;
			_host.UsePower("eva", last.PeerId, last.PeerId, "Wren");
			_suitAt = _clock;
			return;
		}
		// A _suitAt of −1 means no reactivation is pending. The delay uses _clock, which sums
		// frame deltas because the room processes even while paused.
		if (_suitAt < 0 || _clock - _suitAt < 3) return;
		_suitAt = -1;
		if (session.World.ById(_suitCraft) != null) session.World.ActiveVesselId = _suitCraft;
	}

	/// <summary>Post chat as guest #<paramref name="guest"/>; false unless that guest is in the world.</summary>
	public bool Say(int guest, string text)
	{
		if (guest < 0 || guest >= _clients.Count || _clients[guest].State != SessionClient.Phase.Joined)
			return false;
		return _clients[guest].SendChat(text);
	}

	public override void _Process(double delta)
	{
		_clock += delta;
		LeaveAnAstronautBehind();
		// Every guest after the first has its launched craft moved into orbit once, stepping out in
		// altitude per guest; the first of them requests a craft lock, and each then launches again.
		for (int g = 1; _lockScenario && g < _clients.Count; g++)
		{
			var c = _clients[g];
			if (_parked.Contains(c)) continue;
			string id = c.LastLaunchedVesselId;
			// Parks a guest only once it has a launched vessel and no launch pending. It is marked
			// before teleporting, so each guest is parked exactly once.
			if (id == null || c.LaunchAwaitingCraft) continue;
			_parked.Add(c);
			// Altitude rises 50000 per guest: guest 1 gets 350000 and guest 2 gets 400000.
			_host.TeleportTo(id, TeleportDestination.InOrbit("earth", new OrbitSpawn(300000 + 50000.0 * g, 0.2 * g)));
			if (g == 1) c.RequestCraftLock(id, false);
			c.RequestLaunch(DefaultBlueprints.Starter(), "earth", null);
		}
		foreach (var c in _clients)
		{
			// Session ticks are capped at 0.05 s per frame. Guests without a session only pump
			// their connection.
			if (c.Session != null) c.Session.Tick(Math.Min(delta, 0.05));
			else c.Pump();
			// HashSet.Add is true only the first time, so each guest gets one starter launch and
			// one chat line.
			if (c.State == SessionClient.Phase.Joined && _launched.Add(c))
			{
				c.RequestLaunch(DefaultBlueprints.Starter(), "earth", null);
				if (_chat.Count > 0) { c.SendChat(_chat[0]); _chat.RemoveAt(0); }
			}
		}
	}
}
