/*
 * Decides whether a control is the topmost input receiver at a viewport point by wrapping Godot's
 * scene tree in the GodotTree struct and handing it to the generic TouchHitTest.IsTopmostAt. The
 * struct reports each node's hit-test kind, visibility, mouse filter, clipping, point containment
 * and draw order, and collects canvas layers only when their count is first read. Two static
 * caches keyed by process frame and tree node count hold the last answer for an owner and point,
 * and the layer list for a viewport.
 */
using System.Collections.Generic;
using Godot;

namespace GarleZa.UI
{
    // Godot-side adapter for the occlusion hit test: answers whether a control is
    // the topmost receiver at a viewport point. Answers and the canvas layer list
    // are cached per frame and node count.
    internal static class TouchOcclusion
    {
        private static readonly List<Node> Layers = new();
        /// <summary>
        /// The starting node count of -1 cannot come from GetNodeCount or the 0 fallback, so the
        /// first lookup always rebuilds.
        /// </summary>
        private static (ulong Frame, int NodeCount) _layersStamp = (ulong.MaxValue, -1);
        private static ulong _layersViewport;

        private static (ulong Frame, int NodeCount) _lastStamp = (ulong.MaxValue, -1);
        private static ulong _lastOwner;
        private static Vector2 _lastPoint;
        private static bool _lastAnswer;

        public static bool IsTopmostAt(Control owner, Vector2 viewportPoint)
        {
            Viewport? viewport = owner.GetViewport();
            if (viewport == null)
                return false;

            (ulong Frame, int NodeCount) stamp = (Godot.Engine.GetProcessFrames(), owner.GetTree()?.GetNodeCount() ?? 0);
            ulong ownerId = owner.GetInstanceId();
            // A repeat query in the same frame, with the same node count, owner and point, returns
            // the stored answer without walking the tree again.
            if (stamp == _lastStamp && ownerId == _lastOwner && viewportPoint == _lastPoint)
                return _lastAnswer;

            // Passed by ref so the layer list fetched lazily inside the hit test stays on this one
            // struct instance.
            var tree = new GodotTree(viewport, viewportPoint, stamp);
            bool answer = TouchHitTest.IsTopmostAt<GodotTree, Node>(ref tree, owner);
            _lastStamp = stamp;
            _lastOwner = ownerId;
            _lastPoint = viewportPoint;
            _lastAnswer = answer;
            return answer;
        }

        // All CanvasLayers that render into the given viewport (not into a nested one).
        private static List<Node> CanvasLayersOf(Viewport viewport, (ulong Frame, int NodeCount) stamp)
        {
            ulong viewportId = viewport.GetInstanceId();
            // Returns the shared static list itself, so callers must not keep it past a stamp
            // change, when it is refilled in place.
            if (stamp == _layersStamp && viewportId == _layersViewport)
                return Layers;

            _layersStamp = stamp;
            _layersViewport = viewportId;
            Layers.Clear();
            // Recursive search that also includes nodes not owned by the scene.
            Godot.Collections.Array<Node> found = viewport.FindChildren("*", "CanvasLayer", true, false);
            // Layers inside a nested SubViewport report that SubViewport as their viewport and are
            // skipped here.
            for (int i = 0; i < found.Count; i++)
                if (found[i] is CanvasLayer layer && layer.GetViewport() == viewport)
                    Layers.Add(layer);
            return Layers;
        }

        private struct GodotTree : ITouchHitTree<Node>
        {
            private readonly Viewport _viewport;
            private readonly Vector2 _point;
            private readonly (ulong Frame, int NodeCount) _stamp;
            private List<Node>? _layers;

            public GodotTree(Viewport viewport, Vector2 point, (ulong Frame, int NodeCount) stamp)
            {
                _viewport = viewport;
                _point = point;
                _stamp = stamp;
                _layers = null;
            }

            public Node Parent(Node node) => node.GetParent();

            public int ChildCount(Node node) => node.GetChildCount(true);

            public Node Child(Node node, int index) => node.GetChild(index, true);

            public int IndexInParent(Node node) => node.GetIndex(true);

            public TouchHitKind Kind(Node node) => node switch
            {
                Control => TouchHitKind.Control,
                CanvasItem => TouchHitKind.CanvasItem,
                CanvasLayer => TouchHitKind.CanvasLayer,
                Viewport => TouchHitKind.Viewport,
                _ => TouchHitKind.Node,
            };

            public bool Visible(Node node) => node switch
            {
                CanvasItem item => item.Visible,
                CanvasLayer layer => layer.Visible,
                _ => true,
            };

            public bool TopLevel(Node node) => node is CanvasItem item && item.TopLevel;

            /// <summary>
            /// Casts to Control, so it must be called only on nodes whose Kind is Control.
            /// </summary>
            public TouchHitFilter Filter(Node node) => ((Control)node).MouseFilter switch
            {
                Control.MouseFilterEnum.Stop => TouchHitFilter.Stop,
                Control.MouseFilterEnum.Pass => TouchHitFilter.Pass,
                _ => TouchHitFilter.Ignore,
            };

            public bool Clips(Node node) => ((Control)node).ClipContents;

            public bool Contains(Node node)
            {
                var control = (Control)node;
                // The inverse canvas transform maps the viewport point into the control's local
                // space; a control placed at (100, 50) maps point (110, 60) to (10, 10).
                Vector2 local = control.GetGlobalTransformWithCanvas().AffineInverse() * _point;
                if (control is not ITouchHitArea hit)
                    return new Rect2(Vector2.Zero, control.Size).HasPoint(local);
                return hit.HitsLocal(local);
            }

            public int Layer(Node node) => ((CanvasLayer)node).Layer;

            public bool IsAncestorOf(Node ancestor, Node node) => ancestor.IsAncestorOf(node);

            /// <summary>
            /// Godot's IsGreaterThan is true when a comes after b in tree order.
            /// </summary>
            public bool IsAfter(Node a, Node b) => a.IsGreaterThan(b);

            public int CanvasLayerCount
            {
                get
                {
                    _layers ??= CanvasLayersOf(_viewport, _stamp);
                    return _layers.Count;
                }
            }

            /// <summary>
            /// Relies on CanvasLayerCount having been read first on this instance; until then
            /// _layers is null.
            /// </summary>
            public Node CanvasLayerAt(int index) => _layers![index];
        }
    }
}
