/*
 * Developer shortcuts on the mods screen that jump straight to one editor, dialog or studio tab,
 * plus the screen's startup wiring. Most hooks first pick a draft from _drafts: the first one, one
 * with a given id, or one holding the wanted content. Several create a blank "Screenshot Kit"
 * draft and reload _mods when none exists. Each then hands off to an editor opener or to the body
 * studio scene through BodyStudioHandoff. Hooks that act on freshly built UI await one or two
 * ProcessFrame signals first and check the editor or modal is still valid. Ready binds the scene
 * nodes, lays out and wires the footer, refreshes, and then consumes results handed back from
 * other screens.
 */
using System;
using System.Linq;
using System.Text.Json.Nodes;
using Godot;
using GarleZa.Core.Bodies;
using GarleZa.Core.Codec;
using GarleZa.Core.Galaxy;
using GarleZa.Core.Rocket.Parts;
using GarleZa.Engine.Audio;
using GarleZa.Mods;
using GarleZa.Mods.Codec;
using GarleZa.UI;

namespace GarleZa.UI;

internal sealed partial class ModsScreenController
{
	/// <summary>
	/// Installs the demo mod into a store rooted at "mods" only when it is absent, so repeated
	/// calls keep one copy. It then looks the mod up again through List, because the dialog needs
	/// an InstalledMod and the result of Install is not used.
	/// </summary>
	public void DevOpenHangarPublish()
	{
		var store = new ModStore(null, "mods");
		if (!store.IsInstalled("demo.heavy-lift"))
			store.Install(new ModManifest { Id = "demo.heavy-lift", Name = "Heavy Lift Parts", Version = "1.0.0", Author = "demo",
				Description = "Big engines, wide tanks and fairings for heavy launchers. Every part fits the stock sizes.",
				Parts = new JsonArray { new JsonObject { ["id"] = "demo.wide-tank", ["name"] = "Wide tank" } } });
		foreach (var mod in store.List())
			if (mod.Manifest.Id == "demo.heavy-lift")
				CommunityModPublishDialog.Open(_host, mod, null);
	}
	/// <summary>
	/// True while the new-mod column exists.
	/// </summary>
	public bool DevCreateDraftViewOpen => _newModColumn != null;

	/// <summary>
	/// Picks the first draft that has a structure of the requested kind and opens the body studio
	/// on that structure's body. When nothing matches, it uses the first draft and "earth".
	/// Landmarks open tab 6 and the other structures open tab 5.
	/// </summary>
	public void DevOpenStructureStudio(bool landmarks)
	{
		InstalledMod? draft = null;
		string bodyId = "earth";
		foreach (var candidate in _drafts.List())
		{
			draft ??= candidate;
			bool found = false;
			for (int i = 0; i < candidate.Manifest.Structures.Count; i++)
			{
				// Entries that are not JSON objects, or that fail to decode, are skipped. The
				// collected CodecErrors are thrown away.
				if (candidate.Manifest.Structures[i] is not JsonObject jsonStructure
					|| StructureDefCodec.TryFromJson(jsonStructure, "structures[]", new CodecErrors()) is not { } structure)
					continue;
				// A landmark is a structure shown on the map with no pieces. For example,
				// ShowOnMap true with 0 pieces matches only when landmarks is true, and a
				// structure with 3 pieces matches only when it is false.
				if ((structure.ShowOnMap && structure.Pieces.Count == 0) != landmarks)
					continue;
				draft = candidate;
				bodyId = structure.BodyId;
				found = true;
				break;
			}
			if (found)
				break;
		}
		if (draft == null)
			return;
		BodyStudioHandoff.Open(draft.Manifest.Id, null, null, bodyId,
			initialTab: landmarks ? 6 : 5);
		((Node)_host).GetTree().ChangeSceneToFile("res://scenes/body_studio.tscn");
	}

	/// <summary>
	/// The ??= assignment keeps the first draft listed.
	/// </summary>
	public void DevOpenDraftEditor()
	{
		InstalledMod? draft = null;
		foreach (var candidate in _drafts.List())
			draft ??= candidate;
		if (draft != null)
			ShowDraftEditor(draft);
	}

