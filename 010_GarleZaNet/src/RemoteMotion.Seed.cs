using System.Numerics;
using GarleZa.Core.Bodies;
using GarleZa.Core.Maths;
using GarleZa.Core.Sim;

namespace GarleZa.Net;

public sealed partial class RemoteMotion
{
    /// <summary>A vessel being discovered, so the snapshot that delivered it appears immediately.</summary>
    public static RemoteMotion Seeded(Vessel v, double snapshotTime)
    {
        // A fresh motion is empty, so this first Observe always stores the record.
        var motion = new RemoteMotion();
        motion.Observe(v, snapshotTime, v.Rails);
        return motion;
    }

    /// <summary>
    /// A snapshot after the owner's vessel came to rest. The record already carries
    /// where it came to rest, so playing it keeps that.
    /// </summary>
    public RemoteMotion ContinueToRest(Vessel v, double snapshotTime)
    {
        // Observe drops a snapshot no newer than the newest record, so a repeated rest snapshot
        // changes nothing.
        Observe(v, snapshotTime, v.Rails);
        return this;
    }
}
