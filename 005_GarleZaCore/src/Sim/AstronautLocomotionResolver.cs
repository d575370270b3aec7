using System;
using System.Collections.Generic;
using GarleZa.Core.Bodies;
using GarleZa.Core.Maths;

namespace GarleZa.Core.Sim
{
	/// <summary>
	/// Ground locomotion for an astronaut. Two boots meet the nearest support: the surface, a
	/// placed structure's footing or a craft's deck. Walking pushes against the support's own
	/// mass, within slope and speed limits. Step-ups, getting up, hopping, jumping and footsteps
	/// are handled here too, and all of it goes into the shared force and torque solve.
	/// </summary>
	public static class AstronautLocomotionResolver
	{
		// Grounded when the soles are within this of the support.
		private const double GroundedClearanceMetres = 0.35;

		private const double BootHalfSpanOfWidth = 0.25;
		private const double BootStepMarginMetres = 0.12;
		// A ledge or curb the walk steps up over rises between these heights.
		private const double MinStepRiseMetres = 0.05;
		private const double MaxStepUpMetres = 0.3;
		// At a run the boot geometry can no longer span the stride it takes to reach a step's
		// face, so the hull one stride ahead of the boots is read too.
		private const double StepLookaheadSeconds = 0.06;
		// The clearance a step-up climb keeps over the support: what the resulting clearance
		// settles at before contact locks it at zero.
		private const double StepClearanceMetres = 0.03;
		// How hard a step-up climb may thrust: comfortably more than surface gravity, so a
		// taller step takes longer rather than being unreachable.
		private const double StepMaxLiftAccel = 30.0;

		// An upright suit is held to its standing direction by this capped spring.
		private const double RightingSpring = 10.0;
		/// <summary>
		/// Righting acceleration is 10·aim − 6·ω, capped at 6 rad/s². Critical damping for this
		/// spring would be 2·sqrt(10) ≈ 6.3, so the suit settles with slight overshoot.
		/// </summary>
		private const double RightingDamping = 6.0;
		private const double RightingMaxAngularAccel = 6.0;

		// Past this lean the astronaut is getting up rather than standing.
		public const double GetUpTiltRad = 0.05;

		// Getting up: the turn toward upright, its spin cap, its gain and its torque cap.
		private const double GetUpSpinRate = 3.0;
		private const double GetUpSpinGain = 4.0;
		private const double GetUpMaxAngularAccel = 60.0;
		// Getting up lifts the body toward the height its lean needs over the support.
		private const double GetUpLiftGain = 10.0;
		private const double GetUpMaxLiftAccel = 60.0;

		// Walking speed is capped at the speed that crests a hill of this radius: sqrt(g·R).
		private const double WalkCrestRadiusMetres = 40.0;

		// An airborne astronaut who moves in the direction opposing their facing does not reverse
		// instantly: the input must persist this long before the sprite flips, so a quick flick of
		// the lateral axis keeps the same facing while a deliberate sustained reverse does not.
		public const double AirFacingFlipDelaySeconds = 0.8;

		// Riding an awake craft's deck: its spin, the suit's speed relative to it and the
		// craft's height over its own ground must stay under these.
		private const double RideMaxDeckAngularSpeed = 0.6;
		private const double RideMaxRelativeSpeedMps = 2.5;
		private const double RideLandedMarginMetres = 0.6;

		// How far below a riding deck the feet may sit and still ride it.
		private const double RideMaxFeetBelowDeckMetres = 0.3;

		// Within this height of the support, on a world with at least this gravity, the
		// astronaut hops rather than flies.
		private const double HopMaxHeightMetres = 10.0;
		private const double HopMinGravity = 1.0;

		private const double JumpReachMetres = 0.6;
		private const double JumpMaxFallSpeedMps = 1.5;
		private const double JumpRisingShare = 0.5;
		private const double TakeOffShare = 0.7;
		private const double MinTakeOffSpeedMps = 0.5;
		private const double TakeOffMaxLeanRad = 0.35;
		private const double RunCadenceExponent = 0.47;
		private const double RunTurnSeconds = 0.1;
		/// <summary>
		/// Measured from the radial: cos 0.87 ≈ 0.645.
		/// </summary>
		private const double MaxWalkSlopeRad = 0.87;
		private const double OverloadedWalkFactor = 0.3;
		private const double JumpMaxRiseShare = 1.5;

		// The steepest support normal, away from the radial, that still counts as standing.
		private const double MaxStandingDeckTilt = 0.5;

		public static bool IsWalkingOnGround(WorldState world, Vessel vessel)
		{
			return IsWalkingOnGround(world, vessel, out _, out _);
		}

		/// <summary>Whether this vessel's grounded-pose translation uses boot movement rather than surface-screen RCS.</summary>
		public static bool UsesFootControls(WorldState world, Vessel vessel)
		{
			return FootingOf(world, vessel, out _, out _, out _) != AstronautFooting.None;
		}

		public static AstronautFooting FootingOf(WorldState world, Vessel vessel, out Vec2D supportVelocity,
			out Vec2D supportNormal, out Vessel supportDeck)
		{
			return FootingOf(world, vessel, out supportVelocity, out supportNormal, out supportDeck, out _);
		}

		public static AstronautFooting FootingOf(WorldState world, Vessel vessel, out Vec2D supportVelocity,
			out Vec2D supportNormal, out Vessel supportDeck, out Vec2D surfaceNormal)
		{
			double feet = SuitFeetClearance(world, vessel, out supportVelocity, out supportNormal,
				out supportDeck, out surfaceNormal);
			// Taking off overrides the clearance test, so a suit leaving its support within 0.35 m
			// reads as hopping or None, never grounded.
			if (feet < GroundedClearanceMetres && !TakingOff(vessel, supportVelocity, supportNormal, surfaceNormal))
				return AstronautFooting.Grounded;
			if (feet < HopMaxHeightMetres && LocalGravity(vessel) >= HopMinGravity && !OverOpenWater(vessel))
				return AstronautFooting.Hopping;
			return AstronautFooting.None;
		}

		public static bool IsWalkingOnGround(WorldState world, Vessel vessel, out Vec2D supportVelocity,
			out Vec2D supportNormal)
		{
			return IsWalkingOnGround(world, vessel, out supportVelocity, out supportNormal, out _);
		}

