/*
 * Shows a modal describing a celestial body or an asteroid vessel, with the text taken from a
 * BodyFactSheet. Show first offers the body to WindowRoute and only creates a panel when that hook
 * does not claim it. ShowAsteroid always creates one. RefreshResponsiveLayout runs on _Ready and
 * again when the UI scale changes, and it replaces the whole UiModal and rebuilds its rows rather
 * than resizing them. Closing the modal frees the panel.
 */
using System;
using System.Collections.Generic;
using Godot;
using GarleZa.Core.Bodies;
using GarleZa.Core.Colony;
using GarleZa.Core.Sim;
using GarleZa.Engine;
using GarleZa.Engine.Audio;
using static GarleZa.Loc;

namespace GarleZa.UI;

/// <summary>
/// Tap a body on the orrery to read about it. The content comes from the body's <see cref="BodyFactSheet"/>.
/// </summary>
public partial class BodyInfoPanel : Control
{
    /// <summary>
    /// Returns true when the window was routed open and this dialog should not open too.
    /// </summary>
    public static Func<CelestialBody, SolarSystem, bool> WindowRoute { get; set; }

    /// <summary>
    /// Set by Show. When it is null, the panel describes _asteroid instead, and Title and
    /// BuildContent branch on this.
    /// </summary>
    private CelestialBody _body;
    private Vessel _asteroid;
    private WorldState _world;
    private SolarSystem _system;
    private UiModal _modal;
    /// <summary>
    /// Starts at -1 so the first RefreshResponsiveLayout does not match the current positive scale
    /// and builds the modal.
    /// </summary>
    private float _contentScale = -1f;
    /// <summary>
    /// A body's display name goes through localization. An asteroid's vessel name is used as it is.
    /// Both are upper-cased with the invariant culture.
    /// </summary>
    private string Title => (_body != null ? T(_body.DisplayName) : _asteroid.Name).ToUpperInvariant();

    /// <summary>
    /// Open for a body, unless <see cref="WindowRoute"/> takes it.
    /// </summary>
    public static BodyInfoPanel Show(CelestialBody body, Node parent, SolarSystem system = null, WorldState world = null)
    {
        // Comparing with true lets a missing hook and a false result both fall through to opening
        // the panel. Callers must allow for a null return.
        if (WindowRoute?.Invoke(body, system) == true)
        {
            return null;
        }
        // The fields are set before AddChild, so they are already in place when _Ready builds the
        // content.
        var panel = new BodyInfoPanel { _body = body, _system = system, _world = world };
        parent.AddChild(panel);
        return panel;
    }

    public static BodyInfoPanel ShowAsteroid(Vessel asteroid, WorldState world, Node parent)
    {
        var panel = new BodyInfoPanel { _asteroid = asteroid, _world = world };
        parent.AddChild(panel);
        return panel;
    }

    public override void _Ready()
    {
        SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
        // Always keeps the dialog processing while the tree is paused. Ignore stops the full-rect
        // root itself from catching clicks.
        ProcessMode = ProcessModeEnum.Always;
        MouseFilter = MouseFilterEnum.Ignore;
        AddToGroup("responsive_ui");
        RefreshResponsiveLayout();
    }

    public void RefreshResponsiveLayout()
    {
        // Skipping when the scale is unchanged avoids needless rebuilds. Skipping while the modal
        // is closing keeps a fresh modal from replacing one that is on its way out.
        if (_contentScale == AppTheme.UiScale || _modal?.IsClosing == true)
        {
            return;
        }
        _contentScale = AppTheme.UiScale;
        if (_modal != null)
        {
            // RemoveChild takes the old modal out of the tree at once, since QueueFree alone would
            // leave it there until the end of the frame, alongside the new one.
            RemoveChild(_modal);
            _modal.QueueFree();
        }
        _modal = UiModal.Open(this, Title, 460f);
        _modal.CloseOnBackdropTap = true;
        // Whether closed by the button or by a backdrop tap, closing the modal frees this whole
        // panel.
        _modal.Closed += QueueFree;
        _modal.AddAction(T("CLOSE"), delegate { UiAudio.Instance?.PlayClack(); _modal.Close(); });
        BuildContent(_modal.Content);
    }

    private void BuildContent(VBoxContainer col)
    {
        // For a body, the resource summary gets a colony key only when a world was given. Without
        // a world, both the world and the key are passed as null.
        BodyFactSheet sheet = _asteroid != null ? BodyFactSheet.ForAsteroid(_asteroid, _world) : BodyFactSheet.For(_body, _system, BodyResourceSummary.Of(_body, _world, _world == null ? null : ColonyViewer.Key(_world)));
        col.AddChild(UiKit.BodyLabel(sheet.CardCaption, 11, AppTheme.TextSecondary));
        if (sheet.Notice != null)
        {
            Label notice = UiKit.BodyLabel(T(sheet.Notice), 11, AppTheme.Warning);
            notice.AutowrapMode = TextServer.AutowrapMode.WordSmart;
            col.AddChild(notice);
        }
        if (sheet.ScaleNote != null)
        {
            col.AddChild(UiKit.BodyLabel(sheet.ScaleNote, 11, AppTheme.Accent));
        }
        foreach (BodyFactSection section in sheet.Sections)
        {
            col.AddChild(UiKit.Spacer(8f));
            // When the sheet has resource data, the "Mining" section is drawn as the graded
            // resource block. Otherwise that section falls back to its plain fact rows like any
            // other.
            if (sheet.Resources != null && section.Key == "Mining")
            {
                AddResources(col, section.CardHeading, sheet.Resources);
            }
            else
            {
                AddSection(col, section.CardHeading, section.Facts);
            }
        }
    }

