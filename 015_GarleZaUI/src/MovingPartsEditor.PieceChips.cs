/*
 * Builds the widgets of the moving-parts editor: square chips for the pieces, the deploy bar with
 * its duration field and checkpoint buttons, the live preview bar, and the motions list with its
 * preset picker. Chips and thumbnails find a piece's art through one three-step fallback. Each
 * rebuild method clears its slot first, so it can be run again after any edit. The bars read
 * editor state such as DeployEnabled, KeyTimes, ActiveKey and Pieces when they are built, and
 * their controls write preview flags back through callbacks that queue a timeline redraw. Motion
 * titles and icons are chosen by kind first, then by source or property.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using GarleZa.Core.Maths;
using GarleZa.Core.Rocket;
using GarleZa.Core.Rocket.Parts;
using GarleZa.Engine;
namespace GarleZa.UI;

/// <summary>
/// The editor for a part's moving pieces: each piece's art, when it moves as the part opens, and the motions it
/// plays, with a live preview of engine, power and steering.
/// </summary>
public partial class MovingPartsEditor : Control
{
    /// <summary>
    /// A square chip for one moving piece, headed by its art, with a marker when the piece has motions.
    /// </summary>
    Control PieceChip(int index)
    {
        // The index must be valid for Pieces, and the Pressed handler below keeps this same index,
        // so the chips need rebuilding whenever pieces are added, removed or reordered.
        var piece = Pieces[index];
        // Selection is read only here, into ButtonPressed and the keycap variant, so a chip shows
        // the selection as it was when the chip was built.
        bool selected = index == SelectedPiece;
        var button = new Button
        {
            ToggleMode = true, ButtonPressed = selected, TooltipText = piece.Id,
            FocusMode = Control.FocusModeEnum.None, CustomMinimumSize = AppTheme.TouchMin(new Vector2(52f, 52f)),
        };

        // Accent chrome marks the selected chip and RowCard marks the rest, the same pairing
        // StyleViewToggle switches between.
        Keycap.Attach(button, selected ? KeycapChrome.Variant.Accent : KeycapChrome.Variant.RowCard, 2f, 4f, 4f);
        // The inset ignores the mouse so that clicks on the art reach the button underneath.
        var inset = new MarginContainer { MouseFilter = Control.MouseFilterEnum.Ignore };
        inset.SetAnchorsAndOffsetsPreset(Control.LayoutPreset.FullRect);
        // Theme margins are integer constants, so the scaled padding is rounded before use.
        int framePad = Mathf.RoundToInt(AppTheme.S(6f));
        foreach (var edge in new[] { "margin_left", "margin_top", "margin_right", "margin_bottom" })
        {
            inset.AddThemeConstantOverride(edge, framePad);
        }
        // A 36-unit thumbnail inside a 52-unit chip, with the padding on every side.
        inset.AddChild(Thumb(piece, 36f));
        button.AddChild(inset);
        // The rotate marker sits in the top-right corner only when the piece has at least one
        // motion, and it also ignores the mouse.
        if (piece.Motions.Count > 0)
        {
            var marker = UiKit.IconLabel(LucideIcons.RotateCw, 11, AppTheme.AccentBright);
            marker.MouseFilter = Control.MouseFilterEnum.Ignore;
            marker.SetAnchorsAndOffsetsPreset(Control.LayoutPreset.TopRight);
            button.AddChild(marker);
        }
        button.Pressed += () => SelectPiece(index);
        return button;
    }

    /// <summary>A piece's art as a square thumbnail, kept at its aspect and centred.</summary>
    TextureRect Thumb(EditablePiece piece, float side) =>
        new()
        {
            Texture = PieceTexture(piece),
            CustomMinimumSize = AppTheme.Size(side, side),
            ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize,
            StretchMode = TextureRect.StretchModeEnum.KeepAspectCentered,
            MouseFilter = Control.MouseFilterEnum.Ignore,
            FlipH = false,
        };

    /// <summary>A piece's art: the resolved pick first, then the part's art atlas, then a resource path.</summary>
    internal Texture2D? PieceTexture(EditablePiece piece)
    {
        // The resolver is tried only for a non-empty texture string; if the resolver is unset or
        // returns null, the atlas is tried next.
        if (piece.Texture.Length > 0 && Assets.ResolveTexture?.Invoke(piece.Texture) is { } picked)
        {
            return picked;
        }
        // _def must already be set. The atlas is looked up by the part's art key and then by the
        // piece's Id.
        var atlas = DeployableArtCache.For(PartArtKey.For(_def!));
        if (atlas != null && atlas.TryGetValue(piece.Id, out var atlasTexture))
        {
            return atlasTexture;
        }
        return piece.Texture.StartsWith("res://", System.StringComparison.Ordinal)
            && ResourceLoader.Exists(piece.Texture) ? GD.Load<Texture2D>(piece.Texture) : null;
    }

    /// <summary>
    /// The structural badges a piece carries: attached, moving when the part opens, motions, and solid.
    /// </summary>
    IEnumerable<(string Icon, string Tip)> Badges(EditablePiece piece)
    {
        // Badges are yielded lazily in a fixed order: attached, moves on opening, motion count,
        // solid.
        if (piece.AttachTo is not null)
        {
            yield return (LucideIcons.Link, Loc.F("Attached to {0}", piece.AttachTo));
        }
        // The opening badge also needs deploy switched on, so keyed poses stay unbadged while
        // deploy is off.
        if (DeployEnabled && piece.HasDeploy(KeyTimes))
        {
            yield return (LucideIcons.Move, Loc.T("Moves when the part opens"));
        }
        if (piece.Motions.Count > 0)
        {
            yield return (LucideIcons.RotateCw, Loc.P(piece.Motions.Count, "{0} motion", "{0} motions"));
        }
        if (piece.HasCollision)
        {
            yield return (LucideIcons.Shield, Loc.T("Solid"));
        }
    }

    void RebuildDeployBar()
    {
        // Both slots are emptied first so repeated rebuilds do not stack controls.
        ClearChildren(_deployToggleSlot!);
        ClearChildren(_keyActions!);

        // The toggle is made first but added after the duration field, so the field sits to its
        // left.
        var toggle = BarToggle(Loc.T("On"), DeployEnabled);
        toggle.TooltipText = Loc.T("Players tap the part (or stage it) to open and close it");
        toggle.Toggled += SetDeployEnabled;
        if (DeployEnabled)
        {
            // The duration sits right before the On toggle. No label of its own: the field's unit says what it is.
            var seconds = new InspectorNumberField(Loc.T("TIME"), DeploySeconds, 0.05, 0.05, 60.0, "s", decimals: 2);
            seconds.CustomMinimumSize = new Vector2(AppTheme.S(AppTheme.IsCompact ? 96 : 118), 0f);
            seconds.SizeFlagsHorizontal = Control.SizeFlags.ShrinkEnd;
            seconds.Committed += v =>
            {
                // Undo is recorded before DeploySeconds changes, so undoing restores the old
                // duration; then the edit is marked, the status refreshed and the timeline
                // redrawn.
                PushUndoFor(seconds);
                DeploySeconds = v;
                Touch();
                RefreshStatus();
                _timeline!.QueueRedraw();
            };
            _deployToggleSlot!.AddChild(seconds);
        }
        _deployToggleSlot!.AddChild(toggle);
        // With deploy off the row is hidden and the method returns before building any key
        // actions, leaving that slot empty.
        _deployRow!.Visible = DeployEnabled;
        if (!DeployEnabled)
        {
            return;
        }

        var add = UiKit.IconButton(LucideIcons.Diamond, AddCheckpointAtPreview, 36);
        add.TooltipText = Loc.T("Add a point here, to pose the part partway through opening");
        var remove = UiKit.IconButton(LucideIcons.Trash, RemoveActiveCheckpoint, 36);
        remove.TooltipText = Loc.T("Remove the selected point");
        // Only interior checkpoints can be removed. With 3 keys, only ActiveKey 1 enables the
        // button; with 2 keys, or with ActiveKey at 0 or below, it stays disabled.
        remove.Disabled = ActiveKey <= 0 || ActiveKey >= KeyTimes.Count - 1;
        _keyActions!.AddChild(add);
        _keyActions.AddChild(remove);
    }

    static void StyleViewToggle(Button key, bool on)
    {
        // Only direct, non-internal children are searched. If no KeycapBg is found, only the font
        // colour changes.
        var chrome = key.GetChildren(includeInternal: false).OfType<KeycapBg>().FirstOrDefault();
        if (chrome != null)
        {
            chrome.StyleVariant = on ? KeycapChrome.Variant.Accent : KeycapChrome.Variant.RowCard;
            chrome.QueueRedraw();
        }
        UiThemeBinding.AddUiColorOverride(key, "font_color", on ? AppTheme.AccentBright : AppTheme.TextSecondary);
    }

    static UiToggle BarToggle(string text, bool pressed)
    {
        var toggle = UiToggle.Labeled(text, pressed);
        // No wrapping, shrinking to the start, and a theme-scaled 12-point font keep the toggle
        // compact in a bar row.
        toggle.AutowrapMode = TextServer.AutowrapMode.Off;
        toggle.SizeFlagsHorizontal = Control.SizeFlags.ShrinkBegin;
        toggle.AddThemeFontSizeOverride("font_size", AppTheme.FontSize(12));
        return toggle;
    }

    void RebuildLiveBar()
    {
        ClearChildren(_liveRow!);
        // Motions from all pieces are pooled; if there are none, the whole bar is hidden and left
        // empty.
        var motions = Pieces.SelectMany(p => p.Motions).ToList();
        _liveBar!.Visible = motions.Count > 0;
        if (motions.Count == 0)
        {
            return;
        }

        bool compact = AppTheme.IsCompact;
        // Compact layouts drop the PREVIEW label to save width.
        if (!compact)
        {
            var preview = UiKit.SectionLabel(Loc.T("PREVIEW"), false);
            preview.VerticalAlignment = VerticalAlignment.Center;
            // The label's height matches the touch minimum for a 34-unit control so it lines up
            // with the toggles.
            preview.CustomMinimumSize = new Vector2(0f, AppTheme.TouchMin(new Vector2(0f, 34f)).Y);
            _liveRow!.AddChild(preview);
        }
        {
            // The Motions toggle appears whenever any motion exists.
            var play = MiniToggle(Loc.T("Motions"), LucideIcons.Play, Loc.T("Play looping motions in the preview"),
                LivePreview, v => { LivePreview = v; _timeline?.QueueRedraw(); });
            _liveRow!.AddChild(play);
        }

        // The engine controls appear only when some motion is driven by the engine.
        if (motions.Any(m => m.Kind is PieceMotionKind.Follow ? m.Source == PieceMotionSource.Throttle
            : m.Trigger == PieceMotionTrigger.EngineFiring))
        {
            var engine = MiniToggle(Loc.T("Engine"), LucideIcons.Flame, Loc.T("Preview with the engine firing"),
                PreviewEngine, v => { PreviewEngine = v; _timeline?.QueueRedraw(); });
            _liveRow!.AddChild(engine);
            // Compact layouts pass an empty label. The field runs from 0 to 100 percent in steps
            // of 5.
            var throttle = new InspectorNumberField(compact ? "" : Loc.T("THR"),
                PreviewThrottle * 100.0, 5.0, 0.0, 100.0, "%", decimals: 0)
            {
                TooltipText = Loc.T("Preview throttle"),
                CustomMinimumSize = new Vector2(AppTheme.S(compact ? 84 : 116), 0f),
                SizeFlagsHorizontal = Control.SizeFlags.ShrinkBegin,
            };
            // The field shows percent but PreviewThrottle is a fraction, so 75 becomes 0.75.
            // Playing restarts the preview rather than only redrawing it.
            throttle.Committed += v => { PreviewThrottle = v / 100.0; SetPlaying(true); };
            _liveRow!.AddChild(throttle);
        }
        // Power appears only for non-Follow motions whose trigger is Powered.
        if (motions.Any(m => m.Kind != PieceMotionKind.Follow && m.Trigger == PieceMotionTrigger.Powered))
        {
            var power = MiniToggle(Loc.T("Power"), LucideIcons.Zap, Loc.T("Preview with electric power"),
                PreviewPowered, v => { PreviewPowered = v; _timeline?.QueueRedraw(); });
            _liveRow!.AddChild(power);
        }

        // Steering needs no toggle of its own, only a number for the preview angle.
        if (motions.Any(m => m.TracksAngleSource))
        {
            // The angle is edited in degrees from -30 to 30 and stored in radians, so 15 becomes
            // about 0.262.
            var gimbal = new InspectorNumberField(compact ? "" : Loc.T("STEER"),
                Mathf.RadToDeg(PreviewGimbal), 1.0, -30.0, 30.0, "°", decimals: 0)
            {
                TooltipText = Loc.T("Preview steering (engine gimbal and fin deflection)"),
                CustomMinimumSize = new Vector2(AppTheme.S(compact ? 76 : 124), 0f),
                SizeFlagsHorizontal = Control.SizeFlags.ShrinkBegin,
            };
            // This callback only stores the angle; it neither redraws nor restarts the preview.
            gimbal.Committed += v => PreviewGimbal = Mathf.DegToRad(v);
            _liveRow!.AddChild(gimbal);
        }
    }

    /// <summary>
    /// A part that demonstrates several motion kinds: a spinning nozzle on an engine, a band that rolls along its
    /// hull, a ring and a beacon.
    /// </summary>
    internal static PartDef DevMotionDemoDef() =>
        new()
        {
            Id = "rf.__motion-demo", Name = "Spin Drive", Width = 2.0, Height = 2.4, DryMass = 900.0,
            Engine = new EngineSpec
            {
                MaxThrust = 400000.0, IspVacuum = 900.0, IspSeaLevel = 300.0,
                FuelFlowRate = 45.0, MaxGimbalAngleRad = 0.12, FlameLengthCells = 30.0,
            },
            Deploy = new DeployableSpec
            {
                Pieces = new DeployablePieceSpec[]
                {
                    new()
                    {
                        // Presets are taken by position (7, 1, 4 and 5), so MotionPresets needs at
                        // least eight entries, and reordering it changes this demo.
                        Id = "nozzle", Texture = "res://assets/parts/images/engine_raptor_EngineNozzle.png",
                        Rect = new PartLocalRect(-0.8, 0.5, 1.6, 1.4), Pivot = new Vec2D(0.0, 0.55),
                        Motions = new[] { MotionPresets[7].Spec },
                    },
                    new()
                    {
                        Id = "drum", Texture = "res://assets/parts/images/FuelTankBanded.png",
                        Rect = new PartLocalRect(-1.0, -1.2, 2.0, 1.8),
                        Motions = new[] { MotionPresets[1].Spec with { ScrollSpeed = new Vec2D(1.2, 0.0) } },
                    },
                    new()
                    {
                        Id = "ring", Texture = "res://assets/parts/images/DockingPort.png",
                        Rect = new PartLocalRect(-0.9, 0.35, 1.8, 0.3), Motions = new[] { MotionPresets[4].Spec },
                    },
                    new()
                    {
                        Id = "beacon", Texture = "res://assets/parts/images/Battery_8_2.png",
                        Rect = new PartLocalRect(-0.15, -1.45, 0.3, 0.25), Motions = new[] { MotionPresets[5].Spec },
                    },
                },
            },
        };

    /// <summary>Every motion the selected piece plays, and a button to add another.</summary>
    Control MotionsSection(EditablePiece p)
    {
        // Cards follow the order of the motions list, so index i in MotionCard matches
        // p.Motions[i].
        var box = Stack(8f);
        for (int i = 0; i < p.Motions.Count; i++)
        {
            box.AddChild(MotionCard(p, i));
        }
        if (p.Motions.Count == 0)
        {
            // The hint shows only when there are no motions; the add button below is always
            // present.
            box.AddChild(Hint(Loc.T("Loops and live effects: spinning, rolling, pistons, lights, steering.")));
        }

        var add = UiKit.OutlinedButton(Loc.T("ADD MOTION"), () => OpenMotionPicker(p), LucideIcons.Plus);
        // The add button stretches to the full width of the stack.
        add.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
        box.AddChild(add);
        return box;
    }

    void OpenMotionPicker(EditablePiece p)
    {
        var modal = UiModal.Open(this, Loc.T("Add motion"), 560, true, 0.8f, null, 0.8f);
        foreach (var preset in MotionPresets)
        {
            // Each row adds its own preset's Spec to this piece.
            var captured = preset;
            // Undo is recorded before the add, and the modal closes before the editor refreshes
            // and flashes the preset's title.
            var detail = UiKit.DetailActionRow(captured.Icon, Loc.T(captured.Title), Loc.T(captured.Detail),
                () => { PushUndo(); p.Motions.Add(captured.Spec); modal.Close(); Touch(); RefreshAll(); Flash(Loc.F("Added {0}.", Loc.T(captured.Title))); });
            modal.Content.AddChild(detail);
        }
    }

    internal static string MotionTitle(PieceMotionSpec m)
    {
        // Spin and Scroll have fixed titles. Follow is named by source, and any source not listed
        // falls back to a throttle title chosen by Opacity. Other kinds are named by property; an
        // Offset with a Triangle wave is a piston, and the opacity fallback blinks only when
        // Amount.X is positive.
        return m.Kind switch
        {
            PieceMotionKind.Spin => Loc.T("Spin"),
            PieceMotionKind.Scroll => Loc.T("Rolling surface"),
            PieceMotionKind.Follow => m.Source switch
            {
                PieceMotionSource.Gimbal => Loc.T("Steer with gimbal"),
                PieceMotionSource.WheelRoll => Loc.T("Roll with wheel"),
                PieceMotionSource.ControlDeflection => m.Property == PieceMotionProperty.Turn ? Loc.T("Tilt with fin") : Loc.T("Swing with fin"),
                _ => m.Property == PieceMotionProperty.Opacity ? Loc.T("Glow with throttle") : Loc.T("Follow throttle"),
            },
            _ => m.Property switch
            {
                PieceMotionProperty.Rotation => Loc.T("Swing"),
                PieceMotionProperty.Turn => Loc.T("Tilt"),
                PieceMotionProperty.Offset => m.Wave == PieceMotionWave.Triangle ? Loc.T("Piston") : Loc.T("Slide"),
                PieceMotionProperty.Scale => Loc.T("Pulse"),
                _ => m.Amount.X > 0 ? Loc.T("Blinking light") : Loc.T("Light"),
            },
        };
    }

    static string MotionIcon(PieceMotionSpec m)
    {
        // The Follow arms are tried in order: Gimbal, then ControlDeflection, and every other
        // source, WheelRoll included, gets the flame. Kinds other than Spin, Scroll and Follow are
        // chosen by property.
        return m.Kind switch
        {
            PieceMotionKind.Spin => LucideIcons.Fan,
            PieceMotionKind.Scroll => LucideIcons.Repeat,
            PieceMotionKind.Follow when m.Source == PieceMotionSource.Gimbal => LucideIcons.Crosshair,
            PieceMotionKind.Follow when m.Source == PieceMotionSource.ControlDeflection => LucideIcons.FlipVertical,
            PieceMotionKind.Follow => LucideIcons.Flame,
            _ => m.Property switch
            {
                PieceMotionProperty.Rotation => LucideIcons.RotateCw,
                PieceMotionProperty.Turn => LucideIcons.FlipVertical,
                PieceMotionProperty.Offset => LucideIcons.MoveVertical,
                PieceMotionProperty.Scale => LucideIcons.Scaling,
                _ => LucideIcons.Lightbulb,
            },
        };
    }
}
