/*
 * Succeeds when the cursor's parent element has the named attribute and, if a value was given,
 * exactly that value; the result is the attribute, and the cursor is returned unmoved.
 */
using System.Linq;
using System.Xml.Linq;
using System.Xml.XPath;
using Obledor.PEG;

namespace Obledor.PEG.Rules
{
    public class XParentAttributeRule : IRule<XAttribute, XElement>
    {
		public string AttributeName;
		public string AttributeValue;

		public XParentAttributeRule(string name, string value = null)
		{
			AttributeName = name;
			AttributeValue = value;
		}

		public IResult<XAttribute, XElement> Parse(ICursor<XElement> cursor)
		{
			XElement parent = cursor.Parent;

			XAttribute parentAttribute = parent?.Attributes(AttributeName).FirstOrDefault();

			// A null AttributeValue accepts any value.
			if (parentAttribute == null || (AttributeValue != null && parentAttribute.Value != AttributeValue))
			{
				return new ErrorResult<XAttribute, XElement>(cursor);
			}

			return new ParsedResult<XAttribute, XElement>(parentAttribute, cursor);
		}
    }
}
