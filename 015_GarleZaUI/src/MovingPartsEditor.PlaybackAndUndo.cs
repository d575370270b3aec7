using Godot;
using System;
using System.Collections.Generic;
using System.Linq;
using GarleZa.Core.Maths;
using GarleZa.Core.Rocket.Parts;
using GarleZa.Engine.Audio;

namespace GarleZa.UI;

public partial class MovingPartsEditor : Control
{
    /// <summary>Arrow key nudge for the selected piece. Plain arrows move one snap step (or the
    /// grid's finest spacing when snap is free); shift moves five times that. With the pivot key
    /// active, animation off or an attached piece, the base rect and its pivot shift together;
    /// at a later key the pose at the active key is translated instead, when the piece can pose there.</summary>
    private void NudgeSelected(Key key, bool coarse)
    {
        var piece = Selected;
        // COARSE is exactly 5x the current snap: nudge follows the snap control.
        double step = PartEditSnap.GridSpacing(SnapStepMetres) * (coarse ? 5.0 : 1.0);
        Vec2D delta = key switch
        {
            Key.Left => new Vec2D(-step, 0),
            Key.Right => new Vec2D(step, 0),
            Key.Up => new Vec2D(0, -step),
            _ => new Vec2D(0, step),
        };
        PushUndoFor(key);
        // Only a later key in an animated part, on an unattached piece, edits a pose; all other
        // cases fall to the base rect below.
        if (DeployEnabled && ActiveKey != 0 && piece.AttachTo is null)
        {
            // Keyframe context: translate the pose at the active key, the same thing a drag does.
            if (piece.CanPoseAt(KeyTimes[ActiveKey]))
            {
                // Grows the pose list to the key count before PoseAt reads the active index.
                piece.EnsurePoseCount(KeyTimes.Count);
                var cur = piece.PoseAt(ActiveKey);
                piece.SetPose(ActiveKey, cur with
                {
                    Translate = new Vec2D(cur.Translate.X + delta.X, cur.Translate.Y + delta.Y),
                });
            }
        }
        else
        {
            // Pivot key, animation off or an attached piece: shift the base rect and its pivot.
            var r = piece.BaseRect;
            piece.BaseRect = new PartLocalRect(r.X + delta.X, r.Y + delta.Y, r.W, r.H);
            // A piece without a pivot only has its rect moved.
            if (piece.Pivot is { } pv)
            {
                piece.Pivot = new Vec2D(pv.X + delta.X, pv.Y + delta.Y);
            }
        }
        RebuildInspector();
        RedrawViews();
    }

    /// <summary>The canvas shows the selection, so a canvas hit-test must refresh the inspector,
    /// not just the list.</summary>
    internal void SelectionChangedFromCanvas()
    {
        // Pending field edits and the current undo burst close before the selection view is
        // refreshed.
        CommitPendingEdits();
        EndUndoBurst();
        RefreshAll();
    }

    /// <summary>Play/pause the animation preview: the motion cycles between the key 0 base and the curves.</summary>
    internal void TogglePlay()
    {
        SetPlaying(!Playing);
    }

    /// <summary>Start or stop the animation preview explicitly (the scrub bar pauses on grab).</summary>
    internal void SetPlaying(bool playing)
    {
        // Repeated calls with the same state skip the button update and redraw.
        if (Playing == playing)
        {
            return;
        }
        Playing = playing;
        // Starting from the end restarts forward from 0 instead of resuming on the way back.
        if (playing && PreviewT >= 1.0)
        {
            PreviewT = 0;
            _playDir = 1;
        }
        UpdatePlayButton();
        RedrawViews();
    }

    public override void _Process(double delta)
    {
        if (Playing)
        {
            double seconds = Math.Max(0.1, DeploySeconds);
            // PreviewT ping-pongs across 0..1, one direction per DeploySeconds; e.g. 2 s at a
            // 0.016 s frame moves 0.008 per frame. The 0.1 s floor keeps zero or negative
            // durations from dividing by zero or reversing.
            PreviewT += _playDir * delta / seconds;
            if (PreviewT >= 1.0)
            {
                PreviewT = 1.0;
                _playDir = -1;
            }
            else if (PreviewT <= 0)
            {
                PreviewT = 0;
                _playDir = 1;
            }
            RedrawViews();
        }
        // The preview rig also advances while the part is only being looked at.
        AdvancePreviewRig(delta);
        TickFlash(delta);
        // The list rebuild waits for the pointer to be released, so it doesn't happen mid-drag.
        if (_listRebuildDeferred && !PointerHeld)
        {
            RebuildPieceList();
        }
    }

