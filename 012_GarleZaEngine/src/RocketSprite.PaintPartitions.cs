/*
 * Splits the rocket's draw items into partitions that repaint on separate Godot canvases. A
 * PaintPartition builds its item list from the host, either from a root range or from a chain
 * group. RootCanvasLayout then spreads those items over a head drawn on the owner node plus pairs
 * of child canvases: one lifted range and the static run that follows it. Lift changes reported
 * through the host's _liftChanged go through Relayout, which reassigns ranges and reorders
 * children; single-part and door repaints redraw only the canvas holding that item. Relayout and
 * the repaint methods do nothing while the partition is dirty, so Prepare (called from DrawHead)
 * must rebuild first.
 */
using Godot;
using GarleZa.Core.Rocket.Blueprint;
using GarleZa.Core.Rocket.Decal;
using GarleZa.Core.Rocket.Parts;
using System.Collections.Generic;

namespace GarleZa.Engine;

public partial class RocketSprite : Node2D
{
    private sealed partial class EngineFlashSprite : Node2D
    {
        public string EnginePartId = "";
    }

    private sealed class NozzleGlowEngine
    {
        public GridPart Part = null!;
        public PartDef Def = null!;
        public NozzleGlowSpec Spec = null!;
        public string ArtKey = "";
        public string MaterialKey = "";
        public double TemperatureK = 290;
    }

    private sealed partial class PartitionRangeSprite : Node2D
    {
        /// <summary>
        /// Draws items From (inclusive) to To (exclusive) of this partition; Lifted selects the
        /// lifted replay path, and a range with From equal to To draws nothing.
        /// </summary>
        public PaintPartition Partition = null!;
        public int From;
        public int To;
        public bool Lifted;

        public override void _Draw() => Partition.DrawRange(this);
    }

    /// <summary>A slice of the rocket's draw items; lifted parts get their own canvases between static runs.</summary>
    private sealed class PaintPartition
    {
        private readonly RocketSprite _host;
        private readonly Node2D _owner;
        private readonly ChainGroupSprite? _group;
        private readonly int _from;
        private readonly int _to;
        private readonly RootTop _top;
        private bool _retired;
        /// <summary>
        /// Host DoorsKey captured when the doors item was last drawn; null until then, so the first
        /// RepaintDoors after a rebuild always repaints.
        /// </summary>
        private int? _paintedDoorsKey;
        private readonly List<RootItem> _items = new();
        private readonly RootCanvasLayout _layout = new();
        private readonly List<PartitionRangeSprite> _lifted = new();
        private readonly List<PartitionRangeSprite> _runs = new();
        private readonly Dictionary<string, int> _partIndex = new();
        /// <summary>
        /// Motion key last drawn for each part instance id, compared in RepaintPart to skip redraws
        /// whose key has not changed.
        /// </summary>
        private readonly Dictionary<string, int> _paintedKeys = new();
        /// <summary>
        /// Starts true so the first Prepare builds the items.
        /// </summary>
        private bool _dirty = true;
        /// <summary>
        /// Index of the last OpenDoors item, or -1 when there is none.
        /// </summary>
        private int _doorsIndex = -1;

        /// <summary>
        /// from, to and top are passed on only when group is null; a non-null group makes Prepare
        /// use BuildGroupItems instead.
        /// </summary>
        internal PaintPartition(RocketSprite host, Node2D owner, int from = 0, int to = 0,
                                RootTop top = RootTop.None, ChainGroupSprite? group = null)
        {
            _host = host;
            _owner = owner;
            _from = from;
            _to = to;
            _top = top;
            _group = group;
        }

        /// <summary>
        /// Frees every child canvas; after this every public method returns early, so the partition
        /// stays inert.
        /// </summary>
        internal void Retire()
        {
            _retired = true;
            foreach (var sprite in _lifted) sprite.QueueFree();
            foreach (var sprite in _runs) sprite.QueueFree();
        }

