/*
 * Maps the dotted path of a body setting to the MeasureQuantity its number is measured in, using
 * one fixed table. Nested objects are joined with dots, and the items of an array share one row
 * marked with "[]". For example, every item of terrain.caves uses the row
 * terrain.caves[].angleRad. ArrayItemQuantity builds that form from the array's path and a key,
 * then does the same lookup as Quantity. Lookups match exactly, including case, and a path missing
 * from the table gives null rather than a default quantity.
 */
using GarleZa.Core.Maths;

namespace GarleZa.UI;

/// <summary>
/// What a body setting is measured in, by its path.
/// </summary>
internal static class BodyFieldUnits
{
	/// <summary>What a top-level body field or an array-item's sub-field is measured in, or null when the path is not in the table.</summary>
	public static MeasureQuantity? Quantity(string path)
	{
		// TryGetValue throws on a null path. The cast gives both branches of the conditional the
		// type MeasureQuantity?, so a miss comes back as null and never as the enum's default
		// member.
		return ByPath.TryGetValue(path, out MeasureQuantity quantity) ? quantity : (MeasureQuantity?)null;
	}

	/// <summary>One key of one object an array of objects holds, or null when that key is not in the table.</summary>
	public static MeasureQuantity? ArrayItemQuantity(string arrayPath, string key)
	{
		// The array path is passed without brackets. For example, "terrain.caves" and
		// "lengthMetres" become "terrain.caves[].lengthMetres", which gives Length. An array path
		// that already ends in "[]", or a key with a leading dot, builds a string the table lacks,
		// so the result is null.
		return Quantity(arrayPath + "[]." + key);
	}

	/// <summary>The paths the table knows.</summary>
	public static IEnumerable<string> Paths { get { return ByPath.Keys; } }

