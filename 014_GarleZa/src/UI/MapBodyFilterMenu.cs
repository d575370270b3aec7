/*
 * Shows a popup list of toggle rows, one per map body category, and lets the user hide or show
 * each one. _Ready must run first, since it creates the menu surface that OpenBeside, IsOpen and
 * Close depend on. OpenBeside fills the surface with rows whose lit state mirrors
 * HiddenCategories, and each press edits that set in place and then fires Changed. _Input closes
 * the menu on a press outside its card, and closing clears the row lookup.
 */
using Godot;
using GarleZa.Engine.Audio;
using GarleZa.UI.Hud;
using System;
using System.Collections.Generic;
using GarleZa.Engine;

namespace GarleZa.UI
{
    public partial class MapBodyFilterMenu : Control
    {
        public const float Width = 300f;

        private DeckMenuSurface _surface;
        private readonly Dictionary<string, DeckToggleRow> _rows = new();

        /// <summary>
        /// Holds the ids of hidden categories; a row is lit when its id is absent. Rows add and
        /// remove ids on this same set object, so a caller that assigns its own set sees each edit
        /// directly.
        /// </summary>
        public ISet<string> HiddenCategories { get; set; } = new HashSet<string>();
        public Action Changed { get; set; }
        /// <summary>
        /// These flags are read only when the menu opens, so changing them while it is open takes
        /// effect on the next open.
        /// </summary>
        public bool IncludePlayers { get; set; }
        public bool IncludeLagrangePoints { get; set; }
        public bool IncludeCommLinks { get; set; }
        public bool IsOpen => _surface?.IsOpen ?? false;
        public Rect2 CardRect => _surface?.CardRect ?? default;

        public bool ContainsPoint(Vector2 point)
            => IsOpen && CardRect.HasPoint(point);

        public override void _Ready()
        {
            // Ignore lets clicks fall through this full-screen control to whatever lies beneath
            // it.
            MouseFilter = MouseFilterEnum.Ignore;
            SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
            _surface = new DeckMenuSurface(this, GarleZa.Loc.T("Map layers"), 240f);
            // Clearing on close drops the rows of the closed menu, so the lookup never holds rows
            // from an earlier opening.
            _surface.Closed += _rows.Clear;
        }

        public override void _Input(InputEvent @event)
        {
            if (!IsOpen) return;

            // A tap or left/right/middle click outside the menu closes it and
            // is consumed. A press on the menu itself is let through, so the
            // rows can react; other events are ignored.
            Vector2? pos = @event is InputEventScreenTouch t && t.Pressed ? t.Position
                : @event is InputEventMouseButton m && m.Pressed
                    && m.ButtonIndex is MouseButton.Left or MouseButton.Right or MouseButton.Middle
                    && !PointerInput.IsEmulatedMouse(m) ? m.Position
                : (Vector2?)null;
            // Events other than the listed presses give null and pass untouched.
            if (pos == null || ContainsPoint(pos.Value)) return;

            Close();
            GetViewport().SetInputAsHandled();
        }

        /// <summary>Opens the map-layer menu under the given button.</summary>
        public void OpenBeside(Rect2 buttonGlobalRect)
        {
            // Returning when already open prevents a second set of rows being added to the same
            // surface.
            if (IsOpen) return;
            if (_surface == null) return;

            var deckBox = _surface.Open(buttonGlobalRect);

            // On mobile the rows sit in a grid with two columns in portrait and three otherwise.
            Container box = AppTheme.IsMobile
                ? new GridContainer { Columns = AppTheme.IsPortrait ? 2 : 3, SizeFlagsHorizontal = SizeFlags.ExpandFill }
                : new VBoxContainer { SizeFlagsHorizontal = SizeFlags.ExpandFill };
            box.MouseFilter = MouseFilterEnum.Ignore;
            int sep = Mathf.RoundToInt(AppTheme.Deck.S(4f));
            box.AddThemeConstantOverride("separation", sep);
            box.AddThemeConstantOverride("h_separation", sep);
            box.AddThemeConstantOverride("v_separation", sep);
            deckBox.AddChild(box);

            foreach (var cid in MapBodyCategories.All)
            {
                if (cid == "players" && !IncludePlayers) continue;
                if (cid == "lagrangePoints" && !IncludeLagrangePoints) continue;
                if (cid == "commLinks" && !IncludeCommLinks) continue;

                var id = cid;
                var row = new DeckToggleRow
                {
                    Text = MapBodyCategories.DisplayName(cid),
                    Touch = AppTheme.IsMobile,
                    SizeFlagsHorizontal = SizeFlags.ExpandFill,
                    Lit = !HiddenCategories.Contains(cid),
                };
                row.Pressed += () =>
                {
                    UiAudio.Instance?.PlayClick();
                    bool wasHidden = HiddenCategories.Contains(id);
                    if (wasHidden) HiddenCategories.Remove(id);
                    else HiddenCategories.Add(id);
                    // Example: a hidden id is removed from the set, so the row becomes lit (true);
                    // a visible id is added, so it goes dark.
                    row.Lit = wasHidden;
                    Changed?.Invoke();
                };
                _rows[cid] = row;
                box.AddChild(row);
            }

            // Runs after all rows are added, so it covers every row in the box.
            UiFocus.DisableForTree(box);
        }

        public void Close() => _surface?.Close();
    }
}
