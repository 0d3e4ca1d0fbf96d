namespace Obledor.PEG.Rules
{
    public class LeftAssociativeRangeRule<TItem, TOperator, TCursor> : IRule<TItem, TCursor>
    {
        private readonly IRule<TOperator, TCursor> operatorRule;
        private readonly IRule<TItem, TCursor> itemRule;
        private readonly Func<TItem, TOperator, TItem, TItem> func;
        private readonly bool allowSingleItem;

        /// <summary>
        /// Left associative rule that allows infix operators to be parsed.
        /// </summary>
        /// <param name="itemRule"></param>
        /// <param name="operatorRule"></param>
        /// <param name="func"></param>
        /// <param name="allowSingleItem">If set to false then at least 1 operator must be found.</param>
        /// <example>
        /// Term = Factor (('*' | '/') Factor)*
        /// LeftAssociativeRangeRule(FactorRule, OperatorRule, (factor1, mulOrDivide, factor2) => new MathExpression(factor1, mulOrDivide, factor2)
        /// </example>
        public LeftAssociativeRangeRule(
            IRule<TItem, TCursor> itemRule,
            IRule<TOperator, TCursor> operatorRule,
            Func<TItem, TOperator, TItem, TItem> func,
            bool allowSingleItem = true
            )
        {
            this.itemRule = itemRule;
            this.operatorRule = operatorRule;
            this.func = func;
            this.allowSingleItem = allowSingleItem;
        }

        public IResult<TItem, TCursor> Parse(ICursor<TCursor> cursor)
        {
            DebuggerHelper.Visit();
            var startCursor = cursor;
            var opCursor = cursor.Clone();
            IResult<TItem, TCursor> itemResult = null;
            IResult<TOperator, TCursor> operatorResult = null;


            //The first part parses the initial term.
            itemResult = itemRule.Parse(opCursor);
            if (!itemResult.Success)
                return new ErrorResult<TItem, TCursor>(cursor, null);

            var firstResult = itemResult.Value;
            opCursor = startCursor = itemResult.Cursor;

            //The part parses a list of operators and their right hand terms.
            var termList = new List<KeyValuePair<TOperator, TItem>>();
            do
            {
                operatorResult = operatorRule.Parse(opCursor);
                if (operatorResult.Success)
                {
                    opCursor = operatorResult.Cursor;
                    // If an operator matches but no item follows, startCursor is not advanced, so
                    // the dangling operator stays unconsumed.
                    itemResult = itemRule.Parse(opCursor);
                    if (itemResult.Success)
                    {
                        opCursor = startCursor = itemResult.Cursor;
                        termList.Add(new KeyValuePair<TOperator, TItem>(operatorResult.Value, itemResult.Value));
                    }
                }
            }
            while (itemResult != null && itemResult.Success && operatorResult != null && operatorResult.Success);

            //If there are no operator/item combos and allowSingleItem is false, then the rule doesn't match.
            if (termList.Count == 0 && !allowSingleItem)
                return new ErrorResult<TItem, TCursor>(cursor, null);

            //If there are no operator/item combos, then just return the initial item result.
            if (termList.Count == 0)
                return new ParsedResult<TItem, TCursor>(firstResult, startCursor, null);

            //Aggregate the initial item and operator/item series to create an aggregated result and return it.
            var aggregate = termList.Aggregate(firstResult, (a, b) => func(a, b.Key, b.Value));
            return new ParsedResult<TItem, TCursor>(aggregate, startCursor, null);
        }
    }
}
