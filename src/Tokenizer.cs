/*
 * Splits text into a lazy token sequence. At each offset it tries the token types in list order
 * and takes the first match, so earlier types win over later ones. Line and column advance as
 * characters are consumed. Skippable tokens are consumed but not yielded unless asked for. When
 * the loop ends, one end-of-input token carrying the final position is yielded.
 */
using System;
using System.Collections.Generic;
using System.Linq;



namespace Obledor.PEG
{
    public class Tokenizer
    {
        public List<TokenType> TokenTypes;

        public Tokenizer(params TokenType[] tokenTypes)
        {
            if (tokenTypes.Length == 0)
                throw new ArgumentOutOfRangeException(nameof(tokenTypes));

            TokenTypes = tokenTypes.ToList();
            // TokenUnknown, a run of any characters up to the next \n, goes last as a catch-all,
            // so text no other type matches becomes an Unknown token.
            TokenTypes.Add(TokenType.TokenUnknown);
        }

        public IEnumerable<Token> Tokenize(string input, bool emitSkippableTokens = false)
        {
            int offset = 0;
            int line = 1;
            int column = 1;
            Token token = null;

            do
            {
                foreach (var tokenType in TokenTypes)
                    if (tokenType.TryMatch(input, offset, out token, out int consumedCharacters))
                    {
                        // A zero-length match would leave offset unchanged and repeat forever, so
                        // it is rejected.
                        if (consumedCharacters == 0) // Shouldn't happen with TokenUnknown in place, but tokens could specify an empty string as the pattern
                            throw new ParserException("Token consumed 0 characters");
                        // update the line and column information for this token
                        token.Line = line;
                        token.Column = column;
                        // loop through all characters that were consumed and update the line and column information
                        for (int i = offset; i < offset + consumedCharacters; ++i)
                        {
                            // \n starts a new line at column 1 and \r is not counted, so "\r\n"
                            // advances one line and leaves column at 1.
                            if (input[i] == '\n') { line++; column = 1; }
                            else if (input[i] != '\r') column++;
                        }
                        offset += consumedCharacters;

                        // A skipped token has still advanced offset, line and column; only the
                        // yield is left out.
                        if (!emitSkippableTokens && tokenType.Skippable)
                            break;

                        yield return token;
                        break;
                    }
            } while (token != null && offset < input.Length);

            // Offset is always the input length, while line and column are where consumption
            // stopped.
            yield return new Token()
            {
                TokenType = TokenType.TokenEndOfInput,
                Literal = null,
                Offset = input.Length,
                Line = line,
                Column = column
            };
        }
    }
}
