using System;
using System.Collections.Generic;
using System.Globalization;
using Godot;
using GarleZa.Core.Rocket;
using GarleZa.Core.Rocket.Blueprint;
using GarleZa.Core.Rocket.Parts;
using GarleZa.Core.Sim;

namespace GarleZa.UI;

/// <summary>
/// The cabin's packed spares: what it brings up from the ground pre-assembled
/// instead of built at the pad, bounded by the cabin's own storage.
/// </summary>
internal static class SparesDialog
{
	internal sealed class Source
	{
		public required string CabinName;

		public required string HolderPartId;

		public required StoreCapacity Capacity;

		/// <summary>
		/// True for the cargo bay, so the explanation in the dialog can name it.
		/// </summary>
		public bool IsCargo;

		public required Func<IReadOnlyList<PackedSpare>> Spares;

		public required Action<IReadOnlyList<PackedSpare>> SetCabinSpares;

		public required PartSearch.Index Index;

		public required Func<PaletteTab, string> TabLabel;

		public required Func<PaletteTab, string> TabIcon;

		public required Func<PartDef, bool> IsLocked;

		/// <summary>
		/// Surface gravity of the body the craft launches from, m/s².
		/// </summary>
		public required double SurfaceGravity;
	}

	const float Width = 460f;

	const float PortraitSheetFraction = 0.5f;

	const float LandscapeSheetFraction = 0.62f;

	const float CountWidth = 34f;

	/// <summary>
	/// Upper bound on one part's count. Plus, search picks and the clamp all stop here.
	/// </summary>
	static int MaxCount
	{
		get { return 60; }
	}

