using GarleZa.Core.Codec;
using GarleZa.Core.Rocket.Parts;
using GarleZa.Mods.Codec;
using GarleZa.Tests.Sim;

namespace GarleZa.Tests.Mods;

/// <summary>A mod part as the part editor writes it (PartDefCodec.ToJson) and as ModManager reads it back
/// (PartDefCodec.TryFromJson), and the part files the reader refuses.</summary>
public sealed class PartDefCodecTests
{
    [Fact]
    public void PartWrittenByThePartEditorReadsBackTheSame()
    {
        PartDef Stock(string id) => SimWorld.StockParts.Single(p => p.Id == id);
        var part = Stock("engine_kestrel") with { Id = "test.booster", Tank = Stock("fuel_tank").Tank, Tags = ["heavy"] };
        var json = PartDefCodec.ToJson(part);
        var errors = new CodecErrors();

        var back = PartDefCodec.TryFromJson(json, "parts[0]", errors);

        Assert.True(errors.IsEmpty, errors.ToString());
        Assert.Equal((120_000d, 310d, FuelType.Kerolox), (back!.Engine!.MaxThrust, back.Engine.IspVacuum, back.Engine.FuelType));
        Assert.Equal(4000, back.Tank!.Capacity);
        Assert.Equal(json.ToJsonString(), PartDefCodec.ToJson(back).ToJsonString());
    }

    [Theory]
    [InlineData("""{ "schemaVersion": 4, "id": "a.b", "name": "B", "width": 1, "height": 1, "dryMass": 1 }""", "newer than this build")]
    [InlineData("""{ "id": "a.b", "name": "B", "width": 1, "height": 1, "dryMass": 1, "category": "tank" }""", "(v1) is no longer supported")]
    [InlineData("""{ "id": "a.b", "width": 1, "height": 1, "dryMass": 1 }""", "name")]
    [InlineData("""{ "id": "a.b", "name": "B", "width": 0, "height": 1, "dryMass": 1 }""", "width must be > 0")]
    public void UnreadablePartIsRefusedWithItsReason(string text, string reason)
    {
        var errors = new CodecErrors();

        Assert.Null(PartDefCodec.TryFromJson(System.Text.Json.Nodes.JsonNode.Parse(text)!.AsObject(), "parts[0]", errors));
        Assert.Contains(errors.ToList(), e => e.Contains(reason, StringComparison.Ordinal));
    }
}
