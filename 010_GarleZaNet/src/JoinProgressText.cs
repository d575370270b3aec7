using System;
using System.Globalization;

namespace GarleZa.Net;

/// <summary>
/// The player-facing "world download" messages. They live here (away from the screen that draws
/// them) so the percentage / Kbyte arithmetic can be checked without opening a game window.
/// </summary>
public static class JoinProgressText
{
    public static string Synchronizing => Loc.T("Synchronizing physical world...");
    public static string Installing => Loc.T("Installing the world...");
    public static string Entering => Loc.T("Entering the world...");

    public static int Percent(long received, long total)
    {
        // An unknown or zero size gives 0 and avoids dividing by zero.
        if (total <= 0)
        {
            return 0;
        }
        if (received >= total)
        {
            return 100;
        }
        // Integer division rounds down: 1023 of 1024 bytes shows 99. A negative count shows 0.
        return (int)Math.Clamp(Math.Max(received, 0L) * 100L / total, 0L, 99L);
    }

    // Rounded down while bytes are still arriving, so the Kbyte counter never reads the total before the last byte is in.
    public static long Kilobytes(long received, long total)
    {
        // With a 1500-byte world, 1499 bytes read show 1 KB. At 1500 it shows the total, 2 KB.
        return received >= total ? TotalKilobytes(total) : Math.Max(received, 0L) / 1024L;
    }

    // Rounded UP: a world that is a few bytes over a Kbyte still shows as a Kbyte.
    public static long TotalKilobytes(long total)
    {
        return total <= 0 ? 0L : (total + 1023L) / 1024L;
    }

    public static string Downloading(long received, long total)
    {
        // Without a known size the message carries no numbers.
        if (total <= 0)
        {
            return Synchronizing;
        }
        return Loc.F("Synchronizing physical world... {0}% ({1} of {2} KB)",
            Percent(received, total),
            Kilobytes(received, total).ToString("#,0", CultureInfo.InvariantCulture),
            TotalKilobytes(total).ToString("#,0", CultureInfo.InvariantCulture));
    }
}
