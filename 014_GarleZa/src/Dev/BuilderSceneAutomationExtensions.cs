/*
 * Exposes builder-scene actions to dev automation as extension methods on BuilderScene. Each one
 * reads scene.Controller and calls a single controller member, passing its arguments through
 * unchanged. The class holds no state and adds no checks, so any validation, ordering rules or
 * side effects belong to the controller. Most methods call a controller member of the same name. A
 * few call differently named members: SetSelectedDecalSurfaceShading, TryResizeSelected and the
 * Show popup members. Because the class is internal, only code in the same assembly can reach
 * these helpers.
 */
using GarleZa.UI;

namespace GarleZa.Dev;

/// <summary>Dev automation helpers.</summary>
internal static class BuilderSceneAutomationExtensions
{
    /// <summary>
    /// Like every method here, this dereferences scene.Controller before doing anything else. A
    /// null scene therefore fails with NullReferenceException at that access, not with an argument
    /// check.
    /// </summary>
    public static void DevOpenSpawnBodyDialog(this BuilderScene scene) => scene.Controller.DevOpenSpawnBodyDialog();

    public static void DevOpenSpawnOrbitDialog(this BuilderScene scene) => scene.Controller.DevOpenSpawnOrbitDialog();

    /// <summary>
    /// Both strings go to the controller in the declared order. Both are string, so swapping query
    /// and systemId at a call site still compiles and the mistake passes through unnoticed.
    /// </summary>
    public static void DevOpenSpawnOtherSystems(this BuilderScene scene, string query, string systemId) =>
        scene.Controller.DevOpenSpawnOtherSystems(query, systemId);

    /// <summary>
    /// selectFirstParts is forwarded as is, with no range check, so zero or negative values reach
    /// the controller unchanged.
    /// </summary>
    public static void DevShowPhysicsOverlays(this BuilderScene scene, int selectFirstParts) =>
        scene.Controller.DevShowPhysicsOverlays(selectFirstParts);

    public static void DevSelectPaletteTab(this BuilderScene scene, string tabName) =>
        scene.Controller.DevSelectPaletteTab(tabName);

    public static void DevOpenPartSearch(this BuilderScene scene, string query) =>
        scene.Controller.DevOpenPartSearch(query);

    public static void DevFindPart(this BuilderScene scene, string partId) => scene.Controller.DevFindPart(partId);

    public static void DevScrollPaletteToHorizontalEnd(this BuilderScene scene) =>
        scene.Controller.DevScrollPaletteToHorizontalEnd();

    public static void DevAddTextDecal(this BuilderScene scene, string text) => scene.Controller.DevAddTextDecal(text);

    public static void DevAddDrawDecal(this BuilderScene scene) => scene.Controller.DevAddDrawDecal();

    /// <summary>
    /// Hands back the controller's int result untouched. This method and DevSelectAllAndDelete are
    /// the only two here that return a value; every other wrapper is void.
    /// </summary>
    public static int DevCopyPasteSelectedDecal(this BuilderScene scene) => scene.Controller.DevCopyPasteSelectedDecal();

    /// <summary>
    /// The controller's int is returned without clamping or interpretation, so any meaning of zero
    /// or negative values is defined by the controller.
    /// </summary>
    public static int DevSelectAllAndDelete(this BuilderScene scene) => scene.Controller.DevSelectAllAndDelete();

    public static void DevDrawThenSwitchToShapes(this BuilderScene scene) => scene.Controller.DevDrawThenSwitchToShapes();

    public static void DevOpenBrushStudio(this BuilderScene scene) => scene.Controller.DevOpenBrushStudio();

    public static void DevOpenShapeMenu(this BuilderScene scene) => scene.Controller.DevOpenShapeMenu();

    public static void DevFinishDrawing(this BuilderScene scene) => scene.Controller.DevFinishDrawing();

    /// <summary>
    /// The default of false is an optional-parameter value, which C# compiles into each call site
    /// that omits it. Changing it here only reaches callers after they are rebuilt.
    /// </summary>
    public static void DevOpenDrawTools(this BuilderScene scene, bool pen = false) =>
        scene.Controller.DevOpenDrawTools(pen);

    public static void DevOpenTextDecalDialog(this BuilderScene scene) => scene.Controller.DevOpenTextDecalDialog();

    public static void DevOpenColorPicker(this BuilderScene scene) => scene.Controller.DevOpenColorPicker();

    public static void DevOpenPartColorPicker(this BuilderScene scene) =>
        scene.Controller.DevOpenPartColorPicker();

    /// <summary>Opens the transform sheet on the current shape selection.</summary>
    public static void DevOpenTransform(this BuilderScene scene) => scene.Controller.DevOpenTransform();

