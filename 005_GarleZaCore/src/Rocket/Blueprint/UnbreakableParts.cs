/*
 * Limits the unbreakable flag to sandbox play: AllowedIn is false in story mode or in a shared
 * world, and Strip clears the flag, handing back the same blueprint instance when no part has it
 * set.
 */
using System.Collections.Generic;

namespace GarleZa.Core.Rocket.Blueprint;

/// <summary>
/// Enforces the sandbox-only unbreakable part flag.
/// </summary>
public static class UnbreakableParts
{
	public static bool AllowedIn(bool storyMode, bool sharedWorld)
		=> !storyMode && !sharedWorld;

	public static GridBlueprint Strip(GridBlueprint blueprint)
	{
		bool any = false;
		foreach (var part in blueprint.Parts)
			any |= part.Unbreakable;
		if (!any)
			return blueprint;
		var parts = new List<GridPart>(blueprint.Parts.Count);
		foreach (var part in blueprint.Parts)
			parts.Add(part.Unbreakable ? new GridPart(part) { Unbreakable = false } : part);
		return blueprint.With(parts: parts);
	}
}
