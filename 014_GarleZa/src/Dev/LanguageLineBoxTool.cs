using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using Godot;
using GarleZa.UI;
using File = System.IO.File;

namespace GarleZa.Dev;

/// <summary>Dev tool (top-level tree, not graduated build code): regenerates the
/// per-language ink/advance table that centres translated lines on the English design
/// lines (<c>LocLineBoxes.cs</c>'s generated region).</summary>
public partial class LanguageLineBoxTool : Node
{
	const string TablePath = "res://scripts/core/text/LocLineBoxes.cs";
	/// <summary>
	/// The markers include their indentation and must match the table file exactly.
	/// </summary>
	const string Begin = "        // <generated>";
	const string End = "        // </generated>";

	/// <summary>Recomputes the table. With write=false it only verifies the committed
	/// table is in sync (the CI check path). Returns "" or a short status.</summary>
	public string Run(bool write)
	{
		var rows = new List<string>();
		// Every committed catalog, by filename (never DirAccess.GetFiles().Sort(): Godot
		// sorts case-insensitively on macOS but byte-order on Linux, which reorders rows
		// across hosts — ordinal here makes the tool and its CI diff deterministic).
		var locales = new List<string>();
		foreach (var file in DirAccess.GetFilesAt("res://assets/i18n"))
			if (file.EndsWith(".po", StringComparison.Ordinal))
				locales.Add(file[..^3]);
		locales.Sort(StringComparer.Ordinal);
		foreach (var locale in locales)
		{
			var cat = LocCatalog.Parse(
				FileAccess.GetFileAsString($"res://assets/i18n/{locale}.po"), locale);
			var samples = new List<string>();
			foreach (var e in cat.Entries) samples.Add(e.Value);
			foreach (var e in cat.PluralEntries) samples.AddRange(e.Value);
			samples.Add(cat.Name);
			var (ascent, descent, faces) = AppTheme.MeasureInternationalInk(samples);
			// An empty implicitly typed array can't infer its type, so empty lists are written as
			// string[].
			var list = faces.Length == 0 ? "new string[] { }"
				: "new[] { \"" + string.Join("\", \"", faces) + "\" }";
			// Invariant culture keeps number formatting the same on every host, so the diff stays
			// stable.
			rows.Add(string.Create(CultureInfo.InvariantCulture,
				$"        [\"{cat.Code}\"] = new({ascent}, {descent}, {list}),"));
			GD.Print($"LINE_BOX {cat.Code} ascent={ascent} descent={descent} " +
				$"faces=[{string.Join(", ", faces)}]");
		}
		var path = ProjectSettings.GlobalizePath(TablePath);
		var src = File.ReadAllText(path);
		var b = src.IndexOf(Begin, StringComparison.Ordinal);
		var e2 = src.IndexOf(End, StringComparison.Ordinal);
		// Nothing is written unless Begin comes before End.
		if (b < 0 || e2 < b) return $"markers missing in {TablePath}";
		var gen = new StringBuilder();
		gen.Append(Begin).Append('\n');
		foreach (var r in rows) gen.Append(r).Append('\n');
		// The old rows between the markers are replaced, and the End line is kept from src.
		var updated = src[..b] + gen + src[e2..];
		// An unchanged table returns "" and is never rewritten, even with write.
		if (updated == src) return "";
		if (!write)
			return $"{TablePath} is stale: run python3 tools/i18n/i18n.py line-boxes";
		File.WriteAllText(path, updated);
		return "";
	}
}
