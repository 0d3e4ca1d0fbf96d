/*
 * Matches an item repeatedly, at least min and at most max times, and returns the values in order.
 */
namespace Obledor.PEG.Rules
{
    public class RangeRule<T, TCursor> : IRule<List<T>, TCursor>
    {
        private readonly IRule<T, TCursor> itemRule;
        public readonly int min;
        public readonly int max;
        public readonly bool IsStrict;
        public ITraversalStrategy Traversal;
        
        public RangeRule(IRule<T, TCursor> itemRule, int min, int max, bool strict = true)
        {
            this.itemRule = itemRule;
            this.min = min;
            this.max = max;
            this.IsStrict = strict;
        }

        public IResult<List<T>, TCursor> Parse(ICursor<TCursor> cursor)
        {
            DebuggerHelper.Visit();
            var clone = cursor.Clone();
            var values = new List<T>();
            IResult<T, TCursor> result = null;
            var errorMessages = new ErrorMessageList<TCursor>();
            // Each pass starts where the last match ended; the loop stops at the first failure or
            // once max values are held. With min 1, max 3 and five matching items ahead, three are
            // taken and the cursor stops after the third.
            do
            {
                result = IsStrict ? itemRule.Parse(clone) : itemRule.ParseNonStrict(clone, Traversal ?? SiblingsTraversal.Instance);
                if (!result.Success && result.ErrorMessages != null)
                    errorMessages.Add(result.ErrorMessages);
                
                if (result != null && result.Success) 
                {
                    // A match that doesn't move the cursor would repeat forever, so it throws
                    // instead.
                    if (clone.Position == result.Cursor.Position)
                        throw new ParserException<List<T>, TCursor>(
                                $"RangeRule encountered a potential infinite loop at token #{clone.Position}.", this, clone);
                    values.Add(result.Value);
                    clone = result.Cursor;
                }
            }
            while (result.Success && values.Count < max);

            // Too few matches fail at the original cursor. Otherwise the result ends after the
            // last match and still carries the errors of the attempt that stopped the loop.
            return
                values.Count >= min
                    ? new ParsedResult<List<T>, TCursor>(values, clone, errorMessages)
                    : new ErrorResult<List<T>, TCursor>(cursor, errorMessages);
        }
    }
}
