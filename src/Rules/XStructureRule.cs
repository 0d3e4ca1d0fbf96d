using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using System.Xml.XPath;
using Obledor.PEG;

namespace Obledor.PEG.Rules
{
    // A sample rule:
    //
    //   structure = XElement.Parse("<a> <b attr='value'> <c/> </b> <d> <e/> </d> </a>");


    // START:

    //   first XElement: { <a>  }


    // STEP 1.:

    //   test 1.: XName.Get("a") == cursor.Current.Name ?  MATCH
    //   test 2.: does it match
    //   ot down ^ down one: ^<a> ^  <b attr='value'> <c/> </b> <d> <e/> </d> </a>

    //   are there any more structure nodes:
    //   YES: ^<a>  { <b attr='value'> }  <c/> </b> <d> <e/> </d> </a>


    // STEP 2.:

    //   test 1.: XName.Get("b") == cursor.Current.Name ? MATCH
    //   test 2.: attribute MATCH
    //   go down ^ down one: ^<a> ^   <b attr='value'> ^ <c/> </b> <d> <e/> </d> </a>

    //   are there any more structure nodes:
    //   YES: ^<a>  <b attr='value'> ^ { <c/> }</b> <d> <e/> </d> </a>


    // STEP 3.:

    //   test 1.: XName.Get("c") == cursor.Current.Name ? MATCH
    //   no attributes, no specific text
    //   go down no more children: ^<a> ^   <b attr='value'> ^ ^ <c/> </b> <d> <e/> <d> </a>

    //   are there any more structure nodes:
    //   NO: ^<a>  <b attr='value'> ^ ^ { <c/> }</b> <d> <e/> <d> </a>


    //   no more structure nodes, match, return out of the parse, with the cursor args
    public class XStructureRule : IRule<XElement[], XElement>
    {
		/// <summary>
		/// Pattern tree. Names must match level by level, and the pattern's attributes and own text
		/// must be on the matched element.
		/// </summary>
		public XElement Structure;

		public bool IsStrict = true;

		public XStructureRule(XElement structure, bool strict = true)
        {
			Structure = structure;

			IsStrict = strict;
		}

		public XStructureRule(string structure, bool strict = true)
		{
			Structure = XElement.Parse(structure);

			IsStrict = strict;
		}

		/// <summary>
		/// Unlike the other X rules, this moves the caller's cursor in place instead of working on
		/// a clone. On failure the cursor may be left wherever the match stopped.
		/// </summary>
		public IResult<XElement[], XElement> Parse(ICursor<XElement> cursor)
		{
			bool success = false;

			if (cursor.Current != null)
            {
				if (Structure.Name == cursor.Current.Name &&
					MatchAttributesAndText(Structure, cursor.Current))
                {
					// move to first child
					cursor.MoveToFirstChild();

					// move on 
					success = MatchRecursive(Structure.Elements(), cursor);

					// restore to the element level
					cursor.MoveToParent();

					// success, element stuff
					if (success)
                    {
						XElement value = cursor.Current;

						// The result holds only the root match, not the inner matched elements.
						cursor.MoveToNextSibling();

						// collect elements from the parse
						return new ParsedResult<XElement[], XElement>(new XElement[] { value }, cursor);
					}
				}
			}

			return new ErrorResult<XElement[], XElement>(cursor);
		}

		/// <summary>
		/// Matches pattern children in order against the cursor's siblings. Non-strict mode skips
		/// non-matching siblings but keeps the order; strict mode requires exact adjacency.
		/// </summary>
		private bool MatchRecursive(IEnumerable<XElement> patternElements, ICursor<XElement> cursor)
		{
			foreach (XElement pattern in patternElements)
			{
				if (IsStrict == false)
				{
					while (cursor.Current != null && (pattern.Name != cursor.Current.Name || !MatchAttributesAndText(pattern, cursor.Current)))
					{
						cursor.MoveToNextSibling();
					}

					// target not found: FAIL
					if (cursor.Current == null)
					{
						return false;
					}
				}
				else
				{
					// element name must match and attributes must match
					if (cursor.Current == null ||
						pattern.Name != cursor.Current.Name ||
						!MatchAttributesAndText(pattern, cursor.Current))
					{
						return false;
					}
				}

				// scope in
				cursor.MoveToFirstChild();

				// match children
				var result = MatchRecursive(pattern.Elements(), cursor);

				// scope out
				cursor.MoveToParent();

				// required element, FAIL
				if (!result)
				{
					return false;
				}

				// move onto the for the next pattern child
				cursor.MoveToNextSibling();
			}

			// on the last target element, and in strict mode, and there are remainder target child, sibling or text nodes: FAIL
			if (IsStrict == true && (cursor.Current != null))
			{
				return false;
			}

			return true;
		}

		private bool MatchAttributesAndText(XElement pattern, XElement element)
        {
			// every pattern attribute has the same value on the element, and pattern text equals the element's own text
			var text = string.Concat(pattern.Nodes().OfType<XText>().Select(n => n.Value));
			return pattern.Attributes().All(n => element.Attribute(n.Name)?.Value == n.Value)
				&& (text.Length == 0 || text == string.Concat(element.Nodes().OfType<XText>().Select(n => n.Value)));
        }
    }
}