	public void DevOpenStarSystemEditor(string systemId, string? modId = null)
	{
		var draft = DevDraft(modId);
		if (draft != null)
			ShowStarSystemEditor(draft.Manifest.Id, systemId);
	}

	public void DevOpenSystemBodyEditor(string systemId, string bodyId, int initialTab = 0, string? modId = null)
	{
		var draft = DevDraft(modId);
		if (draft == null) return;
		// Finds the system body whose "id" value equals bodyId. When none matches, the studio
		// still opens with a null body and just the id.
		var body = bodyId == null ? null : StarSystemEditing.GlobalBodies(draft.Manifest, systemId)
			.OfType<JsonObject>().FirstOrDefault(p => p["id"] is JsonValue jv && jv.ToString() == bodyId);
		BodyStudioHandoff.Open(draft.Manifest.Id, body, null, bodyId, initialTab: initialTab, systemId: systemId);
		((Node)_host).GetTree().ChangeSceneToFile("res://scenes/body_studio.tscn");
	}

	// Seed the system's new-body slot with an unfinished copy of a body one can start on, then open the system;
	// with prompt, also ask whether to keep working on that body or discard it.
	public void DevOpenUnfinishedSystemBody(string systemId, bool prompt, string? modId = null)
	{
		var draft = DevDraft(modId);
		// Returns quietly when no draft is available or the system id is not in the default
		// galactic catalog.
		if (draft == null || GalacticCatalog.Default.TryById(systemId) is not { } sys) return;
		var bodies = StarSystemContent.BuildCatalog(sys);
		// Only the first body that StartLocation.CanStartOn accepts is copied. If there is none,
		// the slot is left unseeded but the system editor still opens.
		var start = bodies.FirstOrDefault(StartLocation.CanStartOn);
		if (start != null)
		{
			var starter = BodyDefCodec.ToJson(start);
			// The copy gets its own global id and name so it does not carry the id of the body it
			// was taken from.
			starter["id"] = StarSystemEditing.GlobalId(systemId, "dev-unfinished");
			starter["name"] = "Unfinished World";
			_store.WriteBodyWorkspace(draft.Manifest.Id, BodyStudioWorkspace.NewSystemBodySlot(systemId), starter, null);
		}
		ShowStarSystemEditor(draft.Manifest.Id, systemId);
		if (!prompt) return;
		// The root is the first body with no parent, falling back to the system's star id.
		var rootId = bodies.FirstOrDefault(b => b.ParentId == null)?.Id ?? StarSystemBodyIds.Star(systemId);
		var slot = BodyStudioWorkspace.NewSystemBodySlot(systemId);
		// The first callback opens the studio on the unfinished slot. The second callback receives
		// a discard function and opens the studio on the root body only when that function returns
		// true.
		AskAboutUnfinishedBody(draft.Manifest.Id, slot,
			() => OpenSystemBodyStudio(draft.Manifest.Id, systemId, null, null),
			discard => { if (discard()) OpenSystemBodyStudio(draft.Manifest.Id, systemId, null, rootId); });
	}

	public void DevOpenDraftStarSystems(string? modId = null)
	{
		var draft = DevDraft(modId);
		if (draft == null) return;
		ShowDraftEditor(draft);
		RevealSystemsCard();
	}

	public void DevExpandSystemCard(string systemId, string? modId = null)
	{
		var draft = DevDraft(modId);
		if (draft == null) return;
		// Marks the card expanded before the draft editor is rebuilt, keyed by draft id and system
		// id.
		_systemExpansion[(draft.Manifest.Id, systemId)] = true;
		ShowDraftEditor(draft);
		RevealSystemsCard(systemId);
	}

