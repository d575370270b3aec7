using System;
using System.Collections.Generic;
using Godot;
using GarleZa.Core.Bodies;
using GarleZa.Core.Maths;
using L = GarleZa.Loc;

namespace GarleZa.UI;

internal sealed partial class BodyStudioSceneController
{
    /// <summary>
    /// The header's undo and redo arrows are the studio's only shortcut to the open tab's own
    /// undo: the plumes bar owns its stack exactly as resources own theirs, so the arrows
    /// follow whichever tab the designer is on.
    /// </summary>
    private void RefreshHeaderHistoryButtons()
    {
        if (_headerUndoButton == null || !GodotObject.IsInstanceValid(_headerUndoButton))
        {
            return;
        }

        var history = TabHistory();
        // Both arrows hide on a groundless body and whenever the open tab has no history.
        var relevant = history != null && !EditingGroundless();
        if (_headerUndoButton.Visible != relevant)
        {
            _headerUndoButton.Visible = relevant;
        }

        if (_headerRedoButton.Visible != relevant)
        {
            _headerRedoButton.Visible = relevant;
        }

        _headerUndoButton.Disabled = !(history?.CanUndo ?? false);
        _headerRedoButton.Disabled = !(history?.CanRedo ?? false);
    }

    private void UndoTabEdit()
    {
        // The plumes branch returns first, so only one tab's history moves per press.
        if (OnPlumesTab)
        {
            UndoPlumeEdit();

            return;
        }

        if (OnResourcesTab)
        {
            UndoResourceEdit();
        }
    }

    private void RedoTabEdit()
    {
        if (OnPlumesTab)
        {
            RedoPlumeEdit();

            return;
        }

        if (OnResourcesTab)
        {
            RedoResourceEdit();
        }
    }

    /// <summary>
    /// Ctrl+Z / Ctrl+Shift+Z / Ctrl+Y on the plumes bar undo and redo its own edits.
    /// </summary>
    private bool HandlePlumeKeyInput(InputEvent @event)
    {
        // While a modal blocks input, the keys fall through unhandled.
        if (!OnPlumesTab || UiModal.IsBlockingInput)
        {
            return false;
        }

        // Echo repeats are ignored, so holding the keys undoes only once.
        if (@event is not InputEventKey key || !key.Pressed || key.Echo)
        {
            return false;
        }

        // Meta is accepted alongside Ctrl for Command-key layouts.
        if (!key.CtrlPressed && !key.MetaPressed)
        {
            return false;
        }

        // Plain Ctrl+Z undoes; Ctrl+Shift+Z and Ctrl+Y, with or without Shift, redo.
        if (key.Keycode == Key.Z && !key.ShiftPressed)
        {
            UndoPlumeEdit();
        }
        else if (key.Keycode == Key.Z || key.Keycode == Key.Y)
        {
            RedoPlumeEdit();
        }
        else
        {
            return false;
        }

        // Marking the event handled keeps other handlers from acting on the same keys.
        _host.GetViewport().SetInputAsHandled();

        return true;
    }

    /// <summary>
    /// The draft's plume field, and the first problem reading it (null when there is none).
    /// A missing field reads as an empty one.
    /// </summary>
    private string? ReadDraftPlumes(out BodySurfacePlumes? field, out bool unreadable)
    {
        field = null;
        unreadable = false;
        var node = _model.EffectiveNode(PlumesPath);
        // A missing node is an empty field, not an error.
        if (node == null)
        {
            field = new BodySurfacePlumes();

            return null;
        }

        if (node is not System.Text.Json.Nodes.JsonObject obj)
        {
            unreadable = true;

            return "appearance/surfacePlumes must be an object";
        }

        var errs = new Core.Codec.CodecErrors();
        field = BodyDefCodec.ReadPlumesObject(obj, PlumesErrorPath, errs);
        // Only a null field counts as unreadable; a field read with problems still loads, and its
        // first error is returned.
        unreadable = field == null;

        return errs.IsNotEmpty ? errs.ToList()[0] : null;
    }

