using System;
using System.Collections.Generic;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Godot;
using GarleZa.Mods;
using GarleZa.Persistence;
using ShaderSource = GarleZa.Mods.Catalogs.ShaderSource;

namespace GarleZa.Engine;

/// <summary>
/// Replaces the game's shaders while it runs. Every shader under <c>res://assets/shaders/</c> can be
/// overridden, either by the player's saved edits or by a shader a mod supplies. Each replacement is
/// compiled and checked before it is applied. The stock source of each shader is kept, so an edit can
/// always be reverted, for one shader or for all of them.
/// </summary>
public static class ShaderOverrides
{
    /// <summary>Where the game keeps its shaders.</summary>
    public const string ShaderDir = "res://assets/shaders/";

    // How long the game must keep running after overrides were applied before they are confirmed as stable.
    private const double StartupTrustSeconds = 15.0;
    private const double EditTrustSeconds = 5.0;

    // A shader is `#include`d by quoted path.
    private const string IncludeDirective = "#include";

    // The stock text of each shader, read before anything of it has been replaced, so an edit can be reverted.
    private static readonly Dictionary<string, string> Stock = new(StringComparer.Ordinal);

    // The player's checked override text, per shader.
    private static readonly Dictionary<string, string> Local = new(StringComparer.Ordinal);

    // The mod shaders currently applied, per shader.
    private static readonly Dictionary<string, ShaderSource> FromMods = new(StringComparer.Ordinal);

    // Shaders whose saved override, or whose mod version, failed its check.
    private static readonly HashSet<string> Rejected = new(StringComparer.Ordinal);
    private static readonly HashSet<string> ModRejected = new(StringComparer.Ordinal);

    // Compiling a shader renders a frame and reads the log after it; it cannot be overlapped with one
    // that is already at it.
    private static readonly SemaphoreSlim CheckGate = new(1, 1);

    private static List<Entry>? _entries;

    // Bumped on every mod sync, so a sync overtaken by a newer one stops.
    private static int _modTicket;
    private static Action? _modListener;

    private static ShaderProblemLogger? _logger;

    // Bumped on every call to TrustAfter, so only the latest timer confirms the overrides as stable.
    private static int _trustTicket;

    /// <summary>The shaders under <see cref="ShaderDir"/>, in stable order.</summary>
    public static IReadOnlyList<Entry> Entries
    {
        get
        {
            // Built once on the first read and never rebuilt, so a shader added afterwards is not
            // listed.
            if (_entries is not null)
            {
                return _entries;
            }

            var entries = new List<Entry>();
            foreach (var file in ResourceLoader.ListDirectory(ShaderDir))
            {
                if (ShaderOverrideStore.IsValidName(file))
                {
                    var path = ShaderDir + file;
                    if (ResourceLoader.Exists(path))
                    {
                        entries.Add(new Entry(file, path, ShaderOverrideStore.IsInclude(file)));
                    }
                }
            }

            // Ordinal, so the order does not depend on the culture.
            entries.Sort(static (a, b) => string.CompareOrdinal(a.Name, b.Name));
            return _entries = entries;
        }
    }

    /// <summary>The shader <paramref name="name"/> names, if the game has one of that name.</summary>
    public static bool TryEntry(string name, out Entry entry)
    {
        foreach (var candidate in Entries)
        {
            if (candidate.Name == name)
            {
                entry = candidate;
                return true;
            }
        }

        entry = default;
        return false;
    }

    /// <summary>Whether the player has an applied override for the shader.</summary>
    public static bool IsModified(string name) => Local.ContainsKey(name);

    /// <summary>The mod whose version of the shader is applied, if any.</summary>
    public static string? ModSource(string name) =>
        FromMods.TryGetValue(name, out var source) ? source.ModId : null;

    /// <summary>Whether a mod's version of the shader failed its check.</summary>
    public static bool IsModRejected(string name) => ModRejected.Contains(name);

