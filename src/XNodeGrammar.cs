/*
 * Factory helpers for rules that parse XML trees, where the cursor moves over XElement nodes
 * instead of tokens. Most helpers just construct a rule class, with strict defaulting to true.
 * Between and LeftAssociatedRange are LINQ queries, which the compiler lowers to SelectMany and
 * Select, so each step begins at the cursor the previous step left and errors accumulate along the
 * chain.
 */
using Obledor.PEG.Rules;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;

namespace Obledor.PEG
{
    public static class XNodeGrammar
    {
        public static XElementRule<TResult> Element<TResult>(string elementName, IRule<TResult, XElement> innerRule = null, bool strict = true) where TResult : class
        {
            return new XElementRule<TResult>(elementName, innerRule, strict);
        }

        public static XSingleElementRule Element(string elementName, bool strict = true)
        {
            return new XSingleElementRule(elementName, strict);
        }

        public static XStructureRule Structure(string value, bool strict = true)
        {
            return new XStructureRule(value, strict);
        }

        public static XStructureRule Structure(XElement value, bool strict = true)
        {
            return new XStructureRule(value, strict);
        }

        public static XParentAttributeRule Attribute(string name, string value = null)
        {
            return new XParentAttributeRule(name, value);
        }

        public static XParentValueRule Content(string value = null)
        {
            return new XParentValueRule(value);
        }

        public static IRule<T, XElement> Choice<T>(params IRule<T, XElement>[] rules)
        {
            // The params overload always passes strict as true; use the IEnumerable overload to
            // choose.
            return new ChoiceRule<T, XElement>(rules, true);
        }

        public static IRule<T, XElement> Choice<T>(IEnumerable<IRule<T, XElement>> rules, bool strict = true)
        {
            return new ChoiceRule<T, XElement>(rules, strict);
        }

        public static IRule<T, XElement> Optional<T>(IRule<T, XElement> rule, T defaultValue = default(T), bool strict = true)
        {
            return new OptionalRule<T, XElement>(rule, defaultValue, strict);
        }

        public static IRule<List<T>, XElement> Unordered<T>(params IRule<T, XElement>[] rules)
        {
            // Takes the given rules without a strictness flag and produces a List instead of the
            // IEnumerable the range helpers return.
            return new UnorderedOptionalRangeRule<T, XElement>(rules);
        }

        public static IRule<IEnumerable<T>, XElement> ZeroOrOne<T>(IRule<T, XElement> rule, bool strict = true)
        {
            // The result is a sequence of zero or one items, not a nullable value; for a single
            // default value, use Optional instead.
            return new RangeRule<T, XElement>(rule, 0, 1, strict);
        }

        public static IRule<IEnumerable<T>, XElement> ZeroOrMore<T>(IRule<T, XElement> rule, bool strict = true)
        {
            // int.MaxValue is the upper bound, meaning no practical limit on repetitions.
            return new RangeRule<T, XElement>(rule, 0, int.MaxValue, strict);
        }

        public static IRule<IEnumerable<T>, XElement> OneOrMore<T>(IRule<T, XElement> rule, bool strict = true)
        {
            return new RangeRule<T, XElement>(rule, 1, int.MaxValue, strict);
        }

        public static IRule<IEnumerable<TItem>, XElement> ZeroOrMore<TItem, TSeparator>(IRule<TItem, XElement> itemRule, IRule<TSeparator, XElement> separatorRule, bool strict = true)
        {
            // Counts apply to items; the separator rule's values are not part of the result type.
            return new RangeWithSeparatorRule<TItem, TSeparator, XElement>(itemRule, separatorRule, 0, int.MaxValue, strict);
        }

        public static IRule<IEnumerable<TItem>, XElement> OneOrMore<TItem, TSeparator>(IRule<TItem, XElement> itemRule, IRule<TSeparator, XElement> separatorRule, bool strict = true)
        {
            return new RangeWithSeparatorRule<TItem, TSeparator, XElement>(itemRule, separatorRule, 1, int.MaxValue, strict);
        }

