using System;
using System.Text.Json.Nodes;
using Godot;
using GarleZa.Core.Maths;
using GarleZa.Mods;
using GarleZa.Engine;

namespace GarleZa.UI;

internal sealed partial class BodyStudioSceneController
{
    private string CandidateId()
    {
        return _model.DisplayValue("id").Trim();
    }

    private void SetStatus(string text, bool error = false, bool persistent = false)
    {
        _statusIsError = error;
        _statusText = text;
        // Empty text clears the hold, and persistent holds never expire. Errors stay for 7 s and
        // other messages for 4 s.
        _statusHoldUntilMsec = text.Length == 0
            ? 0UL
            : persistent ? ulong.MaxValue : Time.GetTicksMsec() + (error ? 7000UL : 4000UL);
        ApplyStatus();
    }

    private Color ColorFromBody()
    {
        // Alpha is ignored. For example, 0xFF336699 gives r 0.2, g 0.4 and b 0.6. Text that does
        // not parse falls back to the fixed default.
        return BodyHexColor.TryParse(_model.DisplayValue("appearance.surfaceColor"), out uint argb)
            ? new Color(((argb >> 16) & 255) / 255f, ((argb >> 8) & 255) / 255f, (argb & 255) / 255f)
            : Color.FromHtml("B8996B");
    }

    private static Texture2D? LoadPictureTexture(byte[]? bytes)
    {
        return TextureFromImage(DecodePictureImage(bytes));
    }

    private static Image? DecodePictureImage(byte[]? bytes)
    {
        if (bytes == null)
        {
            return null;
        }

        Image image = new();
        if (image.LoadPngFromBuffer(bytes) != Error.Ok)
        {
            return null;
        }

        // Dilation runs before GenerateMipmaps so the smaller levels are built from the dilated
        // pixels.
        BodyArtRgbDilation.Apply(image);
        image.GenerateMipmaps();
        return image;
    }

    private static Texture2D? TextureFromImage(Image? image)
    {
        return image == null ? null : ImageTexture.CreateFromImage(image);
    }

    private static bool TryNode(string text, BodyFieldKind kind, out JsonNode node)
    {
        text = text.Trim();
        switch (kind)
        {
            case BodyFieldKind.Number:
                if (BodyNumberText.TryParse(text, out double number))
                {
                    node = JsonValue.Create(number)!;
                    return true;
                }

                // Callers must check the return value; node is null on failure.
                node = null!;
                return false;
            case BodyFieldKind.Integer:
                if (BodyNumberText.TryParseInteger(text, out int integer))
                {
                    node = JsonValue.Create(integer)!;
                    return true;
                }

                node = null!;
                return false;
            case BodyFieldKind.Toggle:
                // This case never fails: anything other than "true" (any case) stores false.
                node = JsonValue.Create(string.Equals(text, "true", StringComparison.OrdinalIgnoreCase))!;
                return true;
            case BodyFieldKind.HexColor:
                if (BodyHexColor.TryParse(text, out uint argb))
                {
                    // Stored in BodyHexColor's canonical form rather than as typed.
                    node = JsonValue.Create(BodyHexColor.Format(argb))!;
                    return true;
                }

                node = null!;
                return false;
            default:
                // Other kinds store the trimmed text as a string.
                node = JsonValue.Create(text)!;
                return true;
        }
    }

    private static VBoxContainer BeginSection(VBoxContainer col, string title)
    {
        VBoxContainer root = SectionRootOf(col);
        AddSection(root, title);
        PanelContainer card = UiKit.RowCard();
        VBoxContainer inner = new()
        {
            SizeFlagsHorizontal = Control.SizeFlags.ExpandFill,
        };
        inner.AddThemeConstantOverride("separation", Mathf.RoundToInt(AppTheme.S(8f)));
        // A later BeginSection on this inner column reads this meta and adds to the page root.
        inner.SetMeta(SectionRootMeta, root);
        card.AddChild(inner);
        root.AddChild(card);
        return inner;
    }

    /// <summary>
    /// A section's inner column carries its page root in meta; any other column is its own root.
    /// </summary>
    private static VBoxContainer SectionRootOf(VBoxContainer col)
    {
        // A nested call therefore adds its section beside the current card, never inside it.
        return col.HasMeta(SectionRootMeta) && col.GetMeta(SectionRootMeta).As<VBoxContainer>() is { } root
            ? root
            : col;
    }

    private static void StyleStudioField(LineEdit edit, Vector2 minSize, int fontSize, bool outlined = true)
    {
        UiKit.ApplyLineEdit(edit, minSize, fontSize, outlined);
        edit.FocusEntered += () =>
        {
            // Deferred so the caret moves to the end once focus handling has run.
            Callable.From(() =>
            {
                // The field may have lost focus or been freed before the deferred call runs.
                if (!GodotObject.IsInstanceValid(edit) || !edit.HasFocus())
                {
                    return;
                }

                // Only a caret at column 0 moves, so a caret the user placed elsewhere is kept.
                if (edit.CaretColumn == 0)
                {
                    edit.CaretColumn = edit.Text.Length;
                }
            }).CallDeferred();
        };
    }

