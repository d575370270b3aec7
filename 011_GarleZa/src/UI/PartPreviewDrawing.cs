using System;
using Godot;
using GarleZa.Core.Rocket.Blueprint;
using GarleZa.Core.Rocket.Parts;
using GarleZa.Engine;

namespace GarleZa.UI;

/// <summary>Shared part preview painter. It uses the bounded impostor when a preview scale is given and the impostor can draw; otherwise the full geometric part painter draws.</summary>
public static class PartPreviewDrawing
{
	/// <summary>
	/// Every call shares this one state and resets it, so a call made from inside a painter would
	/// overwrite the state in use.
	/// </summary>
	static readonly PartRenderState ScratchPreviewState = new PartRenderState();

	/// <summary>Returns whether the bounded impostor paint was accepted. A false result means the complete geometric painter supplied pixels.</summary>
	public static bool DrawPartPreview(CanvasItem canvas, Rect2 rect, PartDef def, float alpha = 1f,
		TankTaper taper = null, string skinId = null, double deployFraction = 0.0, int? tintRgb = null, string markingStyleId = null,
		string surfaceStyleId = null, string baseStyleId = null, bool hideFairingCentreSeam = false, double cabinLitFraction = 0.0,
		bool solidGrain = false, double pistonTravelMetres = 0.0, bool seatOccupied = false, bool mirrored = false, bool seatAlien = false,
		double gimbalAngleRad = 0, float impostorPxPerUnit = 0f)
	{
		PartRenderState state = ScratchPreviewState;
		state.Reset();
		if (def.Piston != null && pistonTravelMetres > 0.0)
		{
			// The built length is the preview height in pixels, and it is set only when there is
			// positive piston travel.
			state.PistonBuiltLength = rect.Size.Y;
			state.PistonTravelLength = pistonTravelMetres;
		}
		state.Alpha = alpha;
		state.TankTaper = taper;
		state.SkinId = skinId;
		state.BaseStyleId = baseStyleId;
		state.MarkingStyleId = markingStyleId;
		state.SurfaceStyleId = surfaceStyleId;
		state.TintRgb = tintRgb;
		state.HideFairingCentreSeam = hideFairingCentreSeam;
		state.DeployableFraction = deployFraction;
		state.CabinLitFraction = cabinLitFraction;
		state.SolidGrain = solidGrain;
		state.SeatOccupied = seatOccupied;
		state.SeatAlien = seatAlien;
		state.Mirrored = mirrored;
		state.GimbalAngle = gimbalAngleRad;
		// The impostor is tried only for a positive scale. A refused paint falls through to the
		// full painter.
		if (impostorPxPerUnit > 0f)
		{
			PartImpostors.Range proofRange = PartImpostors.Range.All;
			if (PartImpostors.TryDraw(canvas, rect, def, state, impostorPxPerUnit, ref proofRange))
				return true;
		}
		PartVisualRenderer.Draw(canvas, rect, def, state);
		return false;
	}
}
