/*
 * Builds the editor card for each motion on a piece, and holds the helpers that card and the rest
 * of the editor use for image names and solid shapes. MotionCard reads one PieceMotionSpec and
 * shows only the controls that suit its kind, trigger, source and property. Each control writes
 * back through EditMotion with a `with` copy of the spec. Choices that change which controls
 * belong on the card then call RebuildMotions. The static image helpers work with Godot resource
 * paths and keep the stock list cached after the first call, and the shape editor turns a piece's
 * polygons into centre-relative points and back.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using Godot;
using GarleZa.Core.Maths;
using GarleZa.Core.Rocket.Parts;
using GarleZa.Engine;
using GarleZa.Mods;

namespace GarleZa.UI;

public partial class MovingPartsEditor : Control
{
    /// <summary>
    /// Each callback captures the piece and the index, so it always edits the motion at that
    /// position when it fires, not a stored spec.
    /// </summary>
    private Control MotionCard(EditablePiece p, int index)
    {
        PieceMotionSpec m = p.Motions[index];
        PanelContainer card = UiKit.Card();
        card.SizeFlagsHorizontal = SizeFlags.ExpandFill;
        VBoxContainer stack = Stack();
        card.AddChild(stack);

        HBoxContainer header = new() { SizeFlagsHorizontal = SizeFlags.ExpandFill };
        header.AddThemeConstantOverride("separation", Mathf.RoundToInt(AppTheme.S(8f)));
        Label glyph = UiKit.IconLabel(MotionIcon(m), 16, AppTheme.AccentBright);
        glyph.VerticalAlignment = VerticalAlignment.Center;
        header.AddChild(glyph);
        Label title = UiKit.SansLabel(MotionTitle(m), 14, AppTheme.TextPrimary);
        title.SizeFlagsHorizontal = SizeFlags.ExpandFill;
        title.VerticalAlignment = VerticalAlignment.Center;
        header.AddChild(title);
        // The up button is hidden on the first card, where index - 1 would be -1. There is no down
        // button, so moving a motion down is done by moving the one below it up.
        Button up = UiKit.PlainIconButton(LucideIcons.ChevronUp, () => MoveMotion(p, index - 1), 32f);
        up.TooltipText = Loc.T("Move up");
        up.Visible = index > 0;
        header.AddChild(up);
        Button remove = UiKit.PlainIconButton(LucideIcons.Trash, () => RemoveMotion(p, index), 32f);
        remove.TooltipText = Loc.T("Remove motion");
        remove.AddUiColorOverride("font_color", AppTheme.DangerBright);
        header.AddChild(remove);
        stack.AddChild(header);

        // Follow motions are driven by their source rather than by a trigger, so they get no RUNS
        // choice. Changing the trigger rebuilds the card because the hint and the throttle toggle
        // below depend on it.
        if (m.Kind != PieceMotionKind.Follow)
        {
            stack.AddChild(Caption(Loc.T("RUNS")));
            stack.AddChild(Choice(
                [Loc.T("Always"), Loc.T("Engine"), Loc.T("Opened"), Loc.T("Power")],
                Array.IndexOf(Triggers, m.Trigger),
                i => { EditMotion(p, index, v => v with { Trigger = Triggers[i] }); RebuildMotions(); }));
        }
        string triggerHint = TriggerHint(m);
        if (triggerHint is not null)
            stack.AddChild(Hint(triggerHint));

        switch (m.Kind)
        {
            case PieceMotionKind.Spin:
            {
                // RPM is shown as the absolute rate, found as |RadPerSec| × 60 / 2π, and the sign
                // is kept apart as the CW/CCW choice. For example, -2π rad/s shows as 60 RPM, CCW.
                // A new RPM keeps the current sign, and a rate of zero counts as clockwise.
                stack.AddChild(Pair(
                    MotionNumber(Loc.T("RPM"), Math.Abs(m.RadPerSec) * 60.0 / (Math.PI * 2.0), 5, v => EditMotion(p, index, c => c with
                    {
                        RadPerSec = (c.RadPerSec < 0.0 ? -1.0 : 1.0) * v / 60.0 * (Math.PI * 2.0),
                    }), 0, 3819.7186342054883, "", 1),
                    Choice([Loc.T("CW"), Loc.T("CCW")], m.RadPerSec >= 0.0 ? 0 : 1,
                        i => EditMotion(p, index, c => c with
                        {
                            RadPerSec = (i == 0 ? 1.0 : -1.0) * Math.Abs(c.RadPerSec),
                        }))));
                break;
            }
            case PieceMotionKind.Scroll:
            {
                // The four presets are unit steps on one axis, with negative Y meaning up, which
                // matches the DOWNWARD field below editing +Y.
                Vec2D[] dirs =
                [
                    new Vec2D(0, -1), new Vec2D(0, 1), new Vec2D(-1, 0), new Vec2D(1, 0),
                ];
                // Speed is the larger absolute component, not the vector length. For (0.3, -0.6)
                // the speed is 0.6 and the direction is (0.5, -1). That direction matches no
                // preset, so the card selects Custom (index 4).
                double speed = Math.Max(Math.Abs(m.ScrollSpeed.X), Math.Abs(m.ScrollSpeed.Y));
                int dirIndex = Array.FindIndex(dirs, d => d.Equals(ScrollDirection(m)));
                stack.AddChild(Caption(Loc.T("DIRECTION")));
                stack.AddChild(Choice(
                    [Loc.T("Up"), Loc.T("Down"), Loc.T("Left"), Loc.T("Right"), Loc.T("Custom")],
                    dirIndex < 0 ? 4 : dirIndex,
                    i =>
                    {
                        // Custom has no preset direction to write, so picking it leaves the speed
                        // unchanged. Picking Up on a speed of 0.6 writes (0, -0.6).
                        if (i >= dirs.Length)
                            return;
                        EditMotion(p, index, c => c with { ScrollSpeed = dirs[i] * ScrollRate(c) });
                        RebuildMotions();
                    }));
                // Editing SPEED scales the current direction, so the ratio between the axes stays
                // the same. Setting 1.0 on (0.5, -1) gives (0.5, -1).
                stack.AddChild(MotionNumber(Loc.T("SPEED"), speed, 0.05, v =>
                    EditMotion(p, index, c => c with { ScrollSpeed = ScrollDirection(c) * v }), 0.0, 50.0, Loc.T("per s")));
                stack.AddChild(Pair(
                    MotionNumber(Loc.T("SIDEWAYS"), m.ScrollSpeed.X, 0.05, v =>
                        EditMotion(p, index, c => c with { ScrollSpeed = new Vec2D(v, c.ScrollSpeed.Y) }),
                        -50.0, 50.0, Loc.T("per s")),
                    MotionNumber(Loc.T("DOWNWARD"), m.ScrollSpeed.Y, 0.05, v =>
                        EditMotion(p, index, c => c with { ScrollSpeed = new Vec2D(c.ScrollSpeed.X, v) }),
                        -50.0, 50.0, Loc.T("per s"))));
                stack.AddChild(Hint(Loc.T("Speed in picture lengths per second. Set both axes for diagonal motion. Seamless art rolls best.")));
                break;
            }
            case PieceMotionKind.Wave:
            {
                stack.AddChild(Caption(Loc.T("CHANGES")));
                // A new property is passed through ApplyPropertyDefaults, and the card is rebuilt
                // because AmountFields shows different controls for each property.
                stack.AddChild(Choice([.. PropertyNames.Select(Loc.T)], Array.IndexOf(Properties, m.Property),
                    i => { EditMotion(p, index, c => ApplyPropertyDefaults(c, Properties[i])); RebuildMotions(); }));
                stack.AddChild(AmountFields(
                    m, s => EditMotion(p, index, c => s(c))));
                stack.AddChild(Caption(Loc.T("SHAPE")));
                stack.AddChild(Choice([Loc.T("Smooth"), Loc.T("Even"), Loc.T("Ramp"), Loc.T("Step"), Loc.T("Kick")],
                    Array.IndexOf(Waves, m.Wave), i => EditMotion(p, index, c => c with { Wave = Waves[i] })));
                stack.AddChild(Pair(
                    MotionNumber(Loc.T("CYCLE"), m.PeriodSeconds, 0.05, v => EditMotion(p, index, c => c with { PeriodSeconds = v }), MinKeyGap, 600.0, "s"),
                    MotionNumber(Loc.T("DELAY"), m.Phase * 100.0, 5, v => EditMotion(p, index, c => c with { Phase = v / 100.0 }), 0.0, 99.0, "%", 0)));
                break;
            }
            case PieceMotionKind.Follow:
            {
                stack.AddChild(Caption(Loc.T("FOLLOWS")));
                stack.AddChild(Choice(
                    [Loc.T("Throttle"), Loc.T("Steering"), Loc.T("Fin"), Loc.T("Wheel")],
                    Array.IndexOf(Sources, m.Source),
                    i => { EditMotion(p, index, c => ApplySourceChange(c, Sources[i])); RebuildMotions(); }));
                // Angle-tracking follows drive the picture straight from the source angle times
                // GAIN, so they skip the amount fields and the ramp below.
                if (m.TracksAngleSource)
                {
                    if (m.Source == PieceMotionSource.ControlDeflection)
                    {
                        PieceMotionProperty[] angleProps = [PieceMotionProperty.Rotation, PieceMotionProperty.Turn];
                        stack.AddChild(Caption(Loc.T("CHANGES")));
                        // The Turn label maps to the Rotation property and Tilt maps to Turn. A
                        // property that is in neither list falls back to showing the first option.
                        stack.AddChild(Choice([Loc.T("Turn"), Loc.T("Tilt")], Math.Max(0, Array.IndexOf(angleProps, m.Property)),
                            i => { EditMotion(p, index, c => ApplySourceChange(
                                c with { Property = angleProps[i] }, c.Source)); RebuildMotions(); }));
                    }
                    // GAIN is kept in Amount.X with Y zeroed. For example, 1 copies the source
                    // angle and -1 mirrors it.
                    stack.AddChild(MotionNumber(Loc.T("GAIN"), m.Amount.X, 0.1, v => EditMotion(p, index,
                        c => c with { Amount = new Vec2D(v, 0.0) }), -10.0, 10.0, "×"));
                    stack.AddChild(Hint(m.Source switch
                    {
                        PieceMotionSource.Throttle => Loc.T("1 = tilts exactly with the engine. Negative tilts the other way."),
                        PieceMotionSource.WheelRoll => Loc.T("1 = turns exactly with the wheel. Negative turns the other way."),
                        _ => Loc.T("1 = turns exactly with the fin. Negative turns the other way."),
                    }));
                    // Only the Turn (tilt) property has a facing and a depth to set.
                    if (m.Property == PieceMotionProperty.Turn)
                        stack.AddChild(FaceFields(m, s => EditMotion(p, index, c => s(c))));
                }
                else
                {
                    stack.AddChild(Caption(Loc.T("CHANGES")));
                    // The four labels are matched to Properties by position.
                    stack.AddChild(Choice([Loc.T("Turn"), Loc.T("Move"), Loc.T("Size"), Loc.T("Light")],
                        Array.IndexOf(Properties, m.Property),
                        i => { EditMotion(p, index, c => ApplyPropertyDefaults(c, Properties[i])); RebuildMotions(); }));
                    stack.AddChild(AmountFields(m, s => EditMotion(p, index, c => s(c))));
                }
                break;
            }
        }
        // The ramp time and the throttle toggle only apply to motions that are not locked to a
        // source angle. The toggle appears only for triggered kinds that run while an engine
        // fires.
        if (!m.TracksAngleSource)
        {
            VBoxContainer behind = Stack(4);
            behind.AddChild(MotionNumber(Loc.T("RAMP"), m.RampSeconds, 0.05, v => EditMotion(p, index, c => c with { RampSeconds = v }), 0.0, 60.0, "s"));
            if (m.Kind != PieceMotionKind.Follow && m.Trigger == PieceMotionTrigger.EngineFiring)
                behind.AddChild(UiKit.ToggleRow(Loc.T("Follows the throttle"), m.FollowThrottle,
                    v => EditMotion(p, index, c => c with { FollowThrottle = v })));
            stack.AddChild(behind);
        }
        return card;
    }

    /// <summary>Why a motion on this part would simply not happen as set.</summary>
    private string TriggerHint(PieceMotionSpec m)
    {
        // Each check returns a message only when the chosen source cannot exist on this part, and
        // the first match wins. A null result means there is nothing to warn about.
        if (m.Kind == PieceMotionKind.Follow)
        {
            if (m.Source == PieceMotionSource.Throttle && _def.Engine is null)
                return Loc.T("This part has no engine, so there is no steering to follow.");
            if (m.Source == PieceMotionSource.Throttle && _def.Engine!.MaxGimbalAngleRad <= 0.0)
                return Loc.T("This engine's Steering range is 0, so the nozzle never tilts. Set a Steering range in the Engine options.");
            if (m.Source == PieceMotionSource.WheelRoll && _def.Wheel is null)
                return Loc.T("This part is not a wheel, so there is no rolling to follow. Turn on the Wheel ability.");
            // A fin counts only with a Wing whose control deflection is above zero.
            if (m.Source == PieceMotionSource.ControlDeflection && (_def.Wing is null || _def.Wing.ControlDeflectionRad <= 0.0))
                return Loc.T("This part has no control surface, so there is nothing to follow. Turn on the Wing ability and set its Steering range (the Fin ability has none).");
            return m.Source == PieceMotionSource.Throttle && _def.Engine is null
                ? Loc.T("Follows the throttle of any engine on the craft while it fires.")
                : null;
        }
        // Triggered kinds only warn for an engine trigger on a part without its own engine, or an
        // open trigger while opening is off.
        switch (m.Trigger)
        {
            case PieceMotionTrigger.EngineFiring when _def.Engine is null:
                return Loc.T("This part has no engine: runs while any engine on the craft fires.");
            case PieceMotionTrigger.Deployed when !DeployEnabled:
                return Loc.T("This part does not open. Turn on OPEN AND CLOSE under the picture, or pick another trigger.");
            default:
                return null;
        }
    }

    /// <summary>
    /// This is the Chebyshev size of the scroll vector, the same measure the SPEED field shows.
    /// </summary>
    private static double ScrollRate(PieceMotionSpec m)
        => Math.Max(Math.Abs(m.ScrollSpeed.X), Math.Abs(m.ScrollSpeed.Y));

    private static Vec2D ScrollDirection(PieceMotionSpec m)
    {
        double rate = ScrollRate(m);
        // The division makes the larger axis exactly ±1, so direction × rate gives back the
        // original vector. A speed below 1e-9 has no direction, so it defaults to down (0, 1).
        return rate < 1e-9 ? new Vec2D(0.0, 1.0) : m.ScrollSpeed / rate;
    }

    /// <summary>
    /// These are the starting amounts for a newly picked property: 15° of rotation, 0.3 m upward
    /// (shown as Y 0.3), 10% growth on both sides, and a 20° tilt. Any other property gets X 1,
    /// which the light field shows as 100%.
    /// </summary>
    private static Vec2D DefaultAmount(PieceMotionProperty property) => property switch
    {
        PieceMotionProperty.Rotation => new Vec2D(Math.PI / 12.0, 0.0),
        PieceMotionProperty.Offset => new Vec2D(0.0, -0.3),
        PieceMotionProperty.Scale => new Vec2D(0.1, 0.1),
        PieceMotionProperty.Turn => new Vec2D(Math.PI / 9.0, 0.0),
        _ => new Vec2D(1.0, 0.0),
    };

    /// <summary>
    /// What the fields do for this thing: a tilt is a turn-angle plus how it faces, not an x/y push,
    /// and a light has one fraction rather than going dim up to full.
    /// </summary>
    private Control AmountFields(PieceMotionSpec m, Action<Func<PieceMotionSpec, PieceMotionSpec>> set, bool gimbal = false)
    {
        // Each field edits one component through `set`, so the other component keeps its current
        // value.
        switch (m.Property)
        {
            case PieceMotionProperty.Offset:
                // Y is shown negated so that a positive value moves the picture up. A stored -0.3
                // shows as 0.3 m.
                return Pair(
                    MotionNumber("X", m.Amount.X, 0.05, v => set(c => c with { Amount = new Vec2D(v, c.Amount.Y) }), -100.0, 100.0, "m"),
                    MotionNumber("Y", -m.Amount.Y, 0.05, v => set(c => c with { Amount = new Vec2D(c.Amount.X, -v) }), -100.0, 100.0, "m"));
            case PieceMotionProperty.Scale:
                // Scale is shown as a percentage of the stored fraction, so 0.1 shows as 10%. The
                // fraction can go as low as -100%.
                return Pair(
                    MotionNumber("W", m.Amount.X * 100.0, 5, v => set(c => c with { Amount = new Vec2D(v / 100.0, c.Amount.Y) }), -100.0, 2000.0, "%", 0),
                    MotionNumber("H", m.Amount.Y * 100.0, 5, v => set(c => c with { Amount = new Vec2D(c.Amount.X, v / 100.0) }), -100.0, 2000.0, "%", 0));
            case PieceMotionProperty.Opacity:
                VBoxContainer light = Stack(4);
                // Light uses one fraction in X and clears Y.
                light.AddChild(MotionNumber(m.Kind == PieceMotionKind.Follow ? Loc.T("FADE") : Loc.T("BLINK"), m.Amount.X * 100.0, 5,
                    v => set(c => c with { Amount = new Vec2D(v / 100.0, 0.0) }), 0.0, 100.0, "%", 0));
                light.AddChild(Hint(m.Kind == PieceMotionKind.Follow
                    ? Loc.T("100% = invisible at zero throttle, full at full throttle.")
                    : Loc.T("0% = a steady light, 100% = blinks fully off. Hidden while not running.")));
                return light;
            case PieceMotionProperty.Turn:
            {
                VBoxContainer face = Stack(4);
                face.AddChild(MotionNumber(Loc.T("TILT"), Mathf.RadToDeg(m.Amount.X), 1.0,
                    v => set(c => c with { Amount = new Vec2D(Mathf.DegToRad(v), 0.0) }), -90.0, 90.0, "°", 1));
                face.AddChild(FaceFields(m, set));
                return face;
            }
            default:
                // Rotation is stored in radians but shown in degrees, limited to ±8π rad (±1440°).
                return MotionNumber(Loc.T("TURN"), Mathf.RadToDeg(m.Amount.X), 1.0,
                    v => set(c => c with { Amount = new Vec2D(Mathf.DegToRad(v), 0.0) }),
                    -Mathf.RadToDeg(Math.PI * 8.0), Mathf.RadToDeg(Math.PI * 8.0), "°", 1);
        }
    }

    /// <summary>The two ways a tilt changes the picture while it tips: which way it faces and how far it sits from the axis.</summary>
    private Control FaceFields(PieceMotionSpec m, Action<Func<PieceMotionSpec, PieceMotionSpec>> set)
    {
        VBoxContainer stack = Stack(4);
        // FACE is stored in radians and shown in whole degrees from -180 to 180. DEPTH is stored
        // as it is shown, in metres.
        stack.AddChild(Pair(
            MotionNumber(Loc.T("FACE"), Mathf.RadToDeg(m.FaceAngleRad), 5.0,
                v => set(c => c with { FaceAngleRad = Mathf.DegToRad(v) }), -180.0, 180.0, "°", 0),
            MotionNumber(Loc.T("DEPTH"), m.FaceDepth, MinKeyGap,
                v => set(c => c with { FaceDepth = v }), -100.0, 100.0, "m")));
        stack.AddChild(Hint(Loc.T("Draw the picture face-on. FACE 0 faces you, 90 points up, -90 down. DEPTH is its distance from the tilt axis.")));
        return stack;
    }

    /// <summary>
    /// The spec changes only when the field raises Committed, and the new value goes straight to
    /// `apply`. `decimals` defaults to two places.
    /// </summary>
    private static InspectorNumberField MotionNumber(string caption, double value, double step, Action<double> apply,
        double min, double max, string unit, int decimals = 2)
    {
        InspectorNumberField field = new(caption, value, step, min, max, unit, decimals);
        field.Committed += apply;
        return field;
    }
    internal void OpenPicturePicker(Action<string> onPicked) => PicturePicker.Open(this, Assets, onPicked, Flash, null, null);

    /// <summary>Where an image reference lives, without the folder: pieces keep their own name even when two of them share a picture.</summary>
    internal static string DisplayNameFor(string reference)
    {
        // A reference with no slash is already a bare name and is returned as it is.
        int slash = reference.LastIndexOf('/');
        if (slash < 0)
            return reference;
        // A stock part uses its folder's name, so two stock parts that share the same picture file name still tell which part it is.
        if (reference.StartsWith(StockPartsDir, StringComparison.Ordinal)
            && !reference.StartsWith(SharedArtDir + "/", StringComparison.Ordinal))
        {
            // This searches backwards from just before the last slash, which keeps the folder and
            // the file. For example, "…/fin/body.png" gives "fin/body.png", while a shared-art or
            // non-stock path such as "a/b/c.png" gives just "c.png".
            int folder = reference.LastIndexOf('/', slash - 1);
            return reference[(folder + 1)..];
        }
        return reference[(slash + 1)..];
    }

    /// <summary>Every image reference the stock parts use: the shared folder, each part folder, the skins and the catalogue's own references.</summary>
    internal static List<string> StockImageRefs()
    {
        // The list is built once and stored in _stockImageRefs, and later calls return that same
        // list.
        if (_stockImageRefs is not null)
            return _stockImageRefs;
        // The shared art comes first. Later part folders skip it so its files are not listed
        // twice.
        List<string> refs = GodotResourceFiles.InDirectory(SharedArtDir, [".png"]);
        string[] Subfolders(string directory)
        {
            using DirAccess listing = DirAccess.Open(directory);
            // A folder that cannot be opened adds nothing instead of failing the whole list.
            if (listing is null)
                return [];
            string root = directory.TrimEnd('/') + "/";
            return [.. GodotDirListing.SubdirectoryNames(listing).Select(name => root + name)];
        }

        foreach (string folder in Subfolders(StockPartsDir))
        {
            if (folder == SharedArtDir)
                continue; // Already listed above.
            refs.AddRange(GodotResourceFiles.InDirectory(folder, [".png"]));
        }
        foreach (string folder in Subfolders("res://assets/parts/skins/"))
            refs.AddRange(GodotResourceFiles.InDirectory(folder, [".png"]));
        // Only the catalogue's own references are checked against this set. The directory listings
        // above are added without it.
        HashSet<string> listed = new(refs, StringComparer.Ordinal);
        void Take(string reference)
        {
            // Null or empty references, ones already listed, and ones starting with "rf.__" are
            // skipped.
            if (reference is { Length: > 0 } && !listed.Contains(reference) && !reference.StartsWith("rf.__", StringComparison.Ordinal))
            {
                listed.Add(reference);
                refs.Add(reference);
            }
        }
        foreach (PartDef part in PartCatalog.StockAll)
        {
            Take(part.TextureRef);
            Take(part.TextureWhiteRef);
            foreach (PartTextureStyleRef style in part.TextureStyles)
            {
                Take(style.Texture);
                Take(style.TextureWhite);
            }
        }
        _stockImageRefs = refs;
        return _stockImageRefs;
    }

    /// <summary>SOLID SHAPE: where things can actually hit, on top of the same controls as a part's. Saving writes the shapes into this piece and keeps the rest of the part as it was.</summary>
    private void OpenPieceColliderEditor(EditablePiece p)
    {
        // The shape editor works in coordinates centred on the part, so the piece's polygons are
        // shifted by the centre of its base rectangle. With X 10, Y 20, W 40, H 60 the centre is
        // (30, 50), and the point (30, 50) becomes (0, 0).
        Vec2D centre = new(p.BaseRect.X + p.BaseRect.W / 2.0, p.BaseRect.Y + p.BaseRect.H / 2.0);
        PartColliderSpec existing = null;
        if (p.CollisionPolygons is not null)
        {
            List<PartColliderPolygon> moved = [.. p.CollisionPolygons.Select(polygon => new PartColliderPolygon
            {
                Points = [.. polygon.Points.Select(point => point - centre)],
            })];
            // An empty polygon list is passed as no collider, so the editor opens with no shapes
            // drawn.
            if (moved.Count > 0)
                existing = new PartColliderSpec { Polygons = moved };
        }
        // The piece's picture shows behind the shapes, so it is clear whether a shape sits over the piece.
        Texture2D artwork = PieceTexture(p);
        // Without a picture, the preview id is removed so an earlier piece's picture does not show
        // behind the shapes.
        if (artwork is not null)
            PartSpriteCache.RegisterTexture(PieceColliderPreviewId, artwork);
        else
            PartSpriteCache.Remove(PieceColliderPreviewId);
        // The preview part has the piece's width and height so the shapes line up with the
        // rectangle. On save, the centre is added back to every point, and a null spec clears the
        // piece's polygons.
        ColliderEditor editor = new(
            new PartDef
            {
                Id = PieceColliderPreviewId,
                Name = _def.Name + " · " + p.Id,
                Width = p.BaseRect.W,
                Height = p.BaseRect.H,
                DryMass = 1.0,
                Collider = existing,
            },
            (spec, thrust) => p.CollisionPolygons = spec is null
                ? null
                : [.. spec.Polygons.Select(polygon => new PartColliderPolygon { Points = [.. polygon.Points.Select(point => point + centre)] })],
            title: Loc.F("SOLID SHAPE: {0}", p.Id),
            noShapes: Loc.T("No shapes drawn: the picture's whole rectangle is solid"));
        // The editor is added as a child of this control, which is how it is shown.
        AddChild(editor);
    }
}
