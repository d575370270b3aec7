using System;
using Godot;

namespace GarleZa.Engine;

/// <summary>
/// Process-level multiplayer mode requests, parsed off the command line. That makes them
/// spawnable as distinct OS processes — clone game windows for testing, or a headless host —
/// with no in-editor form fiddling, and keeps the main menu outside of the simulation entirely.
///
/// Flags (anywhere after the user-args <c>--</c> separator):
/// <code>
///   --mp-host PORT            open this session as a host, listening on PORT
///   --mp-host-room            open this session as a host, publishing in a Rendezvous room
///   --mp-join ADDR            join the host at ADDR
///   --mp-join-room CODE       join the host in Rendezvous room CODE, however it reaches you
///   --mp-relay URL            reach the Rendezvous by URL instead of GarleZa's own
///   --mp-name NAME            the player's name in the participant list
///   --mp-save NAME            host's save to join/work on
///   --mp-fresh                force a fresh save instead of resuming the latest
///   --mp-everyone-cohost      give EVERY joiner the host's authority, not just co-hosts
/// </code>
///
/// Args are parsed once, and <see cref="Consume"/> clears the session triggers, so hopping
/// from the menu into the game scene, closing the session and reopening the menu can't
/// accidentally re-trigger host/join.
/// </summary>
public static class MultiplayerArgs
{
    /// <summary>
    /// Set once per process and never reset, so Parse reads the command line at most once. Triggers
    /// cleared by Consume therefore stay cleared.
    /// </summary>
    private static bool _parsed;

    /// <summary>Non-null ⇒ launch directly as a host on this TCP port.</summary>
    public static int? HostPort { get; private set; }

    /// <summary>Non-null ⇒ launch directly as a client joining this address.</summary>
    public static string? JoinAddress { get; private set; }

    /// <summary>Set ⇒ host in a Rendezvous ROOM, reachable with no port forward and no address
    /// to paste — the player shares the code instead.</summary>
    public static bool HostRoom { get; private set; }

    /// <summary>Don't resume the chosen save's world: start fresh over it.</summary>
    public static bool Fresh { get; private set; }

    /// <summary>Non-null ⇒ launch directly as a client joining the Rendezvous room with this
    /// code, however the relay reaches them.</summary>
    public static string? JoinRoom { get; private set; }
    /// <summary>
    /// Public setter, and Consume leaves it alone, so a relay override outlives the session
    /// triggers. MultiplayerRelay.BaseUrl reads it.
    /// </summary>
    public static string? RelayUrl { get; set; }

    /// <summary>The directly-joined host's save name, if supplied.</summary>
    public static string? SaveName { get; private set; }

    /// <summary>
    /// Like SaveName and RelayUrl, this is identity and setup rather than a trigger, so Consume
    /// keeps it.
    /// </summary>
    public static string? PlayerName { get; private set; }

    /// <summary>Set ⇒ every joiner gets the host's shared authority (assists, building, time).</summary>
    public static bool EveryoneCoHost { get; private set; }

    /// <summary>Parses the command line if it hasn't been parsed yet, otherwise no-op.</summary>
    public static void Parse()
    {
        if (_parsed)
            return;
        // Marked before reading, so even an empty argument list counts as parsed.
        _parsed = true;

        string[] args = OS.GetCmdlineUserArgs();
        for (int i = 0; i < args.Length; i++)
        {
            switch (args[i])
            {
                // A value flag without its value, or "--mp-host" with a non-integer port, matches
                // no case. Its would-be value is then examined as a flag of its own. For example,
                // "--mp-host abc" leaves HostPort null. A repeated flag keeps its last value.
                case "--mp-host" when i + 1 < args.Length && int.TryParse(args[i + 1], out int p):
                    HostPort = p;
                    i++;
                    break;
                case "--mp-join" when i + 1 < args.Length:
                    // The pre-increment consumes the value, so it is never re-read as a flag.
                    JoinAddress = args[++i];
                    break;
                case "--mp-host-room":
                    HostRoom = true;
                    break;
                case "--mp-fresh":
                    Fresh = true;
                    break;
                case "--mp-join-room" when i + 1 < args.Length:
                    // Normalised so "ab12 " and "AB12" name the same room.
                    JoinRoom = args[++i].Trim().ToUpperInvariant();
                    break;
                case "--mp-relay" when i + 1 < args.Length:
                    RelayUrl = args[++i];
                    break;
                case "--mp-save" when i + 1 < args.Length:
                    SaveName = args[++i];
                    break;
                case "--mp-everyone-cohost":
                    EveryoneCoHost = true;
                    break;
                case "--mp-name" when i + 1 < args.Length:
                    PlayerName = args[++i];
                    break;
            }
        }
    }

    /// <summary>Spend the parsed session triggers so subsequent lobby/game round-trips can't
    /// re-launch a session.</summary>
    public static void Consume()
    {
        HostPort = null;
        JoinAddress = null;
        HostRoom = false;
        Fresh = false;
        JoinRoom = null;
        // SaveName, PlayerName and RelayUrl are deliberately not cleared.
        EveryoneCoHost = false;
    }
}
