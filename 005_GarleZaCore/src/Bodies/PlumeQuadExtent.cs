using System;

namespace GarleZa.Core.Bodies;

// The logical quad a plume occupies in drift paint local units, derived from the same look the shader bends with so width height and drift grow together
public readonly record struct PlumeQuadExtent( double Left, double Right, double Top )
{
   public const double CanopyLumpLift = .07434;
   public const double ShellFadeOut = .3;
   public const double FullerSide = 1.112;
   public const double FlattestOutline = 2.9;
   public const double DepositRingShare = 1.2475, DepositReach = .0825, JetTop = 1.4084507042253522, EscapeHaze = 0.9400875000000001, DriftTailTop = 1.65;
   public const double FountainLeaderTop = 2.0766250000000004, TopFade = .2, Margin = .05, FissureEndMargin = .1;

   public static PlumeQuadExtent For( PlumeLook look )
   {
      // Take the lift from the same look field the shader bends with instead of repeating the producer multiplication in two spots
      double height = look.HeightMetres, leeMetres = look.DriftMetres;
      // Everything below is in plume heights, since each metre value is divided by the height.
      double drift = leeMetres / height;

      if( look.IsHotFissure )
      {
         // Hot fissures span half their vent width plus an end margin on each side under a fixed top
         double representedWidth = look.VentWidthMetres * 0.5 / height + FissureEndMargin;

         return new PlumeQuadExtent( -representedWidth, representedWidth, FountainLeaderTop + Margin );
      }

      // Gas plumes: carve height into the same vent ring and shell slope so widening spread and flowing the drift grow the quad together
      double eyeMetres = look.VentWidthMetres / 2 / height;
      // The ring grows with the sine of twice the spread half angle, plus a quarter of the vent
      // width.
      double spreadRing = 2 * Math.Sin( 2 * look.SpreadHalfAngleRad ) + look.VentWidthMetres / 4 / height;

      double swirlReach = Math.Max( OutlineReach( spreadRing ), DepositRingShare * spreadRing + DepositReach ) + eyeMetres;

      // Only whether the escape is above zero matters here.
      var eject = Math.Clamp( look.Escape, 0f, 1f );

      // An escaping plume needs at least the escape haze past the vent on both sides
      if( eject > 0 )
         swirlReach = Math.Max( swirlReach, eyeMetres + EscapeHaze );
      swirlReach += Margin;
      // Drift widens only the side it leans toward, so a drift of -.5 moves the left edge out by
      // .5.
      double left = -( swirlReach + ( drift < 0 ? -drift : 0 ) ), right = swirlReach + ( drift > 0 ? drift : 0 );

      // A drifting plume reaches the drift tail top, a standing one the canopy with its lump lift
      double topLift = Math.Abs( drift ) > Margin ? DriftTailTop : 1.3 + CanopyLumpLift;

      if( eject > 0 ) // The leader must grow with the heat jet tail
         topLift = Math.Max( topLift, JetTop );

      // A standing plume with no escape tops out at 1.37434 + .2 + .05 = 1.62434.
      return new PlumeQuadExtent( left, right, topLift + TopFade + Margin );
   }

   // Horizontal reach at the flattest outline height, taken on the fuller and the thinner side of the ring
   public static double OutlineReach( double ring )
   {
      // The floor keeps the later division by the ring away from zero.
      double reach = Math.Max( ring, 0.001 );

      // With FullerSide 1.112 the thinner side is scaled by .888.
      return Math.Max( FadeReach( reach * FullerSide ), FadeReach( reach * ( 2 - FullerSide ) ) );
   }

   // Bisects for the radius where the outline's normalised drop falls below the fade out level
   static double FadeReach( double ring )
   {
      // At the ring itself the drop is 0, which is above the fade level, so lo starts on the inner
      // side.
      var lo = ring;
      var hi = ring * 2 + .6;

      for( int i = 0; i < 48; i++ )
      {
         var mid = .5 * ( lo + hi );
         var height = Math.Pow( mid / ring, FlattestOutline );
         var slope = FlattestOutline * height / mid;

         if( ( 1 - height ) / Math.Sqrt( 1 + slope * slope ) >= -ShellFadeOut )
            lo = mid;
         else
            hi = mid;
      }

      // Returning hi keeps the reach on or past the fade point; if the start bound never falls
      // below it, 2 × ring + .6 comes back.
      return hi;
   }
}
