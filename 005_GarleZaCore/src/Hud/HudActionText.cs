using System;

namespace GarleZa.Core.Hud;

/// What the HUD's pickers and buttons say about an action and a timeline event.
public static class HudActionText {
	/// The actions offered in the Action picker.
	public static readonly HudActionKind[] Actions = {
		HudActionKind.Stage, HudActionKind.ToggleSas, HudActionKind.ToggleRcs,
		HudActionKind.ToggleEngines, HudActionKind.WarpTo, HudActionKind.OpenMap,
		HudActionKind.ProgramSignal
	};

	/// The targets a Warp action can aim at.
	public static readonly HudEventKind[] WarpTargets = {
		HudEventKind.Apoapsis, HudEventKind.Periapsis, HudEventKind.ManeuverNode,
		HudEventKind.BurnStart, HudEventKind.SoiChange, HudEventKind.ClosestApproach
	};

	/// <summary>
	/// The name an action has in the Action picker. A kind with no text of its own shows its enum
	/// name, which is not passed through Loc.
	/// </summary>
	public static string ActionName(HudActionKind action) => action switch {
		HudActionKind.Stage => Loc.T("Stage"),
		HudActionKind.ToggleSas => Loc.T("SAS on/off"),
		HudActionKind.ToggleRcs => Loc.T("RCS on/off"),
		HudActionKind.ToggleEngines => Loc.T("Engines on/off"),
		HudActionKind.WarpTo => Loc.T("Warp to"),
		HudActionKind.OpenMap => Loc.T("Open map"),
		HudActionKind.ProgramSignal => Loc.T("Program button"),
		_ => action.ToString()
	};

	/// The label a button gets when the user has not set one.
	public static string DefaultLabel(HudActionKind action, HudEventKind? target = null, string signal = null) => action switch {
		HudActionKind.Stage => Loc.T("Stage"),
		HudActionKind.ToggleSas => Loc.T("SAS"),
		HudActionKind.ToggleRcs => Loc.T("RCS"),
		HudActionKind.ToggleEngines => Loc.T("Engines"),
		HudActionKind.WarpTo => Loc.F("Warp {0}", ShortEventName(target)),
		HudActionKind.OpenMap => Loc.T("Map"),
		HudActionKind.ProgramSignal => string.IsNullOrWhiteSpace(signal) ? Loc.T("Signal") : signal,
		_ => Loc.T("Button")
	};

	/// A timeline event's name as spoken mid-sentence ("the closest approach") – lower case.
	public static string EventName(HudEventKind? kind) => kind switch {
		HudEventKind.Apoapsis => Loc.T("apoapsis"),
		HudEventKind.Periapsis => Loc.T("periapsis"),
		HudEventKind.ManeuverNode => Loc.T("the maneuver node"),
		HudEventKind.BurnStart => Loc.T("the burn start"),
		HudEventKind.SoiChange => Loc.T("the next sphere of influence change"),
		HudEventKind.ClosestApproach => Loc.T("the closest approach"),
		HudEventKind.Impact => Loc.T("impact"),
		_ => Loc.T("an event")
	};

	/// The short names a button's own label uses ("Warp Ap").
	public static string ShortEventName(HudEventKind? kind) => kind switch {
		HudEventKind.Apoapsis => Loc.T("Ap"),
		HudEventKind.Periapsis => Loc.T("Pe"),
		HudEventKind.ManeuverNode => Loc.T("node"),
		HudEventKind.BurnStart => Loc.T("burn"),
		HudEventKind.SoiChange => Loc.T("SOI"),
		HudEventKind.ClosestApproach => Loc.T("CA"),
		HudEventKind.Impact => Loc.T("impact"),
		_ => ""
	};

	/// A kind as a readout captions it ("Closest approach").
	public static string TargetCaption(HudEventKind kind) => kind switch {
		HudEventKind.Apoapsis => Loc.T("Apoapsis"),
		HudEventKind.Periapsis => Loc.T("Periapsis"),
		HudEventKind.ManeuverNode => Loc.T("Maneuver node"),
		HudEventKind.BurnStart => Loc.T("Burn start"),
		HudEventKind.SoiChange => Loc.T("SOI change"),
		HudEventKind.ClosestApproach => Loc.T("Closest approach"),
		HudEventKind.Impact => Loc.T("Impact"),
		_ => kind.ToString()
	};
}