    /// <summary>Whether the player's saved override of the shader failed its check.</summary>
    public static bool IsRejected(string name) => Rejected.Contains(name);

    /// <summary>How many shaders the player has overridden.</summary>
    public static int ModifiedCount => Local.Count;

    /// <summary>Whether any overrides are saved, whether or not they applied.</summary>
    public static bool HasSavedOverrides => ShaderOverrideStore.Default.LoadAll().Count > 0;

    /// <summary>Whether overrides are suspended; while they are, no mod shaders are applied.</summary>
    public static bool Suspended => ShaderOverrideStore.Default.Suspended;

    /// <summary>The game's own text, as it stood before anything of it had been replaced.</summary>
    public static string StockCode(string name)
    {
        // The first read is kept for the rest of the run, with an unknown name kept as "". It must
        // happen before the shader is first written, because a later read returns the replaced
        // text.
        if (Stock.TryGetValue(name, out var cached))
        {
            return cached;
        }

        cached = TryEntry(name, out var entry) ? ReadLive(entry) : "";
        Stock[name] = cached;
        return cached;
    }

    /// <summary>The text the game is presently using for <paramref name="name"/> — the game's own if it is unmodified.</summary>
    public static string LiveCode(string name)
    {
        // Cache the stock text before rewriting the shader, so it can be restored later.
        StockCode(name);
        return TryEntry(name, out var entry) ? ReadLive(entry) : "";
    }

    /// <summary>
    /// What an edit of <paramref name="name"/> starts from — the game's own text, unless the player has
    /// an applied override of it.
    /// </summary>
    public static string LocalCode(string name) => Local.TryGetValue(name, out var code) ? code : StockCode(name);

    /// <summary>
    /// What the shader is drawn from: a mod's version if one is applied, otherwise the player's override
    /// or the stock text.
    /// </summary>
    private static string Effective(string name) =>
        FromMods.TryGetValue(name, out var source) ? source.Code : LocalCode(name);

    /// <summary>Reapplies the saved overrides and starts following the mods.</summary>
    public static async void ApplyAtStartup(Node host)
    {
        try
        {
            var tree = host.GetTree();

            // Subscribed once, so that every later change of the mods is followed.
            _modListener ??= Catalogs.AddListener(() => SyncMods(tree));

            var saved = ShaderOverrideStore.Default.BeginLaunch();
            if (saved.Count > 0)
            {
                await ApplySaved(tree, saved);
                // Saved overrides are applied before the mods sync, and a mod's version then takes
                // their place where it checks.
                TrustAfter(tree, StartupTrustSeconds);
            }

            SyncMods(tree);
        }
        catch (Exception exception)
        {
            // This runs on the first frame, with nothing watching, so the failure has nowhere else to be said.
            GD.PushWarning("Shader Lab: saved shaders were not applied: " + exception.Message);
        }
    }

    /// <summary>Lifts the suspension, reapplies the saved overrides and applies the mods' shaders again.</summary>
    public static async Task Resume(SceneTree tree)
    {
        ShaderOverrideStore store = ShaderOverrideStore.Default;
        // Lifted before SyncMods, which wants nothing while suspended.
        store.Suspended = false;

        var saved = store.LoadAll();
        if (saved.Count > 0)
        {
            store.MarkPending();
            await ApplySaved(tree, saved);
            TrustAfter(tree, EditTrustSeconds);
        }

        SyncMods(tree);
    }

    /// <summary>Reapplies the saved overrides: the shaders everything else is built on before the ones built on them.</summary>
    private static async Task ApplySaved(SceneTree tree, SortedDictionary<string, string> saved)
    {
        for (var pass = 0; pass < 2; pass++)
        {
            foreach (var (name, code) in saved)
            {
                // Pass 0 takes only includes and pass 1 only whole shaders, so every include holds
                // its saved text before any shader is checked.
                if (TryEntry(name, out var entry) && entry.IsInclude == (pass == 0))
                {
                    // Read before the first write, so the stock text is kept.
                    StockCode(name);
                    if ((await Check(tree, name, code)).Ok)
                    {
                        // Set before the write because Effective reads it; a mod's version still
                        // wins where one is applied.
                        Local[name] = code;
                        WriteLive(entry, Effective(name));
                        Rejected.Remove(name);
                    }
                    else
                    {
                        // A saved override that fails is marked but stays saved; the game keeps
                        // drawing what it drew.
                        Rejected.Add(name);
                    }
                }
            }
        }
    }

