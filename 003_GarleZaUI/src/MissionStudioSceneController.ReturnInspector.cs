/*
 * Builds the inspector for a return block, driven by the return type of the operation being
 * edited. With no return type, only a hint is shown, plus a remove button when a stale value
 * exists. With no value yet, one button creates a default value. Otherwise a literal editor is
 * added where one fits, followed by an expression socket typed to the expected return.
 */
using GarleZa.Core.Scripting;
using Godot;
using static GarleZa.Loc;

namespace GarleZa.UI;

internal sealed partial class MissionStudioSceneController
{
    private void BuildReturnInspector(VBoxContainer target, DraftBlock block)
    {
        target.AddChild(InspectorHint(BlockDescription(block.Kind, block.Action)));
        var returnType = _editingOperation?.ReturnType;
        var expression = CurrentBlockValue(block);
        // This branch also covers the case where no operation is being edited, because
        // _editingOperation?.ReturnType is then null.
        if (returnType is not { } expectedReturn)
        {
            target.AddChild(InspectorHint(T("This operation returns no value. Set a result type in the operation to hand one back.")));
            if (expression is not null)
            {
                var actions = InspectorActionRow();
                actions.AddChild(RemoveValueButton(block));
                target.AddChild(actions);
            }

            return;
        }

        if (expression is null)
        {
            target.AddChild(UiKit.OutlinedButton(T("RETURN A VALUE"), () =>
            {
                PushUndo();
                // The default matches the expected kind: false for a boolean return, or 0 in the
                // return's unit for a number.
                block.EditedValue = expectedReturn.Kind == ProgramValueKind.Boolean
                    ? ProgramExpression.Flag(NextId("expression"), false)
                    : ProgramExpression.Constant(NextId("expression"), 0, expectedReturn.Unit);
                block.ValueDirty = false;
                RebuildAll();
            }, LucideIcons.Zap));
            return;
        }

        if (expectedReturn.Kind == ProgramValueKind.Boolean)
        {
            // A boolean return that is not a plain literal gets no FALSE/TRUE row; only the
            // expression socket below edits it.
            if (expression.Kind == ProgramExpressionKind.Boolean)
                target.AddChild(UiKit.ChoiceRow(T("VALUE"), [T("FALSE"), T("TRUE")],
                    expression.Boolean ? 1 : 0, index =>
                    {
                        PushUndo();
                        block.Number = index;
                        block.ValueDirty = false;
                        block.EditedValue = ProgramExpression.Flag(NextId("expression"), index != 0);
                        RefreshCanvasAndValidation();
                    }));
        }
        else if (!HasCompoundValue(block))
            AddNumberField(target, F("VALUE ({0})", ProgramUnitLabel(expectedReturn.Unit)),
                ToDisplayValue(expression.Kind == ProgramExpressionKind.Number ? expression.Number : 0, expectedReturn.Unit),
                changed =>
                {
                    block.Number = FromDisplayValue(changed, expectedReturn.Unit);
                    block.ValueDirty = false;
                    block.EditedValue = ProgramExpression.Constant(NextId("expression"),
                        block.Number, expectedReturn.Unit);
                }, suffix: ProgramUnitSuffix(expectedReturn.Unit), programType: expectedReturn);
        AddExpressionSocket(target, block, expectedReturn);
    }
}
