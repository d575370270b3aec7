using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using GarleZa.Core.Bodies;
using GarleZa.Core.Maths;
using GarleZa.Core.Rocket;
using GarleZa.Core.Rocket.Blueprint;
using GarleZa.Core.Rocket.Parts;
using GarleZa.Core.Sim;
using GarleZa.Engine;
using GarleZa.Engine.Audio;
using GarleZa.Mods;
using GarleZa.Mods.Codec;
using GarleZa.Persistence;

namespace GarleZa.UI;

/// <summary>
/// Engine Lab: every shared engine art rendered at actual size on a grid, with a slider per flame knob.
/// Read-only against the catalogue: the edited look goes to
/// <see cref="EngineFlameRenderer.DebugStyleOverride"/> and is copied out as JSON, never written into
/// content.
/// </summary>
public partial class EngineLabScene : Node2D
{
    /// <summary>The fuels the exhaust picker offers after its "same as propellant" entry.</summary>
    private static readonly FuelType[] ExhaustChoices =
    [
        FuelType.Hydrolox, FuelType.Kerolox, FuelType.Methalox, FuelType.Hypergolic,
    ];

    private readonly SolarSystem _system = SolarSystem.Standard();
    private readonly List<PartDef> _engines = [];
    private readonly Dictionary<string, EngineLabSliderRow> _rows = [];
    private RocketSprite _sprite = null!;
    private Vessel _vessel = null!;

    private PartDef _def = null!;
    private FlameStyle _style = null!;
    private OptionButton _picker = null!;
    private Button _flameOn = null!;
    private VBoxContainer _sliderBox = null!;
    private ColorSwatchButton _coolPick = null!;
    private ColorSwatchButton _hotPick = null!;
    private bool _previewSpriteRegistered;
    private float _throttle = 1f;
    private float _atmosphere = 1f;
    private float _gimbal;
    private bool _previewPiecesRegistered;
    private Camera2D _cam = null!;
    private bool _dragging;
    private readonly Dictionary<int, Vector2> _touches = [];
    private float _pinchDistance;
    private Vector2 _pinchCentroid;

    private const string BarRow = "UiLayer/Root/TopBarSlot/TopBar/Pad/Scroll/Row";
    private const string DockPath = "UiLayer/Root/Workspace/Dock";
    private const float DockWidth = 340f;
    /// <summary>In portrait the dock stops being a 340 px side column: it shares the screen with the
    /// engine drawn at actual size, so the preview has to stay this fraction of the height above it.</summary>
    private const float PortraitDockFraction = 0.45f;

    // UI refs
    private VBoxContainer _uiRoot = null!;
    private MarginContainer _topBarSlot = null!;
    private PanelContainer _topBar = null!;
    private MarginContainer _topPad = null!;
    private DragScroll _topScroll = null!;
    private HBoxContainer _topRow = null!;
    private Button _backButton = null!;
    private Label _title = null!;
    private Control _actionSpacer = null!;
    private Button _undoButton = null!;
    private Button _resetButton = null!;
    private Button _copyButton = null!;
    private Button _pasteButton = null!;
    private Button _saveButton = null!;
    private BoxContainer _workspace = null!;
    private Control _preview = null!;
    private PanelContainer _dock = null!;
    private DragScroll _dockScroll = null!;
    private MarginContainer _dockContent = null!;
    private HBoxContainer _colors = null!;
    private Label _coolLabel = null!;
    private Label _hotLabel = null!;
    private Label _sectionPulse = null!;
    private HBoxContainer _pulseActions = null!;
    private Button _pulsePresetButton = null!;
    private Button _steadyButton = null!;
    private Label _sectionPlumes = null!;
    private HBoxContainer _outletBar = null!;
    private HBoxContainer _overPartsSlot = null!;
    private BaseButton _overPartsToggle = null!;
    private Button _prevOutlet = null!;
    private Label _outletLabel = null!;
    private Button _nextOutlet = null!;
    private Button _addOutlet = null!;
    private Button _mirrorOutlet = null!;
    private Button _repeatOutlet = null!;
    private Button _removeOutlet = null!;
    private Label _plumeHint = null!;
    private Label _sectionPlacement = null!;
    private HBoxContainer _gimbalSlot = null!;
    private BaseButton _gimbalToggle = null!;
    private Label _sectionShows = null!;
    private Label _sectionLook = null!;
    private HBoxContainer _ownLookSlot = null!;
    private BaseButton _ownLookToggle = null!;
    private Label _lookTarget = null!;
    private Button _shareLookButton = null!;
    private HBoxContainer _exhaustRow = null!;
    private Label _exhaustLabel = null!;
    private OptionButton _exhaustPicker = null!;
    private EngineLabPlumeHandles _handles = null!;

    /// <summary>Which plume of the current engine <see cref="_style"/>'s per-plume sliders are editing.</summary>
    private int _outlet;

    /// <summary>
    /// The preset the pulse preset button applies: a pulsing preset really pulses wherever the capability
    /// allows it.
    /// </summary>
    private const double PresetPulseInterval = 1.0;
    private const double PresetPulseLength = 0.4;

    /// <summary>Older steps drop off past this many undo steps.</summary>
    private const int MaxUndoSteps = 100;

    /// <summary>Slider edits land as a burst of values: that burst is one edit.</summary>
    private const ulong UndoMergeMs = 700;

    private ulong _undoAt;
    private readonly List<(FlameStyle Style, int Outlet)> _undo = [];
    private string _undoKind = "";

    private const double DragCellStep = 0.05;
    private const double DragCellStepCoarse = 0.5;
    private const double DragAngleStep = 1;
    private const double DragAngleStepCoarse = 15;

    /// <summary>From this many plumes on, the hint warns about frame rate.</summary>
    private const int ManyPlumes = 12;

    private const string HandleHint = "Drag a plume's dot in the preview to move it. Drag the tip of its arrow to aim it.";

    /// <summary>The catalogue id the handed-off preview part is registered under.</summary>
    private const string PreviewCatalogId = "rf.__engine-lab-preview";

    /// <summary>Which grip of the selected plume is being dragged, if any.</summary>
    private EngineLabPlumeHandles.Grab _grab = EngineLabPlumeHandles.Grab.None;

    /// <summary>The pointer where the drag began (logical px).</summary>
    private Vector2 _grabStartScreen;

    /// <summary>The tip grip holds the arrow's tip where the pointer catches it.</summary>
    private Vector2 _grabPointerOffset;

    private double _grabStartX;
    private double _grabStartY;

    /// <summary>This part takes per-plume tuning: only an engine does. A thruster block has no plume picker,
    /// placement or gates.</summary>
    private bool _plumesEditable;

    /// <summary>The Repeat dialog's last values, offered again the next time it opens.</summary>
    private int _repeatCopies = 3;
    private double _repeatStepX = 2;
    private double _repeatStepY;
    private double _repeatStepAngle;

    /// <summary>Whether a plume is being dragged right now: the input pass hands the pointer to the drag.</summary>
    private bool DraggingPlume => _grab != EngineLabPlumeHandles.Grab.None;

    /// <summary>Groups a plume's placement rows on its section.</summary>
    private static readonly string[] PlacementKeys =
        ["outletX", "outletY", "outletAngle", "outletScale", "outletLength", "outletWidth"];

    /// <summary>Groups a plume's throttle and air gates on its section: min/max pairs.</summary>
    private static readonly string[] GateKeys = ["throttleMin", "throttleMax", "airMin", "airMax"];

    /// <summary>Groups a plume's cooling-cycle rows on their own section.</summary>
    private static readonly string[] PulseSliderKeys = ["pulseInterval", "pulseLength", "pulseFloor", "pulseOffset"];

    /// <summary>The look knobs the dock's rows show for the selected plume.</summary>
    private static readonly string[] LookKeys =
    [
        // Plume shape and light.
        "temperature", "coreWidth", "edgeSoftness", "spreading", "radialFlatness",
        // Animation.
        "turbulence", "vacuumGlow", "shockStrength", "shockSpacing", "distort", "flicker",
        "intensity", "swirl", "swirlSpeed", "swirlScale", "swirlStart", "scrollSpeed",
        "tailPower", "expansionRatio", "aperture", "vacuumLengthBoost", "afterburn",
        // Tinting and body.
        "opacity", "machDisk", "sootFilm", "spikeTip", "smoke",
        // Cooling cycle.
        "pulseInterval", "pulseLength", "pulseFloor", "pulseOffset",
    ];

    private void ConfigurePlumeUi()
    {
        _gimbalToggle = (BaseButton)UiKit.ToggleRow("Follows the gimbal", true, on =>
        {
            EditPlume(p => p with { FollowGimbal = on });
        });
        _gimbalToggle.TooltipText = "Off pins the plume to the part while the bell swivels (a fixed vent or turbine exhaust)";
        _gimbalSlot.AddChild(_gimbalToggle);

        _ownLookToggle = (BaseButton)UiKit.ToggleRow("Own look for this plume", false, on =>
        {
            Remember();
            _style = FlamePlumeEdits.SetOwnLook(_style, _outlet, on);
            ApplyStyleToUi();
            PushOverride();
        });
        _ownLookToggle.TooltipText = "On: the settings below belong to this plume alone. Off: it shares the engine's look.";
        _ownLookSlot.AddChild(_ownLookToggle);

        // The exhaust recolours the plume's hot core and cool blues: the item index maps onto ExhaustChoices,
        // one past the "same as propellant" entry.
        _exhaustPicker.AddItem("Same as propellant"); // Index 0: the plume keeps the engine's propellant
        foreach (var fuel in ExhaustChoices)
        {
            _exhaustPicker.AddItem(fuel.ToString());
        }

        _exhaustPicker.ItemSelected += index =>
        {
            // Item index 0 means null, so the plume keeps the engine's propellant. Index n maps to
            // ExhaustChoices[n - 1].
            var exhaust = index > 0 ? ExhaustChoices[(int)index - 1] : (FuelType?)null;
            if (exhaust == FlamePlumeEdits.LookAt(_style, _outlet).Exhaust)
                return; // Re-selecting the one already there: not a tuning action.
            EditLook(look => look with { Exhaust = exhaust }, refreshUi: false);
        };

        // Repeat and Mirror juggle the whole plume array, so they go through FlamePlumeEdits instead of
        // mutating one plume in place like the other per-plume sliders.
        _prevOutlet.Pressed += () => SelectOutlet(_outlet - 1);
        _nextOutlet.Pressed += () => SelectOutlet(_outlet + 1);
        _addOutlet.Pressed += () =>
        {
            var style = FlamePlumeEdits.Duplicate(_style, _outlet, out var select);
            CommitPlumes(style, select);
        };
        _mirrorOutlet.Pressed += () =>
        {
            var style = FlamePlumeEdits.Mirror(_style, _outlet, out var select);
            CommitPlumes(style, select);
        };
        _repeatOutlet.Pressed += OpenRepeatDialog;
        _removeOutlet.Pressed += () => CommitPlumes(FlamePlumeEdits.Remove(_style, _outlet), _outlet);
        _shareLookButton.Pressed += () =>
                CommitPlumes(FlamePlumeEdits.ShareLook(_style, _outlet), _outlet);
    }