    /// <summary>Checks whether the code compiles as the named shader, and why not; one check runs at a time.</summary>
    public static async Task<CheckResult> Check(SceneTree tree, string name, string code)
    {
        await CheckGate.WaitAsync();
        // Released in finally, so a check that throws does not hold up every later one.
        try
        {
            return await CheckLocked(tree, name, code);
        }
        finally
        {
            CheckGate.Release();
        }
    }

    private static async Task<CheckResult> CheckLocked(SceneTree tree, string name, string code)
    {
        if (!TryEntry(name, out var entry))
        {
            return new CheckResult([new Problem(0, Loc.T("Unknown shader."))], null);
        }

        // Refused before it reaches the compiler.
        if (Encoding.UTF8.GetByteCount(code) > 256 * 1024)
        {
            // The limit is 262,144 UTF-8 bytes, not characters. 100,000 characters of three bytes
            // each come to 300,000 and are refused.
            return new CheckResult([new Problem(0, Loc.T("The shader is too large."))], null);
        }

        // Added to the engine's log once, on the first check, and kept for the rest of the run.
        _logger ??= InstallLogger();

        if (!entry.IsInclude)
        {
            // A whole shader is compiled on its own; what is logged while it compiles are its problems.
            var problems = new List<Problem>();
            var preview = await Compile(tree, code, problems, 0, int.MaxValue, null);
            // A preview comes back only when the shader compiled with no problems.
            return new CheckResult(problems, problems.Count == 0 ? preview : null);
        }

        // An include is checked by compiling every shader that brings it in, with this code inlined in
        // place of the include, until one of them reports a problem.
        var found = new List<Problem>();
        foreach (var host in Entries)
        {
            if (!host.IsInclude)
            {
                var text = LiveCode(host.Name);
                // Skips hosts with no include at all before splitting them into lines.
                if (text.Contains(IncludeDirective, StringComparison.Ordinal))
                {
                    var inlined = Inline(text, name, code, out var at, out var length, 0);
                    if (at >= 0)
                    {
                        await Compile(tree, inlined, found, at, length, host.Name);
                        if (found.Count > 0)
                        {
                            // Stops at the first host with problems, so only that host's problems
                            // are reported.
                            break;
                        }
                    }
                }
            }
        }

        // An include that no shader brings in is never compiled, so it comes back with no
        // problems. An include never gets a preview.
        return new CheckResult(found, null);
    }

    /// <summary>Checks <paramref name="code"/> for <paramref name="name"/> and, if it is sound, draws it from there on.</summary>
    public static async Task<CheckResult> Apply(SceneTree tree, string name, string code)
    {
        var result = await Check(tree, name, code);
        if (!result.Ok || !TryEntry(name, out var entry))
        {
            return result;
        }

        // Applying the stock text itself is a reset.
        if (code == StockCode(name))
        {
            Reset(name);
            return result;
        }

        ShaderOverrideStore store = ShaderOverrideStore.Default;
        // Saved before anything changes live, so a failed save leaves the game drawing what it
        // drew.
        if (!store.Save(name, code))
        {
            return new CheckResult([new Problem(0, Loc.T("The shader could not be saved."))], null);
        }

        // Marked pending before the shader changes, and confirmed only once the timer from
        // TrustAfter runs out.
        store.MarkPending();
        Local[name] = code;
        WriteLive(entry, Effective(name));
        Rejected.Remove(name);

        TrustAfter(tree, EditTrustSeconds);

        return result;
    }

