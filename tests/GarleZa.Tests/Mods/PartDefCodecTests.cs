/*
 * Round-trips mod part definitions through PartDefCodec. ToJson writes a part, and TryFromJson
 * reads it back, collecting problems in a CodecErrors. ReadBack wraps the read and fails the test
 * on any error. The tests check engine, tank and RCS values, flame plumes edited with
 * FlamePlumeEdits, and keyframed deployable pieces posed by DeployableGeometry. They also check
 * that malformed documents return null with an error naming the reason.
 */
using System.Text.Json.Nodes;
using GarleZa.Core.Codec;
using GarleZa.Core.Maths;
using GarleZa.Core.Rocket.Parts;
using GarleZa.Mods.Codec;
using GarleZa.Tests.Sim;

namespace GarleZa.Tests.Mods;

/// <summary>A mod part as the part editor writes it (PartDefCodec.ToJson) and as ModManager reads it back
/// (PartDefCodec.TryFromJson), with the plumes the engine lab tunes and the motion the moving-parts editor
/// keyframes, and the part files the reader refuses.</summary>
public sealed class PartDefCodecTests
{
    /// <summary>
    /// Single throws if the id is absent or appears twice among SimWorld.StockParts, so a renamed
    /// stock part fails here rather than at a later assertion.
    /// </summary>
    private static PartDef Stock(string id) => SimWorld.StockParts.Single(p => p.Id == id);

    private static PartDef ReadBack(JsonObject json)
    {
        var errors = new CodecErrors();
        var back = PartDefCodec.TryFromJson(json, "parts[0]", errors);
        // errors.ToString() becomes the failure message, so a refused read shows what the reader
        // complained about.
        Assert.True(errors.IsEmpty, errors.ToString());
        // The null-forgiving operator relies on the assertion above: an empty error list is taken
        // to mean a part was returned.
        return back!;
    }

    [Fact]
    public void PartWrittenByThePartEditorReadsBackTheSame()
    {
        // One part carries an engine, the stock tank and a copied RCS block with its fuel
        // switched, so all three blocks cross the codec together.
        var part = Stock("engine_kestrel") with
        {
            Id = "test.booster", Tank = Stock("fuel_tank").Tank, Tags = ["heavy"],
            Rcs = new RcsSpec(Stock("rcs_2_3").Rcs!) { FuelType = FuelType.ElectricCharge },
        };
        var json = PartDefCodec.ToJson(part);
        var errors = new CodecErrors();

        var back = PartDefCodec.TryFromJson(json, "parts[0]", errors);

        Assert.True(errors.IsEmpty, errors.ToString());
        // The engine block was not overridden, so these are the Kestrel's own figures coming back
        // unchanged.
        Assert.Equal((120_000d, 310d, FuelType.Kerolox), (back!.Engine!.MaxThrust, back.Engine.IspVacuum, back.Engine.FuelType));
        Assert.Equal(4000, back.Tank!.Capacity);
        Assert.Equal(FuelType.ElectricCharge, back.Rcs!.FuelType);
        // Writing the read-back part again must give the identical string, so nothing is dropped
        // or reordered by a round trip.
        Assert.Equal(json.ToJsonString(), PartDefCodec.ToJson(back).ToJsonString());
    }

    /// <summary>EngineLabScene's outlet tools (move, mirror, repeat) and SAVE (FlamePlumeEdits.Normalize), then
    /// ModsScreenController.ConsumeEngineLabResult writing the flame into the draft part's engine block.</summary>
    [Fact]
    public void PlumesTunedInTheEngineLabAreSavedIntoThePart()
    {
        var kestrel = Stock("engine_kestrel");
        var style = FlameStyle.For(kestrel);
        // A centred, upright plume mirrors onto itself, and the last plume stays.
        Assert.False(FlamePlumeEdits.CanMirror(style, 0));
        Assert.Same(style, FlamePlumeEdits.Remove(style, 0));
        // An angle of 370 degrees checks normalisation: after Normalize it reads 10.
        style = FlamePlumeEdits.WithPlume(style, 0, FlamePlumeEdits.PlumeAt(style, 0) with { OffsetX = 1.5, AngleDegrees = 370 });
        // Mirror appends the twin at index 1 with offset and angle negated (-1.5, -10).
        style = FlamePlumeEdits.Mirror(style, 0, out int twin);
        Assert.Equal(1, twin);
        // Two copies of plume 1 stepped by -1 in X give offsets -2.5 and -3.5, keeping the twin's
        // angle.
        style = FlamePlumeEdits.Repeat(style, 1, 2, -1, 0, 0, out int added);
        Assert.Equal(2, added);
        var saved = FlamePlumeEdits.Normalize(style);
        Assert.Equal([(1.5, 10.0), (-1.5, -10.0), (-2.5, -10.0), (-3.5, -10.0)], saved.Plumes.Select(p => (p.OffsetX, p.AngleDegrees)));

        var json = PartDefCodec.ToJson(kestrel with { Id = "test.cluster" });
        // Overwriting engine.flame in the JSON makes the read-back go through FlameToJson's
        // output.
        json["engine"]!["flame"] = PartDefCodec.FlameToJson(saved);
        var flown = FlameStyle.For(ReadBack(json));
        Assert.Equal(saved.Plumes.Select(p => (p.OffsetX, p.AngleDegrees)), flown.Plumes.Select(p => (p.OffsetX, p.AngleDegrees)));
    }

