using System;
using System.Collections.Generic;
using Godot;
using GarleZa.Core.Bodies;
using GarleZa.Core.Colony;
using GarleZa.Core.Maths;
using GarleZa.Core.Sim;
using GarleZa.UI;

namespace GarleZa.Engine;

/// <summary>
/// The ground-station's place finder: a discovered resource deposit stands on the ground it is
/// in — a round token for a metal-rich patch, a triangle for a volatile one — at its site, so a site
/// comes out with no stepping back to a list. Owned by the flight's draw context and updated by
/// it; the pixel maths lives in the pass, this node only parents the marks, decides tags, and keeps
/// what is up to date.
/// </summary>
public sealed partial class DepositGroundMarks : Node2D
{
    /// <summary>
    /// Hard ceiling on marks standing at once. A body runs out of deposits within a handful of
    /// prospects (<see cref="ResourceDeposits.MegatileRegion"/>); this is the always-safe bound
    /// for a whatever-list, not a tuned cap.
    /// </summary>
    private const int MaxMarks = 12;

    /// <summary>
    /// Nothing of a body rendered projects past this many view half-widths off-centre, so the screen
    /// angle is held at "far" rather than left to atan2 — whose sensitivity near zero would turn a
    /// half-pixel of camera pan (the view twitches on a drag) into a half-metre input swing.
    /// </summary>
    private const double ViewSpanSlack = 1.25;

    /// <summary>
    /// Mined-out bookkeeping is re-measured at most this often, in wall milliseconds since launch —
    /// it reads a working tree that changes per extractor tick, and a walk of a few hundred tiles
    /// every frame would show in the frame time on a phone for information that is a second stale.
    /// </summary>
    private const ulong MinedRefreshMsec = 1000UL;

    /// <summary>
    /// A site tag collapses the moment it would reach the screen's middle band — the content column.
    /// Reading <c>UiLayout.RightPx</c> there keeps it out of the cockpit overlay and the
    /// breadcrumbs; the brief's "half the width" figure is measured between the side rails and would
    /// sit the tag on top of the body's spot at this camera. With the cockpit's rail
    /// (<see cref="UiLayout.WithCockpitRail"/>) 45% tucks it behind the rail's own left margin too.
    /// </summary>
    private const double TagReachFraction = 0.45;

    /// <summary>Room between a mark and its tag, screen pixels.</summary>
    private const float TagGapPx = 4f;

    public WorldState World;

    private readonly List<ResourceDeposit> _revealed = new();
    private readonly List<DepositMarkNode> _marks = new();
    /// <summary>
    /// Sized to MaxMarks, because kept never exceeds capped and capped never exceeds MaxMarks.
    /// Raise both together.
    /// </summary>
    private readonly Rect2[] _keptTags = new Rect2[12];
    /// <summary>
    /// Grown to the revealed count in RefreshList and never shrunk. _order[i] is the _revealed
    /// index of _clips[i].
    /// </summary>
    private DepositMarkNode.Clip[] _clips = Array.Empty<DepositMarkNode.Clip>();
    private int[] _order = Array.Empty<int>();
    private readonly Dictionary<string, int> _mineCounts = new(StringComparer.Ordinal);

    // The list cache, keyed on the body, the world and the Survey's version (invalidated
    // the way the world's other derived lists are, by a counter every writer bumps). A settlement landing
    // bumps it too, so the mined bookkeeping rides along at the same cadence.
    private CelestialBody _body;
    private WorldState _listWorld;
    private int _surveyVersion = -1;
    private ulong _minedMeasuredMsec;

    // Off in space: the node is never freed mid-flight — the flight's rebuild drops it with
    // the map anyway — it just hides, the way the town does.
    private bool _shown = true;
    /// <summary>
    /// Starts at the default alpha so Modulate is written only when the fade actually changes.
    /// </summary>
    private float _appliedFade = 1f;

