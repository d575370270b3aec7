namespace GarleZa;

/* A GNU gettext catalogue (.po), read and written without msgfmt. */
public static class LocPo
{
    /* Marks an entry whose msgstr line has been read, so an entry with an empty translation still counts as
     * having one; it is taken off again before the document is returned. */
    private const string HasMessageFlag = "\u0001has-msgstr";

    /* A read catalogue: the header fields and the entries, obsolete ones left out. */
    public sealed class Document
    {
        /// <summary>
        /// Header names match ignoring case.
        /// </summary>
        public Dictionary<string, string> Header = new(StringComparer.OrdinalIgnoreCase);
        public List<Entry> Entries = [];
    }

    /// <summary>
    /// A text say "hi" followed by a line break becomes "say \"hi\"\n" between its quotes, and a
    /// CRLF goes out as \n. Other control characters are written as they are.
    /// </summary>
    public static string Quote(string text)
    {
        var escaped = new System.Text.StringBuilder(text.Length + 2);
        escaped.Append('"');
        foreach (char c in text)
        {
            switch (c)
            {
                /* A carriage return is not written out. */
                case '\r': break;
                case '\\': escaped.Append("\\\\"); break;
                case '"': escaped.Append("\\\""); break;
                case '\n': escaped.Append("\\n"); break;
                case '\t': escaped.Append("\\t"); break;
                default: escaped.Append(c); break;
            }
        }
        escaped.Append('"');
        return escaped.ToString();
    }

    /* One field. A text with a line break before its end goes out the way xgettext writes it: an empty string,
     * then one quoted line per line. */
    public static void WriteField(System.Text.StringBuilder output, string keyword, string text)
    {
        int newline = text.IndexOf('\n');
        // A text whose only break is its last character stays on one line: "Done\n" goes out as
        // msgid "Done\n".
        if (newline < 0 || newline == text.Length - 1)
        {
            output.Append(keyword).Append(' ').Append(Quote(text)).Append('\n');
            return;
        }

        output.Append(keyword).Append(" \"\"\n");
        int start = 0;
        while (start < text.Length)
        {
            int next = text.IndexOf('\n', start);
            // Each piece keeps its own \n, so joining the quoted lines back gives the text: "a\nb"
            // goes out as "", "a\n", "b".
            string piece = next < 0 ? text[start..] : text[start..(next + 1)];
            output.Append(Quote(piece)).Append('\n');
            // A text ending in a break stops with start at its length, so no empty "" line
            // follows.
            if (next < 0) break;
            start = next + 1;
        }
    }

    /* The header entry of a .po: optional "# " comment lines, an empty msgid, and one quoted "name: value" line
     * per field. */
    public static void WriteHeader(
        System.Text.StringBuilder output,
        IEnumerable<KeyValuePair<string, string>> fields,
        string? comment = null)
    {
        // A comment ending in a line break gives a last empty "# " line.
        if (comment is not null)
            foreach (string line in comment.Split('\n')) output.Append("# ").Append(line).Append('\n');
        output.Append("msgid \"\"\n");
        output.Append("msgstr \"\"\n");
        foreach (var (key, value) in fields)
            output.Append(Quote(key + ": " + value + "\n")).Append('\n');
        output.Append('\n');
    }
    /* One entry: Id is the source text, Str its translation, StrPlural the plural forms, Context what tells two
     * entries spelled alike apart, and Fuzzy that a translator should look at it again. */
    public sealed class Entry
    {
        public string Id = "";
        public string? Context;
        public string? IdPlural;
        public string Str = "";
        public List<string> StrPlural = [];
        public bool Fuzzy;
        public bool Obsolete;
        /// <summary>
        /// The 1-based line where the entry began, at its first comment or keyword.
        /// </summary>
        public int Line;
        public List<string> References = [];
        public List<string> Flags = [];
        public List<string> ExtractedComments = [];
    }

    private static bool HasMsgstr(Entry entry) => entry.Flags.Contains(HasMessageFlag);

    /* A header is a few lines of "name: value". */
    private static void ParseHeader(string header, Dictionary<string, string> into)
    {
        foreach (string line in header.Split('\n'))
        {
            int colon = line.IndexOf(':');
            // The name ends at the first colon, so values may hold colons. A line with no name
            // before its colon is skipped, and a repeated name keeps its last value.
            if (colon > 0) into[line[..colon].Trim()] = line[(colon + 1)..].Trim();
        }
    }

