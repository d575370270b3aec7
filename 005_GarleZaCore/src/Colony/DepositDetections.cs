/*
 * Maps each deposit detection channel to a fixed text word and parses those words back.
 */
namespace GarleZa.Core.Colony;
using GarleZa.Core.Sim;

/// <summary>Stable wire words for every deposit detection channel.</summary>
public static class DepositDetections
{
	public static readonly DepositDetection[] All =
	[
		DepositDetection.DeepSpace,
		DepositDetection.Geo,
		DepositDetection.Sampling,
	];

	/// <summary>
	/// Any value other than DeepSpace and Geo maps to "sampling".
	/// </summary>
	public static string Key(DepositDetection detection) => detection switch
	{
		DepositDetection.DeepSpace => "deepSpace",
		DepositDetection.Geo => "geo",
		_ => "sampling",
	};

	/// <summary>
	/// Needs an exact, case-sensitive match; unknown text returns false with DeepSpace as the
	/// output.
	/// </summary>
	public static bool TryParse(string text, out DepositDetection detection)
	{
		for (int i = 0; i < All.Length; i++)
			if (text == Key(All[i]))
			{
				detection = All[i];
				return true;
			}
		detection = DepositDetection.DeepSpace;
		return false;
	}
}
