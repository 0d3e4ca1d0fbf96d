/*
 * Matches when the cursor has a parent whose Value (all descendant text concatenated) equals
 * Value, or any parent when Value is null; returns that text without moving the cursor.
 */
using System.Xml.Linq;
using System.Xml.XPath;
using Obledor.PEG;

namespace Obledor.PEG.Rules
{
    public class XParentValueRule : IRule<string, XElement>
	{
		public string Value;

		public XParentValueRule(string value = null)
		{
			Value = value;
		}

		public IResult<string, XElement> Parse(ICursor<XElement> cursor)
        {
			if (cursor.Parent != null && (Value == null || cursor.Parent.Value == Value))
            {
				return new ParsedResult<string, XElement>(cursor.Parent.Value, cursor);
            }

			return new ErrorResult<string, XElement>(cursor);
        }
	}
}
