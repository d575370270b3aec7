/*
 * A wrapping HUD label whose font size, line spacing and minimum width all follow the Deck theme's
 * scale through Apply, which reruns when the token, the wrap width or the theme changes. Text
 * passed to SetText is shown with each whole-word "DV" as "Δv".
 */
using System.Text.RegularExpressions;
using Godot;

namespace GarleZa.UI.Hud;

/// <summary>
/// A deck paragraph: soft-wraps, so it grows rows.
/// </summary>
public partial class DeckParagraph : Label
{
    /// <summary>An already-assembled number sentence: "DV" on the wire, "Δv" on the screen.</summary>
    private static readonly Regex ClassicDeltaV = new("\\bDV\\b", RegexOptions.CultureInvariant);

    /// <summary>
    /// The Label holds this same object, so later edits to its fields restyle the text without
    /// reassigning it.
    /// </summary>
    private readonly LabelSettings _settings = new LabelSettings();
    private int _token = 12;
    private float _wrapWidth = 232f;
    private bool _bold;
    private string _source = "";

    public DeckParagraph()
    {
        MouseFilter = MouseFilterEnum.Ignore;
        AutowrapMode = TextServer.AutowrapMode.WordSmart;
        _settings.Font = AppTheme.HudFont;
        _settings.FontColor = AppTheme.Deck.Label;
        LabelSettings = _settings;
        Apply();
    }

    public int FontToken
    {
        get => _token;
        set
        {
            if (_token == value) return;
            _token = value;
            Apply();
        }
    }

    public float WrapWidth
    {
        get => _wrapWidth;
        set
        {
            if (Mathf.IsEqualApprox(_wrapWidth, value)) return;
            _wrapWidth = value;
            Apply();
        }
    }

    public bool Bold
    {
        get => _bold;
        set { if (_bold == value) return; _bold = value; _settings.Font = value ? AppTheme.HudBoldFont : AppTheme.HudFont; }
    }

    public Color Color
    {
        get => _settings.FontColor;
        set { if (_settings.FontColor == value) return; _settings.FontColor = value; }
    }

    /// <summary>Reports author prose with "DV"; the reader reads it with its sign.</summary>
    public void SetText(string text)
    {
        // The comparison uses the unrewritten source, not Text: "DV 3" is stored as is while "Δv
        // 3" is shown.
        if (_source == text) return;
        _source = text;
        // The word boundaries leave a longer word such as "ADV" unchanged.
        Text = text.Contains("DV", System.StringComparison.Ordinal) ? ClassicDeltaV.Replace(text, "Δv") : text;
    }

    public override void _EnterTree() => AppTheme.Deck.Changed += Apply;

    public override void _ExitTree() => AppTheme.Deck.Changed -= Apply;

    private void Apply()
    {
        _settings.FontSize = AppTheme.Deck.FontSize(_token);
        _settings.LineSpacing = AppTheme.Deck.S(1);
        // Only the width is pinned, scaled and rounded up; a height of zero lets the wrapped rows
        // set it.
        CustomMinimumSize = new Vector2(Mathf.Ceil(AppTheme.Deck.S(_wrapWidth)), 0);
    }
}
