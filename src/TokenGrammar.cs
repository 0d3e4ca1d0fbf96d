/*
 * Factory methods build parser rules over Token cursors, either by wrapping a rule class or by
 * combining rules with LINQ query syntax. The combinators nest, so a whole grammar is one
 * expression. The LeftAssociatedRange overloads turn a run of items and operators into a
 * left-nested result.
 */
using Obledor.PEG.Rules;

namespace Obledor.PEG
{
    public static class TokenGrammar
    {
        /// <summary>
        /// Differs from Label only in the last flag passed to NamedRule.
        /// </summary>
        public static IRule<T, Token> WithFeedback<T>( string expectations, IRule<T, Token> rule )
        {
            return new NamedRule<T, Token>( rule, null, expectations, false, true );
        }

        public static IRule<Token, Token> Token( TokenType tokenType, bool skipSkippableTokens = true )
        {
            return new TokenRule( tokenType, skipSkippableTokens );
        }

        public static IRule<Token, Token> Token( string literal, bool skipSkippableTokens = true, bool literalIgnoreCase = false )
        {
            // The constructor takes the case flag before the skip flag, the reverse of this
            // method's parameter order.
            return new TokenRule( literal, literalIgnoreCase, skipSkippableTokens );
        }

        /// <summary>
        /// Expression-bodied, so every read builds a new rule.
        /// </summary>
        public static IRule<Token, Token> EndOfInput => Token( TokenType.TokenEndOfInput );

        public static IRule<T, Token> Choice<T>( params IRule<T, Token>[] rules )
        {
            return new ChoiceRule<T, Token>( rules );
        }

        public static IRule<T, Token> Choice<T>( IEnumerable<IRule<T, Token>> rules, bool strict = true )
        {
            return new ChoiceRule<T, Token>( rules, strict );
        }

        public static IRule<T, Token> Optional<T>( IRule<T, Token> rule, T defaultValue = default, bool strict = true )
        {
            return new OptionalRule<T, Token>( rule, defaultValue, strict );
        }


        public static IRule<List<T>, Token> Unordered<T>( params IRule<T, Token>[] rules )
        {
            return new UnorderedOptionalRangeRule<T, Token>( rules );
        }

        /// <summary>
        /// Yields a list of zero or one items rather than a single value. Optional is the form that
        /// takes a default value.
        /// </summary>
        public static IRule<List<T>, Token> ZeroOrOne<T>( IRule<T, Token> rule, bool strict = true )
        {
            return new RangeRule<T, Token>( rule, 0, 1, strict );
        }

        public static IRule<List<T>, Token> ZeroOrMore<T>( IRule<T, Token> rule, bool strict = true )
        {
            // Using int.MaxValue as the maximum leaves the repetition unbounded in practice.
            return new RangeRule<T, Token>( rule, 0, int.MaxValue, strict );
        }

        public static IRule<List<T>, Token> OneOrMore<T>( IRule<T, Token> rule, bool strict = true )
        {
            // Differs from ZeroOrMore only in requiring at least one item.
            return new RangeRule<T, Token>( rule, 1, int.MaxValue, strict );
        }

        /// <summary>
        /// Only item results go into the list; separator results are not returned.
        /// </summary>
        public static IRule<List<TItem>, Token> ZeroOrMore<TItem, TSeparator>( IRule<TItem, Token> itemRule, IRule<TSeparator, Token> separatorRule, bool strict = true )
        {
            return new RangeWithSeparatorRule<TItem, TSeparator, Token>( itemRule, separatorRule, 0, int.MaxValue, strict );
        }

        public static IRule<List<TItem>, Token> OneOrMore<TItem, TSeparator>( IRule<TItem, Token> itemRule, IRule<TSeparator, Token> separatorRule, bool strict = true )
        {
            return new RangeWithSeparatorRule<TItem, TSeparator, Token>( itemRule, separatorRule, 1, int.MaxValue, strict );
        }