    private void LoadPlumeState()
    {
        _plumeIssue = ReadDraftPlumes(out var field, out _plumeUnreadable);
        var node = _model.EffectiveNode(PlumesPath);
        // An object with neither "plumes" nor "scatter" but with one of the flat keys counts as
        // the older layout.
        _plumeLegacy = node is System.Text.Json.Nodes.JsonObject lobj
            && lobj["plumes"] == null
            && lobj["scatter"] == null
            && (lobj["count"] != null || lobj["style"] != null || lobj["heightMetres"] != null);
        _plumeList.Clear();
        _plumeGroups.Clear();
        if (field != null)
        {
            _plumeList.AddRange(field.Plumes);
            _plumeGroups.AddRange(field.Scatter);
        }

        _plumeField = new BodySurfacePlumes { Plumes = _plumeList.ToArray(), Scatter = _plumeGroups.ToArray() };
        // A selection past the end of its list is dropped, as happens when an undo removes the
        // selected plume or group.
        if (_plumeSel.Any && (_plumeSel.Group ? _plumeSel.Index >= _plumeGroups.Count : _plumeSel.Index >= _plumeList.Count))
        {
            _plumeSel = PlumeSelection.None;
        }

        UpdatePlumeInclude();
    }

    /// <summary>Repackage the working lists after an edit (the field is a snapshot of them).</summary>
    private void RefreshPlumeFieldSnapshot()
    {
        // The arrays are copies, so later edits to the lists do not reach the field until this
        // runs again.
        _plumeField = new BodySurfacePlumes { Plumes = _plumeList.ToArray(), Scatter = _plumeGroups.ToArray() };
        // Bumping the version makes the strips resample even when their window stays put.
        _plumeDataVersion++;
        UpdatePlumeInclude();
    }

    /// <summary>One line for the plumes bar and the node map.</summary>
    private string PlumeSurfaceSummary()
    {
        var issue = ReadDraftPlumes(out var field, out _);
        // An issue alone does not replace the summary; only an issue with no field to show does.
        if (issue != null && field == null)
        {
            return issue;
        }

        if (field == null || (field.Plumes.Count == 0 && field.Scatter.Count == 0))
        {
            return L.T("No eruption plumes. Add volcanoes or geysers in PLUMES.");
        }

        return L.F("{0} at exact places and {1}. Place, shape and time them in PLUMES.",
            L.P(field.Plumes.Count, "{0} plume", "{0} plumes"),
            L.P(field.Scatter.Count, "{0} scattered group", "{0} scattered groups"));
    }

    private void BuildPlumeTimeline(VBoxContainer col)
    {
        var captionRow = new HBoxContainer { SizeFlagsHorizontal = Control.SizeFlags.ExpandFill };
        captionRow.AddThemeConstantOverride("separation", Mathf.RoundToInt(AppTheme.S(8f)));
        _plumeTimelineCaption = UiKit.SansLabel(string.Empty, 12, AppTheme.TextSecondary);
        _plumeTimelineCaption.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
        _plumeTimelineCaption.ClipText = true;
        captionRow.AddChild(_plumeTimelineCaption);
        _plumeEruptingReadout = UiKit.MonoLabel(string.Empty, 12, AppTheme.TextPrimary);
        _plumeEruptingReadout.Name = "PlumeErupting";
        captionRow.AddChild(_plumeEruptingReadout);
        col.AddChild(captionRow);

        var strip = NewPlumeTimeline("PlumeTimeline", PlumeTimelineHeightPx);
        col.AddChild(strip);
        _plumeTimeline = strip;
        _plumeClockLabel = UiKit.MonoLabel(string.Empty, 12, AppTheme.TextPrimary);
        _plumeClockLabel.Name = "PlumeClock";
        col.AddChild(_plumeClockLabel);
        col.AddChild(UiKit.BodyLabel(AppTheme.IsMobile
            ? L.T("Drag along the strip to jump in time; the preview's + key speeds the clock up.")
            : L.T("Green is how strongly the plumes erupt over preview time; the line is now. "
                + "Drag along it to jump in time. The preview's speed keys (− and +) run a whole cycle by in seconds."),
            11, AppTheme.TextDim));

        var jumpRow = new HFlowContainer { SizeFlagsHorizontal = Control.SizeFlags.ExpandFill };
        jumpRow.AddThemeConstantOverride("h_separation", Mathf.RoundToInt(AppTheme.S(8f)));
        jumpRow.AddThemeConstantOverride("v_separation", Mathf.RoundToInt(AppTheme.S(8f)));
        var next = UiKit.OutlinedButton(L.T("NEXT ERUPTION"), JumpToNextEruption, LucideIcons.Play);
        next.Name = "PlumeNextEruption";
        next.TooltipText = L.T("Move the preview clock to the next eruption of the selected plume, or of any plume");
        jumpRow.AddChild(next);
        col.AddChild(jumpRow);

        if (BodyStudioPlumePreviewHooks.CanShowAllErupting)
        {
            var all = FieldToggle(L.T("Show every plume erupting"), _plumesAllErupting,
                on => _plumesAllErupting = on);
            all.Name = "PlumeAllErupting";
            col.AddChild(all);
        }

        // Force a strip repaint against the fresh plume list, and (below) a readout repaint.
        _plumeShownActive = _plumeShownConsidered = -1;
        _plumeShownClock = long.MinValue;
        _plumeWindowStart = double.NaN;
        RefreshPlumeTimeline();
    }

