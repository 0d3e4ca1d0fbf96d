namespace Obledor.PEG
{
    /// <summary>
    /// A mutable token; Line and Column are 1-based and are filled in by the Tokenizer, not by
    /// TokenType.TryMatch.
    /// </summary>
    public class Token
    {
        public TokenType TokenType;
        public string Literal;
        public int Offset;
        public int Line, Column;

        /// <summary>
        /// Produce a value-equivalent but distinct copy of this token.
        /// We can use it to replace the singleton for things like EndOfInput,
        /// if we want to customize the line and column number.
        /// </summary>
        public Token Clone()
        {
            return new Token()
            {
                TokenType = TokenType,
                Literal = Literal,
                Offset = Offset,
                Line = Line,
                Column = Column,
            };
        }
    }
}
