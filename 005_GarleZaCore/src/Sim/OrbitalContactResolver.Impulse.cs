using GarleZa.Core.Maths;

namespace GarleZa.Core.Sim;

public static partial class OrbitalContactResolver
{
    /// <summary>
    /// Resolves one contact between two hulls: a normal impulse that stops them closing (with
    /// <paramref name="restitution"/> above <see cref="RestitutionSpeedThreshold"/>), Coulomb
    /// friction along the surface, and a positional push that removes the overlap beyond
    /// <see cref="SeparationSlopMetres"/>, shared by inverse mass. The normal points from
    /// <paramref name="b"/> towards <paramref name="a"/>; <paramref name="sweep"/> is the extra
    /// closing velocity of moving deploy shapes at the contact. A <paramref name="driven"/> vessel
    /// is the support a shock is driven from: it is held still and the other takes the whole push.
    /// </summary>
    private static void ApplyContactImpulseAndCorrection(WorldState state, in LocalFrame frame, Vessel a, Vessel b,
        Vec2D normal, in ContactInfo contact, double restitution, Vec2D sweep, Vessel? driven)
    {
        if (!(normal.LengthSquared > 1e-18)) return;
        Vec2D n = normal.Normalized();
        var (invA, invB) = ContactInverseMasses(state, in frame, a, b, n, contact.Penetration > SeparationSlopMetres);
        if (ReferenceEquals(driven, a)) invA = 0.0;
        else if (ReferenceEquals(driven, b)) invB = 0.0;
        double invMass = invA + invB;
        if (!(invMass > 0.0)) return;
        double invIa = invA > 0.0 ? InverseInertia(a) : 0.0, invIb = invB > 0.0 ? InverseInertia(b) : 0.0;
        Vec2D positionA = frame.Position(a.State), positionB = frame.Position(b.State);
        Vec2D point = contact.Point, armA = point - positionA, armB = point - positionB;

        Vec2D relative = RelativeVelocityAtPoint(in frame, a, b, point) + sweep;
        double closing = relative.Dot(n);
        if (closing < 0.0)
        {
            double bounce = -closing > RestitutionSpeedThreshold ? restitution : 0.0;
            double armAn = armA.Cross(n), armBn = armB.Cross(n);
            double k = invMass + armAn * armAn * invIa + armBn * armBn * invIb;
            if (k > 0.0)
            {
                double j = -(1.0 + bounce) * closing / k;
                Vec2D impulse = n * j;
                Vec2D slide = relative - n * closing;
                double slideSpeed = slide.Length;
                if (slideSpeed > 1e-9)
                {
                    Vec2D t = slide * (1.0 / slideSpeed);
                    double armAt = armA.Cross(t), armBt = armB.Cross(t);
                    double kt = invMass + armAt * armAt * invIa + armBt * armBt * invIb;
                    if (kt > 0.0)
                        impulse += t * Math.Clamp(-slideSpeed / kt, -ContactFrictionCoefficient * j, ContactFrictionCoefficient * j);
                }
                ApplyPairImpulse(a, b, point, impulse, invA, invB, invIa, invIb, positionA, positionB);
            }
        }

        double depth = contact.Penetration - SeparationSlopMetres;
        if (depth > 0.0)
        {
            a.State.PrecisePosition += n * (depth * invA / invMass);
            b.State.PrecisePosition -= n * (depth * invB / invMass);
        }
    }
}
