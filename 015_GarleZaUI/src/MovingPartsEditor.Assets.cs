/*
 * Groups nullable delegate fields for listing images, resolving textures, saving image bytes and
 * reading the clipboard; any field left unassigned stays null.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Godot;

namespace GarleZa.UI;

public partial class MovingPartsEditor : Godot.Control
{
}

/// <summary>The editor's asset seams, supplied by the app adapter.</summary>
public sealed class MovingPartsEditorAssets
{
    public System.Func<List<string>>? ListModImages;
    public System.Func<string, Godot.Texture2D?>? ResolveTexture;
    public System.Func<string, byte[], string?>? SaveImage;
    /// <summary>
    /// Asynchronous, and its result may itself be null.
    /// </summary>
    public System.Func<System.Threading.Tasks.Task<byte[]?>>? ClipboardImage;
    public System.Func<string?>? NextPastedName;
}
