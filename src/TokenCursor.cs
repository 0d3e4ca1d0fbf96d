/*
 * Walks a token sequence from any IEnumerable, pulling tokens from its enumerator only when
 * needed. Pulled tokens go into a list shared by every clone, so a clone can return to an earlier
 * Position by index. Position counts tokens, not characters. TryMatchAndAdvance compares by
 * literal or by token type and can step over skippable tokens.
 */
using Obledor.PEG.Parser;
using Obledor.PEG.Rules;
using System.Collections;

namespace Obledor.PEG
{
    public class TokenCursor : ITokenCursor<Token>
    {
        /// <summary>
        /// Shared by a cursor and all its clones. Tokens grows as Take pulls items, and each
        /// cursor's Position is an index into it.
        /// </summary>
        public class TokenStreamStorage
        {
            public List<Token> Tokens;
            public IEnumerable<Token> Input;
            public IEnumerator<Token> Enumerator;

            /// <summary>
            /// Returns null once the enumerator is exhausted, and adds nothing to Tokens in that
            /// case.
            /// </summary>
            public Token Take()
            {
                Token result = null;
                if ( Enumerator.MoveNext() )
                {
                    result = Enumerator.Current;
                    Tokens.Add( result );
                }

                return result;
            }
        }

        private TokenStreamStorage Storage;
        private bool _isParent;
        private bool _isChild;

        public int Position { get; set; }

        public ParseState State { get; init; }

        public TokenCursor( TokenCursor cursor )
        {
            Position = cursor.Position;
            Storage = cursor.Storage;
            State = cursor.State;
            _isChild = cursor._isChild;
            _isParent = cursor._isParent;
        }

        public TokenCursor( IEnumerable<Token> input, ParseState state = null )
        {
            Storage = new TokenStreamStorage() { Tokens = new List<Token>(), Input = input, Enumerator = input.GetEnumerator() };
            // The first token is buffered at once so Current is ready at Position 0; an empty
            // input leaves Current null.
            Storage.Take();

            State = state ?? new ParseState();
        }

        public bool TryMatchAndAdvance( TokenType tokenType, string literal, bool literalIgnoreCase, bool skipSkippableTokens, out Token token )
        {
            if ( Current != null )
            {
                var start = Position;
                do
                {
                    token = Current;
                    // A literal match uses String.Compare with the given case rule, while a type
                    // match compares TokenType with ==. Either one is enough.
                    if ( ( literal != null && String.Compare( literal, token.Literal, literalIgnoreCase ) == 0 ) ||
                        ( tokenType != null && tokenType == token.TokenType ) )
                    {
                        MoveToNextSibling();
                        return true;
                    }

                    // Current is non-null on each pass, so the cursor is in the normal state and
                    // MoveToNextSibling does not throw.
                    if ( skipSkippableTokens && token.TokenType.Skippable )
                        MoveToNextSibling();
                }
                while ( skipSkippableTokens && token.TokenType.Skippable && Current != null );
                // On failure, any tokens skipped on the way are given back.
                Position = start;
            }

            token = null;
            return false;
        }
        public Token Parent
        {
            get { return _isChild && Position < Storage.Tokens.Count ? Storage.Tokens[ Position ] : null; }
        }
        public Token Current
        {
            get { return _isChild == false && _isParent == false && Position < Storage.Tokens.Count ? Storage.Tokens[ Position ] : null; }
        }

        private Token Next
        {
            get
            {
                if ( _isChild || _isParent )
                    throw new ParserException<Token>( "Cant go to sibling of null element", this );

                // Returns an already buffered token if there is one. Otherwise it pulls at least
                // one token and keeps going while Position is still beyond the buffer. A null
                // result means the input is exhausted.
                if ( Position + 1 < Storage.Tokens.Count )
                    return Storage.Tokens[ Position + 1 ];

                Token token;
                do
                {
                    token = Storage.Take();
                }
                while ( Position >= Storage.Tokens.Count && token != null );

                return token;
            }
        }

        public ICursor<Token> Clone()
        {
            return new TokenCursor( this );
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

            // Read only so that the next token gets buffered. Position then advances even at the
            // end, which leaves Current null.
            _ = Next;
            ++Position;
        }
    }
}
