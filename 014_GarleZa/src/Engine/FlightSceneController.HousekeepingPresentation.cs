/*
 * Turns new bomb detonations and other one-shot events in the sim event log into visuals and
 * sounds, and drives the full-screen nuclear flash and camera shake that follow a blast. Both
 * event handlers walk the shared event list from their own cursor, so each pass handles only
 * entries that are new to that handler. PresentBomb and PresentConventionalBomb record the flash
 * and shake start times and strengths, UpdateNukeScreenFx turns them into alpha and offset each
 * frame, and ForgetNukePresentationAfter clears them on a backward scrub. SpawnExplosionAt keeps
 * at most eight explosion effects alive, evicting the lowest-priority one.
 */
using Godot;
using System;
using System.Collections.Generic;
using GarleZa.Core.Bodies;
using GarleZa.Core.Maths;
using GarleZa.Core.Scripting;
using GarleZa.Core.Sim;
using GarleZa.Engine.Audio;
namespace GarleZa.Engine;
internal sealed partial class FlightSceneController
{
	/// <summary>
	/// Flash alpha is held at full strength for the first 0.08 s of sim time, then decays
	/// exponentially with a 1.1 s time constant in atmosphere or 0.35 s in vacuum. Example:
	/// strength 0.8, vacuum, age 0.43 s gives 0.8·e^-1 ≈ 0.294. A start time of negative infinity
	/// makes the age infinite, so alpha becomes 0.
	/// </summary>
	private void UpdateNukeScreenFx()
	{
		double flashAge = _world.SimTime - _nukeFlashStartSim;
		double flashHold = _nukeFlashAtmospheric ? 1.1 : 0.35;
		double flashDecay = flashAge < 0.08 ? 1.0 : Math.Exp(-(flashAge - 0.08) / flashHold);
		float alpha = (float)(_nukeFlashStrength * Math.Min(flashDecay, 1.0));
		if (alpha < 0.004f)
			alpha = 0f;

		// Alpha is floored to steps of 1/512 (0.294 becomes 150/512 ≈ 0.293), so the rect is only
		// touched when the visible value changes, not on every frame.
		float snapped = (float)(Math.Floor(alpha * 512.0) / 512.0);
		if (snapped != _nukeFlashLastAlpha)
		{
			_nukeFlashLastAlpha = snapped;
			if (snapped > 0f)
			{
				// The rect is created on the first visible flash and afterwards only shown or
				// hidden.
				_nukeFlashRect ??= CreateNukeFlashRect();
				_nukeFlashRect.Visible = true;
				_nukeFlashRect.Color = new Color(1f, 0.99f, 0.96f, snapped);
			}
			else if (_nukeFlashRect != null)
			{
				_nukeFlashRect.Visible = false;
			}
		}

		// The shake offset is re-randomised only when sim time advances, so while time is paused
		// the camera holds its last offset instead of jittering.
		bool simChanged = _world.SimTime != _nukeFxLastSimTime;
		_nukeFxLastSimTime = _world.SimTime;

		double shakeAge = _world.SimTime - _nukeShakeStartSim;
		// Shake lasts 1.6 s of sim time. A cleared start of negative infinity gives an infinite
		// age, which fails this test, so the offset is reset below.
		if (shakeAge >= 0.0 && shakeAge < 1.6 && _nukeShakePeakPx > 0.01)
		{
			if (simChanged)
			{
				// Amplitude decays with a 0.45 s time constant and is divided by the zoom, which
				// is floored at StarfieldScreenSpaceEnterZoom. Example: peak 10, age 0.45 s gives
				// 3.68 divided by that zoom. Each axis is drawn uniformly from minus amp to plus
				// amp.
				double amp = _nukeShakePeakPx * Math.Exp(-shakeAge / 0.45)
				             / Math.Max(_effectiveZoom, StarfieldScreenSpaceEnterZoom);
				_camera.Offset = new Vector2(
					(float)((GD.Randf() * 2.0f - 1.0f) * amp),
					(float)((GD.Randf() * 2.0f - 1.0f) * amp));
			}
		}
		else if (_camera.Offset != Vector2.Zero)
		{
			_camera.Offset = Vector2.Zero;
		}
	}

