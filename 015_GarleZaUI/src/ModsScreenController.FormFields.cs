using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using Godot;
using static Godot.Control;
using GarleZa.Core;
using GarleZa.Core.Codec;
using GarleZa.Core.Bodies;
using GarleZa.Core.Galaxy;
using GarleZa.Core.Maths;
using GarleZa.Engine.Audio;
using GarleZa.Mods;

namespace GarleZa.UI;

/// <summary>
/// The mods screen's deep-sky editor: the galaxy form and its fields.
/// </summary>
internal sealed partial class ModsScreenController
{
    /// <summary>
    /// The galaxy form's basics and place: what it is, where it lies, and how it is turned.
    /// </summary>
    private void BuildGalaxyForm(DeepSkyEditorSession session, VBoxContainer about, VBoxContainer place,
        VBoxContainer size, VBoxContainer look)
    {
        DeepSkyForm form = session.Form;
        // This one set is shared by every CloseCutSections call, because the local function
        // captures it. Keys compare case-sensitively.
        HashSet<string> sectionPaths = new(StringComparer.Ordinal);

        about.AddChild(FormText(session, "name", Loc.T("Name"), true));
        // CloseCutSections is the change hook, so picking a new type re-runs every section check.
        about.AddChild(FormPicker(form, "morphology", Loc.T("Type"), GalaxyMorphologies, true, RebuildSizeAndLook));
        about.AddChild(FormText(session, "group", Loc.T("Group")));

        BuildPlacement(session, place);
        place.AddChild(UiKit.SectionLabel(Loc.T("ORIENTATION")));
        place.AddChild(FormNumber(session, "positionAngleDeg", Loc.T("Position angle (°)")));
        place.AddChild(FormDial(form, "axisRatio", Loc.T("Axis ratio"), 1, true));

        // This runs once at build time, so the sections reflect the saved values before any edit.
        RebuildSizeAndLook();

        // A new type brings new typical values, so the size and look sections are built again.
        void RebuildSizeAndLook() => sectionPaths = RebuildGalaxySizeAndLook(session, size, look, sectionPaths);

#if GARLEZA_OTHER_VERSION // another version's disclosure sections of the galaxy look (SetSection, LineOfSightX, StarQual and a look schema of line of sight and events that no version here has); RebuildGalaxySizeAndLook (ModsScreenController.GalaxyAndSystem.cs) rebuilds this version's sections whole
        void CloseCutSections()
        {
            const string makesStars = "appearance.events.newStars";
            const string rivalsEyes = "appearance.events.lopSidedness";
            const string coversOrbits = "appearance.events.centralEnclosed";
            const string followsCentre = "appearance.events.strictCentering";
            // The value is 1 only when appearance.events.byAppearanceOnly exists and holds the
            // JSON boolean true. A missing level, a non-object, or a non-boolean value all give 0.
            // The whole && chain forms the condition of the ?: operator.
            double appearance = (form.Json["appearance"] as JsonObject)?
                .TryGetPropertyValue("events", out JsonNode? events) == true
                && events is JsonObject values
                    && values.TryGetPropertyValue("byAppearanceOnly", out JsonNode? value)
                && value is JsonValue flag
                && flag.TryGetValue(out bool on) && on ? 1 : 0;
            // This is true whenever the direction text is not LineOfSightX.
            bool reachesStars = form.Text("lineOfSightDirection") != LineOfSightX;
            SetSection(sectionPaths, look, "look", NumberFilled(form, "morphology"));
            SetSection(sectionPaths, look, "lineOfSight",
                form.Text("appearance") is not (null or { Length: 0 }) || reachesStars);
            SetSection(sectionPaths, look, "scatter",
                appearance == 1 || NumberFilled(form, "lineOfSightScatterRadiusPc"));
            SetSection(sectionPaths, look, "arms", form.Text("appearance.arms") is not (null or { Length: 0 })
                || NumberFilled(form, "appearance.armCount") || NumberFilled(form, "appearance.pitchDeg"));
            SetSection(sectionPaths, look, "barInner", !NumberFilled(form, "appearance.barInnerFraction"));
            SetSection(sectionPaths, look, "barPitch", !NumberFilled(form, "appearance.barSpiralPitchDeg"));
            SetSection(sectionPaths, look, "outerRing", NumberFilled(form, "appearance.ringRadiusFraction"));
            SetSection(sectionPaths, look, "tails",
                NumberFilled(form, "appearance.tailCount") || NumberFilled(form, "appearance.tailPitchDeg")
                || NumberFilled(form, "appearance.tailAngleDeg") || NumberFilled(form, "appearance.tailWidth"));
            SetSection(sectionPaths, look, "diskLight", ColourFilled(form, "appearance.hiiColor"));
            SetSection(sectionPaths, look, "clumps", NumberFilled(form, "appearance.dust.clumpScaleKpc"));
            SetSection(sectionPaths, look, "rims", NumberFilled(form, "appearance.events.rimStarScale"));
            SetSection(sectionPaths, look, "details",
                NumberFilled(form, "appearance.events.detailStarScale")
                || NumberFilled(form, "appearance.events.detailSeed"));
            // Both dense and life stay closed unless byAppearanceOnly is true.
            bool dense = appearance == 1 && (ColourFilled(form, "appearance.events.newStarColor")
                || ColourFilled(form, "appearance.events.rimStarColor")
                || ColourFilled(form, "appearance.events.detailStarColor"));
            SetSection(sectionPaths, look, "dense", dense);
            SetSection(sectionPaths, look, "life", appearance == 1 && (NumberFilled(form, makesStars)
                || NumberFilled(form, rivalsEyes) || NumberFilled(form, coversOrbits)
                || NumberFilled(form, followsCentre) || NumberFilled(form, StarQual)));
            SetSection(sectionPaths, look, "filaments", NumberFilled(form, "appearance.dust.filaments.lengthKpc"));
            SetSection(sectionPaths, look, "shells", NumberFilled(form, "appearance.shellCount"));
            SetSection(sectionPaths, look, "lenses", NumberFilled(form, "appearance.jets"));
            SetSection(sectionPaths, look, "zones", NumberFilled(form, "appearance.emissionZones"));
        }

        // Only null or empty text counts as unfilled. Whitespace-only text counts as filled.
        bool NumberFilled(DeepSkyForm source, string numberPath) => source.NumberText(numberPath) is not (null or { Length: 0 });
        // A colour counts as set if it has hex text, or an argb or colorKey child node even
        // without hex.
        bool ColourFilled(DeepSkyForm source, string picker) => DeepSkyEditing.ColourHex(source.Node(picker)) is not (null or { Length: 0 })
            || source.Node(picker + ".argb") is not null || source.Node(picker + ".colorKey") is not null;
#endif
    }

