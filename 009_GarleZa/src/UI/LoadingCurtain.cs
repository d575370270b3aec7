using System;
using System.Collections.Generic;
using Godot;

namespace GarleZa.UI;

/// <summary>
/// Opaque interstitial with a mono label, shown while the next scene loads. Changed scenes
/// first paint the curtain, wait a short present delay, then begin the synchronous load/free
/// of the old scene — so the player always sees a loading state, never a dead frame.
/// </summary>
public static class LoadingCurtain
{
	/// <summary>
	/// Gives the engine time to present the curtain before the synchronous swap starts.
	/// </summary>
	const double PresentDelaySeconds = 0.06;
	static readonly List<CanvasLayer> Active = new();

	/// <summary>Changes to another scene behind a presented loading curtain.</summary>
	public static void ChangeScene(Node from, string scenePath, string detail = null)
	{
		SceneTree tree = from.GetTree();
		// Parented to the root so the curtain outlives the scene being replaced.
		CanvasLayer curtain = Create(tree.Root, detail, scenePath);
		tree.CreateTimer(PresentDelaySeconds).Timeout += () =>
			SwapAfterPresent(tree, curtain, () => tree.ChangeSceneToFile(scenePath));
	}

	/// <summary>Reloads the current scene behind a presented loading curtain (web-safe restart).</summary>
	public static void ReloadScene(Node from, string detail = null)
	{
		SceneTree tree = from.GetTree();
		CanvasLayer curtain = Create(tree.Root, detail);
		tree.CreateTimer(PresentDelaySeconds).Timeout += () =>
			SwapAfterPresent(tree, curtain, tree.ReloadCurrentScene);
	}

	/// <summary>
	/// Shows the curtain, lets a loading scene prepare its target, then swaps only on
	/// confirmed success. If the source scene disappeared or preparation refuses, the
	/// curtain and any revertible flight-load state are cleaned up without exit/reset.
	/// </summary>
	public static void ChangeSceneWhen(Node from, string scenePath, Func<bool> prepare,
			Action accepted, string detail = null)
	{
		SceneTree tree = from.GetTree();
		Node ownerScene = tree.CurrentScene;
		// Flight-load timing starts only for paths containing "flight", and every refusal or
		// failure path below cancels it.
		bool timesFlightLoad = scenePath.Contains("flight", StringComparison.Ordinal);
		if (timesFlightLoad)
			FrontendHost.Current?.BeginFlightLoad();
		CanvasLayer curtain = Create(tree.Root, detail, scenePath);
		tree.CreateTimer(PresentDelaySeconds).Timeout += () =>
		{
			try
			{
				// Abandons the change if the source node is gone or the current scene changed
				// during the delay; prepare runs only when those checks pass.
				if (!GodotObject.IsInstanceValid(from) || !from.IsInsideTree()
						|| !ReferenceEquals(tree.CurrentScene, ownerScene) || !prepare())
				{
					if (GodotObject.IsInstanceValid(curtain))
						curtain.QueueFree();
					if (timesFlightLoad)
						FrontendHost.Current?.CancelFlightLoad();
					return;
				}
			}
			catch (Exception exception)
			{
				if (GodotObject.IsInstanceValid(curtain))
					curtain.QueueFree();
				if (timesFlightLoad)
					FrontendHost.Current?.CancelFlightLoad();
				GD.PushError($"Scene change preparation failed: {exception}");
				return;
			}
			SwapAfterPresent(tree, curtain, () => tree.ChangeSceneToFile(scenePath), accepted);
		};
	}

	/// <summary>Curtain over the current scene for an in-process world swap.</summary>
	public static void Show(Node from, string detail = null)
	{
		Node scene = from.GetTree().CurrentScene;
		if (scene == null)
		{
			return;
		}
		// Parented to the current scene, so this curtain is freed along with it.
		Create(scene, detail);
	}

	/// <summary>Presents a curtain with no swap, for a cold boot before the first scene.</summary>
	public static CanvasLayer Hold(Node from, string detail = null)
		=> Create(from.GetTree().Root, detail);

	/// <summary>
	/// Releases a curtain after the next GPU render pass actually completes. The caller has
	/// already paid the synchronous scene cost while the curtain was visible.
	/// </summary>
	public static void Release(CanvasLayer curtain)
		=> ReleaseAfterFirstRenderedFrame(curtain);

