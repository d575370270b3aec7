using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json.Nodes;
using Godot;
using GarleZa.Core.Bodies;
using GarleZa.Core.Galaxy;
using GarleZa.Core.Maths;
using GarleZa.Mods;
namespace GarleZa.UI
{
internal sealed partial class ModsScreenController
{
#if GARLEZA_OTHER_VERSION // DeepSkyAddConfirm: the compiled ADD confirm of ShowAddDeepSky (ModsScreenController.cs), which runs the same code inline; its fields are declared in no piece, so it cannot compile
	private sealed partial class DeepSkyAddConfirm
	{
		internal void CreateEntry()
		{
			// A draft that no longer exists ends the action without any message.
			Mods.InstalledMod draft = owner.FindDraft(draftId);
			if (draft == null)
			{
				return;
			}
			// !(distance > 0.0) rejects zero and NaN, so a deep-sky entry always needs a positive
			// distance, unlike a star system.
			if (!DeepSkyForm.TryParseNumber(offset.Text, System.Globalization.CultureInfo.CurrentCulture, allowNegative: false, out var distance) || !(distance > 0.0))
			{
				offsetError.Text = Loc.F("Type a distance in light-years greater than zero, like {0}.", BodyFieldText.Number(DeepSkyEditing.DefaultOffsetLightYears(kind)));
				((Godot.CanvasItem)offsetError).Visible = true;
				return;
			}
			Core.Maths.Vec2D placed = DeepSkyEditing.PlaceNear(near, distance);
			// Written as a negated "within" test so that a NaN length is also rejected; 1E+13
			// light-years is the edge of the universe.
			if (!(placed.Length <= 1E+13))
			{
				offsetError.Text = Loc.T("That is past the edge of the universe. Choose a shorter distance.");
				((Godot.CanvasItem)offsetError).Visible = true;
				return;
			}
			DeepSkyEditing.NewEntryProblem problem = default(DeepSkyEditing.NewEntryProblem);
			System.Text.Json.Nodes.JsonObject layer = DeepSkyEditing.NewEntryNear(kind, draftId, draft.Manifest, name.Text, near, distance, Core.Galaxy.DeepSkyCatalog.Current, ref problem);
			// A taken name is reported first; any other null result is shown as no room.
			if (problem == DeepSkyEditing.NewEntryProblem.NameInUse)
			{
				nameError.Text = Loc.F("Another {0} is already called {1}. Choose another name.", noun, name.Text.Trim());
				((Godot.CanvasItem)nameError).Visible = true;
			}
			else
			{
				if (layer == null)
				{
					offsetError.Text = Loc.F("There is no room for a new {0} there. Choose another place or a longer distance.", noun);
					((Godot.CanvasItem)offsetError).Visible = true;
					return;
				}
				// The id is read before committing so the callback opens the editor on the new
				// entry.
				string id = Core.Galaxy.DeepSkyLayerCodec.IdOf(layer);
				// The modal closes and the editor opens only from the commit callback.
				owner.CommitDraft(draftId, DeepSkyEditing.WithAdded(draft.Manifest, kind, layer), delegate
				{
					modal.Close();
					owner.ShowDeepSkyEditor(draftId, kind, id, null);
				});
			}
		}
	}
#endif

	// The compiled neighbour pick and confirm of ShowPlaceStarSystem (ModsScreenController.Layers.cs), which
	// writes the same steps inline.
	private sealed class StarSystemPlacement
	{
		public ModsScreenController owner;

		public Core.Maths.Vec2D near;

		public Godot.LineEdit offset;

		public Godot.Label nearLabel;

		public string draftId;

		public Godot.LineEdit name;

		public ModsScreenController.PlaceStarSystemOptions options;

		public UiModal modal;

		public System.Action<Core.Galaxy.GalacticIndexEntry> onPicked;

		internal void PickNeighbor()
		{
			// The delegate is created once and reused on later picks.
			owner.PickDeepSkyPlace(onPicked ?? (onPicked = UseNeighbor));
		}

