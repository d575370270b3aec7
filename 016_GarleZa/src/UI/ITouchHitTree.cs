namespace GarleZa.UI;

/// <summary>
/// The node tree as <see cref="TouchHitBatcher"/> reads it, flattened top level first.
/// </summary>
internal interface ITouchHitTree<TNode> where TNode : class
{
    /// <summary>
    /// TNode is a reference type, so every query here can identify nodes by reference.
    /// </summary>
    TNode Parent(TNode node);
    int ChildCount(TNode node);
    TNode Child(TNode node, int index);
    int IndexInParent(TNode node);

    TouchHitKind Kind(TNode node);
    bool Visible(TNode node);

    /// <summary>Top-level containers and modals are hit before gameplay.</summary>
    bool TopLevel(TNode node);

    TouchHitFilter Filter(TNode node);
    bool Clips(TNode node);
    bool Contains(TNode node);

    int Layer(TNode node);

    /// <summary>Whether ancestor is an ancestor of node.</summary>
    bool IsAncestorOf(TNode ancestor, TNode node);

    /// <summary>Whether a came later than b, in the stored order.</summary>
    bool IsAfter(TNode a, TNode b);

    /// <summary>The canvases parented to the viewport, in store order.</summary>
    int CanvasLayerCount { get; }
    /// <summary>
    /// The index runs from 0 to CanvasLayerCount − 1.
    /// </summary>
    TNode CanvasLayerAt(int index);
}