	/// <summary>
	/// Opens the spares dialog for one cabin. One flat list of rows, each a
	/// part with its count and remove.
	/// </summary>
	public static UiModal Open(Node host, Source source)
	{
		bool mobile = AppTheme.IsMobile;
		UiModal modal = UiModal.Open(
			host,
			Loc.F("{0} spares", source.CabinName),
			Width,
			portraitContentHeightFraction: mobile ? PortraitSheetFraction : null,
			landscapeContentHeightFraction: mobile ? LandscapeSheetFraction : null,
			placement: mobile ? UiModal.Placement.Bottom : UiModal.Placement.Center);
		modal.CloseOnBackdropTap = true;
		modal.UseTightCardEdges(true);
		modal.UseCompactHeaderSpacing();

		// How much is on board against what fits. The dialog says why too.
		Label summary = UiKit.SansLabel(string.Empty, 14, AppTheme.TextPrimary);
		summary.VerticalAlignment = VerticalAlignment.Center;
		summary.MouseFilter = Control.MouseFilterEnum.Pass;
		summary.TooltipText = Loc.T("Storage the spares fill at launch");
		modal.HeaderExtras.AddChild(summary);

		// A tooltip is only a hover; the dialog states it so it reads in one look.
		modal.HeaderExtras.Visible = true;
		string where = source.IsCargo ? Loc.T("CARGO") : Loc.T("CABIN");
		modal.Content.AddChild(UiKit.BodyLabel(
			Loc.F("Spares launch in this part's storage. On EVA beside it, {0} fits them straight from there.", where),
			12,
			AppTheme.TextSecondary));

		VBoxContainer list = new VBoxContainer { SizeFlagsHorizontal = Control.SizeFlags.ExpandFill };
		list.AddThemeConstantOverride("separation", Mathf.RoundToInt(AppTheme.S(8)));
		modal.Content.AddChild(list);
		Button? addKey = null;
		Button? doneKey = null;

		addKey = modal.AddAction(Loc.T("ADD PART"), () => OpenSearch());
		doneKey = modal.AddAction(Loc.T("DONE"), modal.Close);

		// Spares can hold other holders' entries. SetCabinSpares is only ever given this holder's
		// list.
		List<PackedSpare> Mine()
		{
			List<PackedSpare> mine = new List<PackedSpare>();
			foreach (PackedSpare spare in source.Spares())
				if (spare.HolderPartId == source.HolderPartId)
					mine.Add(spare);
			return mine;
		}

		void Rebuild()
		{
			// RemoveChild comes first because QueueFree only frees at the end of the frame, and
			// the old rows must not sit beside the new ones until then.
			foreach (Node child in list.GetChildren())
			{
				list.RemoveChild(child);
				child.QueueFree();
			}

			List<PackedSpare> mine = Mine();
			if (mine.Count == 0)
				list.AddChild(UiKit.BodyLabel(Loc.T("No spares yet. ADD PART packs one."), 12, AppTheme.TextSecondary));
			foreach (PackedSpare spare in mine)
				list.AddChild(Row(spare, Mine, source.SetCabinSpares, Refresh, Rebuild, source.SurfaceGravity));

			Refresh();
		}

		void Refresh()
		{
			List<PackedSpare> mine = Mine();
			// Count how many actually fit, so the dialog can say what had to be
			// left on the ground rather than silently dropping it.
			IReadOnlyList<InventoryItem> store = PackedSpares.StoreFor(
				mine,
				source.HolderPartId,
				source.Capacity,
				out int fitted);
			int total = 0;
			foreach (PackedSpare spare in mine)
				total += spare.Count;

			// store.Count is the slots filled, not the number of spares. Several spares can share
			// one slot.
			summary.Text =
				Loc.F("{0}/{1} slots · {2} of {3}", store.Count, source.Capacity.Slots,
					Mass(SuitInventory.MassKg(store)), Mass(source.Capacity.MaxMassKg));
			if (addKey != null && doneKey != null)
			{
				// ADD PART is the way forward while nothing is packed; DONE takes
				// over once there is something to carry. Only one is lit.
				UiKit.ApplyDialogButton(addKey, mine.Count == 0, false, false);
				UiKit.ApplyDialogButton(doneKey, mine.Count > 0, false, false);
			}

			// An empty string clears the warning once everything fits. For example, 5 spares with
			// 3 fitted reads "2 will not fit".
			modal.SetStatus(
				fitted < total
					? Loc.F("{0} will not fit in this storage and stay behind.", total - fitted)
					: "",
				problem: true);
		}

		// Adds one spare of the picked part.
		void OpenSearch()
		{
			PartSearchPanel.Options options = new PartSearchPanel.Options
			{
			Index = source.Index,
			TabLabel = source.TabLabel,
			TabIcon = source.TabIcon,

			// A part that may not be packed is greyed in the search rather than
			// refused after the pick.
			IsLocked = def => source.IsLocked(def)
				|| !PackedSpares.MayPack(PartVariants.NewPart(PartChoice.From(def), "spare", 0, 0), def),

			OnPick = entry =>
			{
				PartChoice choice = PartChoice.From(entry.Def);
				List<PackedSpare> picked = Mine();
				// Picking a part already packed adds one to its row instead of a duplicate row. At
				// MaxCount it stays at MaxCount.
				int at = picked.FindIndex(s => s.Choice == choice);
				if (at >= 0)
					picked[at] = With(picked[at], System.Math.Min(picked[at].Count + 1, MaxCount));
				else
					picked.Add(new PackedSpare
					{
						HolderPartId = source.HolderPartId,
						CatalogId = choice.CatalogId,
						VariantId = choice.VariantId,
						WidthMetres = choice.Width,
						HeightMetres = choice.Height,
						Count = 1
					});

				source.SetCabinSpares(picked);
				Rebuild();
			},
			};

			PartSearchPanel.Open(host, options);
		}

		Rebuild();
		return modal;
	}

