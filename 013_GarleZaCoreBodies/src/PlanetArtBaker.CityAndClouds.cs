/*
 * Procedural colour functions for a planet texture baker. They cover a city-covered surface and
 * the setup for banded cloud worlds. City colours a surface point: oceans get a reef tint, and
 * land is split into Worley-cell districts, each with its own rotated road grid that is subdivided
 * recursively into blocks. The result is layered with ice caps, clouds and limb darkening.
 * PrepareCloudy draws every cloud parameter from one seeded random stream and stores it in c.Data,
 * c.BandEdges and c.BandTone. BandBlend and CloudyProfile read that state back, so PrepareCloudy
 * must run before them.
 */
using System;

namespace GarleZa.Core.Bodies;

public static partial class PlanetArtBaker
{
    /// <summary>
    /// 3D Worley noise over the 27 cells around the point. Each cell's feature point is its corner
    /// plus three hash-derived offsets. f1 and f2 end as the nearest and second-nearest distances,
    /// and cx, cy, cz and hash belong to the nearest point. Both start at squared distance 9, a
    /// distance of 3.
    /// </summary>
    static void CityDistrict(float x,float y,float z,uint seed,out float f1,out float f2,out float cx,out float cy,out float cz,out uint hash)
    {int cx0=FastFloor(x),cy0=FastFloor(y),cz0=FastFloor(z);f1=f2=9f;cx=cy=cz=0;hash=0;for(int dz=-1;dz<=1;dz++)for(int dy=-1;dy<=1;dy++)for(int dx=-1;dx<=1;dx++)
    {uint h=Hash(cx0+dx,cy0+dy,cz0+dz,seed);float nx=cx0+dx+Unit(h);h=Next(h);float ny=cy0+dy+Unit(h);h=Next(h);float nz=cz0+dz+Unit(h);float ex=nx-x,ey=ny-y,ez=nz-z,d=ex*ex+ey*ey+ez*ez;
    // A new nearest point pushes the old nearest down to second place, so f2 always stays at or
    // above f1.
    if(d<f1){f2=f1;f1=d;cx=nx;cy=ny;cz=nz;hash=Next(h);}else if(d<f2)f2=d;}
    f1=MathF.Sqrt(f1);f2=MathF.Sqrt(f2);}

    /// <summary>
    /// Density is 0..1 around district centre q. A Gaussian core falls off with the scaled distance
    /// from q, and two noise fields and reach are added. Example: at p equal to q with both noises
    /// 0 and reach 0.5, the sum is 0.2 + 0.225 + 0.5 = 0.925.
    /// </summary>
    static float CityDensity(Context c,float px,float py,float pz,float qx,float qy,float qz,float reach)
    {var dx=(px-qx)*CityDistrictsPerRadius;var dy=(py-qy)*CityDistrictsPerRadius;var dz=(pz-qz)*CityDistrictsPerRadius;float core=MathF.Exp(-(dx*dx+dy*dy+dz*dz)*1.6f);float sprawl=Noise(px*1.7f+c.Ox(9),py*1.7f+c.Oy(9),pz*1.7f+c.Oz(9));float shantiness=Noise(px*4.6f+c.Ox(11),py*4.6f+c.Oy(11),pz*4.6f+c.Oz(11));
    return Saturate(0.2f+reach*0.45f+0.5f*core+0.55f*sprawl+0.3f*shantiness);}

