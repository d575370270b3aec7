/*
 * Keeps RocketSprite's per-vessel render state: part catalogs tagged with generation numbers,
 * animation and glow tables, lift and paint-partition caches, scorch meshes, and the last draw
 * hashes. Two families of helpers fold values into a KeyHash or a DrawHash with the same
 * multiply-by-31 step. The enqueue helpers walk paint-order entries and emit RootItem records into
 * a caller's context, skipping parts whose catalog entry, band, player layer or visibility rules
 * exclude them. The nested Node2D classes hold only data and forward their _Draw call back to the
 * owning RocketSprite.
 */
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using Godot;
using GarleZa.Core.Rocket.Blueprint;
using GarleZa.Core.Rocket.Decal;
using GarleZa.Core.Rocket.Parts;
using GarleZa.Core.Sim;

namespace GarleZa.Engine
{
    public partial class RocketSprite
    {
        /// <summary>
        /// Starts at -1, so it differs from any generation number of zero or above.
        /// </summary>
        private int _propellerCatalogGen = -1;
        private readonly List<string> _propellerParts = new();
        /// <summary>
        /// Per propeller part, the current rotor angle and spin speed, keyed by part instance id.
        /// </summary>
        private readonly Dictionary<string, (double Angle, double Speed)> _propellerSpin = new();

        private int _pieceMotionCatalogGen = -1;
        private readonly List<(string Id, PartDef Def, PieceMotionRig Rig)> _pieceMotionParts = new();
        private readonly Dictionary<string, PieceMotionRig> _pieceMotionRigs = new();
        private readonly List<string> _engineIds = new();
        private readonly EngineBurnClocks _burnClocks = new();
        /// <summary>
        /// Engines driven by a burn clock with their rig and rate; the id set on the next line
        /// answers membership checks without scanning this list.
        /// </summary>
        private readonly List<(string Id, PartDef Def, PieceMotionRig Rig, double Rate)> _clockEngines = new();
        private readonly HashSet<string> _clockEngineIds = new();

        private int _cabinLightsCatalogGen = -1;
        private readonly List<string> _cabinLightsParts = new();
        private readonly Dictionary<string, double> _cabinLightFractions = new();
        private readonly Dictionary<string, (BeaconMode Mode, double Period)> _beaconPeriods = new();
        private readonly Dictionary<string, (GridPart Part, PartDef Def)> _lampGlowParts = new();
        private readonly Dictionary<string, (GridPart Part, PartDef Def)> _windowGlowParts = new();
        private readonly HashSet<string> _windowGlowIds = new();
        private int _flapTaperGeneration = -1;
        /// <summary>
        /// Left and right tank tapers per flap part; _flapTaperGeneration records the generation
        /// these tapers were built for.
        /// </summary>
        private readonly Dictionary<string, (TankTaper Left, TankTaper Right)> _flapTapers = new();

        private readonly Dictionary<string, ChainGroupSprite> _chainGroups = new();
        /// <summary>
        /// Parts painted by a chain group; enqueueParts skips them, so a grouped part is never also
        /// queued on the root canvas.
        /// </summary>
        private readonly HashSet<string> _groupedPartIds = new();
        private readonly List<RootSliceSprite> _rootSlices = new();

        private readonly Dictionary<string, EngineFlashSprite> _engineFlashes = new();
        private readonly List<string> _engineFlashDone = new();

        private readonly HashSet<string> _partFeedbackIds = new();

        /// <summary>The fairing halves whose open-bay peeks must repaint with the sprite.</summary>
        private readonly HashSet<string> _peekFairingIds = new();

        private int _glowCatalogGen = -1;
        private readonly List<NozzleGlowEngine> _glowEngines = new();
        private readonly Dictionary<string, NozzleGlowEngine> _glowById = new();
        /// <summary>
        /// NaN compares unequal to every value, itself included, so any equality test against a sim
        /// time fails until a real time is stored.
        /// </summary>
        private double _glowSimTime = double.NaN;
        private readonly HashSet<string> _glowIdScratch = new();
        /// <summary>
        /// Static, so one table is shared by every RocketSprite and its entries outlive any single
        /// sprite; each entry carries a temperature, the sim time and world it was taken in, and
        /// the source vessel id.
        /// </summary>
        private static readonly Dictionary<string, (double TemperatureK, double SimTime, WorldState World, string SourceVesselId)> GlowHandoff = new();

