/*
 * Builds a plain-text report by chaining calls on one builder. Title underlines its text with one
 * '=' per character. Each Section writes a heading, runs its delegate and appends the trimmed
 * result.
 */
using System;
using System.Text;

namespace GarleZa.Persistence.Lag;

public sealed class LagSummaryBuilder
{
    readonly StringBuilder _text = new StringBuilder();

    public LagSummaryBuilder Title(string title)
    {
        _text.Append(title).Append('\n').Append('=', title.Length).Append("\n\n");
        return this;
    }

    public LagSummaryBuilder Section(string heading, Func<string> collect)
    {
        _text.Append("== ").Append(heading).Append(" ==\n");
        // If collect throws, the exception type and message are written as "unavailable", so one
        // failed section does not stop the later ones. The heading has already been written before
        // this point.
        try
        {
            string body = collect();
            _text.Append(body.TrimEnd()).Append("\n\n");
        }
        catch (Exception e)
        {
            _text.Append("unavailable: ").Append(e.GetType().Name).Append(": ").Append(e.Message).Append("\n\n");
        }
        return this;
    }

    public override string ToString()
    {
        return _text.ToString();
    }
}