    public static Document Parse(string text)
    {
        /* A BOM, or a catalogue saved with CRLF, would otherwise end up inside the text. */
        var document = new Document();
        Entry? entry = null;
        bool sawHeader = false;

        /* What a quoted line after the current keyword is appended to. */
        Action<string>? append = null;

        /* Puts the entry being read into the document: the first one with no msgid and no context is the header,
         * and obsolete ones are left out. */
        void FinishEntry()
        {
            if (entry is null) return;
            // An entry of comments only, with no keyword read, is neither the header nor an entry.
            if (entry.Id.Length == 0 && entry.Context is null && entry.IdPlural is null && !HasMsgstr(entry))
            {
                entry = null;
                append = null;
                return;
            }
            // A msgctxt "" sets Context to an empty string rather than null, so such an entry is
            // kept as an ordinary one and not read as the header. Only the first entry of this
            // shape becomes the header; later ones go into Entries.
            if (!sawHeader && entry.Id.Length == 0 && entry.Context is null)
            {
                sawHeader = true;
                ParseHeader(entry.Str, document.Header);
            }
            else if (!entry.Obsolete)
            {
                document.Entries.Add(entry);
            }

            entry = null;
            append = null;
        }

        // Every CRLF and lone CR becomes LF before splitting, so each break counts once in the
        // line numbers of the errors.
        string[] lines = text.Replace("\r\n", "\n").Replace('\r', '\n').Split('\n');
        for (int number = 0; number < lines.Length; number++)
        {
            int lineNumber = number + 1;
            // Lines are trimmed on both sides, so indented lines read the same.
            string line = lines[number].Trim();
            /* The first line can start with a BOM. */
            if (number == 0 && line.Length > 0 && line[0] == '\uFEFF') line = line[1..].TrimStart();
            // After msgstr "" an entry has no text yet, but its field is still open. A blank line
            // therefore leaves it open, and a quoted line after the blank joins that msgstr. The
            // next msgid, msgctxt or comment closes it.
            if (line.Length == 0)
            {
                /* A blank line ends an entry once it has a translation, or when no field is open. */
                if (entry is not null && (entry.Str.Length > 0 || entry.StrPlural.Count > 0 || append is null)) FinishEntry();
                continue;
            }

            /* An obsolete entry, under "#~": read like any other, then left out of the document. */
            bool obsolete = false;
            if (line.StartsWith("#~", StringComparison.Ordinal))
            {
                obsolete = true;
                line = line[2..].TrimStart();
                // A bare "#~" line is skipped without ending the entry.
                if (line.Length == 0) continue;
            }

            // Comments other than "#:", "#," and "#." still open an entry but are not kept.
            if (line[0] == '#')
            {
                /* A comment after a translated entry starts the next entry. */
                if (entry is not null && append is not null && (entry.Str.Length > 0 || entry.StrPlural.Count > 0 || HasMsgstr(entry)))
                    FinishEntry();
                entry ??= new Entry { Line = lineNumber };
                append = null;
                if (line.StartsWith("#:", StringComparison.Ordinal))
                {
                    // A reference is split at every space, so a path containing a space becomes
                    // two references.
                    entry.References.AddRange(line[2..].Split(' ', StringSplitOptions.RemoveEmptyEntries));
                }
                else if (line.StartsWith("#,", StringComparison.Ordinal))
                {
                    // "#, fuzzy, c-format" gives the flags "fuzzy" and "c-format". "Fuzzy" in
                    // another case does not set Fuzzy.
                    foreach (string flag in line[2..].Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries))
                    {
                        entry.Flags.Add(flag);
                        if (flag == "fuzzy") entry.Fuzzy = true;
                    }
                }
                else if (line.StartsWith("#.", StringComparison.Ordinal))
                {
                    entry.ExtractedComments.Add(line[2..].Trim());
                }
                continue;
            }
            if (line[0] == '"')
            {
                /* A quoted line continues the field of the keyword before it. */
                if (append is null) throw new FormatException(Loc.F("Line {0}: a quoted line must follow msgid or msgstr.", lineNumber));

                append(Unquote(line, lineNumber));
                continue;
            }

            // The keyword ends at the first space. A tab in its place leaves no valid keyword and
            // the line is rejected.
            int space = line.IndexOf(' ');
            if (space < 0) throw new FormatException(Loc.F("Line {0}: expected a keyword and a quoted text.", lineNumber));
            string keyword = line[..space];
            // The text is unquoted before the keyword is checked, so a badly quoted line is
            // reported as such even under an unknown keyword.
            string unquoted = Unquote(line[(space + 1)..].Trim(), lineNumber);
            switch (keyword)
            {
                case "msgctxt":
                    /* A context starts a new entry once the current one has a msgid or a msgstr. */
                    if (entry is not null && (HasMsgstr(entry) || entry.Id.Length > 0)) FinishEntry();
                    entry ??= new Entry { Line = lineNumber };

                    // One line under "#~" marks the whole entry obsolete, whichever of msgctxt or
                    // msgid carries it.
                    entry.Obsolete |= obsolete;
                    entry.Context = unquoted;
                    // The lambda reads entry when it runs, not when it is made. FinishEntry clears
                    // append together with entry, so a quoted line never lands in a finished
                    // entry.
                    append = s => entry.Context += s;
                    break;
                case "msgid":
                    /* A msgid after a msgstr starts a new entry. */
                    if (entry is not null && HasMsgstr(entry)) FinishEntry();
                    entry ??= new Entry { Line = lineNumber };

                    entry.Obsolete |= obsolete;
                    entry.Id = unquoted;
                    append = s => entry.Id += s;
                    break;
                case "msgid_plural":
                    if (entry is null) throw new FormatException(Loc.F("Line {0}: msgid_plural without msgid.", lineNumber));

                    entry.IdPlural = unquoted;
                    append = s => entry.IdPlural += s;
                    break;
                case "msgstr":
                    if (entry is null) throw new FormatException(Loc.F("Line {0}: msgstr without msgid.", lineNumber));

                    entry.Str = unquoted;
                    // Set so that an empty msgstr "" still counts as a translation when deciding
                    // where entries end.
                    entry.Flags.Add(HasMessageFlag);
                    append = s => entry.Str += s;
                    break;
                case var k when k.StartsWith("msgstr[", StringComparison.Ordinal) && k.EndsWith(']'):
                    string index = k;
                    // "msgstr[2]" yields "2". Indexes from 0 to 15 are accepted.
                    if (!int.TryParse(index[7..^1], out int target) || target < 0 || target >= 16)
                        throw new FormatException(Loc.F("Line {0}: unknown keyword \"{1}\".", lineNumber, keyword));

                    if (entry is null) throw new FormatException(Loc.F("Line {0}: msgstr without msgid.", lineNumber));

                    while (entry.StrPlural.Count <= target) entry.StrPlural.Add("");
                    entry.StrPlural[target] = unquoted;
                    entry.Flags.Add(HasMessageFlag);
                    append = s => entry!.StrPlural[target] += s;
                    break;
                default:
                    throw new FormatException(Loc.F("Line {0}: unknown keyword \"{1}\".", lineNumber, keyword));
            }
        }