		public static bool IsWalkingOnGround(WorldState world, Vessel vessel, out Vec2D supportVelocity,
			out Vec2D supportNormal, out Vessel supportDeck)
		{
			double feet = SuitFeetClearance(world, vessel, out supportVelocity, out supportNormal,
				out supportDeck, out _);
			// Unlike FootingOf, this ignores taking off: it is true whenever the feet are within
			// clearance.
			return feet < GroundedClearanceMetres;
		}

		private static double SuitFeetClearance(WorldState world, Vessel vessel,
			out Vec2D supportVelocity, out Vec2D supportNormal, out Vessel supportDeck, out Vec2D surfaceNormal)
		{
			supportVelocity = Vec2D.Zero;
			supportNormal = Vec2D.Zero;
			surfaceNormal = Vec2D.Zero;
			supportDeck = null;
			// Non-astronauts, dead suits and suits on a ladder get MaxValue, so they are never
			// grounded, hopping or able to jump.
			if (vessel.Kind != VesselKind.Astronaut)
				return double.MaxValue;
			var suit = vessel.State.Astronaut;
			if (suit == null || suit.IsDead || suit.LadderVesselId != null)
				return double.MaxValue;
			return FeetClearance(
				world, vessel, out supportVelocity, out supportNormal, out supportDeck, out surfaceNormal);
		}

		/// <summary>The walkable face's normal, falling back to the standing direction.</summary>
		private static Vec2D ContactNormal(Vessel vessel, Vec2D supportNormal, Vec2D surfaceNormal)
		{
			return WalkableFace(vessel, surfaceNormal) ?? StandingUp(vessel, supportNormal);
		}

		private static Vec2D? WalkableFace(Vessel vessel, Vec2D surfaceNormal)
		{
			if (surfaceNormal.LengthSquared <= 0.0)
				return null;
			var cameraUp = vessel.State.Position / vessel.State.Position.Length;
			return surfaceNormal.Dot(cameraUp) >= Math.Cos(MaxWalkSlopeRad) ? surfaceNormal : null;
		}

		/// <summary>
		/// Whether the suit is leaving its support. This needs all three: the suit moves off the
		/// support faster than the take-off floor, it is upright, and its speed along the walkable
		/// face's normal is a good share of a jump's.
		/// </summary>
		private static bool TakingOff(Vessel vessel, Vec2D supportVelocity, Vec2D supportNormal,
			Vec2D surfaceNormal)
		{
			var state = vessel.State;
			var relative = state.Velocity - supportVelocity;
			// 0.25 is 0.5 m/s squared: slower relative motion is never a take-off.
			if (relative.LengthSquared <= 0.25)
				return false;
			// This lean is measured from the radial, not from the support's normal.
			if (Math.Abs(Angles.WrapPi(
				EvaResolver.AngleWithNoseAlong(state.Position / state.Position.Length) - state.Angle)) > 0.35)
				return false;
			var contact = StandingUp(vessel, supportNormal);
			var walk = WalkableFace(vessel, surfaceNormal) ?? contact;
			var takeOff = relative.Dot(walk);
			// On flat Earth ground the walk normal and the jump direction are both radial, so the
			// threshold is max(0.5, 0.7·4) = 2.8 m/s.
			return takeOff > 0.5 && takeOff > TakeOffShare * JumpSpeed(vessel) * JumpDirection(vessel, contact).Dot(walk);
		}

		private static double LocalGravity(Vessel vessel)
		{
			double radius = vessel.State.Position.Length;
			// At the body's centre gravity reads zero.
			return radius > 1e-6 ? vessel.PrimaryBody.Mu / (radius * radius) : 0.0;
		}

		/// <summary>
		/// Whether the feet are over open water: the planet has an ocean at this longitude and the
		/// suit's bottom is below the sea level plus the wave envelope.
		/// </summary>
		private static bool OverOpenWater(Vessel vessel)
		{
			CelestialBody body = vessel.PrimaryBody;
			Water water = body.Water;
			if (water == null)
				return false;

			Vec2D position = vessel.State.Position;
			if (!body.IsOceanAt(Math.Atan2(position.Y, position.X)))
				return false;

			// The suit's bottom is its centre radius less the contact half-height.
			return position.Length - SurfaceContactResolver.EffectiveContactHalfHeight(vessel)
				< body.Radius + water.SeaLevel + water.WaveEnvelopeMetres;
		}

		/// <summary>Standing on a support with a real heading error to close: the astronaut is getting up.</summary>
		public static bool IsGettingUp(WorldState world, Vessel vessel)
		{
			var walking = IsWalkingOnGround(world, vessel, out _, out var normal);
			// Only on a support; an airborne lean is not getting up.
			return walking && Math.Abs(StandingError(vessel, normal)) > GetUpTiltRad;
		}

		/// <summary>The structure's standing direction when there is one, else the surface's.</summary>
		private static Vec2D StandingUp(Vessel vessel, Vec2D supportNormal)
		{
			return supportNormal.LengthSquared > 0.0
				? supportNormal
				: SurfaceContactResolver.SurfaceNormalAt(vessel.PrimaryBody, vessel.State.Position, vessel.Width);
		}

		private static double StandingError(Vessel vessel, Vec2D supportNormal)
		{
			return Angles.WrapPi(
				EvaResolver.AngleWithNoseAlong(StandingUp(vessel, supportNormal)) - vessel.State.Angle);
		}

		/// <summary>
		/// Whether the astronaut's standing pose belongs on screen: grounded this tick, or asleep and alive.
		/// </summary>
		public static bool IsStandingPose(Vessel vessel, AstronautRuntimeState suit)
		{
			// && binds tighter: grounded, or both asleep and alive.
			return suit.GroundedThisTick || vessel.Sleeping && !suit.IsDead;
		}

