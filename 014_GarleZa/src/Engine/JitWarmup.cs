using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Threading;
using Godot;
using GarleZa.Core.Sim;

namespace GarleZa.Engine;

/// <summary>
/// Compiles the game's own methods on background threads, so the first frames that follow a
/// launch do not have to wait for the just-in-time compiler.
/// </summary>
public static class JitWarmup
{
    private const string RootNamespace = "GarleZa";
    private static readonly object WorkerGate = new();
    private static readonly List<Thread> Workers = new();
    /// <summary>
    /// Shared by both warmups, so at most one of them ever runs in a process.
    /// </summary>
    private static int _started;
    /// <summary>
    /// Set once and never cleared; an int so it can be read with Volatile.
    /// </summary>
    private static int _stopping;

    private static bool Stopping => Volatile.Read(ref _stopping) != 0;

    /// <summary>
    /// Starts a named worker unless the process is already leaving. Holding the worker gate
    /// while adding and starting the thread closes the small window in which Shutdown could
    /// otherwise miss a new thread that is still becoming visible.
    /// </summary>
    private static void StartWorker(ThreadStart action, string name, ThreadPriority priority)
    {
        lock (WorkerGate)
        {
            // The check sits under the same lock Shutdown takes to set the flag, so no worker can
            // start after Shutdown's snapshot.
            if (Stopping)
                return;
            var thread = new Thread(() =>
            {
                // The finally removes the thread from the list even when the action throws. It
                // takes the gate, which is why Shutdown joins outside the lock.
                try { action(); }
                finally { lock (WorkerGate) Workers.Remove(Thread.CurrentThread); }
            })
            { IsBackground = true, Priority = priority, Name = name };
            Workers.Add(thread);
            thread.Start();
        }
    }

    /// <summary>
    /// Cooperatively cancels every worker and waits for each one to finish.
    /// </summary>
    public static void Shutdown()
    {
        Thread[] active;
        lock (WorkerGate)
        {
            // Written under the gate, so every later StartWorker sees it.
            Volatile.Write(ref _stopping, 1);
            active = Workers.ToArray();
        }
        // Releases the screen worker's waits, which could otherwise hold up Join for as long as
        // thirty seconds each.
        ProfileDone.Set();
        LoadIdle.Set();
        // A worker that calls Shutdown cannot join itself, so it is skipped.
        foreach (var thread in active)
            if (!ReferenceEquals(thread, Thread.CurrentThread))
                thread.Join();
    }

    /// <summary>
    /// False on a runtime that can only run precompiled code, where there is nothing to warm.
    /// </summary>
    public static bool RuntimeCompilesCode => RuntimeFeature.IsDynamicCodeCompiled;

    /// <summary>
    /// Runs <c>RuntimeHelpers.PrepareMethod</c> on every method and constructor the game declares.
    /// </summary>
    public static void StartInBackground()
    {
        // The Exchange claims the start, so a second call returns here.
        if (!RuntimeCompilesCode || Stopping || Interlocked.Exchange(ref _started, 1) != 0)
            return;
        StartWorker(Run, nameof(JitWarmup), ThreadPriority.BelowNormal);
    }

    /// <summary>
    /// Whether the profiled warmup and the screen warmup run at all. Off by default.
    /// </summary>
    public static bool ProfiledWarmupEnabled { get; set; }

    /// <summary>
    /// Starts the profiled warmup once Godot has drawn its next frame, unless it has already
    /// been started.
    /// </summary>
    public static void StartProfiledAfterNextFrame()
    {
        // Unsubscribes itself, so it runs on the first drawn frame only.
        void Start()
        {
            RenderingServer.FramePostDraw -= Start;
            StartProfiledInBackground();
        }
        // This only reads _started. The claim happens in StartProfiledInBackground, so a second
        // subscription made before the frame just returns there.
        if (!ProfiledWarmupEnabled || Stopping || Volatile.Read(ref _started) != 0)
            return;
        RenderingServer.FramePostDraw += Start;
    }

    /// <summary>
    /// The embedded list of managed methods to compile, one per line as
    /// <c>Namespace.Type|Method|Param,Param</c> (parameter types fully qualified, empty list for none).
    /// Each entry is resolved by reflection at run time; entries that no longer resolve are
    /// skipped and counted, which keeps a stale profile harmless after an edit.
    /// </summary>
    private const string ProfileResource = "GarleZa.perf.android_jit_profile.txt";

    /// <summary>Screen types already handed to a warmup worker.</summary>
    private static readonly ConcurrentDictionary<Type, byte> QueuedTypes = new();

    /// <summary>
    /// Set once the profile has been compiled, or on shutdown; the screen warmup waits for it.
    /// </summary>
    private static readonly ManualResetEventSlim ProfileDone = new(false);

