using System;
using System.Globalization;
using System.Net.WebSockets;
using System.Text.RegularExpressions;

namespace GarleZa.Net;

/// <summary>
/// How the pre-world menu reads what a player types to reach a game. It lives here, away from
/// the screens that draw it, so that checking it runs without any game window.
/// </summary>
public static class JoinInput
{
    // The characters a room code may use. No I, O, 0 or 1, so a code read aloud is unambiguous.
    public const string RoomCodeAlphabet = "ABCDEFGHJKLMNPQRSTUVWXYZ23456789";
    /// <summary>
    /// The length message below spells out "six", so that text has to change with this value.
    /// </summary>
    public const int RoomCodeLength = 6;

    /// <summary>
    /// What the player typed as a room code. Codes may be typed lower case and with spaces or
    /// dashes ("ab7k-q2"); those are dropped and the rest is upper-cased before it is checked.
    /// Returns the normalized code, or null with a message for the player in <paramref name="error"/>.
    /// </summary>
    public static string NormalizeRoomCode(string typed, out string error)
    {
        // Drop spaces and dashes, then upper-case. A valid code is ASCII-only, so the invariant
        // culture's upper-casing cannot turn it into anything else.
        string code = (typed ?? "").Replace(" ", "").Replace("-", "").ToUpperInvariant();
        error = null;
        // Length is checked first, so a code of the wrong length gets that message even when it
        // also holds characters outside the alphabet.
        if (code.Length != RoomCodeLength)
        {
            error = Loc.T("A room code has six letters or digits.");
            return null;
        }
        foreach (char c in code)
        {
            if (RoomCodeAlphabet.IndexOf(c) >= 0)
            {
                continue;
            }
            // The input was upper-cased above, so a typed lower-case "i" or "o" also gets this
            // message.
            error = c is '0' or '1' or 'I' or 'O'
                ? Loc.T("Room codes never use I, O, 0 or 1. Check the code with your friend.")
                : Loc.T("A room code has only letters and digits.");
            return null;
        }
        return code;
    }

    /// <summary>
    /// What the player typed as an address. Addresses are often written for a browser, so
    /// "ws://192.168.1.20:8501", a pasted "ws://192.168.1.20:8501/", "http://host:9601" and a bare
    /// "host:9601" all mean the same thing and all come out as host:port.
    /// </summary>
    public static string NormalizeAddress(string typed, out string error)
    {
        string address = (typed ?? "").Trim();
        foreach (string scheme in new[] { "ws://", "wss://", "http://", "https://" })
        {
            if (address.StartsWith(scheme, StringComparison.OrdinalIgnoreCase))
            {
                address = address[scheme.Length..];
                break;
            }
        }
        // Only trailing slashes go. A path such as "host:9601/room" leaves "9601/room" after the
        // colon, so the port check refuses it.
        address = address.TrimEnd('/');
        error = null;
        int colon = address.LastIndexOf(':');
        // Refused: nothing typed, no host before the colon, nothing after it, or several colons
        // unless the address starts with '[', as in "[::1]:8801".
        if (address.Length == 0 || colon <= 0 || colon == address.Length - 1 || (address.Contains(':') && address.IndexOf(':') != colon && !address.StartsWith('[')))
        {
            error = Loc.T("Enter the host's address and port, for example 192.168.1.20:8801.");
            return null;
        }
        // NumberStyles.None accepts digits only, so a sign or surrounding spaces fail. "08801"
        // parses and comes back as 8801.
        if (!int.TryParse(address[(colon + 1)..], NumberStyles.None, CultureInfo.InvariantCulture, out int port) || port is < 1 or > 65535)
        {
            error = Loc.T("The port is a number from 1 to 65535, after the colon.");
            return null;
        }
        string host = address[..colon];
        if (host.Contains('/') || host.Contains(' ') || !Uri.TryCreate("ws://" + host + ":" + port + "/", UriKind.Absolute, out _))
        {
            error = Loc.T("That address could not be read. Use the one the host's SHARE SESSION menu shows.");
            return null;
        }
        // The host keeps its typed case and any brackets.
        return host + ":" + port;
    }

    // The HTTP status a relay refused the upgrade with. The .NET client reports such a refusal as a
    // WebSocketException whose message quotes the status code in single quotes.
    private static readonly Regex StatusPattern = new(@"'(\d{3})'", RegexOptions.CultureInvariant);

    // The status the relay refused a connection with, found in the first WebSocketException
    // (itself or any inner exception) that says the server did not answer as a websocket.
    // Null when no such status can be read.
    public static int? UpgradeStatus(Exception failure)
    {
        for (Exception cause = failure; cause != null; cause = cause.InnerException)
        {
            // Other WebSocketExceptions are passed over, and the search goes on down the inner
            // exceptions.
            if (cause is WebSocketException { WebSocketErrorCode: WebSocketError.NotAWebSocket } shaped)
            {
                Match match = StatusPattern.Match(shaped.Message);
                if (match.Success && int.TryParse(match.Groups[1].Value, NumberStyles.None, CultureInfo.InvariantCulture, out int status))
                {
                    return status;
                }
            }
        }
        return null;
    }

    // A 503 is the relay saying the game this room serves is restarting, not that the address is wrong.
    public static bool HostReconnecting(Exception failure)
    {
        return UpgradeStatus(failure) == 503;
    }

    // The player-facing reason for a refusal that retrying will not change, or null when the
    // refusal has no such reason of its own.
    public static string DefinitiveRoomRefusal(Exception failure, string code)
    {
        // No readable status, and any status not listed (503 among them), gives null.
        int? status = UpgradeStatus(failure);
        return status switch
        {
            400 => Loc.T("That is not a room code. Check it with your friend."),
            401 or 403 => Loc.T("The relay could not check this game's identity. Make sure your device's clock is right, then try again."),
            404 => Loc.F("Room {0} is not open. Check the code, and that your friend is still hosting.", code),
            402 => null,
            409 => Loc.F("Room {0} is full.", code),
            _ => null,
        };
    }
}
