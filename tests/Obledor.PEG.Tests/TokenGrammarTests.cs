/*
 * Tests the token combinators, built with TokenGrammar and LINQ query syntax, on both a
 * pre-tokenized TokenCursor and a TextTokenCursor that tokenizes text as it reads, using one
 * shared set of token types. The checks cover how a rule gets its value and errors, that a failed
 * rule leaves the cursor where it began, and that ranges refuse items that consume nothing. They
 * also cover how left-associative folds and operator hierarchies group operands, how Label
 * rewrites errors, and how a memoized named rule caches results within one cursor's parse state.
 */
using Obledor.PEG.Rules;

namespace Obledor.PEG.Tests;

public class TokenGrammarTests
{
    static readonly TokenType WhiteSpace = TokenTypeFactory.WhiteSpace();
    static readonly TokenType Keyword = TokenTypeFactory.Keyword(new[] { "if" });
    static readonly TokenType Identifier = TokenTypeFactory.Identifier(new[] { "if" });
    static readonly TokenType Number = TokenTypeFactory.Integer();
    /// <summary>
    /// Order matters because a tokenizer tries types in the order given: Keyword sits before
    /// Identifier, and Identifier is also given "if" as a reserved word.
    /// </summary>
    static readonly TokenType[] Types =
    {
        WhiteSpace, Keyword, Identifier, Number,
        TokenType.FromString("="), TokenType.FromString(","), TokenType.FromString("+"), TokenType.FromString("-"),
        TokenType.FromString("*"), TokenType.FromString("!"), TokenType.FromString("?"),
    };
    /// <summary>
    /// One tokenizer serves every test, so Tokens and Text see the same token types.
    /// </summary>
    static readonly Tokenizer Tokenizer = new(Types);

    static TokenCursor Tokens(string text) => new(Tokenizer.Tokenize(text));
    static TextTokenCursor Text(string text) => new(text, Types);
    /// <summary>
    /// Integer turns a Number token into its int value and Name turns an Identifier token into its
    /// text; both are properties, so each use builds a new rule.
    /// </summary>
    static IRule<int, Token> Integer => TokenGrammar.Token(Number).Select(token => int.Parse(token.Literal));
    static IRule<string, Token> Name => TokenGrammar.Token(Identifier).Select(token => token.Literal);

    [Fact]
    public void Job2_ParseTokensWithCombinators()
    {
        // Reads name = v1, v2, ... and yields "name=sum"; the where clause turns a list of four or
        // more values into a failure, so "x = 1, 2" gives "x=3".
        var assignment =
            from name in TokenGrammar.Token(Identifier)
            from _ in TokenGrammar.Token("=")
            from values in TokenGrammar.OneOrMore(Integer, TokenGrammar.Token(","))
            where values.Count < 4
            select $"{name.Literal}={values.Sum()}";
        // EndOfInput makes the program fail when tokens are left over instead of stopping after
        // the last assignment that matched.
        var program = from items in TokenGrammar.ZeroOrMore(assignment)
                      from _ in TokenGrammar.EndOfInput
                      select string.Join(";", items);

        // Assignments follow one another with no separator, and "x = 1, 2 y = 3" gives "x=3;y=3".
        Assert.True(program.TryParse(Tokens("x = 1, 2 y = 3"), out var fromTokens, out _));
        Assert.Equal("x=3;y=3", fromTokens);
        // The text cursor skips the newlines as whitespace and gives the same result as the
        // pre-tokenized form.
        Assert.True(program.TryParse(Text("x =\n 1, 2\ny = 3"), out var fromText, out _));
        Assert.Equal("x=3;y=3", fromText);
        // Four values break the where condition, so the program fails and reports error messages.
        Assert.False(program.TryParse(Tokens("x = 1, 2, 3, 4"), out _, out var errors));
        Assert.NotEmpty(errors);
    }

    [Fact]
    public void FailedRules_ConsumeNothing()
    {
        // Each rule fails on "x y =", some at once and some after matching x; for example, Where
        // matches x as a Name but rejects it for being one character long.
        var rules = new Dictionary<string, IRule<object, Token>>
        {
            ["Token"] = TokenGrammar.Token("y"),
            ["Choice"] = TokenGrammar.Choice<object>(TokenGrammar.Token("+"), TokenGrammar.Token("-")),
            ["Range"] = TokenGrammar.Range(Name, 3),
            ["RangeWithSeparator"] = TokenGrammar.OneOrMore(Integer, TokenGrammar.Token(",")),
            ["Chain"] = TokenGrammar.Chain(new[] { TokenGrammar.Token("x"), TokenGrammar.Token("+") }),
            ["Where"] = Name.Where(name => name.Length > 1),
            ["Lookahead"] = TokenGrammar.NegativeLookahead(TokenGrammar.Token("x")),
            ["LeftAssociatedRange2"] = TokenGrammar.LeftAssociatedRange2(Name, TokenGrammar.Token("+"), (a, _, b) => a + b, false),
        };

        foreach (var (name, rule) in rules)
        {
            var result = rule.Parse(Tokens("x y ="));
            Assert.False(result.Success, name);
            // Even a rule that matched tokens before failing must report its cursor at position 0,
            // so a caller can try another alternative from the same spot.
            Assert.True(result.Cursor.Position == 0, name);
        }

        // On "1" the Name fails, so Optional yields the default "none" and consumes nothing.
        var optional = TokenGrammar.Optional(Name, "none").Parse(Tokens("1"));
        Assert.Equal(("none", 0), (optional.Value, optional.Cursor.Position));
        var unordered = TokenGrammar.Unordered(TokenGrammar.Token("="), TokenGrammar.Token(Identifier)).Parse(Tokens("y = 1"));
        // Unordered records tokens in input order, y then =, and leaves the cursor at position 2,
        // after both.
        Assert.Equal(("y,=", 2), (string.Join(",", unordered.Value.Select(t => t.Literal)), unordered.Cursor.Position));
    }