    /// <summary>Steps the shared per-piece rig for the in-editor preview; drops the rig while live
    /// preview is off or no piece has any motion.</summary>
    private void AdvancePreviewRig(double delta)
    {
        // The rig is dropped and the canvas redrawn once, not every frame, when nothing can move.
        if (!LivePreview || Pieces.All(p => p.Motions.Count == 0))
        {
            if (PreviewRig is not null)
            {
                PreviewRig = null;
                _canvas?.QueueRedraw();
            }
            return;
        }
        // The driver inputs mirror the ones the game fills in at runtime; the throttle and
        // actuation synthesis below stays editor-only.
        var spec = CurrentSpec();
        if (spec is null)
        {
            return;
        }
        // One rig lives across frames and is rebound to the cached spec, which only changes after
        // Touch.
        if (PreviewRig is null)
        {
            PreviewRig = new PieceMotionRig(spec);
        }
        else
        {
            PreviewRig.Bind(spec);
        }
        int before = PreviewRig.Version;
        // The angle wraps at a full turn, so it stays bounded over a long session instead of
        // growing without limit.
        _previewWheelSpin = (_previewWheelSpin + delta * PreviewWheelRadPerSec) % (2.0 * Math.PI);
        // The preview's one steering angle turns both the gimbal and the fins.
        var inputs = new PieceMotionInputs(
            EngineFiring: PreviewEngine && PreviewThrottle > 0,
            Throttle: PreviewThrottle,
            DeployFraction: PreviewT,
            Powered: PreviewPowered,
            GimbalAngle: PreviewGimbal,
            ControlDeflection: PreviewGimbal,
            WheelSpin: _previewWheelSpin);
        PreviewRig.Advance(ref inputs, delta);
        // Redraw only when the rig reports a changed state.
        if (PreviewRig.Version != before)
        {
            _canvas?.QueueRedraw();
        }
    }

    /// <summary>Snapshot of the editable state. Pieces are cloned so they don't alias the live ones.</summary>
    private UndoSnapshot Snapshot()
    {
        return new UndoSnapshot(
            [.. KeyTimes],
            [.. Pieces.Select(p => p.Clone())],
            [.. _checkpoints],
            DeployEnabled,
            ComTravel is null ? null : [.. ComTravel],
            DeploySeconds,
            SelectedPiece,
            SolidBody);
    }

    internal void PushUndo()
    {
        EndUndoBurst();
        _undo.Add(Snapshot());
        // Only the newest UndoDepth entries are kept; the oldest is dropped first.
        if (_undo.Count > UndoDepth)
        {
            _undo.RemoveAt(0);
        }
        // A fresh edit invalidates every redo entry.
        _redo.Clear();
        MarkDirty();
        UpdateUndoButtons();
    }

    internal void MarkDirty() => _dirty = true;

    internal void Undo() => Step(_undo, _redo);
    internal void Redo() => Step(_redo, _undo);

    private void Step(List<UndoSnapshot> from, List<UndoSnapshot> to)
    {
        if (from.Count == 0)
        {
            return;
        }
        EndUndoBurst();
        // The current state goes onto the opposite stack first, so undo and redo can each reverse
        // the other.
        to.Add(Snapshot());
        var snap = from[^1];
        from.RemoveAt(from.Count - 1);
        KeyTimes.Clear();
        KeyTimes.AddRange(snap.Times);
        _checkpoints.Clear();
        _checkpoints.AddRange(snap.Checkpoints);
        Pieces.Clear();
        // Cloned again so edits to the live pieces never alter the snapshot's copies.
        Pieces.AddRange(snap.Pieces.Select(p => p.Clone()));
        DeployEnabled = snap.DeployEnabled;
        ComTravel = snap.ComTravel is null ? null : [.. snap.ComTravel];
        DeploySeconds = snap.DeploySeconds;
        SolidBody = snap.SolidBody;
        // A snapshot index beyond the restored list falls back to the last piece; -1 survives the
        // clamp, and an empty list also yields -1.
        SelectedPiece = Mathf.Clamp(snap.Selected, -1, Pieces.Count - 1);
        // The restored key list may be shorter than the current one, so the active key is pulled
        // back into range before it indexes KeyTimes below.
        ActiveKey = Mathf.Clamp(ActiveKey, 0, KeyTimes.Count - 1);
        if (!DeployEnabled)
        {
            ActiveKey = 0;
        }
        SetPlaying(false);
        // Indexing requires at least one key time; the preview jumps to the restored active key's
        // time.
        PreviewT = KeyTimes[ActiveKey];
        // Any restore counts as an unapplied change, even one that returns to the opened state.
        _dirty = true;
        RefreshAll();
    }