    /// <summary>One plume strip: dragging along it moves the preview clock.</summary>
    private BodyStudioPlumeTimeline NewPlumeTimeline(string name, float heightPx)
    {
        var timeline = new BodyStudioPlumeTimeline
        {
            Name = name,
            CustomMinimumSize = new Vector2(0f, AppTheme.S(heightPx)),
            SizeFlagsHorizontal = Control.SizeFlags.ExpandFill,
            TooltipText = L.T("Drag along the strip to move the preview clock"),
            Scrubbed = SetPlumePreviewTime,
            ScrubbingChanged = _ => RefreshPlumeTimeline(),
        };
        timeline.AddToGroup("drag_scroll_opt_out");

        return timeline;
    }

    /// <summary>Who the two readouts below the strips name: one plume, a group, or all of them.</summary>
    private string PlumeFollowedName()
    {
        if (!_plumeSel.Any)
        {
            return L.T("all plumes");
        }

        return _plumeSel.Group
            ? L.F("{0} group", PresetLabel(CurrentGroup(_plumeSel.Index)?.Preset))
            : PlumeTitle(_plumeSel);
    }

    /// <summary>Move the preview clock to a time: the strips, the clock and the model all agree.</summary>
    private void SetPlumePreviewTime(double seconds)
    {
        // The preview clock never runs below zero.
        _previewTime = Math.Max(0d, seconds);
        if (_planet != null)
        {
            _planet.Controller.SimulationTime = _previewTime;
        }

        RefreshPlumeTimeline();
        RefreshPlumeOverlay();
    }

    /// <summary>
    /// Move the clock to the next eruption of the plumes the strips count, and say how long
    /// the wait was: "Preview clock moved 4 min 12 s ahead, to an eruption."
    /// </summary>
    private void JumpToNextEruption()
    {
        var sites = PlumeLayout.Sites(_plumeField);
        bool anyEpisodic = false;
        foreach (var site in sites)
        {
            if (_plumeInclude(site) && site.Activity.IsEpisodic)
            {
                anyEpisodic = true;
            }
        }

        // With no episodic plume counted there is nothing to jump to: the status separates an
        // empty field from plumes that always erupt.
        if (!anyEpisodic)
        {
            SetStatus(sites.Count == 0
                ? L.T("There are no plumes to erupt.")
                : L.F("{0} erupts all the time.", Capitalized(PlumeFollowedName())),
                error: false);

            return;
        }

        // A null time means no eruption was found for the counted plumes even though some are
        // episodic.
        if (BodyStudioPlumeEditing.NextEruption(sites, _plumeInclude, _previewTime) is not { } time)
        {
            SetStatus(L.T("No eruption comes up soon: raise the chance."), error: false);

            return;
        }

        // The wait is taken before the clock moves, because SetPlumePreviewTime overwrites
        // _previewTime.
        var wait = time - _previewTime;
        SetPlumePreviewTime(time);
        SetStatus(L.F("Preview clock moved {0} ahead, to an eruption.", TimeText(wait)), error: false);
    }

