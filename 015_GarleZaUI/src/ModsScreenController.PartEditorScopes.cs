using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json.Nodes;
using Godot;
using GarleZa.Core.Maths;
using GarleZa.Core.Rocket.Parts;
using GarleZa.Mods.Codec;

namespace GarleZa.UI;

// The part editor's row scopes that its pieces name and no piece holds: the "More pictures"
// section (RebuildMoreArt), its slot, layer, kind and start-skin rows, and the compound rows
// (RebuildCompound); with the small helpers those rows and the picture list call.
internal sealed partial class ModsScreenController
{
    private sealed class MoreArtScope
    {
        public PartEditorScope owner;
        public VBoxContainer body;
        public LayeredArtRef layered;
        public List<string> skinTags;

        internal bool IsLayerKind(string kind) => string.Equals(kind, layered.LayerKind, StringComparison.OrdinalIgnoreCase);

        /// <summary>One share of the moving layer (a pivot or box edge, 0 to 1), written back through set.</summary>
        internal void AddLayerNumber(string key, string label, double value, string hint,
            Func<LayeredArtRef, double, LayeredArtRef> set)
        {
            Control line = owner.owner.PartFieldLine(label, value.ToString("0.###", CultureInfo.InvariantCulture), out LineEdit input);
            input.Name = "layered_" + key;
            Label error = owner.ErrorLabel("layered." + key);
            input.TextChanged += text =>
            {
                owner.HideError("layered." + key);
                if (!NumberInput.TryParse(text, out double share) || share < 0 || share > 1)
                {
                    // The mark keeps the save from writing a half-typed layer.
                    owner.state.LayeredBadFields.Add(key);
                    error.Text = Loc.T("Enter a share from 0 to 1.");
                    error.Visible = true;
                    return;
                }
                owner.state.LayeredBadFields.Remove(key);
                if (owner.state.LayeredArt != null)
                    owner.SetLayeredArt(set(owner.state.LayeredArt, share));
            };
            body.AddChild(FieldBox(line, hint, error));
        }

        internal void OnSkinTagSelected(long index)
        {
            // Index 0 is "None"; the tags follow it.
            owner.state.SkinTag = index <= 0 ? null : skinTags[(int)index - 1];
            // A start skin from another family would name a skin the part cannot wear.
            if (owner.state.SkinTag == null || !PartSkinCatalog.All.Any(skin => skin.Id == owner.state.StartSkinId
                    && skin.Tags.Contains(owner.state.SkinTag)))
                owner.state.StartSkinId = null;
            owner.RebuildMoreArt();
            owner.RefreshPreview();
        }

        /// <summary>A choice of the look a newly placed copy starts with; "None" leaves it unset.</summary>
        internal void AddStartStyleChoice(string label, string key, string current, IEnumerable<(string, string)> options,
            Action<string> set)
        {
            var edit = new ChoiceEdit { selected = current, set = set, choices = options.ToList(), owner = this };
            string[] names = new[] { Loc.T("None") }.Concat(edit.choices.Select(choice => choice.Item2)).ToArray();
            int shown = edit.choices.Any(edit.IsSelectedEntry) ? edit.choices.FindIndex(edit.IsSelected) + 1 : 0;
            Control line = owner.owner.ChoiceLine(label, names, shown, out OptionButton choice);
            choice.Name = key;
            choice.ItemSelected += edit.OnItemSelected;
            body.AddChild(FieldBox(line, "", owner.ErrorLabel(key)));
        }
    }

    private sealed class ArtSlotEdit
    {
        public MoreArtScope scope;
        public PartEditorModel.ArtSlot slot;
        public string key;

        internal void ChoosePicture()
        {
            PartEditorScope editor = scope.owner;
            PicturePicker.Open(editor.overlay, editor.owner.BuildMovingPartsAssets(editor.draftId), reference =>
            {
                editor.state.Art[key] = reference;
                editor.RebuildMoreArt();
                editor.RefreshPreview();
            }, editor.ShowArtError, Loc.F("Choose {0}", Loc.T(slot.Label).ToLowerInvariant()), null);
        }

        internal void Clear()
        {
            scope.owner.state.Art[key] = null;
            scope.owner.RebuildMoreArt();
            scope.owner.RefreshPreview();
        }
    }

    private sealed class LayerPictureEdit
    {
        public MoreArtScope scope;
        public string which;
        public string layerLabel;