    /// <summary>
    /// The galaxy form's size and mass, and the look of its picture.
    /// Each dial starts at the typical value for the galaxy's type where there is one.
    /// </summary>
    private void BuildGalaxySizeAndLook(DeepSkyEditorSession session, VBoxContainer size, VBoxContainer look,
        GalaxyDef? typical)
    {
        // The galaxy's typical value where there is one, else the fallback.
        double Typical(Func<GalaxyDef, double> read, double fallback)
            => typical is not null && double.IsFinite(read(typical)) ? read(typical) : fallback;

        DeepSkyForm form = session.Form;
        size.AddChild(UiKit.SectionLabel(Loc.T("SIZE AND MASS")));
        // The 2,000,000 ly limit appears only in the caption here. The field itself is just marked
        // required.
        size.AddChild(FormNumber(session, "radiusLightYears",
            Loc.F("Radius (up to {0} ly)", BodyFieldText.Number(2_000_000)), true));
        size.AddChild(FormNumber(session, "stellarMassSolar", Loc.T("Stars (solar masses)")));
        size.AddChild(FormNumber(session, "blackHoleSolarMasses", Loc.T("Black hole (Suns)")));
        size.AddChild(FormFlag(form, "blackHoleRuledOut", Loc.T("No central black hole")));
        size.AddChild(FormDial(form, "nucleusAccretion", Loc.T("Nucleus glow"),
            Typical(g => g.NucleusAccretion, 0.12)));
        size.AddChild(UiKit.BodyLabel(
            Loc.T("An empty black hole mass is estimated from the galaxy's bulge. Generated stars fill the galaxy by its size and type."),
            11, AppTheme.TextSecondary));

        look.AddChild(UiKit.SectionLabel(Loc.T("LOOK")));
        look.AddChild(UiKit.BodyLabel(
            Loc.T("Untouched values keep the typical look of the galaxy's type. The Hubble type, like SAB(rs)bc or E3, sets the stage, bar and ring."),
            11, AppTheme.TextSecondary));
        look.AddChild(FormText(session, "appearance.type", Loc.T("Hubble type")));
        look.AddChild(FormNumber(session, "appearance.stage", Loc.T("Stage (−5 to 10)")));
        look.AddChild(FormPicker(form, "appearance.arms", Loc.T("Arms"), GalaxyArms));
        look.AddChild(FormNumber(session, "appearance.armCount", Loc.T("Arm count"), whole: true));
        look.AddChild(FormNumber(session, "appearance.pitchDeg", Loc.T("Arm pitch (°)")));
        look.AddChild(FormDial(form, "appearance.armContrast", Loc.T("Arm contrast"),
            Typical(g => g.ArmContrast, 0.5)));
        look.AddChild(FormDial(form, "appearance.dust", Loc.T("Dust"),
            Typical(g => g.Dust, GalaxyDiskOffsetFraction)));
        look.AddChild(FormDial(form, "appearance.starFormation", Loc.T("Star formation"),
            Typical(g => g.StarFormation, GalaxyDiskOffsetFraction)));
        look.AddChild(FormDial(form, "appearance.bulge", Loc.T("Bulge"),
            Typical(g => g.BulgeWeight, GalaxyDiskOffsetFraction)));
        // A ratio dial has MinimumDialRatio as its lower end instead of 0.
        look.AddChild(FormDial(form, "appearance.bulgeAxisRatio", Loc.T("Bulge axis ratio"),
            Typical(g => g.BulgeAxisRatio, 1), true));
        look.AddChild(FormDial(form, "appearance.bulgeRadius", Loc.T("Bulge radius"),
            Typical(g => g.BulgeRadiusFraction, 0.1)));
        look.AddChild(FormDial(form, "appearance.bar", Loc.T("Bar"), Typical(g => g.BarFraction, 0)));
        look.AddChild(FormNumber(session, "appearance.barAngleDeg", Loc.T("Bar angle (°)")));
        look.AddChild(FormDial(form, "appearance.innerRing", Loc.T("Inner ring"),
            Typical(g => g.InnerRingFraction, 0)));
        look.AddChild(FormDial(form, "appearance.jet", Loc.T("Jet"), Typical(g => g.JetFraction, 0)));
        look.AddChild(FormNumber(session, "appearance.jetAngleDeg", Loc.T("Jet angle (°)")));
        look.AddChild(FormDial(form, "appearance.tails", Loc.T("Tidal tails"), Typical(g => g.TidalTails, 0)));
        look.AddChild(FormNumber(session, "appearance.tailCount", Loc.T("Tail count (1 or 2)"), whole: true));
        look.AddChild(FormNumber(session, "appearance.tailPitchDeg", Loc.T("Tail pitch (°)")));
        look.AddChild(FormNumber(session, "appearance.tailAngleDeg", Loc.T("Tail angle (°)")));
        look.AddChild(FormDial(form, "appearance.tailWidth", Loc.T("Tail width"), Typical(g => g.TailWidth, 1)));
        look.AddChild(FormDial(form, "appearance.lopsided", Loc.T("Lopsided disk"),
            Typical(g => g.Lopsided, 0)));
        look.AddChild(FormDial(form, "appearance.ocular", Loc.T("Eye-shaped rim"), Typical(g => g.Ocular, 0)));
        look.AddChild(FormDial(form, "appearance.hiiGlow", Loc.T("Pink gas glow"),
            Typical(g => g.HiiGlow, 0)));
        look.AddChild(FormDial(form, "appearance.outflow", Loc.T("Outflow"), Typical(g => g.Outflow, 0)));
        look.AddChild(FormDial(form, "appearance.dustFilaments", Loc.T("Dust filaments"),
            Typical(g => g.DustFilaments, 0)));
        look.AddChild(FormDial(form, "appearance.shells", Loc.T("Outer shells"), Typical(g => g.Shells, 0)));
        look.AddChild(FormDial(form, "appearance.diskAxisRatio", Loc.T("Disk axis ratio"),
            Typical(g => g.AxisRatio, 1), true));
    }