		/// <summary>
		/// Called by the tick for every astronaut under live physics: accumulates the suit's own contribution
		/// into the shared force and torque accumulators.
		/// </summary>
		public static void Accumulate(
			WorldState world, Vessel vessel, ControlInput input, bool grounded, double dt, double mass, double inertia,
			ref Vec2D totalForce, ref double totalTorque, Vec2D supportVelocity = default,
			Vec2D supportNormal = default, Vessel supportDeck = null, bool hopping = false,
			Vec2D surfaceNormal = default)
		{
			if (vessel.Kind != VesselKind.Astronaut)
				return;
			var suit = vessel.State.Astronaut;
			if (suit == null)
				return;

			// Set before the early returns, so a dead suit is never grounded.
			suit.GroundedThisTick = grounded && !suit.IsDead;
			// The later steps divide by dt, so a non-positive dt contributes nothing and clears
			// the air timer.
			if (suit.IsDead || dt <= 0.0)
			{
				suit.AirReverseHoldSeconds = 0.0;
				return;
			}

			if (!grounded)
			{
				// On a ladder the ladder carries the astronaut and owns the facing.
				if (suit.LadderVesselId != null)
					return;
				// Just over the support, hopping keeps walking control.
				if (hopping)
				{
					AccumulateHop(
						world, vessel, suit, input, dt, mass, inertia, supportVelocity,
						ref totalForce, ref totalTorque);
					return;
				}
				// Free flight points toward the most recent intentional air choice: pressing
				// the opposite lateral direction while already aimed away never flips immediately.
				UpdateAirFacing(suit, input.RcsTranslateX, dt);
				return;
			}
			// Once grounded, a pending air reversal is dropped.
			suit.AirReverseHoldSeconds = 0.0;

			var state = vessel.State;
			// Lateral translation and rotation together drive the boots along the ground.
			double drive = Math.Clamp(input.RcsTranslateX + input.Rotation, -1.0, 1.0);
			state.WheelDriveActive = true;
			var position = state.Position;
			// "Up" is the standing direction: the structure's when one carries the suit, else the world's.
			var up = StandingUp(vessel, supportNormal);
			// The walking lane is the walkable face's tangent, toward the screen's right.
			var walk = ScreenRightTangent(
				WalkableFace(vessel, surfaceNormal) ?? up, input.RcsScreenRotation);
			var aim = Angles.WrapPi(EvaResolver.AngleWithNoseAlong(up) - state.Angle);
			// Any lean turns the suit back upright.
			bool turning = Math.Abs(aim) > GetUpTiltRad;
			// Leaning past the suit's own diagonal, the feet cannot bear the astronaut: the stick
			// does nothing and the body is lifted while it turns.
			bool prone = Math.Abs(aim)
				> Math.Atan2(vessel.Width, vessel.Height);
			double stick = prone ? 0.0 : drive;
			// Getting up counts as driving even with the stick idle.
			state.WheelDriving = turning || Math.Abs(stick) > 0.001;
			// Speed relative to the support, so a moving deck's own motion is not walked against.
			double along = (state.Velocity - supportVelocity).Dot(walk);
			double targetAlong = stick * MoveSpeed(world, vessel);

			// Walking on a deck pushes against the deck's mass too.
			double contactHalfHeight = SurfaceContactResolver.EffectiveContactHalfHeight(vessel);
			// The base of the suit along the standing direction; the deck's inverse mass and the
			// reaction are both taken there.
			var contactPoint = position - up * contactHalfHeight;
			double deckToWorld = supportDeck != null
				? WheelDecks.InverseMassAlong(supportDeck, contactPoint, walk)
				: 0.0;
			// Pushing a deck shares the push with its mass: a 100 kg suit on a deck with 0.01 per
			// kg of inverse mass along the lane has 1 / (0.01 + 0.01) = 50 kg of effective mass.
			double effectiveMass = deckToWorld > 0.0
				? 1.0 / (1.0 / mass + deckToWorld)
				: mass;

			// Braking and reversing get more grip; turning round at a run or above walking pace
			// gets enough to reach full run speed within RunTurnSeconds.
			bool reversing = targetAlong * along < 0.0 || Math.Abs(targetAlong) < Math.Abs(along);
			double accelerate = mass * GroundAccel(vessel) * (reversing ? 1.5 : 1.0);
			// Turning round at a run or above 1.8 m/s raises the grip to at least mass·8/0.1, 80
			// m/s², enough to undo 8 m/s within RunTurnSeconds.
			if (targetAlong * along < 0.0
				&& (state.Throttle >= 0.5 || Math.Abs(along) > 1.8))
				accelerate = Math.Max(accelerate, mass * 8.0 / RunTurnSeconds);
			double driveForce = Math.Clamp(effectiveMass * ((targetAlong - along) / dt), -accelerate, accelerate);
			totalForce = totalForce + walk * driveForce;
			if (deckToWorld > 0.0)
			{
				// The equal and opposite impulse goes to the deck.
				WheelDecks.ApplyReaction(supportDeck, contactPoint, -(walk * driveForce) * dt);
			}

			// Walking into a step climbs it.
			if (Math.Abs(stick) > 0.001)
				totalForce = totalForce
					+ up * (mass * StepUpAccel(world, vessel, up, walk * Math.Sign(stick),
						(state.Velocity - supportVelocity).Dot(up), Math.Abs(along), dt));

			if (turning)
			{
				// Getting up: spin toward upright at a capped rate.
				double catchSpin = Math.Clamp(GetUpSpinGain * aim, -GetUpSpinRate, GetUpSpinRate);
				// The spin target is 4·aim, capped at 3 rad/s, which binds past 0.75 rad of lean;
				// the torque closes the spin gap in one tick, capped at 60 rad/s².
				totalTorque = totalTorque
					+ inertia * Math.Clamp((catchSpin - state.AngularVelocity) / dt,
						-GetUpMaxAngularAccel, GetUpMaxAngularAccel);
				// Prone, the body is lifted clear of the support while it turns.
				if (prone)
				{
					double liftAccel = GetUpLiftAccel(
						world, vessel, aim, catchSpin, (state.Velocity - supportVelocity).Dot(up), dt);
					totalForce = totalForce + up * (mass * liftAccel);
				}
			}
			else
			{
				// Upright: a capped spring holds the suit to the standing direction.
				totalTorque = totalTorque + inertia * Math.Clamp(
					RightingSpring * aim - RightingDamping * state.AngularVelocity,
					-RightingMaxAngularAccel, RightingMaxAngularAccel);
			}
			// The facing follows the walking direction.
			if (Math.Abs(stick) > 0.001)
				suit.WalkFacing = stick >= 0.0 ? 1.0 : -1.0;

			// Footsteps advance with the ground speed.
			double speed = Math.Abs(along);
			suit.WalkPhaseM += speed * dt * GaitScale(speed);
		}

