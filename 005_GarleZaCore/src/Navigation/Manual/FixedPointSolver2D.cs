using System.Collections.Generic;
using GarleZa.Core.Maths;

namespace GarleZa.Core.Navigation.Manual;

/// <summary>
/// Accelerated iteration toward a self-consistency, used to close assumed-exit loops.
///
/// Each round feeds an argument forward and records the image it returned. Samples are kept
/// ranked by their residual, and the next argument is taken from the best samples by one of
/// three kinds of step, highest order first, falling back whenever one of them fails: a fixed
/// point of the affine map fitted through three samples, the intersection along the line
/// through two samples, or plain (possibly damped) feedback.
/// </summary>
public sealed class FixedPointSolver2D
{
    /// <summary>
    /// An argument fed forward and its image; the residual is their difference, zero at a fixed
    /// point.
    /// </summary>
    private readonly record struct Sample(Vec2D Argument, Vec2D Image)
    {
        public double ResidualSquared => (Image - Argument).LengthSquared;
    }

    // Triples whose arguments make an angle of smaller sine fail outright rather than
    // returning huge, meaningless extrapolations.
    private const double MinSine = 0.04;

    // Sine of the smallest angle a fed-back guess must make with the line through the last
    // two arguments; its cosine follows from it.
    private const double NudgeSine = 0.05;
    /// <summary>
    /// √(1 − 0.05²) = √0.9975 ≈ 0.99875, pairing with NudgeSine as the cosine and sine of one
    /// angle.
    /// </summary>
    private static readonly double NudgeCosine = Math.Sqrt(0.9975);

    /// <summary>
    /// Sorted by descending residual, so the best sample is always last.
    /// </summary>
    private readonly List<Sample> _samples = new();

    // The most recently added sample, whatever its rank.
    private Sample _latest;
    private Method _lastMethod;

    private enum Method
    {
        None,
        FixedPoint,
        Damped,
        Line,
        MultiSecant,
    }

    private bool _fixedPointSuitable = true;
    private bool _lineFailed;
    private bool _multiSecantFailed;

    public int Count => _samples.Count;

    public void Reset()
    {
        _samples.Clear();
        _latest = default;
        _lastMethod = Method.None;
        _fixedPointSuitable = true;
        _lineFailed = false;
        _multiSecantFailed = false;
    }

    /// <summary>
    /// Records one round: <paramref name="argument"/> was fed forward, <paramref name="image"/>
    /// is what it returned.
    /// </summary>
    public void Add(Vec2D argument, Vec2D image)
    {
        var sample = new Sample(argument, image);
        _latest = sample;

        double score = sample.ResidualSquared;
        int index = _samples.Count;
        // Walks down past every sample whose residual does not exceed the new one. A tie therefore
        // ranks the new sample below the old one, and a NaN residual sinks to the front.
        while (index > 0 && !(score < _samples[index - 1].ResidualSquared))
        {
            index--;
        }

        _samples.Insert(index, sample);

        // A method whose result did not rank among the samples it was built from is marked
        // as failed.
        var last = _samples.Count - 1;
        // index == last means the new sample is the best. A fixed-point step fails unless it
        // becomes the best. A line step fails unless it lands in the best two, and a multi-secant
        // step unless it lands in the best three.
        switch (_lastMethod)
        {
            case Method.FixedPoint:
                if (index < last)
                {
                    // Only Reset clears this flag. From then on, feedback and line steps are
                    // halved toward the argument.
                    _fixedPointSuitable = false;
                }
                break;
            case Method.Line:
                if (index < last - 1)
                {
                    _lineFailed = true;
                }
                break;
            case Method.MultiSecant:
                if (index < last - 2)
                {
                    _multiSecantFailed = true;
                }
                break;
        }

        // A sample that ranks among the best is enough contrast to try them again.
        if (index >= last - 2)
        {
            _multiSecantFailed = false;
            if (index >= last - 1)
            {
                _lineFailed = false;
            }
        }
    }

