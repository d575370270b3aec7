using System;
using System.Collections.Generic;
using Godot;
using GarleZa.Core.Bodies;
using GarleZa.Core.Bodies.Structures;
using GarleZa.Core.Maths;

namespace GarleZa.Engine;

/// <summary>
/// Renders one celestial body as a planet. The node holds no drawing state of its own: its
/// properties, helpers and lifecycle calls are forwarded to a <see cref="PlanetVisualController"/>.
/// </summary>
public partial class PlanetVisual : Node2D
{
    internal const double ExcavationExteriorOverlapPixels = 0.75;
    internal const double ExcavationChunkMinScreenRadiusPixels = 0.25;
    internal const float ExcavationOverlayOpacity = 0.8f;
    internal const double ExcavationSeamOverlapPixels = 4.0;
    internal const float ExcavationTextureFactor = 0.19999999f;
    internal const double RimFringeInsetTexels = 0.0;
    internal const double SolidStripMinScreenThicknessPixels = 3.0;

    /// <summary>
    /// These static helpers only forward to the controller, so callers can use them without a
    /// PlanetVisual instance or a scene tree.
    /// </summary>
    internal static double ArcStepMetres(double desired, int authoredSampleCount, double radius)
        => PlanetVisualController.ArcStepMetres(desired, authoredSampleCount, radius);

    internal static Color BlendedArtMean(string bodyId, BodyPicture picture, Texture2D mainTexture, float bodyRadiusPx, Color fallback)
        => PlanetVisualController.BlendedArtMean(bodyId, picture, mainTexture, bodyRadiusPx, fallback);

    /// <summary>
    /// The art-mean cache is static on the controller, so clearing or seeding it affects every
    /// PlanetVisual, not just this one.
    /// </summary>
    internal static void ClearArtMeanCache() => PlanetVisualController.ClearArtMeanCache();

    internal static Color ColorFromAARRGGBB(uint argb) => PlanetVisualController.ColorFromAARRGGBB(argb);

    /// <summary>
    /// The three out corners come straight from the controller; this wrapper does nothing to them.
    /// </summary>
    internal static void ExpandCutTriangle(MaterialTriangle2D triangle, double amount, CelestialBody body,
        double exteriorOverlap, double minTerrainPeriodRad, out Vec2D a, out Vec2D b, out Vec2D c)
        => PlanetVisualController.ExpandCutTriangle(triangle, amount, body, exteriorOverlap, minTerrainPeriodRad, out a, out b, out c);

    internal static void SeedArtMean(Texture2D texture, Color mean) => PlanetVisualController.SeedArtMean(texture, mean);

    public static float SkyFillFor(CelestialBody body, Vec2D cameraBodyOffset, double viewportHeightPx, double zoomPxPerMetre)
        => PlanetVisualController.SkyFillFor(body, cameraBodyOffset, viewportHeightPx, zoomPxPerMetre);

    public static double SkyParallaxFor(CelestialBody body, Vec2D cameraBodyOffset, Vector2 viewportPx, double zoomPxPerMetre, float cameraRotation)
        => PlanetVisualController.SkyParallaxFor(body, cameraBodyOffset, viewportPx, zoomPxPerMetre, cameraRotation);

    public static double ViewRadialHalfExtentFor(Vec2D cameraBodyOffset, Vector2 viewportPx, double zoomPxPerMetre, float cameraRotation)
        => PlanetVisualController.ViewRadialHalfExtentFor(cameraBodyOffset, viewportPx, zoomPxPerMetre, cameraRotation);

    /// <summary>
    /// Production hook supplying each body's collected-rock cell keys. Headless tests leave it
    /// unset.
    /// </summary>
    public static Func<string, HashSet<long>> CollectedRockCellsProvider
    {
        get => PlanetVisualController.CollectedRockCellsProvider;
        // This is a static on the controller, so one assignment applies to every PlanetVisual at
        // once.
        set => PlanetVisualController.CollectedRockCellsProvider = value;
    }

    /// <summary>
    /// This is assigned only in the constructor and never reassigned, so every forwarding member
    /// below reaches the same controller for the node's whole life.
    /// </summary>
    internal PlanetVisualController Controller { get; }

    public PlanetVisual()
    {
        // The controller is built here, not in _Ready, so the forwarding properties work as soon
        // as the node exists. The scene can set Body, Camera and the rest before the node enters
        // the tree.
        Controller = new PlanetVisualController(this);
    }

    public CelestialBody Body { get => Controller.Body; set => Controller.Body = value; }
    public Camera2D Camera { get => Controller.Camera; set => Controller.Camera = value; }
    public StructureCatalog StructureCatalogOverride { get => Controller.StructureCatalogOverride; set => Controller.StructureCatalogOverride = value; }
    public Vec2D BodyWorldPos { get => Controller.BodyWorldPos; set => Controller.BodyWorldPos = value; }
    public Vec2D WorldOrigin { get => Controller.WorldOrigin; set => Controller.WorldOrigin = value; }
    public double CameraZoom { get => Controller.CameraZoom; set => Controller.CameraZoom = value; }
    public double SimulationTime { get => Controller.SimulationTime; set => Controller.SimulationTime = value; }
    public bool BodyPictureVisible { get => Controller.BodyPictureVisible; set => Controller.BodyPictureVisible = value; }

    /// <summary>
    /// Whether the opaque body-interior fill is drawn.
    /// </summary>
    public bool InteriorFillVisible { get => Controller.InteriorFillVisible; set => Controller.InteriorFillVisible = value; }
    /// <summary>
    /// Whether nothing is drawn at all.
    /// </summary>
    public bool Suppressed { get => Controller.Suppressed; set => Controller.Suppressed = value; }
    /// <summary>
    /// Preloaded body picture used for close views.
    /// </summary>
    public Texture2D PictureTextureOverride { get => Controller.PictureTextureOverride; set => Controller.PictureTextureOverride = value; }
    /// <summary>
    /// Preloaded body surface picture.
    /// </summary>
    public Texture2D SurfacePictureTextureOverride { get => Controller.SurfacePictureTextureOverride; set => Controller.SurfacePictureTextureOverride = value; }
    /// <summary>
    /// The plume clock to render this frame, set by the scene before each draw. Null = no scene
    /// clock supplied.
    /// </summary>
    public double? PlumeClockOverride { get => Controller.PlumeClockOverride; set => Controller.PlumeClockOverride = value; }
    /// <summary>
    /// Preview harness only: render every structure's plume triggers as if firing.
    /// </summary>
    public bool PlumePreviewAllActive { get => Controller.PlumePreviewAllActive; set => Controller.PlumePreviewAllActive = value; }
    /// <summary>
    /// Preview-harness selection index. Negative keeps the production rule.
    /// </summary>
    public int PlumePreviewIndex { get => Controller.PlumePreviewIndex; set => Controller.PlumePreviewIndex = value; }

    public override void _Ready()
    {
        Controller.Ready();
    }

    public override void _Process(double delta)
    {
        // Delta is the frame time in seconds that Godot passes in, forwarded unchanged.
        Controller.Process(delta);
    }

    public override void _ExitTree()
    {
        // Controller cleanup runs before the base call, while Godot still counts the node as
        // inside the tree.
        Controller.ExitTree();
        base._ExitTree();
    }

    public override void _Draw()
    {
        // Godot accepts CanvasItem draw calls only inside _Draw, so all of the controller's
        // drawing has to happen within this call.
        Controller.Draw();
    }
}
