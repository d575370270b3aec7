/*
 * Runs a native WebRTC transport check inside the game process when a smoke flag is given. _Ready
 * starts the exercise on a thread-pool task, and _Process polls that task each frame. The process
 * exits with code 2 if no flag is given, 1 if setup throws, and otherwise with the integer the
 * exercise returns.
 */
using System.Runtime.InteropServices;
using Godot;
using GarleZa.Engine;

namespace GarleZa.Dev;

/// <summary>
/// Native transport smoke for the real game process. The default mode proves
/// both real implementations transfer payloads only, on the actual platform
/// arch. "--rtc-device-smoke &lt;port&gt;" additionally runs the complete
/// bidirectional payload-only WebRTC matchup against a dev signaling relay.
/// </summary>
public partial class TransportSmoke : Godot.Node
{
    public static bool Requested =>
        System.Array.IndexOf(OS.GetCmdlineUserArgs(), "--rtc-transport-smoke") >= 0 ||
        System.Array.IndexOf(OS.GetCmdlineUserArgs(), "--rtc-device-smoke") >= 0;

    /// <summary>
    /// Stays null if setup throws, so _Process never calls Quit a second time.
    /// </summary>
    System.Threading.Tasks.Task<int> _exercise;

    public override void _Ready()
    {
        if (!Requested)
        {
            // Exit code 2 marks a run started without either smoke flag.
            GetTree().Quit(2);
            return;
        }

        GD.Print($"RTC_TRANSPORT_PLATFORM {OS.GetName()} {RuntimeInformation.ProcessArchitecture}");
        try
        {
            WebRtcPlatform.Initialize();
            var args = OS.GetCmdlineUserArgs();
            int device = System.Array.IndexOf(args, "--rtc-device-smoke");
            if (device >= 0)
            {
                // The port must follow the flag, so "--rtc-device-smoke 9000" passes, while a
                // missing value, a non-number or 80 throws into the catch below.
                if (device + 1 >= args.Length ||
                    !int.TryParse(args[device + 1], out var port) ||
                    port < 1024 || port > 65535)
                    throw new System.ArgumentException("Device smoke needs a signaling port between 1024 and 65535.");
                // Runs off the main thread so frames keep processing while the exercise waits;
                // this side joins as the non-host peer.
                _exercise = System.Threading.Tasks.Task.Run(() =>
                    TransportDeviceExercise.Run(host: false, port, line => GD.Print(line)));
            }
            else
                _exercise = System.Threading.Tasks.Task.Run(
                    () => new TransportExercise(line => GD.Print(line)).Run());
        }
        catch (System.Exception e)
        {
            GD.PrintErr(e);
            GD.Print("RTC_TRANSPORT_SMOKE_PASS false");
            GetTree().Quit(1);
        }
    }

    public override void _Process(double delta)
    {
        if (_exercise is null || !_exercise.IsCompleted) return;
        // Turns off polling so the quit is requested only once.
        SetProcess(false);
        // The task is already complete, so GetResult does not block; an exception thrown by the
        // exercise would be rethrown here.
        GetTree().Quit(_exercise.GetAwaiter().GetResult());
    }
}