    static Rgb City(Context c,float x,float y,float z)
    {var P=c.Palette;float T=c.Turbulence;float height=Continent(c,x,y,z,out var mask,out var dx,out var dz);var f=Facing(c,z);bool oceans=c.OceanLevel>0;Rgb col;
    // A submerged point blends toward a lighter reef colour within 0.07 below sea level, with wave
    // noise on top.
    if(oceans&&height<c.SeaLevel){float reef=SmoothStep(c.SeaLevel-0.07f,c.SeaLevel,height);float wave=Noise(x*9f+c.Ox(4),y*9f+c.Oy(4),z*9f+c.Oz(4));
    col=Rgb.Mix(P[0]*0.9f,P[0].Lighter(CapEdgeReachSwing).Saturated(0.9f),reef*0.8f)*(1f+CloudyMeanderAmplitude*wave);}
    else{float foot=c.Pixel/MathF.Max(f,TitanHemisphereContrast);float district=SmoothStep(0.03f,0.2f,f);
    CityDistrict(x*CityDistrictsPerRadius+c.Ox(5),y*CityDistrictsPerRadius+c.Oy(5),z*CityDistrictsPerRadius+c.Oz(5),c.SeedFor(5),out var df1,out var df2,out var pxp,out var pyp,out var pzp,out var dh);
    // Undo the offset and scale used for the Worley lookup to recover the district centre in
    // sphere space.
    var geox=(pxp-c.Ox(5))/CityDistrictsPerRadius;var geoy=(pyp-c.Oy(5))/CityDistrictsPerRadius;var geoz=(pzp-c.Oz(5))/CityDistrictsPerRadius;
    float gmag=MathF.Sqrt(geox*geox+geoy*geoy+geoz*geoz);if(gmag<0.0001f){geox=0;geoy=0;geoz=1;gmag=1;}geox/=gmag;geoy/=gmag;geoz/=gmag;float rotA=Unit(dh);
    // e1 is a tangent perpendicular to the centre direction. It is built from the Y axis unless
    // the centre lies within about 0.9 of the poles, where that cross product would vanish.
    bool upNotY=MathF.Abs(geoy)<0.9f;float ex1=upNotY?geoz:0,ey1=upNotY?0:-geoz,ez1=upNotY?-geox:geoy;float l1=MathF.Sqrt(ex1*ex1+ey1*ey1+ez1*ez1);ex1/=l1;ey1/=l1;ez1/=l1;
    // n2 completes the tangent basis. rot then turns both axes by a per-district angle, so
    // neighbouring districts get differently oriented grids.
    float n2x=geoy*ez1-geoz*ey1,n2y=geoz*ex1-geox*ez1,n2z=geox*ey1-geoy*ex1;float rot=Unit(Next(dh))*MathF.PI*0.5f;float cR=MathF.Cos(rot),sR=MathF.Sin(rot);
    float p1x=cR*ex1+sR*n2x,p1y=cR*ey1+sR*n2y,p1z=cR*ez1+sR*n2z;float p2x=-sR*ex1+cR*n2x,p2y=-sR*ey1+cR*n2y,p2z=-sR*ez1+cR*n2z;
    float yaw=Unit(Next(Next(dh)))*7f;float yaw2=Unit(Next(Next(Next(dh))))*7f;float warp=0.05f+0.25f*T;
    // Grid coordinates use 0.1 sphere units per level-0 cell, plus a per-district offset and a
    // turbulence-scaled noise warp.
    float q1x=(x*p1x+y*p1y+z*p1z)/0.1f+yaw+warp*Noise(x*6f+c.Ox(6),y*6f+c.Oy(6),z*6f+c.Oz(6));
    float q1y=(x*p2x+y*p2y+z*p2z)/0.1f+yaw2+warp*Noise(x*6f+c.Ox(7),y*6f+c.Oy(7),z*6f+c.Oz(7));
    float density=CityDensity(c,x,y,z,geox,geoy,geoz,rotA);float water=oceans?SmoothStep(c.SeaLevel+IceDeepMaximumPixel,c.SeaLevel+0.02f,height):1f;
    Rgb park=Rgb.Mix(P[1]*0.85f,new Rgb(0.2f,0.3f,0.17f),0.45f);Rgb builtUp=Rgb.Mix(P[1]*IceLayoutShare,P[2],0.1f+0.55f*density);float builtMask=SmoothStep(0.22f,0.5f,density);
    col=Rgb.Mix(park,builtUp,builtMask);col*=1f+0.06f*Noise(x*26f+c.Ox(10),y*26f+c.Oy(10),z*26f+c.Oz(10));
    float px=0,py=0,pz=0;float push=0,lava=0,sulfur=0,octaves=1f;
    // Each level splits a cell into 3x3, since octaves triples. The loop stops once cells fall
    // below CityMinimumCellPx on screen. drawn fades roads in over the 5 pixels above that limit.
    for(int level=0;level<8;level++)
    {float size=0.1f/octaves;float cell=size/foot;if(cell<CityMinimumCellPx)break;float drawn=Saturate((cell-CityMinimumCellPx)/5f)*district;
    float gu=q1x*octaves,gv=q1y*octaves;int iu=FastFloor(gu),iv=FastFloor(gv);float fu=gu-iu,fv=gv-iv;float toEdge=MathF.Min(MathF.Min(fu,1f-fu),MathF.Min(fv,1f-fv));
    // Road coverage is antialiased over about one pixel. The second factor dims roads narrower
    // than a pixel instead of letting them flicker.
    float width=level<CityRoadWidth.Length?CityRoadWidth[level]:0.1f*size;float antiAlias=foot*0.9f;float stroke=Saturate((width*0.5f-toEdge*size)/antiAlias+0.5f)*Saturate(width/(foot*1.6f)+0.15f)*drawn;
    // Level-0 roads go to px, middle levels with table widths to py (level 1 at full strength),
    // and finer levels to pz.
    if(level==0)px=MathF.Max(px,stroke);else if(level<CityRoadWidth.Length)py=MathF.Max(py,stroke*(level==1?1f:0.8f));else pz=MathF.Max(pz,stroke);
    uint cellH=Hash(iu,iv,level+31,c.SeedFor(8)^dh);
    // Map the cell centre back to a point on the sphere by removing the grid offset (not the
    // warp). Its density then decides whether the block keeps subdividing.
    float sux=(iu+0.5f)/octaves-yaw;float suy=(iv+0.5f)/octaves-yaw2;float spx=geox+(sux*p1x+suy*p2x)*0.1f;float spy=geoy+(sux*p1y+suy*p2y)*0.1f;float spz=geoz+(sux*p1z+suy*p2z)*0.1f;
    float spm=MathF.Sqrt(spx*spx+spy*spy+spz*spz);float blockDensity=CityDensity(c,spx/spm,spy/spm,spz/spm,geox,geoy,geoz,rotA);float parkChance=level==0?1.1f:Saturate(0.12f+1.25f*blockDensity-0.11f*level);
    // A block stops subdividing when its roll misses parkChance, at level 7, or when the next
    // level would fall below the pixel limit. At level 0, parkChance is 1.1, so level 0 never
    // stops on the roll alone. Denser blocks keep subdividing longer.
    if(!(Unit(cellH)<parkChance)||level==7||size/3f/foot<CityMinimumCellPx)
    {float kind=Unit(Next(cellH));push=Unit(Next(Next(cellH)))-0.5f;sulfur=kind<0.07f*(1.2f-blockDensity)+(blockDensity<0.3f?0.5f:0)?1:0;lava=kind>0.84f&&blockDensity>0.45f?1:0;
    push+=0.5f*(SmoothStep(0f,TitanSeaDepth,toEdge)-0.5f);
    // Texture noise is keyed to a per-block offset jz. The fine terms fade in only once the block
    // spans 8 to 32 and 30 to 90 pixels.
    float jz=Unit(Next(Next(Next(cellH))))*50f;push+=0.5f*Noise(gu*2.3f+jz,gv*2.3f+jz,jz*0.37f)+0.3f*Noise(gu*7.1f+jz,gv*7.1f,jz*0.11f+5f)*Saturate((cell-8f)/24f);
    push+=TerraRidgeShare*Noise(x*90f+jz,y*90f+jz,z*90f)*Saturate((cell-30f)/60f);push*=Saturate((cell-CityMinimumCellPx)/4f);break;}
    octaves*=3;}
    // spoil limits block shading and fine roads to built-up land away from the shoreline.
    float spoil=water*builtMask;col*=1f+push*(0.1f+0.38f*spoil);col=Rgb.Mix(col,park*TitanStretch,sulfur*0.7f*water);col=Rgb.Mix(col,P[3]*0.85f,lava*0.4f*water*builtMask);
    col+=P[3]*(0.2f*SmoothStep(0.5f,1f,density)*water);col=Rgb.Mix(col,P[1]*TitanSeaDepth,pz*0.9f*spoil);
    var coast=Rgb.Mix(P[1],P[3],0.3f);col=Rgb.Mix(col,coast,py*(0.55f+0.3f*density)*water);
    // (df2 - df1)/2 is the distance to the district border, converted to sphere units. Boulevards
    // are drawn where that is under 0.0017, fading with density and near the limb.
    float gcx=(df2-df1)*0.5f/CityDistrictsPerRadius;float edge=Saturate((0.0017f-gcx)/(foot*0.9f)+0.5f)*Saturate(CityBoulevardWidth/(foot*1.6f)+0.15f)*SmoothStep(LavaLimb,0.5f,density)*0.5f*district;
    float loom=0.55f+0.4f*density;col=Rgb.Mix(col,P[3],MathF.Max(px,edge)*loom*water);
    // Beaches take the land band that water fades out over.
    if(oceans)col=Rgb.Mix(col,Rgb.Mix(P[2],new Rgb(0.8f,0.76f,0.62f),0.5f)*0.8f,(1f-water)*0.45f);}
    col=Rgb.Mix(col,P[4],CapCover(c,x,y,z,c.IceCaps*0.5f));
    col=Rgb.Mix(col,P[4].Lighter(0.3f)*PolarCalmEnd,CloudCover(c,x,y,z));
    return (col*Limb(c,z,0.22f)).Clamped();}

