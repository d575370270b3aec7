using System.Text;

namespace GarleZa;

/// <summary>
/// A parsed <c>{0}</c>-style template: literal text, <c>{{</c> and <c>}}</c> for braces, and
/// holes <c>{index[,alignment][:format]}</c>. A template that does not parse is not
/// <see cref="Valid"/> and is never rendered, so a translator's mistake cannot throw mid-frame.
/// </summary>
internal sealed class LocTemplate
{
    private static readonly LocTemplate Invalid = new(null, -1);

    private readonly CompositeFormat _format;

    private LocTemplate(CompositeFormat format, int maxIndex)
    {
        _format = format;
        MaxIndex = maxIndex;
    }

    /// <summary>True when the text parsed as a template.</summary>
    public bool Valid => _format is not null;

    /// <summary>The highest argument index the template refers to; -1 when it has no holes.</summary>
    public int MaxIndex { get; }

    public static LocTemplate Of(string text)
    {
        try
        {
            var format = CompositeFormat.Parse(text);
            return new LocTemplate(format, format.MinimumArgumentCount - 1);
        }
        catch (FormatException)
        {
            return Invalid;
        }
    }

    /// <summary>Fills the holes; only the arguments the template refers to are read.</summary>
    public string Render<T0, T1, T2, T3>(IFormatProvider culture, T0 a0, T1 a1, T2 a2, T3 a3) =>
        MaxIndex < 3
            ? string.Format(culture, _format, a0, a1, a2)
            : string.Format(culture, _format, a0, a1, a2, a3);

    public string Render(IFormatProvider culture, object[] args) => string.Format(culture, _format, args);
}