    /// <summary>
    /// The span the strips show: three cycles of the longest episodic plume counted, or a
    /// steady span when none of them erupts in episodes.
    /// </summary>
    private double PlumeTimelineSpan(IReadOnlyList<PlumeSite> sites)
    {
        double longest = 0d;
        foreach (var site in sites)
        {
            if (_plumeInclude(site) && site.Activity.IsEpisodic)
            {
                // Each period counts as 10 s to 1e7 s, so a 4 s cycle still spans 30 s and a huge
                // one cannot stretch the strip without limit.
                longest = Math.Max(longest, Math.Clamp(site.Activity.PeriodSeconds, 10d, 1e7));
            }
        }

        // Three cycles of the longest: a 600 s period gives an 1800 s window.
        return longest > 0d ? 3d * longest : PlumeTimelineSteadySpan;
    }

    /// <summary>Refresh the strips and the readouts under them against the current plume sites.</summary>
    private void RefreshPlumeTimeline()
    {
        var sites = PlumeLayout.Sites(_plumeField);
        if (_plumeTimeline is { } timeline && GodotObject.IsInstanceValid(timeline))
        {
            RefreshPlumeStrips(timeline, sites);
        }

        RefreshPlumeReadouts(sites);
    }

    /// <summary>
    /// The two strips' samples share one window, three periods wide with the clock in its
    /// middle third. While either strip is dragged the window holds still unless the clock
    /// leaves it; otherwise it moves on once the clock leaves the middle third. The samples
    /// are redone only when the window or the plume data changed.
    /// </summary>
    private void RefreshPlumeStrips(BodyStudioPlumeTimeline timeline, IReadOnlyList<PlumeSite> sites)
    {
        double span = PlumeTimelineSpan(sites);
        // One third of the span, so the window is always three of these wide.
        double periodHint = span / 3d;
        double start = _plumeWindowStart;
        // False while the start is NaN, since NaN comparisons fail; the NaN check below covers the
        // first pass.
        bool redrawing = _previewTime < start || _previewTime > start + span;
        var activityTimeline = _plumeActivityTimeline is { } at && GodotObject.IsInstanceValid(at)
            ? at : null;
        // Recentre only when no strip is being dragged and the clock has left the middle third;
        // while dragging, the window moves only when the clock leaves it entirely.
        bool centre = !timeline.Scrubbing && activityTimeline?.Scrubbing != true
            && !(_previewTime >= start + periodHint && _previewTime < start + 2d * periodHint);
        if (double.IsNaN(start) || span != _plumeWindowSpan || redrawing || centre)
        {
            // Snap the window so the clock lands in its middle third: with a third of 100 s and
            // the clock at 250 s, floor(2.5) is 2, so the start is 200 - 100 = 100 and the window
            // runs 100 to 400 s with the clock between 200 and 300.
            start = Math.Floor(_previewTime / periodHint) * periodHint - periodHint;
            _plumeWindowStart = start;
            _plumeWindowSpan = span;
            // Marks the samples stale so the new window is sampled below even if the plume data
            // did not change.
            _plumeSampledVersion = -1;
        }

        if (_plumeSampledVersion != _plumeDataVersion)
        {
            BodyStudioPlumeEditing.SampleActivity(sites, _plumeInclude, start, span, _plumeSamples);
            _plumeSampledVersion = _plumeDataVersion;
        }

        timeline.SetWindow(_plumeSamples, _plumeSampledVersion, start, span, _previewTime);
        activityTimeline?.SetWindow(_plumeSamples, _plumeSampledVersion, start, span, _previewTime);
    }

