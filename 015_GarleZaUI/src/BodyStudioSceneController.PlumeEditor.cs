using System;
using System.Globalization;
using System.Linq;
using Godot;
using GarleZa.Core.Bodies;
using GarleZa.Core.Maths;

namespace GarleZa.UI;

internal sealed partial class BodyStudioSceneController
{
    /// <summary>One plume (or group) in the list.</summary>
    /// <param name="item">What this row selects.</param>
    private Control PlumeRow(PlumeSelection item)
    {
        var active = item == _plumeSel;
        // Clicking the selected row clears the selection; clicking any other row selects it.
        var panel = UiKit.RowCard(() => SelectPlume(_plumeSel == item ? PlumeSelection.None : item));
        // Names are kind plus index, such as "PlumeGroup2", so a plume and a group with the same
        // index do not collide.
        panel.Name = (item.Group ? "PlumeGroup" : "Plume") + item.Index.ToString(CultureInfo.InvariantCulture);
        if (active && panel is KeycapPanel plate)
        {
            plate.Configure(KeycapChrome.Variant.Accent, 2f, 12f, 8f);
        }

        panel.CustomMinimumSize = AppTheme.TouchMin(new Vector2(0, PlumeTimelineHeightPx));

        // Ignoring the mouse lets clicks on the contents fall through to the card that handles
        // selection.
        var row = new HBoxContainer { SizeFlagsHorizontal = Control.SizeFlags.ExpandFill, MouseFilter = Control.MouseFilterEnum.Ignore };
        row.AddThemeConstantOverride("separation", Mathf.RoundToInt(AppTheme.S(8f)));
        panel.AddChild(row);

        var glyph = UiKit.IconLabel(item.Group ? LucideIcons.Sparkles : LucideIcons.Flame, 13, active ? AppTheme.AccentBright : AppTheme.TextSecondary);
        glyph.VerticalAlignment = VerticalAlignment.Center;
        row.AddChild(glyph);

        var text = new VBoxContainer { SizeFlagsHorizontal = Control.SizeFlags.ExpandFill, SizeFlagsVertical = Control.SizeFlags.ShrinkCenter, MouseFilter = Control.MouseFilterEnum.Ignore };
        text.AddThemeConstantOverride("separation", 0);
        row.AddChild(text);

        var title = UiKit.SansLabel(PlumeTitle(item), 13, active ? AppTheme.AccentBright : AppTheme.TextPrimary);
        title.ClipText = true;
        text.AddChild(title);
        var detail = UiKit.SansLabel(PlumeDetail(item), 11, AppTheme.TextSecondary);
        detail.ClipText = true;
        text.AddChild(detail);
        _plumeRowLabels.Add((title, detail, item));

        // These rows live until the inspector is rebuilt, so they follow the selection and the loaded plumes in place
        // instead of being built again.
        if (panel is KeycapPanel card)
        {
            // Keyed by selection, so a later row for the same item replaces the earlier entry.
            _plumeRowViews[item] = (card, glyph, title);
        }

        return panel;
    }

    /// <summary>Keeps the small labels on the list rows accurate without rebuilding them.</summary>
    private void RefreshPlumeRowLabels()
    {
        foreach (var (title, detail, item) in _plumeRowLabels)
        {
            // Entries whose labels were freed stay in the list and are skipped here.
            if (!GodotObject.IsInstanceValid(title) || !GodotObject.IsInstanceValid(detail))
            {
                continue;
            }

            var titleText = PlumeTitle(item);
            // Writes only on change, so labels that are already correct are not reset.
            if (title.Text != titleText)
            {
                title.Text = titleText;
            }

            var detailText = PlumeDetail(item);
            if (detail.Text != detailText)
            {
                detail.Text = detailText;
            }
        }

        if (_plumeSummary != null && GodotObject.IsInstanceValid(_plumeSummary))
        {
            var summaryText = PlumeSummaryText();
            if (_plumeSummary.Text != summaryText)
            {
                _plumeSummary.Text = summaryText;
            }
        }
    }