	/// <summary>
	/// If the systems card has not been built yet, the request is stored in _pendingSystemsReveal
	/// instead, with an empty string when no system was named.
	/// </summary>
	private void RevealSystemsCard(string? systemId = null)
	{
		if (!_systemsCardReady)
		{
			_pendingSystemsReveal = systemId ?? "";
			return;
		}
		// Targets the system's row when one is registered. Otherwise it targets the
		// "SystemsHeader" control found recursively under the draft editor column.
		var target = systemId != null && _systemRows.TryGetValue(systemId, out var row)
			? row
			: _draftEditorColumn?.FindChild("SystemsHeader", true, false) as Control;
		if (target == null)
			return;
		// Deferred to the end of the frame, then scrolls the nearest ScrollContainer ancestor of
		// the target to show it.
		Callable.From(() =>
		{
			for (var parent = target.GetParent(); parent != null; parent = parent.GetParent())
				if (parent is ScrollContainer scroll)
				{
					scroll.EnsureControlVisible(target);
					return;
				}
		}).CallDeferred();
	}

	/// <summary>
	/// With a modId, returns that draft or null and never creates one. Without a modId, returns the
	/// first draft. If the profile has none, it creates a blank draft, reloads _mods and returns
	/// the new draft.
	/// </summary>
	private InstalledMod? DevDraft(string? modId)
	{
		foreach (var draft in _drafts.List())
			if (modId == null || draft.Manifest.Id == modId) return draft;
		if (modId != null) return null;
		// Nothing saved in this profile yet: create a screenshot kit draft so the step has one to open.
		_drafts.CreateBlank(MakeUniqueDraftId("Screenshot Kit"), "Screenshot Kit");
		_mods = _store.List();
		foreach (var draft in _drafts.List()) return draft;
		return null;
	}

	/// <summary>
	/// Uses the first draft, creating a blank one when the profile has none, then opens the stock
	/// body picker for it.
	/// </summary>
	public void DevOpenStockBodyPicker()
	{
		InstalledMod? draft = null;
		foreach (var candidate in _drafts.List())
			draft ??= candidate;
		if (draft == null)
		{
			_drafts.CreateBlank(MakeUniqueDraftId("Screenshot Kit"), "Screenshot Kit");
			_mods = _store.List();
			foreach (var candidate in _drafts.List())
				draft ??= candidate;
		}
		if (draft != null)
			ShowStockBodyPicker(draft.Manifest.Id);
	}

	/// <summary>
	/// With a modId, only that draft is accepted. Without one, the first draft that already has
	/// bodies wins, otherwise the first draft listed.
	/// </summary>
	public void DevOpenBodyEditor(string bodyId = "earth", int initialTab = 2, string? modId = null)
	{
		InstalledMod? draft = null;
		foreach (var candidate in _drafts.List())
		{
			if (modId != null)
			{
				if (candidate.Manifest.Id != modId)
					continue;
				draft = candidate;
				break;
			}
			if (candidate.Manifest.Bodies.Count > 0)
			{
				draft = candidate;
				break;
			}
			draft ??= candidate;
		}
		if (draft == null)
			return;
		BodyStudioHandoff.Open(draft.Manifest.Id, null, null, bodyId, initialTab);
		((Node)_host).GetTree().ChangeSceneToFile("res://scenes/body_studio.tscn");
	}

