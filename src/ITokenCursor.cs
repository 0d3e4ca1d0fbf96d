/*
 * Extends a token cursor with one step that tries to match a token and advance.
 */
using Obledor.PEG.Parser;

namespace Obledor.PEG;

public interface ITokenCursor<T> : ICursor<T> where T : Token
{
    bool TryMatchAndAdvance(
        TokenType? tokenType,
        string? literal,
        bool literalIgnoreCase,
        bool skipSkippableTokens,
        out Token? token);
}
