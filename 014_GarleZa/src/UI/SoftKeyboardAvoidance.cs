using Godot;

namespace GarleZa.UI;

/// <summary>
/// Soft-keyboard layout for the whole UI, as one node. It runs on every
/// platform but acts only where UiKeyboard applies.
///
/// Each frame it checks whether a text field has focus. If one does, it asks
/// for the keyboard height and applies it through the nearest enclosing
/// IKeyboardInsetHost, or a KeyboardSpacer for a plain column. It releases a
/// single-line field once its keyboard submits. For a few frames it also
/// scrolls the focused field into view.
///
/// A press commits the focused field's composition. A tap whose release lands
/// outside the field, on nothing that keeps the keyboard, resigns the field.
/// </summary>
public sealed partial class SoftKeyboardAvoidance : Node
{
    /// <summary>
    /// How many frames to keep scrolling after the keyboard applies.
    /// </summary>
    private const int RevealFrames = 8;

    /// <summary>
    /// A press and a release this close together count as a tap, anything
    /// more as a drag that keeps the field open.
    /// </summary>
    private const float TapSlop = 10f;

    /// <summary>How long after a field takes focus the keyboard height is still estimated.</summary>
    private const ulong KeyboardRisingMsec = 700;

    /// <summary>
    /// Share of the viewport height used as the keyboard height, portrait
    /// first, while no height has been measured yet in that orientation.
    /// </summary>
    private static readonly float[] KeyboardShareGuess = [0.4f, 0.55f];

    /// <summary>
    /// Last measured keyboard height per orientation, portrait at 0 and landscape at 1. It is
    /// static, so it survives this node and is shared by all instances; 0 means nothing has been
    /// measured yet.
    /// </summary>
    private static readonly int[] RememberedKeyboard = new int[2];

    private Control _field;
    private int _height;
    private IKeyboardInsetHost _host;
    private int _revealFramesLeft;

    /// <summary>
    /// The focused single-line field was editing last frame, so a drop from
    /// true to false this frame is the submit release.
    /// </summary>
    private bool _fieldWasEditing;

    /// <summary>When the current field first took focus; gates the opening keyboard height.</summary>
    private ulong _fieldSinceMsec;

    /// <summary>
    /// The field under a press while it is still down, so the release that
    /// decides tap-vs-drag can be checked even when it lands outside the
    /// field.
    /// </summary>
    private Control _pressField;
    private Vector2 _pressAt;

    /// <summary>
    /// The control under the current press, read a frame after the press
    /// was delivered.
    /// </summary>
    private Control _pressTarget;

    private Callable _readPressTarget;
    private Callable _dismissIfOutside;

    public override void _Ready()
    {
        // Keep avoiding during in-game pause.
        ProcessMode = ProcessModeEnum.Always;
        _readPressTarget = Callable.From(ReadPressTarget);
        _dismissIfOutside = Callable.From(DismissIfOutside);
    }

    public override void _Process(double delta)
    {
        if (!UiKeyboard.Applies)
        {
            // Reset only while something is still applied, so an inactive platform does no work
            // each frame.
            if (_field != null || _height != 0)
            {
                Apply(null, 0);
            }

            return;
        }

        Control focused = GetViewport().GuiGetFocusOwner();
        Control field = UiKeyboard.IsTextField(focused) ? focused : null;
        if (field != _field)
        {
            // Restart the estimate window and take the new field's current editing state, so a
            // field that is already editing doesn't read as a submit on its first frame.
            _fieldSinceMsec = Time.GetTicksMsec();
            _fieldWasEditing = field is LineEdit line && line.IsEditing();
        }

        int height = field != null ? KeyboardHeight() : 0;
        if (field != _field || height != _height)
        {
            Apply(field, height);
        }

        if (field is LineEdit l)
        {
            ReleaseAfterSubmit(l);
        }

        // Re-scroll for a few frames after a change, while the layout
        // settles around the keyboard.
        if (_revealFramesLeft > 0 && _field != null && _height > 0)
        {
            _revealFramesLeft--;
            Reveal(_field);
        }
    }

