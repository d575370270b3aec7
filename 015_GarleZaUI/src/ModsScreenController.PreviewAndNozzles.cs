using System;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using Godot;
using GarleZa.Core;
using GarleZa.Core.Maths;
using GarleZa.Core.Rocket.Parts;

namespace GarleZa.UI;

internal sealed partial class ModsScreenController
{
    private sealed partial class PartEditorScope
    {
        internal void PartPreviewGroup(VBoxContainer host)
        {
            var open = familyState.ScalingOpen;
            var scaling = UiKit.Disclosure(Loc.T("Scaling rules"), open);
            scaling.ExpandedChanged += on => familyState.ScalingOpen = on;
            scaling.Body.AddChild(UiKit.BodyLabel((hasVersions ? Loc.T("How the part's numbers change when a player resizes it in the builder. ") : "") + Loc.T("Thrust and fuel burn always follow area."), 11, AppTheme.TextSecondary));
            scaling.Body.AddChild(owner.ScaleLawLine(Loc.T("Mass grows with"), familyState.MassLaw, law => ChangedScaling(() => familyState.MassLaw = law)));
            scaling.Body.AddChild(owner.ScaleLawLine(Loc.T("Capacity grows with"), familyState.CapacityLaw, law => ChangedScaling(() => familyState.CapacityLaw = law)));
            scaling.Body.AddChild(owner.ScaleLawLine(Loc.T("Torque grows with"), familyState.TorqueLaw, law => ChangedScaling(() => familyState.TorqueLaw = law)));
            scaling.Body.AddChild(owner.ScaleLawLine(Loc.T("Power use grows with"), familyState.PowerLaw, law => ChangedScaling(() => familyState.PowerLaw = law)));
            scaling.Body.AddChild(owner.ScaleLawLine(Loc.T("Generation grows with"), familyState.GenerationLaw, law => ChangedScaling(() => familyState.GenerationLaw = law)));
            scaling.Body.AddChild(owner.ScaleLawLine(Loc.T("Lift grows with"), familyState.LiftLaw, law => ChangedScaling(() => familyState.LiftLaw = law)));
            if (familyState.Variants.Any(v => v.Key is null))
            {
                scaling.Body.AddChild(owner.ChoiceLine(Loc.T("Size steps follow"),
                    new[] { Loc.T("Width (most parts)"), Loc.T("Height (tall, narrow parts)") },
                    familyState.StepsByHeight ? 1 : 0, out var stepAxis));
                stepAxis.ItemSelected += i => ChangedScaling(() => familyState.StepsByHeight = i == 1);
                var keepHeight = new UiToggle { Text = Loc.T("Keep the height when stepping"), ButtonPressed = familyState.StepKeepsHeight };
                keepHeight.Toggled += on => ChangedScaling(() => familyState.StepKeepsHeight = on);
                scaling.Body.AddChild(FieldBox(keepHeight, Loc.T("On: the part keeps its current height when the builder's size arrows step, so only its width changes. Off: it takes the next size's own height, choosing the one with the most similar shape. Sliders always keep their length.")));
            }
            host.AddChild(scaling);

            var versionsOpen = familyState.VersionsOpen;
            var versions = UiKit.Disclosure(Loc.T("Manage versions"), versionsOpen);
            versions.SetStatus(familyState.Variants.Count.ToString(), AppTheme.TextSecondary);
            versions.ExpandedChanged += on => familyState.VersionsOpen = on;
            host.AddChild(versions);
            versions.Body.AddChild(UiKit.BodyLabel(Loc.T("Offer the part in more sizes, or in configurations that look or behave differently. A size is the same part at other dimensions; a configuration is a distinct choice. Press EDIT on one to change its properties."), 11, AppTheme.TextSecondary));
            sizeError = UiKit.BodyLabel("", 11, AppTheme.DangerBright);
            sizeError.Visible = false;
            host.AddChild(sizeError);
            foreach (var row in familyState.Variants)
            {
                var line = new HBoxContainer { SizeFlagsHorizontal = Control.SizeFlags.ExpandFill };
                line.AddThemeConstantOverride("separation", Mathf.RoundToInt(AppTheme.S(8)));
                var labels = new VBoxContainer { SizeFlagsHorizontal = Control.SizeFlags.ExpandFill };
                var title = UiKit.BodyLabel(row.Label, 13, AppTheme.TextPrimary);
                labels.AddChild(title);
                labels.AddChild(UiKit.BodyLabel((row.Key is null ? Loc.T("Size preset") : Loc.T("Configuration")) + (string.IsNullOrEmpty(row.OverridesJson) ? Loc.T(" · Uses shared defaults") : Loc.T(" · Has custom overrides")), 11, AppTheme.TextSecondary));
                line.AddChild(labels);
                line.AddChild(UiKit.OutlinedButton(Loc.T("EDIT"), new VariantRowActions { row = row, owner = this }.Select));
                owner.AddIconButton(line, LucideIcons.Trash, row.Key is null ? Loc.T("Remove size preset") : Loc.T("Remove configuration"), AppTheme.Red,
                    new VariantRowActions { row = row, owner = this }.ConfirmRemove);
                versions.Body.AddChild(line);
            }
            var actions = new HFlowContainer { SizeFlagsHorizontal = Control.SizeFlags.ExpandFill };
            actions.AddThemeConstantOverride("h_separation", Mathf.RoundToInt(AppTheme.S(8)));
            actions.AddThemeConstantOverride("v_separation", Mathf.RoundToInt(AppTheme.S(8)));
            actions.AddChild(UiKit.OutlinedButton(Loc.T("ADD SIZE"), () => ShowAddVariant(false)));
            actions.AddChild(UiKit.OutlinedButton(Loc.T("ADD CONFIGURATION"), () => ShowAddVariant(true)));
            versions.Body.AddChild(actions);
        }