    /// <summary>The plume rows share the dock's own form rhythm.</summary>
    private void ApplyPlumeLayout(int rowGap)
    {
        _outletBar.AddThemeConstantOverride("separation", rowGap);
        ApplyFormLabel(_outletLabel);
        _outletLabel.HorizontalAlignment = HorizontalAlignment.Center;
        LucideIcons.ApplyTo(_prevOutlet, LucideIcons.ChevronLeft);
        LucideIcons.ApplyTo(_nextOutlet, LucideIcons.ChevronRight);
        LucideIcons.ApplyTo(_addOutlet, LucideIcons.Plus);
        LucideIcons.ApplyTo(_mirrorOutlet, LucideIcons.FlipHorizontal);
        LucideIcons.ApplyTo(_repeatOutlet, LucideIcons.CopyPlus);
        LucideIcons.ApplyTo(_removeOutlet, LucideIcons.Trash);
        foreach (var button in new[]
        {
            _prevOutlet, _nextOutlet, _addOutlet, _mirrorOutlet, _repeatOutlet, _removeOutlet,
        })
        {
            UiKit.ApplyIconButton(button);
            UiFocus.DisableFor(button);
        }

        UiKit.ApplyBodyLabel(_plumeHint, 11, color: AppTheme.TextDim);
        UiKit.ApplyBodyLabel(_lookTarget, 11, color: AppTheme.TextSecondary);
        UiKit.ApplyDialogButton(_shareLookButton, primary: false);

        _exhaustRow.AddThemeConstantOverride("separation", rowGap);
        ApplyFormLabel(_exhaustLabel);
        _exhaustPicker.FitToLongestItem = false;
        _exhaustPicker.ClipText = true;
        _exhaustPicker.CustomMinimumSize = AppTheme.TouchMin(new Vector2(150, 36));
        _exhaustPicker.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
        UiFocus.DisableFor(_exhaustPicker);
    }

    /// <summary>Applies an edit of the plume array: one undo step, the preview push, reselection.</summary>
    private void CommitPlumes(FlameStyle style, int select)
    {
        UiAudio.Instance?.PlayClick();
        // The edit helpers hand back the very same instance when nothing changed, for example at
        // the plume limit. In that case there is only the click, with no undo step.
        if (ReferenceEquals(style, _style))
            return;

        Remember();
        _style = style;
        // The requested selection may point past the end after a removal, so it is clamped to the
        // new count.
        _outlet = FlamePlumeEdits.ClampIndex(_style, select);
        ApplyStyleToUi();
        PushOverride();
    }

    /// <summary>Sets one field of the selected plume through the same undo gate and preview push as a
    /// shared look slider. Edits of the same <paramref name="kind"/> in quick succession merge into one step.</summary>
    private void EditPlume(Func<FlameOutlet, FlameOutlet> edit, bool refreshUi = true, string kind = "")
    {
        Remember(kind);
        _style = FlamePlumeEdits.WithPlume(_style, _outlet, edit(FlamePlumeEdits.PlumeAt(_style, _outlet)));
        if (refreshUi)
            ApplyPlumeUi(); // The toggles report the new plume
        PushOverride();
    }

    private void EditPlumeValue(string key, double v)
    {
        EditPlume(p => key switch
        {
            "outletX" => p with { OffsetX = v },
            "outletY" => p with { OffsetY = v },
            "outletAngle" => p with { AngleDegrees = v },
            "outletScale" => p with { Scale = v },
            "outletLength" => p with { LengthScale = v },
            "outletWidth" => p with { WidthScale = v },
            "throttleMin" => p with { ThrottleMin = v, ThrottleMax = Math.Max(p.ThrottleMax, v) },
            "throttleMax" => p with { ThrottleMax = v, ThrottleMin = Math.Min(p.ThrottleMin, v) },
            "airMin" => p with { AirMin = v, AirMax = Math.Max(p.AirMax, v) },
            "airMax" => p with { AirMax = v, AirMin = Math.Min(p.AirMin, v) },
            _ => p,
        }, kind: key);
    }

    private void SelectOutlet(int index)
    {
        UiAudio.Instance?.PlayClick();
        _outlet = FlamePlumeEdits.ClampIndex(_style, index);
        ApplyStyleToUi();
    }

    /// <summary>Reports the selected plume through the shared controls; painting up to date is the caller's job.</summary>
    private void ApplyPlumeUi()
    {
        var count = FlamePlumeEdits.Count(_style);
        _outlet = FlamePlumeEdits.ClampIndex(_style, _outlet);
        var plume = FlamePlumeEdits.PlumeAt(_style, _outlet);
        SetRow("outletX", plume.OffsetX);
        SetRow("outletY", plume.OffsetY);
        SetRow("outletAngle", FlamePlumeEdits.NormalizeAngle(plume.AngleDegrees)); // Read back normalised, as the model stores
        SetRow("outletScale", plume.Scale);
        SetRow("outletLength", plume.LengthScale);
        SetRow("outletWidth", plume.WidthScale);
        SetRow("throttleMin", plume.ThrottleMin);
        SetRow("throttleMax", plume.ThrottleMax);
        SetRow("airMin", plume.AirMin);
        SetRow("airMax", plume.AirMax);

        // Repeat and Mirror read "the selected plume", so the toggles follow the selection too.
        _gimbalToggle?.SetPressedNoSignal(plume.FollowGimbal);
        // A plume with a non-null Style of its own is what "own look" means.
        _ownLookToggle?.SetPressedNoSignal(plume.Style is not null);
        _outletLabel.Text = $"{_outlet + 1} / {count}";
        _prevOutlet.Disabled = _outlet == 0;
        _nextOutlet.Disabled = _outlet >= count - 1;
        _addOutlet.Disabled = !FlamePlumeEdits.CanAdd(_style);
        _mirrorOutlet.Disabled = !FlamePlumeEdits.CanMirror(_style, _outlet);
        _repeatOutlet.Disabled = !FlamePlumeEdits.CanAdd(_style);
        _removeOutlet.Disabled = count <= 1;
        _plumeHint.Text = count >= ManyPlumes
            ? HandleHint + $" {count} plumes: each one is drawn on its own, so a large" +
              " count costs frame rate on weaker phones."
            : HandleHint;

        // This is the reverse of the mapping in the picker's handler. A fuel not listed in
        // ExhaustChoices gives -1 + 1 = 0, so the picker shows the first entry.
        _exhaustPicker.Selected = FlamePlumeEdits.LookAt(_style, _outlet).Exhaust is { } exhaust
            ? Array.IndexOf(ExhaustChoices, exhaust) + 1
            : 0;

        var anyOwnLook = false;
        for (var i = 0; i < count; i++)
        {
            anyOwnLook |= _style.Plumes[i].Style is not null;
        }

        _lookTarget.Text = plume.Style is not null
            ? $"The settings below change plume {_outlet + 1} only."
            : anyOwnLook
                ? "The settings below change every plume without its own look."
                : "The settings below change every plume."
            ;

        // Pulsing is offered to thruster blocks, and to engines that are neither launch-escape motors nor
        // layered art of the kind that cannot pulse.
        var pulseable = _def is not null
            && ((_def.Engine is null && _def.Rcs is not null)
                || (_def.LaunchEscape is null
                    && LayeredEngineArtCache.For(PartArtKey.For(_def)) is not { Kind: LayeredPartKind.EngineGimbal }));
        // Only an engine, never a thruster block, gets per-plume editing.
        _plumesEditable = pulseable && _def.Engine is not null;

        _sectionPulse.Visible = pulseable;
        _pulseActions.Visible = pulseable;
        SetRowsVisible(PulseSliderKeys, pulseable);

        // Only an engine gets the plume picker, placement and gates (and the gimbal toggle below).
        _sectionPlumes.Visible = _plumesEditable;
        _outletBar.Visible = _plumesEditable;
        _plumeHint.Visible = _plumesEditable;
        _sectionPlacement.Visible = _plumesEditable;
        SetRowsVisible(PlacementKeys, _plumesEditable);
        _sectionShows.Visible = _plumesEditable;
        SetRowsVisible(GateKeys, _plumesEditable);

        _sectionLook.Visible = pulseable;
        _exhaustRow.Visible = pulseable;

        // The gimbal controls only show when the part can swivel.
        _overPartsSlot.Visible = _plumesEditable;
        var gimbals = _plumesEditable && GimbalRange() > 0;
        _gimbalSlot.Visible = gimbals;
        if (_rows.TryGetValue("gimbal", out var gimbalRow))
        {
            gimbalRow.Visible = gimbals;
        }

        // The own-look and share controls mean nothing with a single plume, so they only show from
        // two plumes on.
        _ownLookSlot.Visible = _plumesEditable && count > 1;
        _lookTarget.Visible = _plumesEditable && count > 1;
        _shareLookButton.Visible = _plumesEditable && count > 1 && anyOwnLook;

        if (!gimbals)
        {
            // The gimbal slider is hidden here, so a value it set earlier would otherwise keep the
            // bell swivelled with no way to centre it.
            _gimbal = 0; // The slider is gone: centre the bell
        }
    }