    /// <summary>
    /// The galaxy form's place: a choice of how the place is given, and the fields for that choice.
    /// </summary>
    private void BuildPlacement(DeepSkyEditorSession session, VBoxContainer place)
    {
        DeepSkyForm form = session.Form;

        place.AddChild(UiKit.SectionLabel(Loc.T("PLACE")));
        // The row is declared first so its own pick callback can refit it once created.
        UiChoiceRow? choice = null;

        VBoxContainer fields = new() { SizeFlagsHorizontal = SizeFlags.ExpandFill };
        fields.AddThemeConstantOverride("separation", Mathf.RoundToInt(AppTheme.S(8)));

        // Option 1 is offered only when the saved JSON already holds rightAscensionDeg or
        // declinationDeg.
        int[] options = form.Json["rightAscensionDeg"] is not null || form.Json["declinationDeg"] is not null
            ? new[] { 0, 1, 2 }
            : new[] { 0, 2 };
        // IndexOf gives -1 when the saved PlacementForm is not among the offered options, and
        // Math.Max then shows the first option. For example, options {0, 2} with a saved 1 shows
        // option 0.
        choice = (UiChoiceRow)UiKit.ChoiceRow(Loc.T("Place by"), options.Select(option => Loc.T(PlacementLabels[option])).ToArray(),
            Math.Max(0, Array.IndexOf(options, form.PlacementForm)), pick =>
        {
            // pick is a position in options, not a placement value. For example, with options {0,
            // 2}, a pick of 1 stores 2.
#if GARLEZA_OTHER_VERSION // another version's switch (a settable PlacementForm, UiChoiceRow.FitEntryToLabels: no version here has them); this one's is DeepSkyForm.SwitchPlacement, after RequestPlacementForm (ModsScreenController.GalaxyAndSystem.cs) has guarded typed placement values
            form.PlacementForm = options[pick];
            choice?.FitEntryToLabels();
#else
            if (form.PlacementChanged) { RequestPlacementForm(session, fields, choice!, options, pick); return; }
            form.SwitchPlacement(options[pick]);
#endif
            BuildFields();
            // The placement form is changed and the fields rebuilt before the edit is reported.
            form.NotifyEdited();
        });

        place.AddChild(choice);
        place.AddChild(fields);
        place.AddChild(UiKit.BodyLabel(Loc.T("The map lays the galaxy flat: longitude and distance set the place, latitude is kept for the record. The Sun is at map X 0, Y 0."),
            11, AppTheme.TextSecondary));
        BuildFields();

        void BuildFields()
        {
            // The list is snapshotted first because QueueFree only frees nodes at the end of the
            // frame. Until then, the old children stay in fields beside the new ones.
            foreach (Node child in fields.GetChildren().ToList())
                child.QueueFree();
#if GARLEZA_OTHER_VERSION // another version's placement forms (PlaceByLineOfSight/Equatorial/Map, DeepSkyForm.Anchors, AnchorFields, LineOfSightPointingOrder, FillAnchor, HoursText, DegreesText: no version here has them); this one's are BuildDeepSkyPlacementPage (ModsScreenController.GalaxyAndSystem.cs)
            switch (form.PlacementForm)
            {
                case PlaceByLineOfSight:
                    NormaliseLineOfSight();
                    // In line-of-sight mode the anchors are cleared, and map mode replaces them
                    // with a fresh AnchorFields.
                    form.Anchors = null;
                    fields.AddChild(FormText(session, "lineOfSightDirection", Loc.T("Line of sight")));
                    // This keeps the keys of LineOfSightPointingOrder whose text is empty, always
                    // adds galacticLatitudeDeg, and sorts them back into the array's order. A key
                    // absent from the array gets index -1 and sorts first.
                    foreach (string key in LineOfSightPointingOrder.Where(
                        key => form.Text(key) is null or { Length: 0 }).Concat(["galacticLatitudeDeg"])
                        .OrderBy(key => Array.IndexOf(LineOfSightPointingOrder, key)))
                        fields.AddChild(FormNumber(session, key, key));
                    break;
                case PlaceByEquatorial:
                    // The anchors are filled before the text fields are added, because FormText
                    // reads its start text when the field is created.
                    FillAnchor("rightAscension", "rightAscensionDeg", HoursText);
                    FillAnchor("declination", "declinationDeg", DegreesText);
                    fields.AddChild(FormText(session, "rightAscension", Loc.T("Right ascension (h)")));
                    fields.AddChild(FormText(session, "declination", Loc.T("Declination (°)")));
                    fields.AddChild(FormPlacementNumber(session, "sourceCatalog", Loc.T("Source catalogue")));
                    fields.AddChild(FormPlacementNumber(session, "sourceId", Loc.T("Source catalogue ID")));
                    break;
                case PlaceByMap:
                    form.Anchors = new AnchorFields();
                    fields.AddChild(FormPlacementNumber(session, "galacticLongitudeDeg",
                        Loc.T("Galactic longitude (°)")));
                    fields.AddChild(FormPlacementNumber(session, "galacticLatitudeDeg",
                        Loc.T("Galactic latitude (°)")));
                    fields.AddChild(FormPlacementNumber(session, "positionDistanceLy",
                        Loc.T("Distance along the disk (ly)")));
                    break;
            }
#else
            BuildDeepSkyPlacementPage(session, fields);
#endif
        }

#if GARLEZA_OTHER_VERSION // the line-of-sight form of another version (DeepSkyForm.SetNumberRaw: no version here has it); no placement form here is by line of sight
        void NormaliseLineOfSight()
        {
            // Here whitespace-only text counts as empty and gets the default. NumberFilled, by
            // contrast, treats whitespace as filled.
            if (string.IsNullOrWhiteSpace(form.Text("lineOfSightDirection")))
                form.SetNumberRaw("lineOfSightDirection", "X");
            if (string.IsNullOrWhiteSpace(form.Text("lineOfSightSelector")))
                form.SetNumberRaw("lineOfSightSelector", "galactic");
        }
#endif
    }