	/// <summary>
	/// Prefers a draft that has parts and opens its first part at index 0. A draft without parts
	/// opens the editor with no existing part.
	/// </summary>
	public void DevOpenPartEditor()
	{
		InstalledMod? draft = null;
		foreach (var candidate in _drafts.List())
		{
			if (candidate.Manifest.Parts.Count > 0)
			{
				draft = candidate;
				break;
			}
			draft ??= candidate;
		}
		if (draft == null)
			return;
		var parts = draft.Manifest.Parts;
		var draftId = draft.Manifest.Id;
		var firstPart = parts.Count > 0 ? parts[0] as JsonObject : null;
		int? firstIndex = parts.Count > 0 ? 0 : null;
		ShowPartEditor(draftId, firstPart, firstIndex);
	}
	/// <summary>
	/// Opens an override of the stock fuel tank, then waits two frames so the editor's rows exist.
	/// It then brings the control two levels above "relativeDensity" into view in its nearest
	/// scroll container.
	/// </summary>
	public async void DevOpenWaterDensityEditor()
	{
		DevOverrideStockPart("fuel_tank");
		await ((GodotObject)_host).ToSignal(((Node)_host).GetTree(), SceneTree.SignalName.ProcessFrame);
		await ((GodotObject)_host).ToSignal(((Node)_host).GetTree(), SceneTree.SignalName.ProcessFrame);
		if (((Node)_host).GetTree().Root.FindChild("relativeDensity", true, false) is not Control target)
			return;
		for (var parent = ((Node)target).GetParent(); parent != null; parent = parent.GetParent())
			if (parent is ScrollContainer scroll)
			{
				scroll.EnsureControlVisible(((Node)target.GetParent<Control>()).GetParent<Control>());
				break;
			}
	}
	public void DevOpenPartSizesEditor() => DevOverrideStockPart("docking_port");
	/// <summary>
	/// Reuses an existing part whose name starts with "Ion thruster test" and opens it at its
	/// index. Otherwise it builds an unsaved one from stock rcs_4_4.
	/// </summary>
	public void DevOpenIonRcsEditor()
	{
		var draftId = DevDraftId();
		if (draftId == null)
			return;
		// First cannot come up empty here, because DevDraftId returned an id taken from this same
		// list.
		var draft = _drafts.List().First(d => d.Manifest.Id == draftId);
		for (int i = 0; i < draft.Manifest.Parts.Count; i++)
			if (draft.Manifest.Parts[i] is JsonObject part
				&& (part["name"]?.GetValue<string>().StartsWith("Ion thruster test", StringComparison.Ordinal) ?? false))
			{
				ShowPartEditor(draftId, part, i);
				return;
			}
		var stock = PartCatalog.ByIdRequired("rcs_4_4");
		// Copies the stock RCS definition and replaces the name, command, engine and RCS specs,
		// with both fuels set to the ion type.
		var ion = new PartDef(stock)
		{
			Name = "Ion thruster test",
			Command = new CommandSpec { IdleDrawKw = 0 },
			Engine = new EngineSpec { MaxThrust = 100, IspVacuum = 1000, IspSeaLevel = 1000, CustomFuel = "Hydrogen", FuelType = FuelType.Ion },
			Rcs = new RcsSpec(stock.Rcs) { CustomFuel = "Xenon", FuelType = FuelType.Ion, ElectricDrawKw = 12, Isp = 6000 }
		};
		ShowPartEditor(draftId, null, null, null, null, null, ion);
	}

	/// <summary>
	/// Uses the first draft, creating one when none exists, and opens a new part editor preset to
	/// the named ability.
	/// </summary>
	public void DevOpenNewPartEditor(string ability = "engine")
	{
		InstalledMod? draft = null;
		foreach (var candidate in _drafts.List())
		{
			draft = candidate;
			break;
		}
		if (draft == null)
		{
			_drafts.CreateBlank(MakeUniqueDraftId("Screenshot Kit"), "Screenshot Kit");
			_mods = _store.List();
			foreach (var candidate in _drafts.List())
			{
				draft = candidate;
				break;
			}
		}
		if (draft == null)
			return;
		// "propulsion" is mapped to "engine" and parsing ignores case. An unknown name leaves
		// chosen at the enum's default value.
		Enum.TryParse(ability.Equals("propulsion", StringComparison.OrdinalIgnoreCase) ? "engine" : ability, true, out PartAbility chosen);
		ShowPartEditor(draft.Manifest.Id, null, null, null, chosen);
		// For RCS, seeds default nozzles into the editor state, reopens the editor with that
		// state, and scrolls the modal to its end so the nozzle rows show.
		if (chosen == PartAbility.Rcs && _partEditor is { } editor)
		{
			PartEditorModel.SeedDefaultRcsNozzles(editor.State, 0.4, 0.6, 4000);
			ShowPartEditor(editor.DraftId, editor.ExistingJson, editor.Index, editor.State);
			DevScrollModalToEnd();
		}
	}