    /// <summary>
    /// Whether the place finder reads true this frame (and synced only while <c>OverlayBox.Visible</c>,
    /// so it is already restricted to the chart's site sizes). Language signals:
    ///   - <b>Body:</b> the Ground station's <b>current</b> body, not a mission waypoint.
    ///   - <b>Discovered only</b> — the metric/imperial setting never decides a single site.
    /// </summary>
    private static bool ShowsFor(WorldState world, Vessel active, CelestialBody body)
    {
        if (world.Galaxy.IsInterstellar(active.Id)) return false;
        if (!DepositProspect.IsProspectBody(world, body)) return false; // dwarf planets prospect too
        if (world.SurveyView.RevealedCount(body.Id) == 0) return false; // nothing discovered

        // The ground layer's span film — height above the surface under us, not over the body's
        // rim like the surface text; a body the player would not see the ground of
        // holds its sites back too.
        var position = active.State.Position;
        double altitude = position.Length;
        // Altitude is measured from the body's centre. NaN or infinite positions are rejected, and
        // the cheap test against the tallest point skips the terrain lookup, so 60 km above
        // MaxContactRadius is out at once.
        if (!double.IsFinite(altitude) || altitude - body.MaxContactRadius > 50000.0) return false;
        // The precise test against the terrain radius under the vessel's angle. Both lines use the
        // same 50 km, so change them together.
        return altitude - body.SurfaceRadiusAt(Math.Atan2(position.Y, position.X)) <= 50000.0;
    }