    internal static float CloudNoise(float x,float y,float z)=>Noise(x,y,z);
    internal static float CloudFbm(float x,float y,float z,int octaves,float gain=0.5f)=>Fbm(x,y,z,octaves,gain);
    internal static float CloudRidged(float x,float y,float z,int octaves)=>Ridged(x,y,z,octaves);

    /// <summary>
    /// Picks a cloud layout 0..5 from the palette's base colour. The colour's HSV hue and
    /// saturation choose a weight set, with separate branches for grey, blue-violet, bright yellow,
    /// green and the rest.
    /// </summary>
    static int PickLayout(Rgb colour,float roll)
    {float posX=MathF.Max(colour.R,MathF.Max(colour.G,colour.B));float shortfall=MathF.Min(colour.R,MathF.Min(colour.G,colour.B));float range=posX-shortfall;float bright=colour.Luma;
    float degrees=0f;if(range>0.0001f)
    {if(posX==colour.R)degrees=60f*((((colour.G-colour.B)/range)%6f+6f)%6f);else if(posX==colour.G)degrees=60f*((colour.B-colour.R)/range+2f);else degrees=60f*((colour.R-colour.G)/range+4f);}
    float saturation=posX>0 ? range/posX:0f;float beltWeight,streakWeight,cellWeight,matWeight,eyeWeight,hazeWeight;
    if(saturation<0.16f){if(bright>0.78f){beltWeight=0.12f;streakWeight=0.05f;cellWeight=0.3f;matWeight=0.25f;eyeWeight=0.15f;hazeWeight=0.13f;}
    else{beltWeight=0.15f;streakWeight=0f;cellWeight=0.1f;matWeight=0.45f;eyeWeight=0.2f;hazeWeight=0.1f;}}
    else if(degrees>=150&&degrees<=310){beltWeight=0.22f;streakWeight=0.04f;cellWeight=0.12f;matWeight=0.2f;eyeWeight=0.22f;hazeWeight=0.2f;}
    else if(degrees>=36&&degrees<75&&bright>0.55f){beltWeight=0.18f;streakWeight=0.35f;cellWeight=0.1f;matWeight=0.12f;eyeWeight=0.15f;hazeWeight=0.1f;}
    else if(degrees>=75&&degrees<150){beltWeight=0.2f;streakWeight=0.1f;cellWeight=0.1f;matWeight=0.35f;eyeWeight=0.15f;hazeWeight=0.1f;}
    else{beltWeight=0.2f;streakWeight=0.15f;cellWeight=0.05f;matWeight=0.25f;eyeWeight=0.2f;hazeWeight=0.15f;}
    float total=beltWeight+streakWeight+cellWeight+matWeight+eyeWeight+hazeWeight;
    // Each weight becomes half its normalised share plus 1/12, so every layout keeps at least 1/12
    // and the six sum to 1. Example: 0.2 of a total of 1 becomes 0.1 + 0.0833 = 0.183.
    float Flat(float w)=>0.5f*w/total+1f/12f;
    beltWeight=Flat(beltWeight);streakWeight=Flat(streakWeight);cellWeight=Flat(cellWeight);matWeight=Flat(matWeight);eyeWeight=Flat(eyeWeight);hazeWeight=Flat(hazeWeight);
    // The flattened weights sum to 1, so this is a cumulative lookup of roll.
    float v=roll*(beltWeight+streakWeight+cellWeight+matWeight+eyeWeight+hazeWeight);if(v<beltWeight)return 0;v-=beltWeight;if(v<streakWeight)return 1;v-=streakWeight;if(v<cellWeight)return 2;v-=cellWeight;if(v<matWeight)return 3;v-=matWeight;if(v<eyeWeight)return 4;return 5;}