	/// A backward scrub: forget every pending effect that hadn't fired by
	/// the sim time being restored to.
	private void ForgetNukePresentationAfter(double simTime)
	{
		// Iterates backwards so that RemoveAt does not skip the element that follows a removed
		// one.
		for (int i = _pendingBlastSounds.Count - 1; i >= 0; i--)
		{
			if (_pendingBlastSounds[i].DetonationSimTime > simTime)
				_pendingBlastSounds.RemoveAt(i);
		}

		if (_nukeFlashStartSim > simTime)
		{
			// Negative infinity makes UpdateNukeScreenFx see an infinite age, so the flash fades
			// to zero on the next frame.
			_nukeFlashStartSim = double.NegativeInfinity;
			_nukeFlashStrength = 0.0;
		}
		if (_nukeShakeStartSim > simTime)
			_nukeShakeStartSim = double.NegativeInfinity;

		foreach (Node child in _worldRoot.GetChildren())
		{
			// The negated comparison also removes effects whose start time is NaN. Hide makes the
			// effect vanish immediately, because QueueFree deletes it only at the end of the
			// frame.
			if (child is NukeExplosionEffect nuke && !(nuke.StartSimTime <= simTime))
			{
				nuke.Hide();
				nuke.QueueFree();
			}
		}
	}

	/// <summary>
	/// A full-rect overlay that ignores the mouse, so it never blocks HUD input. Moving it to index
	/// 0 makes it draw beneath every other HUD child.
	/// </summary>
	private ColorRect CreateNukeFlashRect()
	{
		var rect = new ColorRect
		{
			Color = new Color(1f, 1f, 1f, 0f),
			MouseFilter = Godot.Control.MouseFilterEnum.Ignore,
		};
		rect.SetAnchorsPreset(Godot.Control.LayoutPreset.FullRect);
		_hudRoot.AddChild(rect);
		_hudRoot.MoveChild(rect, 0);
		return rect;
	}

	/// New detonations since the last render frame, in deterministic event order.
	private void HandleBombPresentation()
	{
		// Events from the cursor position to the end of the log are new. Only BombDetonatedEvent
		// entries are presented here.
		for (int index = _bombPresentationCursor.ReadFrom(_world); index < _world.SimEvents.Count; index++)
		{
			if (_world.SimEvents[index] is BombDetonatedEvent blast)
				PresentBomb(blast);
		}
	}

	/// <summary>
	/// Nothing is presented unless the resolver reports a detonation. When it does, the new events
	/// are presented right away, and the rails sprites are synced without flames.
	/// </summary>
	private void DetonateBomb(Vessel source, string bombInstanceId, string? suppressedShatterOriginVesselId)
	{
		if (!BombDetonationResolver.Detonate(_world, source, bombInstanceId, suppressedShatterOriginVesselId))
			return;

		HandleBombPresentation();
		SyncRailsSprites(syncFlames: false);
	}

