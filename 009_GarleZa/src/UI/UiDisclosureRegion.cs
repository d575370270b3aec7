using Godot;

namespace GarleZa.UI;

/// <summary>
/// A reversible content region for disclosures.
///
/// Why
/// - Godot's clip layout will not shrink a region that stored an expanded
///   minimum-height snapshot. This region owns both phases: its explicit
///   minimum becomes a time-varying curve while its content stays laid out
///   at natural size, then the natural minimum returns for the fixed layout.
///
/// - After a toggle completes, the content keeps responsive sizing because
///   the region reverts to its own combined minimum. Natural content growth
///   after an animation therefore still participates in parent layout.
///
/// Example
/// var disclosureRegion = new UiDisclosureRegion(expanded: true);
/// disclosureRegion.Body.AddChild(content);
/// disclosureRegion.SetExpanded(false);
/// </summary>
public partial class UiDisclosureRegion : Control
{
    // Collapse settles a shade quicker than expansion.
    internal const float ExpandSeconds = 0.24f;
    const float CollapseSeconds = 0.18f;
    internal const float HiddenAlpha = 0.35f;
    internal const float HiddenScaleY = 0.97f;

    Tween _tween;
    float _reveal;
    readonly bool _animateOnReady;

    public VBoxContainer Body { get; }
    public bool Expanded { get; private set; }

    public UiDisclosureRegion() : this(expanded: false, animateOnReady: false) { }

    public UiDisclosureRegion(bool expanded, bool animateOnReady = false)
    {
        SizeFlagsHorizontal = SizeFlags.ExpandFill;
        MouseFilter = MouseFilterEnum.Pass;
        ClipContents = true;
        Expanded = expanded;
        // Only a region that starts expanded can animate in; a collapsed one has nothing to
        // reveal.
        _animateOnReady = expanded && animateOnReady;
        // An entrance animation starts from zero so FinishReady can tween it up to one.
        _reveal = _animateOnReady ? 0f : (expanded ? 1f : 0f);
        Visible = expanded;

        Body = new VBoxContainer
        {
            SizeFlagsHorizontal = SizeFlags.ExpandFill,
            MouseFilter = MouseFilterEnum.Pass,
        };
        Body.AddThemeConstantOverride("separation", 0);
        AddChild(Body);
        ApplyRevealVisuals();
    }

    public override void _Ready()
    {
        Resized += LayoutBody;
        Body.MinimumSizeChanged += BodyMinimumSizeChanged;
        // Deferred so the first layout and any entrance animation run only after the current ready
        // pass has finished.
        Callable.From(FinishReady).CallDeferred();
    }

    /// <summary>
    /// The body's natural minimum, with its height scaled by the reveal fraction.
    /// </summary>
    public override Vector2 _GetMinimumSize()
    {
        Vector2 bodyMin = Body.GetCombinedMinimumSize();
        // Only height follows the reveal and width stays natural, so a 200px body at reveal 0.5
        // asks for 100px.
        return new Vector2(bodyMin.X, bodyMin.Y * _reveal);
    }

    /// <summary>
    /// Expand or collapse the region. A finishing callback lets a disclosure
    /// parent restore its stable collapsed header width once the body is gone.
    /// </summary>
    public void SetExpanded(bool expanded, bool animate = true, System.Action onFinished = null)
    {
        Expanded = expanded;

        // Without the scene tree no tween can run, so the end state is applied at once and the
        // callback still fires.
        if (!animate || !IsInsideTree())
        {
            KillTween();
            Visible = expanded;
            SetReveal(expanded ? 1f : 0f);
            onFinished?.Invoke();
            return;
        }

        Visible = true;
        KillTween();

        _tween = CreateTween();
        _tween.SetTrans(Tween.TransitionType.Cubic);
        _tween.SetEase(expanded ? Tween.EaseType.Out : Tween.EaseType.InOut);
        // Starting from the current reveal lets a reversal mid-animation continue from where it
        // is; the killed tween's callback never runs.
        _tween.TweenMethod(
            Callable.From<float>(SetReveal),
            _reveal,
            expanded ? 1f : 0f,
            expanded ? ExpandSeconds : CollapseSeconds);
        _tween.TweenCallback(Callable.From(() =>
        {
            _tween = null;
            // Reads the current state and hides only once the collapse has finished, keeping the
            // closed body out of drawing and input.
            if (!Expanded) Visible = false;
            onFinished?.Invoke();
        }));
    }

    void FinishReady()
    {
        LayoutBody();
        UpdateMinimumSize();

        if (_animateOnReady)
            SetExpanded(expanded: true);
    }

    void BodyMinimumSizeChanged()
    {
        LayoutBody();
        UpdateMinimumSize();
    }

    void LayoutBody()
    {
        // Layout the content at its natural height. The reveal curve changes
        // only this region's minimum, which is the thing Godot will not
        // otherwise shrink below an expanded body snapshot.
        Vector2 natural = Body.GetCombinedMinimumSize();
        Body.Position = Vector2.Zero;
        // Height stays natural while the region shrinks, and ClipContents cuts off the overflow;
        // only the width follows the region.
        Body.Size = new Vector2(Size.X, natural.Y);
    }

    void SetReveal(float reveal)
    {
        _reveal = Mathf.Clamp(reveal, 0f, 1f);
        ApplyRevealVisuals();
        UpdateMinimumSize();
    }

    void ApplyRevealVisuals()
    {
        var modulate = Body.Modulate;
        // Reveal 0 gives alpha 0.35; reveal 0.5 gives 0.675.
        modulate.A = Mathf.Lerp(HiddenAlpha, 1f, _reveal);
        Body.Modulate = modulate;

        // A slight vertical squash while hidden, eased back to full size on reveal.
        Body.Scale = new Vector2(1f, Mathf.Lerp(HiddenScaleY, 1f, _reveal));
    }

    void KillTween()
    {
        if (_tween != null && _tween.IsValid())
            _tween.Kill();
        _tween = null;
    }
}