		private static void AccumulateHop(
			WorldState world, Vessel vessel, AstronautRuntimeState suit, ControlInput input, double dt,
			double mass, double inertia, Vec2D supportVelocity,
			ref Vec2D totalForce, ref double totalTorque)
		{
			suit.AirReverseHoldSeconds = 0.0;

			var state = vessel.State;
			// A hop stands on the radial, not on the support's normal.
			var up = state.Position / state.Position.Length;
			// The radial tangent toward the screen's right.
			var walk = ScreenRightTangent(up, input.RcsScreenRotation);
			double along = (state.Velocity - supportVelocity).Dot(walk);
			// While yawing on RCS, rotation input stops driving the suit and the righting below is
			// skipped.
			bool firingRcs = state.RcsEnabled && Math.Abs(input.RcsYaw) > 0.001;
			double drive = Math.Clamp(
				input.RcsTranslateX + (firingRcs ? 0.0 : input.Rotation), -1.0, 1.0);
			if (Math.Abs(drive) > 0.001)
			{
				double targetAlong = drive * MoveSpeed(world, vessel);
				double toward = targetAlong - along;
				// A hop never brakes: already past the target speed in its direction, no force is
				// applied.
				if (toward * targetAlong > 0.0)
				{
					// Only accelerating toward the target, with less grip than on the ground.
					double accelerate = mass * GroundAccel(vessel) * 0.6;
					totalForce = totalForce
						+ walk * Math.Clamp(mass * toward / dt, -accelerate, accelerate);
				}
				suit.WalkFacing = drive >= 0.0 ? 1.0 : -1.0;
			}
			suit.WalkPhaseM += Math.Abs(along) * dt * GaitScale(Math.Abs(along));
			if (firingRcs)
				return;

			// Unless the RCS is turning the suit, it is held upright over the radial.
			double aim = Angles.WrapPi(EvaResolver.AngleWithNoseAlong(up) - state.Angle);
			totalTorque = totalTorque + inertia * Math.Clamp(
				RightingSpring * aim - RightingDamping * state.AngularVelocity,
				-RightingMaxAngularAccel, RightingMaxAngularAccel);
		}

		/// <summary>
		/// The tangent to the standing direction that points toward the screen's right for the
		/// given screen rotation.
		/// </summary>
		private static Vec2D ScreenRightTangent(Vec2D up, double screenRotation)
		{
			var right = new Vec2D(up.Y, -up.X);
			var forward = new Vec2D(Math.Cos(screenRotation), Math.Sin(screenRotation));
			// right is up turned a quarter turn clockwise; flipping it to agree with the screen's
			// forward axis keeps screen-right input walking screen-right on any side of the
			// planet.
			return right.Dot(forward) >= 0.0 ? right : -right;
		}

		/// <summary>
		/// The footstep rate scale: one up to walking pace, then falling off with speed so a run
		/// takes longer strides.
		/// </summary>
		private static double GaitScale(double speed)
		{
			if (speed <= 1.8)
				return 1.0;
			// Above 1.8 m/s the phase rate is 1.8^0.53·speed^0.47; at 7.2 m/s the scale is
			// 0.25^0.53 ≈ 0.48, so the phase gains about 3.5 m a second rather than 7.2.
			return Math.Pow(1.8 / speed, 1.0 - RunCadenceExponent);
		}

		/// <summary>
		/// Walking and jump speed scale for the local gravity: the fourth root of its ratio to
		/// Earth's, or of the inverse ratio above it; zero for no, negative or non-finite gravity.
		/// </summary>
		public static double GravitySpeedMultiplier(Vessel vessel)
		{
			return GravitySpeedMultiplier(LocalGravity(vessel));
		}

		private static double GravitySpeedMultiplier(double gravity)
		{
			const double EarthGravityMps2 = 9.80665;

			double ratio = gravity / EarthGravityMps2;
			// The negated test also turns NaN into zero.
			if (!(ratio > 0.0) || double.IsInfinity(ratio))
				return 0.0;
			// The Moon's 1.62 m/s² gives 0.64 and twice Earth's gravity gives 0.84; the result
			// never exceeds one.
			return Math.Sqrt(Math.Sqrt(ratio <= 1.0 ? ratio : 1.0 / ratio));
		}

		/// <summary>
		/// Target ground speed: walking pace, rising toward a run with the throttle. It is scaled
		/// for gravity and capped at the hill-cresting speed. Overloaded, the astronaut moves at a
		/// fraction of walking pace.
		/// </summary>
		public static double MoveSpeed(WorldState world, Vessel vessel)
		{
			const double WalkSpeedMps = 1.8;
			const double RunSpeedGainMps = 6.2;

			double gravity = LocalGravity(vessel);
			double multiplier = GravitySpeedMultiplier(gravity);
			// Overloaded, the throttle is ignored: 0.3·1.8 ≈ 0.54 m/s on Earth.
			if (SuitInventory.Overloaded(world, vessel))
				return OverloadedWalkFactor * Math.Min(
					WalkSpeedMps * multiplier, Math.Sqrt(gravity * WalkCrestRadiusMetres));
			double throttle = Math.Clamp(vessel.State.Throttle, 0.0, 1.0);
			// On Earth at full throttle, (1.8 + 6.2)·1 = 8 m/s, well under the crest cap
			// sqrt(9.81·40) ≈ 19.8. At 0.1 m/s² the cap binds: 8·0.32 ≈ 2.5 gives way to sqrt(4) =
			// 2 m/s.
			return Math.Min(
				(WalkSpeedMps + throttle * RunSpeedGainMps) * multiplier,
				Math.Sqrt(gravity * WalkCrestRadiusMetres));
		}

		/// <summary>
		/// Ground acceleration: scaled with gravity within limits, and raised with the throttle.
		/// </summary>
		private static double GroundAccel(Vessel vessel)
		{
			const double ResponsivenessPerG = 1.4;
			const double MinAccel = 5.0;
			const double MaxAccel = 10.0;
			const double ThrottleResponsivenessGain = 0.5;

			double gravity = LocalGravity(vessel);
			double throttle = Math.Clamp(vessel.State.Throttle, 0.0, 1.0);
			// On Earth 1.4·9.81 clamps to 10, or 15 at full throttle; on the Moon it clamps up to
			// 5.
			return Math.Clamp(ResponsivenessPerG * gravity, MinAccel, MaxAccel)
				* (1.0 + ThrottleResponsivenessGain * throttle);
		}

