namespace GarleZa.Net;

/// <summary>The words a player reads when a journey finishes unusually. They are wire text, translated where they are
/// shown.</summary>
public static class JourneyNoticeText
{
    public static string JourneyProblem => Loc.Wire("Your journey ran into a problem. Try again in a moment.");
    public static string SyncProblem => Loc.Wire("SYNC could not finish. Your journey goes on: try SYNC again in a moment.");
    public static string HostEnded => Loc.Wire("The server ended your journey. Your craft stays as it was.");
    public static string RestoreFailed => Loc.Wire("Your journey could not be restored.");

    /// <summary>The reason from a wire, shown only when it is words a player can use to decide something.</summary>
    /// <remarks>An empty or blank reason gets the fallback, and so does a reason naming part of the game's internal
    /// bookkeeping: a player cannot act on it.</remarks>
    public static string ForPlayer(string? reason, string fallback)
        => !string.IsNullOrWhiteSpace(reason) && !SoundsInternal(reason) ? reason : fallback;

    /// <summary>True when a message names part of this game's own bookkeeping instead of something a player did or can
    /// do. Checked by whole word and by each hyphenated part of one, so a word that merely contains one of them is not
    /// taken for it.</summary>
    public static bool SoundsInternal(string text)
    {
        int start = -1;
        // Runs one past the end, so a word that ends the text is closed and checked too.
        for (int i = 0; i <= text.Length; i++)
        {
            // Letters and hyphens make up a word; digits, spaces and punctuation end it.
            // "peer-lease" is checked whole and as "peer" and "lease", while "peerless" matches
            // nothing.
            bool inWord = i < text.Length && (char.IsLetter(text[i]) || text[i] == '-');
            if (inWord && start < 0)
                start = i;
            else if (!inWord && start >= 0)
            {
                // Outer hyphens are trimmed so "-peer-" is checked as "peer".
                ReadOnlySpan<char> word = text.AsSpan(start, i - start).Trim('-');
                // The whole word is tried first, so a hyphenated entry such as "patched-conics"
                // matches as one word.
                if (IsInternal(word))
                    return true;
                foreach (Range part in word.Split('-'))
                    if (IsInternal(word[part]))
                        return true;
                start = -1;
            }
        }
        return false;
    }

    private static bool IsInternal(ReadOnlySpan<char> word)
    {
        foreach (string candidate in InternalWords)
            if (word.Equals(candidate, StringComparison.OrdinalIgnoreCase))
                return true;
        return false;
    }

    /// <summary>
    /// Matched whole and ignoring case. An entry containing anything but letters and hyphens could
    /// never match.
    /// </summary>
    private static readonly string[] InternalWords =
    [
        "grant", "granted", "domain", "binding", "checkpoint", "recovery", "bubble", "retained", "peer", "lease",
        "authority", "authoritative", "snapshot", "observation", "ownership", "owned", "physical", "admitted",
        "admission", "readmission", "canonical", "noncanonical", "payload", "metadata", "permanent", "inventory",
        "provenance", "generation", "projection", "patched-conics", "revision", "exhausted", "trailing", "budget",
        "envelope", "codec", "receipt", "baseline", "rebased", "conservation", "unacknowledged", "identity", "omitted",
        "packet", "fingerprint", "retired", "kg", "group", "finite"
    ];
}