    /// <summary>Reverts <paramref name="name"/> to the stock shader.</summary>
    public static void Reset(string name)
    {
        // Done even without an applied override, so a saved override that failed its check is
        // dropped as well.
        ShaderOverrideStore.Default.Delete(name);
        Rejected.Remove(name);

        if (!Local.Remove(name) || !TryEntry(name, out var entry))
        {
            // Without an applied override there is nothing of the player's to write back.
            return;
        }

        // Put back to a mod's version if one is applied, otherwise to the stock text.
        WriteLive(entry, Effective(name));
    }

    /// <summary>Restores every shader to the stock shader, on disk as well as in the game.</summary>
    public static void ResetAll()
    {
        // Each is put back to a mod's version where one is applied, otherwise to the stock text.
        var modified = new List<string>(Local.Keys);
        // The keys were copied first because this clears them. Clearing before the loop makes
        // Effective fall back to a mod's version or the stock text.
        Local.Clear();

        foreach (var name in modified)
        {
            if (TryEntry(name, out var entry))
            {
                WriteLive(entry, Effective(name));
            }
        }

        Rejected.Clear();
        ShaderOverrideStore.Default.DeleteAll();
    }

    // ─── Mods ───────────────────────────────────────────────────────────────────

    /// <summary>
    /// Applies the shaders the mods supply and puts back whatever a mod that has gone was replacing.
    /// A sync overtaken by a newer one stops, which the counter answers for.
    /// </summary>
    private static async void SyncMods(SceneTree tree)
    {
        try
        {
            // Taken before the early return below, so even a sync with nothing to do stops an
            // older one still checking.
            var ticket = ++_modTicket;

            // Nothing is wanted while overrides are suspended.
            var store = ShaderOverrideStore.Default;
            // A copy, so the loops below walk a fixed set across their awaits.
            var wanted = store.Suspended
                ? new Dictionary<string, ShaderSource>()
                : new Dictionary<string, ShaderSource>(Catalogs.Shaders);

            if (wanted.Count == 0 && FromMods.Count == 0 && ModRejected.Count == 0)
            {
                return;
            }

            // What stopped being asked for belongs to the game again — unless something saved says otherwise.
            var lost = new List<string>();
            // Collected first and removed after, since FromMods cannot change while it is
            // enumerated.
            foreach (var name in FromMods.Keys)
            {
                if (!wanted.ContainsKey(name))
                {
                    lost.Add(name);
                }
            }

            foreach (var name in lost)
            {
                // Removed before the write so Effective falls back to the player's override or the
                // stock text.
                FromMods.Remove(name);
                if (TryEntry(name, out var entry))
                {
                    WriteLive(entry, Effective(name));
                }
            }

            // And a rejection that no longer has its mod behind it.
            ModRejected.RemoveWhere(name => !wanted.ContainsKey(name));

            var applied = false;

            // Includes before the shaders that build on them, as saved overrides are.
            for (var pass = 0; pass < 2; pass++)
            {
                foreach (var (name, source) in wanted)
                {
                    if (!TryEntry(name, out var entry))
                    {
                        // A mod naming a shader the game does not have is reported and skipped.
                        GD.PushWarning($"Mod '{source.ModId}' replaces shader '{name}', which the game does not have.");
                        continue;
                    }

                    if (entry.IsInclude != (pass == 0))
                    {
                        continue;
                    }

                    // The same mod with the same code is already applied and is not checked again.
                    if (FromMods.TryGetValue(name, out var taken) && taken.Code == source.Code
                        && taken.ModId == source.ModId)
                    {
                        continue;
                    }

                    // Read before the first write, so the stock text is kept.
                    StockCode(name);

                    var done = await Check(tree, name, source.Code);
                    // Checked after every await, since a newer sync may have started meanwhile.
                    // What this one already wrote stays.
                    if (ticket != _modTicket)
                    {
                        // A newer sync has started; this one is superseded.
                        return;
                    }

                    if (done.Ok)
                    {
                        FromMods[name] = source;
                        ModRejected.Remove(name);
                        WriteLive(entry, source.Code);
                        applied = true;
                    }
                    else
                    {
                        // Put back to the player's override or the stock text.
                        ModRejected.Add(name);
                        // Removed before Effective is read, or it would return the mod version
                        // held from before.
                        FromMods.Remove(name);
                        WriteLive(entry, Effective(name));

                        // A failed check always carries at least one problem, so index 0 exists.
                        GD.PushWarning($"Mod '{source.ModId}' shader '{name}' was not applied: {done.Problems[0].Message}");
                    }
                }
            }

            // Only a mod shader that was applied starts the trust timer.
            if (applied)
            {
                // Marked once after the pass rather than per shader.
                store.MarkPending();
                TrustAfter(tree, EditTrustSeconds);
            }
        }
        catch (Exception exception)
        {
            // Reached from the listener, which has no other way of being heard at all.
            GD.PushWarning("Mod shaders were not applied: " + exception.Message);
        }
    }