		/// <summary>
		/// The lift while getting up has three parts. The first follows the rest height's change
		/// with the turn. The second closes the gap between the rest height for this lean and the
		/// current height. The third carries the body's weight.
		/// </summary>
		private static double GetUpLiftAccel(
			WorldState world, Vessel vessel, double lean, double spin, double normalSpeed, double dt)
		{
			double half = vessel.Height * 0.5;
			double width = vessel.Width * 0.5;
			double cos = Math.Cos(lean);
			double sin = Math.Sin(lean);
			double height = FeetClearance(
				world, vessel, out _, out _, out _) + SurfaceContactResolver.EffectiveContactHalfHeight(vessel);
			// The centre's height over the support for a box of half-height half and half-width
			// width leaning by lean. For a 0.6 by 1.8 m suit at 0.5 rad: 0.9·0.878 + 0.3·0.479 ≈
			// 0.93 m, against 0.9 m upright and 0.3 m on its side.
			double restHeight = half * Math.Abs(cos) + width * Math.Abs(sin);
			// The rate of the rest height per radian of lean. The body spins toward upright at
			// spin, so the lean closes at that rate and the height follows at
			// -restHeightRate·spin.
			double restHeightRate = -half * sin * Math.Sign(cos) + width * cos * Math.Sign(sin);
			double target = -restHeightRate * spin + GetUpLiftGain * (restHeight - height);
			var radial = vessel.State.Position;
			double r = radial.Length;
			double g = vessel.PrimaryBody.Mu / (r * r);
			// Adding g carries the weight, so the clamp bounds the whole lift; on Earth the ±60
			// cap leaves about 50 m/s² of net upward acceleration.
			return Math.Clamp((target - normalSpeed) / dt + g, -GetUpMaxLiftAccel, GetUpMaxLiftAccel);
		}

		/// <summary>
		/// The lift that climbs a step in the walking direction. A hull face is read a stride ahead
		/// of the boots. It counts when it is level enough and its rise over the feet lies within
		/// the step-up range.
		/// </summary>
		private static double StepUpAccel(
			WorldState world, Vessel vessel, Vec2D up, Vec2D walkDir, double normalSpeed, double walkSpeed,
			double dt)
		{
			var radial = vessel.State.Position;
			var bootRing = radial - up * SurfaceContactResolver.EffectiveContactHalfHeight(vessel); // the contact, not the astronaut's centre
			// A stride ahead of the boots in the walking direction, further at a run.
			var reach = bootRing
				+ walkDir * (vessel.Width * 2.0 * BootHalfSpanOfWidth
					+ Math.Max(0.0, walkSpeed - 1.8) * StepLookaheadSeconds);
			var reachLength = reach.Length;
			if (reachLength <= 1e-6)
				return 0.0;
			var dir = reach / reachLength;
			double face = StepHullTopAlongRay(
				world, vessel, dir, reachLength + MaxStepUpMetres + vessel.Height,
				out var faceNormal);
			// Zero means no hull lies along the ray; a face tilted more than 0.5 rad from the
			// standing direction is not climbed.
			if (face <= 0.0 || faceNormal.Dot(up) < Math.Cos(MaxStandingDeckTilt))
				return 0.0;

			double climb = (dir * face - bootRing).Dot(up);
			// climb is measured from the contact point and the feet clearance is the gap below it,
			// so their sum is the face's rise over the current support. Only a rise above 0.05 m
			// and up to 0.3 m is climbed.
			double clearance = climb + FeetClearance(world, vessel, out _, out _, out _);
			if (clearance <= MinStepRiseMetres || clearance > MaxStepUpMetres)
				return 0.0;

			double r = radial.Length;
			double g = vessel.PrimaryBody.Mu / (r * r);
			// The climb aims to rise just over the step.
			double target = climb + StepClearanceMetres;
			return Math.Clamp(
				(Math.Sign(target) * Math.Sqrt(2.0 * g * Math.Abs(target)) - normalSpeed) / dt + g,
				0.0, StepMaxLiftAccel);
		}

		/// <summary>
		/// The highest hull support along a ray among the vessels near it, with that support's
		/// normal. An awake hull counts only while it is slow, moves with the suit and sits near its
		/// ground. Returns zero where no hull is found.
		/// </summary>
		private static double StepHullTopAlongRay(
			WorldState world, Vessel suit, Vec2D dir, double referenceR, out Vec2D normal)
		{
			normal = Vec2D.Zero;
			byte suitGroups = VesselCollisionGeometry.UnionCollisionGroups(suit.Blueprint);
			byte mask = suitGroups != 0 ? suitGroups : byte.MaxValue;
			var direction = Math.Atan2(dir.Y, dir.X);
			double suitExtent = suit.Width + suit.Height;
			double top = 0.0;
			var vessels = world.Vessels;
			for (int i = 0; i < vessels.Count; i++)
			{
				var ground = vessels[i];
				if (ground == suit || ground.Ghost || ground.Kind == VesselKind.Astronaut
					|| ground.PrimaryBody != suit.PrimaryBody
					|| !VesselKindPolicy.ParticipatesInVesselContact(ground))
					continue;
				var state = ground.State;
				var center = state.Position;
				var centerR = center.Length;
				if (centerR <= 1e-6 || !double.IsFinite(centerR))
					continue;
				double geometryReach = VesselCollisionGeometry.BoundingRadius(ground);
				double angle = Math.Atan2(center.Y, center.X);
				// Angle times radius approximates the distance along the ray's circle; a hull
				// whose bounding radius plus the suit's width and height cannot reach the ray is
				// skipped.
				if (Math.Abs(Angles.WrapPi(direction - angle)) * referenceR
					> geometryReach + suitExtent)
					continue;
				if (!ground.Sleeping)
				{
					// An awake hull must be slow, move with the suit and sit near its ground.
					if (Math.Abs(state.AngularVelocity) > RideMaxDeckAngularSpeed)
						continue;
					var relative = suit.State.Velocity - state.Velocity;
					if (relative.Length > RideMaxRelativeSpeedMps
						|| centerR - SurfaceContactResolver.SolidSurfaceRadiusAt(world, ground, angle)
							> geometryReach + RideLandedMarginMetres)
						continue;
				}
				if (OrbitalContactResolver.IsPairSuppressed(world, suit.Id, ground.Id))
					continue;
				double supportAlong = SurfaceContactResolver.HullSupportAlongRay(
					ground, dir, referenceR, mask, out var hullNormal);
				// Only a strictly higher top replaces the previous one.
				if (supportAlong <= top)
					continue;
				top = supportAlong;
				normal = hullNormal;
			}
			return top;
		}

