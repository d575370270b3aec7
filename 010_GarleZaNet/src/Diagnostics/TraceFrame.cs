using System.Runtime.InteropServices;

namespace GarleZa.Net.Diagnostics;

/// <summary>
/// What the reckoner knew at the end of one rendered frame.
/// </summary>
[StructLayout(LayoutKind.Sequential)]
public struct TraceFrame
{
	/// <summary>Wall clock the moment the sample was taken, milliseconds since launch.</summary>
	public double Wall;

	/// <summary>Frame interval that was integrated, seconds.</summary>
	public float Dt;

	/// <summary>Simulation clock after the frame, seconds.</summary>
	public double Sim;

	/// <summary>Sim clock the freshest server state claims to be at.</summary>
	public double ServerSim;

	/// <summary>The rate integrated with, after throttle and the time-warp floor.</summary>
	public float Warp;

	/// <summary>
	/// Sequential layout keeps declaration order, so moving or inserting a field changes the
	/// struct's layout.
	/// </summary>
	public string VesselId;
	public string BodyId;

	/// <summary>Position of the vessel's centroid relative to the body centre.</summary>
	public double PosX;
	public double PosY;
	public double VelX;
	public double VelY;
	public float Angle;
	public float AngularVelocity;

	// Screen take: where the vessel ended up and the loop state behind it. Everything
	// a screenshot does not show, so an image diagnosis has the same facts a position
	// diagnosis has.
	public float ScreenX;
	public float ScreenY;
	public float CameraRotation;
	public float Zoom;
	public float FreeLookX;
	public float FreeLookY;
	public float FocusX;
	public float FocusY;
	public float ShakeX;
	public float ShakeY;
	public float CorrectionX;
	public float CorrectionY;

	/// <summary>Where the eye is heading.</summary>
	public float CorrectionAngle;

	// Measured by the client and already in every frame report, so free.
	public float RttMs;
	public int LinkQueue;

	public TraceFlags Flags;

	/// <summary>What the blend still had to cover when it was fed.</summary>
	public float Residual;

	/// <summary>Screen pixels one reported-rate frame step was worth.</summary>
	public float ScreenStep;

	/// <summary>
	/// True when any bit of flag is set, so a combined mask matches even if only one of its flags
	/// is present.
	/// </summary>
	public readonly bool Has(TraceFlags flag) => (this.Flags & flag) != 0;
}
