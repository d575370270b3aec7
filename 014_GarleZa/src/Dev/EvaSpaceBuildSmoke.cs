/*
 * Headless smoke scenarios for the EVA BUILD workspace, run against the flight scene's controller
 * while an astronaut is the active vessel. Each public Run method resets Finished and Passed,
 * requires a headless display and a non-empty RF_DATA_ROOT, places the suit, then steps real
 * frames and asserts on controller state. A failed check throws, the catch prints an error tagged
 * FAIL, and the finally block unpauses the tree and sets Finished. Private controller fields and
 * methods are reached through the Read and Call reflection helpers, so renaming them breaks these
 * scenarios at runtime rather than at compile time.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using Godot;
using GarleZa.Core.Bodies;
using GarleZa.Core.Maths;
using GarleZa.Core.Rocket.Blueprint;
using GarleZa.Core.Sim;
using GarleZa.Engine;
using GarleZa.Persistence;
using GarleZa.UI;
namespace GarleZa.Dev {
[Godot.ScriptPathAttribute("res://scripts/dev/EvaSpaceBuildSmoke.cs")]
public partial class EvaSpaceBuildSmoke:Godot.Node {
/// <summary>
/// Only instance non-public members match, so Read and Call cannot see static or public members.
/// </summary>
const BindingFlags Private=BindingFlags.Instance|BindingFlags.NonPublic;
/// <summary>
/// Set true in every run's finally, even after a failure, so a driver can poll it and then read
/// Passed.
/// </summary>
public bool Finished{get;private set;}
public bool Passed{get;private set;}
/// <summary>
/// Throwing instead of returning means the first failed condition aborts the whole run into its
/// catch block.
/// </summary>
static void Check(bool condition,string message){if(!condition)throw new InvalidOperationException(message);}
/// <summary>
/// Awaits one ProcessFrame signal per count, so the controller's per-frame updates run between
/// steps.
/// </summary>
async Task Frames(int count){for(int i=0;i<count;i++)await ToSignal(GetTree(),SceneTree.SignalName.ProcessFrame);}
/// <summary>
/// An unknown field name gives a null FieldInfo and a wrong type argument fails the cast; both
/// exceptions land in the run's catch.
/// </summary>
static T Read<T>(object owner,string name)=>(T)owner.GetType().GetField(name,Private).GetValue(owner);
/// <summary>
/// Selects a method by name and argument count only, so Single throws if there is no match or if
/// two overloads share that arity.
/// </summary>
static object Call(object owner,string name,params object[] args) =>owner.GetType().GetMethods(Private).Single(m=>m.Name==name&&m.GetParameters().Length==args.Length).Invoke(owner,args);
/// <summary>
/// Takes the suit's scene position relative to the precise world origin, maps it through the world
/// root's canvas transform into screen pixels, and returns its distance from the viewport centre;
/// follow checks require under 2 px.
/// </summary>
float SuitScreenOffset(FlightSceneController flight,Vessel suit){var origin=Read<PreciseVec2>(flight,"_worldOriginPrecise");Vec2D precise=(PreciseVec2)Call(flight,"VesselScenePositionP",suit)-origin;var world=new Vector2((float)precise.X,(float)precise.Y);return((Transform2D)Read<Node2D>(flight,"_worldRoot").GetGlobalTransformWithCanvas()*world).DistanceTo(GetViewport().GetVisibleRect().Size*0.5f);}
public async void RunLongFallProjection() {
 Finished=Passed=false;
 try {
  // Runs only headless with a scratch data root, because the scenario removes vessels and rewrites
  // the suit's state.
  Check(DisplayServer.GetName()=="headless"&&OS.GetEnvironment("RF_DATA_ROOT")!="","Scratch headless only.");
  var flight=((FlightScene)GetTree().CurrentScene).Controller;var world=flight.DevSession.World;var suit=world.ActiveVessel;
  Check(suit.Kind==VesselKind.Astronaut,"Fixture needs an active astronaut.");
  flight.DevRemoveOtherVessels();var body=suit.PrimaryBody;
  // Starts 2,000 km above the surface with a large downward speed, so the frames before the draft
  // opens carry real fall history.
  suit.State.Position=new Vec2D(0,-(body.Radius+2_000_000));suit.State.Velocity=new Vec2D(200,-6000);suit.Rails=null;suit.Sleeping=false;suit.State.Astronaut.Clipped=true;
  await Frames(6);flight.DevOpenEvaDraft();
  flight.DevSetEvaDraft(new GridBlueprint{Name="Retained long-fall draft",Parts=new[]{new GridPart{InstanceId="kept-long-fall",CatalogId="concrete_block",WidthMetres=.4,HeightMetres=.4}}});
  flight.DevSetEffectiveZoom(4.37);
  // Encoded snapshot of the draft, compared after every sample to prove camera work never edits
  // it.
  string original=BlueprintCodec.Encode(flight.DevEvaDraftBlueprint);
  // Outward is straight up rotated by 0.63 rad; Atan2 turns it back into the azimuth used for the
  // contact radius, and the extra half suit height puts the suit's centre on the surface.
  double start=world.SimTime;Vec2D outward=new Vec2D(0,-1).Rotated(.63);
  double height=body.ContactRadiusAt(Math.Atan2(outward.Y,outward.X))+suit.Height*.5;
  // Each case jumps SimTime forward by the elapsed seconds and rests the suit before
  // RememberEvaSuitMotion records its motion, so longer fall histories are tested against the same
  // landing pose.
  foreach(int elapsed in new[]{5,120,600,1_800,3_600}){
    world.SimTime=start+elapsed;
    suit.State.Position=outward*height;suit.State.Velocity=Vec2D.Zero;suit.State.Angle=.63;
    suit.Rails=null;suit.Sleeping=true;Call(flight,"RememberEvaSuitMotion",suit);
    await Frames(5);
    for(int sample=0;sample<10;sample++){
      // A 0.3 mm nudge each frame makes the camera and grid update while the suit is almost still.
      suit.State.MoveBy(new Vec2D(.0003,0));await Frames(1);
      Check(flight.DevEvaWorkspaceOpen,"Elapsed fall history closed the workspace.");
      var builder=Read<BuilderScene>(flight,"_evaWorkspace");var grid=(CanvasItem)builder.EmbeddedGridRect;var material=(ShaderMaterial)grid.Material;
      Vector2 pan=material.GetShaderParameter("pan_cells").AsVector2();Vector3 clip=material.GetShaderParameter("clip_circle").AsVector3();
      Vector2 size=material.GetShaderParameter("canvas_size").AsVector2();double pxPerCell=material.GetShaderParameter("px_per_cell").AsDouble();
      // Rebuilds the clip circle's centre in the grid rect's local pixels from the shader
      // parameters; y is subtracted because cells grow upward and pixels downward. Example: a
      // width of 800, clip.X - pan.X = 2 and 10 px per cell give x = 400 + 20 = 420.
      Vector2 local=new Vector2((float)(size.X*.5+(clip.X-pan.X)*pxPerCell),(float)(size.Y*.5-(clip.Y-pan.Y)*pxPerCell));
      Transform2D rectTransform=grid.GetGlobalTransformWithCanvas();Vector2 gridScreen=rectTransform*local;
      Transform2D worldTransform=Read<Node2D>(flight,"_worldRoot").GetGlobalTransformWithCanvas();
      Vec2D precise=suit.State.PrecisePosition-Read<PreciseVec2>(flight,"_worldOriginPrecise");
      Vector2 suitScreen=worldTransform*new Vector2((float)precise.X,(float)precise.Y);
      // Grid radius is clip.Z cells times pixels per cell times the rect's x scale; the suit side
      // uses 40 world units times the world root's scale, and the two must agree within 0.05 px.
      double gridScreenRadius=clip.Z*pxPerCell*rectTransform.X.Length();
      double suitScreenRadius=40*worldTransform.X.Length();
      float centerError=gridScreen.DistanceTo(suitScreen);double radiusError=Math.Abs(gridScreenRadius-suitScreenRadius);
      Check(centerError<.2&&radiusError<.05,$"Long-fall grid shook at {elapsed}s: centre error {centerError:F3}px, radius error {radiusError:F3}px.");
      // A pointer 1.5 reach radii to the right must be pulled back onto the reach circle, within
      // 0.2 px.
      Vector2 farPointer=suitScreen+Vector2.Right*(float)(suitScreenRadius*1.5);
      Vector2 reached=(Vector2)Call(builder.Controller,"ReachBoundedPaletteAnchor",farPointer);
      Check(Math.Abs(reached.DistanceTo(suitScreen)-suitScreenRadius)<.2,"Long-fall palette inverse lost the reach boundary.");
      Check(BlueprintCodec.Encode(flight.DevEvaDraftBlueprint)==original,"Camera stabilization rewrote the authored draft.");
    }
    GD.Print("EVA_LONG_FALL_PROJECTION_CASE_PASS seconds=",elapsed);
  }
  flight.DevCancelEvaDraft();Passed=true;GD.Print("EVA_LONG_FALL_PROJECTION_PASS");
 } catch(Exception e){GD.PushError("EVA_LONG_FALL_PROJECTION_FAIL "+e);} finally{GetTree().Paused=false;Finished=true;}
}
/// <summary>
/// Falls from 50 km, lands the suit on solid ground, and checks that the old draft stays put while
/// a fresh placement starts at rest.
/// </summary>
public async void RunLandingGrid() {
 Finished=Passed=false;
 try {
  Check(DisplayServer.GetName()=="headless"&&OS.GetEnvironment("RF_DATA_ROOT")!="","Scratch headless only.");
  var flight=((FlightScene)GetTree().CurrentScene).Controller;var world=flight.DevSession.World;
  var suit=world.ActiveVessel;
  Check(suit.Kind==VesselKind.Astronaut,"Fixture needs an active astronaut.");
  flight.DevRemoveOtherVessels();
  suit.State.Position=new Vec2D(0,-(suit.PrimaryBody.Radius+50_000));
  suit.State.Velocity=new Vec2D(120,1000);
  suit.Rails=null;suit.Sleeping=false;suit.State.Astronaut.Clipped=true;
  await Frames(6);flight.DevOpenEvaDraft();
  flight.DevSetEvaDraft(new GridBlueprint{Name="Falling draft",Parts=new[]{new GridPart{InstanceId="old-falling",CatalogId="concrete_block",WidthMetres=.4,HeightMetres=.4}}});
  string original=BlueprintCodec.Encode(flight.DevEvaDraftBlueprint);
  var body=suit.PrimaryBody;double landingAzimuth=-Math.PI*.5;
  // Tests 128 evenly spaced azimuths and keeps the first with no water or with surface more than
  // 10 above sea level; if none qualify it stays at -π/2.
  for(int candidate=0;candidate<128;candidate++){
    double azimuth=candidate*Math.PI*2/128;
    if(body.Water==null||body.SurfaceRadiusAt(azimuth)>body.Radius+body.Water.SeaLevel+10){landingAzimuth=azimuth;break;}
  }
  Vec2D surfaceNormal=new Vec2D(Math.Cos(landingAzimuth),Math.Sin(landingAzimuth));
  suit.State.Angle=EvaResolver.AngleWithNoseAlong(surfaceNormal);
  // Searches from 10 above the body's highest contact radius, so the support found is the topmost
  // surface at that azimuth.
  double supportRadius=SurfaceContactResolver.SupportRadiusAt(
    world,suit,landingAzimuth,body.MaxContactRadius+10);
  suit.State.Position=surfaceNormal*(
    supportRadius+SurfaceContactResolver.EffectiveContactHalfHeight(suit));
  suit.State.Velocity=Vec2D.Zero;suit.Rails=null;suit.Sleeping=true;
  suit.State.Astronaut.GroundedThisTick=true;
  Check(AstronautLocomotionResolver.IsWalkingOnGround(world,suit),
    "Landing fixture needs solid support, not ocean surface.");
  // The origin is read before and after SyncEvaDraft; a shift of 1 mm or more means settling moved
  // parts already placed.
  Call(flight,"RememberEvaSuitMotion",suit);Vec2D beforeTransition=flight.DevEvaDraftWorldOrigin;
  Call(flight,"SyncEvaDraft");Vec2D afterTransition=flight.DevEvaDraftWorldOrigin;
  Check((afterTransition-beforeTransition).Length<1e-3,"Settling jumped existing pending pieces.");
  // After 90 frames the grid origin must stay within 1e-5 of the settled value.
  await Frames(90);
  Check((flight.DevEvaDraftWorldOrigin-afterTransition).Length<1e-5,"World grid keeps coasting after the astronaut lands.");
  Check(BlueprintCodec.Encode(flight.DevEvaDraftBlueprint)==original,"Landing rewrote the pending blueprint.");

  // The old part stayed at its falling-frame position, so checking the batch must fail with
  // OutOfReach rather than some other refusal.
  var operations=(IReadOnlyList<EvaDraftConstruction.BatchOperation>)Call(flight,"EvaWorkspaceOperations",flight.DevEvaDraftBlueprint,suit);
  Check(EvaDraftConstruction.CheckBatch(world,suit,operations)==EvaBuildRefusal.OutOfReach,
    "An escaped pending part did not report its actual reach failure.");
  // A point 4 along and -2 across the suit's axes is moved into draft-local coordinates: subtract
  // the draft origin, then undo the draft angle. Its y is negated when stored as OffsetYMetres.
  Vec2D groundPoint=suit.State.Position+new Vec2D(4,-2).Rotated(suit.State.Angle);
  Vec2D relativePoint=groundPoint-flight.DevEvaDraftWorldOrigin;
  Vec2D localOffset=relativePoint.Rotated(-flight.DevEvaDraftWorldAngle);
  var fresh=new GridBlueprint{Name="Ground placement",Parts=new[]{new GridPart{
    InstanceId="ground-fresh",CatalogId="concrete_block",WidthMetres=.4,HeightMetres=.4,
    Precise=true,OffsetXMetres=localOffset.X,OffsetYMetres=-localOffset.Y}}};
  flight.DevSetEvaDraft(fresh);
  operations=(IReadOnlyList<EvaDraftConstruction.BatchOperation>)Call(flight,"EvaWorkspaceOperations",flight.DevEvaDraftBlueprint,suit);
  Check(operations.Count==1&&operations[0].RelativeVelocity.Length<1e-9,
    "Fresh ground placement retained the old flight speed.");
  var batch=EvaDraftConstruction.CommitBatch(world,suit,operations);
  Check(batch.Refusal==EvaBuildRefusal.None,"Cannot build after landing: "+batch.Refusal);
  // Every vessel the commit creates must be at rest, not moving with the earlier fall velocity.
  Check(batch.VesselIds.All(id=>world.ById(id).State.Velocity.Length<1e-9),
    "A new ground piece inherited the falling frame's velocity.");
  flight.DevCancelEvaDraft();
  Passed=true;GD.Print("EVA_LANDING_GRID_PASS");
 } catch(Exception e){GD.PushError("EVA_LANDING_GRID_FAIL "+e);} finally{GetTree().Paused=false;Finished=true;}
}
/// <summary>
/// A speed of 0 selects a 6900 horizontal velocity; any other value is a vertical speed with a 200
/// sideways drift.
/// </summary>
public async void RunFollowCamera(double altitude,double speed) {
 Finished=Passed=false;
 try {
  Check(DisplayServer.GetName()=="headless"&&OS.GetEnvironment("RF_DATA_ROOT")!="","Scratch headless only.");
  var flight=((FlightScene)GetTree().CurrentScene).Controller;var world=flight.DevSession.World;
  var suit=world.ActiveVessel;
  Check(suit.Kind==VesselKind.Astronaut,"Fixture needs an active astronaut.");
  flight.DevRemoveOtherVessels();
  suit.State.Position=new Vec2D(0,-(suit.PrimaryBody.Radius+altitude));
  suit.State.Velocity=speed==0?new Vec2D(6900,0):new Vec2D(200,speed);
  suit.Rails=null;suit.Sleeping=false;suit.State.Astronaut.Clipped=true;
  // Free camera is turned on before BUILD opens, so the next check can prove that opening drops
  // it.
  await Frames(6);flight.DevSetEffectiveZoom(200);flight.DevFreeCamera(true,50,-30);
  Check(flight.FreeCameraActive,"Pre-opening free camera setup failed.");
  flight.DevOpenEvaDraft();
  // Entering BUILD is an explicit opt-in to MY CRAFT's behaviour, not a leftover
  // from the last deliberate free-camera inspection.
  Check(!flight.FreeCameraActive,"BUILD opened in free camera instead of following the astronaut.");
  Check((bool)Call(flight,"CanDragPanCamera"),"Close zoom disabled the pan handoff.");
  for(int i=0;i<45;i++) {
    await Frames(1);
    Check(flight.DevEvaWorkspaceOpen&&!flight.FreeCameraActive,"Normal falling/motion left follow mode.");
    Check(SuitScreenOffset(flight,suit)<2f,"Astronaut drifted away from the screen center.");
  }
  // A zero pan delta must not hand the camera over to free mode.
  Call(flight,"PanCameraByScreenDelta",Vector2.Zero);
  Check(!flight.FreeCameraActive,"A stationary pointer enabled free camera.");
  Call(flight,"ZoomCameraBy",1.05f,new Vector2(40,100));await Frames(3);
  Check(!flight.FreeCameraActive&&SuitScreenOffset(flight,suit)<2f,"Zoom moved the following view off the astronaut.");
  var origin=Read<PreciseVec2>(flight,"_worldOriginPrecise");Vector2 delta=new Vector2(80,-20);
  var camera=Read<Camera2D>(flight,"_camera");
  // The expected origin shift is FreeCamera.Pan applied from zero with the current rotation and
  // zoom, so the first drag delta must be applied in full at handoff.
  var expected=FreeCamera.Pan(Vec2D.Zero,new Vec2D(delta.X,delta.Y),camera.Rotation,Read<double>(flight,"_effectiveZoom"));
  Call(flight,"PanCameraByScreenDelta",delta);
  Vec2D actual=Read<PreciseVec2>(flight,"_worldOriginPrecise")-origin;
  Check(flight.FreeCameraActive&&(actual-expected).Length<1e-6,"Pan handoff jumped or lost its first delta.");
  await Frames(4);
  Check(flight.FreeCameraActive,"Free camera did not remain active after panning.");
  // Toggling starts the return to follow mode; 180 frames give the return time to finish.
  flight.ToggleFreeCamera();
  await Frames(180);
  Check(flight.DevEvaWorkspaceOpen&&!flight.FreeCameraActive&&SuitScreenOffset(flight,suit)<2f,
    "MY CRAFT did not restore follow mode while keeping BUILD open.");
  // Verify the live canvas and sidebar controls, including touch input handoff.
  var builder=Read<BuilderScene>(flight,"_evaWorkspace");
  Vector2 canvasPoint=builder.EmbeddedCanvasFreeGlobalRect.GetCenter();
  // The touch index stays the same so all events form one gesture; a 5 px drag stays within tap
  // slop and the later 80 px drag must release follow mode.
  flight.UnhandledInput(new InputEventScreenTouch{Index=53,Position=canvasPoint,Pressed=true});
  flight.UnhandledInput(new InputEventScreenDrag{Index=53,Position=canvasPoint+new Vector2(5,0),
    Relative=new Vector2(5,0)});
  Check(!flight.FreeCameraActive,"Touch tap slop enabled free camera.");
  flight.UnhandledInput(new InputEventScreenDrag{Index=53,Position=canvasPoint+new Vector2(80,0),
    Relative=new Vector2(75,0)});
  Check(flight.FreeCameraActive,"Touch pan did not release the following camera.");
  flight.UnhandledInput(new InputEventScreenTouch{Index=53,Position=canvasPoint+new Vector2(80,0),
    Pressed=false});
  await Frames(4);
  var button=Read<FindCraftHud>(flight,"_freeCamReturnHud");
  // The MY CRAFT button must be visible and lie wholly inside the canvas area not covered by the
  // palette.
  Check(button.IsVisibleInTree()&&button.ButtonGlobalRect is Rect2 buttonRect&&
    builder.EmbeddedCanvasFreeGlobalRect.Encloses(buttonRect),"MY CRAFT was hidden or covered by the EVA palette.");
  Check(button.HintAction=="free_camera","MY CRAFT advertised a shortcut taken by the builder.");
  // Panning right after toggling must cancel the return glide; IsActive is read by reflection from
  // the private return object.
  flight.ToggleFreeCamera();Call(flight,"PanCameraByScreenDelta",new Vector2(15,0));
  Check(flight.FreeCameraActive,"Pan during MY CRAFT return failed.");
  var freeReturn=Read<object>(flight,"_freeCamReturn");
  Check(!(bool)freeReturn.GetType().GetProperty("IsActive")!.GetValue(freeReturn),"A return glide fought the new pan.");
  // Cancelling BUILD ends free camera, so reopening must recentre on the suit.
  flight.DevCancelEvaDraft();await Frames(60);
  // Free camera closes with BUILD. Reopening must start a fresh, following build.
  flight.DevOpenEvaDraft();await Frames(4);
  Check(!flight.FreeCameraActive&&SuitScreenOffset(flight,suit)<2f,"Reopening BUILD did not recenter and follow.");
  flight.DevCancelEvaDraft();await Frames(60);
  // Outside BUILD, a pan must leave free camera off.
  Call(flight,"PanCameraByScreenDelta",new Vector2(20,0));
  Check(!flight.FreeCameraActive,"Normal flight pan unexpectedly enabled free camera.");
  Passed=true;GD.Print("EVA_FOLLOW_CAMERA_PASS altitude=",altitude," speed=",speed);
 } catch(Exception e){GD.PushError("EVA_FOLLOW_CAMERA_FAIL "+e);} finally{GetTree().Paused=false;Finished=true;}
}
/// <summary>
/// Runs five Earth trajectories, from hyperbolic passes to suborbital flight, checking that BUILD
/// opens, stays open while time advances, follows the suit, and closes after a teleport.
/// </summary>
public async void Run() {
 Finished=Passed=false;
 try {
  Check(DisplayServer.GetName()=="headless"&&OS.GetEnvironment("RF_DATA_ROOT")!="","Scratch headless only.");
  var flight=((FlightScene)GetTree().CurrentScene).Controller;var world=flight.DevSession.World;
  // Unlimited resources keep the fast-flight confirmation from being refused for cost.
  world.UnlimitedResources=true;
  var suit=world.ActiveVessel;
  Check(suit.Kind==VesselKind.Astronaut,"Fixture needs an active astronaut.");
  flight.DevRemoveOtherVessels();var earth=world.SolarSystem.Earth;suit.PrimaryBody=earth;suit.State.RcsEnabled=false;suit.State.Astronaut.Clipped=true;
  var samples=new (string Label,double Altitude,Vec2D Velocity)[]{
    ("outbound ground-crossing hyperbola",127_000_000,new Vec2D(100,-44_289.8)),
    ("inbound ground-crossing hyperbola",127_000_000,new Vec2D(100,44_289.8)),
    ("radial escape",127_000_000,new Vec2D(0,-44_289.8)),
    ("circular orbit",2_000_000,new Vec2D(6900,0)),
    ("airborne suborbital",250_000,new Vec2D(500,-100))};
  foreach(var sample in samples) {
    suit.State.Position=new Vec2D(0,-(earth.Radius+sample.Altitude));suit.State.Velocity=sample.Velocity;
    suit.Rails=null;suit.Sleeping=false;await Frames(6);
    flight.DevOpenEvaDraft();Check(flight.DevEvaWorkspaceOpen,sample.Label+": BUILD did not open.");
    double openedAt=world.SimTime;await Frames(90);
    Check(flight.DevEvaWorkspaceOpen,sample.Label+": BUILD immediately closed itself.");
    Check(world.SimTime>openedAt,"World stopped during BUILD.");
    // The draft origin must stay within 40 of the suit, so the build frame moves with the suit
    // rather than staying fixed to the body.
    Check((flight.DevEvaDraftWorldOrigin-suit.State.Position).Length<40,sample.Label+": build frame stranded in the primary-body frame.");
    // Only the outbound hyperbola confirms a part; the other samples cancel, so each sample still
    // reopens BUILD below.
    if(sample.Label=="outbound ground-crossing hyperbola"){
      flight.DevSetEvaDraft(new GridBlueprint{Name="Fast-flight placement",Parts=new[]{new GridPart{InstanceId="fast-flight-part",CatalogId="concrete_block",WidthMetres=.4,HeightMetres=.4}}});
      flight.DevConfirmEvaDraft();
      Check(!flight.DevEvaWorkspaceOpen&&flight.DevEvaDraftError==null,"Fast-flight confirmation failed: "+flight.DevEvaDraftError);
      Vessel? added=null;
      // Other vessels were removed earlier, so any vessel that is not the suit is the part just
      // created.
      foreach(var vessel in world.Vessels) if(vessel.Id!=suit.Id) added=vessel;
      Check(added!=null,"Confirmation created no part.");
      Check((added!.State.Velocity-suit.State.Velocity).Length<.05,"New part lost the build area's flight velocity.");
      world.RemoveVessel(added);
    } else { flight.DevCancelEvaDraft();Check(!flight.DevEvaWorkspaceOpen,"Cancel failed.");}
    await Frames(60);flight.DevOpenEvaDraft();await Frames(15);
    Check(flight.DevEvaWorkspaceOpen,sample.Label+": reopen failed.");
    // A 50 km sideways jump must close the open build area within 3 frames.
    suit.State.MoveBy(new Vec2D(50_000,0));suit.Rails=null;await Frames(3);
    Check(!flight.DevEvaWorkspaceOpen,"Teleport did not close the old build area.");
    await Frames(60);GD.Print("EVA_SPACE_BUILD_CASE_PASS ",sample.Label);
  }
  Passed=true;GD.Print("EVA_SPACE_BUILD_SMOKE_PASS");
 } catch(Exception e){GD.PushError("EVA_SPACE_BUILD_SMOKE_FAIL "+e);} finally{GetTree().Paused=false;Finished=true;}
}
}
}