        internal void ChoosePicture()
        {
            PartEditorScope editor = scope.owner;
            PicturePicker.Open(editor.overlay, editor.owner.BuildMovingPartsAssets(editor.draftId), reference =>
            {
                // Picking either picture starts a moving layer when there is none yet, of the kind
                // that suits the part's main type.
                LayeredArtRef current = editor.state.LayeredArt ?? new LayeredArtRef { LayerKind = PartEditorModel.LayerKindFor(PartEditorModel.MainTypeOf(editor.state)) };
                editor.SetLayeredArt(which == "main" ? current with { MainTexture = reference } : current with { RotorTexture = reference });
                editor.RebuildMoreArt();
            }, editor.ShowLayerError, Loc.F("Choose {0}", layerLabel.ToLowerInvariant()), null);
        }
    }

    private sealed class LayerKindEdit
    {
        public MoreArtScope scope;
        public string[] kinds;

        internal void OnKindSelected(long index)
        {
            if (scope.owner.state.LayeredArt == null) return;
            scope.owner.SetLayeredArt(scope.owner.state.LayeredArt with { LayerKind = kinds[(int)index] });
            // The kind decides the warning and the hint under the choice.
            scope.owner.RebuildMoreArt();
        }
    }

    private sealed class StartSkinEdit
    {
        public MoreArtScope scope;
        public List<PartSkinDef> familySkins;

        internal void OnSkinSelected(long index)
        {
            // Index 0 is "None"; the family's skins follow it.
            scope.owner.state.StartSkinId = index <= 0 ? null : familySkins[(int)index - 1].Id;
            scope.owner.RefreshPreview();
        }
    }

    private sealed class CompoundRowEdit
    {
        public PartEditorScope owner;
        public int index;
        public Label idHint;

        private CompoundPartChild Child
        {
            get => owner.state.Compound[index];
            set => owner.state.Compound[index] = value;
        }

        internal void OnKeyChanged(string key)
        {
            Child = WithChild(Child, key.Trim(), null, null, null, null, null);
            owner.HideError("compound");
        }

        /// <summary>Names the part an id places, or says that no part has it.</summary>
        internal void ShowIdHint(string catalogId)
        {
            PartDef placed = catalogId.Trim().Length == 0 ? null : PartCatalog.TryById(catalogId.Trim());
            idHint.Text = catalogId.Trim().Length == 0 ? Loc.T("The id of a part from this mod or the game.")
                : placed != null ? Loc.F("Places {0}.", placed.Name)
                : Loc.T("No part has this id yet. A part of this mod appears once the mod is saved.");
        }

        internal void OnIdChanged(string catalogId)
        {
            Child = WithChild(Child, null, catalogId.Trim(), null, null, null, null);
            ShowIdHint(catalogId);
            owner.HideError("compound");
        }

        /// <summary>A whole number of grid cells, written back through set.</summary>
        internal void AddCellsField(string label, long cells, string key, Func<CompoundPartChild, long, CompoundPartChild> set,
            string hint)
        {
            Control line = owner.owner.PartFieldLine(label, cells.ToString(CultureInfo.InvariantCulture), out LineEdit input);
            input.Name = "compound_" + index + "_" + key;
            input.TextChanged += text =>
            {
                // A cell count that does not read as a whole number marks the row, so the save
                // refuses it rather than writing a stale offset.
                string cell = index + ":" + key;
                if (long.TryParse(text.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out long value))
                {
                    owner.state.CompoundBadCells.Remove(cell);
                    Child = set(Child, value);
                }
                else owner.state.CompoundBadCells.Add(cell);
            };
            owner.compoundBox.AddChild(FieldBox(line, hint));
        }

        internal void OnTurnSelected(long turn) => Child = WithChild(Child, null, null, null, null, (int)turn, null);

        internal void OnMirroredToggled(bool on) => Child = WithChild(Child, null, null, null, null, null, on);

        internal void Remove()
        {
            owner.state.Compound.RemoveAt(index);
            owner.RebuildCompound();
        }
    }

    private sealed partial class PartEditorScope
    {
        /// <summary>The whole family as the form builds it now, or null while it does not build.</summary>
        internal PartDef CurrentFamily() => PartEditorModel.Build(ResolvePartId(), familyState, familyTemplate, out _, out _, null);