    /// <summary>Opens the transform sheet on every item on the rocket.</summary>
    public static void DevOpenTransformOnAll(this BuilderScene scene) =>
        scene.Controller.DevOpenTransformOnAll();

    public static void DevOpenSelectedDecalColorPicker(this BuilderScene scene) =>
        scene.Controller.DevOpenSelectedDecalColorPicker();

    public static void DevShowDecalSettingsPreview(this BuilderScene scene) =>
        scene.Controller.DevShowDecalSettingsPreview();

    public static void DevShowDecalTextureScalePreview(this BuilderScene scene, bool warped) =>
        scene.Controller.DevShowDecalTextureScalePreview(warped);

    public static void DevShowDecalTextureScaleSeamPreview(this BuilderScene scene) =>
        scene.Controller.DevShowDecalTextureScaleSeamPreview();

    public static void DevShowDecalSurfaceShadingPreview(this BuilderScene scene) =>
        scene.Controller.DevShowDecalSurfaceShadingPreview();

    /// <summary>
    /// Unlike its neighbours, this calls SetSelectedDecalSurfaceShading, a controller member
    /// without the Dev prefix. Renaming that member therefore breaks this wrapper too.
    /// </summary>
    public static void DevSetSelectedDecalSurfaceShading(this BuilderScene scene, bool enabled) =>
        scene.Controller.SetSelectedDecalSurfaceShading(enabled);

    public static void DevSaveBlueprintAs(this BuilderScene scene, string name) =>
        scene.Controller.DevSaveBlueprintAs(name);

    /// <summary>
    /// One of two overloads with this name. This one sends explicit x and y, the next sends only
    /// assetId, and overload resolution picks by argument count.
    /// </summary>
    public static void DevPlaceAndSelectDecal(this BuilderScene scene, string assetId, int x, int y) =>
        scene.Controller.DevPlaceAndSelectDecal(assetId, x, y);

    /// <summary>
    /// Without coordinates, this calls the controller's single-argument overload, so placement then
    /// depends on how the controller handles that overload.
    /// </summary>
    public static void DevPlaceAndSelectDecal(this BuilderScene scene, string assetId) =>
        scene.Controller.DevPlaceAndSelectDecal(assetId);

    public static void DevSetSelectedDecalAngle(this BuilderScene scene, double angleDeg) =>
        scene.Controller.DevSetSelectedDecalAngle(angleDeg);

    public static void DevShowDecalInfo(this BuilderScene scene, string idPrefix) =>
        scene.Controller.DevShowDecalInfo(idPrefix);

    public static void DevShowPartInfo(this BuilderScene scene, string catalogId) =>
        scene.Controller.DevShowPartInfo(catalogId);

    public static void DevPreviewPart(this BuilderScene scene, string catalogId) =>
        scene.Controller.DevPreviewPart(catalogId);

    public static void DevShowRcsDecalLayerPreview(this BuilderScene scene) =>
        scene.Controller.DevShowRcsDecalLayerPreview();

    public static void DevShowDecalSilhouettePreview(this BuilderScene scene) =>
        scene.Controller.DevShowDecalSilhouettePreview();

    public static void DevShowDecalSilhouetteSetting(this BuilderScene scene, bool enabled) =>
        scene.Controller.DevShowDecalSilhouetteSetting(enabled);

    public static void DevShowDecalFinSilhouettePreview(this BuilderScene scene) =>
        scene.Controller.DevShowDecalFinSilhouettePreview();

    public static void DevShowDecalFinWarpSilhouettePreview(this BuilderScene scene) =>
        scene.Controller.DevShowDecalFinWarpSilhouettePreview();

    /// <summary>
    /// iterations goes straight through, so zero or negative counts are not rejected here.
    /// </summary>
    public static void DevBenchDecalFinSilhouette(this BuilderScene scene, bool enabled, int iterations) =>
        scene.Controller.DevBenchDecalFinSilhouette(enabled, iterations);

    public static void DevShowDecalTrussSilhouettePreview(this BuilderScene scene) =>
        scene.Controller.DevShowDecalTrussSilhouettePreview();

    /// <summary>
    /// Same shape as the fin benchmark above: enabled and iterations pass through with no bounds
    /// check.
    /// </summary>
    public static void DevBenchDecalTrussSilhouette(this BuilderScene scene, bool enabled, int iterations) =>
        scene.Controller.DevBenchDecalTrussSilhouette(enabled, iterations);

    public static void DevShowStackedDecalPreview(this BuilderScene scene) =>
        scene.Controller.DevShowStackedDecalPreview();

    public static void DevOpenStagingPanel(this BuilderScene scene) => scene.Controller.DevOpenStagingPanel();

    public static void DevShowCleanBreakStageGuidance(this BuilderScene scene, bool selectUpperStage) =>
        scene.Controller.DevShowCleanBreakStageGuidance(selectUpperStage);