		private static void UpdateAirFacing(AstronautRuntimeState suit, double lateralInput, double dt)
		{
			int requestedSign = Math.Sign(lateralInput);
			// The hold builds only while the opposite direction is held; releasing it or pressing
			// the facing direction restarts the count.
			if (requestedSign == 0 || requestedSign == Math.Sign(suit.WalkFacing))
			{
				suit.AirReverseHoldSeconds = 0.0;
				return;
			}

			suit.AirReverseHoldSeconds += dt;
			if (suit.AirReverseHoldSeconds < AirFacingFlipDelaySeconds)
				return;

			suit.WalkFacing = requestedSign;
			suit.AirReverseHoldSeconds = 0.0;
		}

		public static bool TryJump(WorldState world, Vessel vessel)
		{
			if (!CanJump(world, vessel, out var direction, out var separation, out var contact, out var supportVelocity))
				return false;

			var state = vessel.State;
			double speed = JumpSpeed(vessel);
			// The jump adds to the support's motion along the jump direction.
			var velocity = state.Velocity + direction * (speed - separation);
			var standingUp = state.Position / state.Position.Length;
			// Rising faster than this share of the jump speed, the excess is taken out along the
			// contact's tangent.
			double desiredAscent = (velocity - supportVelocity).Dot(standingUp) - JumpMaxRiseShare * speed;
			if (desiredAscent > 0.0)
			{
				var ascent = new Vec2D(contact.Y, -contact.X);
				if (ascent.Dot(standingUp) < 0.0)
					ascent = -ascent;
				double allowed = ascent.Dot(standingUp);
				if (allowed > 1e-6)
				{
					double canSpend = Math.Max(0.0, (velocity - supportVelocity).Dot(ascent));
					velocity -= ascent * Math.Min(canSpend, desiredAscent / allowed);
				}
			}
			state.Velocity = velocity;
			// The jump leaves the rails.
			vessel.Rails = null;
			SleepResolver.WakeFromContact(vessel);
			return true;
		}

		public static bool CanJump(WorldState world, Vessel vessel)
		{
			return CanJump(
				world, vessel, out _, out _, out _, out _);
		}

		/// <summary>
		/// The separation the timing window tests and the standing support's velocity — the boots'
		/// motion the jump adds to — come from the same reads.
		/// </summary>
		private static bool CanJump(
			WorldState world, Vessel vessel, out Vec2D direction, out double separation,
			out Vec2D contact, out Vec2D supportVelocity)
		{
			direction = Vec2D.Zero;
			separation = 0.0;
			contact = Vec2D.Zero;
			double feet = SuitFeetClearance(
				world, vessel, out supportVelocity, out var supportNormal, out _, out var surfaceNormal);
			// 0.6 m reaches above the 0.35 m grounded clearance, so a press just after leaving the
			// ground still jumps.
			if (feet >= JumpReachMetres)
				return false;
			if (SuitInventory.Overloaded(world, vessel))
				return false;

			contact = ContactNormal(vessel, supportNormal, surfaceNormal);
			separation = (vessel.State.Velocity - supportVelocity).Dot(contact);
			// No jump while falling onto the support too fast, or while already leaving it.
			if (separation < -JumpMaxFallSpeedMps)
				return false;
			// Grounded, a suit already leaving at up to half the jump speed may still jump; above
			// grounded clearance, any separation blocks it.
			if (separation > (feet < GroundedClearanceMetres ? 0.5 * JumpSpeed(vessel) : 0.0))
				return false;

			direction = JumpDirection(vessel, supportNormal);
			return true;
		}

		/// <summary>
		/// Halfway between the standing direction and the radial, or the radial when they cancel.
		/// </summary>
		private static Vec2D JumpDirection(Vessel vessel, Vec2D supportNormal)
		{
			var state = vessel.State;
			var inward = state.Position / state.Position.Length;
			var up = StandingUp(vessel, supportNormal);
			var sum = up + inward;
			double length = sum.Length;
			// When the standing direction opposes the radial the sum vanishes and the radial is
			// used.
			return length > 1e-9 ? sum / length : inward;
		}

		/// <summary>
		/// Jump speed: a fixed speed scaled for gravity, capped at what rises a fixed height; with
		/// no gravity, the full fixed speed.
		/// </summary>
		public static double JumpSpeed(Vessel vessel)
		{
			const double BaseJumpSpeedMps = 4.0;
			const double EarthArrivalMetres = 5.0;

			double localGravity = LocalGravity(vessel);
			// The multiplier is at most one, so the base speed is never exceeded. On Earth min(4,
			// sqrt(98)) = 4; at 0.1 m/s² the height cap gives 1 m/s instead of 1.27.
			return localGravity <= 0.0
				? BaseJumpSpeedMps
				: Math.Min(BaseJumpSpeedMps * GravitySpeedMultiplier(localGravity),
					Math.Sqrt(2.0 * localGravity * EarthArrivalMetres));
		}

		public static void RecordJetpackDuty(Vessel vessel)
		{
			var suit = vessel.State.Astronaut;
			if (suit == null)
				return;

			double duty = 0.0;
			// The largest nozzle intensity over all groups; another call in the same tick can only
			// raise the recorded duty.
			foreach (var nozzleGroup in vessel.State.RcsNozzleIntensity.Values)
			for (int i = 0; i < nozzleGroup.Count; i++)
			{
				if (nozzleGroup[i] > duty)
					duty = nozzleGroup[i];
			}
			if (duty > suit.JetpackDutyThisTick)
				suit.JetpackDutyThisTick = duty;
		}

		/// <summary>
		/// Clearance of the feet over the support under the boots. The support is the highest of
		/// the surface, a placed structure and a craft's deck, read under the centre and under each
		/// boot. A large value means there is no support underfoot.
		/// </summary>
		private static double FeetClearance(
			WorldState world, Vessel vessel, out Vec2D supportVelocity, out Vec2D supportNormal,
			out Vessel supportDeck)
		{
			return FeetClearance(
				world, vessel, out supportVelocity, out supportNormal, out supportDeck, out _);
		}

