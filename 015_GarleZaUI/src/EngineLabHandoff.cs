using System.Collections.Generic;
using GarleZa.Core.Rocket.Parts;
using GarleZa.Engine;

namespace GarleZa.UI;

/// <summary>
/// Static carrier between a <see cref="RocketEditorScreen"/> host and the
/// nested <see cref="EngineLab"/> editor.
/// </summary>
public static class EngineLabHandoff
{
    /// <summary>
    /// These are process-wide statics shared by every caller. Nothing resets them except Clear.
    /// </summary>
    public static string? FocusEngineId;
    public static bool EditRcs;

    /// <summary>
    /// Editor context of the current handoff; null when the lab was not opened with one.
    /// </summary>
    public static PartChoice? EditorChoice;

    /// <summary>
    /// Draft id the lab returns to. Also the marker that an editor session is in flight
    /// and <see cref="Clear"/> hasn't run.
    /// </summary>
    public static string? ReturnDraftId;

    /// <summary>Plume style chosen in the lab; null when unchanged.</summary>
    public static FlameStyle? ResultStyle;

    /// <summary>
    /// The engine definition the lab previews.
    /// </summary>
    public static PartDef? PreviewDef;

    /// <summary>
    /// The <see cref="PreviewDef"/> art split into its layered pieces; null until rendered.
    /// </summary>
    public static LayeredPartArt? PreviewLayeredArt;

    /// <summary>
    /// Raw sprite bytes for the previewed engine.
    /// </summary>
    public static byte[]? PreviewSpriteBytes;
    /// <summary>
    /// These hold Godot texture references, which stay alive until Clear drops them.
    /// </summary>
    public static Godot.Texture2D? PreviewTexture;
    public static Dictionary<string, Godot.Texture2D>? PreviewPieceTextures;

    /// <summary>True while an editor session is in flight (<see cref="ReturnDraftId"/>
    /// set, not yet <see cref="Clear"/>ed).</summary>
    public static bool Active => ReturnDraftId is not null;

    /// <summary>
    /// Resets the handoff, so a later lab session doesn't see leftover values and the
    /// preview texture / piece references are released.
    /// </summary>
    public static void Clear()
    {
        FocusEngineId = null;
        EditRcs = false;
        EditorChoice = null;
        // Nulling this flips Active to false.
        ReturnDraftId = null;
        ResultStyle = null;
        PreviewDef = null;
        PreviewLayeredArt = null;
        PreviewSpriteBytes = null;
        PreviewTexture = null;
        PreviewPieceTextures = null;
    }
}