    private static VBoxContainer PlumeEditorBox()
    {
        var box = new VBoxContainer { SizeFlagsHorizontal = Control.SizeFlags.ExpandFill, Name = "PlumeEditor" };
        box.AddThemeConstantOverride("separation", Mathf.RoundToInt(AppTheme.S(4f)));
        return box;
    }

    /// <summary>A group section with its fields built on first open.</summary>
    /// <remarks>
    /// The placement section leads every plume, so it stays open on a phone; the other sections start closed there so the
    /// editor and the preview beside it keep room on a narrow screen.
    /// </remarks>
    private void PlumeGroup(VBoxContainer root, string caption, Action<VBoxContainer> fill)
    {
        // A state the user already toggled for this caption wins. Otherwise every section opens on
        // desktop, and only placement opens on mobile.
        var open = _plumeGroupOpen.TryGetValue(caption, out var isOpen) ? isOpen : !AppTheme.IsMobile || caption == PlacementGroup;
        var disclosure = UiKit.Disclosure(Loc.T(caption), open);
        disclosure.Name = "PlumeGroup" + caption.Replace(" ", "", StringComparison.Ordinal);
        disclosure.Body.AddThemeConstantOverride("separation", Mathf.RoundToInt(AppTheme.S(4f)));
        var filled = false;

        void Fill()
        {
            // Fields are built at most once per section, however often it is toggled open.
            if (filled)
            {
                return;
            }

            filled = true;
            fill(disclosure.Body);
        }

        disclosure.ExpandedChanged += expanded =>
        {
            // The open state is stored by caption, so a rebuilt inspector reopens the same
            // sections.
            _plumeGroupOpen[caption] = expanded;
            if (expanded)
            {
                Fill();
            }
        };
        root.AddChild(disclosure);

        if (open)
        {
            Fill();
        }
    }

    /// <summary>The form for one plume on its own.</summary>
    private Control PlumeEditor(int index, PlumeSpec plume)
    {
        var box = PlumeEditorBox();
        // The plume's own fields: its name, place and tilt.
        var fields = new PlumeEditorState { owner = this, index = index, plume = plume };
        box.AddChild(PlumeEditorActions(new PlumeSelection(false, index), fields.FocusPlume));
        PlumeGroup(box, PlacementGroup, fields.FillFields);
        BuildPlumeLookFields(box, plume.Look);
        BuildPlumeActivityFields(box, plume.Activity, null);
        box.AddChild(UiKit.AccentRule(0.2f));
        return box;
    }

    /// <summary>The form for one row of the plume field, applying to every plume that resolves to it.</summary>
    private Control PlumeGroupEditor(int index, PlumeScatter group)
    {
        var box = PlumeEditorBox();
        // The group's own fields: vent count, seed, spread, arc, spacing and variations.
        var fields = new PlumeGroupFields { owner = this, index = index, group = group };
        box.AddChild(PlumeEditorActions(new PlumeSelection(true, index), fields.FocusGroup));
        PlumeGroup(box, PlacementGroup, fields.FillFields);
        BuildPlumeLookFields(box, group.Look);
        // Only groups pass an index to the activity fields; a single plume passes null.
        BuildPlumeActivityFields(box, group.Activity, index);
        box.AddChild(UiKit.AccentRule(0.2f));
        return box;
    }

