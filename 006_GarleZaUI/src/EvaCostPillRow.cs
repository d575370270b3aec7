/*
 * Shows a horizontal row of material cost pills for one blueprint, pricing it once and caching the
 * bill. Price decodes the blueprint on the thread pool and turns it into a MaterialBill. It stores
 * that bill in a static cache shared by all rows, then builds the pill list and the minimum size.
 * _Draw lays the pills out with the same widths and gaps, so the drawing fits that size.
 */
using System.IO;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Godot;
using GarleZa.Core.Colony;
using GarleZa.Core.Rocket.Blueprint;
using GarleZa.Core.Rocket.Parts;

namespace GarleZa.UI;

public partial class EvaCostPillRow : Control
{
    /// <summary>
    /// Keyed by blueprint key plus PartCatalog.Generation, so a change of generation makes earlier
    /// entries miss and forces a fresh decode.
    /// </summary>
    static readonly ConcurrentDictionary<string, MaterialBill> Prices = new();
    /// <summary>
    /// At most two decodes run at once across all rows; the release sits in finally so a throwing
    /// decode still frees its slot.
    /// </summary>
    static readonly SemaphoreSlim Readers = new(2);
    (ResourceKind Kind, double Kg)[] _items = System.Array.Empty<(ResourceKind, double)>();

    public EvaCostPillRow()
    {
        // Ignores the mouse so input reaches controls beneath, and stays hidden until Price finds
        // something to show.
        MouseFilter = MouseFilterEnum.Ignore;
        TextureFilter = TextureFilterEnum.LinearWithMipmaps;
        Visible = false;
    }

    /// <summary>
    /// Fills this row with the blueprint's material bill, decoded on a background thread.
    /// </summary>
    public async void Price(string key, System.Func<GridBlueprint?> decode)
    {
        string cacheKey = key + "|" + PartCatalog.Generation;
        if (!Prices.TryGetValue(cacheKey, out var bill))
        {
            MaterialBill price;
            // Only read, access, data, format and JSON failures are swallowed, and nothing is
            // cached for them; any other exception escapes this async void method.
            try
            {
                MaterialBill? decoded = await Task.Run(async () =>
                {
                    await Readers.WaitAsync();
                    try
                    {
                        GridBlueprint? blueprint = decode();
                        return blueprint == null ? null : (MaterialBill?)MaterialCost.OfBlueprint(blueprint);
                    }
                    finally
                    {
                        Readers.Release();
                    }
                });
                // A null blueprint leaves the row as it was and caches nothing, so the next call
                // decodes again.
                if (decoded == null)
                {
                    return;
                }

                price = decoded.Value;
            }
            catch (IOException) { return; }
            catch (System.UnauthorizedAccessException) { return; }
            catch (InvalidDataException) { return; }
            catch (System.FormatException) { return; }
            catch (System.Text.Json.JsonException) { return; }

            bill = Prices[cacheKey] = price;
        }

        // The node may have been freed while the decode was awaited, so it is checked before any
        // property is touched.
        if (!IsInstanceValid(this))
        {
            return;
        }

        var items = new List<(ResourceKind Kind, double Kg)>();
        foreach (ResourceKind kind in ResourceKinds.All)
        {
            // Amounts of 0.5 kg or less are dropped, since Amount would round them to 0kg; 0.4 kg
            // of a kind shows no pill.
            if (bill[kind] > 0.5)
            {
                items.Add((kind, bill[kind]));
            }
        }

        _items = items.ToArray();
        int font = AppTheme.FontSize(11);
        float width = 0;
        foreach ((ResourceKind kind, double kg) in _items)
        {
            // Every pill, the last included, adds a 4-unit gap, the same step _Draw advances by.
            width += EvaCostPills.Width(kind, kg, font) + AppTheme.S(4);
        }

        CustomMinimumSize = new Vector2(Mathf.Ceil(width), Mathf.Ceil(AppTheme.S(EvaCostPills.PillHeight)));
        Visible = _items.Length != 0;
        QueueRedraw();
    }

    public override void _Draw()
    {
        int font = AppTheme.FontSize(11);
        float x = 0;
        foreach ((ResourceKind kind, double kg) in _items)
        {
            float width = EvaCostPills.Width(kind, kg, font);
            EvaCostPills.Draw(this, new Rect2(x, 0, width, AppTheme.S(EvaCostPills.PillHeight)), kind, kg, false, font);
            x += width + AppTheme.S(4);
        }
    }
}
