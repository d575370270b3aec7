/*
 * Loads an audio stream through Godot's resource loader, and falls back to parsing the raw bytes
 * of a .wav file from disk. When looping is asked for, the loop settings go on a duplicate,
 * leaving the loaded resource unmodified. Global volume factors scale the levels of effects and
 * music.
 */
using Godot;

namespace GarleZa.Engine.Audio;

public static class AudioResourceLoader
{
    public static AudioStream Load(string path, bool loop = false)
    {
        AudioStream stream = null;
        try
        {
            stream = ResourceLoader.Load<AudioStream>(path);
        }
        catch (System.Exception error)
        {
            GD.PushWarning($"Audio resource load failed for {path}: {error.Message}");
        }

        // The raw fallback runs only if the loader returned nothing, the path ends in .wav in any
        // letter case, and the file exists. An empty file is skipped.
        if (stream == null && path.EndsWith(".wav", System.StringComparison.OrdinalIgnoreCase) && FileAccess.FileExists(path))
        {
            try
            {
                byte[] bytes = FileAccess.GetFileAsBytes(path);
                if (bytes.Length > 0)
                    stream = AudioStreamWav.LoadFromBuffer(bytes);
            }
            catch (System.Exception error)
            {
                GD.PushWarning($"Raw WAV load failed for {path}: {error.Message}");
            }
        }

        if (stream == null)
        {
            GD.PushWarning($"Audio asset is missing or unreadable: {path}");
            return null;
        }

        if (loop)
            EnableLoop(stream = (AudioStream)stream.Duplicate());
        return stream;
    }

    private static void EnableLoop(AudioStream stream)
    {
        if (stream is AudioStreamWav wav)
        {
            wav.LoopMode = AudioStreamWav.LoopModeEnum.Forward;
            wav.LoopBegin = 0;
            // An existing loop end is kept if it is usable; otherwise the loop runs to the last
            // frame.
            if (!WavLoopPoints.IsUsableLoopEnd(wav.LoopEnd, wav.GetLength(), wav.MixRate))
                wav.LoopEnd = WavLoopPoints.LastFrame(wav.GetLength(), wav.MixRate);
        }
        else
        {
            stream.Set("loop", true);
        }
    }
}

/// <summary>Game-wide volume controls.</summary>
public static class AudioVolume
{
    public static double Master = 1.0;
    public static double Effects = 1.0;
    public static double Music = 1.0;

    public static void Apply(double master, double effects, double music)
    {
        // Each factor is clamped to the range 0 to 1.
        Master = System.Math.Clamp(master, 0.0, 1.0);
        Effects = System.Math.Clamp(effects, 0.0, 1.0);
        Music = System.Math.Clamp(music, 0.0, 1.0);
    }

    public static double EffectsLevel(double rawVolume)
    {
        // For example, a raw volume of 0.8 with master 0.5 and effects 0.5 gives 0.2. A raw volume
        // above 1 still yields at most 1.
        return System.Math.Clamp(rawVolume * Master * Effects, 0.0, 1.0);
    }

    public static double MusicLevel(double rawVolume)
    {
        return System.Math.Clamp(rawVolume * Master * Music, 0.0, 1.0);
    }
}
