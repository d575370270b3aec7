using System.IO.Compression;
using GarleZa.Core.Codec;
using GarleZa.Mods;

namespace GarleZa.Tests.Mods;

/// <summary>Mod folders laid out as an author writes them (mod.json, parts/&lt;id&gt;/part.json, …) under a test
/// root, zipped into the .spacemod the Mods screen imports, and installed the way it installs them.</summary>
public sealed class ModFolders(string root)
{
    private int _count;

    /// <summary>The moon's radius in the embedded stock catalog (assets/bodies), which a mod's patch overrides.</summary>
    public static double StockMoonRadius => GarleZa.Core.Bodies.SolarSystem.DefaultCatalog().Single(b => b.Id == "moon").Radius;

    public static string Manifest(string id, int loadOrder = 100) =>
        $$"""{ "schemaVersion": 4, "id": "{{id}}", "name": "{{id}}", "version": "1.0.0", "loadOrder": {{loadOrder}} }""";

    public static (string, string) Part(string id, double dryMass) =>
        ($"parts/{id}/part.json",
            $$"""{ "schemaVersion": 2, "id": "{{id}}", "name": "{{id}}", "width": 1.6, "height": 1.6, "dryMass": {{dryMass}} }""");

    public byte[] Spacemod(string manifest, params (string Path, string Json)[] items)
    {
        var folder = Path.Combine(root, "authoring", (++_count).ToString());
        foreach (var (path, json) in items.Prepend(("mod.json", manifest)))
        {
            var file = Path.Combine(folder, path);
            Directory.CreateDirectory(Path.GetDirectoryName(file)!);
            File.WriteAllText(file, json);
        }
        using var zip = new MemoryStream();
        ZipFile.CreateFromDirectory(folder, zip);
        return zip.ToArray();
    }

    /// <summary>ModsScreenController.ImportMod: unpack, refuse on any error, install into the mods folder.</summary>
    public ModStore Install(byte[] spacemod)
    {
        var errors = new CodecErrors();
        var bundle = ModPack.TryUnpackForImport(spacemod, errors);
        Assert.True(bundle is not null && errors.IsEmpty, errors.ToString());
        var store = new ModStore(root, "mods");
        store.Install(bundle!);
        return store;
    }
}
