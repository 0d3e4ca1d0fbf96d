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
					ICursor<XElement> elementCursor = cursor.Clone();

					IResult<TResult, XElement> innerResult = null;

					// try to match the inner rule
					if (InnerRule != null)
                    {
						elementCursor.MoveToFirstChild();

						do
						{
							// Each attempt gets a clone, so a failed attempt never moves
							// elementCursor; only MoveToNextSibling advances the retry point.
							innerResult = InnerRule.Parse(elementCursor.Clone());

							// if not strict, try subsequent elements
							if (!IsStrict && innerResult.Success == false)
                            {
								elementCursor.MoveToNextSibling();
                            }
						} while (IsStrict == false && innerResult.Success == false && elementCursor.Current != null);

						// ensure the rule succeeded AND, when strict, that all sub elements were consumed
						if (innerResult.Success == false ||
							(IsStrict == true && innerResult.Cursor.Current != null))
                        {
							// Failure reports the caller's cursor, so nothing the inner scan moved
							// leaks out.
							return new ErrorResult<TResult, XElement>(cursor);
                        }

						// scope out of the element:
						elementCursor.MoveToParent();
                    }

					// return the complete result of the inner rule
					TResult value = innerResult?.Value ?? (elementCursor.Current as TResult);

					// On success the returned cursor sits on the sibling after the matched
					// element. With no inner rule, the value is the element itself when TResult
					// accepts an XElement, otherwise null.
					elementCursor.MoveToNextSibling();

					return new ParsedResult<TResult, XElement>(value, elementCursor);
				}
			}

			return new ErrorResult<TResult, XElement>(cursor);
		}
    }
}