    /// <summary>Opens the dialog that adds copies of the selected plume, each one stepped further along.</summary>
    private void OpenRepeatDialog()
    {
        UiAudio.Instance?.PlayClick();
        // A style holds at most 64 plumes. The copies field is capped at the room that is left,
        // and the dialog does not open when the style is full.
        var room = 64 - FlamePlumeEdits.Count(_style);
        if (room <= 0)
            return;

        var modal = UiModal.Open(GetNode("UiLayer"), "REPEAT PLUME", 420, true);
        modal.Content.AddChild(UiKit.BodyLabel(
            "Adds copies of this plume, each one step further along than the last: a row of nozzles," +
            " or a fan when the angle steps too.", 12, AppTheme.TextSecondary));

        // The last count is offered again, but cut down to the room available now.
        var copies = new InspectorNumberField("", Math.Min(_repeatCopies, room), 1, 1, room, "", 0);
        var stepX = new InspectorNumberField("", _repeatStepX, 0.1, double.NegativeInfinity, double.PositiveInfinity, "cells", 2);
        var stepY = new InspectorNumberField("", _repeatStepY, 0.1, double.NegativeInfinity, double.PositiveInfinity, "cells", 2);
        var stepAngle = new InspectorNumberField("", _repeatStepAngle, 1, double.NegativeInfinity, double.PositiveInfinity, "deg", 2);

        var grid = new GridContainer { Columns = 2 };
        grid.AddThemeConstantOverride("h_separation", Mathf.RoundToInt(AppTheme.S(12f)));
        grid.AddThemeConstantOverride("v_separation", Mathf.RoundToInt(AppTheme.S(8f)));

        void row(string label, Control field)
        {
            var name = UiKit.SansLabel(label, 12, AppTheme.TextSecondary);
            name.VerticalAlignment = VerticalAlignment.Center;
            grid.AddChild(name);
            grid.AddChild(field);
        }

        row("Copies", copies);
        row("Step sideways", stepX);
        row("Step along the exhaust", stepY);
        row("Step in angle", stepAngle);

        modal.Content.AddChild(grid);
        modal.AddAction("CANCEL", () =>
        {
            UiAudio.Instance?.PlayClack();
            modal.Close();
        }, false);
        modal.AddAction("ADD", () =>
        {
            _repeatCopies = (int)Math.Round(copies.Value);
            _repeatStepX = stepX.Value;
            _repeatStepY = stepY.Value;
            _repeatStepAngle = stepAngle.Value;
            var style = FlamePlumeEdits.Repeat(_style, _outlet, _repeatCopies, _repeatStepX,
                _repeatStepY, _repeatStepAngle, out var added);
            modal.Close();
            // Selects the plume `added` places past the one repeated.
            CommitPlumes(style, _outlet + added);
        }, true);
    }

    /// <summary>The selected track's gimbal up-stop, in radians; zero when the part has no vectoring.</summary>
    private float GimbalRange()
    {
        return (float)(EngineUnit() is { } unit ? unit.GimbalRangeRad : 0);
    }

    /// <summary>The first thrust unit this grid's vessel builds, when there is one.</summary>
    private VesselBlueprintRuntimeInfo.EngineThrustUnit? EngineUnit()
    {
        var blueprint = _vessel?.Blueprint;
        if (blueprint is null)
        {
            return null;
        }

        var propulsion = VesselBlueprintRuntimeInfo.Of(blueprint).PropulsionParts;
        // Only the first thrust unit counts. A part with no propulsion gives null, so GimbalRange
        // returns 0.
        return propulsion.Count > 0 ? propulsion[0] : null;
    }

    /// <summary>The commanded bell angle plus the trim, as the build itself counts it: shared with the
    /// mission runtime, so the two cannot drift apart.</summary>
    private float LiveGimbal()
    {
        if (EngineUnit() is not { } unit)
        {
            return 0;
        }

        var state = _vessel.State;
        // The trim comes from the vessel's own state, so the handles follow the same swivel the
        // flame is drawn with.
        return (float)EngineGimbal.TotalFor(state.GimbalAngle, unit.GimbalRangeRad,
            ThrustGimbal.CentreFor(state, ref unit));
    }

    /// <summary>Where one plume hangs on this bell, in rocket-local units, and the direction it fires. The
    /// same solver the renderer calls, so the handle sits on the drawn flame.</summary>
    private FlameOutletPlacement.Exit PlumeExit(FlameOutlet plume)
    {
        var pivot = EngineFlameRenderer.BellPivotFraction(_def);
        var h = (float)_def.Height;
        // The two lengths are the distance from the part's centre to the bell pivot and from the
        // pivot to the part's bottom. For example, a pivot at 0.75 of a 4 m part gives 1 m and 1
        // m.
        return FlameOutletPlacement.Place(plume, 0f, (float)((pivot - 0.5) * h), (float)((1 - pivot) * h),
            0f, 1f, LiveGimbal(), false, 0.2, 1, 1);
    }

    /// <summary>Re-projects the plumes' handles from the latest frame's transform, so the grips never lag
    /// the art.</summary>
    private void SyncPlumeHandles()
    {
        // Begin and End bracket each frame's handle list. End(-1) draws no selected plume when
        // there is nothing to edit.
        _handles.Begin();
        if (!_plumesEditable || _def is null)
        {
            _handles.End(-1);
            return;
        }

        var finalTransform = GetCanvasTransform();
        var origin = _handles.GlobalPosition;
        var plumes = _style.Plumes;
        for (var i = 0; i < plumes.Count; i++)
        {
            var exit = PlumeExit(plumes[i]);
            // Each handle is placed relative to the handles node, from this frame's canvas
            // transform, so it stays on the drawn flame after a zoom or pan.
            _handles.Add(finalTransform * new Vector2(exit.X, exit.Y) - origin,
                new Vector2(exit.DirX, exit.DirY));
        }

        _handles.End(_outlet);
    }

    /// <summary>
    /// A press picks a grip under the pointer: a plume's origin dot or its arrow tip. Returns
    /// whether a grip took it (the caller then routes the pointer to the plumes instead of the ship).
    /// </summary>
    private bool HandlePlumePress(Vector2 screen, bool pressed)
    {
        if (!pressed)
        {
            var wasDragging = DraggingPlume;
            _grab = EngineLabPlumeHandles.Grab.None;
            // Every release also breaks the run, including a release on empty space, which returns
            // false here.
            BreakUndoRun(); // The next edit opens a fresh step: a drag is one edit
            return wasDragging;
        }

        if (!_plumesEditable || PointerOverUi(screen))
        {
            return false;
        }

        var grip = _handles.HitTest(screen - _handles.GlobalPosition, out var hit);
        if (grip == EngineLabPlumeHandles.Grab.None)
        {
            return false;
        }

        if (hit != _outlet)
        {
            // Grabbing a plume's grip selects it too, so the sliders and the gimbal toggle follow it.
            _outlet = hit;
            ApplyStyleToUi();
        }

        var plume = FlamePlumeEdits.PlumeAt(_style, _outlet);
        _grab = grip;
        // Each new grab starts a fresh undo step, even when it comes straight after the previous
        // drag.
        BreakUndoRun();
        _grabStartScreen = screen;

        if (grip == EngineLabPlumeHandles.Grab.Tip)
        {
            var exit = PlumeExit(plume);
            var arrowTip = GetCanvasTransform() * new Vector2(exit.X, exit.Y) +
                new Vector2(exit.DirX, exit.DirY) * EngineLabPlumeHandles.ArrowLengthPixels;
            // The offset keeps the arrow tip where it was under the pointer, so grabbing slightly
            // off the tip does not make the plume jump to face the pointer.
            _grabPointerOffset = arrowTip - screen;
        }
        else
        {
            _grabPointerOffset = Vector2.Zero;
        }

        // Origin drags are computed from these start offsets, which stay fixed for the whole drag.
        _grabStartX = plume.OffsetX;
        _grabStartY = plume.OffsetY;
        return true;
    }

    /// <summary>
    /// One pointer step of a plume drag: the origin dot moves the mount point, the arrow tip turns the
    /// direction. Each goes through the same undo gate and preview push as the sliders.
    /// </summary>
    private void DragPlume(Vector2 screen, bool coarse)
    {
        // A tap on a grip with no movement would otherwise run the snap below. That would move an
        // off-grid offset onto the grid and record an edit nobody made.
        if (screen.IsEqualApprox(_grabStartScreen))
        {
            return;
        }

        var plume = FlamePlumeEdits.PlumeAt(_style, _outlet);
        FlameOutletPlacement.BaseDirection(plume, 0, 1, LiveGimbal(), out var dirX, out var dirY);
        var along = new Vector2(dirX, dirY);
        var across = new Vector2(dirY, -dirX);
        float barrel = 0.2f; // The same bake scale the placement is solved with
        var canvasInverse = GetCanvasTransform().AffineInverse();

        if (_grab == EngineLabPlumeHandles.Grab.Origin)
        {
            // Screen pixels over the zoom give rocket-local units, and dividing by the 0.2 bake
            // scale turns those into cells. At zoom 50, a 10 px drag is 0.2 units, which is 1
            // cell.
            var delta = (screen - _grabStartScreen) / _cam.Zoom.X;
            var alongDelta = delta.Dot(across) / barrel;
            var acrossDelta = delta.Dot(along) / barrel;
            var step = coarse ? DragCellStepCoarse : DragCellStep;
            // The drag is measured from where the press began, not from the last frame, so
            // snapping never accumulates error. Shift switches the grid from 0.05 to 0.5 cells.
            var offsetX = Snap(_grabStartX + alongDelta, step);
            var offsetY = Snap(_grabStartY + acrossDelta, step);
            // A pointer move that snaps back to the same cell changes nothing, so it leaves no
            // undo step and no preview push.
            if (offsetX == plume.OffsetX && offsetY == plume.OffsetY)
            {
                return;
            }

            EditPlume(p => p with { OffsetX = offsetX, OffsetY = offsetY }, kind: "drag");
            return;
        }

        var exit = PlumeExit(plume);
        // The arrow's tip rides with the pointer, so what the eye tracks is the direction under the grip.
        var toPointer = canvasInverse * (screen + _grabPointerOffset) - new Vector2(exit.X, exit.Y);
        // The direction is undefined when the pointer sits on the mount point itself, and Atan2 of
        // two zeros would snap the angle to 0.
        if (toPointer.LengthSquared() < 1e-8f)
        {
            return;
        }

        // The angle is measured against the plume's base axes, which carry the mount and the swivel.
        var degrees = Snap(Mathf.RadToDeg(Mathf.Atan2(toPointer.Dot(across), toPointer.Dot(along))),
            coarse ? DragAngleStepCoarse : DragAngleStep);
        // The angle is normalised before it is compared, so a drag that wraps round to the stored
        // angle counts as no change.
        degrees = FlamePlumeEdits.NormalizeAngle(degrees);
        if (degrees == plume.AngleDegrees)
        {
            return;
        }

        EditPlume(p => p with { AngleDegrees = degrees }, kind: "drag");
    }

