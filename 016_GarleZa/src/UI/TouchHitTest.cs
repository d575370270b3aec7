using System.Numerics;

namespace GarleZa.UI;

/// Whether a control is the topmost one that would take a press at the
/// tested position: walks the same search the dispatcher performs and
/// reports whether nothing painted after the owner covers it.
internal static class TouchHitTest
{
    public static bool IsTopmostAt<TTree, TNode>(ref TTree tree, TNode owner)
        where TTree : struct, ITouchHitTree<TNode> where TNode : class
    {
        TNode ownerCanvas = NearestCanvasLayer(ref tree, owner);
        // An owner outside any canvas layer counts as layer 0.
        int ownerLayer = ownerCanvas == null ? 0 : tree.Layer(ownerCanvas);
        TNode viewport = GuiRoot(ref tree, owner);
        int ancestorLayer = ownerLayer;
        TNode previous = owner;
        // Linked while climbing inside the owner's GUI root. An owner that is its own root starts
        // unlinked.
        bool linked = owner != viewport;

        for (TNode node = tree.Parent(previous); node != null; node = tree.Parent(node))
        {
            TouchHitKind nodeKind = tree.Kind(node);

            // Below the owner's root, siblings painted after the current
            // ancestor may cover it; above it, only roots on a higher layer.
            bool nodeHere, sameLayer, earlier;
            if (linked)
            {
                // A clipping ancestor that does not contain the position
                // takes the press away from the owner.
                if (nodeKind == TouchHitKind.Control && tree.Clips(node) && !tree.Contains(node))
                    return false;
                nodeHere = true;
                sameLayer = true;
                earlier = true;
            }
            else
            {
                // After stepping out of a canvas layer, the layer of the next enclosing canvas
                // applies.
                if (tree.Kind(previous) == TouchHitKind.CanvasLayer)
                {
                    TNode layer = NearestCanvasLayer(ref tree, previous);
                    ancestorLayer = layer == null ? 0 : tree.Layer(layer);
                }
                nodeHere = InsideGuiRoot(ref tree, node);
                // On a higher layer, anything under later siblings may cover. On an equal layer,
                // only nodes searched as new roots may.
                sameLayer = ancestorLayer > ownerLayer;
                earlier = ancestorLayer >= ownerLayer;
            }

            if (earlier)
                for (int i = tree.ChildCount(node), next = tree.IndexInParent(previous) + 1; next < i; next++)
                    if (Covers(ref tree, tree.Child(node, next), nodeHere, sameLayer, earlier))
                        return false;

            // Above the GUI root, the search switches to the unlinked rules.
            if (node == viewport)
                linked = false;
            if (nodeKind == TouchHitKind.Viewport)
                break;
            previous = node;
        }

        // Other canvas layers paint on top when they are on a higher layer,
        // or on the same layer and after the owner's root.
        int canvasCount = tree.CanvasLayerCount;
        for (int c = 0; c < canvasCount; c++)
        {
            TNode layer = tree.CanvasLayerAt(c);
            if (layer == ownerCanvas || !tree.Visible(layer))
                continue;
            int otherLayer = tree.Layer(layer);
            // Lower layers never cover. Equal layers cover only when painted after the owner's
            // root.
            if (otherLayer < ownerLayer || (otherLayer == ownerLayer && !tree.IsAfter(layer, viewport)))
                continue;
            // A canvas that contains the owner or lies inside it was already handled by the
            // ancestor walk.
            if (tree.IsAncestorOf(layer, owner) || tree.IsAncestorOf(owner, layer))
                continue;
            for (int i = tree.ChildCount(layer), next = 0; next < i; next++)
                if (Covers(ref tree, tree.Child(layer, next), false, true, true))
                    return false;
        }

        return true;
    }

    /// Whether `node` or anything below it takes a press at the position.
    /// `parentLinked` says whether the search reaches this node through its
    /// parent; a top-level node restarts with `newRootCovers`.
    private static bool Covers<TTree, TNode>(ref TTree tree, TNode node,
            bool parentLinked, bool linkedCovers, bool newRootCovers)
        where TTree : struct, ITouchHitTree<TNode> where TNode : class
    {
        TouchHitKind kind = tree.Kind(node);
        if (kind == TouchHitKind.CanvasLayer || kind == TouchHitKind.Node)
            return false; // Not searched as a child.
        bool descends;
        if (kind != TouchHitKind.Viewport)
        {
            // Hidden nodes are skipped: nothing under one covers.
            if (!tree.Visible(node))
                return false;
            // Top-level nodes, or nodes under an unlinked parent, are searched as new roots and
            // use newRootCovers.
            descends = parentLinked && !tree.TopLevel(node);
            if (kind == TouchHitKind.Control)
            {
                // A non-ignoring control containing the position covers; a
                // clipping one that does not contain it hides its subtree.
                bool covers = descends ? linkedCovers : newRootCovers;
                bool coverer = covers
                    && tree.Filter(node) != TouchHitFilter.Ignore;
                if (coverer || tree.Clips(node))
                {
                    bool wins = tree.Contains(node);
                    if (wins && coverer) return true;
                    if (!wins && tree.Clips(node)) return false;
                }
                // A control's children are always reached through it and inherit its cover state.
                descends = true;
                linkedCovers = covers;
            }
        }
        else
        {
            // Children of a nested viewport are searched only as new roots.
            descends = false;
        }
        for (int i = tree.ChildCount(node), c = 0; c < i; c++)
            if (Covers(ref tree, tree.Child(node, c), descends, linkedCovers, newRootCovers))
                return true;
        return false;
    }

    /// The nearest ancestor canvas layer of a node below the viewport, if any.
    private static TNode NearestCanvasLayer<TTree, TNode>(ref TTree tree, TNode node)
        where TTree : struct, ITouchHitTree<TNode> where TNode : class
    {
        for (TNode n = tree.Parent(node); n != null; n = tree.Parent(n))
        {
            TouchHitKind kind = tree.Kind(n);
            if (kind == TouchHitKind.CanvasLayer)
                return n;
            if (kind == TouchHitKind.Viewport)
                break;
        }
        return null;
    }

    /// The outermost control reached by walking up through controls and
    /// canvas items until a top-level node; the control itself when nothing
    /// above is a control.
    private static TNode GuiRoot<TTree, TNode>(ref TTree tree, TNode control)
        where TTree : struct, ITouchHitTree<TNode> where TNode : class
    {
        TNode result = control;
        TNode n = control;
        while (!tree.TopLevel(n))
        {
            TNode parent = tree.Parent(n);
            if (parent == null) break;
            TouchHitKind kind = tree.Kind(parent);
            // The walk stops at the first parent that is neither a control nor a canvas item.
            if (kind != TouchHitKind.Control && kind != TouchHitKind.CanvasItem)
                break;
            if (kind == TouchHitKind.Control)
                result = parent;
            n = parent;
        }
        return result;
    }

    /// <summary>
    /// True when the node is a control or reaches one through canvas items without crossing a
    /// top-level node.
    /// </summary>
    private static bool InsideGuiRoot<TTree, TNode>(ref TTree tree, TNode node)
        where TTree : struct, ITouchHitTree<TNode> where TNode : class
    {
        TNode n = node;
        while (true)
        {
            TouchHitKind kind = tree.Kind(n);
            if (kind == TouchHitKind.Control) return true;
            if (kind != TouchHitKind.CanvasItem || tree.TopLevel(n))
                return false;
            TNode parent = tree.Parent(n);
            if (parent == null) return false;
            n = parent;
        }
    }
}
