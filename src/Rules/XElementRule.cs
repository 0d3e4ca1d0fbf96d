using System.Xml.Linq;
using System.Xml.XPath;
using Obledor.PEG;

namespace Obledor.PEG.Rules
{
    /// <summary>
    /// Matches one element by name (null matches any) and runs InnerRule against its children.
    /// Strict mode requires the inner rule to start at the first child and consume every child;
    /// non-strict mode retries from each later sibling.
    /// </summary>
    public class XElementRule<TResult> : IRule<TResult, XElement>
		where TResult : class
    {
		public string ElementName;
		public IRule<TResult, XElement> InnerRule;
		public bool IsStrict;

		public XElementRule(string name, IRule<TResult, XElement> innerRule, bool strict = true)
		{
			ElementName = name;
			InnerRule = innerRule;
			IsStrict = strict;
		}

		public IResult<TResult, XElement> Parse(ICursor<XElement> cursor)
		{
			if (cursor.Current != null)
			{
				// same element?
				if (ElementName == null || ElementName == cursor.Current.Name)
				{
					// scope into the element:
					ICursor<XElement> cursor2 = cursor.Clone();

					IResult<TResult, XElement> result2 = null;

					// try to match the inner rule
					if (InnerRule != null)
                    {
						cursor2.MoveToFirstChild();

						do
						{
							// Each attempt gets a clone, so a failed attempt never moves cursor2;
							// only MoveToNextSibling advances the retry point.
							result2 = InnerRule.Parse(cursor2.Clone());

							// if not strict, try subsequent elements
							if (!IsStrict && result2.Success == false)
                            {
								cursor2.MoveToNextSibling();
                            }
						} while (IsStrict == false && result2.Success == false && cursor2.Current != null);

						// ensure the rule succeeded AND, when strict, that all sub elements were consumed
						if (result2.Success == false ||
							(IsStrict == true && result2.Cursor.Current != null))
                        {
							// Failure reports the caller's cursor, so nothing the inner scan moved
							// leaks out.
							return new ErrorResult<TResult, XElement>(cursor);
                        }

						// scope out of the element:
						cursor2.MoveToParent();
                    }

					// return the complete result of the inner rule
					TResult value = result2?.Value ?? (cursor2.Current as TResult);

					// On success the returned cursor sits on the sibling after the matched
					// element. With no inner rule, the value is the element itself when TResult
					// accepts an XElement, otherwise null.
					cursor2.MoveToNextSibling();

					return new ParsedResult<TResult, XElement>(value, cursor2);
				}
			}

			return new ErrorResult<TResult, XElement>(cursor);
		}
    }
}
