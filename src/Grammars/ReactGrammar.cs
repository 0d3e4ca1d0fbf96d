/*
 * Parses a markup template with {{ }} expression blocks into an XML tree. Document needs one root
 * element, open or self-closing, then end of input. Open elements recurse through child elements,
 * expression blocks and text segments, and their closing tag must repeat the opening name. Plain
 * attributes become XAttributes, while expression blocks and expression attributes become elements
 * in the ReactNS namespace.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using Obledor.PEG.Rules;
using Obledor.PEG.Utils;

namespace Obledor.PEG.Grammars
{
    public class ReactGrammar : ITokenXRuleSet
    {
        public static readonly TokenType WhiteSpace = TokenType.FromPattern(@"\s+", "Whitespace", true);
        public static readonly TokenType CurlyStart = TokenType.FromString("{");
        public static readonly TokenType CurlyEnd = TokenType.FromString("}");
        public static readonly TokenType Gt = TokenType.FromString(">");
        public static readonly TokenType Eq = TokenType.FromString("=");
        public static readonly TokenType ReactStart = TokenType.FromString("{{");
        public static readonly TokenType ReactEnd = TokenType.FromString("}}");
        public static readonly TokenType NodeStart = TokenType.FromPattern(@"<[a-zA-Z][a-zA-Z0-9_\-]*");
        public static readonly TokenType NodeEnd = TokenType.FromPattern(@"</[a-zA-Z][a-zA-Z0-9_\-]*");
        public static readonly TokenType NodeTerminate = TokenType.FromString(@"/>");
        /// <summary>
        /// The lookahead needs =" or ={{ right after the name, so a word only counts as an
        /// attribute name when an equals sign and a value follow it directly; no digits may follow
        /// the first letter.
        /// </summary>
        public static readonly TokenType AttributeName = TokenType.FromPattern(@"[a-zA-Z][a-zA-Z_\-]*(?=\=(""|{{))");
        public static readonly TokenType QuotedString = TokenType.FromPattern(@"""[^""\\]*(?:\\.[^""\\]*)*""", "QuotedString", false, processor: TokenTypeFactory.ProcessRemoveQuotes);
        /// <summary>
        /// Lazily takes at least one character up to the next &lt;, {{ or }} without consuming it,
        /// so "Hi {{x}}" yields "Hi " and later "x"; text with none of these after it does not
        /// match.
        /// </summary>
        public static readonly TokenType TextSegment = TokenType.FromPattern(@"(?!<|{{|}}).+?(?=<|{{|}})");

        public static readonly NamedRule<XElement, Token> Document = new NamedRule<XElement, Token>();
        public static readonly NamedRule<XElement, Token> ReactDocument = new NamedRule<XElement, Token>();
        public static readonly NamedRule<XElement, Token> OpenNode = new NamedRule<XElement, Token>();
        public static readonly NamedRule<XElement, Token> ClosedNode = new NamedRule<XElement, Token>();
        /// <summary>
        /// OpenNode and ClosedNode both read a NodeStart token and then this list, so when OpenNode
        /// fails at "/&gt;" ClosedNode parses the same attributes again; memoize: true marks this
        /// rule for caching.
        /// </summary>
        public static readonly NamedRule<List<XObject>, Token> AttributeList = new NamedRule<List<XObject>, Token>(memoize: true);
        public static readonly NamedRule<XElement, Token> TextElement = new NamedRule<XElement, Token>();
        public static readonly NamedRule<XElement, Token> ReactElement = new NamedRule<XElement, Token>();
        public static readonly NamedRule<XObject, Token> ReactElementBody = new NamedRule<XObject, Token>();
        public static readonly NamedRule<XObject, Token> ReactAttribute = new NamedRule<XObject, Token>();
        public static readonly NamedRule<XObject, Token> ReactAttributeBody = new NamedRule<XObject, Token>();
        public static readonly NamedRule<XAttribute, Token> Attribute = new NamedRule<XAttribute, Token>();
        public static XNamespace ReactNS = "https://templates.example/react/2018";

        /// <summary>
        /// Memos is static on NamedRule&lt;List&lt;XObject&gt;, Token&gt;, so this clears the
        /// cached results of every rule of that type, not only AttributeList.
        /// </summary>
        public static void ClearMemos()
        {
            NamedRule<List<XObject>, Token>.Memos.Clear();
        }

        static ReactGrammar()
        {
            Document.Rule = from doc in ReactDocument
                            from _ in TokenGrammar.EndOfInput
                            select doc;

            ReactDocument.Rule = TokenGrammar.Choice<XElement>(
                OpenNode,
                ClosedNode
            );

            // NodeStart keeps the "<" and NodeEnd keeps "</", hence Substring(1) and Substring(2),
            // and the where clause rejects a mismatched closing name. A lone expression-block
            // child is replaced by its text, so <span>{{x}}</span> gives <span>x</span>; a lone
            // text child is unwrapped the same way only inside a text element. The ?. guards the
            // null that whitespace-only text yields.
            OpenNode.Rule =
                from startname in TokenGrammar.Token(NodeStart)
                from attributes in AttributeList
                from __ in TokenGrammar.Token(">")
                from inner in TokenGrammar.Range(TokenGrammar.Choice<XElement>(OpenNode, ClosedNode, ReactElement, TextElement))
                from endname in TokenGrammar.Token(NodeEnd)
                where startname.Literal.Substring(1) == endname.Literal.Substring(2)
                from ____ in TokenGrammar.Token(">")
                select new XElement(
                    startname.Literal.Substring(1),
                    attributes,
                    (inner.Count() == 1
                     && inner.First()?.Name == (ReactNS + "react")
                     ? inner.First().Value
                     : (inner.Count() == 1
                        && inner.First()?.Name == "text"
                        && (startname.Literal.Substring(1) == "text")
                        ? (object)inner.First().Value
                        : inner)
                    )
                );

            ClosedNode.Rule =
                from name in TokenGrammar.Token(NodeStart)
                from attributes in AttributeList
                from __ in TokenGrammar.Token("/>")
                select new XElement(name.Literal.Substring(1), attributes);

            // Both attribute forms start with a name and "=", so when the value opens with {{
            // Attribute fails and ReactAttribute is tried; its elements end up as child elements
            // of the node.
            AttributeList.Rule =
                from attributes in TokenGrammar.Range(TokenGrammar.Choice<XObject>(Attribute, ReactAttribute))
                select attributes.ToList();

            Attribute.Rule =
                from name in TokenGrammar.Token(AttributeName)
                from _ in TokenGrammar.Token("=")
                from val in TokenGrammar.Token(QuotedString)
                select new XAttribute(name.Literal, val.Literal);

            // Whitespace-only text yields null, which XElement ignores as content, so indentation
            // between tags adds no text nodes.
            TextElement.Rule =
                from text in TokenGrammar.Token(TextSegment)
                select !string.IsNullOrWhiteSpace(text.Literal)
                       ? new XElement("text", ProcessEncodings(text.Literal))
                       : null;

            ReactElement.Rule =
                from a in TokenGrammar.Token(ReactStart)
                from body in ReactElementBody
                from __ in TokenGrammar.Token(ReactEnd)
                select new XElement(ReactNS + "react", body);

            // Expression bodies are a single text segment, kept verbatim. Only attribute bodies
            // decode &lt; and &gt;.
            ReactElementBody.Rule = TokenGrammar.Choice<XObject>(
                from text in TokenGrammar.Token(TextSegment)
                select new XText(text.Literal)
            );

            // href={{url}} becomes an attribute element in ReactNS with name="href" and text url,
            // with &lt; and &gt; in the body decoded.
            ReactAttribute.Rule =
                from name in TokenGrammar.Token(AttributeName)
                from _ in TokenGrammar.Token("=")
                from __ in TokenGrammar.Token(ReactStart)
                from body in ReactAttributeBody
                from ___ in TokenGrammar.Token(ReactEnd)
                select new XElement(ReactNS + "attribute",
                    new XAttribute("name", name.Literal),
                    body
                );

            ReactAttributeBody.Rule = TokenGrammar.Choice<XObject>(
                from text in TokenGrammar.Token(TextSegment)
                select new XText(ProcessEncodings(text.Literal))
            );
        }

        /// <summary>
        /// Decodes only &amp;lt; and &amp;gt;, so "a &amp;lt; b" becomes "a &lt; b"; other entities
        /// stay as written and null stays null.
        /// </summary>
        private static string ProcessEncodings(string text)
        {
            return text?
                .Replace("&lt;", "<")
                .Replace("&gt;", ">");
        }

        public Tokenizer Tokenizer => null;

        /// <summary>
        /// Only Document is exposed, under the name "Rule", in a dictionary built anew on each
        /// read.
        /// </summary>
        public Dictionary<string, NamedRule<XElement, Token>> Rules => new Dictionary<string, NamedRule<XElement, Token>>
        {
            ["Rule"] = Document
        };

        public bool TryParse(ICursor<Token> cursor, out XElement ast, out ErrorMessageList<Token> errorMessages)
        {
            return Document.TryParse(cursor, out ast, out errorMessages);
        }
    }
}