    /// <summary>
    /// Adds a number field to the placement editor, bound apart from the form's own fields.
    /// </summary>
    private Control FormPlacementNumber(DeepSkyEditorSession session, string key, string label)
    {
        DeepSkyForm form = session.Form;
        Control row = DraftLine(label, form.StartPlacementText(key), out LineEdit input);
        input.Name = "DeepSkyField_" + key;
        // Inputs are keyed by path, so a later field with the same key replaces the earlier entry.
        session.Inputs[key] = input;
        input.TextChanged += _ => form.NotifyEdited();
        // Placement fields go to PlacementBindings rather than form.Add. Every one is required
        // except galactic latitude, which is kept only for the record.
        form.PlacementBindings.Add(new DeepSkyForm.Binding
        {
            Path = key, Type = DeepSkyForm.FieldType.Number, Label = label, Required = key != "galacticLatitudeDeg",
            Read = () => input.Text, InitialText = form.PlacementText(key)
        });
        return row;
    }

    /// <summary>
    /// A free-text field, on one line or wrapped over several.
    /// </summary>
    private Control FormText(DeepSkyEditorSession session, string path, string label, bool required = false,
        bool multiline = false)
    {
        DeepSkyForm form = session.Form;
        // The saved text is captured before any draft text is applied. It is kept as InitialText.
        string? initial = form.Text(path);
        if (!multiline)
        {
            Control line = DraftLine(label, form.StartText(path), out LineEdit input);
            input.Name = "DeepSkyField_" + path;
            // The LineEdit itself caps the name at 64 characters.
            if (path == "name")
                input.MaxLength = 64;
            session.Inputs[path] = input;
            input.TextChanged += _ => form.NotifyEdited();
            form.Add(new DeepSkyForm.Binding
            {
                Path = path, Type = DeepSkyForm.FieldType.Text, Label = label, Required = required,
                Read = () => input.Text, InitialText = initial
            });
            return line;
        }

        BoxContainer row = EditorFieldRow();
        Label caption = UiKit.SansLabel(label, 13, AppTheme.TextPrimary);
        // The compact layout drops the fixed caption width.
        if (!UseCompactEditorLayout)
            caption.CustomMinimumSize = new Vector2(AppTheme.S(150), 0);
        caption.SizeFlagsVertical = SizeFlags.ShrinkBegin;
        row.AddChild(caption);
        TextEdit text = new()
        {
            Name = "DeepSkyField_" + path,
            Text = form.StartText(path), WrapMode = TextEdit.LineWrappingMode.Boundary,
            ScrollFitContentHeight = true, SizeFlagsHorizontal = SizeFlags.ExpandFill,
            CustomMinimumSize = new Vector2(0, AppTheme.S(64))
        };
        TextEditTouchScroll.Attach(text);
        // Multi-line fields are not put in session.Inputs, so the dev hooks cannot reach them.
        text.TextChanged += () => form.NotifyEdited();
        row.AddChild(text);
        form.Add(new DeepSkyForm.Binding
        {
            Path = path, Type = DeepSkyForm.FieldType.Text, Label = label, Required = required,
            Read = () => text.Text.Replace('\n', ' '), InitialText = initial
        });
        return row;
    }