        /// <summary>
        /// The owner's redraw runs DrawHead, which calls Prepare, so the rebuild happens on the
        /// next draw.
        /// </summary>
        internal void Invalidate()
        {
            _dirty = true;
            _owner.QueueRedraw();
        }

        /// <summary>
        /// Rebuilds the items, indexes parts and the doors item, and registers this partition in
        /// the host's per-part map so the host can route later repaints here. Ends with a full
        /// layout reset.
        /// </summary>
        internal void Prepare()
        {
            if (!_dirty || _retired) return;
            _dirty = false;
            using (PerfProbe.Measure("RocketSprite.BuildPaintPartition"))
            {
                if (_group is null) _host.BuildRootItems(_items, _from, _to, _top, true);
                else _host.BuildGroupItems(_items, _group);
                _partIndex.Clear();
                _doorsIndex = -1;
                for (int i = 0; i < _items.Count; i++)
                {
                    RootItem item = _items[i];
                    if (item.Op == RootOp.OpenDoors) _doorsIndex = i;
                    if (item.Op == RootOp.Part)
                    {
                        _partIndex[item.Part.InstanceId] = i;
                        _host._paintPartitionByPart[item.Part.InstanceId] = this;
                    }
                }
                ResetLayout();
            }
        }

        /// <summary>
        /// For example, three items wanting lift means three lifted canvases and three run
        /// canvases.
        /// </summary>
        private int WantedCount()
        {
            int count = 0;
            foreach (RootItem item in _items)
                if (item.LiftWanted) count++;
            return count;
        }

        /// <summary>
        /// Keeps _lifted and _runs the same length by trimming pairs from the end or appending new
        /// pairs as children of the owner. It then rebuilds the layout and puts slot k's lifted
        /// canvas at child index 2k and its run at 2k+1. With two slots the order is lifted0, run0,
        /// lifted1, run1, all drawn above the owner's own head drawing.
        /// </summary>
        private void ResetLayout()
        {
            int wanted = WantedCount();
            while (_lifted.Count > wanted)
            {
                PartitionRangeSprite lifted = _lifted[^1];
                PartitionRangeSprite run = _runs[^1];
                // Ranges are zeroed before freeing, so any draw that still reaches these nodes
                // returns at the from >= to check.
                lifted.From = lifted.To = 0;
                run.From = run.To = 0;
                lifted.QueueFree();
                run.QueueFree();
                _lifted.RemoveAt(_lifted.Count - 1);
                _runs.RemoveAt(_runs.Count - 1);
            }
            while (_lifted.Count < wanted)
            {
                var lifted = new PartitionRangeSprite { Partition = this, Lifted = true, Name = "AnimatedPart" + _lifted.Count };
                var run = new PartitionRangeSprite { Partition = this, Name = "StaticRun" + _runs.Count };
                _owner.AddChild(lifted);
                _owner.AddChild(run);
                _lifted.Add(lifted);
                _runs.Add(run);
            }
            _layout.Reset(wanted);
            _layout.Rebuild(_items);
            _owner.QueueRedraw();
            for (int slot = 0; slot < wanted; slot++)
            {
                Assign(slot);
                _owner.MoveChild(_lifted[slot], slot * 2);
                _owner.MoveChild(_runs[slot], slot * 2 + 1);
                _lifted[slot].QueueRedraw();
                _runs[slot].QueueRedraw();
            }
        }

        /// <summary>
        /// The layout maps a slot to canvas indexes that need not equal the slot. Slots past
        /// SlotsUsed get a default (zero) range, so both canvases draw nothing; otherwise the run
        /// gets the static items from RunAfter.
        /// </summary>
        private void Assign(int slot)
        {
            PartitionRangeSprite lifted = _lifted[_layout.LiftedCanvasAt(slot)];
            PartitionRangeSprite run = _runs[_layout.RunCanvasAt(slot)];
            bool used = slot < _layout.SlotsUsed;
            RootCanvasLayout.Range range = used ? _layout.Ranges[slot] : default;
            lifted.From = range.From;
            lifted.To = range.To;
            RootCanvasLayout.Range after = used ? RootCanvasLayout.RunAfter(_layout.Ranges, slot, _items.Count) : default;
            run.From = after.From;
            run.To = after.To;
        }