    /// <summary>
    /// Held while the scene loader is busy, so the screen warmup does not compete with it.
    /// </summary>
    private static readonly ManualResetEventSlim LoadIdle = new(true);

    public static void StartProfiledInBackground()
    {
        if (!RuntimeCompilesCode || !ProfiledWarmupEnabled || Stopping || Interlocked.Exchange(ref _started, 1) != 0)
            return;

        // A quarter of the cores, never more than two, leaving the rest to the game.
        int workers = Math.Clamp(System.Environment.ProcessorCount / 4, 1, 2);
        var groups = new ConcurrentQueue<string[]>();
        // The last worker to finish prints the totals and sets ProfileDone.
        int pending = workers;
        int compiled = 0, missing = 0;
        Stopwatch clock = Stopwatch.StartNew();
        // The profile is read on a worker, and the queue is full before any compile worker starts,
        // so an empty queue means the work is finished.
        StartWorker(() =>
        {
            foreach (string[] signature in ReadProfile())
                groups.Enqueue(signature);

            for (int worker = 0; worker < workers; worker++)
                StartWorker(() =>
                {
                    while (!Stopping && groups.TryDequeue(out string[]? signature))
                    {
                        (int ok, int stale) = CompileGroup(signature);
                        Interlocked.Add(ref compiled, ok);
                        Interlocked.Add(ref missing, stale);
                    }
                    // During shutdown ProfileDone has already been set by Shutdown.
                    if (Interlocked.Decrement(ref pending) == 0 && !Stopping)
                    {
                        GD.Print($"JIT warmup (profile): {compiled} methods, {missing} stale entries, {workers} threads, {clock.ElapsedMilliseconds} ms");
                        ProfileDone.Set();
                    }
                }, nameof(JitWarmup), ThreadPriority.BelowNormal);
        }, nameof(JitWarmup), ThreadPriority.BelowNormal);
    }

    /// <summary>
    /// Holds the screen warmup while the scene loader is working.
    /// </summary>
    public static void LoadStarted() => LoadIdle.Reset();
    public static void LoadFinished() => LoadIdle.Set();

    /// <summary>
    /// Compiles the given screen types, and their nested types, once the profiled methods are
    /// done and the loader is idle (each wait gives up after thirty seconds). A type is only
    /// queued once.
    /// </summary>
    public static void WarmScreens(params Type[] types)
    {
        if (!RuntimeCompilesCode || !ProfiledWarmupEnabled || Stopping)
            return;
        var fresh = new List<Type>();
        foreach (Type type in types)
            if (QueuedTypes.TryAdd(type, 0))
                fresh.Add(type);
        if (fresh.Count == 0)
            return;
        StartWorker(() =>
        {
            // If the profiled warmup never runs, ProfileDone stays unset until shutdown and this
            // waits the full thirty seconds.
            ProfileDone.Wait(TimeSpan.FromSeconds(30));
            LoadIdle.Wait(TimeSpan.FromSeconds(30));
            if (Stopping)
                return;
            Stopwatch stopwatch = Stopwatch.StartNew();
            int compiled = 0;
            foreach (Type type in fresh)
                compiled += CompileType(type);
            if (!Stopping)
                GD.Print($"JIT warmup (screens): {compiled} methods in {stopwatch.ElapsedMilliseconds} ms");
        }, nameof(JitWarmup) + "Screens", ThreadPriority.Lowest);
    }

    /// <summary>
    /// Every declared method and constructor of a type and of its nested types. Generic and
    /// abstract members have no entry point to prepare.
    /// </summary>
    private static int CompileType(Type type)
    {
        if (Stopping || type.ContainsGenericParameters)
            return 0;
        int count = 0;
        var members = new List<MethodBase>(type.GetMethods(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance
            | BindingFlags.Static | BindingFlags.DeclaredOnly));
        members.AddRange(type.GetConstructors(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance
            | BindingFlags.Static | BindingFlags.DeclaredOnly));
        foreach (MethodBase member in members)
        {
            if (Stopping)
                break;
            if (member.IsAbstract || member.ContainsGenericParameters)
                continue;
            try
            {
                member.MethodHandle.GetFunctionPointer();
                count++;
            }
            catch (Exception) { }
        }
        // Nested generic types are dropped by the check at the top.
        if (!Stopping)
            foreach (Type nested in type.GetNestedTypes(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance
                | BindingFlags.Static | BindingFlags.DeclaredOnly))
                count += CompileType(nested);
        return count;
    }