    // ── Units ────────────────────────────────────────────────────────────────

    /// <summary>
    /// Tapping the chip cycles the unit for its quantity and refreshes every row showing it.
    /// </summary>
    private void RegisterUnitRow(MeasureQuantity quantity, Button chip, Action refresh)
    {
        _unitRows.Add((quantity, chip, refresh));
        chip.Pressed += () =>
        {
            BodyStudioUnits.Cycle(quantity);
            RefreshUnitRows(quantity);
        };
    }

    private void RefreshUnitRows(MeasureQuantity quantity)
    {
        string symbol = BodyStudioUnits.Current(quantity).Symbol;
        string tooltip = BodyStudioUnits.ChipTooltip(quantity);
        // Walk backwards so RemoveAt drops freed chips without skipping the next entry.
        for (int index = _unitRows.Count - 1; index >= 0; index--)
        {
            (MeasureQuantity rowQuantity, Button chip, Action refresh) = _unitRows[index];
            if (!GodotObject.IsInstanceValid(chip))
            {
                _unitRows.RemoveAt(index);
                continue;
            }
            if (rowQuantity != quantity)
            {
                continue;
            }

            chip.Text = symbol;
            chip.TooltipText = tooltip;
            refresh();
        }
    }

    private static Button UnitChip(MeasureQuantity quantity)
    {
        Button chip = new()
        {
            Text = BodyStudioUnits.Current(quantity).Symbol,
            TooltipText = BodyStudioUnits.ChipTooltip(quantity),
        };
        // The node name is the quantity's enum name.
        chip.Name = "Unit_" + quantity;
        StyleTextTool(chip, AppTheme.MonoFont, fontSize: 12, tint: AppTheme.TextSecondary,
            padding: UnitChipPad());
        return chip;
    }

    /// <summary>
    /// Number rows accept calculation expressions ("25/4", "6*9"). Only single-number fields —
    /// free text and colours need their raw characters. Submit or losing focus finishes the
    /// calculation (see BodyNumberText.TrySettle).
    /// </summary>
    private static LineEdit.TextChangedEventHandler NumberAware(LineEdit edit, BodyFieldKind kind, Action<string> commit)
    {
        // Free text and colours commit their raw characters on every change.
        if (kind is not (BodyFieldKind.Number or BodyFieldKind.Integer))
        {
            return text => commit(text);
        }

        bool whole = kind == BodyFieldKind.Integer;
        edit.TooltipText = BodyNumberText.CalculationHint;
        // The field's handlers: typing commits complete values (regrouped where decimals may be
        // typed), and submit or losing focus settles a calculation.
        var field = new NumberFieldState { commit = commit, edit = edit, whole = whole, previous = edit.Text };
        edit.TextSubmitted += field.SettleOnSubmit;
        edit.FocusExited += field.Settle;
        return whole ? field.TrackText : field.RegroupText;
#if GARLEZA_OTHER_VERSION // another version's finishing of a calculation (BodyNumberText.TryFinishCalculation/JustifyPrecision/LooksLikeCalculation, StudioActionCatalog: no version here has them); the field's handlers are NumberFieldState's (BodyStudioSceneController.EditorStates.cs)
        string previous = edit.Text;

        void Finish(bool animate)
        {
            if (!GodotObject.IsInstanceValid(edit))
            {
                return;
            }

            string text = edit.Text;
            // Letters are stripped before evaluating, and an integer field finishes to a whole
            // number. The justified text replaces the field only when evaluation changed it.
            if (BodyNumberText.TryFinishCalculation(StudioActionCatalog.StripLetters(text), out string finished, whole))
            {
                text = finished;
                if (text != edit.Text)
                {
                    edit.Text = BodyNumberText.JustifyPrecision(text);
                }
            }

            previous = edit.Text;
            commit(edit.Text);
        }

        // Enter and focus loss both finish, so clicking away commits the same value as submitting.
        edit.TextSubmitted += _ => Finish(animate: true);
        edit.FocusExited += () => Finish(animate: true);

        if (whole)
        {
            return text => commit(text);
        }

        return text =>
        {
            // While typing, even an unfinished expression is committed as raw text.
            commit(text);
            if (!BodyNumberText.LooksLikeCalculation(text))
            {
                previous = text;
            }
        };
#endif
    }