    /// <summary>
    /// A number field, whole-numbered where asked, with an optional placeholder.
    /// </summary>
    private Control FormNumber(DeepSkyEditorSession session, string path, string label, bool required = false,
        bool whole = false, double? placeholder = null)
    {
        DeepSkyForm form = session.Form;
        // The initial text is formatted with the whole flag, matching the WholeNumber or Number
        // binding type below.
        string? initial = form.NumberText(path, whole);
        Control row = DraftLine(label, form.StartText(path, initial), out LineEdit input);
        input.Name = "DeepSkyField_" + path;
        session.Inputs[path] = input;
        if (placeholder is double hint)
            input.PlaceholderText = BodyFieldText.Number(hint);
        input.TextChanged += _ => form.NotifyEdited();
        form.Add(new DeepSkyForm.Binding
        {
            Path = path, Type = whole ? DeepSkyForm.FieldType.Whole : DeepSkyForm.FieldType.Number,
            Label = label, Required = required,
            Read = () => input.Text, InitialText = initial
        });
        return row;
    }

    /// <summary>
    /// A galaxy dial from 0 to 1: it starts at the saved number, or at the fallback when there is none.
    /// A ratio stops short of 0, and its caption shows two decimals.
    /// </summary>
    private static Control FormDial(DeepSkyForm form, string path, string label, double fallback, bool ratio = false)
    {
        double minimum = ratio ? MinimumDialRatio : 0;
        // The saved value is used only if it is a finite JSON number; otherwise the fallback is
        // shown.
        double shown = form.Node(path) is JsonValue number && number.TryGetValue(out double preset) && double.IsFinite(preset)
            ? preset : fallback;
        // The "R" format with the invariant culture gives text that parses back to the same double
        // in any locale. The caption below uses the current culture for display only.
        string initial = shown.ToString("R", CultureInfo.InvariantCulture);
        string text = form.StartText(path, initial);
        // Start text that does not parse falls back to the shown value.
        double parsed = NumberInput.TryParse(text, out double value) ? value : shown;
        string currentText = text;
        // The slider is clamped to [minimum, 1], but currentText keeps the unclamped start text
        // until the slider moves. For example, a saved 1.5 shows the slider at 1 yet reads back
        // "1.5".
        Control row = UiKit.RangedSliderRow(label, Math.Clamp(parsed, minimum, 1), minimum, 1, v =>
        {
            currentText = v.ToString("R", CultureInfo.InvariantCulture);
            form.NotifyEdited();
        }, DialStep, ratio ? v => v.ToString("0.00", CultureInfo.CurrentCulture) : null);
        row.Name = "DeepSkyDial_" + path;
        form.Add(new DeepSkyForm.Binding
        {
            Path = path, Type = DeepSkyForm.FieldType.Number, Label = label, Read = () => currentText,
            InitialText = initial
        });
        return row;
    }

