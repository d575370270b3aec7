using System;
using System.Collections.Generic;

namespace GarleZa.Core.Bodies;

// Bounded store for rasterized patch tiles, entries do not carry their own release so the owner decides how discarded textures are freed
public sealed class PlanetTileBook<T> where T : class
{
   // Tiles render once and stamp many frames so anything not touched for this many frames is safe to discard
   public const long InUseFrames = 2;
   readonly Dictionary<Key, Slot> _slots = new();

   public PlanetTileBook( int capacity )
   {
      if( capacity < 1 )
         throw new ArgumentOutOfRangeException( nameof( capacity ) );

      Capacity = capacity;
   }

   public int Capacity { get; }
   public int Count => _slots.Count;

   public bool TryGet( ulong art, PlanetTileRect rect, int sizePx, long frame, out T value )
   {
      if( _slots.TryGetValue( new Key( art, rect, sizePx ), out var slot ) )
      {
         // Refreshing the frame keeps this tile out of eviction for the next InUseFrames frames.
         slot.LastUsed = frame;
         value = slot.Value;
         return true;
      }

      value = default!;
      return false;
   }

   /// <summary>
   /// The caller must free every returned value, which can include the value this key held before.
   /// </summary>
   public IReadOnlyList<T> Add( ulong art, PlanetTileRect rect, int sizePx, T value, long frame )
   {
      var key = new Key( art, rect, sizePx );
      var discarded = new List<T>();

      // Re-adding a key hands the old value back rather than dropping it silently.
      if( _slots.Remove( key, out var old ) )
         discarded.Add( old.Value );

      _slots[key] = new Slot { Key = key, Value = value, LastUsed = frame };

      // Only evict tiles no draw could still be using, if all are recent the book stays temporarily over capacity
      while( _slots.Count > Capacity )
      {
         Slot? candidate = null;

         foreach( var slot in _slots.Values )
            if( frame - slot.LastUsed > InUseFrames && ( candidate == null || slot.LastUsed < candidate.LastUsed ) )
               candidate = slot;

         // Stopping here leaves Count above Capacity until older tiles appear.
         if( candidate == null )
            break;

         _slots.Remove( candidate.Key );
         discarded.Add( candidate.Value );
      }

      return discarded;
   }

   /// <summary>
   /// Every value is handed back for the caller to free.
   /// </summary>
   public List<T> Clear()
   {
      var released = new List<T>( _slots.Count );

      foreach( var slot in _slots.Values )
         released.Add( slot.Value );

      _slots.Clear();
      return released;
   }

   readonly record struct Key( ulong Art, PlanetTileRect Rect, int SizePx );

   sealed class Slot
   {
      public required Key Key { get; init; }
      public required T Value { get; init; }
      public long LastUsed;
   }
}