    /// <summary>How far around the preview body a site's angle is from the launch spot, for the placement map.</summary>
    private string PlumePlaceHint(double angle)
    {
        var launch = PlumeLaunchAngle();
        if (!double.IsFinite(launch))
        {
            return "";
        }

        // IEEERemainder wraps the angle difference into -π..π, so delta is the shorter way round,
        // signed, scaled by the radius. For example, angle 6.2, launch 0.1 and radius 1000: 6.1 -
        // 2π ≈ -0.183, giving -183, which reads as 183 left.
        var delta = Math.IEEERemainder(angle - launch, Math.Tau) * EditedRadius();
        var gap = PlumeLengthText(Math.Abs(delta));
        // A gap under 1 on either side reads as the launch spot itself; the sign picks right for
        // positive and left for negative.
        return Math.Abs(delta) < 1d
            ? Loc.T("At the launch spot")
            : delta > 0
                ? Loc.F("{0} right of the launch spot", gap)
                : Loc.F("{0} left of the launch spot", gap);
    }

    /// <summary>
    /// Where the launch spot sits, as an angle. Without a known one it falls back to the spot on the preview body's surface,
    /// recomputed only when the preview body changes, so the body's structures are not walked every frame.
    /// </summary>
    private double PlumeLaunchAngle()
    {
        var angle = LaunchAngle();
        if (double.IsFinite(angle))
        {
            return angle;
        }

        var body = _previewBody;
        if (body == null)
        {
            // With no preview body, this returns LaunchAngle's non-finite value, so the hint stays
            // empty.
            return angle;
        }

        // The cache is keyed by object identity. A new body instance recomputes even if it is
        // equal, and the same instance keeps its cached angle.
        if (!ReferenceEquals(body, _plumeLaunchBody))
        {
            _plumeLaunchBody = body;
            _plumeLaunchAngle = SurfaceAngleFor(body, PreviewStructureCatalog());
        }

        return _plumeLaunchAngle;
    }

    /// <summary>
    /// Another body came under the preview, so the launch spot on it has turned. The hint that names the distance to it
    /// belongs to the inspector, which otherwise only rebuilds when a value is typed.
    /// </summary>
    private void OnPlumePreviewBodyChanged()
    {
        // Off the plumes tab there is nothing to refresh.
        if (OnPlumesTab)
        {
            RefreshPlumeFields();
        }
    }

    /// <summary>Why a group came out short: its spacing cannot fit as many vents as it was asked for.</summary>
    private string SpacingHint(PlumeScatter group)
    {
        // Placed vents are counted only when a group is selected and its index is in range.
        // Otherwise all requested vents count as placed and no hint is shown.
        var placed = _plumeSel.Group && _plumeSel.Index < _plumeGroups.Count
            ? BodyStudioPlumeEditing.PlacedInGroup(PlumeLayout.Sites(_plumeField), _plumeSel.Index)
            : group.Count;
        // Empty whenever at least the requested count was placed.
        return placed >= group.Count
            ? ""
            : Loc.F("Only {0} of {1} vents fit: lower the spacing, widen the arc or try another seed.", placed, group.Count);
    }

    /// <summary>Where a group's first vent is at the preview time.</summary>
    private double? FirstSiteAngle(int group)
    {
        var sites = PlumeLayout.Sites(_plumeField);
        // Returns the first site in list order that belongs to the group, or null if none of its
        // vents was placed.
        for (var i = 0; i < sites.Count; i++)
        {
            if (sites[i].Group == group)
            {
                return sites[i].AngleAt(_previewTime);
            }
        }

        return null;
    }

