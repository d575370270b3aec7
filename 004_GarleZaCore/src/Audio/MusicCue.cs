/*
 * Enumerates eight music cues, from Menu through Landing.
 */
namespace GarleZa.Core.Audio;

public enum MusicCue { Menu, Workshop, Surface, Launch, Orbit, DeepSpace, Reentry, Landing }
