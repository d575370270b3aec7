using GarleZa.Core.Hud;
using GarleZa.Core.Sim;
using Godot;

namespace GarleZa.UI;

/// <summary>Owns the vessel's fixed-position warning so scenes cannot accidentally
/// retarget the alert chip into their changing top stat lines.</summary>
public partial class AnchorAlertOverlay : Node
{
    public WorldState World;
    public AlertStack Stack;
    public System.Action<string> Retract;
    const string ChipId = "anchored";
    AnchorChip _shown;
    readonly System.Collections.Generic.List<AlertStack.ChipAction> _actions = new();

    public override void _Process(double delta)
    {
        if (World == null || Stack == null) return;
        // _shown starts as the default chip with null Text, so the first change removes nothing.
        var chip = AnchorChip.For(World);
        if (chip == _shown) return;
        // The old chip is removed before a changed one is pushed under the same id.
        if (_shown.Text != null) Stack.Remove(ChipId);
        _shown = chip;
        if (chip.Text == null) return;

        // Rebuild the action list only when the chip appears or changes. Recreating
        // it every frame made its generated Retract button impossible to press.
        _actions.Clear();
        if (chip.RetractPart is { } part)
            _actions.Add(new AlertStack.ChipAction(Loc.T("Retract"), () => Retract?.Invoke(part)));
        // The same list instance is handed to the stack each time, and an empty list is passed as
        // null.
        Stack.Push(ChipId, chip.Text, chip.Firing ? AppTheme.Caution : AppTheme.TextOnArtwork, null, actions: _actions.Count > 0 ? _actions : null);
    }
}
