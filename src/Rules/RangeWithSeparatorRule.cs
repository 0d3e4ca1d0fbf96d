/*
 * Matches items separated by a separator, such as a, b, c, taking between min and max items and
 * returning their values in order.
 */
namespace Obledor.PEG.Rules
{
    public class RangeWithSeparatorRule<TElem, TSeparator, TCursor> : IRule<List<TElem>, TCursor>
    {
        private readonly IRule<TElem, TCursor> itemRule;
        private readonly IRule<TSeparator, TCursor> separatorRule;
        private readonly int min;
        private readonly int max;
        public readonly bool IsStrict; 
        public ITraversalStrategy Traversal;
        
        public RangeWithSeparatorRule(
            IRule<TElem, TCursor> itemRule, 
            IRule<TSeparator, TCursor> separatorRule, 
            int min, 
            int max,
            bool strict = true)
        {
            this.itemRule = itemRule;
            this.separatorRule = separatorRule;
            this.min = min;
            this.max = max;
            IsStrict = strict;
        }

        public IResult<List<TElem>, TCursor> Parse(ICursor<TCursor> cursor)
        {
            DebuggerHelper.Visit();
            var end = cursor;
            var testCursor = cursor.Clone();
            IResult<TElem, TCursor>? itemResult;
            IResult<TSeparator, TCursor> separatorResult = null;
            var values = new List<TElem>();
            // The loop continues only while both the item and the separator after it matched and
            // fewer than max items are held. For "a, b," followed by something else, items a and b
            // are taken, the trailing comma is read into testCursor, and the next item fails
            // there.
            do
            {
                itemResult = IsStrict 
                        ? itemRule.Parse(testCursor) 
                        : itemRule.ParseNonStrict(testCursor.Clone(), Traversal ?? SiblingsTraversal.Instance);
                if(itemResult != null && itemResult.Success ) 
                {
                    // An item that matches without advancing would loop forever, so it throws.
                    if (testCursor.Position == itemResult.Cursor.Position)
                        throw new ParserException<List<TElem>, TCursor>(
                                $"RangeRule encountered a potential infinite loop at token #{testCursor.Position}.", this, testCursor);
                    values.Add(itemResult.Value);
                    testCursor = itemResult.Cursor;
                    // `end` records the end of the last accepted item, and that is the cursor
                    // returned on success.
                    end = testCursor;
                    separatorResult = IsStrict 
                        ? separatorRule.Parse(testCursor)
                        : separatorRule.ParseNonStrict(testCursor, Traversal ?? SiblingsTraversal.Instance);
                    if(separatorResult != null && separatorResult.Success)
                        testCursor = separatorResult.Cursor;
                }
            }
            while (itemResult != null && itemResult.Success && separatorResult != null && separatorResult.Success && values.Count < max);            
            // When the last separator matched, the item that then failed supplies the errors.
            // Otherwise the separator's errors are used, falling back to the item's when the
            // separator has none or never ran.
            var errorMessages = (separatorResult != null && separatorResult.Success ? null : separatorResult?.ErrorMessages) ?? itemResult?.ErrorMessages;

            // Failure returns the original cursor. Success returns end, so a trailing separator
            // stays unconsumed.
            return values.Count >= min 
                ? new ParsedResult<List<TElem>, TCursor>(values, end, errorMessages) 
                : new ErrorResult<List<TElem>, TCursor>(cursor, errorMessages);
        }
    }
}