    /// <summary>Rounds to the nearest multiple of the step, so the ends sit on the same grid.</summary>
    private static double Snap(double value, double step)
    {
        // The outer rounding to six places strips floating-point residue. For example, 0.137 on a
        // 0.05 step gives Round(2.74) = 3, so 3 × 0.05 = 0.15000000000000002 becomes 0.15.
        return Math.Round(Math.Round(value / step) * step, 6);
    }

    public override void _Ready()
    {
        FrontendHost.Current?.RecordScreen("labs");

        AppTheme.SetMenuContext(false);
        var handoffEngine = EngineLabHandoff.PreviewDef;
        if (handoffEngine is not null)
        {
            // A copy under the engine lab's own id, so nothing that caches a resolved part mixes it up with
            // the editor's. It keeps either its engine side or its thrusters, whichever is being edited.
            var previewEngine = new PartDef(handoffEngine)
            {
                Engine = EngineLabHandoff.EditRcs ? null : handoffEngine.Engine,
                Rcs = EngineLabHandoff.EditRcs ? handoffEngine.Rcs : null,
                LaunchEscape = EngineLabHandoff.EditRcs ? null : handoffEngine.LaunchEscape,
                Id = PreviewCatalogId,
                VariantKey = null,
                IsResolved = false,
                Sizes = [],
                Variants = [],
            };
            // The preview part must be in the catalogue before the engine list is built below.
            PartCatalog.SetPreviewPart(previewEngine);
            if (EngineLabHandoff.PreviewLayeredArt is { } layered)
            {
                LayeredEngineArtCache.Register(PreviewCatalogId, layered);
            }

            // The handed-off image bytes come first; the editor's live texture stays the fallback when the
            // bytes are refused.
            var previewBytes = EngineLabHandoff.PreviewSpriteBytes;
            // Bytes are only registered when the cache has nothing under this key yet. Existing
            // art is kept and is not removed on exit.
            if (previewBytes is not null &&
                !PartSpriteCache.Contains(PartArtKey.For(previewEngine)))
            {
                // _previewSpriteRegistered ends up false when the bytes are refused, which lets
                // the texture fallback below run.
                _previewSpriteRegistered = PartSpriteCache.RegisterPng(PartArtKey.For(previewEngine), previewBytes);
            }

            if (!_previewSpriteRegistered && EngineLabHandoff.PreviewTexture is { } art)
            {
                PartSpriteCache.RegisterTexture(PartArtKey.For(previewEngine), art);
                _previewSpriteRegistered = true;
            }

            RegisterPreviewPieces(previewEngine);
        }

        // List every engine and thruster part, with the preview part once at most.
        foreach (var def in PartCatalog.All)
        {
            if ((def.Engine is not null || def.Rcs is not null) &&
                PartCatalog.PreviewPart?.Id != def.Id)
                _engines.Add(def);
        }

        var unlisted = PartCatalog.PreviewPart;
        if (unlisted is not null && (unlisted.Engine is not null || unlisted.Rcs is not null))
            _engines.Add(unlisted);

        // The ordinal id order fixes the picker order. ConfigureUi fills the picker after this
        // sort, so a picker index and an index into _engines name the same part.
        _engines.Sort((a, b) => string.CompareOrdinal(a.Id, b.Id));

        // Keep the flame lit without propellant and let the throttle slider set the length.
        EngineFlameRenderer.DebugIgnoreFuel = true;

        AddToGroup("responsive_ui");
        BindUi();
        ConfigureUi();
        // A handed-off preview always takes focus. Otherwise the editor's requested engine is
        // used, then the RF_LAB_ENGINE environment variable, and with none of these the first
        // engine.
        var focusId = EngineLabHandoff.PreviewDef is not null ? PreviewCatalogId : EngineLabHandoff.FocusEngineId ?? System.Environment.GetEnvironmentVariable("RF_LAB_ENGINE");
        var focus = focusId is not null ? _engines.FindIndex(d => d.Id == focusId) : -1;
        if (focus >= 0 && _picker is not null)
        {
            _picker.Selected = focus;
        }

        SelectEngine(focus >= 0 ? focus : 0);
    }

    /// <summary>Registers the pictures of the preview part's deployable pieces, unless the cache already
    /// holds them: the handed-off textures first, then the piece's own resource path.</summary>
    private void RegisterPreviewPieces(PartDef def)
    {
        var deploy = def.Deploy;
        if (deploy is null || deploy.Pieces.Count == 0)
        {
            return;
        }

        var cached = DeployableArtCache.For(PartArtKey.For(def));
        // A key that already has piece art is left alone, and the flag stays false, so _ExitTree
        // does not remove art this lab did not add.
        if (cached is not null && cached.Count > 0)
        {
            return;
        }

        var handed = EngineLabHandoff.PreviewPieceTextures;
        foreach (var piece in DeployableGeometry.EffectivePieces(deploy))
        {
            Texture2D? texture = null;
            if (handed is not null && handed.TryGetValue(piece.Id, out var handedTexture))
            {
                texture = handedTexture;
            }
            else if (piece.Texture.StartsWith("res://", StringComparison.Ordinal) && ResourceLoader.Exists(piece.Texture))
            {
                texture = GD.Load<Texture2D>(piece.Texture);
            }

            if (texture is null)
            {
                GD.PushWarning($"Engine Lab: no picture for piece '{piece.Id}' " + $"of '{def.Id}' ({piece.Texture})");
            }
            else
            {
                DeployableArtCache.Register(PartArtKey.For(def), piece.Id, texture);
                // The flag is set if at least one piece registered. A piece with no picture only
                // produces a warning.
                _previewPiecesRegistered = true;
            }
        }
    }

    /// <summary>
    /// Re-applies the layout after a screen change, repaints the controls and reframes the engine.
    /// </summary>
    public void RefreshResponsiveLayout()
    {
        ApplyUiLayout();
        ApplyStyleToUi();
        if (_def is not null)
        {
            ResetView();
        }
    }

    public override void _ExitTree()
    {
        // These renderer switches are static. Leaving them set would carry the lab's look, air
        // pressure and fuel bypass into every other screen.
        EngineFlameRenderer.DebugStyleOverride = null;
        EngineFlameRenderer.DebugAtmosphereOverride = null;
        EngineFlameRenderer.DebugIgnoreFuel = false;
        // Only art this lab put into the cache is removed. A sprite the cache already held before
        // the lab opened stays there.
        if (_previewSpriteRegistered &&
            PartCatalog.PreviewPart is { } unregisteredEngine)
        {
            PartSpriteCache.Remove(PartArtKey.For(unregisteredEngine));
        }

        _previewSpriteRegistered = false;
        if (_previewPiecesRegistered &&
            PartCatalog.PreviewPart is { } unregisteredPreview)
        {
            DeployableArtCache.Remove(PartArtKey.For(unregisteredPreview));
        }

        _previewPiecesRegistered = false;
        LayeredEngineArtCache.Remove(PreviewCatalogId);
        // The preview part is dropped last, after its key has been used for the removals above.
        PartCatalog.SetPreviewPart(null);
    }

    public override void _Process(double delta)
    {
        if (_vessel is null)
        {
            return;
        }

        var firing = _flameOn.ButtonPressed;
        _vessel.State.EngineOn = firing;
        _vessel.State.Throttle = _throttle;
        // A thruster block fires through per-nozzle intensities and not through the throttle. The
        // "engine" key matches the part's instance id in the blueprint.
        if (_def.Rcs is not null && _def.Engine is null)
        {
            var commanded = firing ? _throttle : 0f;
            if (!_vessel.State.RcsNozzleIntensity.TryGetValue("engine", out var intensities))
            {
                intensities = _vessel.State.RcsNozzleIntensity["engine"] = new List<double>();
            }

            // The list is refilled every frame, so it always holds exactly one entry per nozzle.
            // When the flame is off, every nozzle gets 0.
            intensities.Clear();
            for (var i = 0; i < _def.RcsNozzles.Count; i++)
            {
                intensities.Add(commanded);
            }
        }

        // _gimbal is a fraction of the unit's range. For example, 0.5 on a 0.1 rad range commands
        // 0.05 rad.
        _vessel.State.GimbalAngle = _gimbal * GimbalRange();
        EngineFlameRenderer.DebugAtmosphereOverride = _atmosphere;
        _sprite.SyncFlames();
        SyncPlumeHandles();
    }

    // ─────────────────────────────────────────── engine choice