    /// <summary>
    /// A colour: a line of hex digits beside a tappable swatch, which opens the editor's colour picker.
    /// </summary>
    private Control FormColour(DeepSkyEditorSession session, string path, string label)
    {
        DeepSkyForm form = session.Form;
        string? initial = DeepSkyEditing.ColourHex(form.Node(path));
        Control row = DraftLine(label, form.StartText(path, initial), out LineEdit input);
        input.Name = "DeepSkyField_" + path;
        session.Inputs[path] = input;
        input.PlaceholderText = "#RRGGBB";
        input.TextChanged += _ => form.NotifyEdited();
        form.Add(new DeepSkyForm.Binding
        {
            Path = path, Type = DeepSkyForm.FieldType.Colour, Label = label, Read = () => input.Text, InitialText = initial
        });

        ColourSwatchField.Attach(input, SwatchArgb, () =>
        {
            uint? current = SwatchArgb(input.Text);
            BuilderColorPicker.Open(_host, label,
                current, false, picked =>
                {
                    // A null pick means the picker closed without a choice, and the field is left
                    // unchanged.
                    if (picked is not uint argb)
                        return;
                    // The OR forces the alpha byte to FF, so the saved hex is always opaque. For
                    // example, a pick of 0x00FF6A4D is written as 0xFFFF6A4D.
                    input.Text = ColorHex.Format(0xFF000000u | argb);
                    ColourSwatchField.Refresh(input, argb);
                    // Setting LineEdit.Text from code does not raise TextChanged in Godot, so the
                    // edit has to be reported here by hand.
                    form.NotifyEdited();
                });
        }, Loc.T("Six hex digits, like FF6A4D. Tap the swatch to pick a color."));
        return row;
    }

    /// <summary>
    /// The ARGB behind the field's text, for its swatch, or null while it is not a colour.
    /// </summary>
    private static uint? SwatchArgb(string text)
        => ColorHex.TryParse(DeepSkyEditing.ParseColourHex(text), out uint argb) ? argb : null;

