using System.IO;
using System.Reflection;
using System.Text;

namespace GarleZa.UI;

/// <summary>
/// Licences and notices, bundled into the application rather than only sitting
/// in files next to the game. The licence texts and the required copyright
/// notices are embedded resources, so the texts that ship with the fonts, data
/// and native libraries are the ones the game shows.
///
/// The rows below are grouped and written in plain language. Each names what it
/// covers, the licence, the copyright line where one is required, and which
/// bundled texts hold the full licence.
/// </summary>
internal static class LicenseNotices
{
    /// <summary>
    /// The licence names shared by several rows below.
    /// </summary>
    private const string Ofl = "SIL Open Font License 1.1";
    private const string Mit = "MIT License";

    /// <summary>The resource name for a notice, e.g. <c>licenses/assets/fonts/B612-OFL.txt</c>
    /// for <c>assets/fonts/B612-OFL.txt</c>. Manifest resource names use forward
    /// slashes regardless of platform.</summary>
    internal static string ResourceName(string path) => "licenses/" + path;

    /// <summary>Loads a bundled notice's text, or null if it is not embedded.</summary>
    internal static string? Text(string path)
    {
        // ResourceName adds "licenses/" even to paths that already start with it, e.g.
        // "licenses/data/CNS5.txt" is looked up as "licenses/licenses/data/CNS5.txt".
        using var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(ResourceName(path));
        // A path with no embedded resource gives null, not an exception, so a missing text does
        // not stop the page.
        if (stream is null)
            return null;
        // Embedded texts are decoded as UTF-8; the reader still follows a byte order mark if one
        // is present.
        using var reader = new StreamReader(stream, Encoding.UTF8);
        return reader.ReadToEnd();
    }

    /// <summary>
    /// Each Notice carries one of these groups, and the page splits its rows by them.
    /// </summary>
    internal enum Group
    {
        /// <summary>The typefaces the interface is set in.</summary>
        Fonts,
        /// <summary>Data and other content that ships with the game.</summary>
        Data,
        /// <summary>The engine, libraries and runtimes compiled in or linked.</summary>
        Engine,
    }

    /// <summary>One row: what is covered, the licence, a required copyright
    /// line where there is one, and the bundled texts holding the licence.</summary>
    internal sealed record Notice(
        Group Group,
        string Name,
        string Use,
        string License,
        string[] Copyright,
        string[] Texts,
        string? Note = null);

    /// <summary>Every notice the game ships a licence for. Grouped by role so the
    /// page reads as "fonts", "data" and "the engine" rather than one flat list.
    /// Only the rows that need a copyright line carry one.</summary>
    internal static readonly Notice[] All =
    [
        // Fonts.
        new(Group.Fonts, "B612", Loc.Mark("Interface typeface"), Ofl, [], ["assets/fonts/B612-OFL.txt"]),
        new(Group.Fonts, "Noto Sans", Loc.Mark("Text in other alphabets and scripts"), Ofl,
            ["Copyright © 2014-2021 Adobe (http://www.adobe.com/) (Noto Sans CJK)"],
            ["assets/fonts/international/notosans-OFL.txt",
             "assets/fonts/international/notosansarabic-OFL.txt",
             "assets/fonts/international/notosansbengali-OFL.txt",
             "assets/fonts/international/notosansdevanagari-OFL.txt",
             "assets/fonts/international/notosanshebrew-OFL.txt",
             "assets/fonts/international/notosanstamil-OFL.txt",
             "assets/fonts/international/notosansthai-OFL.txt",
             "assets/fonts/international/NotoSansCJK-OFL.txt"],
            Loc.Mark("Modified for GarleZa: the line height metrics are reduced so these fonts do not make lines taller. The glyphs are unchanged.")),
        new(Group.Fonts, "JetBrains Mono", Loc.Mark("Code and log text"), Ofl, [], ["assets/fonts/JetBrainsMono-OFL.txt"]),
        new(Group.Fonts, "Inter", Loc.Mark("Text decal lettering"), Ofl, [], ["assets/fonts/Inter-OFL.txt"]),
        new(Group.Fonts, "Space Grotesk", Loc.Mark("Text decal lettering"), Ofl, [], ["assets/fonts/SpaceGrotesk-OFL.txt"]),
        new(Group.Fonts, "Lucide", Loc.Mark("Interface icons"), "ISC License, MIT License", [], ["assets/fonts/lucide-LICENSE.txt"]),
        new(Group.Fonts, "flag-icons", Loc.Mark("Flag decals"), Mit, [], ["decals/flags/LICENSE-flag-icons.txt"]),

        // Data.
        new(Group.Data, "CNS5", Loc.Mark("Nearby star catalog"), "CC BY 4.0", [], ["licenses/data/CNS5.txt"]),

        // Engine: the runtime, the multiplayer library and its own copyright
        // lines, and the bundled OpenSSL on Android.
        new(Group.Engine, ".NET", Loc.Mark("Runtime and libraries"), Mit, [],
            ["licenses/dotnet/LICENSE.txt", "licenses/dotnet/THIRD-PARTY-NOTICES.txt"]),
        new(Group.Engine, "libdatachannel", Loc.Mark("Multiplayer connections"), "MPL 2.0, BSD 3-Clause, MIT, Apache 2.0",
            ["libdatachannel and libjuice (MPL 2.0), usrsctp (BSD 3-Clause), plog and JSON for Modern C++ (MIT), Mbed TLS (Apache 2.0)"],
            ["licenses/webrtc/SOURCES.txt",
             "licenses/webrtc/libdatachannel-LICENSE",
             "licenses/webrtc/libjuice-LICENSE",
             "licenses/webrtc/usrsctp-LICENSE.md",
             "licenses/webrtc/plog-LICENSE",
             "licenses/webrtc/json-LICENSE.MIT",
             "licenses/webrtc/mbedtls-LICENSE"]),
        new(Group.Engine, "OpenSSL", Loc.Mark("Secure connections on Android"), "Apache License 2.0", [],
            ["native/openssl/LICENSE.txt"]),
    ];
}
