/*
 * Ordered choice: tries each alternative from the same position and returns the first success,
 * collecting the error messages of the alternatives that failed before it.
 */
namespace Obledor.PEG.Rules
{
    public class ChoiceRule<T, TCursor> : IRule<T, TCursor>
    {
        public List<IRule<T, TCursor>> Rules;
        public readonly bool IsStrict;
        public ITraversalStrategy Traversal;

        public ChoiceRule(IEnumerable<IRule<T, TCursor>> rules, bool strict = true)
        {
            this.Rules = rules.ToList();
            this.IsStrict = strict;
        }
        public IResult<T, TCursor> Parse(ICursor<TCursor> cursor)
        {
            DebuggerHelper.Visit();
            // Having no alternatives is a failure with no messages.
            if (Rules == null || !Rules.Any())
                return new ErrorResult<T, TCursor>(cursor, null) ;

            var errorMessages = new ErrorMessageList<TCursor>();

            var index = 0;
            IResult<T, TCursor> result;
            do
            {
                // Each strict alternative gets a fresh clone, so moves made by a failed attempt
                // don't shift the next one.
                result = IsStrict 
                    ? Rules[index].Parse(cursor.Clone()) 
                    : Rules[index].ParseNonStrict(cursor, Traversal ?? SiblingsTraversal.Instance);
                
                if (!result.Success && result.ErrorMessages != null)
                    errorMessages.AddRange(result.ErrorMessages);
                    
                if (result.Success)
                    break;

            } while (++index < Rules.Count);

            // On total failure, the cursor comes from the last alternative tried. On success, the
            // earlier alternatives' errors travel along with the value.
            return
                !result.Success
                ? new ErrorResult<T, TCursor>(result.Cursor, errorMessages)
                : new ParsedResult<T, TCursor>(result.Value, result.Cursor, errorMessages);

        }
    }
}