        /// <summary>
        /// Applies only the lift changes that touch this partition's parts. A change in the number
        /// of wanted lifts forces a full ResetLayout. Otherwise the layout is adjusted in place,
        /// only the canvases it flags are repainted, and only the flagged nodes are moved.
        /// </summary>
        internal void Relayout()
        {
            if (_dirty || _retired) return;
            bool changed = false;
            foreach (string id in _host._liftChanged)
            {
                if (!_partIndex.TryGetValue(id, out int index)) continue;
                RootItem item = _items[index];
                item.LiftWanted = _host.IsLifted(id);
                // RootItem is a struct, so the modified copy must be written back into the list.
                _items[index] = item;
                changed = true;
            }
            if (!changed) return;
            if (WantedCount() != _layout.Canvases)
            {
                ResetLayout();
                return;
            }
            // When the in-place relayout returns false, the head on the owner is redrawn as well.
            if (!_layout.Relayout(_items)) _owner.QueueRedraw();
            Node2D? previous = null;
            for (int slot = 0; slot < _layout.Canvases; slot++)
            {
                Assign(slot);
                PartitionRangeSprite lifted = _lifted[_layout.LiftedCanvasAt(slot)];
                PartitionRangeSprite run = _runs[_layout.RunCanvasAt(slot)];
                if (_layout.RepaintLifted(slot)) lifted.QueueRedraw();
                if (_layout.RepaintRun(slot)) run.QueueRedraw();
                Place(lifted, ref previous, _layout.MoveLifted(slot));
                Place(run, ref previous, _layout.MoveRun(slot));
            }
        }

        /// <summary>
        /// Moves node to just after previous, or to index 0 when it is first, then makes it the new
        /// previous even when it was not moved. If the node sits before the target, removing it
        /// shifts later children down by one. For example, with the node at 1 and previous at 3,
        /// target 4 becomes 3, which lands the node right after previous.
        /// </summary>
        private void Place(Node2D node, ref Node2D? previous, bool move)
        {
            if (move)
            {
                int target = previous is null ? 0 : previous.GetIndex() + 1;
                int current = node.GetIndex();
                if (current < target) target--;
                if (current != target) _owner.MoveChild(node, target);
            }
            previous = node;
        }

        internal void RepaintPart(string id, int key)
        {
            if (_dirty || _retired || !_partIndex.TryGetValue(id, out int index)) return;
            // Skips the redraw when the last painted motion key for this part already equals key.
            if (_paintedKeys.TryGetValue(id, out int painted) && painted == key) return;
            RepaintIndex(index);
        }

        internal void RepaintDoors()
        {
            if (_dirty || _retired || _doorsIndex < 0 || _paintedDoorsKey == _host.DoorsKey()) return;
            RepaintIndex(_doorsIndex);
            // The host's separate cargo-doors sprite, when present, is redrawn alongside the
            // partition canvas.
            _host._cargoDoors?.QueueRedraw();
        }

        /// <summary>
        /// Chooses the lifted canvas holding the item, or else the run canvas holding it. Anything
        /// in neither belongs to the head, so the owner redraws.
        /// </summary>
        private void RepaintIndex(int index)
        {
            int canvas = _layout.LiftedCanvasOfItem(index);
            if (canvas >= 0)
            {
                _lifted[canvas].QueueRedraw();
                return;
            }
            int slot = _layout.RunSlotHolding(index);
            if (slot < 0)
            {
                _owner.QueueRedraw();
                return;
            }
            _runs[_layout.RunCanvasAt(slot)].QueueRedraw();
        }