	static void SwapAfterPresent(SceneTree tree, CanvasLayer curtain, Func<Error> swap,
			Action accepted = null)
	{
		// Godot 4.4 has no scene-changed signal: the tree's change is taken as the swap once the
		// current scene is a new one.
		Node before = tree.CurrentScene;
		void Swapped()
		{
			if (tree.CurrentScene == null || ReferenceEquals(tree.CurrentScene, before))
				return;
			tree.TreeChanged -= Swapped;
			ReleaseAfterFirstRenderedFrame(curtain);
		}

		// Subscribed before swap runs so the change is caught; removed again on failure so a later
		// scene change cannot release this curtain.
		tree.TreeChanged += Swapped;
		Error error = swap();
		if (error == Error.Ok)
		{
			accepted?.Invoke();
			return;
		}
		tree.TreeChanged -= Swapped;
		if (GodotObject.IsInstanceValid(curtain))
			curtain.QueueFree();
		GD.PushError($"Scene change failed: {error}");
	}

	static async void ReleaseAfterFirstRenderedFrame(CanvasLayer curtain)
	{
		if (!GodotObject.IsInstanceValid(curtain))
			return;
		// Waits for a drawn frame so the new scene is on screen before the cover goes; the curtain
		// may be freed during the wait, hence the second check.
		await curtain.ToSignal(RenderingServer.Singleton, RenderingServer.SignalName.FramePostDraw);
		if (GodotObject.IsInstanceValid(curtain))
			curtain.QueueFree();
	}

	internal static int ActiveCount
	{
		get
		{
			// Drops freed or queued layers first, so the count covers only live curtains.
			Active.RemoveAll(layer =>
				!GodotObject.IsInstanceValid(layer) || layer.IsQueuedForDeletion());
			return Active.Count;
		}
	}

	internal static void SetActiveVisible(bool visible)
	{
		// Iterates backward so RemoveAt does not skip an entry.
		for (int i = Active.Count - 1; i >= 0; i--)
		{
			CanvasLayer layer = Active[i];
			if (!GodotObject.IsInstanceValid(layer))
			{
				Active.RemoveAt(i);
				continue;
			}
			if (layer.Visible != visible)
				layer.Visible = visible;
		}
	}

	static CanvasLayer Create(Node host, string detail, string scenePath = null)
	{
		SwipeBack.HoldBeforeCurtain(host);
		// Layer 200 draws above lower-numbered layers; Always keeps the curtain working while the
		// tree is paused.
		var layer = new CanvasLayer { Layer = 200, ProcessMode = Node.ProcessModeEnum.Always };
		host.AddChild(layer);
		Active.Add(layer);
		SwipeBack.CurtainShown(scenePath);

		// Stop swallows mouse input meant for the scene underneath; the centered content uses
		// Ignore so it does not take those events itself.
		var canvas = new ColorRect { MouseFilter = Control.MouseFilterEnum.Stop };
		UiThemeBinding.SetUiColor(canvas, AppTheme.Canvas);
		canvas.SetAnchorsAndOffsetsPreset(Control.LayoutPreset.FullRect);
		layer.AddChild(canvas);

		var center = new CenterContainer { MouseFilter = Control.MouseFilterEnum.Ignore };
		center.SetAnchorsAndOffsetsPreset(Control.LayoutPreset.FullRect);
		layer.AddChild(center);

		center.AddChild(CreateStatusContent(detail));
		return layer;
	}

	/// <summary>The loading label, accent rule and optional detail.</summary>
	public static VBoxContainer CreateStatusContent(string detail)
	{
		var box = new VBoxContainer { MouseFilter = Control.MouseFilterEnum.Ignore };
		box.AddThemeConstantOverride("separation", Mathf.RoundToInt(AppTheme.S(8f)));

		var label = UiKit.MonoLabel(Loc.T("LOADING"), 26, AppTheme.TextPrimary);
		label.HorizontalAlignment = HorizontalAlignment.Center;
		box.AddChild(label);

		box.AddChild(UiKit.AccentRule(0.5f));

		if (!string.IsNullOrEmpty(detail))
		{
			var detailLabel = UiKit.MonoLabel(detail, 16, AppTheme.TextSecondary);
			detailLabel.HorizontalAlignment = HorizontalAlignment.Center;
			box.AddChild(detailLabel);
		}

		return box;
	}
}