    /// <summary>Shapes Modulate to the apparent size's ring and parents the marks under it.</summary>
    public void Sync(Vessel active, in DrawnGroundArc ground, Vec2D worldOrigin, Vec2D viewCentre,
        double pxPerMetre, Vector2 viewSize, float cameraRotation, bool layerShown)
    {
        var world = World;
        var body = active.PrimaryBody;
        if (world == null || !layerShown || !ShowsFor(world, active, body)) { HideAll(); return; }

        double radius = body.Radius;
        float fade = (float)DepositMarkFade.ForBodyRadius(radius * pxPerMetre, AppTheme.Deck.S(1f));
        // Fade comes from the body's on-screen radius. At zero or below nothing is drawn, and the
        // list is not even refreshed.
        if (fade <= 0f) { HideAll(); return; }

        RefreshList(world, body);
        if (_revealed.Count == 0) { HideAll(); return; }

        // ---- what is on screen, and in what order ----
        // The ground's screen angle must not come from the queried vessel's position: a twitching
        // view would twitch every token across the surface even with the body still (measured
        // 0.8568°→0.8463° over a pan, constant over a constant camera). The camera's centre holds
        // still during a pan and re-measures the same angle under every token — exact when the body
        // is centred, herringbone (not swim) off-centre, the film's own vocabulary.
        double anchorAngle = Math.Atan2(viewCentre.Y, viewCentre.X);
        // Beyond this off-centre the atan2 sensitivity is what that twitch amplifies into a visible
        // re-bucket of the ground; a body past the slack is hidden or faint by then,
        // so the angle is simply held at "far" instead.
        double nearSpan = 0.5 * viewSize.Length() / Math.Max(pxPerMetre, 1e-12) * ViewSpanSlack;
        // Tag reach in metres: at 1920 px wide and 0.01 px/m, 0.5 × 0.45 × 1920 / 0.01 = 43,200 m.
        // The Max keeps a zero scale from dividing by zero.
        double half = 0.5 * TagReachFraction * viewSize.X / Math.Max(pxPerMetre, 1e-12);

        int count = 0;
        // Packs the in-view clips to the front, so count never exceeds _revealed.Count, the
        // arrays' length.
        for (int i = 0; i < _revealed.Count; i++)
        {
            var clip = DepositMarkNode.ClipOf(_revealed[i], radius, pxPerMetre, anchorAngle, nearSpan);
            if (!clip.InView) continue;
            _clips[count] = clip;
            _order[count] = i;
            count++;
        }

        int capped = Math.Min(count, MaxMarks); // (the cap, enforced here even on a stale value)

        // Prominence order — nearest the map's centre first — so the kept tags are the sites the
        // player looks at, not the first rows on the disc (a dozen to twenty needs no geometry).
        // Only the places that stand above get ordered; the rest are hidden below — sorting all
        // revealed hits spent ~45µs here. Selection sort, not List.Sort:
        // Array.Sort on the int[] segfaults in this build's mono runtime (a raw CDynamicMethod
        // frame), and sorting by dictionary index is equally deterministic — no Linq on a per-frame path.
        for (int i = 0; i < capped; i++)
        {
            // A partial selection sort in which only the first capped slots are settled. Strict <
            // keeps the lower index on ties, so equal distances order the same every frame.
            int best = i;
            for (int j = i + 1; j < count; j++)
            {
                if (Math.Abs(_clips[j].ToView) < Math.Abs(_clips[best].ToView)) best = j;
            }
            // _order is swapped together with _clips so each slot still names its deposit.
            if (best != i)
            {
                (_clips[i], _clips[best]) = (_clips[best], _clips[i]);
                (_order[i], _order[best]) = (_order[best], _order[i]);
            }
        }

        // Mined flags — maintained, not recomputed per frame: the
        // measurement walks the body's megatiles, so it runs at most once a second and only while a
        // mark will actually show.
        if (capped > 0)
        {
            ulong now = Time.GetTicksMsec();
            // Zero means never measured or reset by a list rebuild, so a fresh list measures at
            // once rather than waiting out the second.
            if (now - _minedMeasuredMsec >= MinedRefreshMsec || _minedMeasuredMsec == 0UL)
                MeasureMined(world, body, now);
        }

        bool callsWanted = false;
        for (int r = 0; r < capped; r++)
        {
            var deposit = _revealed[_order[r]];
            // MarkFor may swap nodes so that _marks[r] belongs to this deposit, and the tag pass
            // below relies on that.
            var mark = MarkFor(deposit, r);
            // Deposits with no counted region show zero mines.
            int mines = _mineCounts.TryGetValue(deposit.Id, out int counted) ? counted : 0;
            mark.Sync(body, in ground, worldOrigin, viewCentre, pxPerMetre, in _clips[r], half, cameraRotation,
                mines, ref callsWanted);
            if (!mark.Visible) mark.Visible = true;
        }

        // ---- tags: prominence order, skipping whatever would collide ----
        float sPad = AppTheme.Deck.S(4f);
        int kept = 0;
        // Greedy placement: a tag shows only if its padded rect overlaps no tag already kept, so
        // nearer sites win. Both rects carry the pad, so shown tags sit at least two pads apart,
        // and touching edges do not count as a collision.
        for (int r = 0; r < capped; r++)
        {
            var mark = _marks[r];
            bool wanted = mark.TagWanted;
            if (wanted)
            {
                var rect = mark.TagScreenRect.Grow(sPad);
                for (int k = 0; k < kept && wanted; k++)
                { if (_keptTags[k].Intersects(rect, false)) wanted = false; }
                if (wanted) _keptTags[kept++] = rect;
            }
            mark.ShowTag(wanted);
        }

        // ---- the rest ----
        for (int m = capped; m < _marks.Count; m++)
            if (_marks[m].Visible) _marks[m].Visible = false;

        // Written only on change, so Modulate is not touched every frame.
        if (fade != _appliedFade)
        {
            _appliedFade = fade;
            Modulate = new Color(1f, 1f, 1f, fade);
        }
        if (!_shown) { _shown = true; Visible = true; }
    }

