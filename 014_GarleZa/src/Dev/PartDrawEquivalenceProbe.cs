/*
 * Renders three states of every palette part ("rest", "half" and "full") into a grid of 112 px
 * cells on a 2048 px SubViewport, and captures each page twice: once after SetReference(true) and
 * once after SetReference(false). The two captures are compared cell by cell. _Process steps
 * through the pages and the two modes, waiting a few frames before it reads the texture, and
 * Compare adds up pixel counts and records a dictionary for each cell that differs. StatusJson
 * reports the totals and the 80 worst cells. A positive impostor scale changes the pixel density
 * in both passes, and the current pass then draws through impostors.
 */
using Godot;
using Godot.Collections;
using GarleZa.Core.Rocket.Parts;
using GarleZa.Engine;
using System.Collections.Generic;

namespace GarleZa.Dev;

/// <summary>
/// Every palette part under representative instance states, rendered into 2048 pages once with the reference path and once
/// with the current path, then compared cell by cell.
/// </summary>
internal sealed partial class PartDrawEquivalenceProbe : Node
{
    /// <summary>
    /// CellsPerRow is 2048 / 112 = 18, so the grid covers 2016 px and 324 cells fit on a page.
    /// </summary>
    const int PageSize = 2048, CellPx = 112, CellsPerRow = PageSize / CellPx, CellsPerPage = CellsPerRow * CellsPerRow;
    const int SettleFrames = 3;
    /// <summary>
    /// A pixel counts as changed only when its largest RGB channel difference is above this value,
    /// so a difference of 1 is ignored.
    /// </summary>
    const int ChannelTolerance = 1;

    SubViewport _viewport;
    Gallery _gallery;
    readonly List<(PartDef Part, PartRenderState State, string Label)> _cells = new();
    readonly List<Dictionary> _failures = new();
    string _outDir = "";
    string _status = "starting";
    /// <summary>
    /// This callback receives true before the reference capture and false before the current
    /// capture and once the run is done; it does nothing unless Start supplies one.
    /// </summary>
    public System.Action<bool> SetReference = _ => { };
    int _page, _mode, _wait;
    Image _reference;
    long _comparedPixels, _changedPixels;
    float _impostorScale;
    bool _drawImpostors;
    int _impostorPasses;

    /// <summary>
    /// Adding the probe to host triggers _Ready, which builds the cells and starts the first pass.
    /// </summary>
    public static PartDrawEquivalenceProbe Start(Node host, string outDir, System.Action<bool> setReference, float impostorScale = 0f)
    {
        var p = new PartDrawEquivalenceProbe { Name = nameof(PartDrawEquivalenceProbe), _outDir = outDir, SetReference = setReference, _impostorScale = impostorScale };
        host.AddChild(p);
        return p;
    }

    public override void _Ready()
    {
        foreach (var part in PartCatalog.Palette)
        {
            _cells.Add((part, new PartRenderState(), "rest"));
            _cells.Add((part, new PartRenderState
            {
                DeployableFraction = .5, PropellerSpinAngle = 1.1, PropellerSpinRate = 60, ControlDeflection = .25, GimbalAngle = .08, WheelSpinAngle = .7
            }, "half"));
            _cells.Add((part, new PartRenderState { DeployableFraction = 1, PropellerSpinAngle = 2.3, ControlDeflection = -.3, Mirrored = true }, "full"));
        }
        _viewport = new SubViewport { Size = new Vector2I(PageSize, PageSize), TransparentBg = false, RenderTargetUpdateMode = SubViewport.UpdateMode.Always,
            CanvasItemDefaultTextureFilter = Viewport.DefaultCanvasItemTextureFilter.LinearWithMipmaps };
        _gallery = new Gallery { Probe = this };
        _viewport.AddChild(_gallery);
        AddChild(_viewport);
        // With an empty output directory, failures are still recorded but no PNGs are written.
        if (_outDir.Length > 0) DirAccess.MakeDirRecursiveAbsolute(_outDir);
        BeginPass();
    }

    /// <summary>
    /// Ceiling division: for example, 325 cells give (325 + 323) / 324 = 2 pages.
    /// </summary>
    int Pages => (_cells.Count + CellsPerPage - 1) / CellsPerPage;

    void BeginPass()
    {
        // Mode 0 is the reference capture and mode 1 is the current capture of the same page.
        SetReference(_mode == 0);
        // Impostors are used only in the current pass; the reference pass always uses the direct
        // renderer.
        _drawImpostors = _impostorScale > 0 && _mode == 1;
        _impostorPasses = 0;
        _gallery.Page = _page;
        _gallery.QueueRedraw();
        _wait = SettleFrames;
        _status = $"page {_page + 1}/{Pages} {(_mode == 0 ? "reference" : "current")}";
    }

    public override void _Process(double delta)
    {
        if (_status.StartsWith("done")) return;
        // With SettleFrames at 3, the capture happens on the third _Process call after BeginPass.
        if (--_wait > 0) return;
        // The impostor pass redraws until nothing is pending and at least two redraws have found
        // nothing pending; only then is the image taken.
        if (_drawImpostors && (PartImpostors.PendingCount > 0 || _impostorPasses < 2))
        {
            if (PartImpostors.PendingCount == 0) _impostorPasses++;
            _gallery.QueueRedraw();
            _wait = SettleFrames;
            return;
        }
        var current = _viewport.GetTexture().GetImage();
        // The reference image is kept until the current pass of the same page finishes and Compare
        // has run.
        if (_mode == 0) { _reference = current; _mode = 1; BeginPass(); return; }
        Compare(_reference, current);
        _reference = null;
        _mode = 0;
        if (++_page >= Pages)
        {
            SetReference(false);
            _status = "done";
        }
        else BeginPass();
    }

