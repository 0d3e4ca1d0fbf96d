/*
 * Tokenizes a string lazily while a parser moves over it. Current scans the configured token types
 * in list order at Position, then caches the token and the end of the text it covered, and
 * MoveToNextSibling moves Position to that end. TryMatchAndAdvance instead tries one requested
 * type or literal directly against the text. When skipping is on, both paths pass over skippable
 * types. Line and Column follow Position by counting newlines. Clones copy the scan state but
 * share the text, the type list and the ParseState.
 */
using Obledor.PEG.Parser;
using Obledor.PEG.Rules;


namespace Obledor.PEG
{
    public class TextTokenCursor : ITokenCursor<Token>
    {
        private readonly string Text;
        private readonly List<TokenType> TokenTypes;
        /// <summary>
        /// Together with _isChild this models one tree level. MoveToFirstChild from the normal
        /// state sets _isChild, after which Current is null and Parent gives the token.
        /// MoveToParent then clears both flags again.
        /// </summary>
        private bool _isParent;
        private bool _isChild;
        /// <summary>
        /// Token at Position, filled lazily by TryMatchCurrent; null means it must be scanned
        /// again.
        /// </summary>
        private Token _current;
        /// <summary>
        /// Text index just past the cached token, including any skipped text before it;
        /// MoveToNextSibling jumps here.
        /// </summary>
        private int _currentConsumedPosition;

        /// <summary>
        /// Setting this directly changes neither Line, Column nor the cached token.
        /// </summary>
        public int Position { get; set; }

        public int Line { get; private set; }

        public int Column { get; private set; }

        public bool SkipSkippableTokens { get; set; }

        public ParseState State { get; init; }

        public TextTokenCursor( TextTokenCursor cursor )
        {
            Position = cursor.Position;
            Line = cursor.Line;
            Column = cursor.Column;
            Text = cursor.Text;
            TokenTypes = cursor.TokenTypes;
            SkipSkippableTokens = cursor.SkipSkippableTokens;
            State = cursor.State;
            _isParent = cursor._isParent;
            _isChild = cursor._isChild;
            _current = cursor._current;
            _currentConsumedPosition = cursor._currentConsumedPosition;
        }

        public TextTokenCursor( string text, IEnumerable<TokenType> tokenTypes, bool skipSkippableTokens = true, ParseState state = null )
        {
            Position = 0;
            Line = 1;
            Column = 1;
            Text = text;
            TokenTypes = tokenTypes?.ToList();
            SkipSkippableTokens = skipSkippableTokens;
            State = state ?? new ParseState();
        }

        public bool TryMatchAndAdvance( TokenType tokenType, string literal, bool literalIgnoreCase, bool skipSkippableTokens, out Token token )
        {
            // Saved so that a failed match, including any text skipped on the way, leaves the
            // cursor where it was.
            var position = Position;
            var line = Line;
            var column = Column;
            bool hasAdvanced;

            do
            {
                // End of input matches only when no text remains, and the token covers no
                // characters, so Position stays put.
                if ( tokenType == TokenType.TokenEndOfInput && Position == Text.Length )
                {
                    token = new Token() { 
                        TokenType = tokenType, 
                        Literal = null, 
                        Offset = Position, 
                        Line = Line, 
                        Column = Column };
                    return true;
                }

                // When the type has no Pattern, the literal becomes the pattern and
                // literalIgnoreCase applies; otherwise the type's own pattern, regex and
                // IgnoreCase are used.
                if ( TokenType.TryMatch( Text, Position, tokenType?.Regex, tokenType?.Pattern ?? literal, tokenType?.Pattern == null ? literalIgnoreCase : tokenType.IgnoreCase, out var literalResult, out var consumedCharacters ) )
                {
                    if ( tokenType?.Processor != null )
                        literalResult = tokenType.Processor.Invoke( literalResult );

                    // Built before the advance, so Offset, Line and Column mark where the token
                    // starts.
                    token = new Token() { 
                        TokenType = tokenType, 
                        Literal = literalResult, 
                        Offset = Position, 
                        Line = Line, 
                        Column = Column };
                    _Advance( Position, consumedCharacters, Line, Column, out var line2, out var column2 );
                    Line = line2;
                    Column = column2;
                    Position += consumedCharacters;

                    _current = null;
                    _currentConsumedPosition = 0;

                    return true;
                }

                hasAdvanced = false;

                // Each skippable type is tried once per pass in list order, each starting where
                // the previous one ended. If any matched, the outer loop tries the wanted token
                // again at the new position.
                if ( skipSkippableTokens && TokenTypes != null )
                {
                    foreach ( var skippableTokenType in TokenTypes.Where( n => n.Skippable ) )
                    {
                        if ( TokenType.TryMatch( Text, Position, skippableTokenType?.Regex, skippableTokenType?.Pattern, skippableTokenType.IgnoreCase, out literalResult, out consumedCharacters ) )
                        {
                            if ( skippableTokenType?.Processor != null )
                                literalResult = skippableTokenType.Processor.Invoke( literalResult );

                            _Advance( Position, consumedCharacters, Line, Column, out var line2, out var column2 );
                            Line = line2;
                            Column = column2;
                            Position += consumedCharacters;
                            hasAdvanced = true;
                        }
                    }
                }
            }
            while ( hasAdvanced );

            // Restoring the start also undoes any skips, so the cached Current, which was scanned
            // from this position, stays valid.
            Position = position;
            Line = line;
            Column = column;
            token = null;
            return false;
        }