        private readonly Dictionary<Node2D, PaintPartition> _paintPartitions = new();
        /// <summary>
        /// Paint partitions are indexed two ways, by canvas node and by part instance id.
        /// </summary>
        private readonly Dictionary<string, PaintPartition> _paintPartitionByPart = new();
        private readonly Dictionary<string, PistonSprite> _pistonSprites = new();
        private readonly List<string> _stalePistonScratch = new();

        /// <summary>
        /// Read once when the type initialises; culling stays on unless the variable is exactly
        /// "1". The field is not readonly, so code can also switch it later.
        /// </summary>
        internal static bool PartCullingEnabled = System.Environment.GetEnvironmentVariable("RF_NO_PART_CULL") != "1";

        private static readonly Color DebugCollider = new(0.54f, 1.00f, 0.42f, 0.95f);
        private static readonly Color DebugWindward = new(1.00f, 0.92f, 0.23f, 1.00f);
        private static readonly Color DebugShielded = new(0.69f, 0.75f, 0.77f, 0.50f);
        private static readonly Color DebugMass = new(1.00f, 0.09f, 0.27f, 1.00f);
        private static readonly Color DebugCom = new(0.13f, 0.59f, 0.95f, 1.00f);
        private static readonly Color DebugPartCom = new(1.00f, 0.72f, 0.18f, 0.95f);

        private static readonly Color HullPale = new(0.86f, 0.88f, 0.91f);

        // The blueprint's child entities, cached so the per-frame draw walks
        // live parts instead of regenerating the whole entity tree. Invalidated
        // on resync. Reduced to live parts at draw time, because damageable
        // parts free mid-flight without any resync.
        private readonly List<RootItem> _rootItems = new();
        /// <summary>
        /// Starts dirty because the cache is empty at construction, so the first draw builds it.
        /// </summary>
        private bool _rootItemsDirty = true;
        private readonly Dictionary<string, LiftMotion> _liftedMotion = new();
        /// <summary>
        /// Caps how many parts can be lifted at once at MaxLiftedParts.
        /// </summary>
        private readonly LiftedPartBudget _liftBudget = new(MaxLiftedParts);
        private readonly List<string> _liftCandidates = new();
        private readonly Dictionary<string, LiftMotion> _candidateMotion = new();
        private readonly Dictionary<string, int> _seenMotionKeys = new();
        /// <summary>
        /// The cached root items indexed by part instance. The lift
        /// reconciliation reads it; <see cref="_rootItemsDirty"/> is what
        /// decides whether the index is current.
        /// </summary>
        private readonly Dictionary<string, int> _rootItemIndex = new();

        /// <summary>
        /// The root canvas's band list and sub-pass split, built only when the
        /// cached items change.
        /// </summary>
        private readonly RootCanvasLayout _layout = new();

        private readonly List<string> _movedNow = new();
        private readonly List<string> _liftChanged = new();
        private readonly List<LiftedPartSprite> _liftedNodes = new();
        private readonly List<RootRunSprite> _runNodes = new();
        private bool _gimbalRepaintsRoot = true;
        /// <summary>
        /// int.MinValue is the starting value the next computed draw hash is compared against.
        /// </summary>
        private int _lastDynamicDrawHash = int.MinValue;
        private int _lastScorchVersion = int.MinValue;
        private bool _needsInitialRedraw = true;

        private readonly ScorchOverlayMesh _rootScorchShells = new();

        private readonly ScorchOverlayMesh _openDoorScorch = new();

        private readonly ScorchOverlayMesh _coveringDoorScorch = new();

        private int _decalPaintOrderGeneration = -1;