        /// <summary>
        /// Redraws only the head, lifted ranges and runs that contain a Scorch item; zeroed ranges
        /// never match.
        /// </summary>
        internal void RedrawScorch()
        {
            if (_dirty || _retired) return;
            if (HasScorch(0, _layout.HeadEnd)) _owner.QueueRedraw();
            foreach (var lifted in _lifted)
                if (HasScorch(lifted.From, lifted.To)) lifted.QueueRedraw();
            foreach (var run in _runs)
                if (HasScorch(run.From, run.To)) run.QueueRedraw();
        }

        private bool HasScorch(int from, int to)
        {
            for (int i = from; i < to; i++)
                if (_items[i].Op == RootOp.Scorch) return true;
            return false;
        }

        internal void DrawHead()
        {
            Prepare();
            Draw(_owner, 0, _layout.HeadEnd, false);
        }

        internal void DrawRange(PartitionRangeSprite node)
        {
            if (_retired) return;
            Draw(node, node.From, node.To, node.Lifted);
        }

        /// <summary>
        /// After replaying the range, records the doors key and each part's motion key as painted.
        /// A part's key is recorded only if the host has a candidate motion for it, and only on the
        /// lifted path or when the item is not lifted, so a static canvas that skips a lifted part
        /// leaves its key untouched.
        /// </summary>
        private void Draw(CanvasItem canvas, int from, int to, bool lifted)
        {
            if (_retired || from >= to || PerfProbe.Hidden("hull")) return;
            using (PerfProbe.Measure(lifted ? "RocketSprite.DrawLifted" : "RocketSprite.DrawParts"))
            {
                _host.ReplayRootItems(canvas, _items, from, to, _group, lifted);
                for (int i = from; i < to; i++)
                {
                    RootItem item = _items[i];
                    if (item.Op == RootOp.OpenDoors) _paintedDoorsKey = _host.DoorsKey();
                    if (item.Op == RootOp.Part && (lifted || !item.Lifted)
                        && _host._candidateMotion.TryGetValue(item.Part.InstanceId, out LiftMotion motion))
                        _paintedKeys[item.Part.InstanceId] = _host.MotionKey(item.Part.InstanceId, motion);
                }
            }
        }
    }

    private sealed partial class PistonSprite : Node2D
    {
        public RocketSprite Host = null!;
        public bool Grouped;
        public string PartId = "";
        public long PaintedBin = long.MinValue;

        public override void _Draw() => Host.DrawPistonSprite(this);
    }

    /// <summary>
    /// Kind maps the op for the layout: Part becomes GimbalPart when GimbalOnly is set, and every
    /// op other than Part, OpenDoors and Scorch counts as Static.
    /// </summary>
    private struct RootItem : RootCanvasLayout.IItem
    {
        public RootOp Op;
        public bool GimbalOnly;
        public GridPart Part;
        public PartDef Def;
        public PartDecal Decal;
        public TankTaper Taper;
        public ScorchOverlayMesh Mesh;
        public int MinBand;
        public int MaxBand;
        public bool Guests;
        public bool? DoorsCovering;
        public int? PlayerLayer;
        public bool LiftWanted { get; set; }
        public bool Lifted { get; set; }

        public readonly RootCanvasLayout.ItemKind Kind => Op switch
        {
            RootOp.Part => GimbalOnly ? RootCanvasLayout.ItemKind.GimbalPart : RootCanvasLayout.ItemKind.Part,
            RootOp.OpenDoors => RootCanvasLayout.ItemKind.Doors,
            RootOp.Scorch => RootCanvasLayout.ItemKind.Scorch,
            _ => RootCanvasLayout.ItemKind.Static,
        };
    }

    private sealed partial class LiftedPartSprite : Node2D
    {
        public RocketSprite Host = null!;
        public bool Doors;
        public bool Scorch;
        public string PartId = null!;
        public LiftMotion Motion;
        public int PaintedKey;

        public override void _Draw() => Host.DrawLiftedPart(this);
    }
}