        internal void ChangedScaling(Action change)
        {
            change();
            if (variantRow is not null)
                SelectVariant(familyState.SelectedVariant);
        }

        internal void ShowAddVariant(bool configuration)
        {
            if (CurrentFamily() is null) return;
            var row = PartEditorModel.NewVariantRow(familyState);
            row.Name = "";
            if (!configuration)
            {
                var dialog = UiModal.Open(owner._host, Loc.T("ADD SIZE"), 440);
                dialog.Content.AddChild(UiKit.BodyLabel(Loc.T("Choose a new pair of dimensions. The new size starts with scaled shared defaults."), 11, AppTheme.TextSecondary));
                dialog.Content.AddChild(owner.PartFieldLine(Loc.T("Width (m)"), row.Width, out var addW));
                dialog.Content.AddChild(owner.PartFieldLine(Loc.T("Height (m)"), row.Height, out var addH));
                addW.Name = "newPartSizeWidth";
                addH.Name = "newPartSizeHeight";
                var error = UiKit.BodyLabel("", 11, AppTheme.DangerBright);
                error.Name = "newPartSizeError";
                dialog.Content.AddChild(error);
                dialog.AddAction(Loc.T("CANCEL"), dialog.Close);
                dialog.AddAction(Loc.T("ADD SIZE"), () =>
                {
                    if (!DimensionValue("Width (m)", addW.Text, out var w, e => error.Text = e)) return;
                    if (!DimensionValue("Height (m)", addH.Text, out var h, e => error.Text = e)) return;
                    if (familyState.Variants.Any(v => v.Key is null
                        && Math.Abs(double.Parse(v.Width, CultureInfo.InvariantCulture) - w) < 1e-9
                        && Math.Abs(double.Parse(v.Height, CultureInfo.InvariantCulture) - h) < 1e-9))
                    {
                        error.Text = Loc.T("This part already has that size.");
                        return;
                    }
                    row.Key = null;
                    row.Name = "";
                    row.Width = w.ToString("0.###", CultureInfo.InvariantCulture);
                    row.Height = h.ToString("0.###", CultureInfo.InvariantCulture);
                    familyState.Variants.Add(row);
                    dialog.Close();
                    SelectVariant(familyState.Variants.Count - 1);
                }, primary: true);
                return;
            }
            row.Key = "configuration";
            row.Name = "Configuration";
            var uniqueIndex = 2;
            while (familyState.Variants.Any(v => string.Equals(v.Key, row.Key, StringComparison.OrdinalIgnoreCase)))
            {
                row.Key = $"configuration_{uniqueIndex}";
                row.Name = $"Configuration {uniqueIndex++}";
            }
            familyState.VersionsOpen = true;
            familyState.Variants.Add(row);
            familyState.VersionsOpen = true;
            SelectVariant(familyState.Variants.Count - 1);
        }

