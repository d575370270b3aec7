using GarleZa.Core.Maths;
using GarleZa.Core.Rocket.Blueprint;

namespace GarleZa.UI;

internal sealed partial class GridCanvasController
{
    /// <summary>An imported outline: the parts fitted to it, their tapers and its hull.</summary>
    private sealed partial record ImportOutline
    {
        public GridPart[] Parts { get => _parts; init => _parts = value; }

        public TankTaper[] Tapers { get => _tapers; init => _tapers = value; }

        public Vec2D[] Hull { get => _hull; init => _hull = value; }

        /// <summary>
        /// Positional order is Parts, Tapers, Hull, so `var (parts, tapers, hull) = outline;`
        /// unpacks them in that order.
        /// </summary>
        public void Deconstruct(out GridPart[] Parts, out TankTaper[] Tapers, out Vec2D[] Hull)
        {
            Parts = this.Parts;
            Tapers = this.Tapers;
            Hull = this.Hull;
        }
    }

    /// <summary>The kind of section gesture in progress.</summary>
    private enum SectionGesture
    {
        /// <summary>
        /// None is the enum's zero value, so an unset field of this type means no gesture is in
        /// progress.
        /// </summary>
        None,
        /// <summary>Turns the section about its own centre.</summary>
        Turn,
        /// <summary>Slides the section along its height.</summary>
        Move,
        /// <summary>Orbits about the section pivot.</summary>
        Pivot,
    }
}
