/*
 * Picks a Godot decoder from the song's leading signature bytes, then keeps the stream only if its
 * length is finite and 5 to 1800 seconds.
 */
using System;
using Godot;

namespace GarleZa.Engine.Audio;

/// <summary>Decodes one user-selected song into a native Godot audio resource.</summary>
public static class ImportedMusic {
 public static AudioStream Load(byte[] bytes, out string format){
  // Twelve bytes is the least the signature checks at offsets 0 to 11 can read.
  if(bytes.Length<12||bytes.Length>33554432)throw new System.IO.InvalidDataException("Choose a song up to 32 MB.");
  AudioStream stream;
  // MP3 matches an ID3 tag or a frame sync, which is 0xFF followed by a byte with its top three
  // bits set.
  if(bytes.AsSpan(0,4).SequenceEqual("OggS"u8)){format="ogg";stream=AudioStreamOggVorbis.LoadFromBuffer(bytes);}
  else if(bytes.AsSpan(0,4).SequenceEqual("RIFF"u8)&&bytes.AsSpan(8,4).SequenceEqual("WAVE"u8)){format="wav";stream=AudioStreamWav.LoadFromBuffer(bytes);}
  else if(bytes.AsSpan(0,3).SequenceEqual("ID3"u8)||(bytes[0]==0xff&&(bytes[1]&0xe0)==0xe0)){format="mp3";stream=AudioStreamMP3.LoadFromBuffer(bytes);}
  else throw new System.IO.InvalidDataException("Choose an MP3, Ogg Vorbis or WAV audio file.");
  // A rejected stream is disposed before the throw.
  if(stream is null||!double.IsFinite(stream.GetLength())||stream.GetLength()<5||stream.GetLength()>1800) {stream?.Dispose();throw new System.IO.InvalidDataException("The song could not be decoded. Choose playable audio between 5 seconds and 30 minutes long.");}
  return stream;
 }
}