        private IReadOnlyList<DecalPainterOrder.Entry> _decalPaintOrder = System.Array.Empty<DecalPainterOrder.Entry>();

        private readonly List<(ScorchOverlayMesh Bits, ScorchOverlayMesh Shells)> _rootScorchSlices = new();

        private readonly List<(ScorchOverlayMesh Bits, ScorchOverlayMesh Shells)> _rootGuestScorchSlices = new();

        private PartImpostors.Range _impostorRange = PartImpostors.Range.All;
        private readonly Dictionary<string, PartRenderState> _warpedStates = new();
        private readonly PartRenderState _scratchRenderState = new();

        /// <summary>
        /// Polynomial mix: h becomes h*31 plus the value's hash, so order matters. For small
        /// non-negative longs the hash is the value itself: from h=0, mixing 5 then 7 gives
        /// 5*31+7=162, while 7 then 5 gives 222.
        /// </summary>
        private static void MixKey(long v, ref KeyHash a) => a.h = a.h * 31 + v.GetHashCode();

        private static void MixKeyFlag(bool v, ref KeyHash a) => MixKey(v ? 1 : 0, ref a);

        /// <summary>
        /// Rounds v*scale to a long before mixing, with scale defaulting to 1000. 1.2346 becomes
        /// 1234.6 and rounds to 1235. Math.Round sends midpoints to the even neighbour, so 1234.5
        /// becomes 1234, and values closer together than 1/scale can hash the same.
        /// </summary>
        private static void MixKeyScaled(double v, [Optional, DefaultParameterValue(1000.0)] double scale, ref KeyHash a)
            => MixKey((long)System.Math.Round(v * scale), ref a);

        /// <summary>
        /// Mixes each character code in order; a null string throws on v.Length.
        /// </summary>
        private static void MixKeyText(string v, ref KeyHash a)
        {
            for (int k = 0; k < v.Length; k++)
                MixKey(v[k], ref a);
        }

        /// <summary>
        /// Same mixing as MixKey but into a DrawHash, so a key value can't be folded into a draw
        /// hash by mistake.
        /// </summary>
        private static void MixDraw(long v, ref DrawHash a) => a.h = a.h * 31 + v.GetHashCode();

        private static void MixDrawFlag(bool v, ref DrawHash a) => MixDraw(v ? 1 : 0, ref a);

        private static void MixDrawScaled(double v, [Optional, DefaultParameterValue(1000.0)] double scale, ref DrawHash a)
            => MixDraw((long)System.Math.Round(v * scale), ref a);

        private static void MixDrawText(string v, ref DrawHash a)
        {
            for (int k = 0; k < v.Length; k++)
                MixDraw(v[k], ref a);
        }

        /// <summary>
        /// Per id, the resolved part definition plus skin, marking, surface style, optional tint,
        /// player layer, mirroring and opacity.
        /// </summary>
        private readonly System.Collections.Generic.Dictionary<string, (GarleZa.Core.Rocket.Parts.PartDef Def, string SkinId, string MarkingStyleId, string SurfaceStyleId, int? TintRgb, int PlayerLayer, bool Mirrored, float Opacity)> _sleeveSepCatalog = new System.Collections.Generic.Dictionary<string, (GarleZa.Core.Rocket.Parts.PartDef, string, string, string, int?, int, bool, float)>();


