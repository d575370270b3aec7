/*
 * Checks a body's terrain definition before any geometry is built, and returns the first problem
 * as a message naming the field or index at fault, or null when everything passes. FindIssue first
 * rejects caves combined with a 2D water map or a material mask, then TerrainIssue works through
 * caves, layers and features, the mask, and finally either the sampled-radial or the noise
 * parameters. For those last two, zero or negative fields are replaced by defaults before the
 * helpers run. Besides plain range checks, the helpers multiply parameters together, scaled by a
 * headroom factor, and require the product to stay finite. Checks run in a fixed order and stop at
 * the first failure.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace GarleZa.Core.Bodies
{
	public static class BodyTerrainValidation
	{
		/// <summary>
		/// These headroom factors are only ever multiplied into finiteness probes, never used as
		/// limits in their own right.
		/// </summary>
		private const double NoiseEvaluationHeadroom = 16;
		private const double SampledDerivativeHeadroom = 100;
		private const double MaximumChainPixels = 1e30;
		private const int MaximumFeatures = 64;
		private const int MaximumLayers = 12;
		private const int MaximumRepetitions = 4000000;
		private const long MaximumMaskPixels = 16777216;

		public const int MaximumNoiseOctaves = 32;

		/// <summary>
		/// 32 × 8192 = 262144 samples.
		/// </summary>
		public const int MaximumNoiseSamples = MaximumNoiseOctaves * 8192;

		public const int MaximumRadialSamples = 1048576;
		public const int MaximumDetailOctaves = 12;
		public const double MinimumChainSpacingPixels = 0.25;

		/// <summary>
		/// The largest share of the radius that the layers and the features together may add as relief.
		/// </summary>
		public const double MaximumLayerReliefFraction = 0.5;

		/// <summary>The longest feature name that is accepted.</summary>
		public const int MaximumFeatureNameLength = 48;

		/// <summary>
		/// Returns the nameof() of the first parameter out of range, so a caller can rename it.
		/// Returns null when every parameter passes.
		/// </summary>
		internal static string NoiseArgument(double amplitude, int baseFrequency, int octaves,
			double persistence, double lacunarity, double ridgeFactor, double sharpness, double warpStrength,
			int sampleCount, int bakedOctaves)
		{
			// The amplitude ceiling shrinks as the octave count grows: with 8 octaves it is
			// float.MaxValue / 32. A non-positive octave count still divides by 4, and octaves is
			// then rejected on its own check.
			if (!double.IsFinite(amplitude) || amplitude < 0 ||
				amplitude > float.MaxValue / (4 * Math.Max(1, octaves))) return nameof(amplitude);
			if (baseFrequency < 1) return nameof(baseFrequency);
			if (octaves < 1 || octaves > MaximumNoiseOctaves) return nameof(octaves);
			if (!InRange(persistence, 0, 1)) return nameof(persistence);
			if (!double.IsFinite(lacunarity) || lacunarity < 1) return nameof(lacunarity);
			if (!InRange(ridgeFactor, 0, 1)) return nameof(ridgeFactor);
			if (!double.IsFinite(sharpness) || sharpness <= 0) return nameof(sharpness);
			if (!InRange(warpStrength, 0, 1)) return nameof(warpStrength);
			if (sampleCount < 3 || sampleCount > MaximumNoiseSamples) return nameof(sampleCount);
			if (bakedOctaves < 0 || bakedOctaves > MaximumNoiseOctaves) return nameof(bakedOctaves);

			// Walks the frequency of each octave as base × lacunarity^i and reports "lacunarity"
			// if any octave's frequency, or its product with amplitude, octaves, sharpness and
			// headroom, overflows. Base 7, lacunarity 2 and 8 octaves end at 7 × 2^7 = 896.
			var frequency = (double)baseFrequency;
			for (int i = 0; i < octaves; i++)
			{
				if (!double.IsFinite(frequency * NoiseEvaluationHeadroom) ||
					!double.IsFinite(frequency * amplitude * NoiseEvaluationHeadroom * octaves * sharpness))
					return nameof(lacunarity);
				// The last octave is not multiplied again, so the probe never tests a frequency
				// that no octave uses.
				if (i + 1 < octaves) frequency *= lacunarity;
			}
			return null;
		}

		/// <summary>
		/// Returns null for a body with no terrain. Every other message comes back with the
		/// "terrain." prefix added here.
		/// </summary>
		public static string FindIssue(BodyDef body)
		{
			// The cave conflict is tested before the null-terrain check; the type pattern fails on
			// a null terrain, so that order is harmless.
			if (body.Terrain is TerrainDef withCaves && withCaves.Caves is { Count: > 0 } &&
				(withCaves.MaterialMask != null || body.Water is { Map: not null } or { MapFile: not null }))
				return "terrain.caves need a body without a 2D water map or concave material mask";
			if (body.Terrain is not { } terrain) return null;
			var issue = TerrainIssue(body.Radius, terrain);
			return issue == null ? null : "terrain." + issue;
		}

		/// <summary>
		/// Checks a terrain definition and returns the first issue found, or <c>null</c>.
		/// </summary>
		private static string TerrainIssue(double radius, TerrainDef t)
		{
			if (t.MinimumHeightMetres is { } h && (!double.IsFinite(h) || !double.IsFinite(radius + h)))
				return "minimumHeightMetres must produce finite geometry";
			// A null or empty kind passes and falls through to the noise checks below. Matching
			// ignores case.
			if (!string.IsNullOrEmpty(t.Kind) && !t.Kind.Equals("noise", StringComparison.OrdinalIgnoreCase) &&
				!t.Kind.Equals("sampledRadial", StringComparison.OrdinalIgnoreCase) &&
				!t.Kind.Equals("layers", StringComparison.OrdinalIgnoreCase))
				return "kind must be noise, layers or sampledRadial";
			if (t.Caves is { Count: > 0 } caves && TerrainCaves.Issue(caves, radius) is { } caveIssue) return caveIssue;

			// The layers kind returns as soon as the layer and feature checks finish, so the
			// material mask and the noise fields are not checked for it.
			if (string.Equals(t.Kind, "layers", StringComparison.OrdinalIgnoreCase))
				return LayersIssue(t.Layers ?? Array.Empty<TerrainLayerDef>(), radius, t.Features);
			if (t.MaterialMask is { } mask && MaskIssue(mask) is { } maskIssue) return "materialMask." + maskIssue;
			// Other kinds still validate any layers or features they carry, with the same relief
			// budget.
			if ((t.Layers is { Count: > 0 } || t.Features is { Count: > 0 }) &&
				LayersIssue(t.Layers ?? Array.Empty<TerrainLayerDef>(), radius, t.Features) is { } layersIssue) return layersIssue;

			// A negative detailAmplitude passes here and becomes the default 0.6. Zero octaves
			// means 6 and zero persistence means 0.5. With no height samples there is nothing more
			// to check.
			if (string.Equals(t.Kind, "sampledRadial", StringComparison.OrdinalIgnoreCase))
			{
				if (!double.IsFinite(t.DetailAmplitude)) return "detailAmplitude must be finite";
				if (t.DetailOctaves < 0 || t.DetailOctaves > MaximumDetailOctaves)
					return $"detailOctaves must be 0 (default) or 1–{MaximumDetailOctaves}";
				if (!InRange(t.DetailPersistence, 0, 1))
					return "detailPersistence must be 0 (default) or greater than 0 and at most 1";
				return t.HeightSamplesMetres == null ? null : SampledIssue(t.HeightSamplesMetres,
					t.DetailAmplitude < 0 ? 0.6 : t.DetailAmplitude,
					t.DetailOctaves == 0 ? 6 : t.DetailOctaves, t.DetailPersistence == 0 ? 0.5 : t.DetailPersistence, radius);
			}

			// From here the kind is noise, or is left empty; each zero field selects the default
			// shown in the call below.
			if (t.BaseFrequency < 0) return "baseFrequency must be non-negative (0 selects the default)";
			if (t.Octaves < 0) return "octaves must be non-negative (0 selects the default)";
			if (!InRange(t.Persistence, 0, 1))
				return "persistence must be between 0 and 1 (0 selects the default)";
			if (!double.IsFinite(t.Lacunarity) || t.Lacunarity < 0)
				return "lacunarity must be 0 (default) or at least 1";
			if (!double.IsFinite(t.Sharpness) || t.Sharpness < 0)
				return "sharpness must be non-negative (0 selects the default)";

			// Amplitude is absolute: radius × AmplitudeFraction. The sample count (16384) and
			// baked octaves (6) are fixed here, and an "amplitude" failure is reported under the
			// authored field name amplitudeFraction.
			return NoiseArgument(radius * t.AmplitudeFraction, t.BaseFrequency == 0 ? 7 : t.BaseFrequency,
				t.Octaves == 0 ? 8 : t.Octaves, t.Persistence == 0 ? 0.55 : t.Persistence,
				t.Lacunarity == 0 ? 2 : t.Lacunarity, t.RidgeFactor, t.Sharpness == 0 ? 1 : t.Sharpness,
				t.WarpStrength, 16384, 6) is { } noiseIssue
					? (noiseIssue == "amplitude" ? "amplitudeFraction" : noiseIssue) +
						" exceeds the supported range or finite terrain computation budget"
					: null;
		}

		/// <summary>
		/// radius defaults to 0, which checks the samples only against their own magnitude.
		/// </summary>
		internal static string SampledIssue(IReadOnlyList<double> samples, double detailAmplitude,
			int detailOctaves, double detailPersistence, double radius = 0)
		{
			if (samples.Count < 3 || samples.Count > MaximumRadialSamples)
				return $"heightSamplesMetres must contain 3–{MaximumRadialSamples} samples";
			if (!double.IsFinite(detailAmplitude) || detailAmplitude < 0)
				return "detailAmplitude must be finite and non-negative";
			if (detailOctaves < 0 || detailOctaves > MaximumDetailOctaves)
				return $"detailOctaves must be 0–{MaximumDetailOctaves}";
			if (!double.IsFinite(detailPersistence) || detailPersistence <= 0 || detailPersistence > 1)
				return "detailPersistence must be greater than 0 and at most 1";

			var authoredMagnitude = 0.0;
			for (int i = 0; i < samples.Count; i++)
			{
				var sample = samples[i];
				if (!double.IsFinite(sample) || !double.IsFinite(radius + sample))
					return $"heightSamplesMetres[{i}] must produce finite geometry";
				authoredMagnitude = Math.Max(authoredMagnitude, Math.Abs(sample));
			}
			// The largest absolute sample bounds the height delta. A 1000 m peak with amplitude
			// 0.6 and 6 octaves gives 1000 × (2 + 7.2) = 9200. That value is scaled by the sample
			// count, 2^octaves and the derivative headroom for the finiteness probe; octaves is at
			// most 12, so the shift cannot overflow.
			var sampleDelta = authoredMagnitude * (2 + 2 * detailAmplitude * detailOctaves);
			return double.IsFinite(radius + sampleDelta) &&
				double.IsFinite(sampleDelta * samples.Count * (1 << detailOctaves) * SampledDerivativeHeadroom)
				? null : "detailAmplitude and heightSamplesMetres exceed finite geometry limits";
		}

		/// <summary>Why a layer stack or its placed features cannot be built, or <c>null</c>.</summary>
		/// <remarks>
		/// The relief bound is the sum of the absolute heights of every feature and every enabled layer,
		/// and it must stay within <see cref="MaximumLayerReliefFraction"/> of <c>radius</c>.
		/// </remarks>
		public static string LayersIssue(IReadOnlyList<TerrainLayerDef> layers, double radius,
			IReadOnlyList<TerrainFeatureDef> features = null)
		{
			// Features are checked one by one before any layer. A non-finite radius skips the two
			// limits that depend on it.
			if (features != null)
			{
				if (features.Count > MaximumFeatures)
					return $"features can hold at most {MaximumFeatures} placed landforms";
				for (var i = 0; i < features.Count; i++)
				{
					var feature = features[i];
					var path = $"features[{i}].";
					if (!Enum.IsDefined(feature.Shape)) return path + "shape is not a known landform";
					if (!double.IsFinite(feature.AngleRad)) return path + "angleRad must be finite";
					if (feature.Name is { } name && name.Length > MaximumFeatureNameLength)
						return path + $"name must be at most {MaximumFeatureNameLength} characters";
					if (feature.ShowOnMap && string.IsNullOrWhiteSpace(feature.Name))
						return path + "a feature shown on the map needs a name";
					if (!double.IsFinite(feature.HeightMetres)) return path + "heightMetres must be finite";
					if (!double.IsFinite(feature.WidthMetres) || feature.WidthMetres <= 0)
						return path + "widthMetres must be positive";
					// π × radius is half the circumference, so no feature may wrap more than
					// halfway round the body.
					if (double.IsFinite(radius) && feature.WidthMetres > Math.PI * radius)
						return path + "widthMetres must be at most half the circumference";
					if (double.IsFinite(radius) && Math.Abs(feature.HeightMetres) > radius * MaximumLayerReliefFraction)
						return path + "heightMetres must stay under " +
							(100 * MaximumLayerReliefFraction).ToString("0", CultureInfo.InvariantCulture) + "% of the radius";
				}
			}

			if (layers.Count > MaximumLayers)
				return $"layers can hold at most {MaximumLayers} layers";
			// Every feature's height counts towards the budget, but only enabled layers do. With
			// radius 1000, a 300 m feature and an enabled 250 m layer total 550 m, which exceeds
			// the 500 m limit.
			var reliefBound = 0.0;
			if (features != null)
				foreach (var feature in features) reliefBound += Math.Abs(feature.HeightMetres);
			for (var i = 0; i < layers.Count; i++)
			{
				var layer = layers[i];
				var path = $"layers[{i}].";
				if (!Enum.IsDefined(layer.Shape)) return path + "shape is not a known landform";
				if (layer.Repetitions < 1 || layer.Repetitions > MaximumRepetitions)
					return path + "repetitions must be 1 to " +
						MaximumRepetitions.ToString("N0", CultureInfo.InvariantCulture);
				if (!double.IsFinite(layer.HeightMetres)) return path + "heightMetres must be finite";
				if (!InRange(layer.Detail, 0, 1)) return path + "detail must be 0 to 1";
				// A layer may only be masked by one that comes before it, so layer 0 can only use
				// -1.
				if (layer.MaskLayer < -1 || layer.MaskLayer >= i)
					return path + "maskLayer must name an earlier layer, or -1 for none";
				if (layer.Enabled) reliefBound += Math.Abs(layer.HeightMetres);
			}
			// A sum of finite heights can still overflow to infinity, so the total is checked
			// separately.
			if (!double.IsFinite(reliefBound)) return "layers must produce finite geometry";
			if (double.IsFinite(radius) && reliefBound > radius * MaximumLayerReliefFraction)
				return "layers and features add up to " + reliefBound.ToString("N0", CultureInfo.InvariantCulture) +
					" m of relief; keep the total under " + (100 * MaximumLayerReliefFraction).ToString("0", CultureInfo.InvariantCulture) + "% of the radius";
			return null;
		}

		internal static string MaskIssue(MaterialMaskDef mask)
		{
			// The pixel count is computed in long so that a large width × height cannot wrap
			// around as int. The limit is 4096 × 4096.
			if (mask.Width < 2 || mask.Height < 2 || (long)mask.Width * mask.Height > MaximumMaskPixels)
				return $"width/height must be at least 2 and contain at most {MaximumMaskPixels} pixels";
			if (!double.IsFinite(mask.MetresPerPixel) || mask.MetresPerPixel <= 0)
				return "metresPerPixel must be finite and positive";
			// The extent adds the larger side to both absolute origin offsets. A 100 × 50 mask
			// with origin (10, −20) at 2 m per pixel gives (100 + 30) × 2 = 260 m, and its square
			// must stay finite.
			double extent = (Math.Max(mask.Width, mask.Height) + Math.Abs(mask.OriginPixelX) + Math.Abs(mask.OriginPixelY)) *
				mask.MetresPerPixel;
			if (!double.IsFinite(extent * extent))
				return "origin/metresPerPixel exceed finite geometry limits";
			// Each chain setting is optional; when present it must fall within its range, up to
			// 1e30 pixels.
			if (mask.ChainSmoothingPixels is { } smoothing && !InRange(smoothing, 0, MaximumChainPixels))
				return "chainSmoothingPixels must be finite and non-negative";
			if (mask.ChainMaxDeviationPixels is { } deviation && !InRange(deviation, 0, MaximumChainPixels))
				return "chainMaxDeviationPixels must be finite and non-negative";
			if (mask.ChainVertexSpacingPixels is { } spacing && !InRange(spacing, MinimumChainSpacingPixels, MaximumChainPixels))
				return $"chainVertexSpacingPixels must be at least {MinimumChainSpacingPixels}";
			return null;
		}

		/// <summary>
		/// NaN and the infinities fail because of the IsFinite test.
		/// </summary>
		private static bool InRange(double value, double min, double max) =>
			double.IsFinite(value) && value >= min && value <= max;
	}
}
