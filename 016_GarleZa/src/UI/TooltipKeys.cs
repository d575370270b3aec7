using System;
using System.Collections.Generic;

namespace GarleZa.UI
{
    // One place that owns the shortcut strings the ribbon and context-menu hints advertise.
    // Hints are composed here rather than typed at the call site, so the same notion has the
    // same wording everywhere, and the label and keys of a composed hint can be split again.
    public static class TooltipKeys
    {
        // Bound on the remembered hints. The dictionary is cleared rather than evicted
        // entry by entry once it is full.
        private const int Capacity = 512;

        // A shortcut with the platform's command modifier: Cmd on macOS, Ctrl elsewhere.
        public static string Command(string key)
        {
            return (OperatingSystem.IsMacOS() ? "Cmd+" : "Ctrl+") + key;
        }

        // A hint with a single key; a missing key leaves the bare label.
        public static string Compose(string label, string key)
        {
            // A null or empty key returns the label unrecorded, so TrySplit does not know it.
            if (string.IsNullOrEmpty(key))
            {
                return label;
            }
            return Compose(label, new[] { key });
        }

        // Each hint lists every key the command answers to, and remembers where the label
        // ends so TrySplit can recover the parts.
        public static string Compose(string label, string[] keys)
        {
            // keys must not be null; an empty array gives the bare label, unrecorded.
            if (keys.Length == 0)
            {
                return label;
            }
            // ("Undo", ["Ctrl+Z", "Ctrl+Y"]) gives "Undo (Ctrl+Z or Ctrl+Y)" with a label length
            // of 4.
            var text = label + " (" + string.Join(Alternative, keys) + ")";
            lock (Composed)
            {
                // Only a new text at capacity clears; re-composing a remembered hint never does.
                // Cleared hints then fail TrySplit.
                if (Composed.Count >= Capacity && !Composed.ContainsKey(text))
                {
                    Composed.Clear();
                }
                // A repeated text keeps the split of its latest composition.
                Composed[text] = (label.Length, keys);
            }
            return text;
        }

        public static bool TrySplit(string text, out int labelLength, out string[] keys)
        {
            lock (Composed)
            {
                if (Composed.TryGetValue(text, out var known))
                {
                    labelLength = known.LabelLength;
                    keys = known.Keys;
                    return true;
                }
            }
            // A string not composed here (or forgotten since) has no known split.
            labelLength = 0;
            keys = Array.Empty<string>();
            return false;
        }

        // Keyed by the exact string a control is given, so the lookup answers "has this hint
        // been given a key?".
        private static readonly Dictionary<string, (int LabelLength, string[] Keys)> Composed = new();

        // Join between a hint's keys. " or " rather than "/" because it reads as an
        // alternative.
        private const string Alternative = " or ";
    }
}
