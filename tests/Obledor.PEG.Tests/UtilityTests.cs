/*
 * Tests the Quote extensions and DebuggerHelper's trace output. Parallel test runs are turned off
 * for the whole assembly because the trace test swaps the process-wide Console.Out.
 */
using Obledor.PEG.Utils;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Obledor.PEG.Tests;

public class UtilityTests
{
    [Fact]
    public void Job11_QuoteText()
    {
        Assert.Equal("\"a\"", "a".Quote());
        Assert.Equal("|a|", "a".Quote('|'));
        Assert.Equal("[5]", 5.Quote('[', '.', ']'));
        Assert.Equal("⌈5⌉", 5.Quote(TextUtils.Ceiling));
        // Quoting a null value gives null, not a pair of quotes.
        Assert.Null(((object)null).Quote());
    }

    [Fact]
    public void Job12_TraceAParse()
    {
        var output = new StringWriter();
        var console = Console.Out;
        Console.SetOut(output);
        try
        {
            // Tracing is switched on globally, so the single token parse counts exactly one visit.
            DebuggerHelper.Enable();
            TokenGrammar.Token("x").Parse(new Tokenizer(TokenType.FromString("x")).Tokenize("x"));
            Assert.Equal(1, DebuggerHelper.Visits);
            DebuggerHelper.Unindent();
            DebuggerHelper.Indent();
            DebuggerHelper.LogCall("parsed");
            DebuggerHelper.Unindent();
            DebuggerHelper.WriteLine("done");
            DebuggerHelper.Enable(false);
            DebuggerHelper.WriteLine("hidden");
        }
        finally
        {
            Console.SetOut(console);
        }

        // The output shows LogCall writing two spaces of indentation and the calling method's name
        // before its text, WriteLine writing none after Unindent, and nothing printed once tracing
        // is off.
        Assert.Equal($"  {nameof(Job12_TraceAParse)}: parsed{Environment.NewLine}done{Environment.NewLine}", output.ToString());
    }
}