        private void _Advance( int position, int consumedCharacters, int line, int column, out int resultLine, out int resultColumn )
        {
            resultLine = line;
            resultColumn = column;

            for ( var n = position; n < position + consumedCharacters && n < Text.Length; n++ )
            {
                if ( Text[ n ] == '\n' )
                {
                    ++resultLine;
                    resultColumn = 1;
                }
                else if ( Text[ n ] != '\r' )
                {
                    ++resultColumn;
                }
            }
        }

        public ICursor<Token> Clone()
        {
            return new TextTokenCursor( this );
        }

        public Token Parent
        {
            // Available only in the child state; the token is scanned lazily, the same way as for
            // Current.
            get { return _isChild ? _current ?? TryMatchCurrent() : null; }
        }

        public Token Current
        {
            get { return _isChild == false && _isParent == false ? _current ?? TryMatchCurrent() : null; }
        }

        /// <summary>
        /// Scans at Position and stores the token in _current and its end in
        /// _currentConsumedPosition. Returns null once Position has moved past the end of the text.
        /// </summary>
        private Token TryMatchCurrent()
        {
            _current = null;
            if ( Position > Text.Length )
                return null;

            // Exactly at the end, the result is an end-of-input token covering no characters.
            if ( Position == Text.Length )
            {
                _current = new Token() { 
                    TokenType = TokenType.TokenEndOfInput, 
                    Literal = null, 
                    Offset = Position, 
                    Line = Line, 
                    Column = Column };
            }
            else
            {
                _currentConsumedPosition = Position;

                if ( TokenTypes != null )
                {
                    var line = Line;
                    var column = Column;

                    // The first type in list order that matches wins, so list order sets the
                    // priority between overlapping types.
                    for ( var index = 0; index < TokenTypes.Count; index++ )
                    {
                        var tokenType = TokenTypes[ index ];
                        if ( tokenType.TryMatch( Text, _currentConsumedPosition, out _current, out var consumedCharacters ) )
                        {
                            _current.Line = line;
                            _current.Column = column;

                            _Advance( _currentConsumedPosition, consumedCharacters, line, column, out line, out column );
                            _currentConsumedPosition += consumedCharacters;

                            // A non-skippable match ends the scan, and with skipping off, any
                            // match ends it.
                            if ( SkipSkippableTokens == false || tokenType.Skippable == false )
                                break;

                            if ( _currentConsumedPosition == Text.Length )
                            {
                                // Text that ends in skippable text yields end of input. Its Offset
                                // stays at Position, while Line and Column are those after the
                                // skip.
                                _current = new Token()
                                {
                                    TokenType = TokenType.TokenEndOfInput,
                                    Literal = null,
                                    Offset = Position,
                                    Line = line,
                                    Column = column
                                };
                                break;
                            }

                            // After a skip, every type is tried again from the first.
                            index = -1;
                        }
                    }
                }
            }

            // Nothing matched, so an unknown token is produced. Like end of input, its Line and
            // Column are those after any skip. A later MoveToNextSibling steps over the one
            // character that nothing matched.
            if ( _current == null )
            {
                _Advance( Position, _currentConsumedPosition - Position, Line, Column, out var line, out var column );
                _currentConsumedPosition++;
                _current = new Token()
                {
                    TokenType = TokenType.TokenUnknown,
                    Offset = Position,
                    Line = line,
                    Column = column
                };
            }

            return _current;
        }

        public void MoveToParent()
        {
            if ( _isChild == false )
                throw new ParserException<Token>( "Element doesn't have a parent", this );
            _isParent = !_isChild;
            _isChild = false;
        }

        public void MoveToFirstChild()
        {
            if ( _isChild )
                throw new ParserException<Token>( "Cant go to child of null element", this );
            _isChild = !_isParent;
            _isParent = false;
        }

        public void MoveToNextSibling()
        {
            if ( _isParent || _isChild )
                throw new ParserException<Token>( "Cant go to sibling of null element", this );
            // Reading Current here also runs the lazy scan, which sets the
            // _currentConsumedPosition used below.
            if ( Current == null )
                throw new ParserException<Token>( "Cant go to sibling of unidentified element", this );

            if ( Current.TokenType == TokenType.TokenEndOfInput )
            {
                // Moves Position one past the text, so TryMatchCurrent then returns null and
                // Current stays null. _Advance ignores the extra character.
                _currentConsumedPosition = Text.Length + 1;
            }

            // Line and Column move over the token and over any skipped text before it.
            _Advance( Position, _currentConsumedPosition - Position, Line, Column, out var line, out var column );
            Line = line;
            Column = column;
            Position = _currentConsumedPosition;

            _current = null;
            _currentConsumedPosition = 0;
        }
    }
}
