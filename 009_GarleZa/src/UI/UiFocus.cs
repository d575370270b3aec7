using Godot;

namespace GarleZa.UI;

public static class UiFocus
{
    // Blanket focus kill for UI trees: stale keyboard focus hijacks ui_accept.
    // Text fields and anything inside a Window keep their own focus model.
    public static void DisableForTree(Node root)
    {
        if (root is Window)
        {
            return;
        }
        if (root is Control c)
        {
            DisableFor(c);
        }
        foreach (Node child in root.GetChildren())
        {
            DisableForTree(child);
        }
    }

    public static void DisableFor(Control c)
    {
        if (c is LineEdit or TextEdit)
        {
            return;
        }
        // Every ancestor is checked, so a control at any depth under a Window keeps its focus
        // mode.
        for (Node p = c.GetParent(); p is not null; p = p.GetParent())
        {
            if (p is Window)
            {
                return;
            }
        }
        c.FocusMode = Control.FocusModeEnum.None;
    }
}
