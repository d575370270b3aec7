using System.Diagnostics;

namespace GarleZa.UI;

/// <summary>
/// Neutral identifier for a build-palette tab. Wraps either a stock tab or a
/// modded category through a single read-only axis the view dispatches on.
/// </summary>
/// <seealso cref="BuilderPaletteTab"/>
public readonly record struct PaletteTab
{
	/// <summary>
	/// Meaningful only while ModCategory is null; record equality still compares it.
	/// </summary>
	private readonly BuilderPaletteTab _stock;

	private PaletteTab(BuilderPaletteTab stock, string? modCategory)
	{
		_stock = stock;
		ModCategory = modCategory;
	}

	/// <summary>
	/// Stock tab this identifier wraps, or <see langword="null"/> for a modded category.
	/// </summary>
	public BuilderPaletteTab? Stock => ModCategory is null ? _stock : null;

	/// <summary>
	/// Uppercased modded category name, or <see langword="null"/> for a stock tab.
	/// </summary>
	public string? ModCategory { get; }

	/// <summary>
	/// Produces an identifier for the modded palette category of the given name.
	/// </summary>
	/// <param name="name">Category name, case-insensitive.</param>
	public static PaletteTab ForModCategory(string name)
	{
		// Stock never exposes this value for a modded tab. Every modded tab stores the same one,
		// so record equality compares only the uppercased name, and "foo" equals "FOO".
		return new(BuilderPaletteTab.Commands, name.ToUpperInvariant());
	}

	/// <summary>
	/// Wraps a stock tab as a <see cref="PaletteTab"/>.
	/// </summary>
	/// <param name="stock">Stock tab to wrap.</param>
	public static implicit operator PaletteTab(BuilderPaletteTab stock) => new(stock, null);

	/// <summary>
	/// Developer-readable identifier for a debugger watch expression and logging.
	/// </summary>
	public override string ToString()
	{
		[DebuggerStepThrough]
		static string Suffix(BuilderPaletteTab s, string? m) => m ?? s.ToString();
		return Suffix(_stock, ModCategory);
	}
}