    [Fact]
    public void Ranges_RefuseAnItemThatConsumesNothing()
    {
        // An optional item succeeds on any input without consuming it, which would make a
        // repeating range loop forever.
        var empty = TokenGrammar.Optional(TokenGrammar.Token("x"));

        // Both the plain and the separated ZeroOrMore throw ParserException on such an item
        // instead of looping.
        Assert.Throws<ParserException<List<Token>, Token>>(() => TokenGrammar.ZeroOrMore(empty).Parse(Tokens("y")));
        Assert.Throws<ParserException<List<Token>, Token>>(() => TokenGrammar.ZeroOrMore(empty, TokenGrammar.Token(",")).Parse(Tokens("y")));
    }

    [Fact]
    public void LeftAssociatedRanges_FoldFromTheLeftAndLeaveADanglingOperator()
    {
        var minus = TokenGrammar.Token("-");
        foreach (var rule in new[]
                 {
                     TokenGrammar.LeftAssociatedRange(Integer, minus, (a, _, b) => a - b),
                     TokenGrammar.LeftAssociatedRange2(Integer, minus, (a, _, b) => a - b),
                 })
        {
            // Both implementations fold from the left, (10 - 2) - 3 = 5, and leave the final "-",
            // which has no right operand, as the cursor's current token.
            var result = rule.Parse(Tokens("10 - 2 - 3 -"));
            Assert.Equal((5, "-"), (result.Value, result.Cursor.Current.Literal));
        }

        // This overload takes a second item rule with no operator rule in between, so adjacent
        // integers fold as (1 * 10 + 2) * 10 + 3 = 123.
        Assert.Equal(123, TokenGrammar.LeftAssociatedRange(Integer, Integer, (a, b) => a * 10 + b).Parse(Tokens("1 2 3")).Value);
    }

    [Fact]
    public void Label_ReplacesErrorsWithItsExpectationAtTheFurthestToken()
    {
        // Both alternatives start with a Name; on "x = 1" the first fails at "=" and the second
        // gets further, failing at "1".
        var statement = TokenGrammar.Choice(
            from name in Name from _ in TokenGrammar.Token("+") select name,
            from name in Name from _ in TokenGrammar.Token("=") from value in Name select name);

        var result = TokenGrammar.Label(statement, "statement expected").Parse(Tokens("x = 1"));

        // Label's single message sits at the furthest token reached, "1", rather than at the start
        // of the statement.
        var error = Assert.Single(result.ErrorMessages);
        Assert.Equal(("statement expected", "1"), (error.Error, error.Token.Literal));
        // On the successful parse of x = y, WithFeedback leaves ErrorMessages null, while Label
        // still returns a non-empty list.
        Assert.Null(TokenGrammar.WithFeedback("statement expected", statement).Parse(Tokens("x = y")).ErrorMessages);
        Assert.NotEmpty(TokenGrammar.Label(statement, "statement expected").Parse(Tokens("x = y")).ErrorMessages);
    }

    [Fact]
    public void Label_KeepsAFailureThatCarriesNoTokenErrors()
    {
        var keyword = TokenType.FromString("if");
        // The negative lookahead fails on "if" without reporting a token error, and Label must not
        // turn that into a success.
        var notKeyword = TokenGrammar.Chain(new[] { TokenGrammar.NegativeLookahead(TokenGrammar.Token(keyword)), TokenGrammar.Token(Identifier) });

        var result = TokenGrammar.Label(notKeyword, "identifier expected").Parse(new TextTokenCursor("if", new[] { keyword, Identifier }));

        Assert.False(result.Success);
    }

