/*
 * Reconciles an EVA construction draft with the live vessel it was drawn from, validates and
 * applies edits, and matches suit-carried parts to the parts a draft needs. AgainstLive rebases a
 * draft when the vessel changed after the snapshot: untouched draft parts are carried over to
 * their live versions, and the original pair is kept if any other part, frame or dock bond
 * diverged. Pose comparisons go through frame poses into world space, so tolerances are in metres
 * and radians. ApplyEditedSwitches copies changed part switches into runtime vessel state, and
 * SplitEditedCraft breaks a craft whose parts no longer connect into separate vessels.
 * MatchTemporaryParts and the cost helpers decide which carried items stand in for wanted parts
 * and what colony stock must pay.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GarleZa.Core.Colony;
using GarleZa.Core.Maths;
using GarleZa.Core.Rocket;
using GarleZa.Core.Rocket.Assemblies;
using GarleZa.Core.Rocket.Blueprint;
using GarleZa.Core.Rocket.Parts;
namespace GarleZa.Core.Sim { public static partial class EvaDraftConstruction {
/// <summary>
/// Returns the pair unchanged when there is no live blueprint or no rebase is possible. When the
/// live layout still equals the snapshot, the draft is kept as is and only the snapshot is
/// replaced, by the live blueprint passed through WithStores.
/// </summary>
public static (GridBlueprint Snapshot, GridBlueprint Draft) AgainstLive(Vessel?live,GridBlueprint snapshot,GridBlueprint draft)
{var before=live?.Blueprint;if(before==null)return(snapshot,draft);
var view=LiveView(live!);if(SameLayout(view,snapshot))
return(WithStores(before,live!),draft);
var rebased=Rebase(snapshot,draft,view);return rebased==null?(snapshot,draft):(WithStores(before,live!),rebased);}
static GridBlueprint? Rebase(GridBlueprint snapshot,GridBlueprint draft,GridBlueprint view)
{
 // Frames and dock bonds are compared by index, so a reorder with identical content still counts
 // as a divergence and aborts the rebase.
 if(view.Parts.Count!=snapshot.Parts.Count||view.Frames.Count!=snapshot.Frames.Count||view.DockBonds.Count!=snapshot.DockBonds.Count)return null;
 for(int i=0;i<view.Frames.Count;i++){var a=view.Frames[i];var b=snapshot.Frames[i];if(a.Id!=b.Id||a.AngleDeg!=b.AngleDeg||a.OffsetXMetres!=b.OffsetXMetres||a.OffsetYMetres!=b.OffsetYMetres)return null;}for(int i=0;i<view.DockBonds.Count;i++){var a=view.DockBonds[i];var b=snapshot.DockBonds[i];if(a.A!=b.A||a.B!=b.B||a.PosedPort!=b.PosedPort||a.AngleRad!=b.AngleRad||a.OffsetX!=b.OffsetX||a.OffsetY!=b.OffsetY)return null;}
 var replacements=new Dictionary<string,GridPart>(StringComparer.Ordinal);
 // Each snapshot part must still exist live. If the draft kept it untouched, with settings
 // differing at most in rotation or free angle, the live part replaces it and brings along
 // whatever changed on the vessel. Otherwise, including when the draft deleted or moved it, the
 // live part must equal the snapshot in exact placement and in template as compared through
 // UnswitchedPart, or the draft conflicts and null is returned.
 foreach(var old in snapshot.Parts){var live=view.ByInstanceId(old.InstanceId);if(live==null)return null;
var selected=draft.ByInstanceId(old.InstanceId);if(selected!=null&&Untouched(snapshot,old,draft,selected)&&SameSettingsAtPose(old,selected))replacements.Add(old.InstanceId,live);
else if(!SamePlace(old,live)||!PartTemplateComparer.Same(UnswitchedPart(old),UnswitchedPart(live)))return null;}
 // Draft parts not in the map, including parts the draft added, stay as drafted. Name, SAS
 // calibration and spares follow the live view only where the draft left them equal to the
 // snapshot, so draft edits to them win.
 var parts=draft.Parts.Select(p=>replacements.GetValueOrDefault(p.InstanceId)??p).ToArray();return draft.With(draft.Name==snapshot.Name?view.Name:draft.Name,parts,sasCalibration:draft.SasCalibration==snapshot.SasCalibration?view.SasCalibration:draft.SasCalibration,spares:SameSpares(draft,snapshot)?view.Spares:draft.Spares);}
/// <summary>
/// True when current still equals original in name, SAS calibration, spares, element counts, exact
/// part placement and template, and frame and dock bond content by index. Decals are checked only
/// by count. currentSpares, when given, is compared in place of current.Spares, which is why the
/// reference shortcut still checks spares.
/// </summary>
static bool OriginalMatches(GridBlueprint current,GridBlueprint original,IReadOnlyList<PackedSpare>? currentSpares=null){var spares=currentSpares??current.Spares;if(ReferenceEquals(current,original)&&SameSpares(spares,current.Spares))return true;
 if(current.Name!=original.Name||current.SasCalibration!=original.SasCalibration||!SameSpares(spares,original.Spares)||current.Parts.Count!=original.Parts.Count||current.Frames.Count!=original.Frames.Count||current.DockBonds.Count!=original.DockBonds.Count||current.Decals.Count!=original.Decals.Count)return false;
 foreach(var live in original.Parts){var selected=current.ByInstanceId(live.InstanceId);if(selected==null||!SamePlace(live,selected)||!PartTemplateComparer.Same(live,selected))return false;}
 for(int i=0;i<current.Frames.Count;i++){var a=current.Frames[i];var b=original.Frames[i];if(a.Id!=b.Id||a.AngleDeg!=b.AngleDeg||a.OffsetXMetres!=b.OffsetXMetres||a.OffsetYMetres!=b.OffsetYMetres)return false;}
 for(int i=0;i<current.DockBonds.Count;i++){var a=current.DockBonds[i];var b=original.DockBonds[i];if(a.A!=b.A||a.B!=b.B||a.PosedPort!=b.PosedPort||a.AngleRad!=b.AngleRad||a.OffsetX!=b.OffsetX||a.OffsetY!=b.OffsetY)return false;}return true;}
static bool SameSpares(GridBlueprint a,GridBlueprint b)=>SameSpares(a.Spares,b.Spares);
/// <summary>
/// Compares raw grid fields exactly, with no tolerance, so the same world pose reached through
/// different grid values does not match here, unlike the pose-based overload below.
/// </summary>
static bool SamePlace(GridPart a,GridPart b)=>a.GridX==b.GridX&&a.GridY==b.GridY&&a.FrameId==b.FrameId&&a.Precise==b.Precise&&a.OffsetXMetres==b.OffsetXMetres&&a.OffsetYMetres==b.OffsetYMetres
                                             &&a.Rotation==b.Rotation&&a.Mirrored==b.Mirrored&&a.FreeAngleDeg==b.FreeAngleDeg;
/// <summary>
/// Rejects non-finite or out-of-range geometry, duplicate frame ids, and parts pointing at a frame
/// the draft lacks. Null dimensions are accepted and fall back to catalog size where they are read.
/// </summary>
static bool ValidEditGeometry(GridBlueprint draft){
 foreach(var p in draft.Parts){if(!GridBlueprint.IsSaneCell(p.GridX)||!GridBlueprint.IsSaneCell(p.GridY)||!PartPlacement.IsSaneOffset(p.OffsetXMetres)||!PartPlacement.IsSaneOffset(p.OffsetYMetres)||!double.IsFinite(p.FreeAngleDeg)||!ValidDimension(p.WidthMetres)||!ValidDimension(p.HeightMetres)||!ValidDimension(p.PresetWidthMetres)||!ValidDimension(p.PresetHeightMetres))return false;if(p.CornerOffsetsMetres!=null&&p.CornerOffsetsMetres.Any(x=>!double.IsFinite(x)||Math.Abs(x)>2e13))return false;}
 var frames=new HashSet<string>(StringComparer.Ordinal);foreach(var f in draft.Frames)if(!frames.Add(f.Id)||!double.IsFinite(f.AngleDeg)||!double.IsFinite(f.OffsetXMetres)||!double.IsFinite(f.OffsetYMetres))return false;
 return draft.Parts.All(p=>p.FrameId==null||frames.Contains(p.FrameId));}
static bool ValidDimension(double? value)=>value is null||(double.IsFinite(value.Value)&&value.Value>0&&value.Value<=2e13);
/// <summary>
/// Only parts present in both blueprints are considered, and only flags that differ between before
/// and after touch vessel state, so state behind unchanged flags is left as it is.
/// </summary>
static void ApplyEditedSwitches(WorldState? world,Vessel target,GridBlueprint before,GridBlueprint after){
 foreach(var p in after.Parts){var old=before.ByInstanceId(p.InstanceId);if(old==null)continue;
  if(old.EngineEnabled!=p.EngineEnabled){if(p.EngineEnabled)target.State.DisabledEngineIds.Remove(p.InstanceId);else target.State.DisabledEngineIds.Add(p.InstanceId);}
  // A deployable is toggled only when its flag changed and the current deployed set disagrees with
  // it. With a world the pilot toggle is used; without one the set membership and the fraction (1
  // or 0) are written directly.
  if(old.DeployedAtSpawn!=p.DeployedAtSpawn&&target.State.DeployedDeployableIds.Contains(p.InstanceId)!=p.DeployedAtSpawn){if(world!=null)PilotCommandResolver.ToggleDeployable(world,target,p.InstanceId);else{if(p.DeployedAtSpawn)target.State.DeployedDeployableIds.Add(p.InstanceId);else target.State.DeployedDeployableIds.Remove(p.InstanceId);target.State.DeployableFraction[p.InstanceId]=p.DeployedAtSpawn?1:0;}}
  if(old.CabinLightsOn!=p.CabinLightsOn){if(p.CabinLightsOn)target.State.CabinLightsOnIds.Add(p.InstanceId);else target.State.CabinLightsOnIds.Remove(p.InstanceId);}
  if(old.GeneratorOff!=p.GeneratorOff){if(p.GeneratorOff)target.State.GeneratorOffIds.Add(p.InstanceId);else target.State.GeneratorOffIds.Remove(p.InstanceId);}}}
/// <summary>
/// Copying a's rotation and free angle onto b lets parts that differ only in those two fields still
/// count as the same settings.
/// </summary>
internal static bool SameSettingsAtPose(GridPart a,GridPart b)=>ReferenceEquals(a,b)||PartTemplateComparer.Same(a,b)||
 PartTemplateComparer.Same(a,new GridPart(b){Rotation=a.Rotation,FreeAngleDeg=a.FreeAngleDeg});
/// <summary>
/// Tight position tolerance (1e-7 m) with the looser PartPoseAngleToleranceRadians for angle.
/// </summary>
internal static bool SamePlace(GridBlueprint before,GridPart a,GridBlueprint after,GridPart b)=>SamePlace(before,a,after,b,1e-7,PartPoseAngleToleranceRadians);
/// <summary>
/// The reverse balance: angle tight at 1e-7 rad, position allowed UntouchedPositionToleranceMetres.
/// </summary>
internal static bool Untouched(GridBlueprint before,GridPart a,GridBlueprint after,GridPart b)=>SamePlace(before,a,after,b,UntouchedPositionToleranceMetres,1e-7);
/// <summary>
/// Compares two parts by world pose: centres are mapped through each blueprint's frame pose, then
/// the total angle and all four corners must agree within tolerance. Unresolved catalog parts or
/// differing mirror state never match.
/// </summary>
static bool SamePlace(GridBlueprint before,GridPart a,GridBlueprint after,GridPart b,double positionTolerance,double angleTolerance)
{var ad=PartCatalog.Resolve(a);var bd=PartCatalog.Resolve(b);if(ad==null||bd==null||a.Mirrored!=b.Mirrored)return false;
 var pa=before.PoseOf(a);var pb=after.PoseOf(b);var (ax,ay)=PartPlacement.CentreMetres(ad,a);var (bx,by)=PartPlacement.CentreMetres(bd,b);var ca=pa.Apply(new Vec2D(ax,ay));var cb=pb.Apply(new Vec2D(bx,by));if(!SamePartPosePoint(ca,cb,positionTolerance))return false;
 // Total angle adds the frame angle, quarter turns from the low two bits of Rotation and the free
 // angle; Rotation 5 gives one quarter turn, π/2. The difference is wrapped to ±π so 359° against
 // -1° matches, and a NaN fails the negated check.
 double af=pa.AngleRad+(a.Rotation&3)*(Math.PI/2)+a.FreeAngleDeg*(Math.PI/180),bf=pb.AngleRad+(b.Rotation&3)*(Math.PI/2)+b.FreeAngleDeg*(Math.PI/180);if(!(Math.Abs(Angles.WrapPi(af-bf))<=angleTolerance))return false;
 double cf=Math.Cos(af),sf=Math.Sin(af),cg=Math.Cos(bf),sg=Math.Sin(bf);
 // Corners catch warps and size changes that leave centre and angle equal. Mirroring negates local
 // X before the same rotation is applied to both sides.
 for(int i=0;i<4;i++){var la=PartWarp.LocalCorner(ad,a,i);var lb=PartWarp.LocalCorner(bd,b,i);if(a.Mirrored)la=new Vec2D(-la.X,la.Y);if(b.Mirrored)lb=new Vec2D(-lb.X,lb.Y);var qa=ca+new Vec2D(la.X*cf+la.Y*sf,-la.X*sf+la.Y*cf);var qb=cb+new Vec2D(lb.X*cg+lb.Y*sg,-lb.X*sg+lb.Y*cg);if(!SamePartPosePoint(qa,qb,positionTolerance))return false;}
 return true;}
/// <summary>
/// Squared lengths are compared, which avoids a square root.
/// </summary>
static bool SamePartPosePoint(Vec2D a,Vec2D b,double tolerance)=>(a-b).LengthSquared<=tolerance*tolerance;
static IReadOnlyList<string> SplitEditedCraft(WorldState world,Vessel suit,Vessel target){var groups=StructurePartition.Partition(target.Blueprint!,VesselPartitioner.MechanicalPair);
 var vessels=new List<Vessel>{target};if(groups.Count>1){var pieces=StructureSurgery.PartitionIntoGroups(target.Structure!,groups,target.State.JointAngle).Select(piece=>piece).ToArray();
  // The group kept as target is ranked 3 if any part has crew, 2 for a command part not requiring
  // crew, 1 for one that requires crew, 0 otherwise. Equal rank goes to the larger group, and a
  // full tie keeps the earlier group.
  var names=new string[groups.Count];int controlled=0;int rank=-1;
  for(int index=0;index<groups.Count;index++){int candidateRank=0;
   // Each piece is named after its first part in blueprint order.
   foreach(var part in target.Blueprint!.Parts)if(groups[index].Contains(part.InstanceId)){names[index]??=part.InstanceId;
     if(target.State.CrewByPart.TryGetValue(part.InstanceId,out var crew)&&crew.Count>0)candidateRank=3;
     else{var command=PartCatalog.Resolve(part)?.Command;if(command!=null)candidateRank=Math.Max(candidateRank,command.RequiresCrew?1:2);}}
   if(candidateRank>rank||candidateRank==rank&&groups[index].Count>groups[controlled].Count){rank=candidateRank;controlled=index;}}
  vessels.AddRange(DockingResolver.SplitIntoPieces(world,target,pieces,controlled,names));}
 // Every resulting vessel, target included, is woken with its rest, contact and rails state
 // cleared, and its charge totals are rebuilt from the battery networks of its own blueprint.
 foreach(var vessel in vessels){vessel.Sleeping=false;vessel.RestHeld=false;vessel.SleepingOnVessel=false;vessel.SleepSupportChecked=false;vessel.TouchingSurface=false;vessel.TouchedSurfaceLastTick=false;
  vessel.RestWaveHeightMetres=double.NaN;vessel.Rails=null;vessel.ContactPersistent=true;vessel.SuspendedByWarp=false;
  double maximum=0,live=0;foreach(var network in BatteryNetworkResolver.Of(vessel.Blueprint!)){maximum+=network.MaxChargeKwh;live+=BatteryNetworkResolver.LiveChargeKwh(network,vessel.State);}
  // Contact between the suit and each split-off piece is suppressed until 0.75 s of sim time from
  // now.
  vessel.State.MaxChargeKwh=maximum;vessel.State.ChargeKwh=live;if(vessel!=target)OrbitalContactResolver.SuppressPair(world,suit.Id,vessel.Id,world.SimTime+0.75);}
 // The target's id comes first, followed by the new pieces.
 return vessels.Select(v=>v.Id).ToArray();}
static MaterialBill Minimum(MaterialBill a,MaterialBill b)=>new(Math.Min(a.Metal,b.Metal),Math.Min(a.Rare,b.Rare),Math.Min(a.Exotic,b.Exotic),Math.Min(a.Fuel,b.Fuel));
static bool SameHardwareFamily(GridPart a,GridPart b)=>a.CatalogId==b.CatalogId&&a.VariantId==b.VariantId;
/// <summary>
/// Exact means the same choice, presets and taper, width and height within 1e-8 m (falling back to
/// catalog size), total material within 1e-3 kg and every corner within 1e-8 m.
/// </summary>
static bool ExactTemporaryShape(GridPart held,GridPart wanted)
{if(PartChoice.From(held)!=PartChoice.From(wanted)||held.PresetWidthMetres!=wanted.PresetWidthMetres
  ||held.PresetHeightMetres!=wanted.PresetHeightMetres||!Equals(held.LockedTankTaper,wanted.LockedTankTaper))return false;
 var heldDef=PartCatalog.Resolve(held);if(heldDef==null)return false;var wantedDef=PartCatalog.Resolve(wanted);if(wantedDef==null)return false;
 double w=held.WidthMetres??heldDef.Width,wantedWidth=wanted.WidthMetres??wantedDef.Width;
 double h=held.HeightMetres??heldDef.Height,wantedHeight=wanted.HeightMetres??wantedDef.Height;
 if(Math.Abs(w-wantedWidth)>=1e-8||Math.Abs(h-wantedHeight)>=1e-8||Math.Abs(MaterialCost.Of(held).TotalKg-MaterialCost.Of(wanted).TotalKg)>1e-3)return false;
 for(int i=0;i<4;i++)if((PartWarp.LocalCorner(heldDef,held,i)-PartWarp.LocalCorner(wantedDef,wanted,i)).LengthSquared>1e-16)return false;return true;}
/// <summary>
/// Keeps held when the shape is exact; otherwise returns a copy of held reshaped to the wanted
/// dimensions, corners and taper, which is what gets priced when matching.
/// </summary>
static GridPart TemporaryShape(GridPart held,GridPart wanted)
=>ExactTemporaryShape(held,wanted)?held:new GridPart(held){WidthMetres=wanted.WidthMetres,HeightMetres=wanted.HeightMetres,
     PresetWidthMetres=wanted.PresetWidthMetres,PresetHeightMetres=wanted.PresetHeightMetres,CornerOffsetsMetres=wanted.CornerOffsetsMetres,LockedTankTaper=wanted.LockedTankTaper};
/// <summary>
/// Returns, for each wanted part, the bag index it draws from or -1. Stack counts are consumed as
/// parts are assigned, greedily in wanted order.
/// </summary>
internal static int[] MatchTemporaryParts(IReadOnlyList<GridPart> wanted,IReadOnlyList<InventoryItem> bag)
{var result=new int[wanted.Count];Array.Fill(result,-1);
 var available=new int[bag.Count];for(int i=0;i<bag.Count;i++)available[i]=bag[i].Count;
 // Exact geometry first: otherwise two instances of one variant can race if their orders are swapped.
 for(int w=0;w<wanted.Count;w++)for(int h=0;h<bag.Count;h++)
  if(available[h]>0&&ExactTemporaryShape(bag[h].Part,wanted[w])){result[w]=h;available[h]--;break;}
 // Fallback pass: only stacks with the same catalog id and variant whose reshaped form costs the
 // wanted total within 1e-3 kg qualify. ru totals Positive(cost − carried) and eu totals
 // Positive(carried − cost); lowest ru wins, then lowest eu, and a full tie keeps the earlier
 // stack. With stacks at (ru 0, eu 5) and (ru 0, eu 2), the second is picked.
 for(int w=0;w<wanted.Count;w++){if(result[w]>=0)continue;var cost=MaterialCost.Of(wanted[w]);int best=-1;double remaining=double.PositiveInfinity;double excess=double.PositiveInfinity;
  for(int h=0;h<bag.Count;h++){var carriedPart=bag[h].Part;if(available[h]<=0||!SameHardwareFamily(carriedPart,wanted[w])||Math.Abs(MaterialCost.Of(TemporaryShape(carriedPart,wanted[w])).TotalKg-cost.TotalKg)>1e-3)continue;
   var r=MaterialCost.Of(carriedPart);double ru=Positive(cost-r).TotalKg,eu=Positive(r-cost).TotalKg;if(!(ru>remaining)&&(ru!=remaining||!(eu>=excess))){best=h;remaining=ru;excess=eu;}}
  if(best>=0){result[w]=best;available[best]--;}}return result;}
/// <summary>
/// Non-tanks hold no fuel, and the fill fraction is clamped to 0..1, so capacity 400 with fill 1.3
/// gives 400.
/// </summary>
static double HeldFuel(GridPart held){var def=PartCatalog.Resolve(held);
 return def?.Tank==null?0:TankTaperResolver.EffectiveFuelCapacity(held,def,null)*Math.Clamp(held.TankFillFraction,0,1);}
/// <summary>
/// A tank whose resolved taper reduces its area (ratio below 1 − 1e-9) gets the insets locked into
/// its template, so the taper stays with the part apart from the vessel it was resolved on.
/// </summary>
static GridPart TemporaryTemplate(Vessel target,GridPart part)
{var template=EvaConstruction.TemplateOf(target,part);var def=PartCatalog.Resolve(part);
 return def?.Tank==null||target.Blueprint is null
     ||!TankTaperResolver.Resolve(target.Blueprint).TryGetValue(part.InstanceId,out var taper)||!(taper.AreaRatio<1-1e-9)
  ?template:new GridPart(template){LockedTankTaper=new TankTaperInsets(taper.TopLeftInset,taper.TopRightInset,taper.BottomLeftInset,taper.BottomRightInset)};}
static MaterialBill CarriedDry(GridPart carried)
{var def=PartCatalog.Resolve(carried);if(def==null)return MaterialBill.Zero;
 // A locked taper is resolved on a blueprint holding only this part, so no neighbours affect it;
 // without a locked taper the cost uses a null taper.
 TankTaper? taper=null;if(carried.LockedTankTaper!=null)TankTaperResolver.Resolve(new GridBlueprint{Name="",Parts=[carried]}).TryGetValue(carried.InstanceId,out taper);
 return MaterialCost.Of(def,carried,taper);}
/// <summary>
/// Succeeds without spending when stock payment is not required for the player or the share is
/// zero. The share comes from the unpaid cost (cost minus spent) and the budget; payment fails when
/// no colony body is near or its stocks cannot cover the share.
/// </summary>
static bool PayStockShare(WorldState world,Vessel suit,string payerKey,DraftQuote quote){var player=ColonyOwnership.PlayerOf(world,suit,payerKey);if(!ColonyStockPayment.Required(world,player))return true;
 var share=ColonyStockPayment.StockShare(Positive(quote.Cost-quote.Spent),quote.Budget);if(share.IsZero)return true;
 var body=ColonyBudget.NearBody(world,suit);return body!=null&&world.ColonyStocks.TrySpend(body.Id,player,share,world.ColonySharing,out _);}}}