	/// <summary>
	/// Returns the first draft's id, creating a blank draft first when the profile has none.
	/// </summary>
	private string? DevDraftId()
	{
		foreach (var draft in _drafts.List())
			return draft.Manifest.Id;
		_drafts.CreateBlank(MakeUniqueDraftId("Screenshot Kit"), "Screenshot Kit");
		_mods = _store.List();
		foreach (var draft in _drafts.List())
			return draft.Manifest.Id;
		return null;
	}

	public void DevOpenStockPartPicker(bool copyMode)
	{
		if (DevDraftId() is { } draftId)
			ShowStockPartPicker(draftId, copyMode);
	}

	/// <summary>
	/// Returns quietly when the stock id is not in the part catalog.
	/// </summary>
	public void DevCopyStockPart(string stockId)
	{
		if (DevDraftId() is not { } draftId || PartCatalog.TryById(stockId) is not { } stock)
			return;
		ShowPartEditor(draftId, null, null, null, null, null, stock);
	}

	// Opens the shine editor on a generated test picture.
	public void DevOpenShineDemo(string style = "round")
	{
		// 160 by 320 pixels, so the hull is centred on x = 80.
		var image = Image.CreateEmpty(160, 320, false, Image.Format.Rgba8);
		// A chocolate hull with a pointed nose and light seam bands along its body.
		var hull = Colors.Chocolate;
		var seam = Colors.WhiteSmoke;
		for (int y = 0; y < 320; y++)
		{
			// The nose widens linearly from 0 at y = 0 to the full half-width of 80 near y = 106.
			// For example, y = 53 gives (int)(80 * 53 / 106.67) = 39, so columns 41 to 118 are
			// filled.
			int halfWidth = y < 106 ? (int)(80f * y / 106.666664f) : 80;
			for (int x = 80 - halfWidth; x < 80 + halfWidth; x++)
				image.SetPixel(x, y, y % 80 < 12 && y > 106 ? seam : hull);
		}
		var settings = ShineSettings.Default;
		// "panel" and "dome" pick their styles, and any other value falls back to Round.
		settings = settings with { Style = style switch { "panel" => ShineStyle.Panel, "dome" => ShineStyle.Dome, _ => ShineStyle.Round } };
		PictureShineEditor.Open(_host, image.SavePngToBuffer(), settings, (_, _) => { }, _ => { });
	}
	/// <summary>
	/// Opens the moving-parts editor on a throwaway part. After one frame it either shows the
	/// template picker or applies the named template, and only if the editor still exists.
	/// </summary>
	public async void DevOpenAnimationTemplates(string? apply = null)
	{
		var demo = new PartDef { Id = "rf.__template-demo", Name = "Template demo", Width = 0.8, Height = 1.2, DryMass = 10 };
		var editor = MovingPartsEditor.Open(_host, demo, _ => { });
		await ((GodotObject)_host).ToSignal(((Node)_host).GetTree(), SceneTree.SignalName.ProcessFrame);
		if (!GodotObject.IsInstanceValid(editor))
			return;
		if (apply == null)
			editor.DevOpenTemplatePicker();
		else
			editor.DevApplyTemplate(apply);
	}

	/// <summary>
	/// Uses the first draft, creating one when none exists, and opens a new part editor based on
	/// the stock definition. Unknown stock ids do nothing.
	/// </summary>
	public void DevOverrideStockPart(string stockId)
	{
		InstalledMod? draft = null;
		foreach (var candidate in _drafts.List())
		{
			draft = candidate;
			break;
		}
		if (draft == null)
		{
			_drafts.CreateBlank(MakeUniqueDraftId("Screenshot Kit"), "Screenshot Kit");
			_mods = _store.List();
			foreach (var candidate in _drafts.List())
			{
				draft = candidate;
				break;
			}
		}
		if (draft == null)
			return;
		if (PartCatalog.TryById(stockId) is not { } baseDef)
			return;
		ShowPartEditor(draft.Manifest.Id, null, null, null, null, baseDef);
	}