    private void SelectEngine(int index)
    {
        // The lab's whole state is reset from here: the style comes back from the catalogue, the
        // selection returns to the first plume, and the undo history of the previous engine is
        // dropped.
        index = Math.Clamp(index, 0, _engines.Count - 1);
        _def = _engines[index];
        _style = FlameStyle.For(_def);
        _outlet = 0;
        _grab = EngineLabPlumeHandles.Grab.None;
        ClearUndo();

        // The previous engine's sprite is freed before a new one is built, so only one engine is
        // ever drawn.
        _sprite?.QueueFree();
        var blueprint = new GridBlueprint
        {
            Name = "Engine Lab",
            Parts = [new()
            {
                InstanceId = "engine",
                CatalogId = _def.Id,
                VariantId = _def.VariantKey,
                WidthMetres = _def.Width,
                HeightMetres = _def.Height,
            }],
        };
        // A bare vessel carrying only this engine, parked high above Earth.
        _vessel = new Vessel("lab", _system.Earth, new VesselState
        {
            Position = new Vec2D(0, -(_system.Earth.Radius + 500_000)),
            EngineOn = true,
            Throttle = _throttle,
            RcsEnabled = true,
        }, blueprint);
        // The last run's tanks-drained disable must not leak into this freshly built vessel.
        _vessel.State.DisabledEngineIds.Remove("engine");

        _sprite = new RocketSprite { Vessel = _vessel };
        AddChild(_sprite);
        _sprite.Position = Vector2.Zero;
        EnsureCamera();
        ResetView();

        ApplyStyleToUi();
        PushOverride();
    }

    // ─────────────────────────────────────────── camera

    private void EnsureCamera()
    {
        if (_cam is not null)
        {
            return;
        }

        _cam = new Camera2D { Name = "LabCam" };
        AddChild(_cam);
        _cam.MakeCurrent();
    }

    private void ResetView()
    {
        // The engine is framed in the preview panel (beside the dock in landscape, above it in portrait).
        var screen = GetViewportRect();
        // Before the panel has been laid out, the whole screen stands in for it.
        var framing = _preview is not null && _preview.Size.X > 1 && _preview.Size.Y > 1
            ? _preview.GetGlobalRect() : screen;
        // Frame the part plus three flame lengths of exhaust.
        var plume = _def.FlameLengthCells * GridBlueprint.GridCellMetres * 3.0;
        // For example, a 4 m part with a 2 m flame gives 4 + 6 = 10 m, and 12.5 m with the margin.
        // A 500 px tall preview then frames it at zoom 40.
        var span = (float)(_def.Height + plume) * 1.25f;
        var zoom = framing.Size.Y / span;
        _cam.Zoom = new Vector2(zoom, zoom);
        // This shift centres the engine in the preview panel rather than in the middle of the
        // whole screen, whether the dock sits beside the preview or under it.
        var anchor = (framing.GetCenter() - screen.GetCenter()) / zoom;
        // Moving the camera a third of the span downward leaves room in the frame for the exhaust
        // trailing below the part.
        _cam.Position = new Vector2(0, span * 0.32f) - anchor;
    }

    // ─────────────────────────────────────────── input

    private bool PointerOverUi(Vector2 screenPos) =>
        (_topBar is not null && _topBar.GetGlobalRect().HasPoint(screenPos)) ||
        (_dock is not null && _dock.GetGlobalRect().HasPoint(screenPos));

    public override void _Input(InputEvent @event)
    {
        // A press outside a focused LineEdit releases its focus, so no caret lingers in a field.
        Vector2? pressPos = @event switch
        {
            InputEventMouseButton mouse => mouse.Pressed ? mouse.Position : null,
            InputEventScreenTouch touch => touch.Pressed ? touch.Position : null,
            _ => null,
        };
        if (pressPos is not { } position)
        {
            return;
        }

        // Clicks inside the focused field keep its focus. Only presses elsewhere release it.
        if (GetViewport().GuiGetFocusOwner() is LineEdit field && !field.GetGlobalRect().HasPoint(position))
        {
            field.ReleaseFocus();
        }
    }

    public override void _UnhandledInput(InputEvent @event)
    {
        // Godot can mirror touches as mouse events. Skipping those keeps one finger from acting
        // twice, once as a touch and again as a mouse.
        if (PointerInput.IsEmulatedMouse(@event))
        {
            return;
        }

        // Ctrl+Z (Cmd+Z) undoes the last edit.
        if (@event is InputEventKey { Pressed: true, Keycode: Key.Z } key &&
            (key.CtrlPressed || key.MetaPressed))
        {
            Undo();
            GetViewport().SetInputAsHandled();
            return;
        }

        switch (@event)
        {
            // A trackpad pinch zooms the ship.
            case InputEventMagnifyGesture { Factor: > 0 } magnify:
                if (PointerOverUi(GetViewport().GetMousePosition()))
                    break;

                ZoomBy(magnify.Factor, GetViewport().GetMousePosition());
                GetViewport().SetInputAsHandled();
                break;
            case InputEventPanGesture pan when !PointerOverUi(GetViewport().GetMousePosition()):
                // Trackpad two-finger scroll zooms too.
                ZoomBy(Mathf.Pow(1.25f, -(float)pan.Delta.Y), GetViewport().GetMousePosition());
                GetViewport().SetInputAsHandled();
                break;
            case InputEventMouseButton mb when mb.ButtonIndex is MouseButton.WheelUp or MouseButton.WheelDown:
                if (PointerOverUi(mb.Position)) break;

                if (mb.Pressed)
                {
                    // A wheel notch is ×1.15 in and ÷1.15 out, so one notch in and one notch out
                    // cancel.
                    ZoomBy(mb.ButtonIndex == MouseButton.WheelUp ? 1.15f : 1f / 1.15f, mb.Position);
                }

                GetViewport().SetInputAsHandled();
                break;
            // This case must come before the generic button case below. A left press that lands on
            // a grip must not also start panning the ship.
            case InputEventMouseButton { ButtonIndex: MouseButton.Left } leftClick
                when HandlePlumePress(leftClick.Position, leftClick.Pressed):
                _dragging = false;
                GetViewport().SetInputAsHandled();
                break;
            case InputEventMouseButton { ButtonIndex: MouseButton.Left or MouseButton.Right or MouseButton.Middle } mb:
                _dragging = mb.Pressed && !PointerOverUi(mb.Position);
                break;
            // While a plume is held, mouse motion goes to the drag and not to the pan case below.
            case InputEventMouseMotion motion when DraggingPlume:
                DragPlume(motion.Position, motion.ShiftPressed);
                GetViewport().SetInputAsHandled();
                break;
            case InputEventMouseMotion mm when _dragging:
                _cam.Position -= mm.Relative / _cam.Zoom.X;
                break;
            case InputEventScreenTouch touch:
                HandleTouch(touch);
                break;
            case InputEventScreenDrag drag:
                HandleTouchDrag(drag);
                break;
        }
    }

    // ───────────────────────────────────────────────────────── touch

    private void HandleTouch(InputEventScreenTouch touch)
    {
        if (touch.Pressed)
        {
            if (PointerOverUi(touch.Position))
            {
                return;
            }

            _touches[touch.Index] = touch.Position;
            if (_touches.Count >= 2)
            {
                // The first finger's press may have grabbed a plume; a second finger means pinch + pan.
                HandlePlumePress(touch.Position, false);
                BeginPinch();
            }
            else
            {
                // One finger on a plume's grip edits the plume; anywhere else pans the ship.
                HandlePlumePress(touch.Position, true);
            }

            GetViewport().SetInputAsHandled();
            return;
        }

        // A touch that began over the bar or the dock was never recorded, so its release is left
        // to the UI.
        if (!_touches.Remove(touch.Index))
        {
            return;
        }

        if (_touches.Count >= 2)
        {
            BeginPinch(); // Lifting one of three fingers re-anchors on the two that stayed down.
        }

        // The grab ends only when the last finger lifts. Lifting one of two fingers leaves a
        // single finger that pans.
        if (_touches.Count == 0)
        {
            HandlePlumePress(touch.Position, false);
        }

        GetViewport().SetInputAsHandled();
    }

    private void HandleTouchDrag(InputEventScreenDrag drag)
    {
        if (!_touches.ContainsKey(drag.Index))
        {
            return;
        }

        _touches[drag.Index] = drag.Position;
        if (_touches.Count >= 2)
        {
            UpdatePinch();
        }
        else if (DraggingPlume)
        {
            DragPlume(drag.Position, false);
        }
        else
        {
            _cam.Position -= drag.Relative / _cam.Zoom.X;
        }

        GetViewport().SetInputAsHandled();
    }

    private void BeginPinch()
    {
        var (a, b) = FirstTwoTouches();
        // The distance is never less than 1, so UpdatePinch never divides by zero when two touches
        // land on the same spot.
        _pinchDistance = Mathf.Max(1f, a.DistanceTo(b));
        _pinchCentroid = (a + b) * 0.5f;
    }

    /// <summary>
    /// Pans with the two fingers' midpoint and zooms about it, so dragging with two fingers still pans and
    /// pinching still zooms.
    /// </summary>
    private void UpdatePinch()
    {
        var (a, b) = FirstTwoTouches();
        var distance = Mathf.Max(1f, a.DistanceTo(b));
        var centroid = (a + b) * 0.5f;

        _cam.Position -= (centroid - _pinchCentroid) / _cam.Zoom.X;
        // The ratio is taken against the previous frame's spread, so each frame zooms by the step
        // since the last frame and the steps multiply up.
        ZoomBy(distance / _pinchDistance, centroid);

        _pinchDistance = distance;
        _pinchCentroid = centroid;
    }

    private (Vector2 A, Vector2 B) FirstTwoTouches()
    {
        using var enumerator = _touches.Values.GetEnumerator();
        enumerator.MoveNext();
        var a = enumerator.Current;
        enumerator.MoveNext();
        return (a, enumerator.Current);
    }

    private void ZoomBy(float factor, Vector2 screenPos)
    {
        var before = _cam.Zoom.X;
        // The zoom is held between 0.5 and 400. A factor that would push past either end leaves
        // the zoom at that end, and the method returns without moving the camera.
        var after = Mathf.Clamp(before * factor, 0.5f, 400f);
        if (Mathf.IsEqualApprox(after, before))
        {
            return;
        }

        var viewportCenter = GetViewportRect().Size * 0.5f;
        // This is the world point under the pointer at the old zoom. Re-solving the position at
        // the new zoom keeps that point under the pointer, so the view zooms about the cursor or
        // the pinch centre.
        var focal = _cam.Position + (screenPos - viewportCenter) / before;
        _cam.Zoom = new Vector2(after, after);
        _cam.Position = focal - (screenPos - viewportCenter) / after;
    }

