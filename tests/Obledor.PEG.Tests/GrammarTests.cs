using System.Xml.Linq;
using Obledor.PEG.Grammars;

namespace Obledor.PEG.Tests;

public class GrammarTests
{
    [Fact]
    public void Job4_JsonToXml()
    {
        var grammar = new JsonGrammar();
        var cursor = new TokenCursor(grammar.Tokenizer.Tokenize("""{"a": [1, true], "b": "x"}"""));

        Assert.True(grammar.TryParse(cursor, out var ast, out _));
        Assert.Equal("<object><a><array><number>1</number><true /></array></a><b><string>x</string></b></object>",
            ast.ToString(SaveOptions.DisableFormatting));
    }
}