	public async void DevOpenMovingPartsEditor(bool withCheckpoints = false)
	{
		// Prefers the 0.4 by 0.4 landing leg, otherwise any catalog part with a Deploy spec.
		var leg = PartCatalog.AtSize("landing_leg", 0.4, 0.4)
			?? PartCatalog.All.FirstOrDefault(d => d.Deploy != null);
		if (leg is not { } def)
			return;
		var editor = MovingPartsEditor.Open(_host, def, _ => { });
		if (!withCheckpoints)
			return;
		await ((GodotObject)_host).ToSignal(((Node)_host).GetTree(), SceneTree.SignalName.ProcessFrame);
		if (!GodotObject.IsInstanceValid(editor))
			return;
		editor.DevAddCheckpointAt(0.65);
		// Checkpoints are added only after a frame has passed and the editor is confirmed still
		// valid.
		editor.DevAddCheckpointAt(GalaxyDiskOffsetFraction);
	}

	public async void DevOpenMotionDemoEditor(string select = "drum", string? modal = null)
	{
		var def = MovingPartsEditor.DevMotionDemoDef();
		var editor = MovingPartsEditor.Open(_host, def, _ => { });
		// Selection happens right away. An optional picker opens after one frame: "motion" opens
		// the motion picker and any other value opens the picture picker.
		editor.DevSelect(select);
		if (modal == null)
			return;
		await ((GodotObject)_host).ToSignal(((Node)_host).GetTree(), SceneTree.SignalName.ProcessFrame);
		if (!GodotObject.IsInstanceValid(editor))
			return;
		if (modal == "motion")
			editor.DevOpenMotionPicker();
		else
			editor.DevOpenPicturePicker();
	}

	// Scroll the open modal's inner ScrollContainer to its bottom two frames after it was rebuilt,
	// so a screenshot shows the rows below the fold.
	private async void DevScrollModalToEnd()
	{
		await ((GodotObject)_host).ToSignal(((Node)_host).GetTree(), SceneTree.SignalName.ProcessFrame);
		await ((GodotObject)_host).ToSignal(((Node)_host).GetTree(), SceneTree.SignalName.ProcessFrame);
		if (_modal == null || !GodotObject.IsInstanceValid(_modal))
			return;
		if (FindScrollIn(_modal) is { } scroll)
			scroll.ScrollVertical = Mathf.RoundToInt(scroll.GetVScrollBar().MaxValue);
	}

	// Depth-first for a ScrollContainer anywhere under the node.
	private static ScrollContainer? FindScrollIn(Node node)
	{
		// Children are searched before the node itself, so the deepest ScrollContainer on the
		// first matching branch wins. The node is returned only when no descendant is a
		// ScrollContainer.
		foreach (var child in node.GetChildren())
			if (FindScrollIn(child) is { } nested)
				return nested;
		return node as ScrollContainer;
	}

	public void Ready()
	{
		// Applies the theme before nodes are bound and built, and binds the nodes before
		// WireStaticActions uses the buttons they create.
		FrontendHost.Current?.RecordScreen("mods");
		AppTheme.SetMenuContext(true);
		AppTheme.ApplyTo(_host);
		// Always keeps this screen processing even while the scene tree is paused.
		_host.ProcessMode = Node.ProcessModeEnum.Always;
		_host.AddToGroup("responsive_ui");
		GarleZa.Engine.Audio.MusicAudio.Instance?.StartMenuMusic();
		BindSceneNodes();
		ApplyStaticLayout();
		WireStaticActions();
		Refresh();
		ConsumeEngineLabResult();
		ConsumeBodyStudioResult();
		// A "use in sandbox" request handed over to this screen opens the sandbox picker once it's ready.
		if (ModsScreenHandoff.ConsumeUseInSandbox() is { } useModId)
			Callable.From(() => ShowSandboxPicker(useModId)).CallDeferred();
	}

