using System.Collections.Generic;
using System.Linq;

namespace Obledor.PEG.Rules
{
	// team = 'く' [ 'く' | 'ぐ' | 'す' | 'ず' ] [ 'ご' | 'ぐ' | 'ぞ' | 'ど' | 'す' | 'ず' | 'Σ' | 'δ' | 'θ' | 'ὡ' ] [ 'ば' ] [ 'ぱ' | 'ぱ゚' ];
	public class UnorderedOptionalRangeRule<T, TCursor> : IRule<List<T>, TCursor>
	{
		private readonly List<IRule<T, TCursor>> ItemRules;

		public UnorderedOptionalRangeRule(IEnumerable<IRule<T, TCursor>> itemRules)
		{
			ItemRules = itemRules.ToList();
		}

		public IResult<List<T>, TCursor> Parse(ICursor<TCursor> cursor)
		{
			DebuggerHelper.Visit();

			ICursor<TCursor> initialCursor = cursor.Clone();

			List<IRule<T, TCursor>> rules = new List<IRule<T, TCursor>>(ItemRules);

			// get as many items as we have rules with (or none)
			List<T> results = new List<T>();

			// parse rules in any order, until all rules have been used up, or no match
			IResult<T, TCursor> curResult = null;
			while (rules.Any() && (curResult == null || curResult.Success == true))
			{
				// all original positions ALWAYS
				ICursor<TCursor> attemptCursor = initialCursor.Clone();

				// find a rule to use
				foreach (IRule<T, TCursor> rule in rules)
				{
					curResult = rule.Parse(attemptCursor);

					if (curResult.Success == true)
					{
						// advancee parse
						initialCursor = curResult.Cursor;

						// save the match
						results.Add(curResult.Value);

						// reset the progresion of rules
						rules.Remove(rule);

						// restart from all starting rules
						break;
					}
				}
			}

			return new ParsedResult<List<T>, TCursor>(results, initialCursor);
		}
	}
}