        // Ends the last entry when the text does not close with a blank line.
        FinishEntry();

        // The header entry is not in Entries, so only kept entries need the marker removed.
        foreach (Entry kept in document.Entries) kept.Flags.RemoveAll(flag => flag == HasMessageFlag);
        return document;
    }

    private static string Unquote(string text, int lineNumber)
    {
        if (text.Length < 2 || text[0] != '"' || text[^1] != '"')
            throw new FormatException(Loc.F("Line {0}: text must be inside \"double quotes\".", lineNumber));

        var result = new System.Text.StringBuilder(text.Length);
        for (int i = 1; i < text.Length - 1; i++)
        {
            char c = text[i];
            // A backslash just before the closing quote is kept as a backslash: "a\" reads as a\.
            if (c == '\\' && i + 1 < text.Length - 1)
            {
                char escaped = text[++i];
                // Unknown escapes keep the character and drop the backslash: \x reads as x.
                result.Append(escaped switch { 'n' => '\n', 't' => '\t', 'r' => '\r', '"' => '"', '\\' => '\\', _ => escaped });
            }
            else
            {
                // An unescaped quote inside is rejected, so "a"b" fails here.
                if (c == '"') throw new FormatException(Loc.F("Line {0}: a \" inside the text must be written as \\\".", lineNumber));
                result.Append(c);
            }
        }
        return result.ToString();
    }
}