        public static RangeRule<TResult, XElement> Range<TResult>(IRule<TResult, XElement> itemRule,
            int min = 0, int max = int.MaxValue, bool strict = true) where TResult : class
        {
            // Returns the concrete RangeRule type, and the class constraint limits TResult to
            // reference types.
            return new RangeRule<TResult, XElement>(itemRule, min, max, strict);
        }

        public static IRule<IEnumerable<TItem>, XElement> Range<TItem, TSeparator>(IRule<TItem, XElement> itemRule,
            IRule<TSeparator, XElement> separatorRule, int min = 0, int max = int.MaxValue, bool strict = true)
        {
            // Same as Range above, but with a separator rule between items; min and max count
            // items.
            return new RangeWithSeparatorRule<TItem, TSeparator, XElement>(itemRule, separatorRule, min, max, strict);
        }

        public static IRule<TItem, XElement> Between<TLeft, TItem, TRight>(IRule<TLeft, XElement> left,
            IRule<TItem, XElement> item, IRule<TRight, XElement> right)
        {
            // Runs left, item and right in sequence, each from where the last one stopped, and
            // keeps only the middle value; a failure in any of the three fails the whole rule.
            return from L in left
                   from I in item
                   from R in right
                   select I;
        }

        public static IRule<T, XElement> PositiveLookahead<T>(IRule<T, XElement> rule)
        {
            // The boolean picks the mode: true here for the positive form, false in
            // NegativeLookahead.
            return new LookaheadRule<T, XElement>(rule, true);
        }

        public static IRule<T, XElement> NegativeLookahead<T>(IRule<T, XElement> rule)
        {
            return new LookaheadRule<T, XElement>(rule, false);
        }

        public static IRule<T, XElement> Label<T>(IRule<T, XElement> rule, string expectations)
        {
            // Only an expectations text is given; the name argument is null.
            return new NamedRule<T, XElement>(rule, null, expectations, false, false);
        }

        public static IRule<IEnumerable<T>, XElement> Chain<T>(IEnumerable<IRule<T, XElement>> rules, bool strict = true)
        {
            return new ChainRule<T, XElement>(rules, strict);
        }

        /// <summary>
        /// Construct an expression tree from left-associative ranges of items.
        /// The syntax rule *itemRule* is a "higher precedence expression" which is the next level down in the hierarchy to *operatorRule*.
        /// So the match on *itemRule* forms a leaf node of the returned rule tree.
        /// </summary>
        /// <typeparam name="TItem">Type result of *itemRule*</typeparam>
        /// <typeparam name="TOperator">Type result of *operatorRule*</typeparam>
        /// <param name="itemRule">Syntax rule to match a high-precedence expression</param>
        /// <param name="operatorRule">Syntax rule for the applied operator</param>
        /// <param name="func">Function that allows users to decide how to fold the resulting range into tree nodes</param>
        /// <param name="allowSingleItem">Whether the rule permits only one item with no operator</param>
        public static IRule<TItem, XElement> LeftAssociatedRange<TItem, TOperator>(IRule<TItem, XElement> itemRule,
            IRule<TOperator, XElement> operatorRule, Func<TItem, TOperator, TItem, TItem> func, bool allowSingleItem = true)
        {
            // Parses one item, then a range of (operator, item) pairs, and folds them from the
            // left. For 1 - 2 - 3 it parses 1, then the pairs (-, 2) and (-, 3), and builds
            // func(func(1, -, 2), -, 3), so the tree groups as (1 - 2) - 3.
            return from left in itemRule
                   from right in Range(
                        from operation in operatorRule
                        from expression in itemRule
                        select new
                        {
                            // An anonymous pair keeps each operator with the item to its right, so
                            // the fold can pass both to func.
                            operation,
                            expression
                        }, allowSingleItem ? 0 : 1)
                   select !right.Any() ? left : right.Aggregate(left,
                        (a, b) => func(a, b.operation, b.expression));
        }
    }
}