		private static double FeetClearance(
			WorldState world, Vessel vessel, out Vec2D supportVelocity, out Vec2D supportNormal,
			out Vessel supportDeck, out Vec2D surfaceNormal)
		{
			supportVelocity = Vec2D.Zero;
			supportNormal = Vec2D.Zero;
			surfaceNormal = Vec2D.Zero;
			supportDeck = null;
			var radial = vessel.State.Position;
			double r = radial.Length;
			// A degenerate position or an interstellar suit has no support.
			if (r <= 1e-6 || !double.IsFinite(r))
				return double.MaxValue;
			if (world.Galaxy.IsInterstellar(vessel.Id))
				return double.MaxValue;

			double theta = Math.Atan2(radial.Y, radial.X);
			// The ground or structure under the centre.
			double footingRadius = SurfaceContactResolver.SupportRadiusAt(world, vessel, theta, r);
			var columnDir = radial / r;
			
			surfaceNormal = SurfaceContactResolver.StructureSupportNormalAt(world, vessel, theta, footingRadius);
			supportNormal = StandingNormal(surfaceNormal, columnDir);

			// A craft's deck under the centre wins when it is higher.
			var parkedDecks = SurfaceContactResolver.CollectParkedDeckVessels(world, vessel);
			double half = SurfaceContactResolver.EffectiveContactHalfHeight(vessel);
			double deck = HullDeckUnder(
				world, vessel, parkedDecks, radial, r, theta, half,
				out var deckVelocity, out var deckNormal, out var deckBody);
			// Only a strictly higher deck wins; on a tie the centre's ground stays.
			if (deck > footingRadius)
			{
				footingRadius = deck;
				supportVelocity = deckVelocity;
				surfaceNormal = deckNormal;
				supportNormal = StandingNormal(deckNormal, columnDir);
				supportDeck = deckBody;
			}
			double centre = footingRadius;
			// Each boot's lane: a deck counts when it is a step higher than under the centre, and
			// the ground when the feet are not too far below it.
			double laneHalf = vessel.Width * BootHalfSpanOfWidth / r;
			const double LaneTolerance = 0.3;
			// NaN until each boot's ground is read; the loop sets both.
			double[] laneGround = { double.NaN, double.NaN };
			for (int i = -1; i <= 1; i += 2)
			{
				double lane = theta + i * laneHalf;
				var laneDir = new Vec2D(Math.Cos(lane), Math.Sin(lane));
				double laneDeck = HullDeckUnder(
					world, vessel, parkedDecks, laneDir * r, r, lane, half,
					out var laneDeckVelocity, out var laneDeckNormal, out var laneBody);
				// A boot's deck must beat the support found so far and stand at least 0.12 m above
				// the centre's support, so a low edge under one boot does not take over.
				if (laneDeck > footingRadius
					&& laneDeck >= centre + BootStepMarginMetres)
				{
					footingRadius = laneDeck;
					supportVelocity = laneDeckVelocity;
					surfaceNormal = laneDeckNormal;
					supportNormal = StandingNormal(laneDeckNormal, laneDir);
					supportDeck = laneBody;
				}
				double lanePlane = SurfaceContactResolver.SupportRadiusAt(world, vessel, lane, r);
				if (i < 0)
					laneGround[0] = lanePlane;
				else
					laneGround[1] = lanePlane;
				// Ground under a boot counts only when the feet are at most 0.3 m below it, so
				// ground rising well above the feet beside the suit does not become its support.
				if (lanePlane > footingRadius && r - lanePlane - half >= -LaneTolerance)
				{
					footingRadius = lanePlane;
					// Ground under a boot has no velocity and drops any deck picked before it.
					supportVelocity = Vec2D.Zero;
					surfaceNormal = SurfaceContactResolver.StructureSupportNormalAt(world, vessel, lane, lanePlane);
					supportNormal = StandingNormal(surfaceNormal, laneDir);
					supportDeck = null;
				}
			}
			// Carved ground gives a normal only when no deck and no structure supplied one and
			// carved ground lies within the suit's bounding radius.
			if (supportDeck == null && surfaceNormal.LengthSquared <= 0.0
				&& SurfaceContactResolver.CarvedGroundWithin(
					vessel, VesselCollisionGeometry.BoundingRadius(vessel)))
			{
				supportNormal = DugGroundStandingNormal(
					theta, laneHalf, r - half, laneGround[0], laneGround[1]);
			}
			// Negative when the support sits above the feet.
			return r - footingRadius - half;
		}

		/// <summary>
		/// Carved ground has no hull edge to provide a support normal. Where both boots land, the
		/// normal is taken across the line between the two boots' ground points. Otherwise it is the
		/// ray of the boot that touches, or of the higher one.
		/// </summary>
		private static Vec2D DugGroundStandingNormal(
			double theta, double bootTheta, double feetRadius, double leftGround, double rightGround)
		{
			bool leftTouches = BootTouches(feetRadius, leftGround);
			bool rightTouches = BootTouches(feetRadius, rightGround);
			if (leftTouches && rightTouches)
			{
				var left = new Vec2D(Math.Cos(theta - bootTheta), Math.Sin(theta - bootTheta)) * leftGround;
				var right = new Vec2D(Math.Cos(theta + bootTheta), Math.Sin(theta + bootTheta)) * rightGround;
				var span = right - left;
				// The span turned a quarter turn, then flipped outward; a line steeper than 0.5
				// rad from the radial falls back to one boot's ray.
				var normal = new Vec2D(-span.Y, span.X);
				double length = normal.Length;
				if (length > 1e-9)
				{
					normal /= length;
					var radial = new Vec2D(Math.Cos(theta), Math.Sin(theta));
					if (normal.Dot(radial) < 0.0)
						normal = -normal;
					if (normal.Dot(radial) >= Math.Cos(MaxStandingDeckTilt))
						return normal;
				}
			}

			// One touching boot gives its own ray; with both, the higher ground wins, the left on
			// a tie; with neither, the centre's radial.
			double supportTheta = leftTouches && (!rightTouches || leftGround >= rightGround)
				? theta - bootTheta
				: rightTouches ? theta + bootTheta : theta;
			return new Vec2D(Math.Cos(supportTheta), Math.Sin(supportTheta));
		}