    /// <summary>
    /// The argument to feed forward next.
    /// </summary>
    public Vec2D Estimate()
    {
        // Requires at least one sample: with none, last is -1 and indexing throws.
        int last = _samples.Count - 1;

        if (_samples.Count > 2)
        {
            // While this flag is set, the latest sample ranks below the best three, since any
            // sample ranking among them clears the flag. Swapping it in for the worst of the three
            // keeps the triple distinct.
            Sample first = _multiSecantFailed ? _latest : _samples[last - 2];
            Sample second = _samples[last - 1];
            Sample better = _samples[last];

            if (TryMultiSecant(first, second, better, out Vec2D extrapolation))
            {
                _lastMethod = Method.MultiSecant;
                return extrapolation;
            }
        }

        if (_samples.Count >= 2)
        {
            // Likewise, while this flag is set the latest sample ranks below the best two.
            Sample better = _lineFailed ? _latest : _samples[last - 1];
            Sample latest = _samples[last];

            if (TryLine(better, latest, out Vec2D extrapolation))
            {
                _lastMethod = Method.Line;
                return extrapolation;
            }
        }

        Sample newest = _samples[last];
        Vec2D guess;

        if (_fixedPointSuitable)
        {
            _lastMethod = Method.FixedPoint;
            guess = newest.Image;
        }
        else
        {
            _lastMethod = Method.Damped;
            // Halfway between the argument and its image.
            guess = (newest.Argument + newest.Image) * 0.5;
        }

        // Feeding back a point that lies on the line through the last two arguments folds
        // the process onto itself. Nudged off, ever so slightly, so that the next samples
        // span a plane again.
        if (_samples.Count > 1)
        {
            Sample better = _samples[last - 1];
            guess = NudgedOffLine(better.Argument, newest.Argument, guess);
        }

        return guess;
    }

    private static bool TryMultiSecant(Sample first, Sample second, Sample third, out Vec2D result)
    {
        result = default;

        double x1 = first.Argument.X, y1 = first.Argument.Y;
        double x2 = second.Argument.X, y2 = second.Argument.Y;
        double x3 = third.Argument.X, y3 = third.Argument.Y;

        double determinant = y1 * (x3 - x2) + y2 * (x1 - x3) + y3 * (x2 - x1);

        // Three arguments nearly in line leave the fit without a direction to extrapolate in:
        // the sine of the angle between the two shorter sides of their triangle must reach
        // MinSine.
        double first2 = (second.Argument - first.Argument).LengthSquared;
        double second2 = (third.Argument - first.Argument).LengthSquared;
        double third2 = (third.Argument - second.Argument).LengthSquared;
        double baseline = first2 > second2 && first2 > third2 ? second2 * third2
            : second2 > first2 && second2 > third2 ? first2 * third2
            : first2 * second2;
        if (determinant * determinant < MinSine * MinSine * baseline)
        {
            return false;
        }

        double sy1 = first.Image.X, sy2 = second.Image.X, sy3 = third.Image.X;
        double ty1 = first.Image.Y, ty2 = second.Image.Y, ty3 = third.Image.Y;

        // The affine map fitted through the three samples, scaled by the determinant.
        double axx = sy1 * (y2 - y3) + sy2 * (y3 - y1) + sy3 * (y1 - y2);
        double axy = sy1 * (x3 - x2) + sy2 * (x1 - x3) + sy3 * (x2 - x1);
        double ayx = ty1 * (y2 - y3) + ty2 * (y3 - y1) + ty3 * (y1 - y2);
        double ayy = ty1 * (x3 - x2) + ty2 * (x1 - x3) + ty3 * (x2 - x1);
        double cx = sy1 * (x2 * y3 - x3 * y2) + sy2 * (x3 * y1 - x1 * y3) + sy3 * (x1 * y2 - x2 * y1);
        double cy = ty1 * (x2 * y3 - x3 * y2) + ty2 * (x3 * y1 - x1 * y3) + ty3 * (x1 * y2 - x2 * y1);

        // The fixed point of that map, by Cramer's rule.
        double denominator = (axx - determinant) * (ayy - determinant) - axy * ayx;
        double numeratorX = cy * axy - cx * (ayy - determinant);
        double numeratorY = cx * ayx - cy * (axx - determinant);

        // A fixed point far beyond the scale of the arguments is not trusted.
        double scale = Math.Max(first.Argument.Length, Math.Max(second.Argument.Length, third.Argument.Length));

        // Fails unless the fixed point lies within 100 times the longest argument length; a zero
        // or NaN denominator fails here as well. For example, arguments no longer than 2 allow a
        // result out to 200.
        if (!(Math.Sqrt((numeratorX * numeratorX) + (numeratorY * numeratorY)) < 100 * Math.Abs(denominator) * scale))
        {
            return false;
        }

        result = new Vec2D(numeratorX / denominator, numeratorY / denominator);
        return double.IsFinite(result.LengthSquared);
    }

