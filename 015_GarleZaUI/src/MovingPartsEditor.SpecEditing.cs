using System;
using System.Collections.Generic;
using System.Linq;
using GarleZa.Core.Maths;
using GarleZa.Core.Rocket.Parts;
using static GarleZa.Loc;

namespace GarleZa.UI;

/// <summary>
/// Timeline editor for a deployable silhouette.
/// </summary>
public partial class MovingPartsEditor : Godot.Control
{
	internal void OpenTemplatePicker()
	{
		var modal = UiModal.Open(this, T("Start from a template"), 640, true, 0.86f, null, 0.86f);
		modal.Content.AddChild(UiKit.BodyLabel(
			T("Gives this part a working animation to change. It replaces the pictures and animation the part has now; Undo brings them back."),
			11, AppTheme.TextSecondary));
		modal.Content.AddChild(UiKit.SectionLabel(T("MECHANISMS")));
		foreach (var t in AnimationTemplates.StartingPoints)
		{
			var id = t.Id;
			modal.Content.AddChild(UiKit.DetailActionRow(
				TemplateIcon(id), T(t.Title), T(t.Detail),
				() => { modal.Close(); ApplyTemplate(AnimationTemplates.Build(
					id, _def.Width, _def.Height)); }));
		}
		modal.Content.AddChild(UiKit.SectionLabel(T("FROM A GAME PART")));
		var thumbs = new List<(PartThumbnail View, PartDef Part)>();
		foreach (var p in PartCatalog.StockAll)
		{
			if (!AnimationTemplates.IsAnimated(p)) continue;
			// Ids ending in "_half" are left out of the list.
			if (p.Id.EndsWith("_half", StringComparison.Ordinal)) continue;
			var source = p;
			var plan = source.Deploy;
			var details = string.Join(" · ", new[]
			{
				plan.HasMotion      ? T("opens and closes")        : null,
				plan.HasLoops        ? T("moves while running")  : null,
				P(plan.Pieces.Count, "{0} picture", "{0} pictures"),
			}.Where(x => x != null));
			var thumb = new PartThumbnail { CustomMinimumSize = AppTheme.Size(44, 44) };
			modal.Content.AddChild(UiKit.DetailActionRow(
				"", T(source.Name), details,
				() => { modal.Close(); ApplyTemplate(AnimationTemplates.FitToPart(
					source.Deploy, source.Width, source.Height, _def.Width, _def.Height)); },
				leading: thumb));
			thumbs.Add((thumb, source));
		}
		// The callable is deferred, so it runs after every row has been added; it shows the
		// thumbnail at index next and advances it.
		var next = 0;
		Godot.Callable.From(() => { if (next < thumbs.Count) { thumbs[next].View.Part = thumbs[next].Part; next++; } })
			.CallDeferred();
	}

	/// <summary>
	/// Test support: opens the template menu.
	/// </summary>
	public void DevOpenTemplatePicker()
	{
		OpenTemplatePicker();
	}

	internal void DevApplyTemplate(string id)
	{
		ApplyTemplate(AnimationTemplates.Build(id, _def.Width, _def.Height));
	}

	private static string TemplateIcon(string id)
	{
		return id switch
		{
			"piston"      => LucideIcons.MoveVertical,
			"propeller"   => LucideIcons.Fan,
			"rotor"       => LucideIcons.RotateCw,
			"hinged-arm"  => LucideIcons.FlipVertical,
			"beacon"      => LucideIcons.Lightbulb,
			_             => LucideIcons.Layers,
		};
	}

	internal PieceMotionRig? PreviewRig { get; private set; }
	internal bool Playing { get; private set; }

	public static MovingPartsEditor Open(Godot.Node parent, PartDef def, Action<DeployableSpec?> onSave,
		MovingPartsEditorAssets? assets = null)
	{
		var ed = Godot.GD.Load<Godot.PackedScene>(ScenePath).Instantiate<MovingPartsEditor>(Godot.PackedScene.GenEditState.Disabled);
		ed.Init(def, onSave, assets);
		parent.AddChild(ed);
		return ed;
	}