	/// <summary>
	/// Keys use the default string comparer, so "Radius" does not match "radius". Because the
	/// entries use the indexer initializer, a key written twice keeps its later value instead of
	/// failing when the type initializes. A new setting needs its exact path here, or callers get
	/// null for it.
	/// </summary>
	private static readonly Dictionary<string, MeasureQuantity> ByPath = new Dictionary<string, MeasureQuantity>
	{
		["radius"] = MeasureQuantity.Length,
		["surfaceGravity"] = MeasureQuantity.Acceleration,
		["appearance.surfaceStrokeMetres"] = MeasureQuantity.Length,
		["orbit.periapsis"] = MeasureQuantity.Length,
		["orbit.apoapsis"] = MeasureQuantity.Length,
		["orbit.semiMajorAxis"] = MeasureQuantity.Length,
		["orbit.period"] = MeasureQuantity.Time,
		["binary.semiMajorAxis"] = MeasureQuantity.Length,
		["binary.period"] = MeasureQuantity.Time,
		["orbit.argumentOfPeriapsis"] = MeasureQuantity.Angle,
		["orbit.meanAnomalyAtEpoch"] = MeasureQuantity.Angle,
		["binary.periapsis"] = MeasureQuantity.Length,
		["binary.apoapsis"] = MeasureQuantity.Length,
		["binary.argumentOfPeriapsis"] = MeasureQuantity.Angle,
		["binary.meanAnomalyAtEpoch"] = MeasureQuantity.Angle,
		["atmosphere.surfaceDensity"] = MeasureQuantity.Density,
		["atmosphere.surfacePressure"] = MeasureQuantity.Pressure,
		["atmosphere.scaleHeight"] = MeasureQuantity.Length,
		["atmosphere.topAltitude"] = MeasureQuantity.Length,
		["terrain.minimumHeightMetres"] = MeasureQuantity.Length,
		["water.density"] = MeasureQuantity.Density,
		["water.temperatureK"] = MeasureQuantity.Temperature,
		["water.viscosityPaS"] = MeasureQuantity.Viscosity,
		["water.heatTransferWPerM2K"] = MeasureQuantity.HeatTransfer,
		["water.splashdownSpeed"] = MeasureQuantity.Speed,
		["water.maxDepth"] = MeasureQuantity.Length,
		["water.surfaceStrokeMetres"] = MeasureQuantity.Length,
		["water.coastWidthMetres"] = MeasureQuantity.Length,
		["water.deepWidthMetres"] = MeasureQuantity.Length,
		["water.waveAmplitudeMetres"] = MeasureQuantity.Length,
		["water.waveLengthMetres"] = MeasureQuantity.Length,
		["water.wavePeriodSeconds"] = MeasureQuantity.Time,
		["water.surfaceVisibilityMetres"] = MeasureQuantity.Length,
		["water.deepVisibilityMetres"] = MeasureQuantity.Length,
		["water.darknessDepthMetres"] = MeasureQuantity.Length,
		["water.depthAtWhiteMetres"] = MeasureQuantity.Length,
		["appearance.atmosphereGradient.heightMetres"] = MeasureQuantity.Length,
		["appearance.cloudCover.speedMetresPerSecond"] = MeasureQuantity.Speed,
		["gasEnvelope.oneBarTemperatureK"] = MeasureQuantity.Temperature,
		["gasEnvelope.lapseKPerMetre"] = MeasureQuantity.TemperatureGradient,
		["gasEnvelope.coreTemperatureK"] = MeasureQuantity.Temperature,
		["gasEnvelope.maxDensity"] = MeasureQuantity.Density,
		["appearance.rocks.minSizeMetres"] = MeasureQuantity.Length,
		["appearance.rocks.maxSizeMetres"] = MeasureQuantity.Length,
		["appearance.rocks.maxTiltRad"] = MeasureQuantity.Angle,
		["appearance.surfaceTexture.depthMetres"] = MeasureQuantity.Length,
		["appearance.surfaceTexture.tileWidthMetres"] = MeasureQuantity.Length,
		["appearance.picture.rotationRad"] = MeasureQuantity.Angle,

		// Per item of each array.
		["appearance.skyGradient[].altitudeMetres"] = MeasureQuantity.Length,
		["appearance.atmosphereVisuals.cloudLayers[].altitudeMetres"] = MeasureQuantity.Length,
		["appearance.atmosphereVisuals.cloudLayers[].thicknessMetres"] = MeasureQuantity.Length,
		["appearance.atmosphereVisuals.cloudLayers[].featureWidthMetres"] = MeasureQuantity.Length,
		["appearance.atmosphereVisuals.cloudLayers[].featureHeightMetres"] = MeasureQuantity.Length,
		["appearance.atmosphereVisuals.cloudLayers[].windMetresPerSecond"] = MeasureQuantity.Speed,
		["appearance.atmosphereVisuals.cloudLayers[].latitudeCentreRad"] = MeasureQuantity.Angle,
		["appearance.atmosphereVisuals.cloudLayers[].latitudeSpreadRad"] = MeasureQuantity.Angle,
		["appearance.atmosphereVisuals.hazeLayers[].baseAltitudeMetres"] = MeasureQuantity.Length,
		["appearance.atmosphereVisuals.hazeLayers[].topAltitudeMetres"] = MeasureQuantity.Length,
		["appearance.atmosphereVisuals.hazeLayers[].windMetresPerSecond"] = MeasureQuantity.Speed,
		["terrain.layers[].heightMetres"] = MeasureQuantity.Length,
		["terrain.features[].angleRad"] = MeasureQuantity.Angle,
		["terrain.features[].widthMetres"] = MeasureQuantity.Length,
		["terrain.features[].heightMetres"] = MeasureQuantity.Length,
		["terrain.caves[].angleRad"] = MeasureQuantity.Angle,
		["terrain.caves[].lengthMetres"] = MeasureQuantity.Length,
		["terrain.caves[].heightMetres"] = MeasureQuantity.Length,
		["terrain.caves[].depthMetres"] = MeasureQuantity.Length,
		["terrain.caves[].entranceWidthMetres"] = MeasureQuantity.Length,
		["water.waveHarmonics[].amplitudeMetres"] = MeasureQuantity.Length,
		["water.waveHarmonics[].lengthMetres"] = MeasureQuantity.Length,
		["water.waveHarmonics[].periodSeconds"] = MeasureQuantity.Time,
	};
}