		private static bool BootTouches(double feetRadius, double ground)
		{
			// The ground must lie less than grounded clearance below the feet and at most 0.3 m
			// above them; NaN ground never touches.
			return double.IsFinite(ground)
				&& feetRadius - ground < GroundedClearanceMetres
				&& feetRadius - ground >= -0.3;
		}

		private static double HullDeckUnder(
			WorldState world, Vessel vessel, List<Vessel> decks,
			Vec2D column, double r, double theta, double half, out Vec2D velocity, out Vec2D normal,
			out Vessel deck)
		{
			velocity = Vec2D.Zero;
			normal = Vec2D.Zero;
			deck = null;
			// A sleeping deck gives a height and normal but no velocity and no deck, so walking on
			// it pushes no reaction into it. An awake deck replaces it only when strictly higher.
			double best = SurfaceContactResolver.ParkedDeckRadiusAt(decks, theta, r, out normal);
			double heap = RidingDeckRadiusAt(world, vessel, column, r, theta, half, false,
				out var dynamicVelocity, out var dynamicNormal, out var dynamicBody);
			if (heap > best)
			{
				best = heap;
				velocity = dynamicVelocity;
				normal = dynamicNormal;
				deck = dynamicBody;
			}
			return best;
		}

		/// <summary>
		/// The highest awake craft deck along the column's outward ray, with its surface velocity
		/// and normal. The feet may be at most a small depth below the deck. With any motion allowed,
		/// the feet must also be within grounded clearance of it. Otherwise the deck must spin
		/// slowly, move with the suit and sit near its own ground.
		/// </summary>
		private static double RidingDeckRadiusAt(
			WorldState world, Vessel suit, Vec2D pos, double r, double theta, double half, bool anyMotion,
			out Vec2D deckVelocity, out Vec2D deckNormal, out Vessel deck)
		{
			deckVelocity = Vec2D.Zero;
			deckNormal = Vec2D.Zero;
			deck = null;
			// Zero when no deck qualifies; StandsOnAwakeCraft relies on this.
			double best = 0.0;
			byte suitGroups = VesselCollisionGeometry.UnionCollisionGroups(suit.Blueprint);
			// A blueprint with no collision groups tests against every group.
			byte mask = suitGroups != 0 ? suitGroups : byte.MaxValue;
			var direction = pos / r;
			double suitExtent = suit.Width + suit.Height;
			var vessels = world.Vessels;
			for (int i = 0; i < vessels.Count; i++)
			{
				var ground = vessels[i];
				// Sleeping hulls are left to the parked-deck read.
				if (ground == suit || ground.Sleeping || ground.Ghost || ground.Kind == VesselKind.Astronaut
					|| ground.PrimaryBody != suit.PrimaryBody
					|| !VesselKindPolicy.ParticipatesInVesselContact(ground))
					continue;
				var state = ground.State;
				// Only a slowly spinning deck counts, unless any motion is allowed.
				if (!anyMotion && Math.Abs(state.AngularVelocity) > RideMaxDeckAngularSpeed)
					continue;
				var center = state.Position;
				double centerR = center.Length;
				if (centerR <= 1e-6 || !double.IsFinite(centerR))
					continue;
				double reach = VesselCollisionGeometry.BoundingRadius(ground);
				double angle = Math.Atan2(center.Y, center.X);
				if (Math.Abs(Angles.WrapPi(theta - angle)) * r > reach + suitExtent)
					continue;
				if (OrbitalContactResolver.IsPairSuppressed(world, suit.Id, ground.Id))
					continue;
				double supportAlong = SurfaceContactResolver.HullSupportAlongRay(
					ground, direction, r, mask, out var supportNormal);
				if (supportAlong <= best)
					continue;
				// span - half is the feet's clearance over this deck; the feet may sit at most 0.3
				// m below it.
				double span = r - supportAlong;
				if (span - half < -RideMaxFeetBelowDeckMetres)
					continue;
				var contact = direction * supportAlong - center;
				// The deck's surface velocity at the contact includes its spin, so the relative
				// speed and the carried velocity follow a turning deck.
				var surfaceVelocity = state.Velocity + Vec2D.SpinVelocity(state.AngularVelocity, contact);
				// With any motion allowed only contact matters: spin, relative speed and height
				// over the craft's ground go unchecked.
				if (anyMotion)
				{
					// The feet must be on the deck.
					if (span - half > GroundedClearanceMetres)
						continue;
				}
				else
				{
					var relative = suit.State.Velocity - surfaceVelocity;
					if (relative.Length > RideMaxRelativeSpeedMps)
						continue;
					// The craft must sit near its own ground.
					if (centerR - SurfaceContactResolver.SolidSurfaceRadiusAt(world, ground, angle)
						> reach + RideLandedMarginMetres)
						continue;
				}
				best = supportAlong;
				deckVelocity = surfaceVelocity;
				deckNormal = supportNormal;
				deck = ground;
			}
			return best;
		}

		/// <summary>
		/// Whether a live astronaut stands on an awake craft's deck, whatever its motion relative
		/// to it. The transfer gate uses this.
		/// </summary>
		public static bool StandsOnAwakeCraft(WorldState world, Vessel suit)
		{
			if (suit.Kind != VesselKind.Astronaut || suit.State.Astronaut is not { IsDead: false })
				return false;
			var radial = suit.State.Position;
			double r = radial.Length;
			if (r <= 1e-6 || !double.IsFinite(r))
				return false;
			if (world.Galaxy.IsInterstellar(suit.Id))
				return false;

			double half = SurfaceContactResolver.EffectiveContactHalfHeight(suit);
			return RidingDeckRadiusAt(
				world, suit, radial, r, Math.Atan2(radial.Y, radial.X), half, true,
				out _, out _, out _) > 0.0;
		}

		private static Vec2D StandingNormal(Vec2D edgeNormal, Vec2D radial)
		{
			// Written as negated comparisons so a NaN normal also reads as none; a face more than
			// 0.5 rad off the column, cos ≈ 0.878, is not stood on.
			return !(edgeNormal.LengthSquared > 0.0) || !(edgeNormal.Dot(radial) >= Math.Cos(MaxStandingDeckTilt))
				? Vec2D.Zero
				: edgeNormal;
		}
	}
}
