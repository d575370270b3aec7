/*
 * Turns the latest received list of peer positions into smoothly moving display positions. Sample
 * passes the list through Observe and then writes one interpolated entry per tracked peer into
 * output. Observe reprocesses the list only when its revision number changes, so repeated calls
 * with the same list keep the glides running. Each peer's Track glides from where it was last
 * drawn toward its newest target, over a duration that follows a running average of the time
 * between samples. Peers missing from the newest list are removed.
 */
using GarleZa.Core.Maths;

namespace GarleZa.Net;

/// <summary>
/// Animates other players' received positions. Between samples the dot glides from where it
/// was to where it now is.
/// </summary>
public sealed class PlayerPositionSmoother {
   internal const double MinimumGlideSeconds = 0.25;
   internal const double MaximumGlideSeconds = 3.0;
   /// <summary>
   /// Each new gap moves the running average a quarter of the way toward it.
   /// </summary>
   private const double GapWeight = 0.25;

   private sealed class Track {
      public PlayerGalacticPosition Target;
      public Vec2D From;
      public double StartedAt;
      public double Duration;
      public double LastSampleAt;
      public bool Seen;
      /// <summary>
      /// The starting guess is one second between samples, before any gap has been measured.
      /// </summary>
      public double Gap = 1.0;
   }

   private readonly Dictionary<string, Track> _tracks = [];
   private readonly List<string> _gone = [];
   /// <summary>
   /// Starts at -1 so the first call, unless its revision is -1, is processed.
   /// </summary>
   private int _revision = -1;

   public void Sample(IReadOnlyList<PlayerGalacticPosition> latest, int revision, double now, List<PlayerGalacticPosition> output) {
      Observe(latest, revision, now);
      output.Clear();
      foreach (var track in _tracks.Values) {
         var target = track.Target;
         var point = Displayed(track, now);
         output.Add(target.Interstellar ? target with { LightYears = point } : target with { RootMetres = point });
      }
   }

   public void Observe(IReadOnlyList<PlayerGalacticPosition> latest, int revision, double now) {
      if (revision == _revision)
         return;
      _revision = revision;
      Observe(latest, now);
   }

   private void Observe(IReadOnlyList<PlayerGalacticPosition> latest, double now) {
      foreach (var (_, track) in _tracks)
         track.Seen = false;

      for (var i = 0; i < latest.Count; i++) {
         var incoming = latest[i];
         // Gliding continues only within the same system and the same coordinate kind, because
         // LightYears and RootMetres are different units and cannot be interpolated between.
         if (_tracks.TryGetValue(incoming.PeerId, out var track) && track.Target.SystemId == incoming.SystemId
            && track.Target.Interstellar == incoming.Interstellar) {
            // Starting from the currently drawn point instead of the old target keeps the dot from
            // jumping when a sample arrives mid-glide.
            track.From = Displayed(track, now);
            var observed = Math.Clamp(now - track.LastSampleAt, MinimumGlideSeconds, MaximumGlideSeconds);
            // Example: Gap 1.0 with samples arriving 2 s apart gives 1.0 + (2 − 1) × 0.25 = 1.25,
            // so the next glide lasts 1.25 s.
            track.Gap += (observed - track.Gap) * GapWeight;
            track.Duration = Math.Clamp(track.Gap, MinimumGlideSeconds, MaximumGlideSeconds);
         }
         else {
            // This branch handles a new peer or a change of frame. An existing Track object is
            // reused and keeps its Gap, and a zero duration makes Displayed snap straight to the
            // target.
            track ??= new Track();
            _tracks[incoming.PeerId] = track;
            track.From = Point(incoming);
            track.Duration = 0;
         }
         track.Target = incoming;
         track.StartedAt = now;
         track.LastSampleAt = now;
         track.Seen = true;
      }

      // The ids are gathered first because a Dictionary cannot have entries removed while it is
      // being enumerated.
      _gone.Clear();
      foreach (var (id, track) in _tracks)
         if (!track.Seen)
            _gone.Add(id);
      foreach (var id in _gone)
         _tracks.Remove(id);
   }

   private static Vec2D Displayed(Track track, double now) {
      var to = Point(track.Target);
      if (track.Duration <= 0)
         return to;
      var elapsed = now - track.StartedAt;
      // Velocity is distance per second. Example: from (0,0) to (10,0) over 2 s gives 5, so the
      // dot is at (5,0) after 1 s, at (20,0) after 4 s, and stops at (25,0) from 5 s on.
      var velocity = (to - track.From) * (1.0 / track.Duration);
      if (elapsed <= track.Duration)
         return track.From + velocity * Math.Max(elapsed, 0);
      // Past the glide, step along at the last received rate rather than freezing on the target
      // — capped where a lost packet would otherwise leave the dot chasing it indefinitely.
      return to + velocity * Math.Min(elapsed - track.Duration, MaximumGlideSeconds);
   }

   private static Vec2D Point(PlayerGalacticPosition p) => p.Interstellar ? p.LightYears : p.RootMetres;
}
