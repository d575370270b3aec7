using System.Net;
using System.Net.Sockets;
using GarleZa.Community;
using GarleZa.Mods;
using GarleZa.Persistence;
using GarleZa.Stubs;
using GarleZa.Tests.Sim;

namespace GarleZa.Tests.Community;

// The part catalog, AppPaths.OverrideRoot and the shared CommunityIdentity are process-wide: the
// tests that set them run alone.
[CollectionDefinition("PartCatalog", DisableParallelization = true)]
public sealed class ProcessWideStateCollection;

/// <summary>
/// The stand-in Hangar (stubs/CommunityServer) on a free loopback port, and a temporary folder as the
/// game's data root, where CommunityIdentity keeps community_identity.json. One per test.
/// </summary>
public sealed class Hangar : IDisposable
{
    public static readonly byte[] Png = [0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A];
    static readonly HttpClient Browser = new();
    readonly string? _previousRoot = AppPaths.OverrideRoot;
    readonly CommunityServer _server;

    public Hangar()
    {
        _ = new SimWorld();
        AppPaths.OverrideRoot = Folder;
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        _server = new CommunityServer(port);
        _server.Start();
    }

    public string Folder { get; } = Directory.CreateTempSubdirectory("garleza-community-").FullName;
    public string BaseUrl => _server.BaseUrl;

    /// <summary>A client as the community screens make one: this device's shared identity, here in <see cref="Folder"/>.</summary>
    public CommunityClient Client() => new(BaseUrl);

    /// <summary>What the player's browser does with a verification address.</summary>
    public static async Task VisitAsync(string url) => (await Browser.GetAsync(url)).EnsureSuccessStatusCode();

    /// <summary>A verified ticket, for the tests whose job is not the verification itself.</summary>
    public static async Task<string> VerifiedTicketAsync(CommunityClient client)
    {
        var ticket = await client.CreateUploadTicketAsync(client.Identity.ModTypes, ImportPolicy.MaxTicketTotalBytes);
        await VisitAsync((await client.VerificationUrlAsync(ticket.TicketId)).BrowserUrl!);
        return ticket.TicketId;
    }

    public static byte[] ModArchive(string id, string version, string name) =>
        ModPack.Pack(new ModManifest { Id = id, Name = name, Version = version, Author = "Tester" });

    public static CommunityModListing Listing(string title) => new(title, "A summary.", "A description.", null, ["parts"]);

    /// <summary>The stock lifter under <paramref name="name"/>, as the builder hands a design to the publish dialog.</summary>
    public static CraftBlueprint Craft(string name) => new(SimWorld.Rocket(name));

    public static async Task<CommunityModUploadResult> PublishModAsync(CommunityClient client, string id, string version, string title) =>
        await client.SubmitModAsync(ModArchive(id, version, title), Listing(title), await VerifiedTicketAsync(client), Png);

    public static async Task<CommunityUploadResult> PublishRocketAsync(CommunityClient client, string title, string tag, params string[] mods) =>
        await client.SubmitAsync(Craft(title), title, [tag], await VerifiedTicketAsync(client), Png, mods: mods);

    public void Dispose()
    {
        _server.Dispose();
        AppPaths.OverrideRoot = _previousRoot;
        try { Directory.Delete(Folder, recursive: true); } catch (IOException) { }
    }
}