	private void PresentBomb(BombDetonatedEvent blast)
	{
		CelestialBody primary = blast.PrimaryBody;
		Vec2D primaryOffset = blast.Position;
		// The angle of the blast around its primary. Its unit vector serves as the local up
		// direction for the effects.
		double theta = Math.Atan2(primaryOffset.Y, primaryOffset.X);
		bool atmospheric = blast.Atmospheric;
		double blastRadius = blast.BlastRadiusMetres;
		_activeVessel = _world.ActiveVessel;
		_shatterEventGate.SuppressBombShatters(_world.SimEvents, blast.OriginVesselId, blast.CarrierVesselId);
		if (blast.GroundBurst)
			InvalidateTerrainVisuals(primary);
		if (blast.Conventional)
		{
			PresentConventionalBomb(blast, theta);
			return;
		}

		if (NukeExplosionEffect.CanSpawn)
		{
			var effect = new NukeExplosionEffect
			{
				PrimaryPosition = primaryOffset,
				PrimaryBody = primary,
				SceneFrameGetter = () => _sceneFrameBody,
				EvalTimeGetter = () => _world.EvalTime,
				BodyMotionGetter = () => _world.BodyMotion,
				WorldOriginGetter = () => _worldOrigin,
				SimTimeGetter = () => _world.SimTime,
				StartSimTime = blast.SimTime,
				YieldKilotons = blast.YieldKilotons,
				BlastRadiusMetres = blastRadius,
				Atmospheric = atmospheric,
				GroundBurst = blast.GroundBurst,
				UpDirection = new Vec2D(Math.Cos(theta), Math.Sin(theta)),
			};
			_worldRoot.AddChild(effect);
		}

		// The active vessel's position is converted from its own primary into the blast primary's
		// frame at EvalTime, so both points share one frame before the distance is taken.
		double distance = (ReferenceFrame.Position(
			                   _activeVessel.State.Position, _activeVessel.PrimaryBody,
			                   primary, _world.EvalTime, _world.BodyMotion)
		                   - primaryOffset).Length;
		double loudness = atmospheric
			? NuclearBlastModel.AtmosphericLoudness(distance, blastRadius)
			: NuclearBlastModel.VacuumLoudness(distance, blastRadius);
		// Blasts quieter than 0.01 are not queued. Atmospheric sound arrives after a
		// distance-based delay, vacuum sound at the moment of detonation. DetonationSimTime is
		// kept apart from AtSimTime so a backward scrub can drop sounds by when their blast
		// happened.
		if (loudness > 0.01)
		{
			_pendingBlastSounds.Add(new PendingBlastSound
			{
				DetonationSimTime = blast.SimTime,
				AtSimTime = blast.SimTime
				            + (atmospheric
					            ? NuclearBlastModel.SoundArrivalDelaySeconds(distance)
					            : 0.0),
				Atmospheric = atmospheric,
				Loudness = loudness,
				Distant = blast.OriginVesselId != _activeVessel.Id
				          && blast.CarrierVesselId != _activeVessel.Id,
			});
		}

		// The flash is tied to how close the detonation is to the player.
		double flash = Math.Clamp(1.15 - distance / (blastRadius * FirstLessonLaunchMaxZoom), 0.0, 1.0);
		// Example: a distance of 0 gives 1.15, clamped to 1. A distance of
		// blastRadius·FirstLessonLaunchMaxZoom gives 0.15. Any qualifying blast replaces the
		// current flash, even if it is weaker.
		if (flash > 0.02)
		{
			_nukeFlashStartSim = blast.SimTime;
			_nukeFlashStrength = flash;
			_nukeFlashAtmospheric = atmospheric;
		}
	}

	/// A conventional explosive reuses the fuel-explosion family the crash effect
	/// uses, on the same local-frame path — deterministic across rollback.
	private void PresentConventionalBomb(BombDetonatedEvent blast, double theta)
	{
		CelestialBody primary = blast.PrimaryBody;
		var localNormal = new Vec2D(Math.Cos(theta), Math.Sin(theta));
		Vec2D worldPosition = ReferenceFrame.Position(
			blast.Position, primary, _sceneFrameBody, _world.EvalTime, _world.BodyMotion);
		double distance = (worldPosition - _worldOrigin).Length;
		// A conventional blast more than 60 km from the world origin gets no visual, no sound and
		// no shake.
		if (distance > 60_000.0)
			return;

		double tntKg = NuclearBlastModel.KgTnt(blast.YieldKilotons);
		// Blasts from the active vessel, as origin or carrier, play through UiAudio. All others
		// are queued as distant sounds, with their distance.
		bool fromActive = blast.OriginVesselId == _activeVessel!.Id
		                  || blast.CarrierVesselId == _activeVessel.Id;
		double span = ExplosionVisualProfile.SpanForDiameter(
			NuclearBlastModel.ConventionalFireballDiameterMetres(blast.YieldKilotons),
			ConventionalBlastFxSpeed,
			tntKg);
		SpawnExplosionAt(worldPosition, impactSpeed: ConventionalBlastFxSpeed,
			explodingFuelMassKg: tntKg, inVacuum: !blast.Atmospheric, wasActive: fromActive,
			upDirection: localNormal, primary: primary, spanMetres: span,
			surfaceNormal: blast.GroundBurst ? localNormal : null);

		var soundKind = blast.Atmospheric
			? VesselExplosionSoundKind.FueledTankAtmosphere
			: VesselExplosionSoundKind.FueledTankVacuum;
		if (fromActive)
			UiAudio.Instance?.PlayVesselExplosion(soundKind, tntKg);
		else
			WorldSoundAudio.Instance?.EnqueueDistantExplosion(soundKind, tntKg, distance);

		// Gentle camera shake only near the blast.
		double shakeRange = blast.BlastRadiusMetres * 6.0;
		// Shake peak falls linearly from EvaEditViewMetres at the blast to 0 at six blast radii.
		// Example: at three radii it is half of EvaEditViewMetres.
		if (distance < shakeRange)
		{
			_nukeShakeStartSim = blast.SimTime;
			_nukeShakePeakPx = EvaEditViewMetres * (1.0 - distance / shakeRange);
		}
	}

