using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Godot;

namespace GarleZa.UI;

/// <summary>
/// The tree-repaint mechanism.
///
/// <para>
/// Colour, stylebox, fill, modulate and shader-colour writes made through these
/// helpers are recorded per node. When a node's theme changes, or when
/// <see cref="RefreshTree"/> walks the tree, the recorded slots are written again,
/// gated on <c>AppTheme.ThemeGeneration</c> so nothing is rebuilt when no new theme
/// generation has landed.
/// </para>
/// </summary>
public static class UiThemeBinding
{
    /// <summary>
    /// Nodes are held weakly, so a binding lives no longer than its node.
    /// </summary>
    private static readonly ConditionalWeakTable<Node, Binding> Bindings = new();

    /// <summary>
    /// Writes a theme color override and remembers which slot it came from, so a
    /// <c>ThemeChanged</c> repaints it.
    /// </summary>
    public static void AddUiColorOverride(this Control control, StringName name, UiColor color)
        => SetColor(control, name, color);

    public static void AddUiColorOverride(this Window window, StringName name, UiColor color)
        => SetColor(window, name, color);

    private static void SetColor(Node control, StringName name, UiColor color)
    {
        var binding = Get(control);
        // An unchanged slot needs no second write.
        if (binding.Colors.TryGetValue(name, out var current) && current == color) return;
        binding.Colors[name] = color;
        binding.WriteColor(name, color);
    }

    public static void RemoveUiColorOverride(this Control control, StringName name)
    {
        // The slot goes before the override, or the next generation's Refresh would write the
        // colour back.
        if (Bindings.TryGetValue(control, out var binding)) binding.Colors.Remove(name);
        control.RemoveThemeColorOverride(name);
    }

    /// <summary>
    /// Writes a stylebox override and remembers, for a <see cref="UiStyleBox"/>, the
    /// box under its name, so a <c>ThemeChanged</c> repaint refreshes its colours.
    /// </summary>
    public static void AddUiStyleboxOverride(this Control control, StringName name, StyleBox style)
        => SetStyle(control, name, style);

    public static void AddUiStyleboxOverride(this Window window, StringName name, StyleBox style)
        => SetStyle(window, name, style);

    private static void SetStyle(Node control, StringName name, StyleBox style)
    {
        var binding = Get(control);
        // Only UiStyleBox instances are recorded. A plain stylebox under the same name drops any
        // box recorded there earlier, so a retired box is not refreshed.
        if (style is UiStyleBox ps) binding.Styles[name] = ps;
        else binding.Styles.Remove(name);

        // Nodes are either Controls or Windows here. Any other node type fails the cast.
        if (control is Control c) c.AddThemeStyleboxOverride(name, style);
        else ((Window)control).AddThemeStyleboxOverride(name, style);
    }

    public static void RemoveUiStyleboxOverride(this Control control, StringName name)
    {
        if (Bindings.TryGetValue(control, out var binding)) binding.Styles.Remove(name);
        control.RemoveThemeStyleboxOverride(name);
    }

    /// <summary>
    /// Gives the control the shared application theme.
    /// </summary>
    internal static void ApplySharedTheme(Control control) => control.Theme = AppTheme.Shared;

    /// <summary>
    /// Repaints one tree from its slots. A node wearing the shared theme adopts the
    /// current shared theme, so it cannot be stranded on a retired palette.
    /// </summary>
    public static void RefreshTree(Node root)
    {
        // Only roots marked with the shared-theme meta are moved onto the current shared theme. A
        // custom theme is left as it is.
        if (((root as Control)?.Theme ?? (root as Window)?.Theme) is { } theme
            && theme.HasMeta(AppTheme.SharedThemeKey))
        {
            if (root is Control rc) rc.Theme = AppTheme.Shared;
            else ((Window)root).Theme = AppTheme.Shared;
        }

        // The binding's generation gate makes this a no-op unless a new theme
        // generation landed since this node last ran.
        if (Bindings.TryGetValue(root, out var own)) own.Refresh();
        // The redraw is queued even for unbound nodes, so custom drawing picks up the new palette
        // too.
        if (root is CanvasItem ci) ci.QueueRedraw();
        // This recurses once per tree level, so depth follows the scene depth.
        foreach (var child in root.GetChildren())
            RefreshTree(child);
    }