	private void Init(PartDef def, Action<DeployableSpec?> onSave, MovingPartsEditorAssets? assets)
	{
		_def = def;
		_onSave = onSave;
		Assets = assets ?? new MovingPartsEditorAssets();
		if (def.Deploy is { } d)
		{
			LoadSpec(d);
		}
		// Runs even without a saved animation, so the active key, preview time and selection are
		// always set.
		SettleAfterLoad();
	}

	/// <summary>
	/// Reads a saved animation into the editor. Every setting goes through
	/// here once.
	/// </summary>
	private void LoadSpec(DeployableSpec d)
	{
		DeploySeconds = d.DeploySeconds;
		DeployEnabled = d.HasMotion;
		SolidBody = d.SolidBody;
		// Records whether the saved data had an opening; SetDeployEnabled keeps that data's body
		// choice instead of forcing a solid body.
		_loadedOpening = d.HasMotion;
		// Keep the referenced-only part of the source timeline. Every normal
		// key is rebuilt from the model that will actually be saved.
		_checkpoints.AddRange(d.EditorCheckpoints);
		// Key times must be known before pictures and mass travel are sampled at them.
		CollectKeyTimes(d);
		foreach (var p in d.Pieces) Pieces.Add(EditablePiece.FromSpec(p, d.Collision, KeyTimes));
		// One travel entry per key, each measured from the closed pose, so entry 0 is always zero.
		if (d.CentreOfMassTravel.HasValue)
			ComTravel = [.. KeyTimes.Select(t => TravelAt(d.CentreOfMassTravel.Value, t))];
	}

	/// <summary>
	/// A serialized animation has two normal keys: opening (0) and deployed (1).
	/// A fixed part is the same thing. Loading starts closed; an authored
	/// opening starts deployed like any other saved part.
	/// </summary>
	private void SettleAfterLoad()
	{
		// Keeps the duration at least one second, so turning motion back on never starts with a
		// zero-length opening.
		if (!DeployEnabled) DeploySeconds = Math.Max(DeploySeconds, 1);
		ActiveKey = DeployEnabled ? KeyTimes.Count - 1 : 0;
		PreviewT = KeyTimes[ActiveKey];
		SelectedPiece = Pieces.Count > 0 ? 0 : -1;
	}

	/// <summary>
	/// Applies a template's animation, replacing what the part has now. Undoable.
	/// </summary>
	internal void ApplyTemplate(DeployableSpec spec)
	{
		// Finishes any open edit and closes the undo burst before the snapshot, so Undo returns to
		// the pose as it was just before the template, not partway through an earlier drag.
		CommitPendingEdits();
		EndUndoBurst();
		PushUndo();
		SetPlaying(false);
		Pieces.Clear();
		KeyTimes.Clear();
		// LoadSpec and CollectKeyTimes only add to these collections, so every one is reset first;
		// otherwise the old part's keys and pictures would mix with the template's.
		KeyTimes.AddRange([0, 1]);
		_checkpoints.Clear();
		ComTravel = null;
		DeployEnabled = false;
		SolidBody = false;
		DeploySeconds = 1;
		LoadSpec(spec);
		SettleAfterLoad();
		RefreshAll();
		// Only templates with motion start playing, so the user sees them move right away.
		if (DeployEnabled)
			TogglePlay();
	}

	private static Vec2D TravelAt(DeployableLerpVec2 track, double t)
	{
		// Travel is relative to the start: At(0) = (1, 2) and At(t) = (4, 6) give (3, 4).
		var a = track.At(t);
		var z = track.At(0);
		return new Vec2D(a.X - z.X, a.Y - z.Y);
	}

	private void CollectKeyTimes(DeployableSpec spec)
	{
		foreach (var k in spec.EditorCheckpoints) AddKeyframe(k);
		foreach (var p in spec.Pieces)
		{
			// Picture keys are stored in the picture's own timing window and are converted to the
			// whole timeline here; mass keys below are already on the whole timeline.
			var rt = p.RotationRad?.Mids; if (rt != null) foreach (var k in rt) AddKeyframe(EditablePiece.GlobalKeyTime(p, k.At));
			var sc = p.Scale?.Mids;       if (sc != null) foreach (var k in sc) AddKeyframe(EditablePiece.GlobalKeyTime(p, k.At));
			var tr = p.Translate?.Mids;   if (tr != null) foreach (var k in tr) AddKeyframe(EditablePiece.GlobalKeyTime(p, k.At));
		}
		var com = spec.CentreOfMassTravel?.Mids; if (com != null) foreach (var k in com) AddKeyframe(k.At);
		KeyTimes.Sort();
	}