    /// <summary>
    /// Reads the embedded profile into groups: the type name first, then every line naming a
    /// member of that type. Empty lines and lines starting with '#' are skipped.
    /// </summary>
    private static List<string[]> ReadProfile()
    {
        var groups = new List<string[]>();
        using Stream? stream = typeof(JitWarmup).Assembly.GetManifestResourceStream(ProfileResource);
        if (stream is null)
        {
            GD.PushWarning($"JIT warmup: embedded profile {ProfileResource} missing");
            return groups;
        }
        using var reader = new StreamReader(stream);
        string? key = null;
        var batch = new List<string>();
        string? line;
        while ((line = reader.ReadLine()) is not null)
        {
            if (line.Length == 0 || line[0] == '#')
                continue;
            int bar = line.IndexOf('|');
            // Lines with no type part before the bar are skipped.
            if (bar <= 0)
                continue;
            string groupKey = line[..bar];
            // Only consecutive lines are grouped. "A.B|M|" followed by "A.B|N|System.Int32" gives
            // ["A.B", "A.B|M|", "A.B|N|System.Int32"], and a type that returns later forms a
            // second group.
            if (groupKey != key)
            {
                if (key is not null)
                    groups.Add(batch.ToArray());
                batch.Clear();
                batch.Add(groupKey);
                key = groupKey;
            }
            batch.Add(line);
        }
        if (key is not null)
            groups.Add(batch.ToArray());
        return groups;
    }

    /// <summary>
    /// Compiles the listed members of one type. A group is skipped wholesale when its type can
    /// no longer be resolved.
    /// </summary>
    private static (int ok, int missing) CompileGroup(string[] group)
    {
        // group[0] is the type key, so every other entry is a member line.
        int skipped = group.Length - 1;
        Type? type = GameCodeAssemblies.FindType(group[0]);
        if (type is null || type.ContainsGenericParameters)
            return (0, skipped);

        var wanted = new HashSet<string>(skipped);
        for (int i = 1; i < group.Length; i++)
            wanted.Add(group[i]);
        int ok = 0;
        // Constructors are compiled alongside methods.
        var members = new List<MethodBase>(type.GetMethods(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance
            | BindingFlags.Static | BindingFlags.DeclaredOnly));
        members.AddRange(type.GetConstructors(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance
            | BindingFlags.Static | BindingFlags.DeclaredOnly));
        foreach (MethodBase method in members)
        {
            if (Stopping)
                break;
            // Members are matched by the exact Signature string, so profile lines must use that
            // format.
            if (method.IsAbstract || method.ContainsGenericParameters || !wanted.Contains(Signature(method)))
                continue;
            try
            {
                method.MethodHandle.GetFunctionPointer();
                ok++;
            }
            catch (Exception) { }
        }
        // Clamped so the stale count is never negative.
        return (ok, Math.Max(0, skipped - ok));
    }

    public static string Signature(MethodBase method)
    {
        // Foo(int, string) in A.B gives "A.B|Foo|System.Int32,System.String". A method with no
        // parameters gives "A.B|Foo|".
        var parameters = method.GetParameters().Select(parameter => parameter.ParameterType.ToString());
        return $"{method.DeclaringType!.FullName}|{method.Name}|{string.Join(",", parameters)}";
    }

    private static void Run()
    {
        Stopwatch stopwatch = Stopwatch.StartNew();
        int count = 0;
        foreach (Type type in GameCodeAssemblies.Types())
        {
            if (Stopping)
                break;
            // An ordinal prefix test: any namespace beginning with these characters passes, and
            // types with no namespace are skipped.
            if (type.Namespace?.StartsWith(RootNamespace, StringComparison.Ordinal) != true
                || type.ContainsGenericParameters)
                continue;

            foreach (MethodInfo method in type.GetMethods(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static | BindingFlags.DeclaredOnly))
            {
                if (Stopping)
                    break;
                // abstract members and generic methods have no entry point to prepare.
                if (method.IsAbstract || method.ContainsGenericParameters || method.GetMethodBody() is null)
                    continue;
                try
                {
                    RuntimeHelpers.PrepareMethod(method.MethodHandle);
                    count++;
                }
                catch (Exception)
                {
                    // a method that refuses to prepare still gets jitted on first real call, as before.
                }
            }

            // Constructors are prepared too.
            foreach (ConstructorInfo constructor in type.GetConstructors(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static | BindingFlags.DeclaredOnly))
            {
                if (Stopping)
                    break;
                if (constructor.GetMethodBody() is null)
                    continue;
                // Constructors are prepared but not added to the count.
                try { RuntimeHelpers.PrepareMethod(constructor.MethodHandle); } catch (Exception) { }
            }
        }
        // The summary is not printed when the run was stopped.
        if (!Stopping)
            GD.Print($"JIT warmup: {count} methods in {stopwatch.ElapsedMilliseconds} ms");
    }
}