    /// <summary>ColorRect's readback and writer -- the control keeps no theme path,
    /// so its tint lives here with the binding that replays it.</summary>
    public static void SetUiColor(this ColorRect control, UiColor color)
    {
        // The fill is recorded before the write, so a later Refresh replays it even if the write
        // is skipped.
        Get(control).Fill = color;
        if (control.Color != color.Value) control.Color = color;
    }

    public static ColorRect WithUiColor(this ColorRect control, UiColor color)
    {
        control.SetUiColor(color);
        return control;
    }

    /// <summary>
    /// <c>Modulate</c> readback and writer.
    /// </summary>
    public static void SetUiModulate(this Control control, UiColor color)
    {
        Get(control).Modulate = color;
        if (control.Modulate != color.Value) control.Modulate = color;
    }

    /// <summary>
    /// Shader-parameter readback and writer keyed by (material, uniform) so a
    /// <c>ThemeChanged</c> repaint writes the colour again.
    /// </summary>
    public static void SetUiShaderColor(this Control owner, ShaderMaterial material,
        StringName name, UiColor color)
    {
        // Each material and uniform pair keeps one colour, and a second call overwrites it.
        Get(owner).ShaderColors[(material, name)] = color;
        material.SetShaderParameter(name, color);
    }

    /// <summary>
    /// The first call for a node builds its binding, and that build subscribes to ThemeChanged.
    /// </summary>
    private static Binding Get(Node control) =>
        Bindings.GetValue(control, static key => new Binding(key));

    /// <summary>
    /// The slots this node has been handed, repainted when its theme changes or
    /// the tree is refreshed.
    /// </summary>
    private sealed class Binding
    {
        private readonly Node _control;

        /// <summary>The theme generation the slots were last written for.</summary>
        private long _generation = AppTheme.ThemeGeneration;

        public readonly Dictionary<StringName, UiColor> Colors = new();

        /// <summary>ColorRect readback: its fill is not under the theme.</summary>
        public UiColor? Fill;

        public readonly Dictionary<StringName, UiStyleBox> Styles = new();

        /// <summary>Shader colour parameters, keyed by material and uniform.</summary>
        public readonly Dictionary<(ShaderMaterial, StringName), UiColor> ShaderColors = new();

        /// <summary>Control modulate readback.</summary>
        public UiColor? Modulate;

        public Binding(Node control)
        {
            _control = control;

            // The handler stays attached for the node's lifetime and is never removed here.
            if (control is Control c) c.ThemeChanged += Refresh;
            else ((Window)control).ThemeChanged += Refresh;
        }

        public void WriteColor(StringName name, UiColor color)
        {
            if (_control is Control c) c.AddThemeColorOverride(name, color);
            else ((Window)_control).AddThemeColorOverride(name, color);
        }

        /// <summary>Re-reads every recorded slot. Gated on a bumped generation so a
        /// spurious <c>ThemeChanged</c> cannot rebuild styleboxes when nothing changed.</summary>
        public void Refresh()
        {
            // A ThemeChanged with no new generation returns here, before any slot is written.
            if (_generation == AppTheme.ThemeGeneration) return;
            _generation = AppTheme.ThemeGeneration;

            foreach (var (name, slot) in Colors) WriteColor(name, slot);
            // Each box re-reads its own colour slots rather than being rebuilt.
            foreach (var box in Styles.Values) box.RefreshColors();
            foreach (var ((material, name), slot) in ShaderColors)
                material.SetShaderParameter(name, slot);

            // Fill is replayed only onto a ColorRect, since no other node has that property.
            if (Fill is { } fill && _control is ColorRect rect) rect.Color = fill;
            if (Modulate is { } mod && _control is Control ctl) ctl.Modulate = mod;
        }
    }
}
