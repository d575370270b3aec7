using System.IO.Compression;
using System.Text;
using GarleZa.Core.Assets;

namespace GarleZa.Persistence;

/// <summary>Custom translations (.po files) that live in the user's data folder,
/// next to the stock ones shipped inside the game. Dropping a file here is all it
/// takes to add a language.</summary>
public static class TranslationStore
{
    /// <summary>Subfolder of the user data root.</summary>
    public const string FolderName = "translations";

    /// <summary>Prefix that tells the catalogues screen which custom entry to load (the code can't).</summary>
    public const string CustomPrefix = "custom:";

    /// <summary>Largest .po file accepted (32 MiB): a real catalogue is a few KIB; anything bigger is not a translation.</summary>
    public const int MaxFileBytes = 32 * 1024 * 1024;

    /// <summary>One custom catalogue found in the folder.</summary>
    /// <param name="FileName">Bare file name, the key on the screen.</param>
    /// <param name="Code">Language code.</param>
    /// <param name="Name">Autonym (its own name).</param>
    /// <param name="EnglishName">English name.</param>
    /// <param name="Count">Translated entries.</param>
    public sealed record CustomEntry(string FileName, string Code, string Name, string EnglishName, int Count);

    /// <summary>User data root, for unit tests (null = AppPaths.Root).</summary>
    public static string Folder(string? root = null)
    {
        // A null root falls back to AppPaths.Root. For example, root "/tmp/u" gives
        // "/tmp/u/translations".
        return Path.Combine(root ?? AppPaths.Root, FolderName);
    }

    /// <summary>Every custom catalogue found in the folder (por parse); bad files are
    /// left out. If you pass a list, you also get a short reason for every file that
    /// did not load — silently dropping a translation someone dropped in is not
    /// acceptable (SPEC 7.18).</summary>
    /// <param name="root">User data root for tests; null = the real one.</param>
    /// <param name="problems">If set, gets one line per .po file that was skipped.</param>
    public static IReadOnlyList<CustomEntry> ListCustom(string? root = null, List<string>? problems = null)
    {
        // A missing folder or an unreadable listing returns an empty list and adds nothing to
        // problems.
        List<CustomEntry> result = new();
        string folder = Folder(root);
        if (!Directory.Exists(folder))
        {
            return result;
        }

        string[] files;
        try
        {
            files = OrdinalListing.Files(folder, "*.po", SearchOption.TopDirectoryOnly);
        }
        catch (IOException)
        {
            return result;
        }
        catch (UnauthorizedAccessException)
        {
            return result;
        }

        // Ordinal order first: scandir order depends on the filesystem, and then so
        // would the catalogue the same pack offers on one machine and not another.
        Array.Sort(files, StringComparer.OrdinalIgnoreCase);

        foreach (string path in files)
        {
            // A failing file adds "name.po: reason" to problems and is skipped, so one broken
            // catalogue never hides the others.
            LocCatalog? cat = TryLoadFile(path, out string? error);
            if (cat is null)
            {
                problems?.Add(Path.GetFileName(path) + ": " + error);
                continue;
            }

            result.Add(new CustomEntry(Path.GetFileName(path), cat.Code, cat.Name, cat.EnglishName, cat.Count));
        }

        // The final order is by autonym, case-insensitive in the current culture, so the displayed
        // order can differ between UI cultures.
        result.Sort((a, b) => string.Compare(a.Name, b.Name, StringComparison.CurrentCultureIgnoreCase));
        return result;
    }

    /// <summary>Loads one custom catalogue by file name.</summary>
    /// <returns>The catalogue, or null and an error message in <paramref name="error"/> when it does not load.</returns>
    public static LocCatalog? LoadCustom(string fileName, out string? error, string? root = null)
    {
        error = null;
        // This rejects paths, "..", empty names and non-.po names before any disk access, so a key
        // from the screen cannot point outside the translations folder.
        if (!IsSafeFileName(fileName))
        {
            error = Loc.T("Invalid file name.");
            return null;
        }

        string path = Path.Combine(Folder(root), fileName);
        // A missing file gets its own message here instead of surfacing as IOException text.
        if (!File.Exists(path))
        {
            error = Loc.T("The file is no longer in the translations folder.");
            return null;
        }

        return TryLoadFile(path, out error);
    }

