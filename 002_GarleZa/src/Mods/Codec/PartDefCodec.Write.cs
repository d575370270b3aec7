/*
 * Converts a PartDef into a JSON object tree in one pass. ToJson builds a single JsonObject. Its
 * initializer maps each PartDef field to a key, hands nested structures to sibling helpers such as
 * EngineToJson or VariantsToJson, and turns absent optional sections into null values. After the
 * initializer it edits the same object in a fixed order. First it drops the four face-kind keys
 * when the part has no authored face kinds, then it appends a settings array when Settings is set,
 * and only then does it pass the whole object to CompactDefaults, so that step sees both earlier
 * edits. The caller gets the JsonObject itself, not serialised text.
 */
using System.Text.Json.Nodes;
using GarleZa.Core.Codec;
using GarleZa.Core.Colony;
using GarleZa.Core.Rocket.Parts;

namespace GarleZa.Mods.Codec;

/// <summary>
/// Serialises the parsed <see cref="PartDef"/> form back to ORP JSON. Emits every modelled field
/// that differs from its default.
/// </summary>
public static partial class PartDefCodec
{
	/// <summary>Serialise the canonical form; omits the tilt/halt fields (lifted to the doc root).</summary>
	public static JsonObject ToJson(PartDef def)
	{
		// Keys assigned null stay in the object as null-valued entries at this stage. Several
		// defaults are tested inline: a resizeAxis of "width", ElectricCharge RCS fuel, zero RCS
		// draw or flame sizes, a balloon envelopeHeight of 0.8, and an RCS isp of exactly 780.
		// Because that isp test uses ==, 780.0001 is still written. Tank autoTaper is written only
		// when false. litGlowColor forces the top byte to 0xFF before formatting, so 0x336699
		// becomes 0xFF336699. The crew hatch is left out when both offsets are zero, and seatPoint
		// appears only with OpenSeat. Capabilities with no fields still get an empty object, so
		// their presence survives.
		var o = new JsonObject
		{
			["schemaVersion"] = AotJson.V(3),
			["id"] = AotJson.V(def.Id),
			["aliases"] = def.Aliases.Count == 0 ? null : StringArray(def.Aliases),
			["name"] = AotJson.V(def.Name),
			["description"] = string.IsNullOrEmpty(def.Description) ? null : AotJson.V(def.Description),
			["allowsPartOverlap"] = AotJson.V(def.AllowsPartOverlap),
			["compound"] = CompoundToJson(def.Compound),
			["renderLayer"] = AotJson.V(def.RenderLayer),
			["sizes"] = def.Sizes.Count == 0 ? null : SizesToJson(def.Sizes),
			// resizeAxis is always declared ("width" when absent) so the inspector knows what
			// to multiply — default omitted.
			["resizeAxis"] = def.ResizeAxis == "width" ? null : AotJson.V(def.ResizeAxis),
			["preserveHeightOnResize"] = def.PreserveHeightOnResize ? AotJson.V(true) : null,
			["look"] = def.StartingLook is { } look && !look.IsEmpty ? LookToJson(look) : null,
			["scaling"] = ScalingToJson(def.Scaling),
			["variants"] = def.Variants.Count == 0 ? null : VariantsToJson(def.Variants),
			["width"] = AotJson.V(def.Width),
			["height"] = AotJson.V(def.Height),
			["dryMass"] = AotJson.V(def.DryMass),
			["relativeDensity"] = AotJson.V(def.RelativeDensity),
			["attachments"] = AttachmentsToJson(def.Attachments),
			["collider"] = ColliderToJson(def.Collider),
			["centreOfMass"] = def.CentreOfMassOffset is { } c ? Pair(c.X, c.Y) : null,
			["texture"] = AotJson.V(def.TextureRef),
			["textureWhite"] = AotJson.V(def.TextureWhiteRef),
			["textureLit"] = AotJson.V(def.TextureLitRef),
			["textureUntinted"] = AotJson.V(def.TextureUntintedRef),
			["litGlowColor"] = def.LitGlowRgb is { } lg
				? AotJson.V(ColorHex.Format((uint)(0xFF000000u | lg))) : null,
			["lampGlass"] = AotJson.V(def.LampGlassRef),
			["lampShine"] = AotJson.V(def.LampShineRef),
			["textureStyles"] = def.TextureStyles.Count == 0 ? null : TextureStylesToJson(def.TextureStyles),
			["interiorTexture"] = AotJson.V(def.InteriorTextureRef),
			["skinTag"] = AotJson.V(def.SkinTag),
			["layeredArt"] = def.LayeredArt == null ? null : LayeredArtToJson(def.LayeredArt),
			["reactionWheelTorque"] = AotJson.V(def.ReactionWheelTorque),
			["alwaysAvailable"] = AotJson.V(def.AlwaysAvailable),
			["buildable"] = AotJson.V(def.Buildable),
			["naturalObject"] = def.NaturalObject ? AotJson.V(true) : null,
			["tags"] = def.Tags.Count == 0 ? null : StringArray(def.Tags),
			["builderCategory"] = AotJson.V(def.BuilderCategory),
			["faceTop"] = AotJson.V(ToCamelCase(def.FaceTop.ToString())),
			["faceBottom"] = AotJson.V(ToCamelCase(def.FaceBottom.ToString())),
			["faceLeft"] = AotJson.V(ToCamelCase(def.FaceLeft.ToString())),
			["faceRight"] = AotJson.V(ToCamelCase(def.FaceRight.ToString())),
			["faceTopSpan"] = FaceSpanToJson(def.FaceTopSpan),
			["faceBottomSpan"] = FaceSpanToJson(def.FaceBottomSpan),
			["faceLeftSpan"] = FaceSpanToJson(def.FaceLeftSpan),
			["faceRightSpan"] = FaceSpanToJson(def.FaceRightSpan),
			["dragCoefficient"] = AotJson.V(def.DragCoefficient),
			["impactTolerance"] = AotJson.V(def.ImpactToleranceMps),
			["specificHeat"] = AotJson.V(def.SpecificHeat),
			["heatRetention"] = AotJson.V(def.HeatRetention),
			["solarAbsorptivity"] = AotJson.V(def.SolarAbsorptivity),
			["infraredEmissivity"] = AotJson.V(def.InfraredEmissivity),
			["maxTemperatureK"] = AotJson.V(def.MaxTemperatureK),
			["ropeLengthMetres"] = AotJson.V(def.RopeLengthMetres),
			["subBodySpawn"] = def.SubBodySpawn == null ? null : SubBodySpawnToJson(def.SubBodySpawn),
			["deploy"] = def.Deploy == null ? null : DeployableToJson(def.Deploy),
			["textureCellSize"] = def.TextureCellSize is { } tc ? new JsonObject { ["cols"] = AotJson.V(tc.Item1), ["rows"] = AotJson.V(tc.Item2) } : null,
			["command"] = def.Command is { } cs ? new JsonObject
			{
				["idleDrawKw"] = AotJson.V(cs.IdleDrawKw),
				["requiresCrew"] = cs.RequiresCrew ? AotJson.V(true) : null,
				["requiresBattery"] = cs.RequiresBattery ? AotJson.V(true) : null,
			} : null,
			["engine"] = def.Engine == null ? null : EngineToJson(def.Engine),
			["tank"] = def.Tank is { } t ? new JsonObject
			{
				["capacity"] = AotJson.V(t.Capacity),
				["fuelType"] = AotJson.V(ToCamelCase(t.FuelType.ToString())),
				["customFuel"] = t.CustomFuel is { } cf ? AotJson.V(cf) : null,
				["fuelTag"] = t.FuelTag is { } ft ? AotJson.V(ft) : null,
				["autoTaper"] = t.AutoTaper ? null : AotJson.V(false),
			} : null,
			["launchEscape"] = def.LaunchEscape is { } le ? new JsonObject
			{
				["lateralKick"] = AotJson.V(le.LateralKickMetresPerSecond),
				["jettisonSpeed"] = AotJson.V(le.JettisonSpeedMetresPerSecond),
				["plumeNozzles"] = RcsNozzlesToJson(le.PlumeNozzles),
			} : null,
			["rcs"] = def.Rcs is { } rc ? new JsonObject
			{
				["fuelType"] = rc.FuelType == FuelType.ElectricCharge ? null : AotJson.V(ToCamelCase(rc.FuelType.ToString())),
				["customFuel"] = rc.CustomFuel is { } rcf ? AotJson.V(rcf) : null,
				["isp"] = rc.Isp == 780d ? null : AotJson.V(rc.Isp),
				["electricDrawKw"] = rc.ElectricDrawKw == 0 ? null : AotJson.V(rc.ElectricDrawKw),
				["flameLength"] = rc.FlameLengthCells == 0 ? null : AotJson.V(rc.FlameLengthCells),
				["flameWidth"] = rc.FlameWidthCells == 0 ? null : AotJson.V(rc.FlameWidthCells),
				["nozzles"] = RcsNozzlesToJson(rc.Nozzles),
				["flame"] = rc.Flame == null ? null : FlameToJson(rc.Flame),
				["activeNozzleIndices"] = rc.ActiveNozzleIndices.Count == 0 ? null : IntArray(rc.ActiveNozzleIndices),
			} : null,
			["battery"] = def.Battery is { } b ? new JsonObject
			{
				["kwh"] = AotJson.V(b.CapacityKwh),
			} : null,
			["solar"] = def.Solar is { } s ? new JsonObject
			{
				["kw"] = AotJson.V(s.GenerationKw),
			} : null,
			["radioisotope"] = def.Radioisotope is { } rtg ? new JsonObject
			{
				["kw"] = AotJson.V(rtg.Kw),
				["halfLifeYears"] = AotJson.V(rtg.HalfLifeYears),
				["offHalfLifeYears"] = rtg.OffHalfLifeYears is { } oht ? AotJson.V(oht) : null,
			} : null,
			["fuelCell"] = def.FuelCell is { } fc ? new JsonObject
			{
				["kw"] = AotJson.V(fc.Kw),
				["kgPerKwh"] = AotJson.V(fc.KgPerKwh),
				["customFuel"] = fc.CustomFuel == null ? null : AotJson.V(fc.CustomFuel),
			} : null,
			["sail"] = def.Sail is { } sl ? new JsonObject
			{
				["thrustAt1Au"] = AotJson.V(sl.ThrustAt1Au),
				["tearPressurePa"] = AotJson.V(sl.TearPressurePa),
			} : null,
			["parachute"] = def.Parachute is { } p ? new JsonObject
			{
				["canopyRadius"] = AotJson.V(p.CanopyRadius),
				["dragCoefficient"] = AotJson.V(p.DragCoefficient),
				["safeDeploySpeed"] = AotJson.V(p.SafeDeploySpeed),
				["minDeploySpeed"] = AotJson.V(p.MinDeploySpeed),
				["partialDeployScaleHeights"] = AotJson.V(p.PartialDeployScaleHeights),
				["fullDeployScaleHeights"] = AotJson.V(p.FullDeployScaleHeights),
				["canopyMass"] = AotJson.V(p.CanopyMass),
				["expendedTexture"] = AotJson.V(p.ExpendedTexture),
			} : null,
			["wheel"] = def.Wheel is { } whl ? new JsonObject
			{
				["radius"] = AotJson.V(whl.Radius),
				["driveTorque"] = AotJson.V(whl.DriveTorque),
				["suspensionTravel"] = AotJson.V(whl.SuspensionTravel),
				["grip"] = AotJson.V(whl.GripMu),
				["tuning"] = whl.Tuning == null ? null : WheelTuningToJson(whl.Tuning),
			} : null,
			["docking"] = def.Docking == null ? null : DockingToJson(def.Docking),
			["separator"] = def.Separator is { } sep ? new JsonObject
			{
				["force"] = AotJson.V(sep.Force),
				["sleeveTexture"] = AotJson.V(sep.SleeveTexture),
				["sleeveCapTexture"] = AotJson.V(sep.SleeveCapTexture),
				["sleeveCapShortTexture"] = AotJson.V(sep.SleeveCapShortTexture),
				["sleeveTextureWhite"] = AotJson.V(sep.SleeveTextureWhite),
				["sleeveCapTextureWhite"] = AotJson.V(sep.SleeveCapTextureWhite),
				["sleeveCapShortTextureWhite"] = AotJson.V(sep.SleeveCapShortTextureWhite),
				["sleeveStretch"] = AotJson.V(sep.SleeveStretch),
				["sleeveOpen"] = AotJson.V(sep.SleeveOpen),
			} : null,
			["heatShield"] = def.HeatShield == null ? null : new JsonObject { }, // marker; no fields yet
			["fairing"] = def.Fairing is { } f ? new JsonObject
			{
				["jettison"] = f.Jettison == null ? null : FairingJettisonToJson(f.Jettison),
			} : null,
			["fin"] = def.Fin == null ? null : new JsonObject { }, // drag-fin marker; no fields yet
			["wing"] = def.Wing is { } wing ? new JsonObject
			{
				["area"] = AotJson.V(wing.LiftAreaM2),
				["liftSlope"] = AotJson.V(wing.LiftSlopePerRad),
				["stallAngleRad"] = AotJson.V(wing.StallAngleRad),
				["controlDeflectionRad"] = AotJson.V(wing.ControlDeflectionRad),
			} : null,
			["rope"] = def.Rope == null ? null : RopeToJson(def.Rope),
			["winch"] = def.Winch is { } w ? new JsonObject
			{
				["minLength"] = AotJson.V(w.MinLengthMetres),
				["maxLength"] = AotJson.V(w.MaxLengthMetres),
				["reelSpeed"] = AotJson.V(w.ReelSpeedMetresPerSecond),
				["maxForce"] = AotJson.V(w.MaxForceNewtons),
				["powerKw"] = AotJson.V(w.PowerDrawKw),
				["efficiency"] = AotJson.V(w.Efficiency),
			} : null,
			["grabber"] = def.Grabber == null ? null : new JsonObject { }, // capability marker; no fields yet
			["hinge"] = def.Hinge is { } h ? new JsonObject
			{
				["minAngle"] = AotJson.V(h.MinAngle),
				["maxAngle"] = AotJson.V(h.MaxAngle),
				["restAngle"] = AotJson.V(h.RestAngle),
				["servoDrawKw"] = AotJson.V(h.ServoDrawKw),
			} : null,
			["piston"] = def.Piston is { } ps ? new JsonObject
			{
				["servoDrawKw"] = AotJson.V(ps.ServoDrawKw),
				["speed"] = AotJson.V(ps.SpeedMetresPerSecond),
				["minSpeed"] = AotJson.V(ps.MinSpeedMetresPerSecond),
				["maxSpeed"] = AotJson.V(ps.MaxSpeedMetresPerSecond),
				["minLength"] = AotJson.V(ps.MinLengthMetres),
				["maxLength"] = AotJson.V(ps.MaxLengthMetres),
			} : null,
			["bomb"] = def.Bomb == null ? null : BombToJson(def.Bomb),
			["ballast"] = def.Ballast == null ? null : new JsonObject { }, // capability marker; no fields yet
			["balloon"] = def.Balloon is { } bl ? (bl.EnvelopeHeightFraction != 0.8
				? new JsonObject { ["envelopeHeight"] = AotJson.V(bl.EnvelopeHeightFraction) } : new JsonObject())
				: null, // capability marker; its fields have defaults
			["flightTermination"] = def.FlightTermination == null ? null : new JsonObject { }, // capability marker; no fields yet
			["drill"] = def.Drill is { } dri ? new JsonObject
			{
				["widthMetres"] = AotJson.V(dri.WidthMetres),
				["rateMetresPerSecond"] = AotJson.V(dri.RateMetresPerSecond),
				["powerDrawKw"] = AotJson.V(dri.PowerDrawKw),
			} : null,
			["laser"] = def.Laser == null ? null : LaserToJson(def.Laser),
			["storage"] = def.Storage is { } sto ? new JsonObject
			{
				["slots"] = AotJson.V(sto.Slots),
				["maxMassKg"] = AotJson.V(sto.MaxMassKg),
			} : null,
			["extractor"] = def.Extractor is { } ex ? new JsonObject
			{
				["powerDrawKw"] = AotJson.V(ex.PowerDrawKw),
			} : null,
			["warehouse"] = def.Warehouse is { } wh ? new JsonObject
			{
				["resource"] = ResourceKinds.Key(wh.Resource),
				["capacityKg"] = AotJson.V(wh.CapacityKg),
			} : null,
			["telescope"] = def.Telescope is { } ts ? new JsonObject
			{
				["rangeLightYears"] = AotJson.V(ts.RangeLightYears),
				["attemptSeconds"] = AotJson.V(ts.AttemptSeconds),
				["powerDrawKw"] = AotJson.V(ts.PowerDrawKw),
			} : null,
			["geoScanner"] = def.GeoScanner is { } gs ? new JsonObject
			{
				["scanAltitudeRadii"] = AotJson.V(gs.ScanAltitudeRadii),
				["powerDrawKw"] = AotJson.V(gs.PowerDrawKw),
			} : null,
			["anchor"] = def.Anchor is { } an ? new JsonObject
			{
				["reachMetres"] = AotJson.V(an.ReachMetres),
			} : null,
			["launchPad"] = def.LaunchPad == null ? null : new JsonObject { }, // capability marker; no fields yet
			["materials"] = def.Materials is { } mat ? new JsonObject
			{
				["rare"] = AotJson.V(mat.Rare),
				["exotic"] = AotJson.V(mat.Exotic),
			} : null,
			["crew"] = def.Crew is { } cr ? new JsonObject
			{
				["capacity"] = AotJson.V(cr.Capacity),
				["launch"] = cr.LaunchCount is { } lc ? AotJson.V(lc) : null,
				["lifeSupportDrawKw"] = AotJson.V(cr.LifeSupportDrawKw),
				["hatch"] = cr.HatchOffsetX == 0 && cr.HatchOffsetY == 0 ? null : Pair(cr.HatchOffsetX, cr.HatchOffsetY),
				["seatPoint"] = cr.OpenSeat ? Pair(cr.SeatPointX, cr.SeatPointY) : null,
			} : null,
		};
		// No authored face kinds → omit the four face keys, so they serialise null and
		// the reader re-derives them from the texture, per-face.
		if (!def.HasAuthoredFaceKinds)
		{
			// The initializer always assigns these four keys, so they have to be taken out
			// afterwards. Remove deletes each key from the JsonObject entirely rather than leaving
			// a null-valued entry behind.
			o.Remove("faceTop"); o.Remove("faceBottom");
			// Only the kind keys go here. The four span keys such as faceTopSpan are untouched, so
			// spans are still emitted when the kinds are not.
			o.Remove("faceLeft"); o.Remove("faceRight");
		}

		// A null Settings writes no settings key at all. An empty but non-null list writes an
		// empty array. The two cases therefore give different objects before CompactDefaults runs.
		if (def.Settings is not null)
		{
			// The array is filled before it is attached, so the object never holds a partly built
			// settings list.
			var arr = new JsonArray();
			// Entries are written in the list's own order, one object per setting. Two settings
			// with the same target become two separate entries.
			foreach (var setting in def.Settings)
			{
				// target is the one key every entry carries, whatever else the setting holds.
				// TargetName supplies its string form from the setting's Target.
				var node = new JsonObject { ["target"] = AotJson.V(TargetName(setting.Target)) };
				// label is tested only against null, so an empty label string is still emitted as
				// an empty value.
				if (setting.Label is not null) node["label"] = AotJson.V(setting.Label);
				// min and max are nullable and each is written on its own. A setting with only a
				// lower bound produces min and no max key.
				if (setting.Min is { } mn) node["min"] = AotJson.V(mn);
				// Like min, this key appears only when the bound has a value. Nothing here
				// compares it with min.
				if (setting.Max is { } mx) node["max"] = AotJson.V(mx);
				// hidden is only ever written as true. A visible setting carries no hidden key
				// rather than hidden: false.
				if (setting.Hidden) node["hidden"] = AotJson.V(true);
				// The node is added only after all its optional keys are set, so each array entry
				// is complete when appended.
				AotJson.Add(arr, node);
			}
			// Because it is assigned after the initializer, settings is placed after crew in the
			// JsonObject's insertion order. It therefore comes last in the serialised output.
			o["settings"] = arr;
		}
		// CompactDefaults runs last so it works on the final tree, with the face keys already gone
		// and the settings array present. Calling it any earlier would leave those later edits
		// outside its reach.
		CompactDefaults(o);
		return o;
	}
}