		internal void UseNeighbor(Core.Galaxy.GalacticIndexEntry entry)
		{
			near = entry.PositionLightYears;
			bool flag = entry.Kind == Core.Galaxy.GalacticIndexKind.Star;
			Core.Galaxy.GalaxyDef galaxyDef = ((entry.Kind == Core.Galaxy.GalacticIndexKind.Galaxy) ? Core.Galaxy.GalaxyCatalog.TryById(entry.TargetId) : null);
			// A star gives 0 and an unknown kind gives 3; for a galaxy with radius 50000 and a
			// fraction of 0.4, this gives 20000.
			double num = (flag ? 0.0 : ((galaxyDef != null) ? System.Math.Round(galaxyDef.RadiusLightYears * GalaxyDiskOffsetFraction) : 3.0));
			offset.Text = num.ToString(System.Globalization.CultureInfo.InvariantCulture);
			nearLabel.Text = (flag ? Loc.F("Near: {0}. 0 light-years places the star at its center.", entry.Name) : ((galaxyDef != null) ? Loc.F("Near: {0}. The distance is from its center, out in its disk.", entry.Name) : Loc.F("Near: {0}", entry.Name)));
		}

		internal void PlaceSystem()
		{
			Mods.InstalledMod b = owner.FindDraft(draftId);
			if (b == null)
			{
				return;
			}
			if (!DeepSkyForm.TryParseNumber(offset.Text, System.Globalization.CultureInfo.CurrentCulture, false, out var c) || c < 0.0)
			{
				owner.ShowMessage(Loc.T("INVALID DISTANCE"), Loc.T("Light-years away must be 0 or more."));
				return;
			}
			string defaultName = ((name.Text.Trim().Length > 0) ? name.Text.Trim() : options.DefaultName);
			// Names match case-insensitively; non-object layers are skipped and a missing "system"
			// counts as "".
			HashSet<string> taken = new HashSet<string>(from layer in b.Manifest.StarSystems.OfType<System.Text.Json.Nodes.JsonObject>()
				select ((layer["system"] as JsonValue)?.ToString() ?? ""), System.StringComparer.OrdinalIgnoreCase);
			// A candidate is rejected if this draft or the default catalog already uses it.
			string text = ModIdentity.ComposeUniqueId(ModIdentity.OwnerNamespace(draftId), defaultName, "star", (string candidate) => taken.Contains(candidate) || Core.Galaxy.GalacticCatalog.Default.TryById(candidate) != null);
			// Null means no clear spot was found near the chosen place.
			Core.Maths.Vec2D? vec2D = ModsScreenController.FindClearSpot(text, options.Star, near, c);
			if (!vec2D.HasValue)
			{
				owner.ShowMessage(Loc.T("NO ROOM"), Loc.T("No empty space was found there. Try another neighbor or a larger distance."));
				return;
			}
			Core.Maths.Vec2D vec2D2 = vec2D.GetValueOrDefault();
			if (!(vec2D2.Length > 1E+13))
			{
				modal.Close();
				options.Place(b, text, defaultName, vec2D2);
			}
			else
			{
				owner.ShowMessage(Loc.T("TOO FAR"), Loc.T("That is past the edge of the universe. Choose a shorter distance."));
			}
		}
	}
}
/// <summary>
/// Modding screen described by its Godot scene. (Mods screen.)
/// </summary>
public partial class ModsScreen : Control
{
	/// <summary>
	/// Controller that runs this screen.
	/// </summary>
	internal ModsScreenController Controller { get; }

	public ModsScreen()
	{
		Controller = new ModsScreenController(this);
	}

	public override void _Ready()
	{
		Controller.Ready();
	}

	/// <summary>
	/// Re-check the layout after the screen region changes size.
	/// </summary>
	public void RefreshResponsiveLayout()
	{
		Controller.RefreshResponsiveLayout();
	}
}
/// <summary>
/// Passes a mod id from the mods screen to the sandbox.
/// </summary>
public static class ModsScreenHandoff
{
	private static string _useModId;

	/// <summary>
	/// Remembers <paramref name="modId" /> for the sandbox to pick up.
	/// </summary>
	public static void UseInSandbox(string modId)
	{
		_useModId = modId;
	}

	/// <summary>
	/// Returns and forgets the id set by the last call to UseInSandbox, or null.
	/// </summary>
	public static string ConsumeUseInSandbox()
	{
		// Each id is handed out once; a second call returns null.
		string useModId = _useModId;
		_useModId = null;
		return useModId;
	}
}
}
