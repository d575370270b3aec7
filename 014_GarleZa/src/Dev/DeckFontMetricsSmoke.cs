/*
 * Compares the HUD fonts' layout face with a reference face loaded straight from the bundled
 * regular and bold font files, then checks shortcut-chip height, centered baseline and
 * readout-grid row spacing against values computed from that layout face. Each failed check
 * appends a message through the local helper, and RunChecks returns those messages joined with ";
 * ", so an empty string means every check passed. A DeckReadoutGrid is added as a child only to be
 * measured and is then queued for freeing.
 */
using System.Collections.Generic;
using Godot;
using GarleZa.UI;
using GarleZa.UI.Hud;

namespace GarleZa.Dev;

/// <summary>Checks the Deck type scale's empirical parity and layout reservations without a display server.
/// A single-face Latin probe is compared with the layout face, while the interface font must keep its
/// international fallbacks.</summary>
public partial class DeckFontMetricsSmoke : Node
{
	public string RunChecks()
	{
		var failures = new List<string>();
		foreach (bool bold in new[] { false, true })
		{
			string path = bold ? "res://assets/fonts/B612-Bold.ttf" : "res://assets/fonts/B612-Regular.ttf";
			// System fallback is off so the reference measures only this one file's glyphs;
			// `using` disposes it at the end of each weight's pass.
			using var reference = new FontFile { Data = FileAccess.GetFileAsBytes(path), AllowSystemFallback = false };
			Font font = bold ? AppTheme.HudBoldFont : AppTheme.HudFont;
			Font layout = AppTheme.LayoutFont(font);
			foreach (int size in new[] { 8, 10, 11, 12, 14, 18, 26, 34 })
			{
				// Two weights times eight sizes gives sixteen passes, and each must match the
				// reference height, ascent and descent approximately.
				Ary(Mathf.IsEqualApprox(layout.GetHeight(size), reference.GetHeight(size)), $"height {bold}/{size}");
				Ary(Mathf.IsEqualApprox(layout.GetAscent(size), reference.GetAscent(size)), $"ascent {bold}/{size}");
				Ary(Mathf.IsEqualApprox(layout.GetDescent(size), reference.GetDescent(size)), $"descent {bold}/{size}");
				Vector2 expected = reference.GetStringSize("ALT 2", HorizontalAlignment.Left, -1, size);
				// The full font must shape plain Latin text to exactly the reference size.
				Ary(font.GetStringSize("ALT 2", HorizontalAlignment.Left, -1, size) == expected, $"Latin shaping {bold}/{size}");
			}
			// The layout face must have no fallbacks, while the full font must still have them.
			Ary(layout.Fallbacks.Count == 0, $"primary face mutated {bold}");
			Ary(font.Fallbacks.Count > 0, $"international fallbacks missing {bold}");
		}

		Font uiFont = AppTheme.HudFont;
		int smallSize = AppTheme.Deck.FontSize(10);
		int mediumSize = AppTheme.Deck.FontSize(14);
		Font rowFont = AppTheme.LayoutFont(uiFont);
		// One scaled unit of padding above and below the layout line height, rounded up to a whole
		// pixel.
		float expectedChipHeight = Mathf.Ceil(rowFont.GetHeight(smallSize) + 2f * AppTheme.Deck.S(1f));
		Ary(DeckChrome.ChipSize("ALT 2").Y == expectedChipHeight, "shortcut chip uses fallback height");
		Ary(expectedChipHeight <= AppTheme.Deck.SnapToPixel(AppTheme.Deck.S(22f)), "shortcut exceeds title band");
		// Example: a 40-pixel band, line height 16 and ascent 12 give (40 - 16) * 0.5 + 12 = 24.
		float expectedBaseline = (40f - rowFont.GetHeight(mediumSize)) * 0.5f + rowFont.GetAscent(mediumSize);
		Ary(Mathf.IsEqualApprox(DeckChrome.CenteredBaseline(uiFont, mediumSize, 0f, 40f), expectedBaseline),
			"centered baseline shifted");
		var grid = new DeckReadoutGrid();
		AddChild(grid);
		grid.AddRow("Apoapsis", true);
		grid.AddRow("Time to Ap", true);
		// Two rows plus one scaled 2-unit gap, rounded up.
		float expectedRows = Mathf.Ceil(2f * rowFont.GetHeight(mediumSize) + AppTheme.Deck.S(2f));
		Ary(grid.GetCombinedMinimumSize().Y == expectedRows, "readout row spacing inflated");
		Rect2 first = grid.RowGlobalRect(0).Value, second = grid.RowGlobalRect(1).Value;
		Ary(Mathf.IsEqualApprox(second.Position.Y - first.Position.Y,
			rowFont.GetHeight(mediumSize) + AppTheme.Deck.S(2f)), "readout baseline spacing inflated");
		grid.QueueFree();

		GD.Print($"DECK_FONT_METRICS height14={rowFont.GetHeight(14)} fallbackHeight14={uiFont.GetHeight(14)} chip={DeckChrome.ChipSize("ALT 2").Y} rows={expectedRows}");
		return string.Join("; ", failures);

		void Ary(bool condition, string message)
		{
			if (!condition) failures.Add(message);
		}
	}
}