    /// <summary>
    /// One galaxy pick: a caption and a button that opens the editor's picker.
    /// The picked code is written back, and the button shows the picked option's name.
    /// </summary>
    private Control FormPicker(DeepSkyForm form, string path, string label,
        (string Code, string Key)[] options, bool required = false, Action? onChanged = null)
    {
        // Empty saved text is treated the same as none.
        string? initial = form.Text(path) is { Length: > 0 } textual ? textual : null;
        DeepSkyForm.Binding binding = new()
        {
            Path = path, Type = DeepSkyForm.FieldType.Choice, Label = label, Required = required,
            Value = form.StartValue(path, initial), InitialValue = initial
        };
        form.Add(binding);
        // The button is declared first so its own callback can update its label.
        Control? button = null;
        button = UiKit.OutlinedButton(OptionName(), () => OpenPicker(options, label, chosen =>
        {
            binding.Value = chosen;
            if (button is not null)
                button.GetNode<Label>("ButtonLabel").Text = OptionName();
            // The hook runs after the binding holds the new code.
            onChanged?.Invoke();
            form.NotifyEdited();
        }, binding.Value));
        button.Name = "DeepSkyPicker_" + path;
        button.SizeFlagsHorizontal = SizeFlags.ExpandFill;
        string OptionName()
        {
            // When no option matches, the default tuple has a null Key and the button reads
            // "Choose".
            string? key = options.FirstOrDefault(option => option.Code == binding.Value).Key;
            return key is null ? Loc.T("Choose") : Loc.T(key);
        }
        BoxContainer row = EditorFieldRow();
        Label caption = UiKit.SansLabel(label, 13, AppTheme.TextPrimary);
        caption.SizeFlagsVertical = SizeFlags.ShrinkCenter;
        if (!UseCompactEditorLayout)
            caption.CustomMinimumSize = new Vector2(AppTheme.S(150), 0);
        row.AddChild(caption);
        row.AddChild(button);
        return row;
    }

    /// <summary>
    /// A required galaxy choice among a few options, as a row of buttons; the chosen option's code is saved.
    /// </summary>
    private static Control FormChoice(DeepSkyForm form, string path, string label, (string Code, string Key)[] options)
    {
        string? initial = form.Text(path);
        DeepSkyForm.Binding binding = new()
        {
            Path = path, Type = DeepSkyForm.FieldType.Choice, Label = label, Required = true,
            Value = form.StartValue(path, initial), InitialValue = initial
        };
        form.Add(binding);
        // A saved code that matches no option shows the first button. The binding keeps its value
        // until one is tapped.
        int shown = Array.FindIndex(options, option => option.Code == binding.Value);
        return UiKit.ChoiceRow(label, options.Select(option => Loc.T(option.Key)).ToArray(),
            Math.Max(0, shown), chosen =>
        {
            binding.Value = options[chosen].Code;
            form.NotifyEdited();
        });
    }

    /// <summary>
    /// A yes-or-no galaxy question: a toggle whose value is "true" only while it is on.
    /// </summary>
    private static Control FormFlag(DeepSkyForm form, string path, string label)
    {
        // Only a JSON true becomes "true". False, missing or non-boolean values all give null.
        string? initial = form.Node(path) is JsonValue flag && flag.TryGetValue(out bool on) && on
            ? "true" : null;
        DeepSkyForm.Binding binding = new()
        {
            Path = path, Type = DeepSkyForm.FieldType.Flag, Label = label,
            Value = form.StartValue(path, initial), InitialValue = initial
        };
        form.Add(binding);
        return UiKit.ToggleRow(label, binding.Value is not null, on =>
        {
            // Off is stored as null, never as "false".
            binding.Value = on ? "true" : null;
            form.NotifyEdited();
        });
    }

    /// <summary>The note under the deep-sky preview while the form reads cleanly.</summary>
    private const string PreviewCaption = "Drawn the way the star map draws it.";

    /// <summary>The ways a place can be given, by <see cref="DeepSkyForm"/>'s placement form.</summary>
    private static readonly string[] PlacementLabels = { "Galactic", "Sky (RA/Dec)", "Map" };

    private static readonly (string Code, string Key)[] GalaxyMorphologies = CodeOptions(GalaxyCatalog.Morphologies);

    private static readonly (string Code, string Key)[] GalaxyArms = CodeOptions(GalaxyCatalog.ArmStyles);

    private static readonly (string Code, string Key)[] NebulaKinds =
    {
        ("emission", "Emission nebula"), ("reflection", "Reflection nebula"), ("dark", "Dark nebula"),
        ("planetary", "Planetary nebula"), ("supernova-remnant", "Supernova remnant"),
        ("superbubble", "Superbubble"), ("molecular-cloud", "Molecular cloud"), ("bow-shock", "Bow shock"),
    };

    private static readonly (string Code, string Key)[] ClusterKinds = CodeOptions(StarClusterCatalog.Kinds);

    private static readonly (string Code, string Key)[] NebulaShapes =
    {
        ("region", "Region"), ("cloud", "Cloud"), ("globule", "Globule"), ("column", "Column"),
        ("front", "Front"), ("filament", "Filament"), ("ring", "Ring"), ("bipolar", "Bipolar"),
        ("nested", "Nested"), ("shell", "Shell"), ("plerion", "Plerion"), ("bubble", "Bubble"),
        ("bow", "Bow"), ("wake", "Wake"),
    };

