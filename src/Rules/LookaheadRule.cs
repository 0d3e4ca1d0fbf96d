/*
 * Checks whether the wrapped rule would match here without consuming input. It succeeds with a
 * default value when the match outcome equals IsPositiveLookahead, so setting that flag to false
 * makes it a negative lookahead.
 */
namespace Obledor.PEG.Rules;

public class LookaheadRule<T, TCursor> : IRule<T, TCursor>
{
    public IRule<T, TCursor> Rule;
    public bool IsPositiveLookahead;

    public LookaheadRule(IRule<T, TCursor> rule = null, bool positiveLookahead = true)
    {
        Rule = rule;
        IsPositiveLookahead = positiveLookahead;
    }

    public IResult<T, TCursor> Parse(ICursor<TCursor> cursor)
    {
        DebuggerHelper.Visit();
        
        // Parsing a clone keeps the returned cursor at the original position in both outcomes.
        if ( Rule.Parse(cursor.Clone()).Success == IsPositiveLookahead )
            return new ParsedResult<T, TCursor>(default, cursor);
        else
            return new ErrorResult<T, TCursor>(cursor);
    }
}