    public static void DevShowFirstOrbitTankToolsGuidance(this BuilderScene scene) =>
        scene.Controller.DevShowFirstOrbitTankToolsGuidance();

    public static void DevShowFirstOrbitSideToolsGuidance(this BuilderScene scene) =>
        scene.Controller.DevShowFirstOrbitSideToolsGuidance();

    public static void DevShowFirstOrbitSizeArrowsGuidance(this BuilderScene scene) =>
        scene.Controller.DevShowFirstOrbitSizeArrowsGuidance();

    public static void DevShowFirstOrbitPlacementGuidance(this BuilderScene scene) =>
        scene.Controller.DevShowFirstOrbitPlacementGuidance();

    public static void DevShowFirstOrbitLaunchGuidance(this BuilderScene scene) =>
        scene.Controller.DevShowFirstOrbitLaunchGuidance();

    public static void DevShowCleanBreakPartSettingGuidance(this BuilderScene scene) =>
        scene.Controller.DevShowCleanBreakPartSettingGuidance();

    public static void DevShowCleanBreakLaunchGuidance(this BuilderScene scene) =>
        scene.Controller.DevShowCleanBreakLaunchGuidance();

    /// <summary>
    /// reset is forwarded unchanged; this wrapper does nothing different for true and false.
    /// </summary>
    public static void DevSasTrimStage(this BuilderScene scene, bool reset) => scene.Controller.DevSasTrimStage(reset);

    public static void DevSelectBottomStage(this BuilderScene scene) => scene.Controller.DevSelectBottomStage();

    public static void DevOpenMovedStagingPanel(this BuilderScene scene) => scene.Controller.DevOpenMovedStagingPanel();

    public static void DevShowLaunchEscapePreview(this BuilderScene scene) => scene.Controller.DevShowLaunchEscapePreview();

    public static void DevLaunchCareerRocket(this BuilderScene scene) => scene.Controller.DevLaunchCareerRocket();

    /// <summary>
    /// Omitting unnamed sends false.
    /// </summary>
    public static void DevPressSave(this BuilderScene scene, bool unnamed = false) => scene.Controller.DevPressSave(unnamed);

    public static void DevOpenTopBarOverflow(this BuilderScene scene) => scene.Controller.DevOpenTopBarOverflow();

    /// <summary>
    /// Called with no arguments, this sends an empty filter string and tab 0.
    /// </summary>
    public static void DevOpenLoadDialog(this BuilderScene scene, string filter = "", int tab = 0) =>
        scene.Controller.DevOpenLoadDialog(filter, tab);

    public static void DevOpenLoadFolders(this BuilderScene scene, string folder) =>
        scene.Controller.DevOpenLoadFolders(folder);

    public static void DevShowImportedBlueprintPrompt(this BuilderScene scene) =>
        scene.Controller.DevShowImportedBlueprintPrompt();

    /// <summary>
    /// iterations is not validated here, so a zero or negative count reaches the controller as
    /// given.
    /// </summary>
    public static void DevBenchCanvasRepaint(this BuilderScene scene, int iterations) =>
        scene.Controller.DevBenchCanvasRepaint(iterations);

    public static void DevDuplicateAll(this BuilderScene scene) => scene.Controller.DevDuplicateAll();

    /// <summary>
    /// repetitions is forwarded as is; no limit on large counts is applied at this layer.
    /// </summary>
    public static void DevDuplicateAllRepeated(this BuilderScene scene, int repetitions) =>
        scene.Controller.DevDuplicateAllRepeated(repetitions);

    public static void DevDuplicateAllAndDrop(this BuilderScene scene, int deltaX) =>
        scene.Controller.DevDuplicateAllAndDrop(deltaX);

    /// <summary>
    /// distortMode defaults to true, unlike the other bool defaults here (pen and unnamed), which
    /// default to false.
    /// </summary>
    public static void DevShowDecalWarpGizmo(this BuilderScene scene, bool distortMode = true) =>
        scene.Controller.DevShowDecalWarpGizmo(distortMode);

    public static void DevProbeWarpedDecalResize(this BuilderScene scene) =>
        scene.Controller.DevProbeWarpedDecalResize();

    public static void DevProbeOffGridGestures(this BuilderScene scene) =>
        scene.Controller.DevProbeOffGridGestures();

    public static void DevProbeOffGridLengthSliders(this BuilderScene scene) =>
        scene.Controller.DevProbeOffGridLengthSliders();

    /// <summary>Opens the community upload sheet for the current blueprint.</summary>
    public static void DevOpenCommunityPublish(this BuilderScene scene) =>
        scene.Controller.DevOpenCommunityPublish();