    /// <summary>The galaxy dials whose start is the type's typical value, left out when that value is read.</summary>
    private static readonly string[] GalaxyTypicalDials =
    {
        "nucleusAccretion", "appearance.armContrast", "appearance.dust", "appearance.starFormation",
        "appearance.bulge", "appearance.bulgeAxisRatio", "appearance.bulgeRadius", "appearance.bar",
        "appearance.innerRing", "appearance.jet", "appearance.tails", "appearance.tailWidth",
        "appearance.lopsided", "appearance.ocular", "appearance.hiiGlow", "appearance.outflow",
        "appearance.dustFilaments", "appearance.shells", "appearance.diskAxisRatio",
    };

    /// <summary>The core's accepted codes as picker options, each named by its own words ("barred-spiral" reads "Barred spiral").</summary>
    private static (string Code, string Key)[] CodeOptions(string[] codes)
        => codes.Select(code => (code, char.ToUpperInvariant(code[0]) + code[1..].Replace('-', ' '))).ToArray();

    /// <summary>A list of the options in a sheet; tapping one hands its code on and closes the sheet.</summary>
    private void OpenPicker((string Code, string Key)[] options, string title, Action<string> chosen, string? current)
    {
        UiAudio.Instance?.PlayClick();
        UiModal modal = UiModal.Open(_host, title.ToUpperInvariant(), 440f);
        modal.CloseOnBackdropTap = true;
        foreach ((string code, string key) in options)
        {
            modal.Content.AddChild(UiKit.DetailActionRow("", Loc.T(key), "", () =>
            {
                modal.Close();
                chosen(code);
            }, selected: code == current));
        }
        modal.AddAction(Loc.T("CANCEL"), modal.Close);
    }

    /// <summary>
    /// Dev: reopens the draft at its deep-sky objects.
    /// </summary>
    public void DevOpenDraftDeepSky(string? modId = null)
    {
        InstalledMod? draft = DevDraft(modId);
        if (draft is null)
            return;
        ReopenDraftAtDeepSky(draft.Manifest.Id);
    }

    /// <summary>Dev: opens the deep-sky editor for one object in the draft.</summary>
    public void DevOpenDeepSkyEditor(string kind, string id, string? modId = null)
    {
        InstalledMod? draft = DevDraft(modId);
        // An unknown kind returns without opening anything.
        if (draft is null || DevDeepSkyKind(kind) is not DeepSkyKind known)
            return;
        ShowDeepSkyEditor(draft.Manifest.Id, known, id, null);
    }

    /// <summary>Dev: opens the deep-sky picker on the draft, or the add form for one kind.</summary>
    public void DevOpenDeepSkyDialog(string? kind, string? modId = null)
    {
        InstalledMod? draft = DevDraft(modId);
        if (draft is null)
            return;
        // The draft editor opens first so the picker or add form sits on it. An unrecognised kind
        // leaves only the draft editor open.
        ShowDraftEditor(draft);
        if (kind is null)
            PickDeepSkyObject(draft.Manifest.Id);
        else if (DevDeepSkyKind(kind) is DeepSkyKind known)
            ShowAddDeepSky(draft.Manifest.Id, known);
    }

    /// <summary>
    /// Dev: sets one galaxy field, exactly as the contributor typed it, and fires its change event.
    /// </summary>
    public void DevSetDeepSkyField(string path, string text)
    {
        // The path must match an Inputs key. Inputs may still hold fields that were freed on a
        // rebuild, hence the validity check.
        if (_deepSkyEditor?.Inputs.TryGetValue(path, out LineEdit? input) != true
            || !GodotObject.IsInstanceValid(input)) return;
        input.Text = text;
        // Setting Text from code does not raise TextChanged, so the signal is emitted by hand.
        // This makes the form react as if the contributor had typed the text.
        input.EmitSignal(LineEdit.SignalName.TextChanged, text);
    }

    /// <summary>
    /// Dev: presses the deep-sky editor page's back button.
    /// </summary>
    public void DevDeepSkyBack()
    {
        if (_deepSkyEditor?.Page is { } page && GodotObject.IsInstanceValid(page))
            page.BackButton.EmitSignal(BaseButton.SignalName.Pressed);
    }

    /// <summary>
    /// Dev: opens the colour picker of the first colour field the open form holds.
    /// </summary>
    public void DevOpenDeepSkyColour()
    {
        // The first input is taken in the dictionary's enumeration order, and the loop stops at
        // the first one for which Open reports true.
        foreach (LineEdit input in _deepSkyEditor?.Inputs.Values ?? Enumerable.Empty<LineEdit>())
        {
            if (GodotObject.IsInstanceValid(input) && ColourSwatchField.Open(input))
                return;
        }
    }
}
