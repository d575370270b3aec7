using System.Globalization;
using Godot;
using GarleZa.Core.Bodies;
using GarleZa.Core.Colony;
using GarleZa.Mods;

namespace GarleZa.UI;

internal sealed partial class BodyStudioSceneController
{
#if GARLEZA_OTHER_VERSION // cannot compile: the compiled form of a pair-sum local function whose display struct (DefinitionScope) and lookup (LookupDefinition) no file declares; ConicMu (BodyStudioSceneController.LayerArrays.cs) sums the pair through MuSum
    /// <summary>
    /// Returns null when either id has no definition, otherwise the sum of both authored mu values,
    /// for example 3.0 + 0.5 = 3.5.
    /// </summary>
    static double? CombinedMuInspectionRadius(string primaryId, string secondaryId, ref DefinitionScope a)
    {
        var primary = LookupDefinition(primaryId, ref a);
        // The secondary lookup is skipped once the primary is missing.
        var secondary = primary is null
            ? null
            : LookupDefinition(secondaryId, ref a);
        return primary is null || secondary is null
            ? null
            : primary.AuthoredMu + secondary.AuthoredMu;
    }
#endif

    bool IsUnappliedForModStatus(ModApplyStatus status) =>
        status.Id == _request!.ModId && !status.Applied;

    bool IsForModInstalled(InstalledMod m) => m.Manifest.Id == _request!.ModId;
    bool IsUnappliedForMod(ModApplyStatus status) => IsUnappliedForModStatus(status);
    bool IsUnappliedForArtifactMod(ModApplyStatus status) => IsUnappliedForModStatus(status);

    sealed class ArtMapSlot
    {
        public ArtMapSlot(BodyArtFile file, string path)
        {
            File = file;
            Path = path;
        }

        public BodyArtFile File { get; }
        public string Path { get; }
        public byte[]? Bytes { get; set; }

        /// <summary>
        /// Recomputed on every read. Null when there are no bytes or the PNG dimensions cannot be
        /// read.
        /// </summary>
        public ArtCanvas? Canvas => Bytes != null &&
            ModAssetPathPolicy.TryReadPngDimensions(Bytes, out var w, out var h)
                ? new ArtCanvas(w, h)
                : null;
    }

    sealed record CavePreset(string Name, string Summary, string Icon,
        TerrainCaveDef Cave);

    sealed partial class FieldGridRow : Container
    {
        readonly bool _stacked;
        bool? _sortedStacked;

        public FieldGridRow()
            : this(false) { }

        public FieldGridRow(bool stacked)
        {
            _stacked = stacked;
            SizeFlagsHorizontal = SizeFlags.ExpandFill;
        }

        public bool Stacked => _stacked;
        public bool InlineWhenStacked { get; set; }

        public void SetReset(Button reset)
        {
            // Sort finds the key by this name. The custom minimum width is kept, but any custom
            // minimum height is dropped.
            reset.Name = "Reset";
            reset.CustomMinimumSize = new Vector2(
                reset.CustomMinimumSize.X, 0);
            AddChild(reset, false, InternalMode.Disabled);
        }

        Control? ResetKey() => GetNodeOrNull<Control>("Reset");

        /// <summary>
        /// Counts the stacked gap with the key, and is zero when there is no key.
        /// </summary>
        float ResetWidth(Control? reset) =>
            reset is null ? 0
                : reset.GetCombinedMinimumSize().X + Gap(true);

        /// <summary>
        /// The row is stacked when forced, or when it is narrower than the scaled threshold.
        /// </summary>
        bool StackedAt(float width) =>
            _stacked ||
            width < AppTheme.S(BodyStudioSceneController.FieldStackBelowWidth);

        float Gap(bool stacked) =>
            AppTheme.S(stacked ? 4f : 8f);

        bool TryParts(out Label label, out Control adornment, out Control line)
        {
            label = GetNodeOrNull<Label>("Caption")!;
            adornment = GetNodeOrNull<Control>("Adornment")!;
            line = GetNodeOrNull<Control>("Line")!;
            // All three named children must exist; otherwise the minimum size is zero and Sort
            // does nothing.
            return label is not null && adornment is not null && line is not null;
        }

        public override Vector2 _GetMinimumSize()
        {
            if (!TryParts(out var label, out var adornment, out var line))
                return Vector2.Zero;
            var labelSize = label.GetCombinedMinimumSize();
            var adornmentSize = adornment.GetCombinedMinimumSize();
            var lineSize = line.GetCombinedMinimumSize();
            // Uses the current width, so the minimum reported here follows the mode chosen at the
            // last size.
            bool stacked = StackedAt(Size.X);
            float width = Mathf.Max(labelSize.X + adornmentSize.X, lineSize.X + adornmentSize.X);
            if (stacked && InlineWhenStacked)
                return new Vector2(width, Mathf.Max(labelSize.Y, lineSize.Y));
            float height = stacked
                ? Mathf.Max(labelSize.Y, adornmentSize.Y) + Gap(true) + lineSize.Y
                : Mathf.Max(labelSize.Y, lineSize.Y);
            return new Vector2(width, height);
        }

        public override void _Notification(int what)
        {
            if (what == NotificationSortChildren)
                Sort();
        }

