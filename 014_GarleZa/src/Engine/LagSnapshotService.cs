/*
 * Snapshots are taken in two phases, with all shared state kept in static fields. RequestAuto
 * checks the setting and a 60 second cooldown before calling Request, and Request refuses while a
 * profile window is open. Take then runs on the main thread: it creates the folder, copies the
 * frame ring, writes README, frames.csv, summary.txt, diagnostics and the net log, starts the wall
 * time profiler and builds the save. Encoding and writing of the save and blueprints then move to
 * a worker task. Tick, called every frame, later ends the profile and FinishProfile writes
 * profile.txt into the same folder.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Runtime;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading.Tasks;
using Godot;
using GarleZa.Core.Rocket.Blueprint;
using GarleZa.Core.Sim;
using GarleZa.Net;
using GarleZa.Persistence;
using GarleZa.Persistence.Lag;

namespace GarleZa.Engine
{
    /// <summary>
    /// Ctrl+F2 and the automatic lag stall both call Request, so a manual and an
    /// automatic snapshot are the same folder producing the same files.
    ///
    /// Everything needed is read from existing sources: DiagnosticsCollector knows
    /// the world, GameSession owns the links, Performance has the engine's own
    /// counters. The follow up wall time profile uses PerfProbe.StallProfiler and
    /// Simulator.Profiler.
    /// </summary>
    internal static partial class LagSnapshotService
    {
        /// <summary>Length of the follow up wall time breakdown, seconds.</summary>
        public const double ProfileSeconds = 5.0;

        /// <summary>Minimum gap between automatic snapshots.</summary>
        public const double AutoCooldownSeconds = 60.0;

        /// <summary>How far back the summary's frame statistics look, seconds.</summary>
        private const double StatsWindowSeconds = 30.0;

        /// <summary>
        /// WorstFrames is how many slowest frames LagFrameStats.Compute keeps for the summary;
        /// LargestVessels caps how many blueprint files one snapshot writes.
        /// </summary>
        private const int WorstFrames = 12;
        private const int LargestVessels = 3;

        /// <summary>
        /// Size limits handed to WriteCapped: 96 MiB (100,663,296 bytes) for world_save.json and 8
        /// MiB (8,388,608 bytes) for every other text file.
        /// </summary>
        private const long SaveCapBytes = 96L * 1024 * 1024;
        private const long TextCapBytes = 8L * 1024 * 1024;

        // README.txt in every snapshot folder, explaining the other files.
        private const string ReadmeText =
            "GarleZa lag snapshot\n" +
            "===========================\n" +
            "summary.txt        Start here: device, frame statistics, worst frames, GC and memory," +
            " world and multiplayer state. NOTE lines at the end are failures or timings.\n" +
            "frames.csv         The last ~8000 frames before the snapshot: real frame ms," +
            " sim tick ms, flight frame ms, GC counts and pauses, allocations, Godot" +
            " process/physics ms, draw calls.\n" +
            "profile.txt        Wall time per scope over the 5 seconds AFTER the snapshot" +
            " (appears a few seconds later).\n" +
            "diagnostics.txt    The in-game diagnostics report (memory timeline, last crash).\n" +
            "net_diagnostics.txt Multiplayer event and sample log (shared worlds only).\n" +
            "world_save.json    The whole world as a normal savegame: copy into saves/ to load" +
            " and reproduce.\n" +
            "blueprint_*.json   Blueprints of the largest vessels.\n" +
            "Not captured: managed thread stacks and a heap histogram (no in-process way); see" +
            " docs/TOOLS.md for dotnet-gcdump.\n";

        /// <summary>Folder of the latest snapshot.</summary>
        private static string _folder;
        /// <summary>Live wall time profiler, or null.</summary>
        private static ScopeTimeProfiler _profiler;

        /// <summary>Simulator the profiler was attached to, for detach.</summary>
        private static Simulator _profiledSim;

        /// <summary>Set by the game at startup.</summary>
        public static LagSnapshotHooks Hooks { get; set; }

        /// <summary>Engine clock second of the profiler's end.</summary>
        private static double _profileEndsAt;

        /// <summary>True when this profiler was the one installed in PerfProbe.</summary>
        private static bool _profileAttachedStall;

        /// <summary>True while a profile window is open.</summary>
        public static bool ProfileRunning => _profiler != null;

        /// <summary>Returns as soon as the rate limit or the setting says no.</summary>
        public static void RequestAuto(string reason)
        {
            // Everything is inside the try, so a failing setting lookup or request only becomes a
            // Godot warning and never reaches the caller.
            try
            {
                // Comparing with true rather than negating means a null Bootstrap.Instance counts
                // as switched off.
                if (Bootstrap.Instance?.Settings.LagSnapshotAutoOnStall != true)
                {
                    return;
                }
                double nowSec = Time.GetTicksMsec() / 1000.0;
                // _lastAutoAt starts at negative infinity, so the first automatic request always
                // passes; a request at 100 s after one at 50 s gives 50 < 60 and returns.
                if (nowSec - _lastAutoAt < AutoCooldownSeconds)
                {
                    return;
                }
                // The timestamp is stored before Request runs, so a request that Request then
                // refuses or that fails still uses up the cooldown.
                _lastAutoAt = nowSec;
                Request(reason);
            }
            catch (System.Exception e)
            {
                GD.PushWarning("Lag snapshot auto trigger: " + e.Message);
            }
        }

        /// <summary>Ctrl+F2, and the automatic trigger. Main thread; does the quick
        /// part then hands encoding and the large file writes to a worker.</summary>
        public static void Request(string reason)
        {
            try
            {
                // A non-null _profiler means the previous snapshot's 5 second window is still
                // open; a second snapshot now would move _folder and leave that profile without a
                // folder.
                if (_profiler != null)
                {
                    Notice("Lag snapshot already running");
                    return;
                }
                Take(reason);
            }
            catch (System.Exception e)
            {
                // The log gets the full exception with stack, the player only the message; the
                // notice has its own try so a failing Notice hook cannot throw out of Request.
                GD.PushWarning($"Lag snapshot failed: {e}");
                try { Notice("Lag snapshot failed: " + e.Message); } catch { }
            }
        }

        /// <summary>
        /// Per frame poll that ends the profile window when its time is up or the
        /// simulator it was attached to is gone.
        /// </summary>
        public static void Tick()
        {
            // Cheap early exit, since this runs every frame even when no snapshot is in progress.
            if (_profiler == null)
            {
                return;
            }
            double nowSec = Time.GetTicksMsec() / 1000.0;
            // _profiledSim is only set when the profiler was attached to a simulator; if
            // DiagnosticsCollector now reports another simulator or none, the window ends early
            // instead of waiting for the timeout.
            bool simGone = _profiledSim != null && _profiledSim != DiagnosticsCollector.Simulator;
            if (nowSec >= _profileEndsAt || simGone)
            {
                FinishProfile();
            }
        }

        /// <summary>The work that must land on the trigger frame, on the main thread.</summary>
        private static void Take(string reason)
        {
            // Measures only the main-thread part; the result is the last NOTE this method adds.
            Stopwatch immediate = Stopwatch.StartNew();
            LagSnapshotHooks hooks = Hooks;
            string root = LagSnapshotFolders.RootIn(AppPaths.Root);
            // Pruning runs before the new folder is created, so it only ever sees folders from
            // earlier snapshots.
            LagSnapshotFolders.Prune(root, 19);
            string folder = LagSnapshotFolders.Create(root, DateTime.Now);
            // FinishProfile reads _folder seconds later; it stays valid because Request blocks new
            // snapshots while the profiler runs.
            _folder = folder;

            // One copy of the ring feeds both the statistics and frames.csv, so the two agree even
            // as the recorder keeps adding frames.
            LagFrame[] frames = LagSnapshotRecorder.Ring.ToArray();
            LagFrameStats stats = LagFrameStats.Compute(frames, StatsWindowSeconds, WorstFrames);

            // The world is read once and the same reference is used by the World section and by
            // LargestBlueprints.
            WorldState world = DiagnosticsCollector.World;
            WriteSafe(folder, "README.txt", ReadmeText);
            WriteSafe(folder, "frames.csv", LagSnapshotReport.FramesCsv(frames));

            // Each section is given as a delegate that the builder calls; hooks and world are
            // captured here, so later changes to Hooks do not affect this summary.
            string summary = new LagSummaryBuilder()
                .Title("GarleZa lag snapshot")
                .Section("Trigger", () => string.Create(CultureInfo.InvariantCulture,
                    $"reason: {reason}\ntaken (local): {DateTime.Now:yyyy-MM-dd HH:mm:ss}\ntaken (UTC): {DateTime.UtcNow:yyyy-MM-dd HH:mm:ss}"))
                .Section("Device and build", DeviceText)
                .Section($"Frame statistics (last {StatsWindowSeconds:0} s of the ring)",
                    () => LagSnapshotReport.StatsBlock(stats))
                .Section("Memory and GC", MemoryText)
                .Section("Godot monitors", MonitorText)
                .Section("World", () => WorldText(world))
                .Section("Flight context", () => hooks?.Context?.Invoke() ?? "no flight running")
                .Section("Multiplayer", () => NetworkText(hooks?.Session))
                .Section("Thread stacks", () =>
                    "not captured: .NET has no in-process API for other threads' managed stacks and no packages may be added.\n" +
                    "heap histogram: not captured: needs a debugger or dump. See docs/TOOLS.md for dotnet-gcdump / createdump.")
                .ToString();
            // Notes are appended to summary.txt, so it has to be written before any step below
            // that can add one.
            WriteSafe(folder, "summary.txt", summary);

            // Safe turns an exception from BuildReport into a NOTE line; errors from the write
            // itself are caught inside WriteSafe and only logged.
            Safe(() => WriteSafe(folder, "diagnostics.txt", DiagnosticsCollector.BuildReport()),
                folder, "diagnostics");
            // WriteNetLog writes no file at all when there is no session or it has no diagnostics.
            Safe(() => WriteNetLog(folder, hooks?.Session), folder, "net log");

            // Starting the profiler after the immediate files keeps its 5 second window on the
            // frames that follow the snapshot.
            StartProfile(folder);

            // The player is told the snapshot is saved before the save is built; world_save.json
            // and the blueprints appear later from the worker.
            Notice("Lag snapshot saved: " + Path.GetFileName(folder));

            // Build the save here, then encode and write on a worker.
            Savegame save = null;
            try
            {
                // BuildSave runs here on the main thread; a missing hook or a null result leaves
                // save null, which WriteHeavy records as a NOTE.
                save = hooks?.BuildSave?.Invoke();
            }
            catch (System.Exception e)
            {
                Note(folder, "world save snapshot failed: " + e.Message);
            }
            // Vessels are chosen and sorted on the main thread, so the worker only receives the
            // finished list.
            List<(string name, GridBlueprint bp)> blueprints = LargestBlueprints(world);
            // The task is not awaited; WriteHeavy catches its errors per file and reports them
            // through Note.
            Task.Run(() => WriteHeavy(folder, save, blueprints));

            // This note and the worker's notes can reach summary.txt in either order.
            Note(folder, string.Create(CultureInfo.InvariantCulture,
                $"immediate part finished in {immediate.Elapsed.TotalMilliseconds:0} ms on the main thread"));
        }

        /// <summary>Attach the wall time profiler to the current flight, if there is one.</summary>
        private static void StartProfile(string folder)
        {
            try
            {
                ScopeTimeProfiler profiler = new();
                Simulator sim = DiagnosticsCollector.Simulator;
                _profiledSim = null;
                // A simulator that already has a profiler is left alone; _profiledSim then stays
                // null and Tick can only end the window by timeout.
                if (sim != null && sim.Profiler == null)
                {
                    sim.Profiler = profiler;
                    _profiledSim = sim;
                }
                // Only take the PerfProbe slot when no stall profile holds it.
                _profileAttachedStall = PerfProbe.StallProfiler == null;
                if (_profileAttachedStall)
                {
                    PerfProbe.StallProfiler = profiler;
                }
                _profiler = profiler;
                // Window end on the same msec engine clock that Tick reads, for example 120.0 s +
                // 5 s = 125.0 s.
                _profileEndsAt = Time.GetTicksMsec() / 1000.0 + ProfileSeconds;
            }
            catch (System.Exception e)
            {
                Note(folder, "profile could not start: " + e.Message);
                // Leaving _profiler null keeps Request open for the next snapshot and makes Tick
                // return at once.
                _profiler = null;
            }
        }

        /// <summary>Profiler teardown: detach sim first so nothing writes into the
        /// stopped profiler, then read it.</summary>
        private static void FinishProfile()
        {
            ScopeTimeProfiler profiler = _profiler;
            string folder = _folder;
            // Cleared before any work, so a failing write still ends the window and ProfileRunning
            // turns false.
            _profiler = null;
            try
            {
                // Each slot is only cleared if it still holds this profiler, so a profiler that
                // something else installed meanwhile is kept.
                if (_profiledSim != null && _profiledSim.Profiler == profiler)
                {
                    _profiledSim.Profiler = null;
                }
                if (PerfProbe.StallProfiler == profiler)
                {
                    PerfProbe.StallProfiler = null;
                }
                _profiledSim = null;
                // Both slots are detached before this check, so a null profiler or folder still
                // leaves nothing attached.
                if (profiler == null || folder == null)
                {
                    return;
                }
                string text =
                    "Wall time per scope over the " + ProfileSeconds.ToString("0", CultureInfo.InvariantCulture) +
                    " s after the snapshot (nested scopes include children; time outside any scope is rendering," +
                    " engine work and OS waits).\n" +
                    (_profileAttachedStall ? "" : "A stall profile was already active, so PerfProbe scopes are not included.\n") +
                    "\n" + profiler.Summary(60, false) + "\n";
                // Unlike the other files, profile.txt is written directly without the size cap.
                File.WriteAllText(Path.Combine(folder, "profile.txt"), text);
                Notice("Lag snapshot: profile added");
            }
            catch (System.Exception e)
            {
                if (folder != null)
                {
                    Note(folder, "profile write failed: " + e.Message);
                }
            }
        }

        /// <summary>Encodes and writes the save and blueprints; runs on a worker.</summary>
        private static void WriteHeavy(string folder, Savegame save,
            List<(string name, GridBlueprint bp)> blueprints)
        {
            if (save != null)
            {
                try
                {
                    // Encoding runs on the worker because it scales with the size of the world.
                    string json = SavegameCodec.Encode(save);
                    LagSnapshotFolders.WriteCapped(Path.Combine(folder, "world_save.json"), json, SaveCapBytes);
                }
                catch (System.Exception e) { Note(folder, "world save write failed: " + e.Message); }
            }
            else
            {
                // The note explains why the folder has no world_save.json.
                Note(folder, "no world save: no flight world was running");
            }

            foreach ((string name, GridBlueprint bp) in blueprints)
            {
                // Each blueprint has its own try, so one failing encode does not stop the others.
                try
                {
                    LagSnapshotFolders.WriteCapped(Path.Combine(folder, "blueprint_" + name + ".json"),
                        BlueprintCodec.Encode(bp), TextCapBytes);
                }
                catch (System.Exception e) { Note(folder, $"blueprint {name} failed: {e.Message}"); }
            }
        }

        /// <summary>Blueprints of the largest vessels.</summary>
        private static List<(string name, GridBlueprint bp)> LargestBlueprints(WorldState world)
        {
            // With no world the list is empty and WriteHeavy writes no blueprints.
            var result = new List<(string name, GridBlueprint bp)>();
            if (world == null)
            {
                return result;
            }
            // Vessels without a blueprint are left out, so the sort below can read Parts.Count
            // without null checks.
            var order = new List<Vessel>();
            for (int i = 0; i < world.Vessels.Count; i++)
            {
                if (world.Vessels[i].Blueprint != null)
                {
                    order.Add(world.Vessels[i]);
                }
            }
            // Sorted by part count from largest to smallest: counts 40, 250 and 12 become 250, 40,
            // 12.
            order.Sort((a, b) => b.Blueprint.Parts.Count.CompareTo(a.Blueprint.Parts.Count));

            // Takes at most LargestVessels, fewer when the world has fewer vessels with
            // blueprints.
            for (int i = 0; i < order.Count && i < LargestVessels; i++)
            {
                GridBlueprint bp = order[i].Blueprint;
                var name = new StringBuilder();
                string id = order[i].Id;
                // Any character that is not an ASCII letter or digit becomes '_', so the id
                // "ship-7 a" becomes "ship_7_a" in the file name.
                for (int c = 0; c < id.Length; c++)
                {
                    char ch = id[c];
                    name.Append(char.IsAsciiLetterOrDigit(ch) ? ch : '_');
                }
                // The rank prefix keeps names distinct even when two ids give the same text: rank
                // 1, "ship_7_a", 250 parts gives blueprint_1_ship_7_a_250parts.json.
                result.Add(($"{i + 1}_{name}_{bp.Parts.Count}parts", bp));
            }
            return result;
        }

        /// <summary>Device and build identification.</summary>
        private static string DeviceText()
        {
            DiagnosticDeviceInfo device = DiagnosticsCollector.DeviceInfo();
            Process process = Process.GetCurrentProcess();
            // Invariant culture keeps decimal points and number formats the same on every device.
            return string.Create(CultureInfo.InvariantCulture,
                $"game version: {device.GameVersion}\n" +
                $"model: {device.Model}\n" +
                $"os: {device.Os}\n" +
                $"cpu: {device.Cpu} ({device.CpuCores} cores)\n" +
                $"gpu: {device.Gpu} ({device.Renderer})\n" +
                $"screen: {device.ScreenSize}\n" +
                $"total RAM: {device.TotalRamBytes / (1024 * 1024)} MB\n" +
                $"runtime: {RuntimeInformation.FrameworkDescription}\n" +
                $"server GC: {GCSettings.IsServerGC}, latency mode: {GCSettings.LatencyMode}\n" +
                $"process threads: {process.Threads.Count}, uptime {(DateTime.Now - process.StartTime).TotalMinutes:0.0} min\n" +
                $"engine max fps: {Godot.Engine.MaxFps}, vsync: {DisplayServer.WindowGetVsyncMode()}, time scale: {Godot.Engine.TimeScale}");
        }

        /// <summary>Memory and GC section: the managed heap, the engine's own memory and the
        /// collections so far.</summary>
        private static string MemoryText()
        {
            // GetGCMemoryInfo describes the most recent collection, which is why its lines are
            // labelled "last GC".
            GCMemoryInfo info = GC.GetGCMemoryInfo();
            Process process = Process.GetCurrentProcess();
            // Dividing by 1048576.0 converts bytes to MiB, for example 52,428,800 bytes becomes
            // "50.0 MB".
            return string.Create(CultureInfo.InvariantCulture,
                $"managed heap {GC.GetTotalMemory(false) / 1048576.0:0.0} MB, allocated in total {GC.GetTotalAllocatedBytes(false) / 1048576.0:0.0} MB\n" +
                $"collections gen0 {GC.CollectionCount(0)}, gen1 {GC.CollectionCount(1)}, gen2 {GC.CollectionCount(2)}, paused {GC.GetTotalPauseDuration().TotalMilliseconds:0.#} ms in total\n" +
                $"last GC heap {info.HeapSizeBytes / 1048576.0:0.0} MB, fragmented {info.FragmentedBytes / 1048576.0:0.0} MB\n" +
                $"engine static {OS.GetStaticMemoryUsage() / 1048576.0:0.0} MB, peak {OS.GetStaticMemoryPeakUsage() / 1048576.0:0.0} MB\n" +
                $"process working set {process.WorkingSet64 / 1048576.0:0.0} MB, private {process.PrivateMemorySize64 / 1048576.0:0.0} MB");
        }

        private static string MonitorText()
        {
            var inv = CultureInfo.InvariantCulture;
            // Local helper that prints a monitor value with up to three decimals; times stay in
            // seconds here, while the recorder converts them to ms.
            string M(Performance.Monitor m) => Performance.GetMonitor(m).ToString("0.###", inv);
            return
                $"fps {M(Performance.Monitor.TimeFps)}, process {M(Performance.Monitor.TimeProcess)} s, physics {M(Performance.Monitor.TimePhysicsProcess)} s\n" +
                $"objects {M(Performance.Monitor.ObjectCount)}, nodes {M(Performance.Monitor.ObjectNodeCount)}, orphan nodes {M(Performance.Monitor.ObjectOrphanNodeCount)}, resources {M(Performance.Monitor.ObjectResourceCount)}\n" +
                $"draw calls {M(Performance.Monitor.RenderTotalDrawCallsInFrame)}, objects in frame {M(Performance.Monitor.RenderTotalObjectsInFrame)}, primitives {M(Performance.Monitor.RenderTotalPrimitivesInFrame)}\n" +
                $"video memory {Performance.GetMonitor(Performance.Monitor.RenderVideoMemUsed) / 1048576.0:0.0} MB, texture memory {Performance.GetMonitor(Performance.Monitor.RenderTextureMemUsed) / 1048576.0:0.0} MB";
        }

        /// <summary>World section; "no flight" when no WorldState is registered.</summary>
        private static string WorldText(WorldState world)
        {
            if (world == null)
            {
                return "no flight world running (menu or builder)";
            }
            var inv = CultureInfo.InvariantCulture;
            // Ordinal sorting lists vessel kinds in the same order in every snapshot.
            var byKind = new SortedDictionary<string, int>(System.StringComparer.Ordinal);
            int totalParts = 0;
            int jointStates = 0;
            int riggings = 0;
            int largest = 0;
            for (int i = 0; i < world.Vessels.Count; i++)
            {
                Vessel v = world.Vessels[i];
                string key = v.Kind.ToString();
                // For a kind not seen before TryGetValue leaves seen at 0, so the count starts at
                // 1.
                byKind.TryGetValue(key, out int seen);
                byKind[key] = seen + 1;
                // A vessel without a blueprint counts as 0 parts and never becomes the largest.
                int parts = v.Blueprint?.Parts.Count ?? 0;
                totalParts += parts;
                if (parts > largest)
                {
                    largest = parts;
                }
                jointStates += v.State.JointAngle.Count;
                riggings += v.State.ParachuteRigging.Count;
            }
            var kinds = new StringBuilder();
            foreach (KeyValuePair<string, int> kv in byKind)
            {
                // Each kind becomes " Kind=count", appended after the vessel total on one line.
                kinds.Append(inv, $" {kv.Key}={kv.Value}");
            }
            var text = new StringBuilder()
                .Append(inv, $"sim time {world.SimTime:0.###} s, clock shift {world.ClockShiftTotal:0.###} s, time scale {world.TimeScale:0.##}\n")
                .Append(inv, $"vessels {world.Vessels.Count}:{kinds}\n")
                .Append(inv, $"total parts {totalParts}, largest vessel {largest} parts\n")
                .Append(inv, $"joint states {jointStates}, parachute riggings {riggings}, rope pairs {world.RopePairs.Count}\n")
                .Append(inv, $"active vessel {world.ActiveVesselId}\n");
            Simulator sim = DiagnosticsCollector.Simulator;
            // The warp and rewind lines appear only when a simulator is registered as well as the
            // world.
            if (sim != null)
            {
                text.Append(inv, $"warp commanded {sim.TimeWarp.CommandedRate:0.##}x effective {sim.TimeWarp.EffectiveRate:0.##}x\n")
                    .Append(inv, $"rewind history short {sim.RewindHistory.Short.Count}, long {sim.RewindHistory.Long.Count}\n");
            }
            return text.ToString();
        }

        /// <summary>Multiplayer section; singleplayer when there is no session.</summary>
        private static string NetworkText(GameSession session)
        {
            // A session that exists but is not networked is also reported as singleplayer.
            if (session == null || !session.IsNetworked)
            {
                return "singleplayer (no shared session)";
            }
            var inv = CultureInfo.InvariantCulture;
            string role =
                session.IsHost ? "host" :
                session.IsClient ? "guest" : "unknown";
            var text = new StringBuilder().Append(inv, $"role: {role}, hosting here: {session.Hosting}\n");
            var players = session.Players();
            text.Append(inv, $"players listed: {players.Count}\n");
            foreach (GameSession.PlayerRow player in players)
            {
                // Ping is printed in whole ms, for example 0.0423 s becomes "42 ms"; without a
                // ping "n/a" is shown.
                text.Append(inv,
                    $"  {player.Name} host={player.IsHost} self={player.IsSelf} outOfSync={player.OutOfSync} ping={(player.HasPing ? (player.PingSeconds * 1000).ToString("0", inv) + " ms" : "n/a")}\n");
            }
            SessionClient client = session.Client;
            // The link queue line is added only when the session has a client.
            if (client != null)
            {
                text.Append(inv, $"link queue: {client.LinkQueueCharacters} characters, rtt {client.RttSeconds * 1000:0} ms, out of sync {client.OutOfSync}\n");
            }
            return text.ToString();
        }

        /// <summary>Net log on its own file.</summary>
        private static void WriteNetLog(string folder, GameSession session)
        {
            // Without session diagnostics no net_diagnostics.txt is created.
            NetDiagnostics diag = session?.Diagnostics;
            if (diag == null)
            {
                return;
            }
            var text = new StringBuilder("# events\n");
            // Recent(false) fills the events section and Recent(true) the samples section, under
            // their own headings.
            foreach (string line in diag.Recent(false))
            {
                text.Append(line).Append('\n');
            }
            text.Append("\n# samples\n");
            foreach (string line in diag.Recent(true))
            {
                text.Append(line).Append('\n');
            }
            LagSnapshotFolders.WriteCapped(Path.Combine(folder, "net_diagnostics.txt"),
                text.ToString(), TextCapBytes);
        }

        /// <summary>A failed section is logged and the snapshot continues.</summary>
        private static void WriteSafe(string folder, string name, string text)
        {
            // Failures here go only to the Godot log, not to Note, because summary.txt itself is
            // written through this method.
            try
            {
                LagSnapshotFolders.WriteCapped(Path.Combine(folder, name), text, TextCapBytes);
            }
            catch (System.Exception e)
            {
                GD.PushWarning($"Lag snapshot {name}: {e.Message}");
            }
        }

        /// <summary>Runs a snapshot step, converting a failure into a note in the file.</summary>
        private static void Safe(System.Action action, string folder, string what)
        {
            // Used for steps that can throw before writing anything, so the failure becomes a NOTE
            // in the summary.
            try
            {
                action();
            }
            catch (System.Exception e)
            {
                Note(folder, what + " failed: " + e.Message);
            }
        }

        /// <summary>Serialized: notes are written from the main thread and the worker.</summary>
        private static readonly object NoteGate = new();

        /// <summary>Engine clock seconds of the last automatic snapshot start.</summary>
        private static double _lastAutoAt = double.NegativeInfinity;

        /// <summary>Appends one NOTE line into the snapshot's summary file.</summary>
        private static void Note(string folder, string line)
        {
            try
            {
                // The lock stops main-thread and worker appends from mixing within the same
                // summary file.
                lock (NoteGate)
                {
                    File.AppendAllText(Path.Combine(folder, "summary.txt"), "NOTE: " + line + "\n");
                }
            }
            catch (System.Exception e)
            {
                // A note that cannot be written is kept in the Godot log together with its text.
                GD.PushWarning($"Lag snapshot note lost ({line}): {e.Message}");
            }
        }

        /// <summary>Prints and optionally shows a short message in game.</summary>
        private static void Notice(string text)
        {
            // The message always goes to the Godot output; the in-game line appears only when
            // Hooks and its Notice are set.
            GD.Print(text);
            Hooks?.Notice?.Invoke(text);
        }
    }
}
