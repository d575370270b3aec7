using System.Net.Http.Json;
using GarleZa.Community;
using GarleZa.Mods;

namespace GarleZa.Tests.Community;

/// <summary>The community screens' jobs, through the classes they call, against the stand-in Hangar.</summary>
[Collection("PartCatalog")]
public sealed class CommunityJobTests : IDisposable
{
    readonly Hangar _hangar = new();

    public void Dispose() => _hangar.Dispose();

    [Fact]
    public async Task PublishingAModAndARocketPassesTheTextRulesAndTheBrowserCheck()
    {
        var client = _hangar.Client();
        await PlayerProfile.SyncAsync(client); // what both publish dialogs do first
        var verification = new CommunityUploadVerification(client);

        // The mod dialog: the listing through the text rules, the human check in the browser, the upload.
        var listing = new CommunityModListing(
            CommunityTextRules.NormalizeModTitle("  Heavy \t Boosters "),
            CommunityTextRules.NormalizeModSummary("Big\nboosters."),
            CommunityTextRules.NormalizeDescription("Two boosters.\r\n\r\n\r\nFor heavy lift. ", 4000, "Description"),
            null, ["parts"]);
        Assert.Equal(("Heavy Boosters", "Big boosters.", "Two boosters.\n\nFor heavy lift."), (listing.Title, listing.Summary, listing.Description));
        var check = await verification.PrepareAsync();
        Assert.Equal(check.TicketId, CommunityIdentity.LoadOrCreate().PendingTicketId); // kept across a restart
        await Hangar.VisitAsync(check.BrowserUrl!);
        check = await verification.PrepareAsync();
        Assert.Null(check.BrowserUrl); // the check is done: the dialog goes on to upload
        var mod = await client.SubmitModAsync(Hangar.ModArchive("test.boosters", "1.0.0", "Boosters"), listing, check.TicketId, Hangar.Png);
        verification.Clear();

        // The rocket dialog: a title the rules refuse stops before anything is sent; the next one is published.
        Assert.Throws<ArgumentException>(() => CommunityTextRules.NormalizeRocketTitle("Lander, see www.example.com"));
        check = await verification.PrepareAsync();
        await Hangar.VisitAsync(check.BrowserUrl!);
        check = await verification.PrepareAsync();
        await client.SubmitAsync(Hangar.Craft("Lander"), CommunityTextRules.NormalizeRocketTitle(" Lunar  Lander "), ["lander"],
            check.TicketId, Hangar.Png, mods: ["test.boosters"], description: CommunityTextRules.NormalizeDescription(""));
        verification.Clear();

        Assert.Equal("Lunar Lander", Assert.Single(await client.MyRocketsAsync()).Title);
        Assert.Equal(mod.ModId, Assert.Single(await client.MyModsAsync()).Id);
        Assert.Null(CommunityIdentity.LoadOrCreate().PendingTicketId);
    }

    [Fact]
    public async Task ARocketsMissingAndOutdatedModsAreDownloadedAndInstalled()
    {
        var client = _hangar.Client();
        await Hangar.PublishModAsync(client, "test.boosters", "1.2.0", "Boosters");
        await Hangar.PublishModAsync(client, "test.fairings", "2.0.0", "Fairings");
        await Hangar.PublishRocketAsync(client, "Heavy Lifter", "launch-vehicle", "test.boosters", "test.fairings");
        var library = new ModStore(Path.Combine(_hangar.Folder, "player"));
        library.Install(ModPack.Unpack(Hangar.ModArchive("test.boosters", "1.0.0", "Boosters")));

        var rocket = Assert.Single((await client.CatalogPageAsync("new", null, null, null)).Items);
        var steps = CommunityModInstaller.Plan(rocket.Mods, library.ActiveVersion);
        Assert.Equal([(true, "1.0.0"), (true, null)], steps.Select(s => (s.NeedsDownload, s.InstalledVersion)));
        foreach (var step in steps)
            await CommunityModInstaller.DownloadAndInstallAsync(client, step.Dependency.ModId!, step.Dependency.PackageId, library);

        Assert.Equal(("1.2.0", "2.0.0"), (library.ActiveVersion("test.boosters"), library.ActiveVersion("test.fairings")));
        Assert.DoesNotContain(CommunityModInstaller.Plan(rocket.Mods, library.ActiveVersion), s => s.NeedsDownload);
    }

    [Fact]
    public async Task TheProfileIsReadAndARenameReachesTheHangarAndOutlivesARestart()
    {
        var client = _hangar.Client();
        var settings = new Settings();
        await PlayerProfile.SyncAsync(client);
        var me = await client.ProfileAsync();
        Assert.Equal((client.Identity.CreatorId, "Rocket Builder", 0), (me.CreatorId, me.DisplayName, me.UploadCount));

        // The name dialog's SAVE NAME, then its sync.
        Assert.Equal("Ada Lovelace", new PlayerProfile(settings).Rename("  Ada \t Lovelace ", client.Identity));
        Assert.True(client.Identity.DisplayNamePending);
        Assert.Equal("Ada Lovelace", await PlayerProfile.SyncAsync(client));

        Assert.Equal("Ada Lovelace", (await client.ProfileAsync()).DisplayName);
        Assert.Equal(("Ada Lovelace", true, me.CreatorId), (settings.Name, settings.HangarLinked, settings.LinkedCreator));
        var restarted = new CommunityClient(_hangar.BaseUrl, null, CommunityIdentity.LoadOrCreate());
        Assert.Equal((me.CreatorId, "Ada Lovelace", false), (restarted.Identity.CreatorId, restarted.Identity.DisplayName, restarted.Identity.DisplayNamePending));
        Assert.Equal("Ada Lovelace", (await restarted.ProfileAsync()).DisplayName);
    }

    /// <summary>The identity screen's RESET KEY when the Hangar refuses the new key (another creator already signs with
    /// it): the reset fails, the new key is dropped, and the old key goes on signing and can be backed up.</summary>
    [Fact]
    public async Task AKeyResetTheHangarRefusesLeavesTheIdentitySigningWithItsOldKey()
    {
        var client = _hangar.Client();
        var me = await client.ProfileAsync();
        var oldKey = client.Identity.PublicKeySpkiBase64();
        // The reset's new key, kept pending as ResetKeyAsync begins it; another creator registers it meanwhile.
        var newKey = Convert.ToBase64String(client.Identity.BeginKeyRotation().ExportSubjectPublicKeyInfo());
        using (var http = new HttpClient())
            (await http.PostAsJsonAsync(_hangar.BaseUrl + "v1/creators", new { publicKey = newKey })).EnsureSuccessStatusCode();

        var refused = await Assert.ThrowsAsync<CommunityException>(() => client.ResetKeyAsync());
        Assert.Equal(409, refused.StatusCode);
        Assert.Null(CommunityIdentity.LoadOrCreate().PendingKey);
        Assert.Equal(oldKey, client.Identity.PublicKeySpkiBase64());
        Assert.Equal(me.CreatorId, (await client.ProfileAsync()).CreatorId);
        Assert.NotEmpty(client.Identity.ExportBackup());
    }

    /// <summary>The game's settings, where the pilot name is kept.</summary>
    sealed class Settings : IPlayerNameStore
    {
        public string Name { get; private set; } = "Player";
        public bool HangarLinked { get; private set; }
        public string LinkedCreator { get; private set; } = null!;
        public void Save(string name, bool hangarLinked, string linkedCreator) => (Name, HangarLinked, LinkedCreator) = (name, hangarLinked, linkedCreator);
    }
}