        internal void RefreshLiveColliderReadout()
        {
            if (!GodotObject.IsInstanceValid(colliderStatus)) return;
            colliderStatus.Text = PartEditorModel.CollisionStatus(state);
            colliderHint.Text = PartEditorModel.CollisionHint(state);
        }

        internal void OpenColliderFromEditor()
        {
            var def = owner.PreviewDefFromState(CurrentPartId(), state, previewTemplate);
            var editor = new ColliderEditor(def, (spec, com) =>
            {
                state.Collider = spec;
                state.Com = com;
                RefreshLiveColliderReadout();
                RefreshPreview();
            });
            owner._host.GetTree().Root.AddChild(editor);
        }

        internal void PartNozzleGroup(VBoxContainer host, bool escape = false)
        {
            var rows = escape ? state.EscapeNozzles : state.Nozzles;
            foreach (var child in host.GetChildren()) child?.QueueFree();
            HBoxContainer NozzleField(string value, Action<string> set)
            {
                var box = new HBoxContainer { SizeFlagsHorizontal = Control.SizeFlags.ExpandFill };
                var input = new LineEdit { Text = value, SizeFlagsHorizontal = Control.SizeFlags.ExpandFill,
                    CustomMinimumSize = new Vector2(AppTheme.S(72), 0) };
                input.TextChanged += text => set(text);
                input.FocusExited += RefreshNozzlePreview;
                box.AddChild(input);
                return box;
            }
            var sub = UiKit.SansLabel(escape
                ? Loc.T("Motor plume outlets. Leave the list empty to use the engine's ordinary outlet. These set the picture; the Engine ability sets total thrust. Arrows point opposite the exhaust.")
                : Loc.T("Arrows in the preview show which way each nozzle pushes the craft; the plume fires the other way."), 10, AppTheme.TextSecondary);
            sub.AutowrapMode = TextServer.AutowrapMode.WordSmart;
            host.AddChild(sub);
            var rowError = ErrorLabel(escape ? "escapeNozzle" : "nozzles");
            if (!escape)
                nozzleError = rowError;
            host.AddChild(rowError);
            if (rows.Count == 0)
            {
                host.AddChild(UiKit.BodyLabel(Loc.T("No nozzles yet."), 11, AppTheme.TextSecondary));
            }
            else if (!UseCompactEditorLayout)
            {
                var ncols = new HBoxContainer();
                ncols.AddThemeConstantOverride("separation", 6);
                ncols.AddChild(new Control { CustomMinimumSize = new Vector2(AppTheme.S(22), 0) });
                foreach (var hdr in escape
                    ? new[] { Loc.T(""), Loc.T(""), Loc.T("Pushes (°)") }
                    : new[] { Loc.T(""), Loc.T(""), Loc.T("Pushes (°)"), Loc.T("Push (N)") })
                {
                    var cl = UiKit.SansLabel(hdr, 10, AppTheme.TextSecondary);
                    cl.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
                    ncols.AddChild(cl);
                }
                ncols.AddChild(new Control { CustomMinimumSize = new Vector2(AppTheme.S(34), 0) });
                host.AddChild(ncols);
            }
            void RefreshNozzlePreview() => RefreshPreview();
            for (int i = 0; i < rows.Count; i++)
            {
                var nozzle = rows[i];
                if (!escape && state.RcsMount is RcsMountSide.Left or RcsMountSide.Right)
                {
                    host.AddChild(UiKit.ToggleRow(Loc.F("Nozzle {0} enabled", i + 1), nozzle.Enabled, on =>
                    {
                        nozzle.Enabled = on;
#if GARLEZA_OTHER_VERSION // another version's sync of the family's rows (PartEditorModel.ApplyFamilyEdit: no version here has it); here the toggle edits the state's own nozzle row
                        PartEditorModel.ApplyFamilyEdit(familyState);
#endif
                        RefreshLiveColliderReadout();
                        RefreshNozzlePreview();
                    }, false));
                }
                if (UseCompactEditorLayout)
                {
                    var card = UiKit.RowCard();
                    var cardBox = new VBoxContainer { SizeFlagsHorizontal = Control.SizeFlags.ExpandFill };
                    cardBox.AddThemeConstantOverride("separation", Mathf.RoundToInt(AppTheme.S(4)));
                    card.AddChild(cardBox);
                    var headline = new HBoxContainer { SizeFlagsHorizontal = Control.SizeFlags.ExpandFill };
                    headline.AddChild(UiKit.MonoLabel(Loc.F("NOZZLE {0}", i + 1), 10, AppTheme.TextSecondary));
                    headline.AddChild(new Control { SizeFlagsHorizontal = Control.SizeFlags.ExpandFill });
                    owner.AddIconButton(headline, LucideIcons.Trash, Loc.T("Remove nozzle"), AppTheme.Red,
                        () => { rows.Remove(nozzle); PartNozzleGroup(host, escape); RefreshNozzlePreview(); });
                    cardBox.AddChild(headline);
                    CompactCoordinateField(Loc.T(""), nozzle.X, value => nozzle.X = value, ref cardBox);
                    CompactCoordinateField(Loc.T(""), nozzle.Y, value => nozzle.Y = value, ref cardBox);
                    CompactCoordinateField(Loc.T("Pushes (°)"), nozzle.AngleDeg, value => nozzle.AngleDeg = value, ref cardBox);
                    if (!escape)
                        CompactCoordinateField(Loc.T("Push (N)"), nozzle.Thrust, value => nozzle.Thrust = value, ref cardBox);

                    host.AddChild(card);
                    continue;
                }

                var line = new HBoxContainer { SizeFlagsHorizontal = Control.SizeFlags.ExpandFill };
                line.AddThemeConstantOverride("separation", Mathf.RoundToInt(AppTheme.S(4)));
                var num = UiKit.SansLabel($"{i + 1}", 11, AppTheme.TextSecondary);
                num.CustomMinimumSize = new Vector2(AppTheme.S(22), 0);
                line.AddChild(num);
                line.AddChild(NozzleField(nozzle.X, v => nozzle.X = v));
                line.AddChild(NozzleField(nozzle.Y, v => nozzle.Y = v));
                line.AddChild(NozzleField(nozzle.AngleDeg, v => nozzle.AngleDeg = v));
                if (!escape)
                    line.AddChild(NozzleField(nozzle.Thrust, v => nozzle.Thrust = v));
                owner.AddIconButton(line, LucideIcons.Trash, Loc.T("Remove nozzle"), AppTheme.Red,
                    () => { rows.Remove(nozzle); PartNozzleGroup(host, escape); RefreshNozzlePreview(); });
                host.AddChild(line);
            }
            var buttons = new HBoxContainer { SizeFlagsHorizontal = Control.SizeFlags.ExpandFill };
            buttons.AddThemeConstantOverride("separation", Mathf.RoundToInt(AppTheme.S(8)));
            buttons.AddChild(owner.SectionHeaderButton(Loc.T("ADD NOZZLE"), () =>
            {
                rows.Add(new PartNozzleRow());
                PartNozzleGroup(host, escape);
                RefreshNozzlePreview();
            }, 110));
            if (!escape)
                buttons.AddChild(owner.SectionHeaderButton(Loc.T("STANDARD SET"), () =>
                {
                    PartEditorModel.SeedDefaultRcsNozzles(state, PositiveValue("width", 1), PositiveValue("height", 1),
                        rows.Count > 0 && NumberInput.TryParse(rows[0].Thrust, out var thrust) ? thrust : 1000);
                    PartNozzleGroup(host, escape);
                    RefreshNozzlePreview();
                }, 130));
            host.AddChild(buttons);
        }

        internal double PositiveValue(string key, double fallback)
        {
            if (!state.Values.TryGetValue(key, out var text)
                || !NumberInput.TryParse(text, out var value)
                || !(value > 0))
                return fallback;
            return value;
        }
    }
}
