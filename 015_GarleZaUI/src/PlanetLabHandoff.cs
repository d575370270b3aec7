using System.Collections.Generic;
using System.Text.Json.Nodes;

namespace GarleZa.UI;

/// <summary>
/// Carries the body the planet lab hands over both ways. Going in, the studio's pending body
/// survives the round trip; coming out, the lab's tuned values come back for the studio to read
/// onto its own fields and settle through its own confirm path. Same one-shot shape as
/// <see cref="BodyStudioHandoff"/>, one layer down.
/// </summary>
public static class PlanetLabHandoff
{
    /// <summary>
    /// One slot per value, all static. Each Consume returns the value and clears it, so a second
    /// call gets null.
    /// </summary>
    private static StudioSession _session;
    private static IReadOnlyDictionary<string, JsonNode> _result;
    private static byte[] _picture;
    private static int? _previewWarp;
    private static double _pictureRotationRad;

    /// <summary>
    /// Opens the body in a new planet-lab session, keeping the studio it came from so the round
    /// trip can bring the player straight back and its in-progress changes.
    /// <paramref name="generatedSidecarPath"/> rides along untouched.
    /// </summary>
    public static void OpenFromStudio(BodyStudioHandoff.Request studio, JsonObject bodyJson,
        int studioTab, int studioPreviewWarp = 0, string generatedSidecarPath = "")
    {
        // Deep-cloned, so edits made by the lab and later edits to the caller's JSON never reach
        // each other.
        _session = new StudioSession
        {
            Studio = studio,
            BodyJson = (JsonObject)bodyJson.DeepClone(),
            StudioTab = studioTab,
            StudioPreviewWarp = studioPreviewWarp,
            GeneratedSidecarPath = generatedSidecarPath,
        };
        // Clears any result left from an earlier trip, so the studio can't read stale values.
        _result = null;
    }

    /// <summary>Hands the studio session over once; the lab uses it to go home.</summary>
    public static StudioSession ConsumeSession()
    {
        var session = _session;
        _session = null;
        return session;
    }

    /// <summary>
    /// Lands the player back in the studio they came from, on the tab they left, with the lab's
    /// answer waiting to be read.
    /// </summary>
    public static void ReturnToStudio(StudioSession session,
        IReadOnlyDictionary<string, JsonNode> changes, byte[] pictureBytes = null,
        double pictureRotationRad = 0)
    {
        // The picture, its rotation and the warp are stored before the studio reopens.
        _picture = pictureBytes;
        _pictureRotationRad = pictureRotationRad;
        _previewWarp = session.StudioPreviewWarp;
        var origin = session.Studio;
        BodyStudioHandoff.Open(origin.ModId, origin.ExistingPatch, origin.ExistingIndex, origin.OverrideBodyId, session.StudioTab, origin.NewStar,
            origin.NewBlackHole, origin.SystemId, origin.NewParentId);
        // The result is set only after Open returns.
        _result = changes;
    }

    /// <summary>
    /// Hands the tuned picture back along with the camera rotation that was framing the body.
    /// </summary>
    public static (byte[] Bytes, double RotationRad)? ConsumePicture()
    {
        var bytes = _picture;
        _picture = null;
        // The rotation comes back only together with picture bytes; without a picture, the answer
        // is null.
        return bytes == null ? null : (bytes, _pictureRotationRad);
    }

    /// <summary>The preview warp the studio was running, so it can restore it rather than the default it otherwise opens with.</summary>
    public static int? ConsumePreviewWarp()
    {
        var warp = _previewWarp;
        _previewWarp = null;
        return warp;
    }

    /// <summary>
    /// Hands the lab's tuned values back to the studio. <c>null</c> means there is nothing here
    /// for it to read.
    /// </summary>
    public static IReadOnlyDictionary<string, JsonNode> ConsumeResult()
    {
        var result = _result;
        _result = null;
        return result;
    }

    /// <summary>Everything the lab needs to put the player back where they were, including where it came from.</summary>
    public sealed class StudioSession
    {
        public required BodyStudioHandoff.Request Studio { get; init; }
        public required JsonObject BodyJson { get; init; }
        public int StudioTab { get; init; }
        public int StudioPreviewWarp { get; init; }
        public string GeneratedSidecarPath { get; init; } = "";
    }
}