        /// <summary>
        /// Bands are half-open: with min 2 and max 5, bands 2, 3 and 4 are kept and 5 is dropped.
        /// The player layer filter applies only when playerLayer has a value. Sealed contents, open
        /// cargo walls and parts drawn by a piston sprite are always skipped.
        /// </summary>
        private void enqueueGroupParts(int min, int max, int? playerLayer, ref ChainGroupPaintContext a)
        {
            foreach (DecalPainterOrder.Entry entry in a.group.PaintOrder)
            {
                GarleZa.Core.Rocket.Blueprint.GridPart part = entry.Part;
                var def = GarleZa.Core.Rocket.Parts.PartCatalog.Resolve(part);
                if (def == null)
                    continue;
                int band = GarleZa.Core.Rocket.Blueprint.PartRenderOrder.BandOf(def, part);
                if (band < min || band >= max)
                    continue;
                if (playerLayer is int layer
                    && GarleZa.Core.Rocket.Blueprint.PartRenderOrder.PlayerLayerOf(part) != layer)
                    continue;
                if (IsSealedContents(a.bp, part.InstanceId))
                    continue;
                if (IsOpenCargoWall(part))
                    continue;
                if (PaintsInPistonSprite(part))
                    continue;
                // TryGetValue writes the default when the key is missing, so for a fairing the
                // second lookup replaces any tank taper, even with a default when no fairing taper
                // exists.
                a.tankTapers.TryGetValue(part.InstanceId, out var taper);
                if (def.Category == GarleZa.Core.Rocket.Parts.PartCategory.Fairing)
                    a.fairingTapers.TryGetValue(part.InstanceId, out taper);
                // Entries with a decal become Decal items and are never lifted; GimbalOnly holds
                // only when the part's candidate motion is exactly Gimbal.
                a.items.Add(new RootItem
                {
                    Op = entry.Decal == null ? RootOp.Part : RootOp.Decal,
                    Part = part,
                    Def = def,
                    Decal = entry.Decal,
                    Taper = taper,
                    LiftWanted = entry.Decal == null && IsLifted(part.InstanceId),
                    GimbalOnly = _candidateMotion.TryGetValue(part.InstanceId, out var m)
                        && m == LiftMotion.Gimbal,
                });
            }
        }

        /// <summary>
        /// Adds one Scorch item for the whole band range; here lifting follows _scorchLifted alone,
        /// not a context lift flag.
        /// </summary>
        private void enqueueScorch(ScorchOverlayMesh mesh, int min, int max, [Optional] int? layer, ref ChainGroupPaintContext a)
        {
            a.items.Add(new RootItem
            {
                Op = RootOp.Scorch,
                LiftWanted = _scorchLifted,
                Mesh = mesh, MinBand = min, MaxBand = max,
                PlayerLayer = layer,
            });
        }

        /// <summary>
        /// The pistons flag must match PaintsInRootPistonPass, which splits parts between the
        /// piston pass and the normal passes. The guest test runs only in normal passes, so guest
        /// and non-guest passes split the rest. Parts already painted by a chain group are skipped
        /// first.
        /// </summary>
        private void enqueueParts(int minLayer, int maxLayerExclusive, [Optional, DefaultParameterValue(false)] bool guests, [Optional] int? playerLayer, [Optional, DefaultParameterValue(false)] bool pistons, ref RootPaintContext a)
        {
            for (int k = 0; k < a.entries.Count; k++)
            {
                var entry = a.entries[k];
                var part = entry.Part;
                if (_groupedPartIds.Contains(part.InstanceId))
                    continue;
                var def = GarleZa.Core.Rocket.Parts.PartCatalog.Resolve(part);
                if (def == null)
                    continue;
                int band = GarleZa.Core.Rocket.Blueprint.PartRenderOrder.BandOf(def, part);
                if (band < minLayer || band >= maxLayerExclusive)
                    continue;
                if (playerLayer is int layer
                    && GarleZa.Core.Rocket.Blueprint.PartRenderOrder.PlayerLayerOf(part) != layer)
                    continue;
                if (GarleZa.Core.Rocket.Blueprint.PartRenderOrder.PaintsInRootPistonPass(def, part) != pistons)
                    continue;
                if (!pistons && IsOpenBayGuest(a.bp, part.InstanceId) != guests)
                    continue;
                if (IsSealedContents(a.bp, part.InstanceId))
                    continue;
                if (IsOpenCargoWall(part))
                    continue;
                if (PaintsInPistonSprite(part))
                    continue;
                var decal = entry.Decal;
                // Decal items carry no taper and never ask to be lifted.
                if (decal != null)
                    a.items.Add(new RootItem { Op = RootOp.Decal, Part = part, Def = def, Decal = decal });
                else
                {
                    a.tankTapers.TryGetValue(part.InstanceId, out var taper);
                    if (def.Category == GarleZa.Core.Rocket.Parts.PartCategory.Fairing)
                        a.fairingTapers.TryGetValue(part.InstanceId, out taper);
                    a.items.Add(new RootItem
                    {
                        Op = RootOp.Part, Part = part, Def = def, Taper = taper,
                        LiftWanted = a.lift && IsLifted(part.InstanceId),
                        GimbalOnly = _candidateMotion.TryGetValue(part.InstanceId, out var m)
                            && m == LiftMotion.Gimbal,
                    });
                }
            }
        }