    /// <summary>The seed of a group, with a button that rolls a new one.</summary>
    private Control PlumeSeedRow(int index, PlumeScatter group)
    {
        var row = NewFieldRow(Loc.T("Seed"), false, out var fieldHost, out _);

        // The seed is shown in the current culture, while the binding below reads it live from the
        // group at this index.
        var input = new LineEdit { Name = "PlumeSeed", Text = group.Seed.ToString(CultureInfo.CurrentCulture), SizeFlagsHorizontal = Control.SizeFlags.ExpandFill };
        StyleStudioField(input, new Vector2(UiKit.StackFormFields ? 0f : FieldInputMinWidth, 36f), 12, true);
        var errorKey = $"{PlumesPath}.group{index}.seed";
        // Typed seeds and the reroll both go through the group's seed handlers.
        var seedField = new PlumeSeedField { controller = this, errorKey = errorKey, index = index };
        input.TextChanged += NumberAware(input, BodyFieldKind.Integer, seedField.Submit);
#if GARLEZA_OTHER_VERSION // another version's handler of this row (LineEditTextKeep, ClearError: no version here has them); PlumeSeedField.Submit (BodyStudioSceneController.PlumeEdits.cs) commits the seed and clears its error
        input.TextChanged += NumberAware(input, BodyFieldKind.Number, text =>
        {
            if (text != LineEditTextKeep)
            {
                ClearError(errorKey);
            }
        });
#endif
        // Leaving the field ends history coalescing, so the next typed seed becomes its own
        // history step.
        input.FocusExited += () => _plumeHistory.BreakCoalescing();
        fieldHost.AddChild(input);
        _plumeFields.Add(new PlumeFieldBinding(input, () => null, BodyFieldKind.Integer, seedField.CurrentSeed, null, null, errorKey));

        var reroll = FieldSlot(UnitSlotWidth());
        var roll = Tool(LucideIcons.Dices, Loc.T("Roll a new seed: the same vents in new places"), seedField.RerollSeed, 17);
#if GARLEZA_OTHER_VERSION // another version's reroll, on a plume field with Groups (PlumeLayout.Attaches/AllFootRings/NewSites, DrawsOf, BodyScatterSites, CommitPlumeField, ReplaceAt: no version here has them); the button rolls through PlumeSeedField.RerollSeed above
        var otherRoll = Tool(LucideIcons.Dices, Loc.T("Roll a new seed: the same vents in new places"), () =>
        {
            var current = _plumeField.Groups[index];
            // Counts this group's sites plus every site that does not attach to the field; the
            // seed step grows with that count plus one.
            var draws = PlumeLayout.Sites(_plumeField).Count(site => site.Group == index || !PlumeLayout.Attaches(_plumeField, site));
            var seed = current.Seed + DrawsOf(draws + 1);
            // Steps the seed by one until Coincide no longer reports the new sites as matching. A
            // roll therefore never commits a layout that Coincide flags.
            while (BodyScatterSites.Coincide(PlumeLayout.AllFootRings(false), PlumeLayout.NewSites(_plumeField), index, seed))
            {
                seed++;
            }

            // Only this group's entry is replaced, so other groups keep their seeds. The change
            // goes through CommitPlumeField like any other edit.
            CommitPlumeField(_plumeField with
            {
                Groups = ReplaceAt(_plumeField.Groups, index, current with { Seed = seed }),
            });
        }, 17);
#endif
        roll.Name = "PlumeReroll";
        reroll.AddChild(roll);

        EndFieldRow(fieldHost, reroll, FieldSlot(EditorTopBarChrome.ToolSide(40f)));
        return row;
    }