    /// <summary>
    /// Confirms the overrides as stable once the game has run this long after they were applied — a
    /// newer call supersedes an older one, whose timer then does nothing.
    /// </summary>
    private static void TrustAfter(SceneTree tree, double seconds)
    {
        // Each call replaces the ticket, so an older timer that fires later finds a newer ticket
        // and does nothing.
        int ticket = ++_trustTicket;
        tree.CreateTimer(seconds).Timeout += () =>
        {
            if (ticket == _trustTicket)
            {
                ShaderOverrideStore.Default.ConfirmStable();
            }
        };
    }

    /// <summary>What the game is drawing from this shader right now, in either of its two shapes.</summary>
    private static string ReadLive(Entry entry)
    {
        // Reuse returns the same cached resource WriteLive writes into, so a read after a write
        // sees the override.
        var live = ResourceLoader.Load(entry.Path, "", ResourceLoader.CacheMode.Reuse);
        return live switch
        {
            Shader shader => shader.Code,
            ShaderInclude include => include.Code,
            _ => "",
        };
    }

    /// <summary>
    /// Writes the code into the cached resource the game itself draws from, so the change shows at
    /// once; an unchanged text is left alone.
    /// </summary>
    private static void WriteLive(Entry entry, string code)
    {
        switch (ResourceLoader.Load(entry.Path, "", ResourceLoader.CacheMode.Reuse))
        {
            case Shader shader when shader.Code != code:
                shader.Code = code;
                break;

            case ShaderInclude include when include.Code != code:
                include.Code = code;
                break;
        }
    }

    // ─── Checking ───────────────────────────────────────────────────────────────

    /// <summary>
    /// Makes a shader of the code, gives it a material, waits a frame and collects what the logger
    /// caught meanwhile. Lines inside the checked range are reported relative to it; anything else is
    /// reported at line 0, naming the shader it was inlined into.
    /// </summary>
    private static async Task<Shader> Compile(SceneTree tree, string code, List<Problem> problems, int firstLine, int lineCount, string? within)
    {
        var logger = _logger!;
        logger.Begin();

        var shader = new Shader { Code = code };
        var material = new ShaderMaterial { Shader = shader };

        // Waits a frame, so the compile has been logged.
        await tree.ToSignal(tree, SceneTree.SignalName.ProcessFrame);
        // Keeps the material, and through it the shader, reachable until the frame has passed.
        GC.KeepAlive(material);

        foreach (var (line, message) in logger.End())
        {
            var inFile = line > firstLine && line <= firstLine + lineCount;
            problems.Add(new Problem(
                inFile ? line - firstLine : 0,
                within is null || inFile ? message : Loc.F("{0} (in {1}, line {2})", message, within, line)));
        }

        return shader;
    }