    /// <summary>
    /// Attaches a tappable swatch to a colour field (#RRGGBB / #RRGGBBAA) that opens the colour
    /// picker and commits the picked value.
    /// </summary>
    private void AddColorSwatch(Container controls, LineEdit edit, string label, Action<string> commit, bool withAlpha = false)
    {
        // An existing placeholder is kept.
        if (edit.PlaceholderText.Length == 0)
        {
            edit.PlaceholderText = withAlpha ? "#RRGGBBAA" : "#RRGGBB";
        }
        ColourSwatchField.Attach(edit, SwatchArgb, () =>
        {
            // Capture the colour this tap starts from; the final callback relies on it.
            string opened = edit.Text;
            BuilderColorPicker.Open(_uiLayer ?? (Node)_host, label, BodyFieldText.PickerSeed(SwatchArgb(opened), withAlpha),
                false, argb =>
                {
                    // A null argb commits nothing.
                    if (argb == null)
                    {
                        return;
                    }

                    // The field may have been freed while the picker was open; only touch it
                    // while it is still alive.
                    bool alive = GodotObject.IsInstanceValid(edit) && !edit.IsQueuedForDeletion();
                    // If the field is gone, the picked colour is merged onto the text seen when
                    // the picker opened.
                    string picked = BodyFieldText.PickedColor(argb.Value, alive ? edit.Text : opened, withAlpha);
                    if (alive)
                    {
                        edit.Text = picked;
                        ColourSwatchField.Refresh(edit, SwatchArgb(picked));
                    }

                    // Commits even when the field was freed, so the model still receives the pick.
                    commit(picked);
                }, withAlpha);
        }, Loc.T("Tap the swatch to pick a color"));
    }

    /// <summary>The argb a swatch would show for this text, or null when it carries none.</summary>
    private static uint? SwatchArgb(string text)
    {
        return BodyHexColor.TryParse(text, out uint argb) ? argb : null;
    }

    /// <summary>The text a field shows for the model's value, in the display unit where one applies.</summary>
    private static string FieldText(
        BodyFieldKind kind, MeasureQuantity? quantity, bool colorAlpha, string modelText)
    {
        return kind switch
        {
            BodyFieldKind.Number => quantity is { } q ? BodyStudioUnits.ToDisplay(q, modelText) : BodyFieldText.Number(modelText),
            BodyFieldKind.Integer => BodyFieldText.Integer(modelText),
            BodyFieldKind.HexColor => BodyFieldText.Color(modelText, colorAlpha),
            _ => modelText,
        };
    }

    /// <summary>
    /// The display text of one key of an object item in the effective array, or null when the
    /// item is missing or not an object.
    /// </summary>
    private string? ArrayItemText(string path, int index, string key)
    {
        JsonArray array = EffectiveArray(path);
        // A missing key yields "" through FormatNode.
        return index >= array.Count || array[index] is not JsonObject item ? null : FormatNode(item[key]);
    }

    /// <summary>
    /// A JSON value as the editor shows it: numbers in the project's own format, booleans as
    /// "true"/"false", strings verbatim; empty for anything that is not a value.
    /// </summary>
    private static string FormatNode(JsonNode? node)
    {
        if (node is not JsonValue value)
        {
            return "";
        }
        // Integer types are tried before floating ones so whole numbers keep their integer form, and
        // double before float so a number read from a file keeps every digit it was written with.
        // Bool comes after all numeric types.
        if (value.TryGetValue(out int i))
        {
            return BodyNumberText.Format(i);
        }
        if (value.TryGetValue(out long l))
        {
            return BodyNumberText.Format(l);
        }
        if (value.TryGetValue(out double d))
        {
            return BodyNumberText.Format(d);
        }
        if (value.TryGetValue(out float f))
        {
            return BodyNumberText.Format(f);
        }
        if (value.TryGetValue(out decimal m))
        {
            return BodyNumberText.Format(m);
        }
        if (value.TryGetValue(out bool flag))
        {
            return flag ? "true" : "false";
        }
        // Any other kind of value falls back to its JSON text.
        return value.TryGetValue(out string? text) ? text : value.ToString();
    }

    private static string? StringAt(JsonObject? obj, string key)
    {
        // A missing key, null object or non-string value gives null.
        return (obj?[key] as JsonValue)?.TryGetValue(out string? value) == true ? value : null;
    }

    private static double NumberAt(JsonObject obj, string key, double fallback)
    {
        // obj must not be null. A missing or non-numeric value returns fallback.
        return (obj[key] as JsonValue)?.TryGetValue(out double value) == true ? value : fallback;
    }

    private static int StableHash(string text)
    {
        int hash = 17;
        foreach (char c in text)
        {
            // Overflow wraps in C#'s default unchecked context. Unlike string.GetHashCode, this
            // stays the same across runs. For example, "ab" gives 17*31+97 = 624, then 624*31+98 =
            // 19442.
            hash = (hash * 31) + c;
        }
        return hash;
    }

    private static void ClearChildren(Node node)
    {
        // GetChildren returns a copy, so detaching inside the loop does not disturb it.
        foreach (Node child in node.GetChildren())
        {
            DetachAndQueueFree(child);
        }
    }

    /// <summary>
    /// Detach before freeing: <c>QueueFree</c> alone keeps the node under its parent until the
    /// frame's deletion step, so a sibling scan would still count it.
    /// </summary>
    private static void DetachAndQueueFree(Node? node)
    {
        // Null or already freed nodes are ignored, so repeated calls are harmless.
        if (node == null || !GodotObject.IsInstanceValid(node))
        {
            return;
        }

        node.GetParent()?.RemoveChild(node);
        node.QueueFree();
    }
}
