namespace GarleZa.UI;

using System;
using System.Collections.Generic;
using Godot;
using GarleZa.Core.Rocket;
using GarleZa.Core.Rocket.Parts;

/// <summary>
/// Per-part moving-parts editor: a per-piece timeline of DISCRETE, NAMED,
/// authored motion keys (e.g. STOWED / READY, or PARKED … DEPLOYED)
/// with a centre-preview.
/// </summary>
public partial class MovingPartsEditor : Control
{
    internal MovingPartsEditorAssets Assets = new();
    internal readonly List<EditablePiece> Pieces = [];
    internal double DeploySeconds = 1.0;
    internal readonly List<double> KeyTimes = [0.0, 1.0];
    private readonly List<double> _checkpoints = [];
    /// <summary>
    /// -1 matches no index in Pieces, so nothing starts selected.
    /// </summary>
    internal int SelectedPiece = -1;
    /// <summary>Translation snap step in METRES.</summary>
    internal double SnapStepMetres = PartEditSnap.Cell;
    internal bool LivePreview = true;
    internal bool PreviewEngine = true;
    internal double PreviewThrottle = 1.0;
    internal bool PreviewPowered = true;
    private readonly List<UndoSnapshot> _undo = [];
    private readonly List<UndoSnapshot> _redo = [];
    private double _playDir = 1.0;
    private int _specVersion = -1;
    /// <summary>
    /// A set, so a repeated down event for one index is held once.
    /// </summary>
    private readonly HashSet<int> _touchesDown = [];
    private string _flashText = "";
    /// <summary>
    /// Starts as a no-op, so it can be invoked before a handler is assigned.
    /// </summary>
    private Action<DeployableSpec> _onSave = (_) => { };
}
