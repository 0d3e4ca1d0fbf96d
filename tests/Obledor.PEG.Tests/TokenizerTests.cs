/*
 * Checks Tokenizer and TokenTypeFactory: types are tried in construction order and the first one
 * to match wins. Skippable tokens such as whitespace and comments are dropped unless Tokenize's
 * second argument is true, and text no type matches becomes Unknown. Each shown token stream ends
 * with EndOfInput, and every token carries its 1-based line and column.
 */
namespace Obledor.PEG.Tests;

public class TokenizerTests
{
    /// <summary>
    /// Writes each token as Type:Literal@line:column, so one string shows type, text and position
    /// together.
    /// </summary>
    static string Describe(IEnumerable<Token> tokens) =>
        string.Join(" ", tokens.Select(t => $"{t.TokenType.Name}:{t.Literal}@{t.Line}:{t.Column}"));

    [Fact]
    public void Job1_TokenizeText()
    {
        var reserved = new[] { "if", "else" };
        // Keyword comes before Identifier, so "if" is a Keyword while "iffy" stays one Identifier.
        var tokenizer = new Tokenizer(
            TokenTypeFactory.WhiteSpace(),
            TokenTypeFactory.SingleLineComment(),
            TokenTypeFactory.MultiLineComment(),
            TokenTypeFactory.Keyword(reserved),
            TokenTypeFactory.Identifier(reserved),
            TokenTypeFactory.FloatingPointNumber(),
            TokenTypeFactory.QuotedString(),
            TokenType.FromString("=", "Equals"),
            TokenType.FromRegex(new System.Text.RegularExpressions.Regex(@"\G\+"), "Plus"));

        var tokens = tokenizer.Tokenize("if iffy = 1.5 + \"a\\\"b\" // note\n/* x */ else /* y */ $$");

        // The quoted string's literal holds the unescaped content a"b, both comments vanish, and
        // "$$" becomes one Unknown token covering both characters; EndOfInput sits at column 24,
        // just past the text.
        Assert.Equal("Keyword:if@1:1 Identifier:iffy@1:4 Equals:=@1:9 Number:1.5@1:11 Plus:+@1:15 " +
                     "QuotedString:a\"b@1:17 Keyword:else@2:9 Unknown:$$@2:22 EndOfInput:@2:24", Describe(tokens));
        var embedded = new Tokenizer(TokenTypeFactory.Identifier(), TokenTypeFactory.WhiteSpaceEmbedded(),
            TokenTypeFactory.WhiteSpaceToEndOfLine(consumeNewline: false), TokenType.FromString("\n", "Newline"));
        Assert.Equal("Identifier:a@1:1 Identifier:b@1:3 Newline:\n@1:5 Identifier:c@2:1 EndOfInput:@2:2",
            Describe(embedded.Tokenize("a b \nc")));
    }

    [Fact]
    public void Tokenizer_TriesTypesInOrderAndEmitsSkippablesOnRequest()
    {
        var identifier = TokenTypeFactory.Identifier();
        var keyword = TokenTypeFactory.Keyword(new[] { "if" });
        var comment = TokenTypeFactory.SingleLineComment();

        // With Identifier listed first, "if" becomes an Identifier, because the first matching
        // type wins.
        Assert.Equal("Identifier:if@1:1 EndOfInput:@1:3", Describe(new Tokenizer(identifier, keyword).Tokenize("if")));
        var tokenizer = new Tokenizer(comment, identifier, TokenTypeFactory.WhiteSpace());
        // Passing true emits the whitespace and comment tokens; the comment's literal is just the
        // text c after the marker.
        Assert.Equal("Identifier:a@1:1 Whitespace: @1:2 SingleLineComment:c@1:3 Identifier:b@2:1 EndOfInput:@2:2",
            Describe(tokenizer.Tokenize("a // c\nb", true)));
        Assert.Equal("Identifier:a@1:1 Identifier:b@2:1 EndOfInput:@2:2", Describe(tokenizer.Tokenize("a // c\nb")));
    }

    [Fact]
    public void TokenTypeFactory_ReservedWordsAndCaseRules()
    {
        var tokenizer = new Tokenizer(
            TokenTypeFactory.WhiteSpace(),
            TokenType.FromString("SELECT", "Select", ignoreCase: true),
            TokenTypeFactory.Identifier(new[] { "for", "form" }),
            TokenTypeFactory.Integer(allowSigned: true));

        // Reserved words are matched as whole words, so "format" is still an Identifier, while the
        // reserved "form" becomes Unknown because no keyword type is listed.
        Assert.Equal("Identifier:format@1:1 Unknown:form@1:8 EndOfInput:@1:12",
            Describe(tokenizer.Tokenize("format form")));
        // A case-insensitive match keeps the input's own casing in the literal, and allowSigned
        // lets -7 be one Integer.
        Assert.Equal("Select:sElEcT@1:1 Integer:-7@1:8 EndOfInput:@1:10",
            Describe(tokenizer.Tokenize("sElEcT -7")));
    }

    [Fact]
    public void Tokenizer_RefusesATypeThatConsumesNothing()
    {
        // "a*" can match zero characters, so at "b" it would make no progress; ToList forces the
        // whole sequence, so the throw happens inside the lambda.
        var tokenizer = new Tokenizer(TokenType.FromPattern("a*", "As"));

        Assert.Throws<ParserException>(() => tokenizer.Tokenize("b").ToList());
    }
}
