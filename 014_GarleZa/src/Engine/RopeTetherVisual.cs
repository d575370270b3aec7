using System;
using System.Collections.Generic;
using Godot;
using GarleZa.Core.Maths;
using GarleZa.Core.Rocket.Parts;
using GarleZa.Core.Sim;
using GarleZa.Mods;

namespace GarleZa.Engine;

/// <summary>
/// The cables between linked attachment parts. Each cable starts at its anchor point and is given the pair's real slack and velocity, so it leaves
/// the part exactly where it is attached and sags under gravity instead of being stretched between two centres.
/// </summary>
public partial class RopeTetherVisual:Node2D
{
    /// <summary>
    /// Until a zoom source is supplied, the cable is laid out at 18 pixels per metre.
    /// </summary>
    public RopeTetherVisual() => EffectiveZoomPxPerMetre=() => 18;
    /// <summary>The session World; the visual never mutates the sim.</summary>
    public WorldState World { get; init; }
    /// <summary>Pixels per metre at the current camera zoom.</summary>
    public System.Func<double> EffectiveZoomPxPerMetre { get; init; }
    /// <summary>The scene position at which a vessel is drawn.</summary>
    public System.Func<Vessel,Godot.Vector2> ScenePositionForVessel { get; init; }=_ => Godot.Vector2.Zero;
    readonly List<Strand> _strands=new();
    /// <summary>
    /// Sized for 33 sample points with two edge vertices each; the indices cover the 32 quads
    /// between them.
    /// </summary>
    readonly Godot.Vector2[] _vertices=new Godot.Vector2[(32+1)*2];
    readonly Godot.Vector2[] _uvs=new Godot.Vector2[(32+1)*2];
    readonly int[] _indices=new int[32*6];
    // A supplied single-colour array avoids the per-draw allocation of Colors.White (while preserving opaque modulation).
    readonly Godot.Color[] _colors={Godot.Colors.White};
    int _catalogGeneration=-1;
    Godot.Texture2D _texture;
    /// <summary>
    /// These defaults hold until a cable texture is loaded and the part's dimensions replace them.
    /// </summary>
    double _ribbonWidth=.2,_repeatLength=BraidFraction;
    ulong _paintedKey;
    ulong _pendingKey;
    bool _painted;
    Godot.Transform2D _canvas;
    Godot.Rect2 _viewport;
    double _zoom;
    public override void _Ready()
    {
        TextureRepeat=CanvasItem.TextureRepeatEnum.Enabled;
        // Trilinear averages the repeated texture with its mip levels; the source PNG ships no mipmaps.
        TextureFilter=CanvasItem.TextureFilterEnum.LinearWithMipmaps;
        // Each quad is two triangles sharing the edge v+1 to v+2. For i=0 that gives 0,1,2 and
        // 1,3,2.
        for(int i=0;i<32;i++)
        {
            int vertex=i*2,index=i*6;
            _indices[index]=vertex;
            _indices[index+1]=vertex+1;
            _indices[index+2]=vertex+2;
            _indices[index+3]=vertex+1;
            _indices[index+4]=vertex+3;
            _indices[index+5]=vertex+2;
        }
    }
    /// <summary>
    /// The texture is created here in RefreshTexture, so this node releases it.
    /// </summary>
    public override void _ExitTree(){ _texture?.Dispose(); _texture=null; _catalogGeneration=-1; }
    public override void _Process(double delta)
    {
        if(!IsVisibleInTree()) return;
        RefreshTexture();
        // Walking backwards keeps RemoveAt from skipping the strand that shifts into the freed
        // slot.
        for(int i=_strands.Count-1;i>=0;i--) if(!World.RopePairs.Contains(_strands[i].Pair)) _strands.RemoveAt(i);
        // A zero or negative zoom is clamped to a tiny positive value.
        double zoom=Math.Max(EffectiveZoomPxPerMetre(),1e-9); _zoom=zoom;
        _canvas=GetGlobalTransformWithCanvas(); _viewport=GetViewportRect();
        // The key is an FNV-1a hash of everything that changes the picture. Zoom is quantised to
        // 0.01 px/m, so a redraw is queued only when the hash changes.
        ulong key=14695981039346656037UL; Mix(ref key,World.RopePairs.Count); Mix(ref key,_catalogGeneration); Mix(ref key,Math.Round(zoom*100));
        for(int i=0;i<World.RopePairs.Count;i++)
        {
            RopePair pair=World.RopePairs[i]; Strand strand=null;
            for(int j=0;j<_strands.Count;j++) if(_strands[j].Pair==pair){ strand=_strands[j]; break; }
            if(strand==null){ strand=new(pair); _strands.Add(strand); }
            // Visibility is hashed too, so a strand that is culled or revealed alone still forces
            // a redraw.
            strand.Visible=Update(strand); Mix(ref key,strand.Visible?1:0);
            if(strand.Visible)
            {
                // Positions are rounded to quarter pixels. For example, 1.3 m at 18 px/m gives
                // 1.3*18*4 = 93.6, which rounds to 94.
                Mix(ref key,Math.Round(strand.Origin.X*zoom*4)); Mix(ref key,Math.Round(strand.Origin.Y*zoom*4));
                ReadOnlySpan<Vec2D> points=strand.Shape.Points;
                for(int j=0;j<points.Length;j++){ Mix(ref key,Math.Round(points[j].X*zoom*4)); Mix(ref key,Math.Round(points[j].Y*zoom*4)); }
            }
        }
        _pendingKey=key;
        if(!_painted||key!=_paintedKey) QueueRedraw();
    }
    public override void _Draw()
    {
        // Record the key of the shape being drawn; an unchanged key avoids a redundant redraw.
        _paintedKey=_pendingKey; _painted=true;
        // The key is recorded before this return, so a missing texture does not requeue a redraw
        // every frame.
        if(_texture==null) return;
        for(int s=0;s<_strands.Count;s++)
        {
            Strand strand=_strands[s]; if(!strand.Visible) continue;
            ReadOnlySpan<Vec2D> points=strand.Shape.Points;
            double length=0;
            for(int i=0;i<points.Length;i++)
            {
                // Accumulated arc length drives the U coordinate, so the braid keeps its spacing
                // wherever the cable bends.
                if(i>0) length+=(points[i]-points[i-1]).Length;
                // Central difference in the middle of the cable and one-sided differences at the
                // two ends.
                Vec2D tangent=points[Math.Min(i+1,points.Length-1)]-points[Math.Max(i-1,0)];
                // Offsetting half the width to each side makes the ribbon _ribbonWidth wide in
                // total.
                Vec2D normal=new Vec2D(-tangent.Y,tangent.X).Normalized()*(_ribbonWidth*.5);
                _vertices[i*2]=strand.Origin+ToGodot(points[i]-normal); _vertices[i*2+1]=strand.Origin+ToGodot(points[i]+normal);
                // Repeat only along the selected braid; its source atlas row then remains one seamless segment.
                _uvs[i*2]=new((float)(length/_repeatLength),0); _uvs[i*2+1]=new((float)(length/_repeatLength),1);
            }
            RenderingServer.CanvasItemAddTriangleArray(GetCanvasItem(),_indices,_vertices,_colors,_uvs,null,null,_texture.GetRid());
        }
    }
    static Godot.Vector2 ToGodot(Vec2D v)=>new((float)v.X,(float)v.Y);
    sealed class Strand
    {
        public readonly RopePair Pair;
        public readonly RopeStrand Shape;
        public Godot.Vector2 Origin;
        public Vec2D Velocity;
        public double Time=double.NaN;
        public bool Visible;
        public Strand(RopePair pair){ Pair=pair; Shape=new(); }
    }
    bool Update(Strand strand)
    {
        RopePair pair=strand.Pair; Vessel first=World.ById(pair.VesselIdA),second=World.ById(pair.VesselIdB);
        Vec2D offsetA=default,offsetB=default;
        // The strand is hidden when a vessel is gone, the length is not positive or not finite, or
        // an anchor cannot be resolved.
        if(first==null||second==null||pair.MaxLength<=0||!double.IsFinite(pair.MaxLength)
           || !RopeConstraintResolver.TryAnchorOffset(first,pair.PartInstanceIdA,pair.AnchorLocalA,out offsetA)
           || !RopeConstraintResolver.TryAnchorOffset(second,pair.PartInstanceIdB,pair.AnchorLocalB,out offsetB))return false;
        strand.Origin=ScenePositionForVessel(first)+ToGodot(offsetA);
        Vec2D target=ReferenceFrame.PrecisePosition(second.State.PrecisePosition,second.PrimaryBody,first.PrimaryBody,World.EvalTime,World.BodyMotion)
            -first.State.PrecisePosition+offsetB-offsetA;
        if(!double.IsFinite(target.LengthSquared)||!float.IsFinite(strand.Origin.X)||!float.IsFinite(strand.Origin.Y))
            return false;
        // Use the precise span only to cull its still midpoint; the shape receives the sampled separation.
        Godot.Vector2 scenePosition=_canvas*(strand.Origin+ToGodot(target*.5)); double radius=pair.MaxLength*_zoom*.6+2;
        if(scenePosition.X+radius<_viewport.Position.X||scenePosition.X-radius>_viewport.End.X||scenePosition.Y+radius<_viewport.Position.Y||scenePosition.Y-radius>_viewport.End.Y)
        {
            // Clearing the time makes the first frame after reappearing use delta 0, with no
            // spurious acceleration.
            strand.Time=double.NaN; return false;
        }
        // A strand coming back into view restarts from a fresh shape.
        if(!strand.Visible) strand.Shape.Reset();
        Vec2D hub=first.State.Position+offsetA; Vec2D down=-hub.Normalized();
        bool interstellar=World.Galaxy.IsInterstellar(first.Id);
        Vec2D gravity=interstellar?Vec2D.Zero:Gravity.AccelerationAtPoint(hub,first.PrimaryBody.Mu,first.PrimaryBody.Radius);
        Vec2D velocity=RopeConstraintResolver.VelocityAtOffset(first,offsetA,first.State.Velocity);
        // Delta is 0 on the first frame and never negative if sim time moves backwards.
        double delta=double.IsNaN(strand.Time)?0:Math.Max(0,World.SimTime-strand.Time);
        // Gravity minus the anchor's own acceleration, taken from the velocity change since the
        // last frame.
        Vec2D relative=delta>1e-9?gravity-(velocity-strand.Velocity)/delta:Vec2D.Zero;
        // Within 1 mm of full extension the cable is taken as taut, so no ground or hull geometry
        // is built.
        bool detectGeometry=pair.MaxLength>target.Length+1e-3;
        double solid=detectGeometry&&!interstellar?hub.Length-SurfaceContactResolver.SolidSurfaceRadiusAt(World,first,Math.Atan2(hub.Y,hub.X)):double.PositiveInfinity;
        var firstPolygons=detectGeometry?VesselCollisionGeometry.BuildWorldPolygons(first,-offsetA,first.State.Angle):null;
        // A cable tied to its own vessel reuses the first polygon set.
        var secondPolygons=detectGeometry&&!ReferenceEquals(first,second)?VesselCollisionGeometry.BuildWorldPolygons(second,target-offsetB,second.State.Angle):null;
        strand.Shape.Advance(target,pair.MaxLength,relative,down,solid,delta,firstPolygons,secondPolygons);
        // Stored for the velocity difference on the next frame.
        strand.Velocity=velocity; strand.Time=World.SimTime; return true;
    }
    const string CableArtId="rope"; const double BraidFraction=.04;
    void RefreshTexture()
    {
        // The -1 start value forces a build on the first frame. A failed load is not retried until
        // the catalog generation changes.
        if(_catalogGeneration==PartCatalog.Generation)return;
        _catalogGeneration=PartCatalog.Generation;
        _texture?.Dispose(); _texture=null;
        PartDef part=PartCatalog.AtSize(CableArtId,1,.2);
        // Resolve the art through the cable part's own visual identity so a mod overriding it wins.
        Texture2D art=PartSpriteCache.TextureFor(PartArtKey.For(part));
        if(part==null || art==null){ GD.PushWarning("Missing cable art: "+CableArtId); return; }
        using Image full=TextureReadback.ReadLevelZero(art);
        if(full is null){GD.PushWarning("Cannot read cable art: "+CableArtId);return;}
        // The strip is 4% of the image, at least 1 px, and starts at 40% of its width. A 500 px
        // image gives 20 px.
        int width=Math.Max(1,(int)Math.Round(full.GetWidth()*BraidFraction));
        using Image image=full.GetRegion(new((int)(full.GetWidth()*.4),0,width,full.GetHeight())); image.GenerateMipmaps();
        _texture=ImageTexture.CreateFromImage(image);
        // The ribbon width and braid repeat come from the cable part's dimensions.
        _ribbonWidth=part.Height; _repeatLength=part.Width*width/full.GetWidth();
    }
    /// <summary>
    /// One FNV-1a step over the raw 64-bit pattern of the double.
    /// </summary>
    static void Mix(ref ulong key,double value)=>key=(key^(ulong)BitConverter.DoubleToInt64Bits(value))*1099511628211UL;
}