	internal PartDef Def => _def;
	internal EditablePiece? Selected => SelectedPiece >= 0 && SelectedPiece < Pieces.Count ? Pieces[SelectedPiece] : null;

	internal string ActiveKeyLabel() => ActiveKeyLabel(ActiveKey);

	internal string ActiveKeyLabel(int key)
	{
		if (key <= 0) return T("CLOSED");
		// Inner keys show as a percentage: 0.25 gives "POINT 25%".
		return key < KeyTimes.Count - 1
			? F("POINT {0:0}%", KeyTimes[key] * 100)
			: T("OPEN");
	}

	/// <summary>Moves the preview to a saved point and shows that pose.</summary>
	internal void SetActiveKey(int key)
	{
		CommitPendingEdits();
		EndUndoBurst();
		// The pose is captured before ActiveKey changes, so edits at the old key are stored at
		// that key.
		foreach (var p in Pieces) p.CaptureMotion(KeyTimes);
		ActiveKey = Godot.Mathf.Clamp(key, 0, KeyTimes.Count - 1);
		SetPlaying(false);
		PreviewT = KeyTimes[ActiveKey];
		RefreshAll();
	}

	/// <summary>
	/// Moves the preview without changing the saved pose. Used while dragging
	/// the timeline; the saved model is read back only when the drag ends.
	/// </summary>
	internal void ScrubPreview(double t)
	{
		SetPlaying(false);
		PreviewT = Math.Clamp(t, 0, 1);
		RedrawViews();
	}

	/// <summary>
	/// Test-support: creates a normal checkpoint at the requested point.
	/// </summary>
	internal void DevAddCheckpointAt(double t)
	{
		if (!DeployEnabled) SetDeployEnabled(true);
		ScrubPreview(t);
		AddCheckpointAtPreview();
	}

	/// <summary>Creates a checkpoint at the current point.</summary>
	internal void AddCheckpointAtPreview()
	{
		// The new point never lands on the closed or open ends, and it may not sit within
		// MinKeyGap of an existing key.
		var bounded = Math.Clamp(PreviewT, MinKeyGap, 0.98);
		foreach (var key in KeyTimes)
			if (Math.Abs(key - bounded) < MinKeyGap)
			{
				Flash(T("There is already a point here. Drag the slider to where the new point should go."));
				return;
			}
		PushUndo();
		// Starts at 1 so the closed key stays first; bounded is below 1, so the open key stays
		// last.
		var at = 1;
		while (at < KeyTimes.Count && KeyTimes[at] < bounded) at++;
		foreach (var p in Pieces) p.CaptureMotion(KeyTimes);
		// Read before the insert, because BuildComTravel returns null once ComTravel and KeyTimes
		// differ in length.
		var addedMass = ComTravel == null ? (Vec2D?)null : ComTravelAt(bounded);
		KeyTimes.Insert(at, bounded);
		_checkpoints.Add(bounded);
		if (ComTravel != null) ComTravel.Insert(at, addedMass!.Value);
		foreach (var p in Pieces) p.Resample(KeyTimes);
		SetActiveKey(at);
	}

	/// <summary>Removes the current checkpoint.</summary>
	internal void RemoveActiveCheckpoint()
	{
		// The closed and open ends are never removed.
		if (ActiveKey <= 0 || ActiveKey >= KeyTimes.Count - 1)
			return;
		PushUndo();
		var removingAt = ActiveKey;
		var time = KeyTimes[removingAt];
		foreach (var p in Pieces)
		{
			p.CaptureMotion(KeyTimes);
			p.ChangeCheckpoint(time, null);
		}
		KeyTimes.RemoveAt(removingAt); ComTravel?.RemoveAt(removingAt);
		// Matched with a tolerance, because key times are doubles that may differ slightly after
		// moves.
		_checkpoints.RemoveAll(k => Math.Abs(k - time) < KeyTimeTolerance);
		foreach (var p in Pieces) p.Resample(KeyTimes);
		// Selects the key that took the removed one's place, or the open key if the last inner key
		// was removed.
		SetActiveKey(Math.Min(removingAt, KeyTimes.Count - 1));
	}

