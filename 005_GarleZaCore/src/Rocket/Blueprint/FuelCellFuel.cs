using System;
using System.Collections.Generic;

using GarleZa.Core.Rocket.Parts;

namespace GarleZa.Core.Rocket.Blueprint;

/// <summary>
/// What a fuel cell can hold, and switching it between the fuels on offer.
///
/// The choices are the part's own definition and those of its variants that are fuel cells too.
/// </summary>
public static class FuelCellFuel
{
	/// <summary>
	/// The fuels a part could hold, the part's own first. Empty where the part is not a fuel cell
	/// or is not in the catalogue; one entry where there is nothing to choose between.
	/// </summary>
	public static IReadOnlyList<Choice> ChoicesOf(PartDef def)
	{
		// Choices are read from the catalogue entry for the id, not from def itself.
		if (def.FuelCell == null || PartCatalog.TryById(def.Id) is not PartDef full)
		{
			return Array.Empty<Choice>();
		}

		List<Choice> result = new List<Choice>();
		if (full.FuelCell != null)
		{
			// A null key stands for the base definition.
			result.Add(new Choice(null, Name(full.FuelCell)));
		}
		foreach (PartVariant variant in full.Variants)
		{
			// A variant without its own definition inherits the base fuel cell, so its choice
			// repeats the base name.
			FuelCellSpec? cell = (variant.Definition ?? full).FuelCell;
			if (cell != null)
			{
				result.Add(new Choice(variant.Key, Name(cell)));
			}
		}
		return result;
	}

	/// <summary>More than one fuel is on offer, so the part can be told which.</summary>
	public static bool Supports(PartDef def) => ChoicesOf(def).Count > 1;

	/// <summary>
	/// <paramref name="part"/> with its fuel replaced by <paramref name="variantKey"/> - one of the
	/// choices on offer - or null where the part already holds that variant, is not in the
	/// catalogue, is not offered that variant, or would change its size by taking it.
	/// </summary>
	/// <remarks>
	/// Any preset size is dropped, because it belonged to the old variant.
	/// </remarks>
	public static GridPart? Switched(GridPart part, string variantKey)
	{
		if (part.VariantId == variantKey
			|| PartCatalog.Resolve(part) is not PartDef current)
		{
			return null;
		}

		IReadOnlyList<Choice> choices = ChoicesOf(current);
		bool offered = false;
		for (int i = 0; i < choices.Count; i++)
		{
			offered |= choices[i].VariantKey == variantKey;
		}
		if (!offered)
		{
			return null;
		}

		// Preset sizes are cleared so Resolve reports the variant's own size for the comparison
		// below.
		GridPart resized = new GridPart(part) { VariantId = variantKey,
			PresetWidthMetres = null, PresetHeightMetres = null };
		PartDef? changed = PartCatalog.Resolve(resized);
		// Any change in width or height of 1e-9 or more rejects the switch.
		if (changed == null
			|| Math.Abs(changed.Width - current.Width) >= 1e-9
			|| Math.Abs(changed.Height - current.Height) >= 1e-9)
		{
			return null;
		}
		return resized;
	}

	private static string? Name(FuelCellSpec cell)
	{
		// Blank names become null, and others are trimmed.
		return string.IsNullOrWhiteSpace(cell.CustomFuel) ? null : cell.CustomFuel.Trim();
	}

	/// <summary>One fuel on offer: the variant holding it (null for the part's own definition) and the fuel's name.</summary>
	public readonly record struct Choice(string? VariantKey, string? CustomFuel);
}