    /// <summary>
    /// The readouts under the strips and on the preview: how many plumes are erupting now
    /// against the ones counted, and the preview clock. Each is repainted only when its value
    /// moved; the clock counts seconds for the first two minutes and minutes after that.
    /// </summary>
    private void RefreshPlumeReadouts(IReadOnlyList<PlumeSite> sites)
    {
        int active = BodyStudioPlumeEditing.Erupting(sites, _previewTime, _plumeInclude, out var considered);

        // Under two minutes the key is the whole second (0 to 119); after that it is 1000 plus
        // whole minutes, so 125 s gives 1002. The offset keeps the two ranges apart, so the label
        // repaints once a second and then once a minute.
        long clockKey = _previewTime < 120d ? (long)Math.Floor(_previewTime) : 1000L + (long)Math.Floor(_previewTime / 60d);
        // This must be worked out before the shown values are overwritten below, because the
        // preview stamp repaints on either change and would otherwise never see one.
        bool repaint = active != _plumeShownActive || considered != _plumeShownConsidered
            || clockKey != _plumeShownClock;
        if (active != _plumeShownActive || considered != _plumeShownConsidered)
        {
            _plumeShownActive = active;
            _plumeShownConsidered = considered;
            if ((_plumeEruptingReadout is { } er) && GodotObject.IsInstanceValid(er))
            {
                er.Text = PlumeEruptingText(active, considered, named: false);
            }

            if ((_plumeActivityReadout is { } ar) && GodotObject.IsInstanceValid(ar))
            {
                // With one plume or none counted, the readout says erupting or quiet instead of a
                // count.
                ar.Text = considered <= 1
                    ? (active > 0 ? L.T("erupting now") : L.T("quiet now"))
                    : L.F("{0} of {1} erupting", active, considered);
            }
        }

        if (clockKey != _plumeShownClock)
        {
            // The caption is set only on the first clock showing after the shown clock is reset to
            // long.MinValue, not on every tick.
            bool firstShowing = _plumeShownClock == long.MinValue;
            _plumeShownClock = clockKey;
            if (firstShowing && (_plumeTimelineCaption is { } cap) && GodotObject.IsInstanceValid(cap))
            {
                cap.Text = Capitalized(PlumeFollowedName());
            }

            if ((_plumeClockLabel is { } cl) && GodotObject.IsInstanceValid(cl))
            {
                cl.Text = L.F("Preview clock {0}", PlumeClockText());
            }
        }

        if (repaint && _plumePreviewReadoutText is { } stamp && GodotObject.IsInstanceValid(stamp))
        {
            stamp.Text = PlumePreviewReadout(active, considered);
        }
    }

    /// <summary>Both numbers of the preview-card stamp, in one line.</summary>
    private string PlumePreviewReadout(int active, int considered)
        => PlumeClockText() + " · " + PlumeEruptingText(active, considered, named: true);

    /// <summary>How many plumes are erupting now against the ones the strips count.</summary>
    private string PlumeEruptingText(int active, int considered, bool named)
    {
        if (!_plumeSel.Any)
        {
            return L.F("{0} of {1} vents erupting", active, considered);
        }

        if (!_plumeSel.Group)
        {
            string one = active > 0 ? L.T("erupting") : L.T("quiet");
            return named ? L.F("{0}: {1}", Capitalized(PlumeFollowedName()), one) : one;
        }

        return named
            ? L.F("{0}: {1} of {2} erupting", Capitalized(PlumeFollowedName()), active, considered)
            : L.F("{0} of {1} erupting", active, considered);
    }

    /// <summary>The preview clock: whole seconds for the first two minutes, then as a time span.</summary>
    private string PlumeClockText()
        => _previewTime < 120d
            ? $"{Math.Floor(_previewTime):0} s"
            : TimeText(_previewTime);

    private void ProcessPlumes()
    {
        // The preview's eruptions follow the preview clock on every tab; showing every plume
        // erupting applies only on the plumes tab.
        if (_planet != null)
        {
            // Applied on every tab so the preview's eruptions follow the clock everywhere.
            BodyStudioPlumePreviewHooks.Apply(_planet, _previewTime,
                allErupting: OnPlumesTab && _plumesAllErupting);
        }

        if (!OnPlumesTab)
        {
            return;
        }

        RefreshPlumeTimeline();
        RefreshPlumeOverlay();
    }

    /// <summary>
    /// On the plumes tab in a short landscape window, the part of the preview container that
    /// shows on screen: its visible height (the bottom clipped to the viewport), the point in
    /// the middle of that part, and the container's size. False when the whole container shows.
    /// </summary>
    private bool PlumeDiscFraming(out double visibleHeight, out Vec2D target, out Vec2D size)
    {
        visibleHeight = 0d;
        target = size = Vec2D.Zero;
        if (!OnPlumesTab || !UsesShortLandscape()
            || _previewContainer is not { Size.Y: > 1f } container)
        {
            return false;
        }

        float top = container.GlobalPosition.Y;
        // The bottom is clipped to the viewport, so the visible height is what remains on screen.
        float bottom = Math.Min(top + container.Size.Y, _host.GetViewportRect().End.Y);
        visibleHeight = bottom - top;
        // The negated test also rejects NaN, and within half a pixel of the full height the
        // container counts as fully shown.
        if (!(visibleHeight > 1d) || visibleHeight >= container.Size.Y - 0.5)
        {
            return false;
        }

        size = new Vec2D(container.Size.X, container.Size.Y);
        // The target is the middle of the visible part, not of the whole container.
        target = new Vec2D(container.Size.X * 0.5, visibleHeight * 0.5);

        return true;
    }