    /// <summary>
    /// Every value comes from one seeded stream in a fixed order. Adding, removing or reordering a
    /// Roll call shifts every value after it. Branches that skip rolls make later values depend on
    /// the layout.
    /// </summary>
    static void PrepareCloudy(Context c)
    {var d=new CloudyData();c.Data=d;
    uint st=c.SeedFor(31);float Roll(){st=Next(st);return Unit(st);}float Range(float a,float b)=>a+(b-a)*Roll();
    float layoutRoll=Roll();
    // Titan worlds need low turbulence, thin clouds and almost no storms. They always use layout
    // 5, and most band features are disabled below.
    d.Titan=c.Turbulence<0.22f&&c.Clouds<0.3f&&c.Storms<0.02f;
    d.TitanAsymmetry=(Roll()-0.5f)*0.7f;d.TitanPatchFrequency=Range(1f,2.4f);d.TitanPatchAmp=Range(0.15f,0.35f);d.TitanShell=Range(0.45f,0.7f);d.TitanHood=(int)(Roll()*3)%3;
    // The roll is discarded to advance the stream.
    Roll();
    d.Layout=d.Titan?5:PickLayout(c.Palette[0],layoutRoll);
    float size=0f,activity=2f;bool eyeFirst=false;
    switch(d.Layout)
    {
        // Each layout sets its own ranges. Layouts with a fixed BandSoftness, or with a Slope that
        // has no sign roll, consume fewer rolls.
        case 0:size=Range(2f,5f);d.BandFactor=Range(1.1f,1.5f);d.Stretch=Range(1.6f,2.6f);d.ShearAmount=Range(0.35f,0.8f);
        d.Slope=(Roll()<0.5f?-1f:1f)*Range(0.04f,0.11f);d.WarpScale=Range(0.35f,0.6f);d.KhAmp=Range(0.8f,1.2f);d.StreakStrength=Range(0.2f,0.45f);
        d.PuffAmp=Range(0.5f,0.8f);d.HfAmp=Range(0.6f,0.9f);d.DetailAmp=Range(0.7f,1f);d.BandSoftness=Range(0.1f,0.2f);activity=2f;
        d.FilamentAmp=Range(0.1f,0.2f);break;
        case 1:size=Range(0f,2f);d.BandFactor=Range(0.5f,0.8f);d.Stretch=Range(1.1f,1.7f);d.ShearAmount=Range(0.15f,0.35f);
        d.Slope=(Roll()<0.5f?-1f:1f)*Range(0.08f,0.16f);d.WarpScale=Range(0.4f,0.65f);d.KhAmp=Range(0.3f,0.6f);d.StreakStrength=Range(1f,1.4f);
        d.PuffAmp=Range(0.2f,0.4f);d.HfAmp=Range(0.35f,0.55f);d.DetailAmp=Range(0.5f,0.7f);d.BandSoftness=0.4f;activity=1f;
        d.FilamentAmp=Range(0.1f,0.25f);break;
        case 2:size=Range(0f,3f);d.BandFactor=Range(0.5f,0.8f);d.Stretch=Range(1.2f,1.9f);d.ShearAmount=Range(0.2f,0.5f);
        d.Slope=(Roll()<0.5f?-1f:1f)*Range(0.04f,0.1f);d.WarpScale=Range(0.3f,0.5f);d.KhAmp=Range(0.5f,0.9f);d.StreakStrength=Range(0.3f,0.5f);
        d.PuffAmp=Range(1.3f,1.8f);d.HfAmp=Range(0.8f,1.1f);d.DetailAmp=Range(0.8f,1.1f);d.BandSoftness=0.3f;activity=2f;
        d.FilamentAmp=Range(0.05f,0.15f);break;
        case 3:size=Range(2f,5f);d.BandFactor=Range(0.8f,1.1f);d.Stretch=Range(1.5f,2.6f);d.ShearAmount=Range(0.5f,1f);
        d.Slope=(Roll()<0.5f?-1f:1f)*Range(0.03f,0.09f);d.WarpScale=Range(0.7f,1.1f);d.KhAmp=Range(0.9f,1.3f);d.StreakStrength=Range(0.4f,0.7f);
        d.PuffAmp=Range(0.8f,1.1f);d.HfAmp=Range(0.9f,1.2f);d.DetailAmp=Range(1f,1.3f);d.BandSoftness=Range(0.1f,0.2f);activity=3f;
        d.FilamentAmp=Range(0.15f,0.3f);break;
        case 4:size=Range(2f,5f);d.BandFactor=Range(1f,1.4f);d.Stretch=Range(1.6f,2.4f);d.ShearAmount=Range(0.3f,0.7f);
        d.Slope=Range(-0.04f,0.04f);d.WarpScale=Range(0.3f,0.5f);d.KhAmp=Range(0.7f,1.1f);d.StreakStrength=Range(0.2f,0.4f);
        d.PuffAmp=Range(0.4f,0.7f);d.HfAmp=Range(0.5f,0.8f);d.DetailAmp=Range(0.6f,0.9f);d.BandSoftness=Range(0.12f,0.24f);activity=1f;
        d.FilamentAmp=Range(0.1f,0.2f);eyeFirst=true;break;
        default:size=Range(1f,4f);d.BandFactor=Range(1.2f,1.6f);d.Stretch=Range(1.6f,2.4f);d.ShearAmount=Range(0.3f,0.6f);
        d.Slope=Range(-0.04f,0.04f);d.WarpScale=Range(0.3f,0.5f);d.KhAmp=Range(0.6f,0.9f);d.StreakStrength=Range(0.25f,0.45f);
        d.PuffAmp=Range(0.5f,0.8f);d.HfAmp=Range(0.7f,1f);d.DetailAmp=Range(0.65f,0.9f);d.BandSoftness=0.3f;activity=1f;
        d.FilamentAmp=Range(0.2f,0.35f);break;
    }
    // Profile is masked into 0..3 to match the four cases in CloudyProfile.
    d.Profile=(int)(Roll()*4)&3;d.Asymmetry=(Roll()-0.5f)*0.6f;
    d.DetailFrequency=Range(1.2f,4.2f);d.Gain=Range(0.36f,0.5f);d.WarpFrequency=Range(0.8f,1.5f);
    d.WarpStretch=Range(1.8f,3.2f);d.KhFrequency=Range(5f,10f);d.StreakFrequency=Range(1.1f,2.4f);d.StreakStretch=Range(1.6f,3.2f);
    d.PuffFrequency=Range(1.8f,3.6f);d.HfFrequency=Range(5f,11f);if(d.Titan){d.HfFrequency=Range(9f,16f);d.HfAmp*=TerraRidgeShare;d.DetailAmp*=0.25f;}
    d.HazeRim=Range(0.15f,0.5f);d.Contrast=d.Titan?Range(0.82f,1):Range(1.15f,1.9f);
    d.Jet1=Range(0.5f,1f);d.JetF1=Range(0.9f,1.8f);d.JetP1=Roll()*MathF.Tau;
    d.Jet2=Range(0.08f,0.25f);d.JetF2=Range(2.5f,3.6f);d.JetP2=Roll()*MathF.Tau;
    d.CurlFrequency=Range(3.5f,7f);d.CurlAmp=Range(0.0012f,0.003f);
    d.CellFine=Range(4f,9f);
    d.CellFineAmp=Range(0.12f,0.26f)*(d.Layout==2||d.Layout==3?1.4f:d.Layout==5?0.6f:1f);
    // Short-circuiting means the Roll here is consumed only for layout 1.
    d.YAmp=d.Layout==1&&Roll()<0.7f?Range(0.5f,0.85f):0f;
    d.YDirection=Roll()<0.5f?-1f:1f;d.YSpread=Range(0.35f,0.7f);d.YWidth=Range(0.13f,0.22f);
    d.VeilAmp=Roll()<0.5f?Range(0.08f,0.22f):0f;d.VeilCentre=(Roll()-0.5f)*1.6f;d.VeilWidth=Range(0.3f,0.6f);
    // The veil is zeroed after its rolls are taken, so the stream position does not change.
    if(d.Titan||c.Bands<0.2f)d.VeilAmp=0;
    d.FilamentFrequency=Range(3f,7f);d.TintAmp=Range(0.4f,1.2f);
    d.Hood=(int)(Roll()*3)%3;d.HoodStrength=d.Titan?Range(0.8f,1f)*0.55f:Range(0.4f,0.75f);
    d.WaveAmp=Roll()<0.14f?Range(0.03f,0.05f):0.02f;d.WaveCentre=(Roll()-0.5f)*1.2f;d.WaveWidth=Range(0.16f,0.36f);d.WaveNumber=Range(10f,20f);d.WavePhase=Roll()*MathF.Tau;
    // Random cell centre as a unit vector, with latitude within about ±0.4 rad. Longitude covers
    // the full circle on a sphere and ±0.5 otherwise.
    var sal=(Roll()-0.5f)*0.8f;var lambda=c.Sphere?(Roll()-0.5f)*MathF.Tau:(Roll()-0.5f)*1f;var cosSal=MathF.Cos(sal);
    d.CellX=cosSal*MathF.Sin(lambda);d.CellY=MathF.Sin(sal);d.CellZ=cosSal*MathF.Cos(lambda);
    d.CellRadius=Range(1.3f,2f);d.CellFrequency=Range(3.5f,6f);d.CellAmp=d.Layout==2?Range(0.7f,1f):0;
    if(d.Titan){d.BandFactor=0;d.ShearAmount=0;d.KhAmp=0;d.StreakStrength=0;d.PuffAmp=0;d.FilamentAmp=0;d.WaveAmp=0;d.Stretch=TitanStretch;}
    // Band count is round(3 + Bands*8 + size), clamped to 3..15. Example: Bands 0.5 and size 3
    // give 10 bands and 11 edges.
    int n=Math.Clamp((int)MathF.Round(3+c.Bands*8+size),3,15);c.BandCount=n;c.BandEdges=new float[n+1];c.BandTone=new float[n];d.Speed=new float[n];d.BandTint=new float[n];
    float acc=0;float spread=Roll();
    // Cumulative random spans, with the middle band 1.5 times wider. BandEdges[0] stays 0 from the
    // new array.
    for(int i=0;i<n;i++){float span=0.4f+Roll()*(0.5f+spread*1.4f);if(i==n/2)span*=1.5f;c.BandEdges[i+1]=acc+=span;}
    // Normalise the edges to -1..1, so the first is -1 and the last is 1.
    for(int i=0;i<=n;i++)c.BandEdges[i]=c.BandEdges[i]/acc*2-1;
    for(int i=0;i<n;i++){
        bool even=(i&1)==0;
        d.BandTint[i]=Roll()*2-1;
        // Even bands get dark tones of 0..0.4 and odd bands light tones of 0.55..1.
        c.BandTone[i]=even?Roll()*0.4f:0.55f+Roll()*0.45f;
        // 60% of bands flow in alternating directions by parity, the rest in a random direction.
        // The extra sign roll is drawn only in that second case.
        d.Speed[i]=(Roll()<0.6f?(even?1f:-1f):(Roll()<0.5f?1:-1f))*(0.2f+Roll()*0.6f);
    }
    // Storm count scales with Storms and layout activity, capped at 5. Example: Storms 0.5,
    // activity 2 and a factor of 1 round 1.75 to 2.
    int count=Math.Min(5,(int)MathF.Round(c.Storms*(activity+1.5f)*(0.6f+Roll()*0.9f)));
    if(eyeFirst&&(c.Storms>0.12f||d.Titan))count=Math.Max(count,1);
    else if(count==0&&c.Storms>0.05f&&d.Layout!=5)count=1;
    if(d.Titan)count=0;
    d.Vortices=new CloudVortex[count];
    bool hasOval=false;
    for(int i=0;i<count;i++)
    {
    // Because kind 1 is set only while hasOval is false, or for the eye at index 0, there is at
    // most one kind-1 vortex.
    float lat=(Roll()*2f-1f)*(0.2f+Roll()*0.7f),hue=Roll();int kind=hue<0.34f?0:hue<0.5f&&!hasOval?1:2;bool eye=eyeFirst&&i==0;if(eye)kind=Roll()<0.6f?0:1;if(kind==1)hasOval=true;
    // Kind 2 vortices are elongated, with ratio 0.25..0.4, and 1.6 times larger.
    float radius=eye?Range(0.13f,0.2f):Range(0.06f,0.18f),ratio=kind==2?Range(0.25f,0.4f):Range(0.55f,0.8f);if(kind==2)radius*=1.6f;
    // Initializer members take their rolls in written order. On a sphere, longitude magnitude runs
    // from 0.3 to about π. CosLat is floored at 0.2, and swirl direction follows the hemisphere.
    d.Vortices[i]=new CloudVortex{Lon=c.Sphere?(Roll()<0.5f?-1f:1f)*(0.3f+Roll()*2.8415928f):(Roll()<0.5f?-1f:1f)*(0.3f+Roll()*0.9f),Lat=eye?lat*0.5f:lat,CosLat=MathF.Max(0.2f,MathF.Cos(eye?lat*0.5f:lat)),A=radius,B=radius*ratio,Swirl=(lat>=0?1f:-1f)*(eye?Range(2f,2.8f):Range(1,2)),Strength=eye?Range(0.8f,0.95f):Range(0.55f,0.85f),Phase=Roll()*MathF.Tau,Arms=
        2+MathF.Floor(Roll()*2),Kind=kind};
    }
    if(d.Titan)d.Ground=PrepareTitanGround(c,d.TitanPatchFrequency,d.TitanPatchAmp,d.TitanHood,d.TitanAsymmetry);
    }