        /// <summary>
        /// With the default min and max, this builds the same rule as ZeroOrMore.
        /// </summary>
        public static IRule<List<T>, Token> Range<T>( IRule<T, Token> rule, int min = 0, int max = int.MaxValue, bool strict = true )
        {
            return new RangeRule<T, Token>( rule, min, max, strict );
        }

        public static IRule<List<TItem>, Token> Range<TItem, TSeparator>( IRule<TItem, Token> itemRule, IRule<TSeparator, Token> separatorRule, int min = 0, int max = int.MaxValue, bool strict = true )
        {
            return new RangeWithSeparatorRule<TItem, TSeparator, Token>( itemRule, separatorRule, min, max, strict );
        }

        /// <summary>
        /// Runs left, item and right in sequence and keeps only the item's result. For "(", expr,
        /// ")" it returns the value of expr.
        /// </summary>
        public static IRule<TItem, Token> Between<TLeft, TItem, TRight>( IRule<TLeft, Token> left, IRule<TItem, Token> item, IRule<TRight, Token> right )
        {
            return from l in left
                   from i in item
                   from r in right
                   select i;
        }

        public static IRule<T, Token> PositiveLookahead<T>( IRule<T, Token> rule )
        {
            // Both lookahead methods use LookaheadRule, and the flag selects positive (true) or
            // negative (false).
            return new LookaheadRule<T, Token>( rule, true );
        }

        public static IRule<T, Token> NegativeLookahead<T>( IRule<T, Token> rule )
        {
            return new LookaheadRule<T, Token>( rule, false );
        }

        public static IRule<T, Token> Label<T>( IRule<T, Token> rule, string expectations )
        {
            return new NamedRule<T, Token>( rule, null, expectations, false, false );
        }

        public static IRule<IEnumerable<T>, Token> Chain<T>( IEnumerable<IRule<T, Token>> rules, bool strict = true )
        {
            return new ChainRule<T, Token>( rules, strict );
        }

        public static IRule<TItem, Token> LeftAssociatedRange<TItem, TOperator>(
            IRule<TItem, Token> itemRule,
            IRule<TOperator, Token> operatorRule,
            Func<TItem, TOperator, TItem, TItem> func,
            bool allowSingleItem = true )
        {
            // Parses one item, then a run of operator–item pairs, requiring at least one pair when
            // allowSingleItem is false. With no pairs, the first item is returned unchanged.
            // Otherwise the pairs fold from the left, so a - b - c gives func(func(a, -, b), -,
            // c).
            return from left in itemRule
                   from right in Range( from operation in operatorRule
                                        from expression in itemRule
                                        select new { operation, expression }, allowSingleItem ? 0 : 1 )
                   select right.Count == 0 ? left : right.Aggregate( left, ( a, b ) => func( a, b.operation, b.expression ) );
        }

        public static IRule<TItem, Token> LeftAssociatedRange<TItem, TNextItem>( 
            IRule<TItem, Token> initialItemRule, 
            IRule<TNextItem, Token> itemRule, 
            Func<TItem, TNextItem, TItem> func, 
            bool allowSingleItem = true )
        {
            // The same left fold without operators: an initial item followed by items x and y
            // gives func(func(initial, x), y).
            return from left in initialItemRule
                   from right in Range( itemRule, allowSingleItem ? 0 : 1 )
                   select right.Count == 0 ? left : right.Aggregate( left, ( a, b ) => func( a, b ) );
        }

        public static IRule<TItem, Token> LeftAssociatedRange2<TItem, TOperator>(
            IRule<TItem, Token> itemRule,
            IRule<TOperator, Token> operatorRule,
            Func<TItem, TOperator, TItem, TItem> func,
            bool allowSingleItem = true )
        {
            // Passes the same arguments to LeftAssociativeRangeRule instead of composing queries.
            return new LeftAssociativeRangeRule<TItem, TOperator, Token>( itemRule, operatorRule, func, allowSingleItem );
        }
    }
}
