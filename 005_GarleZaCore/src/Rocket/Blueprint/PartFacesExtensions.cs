using GarleZa.Core.Rocket.Parts;

namespace GarleZa.Core.Rocket.Blueprint
{
    /// <summary>Helpers mapping a local-frame direction index to its <see cref="PartFaces"/>
    /// flag, so callers share these rather than repeating the bit arithmetic.</summary>
    public static class PartFacesExtensions
    {
        /// <summary>The flag for a local-frame direction index, taken modulo 4.</summary>
        public static PartFaces OfLocalDir(int localDir) => (PartFaces)(1 << (localDir & 3));

        public static bool HasLocalDir(this PartFaces faces, int localDir) => (faces & OfLocalDir(localDir)) != 0;
    }
}