    /// <summary>
    /// Weighted fBm that rotates x and z by a fixed angle and rescales each octave, then divides by
    /// the weight sum so the result is a weighted mean. Zero octaves gives 0/0.
    /// </summary>
    static float FlowFbm(float x,float y,float z,int octaves,float gain)
    {float s=0,w=1,m=0;for(int i=0;i<octaves;i++){s+=w*Noise(x,y,z);m+=w;w*=gain;
        float nx=(x*CloudyOctaveCos+z*CloudyOctaveSin)*CloudyLacunarity+5.3f;z=(z*CloudyOctaveCos-x*CloudyOctaveSin)*CloudyLacunarity+3.1f;x=nx;y=y*CloudyLacunarity+1.7f;}
    return s/m;}

    /// <summary>
    /// Same octave scheme, with absolute noise and a fixed gain of 0.5.
    /// </summary>
    static float FlowTurbulence(float x,float y,float z,int octaves)
    {float s=0,w=1,m=0;for(int i=0;i<octaves;i++){s+=w*MathF.Abs(Noise(x,y,z));m+=w;w*=0.5f;
    float nx=(x*CloudyOctaveCos+z*CloudyOctaveSin)*CloudyLacunarity+5.3f;z=(z*CloudyOctaveCos-x*CloudyOctaveSin)*CloudyLacunarity+3.1f;x=nx;y=y*CloudyLacunarity+1.7f;}return s/m;}

