/*
 * Matches a single token, either by type or by literal, optionally case-insensitive and optionally
 * stepping over skippable tokens first. The match runs on a clone, whose position becomes the
 * result cursor. On failure, an Unexpected token message is reported at the original cursor.
 */
namespace Obledor.PEG.Rules;

public class TokenRule : IRule<Token, Token>
{
    public readonly string Literal;
    public readonly bool LiteralIgnoreCase;
    public readonly TokenType TokenType;
    public readonly bool SkipSkippableTokens;

    /// <summary>
    /// Matches by type only; Literal stays null.
    /// </summary>
    public TokenRule(TokenType tokenType, bool skipSkippableTokens)
    {
        this.TokenType = tokenType;
        this.Literal = null;
        SkipSkippableTokens = skipSkippableTokens;
    }

    /// <summary>
    /// Matches by literal only; TokenType stays null.
    /// </summary>
    public TokenRule(string literal, bool literalIgnoreCase, bool skipSkippableTokens)
    {
        this.TokenType = null;
        Literal = literal;
        LiteralIgnoreCase = literalIgnoreCase;
        SkipSkippableTokens = skipSkippableTokens;
    }

    public IResult<Token, Token> Parse(ICursor<Token> cursor)
    {
        DebuggerHelper.Visit();
            
        var clone = cursor.Clone() as ITokenCursor<Token>;
        if (clone.TryMatchAndAdvance(TokenType, Literal, LiteralIgnoreCase, SkipSkippableTokens, out var result))
            return new ParsedResult<Token, Token>(result, clone);

        // no result, return error
        var suboptimalToken = cursor.Current;
        // When the current token is skippable, the message points at the token after it, or stays
        // on the current token if nothing follows.
        if ( cursor.Current?.TokenType?.Skippable ?? false ) {
            clone.MoveToNextSibling();
            suboptimalToken = clone.Current ?? suboptimalToken;
        }
        
        var errorMessage = new ErrorMessage<Token>(suboptimalToken, "Unexpected token");
        var list = new ErrorMessageList<Token>() { errorMessage };
        return new ErrorResult<Token, Token>(cursor, list);
    }
}
