using System;

namespace GarleZa.Core.Bodies;

public readonly record struct PlumeDisplayState( float Now, float OneRiseAgo, float TwoRisesAgo, float Strength, bool Blurred )
{
   public float Peak => Math.Max( Now, Math.Max( OneRiseAgo, TwoRisesAgo ) );
}

// What a vent shows at one moment, shared by every body so the drift shader sees one definition of flush and fountain
public static class PlumeDisplay
{
   public const double CycleBlurSeconds = 3;

   // Samples the vent now, one rise ago and two rises ago
   public static PlumeDisplayState Sample( PlumeSite site, double simSeconds, double simRate )
   {
      double period = site.Look.RiseSeconds;
      var state = site.StateAt( simSeconds );
      // A zero RiseSeconds puts all three samples at the same moment.
      float now = state.Intensity, before = site.StateAt( simSeconds - period ).Intensity, earlier = site.StateAt( simSeconds - 2 * period ).Intensity;
      float strength = state.Strength;
      var activity = site.Activity;

      // A roaming site shows nothing from samples that fall in an earlier cycle
      if( site.Roams )
      {
         long cycle = activity.CycleIndex( simSeconds, site.Key );

         // The site has moved since that sample, so the old activity is hidden.
         if( activity.CycleIndex( simSeconds - period, site.Key ) != cycle )
            before = 0;

         if( activity.CycleIndex( simSeconds - 2 * period, site.Key ) != cycle )
            earlier = 0;
      }

      // Under warp every sample blends toward the mean intensity and strength
      float blend = WarpBlend( activity, simRate );

      if( blend > 0 )
      {
         float mean = WarpIntensity( activity );
         // A blend of 1 replaces each sample with the mean exactly.
         now += ( mean - now ) * blend;
         before += ( mean - before ) * blend;
         earlier += ( mean - earlier ) * blend;
         strength += ( MeanStrength( activity ) - strength ) * blend;
      }

      // The state counts as blurred once the warped cycle is under 2.25 s, where t passes .5.
      return new PlumeDisplayState( now, before, earlier, strength, blend > .5f );
   }

   // Episodic vents blend toward their mean once a warped cycle gets shorter than CycleBlurSeconds, smoothstepped over 1.5 s
   public static float WarpBlend( PlumeActivity activity, double simRate )
   {
      // The negated test also returns 0 for a NaN rate and for real time or slower.
      if( !activity.IsEpisodic || !( simRate > 1 ) )
         return 0;

      double scheduled = activity.PeriodSeconds / simRate;
      // A 60 s period at rate 30 is 2 s on screen, so t is .667 and the blend is about .74; at 3 s
      // or more it is 0, at 1.5 s or less it is 1.
      double t = Math.Clamp( ( CycleBlurSeconds - scheduled ) / 1.5, 0, 1 );
      return (float)( t * t * ( 3 - 2 * t ) );
   }

   // Mean over a cycle, the quiet level plus the active share weighted by chance and active fraction
   public static float MeanIntensity( PlumeActivity activity )
   {
      if( !activity.IsEpisodic )
         return 1;

      double quiet = Unit( activity.QuietLevel );
      // Quiet .2, chance .5 and active fraction .4 give .2 + .8 × .5 × .4 = .36.
      return (float)( quiet + ( 1 - quiet ) * Unit( activity.Chance ) * Unit( activity.ActiveFraction ) );
   }

   /// <summary>
   /// The square root lifts the warped level, so .36 shows as .6.
   /// </summary>
   public static float WarpIntensity( PlumeActivity activity ) => (float)Math.Sqrt( MeanIntensity( activity ) );

   /// <summary>
   /// A variation of .4 gives a mean strength of .8.
   /// </summary>
   public static float MeanStrength( PlumeActivity activity ) => (float)( 1 - .5 * Unit( activity.StrengthVariation ) );

   /// <summary>
   /// NaN and infinities count as 0.
   /// </summary>
   static double Unit( double v ) => double.IsFinite( v ) ? Math.Clamp( v, 0, 1 ) : 0;
}
