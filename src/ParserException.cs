/*
 * Exceptions raised while parsing come in three levels: a plain message, one that also carries the
 * cursor where it happened, and one that adds the rule being applied. A handler can catch the base
 * type and then check for the richer ones.
 */
namespace Obledor.PEG
{
    public class ParserException : Exception
    {
        public ParserException( string message )
            : base( message )
        {
        }

        public ParserException( string message, Exception inner )
            : base( message, inner )
        {
        }
    }

    public class ParserException<TCursor> : ParserException
    {
        /// <summary>
        /// Stores the reference it is given. The cursors here pass themselves, so any later move of
        /// that cursor shows through this property.
        /// </summary>
        public ICursor<TCursor> Cursor { get; }

        public ParserException( string message, ICursor<TCursor> cursor )
            : base( message )
        {
            Cursor = cursor;
        }

        public ParserException( string message, ICursor<TCursor> cursor, Exception inner )
            : base( message, inner )
        {
            Cursor = cursor;
        }
    }

    public class ParserException<T, TCursor> : ParserException<TCursor>
    {
        public IRule<T, TCursor> Rule { get; }

        public ParserException( string message, IRule<T, TCursor> rule, ICursor<TCursor> cursor )
            : base( message, cursor )
        {
            Rule = rule;
        }
        public ParserException( string message, IRule<T, TCursor> rule, ICursor<TCursor> cursor, Exception inner )
            : base( message, cursor, inner )
        {
            Rule = rule;
        }
    }
}