	/// <summary>Moves a checkpoint without letting it cross its neighbours.</summary>
	internal void MoveCheckpoint(int key, double t)
	{
		if (key <= 0 || key >= KeyTimes.Count - 1)
			return;
		var min = KeyTimes[key - 1] + MinKeyGap;
		var max = KeyTimes[key + 1] - MinKeyGap;
		// The neighbours are too close for any position that keeps MinKeyGap on both sides.
		if (max < min)
			return;
		t = Math.Clamp(t, min, max);
		foreach (var p in Pieces) p.CaptureMotion(KeyTimes);
		// Every picture is checked before any is changed, so a refusal leaves no picture
		// half-moved.
		if (Pieces.Any(p => !p.CanMoveCheckpoint(KeyTimes[key], t)))
		{
			Flash(T("Keep the point inside its picture's motion window, or adjust its timing."));
			return;
		}
		foreach (var p in Pieces) p.ChangeCheckpoint(KeyTimes[key], t);
		// Matched against the old time, so this must run before KeyTimes[key] is overwritten.
		for (var i = 0; i < _checkpoints.Count; i++)
			if (Math.Abs(_checkpoints[i] - KeyTimes[key]) < KeyTimeTolerance)
				_checkpoints[i] = t;
		KeyTimes[key] = t;
		foreach (var p in Pieces) p.Resample(KeyTimes);
		if (ActiveKey == key)
			PreviewT = KeyTimes[key];
		MarkDirty();
		RefreshStatus();
		RedrawViews();
	}

	/// <summary>Changes one picture's animation timing and updates every key.</summary>
	internal void ChangePieceTiming(EditablePiece piece, DeployableEasing easing, double delay, double duration)
	{
		PushUndo();
		foreach (var p in Pieces)
			p.CaptureMotion(KeyTimes);
		piece.SetTiming(KeyTimes, easing, delay, duration);
		// The spec and mass route are built before KeyTimes is cleared; BuildComTravel needs one
		// travel entry per key. Keys are then rebuilt because new timing moves the picture's keys
		// on the whole timeline.
		var withUpdatedPieces = BuildSpec();
		var updatedMass = ComTravel == null ? null : BuildComTravel();
		KeyTimes.Clear();
		KeyTimes.AddRange([0, 1]);
		CollectKeyTimes(withUpdatedPieces);
		foreach (var p in Pieces) p.Resample(KeyTimes);
		if (updatedMass.HasValue)
			ComTravel = [.. KeyTimes.Select(k => TravelAt(updatedMass.Value, k))];
		// The active key becomes the one nearest the current preview time.
		ActiveKey = Enumerable.Range(0, KeyTimes.Count).MinBy(i => Math.Abs(KeyTimes[i] - PreviewT));
		RefreshStatus();
		RedrawViews();
	}

	internal void ReportUnsupportedPose() => Flash(
		T("Pose this picture before its overshoot, or adjust its easing."));

	// ===== checkpoints and options =================================

	/// <summary>
	/// When off, the part stays in this closed pose. The timeline clears; when
	/// turned back on, the part is fully deployed.
	/// </summary>
	internal void SetDeployEnabled(bool on)
	{
		if (DeployEnabled == on)
			return;
		PushUndo();
		DeployEnabled = on;
		if (!on)
		{
			foreach (var p in Pieces)
				p.ClearDeploy();
			KeyTimes.Clear();
			KeyTimes.AddRange([0, 1]);
			_checkpoints.Clear();
			ComTravel = null;
			foreach (var p in Pieces)
				p.EnsurePoseCount(2);
			ActiveKey = 0;
			PreviewT = 0;
			SetPlaying(false);
		}
		else
		{
			// Enabling is the moving-part promise: close the box at launch, then
			// open to the normal deployed silhouette. Loaded data keeps its body.
			if (!_loadedOpening)
				SolidBody = true;
			ActiveKey = KeyTimes.Count - 1;
			PreviewT = 1;
		}
		RefreshAll();
	}