    /// <summary>
    /// The body centre for a preview camera at this zoom: the negated world point that lands
    /// on the screen target.
    /// </summary>
    private Vec2D PlumeDiscCenter(double zoom, Vec2D target, Vec2D size)
    {
        // A camera centred on the origin maps the target to a world point; negating it gives the
        // body centre that puts the body's origin on the target.
        var world = new BodyStudioPreviewCamera(Vec2D.Zero, zoom, _previewRotation).ScreenToWorld(target, size);

        return new Vec2D(-world.X, -world.Y);
    }

    private void AttachPlumeOverlay(Control host)
    {
        var overlay = new BodyStudioPlumeOverlay { Name = "PlumeMarks", Visible = OnPlumesTab };
        overlay.SetAnchorsPreset(Control.LayoutPreset.FullRect);
        host.AddChild(overlay);
        _plumeOverlay = overlay;
        AttachPlumePreviewReadout(host);
    }

    /// <summary>
    /// The plumes stamp on the preview: in a stacked workspace that is not a short landscape
    /// it sits in the card's column right below the preview; otherwise it is inset in the
    /// preview's corner with its own next-eruption button.
    /// </summary>
    private void AttachPlumePreviewReadout(Control host)
    {
        var inset = new MarginContainer { Name = "PlumePreviewReadout", MouseFilter = Control.MouseFilterEnum.Ignore };
        // The stamp joins the card only when the host's grandparent is a column; the same chain is
        // checked again before inserting.
        bool onCard = UsesStackedWorkspace() && !UsesShortLandscape()
            && host.GetParent() is Control parent && parent.GetParent() is VBoxContainer;
        if (!onCard)
        {
            inset.SetAnchorsPreset(Control.LayoutPreset.FullRect);
        }

        int pad = Mathf.RoundToInt(AppTheme.S(8f));
        inset.AddThemeConstantOverride("margin_left", onCard ? 0 : pad);
        inset.AddThemeConstantOverride("margin_top", onCard ? Mathf.RoundToInt(AppTheme.S(4f)) : pad);
        inset.AddThemeConstantOverride("margin_right", onCard ? 0 : pad);
        inset.AddThemeConstantOverride("margin_bottom", 0);
        var box = new PanelContainer
        {
            SizeFlagsHorizontal = Control.SizeFlags.ShrinkBegin,
            SizeFlagsVertical = Control.SizeFlags.ShrinkBegin,
            MouseFilter = Control.MouseFilterEnum.Ignore,
        };
        box.AddUiStyleboxOverride("panel", onCard
            ? AppTheme.Empty()
            : UiKit.RoundBox(AppTheme.WithA(AppTheme.DimBackdrop.Dark, 0.78f), Colors.Transparent,
                0, 8f, 4f, null, 0f, 2f));
        var row = new HBoxContainer { MouseFilter = Control.MouseFilterEnum.Ignore };
        row.AddThemeConstantOverride("separation", Mathf.RoundToInt(AppTheme.S(4f)));
        var label = UiKit.MonoLabel(string.Empty, onCard ? 12 : 11,
            onCard ? AppTheme.TextSecondary : AppTheme.TextOnArtwork);
        label.VerticalAlignment = VerticalAlignment.Center;
        row.AddChild(label);

        // Off the card the stamp carries its own next-eruption button; on the card it stays
        // the readout alone.
        if (!onCard)
        {
            var next = Tool(LucideIcons.Play, L.T("Move the preview clock to the next eruption"), JumpToNextEruption, 14);
            next.Name = "PlumePreviewNext";
            row.AddChild(next);
        }

        box.AddChild(row);
        inset.AddChild(box);
        inset.Visible = OnPlumesTab;
        if (onCard
            && host.GetParent() is Control region
            && region.GetParent() is VBoxContainer column)
        {
            column.AddChild(inset);
            // Placed right after the preview region so it reads as part of the card.
            column.MoveChild(inset, region.GetIndex() + 1);

            // The stamp now sits below the preview, so the card's end drops its bottom margin.
            if (column.FindChild("PreviewCardEnd", recursive: false, owned: false) is MarginContainer end)
            {
                end.AddThemeConstantOverride("margin_bottom", 0);
            }
        }
        else
        {
            host.AddChild(inset);
        }

        _plumePreviewReadout = inset;
        _plumePreviewReadoutText = label;
        // Resetting the shown clock makes the next readout pass repaint the clock and caption into
        // the new label.
        _plumeShownClock = long.MinValue;
    }