    /// <summary>
    /// Returns the per-band value at s, blended toward the neighbouring band across their shared
    /// edge. edge is a Gaussian that equals 1 on a band boundary.
    /// </summary>
    static float BandBlend(Context c,float[]v,float s,float blend,out float edge)
    {s=System.Math.Clamp(s,-0.9999f,0.9999f);
    int i=BandIndex(c,s);float lo=c.BandEdges[i],hi=c.BandEdges[i+1];var distance=MathF.Min(s-lo,hi-s)/0.14f;edge=MathF.Exp(-distance*distance);float mid=0.5f*(lo+hi);
    // The neighbour is the band on the side of the midpoint where s lies. At the outer bands no
    // neighbour exists, and the band's own value is returned.
    int j=s<mid?System.Math.Max(i-1,0):System.Math.Min(i+1,c.BandCount-1);if(j==i)return v[i];float Bmid=0.5f*(c.BandEdges[j]+c.BandEdges[j+1]);
    // q measures s in steps from this band's midpoint to the neighbour's, and e is the edge in the
    // same units. The blend runs over at least ±0.24 around e, so q = 1 gives the neighbour's full
    // value.
    float q=(s-mid)/(Bmid-mid),e=((s<mid?lo:hi)-mid)/(Bmid-mid);float w=MathF.Max(blend*0.8f,0.24f);return v[i]+(v[j]-v[i])*SmoothStep(e-w,e+w,q);}

    /// <summary>
    /// Latitude weighting: flat (0), peaked at the equator (1), a hump peaking near |s| = 0.42 (2),
    /// or rising toward the poles (3). Asymmetry then tilts it between hemispheres. Example:
    /// Profile 1, s = 0.5 and Asymmetry 0.2 give 0.7 * 1.1 = 0.77.
    /// </summary>
    static float CloudyProfile(CloudyData d,float s)
    {
    var a=MathF.Abs(s);
    float prof=d.Profile switch{0=>1f,1=>0.4f+0.6f*(1-a),2=>0.35f+0.65f*MathF.Sin(MathF.PI*MathF.Min(a*1.2f,1f)),_=>0.4f+0.6f*a};
    return prof*(1+d.Asymmetry*s);}
}
