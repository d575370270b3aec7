using System;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using GarleZa.Core.Bodies;

namespace GarleZa.Core.Sim;

/// <summary>Owns the moment when the game acts on a body's surface fields. A geology core one hundred mega-pixels wide has no place inside the frame that
/// decides to launch, sleep or land, so the game names that moment from ahead instead. One conditional table records whether a warm-up was issued for
/// each body: the tick asks one table and the table does no work. The warm-up yields before any of its work begins, so the record stands for the whole
/// of it.</summary>
public sealed class SurfaceWarmup
{
    /// <summary>How close, in metres of sea surface, a hull must be before that body's core is read on its behalf.</summary>
    public const double ApproachMetres = 50000;

    private readonly Func<Action, Task> _run;

    private readonly ConditionalWeakTable<CelestialBody, object> _started =
        new ConditionalWeakTable<CelestialBody, object>();

    private string _failure;

    private static readonly object Started = new object();

    public SurfaceWarmup(Func<Action, Task> run)
    {
        _run = run ?? throw new ArgumentNullException(nameof(run));
    }

    /// <summary>A hull nearly on the sea surface warms its primary's core in the background: the first touchdown meets the finished table.</summary>
    public void Update(WorldState world, Action<string> report = null)
    {
        ArgumentNullException.ThrowIfNull(world);
        // Exchange clears the slot so a failure is reported once. With no report callback it is
        // dropped.
        string failure = Interlocked.Exchange(ref _failure, null);
        if (failure != null && report != null)
        {
            report(failure);
        }

        WorldVesselCollection vessels = world.Vessels;
        for (int i = 0; i < vessels.Count; i++)
        {
            if (Wants(vessels[i]))
            {
                Prepare(vessels[i].PrimaryBody);
            }
        }
    }

    /// <summary>Reads the cores of every body a hull is on the sea surface of, and returns only once it has.</summary>
    public void PrepareNow(WorldState world, Action<string> report = null)
    {
        ArgumentNullException.ThrowIfNull(world);
        WorldVesselCollection vessels = world.Vessels;
        for (int i = 0; i < vessels.Count; i++)
        {
            if (Wants(vessels[i]))
            {
                CelestialBody body = vessels[i].PrimaryBody;
                // The body is marked before the work runs, so a failure here is never retried, and
                // Prepare later skips it as well.
                if (!_started.TryGetValue(body, out object mark))
                {
                    _started.Add(body, Started);
                    try
                    {
                        body.PrepareSurfaceContent();
                    }
                    catch (Exception e) when (e is not OutOfMemoryException)
                    {
                        if (report != null)
                        {
                            report(Failure(body, e));
                        }
                    }
                }
                else if (mark is Task pending)
                {
                    pending.Wait();
                }
            }
        }
    }

    /// <summary>Whether a hull can touch this body's surface at all. A sleeping hull on rails meets none of it, a hull in the core's helpers' reach
    /// meets all of it, and every other sleeping hull in the world — the fleet most of a real jump holds in reserve stages — meets none either. The
    /// altitude is the far stage's own naïve gate, applied a step earlier.</summary>
    private static bool Wants(Vessel vessel)
    {
        CelestialBody body = vessel.PrimaryBody;
        // The altitude is distance from the body's centre minus its radius. Example: radius 600000
        // and distance 640000 give 40000, which is within 50000.
        return body.HasMaterialField
               && vessel.State.Position.Length - body.Radius <= ApproachMetres
               && (!vessel.Sleeping || SleepResolver.ReadsSleepersSurface(body));
    }

    private static string Failure(CelestialBody body, Exception e)
    {
        return "Could not prepare " + body.Id + "'s surface ahead: " + e.Message;
    }

    /// <summary>Issues a body's warm-up the once, on the calling thread: the game sits on a frame thread that also tests the local surface last.</summary>
    public void Prepare(CelestialBody body)
    {
        // ConditionalWeakTable.Add throws on a key already present, so this check-then-add relies
        // on a single calling thread.
        if (_started.TryGetValue(body, out _))
        {
            return;
        }

        _started.Add(body, Started);
        // The returned task is kept so PrepareNow can wait on it. Failures reach the caller only through _failure on a
        // later Update, and a newer failure replaces one not yet reported.
        Task pending = _run(() =>
        {
            try
            {
                body.PrepareSurfaceContent();
            }
            catch (Exception e) when (e is not OutOfMemoryException)
            {
                Interlocked.Exchange(ref _failure, Failure(body, e));
            }
        });
        _started.AddOrUpdate(body, pending);
    }
}