    /// <summary>Marks track where the plumes are at the preview time.</summary>
    private void RefreshPlumeOverlay()
    {
        if (_plumeOverlay is not { } overlay || !GodotObject.IsInstanceValid(overlay))
        {
            return;
        }

        // Marks and the stamp show only in these three preview modes, and not for groundless
        // bodies or an unreadable field.
        bool visible = OnPlumesTab
            && _previewMode is PreviewMode.Surface or PreviewMode.Weather or PreviewMode.LowOrbit
            && !EditingGroundless() && !_plumeUnreadable;
        if (overlay.Visible != visible)
        {
            overlay.Visible = visible;
        }

        if (_plumePreviewReadout is { } stamp && GodotObject.IsInstanceValid(stamp)
            && stamp.Visible != visible)
        {
            stamp.Visible = visible;
        }

        if (!visible)
        {
            return;
        }

        CollectPlumeMarks();
        overlay.SetMarks(_planet?.Controller.Body, CurrentPreviewCamera(), _plumeVents, _plumeArcMarks,
            _plumeSel.Group);
    }

    /// <summary>
    /// The marks to draw: one vent per plume site at the preview time, lit while it erupts,
    /// highlighted when its plume or group is selected and named when a selected plume stands
    /// alone, and an arc for each scatter group confined to part of the body.
    /// </summary>
    private void CollectPlumeMarks()
    {
        _plumeVents.Clear();
        _plumeArcMarks.Clear();
        var sites = PlumeLayout.Sites(_plumeField);
        BodyStudioPlumeEditing.ExactOwners(_plumeField, sites, _plumeOwners);
        for (int i = 0; i < sites.Count; i++)
        {
            var site = sites[i];
            // A negative group marks a plume placed exactly; its owner index comes from
            // ExactOwners, and scatter sites match the selection by group.
            bool individual = site.Group < 0;
            bool selected = individual
                ? (!_plumeSel.Group && _plumeSel.Index == _plumeOwners[i])
                : (_plumeSel.Group && _plumeSel.Index == site.Group);
            // A vent is lit whenever its episode share at the preview time is above zero.
            bool active = BodyStudioPlumeEditing.EpisodeShare(site.Activity, site.StateAt(_previewTime)) > 0d;
            _plumeVents.Add(new BodyStudioPlumeOverlay.Vent(
                site.AngleAt(_previewTime), individual, active, PlumeArtColor(site.Look.GlowColor),
                selected, selected && individual ? site.Name : null));
        }

        for (int g = 0; g < _plumeGroups.Count; g++)
        {
            var group = _plumeGroups[g];
            // No arc for a group without a centre or one that spans the whole circle.
            if (group.ArcCenterRad is not { } centre || group.ArcWidthRad >= Math.PI * 2)
            {
                continue;
            }

            _plumeArcMarks.Add(new BodyStudioPlumeOverlay.ArcMark(
                centre, group.ArcWidthRad, _plumeSel.Group && _plumeSel.Index == g));
        }
    }

    /// <summary>
    /// The top byte is dropped and alpha forced to 255, so 0x80FF8000 draws as opaque (255, 128,
    /// 0).
    /// </summary>
    private static Godot.Color PlumeArtColor(uint argb)
        => Godot.Color.Color8((byte)(argb >> 16), (byte)(argb >> 8), (byte)argb, 255);

    /// <summary>Frame the preview on a plume, wide enough for its width and its height.</summary>
    private void FocusPreviewOnPlume(double angle, PlumeLook look)
        => FocusPreviewOnOreRegion(angle, Math.Max(look.WidthMetres, 2.2 * look.HeightMetres));

}