    /// <summary>
    /// One block: a word and pips per resource grade, the discovery and find-more lines, then the colony budget.
    /// </summary>
    private static void AddResources(VBoxContainer parent, string heading, BodyResourceSummary summary)
    {
        // The heading wraps, so a long localized heading does not widen the modal.
        Label c = UiKit.SectionLabel(heading, false);
        c.AutowrapMode = TextServer.AutowrapMode.WordSmart;
        parent.AddChild(c);
        if (summary.Message != null)
        {
            parent.AddChild(UiKit.BodyLabel(summary.Message, 11, AppTheme.TextSecondary));
        }
        foreach (ResourceGradeRow row in summary.Grades)
        {
            HBoxContainer r = ResourceRow(row.Kind, T(ResourceKinds.Name(row.Kind)));
            // A grade of 0 dims the word. The pips show Steps slots with Grade of them lit, for
            // example 2 of 5.
            var word = UiKit.MonoLabel(row.Word, 11, row.Grade > 0 ? AppTheme.TextPrimary : AppTheme.TextDim);
            word.HorizontalAlignment = HorizontalAlignment.Right;
            r.AddChild(word);
            r.AddChild(new ResourcePips { Steps = row.Steps, Lit = row.Grade, Color = AppTheme.Resource(row.Kind) });
            parent.AddChild(r);
        }
        if (summary.ShowsDiscovery)
        {
            // The deposits and sectors lines are joined into one sentence, for example "3
            // deposits, 2 sectors.".
            parent.AddChild(UiKit.BodyLabel(F("{0}, {1}.", summary.DepositsLine, summary.SectorsLine), 11, AppTheme.TextSecondary));
        }
        if (summary.ShowsFindMoreHint)
        {
            parent.AddChild(UiKit.BodyLabel(T(BodyResourceSummary.FindMoreHint), 11, AppTheme.TextSecondary));
        }
        // Returning here also skips the unlimited hint, so that hint only appears when there is at
        // least one colony row.
        if (summary.Colony.Count == 0)
        {
            return;
        }
        parent.AddChild(UiKit.Spacer(6f));
        parent.AddChild(UiKit.SectionLabel(T("Colony budget"), false));
        foreach (ColonyBudgetRow row in summary.Colony)
        {
            HBoxContainer r = ResourceRow(row.Kind, T(ResourceKinds.Name(row.Kind)));
            var budget = UiKit.MonoLabel(row.Budget, 11, AppTheme.TextPrimary);
            budget.HorizontalAlignment = HorizontalAlignment.Right;
            r.AddChild(budget);
            r.AddChild(UiKit.MonoLabel(BodyResourceSummary.MinesLine(row), 11, AppTheme.TextSecondary));
            parent.AddChild(r);
            // A row without notes returns null and adds nothing, so only rows with a note get the
            // warning line.
            string note = BodyResourceSummary.RowNotes(row);
            if (note != null)
            {
                parent.AddChild(UiKit.BodyLabel(note, 11, AppTheme.Warning));
            }
        }
        if (summary.ShowsUnlimitedHint)
        {
            parent.AddChild(UiKit.BodyLabel(T(BodyResourceSummary.UnlimitedHint), 11, AppTheme.TextDim));
        }
    }

    /// <summary>
    /// Builds the shared start of a resource row: an icon in the resource's colour and a name label
    /// that expands. Callers then append their right-aligned value columns.
    /// </summary>
    private static HBoxContainer ResourceRow(ResourceKind kind, string name)
    {
        var row = new HBoxContainer();
        row.AddThemeConstantOverride("separation", Mathf.RoundToInt(AppTheme.S(8f)));
        row.AddChild(UiKit.IconLabel(LucideIcons.Resource(kind), 11, AppTheme.Resource(kind)));
        Label label = UiKit.SansLabel(name, 11, AppTheme.TextSecondary);
        label.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
        row.AddChild(label);
        return row;
    }

    private static void AddSection(VBoxContainer parent, string heading, IReadOnlyList<BodyFact> rows)
    {
        Label c = UiKit.SectionLabel(heading, false);
        c.AutowrapMode = TextServer.AutowrapMode.WordSmart;
        parent.AddChild(c);
        foreach (BodyFact row in rows)
        {
            string labelText = row.Label;
            string value = row.Joined;
            var r = new HBoxContainer();
            // Label and value both expand, so they share the row's width. The value wraps and
            // aligns right rather than pushing the label out.
            r.AddThemeConstantOverride("separation", Mathf.RoundToInt(AppTheme.S(12f)));
            Label label = UiKit.BodyLabel(labelText, 11, AppTheme.TextSecondary);
            label.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
            r.AddChild(label);
            Label numbers = UiKit.MonoLabel(value, 11, AppTheme.TextPrimary);
            numbers.AutowrapMode = TextServer.AutowrapMode.WordSmart;
            numbers.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
            numbers.HorizontalAlignment = HorizontalAlignment.Right;
            r.AddChild(numbers);
            parent.AddChild(r);
        }
    }
}
