/*
 * Computes a content fingerprint by feeding water, wheel, winch and wing definitions into a
 * ContentHashWriter, one field at a time in a fixed order. Each writer opens a scope with Enter,
 * writes a type-name tag, then the fields, and closes with Leave; nested definitions are written
 * inside their parent's scope by calling the matching writer. Writers that take a nullable
 * parameter first write a presence flag. Nullable fields are written as a flag followed by the
 * value only when present. Changing the order, adding a field or changing a tag changes every
 * fingerprint these writers produce.
 */
using System;
using System.Security.Cryptography;
using System.Text;
using GarleZa.Core.Bodies;
using GarleZa.Core.Rocket.Parts;

namespace GarleZa.Net.Authority;

internal static partial class SimulationContentFingerprint
{
    /// <summary>
    /// Unlike the other writers here, this one writes no presence flag and reads value's members
    /// directly, so it relies on the caller to supply a value.
    /// </summary>
    internal static void WriteWaterDef(ContentHashWriter w, WaterDef value)
    {
        w.Enter();
        w.String("WaterDef");
        // A flag-then-value pair keeps a missing value from hashing like a present one: a null
        // SurfaceOpacity writes only false, while 0.5 writes true then 0.5.
        w.Bool(value.SurfaceOpacity.HasValue);
        if (value.SurfaceOpacity.HasValue)
        {
            w.Double(value.SurfaceOpacity.Value);
        }

        w.Bool(value.FarOpacity.HasValue);
        if (value.FarOpacity.HasValue)
        {
            w.Double(value.FarOpacity.Value);
        }

        w.Bool(value.DeepOpacity.HasValue);
        if (value.DeepOpacity.HasValue)
        {
            w.Double(value.DeepOpacity.Value);
        }

        w.Bool(value.SurfaceVisibilityMetres.HasValue);
        if (value.SurfaceVisibilityMetres.HasValue)
        {
            w.Double(value.SurfaceVisibilityMetres.Value);
        }

        w.Bool(value.DeepVisibilityMetres.HasValue);
        if (value.DeepVisibilityMetres.HasValue)
        {
            w.Double(value.DeepVisibilityMetres.Value);
        }

        w.Bool(value.DarknessDepthMetres.HasValue);
        if (value.DarknessDepthMetres.HasValue)
        {
            w.Double(value.DarknessDepthMetres.Value);
        }

        w.Double(value.WaveAmplitudeMetres);
        w.Double(value.WaveLengthMetres);
        w.Double(value.WavePeriodSeconds);
        // The harmonics are written as a count followed by each component in index order, so
        // reordering the list changes the hash; a null list writes -1 where the count would go.
        if (value.WaveHarmonics is { } wHar)
        {
            w.Count(wHar.Count);
            for (int i = 0; i < wHar.Count; i++)
            {
                WriteWaveComponent(w, wHar[i]);
            }
        }
        else
        {
            w.Int(-1);
        }

        // The map writer emits its own presence flag, so a null Map needs no check here.
        WriteWaterMapDef(w, value.Map);
        w.String(value.MapFile);
        w.Bool(value.MapFromGeneratedArt);
        w.Double(value.CoastWidthMetres);
        w.Double(value.DeepWidthMetres);
        w.Double(value.SeaLevelFraction);
        w.UInt(value.SurfaceColor);
        w.UInt(value.DeepColor);
        w.Double(value.SurfaceStrokeMetres);
        w.Double(value.Density);
        w.Double(value.SplashdownSpeed);
        w.Double(value.MaxDepth);
        w.Bool(value.Liquid.HasValue);
        if (value.Liquid.HasValue)
        {
            // The enum is cast to its int value and then widened to the long that this writer call
            // takes.
            w.Long((int)value.Liquid.Value);
        }

        w.Bool(value.TemperatureK.HasValue);
        if (value.TemperatureK.HasValue)
        {
            w.Double(value.TemperatureK.Value);
        }

        w.Bool(value.ViscosityPaS.HasValue);
        if (value.ViscosityPaS.HasValue)
        {
            w.Double(value.ViscosityPaS.Value);
        }

        w.Bool(value.HeatTransferWPerM2K.HasValue);
        if (value.HeatTransferWPerM2K.HasValue)
        {
            w.Double(value.HeatTransferWPerM2K.Value);
        }

        w.Bool(value.ShoreColor.HasValue);
        if (value.ShoreColor.HasValue)
        {
            w.UInt(value.ShoreColor.Value);
        }

        w.String(value.DepthMapFile);
        w.Bool(value.DepthAtWhiteMetres.HasValue);
        if (value.DepthAtWhiteMetres.HasValue)
        {
            w.Double(value.DepthAtWhiteMetres.Value);
        }

        // Leave comes after the last nested write so the coast detail stays inside the WaterDef
        // scope opened by Enter.
        WriteCoastDetailDef(w, value.CoastDetail);
        w.Leave();
    }

