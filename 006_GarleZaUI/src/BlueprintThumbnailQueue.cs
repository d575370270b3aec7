using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Godot;
using GarleZa.Core.Rocket.Blueprint;
using GarleZa.Core.Rocket.Parts;
using GarleZa.Persistence;

namespace GarleZa.UI;

/// <summary>
/// One list's pictures, made on demand: the row's grey plate always
/// shows, and only rows the pane has brought near view are asked to load and
/// draw the blueprint. Baking is expensive, so it is one at a time, a frame
/// apart.
/// </summary>
internal sealed class BlueprintThumbnailQueue
{
    /// <summary>The size the rows draw at, in pixels.</summary>
    public const float Side = 40f;

    /// <summary>How far below the pane's view the queue reaches, in screens.</summary>
    private const float AheadScreens = 1f;

    /// <summary>How far above it, in screens.</summary>
    private const float BehindScreens = 0.5f;

    /// <summary>The bound on thumbnails the cache keeps.</summary>
    private const int CacheFiles = 512;

    /// <summary>The thumbnail's largest side, however big the panel.</summary>
    private const int MaxPixels = 512;

    /// <summary>Pictures shared by every list, keyed by file, stamp, catalog and size.</summary>
    private static readonly BlueprintThumbnailCache<Picture> Cache = new(CacheFiles);

    private readonly UiModal _modal;
    private readonly Node _host;
    private readonly Callable _pump;
    /// <summary>
    /// The handler is kept in a field because removing it needs the same delegate that was added.
    /// </summary>
    private readonly Godot.Range.ValueChangedEventHandler _onScroll;

    private BlueprintThumbnailBaker _baker;
    private int _generation;
    private int _pixels;
    private bool _queued;
    private bool _baking;
    private readonly List<Slot> _slots = new();

    public BlueprintThumbnailQueue(UiModal modal, Node host)
    {
        _modal = modal;
        _host = host;
        _pump = Callable.From(Pump);
        _onScroll = _ => Wake();

        VScrollBar bar = modal.Scroll.GetVScrollBar();
        bar.ValueChanged += _onScroll;
        modal.Scroll.Resized += Wake;
        // The bar or modal may be freed before the host leaves, so each is checked before it is
        // unhooked.
        host.TreeExiting += () =>
        {
            if (GodotObject.IsInstanceValid(bar))
            {
                bar.ValueChanged -= _onScroll;
            }
            if (GodotObject.IsInstanceValid(modal))
            {
                modal.Scroll.Resized -= Wake;
            }
        };
    }

    /// <summary>
    /// A row's picture: the grey plate the thumbnail sits on, sized to match
    /// the image, with <paramref name="image"/> to be filled in when the
    /// queue gets to it.
    /// </summary>
    public static Control Plate(out TextureRect image)
    {
        var holder = UiThemeBinding.WithUiColor(new ColorRect
        {
            MouseFilter = Control.MouseFilterEnum.Ignore,
            SizeFlagsVertical = Control.SizeFlags.ShrinkCenter,
            CustomMinimumSize = AppTheme.Size(Side, Side),
        }, BlueprintPreviewCanvas.PlateColor);

        image = new TextureRect
        {
            MouseFilter = Control.MouseFilterEnum.Ignore,
            ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize,
            StretchMode = TextureRect.StretchModeEnum.KeepAspectCentered,
        };
        image.SetAnchorsAndOffsetsPreset(Control.LayoutPreset.FullRect);
        holder.AddChild(image);
        return holder;
    }

    /// <summary>
    /// Forgets every pending request, for when a fresh list replaces the
    /// rows.
    /// </summary>
    public void Clear()
    {
        // Raising the generation stops draws still running from the old list from filling the new
        // rows. Their results are still cached.
        _generation++;
        _slots.Clear();
    }

    /// <summary>
    /// Asks for a row's picture. The cache answers at once when it can;
    /// otherwise the row waits for a draw. <paramref name="decode"/>
    /// runs on a worker. <paramref name="unreadable"/> runs — back on the main
    /// thread — when that decode fails, so the row can disable itself.
    /// </summary>
    public void Add(
        Control row,
        TextureRect image,
        string path,
        FileStamp stamp,
        Func<GridBlueprint> decode,
        Action unreadable = null)
    {
        // The key carries the catalog generation, so a changed catalog misses the cache and the
        // blueprint is drawn again.
        var key = new BlueprintThumbnailKey(path, stamp, PartCatalog.Generation, Pixels());
        if (Cache.TryGet(key, out Picture hit))
        {
            Show(image, hit, unreadable);
            return;
        }

        _slots.Add(new Slot
        {
            Row = row,
            Image = image,
            Key = key,
            Decode = decode,
            Unreadable = unreadable,
        });
    }

    /// <summary>
    /// Asks for a draw on a later frame; safe to call as often as anything
    /// moves.
    /// </summary>
    public void Wake()
    {
        // While a bake runs, Draw's finally wakes the queue, so nothing is scheduled here.
        if (_queued || _baking || _slots.Count == 0 || !Alive)
        {
            return;
        }
        _queued = true;
        // OneShot, with _queued, keeps at most one pump pending however often Wake is called.
        _host.GetTree().Connect(SceneTree.SignalName.ProcessFrame, _pump, (uint)GodotObject.ConnectFlags.OneShot);
    }

    private bool Alive =>
        GodotObject.IsInstanceValid(_host) && _host.IsInsideTree()
        && GodotObject.IsInstanceValid(_modal) && !_modal.IsClosing;