    // ─────────────────────────────────────────────────────── UI

    private void BindUi()
    {
        UiThemeBinding.SetUiColor(GetNode<ColorRect>("BackgroundLayer/Background"), AppTheme.ArtworkPreviewSurface);
        _uiRoot = GetNode<VBoxContainer>("UiLayer/Root");
        _topBarSlot = GetNode<MarginContainer>("UiLayer/Root/TopBarSlot");
        _topBar = GetNode<PanelContainer>("UiLayer/Root/TopBarSlot/TopBar");
        _topPad = GetNode<MarginContainer>("UiLayer/Root/TopBarSlot/TopBar/Pad");
        _topScroll = EditorTopBarChrome.BindScroll(this, "UiLayer/Root/TopBarSlot/TopBar/Pad/Scroll");
        _topRow = GetNode<HBoxContainer>(BarRow);
        _backButton = GetNode<Button>("UiLayer/Root/TopBarSlot/TopBar/Pad/Scroll/Row/BackButton");
        _title = GetNode<Label>("UiLayer/Root/TopBarSlot/TopBar/Pad/Scroll/Row/Title");
        _picker = GetNode<OptionButton>("UiLayer/Root/TopBarSlot/TopBar/Pad/Scroll/Row/EnginePicker");
        _actionSpacer = GetNode<Control>("UiLayer/Root/TopBarSlot/TopBar/Pad/Scroll/Row/ActionSpacer");
        _flameOn = GetNode<Button>("UiLayer/Root/TopBarSlot/TopBar/Pad/Scroll/Row/FlameToggle");
        _undoButton = GetNode<Button>("UiLayer/Root/TopBarSlot/TopBar/Pad/Scroll/Row/UndoButton");
        _resetButton = GetNode<Button>("UiLayer/Root/TopBarSlot/TopBar/Pad/Scroll/Row/ResetButton");
        _copyButton = GetNode<Button>("UiLayer/Root/TopBarSlot/TopBar/Pad/Scroll/Row/CopyButton");
        _pasteButton = GetNode<Button>("UiLayer/Root/TopBarSlot/TopBar/Pad/Scroll/Row/PasteButton");
        _saveButton = GetNode<Button>("UiLayer/Root/TopBarSlot/TopBar/Pad/Scroll/Row/SaveButton");
        _workspace = GetNode<BoxContainer>("UiLayer/Root/Workspace");
        _preview = GetNode<Control>("UiLayer/Root/Workspace/Preview");
        _dock = GetNode<PanelContainer>(DockPath);
        _dockScroll = GetNode<DragScroll>("UiLayer/Root/Workspace/Dock/Scroll");
        _dockContent = GetNode<MarginContainer>("UiLayer/Root/Workspace/Dock/Scroll/Content");
        _sliderBox = GetNode<VBoxContainer>("UiLayer/Root/Workspace/Dock/Scroll/Content/SliderBox");
        _colors = GetNode<HBoxContainer>("UiLayer/Root/Workspace/Dock/Scroll/Content/SliderBox/Colors");
        _coolLabel = GetNode<Label>("UiLayer/Root/Workspace/Dock/Scroll/Content/SliderBox/Colors/CoolLabel");
        _coolPick = GetNode<ColorSwatchButton>("UiLayer/Root/Workspace/Dock/Scroll/Content/SliderBox/Colors/CoolPicker");
        _hotLabel = GetNode<Label>("UiLayer/Root/Workspace/Dock/Scroll/Content/SliderBox/Colors/HotLabel");
        _hotPick = GetNode<ColorSwatchButton>("UiLayer/Root/Workspace/Dock/Scroll/Content/SliderBox/Colors/HotPicker");
        _sectionPulse = GetNode<Label>("UiLayer/Root/Workspace/Dock/Scroll/Content/SliderBox/SectionPulse");
        _pulseActions = GetNode<HBoxContainer>("UiLayer/Root/Workspace/Dock/Scroll/Content/SliderBox/PulseActions");
        _pulsePresetButton = GetNode<Button>("UiLayer/Root/Workspace/Dock/Scroll/Content/SliderBox/PulseActions/PulsePresetButton");
        _steadyButton = GetNode<Button>("UiLayer/Root/Workspace/Dock/Scroll/Content/SliderBox/PulseActions/SteadyButton");
        _sectionPlumes = GetNode<Label>("UiLayer/Root/Workspace/Dock/Scroll/Content/SliderBox/SectionPlumes");
        _outletBar = GetNode<HBoxContainer>("UiLayer/Root/Workspace/Dock/Scroll/Content/SliderBox/OutletBar");
        _overPartsSlot = GetNode<HBoxContainer>("UiLayer/Root/Workspace/Dock/Scroll/Content/SliderBox/OverPartsSlot");
        _prevOutlet = GetNode<Button>("UiLayer/Root/Workspace/Dock/Scroll/Content/SliderBox/OutletBar/PrevOutlet");
        _outletLabel = GetNode<Label>("UiLayer/Root/Workspace/Dock/Scroll/Content/SliderBox/OutletBar/OutletLabel");
        _nextOutlet = GetNode<Button>("UiLayer/Root/Workspace/Dock/Scroll/Content/SliderBox/OutletBar/NextOutlet");
        _addOutlet = GetNode<Button>("UiLayer/Root/Workspace/Dock/Scroll/Content/SliderBox/OutletBar/AddOutlet");
        _removeOutlet = GetNode<Button>("UiLayer/Root/Workspace/Dock/Scroll/Content/SliderBox/OutletBar/RemoveOutlet");
        _mirrorOutlet = GetNode<Button>("UiLayer/Root/Workspace/Dock/Scroll/Content/SliderBox/OutletBar/MirrorOutlet");
        _repeatOutlet = GetNode<Button>("UiLayer/Root/Workspace/Dock/Scroll/Content/SliderBox/OutletBar/RepeatOutlet");
        _plumeHint = GetNode<Label>("UiLayer/Root/Workspace/Dock/Scroll/Content/SliderBox/PlumeHint");
        _sectionPlacement = GetNode<Label>("UiLayer/Root/Workspace/Dock/Scroll/Content/SliderBox/SectionPlacement");
        _gimbalSlot = GetNode<HBoxContainer>("UiLayer/Root/Workspace/Dock/Scroll/Content/SliderBox/GimbalSlot");
        _sectionShows = GetNode<Label>("UiLayer/Root/Workspace/Dock/Scroll/Content/SliderBox/SectionShows");
        _sectionLook = GetNode<Label>("UiLayer/Root/Workspace/Dock/Scroll/Content/SliderBox/SectionLook");
        _ownLookSlot = GetNode<HBoxContainer>("UiLayer/Root/Workspace/Dock/Scroll/Content/SliderBox/OwnLookSlot");
        _lookTarget = GetNode<Label>("UiLayer/Root/Workspace/Dock/Scroll/Content/SliderBox/LookTarget");
        _shareLookButton = GetNode<Button>("UiLayer/Root/Workspace/Dock/Scroll/Content/SliderBox/ShareLookButton");
        _exhaustRow = GetNode<HBoxContainer>("UiLayer/Root/Workspace/Dock/Scroll/Content/SliderBox/ExhaustRow");
        _exhaustLabel = GetNode<Label>("UiLayer/Root/Workspace/Dock/Scroll/Content/SliderBox/ExhaustRow/ExhaustLabel");
        _exhaustPicker = GetNode<OptionButton>("UiLayer/Root/Workspace/Dock/Scroll/Content/SliderBox/ExhaustRow/ExhaustPicker");
        _handles = GetNode<EngineLabPlumeHandles>("UiLayer/Root/Workspace/Preview/PlumeHandles");
    }

    private void ConfigureUi()
    {
        _overPartsToggle = (BaseButton)UiKit.ToggleRow("Draw over the part", false, on => EditLook(look => look with { DrawOverParts = on }));
        _overPartsToggle.TooltipText = "Paints the flame on top of this engine's art instead of behind it (aerospikes)";
        _overPartsSlot.AddChild(_overPartsToggle);
        ConfigurePlumeUi();
        AppTheme.ApplyTo(_uiRoot);

        foreach (var engine in _engines)
        {
            _picker.AddItem(engine.Name);
        }

        _picker.ItemSelected += index => SelectEngine((int)index);
        _backButton.Pressed += GoBack;
        BackShortcut.Attach(this, _backButton);
        _undoButton.Pressed += Undo;
        _resetButton.Pressed += ResetStyle;
        _copyButton.Pressed += CopyStyle;
        _pasteButton.Pressed += PasteStyle;
        _saveButton.Pressed += SaveStyle;

        _coolPick.Pressed += () =>
                PickColor(_coolPick, "Cool flame color", c => EditLook(look => look with { CoolColor = c }, refreshUi: false));
        _hotPick.Pressed += () =>
                PickColor(_hotPick, "Hot flame color", c => EditLook(look => look with { HotColor = c }, refreshUi: false));

        // The framing depends on the preview's size, so any resize refits the engine.
        _preview.Resized += () =>
        {
            if (_def is not null)
            {
                ResetView();
            }
        };

        _pulsePresetButton.Pressed += () => ClickEditLook(look => look with
        {
            PulseInterval = PresetPulseInterval, PulseLength = PresetPulseLength, PulseFloor = 0,
        });
        _steadyButton.Pressed += () => ClickEditLook(look => look with { PulseInterval = 0 });

        // Every slider row binds by its key: OnRowEdited routes it to the lab, a plume or the look.
        foreach (var child in _sliderBox.GetChildren(includeInternal: false))
        {
            if (child is EngineLabSliderRow field)
            {
                _rows[field.Key] = field;
                var key = field.Key;
                // The key is copied into its own local, so each handler reports the key of its own
                // row.
                field.Edited += v => OnRowEdited(key, v);
            }
        }

        // Both scroll strips fade at their edges.
        ScrollEdgeFade.AttachHorizontal(_topScroll, _topRow);
        ScrollEdgeFade.Attach(_dockScroll, _dockContent);
        ApplyUiLayout();
    }