    /// <summary>Routes the engine's log to a logger that collects shader compile problems.</summary>
    private static ShaderProblemLogger InstallLogger()
    {
        var logger = new ShaderProblemLogger();
        return logger;
    }

    /// <summary>A shader and where it lives.</summary>
    public readonly record struct Entry(string Name, string Path, bool IsInclude);

    /// <summary>One thing wrong with what was typed in.</summary>
    public readonly record struct Problem(int Line, string Message);

    /// <summary>
    /// What was found wrong with it, if anything, and for a whole shader that checked, the compiled
    /// shader itself.
    /// </summary>
    public sealed record CheckResult(IReadOnlyList<Problem> Problems, Shader? Preview)
    {
        /// <summary>Whether there is anything to object to.</summary>
        public bool Ok => Problems.Count == 0;
    }

    // ─── Inline ─────────────────────────────────────────────────────────────────

    /// <summary>Whatever <paramref name="line"/> is telling the shader to bring in, if it is telling it to.</summary>
    private static string? IncludedName(string line)
    {
        if (!line.AsSpan().TrimStart().StartsWith(IncludeDirective))
        {
            return null;
        }

        var open = line.IndexOf('"');
        // The name lies between the first and the last quote, and a line with fewer than two
        // quotes brings nothing in.
        var close = line.LastIndexOf('"');
        if (open < 0 || close <= open)
        {
            return null;
        }

        var target = line.Substring(open + 1, close - open - 1);
        var slash = target.LastIndexOf('/');
        // Only the file name after the last slash is compared, so an include matches by name
        // whatever folder its path gives.
        return slash >= 0 ? target[(slash + 1)..] : target;
    }

    /// <summary>
    /// Every <c>#include</c> of <paramref name="name"/> in <paramref name="host"/>, and in the shaders it
    /// brings in, replaced by <paramref name="code"/> — recording where that lands, since a checker
    /// reports a problem by the line it is on and every line of an inlined shader is shifted.
    /// </summary>
    private static string Inline(string host, string name, string code, out int firstLine, out int lineCount, int depth)
    {
        firstLine = -1;
        lineCount = 0;

        // Line endings become \n, so CRLF and LF texts count the same lines.
        var lines = host.Replace("\r\n", "\n").Split('\n');
        var output = new StringBuilder(host.Length + code.Length);
        var line = 0;

        foreach (var text in lines)
        {
            var included = IncludedName(text);
            string? brought = null;

            if (included == name)
            {
                brought = code.Replace("\r\n", "\n");
                // Only the first inclusion is recorded. Later ones are still replaced, but their
                // problems fall outside the range and are reported against the host.
                if (firstLine < 0)
                {
                    firstLine = line;
                    lineCount = CountLines(brought);
                }
            }
            else if (included is not null && depth < 8 && TryEntry(included, out _))
            {
                // Reached only below a depth of 8, which stops includes that bring each other in
                // from recursing without end. Deeper include lines stay as written.
                brought = Inline(LiveCode(included), name, code, out var less, out var more, depth + 1);
                if (less < 0)
                {
                    // The target is not reached through this include; the line stays as it is.
                    brought = null;
                }
                else if (firstLine < 0)
                {
                    // A nested include is offset by where its own include line sits here. If it is
                    // brought in after 4 lines of this host and the code starts after 2 lines
                    // inside it, the code starts after 6.
                    firstLine = line + less;
                    lineCount = more;
                }
            }

            var written = brought ?? text;
            output.Append(written).Append('\n');
            // Counts the lines actually written, so an include line replaced by "a\nb\nc" moves
            // every later line down by three rather than one.
            line += CountLines(written);
        }

        return output.ToString();
    }

    /// <summary>The number of lines in <paramref name="text"/>: one more than its line breaks.</summary>
    private static int CountLines(string text)
    {
        // An empty text counts as one line, the same as the include line it replaces.
        var lines = 1;
        foreach (var character in text)
        {
            if (character == '\n')
            {
                lines++;
            }
        }

        return lines;
    }
}
