using System.Runtime.InteropServices;
using GarleZa.Core.Bodies;

namespace GarleZa.Core.Sim;

public static partial class PlumeImpingement
{
    public sealed partial class SurfaceCache
    {
        /// <summary>
        /// The memoized row of the 5 cm bin holding <paramref name="theta"/> on the vessel's body,
        /// sampled at the bin's centre angle the first time: contact and solid radii and whether it
        /// is ocean. The table is dropped whole once it reaches <see cref="MaxEntries"/> rows.
        /// </summary>
        private ref Entry EntryAt(WorldState world, Vessel vessel, double theta)
        {
            CelestialBody body = vessel.PrimaryBody;
            Bind(world, body);
            double bin = Math.Floor(theta * _binsPerRadian);
            if (_entries.Count >= MaxEntries && !_entries.ContainsKey((long)bin)) _entries.Clear();
            ref Entry entry = ref CollectionsMarshal.GetValueRefOrAddDefault(_entries, (long)bin, out bool exists);
            if (!exists)
            {
                double angle = (bin + 0.5) / _binsPerRadian;
                entry.Contact = SurfaceContactResolver.ContactRadiusAt(world, vessel, angle);
                entry.Solid = SurfaceContactResolver.SolidSurfaceRadiusAt(world, vessel, angle);
                // Only a body with water marks ocean bins; Clearance relies on it.
                if (body.Water != null && body.IsOceanAt(angle)) entry.Flags |= OceanFlag;
            }
            return ref entry;
        }
    }
}