    [Fact]
    public void NamedRule_MemoizesThroughTheCursorsParseState()
    {
        var calls = 0;
        // With memoize set, the wrapped parse runs once per cursor position within one parse
        // state, and calls counts how many times it really ran.
        var counted = new NamedRule<Token, Token>(new LambdaRule<Token, Token>(cursor =>
        {
            calls++;
            return TokenGrammar.Token(Identifier).Parse(cursor);
        }), "Counted", memoize: true);
        var rule = TokenGrammar.Choice(
            from name in counted from _ in TokenGrammar.Token("=") select name,
            from name in counted from _ in TokenGrammar.Token("+") select name);

        // Both alternatives run Counted at position 0: the first fails at "+", and the second
        // reuses the cached Identifier result, so calls stays at 1.
        Assert.True(rule.Parse(Tokens("x +")).Success);
        Assert.Equal(1, calls);
        // A new cursor brings a new parse state and an empty cache, so the rule runs again and
        // calls becomes 2.
        rule.Parse(Tokens("x +"));
        Assert.Equal(2, calls);
    }

    [Fact]
    public void TextTokenCursor_TracksLineAndColumnPastSkippedText()
    {
        var cursor = Text("a\r\n  bc");
        cursor.MoveToNextSibling();

        Assert.Equal(("bc", 2, 3), (cursor.Current.Literal, cursor.Current.Line, cursor.Current.Column));
        cursor.MoveToNextSibling();
        // EndOfInput sits just past bc, at column 3 + 2 = 5; moving past it leaves Current null.
        Assert.Equal((TokenType.TokenEndOfInput, 2, 5), (cursor.Current.TokenType, cursor.Current.Line, cursor.Current.Column));
        cursor.MoveToNextSibling();
        Assert.Null(cursor.Current);
        Assert.False(Name.TryParse(Text("\n  1"), out _, out var errors));
        Assert.Equal((2, 3), (errors[0].Token.Line, errors[0].Token.Column));
        // "@" matches no type and becomes an Unknown token; Take(5) returns only four cursors
        // because the walk ends after EndOfInput.
        var unmatched = SiblingsTraversal.Instance.Traverse(new TextTokenCursor("a @ 1", new[] { Number, Identifier, WhiteSpace }));
        Assert.Equal("Identifier,Unknown,Integer,EndOfInput", string.Join(",", unmatched.Take(5).Select(c => c.Current.TokenType.Name)));
    }

    [Fact]
    public void Job3_ParseOperatorExpressions()
    {
        // Postfix operators apply to Name in order of appearance, so c!? becomes ?(!(c)).
        var postfix = new UnaryOperatorsRule<string>(Name, (operand, op) => $"{op}({operand})",
            TokenGrammar.Token("!").Select(t => t.Literal), TokenGrammar.Token("?").Select(t => t.Literal));
        var infix = new BinaryInfixOperatorHierachy<string>(postfix, (op, left, right) => $"{op}({left},{right})",
            ("+", "Add"), ("-", "Sub"), ("*", "Mul"));
        // The expected output shows * binding tighter than + and -, with + and - folding from the
        // left: Sub(Add(...),d).
        infix.RegisterOperator(1, "-", "Sub");

        Assert.Equal("Sub(Add(!(a),Mul(b,?(!(c)))),d)", infix.Parse(Tokens("a! + b * c!? - d")).Value);
        var numbers = new BinaryInfixOperatorHierachy<string>(new UnaryOperatorsRule<string>(Integer.Select(n => $"{n}"), (operand, op) => $"{op}({operand})",
            TokenGrammar.Token("!").Select(t => t.Literal)), (op, left, right) => $"{op}({left},{right})", ("+", "Add"));
        // Choice tries infix first, whose Name operand cannot match 1, and then numbers, which
        // gives Add(1,!(2)).
        Assert.Equal("Add(1,!(2))", TokenGrammar.Choice(infix, numbers).Parse(Tokens("1 + 2!")).Value);
    }

    [Fact]
    public void BinaryInfixOperatorHierachy_FoldsLeftAndLeavesATrailingOperator()
    {
        var infix = new BinaryInfixOperatorHierachy<string>(Name, (op, left, right) => $"{op}({left},{right})", ("-", "Sub"), ("*", "Mul"));

        // Equal operators fold from the left across the text cursor too: (a - (b * c)) - d.
        Assert.Equal("Sub(Sub(a,Mul(b,c)),d)", infix.Parse(Text("a - b * c - d")).Value);
        var trailing = infix.Parse(Tokens("a * b -"));
        // A trailing "-" with no right operand is left unconsumed as the current token.
        Assert.Equal(("Mul(a,b)", "-"), (trailing.Value, trailing.Cursor.Current.Literal));
        // Tokenize with true also emits skippable tokens, and SkipLast(1) drops EndOfInput, so the
        // stream ends on whitespace; Mul(a,b) is still parsed, and afterwards no "-" is left to
        // match.
        var noEnd = infix.Parse(new TokenCursor(Tokenizer.Tokenize("a * b ", true).SkipLast(1)));
        Assert.Equal("Mul(a,b)", noEnd.Value);
        Assert.False(TokenGrammar.Token("-").Parse(noEnd.Cursor).Success);
        // A hierarchy built with no operand rule or operators throws ParserException when parsed.
        Assert.Throws<ParserException>(() => new BinaryInfixOperatorHierachy<string>().Parse(Tokens("a")));
    }
}
