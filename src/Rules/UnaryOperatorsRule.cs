using System;
using System.Collections.Generic;
using System.Linq;
using Obledor.PEG;

namespace Obledor.PEG.Rules
{
    /// <summary>
    /// Parses TerminalRule, then applies postfix operators repeatedly. Each match folds as
    /// Factory(accumulated, operatorValue), so for x!? the result is Factory(Factory(x,!),?).
    /// </summary>
    public class UnaryOperatorsRule<T> : IRule<T, Token> where T : class
    {
		internal readonly List<IRule<T, Token>> Operators = new List<IRule<T, Token>>();

		public IRule<T, Token> TerminalRule { get; set; }
		public Func<T, T, T> Factory { get; set; }

		public bool Memoize = true;
		public string Name = Guid.NewGuid().ToString();

		public UnaryOperatorsRule()
		{
		}
		public UnaryOperatorsRule(Func<T, T, T> factory, params IRule<T, Token>[] operators)
		{
			Factory = factory;
			RegisterOperators(operators);
		}
		public UnaryOperatorsRule(IRule<T, Token> terminalRule, Func<T, T, T> factory, params IRule<T, Token>[] operators) : this(factory, operators)
		{
			TerminalRule = terminalRule;
		}

		public void RegisterOperator(IRule<T, Token> rule)
		{
			Operators.Add(rule);
		}

		public void RegisterOperators(params IRule<T, Token>[] operators)
		{
			foreach (var operatorRule in operators)
			{
				RegisterOperator(operatorRule);
			}
		}

		public IResult<T, Token> Parse(ICursor<Token> cursor)
		{
			// return memo
			if (Memoize == true
				&& Name != null
				&& cursor.State.TryGetMemo<IResult<T, Token>>(cursor.Position, Name, out var cachedResult)
			)
			{
				return cachedResult;
			}

			// dev error
			if (TerminalRule == null || Factory == null)
            {
				throw new ParserException("BinaryOperatorHierachy missing a terminal rule or factory method.");
            }

			DebuggerHelper.Visit();

			// parseResult = default value
			T parseResult = default;
			ErrorMessageList<Token> errors = null;

			// Step 1: parse standard value term
			IResult<T, Token> result = TerminalRule.Parse(cursor);

			// starting cursor with first children
			ICursor<Token> initialCursor = cursor;

			// Step 2: parse operators
			if (result.Success == true)
			{
				// store success value
				parseResult = result.Value;

				// next term (after terminal/prime rule)
				cursor = result.Cursor;

				// additional operator, called itself after a sub-parse leaf:MATCH, appended to a term (multiple operator loop)
				bool hit = true;
				while (hit == true)
				{
					// reset
					hit = false;

					// loop over operators
					foreach (var op in Operators)
					{
						// match
						var opCursor = cursor.Clone();

						// An operator that succeeds without consuming tokens makes this loop run
						// forever.
						var opResult = op.Parse(opCursor);

						// SUCCESS!
						if (opResult.Success == true)
						{
							parseResult = Factory(parseResult, opResult.Value);

							// let's run through all operators again
							hit = true;

							// take the cursor from the operator, continue with it
							cursor = opResult.Cursor;

							break;
						}
					}
				}
			}

			// error result only when the terminal failed to parse
			IResult<T, Token> resultValue = result.Success == false ? new ErrorResult<T, Token>(cursor, result.ErrorMessages) : new ParsedResult<T, Token>(parseResult, cursor, errors);

			// store memo of the result
			if (Memoize == true && Name != null)
			{
				// Stored under the start position, not the end position, so a lookup at the same
				// start replays the whole chain.
				initialCursor.State.SetMemo(initialCursor.Position, Name, resultValue);
			}

			// return found result
			return resultValue;
		}
	}
}