    /// <summary>
    /// The thumbnail's resolution: the square the screen draws it at, scaled
    /// by the layout scale and to the display's density, so the artwork is
    /// crisp in the window it was opened in.
    /// </summary>
    private int Pixels()
    {
        // The size is fixed on first use, so every key from this queue shares one pixel size.
        if (_pixels > 0)
        {
            return _pixels;
        }
        float scale = _modal.IsInsideTree() ? _modal.GetScreenTransform().Scale.X : 1f;
        // A screen scale below 1 counts as 1. If AppTheme.S gives 40 and the scale is 1.5, this is
        // ceil(60) = 60, clamped to 1..512.
        _pixels = Math.Clamp(Mathf.CeilToInt(AppTheme.S(Side) * Math.Max(1f, scale)), 1, MaxPixels);
        return _pixels;
    }

    private void Pump()
    {
        _queued = false;
        if (_baking || !Alive)
        {
            return;
        }

        ScrollContainer scroll = _modal.Scroll;
        float viewHeight = scroll.Size.Y;
        // For a 400-pixel view scrolled to 1000, rows between 800 and 1800 are eligible.
        float top = scroll.ScrollVertical - viewHeight * BehindScreens;
        float bottom = scroll.ScrollVertical + viewHeight * (1f + AheadScreens);

        // A row still laying out keeps the pump waking until its bounds are
        // real.
        bool waitForLayout = false;
        for (int i = 0; i < _slots.Count; i++)
        {
            Slot slot = _slots[i];
            // Started slots stay in the list and are skipped here.
            if (slot.Started || !GodotObject.IsInstanceValid(slot.Row) || !slot.Row.IsVisibleInTree())
            {
                continue;
            }
            // A zero height, or a chain that does not reach the pane, means layout has not settled
            // yet.
            if (slot.Row.Size.Y <= 0f || !TryContentY(slot.Row, scroll, out float y))
            {
                waitForLayout = true;
                continue;
            }
            if (y + slot.Row.Size.Y < top)
            {
                continue;
            }
            if (y > bottom)
            {
                // Slots are taken to be in list order, so once one lies below the window the rest
                // do too.
                break;
            }

            // Only one bake starts per pump. Draw's finally wakes the queue for the next slot.
            Draw(slot);
            return;
        }
        if (waitForLayout)
        {
            Wake();
        }
    }

    /// <summary>
    /// A row's top, measured up the tree to the pane's content: the row may
    /// sit inside other containers, so its own offset alone says nothing.
    /// False when the chain of controls does not reach the pane.
    /// </summary>
    private static bool TryContentY(Control row, ScrollContainer scroll, out float y)
    {
        y = 0f;
        for (Node node = row; node is Control control; node = node.GetParent())
        {
            // The pane's direct child is the content, so its own scroll offset is left out. That
            // keeps y in the same space as ScrollVertical.
            if (ReferenceEquals(node.GetParent(), scroll))
            {
                return true;
            }
            y += control.Position.Y;
        }
        return false;
    }

    private async void Draw(Slot slot)
    {
        // Marked first so no later pump picks this slot again, even if the draw is abandoned.
        slot.Started = true;
        _baking = true;
        int generation = _generation;
        Picture picture = null;
        try
        {
            GridBlueprint blueprint = null;
            try
            {
                // The decode runs on a worker. A throw becomes a cached unreadable picture, so the
                // same key is not retried.
                blueprint = await Task.Run(slot.Decode);
            }
            catch (Exception exception)
            {
                GD.PushWarning($"list picture: cannot read {slot.Key.Path}: {exception.Message}");
                picture = new Picture(null, Unreadable: true);
            }
            if (!Alive)
            {
                // Returning here caches nothing. The finally still clears _baking.
                return;
            }

            if (blueprint is not null)
            {
                // A blueprint with no parts is valid but draws nothing, so it
                // needs no baker work.
                Texture2D texture = null;
                if (blueprint.Parts.Count > 0)
                {
                    // A baker whose viewport is gone is replaced.
                    if (_baker is not { Alive: true })
                    {
                        _baker = new BlueprintThumbnailBaker(_modal);
                    }
                    // Held locally so the check after the await tests the baker that did the work.
                    BlueprintThumbnailBaker baker = _baker;
                    texture = await baker.Bake(blueprint, slot.Key.PixelSize);
                    if (!Alive || !baker.Alive)
                    {
                        return;
                    }
                }

                // A null texture is cached too, and the row keeps just its plate.
                picture = new Picture(texture, false);
            }
            if (picture is null)
            {
                return;
            }

            Cache.Put(slot.Key, picture);
            if (generation == _generation && GodotObject.IsInstanceValid(slot.Image))
            {
                Show(slot.Image, picture, slot.Unreadable);
            }
        }
        finally
        {
            // This runs on every path, including the early returns.
            _baking = false;
            Wake();
        }
    }

    private static void Show(TextureRect image, Picture picture, Action unreadable)
    {
        if (picture.Texture is not null)
        {
            image.Texture = picture.Texture;
        }
        if (picture.Unreadable)
        {
            unreadable?.Invoke();
        }
    }

    /// <summary>The cached picture: the render, or none, and whether the file could not be read.</summary>
    private sealed record Picture(Texture2D Texture, bool Unreadable);

    private sealed class Slot
    {
        public required Control Row;
        public required TextureRect Image;
        public required BlueprintThumbnailKey Key;
        public required Func<GridBlueprint> Decode;
        public Action Unreadable;
        public bool Started;
    }
}