    private static LocCatalog? TryLoadFile(string path, out string? error)
    {
        error = null;
        try
        {
            FileInfo fi = new(path);
            // Size is checked from FileInfo before reading, so an oversized file is never read
            // into memory. A file that vanished in between throws FileNotFoundException, which the
            // IOException catch handles.
            if (fi.Length > MaxFileBytes)
            {
                error = Loc.T("The file is too large to be a translation.");
                return null;
            }

            // Only FormatException, IOException and UnauthorizedAccessException become error text.
            // Any other exception propagates to the caller.
            return LocCatalog.Parse(File.ReadAllText(path, Encoding.UTF8));
        }
        catch (FormatException ex)
        {
            error = ex.Message;
        }
        catch (IOException ex)
        {
            error = ex.Message;
        }
        catch (UnauthorizedAccessException ex)
        {
            error = ex.Message;
        }

        return null;
    }

    /// <summary>Copies a .po from anywhere outside the game (SPEC 7.18) into the
    /// data folder. The file is validated HERE, at the last moment it is still in
    /// memory: hand it to <see cref="LocCatalog.Parse"/> and keep the
    /// original bytes only if it loaded. Copying first and validating the file on
    /// disk afterwards would leave a half-written catalogue behind on any problem,
    /// and the next launch would either lose the whole list on one broken entry or
    /// re-report the same error forever.
    ///
    /// The file name is derived from the file's own Language header, not from the
    /// source name: two packs each with an "xx.po" must not overwrite each other
    /// (the second import would delete the first pack's entry and then claim to
    /// have imported the pack).</summary>
    /// <param name="bytes">Raw read of a user-selected .po file.</param>
    /// <param name="root">User data root for tests; null = the real one.</param>
    /// <returns>The file name it was saved under (a key for <see cref="LoadCustom"/>).</returns>
    /// <exception cref="FormatException">Too large, or not a translation file at all — nothing is written.</exception>
    /// <exception cref="IOException">File copy problem.</exception>
    /// <exception cref="UnauthorizedAccessException">Folder not writable.</exception>
    public static string Import(byte[] bytes, string? root = null)
    {
        // The limit applies to raw bytes, not decoded characters.
        if (bytes.Length > MaxFileBytes)
        {
            throw new FormatException(Loc.T("The file is too large to be a translation."));
        }

        string content = Encoding.UTF8.GetString(bytes);

        // TextAssetStore.ReadPicked strips this only at index 0 — mid-file it must
        // stay, because a real translation can mention the BOM (Czech does). Same
        // here: without the BOM the parse also trims the first character of the
        // first entry's own msgid, and that one entry no longer matches its pot.
        if (content.Length > 0 && content[0] == '\uFEFF')
        {
            content = content.Substring(1);
        }

        // Parse throws FormatException on a bad file before the folder is created or anything is
        // written. Only the Code of the result is used.
        string code = LocCatalog.Parse(content).Code;

        string folder = Folder(root);
        Directory.CreateDirectory(folder);
        string name = FileNameFor(code);
        string dest = Path.Combine(folder, name);
        // The content is written to a sibling .tmp and then moved over dest, so dest only ever
        // holds a complete file. It is saved as UTF-8 without a BOM.
        string tmp = dest + ".tmp";
        File.WriteAllText(tmp, content, new UTF8Encoding(false));
        // With overwrite true, importing a second file whose Language header yields the same Code
        // replaces the earlier file.
        File.Move(tmp, dest, true);
        return name;
    }

