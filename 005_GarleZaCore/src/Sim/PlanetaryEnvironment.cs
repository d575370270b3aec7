using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using GarleZa.Core.Bodies;
using GarleZa.Core.Maths;

namespace GarleZa.Core.Sim;

public static class PlanetaryEnvironment
{
    // The stars lighting a system: an explicit list if given, otherwise the
    // root's binary pair, or the root body itself.
    private readonly struct Stars
    {
        private readonly IReadOnlyList<CelestialBody>? _list;
        private readonly CelestialBody _root;
        public Stars(CelestialBody primary, IReadOnlyList<CelestialBody>? list)
        {
            _list = list;
            _root = primary;
            while (_root.Parent != null) _root = _root.Parent;
        }
        public int Count => _list != null ? _list.Count
            : _root.IsBarycenter ? (_root.BinaryPrimary != null ? 1 : 0)
                + (_root.BinarySecondary != null ? 1 : 0) : 1;
        public CelestialBody this[int index] => _list != null ? _list[index]
            : _root.IsBarycenter ? index == 0 && _root.BinaryPrimary != null
                ? _root.BinaryPrimary! : _root.BinarySecondary! : _root;
    }
    // The cosmic background sky at 2.725 K.
    private static readonly double BackgroundInfrared =
        5.670374419e-08 * Math.Pow(2.725, 4.0);
    public static ThermalEnvironmentSample Sample(CelestialBody primary, Vec2D local,
        double time = 0, IBodyMotionSource? motion = null,
        IReadOnlyList<CelestialBody>? stars = null,
        IReadOnlyList<CelestialBody>? bodies = null)
    {
        // Starting the frame resets the thread's shared position cache, so every lookup in this
        // sample reuses one position per body.
        BodyFrame? frame = SimFastPaths.Disabled ? null : BodyFrame.Start(time, motion);
        // The sample point in the same frame as the other bodies: the primary's position plus the
        // local offset.
        Vec2D position = At(primary, time, motion, frame) + local;
        double altitude = primary.AtmosphereAltitudeAt(local);
        Atmosphere? atmosphere = primary.Atmosphere;
        bool localAtmosphere = atmosphere?.ContainsAltitude(altitude) ?? false;
        var profileSample = atmosphere?.SampleAtAltitude(altitude) ?? default;
        // Inside a gas body's atmosphere, with no profile or below the
        // profile's lowest layer, the temperature comes from the gas envelope.
        var gas = primary.Gas;
        // This assumes a profile has at least one layer.
        if (gas != null && localAtmosphere
            && (atmosphere!.Profile == null
                || altitude < atmosphere.Profile.Definition.Layers[0].AltitudeMetres
                    * atmosphere.ProfileAltitudeScale))
        {
            profileSample = profileSample with { TemperatureK = gas.AmbientTemperatureAt(
                local.Length, local.Length - altitude) };
        }
        var sources = new Stars(primary, stars);
        double direct = 0;
        for (int i = 0; i < sources.Count; i++)
            direct += Direct(sources[i], primary, local, position, time, motion, bodies, frame);
        // Starlight is dimmed only when the point lies inside the atmosphere's altitude range;
        // above it, the full flux arrives.
        if (localAtmosphere) direct *= profileSample.SolarTransmission;
        double infrared = BackgroundInfrared;
        double reflected = 0;
        bool localAtmosphericGas = localAtmosphere && atmosphere?.Profile != null;
        if (localAtmosphericGas)
        {
            // Below the lowest layer a gas body radiates at its ambient
            // temperature; otherwise the profile's mean infrared applies.
            if (primary.Gas != null
                && altitude < atmosphere!.Profile!.Definition.Layers[0].AltitudeMetres
                    * atmosphere.ProfileAltitudeScale)
                infrared += 5.670374419e-08 *
                    Math.Pow(profileSample.TemperatureK, 4.0);
            else
                infrared += 0.5 * (profileSample.UpwardInfraredWPerM2
                    + profileSample.DownwardInfraredWPerM2);
        }
        // With an explicit body list every body contributes; otherwise the
        // primary and its parent do.
        if (bodies != null)
        {
            for (int i = 0; i < bodies.Count; i++)
                AddBody(bodies[i], primary, local, position, time, motion,
                    frame, sources, localAtmosphericGas,
                    localAtmosphere ? profileSample.SolarTransmission : 1.0,
                    ref infrared, ref reflected);
        }
        else
        {
            // Without a list, only the primary and its parent count; AddBody skips the parent if
            // it is a barycenter.
            AddBody(primary, primary, local, position, time, motion, frame,
                sources, localAtmosphericGas,
                localAtmosphere ? profileSample.SolarTransmission : 1.0,
                ref infrared, ref reflected);
            if (primary.Parent != null)
                AddBody(primary.Parent, primary, local, position, time, motion,
                    frame, sources, localAtmosphericGas,
                    localAtmosphere ? profileSample.SolarTransmission : 1.0,
                    ref infrared, ref reflected);
        }
        // Clearing drops the body references the thread-static frame would otherwise keep after
        // the sample.
        frame?.End();
        return new ThermalEnvironmentSample(direct, reflected, infrared, profileSample);
    }
    // One non-luminous body's emission and reflected sunlight, weighted by
    // the share of sky it fills.
    private static void AddBody(CelestialBody body, CelestialBody primary, Vec2D local,
        Vec2D position, double time, IBodyMotionSource? motion,
        BodyFrame? frame, Stars stars, bool localProfile,
        double transmission, ref double infrared, ref double reflected)
    {
        var radiation = body.Radiation;
        // Self-luminous bodies are counted through Direct instead, so they are skipped here to
        // avoid counting them twice.
        if (radiation == null
            || (body.AuthoredLuminosity.HasValue && body.AuthoredLuminosity.Value > 0)
            || body.IsBarycenter) return;
        // Inside the primary's profiled atmosphere the profile's infrared already includes the
        // body's emission, so it is not added again.
        bool insideProfile = body == primary && localProfile;
        Vec2D center = At(body, time, motion, frame);
        // For the primary, local equals position minus center but avoids the precision lost when
        // large coordinates are subtracted.
        Vec2D toBody = (body == primary ? local : position - center);
        double distance = toBody.Length;
        double radius = (body.Gas != null
                ? body.SurfaceRadiusAt(Math.Atan2(toBody.Y, toBody.X)) : body.Radius)
            + radiation.EmissionAltitudeMetres * body.AtmosphereHeightFactor;
        double viewFactor = HullViewFactor(radius, distance);
        if (viewFactor < 1.0e-12) return;
        // The sunlight from every star falling on the body's face as seen
        // from the sample point.
        double illumination = 0;
        for (int s = 0; s < stars.Count; s++)
        {
            var star = stars[s];
            if (!star.RadiatesHeat || star == body) continue;
            Vec2D starRay = At(star, time, motion, frame) - center;
            double dis = starRay.Length;
            if (dis <= 0) continue;
            double starFlux = star.RadiantFluxAt(dis);
            // Cosine between the body-to-point and body-to-star directions; 1 puts the point over
            // the sub-stellar spot. With zero distance it falls back to 0.
            double mu = distance > 0 ? Math.Clamp(toBody.Dot(starRay) / (distance * dis), -1.0, 1.0) : 0.0;
            double theta = Math.Acos(mu);
            // The lit fraction of the visible face, averaged: 2/3 at mu = 1, about 0.212 at mu =
            // 0, 0 at mu = -1.
            double halo = (2.0 / 3.0) * (Math.Sin(theta) + (Math.PI - theta) * mu)
                / Math.PI;
            // Blend weight: 1 at or below the radius, where only the local sun angle matters; at
            // twice the radius it is 0.0625, so the halo dominates.
            double immerse = Math.Pow(Math.Min(1.0, radius / Math.Max(radius, distance)), 4.0);
            double catchDay = immerse * Math.Max(0.0, mu) + (1.0 - immerse) * halo;
            illumination += starFlux * catchDay;
        }
        // The body's thermal emission, unless the sample lies inside its own
        // profiled atmosphere, and its reflected sunlight.
        if (!insideProfile)
            infrared += viewFactor * InfraredEmission(radiation, illumination);
        // At the surface the view factor is 0.5, so reflected light is twice albedo times
        // illumination times transmission.
        reflected += 4.0 * viewFactor * radiation.BondAlbedo * illumination * transmission;
    }
    // The power a body radiates: a measured value, a temperature's black-body
    // emission, or the balance of night emission, internal heat and absorbed light.
    public static double InfraredEmission(BodyRadiation radiation, double illumination) =>
        radiation.OutgoingInfraredWPerM2 is double measured ? measured
        : radiation.SurfaceTemperatureK is double temperature
            ? radiation.InfraredEmissivity * 5.670374419e-08 * Math.Pow(temperature, 4.0)
            : radiation.InfraredEmissivity * 5.670374419e-08 * Math.Pow(radiation.NightTemperatureK, 4.0)
                + radiation.InternalHeatFluxWPerM2
                + (1.0 - radiation.BondAlbedo) * illumination;
    private static Vec2D At(CelestialBody body, double time, IBodyMotionSource? motion,
        BodyFrame? frame)
        => frame != null ? frame.Position(body) : body.PositionAtTime(time, motion);
    // One frame's body positions, kept per thread and reused by every lookup
    // until the frame ends.
    private sealed class BodyFrame
    {
        [ThreadStatic] private static BodyFrame? _current;
        private CelestialBody[] _bodies = new CelestialBody[8];
        private Vec2D[] _positions = new Vec2D[8];
        private int _count;
        private double _time;
        private IBodyMotionSource? _motion;
        private ThermalBodyMotionCache? _cache;
        public static BodyFrame Start(double time, IBodyMotionSource? motion)
        {
            // One frame per thread is created on first use and then reused.
            var frame = _current ??= new BodyFrame();
            Array.Clear(frame._bodies, 0, frame._count);
            frame._count = 0;
            frame._time = time;
            frame._motion = motion;
            // With a ThermalBodyMotionCache the cache's lookup is used; any other source falls
            // back to PositionAtTime.
            frame._cache = motion as ThermalBodyMotionCache;
            return frame;
        }
        public void End()
        {
            Array.Clear(_bodies, 0, _count);
            _count = 0;
            _motion = null;
            _cache = null;
        }
        public Vec2D Position(CelestialBody body)
        {
            for (int i = 0; i < _count; i++)
                if (ReferenceEquals(_bodies[i], body)) return _positions[i];
            Vec2D position = _cache != null
                ? _cache.PositionOf(body, _time)
                : body.PositionAtTime(_time, _motion);
            if (_count == _bodies.Length)
            {
                // Capacity doubles from the initial 8.
                Array.Resize(ref _bodies, 2 * _count);
                Array.Resize(ref _positions, 2 * _count);
            }
            _bodies[_count] = body;
            _positions[_count] = position;
            _count++;
            return position;
        }
    }
    // Share of the whole sky that a sphere of this radius covers at this distance.
    public static double HullViewFactor(double radius, double distance)
    {
        if (radius <= 0) return 0.0;
        // Inside or on the sphere the angular radius is capped at 90 degrees.
        double sin = Math.Min(1.0, radius / Math.Max(radius, distance));
        double sin2 = sin * sin;
        // Equals (1 - cos)/2, written to avoid cancellation for distant bodies. On the surface it
        // is 0.5; at twice the radius it is about 0.067.
        return sin2 / (2.0 * (1.0 + Math.Sqrt(1.0 - sin2)));
    }
    // One star's flux reaching a point, dimmed by any body covering part of its disc.
    public static double Direct(CelestialBody star, CelestialBody primary, Vec2D local, Vec2D position,
        double time, IBodyMotionSource? motion,
        IReadOnlyList<CelestialBody>? bodies) =>
        Direct(star, primary, local, position, time, motion, bodies, null);
    private static double Direct(CelestialBody star, CelestialBody primary, Vec2D local, Vec2D position,
        double time, IBodyMotionSource? motion,
        IReadOnlyList<CelestialBody>? bodies, BodyFrame? frame)
    {
        if (!star.RadiatesHeat) return 0;
        Vec2D starRay = (star == primary ? (-local) : At(star, time, motion, frame) - position);
        double distance = starRay.Length;
        double flux = star.RadiantFluxAt(distance);
        // Standing on or inside the star, nothing can come between it and the point.
        if (distance <= star.Radius) return flux; // standing on its photosphere
        double visible = 1.0;
        // Every other body nearer than the star and on its side may cover
        // part of its disc.
        int count = bodies?.Count ?? 1;
        for (int i = 0; i < count && visible > 0; i++)
        {
            var body = bodies == null ? primary : bodies[i];
            if (body == star || body.IsBarycenter) continue;
            Vec2D bodyRay = (body == primary ? (-local) : At(body, time, motion, frame) - position);
            double bodyDistance = bodyRay.Length;
            // Only bodies strictly between the point and the star's distance can block it.
            if (bodyDistance >= distance || bodyDistance <= 0) continue;
            // Bodies on the far side of the point from the star block nothing.
            if (bodyRay.Dot(starRay) <= 0) continue;
            double cos = bodyRay.Dot(starRay) / (bodyDistance * distance);
            // Only the deepest single cover counts; partial covers by several bodies are not
            // combined.
            visible = Math.Min(visible,
                VisibleStellarDisc(star.Radius, distance, body.Radius, bodyDistance, cos));
        }
        return flux * visible;
    }
    // Two small discs clearly apart cannot overlap. This gate avoids inverse
    // trigonometry for them.
    private static bool ClearlyApart(double sinA, double sinB, double directionCosine)
    {
        // The negated comparisons also send NaN to the exact path; discs wider than 30 degrees
        // take it too.
        if (!(sinA < 0.5) || !(sinB < 0.5)) return false;
        double cosA = Math.Sqrt(1.0 - sinA * sinA);
        double cosB = Math.Sqrt(1.0 - sinB * sinB);
        // A small margin keeps near-tangent contacts on the exact path.
        const double Tolerance = 1.0e-9;
        // cosA*cosB - sinA*sinB is cos(A + B); a smaller direction cosine means the centres are
        // farther apart than the summed radii.
        return directionCosine < cosA * cosB - sinA * sinB - Tolerance;
    }
    // Fraction, 0..1, of one star's disc left unblocked by one circle.
    public static double VisibleStellarDisc(double starRadius, double starDistance,
        double blockerRadius, double blockerDistance, double directionCosine)
    {
        if (starRadius <= 0 || starDistance <= 0
            || blockerRadius <= 0 || blockerDistance <= 0) return 1.0;
        if (!SimFastPaths.Disabled
            && ClearlyApart(starRadius / starDistance, blockerRadius / blockerDistance,
                directionCosine))
            return 1.0;
        // Angular radii; the cap keeps Asin defined when a point lies inside a sphere.
        double sd = Math.Asin(Math.Min(1.0, starRadius / starDistance));
        double bd = Math.Asin(Math.Min(1.0, blockerRadius / blockerDistance));
        double center = Math.Acos(Math.Clamp(directionCosine, -1.0, 1.0));
        if (center >= sd + bd) return 1.0;
        // One disc lies inside the other: a larger blocker hides everything, a smaller one removes
        // its area share. A blocker half the star's size leaves 0.75.
        if (center <= Math.Abs(bd - sd))
            return bd >= sd ? 0.0 : 1.0 - (bd * bd) / (sd * sd);
        // Area of the lens where the two discs overlap.
        double overlap = sd * sd * Math.Acos(Math.Clamp((center * center + sd * sd - bd * bd) / (2.0 * center * sd), -1.0, 1.0))
            + bd * bd * Math.Acos(Math.Clamp((center * center + bd * bd - sd * sd) / (2.0 * center * bd), -1.0, 1.0))
            - 0.5 * Math.Sqrt(Math.Max(0.0, (-center + sd + bd) * (center + sd - bd)
                * (center - sd + bd) * (center + sd + bd)));
        // Clamping absorbs rounding in the lens formula near tangency.
        return Math.Clamp(1.0 - overlap / (Math.PI * sd * sd), 0.0, 1.0);
    }
}
