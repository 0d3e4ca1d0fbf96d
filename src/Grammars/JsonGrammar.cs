/*
 * Parses JSON tokens into an XML tree. Strings and numbers become string and number elements
 * holding their text, true, false and null become empty elements named after themselves, and
 * arrays and objects become array and object elements. Rule wraps the recursive Json rule with an
 * end-of-input check, and TryParse runs Rule against a token cursor.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using System.Xml.Linq;
using Obledor.PEG.Rules;
using Obledor.PEG.Utils;

namespace Obledor.PEG.Grammars
{
    public class JsonGrammar : ITokenXRuleSet
    {
        private static readonly TokenType WhiteSpace = TokenType.FromPattern(@"\s+", "Whitespace", true);
        private static readonly TokenType CurlyStart = TokenType.FromString("{");
        private static readonly TokenType CurlyEnd = TokenType.FromString("}");
        /// <summary>
        /// Matches a double-quoted run in which a backslash escapes the next character, so "a\"b"
        /// is one token; the literal then goes through the processor given here.
        /// </summary>
        private static readonly TokenType QuotedString = TokenType.FromPattern(@"""[^""\\]*(?:\\.[^""\\]*)*""", "QuotedString", false, processor: TokenTypeFactory.ProcessRemoveQuotes);
        /// <summary>
        /// An optional minus sign, then the lookahead admits a lone 0 or a nonzero first digit, so
        /// "012" never matches from its start.
        /// </summary>
        private static readonly TokenType Number = TokenType.FromPattern(@"-?(?=0(?!\d)|[1-9])\d+(\.\d+)?([eE][+-]?\d+)?", "Number");
        private static readonly TokenType BracketStart = TokenType.FromString("[");
        private static readonly TokenType BracketEnd = TokenType.FromString("]");
        private static readonly TokenType Colon = TokenType.FromString(":", null);
        private static readonly TokenType Comma = TokenType.FromString(",", null);
        private static readonly TokenType Primitive = TokenType.FromPattern("true|false|null", "Primitive");

        public static readonly NamedRule<XElement, Token> Rule = new NamedRule<XElement, Token>();
        public static readonly NamedRule<XElement, Token> Json = new NamedRule<XElement, Token>();
        public static readonly Tokenizer SharedTokenizer = new Tokenizer(WhiteSpace, CurlyStart, CurlyEnd,
            BracketStart, BracketEnd, Colon, Comma,
            Number, Primitive, QuotedString);

        /// <summary>
        /// Field initializers run before this body, so every NamedRule object already exists here
        /// and Json can appear inside its own definition for nested arrays and objects.
        /// </summary>
        static JsonGrammar()
        {
            // Requiring end of input after a single value makes trailing tokens, as in "1 2", fail
            // the whole parse.
            Rule.Rule = from expr in Json
                        from _ in TokenGrammar.EndOfInput
                        select expr;

            // Object keys pass through XmlConvert.EncodeLocalName, so a key "first name" names its
            // element first_x0020_name, and duplicate keys give sibling elements with the same
            // name.
            Json.Rule = TokenGrammar.Choice<XElement>
            (
                from item in TokenGrammar.Token(QuotedString)
                select new XElement("string", item.Literal),
                from item in TokenGrammar.Token(Primitive)
                select new XElement(item.Literal),
                from item in TokenGrammar.Token(Number)
                select new XElement("number", item.Literal),
                from items in TokenGrammar.Between(TokenGrammar.Token("["), TokenGrammar.Range(Json, TokenGrammar.Token(",")), TokenGrammar.Token("]"))
                select new XElement("array", items),
                from items in TokenGrammar.Between
                (
                    TokenGrammar.Token("{"),
                    TokenGrammar.Range(from name in TokenGrammar.Token(QuotedString)
                                       from _ in TokenGrammar.Token(":")
                                       from val in Json
                                       select new XElement(XmlConvert.EncodeLocalName(name.Literal), val),
                                       TokenGrammar.Token(",")),
                    TokenGrammar.Token("}")
                )
                select new XElement("object", items)
            );
        }

        public Tokenizer Tokenizer => SharedTokenizer;

        /// <summary>
        /// A new dictionary is built on each read.
        /// </summary>
        public Dictionary<string, NamedRule<XElement, Token>> Rules => new Dictionary<string, NamedRule<XElement, Token>>
        {
            ["Rule"] = Rule,
            ["Json"] = Json
        };

        public bool TryParse(ICursor<Token> cursor, out XElement ast, out ErrorMessageList<Token> errorMessages)
        {
            return Rule.TryParse(cursor, out ast, out errorMessages);
        }
    }
}