	private void BindSceneNodes()
	{
		// These paths must match the scene's node layout, since GetNode fails on a missing node.
		_rootMargin = _host.GetNode<MarginContainer>("RootMargin");
		_viewSlot = _host.GetNode<MarginContainer>("RootMargin/ViewDeck/ViewSlot");
		_catalogMargin = _host.GetNode<MarginContainer>("RootMargin/ViewDeck/Catalog");
		// The catalog margin serves as the initial content column.
		_contentColumn = _catalogMargin;
		_page = _host.GetNode<MenuPage>("RootMargin/ViewDeck/Catalog/Frame/Page");
		_page.SetHeader(GarleZa.Loc.T("MODS"), () =>
		{
			UiAudio.Instance?.PlayClack();
			((Node)_host).GetTree().ChangeSceneToFile("res://scenes/main_menu.tscn");
		}, GarleZa.Loc.T("MAIN MENU"));
		_summary = UiKit.BodyLabel("", 13, AppTheme.TextSecondary);
		_modsBox = new VBoxContainer { SizeFlagsHorizontal = Control.SizeFlags.ExpandFill, MouseFilter = Control.MouseFilterEnum.Pass };
		_page.Body.AddChild(_summary);
		_page.Body.AddChild(_modsBox);
		// Import, tools and "New mod" share a flow row in the footer: side by side when there's room,
		// stepping down into rows of their own when the window narrows.
		_importButton = UiKit.OutlinedButton(GarleZa.Loc.T("IMPORT"), null, LucideIcons.FolderOpen);
		_toolsButton = UiKit.OutlinedButton(GarleZa.Loc.T("TOOLS"), null, LucideIcons.Wrench);
		_newModButton = UiKit.OutlinedButton(GarleZa.Loc.T("NEW MOD"), null, LucideIcons.Plus, true);
		_footerFlow = new HFlowContainer { SizeFlagsHorizontal = Control.SizeFlags.ExpandFill, MouseFilter = Control.MouseFilterEnum.Pass };
		_footerFlow.AddChild(_importButton);
		_footerFlow.AddChild(_toolsButton);
		_footerFlow.AddChild(_newModButton);
		_page.Footer.AddChild(_footerFlow);
		_page.FooterJoinsHeaderWhenShort = false;
	}

	private void WireStaticActions()
	{
		// Every footer action goes through RunListAction, which plays the click sound before
		// running it.
		_importButton.Pressed += () => RunListAction(OpenImportDialog);
		_newModButton.Pressed += () => RunListAction(ShowCreateDraftDialog);
		_toolsButton.Pressed += () => RunListAction(ShowModTools);
		BackShortcut.Attach(_host, _page.BackButton);
	}

	/// <summary>
	/// The menu page scene is loaded on first use and reused after that.
	/// </summary>
	private static readonly System.Lazy<PackedScene> MenuPageSceneResource =
		new(() => GD.Load<PackedScene>("res://scenes/components/menu_page.tscn"));

	private static PackedScene MenuPageScene => MenuPageSceneResource.Value;

	/// <summary>
	/// Wraps a new menu page in a margin container and a centring row inside the view slot. Both
	/// are returned so the caller can fill the page and later remove the root. BindSceneNodes must
	/// have run so that _viewSlot is set.
	/// </summary>
	private (Control ViewRoot, MenuPage Page) MountPage()
	{
		var viewRoot = new MarginContainer { MouseFilter = Control.MouseFilterEnum.Pass };
		var center = new HBoxContainer { Alignment = BoxContainer.AlignmentMode.Center, MouseFilter = Control.MouseFilterEnum.Pass };
		viewRoot.AddChild(center);
		var page = MenuPageScene.Instantiate<MenuPage>();
		center.AddChild(page);
		_viewSlot!.AddChild(viewRoot);
		MenuPage.ApplyHostMargins(viewRoot, true);
		return (viewRoot, page);
	}

	private static void RunListAction(System.Action action)
	{
		GarleZa.Engine.Audio.UiAudio.Instance?.PlayClick();
		action();
	}
}
