using GarleZa.Community;
using GarleZa.Mods;

namespace GarleZa.Tests.Community;

/// <summary>The rules the community jobs branch on: text and names, the install plan and guard, the identity file.</summary>
[Collection("PartCatalog")]
public sealed class CommunityRuleTests : IDisposable
{
    /// <summary>
    /// Built anew for each test, so every test starts with an empty data folder and server; Dispose
    /// restores the previous data root and deletes the folder.
    /// </summary>
    readonly Hangar _hangar = new();

    public void Dispose() => _hangar.Dispose();

    [Fact]
    public void PublicTextIsFoldedAndRefusedWhenItHidesRepeatsLinksOrRunsLong()
    {
        // Ideographic and tab/newline whitespace collapse to single spaces, and full-width letters
        // fold to plain ASCII.
        Assert.Equal("Saturn V AB", CommunityTextRules.NormalizeRocketTitle("\u3000Saturn\t\n V ＡＢ "));
        // Seven repeats pass, while the eight-letter run below is refused, which pins the repeat
        // limit.
        Assert.Equal("ooooooo", CommunityTextRules.NormalizeRocketTitle("ooooooo"));
        string rockets = string.Concat(Enumerable.Repeat("🚀a", 60)); // 120 characters, 180 UTF-16 units
        // The length rule counts characters rather than UTF-16 units, so 120 characters pass even
        // at 180 units, and one more character is refused.
        Assert.Equal(rockets, CommunityTextRules.NormalizeRocketTitle(rockets));
        foreach (string refused in new[] { " \t ", "Saturn\u200BV", "oooooooo", "<b>V</b>", "see HTTPS://x.example", rockets + "b" })
            Assert.Throws<ArgumentException>(() => CommunityTextRules.NormalizeRocketTitle(refused));

        Assert.Null(CommunityTextRules.NormalizeDescription(" \r\n \n"));
        // Blank lines beyond one collapse, CR/LF become LF, inner whitespace folds and the ends
        // are trimmed.
        Assert.Equal("One\n\nTwo three", CommunityTextRules.NormalizeDescription("\n One \r\n\r\n\r\nTwo \t three\r"));
        Assert.Equal("!!!!!!!!!!!", CommunityTextRules.NormalizeDescription("!!!!!!!!!!!"));
        // Descriptions allow one more repeat than titles: 11 marks pass and 12 fail.
        Assert.Throws<ArgumentException>(() => CommunityTextRules.NormalizeDescription("!!!!!!!!!!!!"));
    }

    [Fact]
    public void APlayerNameIsCleanedOrRefusedWithAReason()
    {
        Assert.True(PlayerProfile.TryCleanName(" Ada \t Lovelace ", out string name, out _));
        Assert.Equal("Ada Lovelace", name);
        Assert.False(PlayerProfile.TryCleanName("   ", out _, out string? empty));
        Assert.Equal("Type a name.", empty);
        Assert.False(PlayerProfile.TryCleanName("<b>Ada</b>", out _, out string? markup));
        Assert.NotEmpty(markup!);
    }

    [Fact]
    public void ThePlanComparesVersionsAsNumbersAndNeverDownloadsABundledMod()
    {
        var installed = new Dictionary<string, string> { ["a.old"] = "1.2.0", ["a.same"] = "2.0.0", ["a.newer"] = "3.1.0", ["a.shadow"] = "1.0.0" };
        CommunityDependency Needs(string id, string version, bool bundled = false) => new(id, "m-" + id, id, version, bundled);
        var steps = CommunityModInstaller.Plan(
            [Needs("a.old", "1.10.0"), Needs("a.same", "2.0.0"), Needs("a.newer", "3.0.0"), Needs("a.shadow", "9.0.0", true), Needs("a.builtin", "1.0.0", true)],
            id => installed.GetValueOrDefault(id));
        // Versions compare as numbers, so 1.10.0 beats an installed 1.2.0, while an installed
        // 3.1.0 already satisfies 3.0.0. Bundled mods never download, whether installed older or
        // absent.
        Assert.Equal([true, false, false, false, false], steps.Select(s => s.NeedsDownload));
    }

    [Fact]
    public async Task AnInstallRefusesADownloadThatIsAnotherModThanTheOneAsked()
    {
        var client = _hangar.Client();
        var other = await Hangar.PublishModAsync(client, "test.other", "1.0.0", "Other");
        var library = new ModStore(Path.Combine(_hangar.Folder, "player"));

        // The mod id belongs to test.other but the asked package is test.wanted, so the install
        // must throw and leave the library without test.other.
        await Assert.ThrowsAsync<CommunityException>(() => CommunityModInstaller.DownloadAndInstallAsync(client, other.ModId, "test.wanted", library));
        Assert.Null(library.ActiveVersion("test.other"));
    }

    /// <summary>The publish dialogs' CHECK &amp; PUBLISH: a Hangar that hands out its verification address in plain http on
    /// a public host is refused before the browser opens it.</summary>
    [Fact]
    public async Task AVerificationAddressInPlainHttpIsRefused()
    {
        using var http = new HttpClient(new PlainHttpVerification());
        var verification = new CommunityUploadVerification(new CommunityClient(_hangar.BaseUrl, http));

        await Assert.ThrowsAsync<InvalidDataException>(() => verification.PrepareAsync());
    }

    /// <summary>The stand-in Hangar, answering each ticket's verification with a plain-http address.</summary>
    sealed class PlainHttpVerification() : DelegatingHandler(new HttpClientHandler())
    {
        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            var response = await base.SendAsync(request, cancellationToken);
            if (request.RequestUri!.AbsolutePath.EndsWith("/verification", StringComparison.Ordinal))
                response.Content = new StringContent("""{"browserUrl": "http://hangar.example/verify/ticket"}""");
            return response;
        }
    }

    [Fact]
    public void AnUnreadableIdentityFileIsKeptRatherThanReplacedByANewKey()
    {
        string file = Path.Combine(_hangar.Folder, "community_identity.json"), broken = """{"privateKey": "not a key"}""";
        File.WriteAllText(file, broken);
        // Reading Identity throws instead of minting a new key, and the file stays byte-for-byte
        // as written.
        Assert.Throws<CommunityIdentityRecoveryException>(() => _hangar.Client().Identity);
        Assert.Equal(broken, File.ReadAllText(file));
    }
}
