/*
 * Exception for failures while importing a grammar from XML. It can carry the XElement of the rule
 * that caused the failure so a handler can point at it. The message-and-inner form leaves
 * RuleElement null.
 */
using System.Xml.Linq;

namespace Obledor.PEG
{
    public class XmlGrammarImportException : Exception
    {
        public XElement RuleElement { get; }

        public XmlGrammarImportException( string message, XElement ruleElement = null )
            :
            base( message )
        {
            RuleElement = ruleElement;
        }

        public XmlGrammarImportException( string message, XElement ruleElement, Exception inner )
            :
            base( message, inner )
        {
            RuleElement = ruleElement;
        }

        public XmlGrammarImportException( string message, Exception inner )
            :
            base( message, inner )
        {
        }
    }
}