    internal static void WriteWaterMapDef(ContentHashWriter w, WaterMapDef? value)
    {
        // The flag is written before the early return, so an absent map contributes exactly one
        // false and no Enter or Leave.
        w.Bool(value is not null);
        if (value is null)
        {
            return;
        }

        w.Enter();
        // The type-name tag separates definitions whose fields would otherwise hash alike;
        // WaveComponent and WingSpec each write four doubles, and only their tags tell them apart.
        w.String("WaterMapDef");
        w.Int(value.Width);
        w.Int(value.Height);
        w.Double(value.DistanceRangePixels);
        w.String(value.Encoding);
        w.String(value.SamplesDeflateBase64);
        w.Leave();
    }

    internal static void WriteWaveComponent(ContentHashWriter w, WaveComponent value)
    {
        w.Enter();
        w.String("WaveComponent");
        w.Double(value.AmplitudeMetres);
        w.Double(value.LengthMetres);
        w.Double(value.PeriodSeconds);
        w.Double(value.Phase);
        w.Leave();
    }

    internal static void WriteWheelSpec(ContentHashWriter w, WheelSpec? value)
    {
        w.Bool(value is not null);
        if (value is null)
        {
            return;
        }

        w.Enter();
        w.String("WheelSpec");
        w.Double(value.Radius);
        w.Double(value.DriveTorque);
        w.Double(value.SuspensionTravel);
        w.Double(value.GripMu);
        // The tuning writer runs before Leave, so its flag and fields belong to this wheel's
        // scope.
        WriteWheelTuningSpec(w, value.Tuning);
        w.Leave();
    }

    internal static void WriteWheelTuningSpec(ContentHashWriter w, GarleZa.Core.Rocket.Parts.WheelTuningSpec? value)
    {
        w.Bool(value is not null);
        if (value is null)
        {
            return;
        }

        w.Enter();
        w.String("WheelTuningSpec");
        // Each optional tuning value writes its own presence flag, so a spec with only
        // DampingRatio set hashes as false, false, true and then the ratio.
        w.Bool(value.TargetSpeedMetresPerSec.HasValue);
        if (value.TargetSpeedMetresPerSec.HasValue)
        {
            w.Double(value.TargetSpeedMetresPerSec.Value);
        }

        w.Bool(value.MaxDriveAccel.HasValue);
        if (value.MaxDriveAccel.HasValue)
        {
            w.Double(value.MaxDriveAccel.Value);
        }

        w.Bool(value.DampingRatio.HasValue);
        if (value.DampingRatio.HasValue)
        {
            w.Double(value.DampingRatio.Value);
        }

        w.Leave();
    }

    internal static void WriteWinchSpec(ContentHashWriter w, WinchSpec? value)
    {
        w.Bool(value is not null);
        if (value is null)
        {
            return;
        }

        w.Enter();
        w.String("WinchSpec");
        w.Double(value.MinLengthMetres);
        w.Double(value.MaxLengthMetres);
        w.Double(value.ReelSpeedMetresPerSecond);
        w.Double(value.MaxForceNewtons);
        w.Double(value.PowerDrawKw);
        w.Double(value.Efficiency);
        w.Leave();
    }

    internal static void WriteWingSpec(ContentHashWriter w, WingSpec? value)
    {
        w.Bool(value is not null);
        if (value is null)
        {
            return;
        }

        w.Enter();
        w.String("WingSpec");
        w.Double(value.LiftAreaM2);
        w.Double(value.LiftSlopePerRad);
        w.Double(value.StallAngleRad);
        w.Double(value.ControlDeflectionRad);
        w.Leave();
    }
}
