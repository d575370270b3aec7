namespace GarleZa.Core.Galaxy;

/// <summary>
/// A planet invented rather than detected. They carry no rings, moons or
/// terrain, and they say so on the map.
/// </summary>
public static class HypotheticalWorld
{
	/// <summary>
	/// The marker hypothetical worlds carry in their names, so the whole
	/// program sees one convention and one string.
	/// </summary>
	public const string Marker = "(hypothetical";

	/// <summary>The text every view shows beside such a planet's detail.</summary>
	public static string Notice => Loc.T(
		"Hypothetical world. Astronomers have not detected it; its mass is invented.");

	/// <summary>
	/// Its name as the map shows it: the last word before the marker, then the
	/// marker and what follows it.
	/// </summary>
	public static string MapName(string displayName)
	{
		if (!IsHypothetical(displayName))
			return displayName;
		// This is never -1 here, because the check above matches the marker with the same
		// comparison. "Foo Bar (hypothetical)" gives "Bar (hypothetical)".
		int cut = displayName.IndexOf(Marker, StringComparison.OrdinalIgnoreCase);
		string system = displayName.Substring(0, cut).TrimEnd();
		int space = system.LastIndexOf(' ');
		// A single word before the marker leaves the name whole.
		return space < 0 ? displayName : system[(space + 1)..] + " " + displayName[cut..];
	}

	/// <summary>
	/// Null reads as not hypothetical, so MapName returns null unchanged.
	/// </summary>
	public static bool IsHypothetical(string displayName) =>
		displayName != null &&
		displayName.Contains(Marker, StringComparison.OrdinalIgnoreCase);
}