    void Compare(Image reference, Image current)
    {
        // After conversion to Rgba8 each pixel takes 4 bytes, which the index math below relies
        // on.
        reference.Convert(Image.Format.Rgba8);
        current.Convert(Image.Format.Rgba8);
        var a = reference.GetData();
        var b = current.GetData();
        int first = _page * CellsPerPage;
        for (int n = first; n < System.Math.Min(_cells.Count, first + CellsPerPage); n++)
        {
            int local = n - first;
            int x0 = local % CellsPerRow * CellPx, y0 = local / CellsPerRow * CellPx;
            int changed = 0, maximum = 0, over32 = 0;
            long sum = 0;
            for (int y = y0; y < y0 + CellPx; y++)
            {
                int row = y * PageSize * 4;
                for (int x = x0; x < x0 + CellPx; x++)
                {
                    int i = row + x * 4;
                    // The difference is the largest RGB channel delta; alpha is ignored.
                    int d = System.Math.Max(System.Math.Max(System.Math.Abs(a[i] - b[i]), System.Math.Abs(a[i + 1] - b[i + 1])), System.Math.Abs(a[i + 2] - b[i + 2]));
                    if (d > ChannelTolerance) changed++;
                    if (d > 32) over32++;
                    if (d > maximum) maximum = d;
                    sum += d;
                }
            }
            _comparedPixels += CellPx * CellPx;
            _changedPixels += changed;
            if (changed == 0) continue;
            var cell = _cells[n];
            string name = $"{cell.Part.Id}_{cell.Part.Width:0.###}x{cell.Part.Height:0.###}_{cell.Label}";
            _failures.Add(new Dictionary { { "cell", name }, { "changedPixels", changed }, { "over32", over32 }, { "maxChannelDelta", maximum }, { "sumDelta", sum } });
            // In impostor mode, cells with no difference above 32 are recorded but not saved as
            // images.
            if (_outDir.Length == 0 || (over32 == 0 && _impostorScale > 0)) continue;
            var rect = new Rect2I(x0, y0, CellPx, CellPx);
            reference.GetRegion(rect).SavePng(_outDir + "/" + name + "_ref.png");
            current.GetRegion(rect).SavePng(_outDir + "/" + name + "_new.png");
        }
    }

    public string StatusJson() => Json.Stringify(new Dictionary
    {
        { "status", _status }, { "cells", _cells.Count }, { "comparedPixels", _comparedPixels }, { "changedPixels", _changedPixels },
        { "failedCells", _failures.Count }, { "failures", new Array<Dictionary>(Worst(80)) }
    });

    /// <summary>
    /// The failures with the largest summed delta, largest first.
    /// </summary>
    List<Dictionary> Worst(int n)
    {
        var all = new List<Dictionary>(_failures);
        // sumDelta is stored as a long in Compare, so the cast holds; the comparison puts larger
        // sums first.
        all.Sort((a, b) => ((long)b["sumDelta"]).CompareTo((long)a["sumDelta"]));
        return all.GetRange(0, System.Math.Min(n, all.Count));
    }

    sealed partial class Gallery : Node2D
    {
        public PartDrawEquivalenceProbe Probe;
        public int Page;
        public override void _Draw()
        {
            DrawRect(new Rect2(0, 0, PageSize, PageSize), new Color(.11f, .12f, .14f), true);
            int start = Page * CellsPerPage;
            for (int n = start; n < System.Math.Min(Probe._cells.Count, start + CellsPerPage); n++)
            {
                (PartDef p, PartRenderState s, _) = Probe._cells[n];
                // The 0.001 floor keeps the scale division below from dividing by zero for a
                // degenerate part.
                float w = (float)System.Math.Max(p.Width, .001), h = (float)System.Math.Max(p.Height, .001);
                int local = n - start;
                var center = new Vector2(local % CellsPerRow * CellPx + CellPx * .5f, local / CellsPerRow * CellPx + CellPx * .5f);
                // The part's longer side spans 96 px, leaving a margin in the 112 px cell; a 2 × 1
                // part gets 48 px per unit, so it is 96 × 48 px.
                float ppu = (float)96 / System.Math.Max(w, h);
                var rect = new Rect2(-w * .5f, -h * .5f, w, h);
                // This replaces the fixed scale in both passes, so the reference and current
                // captures use the same scale.
                if (Probe._impostorScale > 0) ppu = PartImpostors.MaxPxPerUnit(rect.Size, p, s) * Probe._impostorScale;
                // Mirrored states are drawn with the x scale negated around the cell center.
                float x = s.Mirrored ? -1f : 1f;
                DrawSetTransform(center, 0f, new Vector2(ppu * x, ppu));
                var range = PartImpostors.Range.All;
                // If impostors are off, or TryDraw returns false, the part is drawn by
                // PartVisualRenderer instead.
                if (!Probe._drawImpostors || !PartImpostors.TryDraw(this, rect, p, s, ppu, ref range)) PartVisualRenderer.Draw(this, rect, p, s);
            }
            // The transform is reset so it does not carry over to later drawing on this canvas
            // item.
            DrawSetTransform(Vector2.Zero, 0f, Vector2.One);
        }
    }
}