    /// <summary>Releases keyboard focus first so a numeric field still being edited writes its
    /// pending value before the spec is assembled, undo snapshot or dirty check.</summary>
    private void CommitPendingEdits()
    {
        GetViewport()?.GuiReleaseFocus();
    }

    /// <summary>Builds and delivers the spec on Apply, then closes. An empty pieces list delivers
    /// a null spec.</summary>
    private void SaveAndClose()
    {
        CommitPendingEdits();
        UiAudio.Instance?.PlayClick();
        // Built fresh rather than taken from the CurrentSpec cache.
        _onSave.Invoke(BuildSpec());
        Close();
    }

    /// <summary>Asks before discarding an edit session that has unapplied changes. Everything the
    /// tool does lives on the part until Apply, so closing without saving throws it all away.</summary>
    private void RequestClose()
    {
        // Flushed before the dirty check so a half-typed field value counts as a change.
        CommitPendingEdits();
        if (!_dirty)
        {
            Close();
            return;
        }
        var confirm = UiModal.Open(this, Loc.T("Discard changes?"), 440);
        confirm.Content.AddChild(UiKit.BodyLabel(
            Loc.T("Your animation edits have not been applied to the part.")));
        confirm.AddAction(Loc.T("KEEP EDITING"), () => confirm.Close());
        confirm.AddAction(Loc.T("DISCARD"), () => { confirm.Close(); Close(); }, destructive: true);
        confirm.AddAction(Loc.T("APPLY"), () => { confirm.Close(); SaveAndClose(); }, primary: true);
    }

    /// <summary>Marks the built game-facing spec stale after any edit, so it is rebuilt once,
    /// not on every RedrawViews call.</summary>
    internal void Touch() => _modelVersion++;

    /// <summary>The game-facing spec for the current editor state, rebuilt at most once per edit
    /// (<see cref="Touch"/>).</summary>
    internal DeployableSpec? CurrentSpec()
    {
        // The version pair is unequal only after Touch; a null spec for an empty piece list is
        // cached the same way.
        if (_specVersion != _modelVersion)
        {
            _specCache = BuildSpec();
            _specVersion = _modelVersion;
        }
        return _specCache;
    }

    /// <summary>Builds the game-facing spec from the current editor state, or <c>null</c> when
    /// there are no pieces. Each piece becomes its own spec over the key times; collision
    /// polygons are kept only when one has at least three points.</summary>
    internal DeployableSpec? BuildSpec()
    {
        if (Pieces.Count == 0)
        {
            return null;
        }
        var pieces = new List<DeployablePieceSpec>(Pieces.Count);
        var collision = new List<DeployableCollisionSpec>();
        foreach (var piece in Pieces)
        {
            var built = piece.ToSpec(KeyTimes);
            if (!DeployEnabled)
            {
                // Animation switched off: the part stays deployable but stationary, so per-piece
                // motion and the COM travel are removed; geometry and colliders stay.
                built = new DeployablePieceSpec(built) { RotationRad = null, Scale = null, Translate = null };
            }
            pieces.Add(built);
            if (piece.HasCollision)
            {
                // A polygon shape needs an outline with at least three points; a polygon state
                // without one falls back to a rect. Other shapes pass through unchanged.
                bool polygonShape = piece.CollisionPolygons is { } polyList
                    && polyList.Any(poly => poly.Points.Count >= 3);
                collision.Add(new DeployableCollisionSpec
                {
                    Piece = piece.Id,
                    Shape = polygonShape
                        ? DeployableCollisionShape.Polygon
                        : piece.CollisionShape == DeployableCollisionShape.Polygon
                            ? DeployableCollisionShape.Rect
                            : piece.CollisionShape,
                    ThicknessMetres = piece.CollisionThickness,
                    Polygons = polygonShape ? piece.CollisionPolygons : null,
                });
            }
        }
        return new DeployableSpec
        {
            CentreOfMassTravel = DeployEnabled ? BuildComTravel() : null,
            // Animation-off forces the solid body off.
            SolidBody = DeployEnabled && SolidBody,
            DeploySeconds = DeploySeconds,
            // Checkpoints are dropped when there is no animation at all.
            EditorCheckpoints = DeployEnabled
                ? _checkpoints.OrderBy(c => c).ToArray()
                : Array.Empty<double>(),
            Pieces = pieces,
            Collision = collision,
        };
    }