    /// <summary>The look fields; each section starts from the selected look when it is built, or the given one without a selection.</summary>
    private void BuildPlumeLookFields(VBoxContainer root, PlumeLook look)
    {
        PlumeGroup(root, Loc.Mark("Size and shape"), box =>
        {
            // Reassigning the captured look when a section is first filled makes a section opened
            // later start from the current selection, not the look at build time. Because the
            // three sections share one captured variable, later sections also see this value.
            look = SelectedLook() ?? look;
            box.AddChild(PlumeNumberRow("Height", Loc.T("Height"), MeasureQuantity.Length, BodyFieldKind.Number, () => SelectedLook()?.HeightMetres ?? 0d, height =>
            {
                // The negated comparisons also reject NaN. Accepted heights run from 100 to 2e6
                // inclusive.
                if (!(height >= 100d) || !(height <= 2e6))
                {
                    return Loc.F("Height: type {0} to {1}", PlumeLengthText(100d), PlumeLengthText(2e6));
                }

                // Height derives from the look saved when the edit began (set by the first
                // callback below, cleared by the second). It falls back to the current look when
                // none is saved.
                EditLook(existing => BodyStudioPlumeEditing.WithHeightFrom(_plumeHeightBase ?? existing, existing, height), "height");
                return null;
            }, () => Loc.T("Fallout width and drift keep their proportion"), Loc.T("Highest point of the plume above its vent"), () =>
            {
                _plumeHeightBase = SelectedLook();
            }, () =>
            {
                _plumeHeightBase = null;
            }));
            box.AddChild(PlumeNumberRow("Width", Loc.T("Fallout width"), MeasureQuantity.Length, BodyFieldKind.Number, () => SelectedLook()?.WidthMetres ?? 0d, width =>
            {
                var noun = SelectedLook();
                // With nothing selected, the value is accepted silently and nothing is edited. The
                // same applies to vent and drift.
                if (noun == null)
                {
                    return null;
                }

                var issue = BodyStudioPlumeEditing.WidthIssue(noun, width, LengthText);
                if (issue != null)
                {
                    return issue;
                }

                EditLook(existing => existing with { WidthMetres = width }, "width");
                return null;
            }, () => SelectedLook() is { } selected ? WidthHint(selected) : "", Loc.T("Diameter of the ring the plume's canopy rains onto")));
            box.AddChild(PlumeNumberRow("Vent", Loc.T("Vent length"), MeasureQuantity.Length, BodyFieldKind.Number, () => SelectedLook()?.VentWidthMetres ?? 0d, vent =>
            {
                var noun = SelectedLook();
                if (noun == null)
                {
                    return null;
                }

                var issue = BodyStudioPlumeEditing.VentIssue(noun, vent, LengthText);
                if (issue != null)
                {
                    return issue;
                }

                EditLook(existing => existing with { VentWidthMetres = vent }, "vent");
                return null;
            }, () => Loc.T("0 is a single vent; longer is a fissure with a curtain of fountains")));
            box.AddChild(PlumeNumberRow("Drift", Loc.T("Drift"), MeasureQuantity.Length, BodyFieldKind.Number, () => SelectedLook()?.DriftMetres ?? 0d, drift =>
            {
                var noun = SelectedLook();
                if (noun == null)
                {
                    return null;
                }

                var issue = BodyStudioPlumeEditing.DriftIssue(noun, drift, LengthText);
                if (issue != null)
                {
                    return issue;
                }

                EditLook(existing => existing with { DriftMetres = drift }, "drift");
                return null;
            }, () => Loc.T("Downwind tail; positive blows clockwise on the preview, negative the other way"), Loc.T("How far wind carries the top, like Triton's geysers")));
            // Slider values are rounded to four places before being stored as float; for example,
            // 0.123456 becomes 0.1235.
            box.AddChild(PlumeSlider(Loc.Mark("Filaments"), look.Filaments, 0, 1, value => EditLook(existing => existing with { Filaments = (float)Math.Round(value, 4) }, "filaments"), null, 0.01, null, Loc.Mark("0% a smooth haze, 100% sharp streamers along the paths"), "%"));
            box.AddChild(PlumeSlider(Loc.Mark("Escape"), look.Escape, 0, 1, value => EditLook(existing => existing with { Escape = (float)Math.Round(value, 4) }, "escape"), null, 0.01, null, Loc.Mark("0% falls back as a curtain, 100% a jet that fades into space"), "%"));
        });
        PlumeGroup(root, Loc.Mark("Color"), box =>
        {
            look = SelectedLook() ?? look;
            box.AddChild(PlumeColorRow("Color", Loc.T("Column color"), look.Color, argb => EditLook(existing => existing with { Color = argb }, "color")));
            box.AddChild(PlumeSlider(Loc.Mark("Opacity"), look.Opacity, 0, 1, value => EditLook(existing => existing with { Opacity = (float)Math.Round(value, 4) }, "opacity"), null, 0.01, null, Loc.Mark("Density of the whole plume: 0% invisible, 100% opaque"), "%"));
            box.AddChild(PlumeColorRow("CanopyColor", Loc.T("Canopy color"), look.CanopyColor, argb => EditLook(existing => existing with { CanopyColor = argb }, "canopyColor")));
            box.AddChild(PlumeSlider(Loc.Mark("Canopy rim brightness"), look.Canopy, 0, 1, value => EditLook(existing => existing with { Canopy = (float)Math.Round(value, 4) }, "canopy"), null, 0.01, null, Loc.Mark("Brightness of the rim where the rising gas turns back"), "%"));
            box.AddChild(PlumeColorRow("GlowColor", Loc.T("Vent glow color"), look.GlowColor, argb => EditLook(existing => existing with { GlowColor = argb }, "glowColor")));
            box.AddChild(PlumeSlider(Loc.Mark("Vent glow strength"), look.Glow, 0, 1, value => EditLook(existing => existing with { Glow = (float)Math.Round(value, 4) }, "glow"), null, 0.01, null, Loc.Mark("Lava glowing at the vent, 0% none; shows best at night"), "%"));
            box.AddChild(PlumeColorRow("DepositColor", Loc.T("Fallout color"), look.DepositColor, argb => EditLook(existing => existing with { DepositColor = argb }, "depositColor")));
            box.AddChild(PlumeSlider(Loc.Mark("Fallout strength"), look.Deposit, 0, 1, value => EditLook(existing => existing with { Deposit = (float)Math.Round(value, 4) }, "deposit"), null, 0.01, null, Loc.Mark("Tint on the ground around the fallout ring, where the canopy rains down; 0% none"), "%"));
        });
        PlumeGroup(root, Loc.Mark("Motion"), box =>
        {
            look = SelectedLook() ?? look;
            // Rise time is limited to 0.5–120 s and kept to two decimals.
            box.AddChild(PlumeSlider(Loc.Mark("Rise time"), look.RiseSeconds, 0.5, 120, value => EditLook(existing => existing with { RiseSeconds = Math.Round(value, 2) }, "rise"), SecondsNumber, 0.5, 1, Loc.Mark("Time from vent to top; shorter flows faster (real plumes take minutes)"), "s"));
            box.AddChild(PlumeSlider(Loc.Mark("Turbulence"), look.Turbulence, 0, 1, value => EditLook(existing => existing with { Turbulence = (float)Math.Round(value, 4) }, "turbulence"), null, 0.01, null, Loc.Mark("0% smooth and laminar, 100% clumpy and boiling"), "%"));
            box.AddChild(PlumeSlider(Loc.Mark("Pulse"), look.Pulse, 0, 1, value => EditLook(existing => existing with { Pulse = (float)Math.Round(value, 4) }, "pulse"), null, 0.01, null, Loc.Mark("How strongly the eruption rate throbs, 0% steady"), "%"));
        });
    }

    /// <summary>What the width is compared with: the vent, and the widest the angle allows at this height.</summary>
    private string WidthHint(PlumeLook look)
    {
        var max = PlumeLengthText(BodyStudioPlumeEditing.MaxWidth(look.HeightMetres, look.VentWidthMetres));
        // A width at or below the vent length takes the straight-up message. Only wider plumes
        // report a spread angle.
        if (look.WidthMetres <= look.VentWidthMetres)
        {
            return Loc.F("No wider than the vent, so material rises straight up and falls back onto the fissure. Widen past {0} to spread it (up to {1}).", PlumeLengthText(look.VentWidthMetres), max);
        }

        // The spread half-angle is stored in radians and shown in degrees.
        var spread = look.SpreadHalfAngleRad * DegreesPerRadian;
        return Loc.F("Up to {0} for this height · thrown out within {1:0.#}° of straight up", max, spread);
    }
}
