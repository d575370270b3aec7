using Godot;
using GarleZa.Core.Rocket.Blueprint;
using GarleZa.Engine;

namespace GarleZa.UI;

/// <summary>
/// Rocket editor scene; the editing itself is driven by BuilderController.
/// </summary>
public partial class BuilderScene : Control
{
    public static long SceneRequestedAtMs;

    internal BuilderController Controller { get; private set; } = null!;

    /// <summary>
    /// Host-owned context. Null in standalone mode, where the scene records
    /// its own screen and menu context on ready.
    /// </summary>
    public BuilderEmbeddedContext? EmbeddedContext { get; set; }

    /// <summary>Returns the editor's current draft blueprint.</summary>
    public GridBlueprint CaptureEmbeddedDraft() => Controller.CaptureEmbeddedDraft();

    public Rect2 EmbeddedCanvasFreeGlobalRect => Controller.CanvasFreeGlobalRect;

    /// <summary>
    /// Host-owned handoff of world viewport input to the editor.
    /// </summary>
    public bool HandleWorldInput(InputEvent @event) => Controller.HandleEmbeddedWorldInput(@event);

    /// <summary>
    /// Looked up on every access rather than cached.
    /// </summary>
    public ColorRect EmbeddedGridRect => GetNode<ColorRect>("GridSurface/GridBackdrop");

    /// <summary>
    /// Order an embedded close; the controller invokes <paramref name="done"/>
    /// when the close has finished.
    /// </summary>
    public void BeginEmbeddedClose(System.Action done) => Controller.BeginEmbeddedClose(done);

    public void SyncEmbeddedViewNow() => Controller.SyncEmbeddedViewNow();

    public void AdoptEmbeddedDraft(GridBlueprint blueprint, string? selectedPartId = null)
        => Controller.AdoptEmbeddedDraft(blueprint, selectedPartId);

    public void UpdateEmbeddedDraft(GridBlueprint blueprint, System.Collections.Generic.IReadOnlySet<string>? addedPartIds = null)
        => Controller.UpdateEmbeddedDraft(blueprint, addedPartIds);

    public void UpdateEmbeddedPose(GridBlueprint blueprint) => Controller.UpdateEmbeddedPose(blueprint);

    public void SelectEmbeddedPart(string partId) => Controller.Select(partId);

    public void ActivateEmbeddedFrame(string? frameId = null) => Controller.ActivateFrame(frameId);

    public override void _Ready()
    {
        // EmbeddedContext must be set before the node enters the tree. When _Ready runs, a null
        // context means standalone.
        if (EmbeddedContext == null)
        {
            FrontendHost.Current?.RecordScreen("builder");
            AppTheme.SetMenuContext(false);
        }
        // Every forwarding member above dereferences Controller, so calling any of them before
        // _Ready throws a NullReferenceException.
        Controller = new BuilderController(this);
        Controller.Ready();
        if (PerfProbe.BuilderPerf) AddChild(new BuilderPerfDriver(this));
    }

    public override void _Input(InputEvent @event) => Controller.Input(@event);

    public override void _Process(double delta) => Controller.Process(delta);

    // Tree exit is a checkpoint for the training draft; the app pausing or
    // losing focus (below) checkpoints it as well.
    public override void _ExitTree() => Controller?.SaveTrainingDraft(showError: false);

    /// <summary>
    /// Controller may still be null if the app pauses or loses focus before _Ready, hence the
    /// null-conditional call.
    /// </summary>
    public override void _Notification(int what)
    {
        // Both events take the same non-immediate save as tree exit, so the draft is checkpointed
        // even when the scene never leaves the tree.
        if (what is (int)NotificationApplicationPaused or (int)NotificationApplicationFocusOut)
            Controller?.SaveTrainingDraft(showError: false);
    }

    public void RefreshResponsiveLayout() => Controller.RefreshResponsiveLayout();
}
