namespace GarleZa.UI;

/// <summary>The per-photo shine a card was made with.</summary>
/// <param name="Style">The card's 3-D form — picks the light path it sits on.</param>
/// <param name="Axis">The grain: standing or lying the piece.</param>
/// <param name="Strength">The relief's depth, from a flat card (`0`) to the full depth (`1`).</param>
/// <param name="Gloss">The card's lacquer, from unvarnished (`0`) to a mirror varnish (`1`).
/// It moves the highlight off along the bevel — a flat panel's reflected bar, a dome's broad
/// specular patch — and never shrinks the body dimming.</param>
/// <remarks>
/// The value renders carry — the browser's <c>createPictureCard</c> options and each App's web
/// player — is those four numbers, not a named preset: a renderer draws a <i>recipe</i>, and a
/// preset name would leave a PowerPoint or LED renderer guessing at geometry it can't ask for.
/// What a preset <i>is</i> lives next to it: the colour and cut sheet's presets are named recipes
/// (<c>ColorSheetCard.Preset</c>), and a card's relief is one too (<see cref="StockShines"/>) —
/// the picker coins the name when it saves one. Stored PictureCards still say which preset they
/// were cut with, in their freeform settings.
/// </remarks>
internal readonly record struct ShineSettings
{
    /// <summary>
    /// A default(ShineSettings) or new ShineSettings() skips the constructor, so Strength and Gloss
    /// are 0 there, not 1 and DefaultGloss. PictureShine.Apply leaves a raster untouched for that
    /// pair.
    /// </summary>
    private readonly ShineStyle style;
    private readonly ShineAxis axis;
    private readonly double strength;
    private readonly double gloss;

    /// <summary>How glossy an unvarnished card is by default — under the middling value the highlight
    /// reads as a worn, matte print, over it as a bright, even lacquer.</summary>
    public const double DefaultGloss = 0.5;

    /// <summary>Builds a shine — gloss defaults to the middling lacquer, so the words and the value
    /// renders that describe a shine without one keep reading the middling card they always made.</summary>
    public ShineSettings(ShineStyle Style, ShineAxis Axis, double Strength, double Gloss = DefaultGloss)
    {
        this.style = Style;
        this.axis = Axis;
        // Stored exactly as given: nothing here clamps Strength or Gloss, so out-of-range values
        // survive. PictureShine.Apply clamps both to 0..1 only when it reads them.
        this.strength = Strength;
        this.gloss = Gloss;
    }

    /// <summary>The card's 3-D form — picks the light path it sits on.</summary>
    public ShineStyle Style
    {
        get => this.style;
        init => this.style = value;
    }

    /// <summary>The grain: standing or lying the piece.</summary>
    public ShineAxis Axis
    {
        get => this.axis;
        init => this.axis = value;
    }

    /// <summary>The relief's depth, from a flat card (<c>0</c>) to the full depth (<c>1</c>).</summary>
    public double Strength
    {
        get => this.strength;
        init => this.strength = value;
    }

    /// <summary>The card's lacquer, from unvarnished (<c>0</c>) to a mirror varnish (<c>1</c>). It is
    /// the highlight's tightness along the bevel's light path, never its body dimming.</summary>
    public double Gloss
    {
        get => this.gloss;
        init => this.gloss = value;
    }

    /// <summary>The shine a new picture card is made with (style and axis default to Round and Standing).</summary>
    public static ShineSettings Default => new ShineSettings(ShineStyle.Round, ShineAxis.Standing,
        Strength: 1, Gloss: DefaultGloss);

    /// <summary>Splits the shine into its four values.</summary>
    public void Deconstruct(out ShineStyle Style, out ShineAxis Axis, out double Strength, out double Gloss)
    {
        // Same order as the constructor's parameters, so a positional pattern or tuple
        // deconstruction lines up with construction.
        Style = this.Style;
        Axis = this.Axis;
        Strength = this.Strength;
        Gloss = this.Gloss;
    }
}