        void Sort()
        {
            if (!TryParts(out var label, out var adornment, out var line))
                return;
            var size = Size;
            bool stacked = StackedAt(size.X);
            float gap = Gap(stacked);
            float adornmentWidth = adornment.GetCombinedMinimumSize().X;
            if (stacked && InlineWhenStacked)
            {
                float lineWidth = line.GetCombinedMinimumSize().X;
                float labelWidth = Mathf.Max(0f, size.X - lineWidth - adornmentWidth - gap * 2f);
                float leftGroupWidth = Mathf.Min(CaptionTextWidth(label), labelWidth);

                FitChildInRect(label,
                    new Rect2(0, 0, labelWidth, size.Y));
                FitChildInRect(adornment,
                    new Rect2(leftGroupWidth + gap, 0, adornmentWidth, size.Y));
                FitChildInRect(line,
                    new Rect2(size.X - lineWidth, 0, lineWidth, size.Y));
            }
            else if (stacked)
            {
                float rowHeight = Mathf.Max(
                    label.GetCombinedMinimumSize().Y, adornment.GetCombinedMinimumSize().Y);
                var key = ResetKey();
                float labelWidth = Mathf.Max(
                    0f, size.X - adornmentWidth - gap - ResetWidth(key));
                float leftGroupWidth = Mathf.Min(CaptionTextWidth(label), labelWidth);

                FitChildInRect(label,
                    new Rect2(0, 0, leftGroupWidth, rowHeight));
                FitChildInRect(adornment,
                    new Rect2(leftGroupWidth + gap, 0, adornmentWidth, rowHeight));
                float lineY = rowHeight + gap;
                if (key is not null)
                {
                    var keySize = key.GetCombinedMinimumSize();
                    float keyHeight = Mathf.Max(keySize.Y, rowHeight);
                    // Centres the reset key on the caption row but never lets its bottom pass the
                    // line's top. With rowHeight 20, gap 4 and keyHeight 30, centring gives -5 and
                    // lineY - keyHeight gives -6, so the key sits at -6.
                    float keyY = Mathf.Min((rowHeight - keyHeight) / 2f, lineY - keyHeight);
                    FitChildInRect(key, new Rect2(Mathf.Max(0f, size.X - keySize.X), keyY, keySize.X, keyHeight));
                }
                FitChildInRect(line,
                    new Rect2(0, lineY, size.X, Mathf.Max(0f, size.Y - lineY)));
            }
            else
            {
                float adornmentSlot = line.GetCombinedMinimumSize().X + adornmentWidth;
                float labelWidth = Mathf.Clamp(
                    size.X * FieldLabelShare,
                    AppTheme.S(FieldLabelMinWidth),
                    AppTheme.S(AppTheme.IsMobile
                        ? FieldLabelMaxWidthMobile
                        : FieldLabelMaxWidth));
                // Shrinks the clamped label so the line's minimum and the adornment still fit, and
                // never lets it go below zero.
                labelWidth = Mathf.Max(0f, Mathf.Min(labelWidth, size.X - gap - adornmentSlot));
                FitChildInRect(label, new Rect2(0, 0, labelWidth, size.Y));

                float x = labelWidth + gap;
                FitChildInRect(adornment, new Rect2(x, 0, adornmentWidth, size.Y));

                x += adornmentWidth;
                // Caps the line so that the adornment plus the line never exceed
                // FieldLineMaxWidth.
                float lineWidth = Mathf.Min(
                    Mathf.Max(0f, size.X - x),
                    AppTheme.S(FieldLineMaxWidth) - adornmentWidth);
                FitChildInRect(line, new Rect2(x, 0, Mathf.Max(0f, lineWidth), size.Y));
            }

            // The minimum size depends on the stacked mode, so it is refreshed only when the mode
            // flips. The initial null makes the first sort always refresh it.
            if (_sortedStacked != stacked)
            {
                _sortedStacked = stacked;
                UpdateMinimumSize();
            }
        }

        static float CaptionTextWidth(Label label)
        {
            var font = label.GetThemeFont("font");
            int fontSize = label.GetThemeFontSize("font_size");
            if (font is null)
                return label.GetCombinedMinimumSize().X;
            // Round up and pad by one pixel so the last glyph is not clipped.
            return Mathf.Ceil(font.GetStringSize(label.Text,
                HorizontalAlignment.Left, -1, fontSize)
                .X) + 1f;
        }
    }

    readonly partial record struct PlumeSelection(bool Group, int Index)
    {
        /// <summary>
        /// A negative index means nothing is selected.
        /// </summary>
        public bool Any => Index >= 0;
        /// <summary>
        /// For example, a group with index 2 gives "group2". The invariant culture keeps the key
        /// the same in every locale.
        /// </summary>
        public string Key => (Group ? "group" : "plume")
            + Index.ToString(CultureInfo.InvariantCulture);
    }

    sealed record JumpEntry(
        string Id, string Name, string ParentId, double Order, string Icon,
        string Detail, bool Removed);

    sealed class OreGesture
    {
        /// <summary>
        /// -1 means no touch or region is being tracked.
        /// </summary>
        public int Touch = -1;
        public int Index = -1;
        public Vector2 Start;
        public Vector2 Last;
        public ResourceRegionEdge? Edge;
        public bool Dragging;
        public double StartPointer;
        public AuthoredResourceRegion? Original;
        public string? Before;
        public bool PassThrough;
    }
}
