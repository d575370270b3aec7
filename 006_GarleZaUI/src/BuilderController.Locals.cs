using System.Collections.Generic;
using GarleZa.Core.Rocket.Blueprint;
using GarleZa.Core.Rocket.Parts;
using Decal = GarleZa.Core.Rocket.Decal.Decal;

namespace GarleZa.UI;

/// <summary>
/// What the helpers in BuilderController.StaticsAndProbes.cs share by ref with the method that calls them.
/// </summary>
internal sealed partial class BuilderController
{
    /// <summary>The engine-cluster fixture being built: its parts, its engine part and the engine ids.</summary>
    private struct EngineClusterVerification
    {
        public List<GridPart> Parts;
        public PartDef Raptor;
        public List<string> Engines;
    }

    /// <summary>The decals of the decal-pick fixture being built.</summary>
    private struct DecalPickingVerification
    {
        public List<Decal> Decals;
    }

    /// <summary>The off-grid gesture probe: the canvas it drives and the handles it presses.</summary>
    private struct TransformHandleVerification
    {
        public GridCanvasController Canvas;
        public RectGizmoHandle[] Handles;
    }

    /// <summary>The off-grid slider probe's piston and the load on it.</summary>
    private struct PistonSliderVerification
    {
        public PartDef PistonDef;
        public PartDef Block;
    }

    /// <summary>The copied frames a paste looks its parts' frames up in, by id.</summary>
    private struct FrameLookup
    {
        public IReadOnlyDictionary<string, BlueprintFrame> Frames;
    }

    /// <summary>The key row the Symmetry flyout fills.</summary>
    private struct SymmetryKeyRow
    {
        public Godot.HBoxContainer keys;
    }

    /// <summary>The sliders found in the part settings popup, in tree order.</summary>
    private struct SliderCollector
    {
        public List<ScrollFriendlySlider> Found;
    }
}
