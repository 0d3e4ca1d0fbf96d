/*
 * Matches one element by name, or any element when ElementName is null, and advances past it.
 * Strict mode tests only the current element; otherwise a traversal strategy, breadth-first by
 * default, searches from the current position for the first match.
 */
using System.Linq;
using System.Xml.Linq;
using System.Xml.XPath;

using Obledor.PEG;

namespace Obledor.PEG.Rules
{
    public class XSingleElementRule : IRule<XElement, XElement>
	{
		public string ElementName;
		public bool IsStrict;

		public ITraversalStrategy Traversal;

		public XSingleElementRule(string name /* null == ANY */, bool strict = true)
		{
			ElementName = name;
			IsStrict = strict;
		}

		public IResult<XElement, XElement> Parse(ICursor<XElement> cursor)
		{
			if (cursor.Current != null)
			{
				// Working on a clone leaves the caller's cursor untouched when matching fails.
				ICursor<XElement> elementCursor = cursor.Clone();

				bool matched = false;

                // if strict, match only at current element
                if (IsStrict == true)
				{
					matched = IsMatch(elementCursor.Current);
				}
				else
				{
					ITraversalStrategy traversalStrategy = Traversal ?? BreadthFirstTraversal.Instance;

					ICursor<XElement> found = traversalStrategy.Traverse(elementCursor, false)
						.FirstOrDefault(n => IsMatch(n.Current));

					if (found != null)
                    {
						matched = true;
						elementCursor = found;
					}
				}

				if (matched == true)
				{
					XElement value = elementCursor.Current;

					// The returned cursor points at the matched element's next sibling, so a
					// following rule starts after it.
					elementCursor.MoveToNextSibling();

					return new ParsedResult<XElement, XElement>(value, elementCursor);
				}
			}

			return new ErrorResult<XElement, XElement>(cursor);
		}

		private bool IsMatch(XElement element)
        {
			return ElementName == null || ElementName == element.Name;
        }
	}
}