	private void SpawnExplosionAt(Vec2D worldPos, double impactSpeed, double explodingFuelMassKg, bool inVacuum,
		bool wasActive, Vec2D upDirection, CelestialBody primary, double spanMetres = 4.0,
		Vec2D? surfaceNormal = null, IReadOnlyList<Vessel>? followVessels = null,
		Vec2D impactVelocity = default)
	{
		// Entries whose effect was freed or queued for deletion are pruned first, so they do not
		// count toward the cap of eight.
		for (int i = _explosionEffects.Count - 1; i >= 0; i--)
		{
			if (!GodotObject.IsInstanceValid(_explosionEffects[i].Effect)
				|| _explosionEffects[i].Effect.IsQueuedForDeletion())
				_explosionEffects.RemoveAt(i);
		}

		double diameter = ExplosionVisualProfile
			.For(spanMetres, impactSpeed, explodingFuelMassKg, inVacuum)
			.DiameterMetres;
		// At the cap, the incoming priority is the bar to beat. The existing effect with the
		// lowest priority, scaled by its Freshness, that falls below that bar is evicted. If none
		// falls below it, the new explosion is dropped.
		if (_explosionEffects.Count >= 8)
		{
			double incomingPriority = ExplosionPriority(worldPos, wasActive, diameter);
			int weakest = -1;
			for (int i = 0; i < _explosionEffects.Count; i++)
			{
				var active = _explosionEffects[i];
				double priority = ExplosionPriority(active.Effect.WorldPosition, active.WasActive,
						active.DiameterMetres)
					* active.Effect.Freshness;
				if (priority < incomingPriority)
				{
					incomingPriority = priority;
					weakest = i;
				}
			}
			if (weakest < 0)
				return;
			_explosionEffects[weakest].Effect.Hide();
			_explosionEffects[weakest].Effect.QueueFree();
			_explosionEffects.RemoveAt(weakest);
		}

		// The position is stored relative to the primary, so the anchor can later be re-projected
		// into whatever scene frame is current.
		Vec2D primaryOffset = ReferenceFrame.Position(
			worldPos, _sceneFrameBody, primary, _world.EvalTime, _world.BodyMotion);
		// Vessels are followed only when the explosion is not fixed to a surface. A near-zero
		// impact velocity is passed as null.
		var anchor = new ExplosionMotionAnchor(
			_world, primary, primaryOffset,
			surfaceNormal == null ? followVessels : null,
			impactVelocity.LengthSquared > 1e-12 ? impactVelocity : null,
			fixedToSurface: surfaceNormal != null);
		float[]? surface = surfaceNormal is { LengthSquared: > StarfieldScreenSpaceEnterZoom }
			? ExplosionSurfaceProfile.Build(
				_world, primary, primaryOffset, surfaceNormal.Value, diameter * 0.5,
				inVacuum ? 1f : 1.7f)
			: null;
		var effect = new ExplosionEffect
		{
			WorldPosition = worldPos,
			WorldOriginGetter = () => _worldOrigin,
			ImpactSpeed = impactSpeed,
			ImpactVelocity = impactVelocity,
			AirRelativeVelocity = anchor.AirRelativeVelocity,
			AirDensity = anchor.AirDensity,
			ExplodingFuelMassKg = explodingFuelMassKg,
			InVacuum = inVacuum,
			UpDirection = upDirection,
			SpanMetres = spanMetres,
			SurfaceNormal = surfaceNormal,
			SurfaceHeights = surface,
			FollowPositionGetter = () => anchor.PositionIn(_sceneFrameBody),
		};
		_worldRoot.AddChild(effect);
		_explosionEffects.Add((effect, wasActive, diameter));
	}