    /// <summary>Deletes a custom catalogue by file name. true if it was there.</summary>
    public static bool Delete(string fileName, string? root = null)
    {
        // Unsafe or missing names return false rather than throwing. Only File.Delete itself can
        // throw.
        if (!IsSafeFileName(fileName))
        {
            return false;
        }

        string path = Path.Combine(Folder(root), fileName);
        if (!File.Exists(path))
        {
            return false;
        }

        File.Delete(path);
        return true;
    }

    /// <summary>"xx.po" where xx is a conservative rendering of the code (letters, digits, - and _, up to 40 chars).</summary>
    public static string FileNameFor(string code)
    {
        // Only ASCII letters and digits, '-' and '_' survive, capped at 40 characters. For
        // example, "pt-BR" gives "pt-BR.po", "sr@latin" gives "srlatin.po", and an empty or fully
        // filtered code gives "custom.po".
        StringBuilder sb = new();
        foreach (char ch in code)
        {
            if ((ch >= '0' && ch <= '9') || (ch >= 'a' && ch <= 'z') || (ch >= 'A' && ch <= 'Z') || ch == '-' || ch == '_')
            {
                sb.Append(ch);
                if (sb.Length >= 40)
                {
                    break;
                }
            }
        }

        return (sb.Length == 0 ? "custom" : sb.ToString()) + ".po";
    }

    private static bool IsSafeFileName(string fileName)
    {
        // "a/b.po" fails the GetFileName comparison. Any name containing "..", even "x..po", is
        // rejected.
        return fileName.Length > 0
            && fileName == Path.GetFileName(fileName)
            && !fileName.Contains("..", StringComparison.Ordinal)
            && fileName.EndsWith(".po", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>Loads the stock <code>code.po</code> from inside the .pck (SPEC 11.2).</summary>
    /// <param name="zip">The rf_assets.pck stream (already given the embedded-pck offset).</param>
    /// <param name="code">Language code.</param>
    public static LocCatalog? LoadStock(Stream? zip, string code)
    {
        string? text = ReadEntry(zip, code + ".po");
        // Stock files are parsed with the requested code passed in. Custom files rely on their own
        // header.
        return text is null ? null : LocCatalog.Parse(text, code);
    }

    /// <summary>Loads the untranslated source catalogue (entries + references).</summary>
    public static LocSourceCatalog? LoadSource(Stream? zip)
    {
        string? text = ReadEntry(zip, "garleza.pot");
        return text is null ? null : LocSourceCatalog.Parse(text);
    }

    /// <summary>Codes of the stock .po files that are in the .pck — the source of the language list.</summary>
    public static HashSet<string> StockCodes(Stream? zip)
    {
        HashSet<string> codes = new(StringComparer.OrdinalIgnoreCase);
        // The archive below is opened with leaveOpen false, so disposing it closes zip. Each of
        // these calls needs its own stream.
        if (zip is null)
        {
            return codes;
        }

        using ZipArchive archive = new(zip, ZipArchiveMode.Read, false);
        foreach (ZipArchiveEntry entry in archive.Entries)
        {
            const string Suffix = ".po";
            if (!entry.FullName.EndsWith(Suffix, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            // Only top-level entries count: "fr.po" gives "fr", while "extra/fr.po" is ignored.
            // "FR.po" and "fr.po" collapse into one code in this case-insensitive set.
            string name = entry.FullName[..^Suffix.Length];
            if (!name.Contains('/'))
            {
                codes.Add(name);
            }
        }

        return codes;
    }

    private static string? ReadEntry(Stream? zip, string name)
    {
        // A null stream means no stock data, so the result is null rather than an exception.
        if (zip is null)
        {
            return null;
        }

        using ZipArchive archive = new(zip, ZipArchiveMode.Read, false);
        ZipArchiveEntry? entry = archive.GetEntry(name);
        if (entry is null)
        {
            return null;
        }

        using StreamReader reader = new(entry.Open(), Encoding.UTF8);
        return reader.ReadToEnd();
    }
}
