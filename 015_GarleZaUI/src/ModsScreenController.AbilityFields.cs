using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using GarleZa.Core.Maths;
using GarleZa.Core.Rocket.Parts;

namespace GarleZa.UI;

internal sealed partial class ModsScreenController
{
	private sealed partial class PartEditorScope
	{
		/// <summary>
		/// Tears down the ability section and builds it again from state. Handlers write to state
		/// first, then rebuild whenever the set of rows depends on the value they changed.
		/// </summary>
		internal void RebuildAbilityFields()
		{
			// Runs before the old rows are queued for freeing below.
#if GARLEZA_OTHER_VERSION // another version's wheel drum fields (SaveWheelDrumCenterFields: no version here has it); this one's number fields store their text on each keystroke
			SaveWheelDrumCenterFields();
#endif
			refreshMoreArt();
			Draw();
			// QueueFree deletes at the end of the frame, so the old rows stay in the tree until
			// then. Handlers on those rows can therefore still call back into this method safely.
			foreach (var child in categoryBox.GetChildren())
				child?.QueueFree();
			nozzleError = null;
			categoryHeader.Visible = true;
			categoryBox.Visible = true;
			UpdateAbilityWarnings();
			// Order matches the ability dropdown (the function tree),
			// but only abilities already wanted get a section here.
			foreach (var a in PartEditorModel.AbilityEditorOrder())
			{
				if (!state.Abilities.Contains(a)) continue;
				if (a == PartAbility.Laser)
				{
					categoryBox.AddChild(owner.ChoiceLine(Loc.T("Weapon type"),
						PartEditorFields.LaserModeChoices.Select(Loc.T).ToArray(),
						(int)state.LaserMode, out var laserModePicker));
					laserModePicker.ItemSelected += i =>
					{
						state.LaserMode = (LaserMode)i;
						// Rebuilt at once because the laser mode decides which laser fields pass
						// the LaserFieldApplies filter below.
						RebuildAbilityFields();
					};
				}
				if (a == PartAbility.Crew)
				{
					var openSeat = new UiToggle { Text = Loc.T("Open seat"),
						ButtonPressed = state.OpenSeat };
					// The seat X/Y rows appear only while OpenSeat is on, so the rebuild is
					// needed. It is deferred so it runs after the Toggled signal has returned.
					openSeat.Toggled += on => { state.OpenSeat = on; Callable.From(RebuildAbilityFields).CallDeferred(); };
					categoryBox.AddChild(FieldBox(openSeat,
						Loc.T("The astronaut sits outside in the suit, drawn over the part at the seat position, like a rover seat.")));
				}
				foreach (var f in PartEditorFields.ForAbility(a))
				{
					if (a == PartAbility.Laser && !PartEditorFields.LaserFieldApplies(f.Key, state.LaserMode)) continue;
					if (f.Key is "crewSeatX" or "crewSeatY" && !state.OpenSeat) continue;
					// Only Int and Float fields get a line here; fields of any other kind are
					// skipped.
					if (f.Kind is PartEditorFields.Kind.Number or PartEditorFields.Kind.NullableNumber)
						categoryBox.AddChild(FieldRow(f));
				}
				if (a == PartAbility.Tank)
				{
					var taper = new UiToggle { Text = Loc.T("Narrows to fit smaller neighbors"), ButtonPressed = state.AutoTaper };
					// No rebuild here, because no row depends on AutoTaper.
					taper.Toggled += on => { state.AutoTaper = on; };
					categoryBox.AddChild(FieldBox(taper,
						Loc.T("On: the builder tapers the tank where it meets a narrower part, like stock tanks. Turn it off for round tanks (spheres, rings) whose shape would distort.")));
				}
				if (a == PartAbility.Command)
				{
					var crew = new UiToggle { Text = Loc.T("Needs crew to fly"), ButtonPressed = state.RequiresCrew };
					crew.Toggled += on => { state.RequiresCrew = on; };
					categoryBox.AddChild(FieldBox(crew,
						Loc.T("On: this part lets the craft be flown only while crew is aboard, like a rover seat. A probe core elsewhere on the craft still flies it empty. Off: it flies empty, like a probe core.")));
					var bat = new UiToggle { Text = Loc.T("Needs a battery to fly"), ButtonPressed = state.RequiresBattery };
					bat.Toggled += on => { state.RequiresBattery = on; };
					categoryBox.AddChild(FieldBox(bat,
						Loc.T("On: a craft flown only by parts like this one is dark unless it carries a battery, like the Dish Probe. Off: a craft with no battery at all still flies.")));
				}
				if (a == PartAbility.Laser)
				{
					var color = owner.PartFieldLine(Loc.T("Bolt or beam color"), state.LaserColor, out var colorBox);
					colorBox.Name = "laserColor";
					colorBox.PlaceholderText = "#FF2211";
					colorBox.TextChanged += t => { state.LaserColor = t; RefreshPreview(); };
					categoryBox.AddChild(FieldBox(color,
						Loc.T("A color as #RRGGBB, for example #FF2211 red or #33CCFF blue."), ErrorLabel("laserColor")));
					// The firing direction in the part's own frame:
					// turning the part turns the beam too.
					var compass = new[] { new Vec2D(0, 1), new Vec2D(0, -1), new Vec2D(-1, 0), new Vec2D(1, 0) };
					var directionChoices = new List<string>
					{
						Loc.T("Up the part"), Loc.T("Down the part"),
						Loc.T("Left"), Loc.T("Right")
					};
					// Matching uses the normalized direction, so (0, 2) still picks "Up the part".
					// A direction like (0.6, 0.8) matches none of the four and falls through to
					// the extra choice.
					var directionPick = Array.FindIndex(compass, c => (c - state.LaserDirection.Normalized()).Length < 1e-6);
					if (directionPick < 0)
					{
						directionChoices.Add(Loc.T("As authored (an angle)"));
						directionPick = directionChoices.Count - 1;
					}
					// Captured when the section is built, so choosing "As authored" after trying a
					// compass direction restores this angle. Once a rebuild happens while a
					// compass direction is set, the extra choice is gone.
					var authoredDirection = state.LaserDirection;
					var direction = owner.ChoiceLine(Loc.T("Fires"), directionChoices.ToArray(), directionPick, out var directionPicker);
					directionPicker.ItemSelected += i =>
						state.LaserDirection = i < 4 ? compass[i] : authoredDirection;
					categoryBox.AddChild(FieldBox(direction,
						Loc.T("Which way shots leave the muzzle, turning with the part.")));
				}
			}
			// With no abilities, this hint is the only thing shown in the section.
			if (state.Abilities.Count == 0)
				categoryBox.AddChild(UiKit.BodyLabel(Loc.T("Pick an ability above to see its settings here."),
					11, AppTheme.TextSecondary));
			var notes = new (PartAbility Ability, string Text)[]
			{
				(PartAbility.Wheel, Loc.T("Wheel: the tire is a circle of the wheel size that touches the bottom edge of the part's box, with the axle above its middle.")),
				(PartAbility.Drill, Loc.T("Drill: the bit digs from the bottom middle of the part's box, straight down the part.")),
				(PartAbility.Laser, Loc.T("Energy weapon: it fires from its muzzle position the way set under Fires. An empty Muzzle height is the top edge of the box.")),
				(PartAbility.Docking, Loc.T("Docking port: the top side of the part is the docking face.")),
				(PartAbility.Sail, Loc.T("Solar sail: light pushes along the part's up and down direction, whichever way its pictures unfold."))
			};
			foreach (var (ability, text) in notes)
			{
				if (state.Abilities.Contains(ability))
					categoryBox.AddChild(UiKit.BodyLabel(text, 11, AppTheme.TextSecondary));
			}
			// Both this box and the one under Tank/Engine edit state.CustomFuel. The condition
			// ensures only one of them is ever shown.
			if (state.Abilities.Contains(PartAbility.FuelCell)
				&& !state.Abilities.Contains(PartAbility.Tank)
				&& !state.Abilities.Contains(PartAbility.Engine))
			{
				var cellFuel = owner.PartFieldLine(Loc.T("Custom fuel"), state.CustomFuel, out var cellFuelBox);
				cellFuelBox.PlaceholderText = Loc.T("none (normal propellant)");
				cellFuelBox.MaxLength = 40;
				cellFuelBox.TextChanged += t => state.CustomFuel = t;
				categoryBox.AddChild(FieldBox(cellFuel,
					Loc.T("The fuel the cell burns: tanks with this custom fuel name (\"Exotic Fuel\"), or normal propellant when empty.")));
			}
			if (state.Abilities.Contains(PartAbility.Tank) || state.Abilities.Contains(PartAbility.Engine))
			{
				var fuelTypes = Enum.GetValues<FuelType>();
				var fuel = owner.ChoiceLine(Loc.T("Propellant"),
					fuelTypes.Select(PartEditorFields.FuelTypeLabel).ToArray(),
					Array.IndexOf(fuelTypes, state.FuelType), out var fuelPicker);
				// Rebuilds because Solid decides whether the grain fields and the burn-until-empty
				// toggle appear.
				fuelPicker.ItemSelected += i => { state.FuelType = fuelTypes[i]; RebuildAbilityFields(); UpdateAbilityWarnings(); RefreshPreview(); };
				categoryBox.AddChild(fuel);
				// Propellants you made up: the custom tank the
				// engine accepts, next to the stock propellants.
				var customFuel = owner.PartFieldLine(Loc.T("Custom fuel"), state.CustomFuel, out var customFuelBox);
				customFuelBox.PlaceholderText = Loc.T("none (normal propellant)");
				customFuelBox.MaxLength = 40;
				customFuelBox.TextChanged += t => state.CustomFuel = t;
				categoryBox.AddChild(FieldBox(customFuel,
					Loc.T("Name a fuel of your own (\"Antimatter\"). Tanks and engines with the same name share it; nothing else can use it. Propellant above still sets the plume and ion/solid behavior.")));
				// The screen name the fuel bars use for this fuel
				// (3 chars), next to the fuel name it labels.
				var fuelTag = owner.PartFieldLine(Loc.T("Fuel tag"), state.FuelTag, out var fuelTagBox);
				fuelTagBox.Name = "fuelTag";
				fuelTagBox.PlaceholderText = Loc.T("automatic");
				fuelTagBox.MaxLength = ResumeLabelNameLimit;
				fuelTagBox.TextChanged += t => state.FuelTag = t;
				categoryBox.AddChild(FieldBox(fuelTag,
					Loc.T("Up to 3 characters on the flight fuel bars (\"XEN 78%\"). Empty picks one: LIQ, SRB, RTG, or the first letters of the custom fuel. For best practices, we suggest 3 Latin capitals or digits.")));
			}
			if (state.Abilities.Contains(PartAbility.Engine))
			{
				// The picker index goes straight into this array, so its order must match the two
				// labels.
				var feeds = new[] { EngineFuelFeed.Network, EngineFuelFeed.Vessel };
				var feed = owner.ChoiceLine(Loc.T("Fuel source"),
					[Loc.T("Connected tanks only"), Loc.T("Every tank aboard")],
					Array.IndexOf(feeds, state.FuelFeed), out var feedPicker);
				feedPicker.ItemSelected += i => { state.FuelFeed = feeds[(int)i]; RefreshPreview(); };
				categoryBox.AddChild(FieldBox(feed,
					Loc.T("Connected tanks: the engine burns only from tanks in its own fuel group, as stock engines do. Every tank aboard: it burns from any tank holding its fuel, connected or not, like RCS. Solid motors always use their own grain.")));
				// Kept in the same order as the four labels; the picked index reads from this
				// array.
				var airModes = new[]
				{
					EngineAirBehaviour.LosesThrust,
					EngineAirBehaviour.KeepsThrust,
					EngineAirBehaviour.NeedsAir,
					EngineAirBehaviour.NeedsWater
				};
				var air = owner.ChoiceLine(Loc.T("In air"),
					[
						Loc.T("Loses thrust (real rocket)"),
						Loc.T("Keeps thrust, burns more fuel"),
						Loc.T("Needs air (propeller)"),
						Loc.T("Needs water (boat propeller)")
					],
					Array.IndexOf(airModes, state.AirBehaviour), out var airPicker);
				airPicker.ItemSelected += i => { state.AirBehaviour = airModes[(int)i]; RefreshPreview(); UpdateAbilityWarnings(); };
				categoryBox.AddChild(FieldBox(air,
					Loc.T("How the sea-level efficiency applies: a real rocket pushes less in thick air; a drive that keeps thrust drinks more fuel instead.")));
				var failures = new[]
				{
					EngineAirFailure.None,
					EngineAirFailure.DestroysEngine,
					EngineAirFailure.DestroysCraft
				};
				// Built before the picker so the handler can show or hide it without a rebuild. It
				// is added after the failure line so it sits below it.
				var failPressure = FieldBox(FieldRow(PartEditorFields.AirFailurePressure), "");
				failPressure.Visible = state.AirFailure != EngineAirFailure.None;
				var failure = owner.ChoiceLine(Loc.T("Fired in air"),
					[Loc.T("Works fine"), Loc.T("Engine explodes"), Loc.T("Whole craft explodes")],
					Array.IndexOf(failures, state.AirFailure), out var failurePicker);
				failurePicker.ItemSelected += i =>
				{
					state.AirFailure = failures[(int)i];
					failPressure.Visible = state.AirFailure != EngineAirFailure.None;
					RefreshPreview();
					UpdateAbilityWarnings();
				};
				categoryBox.AddChild(FieldBox(failure,
					Loc.T("For drives that must never run inside an atmosphere.")));
				categoryBox.AddChild(failPressure);
				var grain = state.FuelType == FuelType.Solid;
				// For a propellant other than Solid, the toggle appears only while NoShutdown is
				// already on, so it can be turned off. After the next rebuild it disappears again.
				if (grain || state.NoShutdown)
				{
					var noShutdown = new UiToggle { Text = Loc.T("Burns until empty"),
						ButtonPressed = state.NoShutdown };
					noShutdown.Toggled += on => state.NoShutdown = on;
					categoryBox.AddChild(FieldBox(noShutdown, grain
						? Loc.T("Like a real solid motor: once lit it burns at full thrust and cannot be throttled or shut off. Off: it throttles and stops like any other engine.")
						: Loc.T("This only makes a motor burn until empty with Propellant set to Solid. With this propellant it just stops players switching this one engine off by tapping it. Turn it off unless you want that.")));
				}
				var gimbalChoices = new[] { Loc.T("By propellant"), Loc.T("On"), Loc.T("Off") };
				// Three states: null maps to 0 ("By propellant"), true to 1, false to 2. The
				// handler maps them back the same way.
				var gimbalPick = state.GimbalOnByDefault is null ? 0
					: state.GimbalOnByDefault.Value ? 1 : 2;
				var gimbalLine = owner.ChoiceLine(Loc.T("Steering at launch"), gimbalChoices, gimbalPick,
					out var gimbalPicker);
				gimbalPicker.ItemSelected += i => state.GimbalOnByDefault = i switch { 1 => true, 2 => false, _ => null };
				categoryBox.AddChild(FieldBox(gimbalLine,
					Loc.T("Whether a newly placed engine starts with its nozzle steering on. By propellant: liquid engines steer, solid motors don't. Players can still switch it per engine in the builder.")));
				// Burn shape: grains get the grain fields and the curve
				// line; other engines only get the curve line when the
				// part authors one.
				if (grain || state.ThrustCurveText.Trim().Length > 0)
				{
					foreach (var f in PartEditorFields.SolidGrain)
						categoryBox.AddChild(FieldRow(f));
					var curve = owner.PartFieldLine(Loc.T("Thrust curve"), state.ThrustCurveText,
						out var curveBox);
					curveBox.Name = "thrustCurve";
					curveBox.PlaceholderText = Loc.T("empty = steady thrust");
					curveBox.TextChanged += t => { state.ThrustCurveText = t; RefreshPreview(); };
					categoryBox.AddChild(FieldBox(curve,
						Loc.T("Solid motors only. How thrust changes as the grain burns, as share burned : thrust pairs, for example 0:1, 0.5:0.7, 1:0.4. Burn time stays the same; the curve only moves thrust from later to earlier or back. A grain shape picked in the builder replaces it."), ErrorLabel("thrustCurve")));
				}
				categoryBox.AddChild(UiKit.BodyLabel(Loc.T("Thrust comes from the middle of the part and the flame starts at the bottom of its box. If you draw the nozzle as an extra picture, move the flame to it with EDIT PLUME."),
					11, AppTheme.TextSecondary));
			}
			if (state.Abilities.Contains(PartAbility.Rcs))
			{
				var rcsFuels = Enum.GetValues<FuelType>();
				var rcsFuel = owner.ChoiceLine(Loc.T("RCS propellant look"),
					rcsFuels.Select(PartEditorFields.FuelTypeLabel).ToArray(),
					Array.IndexOf(rcsFuels, state.RcsFuelType), out var rcsPicker);
				categoryBox.AddChild(rcsFuel);
				rcsPicker.Name = "rcsFuelType";
				rcsPicker.ItemSelected += i => { state.RcsFuelType = rcsFuels[(int)i]; RefreshPreview(); };
				var rcsCustom = owner.PartFieldLine(Loc.T("RCS custom fuel"), state.RcsCustomFuel, out var rcsCustomBox);
				rcsCustomBox.Name = "rcsCustomFuel";
				rcsCustomBox.MaxLength = 40;
				rcsCustomBox.PlaceholderText = Loc.T("none (stock liquid)");
				rcsCustomBox.TextChanged += text => state.RcsCustomFuel = text;
				categoryBox.AddChild(FieldBox(rcsCustom,
					Loc.T("Leave empty for stock liquid. A name such as Xenon draws only from tanks with that custom fuel, anywhere on the craft. Solid grain and sealed isotope tanks cannot feed RCS.")));
				// Hull sides: RCS packs sit against the hull, so the
				// builder turns off the nozzles that would otherwise
				// blow into it.
				var sideChoices = new List<string>
				{
					Loc.T("Its left side"), Loc.T("Its right side"),
					Loc.T("No hull side (every nozzle fires)")
				};
				// The picker index is cast straight to RcsMountSide, so the label order must
				// follow the enum values. "As authored" is added last, and only while it is the
				// current value.
				if (state.RcsMount == RcsMountSide.Authored)
					sideChoices.Add(Loc.T("As authored"));
				// Only the label and help text change with this; the choices stay the same.
				var block = PartEditorModel.MainTypeOf(state) == PartCategory.Rcs;
				var mount = owner.ChoiceLine(block ? Loc.T("Fixed to the craft by") : Loc.T("Side against the hull"),
					sideChoices.ToArray(), (int)state.RcsMount, out var mountPicker);
				mountPicker.ItemSelected += i =>
				{
					// A false result means the side was not applied to the connections. The status
					// line tells the user where to set it by hand.
					if (!PartEditorModel.SetRcsMount(state, (RcsMountSide)i))
						SetStatus(Loc.T("This part's connections are set by hand under ADVANCED: make that side the one that connects."), false);
					// Face checkboxes show the effect right away.
					refreshFaces();
					// Advanced shows the resolved connections and
					// the nozzle checkboxes under the new choice.
					Callable.From(RebuildAbilityFields).CallDeferred();
				};
				categoryBox.AddChild(FieldBox(mount, block
					? Loc.T("The side that sits against the hull, like the stock side-mounted blocks: the block connects by that side, and nozzles that would blow into the hull there never fire.")
					: Loc.T("On a part that is mainly something else, this only switches off the nozzles that would blow into the hull on that side; its connections stay as they are.")));
				// Per-nozzle rows live in their own box.
				var nozzleBox = new VBoxContainer
				{
					SizeFlagsHorizontal = Control.SizeFlags.ExpandFill
				};
				nozzleBox.AddThemeConstantOverride("separation", 6);
				categoryBox.AddChild(nozzleBox);
				// RCS rows use shortBoth: false; the escape motor outlets below reuse the same
				// builder with true.
				PartNozzleGroup(nozzleBox, false);
			}
			if (state.Abilities.Contains(PartAbility.LaunchEscape))
			{
				categoryBox.AddChild(UiKit.SectionLabel(
					Loc.T("Escape motor outlets"), false));
				var outletBox = new VBoxContainer
				{
					SizeFlagsHorizontal = Control.SizeFlags.ExpandFill
				};
				outletBox.AddThemeConstantOverride("separation",
					Mathf.RoundToInt(AppTheme.S(8f)));
				categoryBox.AddChild(outletBox);
				PartNozzleGroup(outletBox, true);
			}
			if (state.Abilities.Contains(PartAbility.Engine) || state.Abilities.Contains(PartAbility.Rcs))
			{
				if (state.Abilities.Contains(PartAbility.Engine))
					categoryBox.AddChild(FieldBox(
						owner.SectionHeaderButton(Loc.T("EDIT ENGINE PLUME"), () => OpenEngineLab(false), 150f),
						Loc.T("Tune the engine exhaust in a live preview. Saves this part first.")));
				if (state.Abilities.Contains(PartAbility.Rcs))
					categoryBox.AddChild(FieldBox(
						owner.SectionHeaderButton(Loc.T("EDIT RCS PLUME"), () => OpenEngineLab(true), 150f),
						Loc.T("Tune the thruster exhaust in a live preview. Saves this part first.")));
			}
		}