        /// <summary>
        /// Unlike the group overload, lifting here needs both a.lift and _scorchLifted; the guest
        /// flag and the optional doorsCovering value ride along on the item.
        /// </summary>
        private void enqueueScorch(ScorchOverlayMesh mesh, int minLayer, int maxLayerExclusive, [Optional, DefaultParameterValue(false)] bool guests, [Optional] bool? doorsCovering, [Optional] int? playerLayer, ref RootPaintContext a)
        {
            a.items.Add(new RootItem
            {
                Op = RootOp.Scorch, LiftWanted = a.lift && _scorchLifted,
                Mesh = mesh, MinBand = minLayer, MaxBand = maxLayerExclusive, Guests = guests, DoorsCovering = doorsCovering,
                PlayerLayer = playerLayer,
            });
        }

        private sealed partial class ChainGroupSprite : Node2D
        {
            /// <summary>
            /// Must be set before Godot calls _Draw, or _Draw throws NullReferenceException.
            /// </summary>
            public RocketSprite Host;
            public string AnchorPartId = "";
            public int Slice = -1;
            public readonly List<GridPart> Parts = new();
            public readonly List<DecalPainterOrder.Entry> PaintOrder = new();
            public readonly List<(ScorchOverlayMesh Bits, ScorchOverlayMesh Shells)> ScorchSlices = new();
            public readonly ScorchOverlayMesh ScorchShells = new();
            public bool DrawsShells;

            /// <summary>
            /// Grows the list on demand with fresh mesh pairs until index k exists. On an empty
            /// list, k=2 adds three pairs and returns the third. A negative k throws.
            /// </summary>
            public (ScorchOverlayMesh Bits, ScorchOverlayMesh Shells) ScorchSlice(int k)
            {
                while (ScorchSlices.Count <= k)
                    ScorchSlices.Add((new ScorchOverlayMesh(), new ScorchOverlayMesh()));
                return ScorchSlices[k];
            }

            /// <summary>
            /// Painting is done by the host, which receives this node as the partition key.
            /// </summary>
            public override void _Draw()
            {
                Host.DrawPaintPartition(this);
            }
        }

        private sealed partial class RootSliceSprite : Node2D
        {
            public RocketSprite Host;
            /// <summary>
            /// Index of the root slice this node paints; the host reads it through the node passed
            /// to DrawPaintPartition.
            /// </summary>
            public int Slice;

            public override void _Draw()
            {
                Host.DrawPaintPartition(this);
            }
        }

        private sealed partial class EngineFlashSprite : Node2D
        {
            public RocketSprite Host;
            public bool Enabled;
            public double Remaining;
            public bool Guided;
            public double PulseElapsed;
            public bool Painted;
            /// <summary>
            /// The blueprint, pose snapshot, band range and layer of the last paint.
            /// </summary>
            public (GridBlueprint Bp, VesselPoseSnapshot Snap, int Min, int Max, int Layer) PaintedKey;
            /// <summary>
            /// Predicates the host can use to pick which parts and separators the flash covers.
            /// </summary>
            public System.Func<GridPart, bool> IncludesPart;
            public System.Predicate<string> IncludesSeparator;

            /// <summary>
            /// The flash is drawn by the host's DrawEngineFlash using this node's fields.
            /// </summary>
            public override void _Draw()
            {
                Host.DrawEngineFlash(this);
            }
        }
    }
}
