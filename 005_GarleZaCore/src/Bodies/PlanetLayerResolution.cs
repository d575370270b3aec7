using System;

namespace GarleZa.Core.Bodies;

// Pure raster sizing for the planet layers, kept off the GPU path
public static class PlanetLayerResolution
{
   public const double BalancedScale = .7;
   public const double HeavyScale = .6;
   public const double HeavyEnterMs = 15;
   /// <summary>
   /// An estimate between 12 and 15 ms keeps whichever state is current; only crossing 15 enters
   /// heavy and only dropping below 12 leaves it.
   /// </summary>
   public const double HeavyExitMs  = 12;
   public const double MinScale = .25;
   public const int FrontMinZ = 17;
   const double ScreenMarginPixels = 2;

   // Scale multiplying a backing layer's logical footprint per tier, single source shared by the config and the per layer overrides
   public static double ScaleFor( PlanetResolutionMode mode ) => mode == PlanetResolutionMode.Balanced ? BalancedScale : 1;
   public static PlanetResolutionMode DefaultFor( bool mobile ) => mobile ? PlanetResolutionMode.Balanced : PlanetResolutionMode.Full;
   /// <summary>
   /// NaN and anything at or above 1 give full scale, and the rest is floored, so .1 becomes .25.
   /// </summary>
   public static double ClampScale( double scale ) => double.IsNaN( scale ) || scale >= 1 ? 1 : Math.Max( MinScale, scale );

   // Hysteresis band so interleaved worker back and front callbacks cannot flip the scale back and forth
   public static bool Heavy( double estimateMs, bool heavyNow )
      => heavyNow ? estimateMs >= HeavyExitMs : estimateMs >= HeavyEnterMs;

   // Applied per layer render, tiers are at most .7 and heavy only lowers further so this never sharpens past the requested tier
   public static double TieredScale( double baseScale, bool heavy )
   {
      baseScale = ClampScale( baseScale );
      // A full scale of 1 is left alone even when heavy, while Balanced drops from .7 to .6.
      return heavy && baseScale < 1 ? Math.Min( baseScale, HeavyScale ) : baseScale;
   }

   public static bool IsReduced( double scale ) => ClampScale( scale ) < 1;

   // Partition by world height so only the back middle front ordering crosses CPU and GPU, negative heights fall in the Screen band
   public static PlanetLayerTarget Classify( int absoluteZ ) => absoluteZ >= 0 && absoluteZ < FrontMinZ
      ? PlanetLayerTarget.Back
      : absoluteZ >= 0 ? PlanetLayerTarget.Front : PlanetLayerTarget.Screen;

   // Screen extent of an axis aligned logical square transformed by the draw matrix, rotation and shear move the corners so only a margin test is safe
   public static bool DrawsOnScreen( double minX, double minY, double maxX, double maxY, double xx, double xy, double yx, double yy, double ox, double oy,
      double screenWidth, double screenHeight )
   {
      // Negated comparisons also reject NaN bounds.
      if( !( minX <= maxX ) || !( minY <= maxY ) )
         return false;

      double left = double.PositiveInfinity, top = double.PositiveInfinity, right = double.NegativeInfinity, bottom = double.NegativeInfinity;

      for( int corner = 0; corner < 4; corner++ )
      {
         // Bit 0 picks the x edge and bit 1 the y edge, so the four values visit every corner.
         double x = ( corner & 1 ) == 0 ? minX : maxX, y = ( corner & 2 ) == 0 ? minY : maxY;
         double screenX = xx * x + yx * y + ox, screenY = xy * x + yy * y + oy;
         left = Math.Min( left, screenX );
         right = Math.Max( right, screenX );
         top = Math.Min( top, screenY );
         bottom = Math.Max( bottom, screenY );
      }

      // A NaN extent from a non-finite matrix counts as drawn rather than being culled.
      if( !( left <= right ) || !( top <= bottom ) )
         return true;

      return right >= -ScreenMarginPixels && left <= screenWidth + ScreenMarginPixels && bottom >= -ScreenMarginPixels && top <= screenHeight + ScreenMarginPixels;
   }

   public static Target TargetFor( int pixelWidth, int pixelHeight, double logicalWidth, double logicalHeight, double scale )
   {
      scale = ClampScale( scale );
      // Subtracting .001 keeps 10.0004 at 10 instead of 11, and a layer is never under 1 unit.
      int width = Math.Max( 1, (int)Math.Ceiling( logicalWidth - .001 ) ), height = Math.Max( 1, (int)Math.Ceiling( logicalHeight - .001 ) );
      // A zero or negative logical side falls back to one pixel per unit.
      double horizontalPixelsPerLogical = logicalWidth > 0 ? pixelWidth / logicalWidth : 1, verticalPixelsPerLogical = logicalHeight > 0 ? pixelHeight / logicalHeight : 1;

      // Scaling the backing side directly keeps the layer bank store sized to the requested tier
      int textureWidth = Math.Max( 1, (int)Math.Ceiling( width * horizontalPixelsPerLogical * scale - 1e-6 ) );
      // With 200 px over 100 units at scale .7 this is 140, and the 1e-6 keeps an exact product
      // from rounding up to 141.
      int textureHeight = Math.Max( 1, (int)Math.Ceiling( height * verticalPixelsPerLogical * scale - 1e-6 ) );

      return new Target( textureWidth, textureHeight, width, height );
   }

   public readonly record struct Target( int TextureWidth, int TextureHeight, int LogicalWidth, int LogicalHeight );
}
