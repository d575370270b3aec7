using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using Godot;
using GarleZa.Engine;

namespace GarleZa.Dev
{
    // Drift the camera across the ground by small steps and flag thin
    // seam lines against green terrain in the captured frames.
    public partial class TerrainStreakCapture : Node
    {
        public bool Finished { get; private set; }
        public int Streaks { get; private set; }

        private async Task Frames(int n)
        {
            for (var i = 0; i < n; i++) await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
        }

        /// <summary>
        /// Finished becomes true on success and on a caught failure, so callers poll it instead of
        /// awaiting this async void.
        /// </summary>
        public async void Run(float zoom, int frames, float stepPx)
        {
            Finished = false;
            Streaks = 0;
            try
            {
                var window = GetWindow();
                window.MousePassthrough = true;
                window.Unfocusable = true;
                // If the current scene is not a FlightScene, the null dereference is caught and
                // logged below.
                var flight = (GetTree().CurrentScene as FlightScene).Controller;
                // STREAK_WALK=1 holds the D key down and lets the scene move the camera. Otherwise
                // the free camera is offset by 900 and then by stepPx each frame.
                var walk = OS.GetEnvironment("STREAK_WALK") == "1";
                // Let the ground actually stream any missing cells in before
                // judging; an unsettled empty cache reads as a blank capture.
                await Frames(walk ? 120 : 0);
                flight.DevSetEffectiveZoom(zoom);
                if (!walk) flight.DevFreeCamera(true, 900, 0);
                else Godot.Input.ParseInputEvent(new InputEventKey { PhysicalKeycode = Key.D, Keycode = Key.D, Pressed = true });
                await Frames(30);
                var outDir = Path.Combine(OS.GetEnvironment("RF_DATA_ROOT"), "streaks");
                Directory.CreateDirectory(outDir);
                var saved = 0;
                var columns = new HashSet<int>();
                for (var f = 0; f < frames; f++)
                {
                    if (!walk) flight.DevFreeCamera(true, stepPx, 0);
                    await Frames(1);
                    // Render, then draw, then read: capturing before
                    // FramePostDraw returns the previous (blank) frame.
                    await ToSignal(RenderingServer.Singleton, RenderingServer.SignalName.FramePostDraw);
                    using var image = GetViewport().GetTexture().GetImage();
                    var found = Count(image, columns);
                    Streaks += found;
                    if (f == 0) image.SavePng(Path.Combine(outDir, "first.png"));
                    // mid.png is written only when frames is above 120.
                    if (f == 120) image.SavePng(Path.Combine(outDir, "mid.png"));
                    // At most six streak frames are saved. The printed columns belong to this
                    // frame only, because Count clears the set.
                    if (found > 0 && saved < 6)
                    {
                        image.SavePng(Path.Combine(outDir, $"streak_{f:000}.png"));
                        saved++;
                        GD.Print("TERRAIN_STREAKS frame=", f, " found=", found,
                            " cols=", string.Join(",", columns));
                    }
                }
                if (walk) Godot.Input.ParseInputEvent(new InputEventKey { PhysicalKeycode = Key.D, Keycode = Key.D, Pressed = false });
                GD.Print("TERRAIN_STREAKS total=", Streaks, " frames=", frames, " zoom=", zoom);
            }
            catch (Exception error)
            {
                GD.PushError("terrain streak capture failed: " + error);
            }
            Finished = true;
        }

        // Surface band only (12-85% of the screen height). A column counts
        // when a >=8px vertical run has green neighbours two pixels out on
        // both sides while the pixel itself is clearly lighter or darker
        // than its immediate neighbours: a 1-2px seam line on green ground.
        private static int Count(Image image, HashSet<int> columns)
        {
            columns.Clear();
            int width = image.GetWidth(), height = image.GetHeight();
            var found = 0;
            // Stopping two pixels short of each edge keeps the ±2 neighbour reads inside the
            // image.
            for (var x = 2; x < width - 2; x++)
            {
                int run = 0;
                // For a 1080-pixel-high frame this covers rows 129 to 917 inclusive.
                for (var y = (int)(height * 0.12); y < (int)(height * 0.85); y++)
                {
                    var c = image.GetPixel(x, y);
                    var l0 = image.GetPixel(x - 2, y);
                    var r0 = image.GetPixel(x + 2, y);
                    var cLuma = Luma(c);
                    var l1 = Luma(image.GetPixel(x - 1, y));
                    var r1 = Luma(image.GetPixel(x + 1, y));
                    bool nearGreen =
                        l0.G > l0.B + 0.05f && r0.G > r0.B + 0.05f &&
                        l0.G > l0.R && r0.G > r0.R;
                    if (nearGreen &&
                        (cLuma - Math.Max(l1, r1) > 0.035f || Math.Min(l1, r1) - cLuma > 0.035f))
                    {
                        run++;
                        continue;
                    }
                    // Each finished run of 8 or more adds one to found. A column can add several
                    // runs but is listed once.
                    if (run >= 8)
                    {
                        found += 1;
                        columns.Add(x);
                    }
                    run = 0;
                }
                // Closes a run that reaches the bottom of the band.
                if (run >= 8)
                {
                    found += 1;
                    columns.Add(x);
                }
            }
            return found;
        }

        private static float Luma(Color c) => 0.299f * c.R + 0.587f * c.G + 0.114f * c.B;
    }
}
