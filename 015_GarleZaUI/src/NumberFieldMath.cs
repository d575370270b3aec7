using Godot;

namespace GarleZa.UI
{
    /// <summary>
    /// The calculated-number fields: a numeric LineEdit takes an expression, which is evaluated and
    /// reprinted in canonical form on SUBMIT (Enter) and on FOCUS-OUT. Text that doesn't evaluate is
    /// left as typed.
    /// </summary>
    internal static class NumberFieldMath
    {
        public static void Attach(LineEdit edit, bool whole = false)
        {
            // A tooltip set beforehand is kept.
            if (edit.TooltipText.Length == 0) edit.TooltipText = BodyNumberText.CalculationHint;
            // The handlers capture the edit itself and read its text when they fire.
            edit.TextSubmitted += (_) => Settle(edit, whole);
            // Enter followed by focus loss settles twice.
            edit.FocusExited += () => Settle(edit, whole);
        }

        /// <summary>Settle the edit's current text: evaluate + reformat. No-op when the text doesn't evaluate.</summary>
        public static void Settle(LineEdit edit, bool whole)
        {
            // A handler firing after the edit is freed returns without touching it.
            if (!GodotObject.IsInstanceValid(edit)) return;
            if (!BodyNumberText.TrySettle(edit.Text, whole, out string settled)) return;
            edit.Text = settled;
            // The caret moves to the end of the reprinted text.
            edit.CaretColumn = settled.Length;
            // Setting Text from code emits no signal; tell listeners about the settled text.
            edit.EmitSignal(LineEdit.SignalName.TextChanged, settled);
        }
    }
}
