/*
 * Tries a rule once and always succeeds: with the rule's result when it matches, otherwise with
 * DefaultValue at the unchanged cursor.
 */
namespace Obledor.PEG.Rules
{
    public class OptionalRule<T, TCursor> : IRule<T, TCursor>
    {
        private readonly IRule<T, TCursor> ItemRule;
        public readonly T DefaultValue;
        public readonly bool IsStrict;
        public ITraversalStrategy Traversal;
        
        public OptionalRule(IRule<T, TCursor> itemRule, T defaultValue = default, bool strict = true)
        {
            ItemRule = itemRule;
            DefaultValue = defaultValue;
            IsStrict = strict;
        }

        public IResult<T, TCursor> Parse(ICursor<TCursor> cursor)
        {
            DebuggerHelper.Visit();
            var clone = cursor.Clone();
            var result = IsStrict ? ItemRule.Parse(clone) : ItemRule.ParseNonStrict(clone, Traversal ?? SiblingsTraversal.Instance);
            // On failure, the item's error messages are dropped and no input is consumed, because
            // the item ran on a clone.
            return result.Success ? result : new ParsedResult<T, TCursor>(DefaultValue, cursor);
        }
    }
} 
