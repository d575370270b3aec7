using System;
using Godot;

namespace GarleZa.UI;

/// <summary>
/// A colour that only has one right outcome per theme. <see cref="Godot.Color"/> takes no theme return by
/// <b>design</b> (DD-UI-15); where light mode needs a first-class alternative, it gets its own type:
/// usage-boundary conversion to <see cref="Godot.Color"/>, a path-laden light-inverse, and every other trap
/// the design already fixed.
///
/// Converts in both directions on purpose, so a deep value can migrate to the gated pattern "once
/// something else genuinely needs to use it" (the design's words for the same move, about components) by
/// changing one declaration's type.
/// </summary>
public readonly record struct UiColor(Color Dark, Color Light) : IEquatable<UiColor>
{
	public UiColor(float r, float g, float b, float a = 1f) : this(new Color(r, g, b, a), new Color(r, g, b, a)) { }
	/// <summary>
	/// The alpha given here replaces the colour's own alpha, in both variants.
	/// </summary>
	public UiColor(Color color, float alpha) : this(new Color(color, alpha), new Color(color, alpha)) { }

	/// <summary>An existing theme alpha rung over either background: the two keep their own value's opacity.</summary>
	public UiColor(UiColor color, float alpha) : this(new Color(color.Dark, alpha), new Color(color.Light, alpha)) { }

	/// <summary>What this one is <b>right now</b>. Note: anything stored in a resource must use this, not the
	/// <see cref="Dark"/> base colour, or the file reflects one machine's preference (project laws: the scene
	/// and resources stay theme-free).</summary>
	public Color Value => AppTheme.IsLightMode ? Light : Dark;

	/// <summary>
	/// Each channel reads the theme mode again; take Value once if all channels must come from the
	/// same mode.
	/// </summary>
	public float R => Value.R;
	public float G => Value.G;
	public float B => Value.B;
	public float A => Value.A;

	public UiColor WithAlpha(float alpha) => new UiColor(this, alpha);
	/// <summary>
	/// Applied to each variant separately, so dark and light each keep their own base.
	/// </summary>
	public UiColor Darkened(float amount) => new UiColor(Dark.Darkened(amount), Light.Darkened(amount));
	public UiColor Lightened(float amount) => new UiColor(Dark.Lightened(amount), Light.Lightened(amount));
	public UiColor Lerp(UiColor other, float weight) => new UiColor(Dark.Lerp(other.Dark, weight), Light.Lerp(other.Light, weight));

	/// <summary>
	/// This captures the current mode only; a stored Color will not follow a later theme switch.
	/// </summary>
	public static implicit operator Color(UiColor color) => color.Value;
	public static implicit operator Variant(UiColor color) => color.Value;

	// Bridging the other way, so a UiColor fits anywhere a theme color is already accepted (inline assembly
	// above all): both variants held equal is the same colour in either mode.
	public static implicit operator UiColor(Color color) => new UiColor(color, color);

	/// <summary>
	/// Against a plain Color only the current Value is compared, so the result can change with the
	/// mode.
	/// </summary>
	public static bool operator ==(UiColor left, Color right) => left.Value == right;
	public static bool operator !=(UiColor left, Color right) => left.Value != right;
	public static bool operator ==(Color left, UiColor right) => left == right.Value;
	public static bool operator !=(Color left, UiColor right) => left != right.Value;
}
