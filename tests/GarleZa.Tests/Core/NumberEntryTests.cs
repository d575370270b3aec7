/*
 * Checks how a number field settles what was typed: NumberFieldCommit.Settle, given
 * NumberInput.TryParse as its plain parser, commits arithmetic as its result, keeps a plain
 * number's text, and refuses mistakes with the text left as typed.
 */
using GarleZa.Core.Maths;

namespace GarleZa.Tests.Core;

public class NumberEntryTests
{
    [Fact]
    public void TypedArithmeticIsEvaluatedAndCommittedAsItsResult()
    {
        var outcome = NumberFieldCommit.Settle("9.81*2", NumberInput.TryParse);
        Assert.Equal(NumberFieldCommit.Kind.Evaluated, outcome.Kind);
        Assert.Equal(19.62, outcome.Value, 12);
        Assert.Equal("19.62", outcome.Text);

        var plain = NumberFieldCommit.Settle(" 1,5 ", NumberInput.TryParse);
        // The comma decimal with spaces round it still reads as 1.5, and the text stays untouched.
        Assert.Equal((NumberFieldCommit.Kind.Plain, 1.5, " 1,5 "), (plain.Kind, plain.Value, plain.Text));
    }

    [Theory]
    [InlineData("3+")]
    [InlineData("1.23.4")]
    [InlineData("4/0")]
    public void MistakesAreRefusedAndTheTextKept(string typed)
    {
        var outcome = NumberFieldCommit.Settle(typed, NumberInput.TryParse);
        Assert.Equal(NumberFieldCommit.Kind.Invalid, outcome.Kind);
        Assert.Equal(typed, outcome.Text);
        Assert.False(NumberInput.TryParseMath(typed, out _));
    }
}