	internal void SetSolidBody(bool on)
	{
		if (SolidBody == on)
			return;
		PushUndo();
		SolidBody = on;
		// An editor-only choice has no runtime value: opening the editor alone
		// must not record "collision from the start" over an unset part.
		_loadedOpening = true;
		RefreshAll();
	}

	/// <summary>Where the part's share of the rocket mass sits now.</summary>
	internal Vec2D ComTravelAt(double t)
	{
		if (ComTravel != null)
			return TravelAt(BuildComTravel()!.Value, t);
		var spec = BuildSpec();
		return spec != null ? DeployableMassTravel.At(spec, t) : Vec2D.Zero;
	}

	internal void SetComTravelAtActiveKey(Vec2D travel) =>
		SetComTravelAt(ActiveKey, travel);

	internal void SetComTravelAt(int key, Vec2D travel)
	{
		// Key 0 is excluded because travel at the closed pose is always zero.
		if (key <= 0 || key >= KeyTimes.Count) return;
		EnsureComTravel();
		ComTravel![key] = travel;
	}

	/// <summary>
	/// Starts drawing the mass route from where it is now. Without this the
	/// first change would rewrite every key from zero, throwing away the path
	/// the editor was already showing.
	/// </summary>
	internal void EnsureComTravel()
	{
		if (ComTravel != null)
			return;
		var spec = BuildSpec();
		ComTravel = [.. KeyTimes.Select(t => spec == null ? Vec2D.Zero : DeployableMassTravel.At(spec, t))];
		// BuildComTravel always starts from zero, so the first entry is kept at zero to match.
		ComTravel[0] = Vec2D.Zero;
	}

	internal void ResetComTravel()
	{
		PushUndo();
		ComTravel = null;
		RefreshAll();
	}

	private DeployableLerpVec2? BuildComTravel()
	{
		if (ComTravel == null || ComTravel.Count != KeyTimes.Count)
			return null;
		var n = KeyTimes.Count;
		// Keys [0, 0.5, 1] with travel [0, a, b] give a route from zero to b with one middle key a
		// at 0.5.
		return new DeployableLerpVec2(Vec2D.Zero, ComTravel[n - 1])
		{
			Mids = n <= 2 ? null : [.. Enumerable.Range(1, n - 2).Select(i => new DeployableVec2Key(KeyTimes[i], ComTravel[i]))]
		};
	}

	// ===== pictures ================================================

	/// <summary>Adds a new fixed part picture at the center of the part.</summary>
	internal void AddPiece(string texture)
	{
		PushUndo();
		var id = UniqueId(PieceBaseName(texture));
		// Keep the picture's proportions in the part.
		var w = Math.Max(0.01, _def.Width * 0.5);
		var h = Math.Max(0.01, _def.Height * 0.5);
		var tex = Assets.ResolveTexture?.Invoke(texture);
		if (tex != null && tex.GetWidth() > 0 && tex.GetHeight() > 0)
		{
			var aspect = (double)tex.GetWidth() / tex.GetHeight();
			if (aspect > w / h) h = Math.Max(0.01, w / aspect);
			else w = Math.Max(0.01, h * aspect);
		}
		var p = new EditablePiece
		{
			Id = id,
			Texture = texture,
			BaseRect = new PartLocalRect(-w * 0.5, -h * 0.5, w, h),
		};
		// A new picture needs one pose per key before its motion can be captured.
		p.EnsurePoseCount(KeyTimes.Count);
		p.CaptureMotion(KeyTimes);
		Pieces.Add(p);
		SelectedPiece = Pieces.Count - 1;
		RefreshAll();
	}

	/// <summary>
	/// A picture's file name as a part name: lower case, letters, digits and
	/// underscores.
	/// </summary>
	private static string PieceBaseName(string texture)
	{
		var name = texture;
		var slash = name.LastIndexOf('/');
		if (slash >= 0) name = name[(slash + 1)..];
		var dot = name.LastIndexOf('.');
		if (dot > 0) name = name[..dot];
		var cleaned = new string(name.ToLowerInvariant()
			.Select(c => c is (>= 'a' and <= 'z') or (>= '0' and <= '9') ? c : '_').ToArray()).Trim('_');
		return cleaned.Length == 0 ? "picture" : cleaned;
	}

