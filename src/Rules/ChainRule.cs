/*
 * Runs a fixed sequence of rules, each starting from the cursor the previous one returned, and
 * succeeds with all their values in order only if every rule succeeds.
 */
namespace Obledor.PEG.Rules
{
    public class ChainRule<T, TCursor> : IRule<IEnumerable<T>, TCursor>
    {
        public IList<IRule<T, TCursor>> Rules;
        public bool IsStrict;
        public ITraversalStrategy Traversal;
        
        public ChainRule(IEnumerable<IRule<T, TCursor>> rules, bool strict = true) 
        {
            this.Rules = rules.ToList();
            this.IsStrict = strict;
        }

        public IResult<IEnumerable<T>, TCursor> Parse(ICursor<TCursor> cursor)
        {
            DebuggerHelper.Visit();
            var values = new List<T>();
            // Taken before any rule runs, so a failure reports the position where the chain began.
            var start = cursor.Clone();

            var errorMessages = new ErrorMessageList<TCursor>();

            foreach ( var rule in Rules ) {
                // Non-strict mode lets each rule search along the Traversal, which defaults to
                // siblings, instead of matching only at the cursor.
                var currentValue = IsStrict
                        ? rule.Parse(cursor)
                        : rule.ParseNonStrict(cursor, Traversal ?? SiblingsTraversal.Instance);
                    
                if ( !currentValue.Success && currentValue.ErrorMessages != null ) {
                    errorMessages.AddRange(currentValue.ErrorMessages);
                }

                if ( !currentValue.Success ) {
                    // The first failing rule ends the chain, and only that rule's error messages
                    // come back.
                    return new ErrorResult<IEnumerable<T>, TCursor>(start, errorMessages);
                }
                
                values.Add(currentValue.Value);
                cursor = currentValue.Cursor;
            }


            // An empty Rules list succeeds with no values at the given cursor.
            return new ParsedResult<IEnumerable<T>, TCursor>(values, cursor, errorMessages); 
        }
    }
}