        /// <summary>Reads a positive size in metres, or reports why it is not one.</summary>
        internal static bool DimensionValue(string label, string text, out double value, Action<string> report)
        {
            if (NumberInput.TryParse(text, out value) && value > 0 && double.IsFinite(value))
                return true;
            report(Loc.F("{0} must be a number above 0.", Loc.T(label)));
            return false;
        }

        /// <summary>One labelled number of a nozzle card in the compact layout.</summary>
        internal void CompactCoordinateField(string label, string value, Action<string> set, ref VBoxContainer box)
        {
            Control line = owner.PartFieldLine(label, value, out LineEdit input);
            input.TextChanged += text => set(text);
            input.FocusExited += RefreshPreview;
            box.AddChild(line);
        }

        /// <summary>The moving pieces changed: their rows and the no-picture hint follow.</summary>
        internal void OnMovingPartsChanged()
        {
            Draw();
            UpdateNoPictureHint();
        }

        /// <summary>Keeps the open state of the picture list's sections across a redraw.</summary>
        internal void SaveSectionStates()
        {
            if (!GodotObject.IsInstanceValid(picturesBox)) return;
            foreach (Node child in picturesBox.GetChildren())
                if (child is UiDisclosure section)
                    familyState.UploadsOpen = section.Expanded;
        }
    }

    /// <summary>A picture reference as a row names it: its file name, without the folder.</summary>
    private static string DescribeImage(string reference)
    {
        string name = reference.Replace('\\', '/');
        int slash = name.LastIndexOf('/');
        return slash >= 0 ? name[(slash + 1)..] : name;
    }

    /// <summary>An id for a new moving piece, taken from its picture's name and free among the pieces.</summary>
    private static string NextPieceId(List<DeployablePieceSpec> pieces, string reference)
    {
        string stem = System.IO.Path.GetFileNameWithoutExtension(DescribeImage(reference));
        string baseId = new string(stem.Select(ch => char.IsLetterOrDigit(ch) ? char.ToLowerInvariant(ch) : '_').ToArray()).Trim('_');
        if (baseId.Length == 0) baseId = "piece";
        string id = baseId;
        for (int n = 2; pieces.Any(piece => piece.Id == id); n++)
            id = baseId + "_" + n;
        return id;
    }

    /// <summary>A settings row with the given values changed; an empty label returns to the editor's own wording.</summary>
    private static PartSettingDescriptor WithSetting(PartSettingDescriptor row, string label, double? min, bool setMin,
        double? max, bool setMax, bool? hidden) => new()
    {
        Target = row.Target,
        Label = label == null ? row.Label : label.Length == 0 ? null : label,
        Min = setMin ? min : row.Min,
        Max = setMax ? max : row.Max,
        Hidden = hidden ?? row.Hidden,
    };

    /// <summary>A compound child with the given values changed; null keeps a value.</summary>
    private static CompoundPartChild WithChild(CompoundPartChild child, string key, string catalogId, long? gridX,
        long? gridY, int? rotation, bool? mirrored) => new()
    {
        Key = key ?? child.Key,
        CatalogId = catalogId ?? child.CatalogId,
        VariantId = child.VariantId,
        WidthMetres = child.WidthMetres,
        HeightMetres = child.HeightMetres,
        GridX = gridX ?? child.GridX,
        GridY = gridY ?? child.GridY,
        Rotation = rotation ?? child.Rotation,
        Mirrored = mirrored ?? child.Mirrored,
    };

    /// <summary>A look with its paint base ("white") or lit windows ("lit") picture set, or cleared by null.</summary>
    private static PartTextureStyleRef WithLookLayer(PartTextureStyleRef look, string lookKey, string reference) => new()
    {
        Id = look.Id,
        Name = look.Name,
        Texture = look.Texture,
        TextureWhite = lookKey == "white" ? reference : look.TextureWhite,
        TextureLit = lookKey == "lit" ? reference : look.TextureLit,
    };

    /// <summary>
    /// The text a built part saves as, to tell an edit from the clean state; while the form does not
    /// build, its typed values stand in.
    /// </summary>
    private static string PartFingerprint(PartDef built, PartEditorState form) => built != null
        ? PartDefCodec.ToJson(built).ToJsonString()
        : string.Join("|", form.Values.OrderBy(pair => pair.Key, StringComparer.Ordinal).Select(pair => pair.Key + "=" + pair.Value));
}