    /// <summary>Off in space: no marks, no calls — and nothing reaches the back of a body.</summary>
    private void HideAll()
    {
        // Only the parent is hidden. The marks keep their own state and are re-synced before the
        // parent shows again.
        if (!_shown) return;
        _shown = false;
        Visible = false;
    }

    /// <summary>
    /// The list cache: the revealed deposits in the body's canonical order, rebuilt only when
    /// the body, the world or the Survey's version changes — the window's layout-cache pattern, so an
    /// open sheet costs nothing extra and a settlement landing still updates the site list.
    /// The version check is once a frame; re-enumerating and re-testing the standing per deposit is not.
    /// </summary>
    private void RefreshList(WorldState world, CelestialBody body)
    {
        // These are reference checks: a new WorldState forces a rebuild even for the same body,
        // and so does any Survey write that bumps the version.
        if (ReferenceEquals(body, _body) && ReferenceEquals(world, _listWorld) && world.SurveyViewVersion == _surveyVersion)
            return;

        _body = body;
        _listWorld = world;
        _surveyVersion = world.SurveyViewVersion;
        // Forces the mined counts to be re-measured for the new list on the next frame that shows
        // a mark.
        _minedMeasuredMsec = 0UL;
        _revealed.Clear();
        var all = ResourceDeposits.Of(body, world.SurveyView);
        // Filtering keeps the body's canonical order, so _order indices stay meaningful until the
        // next rebuild.
        for (int i = 0; i < all.Count; i++)
            if (world.SurveyView.IsRevealed(all[i])) _revealed.Add(all[i]);
        if (_clips.Length < _revealed.Count)
        {
            _clips = new DepositMarkNode.Clip[_revealed.Count];
            _order = new int[_revealed.Count];
        }
    }

    /// <summary>
    /// The mark at a prominence slot, keyed by the deposit it belongs to — so a frame that shows the
    /// same places in a different order reorders nodes rather than rebinding them.
    /// </summary>
    private DepositMarkNode MarkFor(ResourceDeposit deposit, int slot)
    {
        // Searches from slot upward, because lower slots are already claimed this frame and must
        // not be taken back.
        for (int k = slot; k < _marks.Count; k++)
            if (ReferenceEquals(_marks[k].Deposit, deposit))
            {
                if (k != slot) (_marks[slot], _marks[k]) = (_marks[k], _marks[slot]);
                return _marks[slot];
            }

        // A node is built only past the end of the list. Otherwise the node in this slot, which
        // matches nothing, is rebound. slot is always below capped, so at most MaxMarks nodes ever
        // exist, named Deposit0 to Deposit11.
        if (slot >= _marks.Count) // (MaxMarks marks are built lazily, once per site actually shown)
        {
            var fresh = new DepositMarkNode { Name = "Deposit" + _marks.Count };
            AddChild(fresh);
            _marks.Add(fresh);
        }
        _marks[slot].Bind(deposit, _body);
        return _marks[slot];
    }

    /// <summary>
    /// Runs this colony's worked metal sites under the body's megatiles (colony-extraction's standing
    /// "under a mining hull" tier) — the pass's <c>WorkedSiteHighlound</c> walk, so a patch only ever
    /// counts here if it would also glow on the ground.
    /// </summary>
    private void MeasureMined(WorldState world, CelestialBody body, ulong now)
    {
        // Taking the Max with 1 keeps a measurement at tick 0 from reading as never measured.
        _minedMeasuredMsec = Math.Max(now, 1UL); // (0 is "never measured")
        _mineCounts.Clear();
        // With no hardware on, the counts stay empty and every mark shows zero mines.
        if (!ColonyBudget.AnyHardwareOn(world, body)) return;

        string viewer = ColonyViewer.Key(world);
        var regions = ColonyBudget.Measure(world, body, viewer).Regions;
        // A deposit appearing in several regions keeps the last region's count.
        for (int i = 0; i < regions.Count; i++) _mineCounts[regions[i].Deposit.Id] = regions[i].Mines;
    }
}
