/*
 * Measures and checks the part search. MeasureSearch times building the search index from the part
 * palette and running a fixed set of queries, then prints cold and warm timings and the bytes
 * allocated per run. Check drives a live builder scene's search modal through typing, scrolling,
 * keyboard selection, row recycling and, on mobile, a simulated rotation. Between steps it awaits
 * process frames so layout can settle, and it reads the panel's private _entries and _selected
 * fields by reflection. The first failed expectation throws and is printed, leaving Passed false;
 * Finished is always set so a caller can poll for completion.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using Godot;
using GarleZa.Core.Rocket.Parts;
using GarleZa.UI;

namespace GarleZa.Dev;

[ScriptPath("res://scripts/dev/PartSearchSmoke.cs")]
public partial class PartSearchSmoke : Node
{
	/// <summary>
	/// Set to true in Check's finally block, whether the run passed, failed or returned early in
	/// benchmark mode.
	/// </summary>
	public bool Finished { get; private set; }
	public bool Passed { get; private set; }

	/// <summary>
	/// Yields to the engine once per process frame, count times, so layout and deferred updates run
	/// before the next inspection.
	/// </summary>
	async Task Frames(int count = 8)
	{
		for (int i = 0; i < count; i++)
		{
			await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
		}
	}

	/// <summary>
	/// Failures are raised as exceptions so Check's catch block ends the run at the first failed
	/// expectation.
	/// </summary>
	static void Expect(bool condition, string message)
	{
		if (!condition)
		{
			throw new InvalidOperationException(message);
		}
	}

	/// <summary>
	/// Depth-first, pre-order walk of every node below node, not including node itself.
	/// </summary>
	static System.Collections.Generic.IEnumerable<Node> Descendants(Node node)
	{
		foreach (Node child in node.GetChildren())
		{
			yield return child;

			foreach (Node nested in Descendants(child))
			{
				yield return nested;
			}
		}
	}

	public void MeasureSearch()
	{
		System.Collections.Generic.IReadOnlyList<PartDef> parts = PartCatalog.Palette;
		// The first Build is timed alone as the cold cost; the ten builds after it are averaged
		// for warm time and allocation.
		Stopwatch watch = Stopwatch.StartNew();
		PartSearch.Index index = Build();
		double coldMs = watch.Elapsed.TotalMilliseconds;
		watch.Restart();
		// Counts only allocations made on the calling thread.
		long beforeBytes = GC.GetAllocatedBytesForCurrentThread();

		for (int i = 0; i < 10; i++)
		{
			index = Build();
		}

		// Warm time and bytes are divided by the 10 warm builds; for example, 5000 bytes allocated
		// across the loop prints bytes=500.
		GD.Print($"PART_SEARCH_INDEX cold_ms={coldMs:F3} warm_ms={watch.Elapsed.TotalMilliseconds / 10:F3} bytes={(GC.GetAllocatedBytesForCurrentThread() - beforeBytes) / 10} entries={index.All.Count} browse={index.BrowseCount}");

		foreach (string query in new[] { "e", "engine", "tank 3.6", "parashute", "zzzzqqqq" })
		{
			// One untimed warm-up search runs before the 100 measured searches for each query.
			PartSearch.Search(index, query, 60);
			watch.Restart();
			beforeBytes = GC.GetAllocatedBytesForCurrentThread();

			for (int i = 0; i < 100; i++)
			{
				PartSearch.Search(index, query, 60);
			}

			GD.Print($"PART_SEARCH_QUERY {query} ms={watch.Elapsed.TotalMilliseconds / 100:F4} bytes={(GC.GetAllocatedBytesForCurrentThread() - beforeBytes) / 100}");
		}

		PartSearch.Index Build()
		{
			// Every filter passes all parts, and each tab's parts come from PartsForTab over the
			// captured palette.
			return PartSearch.Build(
				parts,
				tab => PartPalette.PartsForTab(parts, tab, 2, _ => true),
				tab => tab.ToString(),
				_ => true);
		}
	}

	static T Read<T>(object owner, string field)
	{
		// Looks up a private instance field by name; if the field is missing, GetField returns
		// null and the call throws, which Check reports as a failure.
		return (T)owner.GetType()
			.GetField(field, BindingFlags.Instance | BindingFlags.NonPublic)
			.GetValue(owner);
	}

	static void Type(LineEdit field, string text)
	{
		// Setting Text does not emit TextChanged in Godot, so the signal is raised explicitly to
		// run the panel's query handling.
		field.Text = text;
		field.EmitSignal(LineEdit.SignalName.TextChanged, text);
	}

	static void Key(LineEdit field, Key key)
	{
		// Sends a synthetic pressed key event through the GuiInput signal instead of the engine's
		// input pipeline.
		field.EmitSignal(Control.SignalName.GuiInput, new InputEventKey { Keycode = key, Pressed = true });
	}

	/// <summary>
	/// Because this is async void, callers cannot await it and must poll Finished and Passed
	/// instead.
	/// </summary>
	public async void Check(BuilderScene scene)
	{
		Finished = false;
		Passed = false;

		try
		{
			Stopwatch watch = Stopwatch.StartNew();
			scene.Controller.DevOpenPartSearch("");
			double openMs = watch.Elapsed.TotalMilliseconds;
			await Frames(120);
			// Single with !IsClosing requires exactly one open modal after the 120 frames.
			UiModal modal = Descendants(scene).OfType<UiModal>().Single(m => !m.IsClosing);
			PartSearchPanel panel = Descendants(modal).OfType<PartSearchPanel>().Single();
			LineEdit field = Descendants(modal).OfType<LineEdit>().Single();
			int browseRows = Descendants(panel).OfType<PartSearchRow>().Count();
			int browseNodes = Descendants(panel).Count();

			watch.Restart();
			Type(field, "e");
			double queryMs = watch.Elapsed.TotalMilliseconds;
			await Frames(30);
			int rows = Descendants(panel).OfType<PartSearchRow>().Count();
			GD.Print($"PART_SEARCH_UI size={AppTheme.ViewportSize} mobile={AppTheme.IsMobile} open_ms={openMs:F3} query_ms={queryMs:F3} browse_rows={browseRows} browse_nodes={browseNodes} total_rows={rows}");

			// Benchmark mode prints timings only, skips every behavioural check and counts as
			// passed.
			if (OS.GetCmdlineUserArgs().Contains("--benchmark-only"))
			{
				modal.Close();
				await Frames(30);
				Passed = true;
				return;
			}

			// Fewer than 25 rows in both states means rows exist only for the visible region, not
			// for the whole catalog.
			Expect(browseRows < 25 && rows < 25, "List built offscreen catalog rows");
			DragScroll scroll = Descendants(panel).OfType<DragScroll>().Single();
			PartSearchList list = Descendants(panel).OfType<PartSearchList>().Single();
			var entries = Read<System.Collections.Generic.IReadOnlyList<PartSearch.Entry>>(panel, "_entries");
			Expect(scroll.GetVScrollBar().MaxValue >= list.GetCombinedMinimumSize().Y - 1f, "Scrollbar does not expose the full list");

			// Checks that every shown row belongs to the current results and fits within the
			// scroll width, and that each entry whose bounds overlap the scroll window has a shown
			// row.
			void VerifyVisible()
			{
				Rect2 viewport = scroll.GetGlobalRect();
				PartSearchRow[] visible = Descendants(list).OfType<PartSearchRow>().Where(r => r.IsVisibleInTree()).ToArray();
				Expect(visible.Length > 0, "No search rows");

				foreach (PartSearchRow row in visible)
				{
					Expect(entries.Contains(row.Entry), "Recycled row shows a stale query");
					Expect(row.Size.Y > 0 && row.Size.X > 0, "Empty row bounds");
					Expect(row.GetGlobalRect().Position.X >= viewport.Position.X - 1 && row.GetGlobalRect().End.X <= viewport.End.X + 1, "Row outside list width");
				}

				foreach ((PartSearch.Entry entry, PartSearchListLayout.Line bounds) in entries
					.Select((entry, i) => (entry, list.BoundsFor(i)))
					.Where(e => e.Item2.Bottom > scroll.ScrollVertical && e.Item2.Top < scroll.ScrollVertical + scroll.Size.Y))
				{
					Expect(visible.Any(r => r.Entry == entry), "Hole in visible rows");
				}
			}

			VerifyVisible();
			scroll.ScrollVertical = int.MaxValue;
			await Frames(8);
			VerifyVisible();
			Expect(Descendants(list).OfType<PartSearchRow>().Any(r => r.IsVisibleInTree() && r.Entry == entries[^1]), "Cannot reach last search result");

			foreach (string query in new[] { "tank", "tank 3.6", "parashute", "zzzzqqqq", "()", "engine", "" })
			{
				Type(field, query);
				await Frames(4);
				// Results are re-read after each query, since the panel's entry list is read anew
				// from its field.
				entries = Read<System.Collections.Generic.IReadOnlyList<PartSearch.Entry>>(panel, "_entries");

				if (entries.Count > 0)
				{
					VerifyVisible();
				}
				else
				{
					Expect(!Descendants(list).OfType<PartSearchRow>().Any(r => r.IsVisibleInTree()), "Empty search retained rows");
				}

				// Every new query, including the empty one, must return the scroll position to the
				// top.
				Expect(scroll.ScrollVertical == 0, "Query did not reset scroll");
			}

			// After the final empty query the list holds browse entries; Up from index 0 must wrap
			// to the last entry, and Down must wrap back to 0.
			Key(field, Godot.Key.Up);
			await Frames(8);
			Expect(Read<int>(panel, "_selected") == entries.Count - 1, "Up did not reach last browse part");
			VerifyVisible();
			Key(field, Godot.Key.Down);
			await Frames(8);
			Expect(Read<int>(panel, "_selected") == 0 && scroll.ScrollVertical == 0, "Down did not wrap to first part");

			// The held row is scrolled out of view so it gets reused for another entry; a later
			// Pressed must not pick either entry.
			PartSearchRow held = Descendants(list).OfType<PartSearchRow>().First(r => r.IsVisibleInTree());
			held.EmitSignal(BaseButton.SignalName.ButtonDown);
			PartSearch.Entry heldEntry = held.Entry;
			scroll.ScrollVertical = int.MaxValue;
			await Frames(8);
			Expect(held.Entry != heldEntry, "Fixture did not recycle held row");
			held.EmitSignal(BaseButton.SignalName.Pressed);
			Expect(!modal.IsClosing, "Recycled row picked a part that was never pressed");
			Type(field, "tank 3.6");
			await Frames(8);

			if (AppTheme.IsMobile)
			{
				Vector2I original = GetTree().Root.ContentScaleSize;

				// Swaps width and height to simulate rotation, then restores the original size,
				// re-finding list and scroll after each refresh.
				foreach (Vector2I size in new[] { new Vector2I(original.Y, original.X), original })
				{
					GetTree().Root.ContentScaleSize = size;
					AppTheme.SetViewportSize(new Vector2(size.X, size.Y));
					GetTree().CallGroup("responsive_ui", "RefreshResponsiveLayout");
					await Frames(12);
					list = Descendants(panel).OfType<PartSearchList>().Single();
					scroll = Descendants(panel).OfType<DragScroll>().Single();
					entries = Read<System.Collections.Generic.IReadOnlyList<PartSearch.Entry>>(panel, "_entries");
					Expect(field.Text == "tank 3.6", "Rotation lost search text");
					VerifyVisible();
				}
			}

			// Enter picks the selected result, which must start closing the modal.
			Key(field, Godot.Key.Enter);
			Expect(modal.IsClosing, "Enter did not pick result");
			await Frames(30);
			Passed = true;
		}
		catch (Exception error)
		{
			// Prints the failure; Passed stays false.
			GD.PrintErr(error);
		}
		finally
		{
			Finished = true;
		}
	}
}
