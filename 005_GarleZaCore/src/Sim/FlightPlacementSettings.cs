using System;
using System.Collections.Generic;
using GarleZa.Core.Rocket.Assemblies;
using GarleZa.Core.Rocket.Blueprint;

namespace GarleZa.Core.Sim
{
	/// <summary>
	/// The part settings a build screen never authored: crossfeed valves and hinge geometry.
	/// The acceptance contour of such an edit is nothing, so its session is acknowledged the
	/// instant it opens, and the settings are sampled then. The flight-side peer is the shown
	/// rocket's copy of the part that was worked on.
	/// </summary>
	public static class FlightPlacementSettings
	{
		/// <summary>
		/// Whether two parts — one being worked on, one in the working assembly — carry the same
		/// flight settings. Addition and settings are separate leaves, so an unchanged copy is a
		/// no-op.
		/// </summary>
		public static bool Same(GridPart a, GridPart b) =>
			a.CrossfeedOpen == b.CrossfeedOpen && HingeTravel.SameSettings(a, b);

		/// <summary>
		/// <paramref name="part"/> with <paramref name="source"/>'s settings.
		/// </summary>
		public static GridPart WithSettingsOf(GridPart part, GridPart source) =>
			new(part)
			{
				CrossfeedOpen = source.CrossfeedOpen,
				HingeTurnsToRad = source.HingeTurnsToRad,
				HingeCcwLimitRad = source.HingeCcwLimitRad,
				HingeCwLimitRad = source.HingeCwLimitRad,
				HingeTurnSpeed = source.HingeTurnSpeed,
				HingeReturnSpeed = source.HingeReturnSpeed,
				HingeFreeSwing = source.HingeFreeSwing
			};

		/// <summary>
		/// Returns <paramref name="shown"/> with the flight-side settings of
		/// <paramref name="authority"/>, which is the assembly the flight is editing — or null
		/// when none differ, so no recompile is owed. The rocket's chunks carry the parts too:
		/// without them the next flight-side recompile rebuilds from a source that predates the
		/// change and drops it again.
		/// </summary>
		public static GridBlueprint Adopt(GridBlueprint shown, Assembly structure, GridBlueprint authority)
		{
			// Only the shown parts decide whether anything is owed; when they all match, the
			// chunks are neither checked nor touched.
			if (!Differs(shown.Parts, authority))
				return null;
			var chunks = new List<GridBlueprint>(structure.Chunks.Count);
			// A chunk that already matches is kept as the same instance; only differing chunks get
			// a rebuilt part list.
			foreach (var chunk in structure.Chunks)
				chunks.Add(Differs(chunk.Parts, authority) ? chunk.With(parts: Merged(chunk.Parts, authority)) : chunk);
			// Only the segments are replaced; bonds, links and chunk ids are shared with the
			// current structure.
			var awaiting = new Assembly
			{
				Segments = chunks, Bonds = structure.Bonds, Links = structure.Links, ChunkIds = structure.ChunkIds
			};
			var adopted = shown.With(parts: Merged(shown.Parts, authority));
			// Primed against the rebuilt chunks so a later recompile does not start from the
			// pre-change parts.
			AssemblyCompiler.Prime(adopted, awaiting);
			return adopted;
		}

		private static bool Differs(IReadOnlyList<GridPart> parts, GridBlueprint authority)
		{
			for (var i = 0; i < parts.Count; i++)
			{
				// A part with no peer in the authority never counts as differing.
				var peer = authority.ByInstanceId(parts[i].InstanceId);
				if (peer != null && !Same(parts[i], peer))
					return true;
			}
			return false;
		}

		private static List<GridPart> Merged(IReadOnlyList<GridPart> parts, GridBlueprint authority)
		{
			var merged = new List<GridPart>(parts.Count);
			for (var i = 0; i < parts.Count; i++)
			{
				var peer = authority.ByInstanceId(parts[i].InstanceId);
				// Matching parts are kept as they are rather than copied.
				merged.Add(peer != null && !Same(parts[i], peer) ? WithSettingsOf(parts[i], peer) : parts[i]);
			}
			return merged;
		}
	}
}