    private void Close()
    {
        QueueFree();
    }

    /// <summary>The editor is a full-screen Control that opens from inside the build UI's CanvasLayer;
    /// lift it above that layer and register it as an input layer.</summary>
    public override void _EnterTree()
    {
        UiModal.LiftAsOverlay(this);
        UiModal.AddInputLayer(this);
    }

    /// <summary>Leaving the tree must release our input layer.</summary>
    public override void _ExitTree()
    {
        // Pairs with AddInputLayer in _EnterTree, so a freed editor leaves no input layer behind.
        UiModal.RemoveInputLayer(this);
    }

    /// <summary>Shortcuts: Esc closes, Ctrl+Z undoes (Ctrl+Shift+Z / Ctrl+Y redoes), Ctrl+D duplicates,
    /// Delete or Backspace removes the selected piece, arrow keys nudge it, Space plays.
    /// Delete, arrows and Space are skipped while typing in a field; everything is skipped while
    /// a modal or collider editor sits above.</summary>
    public override void _UnhandledInput(InputEvent @event)
    {
        // Key echoes are ignored, so holding an arrow nudges once per press.
        if (@event is not InputEventKey { Pressed: true, Echo: false } e)
        {
            return;
        }
        // Input is blocked only when the blocking modal is a child of this editor.
        if (UiModal.IsBlockingInput && GetChildren(false).OfType<UiModal>().Any())
        {
            return;
        }
        if (GetChildren(false).OfType<ColliderEditor>().Any())
        {
            return;
        }
        // Meta counts as Ctrl so Command shortcuts behave the same.
        bool ctrl = e.CtrlPressed || e.MetaPressed;
        // Esc closes like everywhere else, but asks before it throws edits away.
        if (e.Keycode == Key.Escape)
        {
            RequestClose();
            GetViewport().SetInputAsHandled();
            return;
        }
        if (ctrl && e.Keycode == Key.Z)
        {
            // Shift turns Ctrl+Z into redo; this branch runs before the Ctrl+Y check.
            if (e.ShiftPressed)
            {
                Redo();
            }
            else
            {
                Undo();
            }
            GetViewport().SetInputAsHandled();
            return;
        }
        if (ctrl && e.Keycode == Key.Y)
        {
            Redo();
            GetViewport().SetInputAsHandled();
            return;
        }
        if (ctrl && e.Keycode == Key.D && Selected is not null)
        {
            DuplicatePiece(SelectedPiece);
            GetViewport().SetInputAsHandled();
            return;
        }
        // Numeric fields keep their own text handling: Delete stays a character there.
        if ((e.Keycode == Key.Delete || e.Keycode == Key.Backspace) && Selected is not null
            && GetViewport().GuiGetFocusOwner() is not LineEdit)
        {
            DeletePiece(SelectedPiece);
            GetViewport().SetInputAsHandled();
            return;
        }
        if ((e.Keycode == Key.Left || e.Keycode == Key.Right || e.Keycode == Key.Up || e.Keycode == Key.Down)
            && Selected is not null && GetViewport().GuiGetFocusOwner() is not LineEdit)
        {
            NudgeSelected(e.Keycode, e.ShiftPressed);
            GetViewport().SetInputAsHandled();
            return;
        }
        // Space is ignored while animation is off, since there is nothing to preview.
        if (e.Keycode == Key.Space
            && GetViewport().GuiGetFocusOwner() is not LineEdit && DeployEnabled)
        {
            TogglePlay();
            GetViewport().SetInputAsHandled();
        }
    }
}