    /// <summary>MovingPartsEditor.BuildSpec's keyframes saved with the part: an arm that swings out through a
    /// middle key and a plate carried on it and turning with it, read back and posed at a fraction of the deployment.</summary>
    [Fact]
    public void KeyframedMotionIsSavedWithThePartAndPosesItsPieces()
    {
        var spec = new DeployableSpec
        {
            DeploySeconds = 2,
            Pieces =
            [
                new DeployablePieceSpec
                {
                    // The arm pivots at its bottom centre and turns from 0 to π/2, passing through
                    // π/3 at the halfway key.
                    Id = "arm", Texture = "arm.png", Rect = new PartLocalRect(0, 0, 0.2, 1), Pivot = new Vec2D(0.1, 0),
                    RotationRad = new DeployableLerpScalar(0, Math.PI / 2) { Mids = [new DeployableScalarKey(0.5, Math.PI / 3)] },
                },
                new DeployablePieceSpec
                {
                    Id = "plate", Texture = "plate.png", Rect = new PartLocalRect(0, 1, 0.2, 0.2), AttachTo = "arm",
                    InheritRotation = true,
                },
            ],
        };
        var part = ReadBack(PartDefCodec.ToJson(Stock("solar_panel") with { Id = "test.arm", Deploy = spec }));
        Assert.Equal(2, part.Deploy!.DeploySeconds);

        // Resolve poses every piece at deployment fraction t, from 0 to 1.
        IReadOnlyList<DeployableGeometry.ResolvedPiece> At(double t) => DeployableGeometry.Resolve(part.Deploy, t);
        Assert.Equal(0, At(0).Single(p => p.Id == "arm").WorldRotation, 9);
        // At 0.5 the middle key must give π/3, not the π/4 that a plain interpolation between the
        // ends would give.
        Assert.Equal(Math.PI / 3, At(0.5).Single(p => p.Id == "arm").WorldRotation, 6);
        Assert.Equal(Math.PI / 2, At(1).Single(p => p.Id == "arm").WorldRotation, 6);
        Assert.Equal(At(1).Single(p => p.Id == "arm").WorldRotation, At(1).Single(p => p.Id == "plate").WorldRotation, 9);
        // The plate is attached to the swinging arm, so its centre must move between the stowed
        // and deployed poses.
        Assert.NotEqual(At(0).Single(p => p.Id == "plate").Center, At(1).Single(p => p.Id == "plate").Center);
    }

    /// <summary>
    /// Each case pairs a part document with a message fragment: a newer schema version, no
    /// schemaVersion at all, a missing name, and a zero width.
    /// </summary>
    [Theory]
    [InlineData("""{ "schemaVersion": 4, "id": "a.b", "name": "B", "width": 1, "height": 1, "dryMass": 1 }""", "newer than this build")]
    [InlineData("""{ "id": "a.b", "name": "B", "width": 1, "height": 1, "dryMass": 1, "category": "tank" }""", "(v1) is no longer supported")]
    [InlineData("""{ "id": "a.b", "width": 1, "height": 1, "dryMass": 1 }""", "name")]
    [InlineData("""{ "id": "a.b", "name": "B", "width": 0, "height": 1, "dryMass": 1 }""", "width must be > 0")]
    public void UnreadablePartIsRefusedWithItsReason(string text, string reason)
    {
        var errors = new CodecErrors();

        Assert.Null(PartDefCodec.TryFromJson(System.Text.Json.Nodes.JsonNode.Parse(text)!.AsObject(), "parts[0]", errors));
        // The comparison is ordinal, so each fragment must match the message's case exactly.
        Assert.Contains(errors.ToList(), e => e.Contains(reason, StringComparison.Ordinal));
    }
}