	/// <summary>
	/// Effects belonging to the active vessel get +1000, which outweighs diameter terms of ordinary
	/// size. Diameter is divided down by distance in 100 m units. Example: 40 m at 300 m scores
	/// 40/4 = 10.
	/// </summary>
	private double ExplosionPriority(Vec2D position, bool wasActive, double diameter) =>
		(wasActive ? 1_000.0 : 0.0) + diameter / (1.0 + (position - _worldOrigin).Length / 100.0);

	/// One-shot world sounds, played once as their events enter the log.
	private void HandleWorldOneShotAudioEvents()
	{
		// Uses its own cursor over the same event log, so one-shot sounds advance independently of
		// bomb presentation.
		for (int index = _worldOneShotCursor.ReadFrom(_world);
			index < _world.SimEvents.Count;
			index++)
		{
			switch (_world.SimEvents[index])
			{
				case PartDestroyedByOverheatEvent overheat:
					if (overheat.WasActive)
						UiAudio.Instance?.PlayOverheatBreak();
					break;
				case AstronautContactEvent contact:
					if (contact.WasActive)
						UiAudio.Instance?.PlayAstronautContact(contact.Sound, contact.InVacuum);
					break;
				case EvaExitedEvent exited:
				{
					// The hatch sound plays for the active vessel, or for an astronaut on the
					// active vessel's primary within 60 km of it. Vacuum is judged at the
					// astronaut's position.
					Vessel? astronaut = _world.ById(exited.AstronautVesselId);
					if (astronaut != null
					    && (exited.WasActive
					        || IsWorldOneShotNearActive(
						        astronaut.PrimaryBody.Id,
						        astronaut.State.Position)))
						UiAudio.Instance?.PlayEvaHatch(
							VesselSoundEnvironment.IsVacuum(
								astronaut,
								astronaut.State.Position));
					break;
				}
				case EvaBoardedEvent boarded:
				{
					Vessel? target = _world.ById(boarded.TargetVesselId);
					if (target != null)
					{
						// The boarding position is the target's position plus the astronaut's
						// offset from it.
						Vec2D worldPosition = target.State.Position
						                      + boarded.AstronautOffsetFromTarget;
						if (boarded.WasActive
						    || IsWorldOneShotNearActive(
							    target.PrimaryBody.Id,
							    worldPosition))
							UiAudio.Instance?.PlayEvaHatch(
								VesselSoundEnvironment.IsVacuum(target, worldPosition));
					}
					break;
				}
				case CrewDiedEvent crewDied:
				{
					// Only deaths during EVA make a sound.
					if (!crewDied.WasEva)
						break;
					Vessel? vessel = _world.ById(crewDied.VesselId);
					if (vessel != null
					    && (crewDied.WasActive
					        || IsWorldOneShotNearActive(
						        vessel.PrimaryBody.Id, vessel.State.Position)))
						UiAudio.Instance?.PlayAstronautDeath();
					break;
				}
				// Program sounds and splashdowns not flagged active match no case and stay silent.
				case ProgramSoundEvent programSound when programSound.WasActive:
					UiAudio.Instance?.PlayProgramSound(programSound.Sound);
					break;
				case SplashdownEvent splashdown when splashdown.WasActive:
					UiAudio.Instance?.PlaySplash(
						splashdown.BodyId, splashdown.WorldPosition);
					break;
			}
		}
	}

	/// <summary>
	/// Both positions are compared directly as primary-relative vectors, which holds only because
	/// the body ids must match first.
	/// </summary>
	private bool IsWorldOneShotNearActive(string bodyId, Vec2D worldPosition) =>
		bodyId == _activeVessel!.PrimaryBody.Id
		&& (worldPosition - _activeVessel.State.Position).Length <= 60_000.0;
}
