/*
 * Turns CosmicWeb density into a tinted RGBA haze texture, and the blend class below cross-fades
 * between up to three such pictures. LevelFor picks a detail level from the view bounds and screen
 * texel size, and Plan or PlanPreview turns that into a Region. That Region is a grid padded by
 * half the view span on every side, with square texels. Bake samples density at each texel centre,
 * blurs it, and maps it to colour and alpha, checking for cancellation between rows. Region.Covers
 * and Coverage then tell the caller when the view nears the padded edge.
 */
using GarleZa.Core.Maths;
namespace GarleZa.Core.Galaxy;
// Baking produces one grid for the world being drawn; reaching a different scale means baking again.
public static class CosmicHazeBaker
{
    public const int MaximumTexels=512, PreviewMaximumTexels=32;
    /// <summary>
    /// Padding .5 per side doubles the baked extent on each axis. RefreshInset is the fraction of
    /// that extent kept as a safety band.
    /// </summary>
    private const double Padding=.5, RefreshInset=.2, Shoulder=3, ZoomLookAheadSeconds=.2;
    public const double MaximumZoomLookAhead=3;
    public static double PredictZoomExpansion(double previousSpan, double span, double seconds)
    {
        if(previousSpan<=0 || span<=previousSpan || seconds<=0)return 1;
        // This equals the span ratio raised to 0.2/seconds, capped at 3. For example, a span that
        // doubles over 0.1 s gives 2^2=4, which is capped to 3. A growth of 1.1 times over 0.2 s
        // gives 1.1. Zooming in, or a span that does not grow, returns 1.
        return Math.Exp(Math.Min(Math.Log(MaximumZoomLookAhead),Math.Log(span/previousSpan)*ZoomLookAheadSeconds/seconds));
    }
    public static double LevelFor(Vec2D min, Vec2D max, double screenTexel)
    {
        // With Padding .5, this is twice the span on each axis.
        Vec2D bounds=(max-min)*(1+2*Padding);
        double required=Math.Max(screenTexel,Math.Max(bounds.X,bounds.Y)*Math.Sqrt(2)/MaximumTexels);
        // The level is counted in half-octaves, so Plan recovers the texel size as 2^(level/2).
        // For example, a 100×50 span gives a required texel of max(screenTexel, 200×√2/512≈0.55).
        return 2*Math.Log2(required);
    }
    // Square texels, at most MaximumTexels on a side.
    public static Region Plan(Vec2D min, Vec2D max, int level)
    {
        Vec2D span=max-min;
        Vec2D bounds=span*(1+2*Padding);
        // The texel never shrinks below what keeps the longer padded side within 512 texels. For
        // example, with bounds 200×100 at level −2, the texel is max(0.5, 0.39)=0.5, which gives a
        // 400×200 grid.
        double texel=Math.Max(Math.Pow(2,level*.5),Math.Max(bounds.X,bounds.Y)/MaximumTexels);
        return new(min-span*Padding,Math.Clamp((int)Math.Ceiling(bounds.X/texel),2,MaximumTexels),
            Math.Clamp((int)Math.Ceiling(bounds.Y/texel),2,MaximumTexels),texel);
    }
    // A coarse grid of the whole region.
    public static Region PlanPreview(Vec2D min, Vec2D max)
    {
        Vec2D span=max-min;
        Vec2D bounds=span*(1+2*Padding);
        // The longer padded side is divided into 32 texels, and the shorter side gets
        // proportionally fewer, but at least 2.
        double texel=Math.Max(bounds.X,bounds.Y)/PreviewMaximumTexels;
        return new(min-span*Padding,Math.Clamp((int)Math.Ceiling(bounds.X/texel),2,PreviewMaximumTexels),
            Math.Clamp((int)Math.Ceiling(bounds.Y/texel),2,PreviewMaximumTexels),texel);
    }
    public static byte[] Bake(Region region, CancellationToken cancellation)
    {
        cancellation.ThrowIfCancellationRequested();
        var (min,width,height,texel)=region;
        var density=new float[width*height];
        for(int y=0;y<height;y++)
        {
            cancellation.ThrowIfCancellationRequested();
            // Sampling at x+.5 reads each texel's centre. The texel size is passed so the density
            // can match the sampling scale.
            for(int x=0;x<width;x++)density[y*width+x]=(float)CosmicWeb.DensityAt(new(min.X+(x+.5)*texel,min.Y+(y+.5)*texel),texel);
        }
        Blur(density,width,height,cancellation);
        var pixels=new byte[width*height*4];
        var detail=CosmicWeb.StructureVisibility(texel);
        for(int y=0;y<height;y++)
        {
            cancellation.ThrowIfCancellationRequested();
            for(int x=0;x<width;x++)
            {
                double value=density[y*width+x];
                // value/(value+Shoulder) saturates: a density of 3 gives half of the detail
                // factor, and higher densities approach it.
                double alpha=value/(value+Shoulder)*(.3+.7*detail);
                // Empty ground stays a cool violet; past the 1.5 baseline the colour warms
                // towards yellow at the node peaks.
                float t=(float)(value<1.5 ? Math.Clamp(value/1.5,0,1) : Math.Clamp((value-1.5)/6,0,1));
                int index=(y*width+x)*4;
                // The two ramps meet at the baseline. Below it, t=1 ends at (1, .58, .26), and
                // above it, t=0 starts there, so there is no visible step. For example, a value of
                // 4.5 gives t=.5 and the colour (1, .76, .53).
                pixels[index]=Channel(value<1.5 ? .22f : 1,1,t);
                pixels[index+1]=value<1.5 ? Channel(.18f,.58f,t) : Channel(.58f,.94f,t);
                pixels[index+2]=value<1.5 ? Channel(.42f,.26f,t) : Channel(.26f,.8f,t);
                // Bytes are row-major, four per texel, with alpha last, and colour is not
                // multiplied by alpha. Alpha is capped at .9 of full before it is scaled to a
                // byte.
                pixels[index+3]=(byte)(Math.Clamp(alpha*.9,0,1)*255);
            }
        }
        return pixels;
    }
    private static byte Channel(float from, float to, float t)=>(byte)((from+(to-from)*t)*255);
    // A picture fades out over its inset, after a margin of at most two texels and a twentieth of its span.
    public readonly record struct Region(Vec2D Min, int Width, int Height, double Texel)
    {
        public Vec2D Max=>Min+new Vec2D(Width*Texel,Height*Texel);
        public bool Covers(Vec2D min, Vec2D max)
        {
            // The requested box must stay RefreshInset (20%) of the region's size away from every
            // side. Once it strays closer, the caller should plan a new region.
            Vec2D span=(Max-Min)*RefreshInset;
            return min.X>=Min.X+span.X && min.Y>=Min.Y+span.Y && max.X<=Max.X-span.X && max.Y<=Max.Y-span.Y;
        }
        public float Coverage(Vec2D min, Vec2D max)
        {
            Vec2D size=Max-Min;
            // Takes the nearer of the two side gaps on each axis, so the worse side decides the
            // result.
            double left=Math.Min(min.X-Min.X,Max.X-max.X);
            double bottom=Math.Min(min.Y-Min.Y,Max.Y-max.Y);
            double horizontalMargin=Math.Min(2*Texel,size.X*.05),verticalMargin=Math.Min(2*Texel,size.Y*.05);
            // Returns 0 within the margin and 1 at the inset or beyond, with a smoothstep in
            // between. For example, a width of 100 and a texel of .5 give a margin of 1 and an
            // inset of 20. A gap of 10.5 then maps to (10.5−1)/19=.5, which smooths to .5.
            return Smooth(Math.Min((left-horizontalMargin)/(size.X*RefreshInset-horizontalMargin),(bottom-verticalMargin)/(size.Y*RefreshInset-verticalMargin)));
        }
    }
    private static float Smooth(double value){float t=(float)Math.Clamp(value,0,1);return t*t*(3-2*t);}
    // Separable three-tap `[1,2,1]/4` smoothing, so the mean is unchanged. Each row or column is
    // read fully before it is written; `Math.Min`/`Math.Max` keep the edges from reaching past it.
    private static void Blur(float[] values, int width, int height, CancellationToken cancellation)
    {
        // A single scratch buffer sized for the longer side serves both the row pass and the
        // column pass.
        float[] swap=new float[Math.Max(width,height)];
        for(int y=0;y<height;y++)
        {
            cancellation.ThrowIfCancellationRequested();
            int row=y*width;
            for(int x=0;x<width;x++)swap[x]=.25f*(values[row+Math.Max(x-1,0)]+values[row+Math.Min(x+1,width-1)])+.5f*values[row+x];
            Array.Copy(swap,0,values,row,width);
        }
        for(int x=0;x<width;x++)
        {
            cancellation.ThrowIfCancellationRequested();
            for(int y=0;y<height;y++)swap[y]=.25f*(values[Math.Max(y-1,0)*width+x]+values[Math.Min(y+1,height-1)*width+x])+.5f*values[y*width+x];
            for(int y=0;y<height;y++)values[y*width+x]=swap[y];
        }
    }
}
// Cross-fades picture weights towards a target slot with a smoothstep, so they sum to one.
public sealed class CosmicHazeBlend
{
    public const int Capacity=3;
    public const double Duration=.25;
    private readonly float[] _weights=new float[Capacity];
    private readonly float[] _starts=new float[Capacity];
    private double _elapsed;
    public int Target{get;private set;}=-1;
    public bool Moving=>Target>=0 && _elapsed<Duration;
    public float Weight(int slot)=>_weights[slot];
    public int TryAdopt()
    {
        // Takes the first slot that is neither the current target nor still visible. It returns −1
        // when all three are in use, for example in the middle of a fade.
        for(int i=0;i<Capacity;i++)
        {
            if(i==Target || _weights[i]>0)continue;
            // Snapshots the current weights, even when a fade is in progress, so a new target can
            // interrupt smoothly from wherever the mix stands.
            Array.Copy(_weights,_starts,Capacity);
            Target=i;
            _elapsed=0;
            return i;
        }
        return -1;
    }
    public void Step(double seconds)
    {
        if(!Moving || seconds<=0)return;
        _elapsed=Math.Min(Duration,_elapsed+seconds);
        float t=(float)(_elapsed/Duration);
        // Smoothstep easing. For example, weights of (1,0,0) with slot 1 adopted, after .125 s,
        // give t=.5 and weights of (.5,.5,0).
        t*=t*(3-2*t);
        // When t reaches 1, every non-target weight becomes exactly 0, which lets TryAdopt reuse
        // those slots.
        for(int i=0;i<Capacity;i++)
            _weights[i]=_starts[i]*(1-t)+(i==Target ? t : 0);
    }
    public void Reset()
    {
        Array.Clear(_weights);
        Array.Clear(_starts);
        Target=-1;
        _elapsed=0;
    }
}