    /// <summary>
    /// Lays the bar and the dock out for the current orientation: in portrait the dock sits under the
    /// preview, in landscape beside it.
    /// </summary>
    private void ApplyUiLayout()
    {
        AppTheme.ApplyTo(_uiRoot);
        _uiRoot.AddThemeConstantOverride("separation", 0);
        EditorTopBarChrome.LayoutSlot(_topBarSlot, true);
        EditorTopBarChrome.StylePanel(_topBar);
        _topRow.AddThemeConstantOverride(
            "separation", Mathf.RoundToInt(AppTheme.S(AppTheme.IsCompact ? 4f : 6f)));
        LucideIcons.ApplyTo(_backButton, LucideIcons.ChevronLeft);
        EditorTopBarChrome.StyleIconButton(_backButton, AppTheme.TextSecondary, 20);
        EditorTopBarChrome.StylePad(_topPad, true, _backButton);
        EditorTopBarChrome.StyleToolTitle(_title);
        _title.TextOverrunBehavior = TextServer.OverrunBehavior.NoTrimming;
        _title.Visible = !AppTheme.IsPortrait; // The picker already names the engine
        _picker.SizeFlagsVertical = Control.SizeFlags.ShrinkCenter;
        _picker.FitToLongestItem = false;
        // The portrait bar has one slot between the anchors, so a long name clips instead of guessing a width.
        _picker.ClipText = true;
        _picker.SizeFlagsHorizontal = AppTheme.IsPortrait
            ? Control.SizeFlags.ExpandFill
            : Control.SizeFlags.Fill;
        _actionSpacer.Visible = !AppTheme.IsPortrait; // The spacer pad splits the right action pair
        // Small enough in portrait to leave room for the bar's buttons.
        _picker.CustomMinimumSize = new Vector2(
            AppTheme.S(AppTheme.IsPortrait ? 90f : 220f),
            EditorTopBarChrome.ToolSide(40));
        UiFocus.DisableFor(_picker);

        LucideIcons.ApplyTo(_flameOn, LucideIcons.Flame);
        EditorTopBarChrome.StyleIconButton(_flameOn, AppTheme.TextSecondary, 19);
        LucideIcons.ApplyTo(_undoButton, LucideIcons.Undo);
        EditorTopBarChrome.StyleIconButton(_undoButton, AppTheme.TextSecondary, 19);
        LucideIcons.ApplyTo(_resetButton, LucideIcons.RotateCcw);
        EditorTopBarChrome.StyleIconButton(_resetButton, AppTheme.TextSecondary, 19);
        LucideIcons.ApplyTo(_copyButton, LucideIcons.Copy);
        EditorTopBarChrome.StyleIconButton(_copyButton, AppTheme.TextSecondary, 19);
        LucideIcons.ApplyTo(_pasteButton, LucideIcons.ClipboardPaste);
        EditorTopBarChrome.StyleIconButton(_pasteButton, AppTheme.TextSecondary, 19);
        _saveButton.Text = AppTheme.IsCompact ? LucideIcons.Check : "SAVE";
        EditorTopBarChrome.StylePrimaryButton(_saveButton);
        // Saving only makes sense when the feature editor opened the lab and waits for a result.
        _saveButton.Visible = EngineLabHandoff.Active; // Only the feature editor's embed hands a result back

        var portrait = AppTheme.IsPortrait;
        _workspace.Vertical = portrait;
        EditorTopBarChrome.StyleDock(_dock, portrait
            ? EditorTopBarChrome.DockEdge.Bottom
            : EditorTopBarChrome.DockEdge.Right);
        // In portrait the dock takes 45% of the viewport height. In landscape it is a 340 px
        // column, scaled for the screen.
        _dock.CustomMinimumSize = portrait
            ? new Vector2(0, GetViewportRect().Size.Y * PortraitDockFraction)
            : new Vector2(AppTheme.S(DockWidth), 0);
        _dock.SizeFlagsHorizontal = portrait ? Control.SizeFlags.ExpandFill : Control.SizeFlags.ShrinkEnd;
        _dock.SizeFlagsVertical = portrait ? Control.SizeFlags.ShrinkEnd : Control.SizeFlags.ExpandFill;

        var dockMargin = Mathf.RoundToInt(AppTheme.S(12f));
        _dockContent.AddThemeConstantOverride("margin_left", dockMargin);
        _dockContent.AddThemeConstantOverride("margin_right", dockMargin);
        _dockContent.AddThemeConstantOverride("margin_top", dockMargin);
        _dockContent.AddThemeConstantOverride("margin_bottom", dockMargin);
        _sliderBox.AddThemeConstantOverride("separation", Mathf.RoundToInt(AppTheme.S(8f)));
        var firstSectionHeading = true;
        foreach (var child in _sliderBox.GetChildren(includeInternal: false))
        {
            if (child is Label section &&
                ((string)section.Name).StartsWith("Section", StringComparison.Ordinal))
            {
                UiKit.ApplySectionLabel(section);
                // The first heading gets no gap above it, and every later heading gets 16 px to
                // separate the sections.
                section.CustomMinimumSize = new Vector2(0,
                    firstSectionHeading ? 0 : AppTheme.S(16f));
                section.VerticalAlignment = VerticalAlignment.Bottom;
                firstSectionHeading = false;
            }
        }

        _colors.AddThemeConstantOverride("separation", Mathf.RoundToInt(AppTheme.S(8f)));
        ApplyFormLabel(_coolLabel);
        ApplyFormLabel(_hotLabel);
        foreach (var swatch in new[] { _coolPick, _hotPick })
        {
            UiKit.ApplyButton(swatch, AppTheme.TextPrimary, new Vector2(40, 40));
            swatch.SizeFlagsHorizontal = Control.SizeFlags.ShrinkCenter;
            swatch.SizeFlagsVertical = Control.SizeFlags.ShrinkCenter;
        }

        var pulseSpacing = Mathf.RoundToInt(AppTheme.S(8f));
        _pulseActions.AddThemeConstantOverride("separation", pulseSpacing);
        UiKit.ApplyDialogButton(_pulsePresetButton, primary: false);
        UiKit.ApplyDialogButton(_steadyButton, primary: false);
        ApplyPlumeLayout(pulseSpacing);
    }

    private static void ApplyFormLabel(Label label)
    {
        UiKit.ApplySansLabel(label, 11, AppTheme.TextSecondary);
        label.VerticalAlignment = VerticalAlignment.Center;
    }

    private void PickColor(ColorSwatchButton swatch, string title, Action<FlameColor> apply)
    {
        UiAudio.Instance?.PlayClick();
        BuilderColorPicker.Open(GetNode("UiLayer"), title, swatch.Argb, false,
            argb =>
            {
                if (argb is not { } hex)
                {
                    return;
                }

                // The picker returns no usable alpha, so the swatch is always forced fully opaque.
                // A cancelled picker passes null and changes nothing.
                swatch.Argb = hex | 0xFF000000u;
                swatch.QueueRedraw();
                apply(FromArgb(hex));
            });
    }

    // ─────────────────────────────────────────── actions

    private void GoBack()
    {
        UiAudio.Instance?.PlayClack();
        // When the lab was opened from the editor, going back returns there rather than to the
        // main menu.
        GetTree().ChangeSceneToFile(EngineLabHandoff.Active ? "res://scenes/mods.tscn" : "res://scenes/main_menu.tscn");
    }

    private void ResetStyle()
    {
        UiAudio.Instance?.PlayClick();
        // A reset is its own kind of step. Two resets within 700 ms fold into one undo step.
        Remember("reset");
        _style = FlameStyle.For(_def);
        _outlet = 0;
        ApplyStyleToUi();
        PushOverride();
    }

    /// <summary>Called before every edit: remembers what to put back if that edit was a mistake.</summary>
    private void Remember(string kind = "")
    {
        var now = Time.GetTicksMsec();
        // Merging needs a non-empty kind that matches the previous edit's kind, with less than 700
        // ms since that edit. Every call moves _undoAt forward, so a slider held in motion keeps
        // merging for as long as each value lands within 700 ms of the last one. An empty kind
        // never merges.
        var merge = kind.Length > 0 && kind == _undoKind && now - _undoAt < UndoMergeMs;
        _undoKind = kind;
        _undoAt = now;
        if (!merge)
        {
            // The cap drops the oldest step first, so the newest 100 edits can always be undone.
            if (_undo.Count >= MaxUndoSteps)
            {
                _undo.RemoveAt(0);
            }

            // The stored pair is the look before this edit. Undo depends on every edit replacing
            // _style with a new value rather than changing the stored one in place.
            _undo.Add((_style, _outlet));
        }

        _undoButton.Disabled = false;
    }

    /// <summary>The next edit after a pointer release is a new tuning action, not more of the slider's.</summary>
    private void BreakUndoRun() => _undoKind = "";

    private void ClearUndo()
    {
        _undo.Clear();
        _undoKind = "";
        if (_undoButton is not null)
        {
            _undoButton.Disabled = true;
        }
    }

    private void Undo()
    {
        if (_undo.Count == 0 || _def is null)
        {
            return;
        }

        UiAudio.Instance?.PlayClick();
        (_style, _outlet) = _undo[^1];
        _undo.RemoveAt(_undo.Count - 1);
        // After an undo, the next slider move starts a fresh step instead of merging into the one
        // just undone.
        _undoKind = "";
        _undoButton.Disabled = _undo.Count == 0;
        ApplyStyleToUi();
        PushOverride();
    }

    /// <summary>
    /// Copies the current knobs as the same `"flame"` JSON the part editors paste, so tuning can be moved
    /// into content by hand.
    /// </summary>
    private void CopyStyle()
    {
        UiAudio.Instance?.PlayClick();
        DisplayServer.ClipboardSet(StyleJson());
    }