		/// <summary>
		/// Pictures are rebuilt now and the fields on a later frame, so the new pictures exist
		/// before the fields are laid out.
		/// </summary>
		internal void RefreshPicturesThenAbilities()
		{
			Draw();
			Callable.From(RebuildAbilityFields).CallDeferred();
		}

		internal void ApplyResizedContent()
		{
			// Does nothing unless a resize has flagged moved content. The flag is cleared before
			// the rebuild, so a second call does no extra work.
			if (!resizeMovedContent)
				return;
			resizeMovedContent = false;
			Draw();
			RebuildAbilityFields();
		}

		/// <summary>
		/// The label may already be freed when this runs, so it is checked first.
		/// </summary>
		internal void UpdateAbilityWarnings()
		{
			if (!GodotObject.IsInstanceValid(abilityWarnings))
				return;
			var warnings = new List<string>();
			// If the build fails, the list stays empty and the label is hidden.
			var built = PartEditorModel.Build(CurrentPartId(), state, template, out _, out _, null);
			if (built != null)
			{
				var mix = PartEditorModel.AbilityMixWarning(built);
				if (mix.Length > 0)
					warnings.Add(mix);
				var tap = PartEditorModel.TapNote(built);
				if (tap.Length > 0)
					warnings.Add(tap);
			}
			// One warning per line: the ability mix note first, then the tap note.
			abilityWarnings.Text = string.Join("\n", warnings);
			abilityWarnings.Visible = warnings.Count > 0;
		}

		/// <summary>
		/// The box and the button title both follow state.AdvancedOpen, so each call keeps the
		/// three in step.
		/// </summary>
		internal void ToggleAdvanced()
		{
			state.AdvancedOpen = !state.AdvancedOpen;
			advBox.Visible = state.AdvancedOpen;
			advToggle.Text = AdvancedTitle(state.AdvancedOpen);
		}
	}
}