	/// <summary>A name the part does not already use.</summary>
	private string UniqueId(string basePrefix)
	{
		if (Pieces.All(p => p.Id != basePrefix)) return basePrefix;
		var n = 2;
		string candidate;
		// If "door" is taken, it tries "door2", then "door3", and so on.
		do { candidate = $"{basePrefix}{n++}"; } while (Pieces.Any(p => p.Id == candidate));
		return candidate;
	}

	/// <summary>Copies a picture with its shape and motion; undoable.</summary>
	internal void DuplicatePiece(int idx)
	{
		if (idx < 0 || idx >= Pieces.Count)
			return;
		PushUndo();
		var copy = Pieces[idx].Clone();
		copy.Id = UniqueId(Pieces[idx].Id);
		// Offset the copy so it does not sit exactly on top of the original.
		var r = copy.BaseRect;
		var nudge = PartEditSnap.NudgeFor(Math.Min(r.W, r.H));
		copy.BaseRect = new PartLocalRect(r.X + nudge, r.Y + nudge, r.W, r.H);
		// The pivot moves with the rectangle, so the copy turns about the same point on itself.
		if (copy.Pivot is { } pivot)
			copy.Pivot = new Vec2D(pivot.X + nudge, pivot.Y + nudge);
		Pieces.Insert(idx + 1, copy);
		SelectedPiece = idx + 1;
		RefreshAll();
	}

	/// <summary>Removes a picture from the part (undoable).</summary>
	internal void DeletePiece(int idx)
	{
		if (idx < 0 || idx >= Pieces.Count)
			return;
		PushUndo();
		var removed = Pieces[idx].Id;
		Pieces.RemoveAt(idx);
		// Pictures that were attached to this one become root pictures again.
		foreach (var p in Pieces)
			if (p.AttachTo == removed)
				p.AttachTo = null;
		// Becomes -1 when the last picture is removed.
		SelectedPiece = Godot.Mathf.Clamp(SelectedPiece, -1, Pieces.Count - 1);
		RefreshAll();
	}

	/// <summary>Moves a picture up or down in the draw order (undoable).</summary>
	internal void MovePiece(int idx, int dir)
	{
		var to = idx + dir;
		if (idx < 0 || to < 0 || to >= Pieces.Count)
			return;
		PushUndo();
		(Pieces[idx], Pieces[to]) = (Pieces[to], Pieces[idx]);
		// The selection follows the picture that moved.
		if (SelectedPiece == idx)
			SelectedPiece = to;
		else if (SelectedPiece == to)
			SelectedPiece = idx;
		RefreshAll();
	}

	internal void SelectPiece(int idx)
	{
		if (idx == SelectedPiece)
			return;
		// Handing Undo to the new picture must not merge into the one above.
		CommitPendingEdits();
		EndUndoBurst();
		SelectedPiece = idx;
		RefreshAll();
	}

	/// <summary>
	/// Changes a picture's name. Returns false if the name is empty or already
	/// used; references from other pictures are updated.
	/// </summary>
	internal bool RenamePiece(EditablePiece piece, string name)
	{
		name = name.Trim();
		// ReferenceEquals lets a picture keep its own name without counting as a clash.
		if (name.Length == 0 || Pieces.Any(p => !ReferenceEquals(p, piece) && p.Id == name))
			return false;
		PushUndo();
		// Attachments are matched on the old name, so they are updated before piece.Id changes.
		foreach (var p in Pieces)
			if (p.AttachTo == piece.Id)
				p.AttachTo = name;
		piece.Id = name;
		RebuildPieceList();
		RedrawViews();
		return true;
	}

	/// <summary>Test-support: opens the motion picker for the selected picture.</summary>
	public void DevOpenMotionPicker()
	{
		if (Selected is { } p) OpenMotionPicker(p);
	}

	/// <summary>Test-support: opens the picture picker.</summary>
	public void DevOpenPicturePicker()
	{
		OpenPicturePicker(_ => { });
	}

	/// <summary>Test-support: chooses a picture by its name.</summary>
	internal void DevSelect(string id)
	{
		var i = Pieces.FindIndex(p => p.Id == id);
		if (i >= 0)
			SelectedPiece = i;
		RefreshAll();
	}
}
