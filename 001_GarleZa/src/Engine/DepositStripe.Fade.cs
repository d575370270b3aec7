using System;
using Godot;

namespace GarleZa.Engine;

/// <summary>The fade of a deposit stroke's tint toward an end of its range.</summary>
internal static partial class DepositStripe
{
    /// <summary>
    /// Scales the tint row's alpha from nothing at the end sample <paramref name="from"/> up to full
    /// once <paramref name="fadeBy"/> pixels of ground lie behind, walking in the
    /// <paramref name="toward"/> direction.
    /// </summary>
    private static void FadeTintFromEnd(ReadOnlySpan<Vector2> ground, Span<Color> colors, int from, int toward,
        float fadeBy)
    {
        if (fadeBy <= 0f) return;
        float travelled = 0f;
        for (int k = from; k >= 0 && k < ground.Length; k += toward)
        {
            if (k != from) travelled += ground[k].DistanceTo(ground[k - toward]);
            if (travelled >= fadeBy) return;
            float keep = Smooth(travelled / fadeBy);
            int tint = k * RowsPerSample + 4;
            colors[tint] = colors[tint] with { A = colors[tint].A * keep };
        }
    }
}
