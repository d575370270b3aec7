using Godot;

namespace GarleZa.UI;

/// <summary>
/// Short modulate fades for the full-screen surfaces.
/// </summary>
public static class UiFade
{
    internal const float InSeconds = 0.16f;
    internal const float OutSeconds = 0.12f;
    private static readonly NodePath ModulateAlpha = "modulate:a";
    private static readonly StringName TweenMeta = "_ui_fade_tween";
    private static readonly StringName StateMeta = "_ui_fade_state";

    /// <summary>Request "visible": no-op when already showing or fading in;
    /// reverses an in-flight fade-OUT from its current alpha; otherwise
    /// snaps to alpha 0 and fades in.</summary>
    public static void Show(Control control)
    {
        if (AtState(control, 1))
        {
            return;
        }
        // The state is set first so that repeated Show calls return early at the check above.
        control.SetMeta(StateMeta, 1);
        // A visible control here is mid fade-out, so the fade-in resumes from its current alpha. A
        // hidden one starts from 0.
        float fromAlpha = control.Visible ? control.Modulate.A : 0f;
        Kill(control); // also cancels an in-flight fade-OUT's pending hide.
        control.Visible = true;
        SetAlpha(control, fromAlpha);
        Tween tween = control.CreateTween();
        tween.TweenProperty(control, ModulateAlpha, 1f, InSeconds);
        control.SetMeta(TweenMeta, tween);
    }

    /// <summary>Restart the fade-in from alpha 0, unconditionally, even when
    /// the control is already showing or fading in.</summary>
    public static void Retrigger(Control control)
    {
        control.SetMeta(StateMeta, 1);
        Kill(control);
        control.Visible = true;
        SetAlpha(control, 0f);
        Tween tween = control.CreateTween();
        tween.TweenProperty(control, ModulateAlpha, 1f, InSeconds);
        control.SetMeta(TweenMeta, tween);
    }

    /// <summary>True while a fade-OUT tween is still valid and running on a visible control.</summary>
    public static bool IsFadingOut(Control control)
    {
        if (!control.Visible || !AtState(control, 0) || !control.HasMeta(TweenMeta))
        {
            return false;
        }
        Variant retained = control.GetMeta(TweenMeta);
        // A finished or killed tween is false here, even if the state is still 0.
        return retained.AsGodotObject() is Tween { } tween && tween.IsValid() && tween.IsRunning();
    }

    /// <summary>Fade out, then set Visible=false and restore alpha 1 on the tween's finish. Already hidden or outside the tree: hidden at once.</summary>
    public static void Hide(Control control)
    {
        // Tweens advance only inside the tree, so a control outside it could never finish fading
        // and is hidden at once.
        if (!control.Visible || !control.IsInsideTree())
        {
            control.SetMeta(StateMeta, 0);
            control.Visible = false;
            return;
        }
        // A fade-out is already requested, so restarting it would reset its timing.
        if (AtState(control, 0))
        {
            return;
        }
        control.SetMeta(StateMeta, 0);
        Kill(control);
        Tween tween = control.CreateTween();
        tween.TweenProperty(control, ModulateAlpha, 0f, OutSeconds);
        tween.TweenCallback(Callable.From(() =>
        {
            control.Visible = false;
            // Alpha goes back to 1 so that setting Visible later shows the control fully opaque.
            SetAlpha(control, 1f);
        }));
        // The stored tween lets Kill cancel this fade and its pending hide if Show comes first.
        control.SetMeta(TweenMeta, tween);
    }

    /// <summary>Fade out, then QueueFree: a one-shot surface that never outlives its fade.</summary>
    public static void FreeFade(Control control)
    {
        if (!control.IsInsideTree())
        {
            control.QueueFree();
            return;
        }
        Kill(control);
        Tween tween = control.CreateTween();
        tween.TweenProperty(control, ModulateAlpha, 0f, OutSeconds);
        tween.TweenCallback(Callable.From(control.QueueFree));
        control.SetMeta(TweenMeta, tween);
    }

    /// <summary>
    /// Without state meta, a control that has never faded counts as showing when Visible and hidden
    /// otherwise.
    /// </summary>
    private static bool AtState(Control control, int state)
    {
        return control.HasMeta(StateMeta)
            ? control.GetMeta(StateMeta).AsInt32() == state
            : (control.Visible ? 1 : 0) == state;
    }

    private static void Kill(Control control)
    {
        if (!control.HasMeta(TweenMeta))
        {
            return;
        }
        Variant retained = control.GetMeta(TweenMeta);
        Tween tween = retained.As<Tween>();
        if (tween is not null && tween.IsValid())
        {
            tween.Kill();
        }
        control.RemoveMeta(TweenMeta);
    }

    private static void SetAlpha(Control control, float a)
    {
        Color modulate = control.Modulate;
        modulate.A = a;
        control.Modulate = modulate;
    }
}
