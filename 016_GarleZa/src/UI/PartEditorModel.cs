/*
 * Keeps the part builder's rules as plain static methods over a PartEditorState, so they run
 * without any window. FromDef turns a PartDef into the state's text boxes, flags and rows. Build
 * reads that state back, checks every box and returns a new PartDef, or null with per-field
 * errors. Build takes the definition the state came from as its template, so any box still showing
 * its original text keeps the stored value exactly. Size and configuration rows go through
 * EditVariant, which merges one row's overrides into the family's JSON, and then CommitVariant,
 * which diffs the edit back into that row. The remaining methods move, stretch or drop content
 * inside the state and compose the card's messages, hints and dirty-check fingerprint.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.Json.Nodes;
using GarleZa.Core.Rocket.Parts;

namespace GarleZa.UI;

/// <summary>The part builder's rules, apart from the windows, so tests can drive them.</summary>
internal static class PartEditorModel
{
    /// <summary>One image slot of the builder. FitsBasePicture means its size must match the base
    /// picture's; the sleeve slots keep their own size.</summary>
    /// <param name="Key">The editor-state map key.</param>
    /// <param name="Label">Converted on read, so switching languages at runtime retranslates.</param>
    /// <param name="Hint">Translated when read.</param>
    internal sealed record ArtSlot(string Key, string Label, string Hint, bool FitsBasePicture)
    {
        /// <summary>
        /// The constructor's raw, untranslated text is kept here, and the properties below
        /// translate it on every read, so a language change takes effect without rebuilding the
        /// slot list.
        /// </summary>
        private readonly string _label = Label;
        private readonly string _hint = Hint;

        /// <summary>
        /// Declaring Label by hand replaces the record's generated property. init still lets a
        /// with-expression swap in new raw text, which is then translated on read like the
        /// original.
        /// </summary>
        public string Label { get => Loc.T(_label); init => _label = value; }

        public string Hint { get => Loc.T(_hint); init => _hint = value; }
    }

    /// <summary>The slots of the PICTURES card.</summary>
    /// <remarks>Keys must stay distinct: the Art map is keyed by them.</remarks>
    internal static readonly ArtSlot[] ArtSlots =
    [
        new("textureLit", Loc.Mark("Lit windows"),
            Loc.Mark("Only the lit window glass, on a see-through canvas the size of the base picture. Gives the part a lights switch in the builder; in flight, cabins and lamps switch it with a tap."), true),
        new("textureWhite", Loc.Mark("Paint base"),
            Loc.Mark("A near-white copy of the base picture. Color paints are multiplied over it, so a dark picture can still take bright colors."), true),
        new("textureUntinted", Loc.Mark("Unpainted details"),
            Loc.Mark("Only the details paint must not reach, like window glass and frames, on a see-through canvas the size of the base picture. Drawn over the painted part."), true),
        new("lampGlass", Loc.Mark("Lamp glass"),
            Loc.Mark("A gray lens over the base picture, tinted with the color the player picks for the lamp."), true),
        new("lampShine", Loc.Mark("Lamp highlight"),
            Loc.Mark("An untinted highlight drawn over the lamp glass."), true),
        new("interiorTexture", Loc.Mark("Inside view"),
            Loc.Mark("Drawn instead of a darkened copy of the base picture when the part is seen from inside, like the back wall of an open cargo bay."), true),
        new("matedTexture", Loc.Mark("Docked picture"),
            Loc.Mark("Docking port: drawn instead of the base picture while the port is docked."), true),
        new("expendedTexture", Loc.Mark("Spent pack"),
            Loc.Mark("Parachute: drawn instead of the base picture once the chute opens."), true),
        new("sleeveTexture", Loc.Mark("Sleeve"),
            Loc.Mark("Separator: the cover drawn around engines below it."), false),
        new("sleeveCapTexture", Loc.Mark("Sleeve end"),
            Loc.Mark("Separator: drawn over the open end of the cover."), false),
        new("sleeveCapShortTexture", Loc.Mark("Short sleeve end"),
            Loc.Mark("Separator: the end used when the cover is too short for the full end."), false),
        new("sleeveTextureWhite", Loc.Mark("Sleeve paint base"),
            Loc.Mark("Separator: near-white copy of the sleeve for paints."), false),
        new("sleeveCapTextureWhite", Loc.Mark("Sleeve end paint base"),
            Loc.Mark("Separator: near-white copy of the sleeve end for paints."), false),
        new("sleeveCapShortTextureWhite", Loc.Mark("Short sleeve end paint base"),
            Loc.Mark("Separator: near-white copy of the short sleeve end for paints."), false),
    ];

    /// <summary>The fields' friendly vocabulary, one rule for every field:
    /// Angles and rates read in degrees, everything else keeps its unit. Boolean fields store 0/1.</summary>
    private const double DegToRad = Math.PI / 180.0;

    /// <summary>One build grid cell, in metres.</summary>
    private const double GridCellMetres = 0.2;

    /// <summary>The smallest and largest size a part may have, in metres.</summary>
    private const double MinimumSizeMetres = 0.01;
    /// <summary>
    /// Both bounds are quoted in Build's size error text; the range test itself is
    /// PartDef.IsValidSize.
    /// </summary>
    private const double MaximumSizeMetres = 1e13;

    /// <summary>A number from the fields, falling back to the part's last good value instead of 0.</summary>
    /// <remarks>The builder redraws while a field is still being typed, so a blank or partial box must
    /// not turn into a zero size.</remarks>
    public static double ValidDimension(PartEditorState s, string key, double fallback)
    {
        // A value counts only when the key has text, NumberInput.TryParse accepts it and it is
        // above 0. Example: with width typed as 2.5 this returns 2.5 and remembers it; if the box
        // is then cleared, or holds 0 or -1, the remembered 2.5 comes back instead of the caller's
        // fallback.
        if (s.Values.TryGetValue(key, out string raw)
            && GarleZa.Core.Maths.NumberInput.TryParse(raw, out double value)
            && value > 0)
        {
            // Recording each good reading is what lets the next unreadable one fall back to it.
            // CommitNumber writes to the same map.
            s.LastValid[key] = value;
            return value;
        }
        // Fallback order: the last positive value seen for this key in this state, then the
        // caller's value, which only matters before any good reading.
        return s.LastValid.TryGetValue(key, out double last) ? last : fallback;
    }

    /// <summary>What a field says when it is committed: the text to show, and the reason when the
    /// typed text could not be kept.</summary>
    /// <param name="Text">What the box should read after the commit: the typed text when it made sense, otherwise the last good text.</param>
    /// <param name="Message">One sentence for the popup and the marked row, or null when the commit was clean.</param>
    internal readonly record struct NumberCommit(string Text, string? Message);

    /// <summary>The number rules for committing a field.</summary>
    /// <remarks>A size must stay above 0; every other number keeps what was settled.</remarks>
    public static NumberCommit CommitNumber(PartEditorState s, PartEditorFields.Field field, string text)
    {
        string key = field.Key;
        // For an optional field a blank commit is accepted and stored as empty text, which Build's
        // NullableReq later reads as unset. A blank in any other kind of field falls through to
        // the checks below.
        if (string.IsNullOrWhiteSpace(text) && field.Kind == PartEditorFields.Kind.NullableNumber)
        {
            // Optional fields mean "use the default" when empty, so empty is a real value for them.
            s.CommittedText[key] = "";
            return new NumberCommit("", null);
        }
        // Only width and height must be above 0. Every other field accepts any number Settle does
        // not reject, including 0 and negatives.
        bool dimension = key is "width" or "height";

        // Settle parses with the same TryParse the live redraw uses and reports a kind, the text
        // to show and the value. Only the Invalid kind is treated as unreadable here.
        var commit = GarleZa.Core.Maths.NumberFieldCommit.Settle(text, GarleZa.Core.Maths.NumberInput.TryParse);
        if (commit.Kind != GarleZa.Core.Maths.NumberFieldCommit.Kind.Invalid
            && (!dimension || commit.Value > 0))
        {
            // The settled text becomes the restore point for a later bad commit of this field.
            s.CommittedText[key] = commit.Text;
            // LastValid takes only positive values, so committing 0 in a non-size field leaves the
            // older value as ValidDimension's fallback.
            if (commit.Value > 0) s.LastValid[key] = commit.Value;
            return new NumberCommit(commit.Text, null);
        }

        // A rejected commit reverts to the last committed text for this key, or to an empty box
        // when there has been none.
        string shown = s.CommittedText.TryGetValue(key, out string committed) ? committed : "";
        bool blank = string.IsNullOrWhiteSpace(text);
        // Four messages: whether there was text to restore, crossed with whether the typed text
        // was blank. Example: a Width field committed as 2 and then cleared gives the empty-field
        // message naming 2 as restored.
        string message = shown.Length > 0
            ? blank ? Loc.F("{0} was empty. Restored {1}.", field.Label, shown)
                    : Loc.F("{0} is not a number. Restored {1}.", field.Label, shown)
            : blank ? Loc.F("{0} was empty. Enter a number.", field.Label)
                    : Loc.F("{0} is not a number. Enter a number.", field.Label);
        // The message is non-null only on this rejected path, so the caller can use it to mark the
        // row and show the popup.
        return new NumberCommit(shown, message);
    }

    /// <summary>A copy of a definition to start a new part from: no id, aliases, variant key or
    /// starting look, and not yet resolved.</summary>
    internal static PartDef CopyTemplate(PartDef source) => new PartDef(source)
    {
        Id = "",
        Aliases = [],
        VariantKey = null,
        IsResolved = false,
        StartingLook = null,
    };

    /// <summary>A copy's starting name. Translated at call time.</summary>
    internal static string CopyName(string sourceName)
    {
        // Trimming first means a name made only of spaces counts as no name.
        string name = sourceName.Trim();
        // Example: " Tank " gives the localised form of "Tank copy"; an empty or blank name gives
        // the generic part-copy text.
        return name.Length > 0 ? Loc.F("{0} copy", name) : Loc.T("Part copy");
    }

    /// <summary>Every numeric field key.</summary>
    internal static IEnumerable<string> AllKeys()
    {
        // Universal fields come first. FromDef fills Values in this order, and a key that repeats
        // across groups just rewrites the same entry.
        foreach (var f in PartEditorFields.Universal) yield return f.Key;
        // The seen set covers only the ability loop, so a key shared by several abilities' field
        // lists is yielded once there.
        var seen = new HashSet<string>();
        // Enum.GetValues walks every PartAbility, so an ability whose field list is empty adds
        // nothing.
        foreach (PartAbility ability in Enum.GetValues<PartAbility>())
            foreach (var f in PartEditorFields.ForAbility(ability))
                if (seen.Add(f.Key)) yield return f.Key;
        // The thermal, piston, joint, separation, grain and picture-repeat keys are yielded
        // whatever abilities the part has, so their boxes always hold a value.
        foreach (var f in PartEditorFields.Thermal) yield return f.Key;
        foreach (var f in PartEditorFields.Piston) yield return f.Key;
        yield return PartEditorFields.HingeServoDraw.Key;
        yield return PartEditorFields.SeparationForce.Key;
        yield return PartEditorFields.JointRestAngle.Key;
        yield return PartEditorFields.AirFailurePressure.Key;
        foreach (var f in PartEditorFields.SolidGrain) yield return f.Key;
        foreach (var f in PartEditorFields.PictureRepeat) yield return f.Key;
    }

    /// <summary>The abilities a definition already has.</summary>
    internal static IEnumerable<PartAbility> AbilitiesOf(PartDef def)
    {
        // Each present spec yields its ability, in this fixed order. FromDef copies the result
        // into the state's ability set, and Build builds a spec for each ability in that set.
        if (def.Command != null) yield return PartAbility.Command;
        // The reaction wheel has no spec of its own: any positive torque counts, so a torque of 0
        // reads as no reaction wheel.
        if (def.ReactionWheelTorque > 0) yield return PartAbility.ReactionWheel;
        if (def.Engine != null) yield return PartAbility.Engine;
        if (def.Tank != null) yield return PartAbility.Tank;
        if (def.Rcs != null) yield return PartAbility.Rcs;
        if (def.Battery != null) yield return PartAbility.Battery;
        if (def.Solar != null) yield return PartAbility.Solar;
        if (def.Sail != null) yield return PartAbility.Sail;
        if (def.Radioisotope != null) yield return PartAbility.Radioisotope;
        if (def.FuelCell != null) yield return PartAbility.FuelCell;
        if (def.Parachute != null) yield return PartAbility.Parachute;
        if (def.Wheel != null) yield return PartAbility.Wheel;
        if (def.Docking != null) yield return PartAbility.Docking;
        if (def.HeatShield != null) yield return PartAbility.HeatShield;
        if (def.Fairing != null) yield return PartAbility.Fairing;
        if (def.Fin != null) yield return PartAbility.Fin;
        if (def.Wing != null) yield return PartAbility.Wing;
        if (def.Grabber != null) yield return PartAbility.Grabber;
        if (def.Rope != null) yield return PartAbility.Rope;
        if (def.Winch != null) yield return PartAbility.Winch;
        if (def.Bomb != null) yield return PartAbility.Bomb;
        if (def.Ballast != null) yield return PartAbility.Ballast;
        if (def.Balloon != null) yield return PartAbility.Balloon;
        if (def.FlightTermination != null) yield return PartAbility.FlightTermination;
        if (def.Drill != null) yield return PartAbility.Drill;
        if (def.Laser != null) yield return PartAbility.Laser;
        if (def.Crew != null) yield return PartAbility.Crew;
        if (def.Storage != null) yield return PartAbility.Storage;
        if (def.LaunchEscape != null) yield return PartAbility.LaunchEscape;
    }

    /// <summary>
    /// Shared by the engine, tank and fuel-cell specs in Build. A blank or space-only custom fuel
    /// saves as null; otherwise the trimmed name goes through the codec's ClampTextElements with a
    /// limit of 40.
    /// </summary>
    private static string? CustomFuelOrNull(PartEditorState s)
    {
        string custom = s.CustomFuel.Trim();
        return custom.Length > 0
            ? Mods.Codec.PartDefCodec.ClampTextElements(custom, 40)
            : null;
    }

    /// <summary>Fills every editor field from a definition (the builder's Edit, and the first state of a new part).</summary>
    internal static PartEditorState FromDef(PartDef def)
    {
        // Missing specs fall back: fuel type comes from the tank, then the engine, then Kerolox;
        // laser direction defaults to (0, 1). HiddenFromBuilder is set only for a part that is
        // neither buildable nor natural, the inverse of how Build derives Buildable.
        // FacesFromRcsMount is true only for the exact face layout SetRcsMount writes for the
        // Right side. That lets a state rebuilt from a saved part tell mount-set faces from
        // hand-set ones.
        var s = new PartEditorState
        {
            Name = def.Name,
            CustomFaces = def.HasAuthoredFaceKinds,
            FaceTop = def.FaceTop, FaceBottom = def.FaceBottom,
            FaceLeft = def.FaceLeft, FaceRight = def.FaceRight,
            JointKind = def.JointKind,
            JointMin = NullableText("jointMin", def.JointMinAngle),
            JointMax = NullableText("jointMax", def.JointMaxAngle),
            IsSeparator = def.ActsAsSeparator,
            NaturalObject = def.NaturalObject,
            FuelType = def.Tank?.FuelType ?? def.Engine?.FuelType ?? FuelType.Kerolox,
            CustomFuel = PropellantFamily.CustomFuelName(def) ?? "",
            FuelTag = FuelTags.Authored(def) ?? "",
            RcsFuelType = def.Rcs?.FuelType ?? FuelType.Kerolox,
            RcsCustomFuel = def.Rcs?.CustomFuel ?? "",
            AirBehaviour = def.Engine?.AirBehaviour ?? EngineAirBehaviour.LosesThrust,
            FuelFeed = def.Engine?.FuelFeed ?? EngineFuelFeed.Network,
            AirFailure = def.Engine?.AirFailure ?? EngineAirFailure.None,
            Collider = def.Collider,
            Com = def.CentreOfMassOffset,
            Deploy = def.Deploy,
            MovingPartsMode = def.Deploy?.HasMotion == true,
            Description = def.Description,
            BuilderCategory = def.BuilderCategory ?? "",
            LaserMode = def.Laser?.Mode ?? LaserMode.Pulse,
            LaserColor = ColorText(def.Laser?.BoltColor ?? LaserSpec.DefaultBoltColor),
            NoShutdown = def.Engine?.NoShutdown ?? false,
            RequiresCrew = def.Command?.RequiresCrew ?? false,
            RequiresBattery = def.Command?.RequiresBattery ?? false,
            SkinTag = def.SkinTag,
            Styles = new List<PartTextureStyleRef>(def.TextureStyles),
            ThrustCurveText = ThrustCurveText(def.Engine?.ThrustCurve),
            GimbalOnByDefault = def.Engine?.GimbalOnByDefault,
            LaserDirection = def.Laser is { } laser ? new GarleZa.Core.Maths.Vec2D(laser.DirectionX, laser.DirectionY) : new GarleZa.Core.Maths.Vec2D(0, 1),
            AutoTaper = def.Tank?.AutoTaper ?? true,
            OpenSeat = def.Crew?.OpenSeat == true,
            SleeveStretch = def.Separator?.SleeveStretch == true,
            SleeveOpen = def.Separator?.SleeveOpen == true,
            LayeredArt = def.LayeredArt,
            RcsMount = RcsMountOf(def),
            HiddenFromBuilder = !def.Buildable && !def.NaturalObject,
            AliasesText = string.Join(", ", def.Aliases),
            StartSkinId = def.StartingLook?.SkinId,
            StartBaseStyleId = def.StartingLook?.BaseStyleId,
            StartMarkingStyleId = def.StartingLook?.MarkingStyleId,
            StartSurfaceStyleId = def.StartingLook?.SurfaceStyleId,
            // The roles are offered as checkboxes: the text box holds only the other tags.
            ExtraTagsText = string.Join(", ", def.Tags.Where(tag => !PartEditorFields.Roles.Any(role => role.Tag == tag))),
            StartTintText = def.StartingLook?.TintRgb is int rgb ? TintText(rgb) : "",
            RenderLayer = def.RenderLayer,
            Settings = def.Settings == null ? null : new List<PartSettingDescriptor>(def.Settings),
            Compound = def.Compound == null ? null : new List<CompoundPartChild>(def.Compound.Children),
            // Faces exactly as the RCS mount choice sets them.
            FacesFromRcsMount = def.Rcs != null && def.HasAuthoredFaceKinds
                && def.FaceRight == FaceKind.Mount
                && def.FaceLeft == FaceKind.Structural
                && def.FaceTop == FaceKind.Structural
                && def.FaceBottom == FaceKind.Structural,
            AllowsPartOverlap = def.AllowsPartOverlap,
        };
        // Role tags found on the definition tick their boxes. ExtraTagsText above already leaves
        // them out, so each tag lives in exactly one control.
        foreach (var role in PartEditorFields.Roles)
            foreach (var tag in def.Tags)
                if (tag == role.Tag) s.Roles.Add(role.Tag);
        // Faces are indexed 0 to 3, which Build maps as 0 top, 1 right, 2 bottom, 3 left. A face
        // with no stored span leaves FaceReach at its default, which Build's Span turns back into
        // no span.
        for (int face = 0; face < 4; face++)
            if (def.FaceSpanOf(face) is { } span)
            {
                // Only a span that is neither none nor whole gets its from and to ends written out
                // as text for editing.
                if (span.IsNone) s.FaceReach[face] = PartFaceReach.None;
                else if (span.IsWhole) s.FaceReach[face] = PartFaceReach.Whole;
                else
                {
                    s.FaceReach[face] = PartFaceReach.Part;
                    s.FaceSpanFrom[face] = Num(span.From);
                    s.FaceSpanTo[face] = Num(span.To);
                }
            }
        // The ability set fills from AbilitiesOf, so an ability appears here exactly when its
        // spec, or a positive torque, is present.
        foreach (var ability in AbilitiesOf(def)) s.Abilities.Add(ability);
        // Every slot gets an entry, null where the definition has no path. Later GetValueOrDefault
        // lookups and the fingerprint therefore see every slot key.
        foreach (var slot in ArtSlots) s.Art[slot.Key] = ReadArt(def, slot.Key);
        // Nullable keys show an empty box when the value is unset. The others always show a
        // number, with angle keys converted to degrees by FormatValue.
        foreach (string key in AllKeys())
            s.Values[key] = IsNullableKey(key)
                ? NullableText(key, ReadNullableValue(def, key))
                : FormatValue(key, ReadValue(def, key));
        // An empty ActiveRcsNozzleIndices means every nozzle is active. s.Nozzles.Count, read
        // before the Add, is the index of the row being built, so the stored indices line up with
        // the rows.
        foreach (var n in def.RcsNozzles)
            s.Nozzles.Add(new PartNozzleRow
            {
                X = Num(n.Position.X), Y = Num(n.Position.Y),
                AngleDeg = Num(ThrustAngleDeg(n.ThrustDirection)),
                Thrust = Num(n.MaxThrust),
                Enabled = def.ActiveRcsNozzleIndices.Count == 0 || def.ActiveRcsNozzleIndices.Contains(s.Nozzles.Count),
            });
        // Escape plume rows carry no enabled flag, and Build stores every escape nozzle.
        if (def.LaunchEscape is { } escape)
            foreach (var n in escape.PlumeNozzles)
                s.EscapeNozzles.Add(new PartNozzleRow
                {
                    X = Num(n.Position.X), Y = Num(n.Position.Y), AngleDeg = Num(ThrustAngleDeg(n.ThrustDirection)),
                    Thrust = Num(n.MaxThrust),
                });
        // Size presets are added before configurations, and the two kinds are told apart by Key
        // being null. AdoptVariants and the Build helpers rely on each kind keeping its relative
        // order.
        foreach (var size in def.Sizes)
            s.Variants.Add(new PartVariantRow { Width = Num(size.Width), Height = Num(size.Height), OverridesJson = size.OverridesJson });
        // A configuration without its own adapted definition shows the family's width and height.
        // Its override JSON loses any name, because the row's Name field holds that instead.
        foreach (var v in def.Variants)
            s.Variants.Add(new PartVariantRow
            {
                Key = v.Key, Name = v.Name ?? "", Width = Num(v.Definition?.Width ?? def.Width), Height = Num(v.Definition?.Height ?? def.Height),
                OverridesJson = WithoutName(v.OverridesJson),
            });
        // Any ResizeAxis other than the exact text "height" reads as stepping by width. Build
        // writes it back as "height" or "width".
        s.StepsByHeight = def.ResizeAxis == "height";
        s.StepKeepsHeight = def.PreserveHeightOnResize;
        // With no stored scaling, the law fields keep the state's own defaults. Build stores no
        // PartScaling when every law reports IsArea.
        if (def.Scaling is { } law)
        {
            s.MassLaw = law.Mass;
            s.CapacityLaw = law.Capacity;
            s.TorqueLaw = law.Torque;
            s.PowerLaw = law.Power;
            s.GenerationLaw = law.Generation;
            s.LiftLaw = law.Lift;
        }
        return s;
    }

    /// <summary>The override JSON with any "name" removed (names live in their own row field).</summary>
    private static string? WithoutName(string? patchJson)
    {
        // Returns the input unchanged when it is null, does not parse to a JSON object, or has no
        // name. Otherwise the name is removed from the parsed copy.
        if (patchJson == null
            || JsonNode.Parse(patchJson) is not JsonObject obj
            || !obj.Remove("name")) return patchJson;
        // Example: {"name":"Big","dryMass":2} becomes {"dryMass":2}, and {"name":"Big"} alone
        // becomes null, meaning no overrides.
        return obj.Count == 0 ? null : obj.ToJsonString();
    }

    /// <summary>A new configuration's starting values: the part's current dimensions, snapped to the
    /// build grid (a configuration's size must be whole grid cells).</summary>
    internal static PartVariantRow NewVariantRow(PartEditorState s)
    {
        // An unreadable, blank or non-positive box gives one grid cell, 0.2 m. Example: a width of
        // 0.65 m is 3.25 cells, rounds to 3 and shows as 0.6; 50 m would be 250 cells and is
        // capped at 200, giving 40.
        string Dim(string key) => s.Values.TryGetValue(key, out string raw)
            && TryNum(raw, out double v) && v > 0
            ? Num(SnapToCells(v))
            : Num(GridCellMetres);
        // The name starts from the part's trimmed name, or a translated default when that is
        // blank. Key is left unset.
        return new PartVariantRow
        {
            Name = s.Name.Trim().Length > 0 ? s.Name.Trim() : Loc.T("New size"),
            Width = Dim("width"),
            Height = Dim("height"),
        };
    }

    /// <summary>Nearest whole grid cell, at least one.</summary>
    private static double SnapToCells(double meters) =>
        Math.Clamp(Math.Round(meters / GridCellMetres), 1, 200) * GridCellMetres;

    /// <summary>Copies the built definition's stored differences back onto the rows.</summary>
    internal static void AdoptVariants(PartEditorState s, PartDef built)
    {
        // The two counters walk built.Sizes and built.Variants in step with the rows. Call this
        // only with a definition Build made from this same state: Build returns null whenever
        // BuildSizes or BuildVariants recorded an error, so on success every row has a matching
        // entry.
        int sizeIndex = 0;
        int variantIndex = 0;
        // Rows with a null Key read the next size preset; the others read the next configuration.
        foreach (var row in s.Variants)
            if (row.Key == null)
                row.OverridesJson = built.Sizes[sizeIndex++].OverridesJson;
            else
                row.OverridesJson = built.Variants[variantIndex++].OverridesJson;
    }

    private static IReadOnlyList<PartVariant> BuildVariants(string partId, PartEditorState s,
        Dictionary<string, string> errors)
    {
        var result = new List<PartVariant>();
        // Keys are compared after trimming and by ordinal comparison, so "a " and "a" clash while
        // "A" and "a" do not.
        var keys = new HashSet<string>(StringComparer.Ordinal);
        foreach (var row in s.Variants)
        {
            // Size rows are handled by BuildSizes; only keyed rows are configurations.
            if (row.Key == null) continue;
            // A blank or repeated key records one shared sizes error, but the row is still added.
            // The error alone stops Build from returning a definition.
            if (string.IsNullOrWhiteSpace(row.Key) || !keys.Add(row.Key.Trim()))
                errors["sizes"] = Loc.T("Configurations need unique, nonempty keys.");
            // A blank name is saved as null rather than as an empty string.
            result.Add(new PartVariant
            {
                Key = row.Key.Trim(),
                Name = string.IsNullOrWhiteSpace(row.Name) ? null : row.Name.Trim(),
                OverridesJson = row.OverridesJson,
            });
        }
        return result;
    }

    private static IReadOnlyList<PartSizePreset> BuildSizes(PartEditorState s, Dictionary<string, string> errors)
    {
        var result = new List<PartSizePreset>();
        // Duplicates are found by exact equality of the parsed pair, so "1" and "1.0" clash, but
        // values that differ in the last digit do not.
        var dims = new HashSet<(double, double)>();
        foreach (var row in s.Variants)
        {
            if (row.Key != null) continue;
            // Each row needs both numbers readable by TryNum, finite and above 0. A failing row is
            // skipped after recording the shared sizes error.
            if (!TryNum(row.Width, out double w) || !TryNum(row.Height, out double h)
                || !double.IsFinite(w) || !double.IsFinite(h) || w <= 0 || h <= 0)
            {
                errors["sizes"] = Loc.T("Sizes need positive finite width and height.");
                continue;
            }
            // Only the first row with a given width and height is kept; later ones record the
            // error.
            if (!dims.Add((w, h)))
            {
                errors["sizes"] = Loc.T("A size can only appear once. Use configurations for distinct behavior at the same size.");
                continue;
            }
            // Only the parsed numbers and the row's override JSON are stored. The row's Name is
            // not part of a size preset.
            result.Add(new PartSizePreset { Width = w, Height = h, OverridesJson = row.OverridesJson });
        }
        return result;
    }

    /// <summary>Fills the editor from one size/configuration row (the family's definition with the
    /// row applied, carrying its name) and keeps the whole adapted definition on the row. A row
    /// with a saved (or pending) sprite keeps the picture state it already had.</summary>
    internal static PartEditorState EditVariant(PartDef family, PartVariantRow row)
    {
        // Codec errors are collected here. They only surface, in the exception below, when the row
        // cannot be found after parsing.
        var errors = new Core.Codec.CodecErrors();
        // The family is serialised and the row becomes its only size or configuration, so the
        // codec itself works out the row's definition with its overrides applied.
        var json = Mods.Codec.PartDefCodec.ToJson(family);
        // The row's overrides are parsed afresh each time, so changes made to this object do not
        // touch the stored text.
        var overrides = row.OverridesJson == null
            ? new JsonObject()
            : (JsonObject)JsonNode.Parse(row.OverridesJson)!;
        if (row.Key == null)
        {
            // Width and Height are read with the invariant culture, the way Num writes them; a row
            // with unreadable text throws here.
            overrides["width"] = double.Parse(row.Width, CultureInfo.InvariantCulture);
            overrides["height"] = double.Parse(row.Height, CultureInfo.InvariantCulture);
            // Replacing the whole sizes array leaves the family's other presets out of this probe.
            json["sizes"] = new JsonArray(overrides);
        }
        else
        {
            // Key and, when present, name go into the same object, which becomes the only
            // configuration entry.
            overrides["key"] = row.Key;
            if (row.Name.Length > 0) overrides["name"] = row.Name;
            json["variants"] = new JsonArray(overrides);
        }
        var merged = Mods.Codec.PartDefCodec.TryFromJson(json, "part", errors);
        PartDef? adapted = null;
        if (row.Key == null)
        {
            // The size is found again by its dimensions within 1e-9, which tolerates rounding from
            // the round trip through JSON.
            foreach (var size in merged.Sizes)
                if (Math.Abs(size.Width - double.Parse(row.Width, CultureInfo.InvariantCulture)) < 1e-9
                    && Math.Abs(size.Height - double.Parse(row.Height, CultureInfo.InvariantCulture)) < 1e-9)
                { adapted = size.Definition; break; }
        }
        else
        {
            // A configuration is matched by its exact key.
            foreach (var variant in merged.Variants)
                if (variant.Key == row.Key) { adapted = variant.Definition; break; }
        }
        // No match means the codec could not adapt the row, and the collected codec errors become
        // the exception message.
        if (adapted == null) throw new InvalidOperationException(errors.ToString());
        // VariantKey takes the row's key, null for a size row, so the adapted copy records which
        // configuration it belongs to.
        adapted = new PartDef(adapted) { VariantKey = row.Key };
        // The row's earlier editor state, if any, supplies the picture fields below. FromDef alone
        // would lose a sprite that was picked but not yet saved.
        var state = row.EditorState;
        var edited = FromDef(adapted);
        if (state != null)
        {
            edited.PendingSprite = state.PendingSprite;
            edited.SpriteCleared = state.SpriteCleared;
            edited.HasSavedSprite = state.HasSavedSprite;
            edited.ShineOriginal = state.ShineOriginal;
            edited.Shine = state.Shine;
        }
        // Both are stored on the row. CommitVariant later reads EditorTemplate as the baseline for
        // its diff.
        row.EditorState = edited;
        row.EditorTemplate = adapted;
        return edited;
    }

    internal static void CommitVariant(PartVariantRow row, PartDef edited)
    {
        // EditorTemplate is set by EditVariant, which must have run for this row first.
        var family = row.EditorTemplate!;
        // The baseline goes through FromDef and Build too, so both sides of the diff pass the same
        // conversion and rounding, and only the user's edits remain as differences.
        var original = Mods.Codec.PartDefCodec.ToJson(Build(family.Id, FromDef(family), family, out _, out _));
        var after = Mods.Codec.PartDefCodec.ToJson(edited);
        // Identity, naming, the nested row lists and the schema version never become per-row
        // overrides.
        foreach (string reserved in new[] { "id", "name", "sizes", "variants", "schemaVersion" })
        {
            original.Remove(reserved);
            after.Remove(reserved);
        }
        // A size row keeps its dimensions in Width and Height, so they are left out of its
        // overrides. For a configuration they stay in the diff.
        if (row.Key == null)
        {
            original.Remove("width"); original.Remove("height");
            after.Remove("width"); after.Remove("height");
        }
        // New differences are merged onto the row's existing overrides, so values set in earlier
        // edits stay unless they change again.
        var storedOverrides = row.OverridesJson == null
            ? new JsonObject()
            : (JsonObject)JsonNode.Parse(row.OverridesJson)!;
        // DiffOverrides yields null when nothing differs, which leaves the stored overrides as
        // they were.
        if (Mods.Codec.PartDefCodec.DiffOverrides(original, after) is { } change)
            Mods.Codec.PartDefCodec.MergeOverrides(storedOverrides, change);
        // A cleared sprite is stored as an empty texture, so the row inherits the base picture again.
        if (row.EditorState?.SpriteCleared == true) storedOverrides["texture"] = null;
        // A configuration's name lives in its own field, not in the overrides.
        if (row.Key != null && edited.Name != family.Name)
            row.Name = edited.Name;
        // The row's displayed dimensions always follow the edited definition, for both kinds of
        // row.
        row.Width = Num(edited.Width);
        row.Height = Num(edited.Height);
        // An override object left empty is stored as null, the same form WithoutName produces.
        row.OverridesJson = storedOverrides.Count == 0 ? null : storedOverrides.ToJsonString();
    }

    /// <summary>True when a size is a whole number of grid cells (1 through 200).</summary>
    private static bool WholeCells(double meters, out int cells)
    {
        // Example: 0.6 m gives a quotient just under 3, which rounds to 3 and is within the
        // tolerance, so the result is true with 3 cells. 0.5 m gives 2.5, which rounds to 2 and
        // fails.
        double exact = meters / GridCellMetres;
        cells = (int)Math.Round(exact);
        return cells is >= 1 and <= 200 && Math.Abs(exact - cells) < 0.000001;
    }

    /// <summary>The field's value in the definition (metres and seconds and newtons and watts, angles already in radians).</summary>
    internal static double ReadValue(PartDef def, string key) => key switch
    {
        "width" => def.Width,
        "height" => def.Height,
        "dryMass" => def.DryMass,
        "dragCoefficient" => def.DragCoefficient,
        "maxTemperatureK" => def.MaxTemperatureK,
        "impactTolerance" => def.ImpactToleranceMps,
        "fuelCapacity" => def.FuelCapacity,
        "rcsIsp" => def.Rcs?.Isp ?? 780,
        "rcsElectricDrawKw" => def.Rcs?.ElectricDrawKw ?? 0,
        "rcsFlameLength" => def.Rcs?.FlameLengthCells ?? 0,
        "rcsFlameWidth" => def.Rcs?.FlameWidthCells ?? 0,
        "maxThrust" => def.MaxThrust,
        "ispVacuum" => def.IspVacuum,
        "ispSeaLevel" => def.IspSeaLevel,
        "fuelFlowRate" => def.FuelFlowRate,
        "flameLength" => def.FlameLengthCells,
        "flameWidth" => def.FlameWidthCells,
        "maxGimbalAngleRad" => def.MaxGimbalAngleRad,
        "electricDrawKw" => def.ElectricDrawKw,
        "airFailurePressureKpa" => def.Engine?.AirFailurePressureKpa ?? 0.1,
        "parachuteCanopyRadius" => def.ParachuteCanopyRadius,
        "parachuteSafeDeploySpeed" => def.ParachuteSafeDeploySpeed,
        "parachuteMinDeploySpeed" => def.ParachuteMinDeploySpeed,
        "parachuteDragCoefficient" => def.ParachuteDragCoefficient,
        "wheelRadius" => def.WheelRadius,
        "wheelDriveTorque" => def.WheelDriveTorque,
        "wheelSuspensionTravel" => def.WheelSuspensionTravel,
        "wheelGrip" => def.Wheel?.GripMu ?? 1.2,
        "drillWidth" => def.Drill?.WidthMetres ?? 0.6,
        "drillRate" => def.Drill?.RateMetresPerSecond ?? 0.15,
        "drillPower" => def.Drill?.PowerDrawKw ?? 2,
        "laserSpeed" => def.Laser?.MuzzleSpeedMetresPerSecond ?? 450,
        "laserRange" => def.Laser?.RangeMetres ?? 2500,
        "laserRate" => def.Laser?.ShotsPerSecond ?? 4,
        "laserLength" => def.Laser?.BoltLengthMetres ?? 7,
        "laserWidth" => def.Laser?.BoltWidthMetres ?? 0.6,
        "laserCharge" => def.Laser?.ChargeSeconds ?? 4,
        "laserBeamTime" => def.Laser?.BeamSeconds ?? 3,
        "laserCooldown" => def.Laser?.CooldownSeconds ?? 8,
        "laserPower" => def.Laser?.PowerDrawKw ?? 80,
        "hingeServoDraw" => def.Hinge?.ServoDrawKw ?? 1.0,
        "pistonMinLength" => def.Piston?.MinLengthMetres ?? 0.01,
        "pistonMaxLength" => def.Piston?.MaxLengthMetres ?? 10000,
        "pistonSpeed" => def.Piston?.SpeedMetresPerSecond ?? 0.5,
        "pistonMinSpeed" => def.Piston?.MinSpeedMetresPerSecond ?? 0.001,
        "pistonMaxSpeed" => def.Piston?.MaxSpeedMetresPerSecond ?? 5,
        "pistonServoDraw" => def.Piston?.ServoDrawKw ?? 0.5,
        "electricCapacityKwh" => def.MaxChargeKwh,
        "ropeLengthMetres" => def.RopeLengthMetres,
        "winchMinLength" => def.Winch?.MinLengthMetres ?? new WinchSpec().MinLengthMetres,
        "winchMaxLength" => def.Winch?.MaxLengthMetres ?? new WinchSpec().MaxLengthMetres,
        "winchSpeed" => def.Winch?.ReelSpeedMetresPerSecond ?? new WinchSpec().ReelSpeedMetresPerSecond,
        "winchForce" => def.Winch?.MaxForceNewtons ?? new WinchSpec().MaxForceNewtons,
        "winchPower" => def.Winch?.PowerDrawKw ?? new WinchSpec().PowerDrawKw,
        "winchEfficiency" => def.Winch?.Efficiency ?? new WinchSpec().Efficiency,
        "electricGenerationKw" => def.ElectricGenerationKw,
        "sailThrust" => def.Sail?.ThrustAt1Au ?? 0.01,
        "sailTearPressure" => def.Sail?.TearPressurePa ?? 1.0,
        "radioisotopeKw" => def.Radioisotope?.Kw ?? 0,
        "radioisotopeHalfLife" => def.Radioisotope?.HalfLifeYears ?? new RadioisotopeSpec().HalfLifeYears,
        "fuelCellKw" => def.FuelCell?.Kw ?? 1.0,
        "fuelCellKgPerKwh" => def.FuelCell?.KgPerKwh ?? 0.4,
        "specificHeat" => def.SpecificHeat,
        "heatRetention" => def.HeatRetention,
        "solarAbsorptivity" => def.SolarAbsorptivity,
        "infraredEmissivity" => def.InfraredEmissivity,
        "reactionWheelTorque" => def.ReactionWheelTorque,
        "commandIdleDraw" => def.Command?.IdleDrawKw ?? 0.01,
        "laserMuzzleX" => def.Laser?.MuzzleX ?? 0.0,
        "crewHatchX" => def.Crew?.HatchOffsetX ?? 0,
        "crewHatchY" => def.Crew?.HatchOffsetY ?? 0,
        "crewSeatX" => def.Crew?.SeatPointX ?? 0,
        "crewSeatY" => def.Crew?.SeatPointY ?? 0,
        "ropeStiffness" => 0,
        "ropeDamping" => 0,
        "chuteCanopyMass" => def.Parachute?.CanopyMass ?? new ParachuteSpec().CanopyMass,
        "chutePartialHeights" => def.Parachute?.PartialDeployScaleHeights ?? new ParachuteSpec().PartialDeployScaleHeights,
        "chuteFullHeights" => def.Parachute?.FullDeployScaleHeights ?? new ParachuteSpec().FullDeployScaleHeights,
        "escapeKick" => def.LaunchEscape?.LateralKickMetresPerSecond ?? new LaunchEscapeSpec().LateralKickMetresPerSecond,
        "escapeJettison" => def.LaunchEscape?.JettisonSpeedMetresPerSecond ?? new LaunchEscapeSpec().JettisonSpeedMetresPerSecond,
        "grainReferenceKg" => def.Engine?.ReferenceGrainKg ?? 0.0,
        "grainMaxScale" => def.Engine?.MaxGrainScale ?? 2.0,
        "crewCapacity" => def.Crew?.Capacity ?? 1,
        "storageSlots" => def.Storage?.Slots ?? new StorageSpec().Slots,
        "storageMaxMass" => def.Storage?.MaxMassKg ?? new StorageSpec().MaxMassKg,
        "crewLifeSupportDrawKw" => def.Crew?.LifeSupportDrawKw ?? 0.02,
        "wingLiftArea" => def.WingLiftAreaM2,
        "wingLiftSlope" => def.Wing?.LiftSlopePerRad ?? 4.5,
        "wingStallAngle" => def.Wing?.StallAngleRad ?? 0.26,
        "wingControlRange" => def.WingControlDeflectionRad,
        "separationForce" => def.SeparationForce,
        "jointRestAngle" => def.JointRestAngle,
        _ => 0,
    };

    /// <summary>A model value as the builder's plain number: degrees for angles and rates, the unit as-is otherwise.</summary>
    internal static string FormatValue(string key, double modelValue) =>
        Num(PartEditorFields.IsAngleKey(key) ? modelValue / DegToRad : modelValue);

    /// <summary>
    /// Invariant culture, at most eight decimals and no trailing zeros: 0.1 + 0.2 shows as 0.3,
    /// 2.50 as 2.5 and 1e-9 as 0. Build's unchanged-value checks compare against this exact text,
    /// so a stored value whose display is untouched is kept bit for bit.
    /// </summary>
    private static string Num(double v) => v.ToString("0.########", CultureInfo.InvariantCulture);

    /// <summary>A flame color as its #RRGGBB text.</summary>
    internal static string ColorText(FlameColor color) => Core.Codec.ColorHex.Format(0xFF000000u
        | ((uint)Math.Clamp(Math.Round(color.R * 255f), 0, 255) << 16)
        | ((uint)Math.Clamp(Math.Round(color.G * 255f), 0, 255) << 8)
        | (uint)Math.Clamp(Math.Round(color.B * 255f), 0, 255));

    /// <summary>A picture tint as its #RRGGBB text.</summary>
    internal static string TintText(int rgb) => Core.Codec.ColorHex.Format(0xFF000000u | (uint)(rgb & 0xFFFFFF));

    /// <summary>#RRGGBB text as a flame color, or null when the text is not one.</summary>
    internal static FlameColor? ParseColor(string text)
    {
        // After trimming, only the exact form #RRGGBB passes. Three-digit forms, a missing hash
        // and an added alpha pair all give null.
        text = text.Trim();
        if (text.Length != 7 || text[0] != '#'
            || !text[1..].All(Uri.IsHexDigit)) return null;
        // Parsing cannot fail here, because all six characters were already checked as hex digits.
        uint v = uint.Parse(text[1..], NumberStyles.HexNumber, CultureInfo.InvariantCulture);
        // Each channel byte is scaled into 0 to 1. Example: #FF8000 gives red 1, green 128/255
        // (about 0.502) and blue 0.
        return new FlameColor(((v >> 16) & 0xFF) / 255f, ((v >> 8) & 0xFF) / 255f, (v & 0xFF) / 255f);
    }

    /// <summary>
    /// Unset gives an empty box, the same text NullableReq reads as unset, so an untouched empty
    /// box saves as null again.
    /// </summary>
    private static string NullableText(string key, double? modelValue) =>
        modelValue is double v ? FormatValue(key, v) : "";

    // Fields whose empty box means "unset".
    internal static bool IsNullableKey(string key) => key is
        "relativeDensity" or "fairingTopSpeed" or "dockingClosingSpeed"
        or "dockingAcquireRange" or "dockingAlignmentTolerance" or "fairingBottomSpeed"
        or "crewLaunch" or "laserMuzzleY" or "wheelDamping" or "wheelTargetSpeed" or "wheelMaxAccel"
        or "ropeStiffness" or "textureRepeatCols" or "textureRepeatRows" or "ropeDamping" or "radioisotopeOffHalfLife";

    /// <summary>The field's value in the definition, null when it is unset.</summary>
    internal static double? ReadNullableValue(PartDef def, string key) => key switch
    {
        "relativeDensity" => def.RelativeDensity,
        "dockingClosingSpeed" => def.Docking?.ClosingSpeedMaxMetresPerSec,
        "dockingAlignmentTolerance" => def.Docking?.AlignmentToleranceRad,
        "dockingAcquireRange" => def.Docking?.AcquireRangeMetres,
        "fairingTopSpeed" => def.FairingJettison?.TopOutwardSpeedMetresPerSec,
        "fairingBottomSpeed" => def.FairingJettison?.BottomOutwardSpeedMetresPerSec,
        "crewLaunch" => (double?)def.Crew?.LaunchCount,
        "radioisotopeOffHalfLife" => def.Radioisotope?.OffHalfLifeYears,
        "wheelTargetSpeed" => def.Wheel?.Tuning?.TargetSpeedMetresPerSec,
        "wheelMaxAccel" => def.Wheel?.Tuning?.MaxDriveAccel,
        "wheelDamping" => def.Wheel?.Tuning?.DampingRatio,
        "ropeStiffness" => def.Rope?.StiffnessNewtonsPerMetre,
        "ropeDamping" => def.Rope?.DampingNewtonsPerMetrePerSec,
        "textureRepeatCols" => (double?)def.TextureCellSize?.Width,
        "textureRepeatRows" => (double?)def.TextureCellSize?.Height,
        "laserMuzzleY" => def.Laser is { } laser && Math.Abs(laser.MuzzleY - def.Height / 2) > 1e-9
            ? laser.MuzzleY : null,
        _ => null,
    };

    /// <summary>A direction as the builder's plain number: degrees, 0-360.</summary>
    internal static double ThrustAngleDeg(GarleZa.Core.Maths.Vec2D dir)
    {
        // NoseAngle's radians are turned into degrees and shifted into 0 to 360. Example: -90
        // becomes 270.
        double a = dir.NoseAngle() / DegToRad;
        return a < 0 ? a + 360.0 : a;
    }

    /// <summary>An angle in degrees as a unit plume direction.</summary>
    internal static GarleZa.Core.Maths.Vec2D ThrustDirection(double angleDeg)
    {
        double r = angleDeg * (Math.PI / 180.0);
        // Angle 0 points along negative Y and 90 along positive X. Build uses this to turn a row's
        // typed angle into the stored direction.
        return new GarleZa.Core.Maths.Vec2D(Math.Sin(r), -Math.Cos(r));
    }

    /// <summary>The builder's own naming of a part category, translated at call time.</summary>
    internal static string CategoryDisplayName(PartCategory c) => c switch
    {
        PartCategory.Command => Loc.T("Command pod"),
        PartCategory.Habitation => Loc.T("Habitation module"),
        PartCategory.Fuel => Loc.T("Fuel tank"),
        PartCategory.Propulsion => Loc.T("Engine"),
        PartCategory.Rcs => Loc.T("RCS thrusters"),
        PartCategory.Generic => Loc.T("Generic"),
        PartCategory.SolarPanel => Loc.T("Solar panel"),
        PartCategory.Docking => Loc.T("Docking port"),
        PartCategory.Grabber => Loc.T("Grabber"),
        PartCategory.Joint => Loc.T("Hinge joint"),
        PartCategory.Recovery => Loc.T("Parachute"),
        PartCategory.Wheel => Loc.T("Wheel"),
        PartCategory.Power => Loc.T("Battery"),
        PartCategory.HeatShield => Loc.T("Heat shield"),
        PartCategory.Rope => Loc.T("Rope / tether"),
        PartCategory.Fairing => Loc.T("Fairing"),
        PartCategory.Separator => Loc.T("Stage separator"),
        PartCategory.Fin => Loc.T("Fin"),
        PartCategory.Aero => Loc.T("Wing / aircraft"),
        PartCategory.Bomb => Loc.T("Bomb"),
        PartCategory.FlightTermination => Loc.T("Flight termination system"),
        PartCategory.Drill => Loc.T("Drill"),
        PartCategory.Winch => Loc.T("Powered winch"),
        PartCategory.Laser => Loc.T("Energy weapon"),
        PartCategory.Sail => Loc.T("Solar sail"),
        _ => c.ToString(),
    };

    /// <summary>Every ability the layout can offer, so a flag added to PartAbility later
    /// cannot silently have no control on the card.</summary>
    internal static IReadOnlyList<PartAbility> AbilityEditorOrder()
    {
        // The listed abilities come first, in this order. Every other enum value follows in
        // declaration order, each added once.
        var order = new List<PartAbility>
        {
            PartAbility.Command, PartAbility.ReactionWheel, PartAbility.Tank,
            PartAbility.Engine, PartAbility.Sail, PartAbility.Rcs, PartAbility.Parachute,
            PartAbility.Battery, PartAbility.Solar, PartAbility.Radioisotope, PartAbility.FuelCell,
            PartAbility.HeatShield, PartAbility.Docking, PartAbility.Wheel, PartAbility.Fairing,
            PartAbility.Fin, PartAbility.Wing,
        };
        foreach (PartAbility ability in Enum.GetValues<PartAbility>())
            if (!order.Contains(ability)) order.Add(ability);
        return order;
    }

    /// <summary>The standard nozzle set: one side nozzle plus a pair at the other side's ends.</summary>
    internal static void SeedDefaultRcsNozzles(PartEditorState s, double width, double height, double thrust)
    {
        // Any existing rows are replaced. Example: width 1, height 2 and thrust 5 give (0.5, 0) at
        // 270 degrees, (-0.25, -1) at 180 and (-0.25, 1) at 0, all with thrust 5.
        s.Nozzles.Clear();
        double sx = width * 0.5;
        double sy = height * 0.5;
        s.Nozzles.Add(new PartNozzleRow { X = Num(sx), Y = "0", AngleDeg = "270", Thrust = Num(thrust) });
        s.Nozzles.Add(new PartNozzleRow { X = Num(-sx * 0.5), Y = Num(-sy), AngleDeg = "180", Thrust = Num(thrust) });
        s.Nozzles.Add(new PartNozzleRow { X = Num(-sx * 0.5), Y = Num(sy), AngleDeg = "0", Thrust = Num(thrust) });
    }

    /// <summary>Moves everything drawn inside the part (moving pieces, collider, balance point, nozzle
    /// and muzzle positions, flame anchor) by the same distance, so a move in the editor
    /// never leaves half the part behind.</summary>
    /// <remarks>The collider and the balance point use flipped Y compared to the pieces and the nozzles.</remarks>
    /// <param name="plumeFollowsPieces">The part has moving pieces and the plume belongs to the body:
    /// the plume anchor moves with the pieces too.</param>
    internal static void ShiftContent(PartEditorState s, double dx, double dy,
        double heightChange = 0, bool plumeFollowsPieces = false)
    {
        // Fields that are blank or unreadable are left as they are, so an empty optional box stays
        // empty.
        void ShiftValue(string key, double by)
        {
            if (s.Values.TryGetValue(key, out string? raw) && TryNum(raw, out double v))
                s.Values[key] = Num(v + by);
        }
        // A zero move returns before anything is touched, including the recorded anchor shifts.
        if (dx == 0 && dy == 0) return;
        if (s.Deploy is { } deploy)
        {
            // Pieces are copied rather than changed, with the rect origin and the pivot moved
            // together. A piece without a pivot keeps none.
            var pieces = new List<DeployablePieceSpec>(deploy.Pieces.Count);
            foreach (var piece in deploy.Pieces)
                pieces.Add(new DeployablePieceSpec(piece)
                {
                    Rect = piece.Rect with { X = piece.Rect.X + dx, Y = piece.Rect.Y + dy },
                    Pivot = piece.Pivot is { } p
                        ? new GarleZa.Core.Maths.Vec2D(p.X + dx, p.Y + dy) : null,
                });
            // Solid picture shapes are rebuilt beside their pieces. Only the polygon coordinates
            // are shifted; piece, shape kind and thickness are copied.
            var collision = new List<DeployableCollisionSpec>(deploy.Collision.Count);
            foreach (var shape in deploy.Collision)
                collision.Add(new DeployableCollisionSpec
                {
                    Piece = shape.Piece,
                    Shape = shape.Shape,
                    ThicknessMetres = shape.ThicknessMetres,
                    Polygons = shape.Polygons is { } polygons ? ShiftPolygons(polygons, dx, dy) : null,
                });
            // The new spec copies the old deploy settings and swaps in the moved lists, so the
            // state's Deploy is replaced, not edited in place.
            s.Deploy = new DeployableSpec(deploy) { Pieces = pieces, Collision = collision };
        }
        // Collider Y runs opposite to piece Y, so the same move subtracts dy here.
        if (s.Collider is { } c)
            s.Collider = new PartColliderSpec
            {
                Polygons = ShiftPolygons(c.Polygons, dx, -dy),
            };
        // The balance point uses the collider's convention and gets the same flipped Y.
        if (s.Com is { } com)
            s.Com = new GarleZa.Core.Maths.Vec2D(com.X + dx, com.Y - dy);
        // Nozzle rows, RCS and escape alike, follow the piece convention and add dy. An unreadable
        // coordinate is left untouched.
        foreach (var n in s.Nozzles.Concat(s.EscapeNozzles))
        {
            if (TryNum(n.X, out double nx)) n.X = Num(nx + dx);
            if (TryNum(n.Y, out double ny)) n.Y = Num(ny + dy);
        }
        // A blank muzzle Y means the default, half the height. It is written out first so the
        // shift below has a number to move; otherwise the muzzle would stay at the default centre
        // while everything else moved. Example: height 2 and dy 0.5 give 1, then 0.5.
        if (s.Values.TryGetValue("laserMuzzleY", out string? muzzleY)
            && muzzleY.Trim().Length == 0
            && s.Values.TryGetValue("height", out string? height)
            && TryNum(height, out double heightMetres))
            s.Values["laserMuzzleY"] = Num(heightMetres / 2.0);
        // Muzzle, hatch and seat positions follow the collider's Y direction: X adds dx and Y
        // subtracts dy.
        ShiftValue("laserMuzzleX", dx);
        ShiftValue("laserMuzzleY", -dy);
        ShiftValue("crewHatchX", dx);
        ShiftValue("crewHatchY", -dy);
        ShiftValue("crewSeatX", dx);
        ShiftValue("crewSeatY", -dy);
        // The total move is remembered for the template's anchors until AdoptSavedAnchors resets
        // it.
        s.TemplateAnchorShift += new GarleZa.Core.Maths.Vec2D(dx, dy);
        // The plume anchor also takes half the height change off its Y. Example: dy 0.2 with
        // heightChange 0.4 adds nothing to the plume's Y shift.
        if (plumeFollowsPieces)
            s.PlumeAnchorShift += new GarleZa.Core.Maths.Vec2D(
                dx, dy - heightChange / 2.0);
    }

    /// <summary>Whether the part will show its base picture.</summary>
    private static bool HasBasePicture(PartEditorState s, PartDef? template) => !s.SpriteCleared
        && (s.PendingSprite != null || s.HasSavedSprite || template?.TextureRef != null
            || s.InheritedArtId != null || s.LayeredArt != null);

    /// <summary>The definition's own path for a picture slot.</summary>
    private static string? ReadArt(PartDef def, string key) => key switch
    {
        "textureLit" => def.TextureLitRef,
        "textureWhite" => def.TextureWhiteRef,
        "textureUntinted" => def.TextureUntintedRef,
        "lampGlass" => def.LampGlassRef,
        "lampShine" => def.LampShineRef,
        "interiorTexture" => def.InteriorTextureRef,
        "matedTexture" => def.Docking?.MatedTexture,
        "expendedTexture" => def.Parachute?.ExpendedTexture,
        "sleeveTexture" => def.Separator?.SleeveTexture,
        "sleeveCapTexture" => def.Separator?.SleeveCapTexture,
        "sleeveCapShortTexture" => def.Separator?.SleeveCapShortTexture,
        "sleeveTextureWhite" => def.Separator?.SleeveTextureWhite,
        "sleeveCapTextureWhite" => def.Separator?.SleeveCapTextureWhite,
        "sleeveCapShortTextureWhite" => def.Separator?.SleeveCapShortTextureWhite,
        _ => null,
    };

    /// <summary>The extra art that belongs to the current base picture, as one sentence.
    /// Null when there is nothing a new base picture would discard.</summary>
    internal static string? ArtLostWithBasePicture(PartEditorState s)
    {
        // One phrase per kind of art tied to the current base picture: layered art, alternate
        // looks or a skin tag, each filled slot sized to the base picture, and a repeat size.
        var lost = new List<string>();
        if (s.HasLayeredArt) lost.Add(Loc.T("its layered art (the moving bell or tread)"));
        if (s.Styles.Count > 0 || s.SkinTag != null)
            lost.Add(Loc.T("its alternate looks and skins"));
        // Sleeve slots do not fit the base picture, so they are never listed.
        foreach (var slot in ArtSlots)
            if (slot.FitsBasePicture && s.Art.GetValueOrDefault(slot.Key) != null)
                lost.Add(Loc.F("its {0} picture", slot.Label.ToLowerInvariant()));
        // Only the columns box is checked; Build requires both repeat boxes to be filled together.
        if (s.Values.GetValueOrDefault("textureRepeatCols", "").Trim().Length > 0)
            lost.Add(Loc.T("its repeat size"));
        if (lost.Count == 0) return null;
        // Example: three phrases a, b and c join as "a, b and c" through the localised pattern.
        string list = lost.Count == 1 ? lost[0]
            : Loc.F("{0} and {1}", string.Join(", ", lost.GetRange(0, lost.Count - 1)), lost[^1]);
        // Loc.P picks the singular or plural sentence by the phrase count, and the joined list
        // fills the {1} slot.
        return Loc.P(lost.Count,
            "The extra art was made for the old picture, so {1} was removed. Add new ones under MORE PICTURES.",
            "The extra art was made for the old picture, so {1} were removed. Add new ones under MORE PICTURES.",
            list);
    }

    /// <summary>Empties the art that belongs to the old base picture (the save path then drops the saved paths).</summary>
    /// <remarks>An old repeat size would break the new picture, and the old extra canvases
    /// would be drawn over it.</remarks>
    internal static string? DropArtForOldPicture(PartEditorState s)
    {
        // The message is built first, because the clearing below would leave nothing to report.
        string? lost = ArtLostWithBasePicture(s);
        s.BaseArtReplaced = true;
        // Every extra canvas is the base picture's size, so a different size breaks them all. The
        // sleeve slots keep their own size and are untouched.
        foreach (var slot in ArtSlots) if (slot.FitsBasePicture) s.Art[slot.Key] = null;
        // The skin tag, the starting-look choices and the alternate styles were made for the old
        // picture and are cleared with it.
        s.SkinTag = null;
        s.StartSkinId = null;
        s.StartBaseStyleId = null;
        s.StartMarkingStyleId = null;
        s.StartSurfaceStyleId = null;
        s.Styles.Clear();
        // Layered art goes too. Both repeat boxes are emptied together, so Build sees neither and
        // stretches the new picture.
        s.LayeredArt = null;
        s.Values["textureRepeatCols"] = "";
        s.Values["textureRepeatRows"] = "";
        return lost;
    }

    /// <summary>Whether picking a new base picture can simply stretch the old one: a part with a base
    /// picture, no moving pieces and no repeat size.</summary>
    internal static bool ArtStretches(PartEditorState s, PartDef? template) => HasBasePicture(s, template)
        && (s.Deploy?.Pieces.Count ?? 0) == 0 && s.Values.GetValueOrDefault("textureRepeatCols", "").Trim().Length == 0;

    /// <summary>Scales everything drawn inside the part with the box, and the flame anchors with it,
    /// so the plume stays on the resized part.</summary>
    internal static void StretchContent(PartEditorState s, double sx, double sy)
    {
        // Fields that are blank or unreadable stay as they are.
        void Scale(string key, double by)
        {
            if (s.Values.TryGetValue(key, out string? raw) && TryNum(raw, out double v))
                s.Values[key] = Num(v * by);
        }
        // Non-positive factors and the identity scale return early. The test reads as sx <= 0, sy
        // <= 0, or both factors equal to 1, since && binds tighter than ||.
        if (sx <= 0 || sy <= 0 || sx == 1 && sy == 1) return;
        if (s.Collider is { } c)
        {
            // Each polygon is rebuilt with its points multiplied. Scaling needs no Y flip, because
            // multiplying does not depend on which way Y runs.
            var polygons = new List<PartColliderPolygon>(c.Polygons.Count);
            foreach (var polygon in c.Polygons)
            {
                var points = new GarleZa.Core.Maths.Vec2D[polygon.Points.Count];
                for (int i = 0; i < points.Length; i++)
                    points[i] = new GarleZa.Core.Maths.Vec2D(polygon.Points[i].X * sx, polygon.Points[i].Y * sy);
                polygons.Add(new PartColliderPolygon { Points = points });
            }
            s.Collider = new PartColliderSpec { Polygons = polygons };
        }
        // The balance point scales about the part's origin, like the collider.
        if (s.Com is { } com) s.Com = new GarleZa.Core.Maths.Vec2D(com.X * sx, com.Y * sy);
        // Nozzle positions scale the same way; unreadable coordinates are left untouched.
        foreach (var n in s.Nozzles.Concat(s.EscapeNozzles))
        {
            if (TryNum(n.X, out double nx)) n.X = Num(nx * sx);
            if (TryNum(n.Y, out double ny)) n.Y = Num(ny * sy);
        }
        // A blank muzzle Y stays blank here; its default of half the height follows the new height
        // by itself.
        Scale("laserMuzzleX", sx);
        Scale("laserMuzzleY", sy);
        Scale("crewHatchX", sx);
        Scale("crewHatchY", sy);
        Scale("crewSeatX", sx);
        Scale("crewSeatY", sy);
        // Scales compound: two stretches by 2 leave an anchor scale of 4.
        s.TemplateAnchorScale = new GarleZa.Core.Maths.Vec2D(s.TemplateAnchorScale.X * sx, s.TemplateAnchorScale.Y * sy);
        // An earlier move is scaled too, so it stays the same fraction of the part. Example: a
        // recorded shift of (0.4, 0) stretched by sx 2 becomes (0.8, 0).
        s.TemplateAnchorShift = new GarleZa.Core.Maths.Vec2D(
            s.TemplateAnchorShift.X * sx, s.TemplateAnchorShift.Y * sy);
        // The plume shift is scaled the same way, so MovedOutlets places the flame on the
        // stretched part.
        s.PlumeAnchorShift = new GarleZa.Core.Maths.Vec2D(s.PlumeAnchorShift.X * sx, s.PlumeAnchorShift.Y * sy);
    }

    /// <summary>
    /// Writes burned:multiplier pairs separated by ", ", the form ParseThrustCurve reads back. No
    /// curve, or an empty one, gives empty text.
    /// </summary>
    internal static string ThrustCurveText(SolidThrustCurve? curve) =>
        curve == null || curve.Points.Count == 0 ? "" :
        string.Join(", ", curve.Points.Select(p => Num(p.BurnedFraction) + ":" + Num(p.Multiplier)));

    /// <summary>The editor's "burned:multiplier" pairs, or null when the text is not pairs.</summary>
    internal static List<ThrustCurvePoint>? ParseThrustCurve(string text)
    {
        // Commas and semicolons both separate pairs, and empty items are skipped. Example: "0:1;
        // 1:0.3" gives two points.
        var points = new List<ThrustCurvePoint>();
        foreach (var item in text.Split([',', ';'], StringSplitOptions.RemoveEmptyEntries))
        {
            string[] parts = item.Split(':');
            // The whole text fails on any item without exactly one colon, with unreadable numbers,
            // with a burned share outside 0 to 1, or with a multiplier of 0 or less.
            if (parts.Length != 2
                || !TryNum(parts[0].Trim(), out double burned) || !TryNum(parts[1].Trim(), out double mult)
                || burned < 0 || burned > 1 || mult <= 0)
                return null;
            // Points keep the typed order; nothing here sorts them or checks that the shares rise.
            points.Add(new ThrustCurvePoint(burned, mult));
        }
        // Text with no pairs at all, such as only commas, also counts as not pairs.
        return points.Count >= 1 ? points : null;
    }

    /// <summary>The flame's outlets, moved and scaled with the plume anchor.</summary>
    /// <remarks>The anchor shift is in metres; the outlet offsets are in grid cells.</remarks>
    private static FlameStyle? MovedOutlets(FlameStyle? flame, GarleZa.Core.Maths.Vec2D scale, GarleZa.Core.Maths.Vec2D shift)
    {
        // No flame, no outlets or an identity transform returns the same flame object, so an
        // untouched engine keeps its stored flame.
        if (flame == null || flame.Outlets.Count == 0 || (scale.X == 1 && scale.Y == 1 && shift.X == 0 && shift.Y == 0))
            return flame;
        const double cell = GridCellMetres;
        var outlets = new FlameOutlet[flame.Outlets.Count];
        // Offsets are scaled, then the shift is turned from metres into cells. Example: an OffsetX
        // of 1 with scale 2 and a 0.4 m shift becomes 1 * 2 + 0.4 / 0.2 = 4.
        for (int i = 0; i < outlets.Length; i++)
            outlets[i] = flame.Outlets[i] with
            {
                OffsetX = flame.Outlets[i].OffsetX * scale.X + shift.X / cell,
                OffsetY = flame.Outlets[i].OffsetY * scale.Y + shift.Y / cell
            };
        // The with-expression copies the flame with only the outlets replaced.
        return flame with { Outlets = outlets };
    }

    /// <summary>After a picture or resize save the saved picture is the anchoring
    /// truth, so the recorded movement of the anchor is dropped.</summary>
    internal static void AdoptSavedAnchors(PartEditorState s)
    {
        // Shifts go back to zero and the scale back to one, so MovedOutlets then leaves the flame
        // as saved.
        s.TemplateAnchorShift = GarleZa.Core.Maths.Vec2D.Zero;
        s.PlumeAnchorShift = GarleZa.Core.Maths.Vec2D.Zero;
        s.TemplateAnchorScale = new GarleZa.Core.Maths.Vec2D(1, 1);
    }

    /// <summary>Which edge the nozzle mount sits on, recovered from the stored definition (Authored when nothing reads as one).</summary>
    internal static RcsMountSide RcsMountOf(PartDef def)
    {
        // No RCS and no attachment points reads as Left, the same side NewRcsMount gives a new RCS
        // block.
        if (def.Rcs == null && def.Attachments.Count == 0) return RcsMountSide.Left;
        // An RCS with no attachment points reads as None.
        if (def.Attachments.Count == 0) return RcsMountSide.None;
        // Only a single point with the id mount, facing straight left or right with no Y
        // component, reads as a side. Any other layout is Authored, including a mount whose X
        // facing is not exactly 1 or -1. Build writes exactly this shape for Left and Right.
        if (def.Attachments.Count == 1 && def.Attachments[0] is { Id: "mount", Facing.Y: 0 } plate)
            if (plate.Facing.X == -1) return RcsMountSide.Left;
            else if (plate.Facing.X == 1) return RcsMountSide.Right;
        return RcsMountSide.Authored;
    }

    /// <summary>Applies a dropdown choice to the editor state and returns whether the choice was applied.</summary>
    internal static bool SetRcsMount(PartEditorState s, RcsMountSide side)
    {
        // The choice is stored in every case; the return value only says whether the faces could
        // follow it.
        s.RcsMount = side;
        // Faces follow the mount only on a part whose main type is an RCS block. On other parts
        // the choice only decides where Build puts the mount point.
        if (MainTypeOf(s) != PartCategory.Rcs) return true;
        // Faces that were set by hand are kept.
        if (s.CustomFaces && !s.FacesFromRcsMount)
            return side is RcsMountSide.Right or RcsMountSide.Authored;
        // Right puts the mount face on the right and structural faces elsewhere, marked as
        // mount-set so RcsRemoved and FromDef can recognise them.
        if (side == RcsMountSide.Right)
        {
            s.CustomFaces = true;
            s.FacesFromRcsMount = true;
            s.FaceTop = s.FaceBottom = s.FaceLeft = FaceKind.Structural;
            s.FaceRight = FaceKind.Mount;
        }
        else if (s.FacesFromRcsMount)
        {
            // Any other side clears faces the mount had set and returns them to standard; hand-set
            // faces were handled above.
            s.CustomFaces = false;
            s.FacesFromRcsMount = false;
        }
        return true;
    }

    /// <summary>Takes away the faces the mount choice set, so the block is back to standard.</summary>
    internal static void RcsRemoved(PartEditorState s)
    {
        // Faces set by hand stay; only faces the mount choice set are reset.
        if (!s.FacesFromRcsMount) return;
        s.CustomFaces = false;
        s.FacesFromRcsMount = false;
    }

    /// <summary>Whether the part has RCS but no nozzle mount.</summary>
    private static bool HasRcsWithoutMount(PartEditorState s) => s.Abilities.Contains(PartAbility.Rcs)
        && s.RcsMount == RcsMountSide.None;

    /// <summary>The starting nozzle side for a new RCS: left for an RCS block, none for anything else.</summary>
    internal static RcsMountSide NewRcsMount(PartEditorState s) =>
        MainTypeOf(s) == PartCategory.Rcs ? RcsMountSide.Left : RcsMountSide.None;

    /// <summary>Whether new pictures follow the part's moving pieces: the part has pieces and no
    /// base picture.</summary>
    internal static bool PlumeFollowsPieces(PartEditorState s, PartDef? template) =>
        !HasBasePicture(s, template) && (s.Deploy?.Pieces.Count ?? 0) > 0;

    /// <summary>
    /// Returns new polygons and point arrays; the input lists are left as they were.
    /// </summary>
    private static List<PartColliderPolygon> ShiftPolygons(IReadOnlyList<PartColliderPolygon> polygons,
        double dx, double dy)
    {
        var result = new List<PartColliderPolygon>(polygons.Count);
        foreach (var polygon in polygons)
        {
            var points = new GarleZa.Core.Maths.Vec2D[polygon.Points.Count];
            for (int i = 0; i < points.Length; i++)
                points[i] = new GarleZa.Core.Maths.Vec2D(polygon.Points[i].X + dx, polygon.Points[i].Y + dy);
            result.Add(new PartColliderPolygon { Points = points });
        }
        return result;
    }

    /// <summary>Validates the fields and builds the definition to write; null plus field errors when the input is invalid.</summary>
    /// <param name="hints">Notes about values the builder changed to keep them valid; null when
    /// the caller does not care.</param>
    internal static PartDef? Build(string id, PartEditorState s, PartDef? existing,
        out Dictionary<string, string> fieldErrors, out string globalError, List<string>? hints = null)
    {
        // Both outputs start empty, so a caller can read them even when an id check returns early.
        fieldErrors = new Dictionary<string, string>();
        globalError = "";
        if (id.Length == 0)
        {
            // An id failure is a global error, not tied to a field, and returns before any field
            // is read.
            globalError = Loc.T("Give the part a name first.");
            return null;
        }
        // The id must start with a lowercase ASCII letter or a digit and continue with those or
        // with dot, underscore and hyphen. Example: tank-2.a passes; Tank and _tank fail.
        if (!System.Text.RegularExpressions.Regex.IsMatch(id, "^[a-z0-9][a-z0-9._-]*$"))
        {
            globalError = Loc.T("Part id must be lowercase ASCII.");
            return null;
        }
        // With no existing part the template is a default PartDef, so every Req fallback and
        // unchanged-value check compares against those defaults.
        var template = existing ?? new PartDef();

        // A picked or cleared sprite means the stored TextureRef is not carried over.
        bool hasNewSprite = s.PendingSprite != null || s.SpriteCleared;

        // C# does not let local functions use an out parameter, so this local holds the same
        // dictionary for the helpers below.
        var errors = fieldErrors;

        PartDef? result = null;

        bool HasAbility(PartAbility ability) => s.Abilities.Contains(ability);

        // The typed number when it is valid, otherwise the template or a fallback value;
        // validation failures land in the errors.
        double Req(string key, double fallback, bool positive, bool nonNeg)
        {
            // A key the state never had returns the fallback with no check, the same as an
            // untouched box.
            if (!s.Values.TryGetValue(key, out string? raw))
                return fallback;
            raw = raw.Trim();
            // A blank box is an error only for fields that must be positive; other fields save a
            // blank as 0.
            if (raw.Length == 0)
            {
                if (positive) errors[key] = Loc.F("{0} can't be empty.", PartEditorFields.LabelFor(key));
                return 0;
            }
            // Unchanged from its current display: keep the model value as-is (avoids unit round-trip rounding drift).
            if (raw == FormatValue(key, fallback))
                return fallback;
            // Reaching this line means the text differs from the stored value's display. That
            // unchanged check runs before any range check, so an untouched value is never
            // rejected. A changed value must parse with TryParseMath and be finite.
            if (!GarleZa.Core.Maths.NumberInput.TryParseMath(raw, out double v) || double.IsNaN(v) || double.IsInfinity(v))
            {
                errors[key] = Loc.F("{0} must be a number.", PartEditorFields.LabelFor(key));
                // On a parse error the fallback is returned, so the later cross-field checks see a
                // sensible number; the recorded error alone blocks the save.
                return fallback;
            }
            // Angle and rate keys are typed in degrees and stored in radians, the reverse of
            // FormatValue.
            if (PartEditorFields.IsAngleKey(key)) v *= DegToRad;
            // The value is returned even when it broke a range rule. Example: -2 in a positive
            // field records an error and returns -2.
            if (positive && v <= 0) errors[key] = Loc.F("{0} must be greater than 0.", PartEditorFields.LabelFor(key));
            else if (nonNeg && v < 0) errors[key] = Loc.F("{0} can't be negative.", PartEditorFields.LabelFor(key));
            return v;
        }

        // An optional angle field: empty gives null, unparsable records an error and gives null.
        double? Nullable(string key, string text, double? fallback)
        {
            // Used for the joint limits, which the state keeps as separate text rather than in
            // Values. The value is always treated as degrees.
            text = text.Trim();
            if (text.Length == 0) return null;
            // Text equal to the stored limit's display keeps the stored radians exactly.
            if (text == NullableText(key, fallback))
                return fallback;
            if (!GarleZa.Core.Maths.NumberInput.TryParseMath(text, out double v) || double.IsNaN(v))
            {
                errors[key] = Loc.F("{0} must be a number (or empty).", PartEditorFields.LabelFor(key));
                // A bad entry records an error and gives null here, where NullableReq gives the
                // fallback instead.
                return null;
            }
            return v * DegToRad;
        }

        double? NullableReq(string key, double? fallback)
        {
            // As in Req, an absent key keeps the stored value, while a blank box means unset.
            if (!s.Values.TryGetValue(key, out string? text))
                return fallback;
            text = text.Trim();
            if (text.Length == 0) return null;
            if (text == NullableText(key, fallback))
                return fallback;
            // NaN, infinity and unreadable text record an error and keep the stored value.
            if (!GarleZa.Core.Maths.NumberInput.TryParseMath(text, out double v) || double.IsNaN(v) || double.IsInfinity(v))
            {
                errors[key] = Loc.F("{0} must be a number (or empty).", PartEditorFields.LabelFor(key));
                return fallback;
            }
            // Only angle keys are converted; other keys keep their units.
            return PartEditorFields.IsAngleKey(key) ? v * DegToRad : v;
        }

        // False for a key missing from Values; otherwise it compares the trimmed text with the
        // stored value's display.
        bool Changed(string key, double original) =>
            s.Values.TryGetValue(key, out string? raw) && raw.Trim() != FormatValue(key, original);

        // The nozzle rows as nozzles; a row left as it was keeps the stored nozzle exactly.
        IReadOnlyList<RcsNozzle> Nozzles(List<PartNozzleRow> rows, IReadOnlyList<RcsNozzle> originals, string key)
        {
            // One nozzle per readable row, in row order. A failing row is skipped after recording
            // an error, and that error stops the save.
            var nozzles = new List<RcsNozzle>(rows.Count);
            for (int i = 0; i < rows.Count; i++)
            {
                var row = rows[i];
                // A row whose angle and thrust text still match the stored nozzle at the same
                // index reuses that nozzle's direction and thrust bit for bit, avoiding drift from
                // the degree round trip.
                if (i < originals.Count && originals[i] is { } original
                    && row.AngleDeg == Num(ThrustAngleDeg(original.ThrustDirection))
                    && TryNum(row.X, out double keptX) && TryNum(row.Y, out double keptY)
                    && row.Thrust == Num(original.MaxThrust))
                {
                    // The stored position is reused only when both coordinates are untouched. A
                    // moved row gets its parsed position together with the stored direction.
                    nozzles.Add(new RcsNozzle
                    {
                        Position = row.X == Num(original.Position.X) && row.Y == Num(original.Position.Y)
                            ? original.Position : new GarleZa.Core.Maths.Vec2D(keptX, keptY),
                        ThrustDirection = original.ThrustDirection,
                        MaxThrust = original.MaxThrust,
                    });
                    continue;
                }
                // RCS errors are keyed per row as nozzle0, nozzle1 and so on, while all escape
                // rows share one key. The message counts rows from 1.
                if (!TryNum(row.X, out double x) || !TryNum(row.Y, out double y)
                    || !TryNum(row.AngleDeg, out double angle) || !TryNum(row.Thrust, out double thrust) || thrust <= 0)
                    errors[key == "escapeNozzle" ? key : $"{key}{i}"] = Loc.F("Nozzle {0}: position/direction must be numbers and push must be > 0.", i + 1);
                else
                    nozzles.Add(new RcsNozzle
                    {
                        Position = new GarleZa.Core.Maths.Vec2D(x, y),
                        ThrustDirection = ThrustDirection(angle),
                        MaxThrust = thrust,
                    });
            }
            return nozzles;
        }

        // Whether a row's enabled box says the same as the stored part.
        bool Enabled(PartNozzleRow row, int index) =>
            row.Enabled == (template.ActiveRcsNozzleIndices.Count == 0 || template.ActiveRcsNozzleIndices.Contains(index));

        // A stored size under the minimum that was left alone is raised to it, so the save feedback
        // and the hint say what was built; any other invalid size is an error.
        double width = Req("width", template.Width, true, false);
        double height = Req("height", template.Height, true, false);
        // Each size is checked after Req. Example: a stored width of 0.005 left untouched comes
        // back from Req as 0.005 and is raised to 0.01 with a hint. A new value outside
        // PartDef.IsValidSize becomes an error instead.
        foreach ((string key, double chosen) in new[] { ("width", width), ("height", height) })
        {
            double original = key == "width" ? template.Width : template.Height;
            // A size that already failed in Req is skipped, so each size shows one error.
            if (!fieldErrors.ContainsKey(key) && chosen > 0 && chosen < MinimumSizeMetres && chosen == original)
            {
                if (key == "width") width = MinimumSizeMetres; else height = MinimumSizeMetres;
                hints?.Add(Loc.F("{0} was raised to the {1} m minimum.", PartEditorFields.LabelFor(key),
                    MinimumSizeMetres.ToString(System.Globalization.CultureInfo.InvariantCulture)));
            }
            else if (!fieldErrors.ContainsKey(key) && !PartDef.IsValidSize(chosen))
                fieldErrors[key] = Loc.F("{0} must be between {1} and {2}.", PartEditorFields.LabelFor(key),
                    MinimumSizeMetres, MaximumSizeMetres);
        }
        // From here each box is read against the template's value or, where the template lacks the
        // spec, a fixed default. The two flags choose the positive or the non-negative check.
        double dryMass = Req("dryMass", template.DryMass, true, false);
        double? relativeDensity = NullableReq("relativeDensity", template.RelativeDensity);
        // The pattern matches only a set value of 0 or less, so unset stays allowed.
        if (relativeDensity is <= 0)
            fieldErrors["relativeDensity"] = Loc.T("Relative density must be greater than 0.");
        double dragCoefficient = Req("dragCoefficient", template.DragCoefficient, false, true);
        double maxTemperatureK = Req("maxTemperatureK", template.MaxTemperatureK, true, false);
        double impactTolerance = Req("impactTolerance", template.ImpactToleranceMps, true, false);
        // Most of these are read even when the part lacks the ability, so a bad number in a hidden
        // box can still block the save. Only the piston, hinge-servo and inapplicable laser errors
        // are removed again further down.
        double rcsIsp = Req("rcsIsp", template.Rcs?.Isp ?? 780, true, false);
        double rcsDraw = Req("rcsElectricDrawKw", template.Rcs?.ElectricDrawKw ?? 0, false, true);
        double rcsFlameLength = Req("rcsFlameLength", template.Rcs?.FlameLengthCells ?? 0.0, false, true);
        double rcsFlameWidth = Req("rcsFlameWidth", template.Rcs?.FlameWidthCells ?? 0.0, false, true);

        double fuelCapacity = Req("fuelCapacity", template.FuelCapacity, false, true);
        double maxThrust = Req("maxThrust", template.MaxThrust, false, true);
        double ispVacuum = Req("ispVacuum", template.IspVacuum, false, true);
        double ispSeaLevel = Req("ispSeaLevel", template.IspSeaLevel, false, true);
        // Fuel flow has neither flag, so any finite number, negative included, passes.
        double fuelFlowRate = Req("fuelFlowRate", template.FuelFlowRate, false, false);
        double flameLength = Req("flameLength", template.FlameLengthCells, false, true);
        double airFailurePressure = Req("airFailurePressureKpa", template.Engine?.AirFailurePressureKpa ?? 0.1, false, true);
        double flameWidth = Req("flameWidth", template.FlameWidthCells, false, true);
        // 0 is legal: the engine does not swivel.
        double maxGimbalAngleRad = Req("maxGimbalAngleRad", template.MaxGimbalAngleRad, false, true);

        double specificHeat = Req("specificHeat", template.SpecificHeat, false, true);
        double heatRetention = Req("heatRetention", template.HeatRetention, false, true);
        double solarAbsorptivity = Req("solarAbsorptivity", template.SolarAbsorptivity, false, true);
        double infraredEmissivity = Req("infraredEmissivity", template.InfraredEmissivity, true, false);
        // Req checked only the lower bound; the upper bound of 1 is added here.
        if (solarAbsorptivity > 1) fieldErrors["solarAbsorptivity"] = Loc.T("Use a value between 0 and 1.");
        if (infraredEmissivity > 1) fieldErrors["infraredEmissivity"] = Loc.T("Use a value above 0, up to 1.");
        double canopyRadius = Req("parachuteCanopyRadius", template.ParachuteCanopyRadius, false, true);
        double safeDeploySpeed = Req("parachuteSafeDeploySpeed", template.ParachuteSafeDeploySpeed, false, true);
        double minDeploySpeed = Req("parachuteMinDeploySpeed", template.ParachuteMinDeploySpeed, false, true);
        double chuteDrag = Req("parachuteDragCoefficient", template.ParachuteDragCoefficient, false, true);

        double wheelRadius = Req("wheelRadius", template.WheelRadius, false, true);
        // A stored wheel left at radius 0 keeps saving. The error appears for a new wheel, or for
        // a changed radius of 0 or less.
        if (s.Abilities.Contains(PartAbility.Wheel)
            && !fieldErrors.ContainsKey("wheelRadius") && wheelRadius <= 0 && (template.Wheel == null || Changed("wheelRadius", template.WheelRadius)))
            fieldErrors["wheelRadius"] = Loc.T("Give the wheel a size greater than 0, or it will not roll.");
        double wheelDriveTorque = Req("wheelDriveTorque", template.WheelDriveTorque, false, true);
        double wheelSuspensionTravel = Req("wheelSuspensionTravel", template.WheelSuspensionTravel, false, true);
        double wheelGrip = Req("wheelGrip", template.Wheel?.GripMu ?? 1.2, false, true);

        double drillWidth = Req("drillWidth", template.Drill?.WidthMetres ?? 0.6, false, true);
        double drillRate = Req("drillRate", template.Drill?.RateMetresPerSecond ?? 0.15, false, true);
        double drillPower = Req("drillPower", template.Drill?.PowerDrawKw ?? 2.0, false, true);

        // Without a stored laser, a default LaserSpec supplies every fallback and the default bolt
        // colour.
        var laserSeed = template.Laser ?? new LaserSpec();
        double laserSpeed = Req("laserSpeed", laserSeed.MuzzleSpeedMetresPerSecond, true, false);
        double laserRange = Req("laserRange", laserSeed.RangeMetres, true, false);
        double laserRate = Req("laserRate", laserSeed.ShotsPerSecond, true, false);
        double laserLength = Req("laserLength", laserSeed.BoltLengthMetres, true, false);
        double laserWidth = Req("laserWidth", laserSeed.BoltWidthMetres, true, false);
        double laserCharge = Req("laserCharge", laserSeed.ChargeSeconds, false, true);
        double laserBeamTime = Req("laserBeamTime", laserSeed.BeamSeconds, true, false);
        double laserCooldown = Req("laserCooldown", laserSeed.CooldownSeconds, false, true);
        double laserPower = Req("laserPower", laserSeed.PowerDrawKw, true, false);
        // Muzzle X has neither flag, so any finite offset is allowed.
        double laserMuzzleX = Req("laserMuzzleX", template.Laser?.MuzzleX ?? 0.0, false, false);
        // Muzzle Y is nullable; unset saves as half the height when the laser spec is built.
        double? laserMuzzleY = NullableReq("laserMuzzleY", template.Laser?.MuzzleY);
        double chuteCanopyMass = Req("chuteCanopyMass", template.ParachuteCanopyMass, true, false);
        // Checked only on a parachute: the canopy may not weigh more than the whole dry mass.
        if (HasAbility(PartAbility.Parachute) && chuteCanopyMass > dryMass)
            fieldErrors["chuteCanopyMass"] = Loc.T("The canopy is part of the part's weight: keep it at or under Weight empty.");
        double chutePartialHeights = Req("chutePartialHeights", template.Parachute?.PartialDeployScaleHeights ?? new ParachuteSpec().PartialDeployScaleHeights, true, false);
        double chuteFullHeights = Req("chuteFullHeights", template.Parachute?.FullDeployScaleHeights ?? new ParachuteSpec().FullDeployScaleHeights, true, false);
        // The three wheel tuning values are optional, and tuning is stored only if at least one is
        // set.
        double? wheelTargetSpeed = NullableReq("wheelTargetSpeed", template.Wheel?.Tuning?.TargetSpeedMetresPerSec);
        double? wheelMaxAccel = NullableReq("wheelMaxAccel", template.Wheel?.Tuning?.MaxDriveAccel);
        double? wheelDamping = NullableReq("wheelDamping", template.Wheel?.Tuning?.DampingRatio);
        double escapeKick = Req("escapeKick", template.LaunchEscape?.LateralKickMetresPerSecond ?? new LaunchEscapeSpec().LateralKickMetresPerSecond, false, true);
        double escapeJettison = Req("escapeJettison", template.LaunchEscape?.JettisonSpeedMetresPerSecond ?? new LaunchEscapeSpec().JettisonSpeedMetresPerSecond, false, true);
        double grainReference = Req("grainReferenceKg", template.Engine?.ReferenceGrainKg ?? 0, false, true);
        // The grain scale limit must be positive, while the reference grain mass may be 0.
        double grainMax = Req("grainMaxScale", template.Engine?.MaxGrainScale ?? 2.0, true, false);

        double? textureRepeatCols = NullableReq("textureRepeatCols", template.TextureCellSize?.Width);
        double? textureRepeatRows = NullableReq("textureRepeatRows", template.TextureCellSize?.Height);
        (int Columns, int Rows)? textureCellSize = null;
        // With both boxes set, each must be a whole number of at least 1. Example: 2 and 3 give a
        // cell size of (2, 3); 2.5 fails.
        if (textureRepeatCols is { } columns && textureRepeatRows is { } repeatRows)
        {
            // Whole cells, so the two stretch sizes can scale the picture evenly.
            if (columns >= 1 && repeatRows >= 1 && columns == Math.Floor(columns)
                && repeatRows == Math.Floor(repeatRows))
                textureCellSize = ((int)columns, (int)repeatRows);
            else
                fieldErrors["textureRepeatCols"] = Loc.T("Repeat sizes are whole numbers of grid cells, 1 or more.");
        }
        else if (textureRepeatCols != null || textureRepeatRows != null)
            fieldErrors["textureRepeatCols"] = Loc.T("Give both repeat sizes, or leave both empty to stretch the picture.");
        double? ropeStiffness = NullableReq("ropeStiffness", template.Rope?.StiffnessNewtonsPerMetre);
        double? ropeDamping = NullableReq("ropeDamping", template.Rope?.DampingNewtonsPerMetrePerSec);

        // Aliases are split on commas, trimmed, with blanks dropped and repeats removed. Example:
        // "a, b,,a" gives a and b.
        string[] aliases = s.AliasesText.Split(',')
            .Select(a => a.Trim()).Where(a => a.Length > 0).Distinct().ToArray();

        // The tint is packed as 0xRRGGBB in an int; empty text means no tint.
        int? tint = null;
        if (s.StartTintText.Trim().Length > 0)
        {
            // ParseColor's 0 to 1 channels are scaled back and rounded, so a typed #RRGGBB keeps
            // its exact bytes.
            if (ParseColor(s.StartTintText) is { } tintColor)
                tint = (int)Math.Round(tintColor.R * 255) << 16 | (int)Math.Round(tintColor.G * 255) << 8
                     | (int)Math.Round(tintColor.B * 255);
            else fieldErrors["startTint"] = Loc.T("A color as #RRGGBB, or empty for none.");
        }

        // A slider range must stay inside the setting's own bounds.
        if (s.Settings != null)
        {
            // Targets are tracked so a repeated one is reported and only its first row is
            // range-checked.
            var targets = new HashSet<PartSettingTarget>();
            foreach (var row in s.Settings)
            {
                var info = PartEditorFields.SettingInfo(row.Target);
                if (!targets.Add(row.Target)) { fieldErrors["settings"] = Loc.F("{0} is listed twice; the builder shows only the first.", info.Name); continue; }
                // The min-above-max check needs both ends set.
                if (row.Min is { } lo && row.Max is { } hi && lo > hi) { fieldErrors["settings"] = Loc.F("{0}: the smallest value is above the largest.", info.Name); continue; }
                // Lifted comparisons with a null Min or Max are false, so an open end passes the
                // bounds check.
                if (row.Min < info.Lowest || row.Min > info.Highest
                    || row.Max < info.Lowest || row.Max > info.Highest)
                    fieldErrors["settings"] = Loc.F("{0} takes values from {1} to {2}.", info.Name, Num(info.Lowest), Num(info.Highest));
            }
        }

        // Each later failure writes the same compound key, so only the last message found is
        // shown.
        if (s.Compound is { Count: > 0 } children)
        {
            var keys = new HashSet<string>();
            foreach (var child in children)
            {
                // The child's id is looked up in the part catalog to reject parts that place parts
                // of their own.
                var other = child.CatalogId.Length == 0 ? null : PartCatalog.TryById(child.CatalogId);
                // A child key must be non-blank, colon-free, at most 64 characters and unique;
                // uniqueness uses the set's default comparer, which is case-sensitive.
                if (child.Key.Trim().Length == 0 || child.Key.Contains(':') || child.Key.Length > 64 || !keys.Add(child.Key))
                    fieldErrors["compound"] = Loc.T("Each placed part needs its own short name, without a colon.");
                else if (child.CatalogId.Trim().Length == 0 || child.CatalogId == id)
                    fieldErrors["compound"] = Loc.F("{0}: give the id of another part.", child.Key);
                else if (other?.Compound != null)
                    fieldErrors["compound"] = Loc.F("{0}: {1} places parts of its own, and those cannot be nested.", child.Key, other.Name);
                else if (child.GridX is < -10000 or > 10000
                    || child.GridY is < -10000 or > 10000)
                    fieldErrors["compound"] = Loc.F("{0}: keep it within 10000 cells of this part.", child.Key);
            }
            // The count limit is checked after the loop, so its message replaces any per-child
            // message.
            if (children.Count > 32)
                fieldErrors["compound"] = Loc.T("At most 32 parts can be placed with one part.");
            // Cells the grid form could not read as whole numbers.
            foreach (string bad in s.CompoundBadCells)
            {
                // Each entry's text before the first colon is read as a row index. An out-of-range
                // or unreadable index names a generic placed part.
                string name = int.TryParse(bad.Split(':')[0], out int row) && row >= 0 && row < children.Count
                    ? children[row].Key : Loc.T("A placed part");
                fieldErrors["compound"] = Loc.F("{0}: cells right and up are whole numbers.", name);
            }
        }

        var layered = s.LayeredArt;
        if (layered != null)
        {
            // Only the first problem found is reported: the pictures first, then fields the form
            // could not read, then the moving box size.
            if (layered.MainTexture.Length == 0 || layered.RotorTexture.Length == 0)
                fieldErrors["layeredArt"] = Loc.T("The moving layer needs both a body picture and a moving picture.");
            else if (s.LayeredBadFields.Count > 0)
                fieldErrors["layeredArt"] = Loc.T("The moving layer's pivot and box are numbers.");
            else if (layered.RotorRect.Item3 <= 0 || layered.RotorRect.Item4 <= 0)
                fieldErrors["layeredArt"] = Loc.T("The moving picture's box needs a width and height above 0.");
        }
        // Any alternate look without a picture blocks the save.
        if (s.Styles.Any(look => look.Texture.Length == 0))
            fieldErrors["textureStyles"] = Loc.T("Each look under Other looks needs a picture: CHOOSE one, or REMOVE the look.");

        SolidThrustCurve? thrustCurve = null;
        // The curve text counts only on an engine part, and an empty box stores no curve.
        if (HasAbility(PartAbility.Engine) && s.ThrustCurveText.Trim().Length > 0)
        {
            var curve = ParseThrustCurve(s.ThrustCurveText);
            if (curve != null) thrustCurve = new SolidThrustCurve(curve);
            else fieldErrors["thrustCurve"] = Loc.T("Write pairs like 0:1, 0.5:0.8, 1:0.3 (share of the grain burned : thrust).");
        }
        var boltColor = laserSeed.BoltColor;
        // Text that still shows the stored colour keeps that colour exactly, and a part without
        // the laser ignores the box.
        if (s.Abilities.Contains(PartAbility.Laser) && s.LaserColor.Trim() != ColorText(laserSeed.BoltColor))
        {
            if (ParseColor(s.LaserColor) is { } parsed) boltColor = parsed;
            else fieldErrors["laserColor"] = Loc.T("Bolt or beam color must look like #FF2211.");
        }

        double ropeLengthMetres = Req("ropeLengthMetres", template.RopeLengthMetres, false, true);
        var winchSeed = template.Winch ?? new WinchSpec();
        double winchMin = Req("winchMinLength", winchSeed.MinLengthMetres, true, false);
        double winchMax = Req("winchMaxLength", winchSeed.MaxLengthMetres, true, false);
        double winchSpeed = Req("winchSpeed", winchSeed.ReelSpeedMetresPerSecond, true, false);
        double winchForce = Req("winchForce", winchSeed.MaxForceNewtons, true, false);
        double winchDraw = Req("winchPower", winchSeed.PowerDrawKw, true, false);
        double winchEfficiency = Req("winchEfficiency", winchSeed.Efficiency, true, false);
        // The winch's length-order and efficiency rules apply only to winch parts; Req already
        // checked positivity for all.
        if (s.Abilities.Contains(PartAbility.Winch))
        {
            if (winchMax < winchMin)
                fieldErrors["winchMaxLength"] = Loc.T("Cable capacity must be at least the shortest cable.");
            if (winchEfficiency > 1)
                fieldErrors["winchEfficiency"] = Loc.T("Motor efficiency must be at most 1.");
        }

        double electricCapacityKwh = Req("electricCapacityKwh", template.MaxChargeKwh, false, true);
        double electricGenerationKw = Req("electricGenerationKw", template.ElectricGenerationKw, false, true);
        double sailThrust = Req("sailThrust", template.Sail?.ThrustAt1Au ?? 0.01, true, false);
        double sailTearPressure = Req("sailTearPressure", template.Sail?.TearPressurePa ?? 1.0, true, false);
        double rtgKw = Req("radioisotopeKw", template.Radioisotope?.Kw ?? 0, false, true);
        double rtgHalfLife = Req("radioisotopeHalfLife", template.Radioisotope?.HalfLifeYears ?? new RadioisotopeSpec().HalfLifeYears, true, false);
        double? rtgOffHalfLife = NullableReq("radioisotopeOffHalfLife", template.Radioisotope?.OffHalfLifeYears);
        // An off half-life, when set on a radioisotope part, must be above 0.
        if (HasAbility(PartAbility.Radioisotope) && rtgOffHalfLife is { } offHalfLife && offHalfLife <= 0)
            fieldErrors["radioisotopeOffHalfLife"] = Loc.T("Half-life when off must be above 0, or empty.");
        double cellKw = Req("fuelCellKw", template.FuelCell?.Kw ?? 1.0, true, false);
        double cellKgPerKwh = Req("fuelCellKgPerKwh", template.FuelCell?.KgPerKwh ?? 0.4, false, true);
        double electricDrawKw = Req("electricDrawKw", template.ElectricDrawKw, false, false);
        // Read only with the ability. Without it the torque is 0, which is how AbilitiesOf
        // recognises the absence of a reaction wheel. A part gaining the ability with no stored
        // torque starts from 1500.
        double reactionWheelTorque = HasAbility(PartAbility.ReactionWheel) ? Req("reactionWheelTorque", template.ReactionWheelTorque > 0 ? template.ReactionWheelTorque : 1500, true, false) : 0;
        double commandIdleDraw = Req("commandIdleDraw", template.Command?.IdleDrawKw ?? 0.01, false, true);
        double wingLiftArea = Req("wingLiftArea", template.WingLiftAreaM2, false, true);
        double wingLiftSlope = Req("wingLiftSlope", template.Wing?.LiftSlopePerRad ?? 4.5, false, true);
        double wingStallAngle = Req("wingStallAngle", template.Wing?.StallAngleRad ?? 0.26, false, true);
        double wingControlRange = Req("wingControlRange", template.WingControlDeflectionRad, false, true);
        double? dockClosingSpeed = NullableReq("dockingClosingSpeed", template.Docking?.ClosingSpeedMaxMetresPerSec);
        double? dockAlignment = NullableReq("dockingAlignmentTolerance", template.Docking?.AlignmentToleranceRad);
        double? dockAcquire = NullableReq("dockingAcquireRange", template.Docking?.AcquireRangeMetres);
        double? fairingTop = NullableReq("fairingTopSpeed", template.FairingJettison?.TopOutwardSpeedMetresPerSec);
        double? fairingBottom = NullableReq("fairingBottomSpeed", template.FairingJettison?.BottomOutwardSpeedMetresPerSec);
        // Slots are held as a double here; the storage spec later rounds them and clamps them to 1
        // to 24.
        double storageSlots = Req("storageSlots", template.Storage?.Slots ?? new StorageSpec().Slots, true, false);
        if (HasAbility(PartAbility.Storage) && (storageSlots < 1 || storageSlots > 24))
            fieldErrors["storageSlots"] = Loc.F("Slots must be 1 to {0}.", 24);
        double storageMaxMass = Req("storageMaxMass", template.Storage?.MaxMassKg ?? new StorageSpec().MaxMassKg, true, false);
        // The 50000 kg ceiling matches the clamp used when the storage spec is built.
        if (HasAbility(PartAbility.Storage) && storageMaxMass > 50000)
            fieldErrors["storageMaxMass"] = Loc.F("Most stored weight can be up to {0:N0} kg.", 50000d);
        double crewCapacity = Req("crewCapacity", template.Crew?.Capacity ?? 1, true, false);
        // The crew launch count is optional; the crew spec rounds it and floors it at 0.
        double? crewLaunch = NullableReq("crewLaunch", (double?)template.Crew?.LaunchCount);
        double crewLifeSupportDrawKw = Req("crewLifeSupportDrawKw", template.Crew?.LifeSupportDrawKw ?? 0.02, false, true);
        double jointRestAngle = Req("jointRestAngle", template.JointRestAngle, false, false);
        double hingeServoDraw = Req("hingeServoDraw", template.Hinge?.ServoDrawKw ?? 1.0, false, true);
        var pistonSeed = template.Piston ?? new PistonSpec();
        double pistonMinLength = Req("pistonMinLength", pistonSeed.MinLengthMetres, true, false);
        double pistonMaxLength = Req("pistonMaxLength", pistonSeed.MaxLengthMetres, true, false);
        double pistonSpeed = Req("pistonSpeed", pistonSeed.SpeedMetresPerSecond, true, false);
        double pistonMinSpeed = Req("pistonMinSpeed", pistonSeed.MinSpeedMetresPerSecond, true, false);
        double pistonMaxSpeed = Req("pistonMaxSpeed", pistonSeed.MaxSpeedMetresPerSecond, true, false);
        double pistonServoDraw = Req("pistonServoDraw", pistonSeed.ServoDrawKw, true, false);
        // The piston rules apply only to a prismatic joint.
        if (s.JointKind == JointKind.Prismatic)
        {
            // The limits are only compared when they were edited or the part is a new piston, so a
            // stored piston keeps saving as it was.
            bool lengthsEdited = Changed("pistonMinLength", pistonSeed.MinLengthMetres) || Changed("pistonMaxLength", pistonSeed.MaxLengthMetres)
                || template.Piston == null;
            // Speeds follow the same rule, and a new piston always gets every check.
            bool speedsEdited = Changed("pistonSpeed", pistonSeed.SpeedMetresPerSecond) || Changed("pistonMinSpeed", pistonSeed.MinSpeedMetresPerSecond)
                || Changed("pistonMaxSpeed", pistonSeed.MaxSpeedMetresPerSecond) || template.Piston == null;
            // Each comparison is skipped if the field already carries an error, so one field shows
            // one message.
            if (lengthsEdited && !fieldErrors.ContainsKey("pistonMaxLength") && pistonMaxLength < pistonMinLength)
                fieldErrors["pistonMaxLength"] = Loc.T("The longest length must be at least the shortest.");
            if (speedsEdited && !fieldErrors.ContainsKey("pistonMaxSpeed") && pistonMaxSpeed < pistonMinSpeed)
                fieldErrors["pistonMaxSpeed"] = Loc.T("The fastest speed must be at least the slowest.");
            // The slide speed must lie between the slowest and fastest speeds. The check is
            // skipped when the maximum has already failed, since that bound may be wrong.
            if (speedsEdited && !fieldErrors.ContainsKey("pistonSpeed") && !fieldErrors.ContainsKey("pistonMaxSpeed")
                && (pistonSpeed < pistonMinSpeed || pistonSpeed > pistonMaxSpeed))
                fieldErrors["pistonSpeed"] = Loc.T("The slide speed must lie between the slowest and the fastest.");
        }
        else
        {
            // The piston fields are hidden, so whatever is typed in them must not reject the save.
            foreach (var field in PartEditorFields.Piston)
                fieldErrors.Remove(field.Key);
        }
        // The hinge servo box only matters on a revolute joint, so its error is dropped otherwise.
        // These removals come after the Req calls whose errors they undo.
        if (s.JointKind != JointKind.Revolute)
            fieldErrors.Remove(PartEditorFields.HingeServoDraw.Key);
        // A laser field the chosen mode does not use must not block saving.
        foreach (var field in PartEditorFields.ForAbility(PartAbility.Laser))
            if (!s.Abilities.Contains(PartAbility.Laser) || !PartEditorFields.LaserFieldApplies(field.Key, s.LaserMode))
                fieldErrors.Remove(field.Key);
        // Separation force is read even on a part that is not a separator; it is stored only when
        // IsSeparator is on.
        double separationForce = Req("separationForce", template.SeparationForce, false, true);

        // Span is a local function declared below. It can run here because width and height are
        // already assigned.
        var faceSpans = new FaceSpan?[4];
        for (int face = 0; face < 4; face++)
            faceSpans[face] = Span(face);
        FaceSpan? Span(int face)
        {
            // With no reach chosen, the face stores null.
            if (s.FaceReach[face] == default) return null;
            if (s.FaceReach[face] == PartFaceReach.Whole) return FaceSpan.Whole;
            if (s.FaceReach[face] == PartFaceReach.None) return FaceSpan.None;
            string key = PartEditorFields.FaceSpanKey(face);
            string from = s.FaceSpanFrom[face].Trim(), until = s.FaceSpanTo[face].Trim();
            // Even faces (top and bottom) run along the width; odd faces (right and left) run
            // along the height.
            double side = face % 2 == 0 ? width : height;
            var kept = template.FaceSpanOf(face);
            // An untouched stored span that is already in normalised form is kept as stored.
            if (kept is { } stored && from == Num(stored.From) && until == Num(stored.To)
                && FaceSpan.Normalized(stored, side) == stored)
                return stored;
            // Both ends are needed together.
            if (from.Length == 0 || until.Length == 0)
            {
                // One end without the other is an error, not a half-open reach.
                errors[key] = Loc.T("Enter where the reach starts and ends.");
                return null;
            }
            if (!GarleZa.Core.Maths.NumberInput.TryParseMath(from, out double begin)
                || !GarleZa.Core.Maths.NumberInput.TryParseMath(until, out double end)
                || !double.IsFinite(begin) || !double.IsFinite(end))
            {
                errors[key] = Loc.F("{0} needs two numbers.", PartEditorFields.LabelFor(key));
                return null;
            }
            // The start must be 0 or more and the end strictly past it. Example: 0.2 to 0.2 fails.
            if (begin < 0 || end <= begin)
            {
                errors[key] = Loc.T("The end must be past the start, and the start at least 0.");
                return null;
            }
            // A start past the side's end has no valid reach at all.
            if (side > 0 && begin >= side)
            {
                // When the side has a length, the start must fall on it; an end past the side is
                // passed on to Normalized.
                errors[key] = Loc.F("The start must be on the side (it is {0} m long).", Num(side));
                return null;
            }
            // The span is normalised against the side's length before it is stored.
            return FaceSpan.Normalized(new FaceSpan(begin, end), side);
        }

        // Joint limits are typed in degrees, and an untouched box returns the stored radians.
        double? jointMin = Nullable("jointMin", s.JointMin, template.JointMinAngle);
        double? jointMax = Nullable("jointMax", s.JointMax, template.JointMaxAngle);
        // Both limits must be set for the order check.
        if (jointMin != null && jointMax != null && jointMax < jointMin)
            fieldErrors["jointMax"] = Loc.F("{0} must be at least the min.", PartEditorFields.LabelFor("jointMax"));

        // Without RCS the stored nozzles stay in this variable, but no RCS spec is built to hold
        // them.
        var mountNozzles = template.RcsNozzles;
        if (s.Abilities.Contains(PartAbility.Rcs))
        {
            // An RCS part with no rows records an error and ends up with an empty nozzle list.
            if (s.Nozzles.Count == 0)
                fieldErrors["nozzles"] = Loc.T("Add at least one nozzle (or tap STANDARD SET).");
            mountNozzles = Nozzles(s.Nozzles, template.RcsNozzles, "nozzle");
        }
        // Without the launch escape ability, no escape nozzles are built.
        var escapeNozzles = !s.Abilities.Contains(PartAbility.LaunchEscape)
            ? (IReadOnlyList<RcsNozzle>)[]
            : Nozzles(s.EscapeNozzles, template.LaunchEscape?.PlumeNozzles ?? [], "escapeNozzle");
        // Indexes of the ticked rows. Example: rows ticked yes, no, yes give 0 and 2.
        var activeNozzleRows = s.Nozzles.Select((row, index) => (row, index)).Where(item => item.row.Enabled).Select(item => item.index).ToArray();
        // The all-disabled check applies only to an RCS part whose mount is None. Afterwards, rows
        // ticked exactly as stored keep the stored index list, and all rows ticked store an empty
        // list, which FromDef reads back as all active.
        if (HasRcsWithoutMount(s) && s.Nozzles.Count > 0 && activeNozzleRows.Length == 0)
            fieldErrors["nozzles"] = Loc.T("Enable at least one nozzle, or remove the RCS ability.");
        // Rows enabled exactly as stored keep the stored list; all rows enabled store an empty list.
        if (s.Nozzles.Count == template.RcsNozzles.Count
            && s.Nozzles.Select((row, index) => Enabled(row, index)).All(same => same))
            activeNozzleRows = template.ActiveRcsNozzleIndices.ToArray();
        else if (activeNozzleRows.Length == s.Nozzles.Count)
            activeNozzleRows = [];
        // Both helpers write into fieldErrors; after them every check is done.
        var variants = BuildVariants(id, s, fieldErrors);
        var sizePresets = BuildSizes(s, fieldErrors);
        // Any error on any field means no definition is built.
        if (fieldErrors.Count > 0) return null;
        // A new mount point is written only for a None, Left or Right choice on an RCS part whose
        // mount changed, or that had no RCS before. None writes no points; Left or Right writes
        // one mount point half the width out, facing that way. Example: width 0.4 and Right give a
        // point at (0.2, 0) facing (1, 0). Otherwise the stored points are kept.
        var rcsMountAttachments = s.Abilities.Contains(PartAbility.Rcs) && s.RcsMount != RcsMountSide.Authored
            && (s.RcsMount != RcsMountOf(template) || template.Rcs == null)
            ? s.RcsMount == RcsMountSide.None ? (IReadOnlyList<AttachmentPoint>)[]
            : [new AttachmentPoint { Id = "mount", Position = new GarleZa.Core.Maths.Vec2D(
                s.RcsMount is RcsMountSide.Left ? -width / 2 : width / 2, 0),
                Facing = new GarleZa.Core.Maths.Vec2D(s.RcsMount is RcsMountSide.Left ? -1 : 1, 0) }]
            : template.Attachments;
        // A blank name falls back to the id, and faces are all structural unless set by hand. Face
        // spans map index 0 to top, 1 right, 2 bottom, 3 left. Each ability spec is built only
        // when its ability is on. Aliases, styles, settings, starting look, wheel tuning and
        // compound reuse the template's objects when their values match. Specs the builder does
        // not edit are copied from the template.
        result = new PartDef
        {
            Id = id,
            Name = s.Name.Length == 0 ? id : s.Name,
            Width = width,
            Height = height,
            DryMass = dryMass,
            RelativeDensity = relativeDensity,
            DragCoefficient = dragCoefficient,
            MaxTemperatureK = maxTemperatureK,
            ImpactToleranceMps = impactTolerance,
            FaceTop = s.CustomFaces ? s.FaceTop : FaceKind.Structural,
            FaceBottom = s.CustomFaces ? s.FaceBottom : FaceKind.Structural,
            FaceLeft = s.CustomFaces ? s.FaceLeft : FaceKind.Structural,
            FaceRight = s.CustomFaces ? s.FaceRight : FaceKind.Structural,
            FaceKindsAuthored = s.CustomFaces,
            FaceTopSpan = faceSpans[0],
            FaceBottomSpan = faceSpans[2],
            FaceLeftSpan = faceSpans[3],
            FaceRightSpan = faceSpans[1],
            SpecificHeat = specificHeat,
            HeatRetention = heatRetention,
            SolarAbsorptivity = solarAbsorptivity,
            InfraredEmissivity = infraredEmissivity,
            RopeLengthMetres = ropeLengthMetres,
            ReactionWheelTorque = reactionWheelTorque,
            Collider = s.Collider,
            CentreOfMassOffset = s.Com,
            Attachments = rcsMountAttachments,
            Command = HasAbility(PartAbility.Command) ? new CommandSpec
            {
                IdleDrawKw = commandIdleDraw,
                RequiresCrew = s.RequiresCrew,
                RequiresBattery = s.RequiresBattery,
            } : null,
            Engine = HasAbility(PartAbility.Engine) ? new EngineSpec
            {
                MaxThrust = maxThrust,
                IspVacuum = ispVacuum,
                IspSeaLevel = ispSeaLevel,
                FuelFlowRate = fuelFlowRate,
                FuelType = s.FuelType,
                Flame = MovedOutlets(template.Engine?.Flame, s.TemplateAnchorScale, s.PlumeAnchorShift),
                FlameLengthCells = flameLength,
                FlameWidthCells = flameWidth,
                MaxGimbalAngleRad = maxGimbalAngleRad,
                ElectricDrawKw = electricDrawKw,
                AirBehaviour = s.AirBehaviour,
                AirFailure = s.AirFailure,
                AirFailurePressureKpa = airFailurePressure,
                CustomFuel = CustomFuelOrNull(s),
                FuelFeed = s.FuelFeed,
                FuelTag = FuelTags.Clean(s.FuelTag),
                NoShutdown = s.NoShutdown,
                FullThrottleOnly = template.Engine?.FullThrottleOnly == true,
                GimbalOnByDefault = s.GimbalOnByDefault,
                ReferenceGrainKg = grainReference,
                MaxGrainScale = grainMax,
                ThrustCurve = thrustCurve,
            } : null,
            Tank = HasAbility(PartAbility.Tank) ? new TankSpec
            {
                Capacity = fuelCapacity,
                FuelType = s.FuelType,
                CustomFuel = CustomFuelOrNull(s),
                FuelTag = FuelTags.Clean(s.FuelTag),
                AutoTaper = s.AutoTaper,
            } : null,
            Rcs = HasAbility(PartAbility.Rcs) ? new RcsSpec
            {
                Nozzles = mountNozzles,
                FuelType = s.RcsFuelType,
                CustomFuel = string.IsNullOrWhiteSpace(s.RcsCustomFuel) ? null
                    : Mods.Codec.PartDefCodec.ClampTextElements(s.RcsCustomFuel.Trim(), 40),
                Isp = rcsIsp,
                ElectricDrawKw = rcsDraw,
                FlameLengthCells = rcsFlameLength,
                FlameWidthCells = rcsFlameWidth,
                ActiveNozzleIndices = activeNozzleRows,
                Flame = template.Rcs?.Flame,
            } : null,
            Battery = HasAbility(PartAbility.Battery) ? new BatterySpec
            {
                CapacityKwh = electricCapacityKwh,
            } : null,
            Solar = HasAbility(PartAbility.Solar) ? new SolarSpec
            {
                GenerationKw = electricGenerationKw,
            } : null,
            Sail = HasAbility(PartAbility.Sail) ? new SailSpec
            {
                ThrustAt1Au = sailThrust,
                TearPressurePa = sailTearPressure,
            } : null,
            Radioisotope = HasAbility(PartAbility.Radioisotope) ? new RadioisotopeSpec
            {
                Kw = rtgKw,
                HalfLifeYears = rtgHalfLife,
                OffHalfLifeYears = rtgOffHalfLife,
            } : null,
            FuelCell = HasAbility(PartAbility.FuelCell) ? new FuelCellSpec
            {
                Kw = cellKw,
                KgPerKwh = cellKgPerKwh,
                CustomFuel = CustomFuelOrNull(s),
            } : null,
            Parachute = HasAbility(PartAbility.Parachute) ? new ParachuteSpec
            {
                CanopyRadius = canopyRadius,
                SafeDeploySpeed = safeDeploySpeed,
                MinDeploySpeed = minDeploySpeed,
                DragCoefficient = chuteDrag,
                PartialDeployScaleHeights = chutePartialHeights,
                FullDeployScaleHeights = chuteFullHeights,
                CanopyMass = chuteCanopyMass,
                ExpendedTexture = s.Art.GetValueOrDefault("expendedTexture"),
            } : null,
            Wheel = HasAbility(PartAbility.Wheel) ? new WheelSpec
            {
                Radius = wheelRadius,
                DriveTorque = wheelDriveTorque,
                SuspensionTravel = wheelSuspensionTravel,
                GripMu = wheelGrip,
                Tuning = wheelTargetSpeed != null || wheelMaxAccel != null || wheelDamping != null
                    ? (template.WheelTuning is { } t && t.TargetSpeedMetresPerSec == wheelTargetSpeed
                        && t.MaxDriveAccel == wheelMaxAccel && t.DampingRatio == wheelDamping ? t : new WheelTuningSpec
                        {
                            TargetSpeedMetresPerSec = wheelTargetSpeed,
                            MaxDriveAccel = wheelMaxAccel,
                            DampingRatio = wheelDamping,
                        }) : null,
            } : null,
            Docking = HasAbility(PartAbility.Docking) ? new DockingSpec
            {
                ClosingSpeedMaxMetresPerSec = dockClosingSpeed,
                AlignmentToleranceRad = dockAlignment,
                AcquireRangeMetres = dockAcquire,
                MatedTexture = s.Art.GetValueOrDefault("matedTexture"),
            } : null,
            HeatShield = HasAbility(PartAbility.HeatShield) ? template.HeatShield ?? new HeatShieldSpec() : null,
            Fairing = HasAbility(PartAbility.Fairing) ? new FairingSpec
            {
                Jettison = fairingTop != null || fairingBottom != null ? new FairingJettisonSpec
                {
                    TopOutwardSpeedMetresPerSec = fairingTop,
                    BottomOutwardSpeedMetresPerSec = fairingBottom,
                } : null,
            } : null,
            Fin = HasAbility(PartAbility.Fin) ? template.Fin ?? new FinSpec() : null,
            Wing = HasAbility(PartAbility.Wing) ? new WingSpec
            {
                LiftAreaM2 = wingLiftArea,
                LiftSlopePerRad = wingLiftSlope,
                StallAngleRad = wingStallAngle,
                ControlDeflectionRad = wingControlRange,
            } : null,
            Grabber = HasAbility(PartAbility.Grabber) ? template.Grabber ?? new GrabberSpec() : null,
            Rope = HasAbility(PartAbility.Rope) ? (template.Rope ?? new RopeSpec()) with
            {
                StiffnessNewtonsPerMetre = ropeStiffness,
                DampingNewtonsPerMetrePerSec = ropeDamping,
            } : null,
            Winch = HasAbility(PartAbility.Winch) ? new WinchSpec
            {
                MinLengthMetres = winchMin,
                MaxLengthMetres = winchMax,
                ReelSpeedMetresPerSecond = winchSpeed,
                MaxForceNewtons = winchForce,
                PowerDrawKw = winchDraw,
                Efficiency = winchEfficiency,
            } : null,
            Bomb = HasAbility(PartAbility.Bomb) ? template.Bomb ?? new BombSpec() : null,
            Ballast = HasAbility(PartAbility.Ballast) ? template.Ballast ?? new BallastSpec() : null,
            Balloon = HasAbility(PartAbility.Balloon) ? template.Balloon ?? new BalloonSpec() : null,
            FlightTermination = HasAbility(PartAbility.FlightTermination) ? template.FlightTermination ?? new FlightTerminationSpec() : null,
            Drill = HasAbility(PartAbility.Drill) ? new DrillSpec
            {
                WidthMetres = drillWidth,
                RateMetresPerSecond = drillRate,
                PowerDrawKw = drillPower,
            } : null,
            Laser = HasAbility(PartAbility.Laser) ? new LaserSpec
            {
                MuzzleX = laserMuzzleX,
                MuzzleY = laserMuzzleY ?? height / 2.0,
                DirectionX = s.LaserDirection.X,
                DirectionY = s.LaserDirection.Y,
                MuzzleSpeedMetresPerSecond = laserSpeed,
                RangeMetres = laserRange,
                ShotsPerSecond = laserRate,
                BoltLengthMetres = laserLength,
                BoltWidthMetres = laserWidth,
                PowerDrawKw = laserPower,
                BoltColor = boltColor,
                Mode = s.LaserMode,
                ChargeSeconds = laserCharge,
                BeamSeconds = laserBeamTime,
                CooldownSeconds = laserCooldown,
            } : null,
            Separator = s.IsSeparator ? new SeparatorSpec
            {
                Force = separationForce,
                // A sleeve picks only the pictures it uses, so unused slots save as nothing.
                SleeveTexture = s.Art.GetValueOrDefault("sleeveTexture"),
                SleeveCapTexture = s.Art.GetValueOrDefault("sleeveCapTexture"),
                SleeveCapShortTexture = s.Art.GetValueOrDefault("sleeveCapShortTexture"),
                SleeveTextureWhite = s.Art.GetValueOrDefault("sleeveTextureWhite"),
                SleeveCapTextureWhite = s.Art.GetValueOrDefault("sleeveCapTextureWhite"),
                SleeveCapShortTextureWhite = s.Art.GetValueOrDefault("sleeveCapShortTextureWhite"),
                SleeveStretch = s.SleeveStretch,
                SleeveOpen = s.SleeveOpen,
            } : null,
            Hinge = s.JointKind == JointKind.Revolute ? new HingeSpec
            {
                MinAngle = jointMin,
                MaxAngle = jointMax,
                RestAngle = jointRestAngle,
                ServoDrawKw = hingeServoDraw,
            } : null,
            Piston = s.JointKind == JointKind.Prismatic ? new PistonSpec
            {
                MinLengthMetres = pistonMinLength,
                MaxLengthMetres = pistonMaxLength,
                SpeedMetresPerSecond = pistonSpeed,
                MinSpeedMetresPerSecond = pistonMinSpeed,
                MaxSpeedMetresPerSecond = pistonMaxSpeed,
                ServoDrawKw = pistonServoDraw,
            } : null,
            Extractor = template.Extractor,
            Warehouse = template.Warehouse,
            Telescope = template.Telescope,
            GeoScanner = template.GeoScanner,
            Anchor = template.Anchor,
            LaunchPad = template.LaunchPad,
            Materials = template.Materials,
            Storage = HasAbility(PartAbility.Storage) ? new StorageSpec
            {
                Slots = Math.Clamp((int)Math.Round(storageSlots), 1, 24),
                MaxMassKg = Math.Clamp(storageMaxMass, 1, 50000),
            } : null,
            Crew = HasAbility(PartAbility.Crew) ? new CrewSpec
            {
                Capacity = (int)Math.Round(crewCapacity),
                LaunchCount = crewLaunch is { } crewLaunchCount
                    ? (int)Math.Max(0, Math.Round(crewLaunchCount))
                    : null,
                LifeSupportDrawKw = crewLifeSupportDrawKw,
                HatchOffsetX = Req("crewHatchX", template.Crew?.HatchOffsetX ?? 0, false, false),
                HatchOffsetY = Req("crewHatchY", template.Crew?.HatchOffsetY ?? 0, false, false),
                OpenSeat = s.OpenSeat,
                SeatPointX = Req("crewSeatX", template.Crew?.SeatPointX ?? 0.0, false, false),
                SeatPointY = Req("crewSeatY", template.Crew?.SeatPointY ?? 0.0, false, false),
            } : null,
            Deploy = s.Deploy,
            LaunchEscape = HasAbility(PartAbility.LaunchEscape) ? new LaunchEscapeSpec
            {
                LateralKickMetresPerSecond = escapeKick,
                JettisonSpeedMetresPerSecond = escapeJettison,
                PlumeNozzles = escapeNozzles,
            } : null,
            TextureStyles = s.Styles.SequenceEqual(template.TextureStyles) ? template.TextureStyles : [.. s.Styles],
            Settings = s.Settings is { } writableRows
                ? ReferenceEquals(writableRows, template.Settings)
                    || template.Settings?.SequenceEqual(writableRows) == true ? template.Settings
                    : writableRows.ToArray()
                : null,
            // Unchanged aliases keep the stored list.
            Aliases = aliases.SequenceEqual(template.Aliases) ? template.Aliases : aliases,
            Description = s.Description == template.Description ? template.Description : s.Description.Trim(),
            BuilderCategory = Mods.Codec.PartDefCodec.CleanBuilderCategory(s.BuilderCategory),
            AllowsPartOverlap = s.AllowsPartOverlap,
            StartingLook = s.StartSkinId == template.StartingLook?.SkinId && tint == template.StartingLook?.TintRgb
                && s.StartBaseStyleId == template.StartingLook?.BaseStyleId && s.StartMarkingStyleId == template.StartingLook?.MarkingStyleId
                && s.StartSurfaceStyleId == template.StartingLook?.SurfaceStyleId ? template.StartingLook
                : new PartVariantLook { SkinId = s.StartSkinId, BaseStyleId = s.StartBaseStyleId,
                    MarkingStyleId = s.StartMarkingStyleId, SurfaceStyleId = s.StartSurfaceStyleId, TintRgb = tint } is { IsEmpty: false } look ? look
                : null,
            RenderLayer = s.RenderLayer,
            Variants = variants,
            Sizes = sizePresets,
            ResizeAxis = s.StepsByHeight ? "height" : "width",
            PreserveHeightOnResize = s.StepKeepsHeight,
            Scaling = s.MassLaw.IsArea && s.CapacityLaw.IsArea && s.TorqueLaw.IsArea
                && s.PowerLaw.IsArea && s.GenerationLaw.IsArea && s.LiftLaw.IsArea ? null : new PartScaling
            {
                Mass = s.MassLaw,
                Capacity = s.CapacityLaw,
                Torque = s.TorqueLaw,
                Power = s.PowerLaw,
                Generation = s.GenerationLaw,
                Lift = s.LiftLaw,
            },
            // A new or cleared base picture replaces the stored one outright.
            TextureRef = hasNewSprite ? null : template.TextureRef,
            TextureWhiteRef = s.Art.GetValueOrDefault("textureWhite"),
            TextureLitRef = s.Art.GetValueOrDefault("textureLit"),
            TextureUntintedRef = s.Art.GetValueOrDefault("textureUntinted"),
            LitGlowRgb = template.LitGlowRgb,
            LampGlassRef = s.Art.GetValueOrDefault("lampGlass"),
            LampShineRef = s.Art.GetValueOrDefault("lampShine"),
            InteriorTextureRef = s.Art.GetValueOrDefault("interiorTexture"),
            LayeredArt = s.LayeredArt == template.LayeredArt ? template.LayeredArt : s.LayeredArt,
            TextureCellSize = textureCellSize,
            SkinTag = s.SkinTag,
            Tags = TagsWithRoles(template.Tags, s.Roles, s.ExtraTagsText),
            // The builder's hide checkbox keeps the part in the save but off the build
            // screen; natural objects are never on it.
            Buildable = !s.NaturalObject && !s.HiddenFromBuilder,
            NaturalObject = s.NaturalObject,
            AlwaysAvailable = template.AlwaysAvailable,
            SubBodySpawn = template.SubBodySpawn,
            Compound = s.Compound is { Count: > 0 }
                ? ReferenceEquals(s.Compound, template.Compound?.Children)
                    || template.Compound?.Children.SequenceEqual(s.Compound) == true
                    ? template.Compound : new CompoundPartSpec { Children = [.. s.Compound] }
                : null,
        };
        // Build only reads the state and changes nothing in it, so the same state can be built
        // again.
        return result;
    }

    /// <summary>
    /// Plain parsing for rows and helpers; Build's own fields use TryParseMath instead.
    /// </summary>
    private static bool TryNum(string text, out double v) =>
        GarleZa.Core.Maths.NumberInput.TryParse(text, out v);

    /// <summary>What the card says about a part carrying several abilities at once, one sentence per problem found.</summary>
    /// <param name="built">The part as it would be saved.</param>
    /// <returns>Empty when the mix is as the game intends it.</returns>
    internal static string AbilityMixWarning(PartDef built)
    {
        // Each problem adds one sentence. The result joins them with newlines and is empty when
        // there are none.
        var warnings = new List<string>(2);
        // A launch escape tower without both an engine and a tank gets a warning.
        if (built.LaunchEscape != null && (built.Engine == null || built.Tank == null))
            warnings.Add(Loc.T("A launch escape tower needs the Engine and Fuel tank abilities too: its own motor and propellant. Without fuel a tap just throws the tower off. It must also sit right above a command pod."));

        // A power part without a battery or a generator is a reaction wheel.
        var mainName = built.Category == PartCategory.Power
            && built.Battery == null && built.Radioisotope == null ? Loc.T("a reaction wheel") : MainTypeNoun(built.Category);
        // Inactive lists the categories the part carries whose main job its actual category
        // shadows.
        var shadowed = PartMainType.Inactive(built);
        if (shadowed.Count > 0)
        {
            var names = new List<string>(shadowed.Count);
            foreach (var c in shadowed) names.Add(MainTypeName(c));
            // Names are joined as in the art message. Example: three names become "x, y and z".
            string list = names.Count == 1 ? names[0]
                : Loc.F("{0} and {1}", string.Join(", ", names.GetRange(0, names.Count - 1)), names[^1]);
            // {1} is the joined list and {2} the main type's noun; Loc.P chooses the sentence by
            // count.
            warnings.Add(Loc.P(names.Count, "On this part, {1} does nothing: the game treats it as {2} first, and that ability only works as a part's main job. Put it on a part of its own.",
                "On this part, {1} do nothing: the game treats it as {2} first, and those abilities only work as a part's main job. Put them on a part of their own.", list, mainName));
        }

        // The engine still pushes on a part of another main type; say what that costs.
        if (built.Engine != null && built.Category != PartCategory.Propulsion)
            warnings.Add(Loc.F("The engine still pushes, but the game treats this part as {0} first: it draws no flame, and players cannot switch this one engine by tapping it or stage it on its own.", mainName));
        // A wheel on a part of another main type keeps rolling, but loses its tap, its staging and
        // its round collision with other craft.
        if (built.Wheel != null && built.Category != PartCategory.Wheel)
            warnings.Add(Loc.F("The wheel still rolls and drives, but the game treats this part as {0} first: players cannot switch its motor by tapping or staging, and other craft hit its box, not a round tire. The ground still only meets the wheel (a circle of the Wheel size at the bottom edge), not the rest of the part.", mainName));
        return string.Join("\n", warnings);
    }

    /// <summary>
    /// Categories without their own phrase become "the" plus the lowercased display name. Example:
    /// Fuel gives "the fuel tank".
    /// </summary>
    private static string MainTypeName(PartCategory category) =>
        category switch
        {
            PartCategory.Recovery => Loc.T("the parachute"),
            PartCategory.Docking => Loc.T("the docking port"),
            PartCategory.Fairing => Loc.T("the fairing"),
            PartCategory.Rope => Loc.T("the rope"),
            PartCategory.Grabber => Loc.T("the grabber"),
            PartCategory.Joint => Loc.T("the hinge or slider"),
            PartCategory.Bomb => Loc.T("the bomb"),
            _ => Loc.F("the {0}", CategoryDisplayName(category).ToLowerInvariant()),
        };

    /// <summary>
    /// Categories not listed, such as Generic, are called a plain part.
    /// </summary>
    private static string MainTypeNoun(PartCategory category) =>
        category switch
        {
            PartCategory.Command => Loc.T("a command pod"),
            PartCategory.Habitation => Loc.T("a crew cabin"),
            PartCategory.Fuel => Loc.T("a fuel tank"),
            PartCategory.Propulsion => Loc.T("an engine"),
            PartCategory.Rcs => Loc.T("an RCS thruster block"),
            PartCategory.SolarPanel => Loc.T("a solar panel"),
            PartCategory.Sail => Loc.T("a solar sail"),
            PartCategory.Power => Loc.T("a power part"),
            PartCategory.Recovery => Loc.T("a parachute"),
            PartCategory.Wheel => Loc.T("a wheel"),
            PartCategory.Docking => Loc.T("a docking port"),
            PartCategory.HeatShield => Loc.T("a heat shield"),
            PartCategory.Fairing => Loc.T("a fairing"),
            PartCategory.Aero => Loc.T("a wing"),
            PartCategory.Fin => Loc.T("a fin"),
            PartCategory.Rope => Loc.T("a rope"),
            PartCategory.Winch => Loc.T("a winch"),
            PartCategory.Grabber => Loc.T("a grabber"),
            PartCategory.Joint => Loc.T("a joint"),
            _ => Loc.T("a plain part"),
        };

    /// <summary>A short note about what tapping this moving part does in flight, or "" when the part
    /// does not move.</summary>
    internal static string TapNote(PartDef built)
    {
        // Only a part whose deploy spec has motion gets a note.
        if (built.Deploy is not { HasMotion: true })
            return "";
        // The way to have the part start opened.
        var openingFlow = Loc.T("set \"At launch\" to Deployed in the builder");
        var cat = built.Category;
        // Command pods and habitation modules are treated as cabins here.
        bool cabinIsStandard = cat is PartCategory.Command or PartCategory.Habitation;

        // The first match wins: winch, escape tower, separator, crewed cabin with battery, cabin
        // with battery, then the category's own tap job, and for other categories a laser, a drill
        // or a control surface. Null leads to the opening-and-closing notes below.
        string? answer =
            built.Winch != null ? Loc.T("works the winch")
            : built.LaunchEscape != null ? Loc.T("fires the escape tower")
            : built.ActsAsSeparator ? Loc.T("fires the separator")
            : cabinIsStandard && built.Crew != null && built.MaxChargeKwh > 0
                ? Loc.T("opens the crew menu while someone is aboard (and selects its battery otherwise)")
            : cabinIsStandard && built.MaxChargeKwh > 0 ? Loc.T("selects its battery")
            : cat switch
            {
                PartCategory.Joint => Loc.T("selects the joint"),
                PartCategory.Grabber => Loc.T("works the grabber"),
                PartCategory.Docking => Loc.T("undocks it"),
                PartCategory.Rcs => Loc.T("switches the RCS"),
                PartCategory.Fairing => Loc.T("works the fairing"),
                PartCategory.Power => Loc.T("selects its battery"),
                PartCategory.Fuel => Loc.T("selects the tank for a fuel transfer"),
                _ => built.Laser != null ? Loc.T("fires the weapon")
                    : built.Drill != null ? Loc.T("switches the drill")
                    : built.WingControlDeflectionRad > 0 ? Loc.T("switches the control surface") : null,
            };

        // A crewed cabin opens its crew menu while someone is aboard.
        if (answer == null && cabinIsStandard && built.Crew != null)
            return Loc.F("A part answers a tap in one way. Tapping this one opens the crew menu while someone is aboard, so it only opens or closes on a tap while empty: players can also open it with staging or a Mission Lab program, or {0}.", openingFlow);

        // False for escape towers, separators, pistons, and grabber or bomb parts.
        bool hasFixedTapJob = built.LaunchEscape == null && !built.ActsAsSeparator
            && built.Piston == null && built.Category is not (PartCategory.Grabber or PartCategory.Bomb);
        // A laser part, or a part without a fixed tap job, gets the note that staging does not
        // open it either.
        bool stagingOpens = hasFixedTapJob && built.Laser == null;
        if (answer != null)
            return stagingOpens
                ? Loc.F("A part answers a tap in one way. Tapping this one {0}, so it will not open or close on a tap: players open it with staging or a Mission Lab program, or {1}.", answer, openingFlow)
                : Loc.F("A part answers a tap in one way. Tapping this one {0}, and staging does not open it either: it only opens if players {1}, or from a Mission Lab program.", answer, openingFlow);

        // Reached only when no tap job was found above.
        if (built.Category == PartCategory.Bomb)
            return Loc.T("A part answers a tap in one way. Tapping this one opens and closes it, so players set off the bomb with staging.");
        // An engine that is also a sail gets an extra sentence about the sail tearing.
        if (built.Category == PartCategory.Propulsion && built.Engine != null)
            return Loc.T("A part answers a tap in one way. Tapping this one opens and closes it, so players switch the engine by pressing and holding it, or with staging (which also opens the part).")
                + (built.Sail != null ? Loc.T(" Staged in air, its sail opens and can tear, taking the engine with it.") : "");
        // Parachutes and wheels open on a tap, so their own job moves to staging.
        var balloonTapJob = built.Category == PartCategory.Recovery ? Loc.T("open the parachute")
            : built.Category == PartCategory.Wheel ? Loc.T("switch the wheel's motor") : null;
        if (balloonTapJob != null)
            return Loc.F("A part answers a tap in one way. Tapping this one opens and closes it, so players {0} with staging (which also opens the part).", balloonTapJob);
        // Any other moving part opens and closes on a tap, which needs no note.
        return "";
    }

    /// <summary>The card's one-line summary for the first field error found, with the count of
    /// further marked fields when several fields are involved.</summary>
    internal static string FieldErrorSummary(IReadOnlyDictionary<string, string> fieldErrors)
    {
        string? first = null;
        // The first entry the dictionary enumerates is taken.
        foreach (var kv in fieldErrors) { first = kv.Value; break; }
        // With no entries the summary is empty.
        if (first == null) return "";
        // Example: three errors give the first message followed by a note of 2 more marked fields.
        return fieldErrors.Count == 1 ? Loc.F("Not saved. {0}", first) : Loc.F("Not saved. {0} ({1} more marked in red.)", first, fieldErrors.Count - 1);
    }

    /// <summary>The card's line for a save the game refused.</summary>
    internal static string SaveRefusedMessage(IReadOnlyList<string> errors)
    {
        var reasons = new List<string>(errors.Count);
        // Each error loses a leading "part/" or "part." prefix, five characters. Example:
        // "part/width: too big" becomes "width: too big".
        foreach (string error in errors)
            // Both "part/" and "part." prefixes are dropped.
            reasons.Add(error.StartsWith("part/", StringComparison.Ordinal)
                || error.StartsWith("part.", StringComparison.Ordinal) ? error[5..] : error);
        // The remaining reasons are joined with semicolons after the localised lead-in.
        return Loc.F("Not saved, the game refused this part: {0}", string.Join("; ", reasons));
    }

    /// <summary>The tag list to save: role boxes add and remove exactly their own tag, and a
    /// tag the boxes offer is never kept when its box is off. The other tags belong to the text
    /// box; extraText is what it holds, and while it still matches the stored tags they keep
    /// their exact form. Returns the stored list itself when nothing changed.</summary>
    internal static IReadOnlyList<string> TagsWithRoles(IReadOnlyList<string> templateTags,
        HashSet<string> roles, string? extraText = null)
    {
        // The role tags offered as checkboxes; these never come from the text box.
        var offered = new HashSet<string>(StringComparer.Ordinal);
        foreach (var role in PartEditorFields.Roles) offered.Add(role.Tag);
        // Text that still equals the stored non-role tags, joined with ", " as FromDef wrote them,
        // counts as untouched and keeps the stored tags in their exact form.
        if (extraText == string.Join(", ", templateTags.Where(tag => !offered.Contains(tag))))
            extraText = null;
        // Otherwise commas and new lines separate tags; entries are trimmed, role tags are ignored
        // and repeats removed.
        string[]? extras = extraText == null ? null : extraText
            .Split([',', '\n'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Where(tag => !offered.Contains(tag)).Distinct(StringComparer.Ordinal).ToArray();
        bool changed = false;
        var result = new List<string>(templateTags.Count + roles.Count);
        // Stored tags are kept in order, except a role tag whose box is off, or a non-role tag the
        // edited text box no longer lists.
        foreach (string tag in templateTags)
            if (offered.Contains(tag) && !roles.Contains(tag)) changed = true;
            else if (!offered.Contains(tag) && extras != null && !extras.Contains(tag)) changed = true;
            else result.Add(tag);
        // New text-box tags follow the kept ones.
        if (extras != null)
            foreach (string tag in extras)
                if (!result.Contains(tag)) { result.Add(tag); changed = true; }
        // Ticked role tags not yet present are added last.
        foreach (var role in PartEditorFields.Roles)
            if (roles.Contains(role.Tag) && !result.Contains(role.Tag)) { result.Add(role.Tag); changed = true; }
        // Returning the template list itself when nothing changed lets the saved definition keep
        // the stored object. Example: stored [x, y] with extra text "x" drops y and returns a new
        // list [x].
        return changed ? result : templateTags;
    }

    /// <summary>Whether this part folds away in flight: it moves and its body does not stay solid,
    /// so once it opens only its solid pieces collide.</summary>
    internal static bool FoldsAway(DeployableSpec? deploy) => deploy is { HasMotion: true, SolidBody: false };

    /// <summary>The collider after the animation settings change from previous to next.</summary>
    /// <remarks>A drawn collider stays as it is. A collider that was empty, or that followed the old
    /// closed pieces of a folding part, follows the new closed pieces when the part folds away,
    /// and is empty otherwise.</remarks>
    internal static PartColliderSpec? ColliderAfterAnimate(PartColliderSpec? current,
        DeployableSpec? previous, DeployableSpec? next)
    {
        // The collider counts as following the pictures when there is none, or when the old part
        // folded and the collider matches its closed shape point for point.
        bool followedThePictures = current is null
            || FoldsAway(previous) && SameShapes(current, DeployableGeometry.ClosedCollider(previous));
        // A shape the user drew is never replaced.
        if (!followedThePictures) return current;
        // A part that no longer folds away drops a following collider, leaving no drawn shape.
        if (!FoldsAway(next)) return null;
        // A folding part takes its new closed shape.
        return DeployableGeometry.ClosedCollider(next);
    }

    /// <summary>The part status line of the collider card.</summary>
    internal static string CollisionStatus(PartEditorState s)
    {
        // A missing collider counts as 0 drawn shapes.
        int drawn = s.Collider?.Polygons.Count ?? 0;
        bool folds = FoldsAway(s.Deploy);
        // Folding parts use the closed-shape wording and others the part-shape wording. A collider
        // matching the closed pieces is reported as following the solid pictures. With no drawn
        // shape, the part is described as its round tire when the wheel is its main type,
        // otherwise as its box.
        string shape = s.Collider is { } c && folds && SameShapes(c, DeployableGeometry.ClosedCollider(s.Deploy))
                ? Loc.T("Closed shape: follows the solid pictures")
                : drawn == 0
                    ? (folds
                         ? (WheelIsMainType(s) ? Loc.T("Closed shape: its round tire") : Loc.T("Closed shape: its box"))
                         : (WheelIsMainType(s) ? Loc.T("Part shape: its round tire") : Loc.T("Part shape: its box")))
                    : (drawn == 1
                        ? (folds ? Loc.T("Closed shape: 1 drawn shape") : Loc.T("Part shape: 1 drawn shape"))
                        : (folds ? Loc.F("Closed shape: {0} drawn shapes", drawn) : Loc.F("Part shape: {0} drawn shapes", drawn)));

        // Solid pictures are the deploy spec's collision entries.
        int solid = s.Deploy?.Collision.Count ?? 0;
        string extras = solid switch
        {
            0 => "",
            1 => Loc.T("   ·   + 1 solid picture"),
            _ => Loc.F("   ·   + {0} solid pictures", solid),
        };

        // The balance point is printed in metres with two decimals; with none set it reads as
        // automatic.
        string balance = s.Com is { } com
            ? Loc.F("Balance point ({0:0.00}, {1:0.00}) m", com.X, com.Y)
            : Loc.T("Balance point: automatic");
        // Example: "Part shape: its box   ·   + 1 solid picture   ·   Balance point: automatic".
        return shape + extras + "   ·   " + balance;
    }

    /// <summary>The collider card's help sentences.</summary>
    internal static string CollisionPlainHint => Loc.T("What the part hits, and where its sides connect. Draw a shape to match the picture; without one the whole box is solid.");
    /// <summary>
    /// Chosen by CollisionHint for a part with pieces that never move and no solid pictures.
    /// </summary>
    internal static string CollisionPicturesOnlyDrawnHint =>
        Loc.T("The extra pictures are only drawn. Cover them with the part shape here, or turn on Solid for them in ANIMATE.");
    /// <summary>
    /// For pieces that never move but include solid pictures.
    /// </summary>
    internal static string CollisionRestingPicturesHint =>
        Loc.T("Solid pictures (set in ANIMATE) collide too, where they rest.");
    /// <summary>
    /// For moving pieces when the part body stays solid.
    /// </summary>
    internal static string CollisionSolidBodyHint =>
        Loc.T("This shape stays solid while the part opens and closes. Solid pictures (set in ANIMATE) add to it and move with the animation.");
    /// <summary>
    /// For moving pieces on a part that folds away.
    /// </summary>
    internal static string CollisionFoldsAwayHint =>
        Loc.T("This part folds away: while closed it collides as this shape, and once it starts opening only its solid pictures collide. To keep a fixed body, turn on \"Part body stays solid\" in ANIMATE.");
    /// <summary>
    /// For moving pieces with no solid pictures at all; this case is tested before folding.
    /// </summary>
    internal static string CollisionOpensWithNothingSolidHint =>
        Loc.T("This part opens, but none of its pictures is solid, so it keeps colliding as this shape even while open. Turn on Solid for the moving pictures in ANIMATE.");
    /// <summary>
    /// Appended when the wheel is the main type.
    /// </summary>
    internal static string CollisionWheelHint =>
        Loc.T(" On a wheel the ground only meets the tire: other shapes and solid pictures block other craft only.");
    /// <summary>
    /// Appended when the part has a wheel but another main type.
    /// </summary>
    internal static string CollisionHasWheelHint =>
        Loc.T(" Because this part has a wheel, the ground only meets the wheel (a circle of the Wheel size at the bottom edge): its shape and solid pictures block other craft only.");

    /// <summary>Added after CollisionWheelHint when a drawn shape is in force on a wheel part.</summary>
    internal static string CollisionWheelShapeHint =>
        Loc.T(" The drawn shape replaces the round tire for other craft only.");

    /// <summary>The card's help line for the part's shape.</summary>
    internal static string CollisionHint(PartEditorState s)
    {
        var deploy = s.Deploy;
        // The first matching case wins, in this order: no pieces, moving with nothing solid,
        // folding, moving with a solid body, resting solid pictures, then drawn-only pictures.
        string shown = deploy is not { Pieces.Count: > 0 } ? CollisionPlainHint
            : deploy.HasMotion && deploy.Collision.Count == 0 ? CollisionOpensWithNothingSolidHint
            : FoldsAway(deploy) ? CollisionFoldsAwayHint
            : deploy.HasMotion ? CollisionSolidBodyHint
            : deploy.Collision.Count > 0 ? CollisionRestingPicturesHint
            : CollisionPicturesOnlyDrawnHint;
        // Parts without a wheel get only the base hint.
        if (!s.Abilities.Contains(PartAbility.Wheel)) return shown;
        if (!WheelIsMainType(s)) return shown + CollisionHasWheelHint;
        // A wheel-main part adds the wheel hint, plus the drawn-shape note when a shape is drawn.
        return shown + CollisionWheelHint + ((s.Collider?.Polygons.Count ?? 0) > 0 ? CollisionWheelShapeHint : "");
    }

    /// <summary>Whether the part has a wheel and the wheel is its main type.</summary>
    internal static bool WheelIsMainType(PartEditorState s) =>
        s.Abilities.Contains(PartAbility.Wheel) && MainTypeOf(s) == PartCategory.Wheel;

    /// <summary>The main type the builder will save for this part, found by letting the game sort
    /// a probe definition that carries the same abilities.</summary>
    internal static PartCategory MainTypeOf(PartEditorState s)
    {
        bool Has(PartAbility a) => s.Abilities.Contains(a);
        // The probe is 1 by 1 with bare specs, one per ability that can decide the category.
        // Abilities not set on it, such as fin or laser, play no part in the result. Its Category
        // property then sorts it the way the game sorts a saved part.
        var probe = new PartDef
        {
            Id = "main-type-probe", Name = "", Width = 1, Height = 1,
            Command = Has(PartAbility.Command) ? new CommandSpec() : null,
            Crew = Has(PartAbility.Crew) ? new CrewSpec() : null,
            Engine = Has(PartAbility.Engine) ? new EngineSpec() : null,
            Rcs = Has(PartAbility.Rcs) ? new RcsSpec() : null,
            Radioisotope = Has(PartAbility.Radioisotope) ? new RadioisotopeSpec() : null,
            FuelCell = Has(PartAbility.FuelCell) ? new FuelCellSpec { Kw = 1 } : null,
            Tank = Has(PartAbility.Tank) ? new TankSpec() : null,
            Solar = Has(PartAbility.Solar) ? new SolarSpec() : null,
            Sail = Has(PartAbility.Sail) ? new SailSpec() : null,
            Battery = Has(PartAbility.Battery) ? new BatterySpec() : null,
            // Any positive torque counts as a reaction wheel.
            ReactionWheelTorque = Has(PartAbility.ReactionWheel) ? 1 : 0,
            Parachute = Has(PartAbility.Parachute) ? new ParachuteSpec() : null,
            Wheel = Has(PartAbility.Wheel) ? new WheelSpec() : null,
            Docking = Has(PartAbility.Docking) ? new DockingSpec() : null,
            HeatShield = Has(PartAbility.HeatShield) ? new HeatShieldSpec() : null,
            Fairing = Has(PartAbility.Fairing) ? new FairingSpec() : null,
            Wing = Has(PartAbility.Wing) ? new WingSpec() : null,
        };
        return probe.Category;
    }

    /// <summary>The moving layer kind that suits a main type: wheel rolling, control surface, or
    /// the engine gimbal otherwise.</summary>
    internal static string LayerKindFor(PartCategory mainType) => mainType switch
    {
        PartCategory.Wheel => "wheelSpin",
        PartCategory.Aero => "controlSurface",
        _ => "engineGimbal",
    };

    /// <summary>What the layer kind picker says when the part's main type does not draw that layer,
    /// or null when it does.</summary>
    internal static string? LayerKindWarning(string kind, PartCategory mainType)
    {
        // Kind names are compared case-insensitively.
        bool wheelLayer = kind.Equals("wheelSpin", StringComparison.OrdinalIgnoreCase);
        bool wingLayer = kind.Equals("controlSurface", StringComparison.OrdinalIgnoreCase);
        // Engines warn only for the wheel and wing kinds. Wheels and wings warn for any kind but
        // their own. Every other main type always warns.
        return mainType switch
        {
            PartCategory.Propulsion => wheelLayer || wingLayer
                ? Loc.T("On an engine the moving picture always turns with engine steering.") : null,
            PartCategory.Wheel => wheelLayer ? null
                : Loc.T("On a wheel only Wheel rolling is drawn; with this choice the part shows the pink placeholder."),
            PartCategory.Aero => wingLayer ? null
                : Loc.T("On a wing only Fin steering is drawn; with this choice the part shows the pink placeholder."),
            _ => Loc.T("Not drawn on this part: the moving layer works only on a part that is mainly an engine, a wheel or a wing. The part shows its base picture instead, or the pink placeholder without one."),
        };
    }

    /// <summary>A stable text of every control's state, so any change to the state shows up as
    /// unsaved work.</summary>
    internal static string FormFingerprint(PartEditorState s)
    {
        // Name, description and builder category lead the text, separated by bars.
        var b = new System.Text.StringBuilder(s.Name).Append('|').Append(s.Description).Append('|').Append(s.BuilderCategory);
        // Field values in a fixed order, so a box change dirties the snapshot like any other edit.
        var keys = new List<string>(s.Values.Keys);
        // Keys are sorted ordinally, so the dictionary's enumeration order cannot change the
        // result.
        keys.Sort(StringComparer.Ordinal);
        foreach (var key in keys) b.Append('|').Append(key).Append('=').Append(s.Values[key]);
        var abilities = new List<PartAbility>(s.Abilities);
        // Abilities sort by enum value and role tags ordinally, for the same reason.
        abilities.Sort();
        foreach (var ability in abilities) b.Append("|a:").Append(ability);
        var roleTags = new List<string>(s.Roles);
        roleTags.Sort(StringComparer.Ordinal);
        foreach (var tag in roleTags) b.Append("|r:").Append(tag);
        // The scalar choices follow in a fixed order, with bools and enums printed through
        // ToString.
        b.Append('|').Append(s.JointKind).Append(s.JointMin).Append('/').Append(s.JointMax)
            .Append('|').Append(s.IsSeparator).Append(s.NaturalObject)
            .Append(s.AllowsPartOverlap)
            .Append(s.NoShutdown).Append(s.RequiresCrew).Append(s.RequiresBattery)
            // Skin tag, thrust curve, gimbal default and shot direction.
            .Append('|').Append(s.SkinTag).Append('|').Append(s.ThrustCurveText)
            .Append('|').Append(s.GimbalOnByDefault)
            .Append(s.LaserDirection)
            .Append(s.AutoTaper).Append(s.OpenSeat)
            .Append(s.SleeveStretch).Append(s.SleeveOpen)
            .Append('|').Append(string.Join(";", s.Art.OrderBy(a => a.Key, StringComparer.Ordinal).Select(a => a.Key + "=" + a.Value)))
            // The alternate looks.
            .Append('|').Append(string.Join(";", s.Styles.Select(st =>
                st.Id + "=" + st.Name + "=" + st.Texture + "=" + st.TextureWhite + "=" + st.TextureLit)))
            .Append('|').Append(s.AliasesText).Append('|').Append(s.StartSkinId).Append('|').Append(s.StartTintText)
            .Append('|').Append(s.StartBaseStyleId).Append('|').Append(s.StartMarkingStyleId).Append('|').Append(s.StartSurfaceStyleId)
            .Append('|').Append(s.ExtraTagsText).Append('|').Append(s.RenderLayer)
            // The setting descriptors (menu sliders).
            .Append('|').Append(s.Settings == null ? "auto" : string.Join(";", s.Settings.Select(r => r.Target + "=" + r.Label + "=" + r.Min + "=" + r.Max + "=" + r.Hidden)))
            // Fuel, air behaviour and laser choices.
            .Append('|').Append(s.RcsFuelType)
            .Append(s.RcsCustomFuel)
            .Append('|').Append(s.FuelType)
            .Append(s.CustomFuel)
            .Append('|').Append(s.FuelTag)
            .Append(s.AirBehaviour).Append(s.AirFailure).Append(s.FuelFeed)
            .Append('|').Append(s.LaserMode).Append(s.LaserColor)
            // The FACES card's choices.
            .Append('|').Append(s.CustomFaces).Append(s.FaceTop).Append(s.FaceBottom).Append(s.FaceLeft).Append(s.FaceRight)
            // Resize steps and scaling laws.
            .Append('|').Append(s.StepsByHeight).Append(s.StepKeepsHeight).Append(s.MassLaw)
            .Append(s.CapacityLaw).Append(s.TorqueLaw).Append(s.PowerLaw).Append(s.GenerationLaw).Append(s.LiftLaw);
        // Each face's reach and both span ends.
        for (int i = 0; i < 4; i++)
            b.Append('|').Append(s.FaceReach[i]).Append(s.FaceSpanFrom[i]).Append('-').Append(s.FaceSpanTo[i]);
        // Nozzle rows keep their order, so reordering counts as a change. The escape rows below
        // carry no enabled flag.
        foreach (var n in s.Nozzles)
            b.Append("|n:").Append(n.X).Append(',').Append(n.Y).Append(',').Append(n.AngleDeg).Append(',').Append(n.Thrust).Append(',').Append(n.Enabled);
        foreach (var n in s.EscapeNozzles)
            b.Append("|escape:").Append(n.X).Append(',').Append(n.Y).Append(',').Append(n.AngleDeg).Append(',').Append(n.Thrust);
        // Collider and deploy enter by object identity through RuntimeHelpers.GetHashCode. Methods
        // such as ShiftContent replace these objects, so such an edit changes the text even when
        // the shapes end up the same.
        b.Append('|').Append(s.Collider == null ? 0 : RuntimeHelpers.GetHashCode(s.Collider))
            .Append('|').Append(s.Deploy == null ? 0 : RuntimeHelpers.GetHashCode(s.Deploy))
            .Append('|').Append(s.Com?.X).Append(',').Append(s.Com?.Y)
            .Append('|').Append(s.HiddenFromBuilder).Append(s.RcsMount);
        // Size and configuration rows, in order, including their override JSON.
        foreach (var v in s.Variants)
            b.Append("|v:").Append(v.Key).Append(',').Append(v.Name).Append(',').Append(v.Width).Append(',').Append(v.Height).Append(',').Append(v.OverridesJson);
        // A missing compound list prints as "none", distinct from an empty list.
        b.Append('|').Append(s.Compound == null ? "none" : string.Join(";", s.Compound.Select(c => c.Key + "=" + c.CatalogId + "=" + c.GridX + "=" + c.GridY)));
        return b.ToString();
    }

    /// <summary>The same shape, point for point.</summary>
    internal static bool SameShapes(PartColliderSpec? a, PartColliderSpec? b)
    {
        // Two nulls match; one null does not.
        if (a == null || b == null) return a == b;
        if (a.Polygons.Count != b.Polygons.Count) return false;
        // Polygons and points are compared in order, each coordinate within 1e-6, so the same
        // outline with its points starting at another corner does not match.
        for (int i = 0; i < a.Polygons.Count; i++)
        {
            var pa = a.Polygons[i].Points;
            var pb = b.Polygons[i].Points;
            // A different point count ends the comparison at once.
            if (pa.Count != pb.Count) return false;
            for (int j = 0; j < pa.Count; j++)
                if (Math.Abs(pa[j].X - pb[j].X) > 1e-6 || Math.Abs(pa[j].Y - pb[j].Y) > 1e-6)
                    return false;
        }
        return true;
    }
}
