/*
 * A Godot Control that hands its ready, per-frame and unhandled-key callbacks to a controller
 * built over it. On ready it records the "labs" screen, and on leaving the tree it clears the
 * static studio preview.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using Godot;
using GarleZa.Core.Asteroids;
using GarleZa.Core.Bodies;
using GarleZa.Core.Rocket.Parts;
using GarleZa.Engine;
using GarleZa.Engine.Audio;

namespace GarleZa.UI;

public partial class BodyStudioScene : Control
{
    internal BodyStudioSceneController Controller { get; }

    public BodyStudioScene()
    {
        // Built in the constructor rather than in _Ready, so the controller exists before any
        // engine callback forwards to it.
        Controller = new BodyStudioSceneController(this);
    }

    /// <summary>Position of a fixed tab name.</summary>
    public static int TabIndex(string name) => BodyStudioSceneController.TabIndex(name);

    public override void _Ready()
    {
        // The null-conditional call skips recording when no frontend host is current.
        FrontendHost.Current?.RecordScreen("labs");
        Controller.Ready();
    }

    public override void _ExitTree() => PlanetLighting.StudioPreview = null;

    public override void _Process(double delta) => Controller.Process(delta);

    public override void _UnhandledKeyInput(InputEvent @event) => Controller.UnhandledKeyInput(@event);
}
/// <summary>Body Studio's state, building and actions, without the engine hosting shell.</summary>
internal sealed partial class BodyStudioSceneController
{
    private enum PreviewMode
    {
        Surface,
        Weather,
        LowOrbit,
        OrbitMap,
        System,
    }

    private enum WaterMapSource
    {
        MaskPng,
        DistanceJson,
        Picture,
    }
}