	static Control Row(PackedSpare spare, Func<List<PackedSpare>> mine, Action<IReadOnlyList<PackedSpare>> set, Action refresh, Action rebuild, double surfaceGravity)
	{
		HBoxContainer row = new HBoxContainer { SizeFlagsHorizontal = Control.SizeFlags.ExpandFill };
		row.AddThemeConstantOverride("separation", Mathf.RoundToInt(AppTheme.S(8)));

		GridPart part = PackedSpares.PartOf(spare);
		PartDef? def = PartCatalog.Resolve(part);
		VBoxContainer text = new VBoxContainer { SizeFlagsHorizontal = Control.SizeFlags.ExpandFill };
		text.AddThemeConstantOverride("separation", 0);
		text.Alignment = BoxContainer.AlignmentMode.Center;
		// An unresolved part still gets a row, named by its CatalogId, so it can be removed.
		text.AddChild(UiKit.BodyLabel(def != null ? Loc.T(def.Name) : spare.CatalogId, 13, AppTheme.TextPrimary));
		text.AddChild(UiKit.BodyLabel(
			def == null
				? Loc.T("Not in this game's parts: it will not launch.")
				: Loc.F("{0} × {1} m · {2} each", Side(spare.WidthMetres), Side(spare.HeightMetres), Mass(SuitInventory.PartMassKg(part))),
			11,
			AppTheme.TextSecondary));

		if (def != null && PackedSpares.HeavyOnTheGround(part, surfaceGravity))
			text.AddChild(UiKit.BodyLabel(Loc.T("Carried in free fall or low gravity only"), 11, AppTheme.Warning));
		row.AddChild(text);

		Label count = UiKit.SansLabel($"{spare.Count}", 14, AppTheme.TextPrimary);
		count.HorizontalAlignment = HorizontalAlignment.Center;
		count.VerticalAlignment = VerticalAlignment.Center;
		count.CustomMinimumSize = new Vector2(AppTheme.S(CountWidth), 0);
		Button? plus = null;

		void ChangeCount(int delta)
		{
			List<PackedSpare> list = mine();
			int at = list.FindIndex(s => s.Choice == spare.Choice);
			// The spare may already be gone from the current list; a press on it then does
			// nothing.
			if (at < 0) return;

			int next = System.Math.Clamp(list[at].Count + delta, 0, MaxCount);
			// Reaching zero drops the row, so the whole list is rebuilt. Any other count updates
			// this row's label and plus button in place and only refreshes the summary.
			if (next == 0)
			{
				list.RemoveAt(at);
				set(list);
				rebuild();
				return;
			}

			list[at] = With(list[at], next);
			set(list);
			count.Text = $"{next}";
			// plus is assigned below before any button can call this.
			plus!.Disabled = next >= MaxCount;
			refresh();
		}

		Button minus = UiKit.IconButton(LucideIcons.Minus, () => ChangeCount(-1));
		minus.TooltipText = Loc.T("One fewer");
		row.AddChild(minus);
		row.AddChild(count);
		plus = UiKit.IconButton(LucideIcons.Plus, () => ChangeCount(1));
		plus.TooltipText = Loc.T("One more");
		plus.Disabled = spare.Count >= MaxCount;
		row.AddChild(plus);
		// Subtracting MaxCount always clamps to zero, so remove reuses the zero path whatever the
		// count.
		Button trash = UiKit.IconButton(LucideIcons.Trash, () => ChangeCount(-MaxCount));
		trash.TooltipText = Loc.T("Remove these spares");
		row.AddChild(trash);

		return row;
	}

	/// <summary>
	/// Builds a new instance rather than setting Count on the entry from the list, so the entry
	/// handed out by Spares stays as it was until SetCabinSpares takes the new list. Any field
	/// added to PackedSpare must be copied here too.
	/// </summary>
	static PackedSpare With(PackedSpare spare, int count)
	{
		PackedSpare copy = new PackedSpare
		{
			HolderPartId = spare.HolderPartId,
			CatalogId = spare.CatalogId,
			VariantId = spare.VariantId,
			WidthMetres = spare.WidthMetres,
			HeightMetres = spare.HeightMetres,
			Count = count,
		};
		return copy;
	}

	/// <summary>Metres to at most two decimals.</summary>
	static string Side(double meters)
	{
		return meters.ToString("0.##", CultureInfo.InvariantCulture);
	}

	static string Mass(double kg)
	{
		// For example, 1500 gives "1.50 t" and 250.4 gives "250 kg". The invariant culture always
		// prints a dot.
		if (kg >= 1000) return (kg / 1000).ToString("0.00", CultureInfo.InvariantCulture) + " t";
		return System.Math.Round(kg).ToString("0", CultureInfo.InvariantCulture) + " kg";
	}
}