    /// <summary>
    /// The height soft controls clear. A measured height is remembered per
    /// orientation. While none is reported and the field took focus only a
    /// moment ago, the remembered height for the current orientation is used,
    /// else a share of the viewport; after that, no height means no keyboard.
    /// </summary>
    private int KeyboardHeight()
    {
        int height = UiKeyboard.HeightPx();
        // A simulated height is used as is and never remembered.
        if (UiKeyboard.Simulated)
        {
            return height;
        }

        int o = AppTheme.IsPortrait ? 0 : 1;
        int remembered = RememberedKeyboard[o];
        if (height > 0)
        {
            RememberedKeyboard[o] = height;
            return height;
        }

        // Once the window has passed, a reported 0 means the keyboard is really down.
        if (Time.GetTicksMsec() - _fieldSinceMsec >= KeyboardRisingMsec)
        {
            return 0;
        }

        // With nothing remembered, a portrait viewport 2000 tall guesses 0.4 × 2000 = 800 px.
        return remembered > 0
            ? remembered
            : Mathf.RoundToInt(AppTheme.ViewportSize.Y * KeyboardShareGuess[o]);
    }

    /// <summary>
    /// Releases a single-line field the frame it stops editing while still
    /// focused, unless it keeps editing on submit. The composition is
    /// committed first.
    /// </summary>
    private void ReleaseAfterSubmit(LineEdit line)
    {
        bool editing = line.IsEditing();
        // If the submit already moved focus elsewhere, there is nothing to release.
        if (_fieldWasEditing && !editing && !line.KeepEditingOnTextSubmit && line.HasFocus())
        {
            UiKeyboard.CommitComposition(line);
            line.ReleaseFocus();
        }

        _fieldWasEditing = editing;
    }

    private void Apply(Control field, int height)
    {
        // A field with no keyboard height gets no host, so the check below clears the previous
        // host's inset.
        IKeyboardInsetHost host = field != null && height > 0 ? FindHost(field) : null;
        if (_host != null && _host != host)
        {
            // The previous host no longer serves the field — clear its inset
            // rather than leaving stale clearance behind.
            if (_host is GodotObject g && GodotObject.IsInstanceValid(g))
            {
                _host.ApplyKeyboardInset(0);
            }
        }

        host?.ApplyKeyboardInset(height);
        _field = field;
        _height = height;
        _host = host;
        // Every applied change restarts the reveal frames.
        _revealFramesLeft = height > 0 ? RevealFrames : 0;
        if (field == null)
        {
            // A press tracked for a field that lost focus must not dismiss anything later.
            _pressField = null;
        }
    }

    /// <summary>
    /// Clearance goes to the nearest enclosing IKeyboardInsetHost, else to
    /// the KeyboardSpacer for the nearest plain column.
    /// </summary>
    private static IKeyboardInsetHost FindHost(Control field)
    {
        for (Node n = field.GetParent(); n != null; n = n.GetParent())
        {
            if (n is IKeyboardInsetHost host)
            {
                return host;
            }

            if (KeyboardSpacer.ForColumn(n) is KeyboardSpacer spacer)
            {
                return spacer;
            }
        }

        return null;
    }