    private bool TryLine(Sample first, Sample second, out Vec2D result)
    {
        result = default;

        Vec2D error0 = first.Image - first.Argument;
        Vec2D delta = (second.Image - second.Argument) - error0;

        // Along the line the residual is taken as error0 + t·delta, and positive/negative is the t
        // that minimises its length. For example, residuals (1, 0) and (−1, 0) give delta (−2, 0),
        // positive 2 and negative 4, so t = 0.5, the midpoint.
        double positive = -error0.Dot(delta);
        double negative = delta.LengthSquared;

        // Fails when the residual barely changes between the samples or the intersection lies
        // far beyond them.
        if (!(Math.Abs(positive) < 10 * negative))
        {
            return false;
        }

        double factor = positive / negative;
        // The argument and the image are interpolated with the same t.
        Vec2D argument = first.Argument + (second.Argument - first.Argument) * factor;
        Vec2D image = first.Image + (second.Image - first.Image) * factor;

        // Once plain feedback has proved unsuitable, the step is damped toward the argument.
        result = _fixedPointSuitable ? image : (argument + image) * 0.5;
        return true;
    }

    /// <summary>
    /// Moves <paramref name="guess"/> sideways off the line through <paramref name="first"/>
    /// and <paramref name="second"/>, keeping its travel along it.
    /// </summary>
    private static Vec2D NudgedOffLine(Vec2D first, Vec2D second, Vec2D guess)
    {
        Vec2D direction = second - first;
        double arguments = direction.Length;
        // Coincident or NaN arguments give no line, so the guess passes through unchanged.
        if (!(arguments > 0))
        {
            return guess;
        }

        Vec2D midpoint = (first + second) * 0.5;
        // The pivot is whichever end lies on the guess's side of the midpoint.
        Vec2D pivot = (guess - midpoint).Dot(direction) < 0 ? first : second;

        Vec2D extrapolation = guess - pivot;
        double extrapolationLength = extrapolation.Length;

        // Proportional to the sine of the angle between the line and the extrapolation from its end.
        double sine = direction.Cross(extrapolation);
        // A guess already at least NudgeSine off the line is kept. A guess on the pivot itself has
        // zero extrapolation and also comes back unchanged.
        if (Math.Abs(sine) > NudgeSine * arguments * extrapolationLength)
        {
            return guess;
        }

        // Turned to the side the extrapolation already leans toward.
        double dot = direction.Dot(extrapolation);
        double nudgeSine = (sine > 0 && dot < 0) || (sine < 0 && dot > 0) ? -NudgeSine : NudgeSine;

        Vec2D unit = direction.Rotated(NudgeCosine, nudgeSine) / arguments;
        return pivot + unit * extrapolation.Dot(unit);
    }
}
