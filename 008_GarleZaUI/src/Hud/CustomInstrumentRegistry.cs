/*
 * Merges player and mod custom instrument definitions into one ordered, de-duplicated list and
 * mirrors it into HudInstrumentCatalog. Sync rebuilds the Player set that IsPlayerWindow reads. It
 * unregisters ids missing from the new list before registering new or changed ones.
 */
using System;
using System.Collections.Generic;
using GarleZa.Core.Hud;
using GarleZa.UI.Hud;

namespace GarleZa.UI.Hud
{
	/// <summary>Keeps instrument catalogue entries in step with content-defined custom instruments.</summary>
	public static class CustomInstrumentRegistry
	{
		const int FirstOrder = 200;

		static readonly Dictionary<string, CustomInstrumentDef> Registered = new();

		public static bool IsPlayerWindow(string instrumentId) => Player.Contains(instrumentId);
		static readonly HashSet<string> Player = new();

		/// <summary>Player windows take precedence over mods; entries no longer defined are unregistered.</summary>
		public static void Sync(IReadOnlyList<CustomInstrumentDef> player, IReadOnlyList<CustomInstrumentDef> mods)
		{
			var byId = new Dictionary<string, CustomInstrumentDef>();
			var order = new List<string>();
			Player.Clear();
			foreach (var d in player)
			{
				if (!CustomInstrumentRules.IsValidId(d.Id) || byId.ContainsKey(d.InstrumentId)) continue;
				byId[d.InstrumentId] = d;
				order.Add(d.InstrumentId);
				Player.Add(d.InstrumentId);
			}
			foreach (var d in mods)
			{
				// A mod is skipped when a player definition already claimed its InstrumentId, so
				// player windows win.
				if (!CustomInstrumentRules.IsValidId(d.Id) || byId.ContainsKey(d.InstrumentId)) continue;
				byId[d.InstrumentId] = d;
				order.Add(d.InstrumentId);
			}

			// Stale ids are collected first because removing from Registered while enumerating its
			// keys would throw.
			var stale = new List<string>();
			foreach (var id in Registered.Keys)
				if (!byId.ContainsKey(id)) stale.Add(id);
			foreach (var id in stale)
			{
				Registered.Remove(id);
				HudInstrumentCatalog.Unregister(id);
			}

			for (var i = 0; i < order.Count; i++)
			{
				var id = order[i];
				var def = byId[id];
				// Only the same instance counts as unchanged; an equal-looking new definition
				// object re-registers.
				if (Registered.TryGetValue(id, out var bound) && ReferenceEquals(bound, def)) continue;
				Registered[id] = def;
				var bound2 = def;
				// The sort order follows the merged position, so the third entry gets 202.
				HudInstrumentCatalog.Register(new HudInstrumentInfo(id, def.Title, 0, HudColumn.Right,
					FirstOrder + i, HudHosts.Both,
					services => new CustomInstrument(bound2, services),
					_ => true));
			}
		}
	}
}
