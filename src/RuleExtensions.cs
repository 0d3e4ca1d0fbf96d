/*
 * Makes IRule composable with LINQ query syntax and gives entry points for running a rule. Select
 * maps a value, Where filters it, and Bind chains rules by feeding each value and end cursor into
 * the next rule; SelectMany and SucceedWithThisValue are built on Bind. Every result carries an
 * optional error list, and WithInheritedErrors merges an earlier step's list into the later
 * result, so messages accumulate along a sequence. Parse, TryParse and ParseNonStrict run a rule
 * from a starting cursor.
 */
using Obledor.PEG.Rules;
using System;
using System.Collections.Generic;


namespace Obledor.PEG
{
    public static class RuleExtensions
    {
        public static IRule<TOutput, TCursor> Select<TInput, TOutput, TCursor>(this IRule<TInput, TCursor> rule,
                                                                           Func<TInput, TOutput> buildResult)
        {
            return new LambdaRule<TOutput, TCursor>(cursor =>
            {
                var result = rule.Parse(cursor);
                if (!result.Success)
                    return new ErrorResult<TOutput, TCursor>(cursor, result.ErrorMessages);

                return new ParsedResult<TOutput, TCursor>(buildResult(result.Value), result.Cursor, result.ErrorMessages);
            });
        }

        public static IRule<TOutput, TCursor> SelectMany<TInput1, TInput2, TOutput, TCursor>(this IRule<TInput1, TCursor> rule,
            Func<TInput1, IRule<TInput2, TCursor>> buildSecondRule,
            Func<TInput1, TInput2, TOutput> buildSelection)
        {
            // This shape is what "from a in r1 from b in r2 select f(a, b)" compiles to. It parses
            // r1, builds r2 from r1's value and parses it where r1 ended, then wraps f(a, b) in a
            // rule that consumes nothing.
            return rule.Bind(firstResult =>
                    buildSecondRule(firstResult).Bind(secondResult =>
                        SucceedWithThisValue<TOutput, TCursor>(buildSelection(firstResult, secondResult))));
        }

        public static IRule<T, TCursor> Where<T, TCursor>(this IRule<T, TCursor> rule,
                                                      Predicate<T> predicate)
        {
            return new LambdaRule<T, TCursor>(cursor =>
            {
                var result = rule.Parse(cursor);
                if (result.Success && predicate(result.Value))
                    return new ParsedResult<T, TCursor>(result.Value, result.Cursor, result.ErrorMessages);

                // A parse that succeeds but fails the predicate becomes a failure at the start
                // cursor, and its value and advanced position are dropped.
                return new ErrorResult<T, TCursor>(cursor, result.ErrorMessages);
            });
        }

        public static IRule<TOutput, TCursor> Bind<TInput, TOutput, TCursor>(
            this IRule<TInput, TCursor> rule,
            Func<TInput, IRule<TOutput, TCursor>> buildNextRule)
        {
            return new LambdaRule<TOutput, TCursor>(cursor =>
            {
                var result = rule.Parse(cursor);
                if (!result.Success)
                    return new ErrorResult<TOutput, TCursor>(result.Cursor, result.ErrorMessages);

                // The next rule starts at the cursor the first rule left, and the first step's
                // errors are appended after whatever the second step produced.
                return buildNextRule(result.Value).Parse(result.Cursor).WithInheritedErrors(result.ErrorMessages);
            });
        }

        public static IRule<T, TCursor> SucceedWithThisValue<T, TCursor>(this T value, ErrorMessageList<TCursor> errors = null)
        {
            // The result's cursor is the input cursor itself, so this rule never advances.
            return new LambdaRule<T, TCursor>(cursor => new ParsedResult<T, TCursor>(value, cursor).WithInheritedErrors(errors));
        }

        public static IResult<TOutput, Token> Parse<TOutput>(this IRule<TOutput, Token> rule, IEnumerable<Token> input)
        {
            // Wraps the token sequence in a TokenCursor, so Tokenizer output can be handed
            // straight to a token-based rule.
            return rule.Parse(new TokenCursor(input));
        }

        internal static IResult<T, TCursor> WithInheritedErrors<T, TCursor>(this IResult<T, TCursor> result,
            ErrorMessageList<TCursor> errors)
        {
            if (errors != null)
            {
                if (result.ErrorMessages == null)
                    result.ErrorMessages = errors;
                else
                    result.ErrorMessages.AddRange(errors);
            }
               
            return result;
        }

        internal static IResult<T, TCursor> ParseNonStrict<T, TCursor>(this IRule<T, TCursor> rule, ICursor<TCursor> cursor, ITraversalStrategy traversal = null)
        {
            IResult<T, TCursor> result = null;
            // Tries each cursor the traversal yields from a clone of the start, stopping at the
            // first success; if none succeeds, the last failure is returned, and a failure at the
            // given cursor if nothing is yielded.
            foreach (var nonStrictCursor in (traversal ?? SiblingsTraversal.Instance).Traverse(cursor.Clone()))
            {
                result = rule.Parse(nonStrictCursor);
                if (result.Success)
                    break;
            }

            return result ?? new ErrorResult<T, TCursor>(cursor);
        }

        public static bool TryParse<TOutput, TCursor>(this IRule<TOutput, TCursor> rule, ICursor<TCursor> cursor,
            out TOutput ast, out ErrorMessageList<TCursor> errorMessages)
        {
            var result = rule.Parse(cursor);
            // On failure ast gets the type default instead of reading Value, which throws on an
            // ErrorResult.
            ast = result.Success ? result.Value : default(TOutput);
            errorMessages = result.ErrorMessages;

            return result.Success;
        }
    }

}