    /// <summary>
    /// Replaces every knob with clipboard flame JSON, the part editors' exact vocabulary, so a look travels
    /// between this lab and a part editor without retyping. Any non-flame clipboard is refused with words.
    /// </summary>
    private void PasteStyle()
    {
        if (_def is null)
        {
            return;
        }

        UiAudio.Instance?.PlayClick();
        if (!PartDefCodec.TryParseFlameText(DisplayServer.ClipboardGet(), out FlameStyle style, out var reason))
        {
            var modal = UiModal.Open(GetNode("UiLayer"), "Can't paste", 420, false);
            modal.Content.AddChild(UiKit.BodyLabel(reason, 13));
            modal.AddAction("OK", modal.Close, true);
            return;
        }

        // A paste never merges with a slider burst, because its kind differs from any row key.
        Remember("paste"); // A paste is its own undo step
        // Clearing the kind straight away means two pastes in quick succession still make two
        // separate undo steps.
        BreakUndoRun();
        _style = style;
        _outlet = 0;
        ApplyStyleToUi();
        PushOverride();
    }

    private void SaveStyle()
    {
        UiAudio.Instance?.PlayClick();
        // A selection past the end or a NaN row must not leave the lab as the feature's answer.
        EngineLabHandoff.ResultStyle = FlamePlumeEdits.Normalize(_style);
        GetTree().ChangeSceneToFile("res://scenes/mods.tscn");
    }

    private void OnRowEdited(string key, double v)
    {
        switch (key)
        {
            case "throttle":
                _throttle = (float)v;
                break;
            case "atmosphere":
                _atmosphere = (float)v;
                break;
            case "gimbal":
                _gimbal = (float)v;
                break;
            default:
                // Placement and gate keys edit the selected plume's own fields. Every other key
                // edits the look, and the throttle, atmosphere and gimbal rows only steer the
                // preview.
                if (Array.IndexOf(PlacementKeys, key) >= 0 || Array.IndexOf(GateKeys, key) >= 0)
                {
                    EditPlumeValue(key, v);
                }
                else
                {
                    // The row key is the undo kind, so dragging one slider merges its values but
                    // moving to another slider starts a new step.
                    EditLook(look => WithLookValue(look, key, v), refreshUi: false, kind: key);
                }

                break;
        }
    }

    /// <summary>
    /// Where a plume's look goes: the shared look, or the selected plume's own one when that plume's
    /// "Own look" is on (<see cref="FlamePlumeEdits"/> decides which).
    /// </summary>
    private void EditLook(Func<FlameStyle, FlameStyle> edit, bool refreshUi = true, string kind = "")
    {
        Remember(kind);
        _style = FlamePlumeEdits.EditLook(_style, _outlet, edit);
        if (refreshUi)
        {
            ApplyStyleToUi(); // Toggling "Own look" changes what the controls below report
        }

        PushOverride();
    }

    /// <summary>
    /// Discrete dock actions (presets): a click, then an edit that is always its own undo step.
    /// </summary>
    private void ClickEditLook(Func<FlameStyle, FlameStyle> edit)
    {
        UiAudio.Instance?.PlayClick();
        EditLook(edit);
    }

    private static FlameStyle WithLookValue(FlameStyle f, string key, double v) => key switch
    {
        // Plume shape and light.
        "temperature" => f with { Temperature = v },
        "spreading" => f with { Spreading = v },
        "radialFlatness" => f with { RadialFlatness = v },
        // Animation.
        "turbulence" => f with { Turbulence = v },
        "vacuumGlow" => f with { VacuumGlow = v },
        "coreWidth" => f with { CoreWidth = v },
        "edgeSoftness" => f with { EdgeSoftness = v },
        "shockStrength" => f with { ShockStrength = v },
        "shockSpacing" => f with { ShockSpacing = v },
        "distort" => f with { Distort = v },
        "flicker" => f with { Flicker = v },
        "intensity" => f with { Intensity = v },
        "swirl" => f with { Swirl = v },
        "swirlSpeed" => f with { SwirlSpeed = v },
        "swirlScale" => f with { SwirlScale = v },
        "swirlStart" => f with { SwirlStart = v },
        "scrollSpeed" => f with { ScrollSpeed = v },
        "tailPower" => f with { TailPower = v },
        "expansionRatio" => f with { ExpansionRatio = v },
        "aperture" => f with { Aperture = v },
        "vacuumLengthBoost" => f with { VacuumLengthBoost = v },
        "afterburn" => f with { Afterburn = v },
        // Tinting and body.
        "opacity" => f with { Opacity = v },
        "machDisk" => f with { MachDisk = v },
        "sootFilm" => f with { SootFilm = v },
        "spikeTip" => f with { SpikeTip = v },
        "smoke" => f with { Smoke = v },
        // Cooling cycle.
        "pulseInterval" => f with { PulseInterval = v },
        "pulseLength" => f with { PulseLength = v },
        "pulseFloor" => f with { PulseFloor = v },
        "pulseOffset" => f with { PulseOffset = v },
        _ => f,
    };
    /// <summary>The knob value a slider row shows for its key.</summary>
    private static double LookValue(FlameStyle f, string key) => key switch
    {
        // Plume shape and light.
        "temperature" => f.Temperature,
        "spreading" => f.Spreading,
        "radialFlatness" => f.RadialFlatness,
        // Animation.
        "turbulence" => f.Turbulence,
        "vacuumGlow" => f.VacuumGlow,
        "coreWidth" => f.CoreWidth,
        "edgeSoftness" => f.EdgeSoftness,
        "shockStrength" => f.ShockStrength,
        "shockSpacing" => f.ShockSpacing,
        "distort" => f.Distort,
        "flicker" => f.Flicker,
        "intensity" => f.Intensity,
        "swirl" => f.Swirl,
        "swirlSpeed" => f.SwirlSpeed,
        "swirlScale" => f.SwirlScale,
        "swirlStart" => f.SwirlStart,
        "scrollSpeed" => f.ScrollSpeed,
        "tailPower" => f.TailPower,
        "expansionRatio" => f.ExpansionRatio,
        "aperture" => f.Aperture,
        "vacuumLengthBoost" => f.VacuumLengthBoost,
        "afterburn" => f.Afterburn,
        // Tinting and body.
        "opacity" => f.Opacity,
        "machDisk" => f.MachDisk,
        "sootFilm" => f.SootFilm,
        "spikeTip" => f.SpikeTip,
        "smoke" => f.Smoke,
        // Cooling cycle.
        "pulseInterval" => f.PulseInterval,
        "pulseLength" => f.PulseLength,
        "pulseFloor" => f.PulseFloor,
        "pulseOffset" => f.PulseOffset,
        _ => 0,
    };

    /// <summary>Shows or hides the rows with these keys.</summary>
    private void SetRowsVisible(string[] keys, bool visible)
    {
        foreach (var key in keys)
        {
            if (_rows.TryGetValue(key, out var row))
            {
                row.Visible = visible;
            }
        }
    }

    private void SetRow(string key, double v)
    {
        if (_rows.TryGetValue(key, out var row))
        {
            row.SetValueNoSignal(v);
        }
    }

    /// <summary>Paints every row from the style and the selected plume.</summary>
    private void ApplyStyleToUi()
    {
        SetRow("throttle", _throttle);
        SetRow("atmosphere", _atmosphere);
        SetRow("gimbal", _gimbal);

        var look = FlamePlumeEdits.LookAt(_style, _outlet);
        foreach (var key in LookKeys)
        {
            SetRow(key, LookValue(look, key));
        }
        ApplyPlumeUi();
        _overPartsToggle?.SetPressedNoSignal(look.DrawOverParts);

        _coolPick.Argb = ToArgb(look.CoolColor);
        _hotPick.Argb = ToArgb(look.HotColor);
        _coolPick.QueueRedraw();
        _hotPick.QueueRedraw();
    }

    /// <summary>
    /// Feeds the edited style to the one part it came from, leaving every other engine on its own look.
    /// </summary>
    private void PushOverride()
    {
        // The closure holds the style as it is at this moment. Any later change to _style reaches
        // the preview only through another call to this method.
        var tuned = _style;
        var target = PartChoice.From(_def); // By value so the override never reaches back into the lab's def
        // The override is compared by part choice on every call. Any other part the renderer asks
        // about gets its catalogue look.
        EngineFlameRenderer.DebugStyleOverride = def =>
            PartChoice.From(def) == target ? tuned : FlameStyle.For(def);
    }

    private static uint ToArgb(FlameColor c)
    {
        // Each channel is clamped to 0..1 first, so a value above 1 cannot spill into the next
        // byte. For example, 0.5 × 255 = 127.5 rounds to 128.
        uint B(double v) => (uint)Math.Round(Math.Clamp(v, 0.0, 1.0) * 255.0);
        return 0xFF000000u | (B(c.R) << 16) | (B(c.G) << 8) | B(c.B);
    }

    private static FlameColor FromArgb(uint v)
        => FlameColor.Rgb((v >> 16 & 0xFF) / 255f, (v >> 8 & 0xFF) / 255f, (v & 0xFF) / 255f);

    /// <summary>
    /// The text is a `"flame": {…}` member rather than a whole JSON object, so it pastes into a
    /// part's JSON as one property.
    /// </summary>
    private string StyleJson() => $"\"flame\": {PartDefCodec.FlameToJson(FlamePlumeEdits.Normalize(CopiedStyle())).ToJsonString(JsonOptions.Indented())}";

    /// <summary>An engine's style without its own exhaust copies with the engine's fuel, so the paste reproduces the art.</summary>
    private FlameStyle CopiedStyle()
    {
        // The fuel is only filled in for an engine with no exhaust of its own. A thruster block,
        // or a style that already names its exhaust, is copied as it stands.
        return _style.Exhaust is not null || _def?.Engine is null
            ? _style
            : _style with { Exhaust = _def.FuelType };
    }
}