    /// <summary>
    /// Scrolls the nearest enclosing ScrollContainer that can move so the
    /// field's own rectangle lies within it, clear of its bottom margin.
    /// </summary>
    private static void Reveal(Control field)
    {
        if (!GodotObject.IsInstanceValid(field) || !field.IsVisibleInTree())
        {
            return;
        }

        float margin = AppTheme.S(12f);
        Rect2 rect = field.GetGlobalRect();
        for (Node n = field.GetParent(); n != null; n = n.GetParent())
        {
            if (n is not ScrollContainer sc || !sc.IsVisibleInTree())
            {
                continue;
            }

            if (sc.VerticalScrollMode == ScrollContainer.ScrollMode.Disabled)
            {
                continue;
            }

            Rect2 viewport = sc.GetGlobalRect();
            float top = rect.Position.Y - viewport.Position.Y;
            float bottom = rect.End.Y - viewport.Position.Y;
            float seek = 0f;
            // For example, with a viewport 500 tall, a 12 margin and the field bottom at 520, seek
            // = 520 − 488 = 32.
            if (bottom > viewport.Size.Y - margin)
            {
                seek = bottom - (viewport.Size.Y - margin);
            }

            // The field's top wins if the field is taller than the space
            // left.
            if (top - seek < 0f)
            {
                seek = top;
            }

            // Round away from zero so a fractional gap is fully cleared: 3.2 becomes 4 and −3.2
            // becomes −4.
            int delta = seek > 0f ? Mathf.CeilToInt(seek) : Mathf.FloorToInt(seek);
            if (delta != 0)
            {
                int before = sc.ScrollVertical;
                sc.ScrollVertical = before + delta;
                // Stop at the first container that actually moved. One clamped at its limit passes
                // the job to an outer container.
                if (sc.ScrollVertical != before)
                {
                    return;
                }
            }
        }
    }

    public override void _Input(InputEvent @event)
    {
        if (@event is not InputEventMouseButton mouse || mouse.ButtonIndex != MouseButton.Left)
        {
            return;
        }

        // The press itself commits any composition in the field.
        if (mouse.Pressed && _field != null)
        {
            UiKeyboard.CommitComposition(_field);
        }

        if (mouse.Pressed)
        {
            // Only a focused field with a keyboard on screen is tracked
            // through the press.
            _pressField = _field != null && _height > 0 ? _field : null;
            if (_pressField == null)
            {
                return;
            }

            _pressAt = mouse.Position;
            _pressTarget = null;

            // Read the hit later, once the press has been delivered.
            _readPressTarget.CallDeferred();
            return;
        }

        // Ignore the release if focus moved to another field since the press.
        if (_pressField == null || _pressField != _field)
        {
            return;
        }

        // The slop scales with the UI, as the margin in Reveal does.
        if (mouse.Position.DistanceTo(_pressAt) > AppTheme.S(TapSlop))
        {
            _pressField = null;
            return;
        }

        // Deferred so the release is delivered first. If it focuses another control, the field no
        // longer has focus and stays released.
        _dismissIfOutside.CallDeferred();
    }

    /// <summary>
    /// Reads the control the viewport's GUI currently hovers as the target
    /// of the press.
    /// </summary>
    private void ReadPressTarget()
    {
        _pressTarget = GetViewport()?.GuiGetHoveredControl();
    }

    /// <summary>
    /// After a tap, resigns the still-focused field unless the press landed
    /// on the field itself or on a control that keeps the keyboard. The
    /// composition is committed before the focus is released.
    /// </summary>
    private void DismissIfOutside()
    {
        Control field = _pressField;
        Control target = _pressTarget;
        _pressField = null;
        // Clear both first so a tap is handled only once, whatever the checks below decide.
        _pressTarget = null;
        if (field == null
            || !GodotObject.IsInstanceValid(field)
            || !field.HasFocus())
        {
            return;
        }

        // A press landing on its own field keeps it focused and the
        // keyboard up.
        Rect2 rect = new(Vector2.Zero, field.Size);
        // The canvas transform puts the rectangle in viewport coordinates, the same space as the
        // press position.
        if ((field.GetGlobalTransformWithCanvas() * rect).HasPoint(_pressAt))
        {
            return;
        }

        if (target is not null && GodotObject.IsInstanceValid(target) && KeepsKeyboard(target))
        {
            return;
        }

        UiKeyboard.CommitComposition(field);
        field.ReleaseFocus();
    }

    /// <summary>
    /// Buttons and text fields keep a field's keyboard open through a tap.
    /// </summary>
    private static bool KeepsKeyboard(Control target) =>
        target is BaseButton
        || target is LineEdit
        || target is TextEdit;
}