    /// <summary>
    /// outPath is passed on without any existence or format check.
    /// </summary>
    public static void DevBakeCommunityPreview(this BuilderScene scene, string outPath) =>
        scene.Controller.DevBakeCommunityPreview(outPath);

    /// <summary>Shows the leave confirmation without backing out, for screenshot checks.</summary>
    public static void DevShowLeaveConfirm(this BuilderScene scene) => scene.Controller.DevShowLeaveConfirm();

    /// <summary>Opens the rocket info side panel, as the title-row info button does.</summary>
    public static void ShowRocketInfoPopup(this BuilderScene scene) => scene.Controller.ShowRocketInfoPopup();

    /// <summary>Opens the issues popup, as tapping the issue-count pill does.</summary>
    public static void ShowIssuesPopup(this BuilderScene scene, Godot.Vector2 globalPos) =>
        scene.Controller.ShowIssuesPopup(globalPos);

    /// <summary>Loads a reference image into the side panel, as "Choose image" does.</summary>
    public static void DevLoadReferenceImage(this BuilderScene scene, string path) =>
        scene.Controller.DevLoadReferenceImage(path);

    /// <summary>Opens the builder settings sheet, as the top-bar gear button does.</summary>
    public static void ShowBuilderSettingsPopup(this BuilderScene scene) =>
        scene.Controller.ShowBuilderSettingsPopup();

    /// <summary>
    /// bodyId is forwarded verbatim; unknown ids are not filtered here.
    /// </summary>
    public static void DevSetLaunchBody(this BuilderScene scene, string bodyId) => scene.Controller.DevSetLaunchBody(bodyId);

    public static void DevOpenPartSettings(this BuilderScene scene, string catalogPrefix) => scene.Controller.DevOpenPartSettings(catalogPrefix);

    public static void DevOpenSpares(this BuilderScene scene, string catalogIds) => scene.Controller.DevOpenSpares(catalogIds);

    /// <summary>
    /// The four values go through in the declared order: catalogId, count, codes, names. codes and
    /// names are plain strings, so any structure inside them is handled by the controller, not
    /// here.
    /// </summary>
    public static void DevOpenCrewManager(this BuilderScene scene, string catalogId, int count, string codes, string names) => scene.Controller.DevOpenCrewManager(catalogId, count, codes, names);

    public static void DevShowPartSettingsSolo(this BuilderScene scene, string catalogIds) => scene.Controller.DevShowPartSettingsSolo(catalogIds);

    /// <summary>
    /// fraction is a float handed over without clamping, so values outside any expected range reach
    /// the controller unchanged.
    /// </summary>
    public static void DevScrollPartSettings(this BuilderScene scene, float fraction) => scene.Controller.DevScrollPartSettings(fraction);

    public static void DevOpenPartSettingsMulti(this BuilderScene scene, string catalogPrefix) => scene.Controller.DevOpenPartSettingsMulti(catalogPrefix);

    /// <summary>
    /// Maps to TryResizeSelected rather than a Dev member. This wrapper returns void, so any result
    /// from that call is dropped. Callers cannot tell through it whether a resize happened.
    /// direction is forwarded without checking its sign or size.
    /// </summary>
    public static void DevStepSelectedSize(this BuilderScene scene, int direction) => scene.Controller.TryResizeSelected(direction);

    public static void DevSelectPart(this BuilderScene scene, string catalogPrefix) => scene.Controller.DevSelectPart(catalogPrefix);

    /// <summary>
    /// Both drag offsets default to 0f, so a call with only catalogPrefix sends zero drag on both
    /// axes.
    /// </summary>
    public static void DevLongPressPlacedPart(this BuilderScene scene, string catalogPrefix, float dragDx = 0f, float dragDy = 0f) =>
        scene.Controller.DevLongPressPlacedPart(catalogPrefix, dragDx, dragDy);

    public static void DevSetPartSkin(this BuilderScene scene, string catalogPrefix, string skinId) =>
        scene.Controller.DevSetPartSkin(catalogPrefix, skinId);

    public static void DevSetPartAppearance(this BuilderScene scene, string catalogPrefix, string channel, string styleId) =>
        scene.Controller.DevSetPartAppearance(catalogPrefix, channel, styleId);

    /// <summary>
    /// dx is forwarded as an int, with no bounds check.
    /// </summary>
    public static void DevMirrorGroupMove(this BuilderScene scene, int dx) => scene.Controller.DevMirrorGroupMove(dx);

    public static void DevShowAppearancePreview(this BuilderScene scene, bool openSettings) => scene.Controller.DevShowAppearancePreview(openSettings);

    /// <summary>
    /// Takes no arguments and returns nothing, so the controller call is the whole effect.
    /// </summary>
    public static void DevShowCargoBaySettings(this BuilderScene scene) => scene.Controller.DevShowCargoBaySettings();
}
