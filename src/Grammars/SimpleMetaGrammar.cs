/*
 * Parses a small grammar-description language into an XML tree whose root is a "grammar" element
 * holding import, token and rule definitions. The parser is itself a PEG built from TokenGrammar
 * combinators in LINQ query syntax. Named rules are created as empty fields and wired together in
 * the constructor, so they can refer to each other recursively. As token and rule definitions are
 * parsed, their names are recorded in DefinitionKinds. Later references read that map to choose
 * between a terminal match and a rule match. Imports load another grammar through the file
 * resolver, as XML or as source parsed by this same instance.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Obledor.PEG;
using Obledor.PEG.Importers;
using Obledor.PEG.Rules;

namespace Obledor.PEG.Grammars
{
    public class SimpleMetaGrammar
    {
        /// <summary>
        /// Marked skippable, so whitespace between tokens never reaches the rules.
        /// </summary>
        public readonly TokenType WhiteSpace = TokenType.FromPattern(@"\s+", "Whitespace", skippable:true);
        public readonly TokenType IdentifierToken = TokenType.FromPattern(@"[a-zA-Z_][\w]*", "Identifier");
        public readonly TokenType WildcardToken = TokenType.FromPattern(@"\*", "Wildcard");
        /// <summary>
        /// Matches a double-quoted string in which a backslash escapes the next character, so an
        /// escaped quote inside the string does not end the match; the inner text is captured in
        /// the "content" group.
        /// </summary>
        public readonly TokenType QuotedStringToken = TokenType.FromPattern(@"""(?<content>[^""\\]*(?:\\.[^""\\]*)*)""", "QuotedString");
        /// <summary>
        /// The lookahead rejects leading zeros: "0", "0.5" and "12e-3" match, but at "07" neither
        /// branch of the lookahead holds, so nothing matches there.
        /// </summary>
        public readonly TokenType NumberToken = TokenType.FromPattern(@"(?=0(?!\d)|[1-9])\d+(\.\d+)?([eE][+-]?\d+)?", "Number");
        /// <summary>
        /// Punctuation used by the meta syntax; this token type carries an empty name.
        /// </summary>
        public readonly TokenType SyntaxToken = TokenType.FromPattern(@"\{|\}|\:|\[|\]->", "");
        public readonly TokenType Comment1 = TokenType.FromPattern(@"\/\/.*$", "SingleLineComment", skippable:true);
        /// <summary>
        /// The lazy quantifier ends the comment at the first closing marker, and the alternation
        /// with \n lets it span lines.
        /// </summary>
        public readonly TokenType Comment2 = TokenType.FromPattern(@"\/\*(.|\n)+?\*\/", "MultiLineComment", skippable:true);

        /// <summary>
        /// Built in the constructor with a token order that differs from the list Parse hands to
        /// its cursor.
        /// </summary>
        public readonly Tokenizer Tokenizer;


        /// <summary>
        /// Each named rule starts with a null body so that rules can refer to each other before
        /// their bodies exist; the constructor assigns every Rule afterwards.
        /// </summary>
        public readonly NamedRule<XElement, Token> GrammarDefinition = new NamedRule<XElement, Token>(null, "GrammarDefinition");
        public readonly NamedRule<XElement, Token> ImportDefinition = new NamedRule<XElement, Token>(null, "ImportDefinition");
        public readonly NamedRule<XElement, Token> TokenDefinition = new NamedRule<XElement, Token>(null, "TokenDefinition");
        public readonly NamedRule<XElement, Token> RuleDefinition = new NamedRule<XElement, Token>(null, "RuleDefinition");
        public readonly NamedRule<XElement, Token> ProductionItem = new NamedRule<XElement, Token>(null, "ProductionItem");
        /// <summary>
        /// Passed bypassAstNode, unlike every other named rule here.
        /// </summary>
        public readonly NamedRule<XElement, Token> MatchItem = new NamedRule<XElement, Token>(null, "MatchItem", null, bypassAstNode:true);
        public readonly NamedRule<XElement, Token> MatchSelect = new NamedRule<XElement, Token>(null, "MatchSelect");
        /// <summary>
        /// The display names "MatchTerminal" and "MatchTerminal2" differ from the field names, so
        /// the field name should not be relied on when reading parse feedback.
        /// </summary>
        public readonly NamedRule<XElement, Token> MatchWildcardTerminal = new NamedRule<XElement, Token>(null, "MatchTerminal");
        public readonly NamedRule<XElement, Token> MatchTerminalAndChildren = new NamedRule<XElement, Token>(null, "MatchTerminal2");
        public readonly NamedRule<XElement, Token> MatchTerminalAttribute = new NamedRule<XElement, Token>(null, "MatchTerminalAttribute");
        public readonly NamedRule<XElement, Token> MatchTerminalContent = new NamedRule<XElement, Token>(null, "MatchTerminalContent");
        public readonly NamedRule<XElement, Token> MatchEOF = new NamedRule<XElement, Token>(null, "MatchEOF");
        public readonly NamedRule<XElement, Token> MatchReference = new NamedRule<XElement, Token>(null, "MatchReference");
        public readonly NamedRule<XElement, Token> MatchRange = new NamedRule<XElement, Token>(null, "MatchRange");
        public readonly NamedRule<XElement, Token> MatchUnordered = new NamedRule<XElement, Token>(null, "MatchUnordered");
        public readonly NamedRule<XElement, Token> MatchLeftAssociativeRange = new NamedRule<XElement, Token>(null, "MatchLeftAssociativeRange");
        public readonly NamedRule<XElement, Token> MatchChoice = new NamedRule<XElement, Token>(null, "MatchChoice");
        public readonly NamedRule<XElement, Token> MatchOptional = new NamedRule<XElement, Token>(null, "MatchOptional");
        public readonly NamedRule<XElement, Token> OutputMarkup = new NamedRule<XElement, Token>(null, "OutputMarkup");

        /// <summary>
        /// Maps a definition name to "token" or "rule". It is filled by side effects of the
        /// definition rules and read by MatchReference, and a later definition of the same name
        /// overwrites the earlier kind.
        /// </summary>
        Dictionary<string,string> DefinitionKinds = new Dictionary<string,string>();
        public SimpleMetaGrammar()
        {
            // Token order here puts Identifier before Wildcard and Number before QuotedString.
            Tokenizer = new Tokenizer(new [] {
                WhiteSpace,
                IdentifierToken,
                WildcardToken,
                NumberToken,
                SyntaxToken,
                QuotedStringToken,
                Comment1,
                Comment2
            });

            // Imports, tokens and rules must come in that order. This lets every name an import or
            // token definition registers in DefinitionKinds be known before any rule body refers to
            // it.
            GrammarDefinition.Rule =
                from imports in TokenGrammar.Range<XElement>(ImportDefinition)
                from tokens in TokenGrammar.Range<XElement>(TokenDefinition)
                from rules in TokenGrammar.Range<XElement>(RuleDefinition)
                from eof in TokenGrammar.EndOfInput
                select new XElement("grammar", 
                    imports.SelectMany(n => n.Elements()),
                    tokens,
                    rules
                );

            // Accepts "import" followed by a quoted or bare name. The loaded grammar's top-level
            // elements become children of the import element, and GrammarDefinition later flattens
            // them into the outer grammar. When LoadGrammar returns null, the import element keeps
            // only its name attribute.
            ImportDefinition.Rule = 
                from _1 in TokenGrammar.Token("import")
                from name in TokenGrammar.Choice<Token>(TokenGrammar.Token(QuotedStringToken), TokenGrammar.Token(IdentifierToken))
                select WithSideeffect(new XElement("import",
                    new XAttribute("name", name.Literal),
                    LoadGrammar(name.Literal)?.Elements()), 
                    x => {
                        // Registration has to happen here, before the importing grammar's rules
                        // are parsed, so that references to imported tokens resolve as terminals.
                        foreach (var e in x.Elements())
                        {
                            // Only tokens are registered; imported rules stay unknown, which still
                            // yields matchrule because that is the default.
                            if (e.Name.LocalName == "token")
                            {
                                // A token element without a name attribute would throw a
                                // NullReferenceException here.
                                DefinitionKinds[e.Attribute("name").Value] = "token";
                            }
                        }
                });

            // Options may come in any order after the token name, and "pattern" is accepted as a
            // synonym for "regex". The where clause rejects the definition unless exactly one
            // regex is given, together with at most one skippable and at most one process. For
            // example, 'token Id skippable regex = "x"' passes, while two regex options fail. In
            // the regex value, an escaped quote (backslash and quote) becomes a plain quote.
            TokenDefinition.Rule = 
                from _1 in TokenGrammar.Token("token")
                from name in TokenGrammar.Token(IdentifierToken)
                from options in TokenGrammar.Range(TokenGrammar.Choice(
                    from skippable in TokenGrammar.Token("skippable")
                    select new { name = "skippable", val = "" },
                    from __ in TokenGrammar.Token("process")
                    from ___ in TokenGrammar.Token("=")
                    from process in TokenGrammar.Token(QuotedStringToken)
                    select new { name = "process", val = process.Literal },
                    from regex in TokenGrammar.Choice(TokenGrammar.Token("regex"), TokenGrammar.Token("pattern"))
                    from p in TokenGrammar.Token("=")
                    from pattern in TokenGrammar.Token(QuotedStringToken)
                    select new { name = "regex", val = pattern.Literal }
                ))
                where options.Count(n => n.name == "skippable") < 2 &&
                        options.Count(n => n.name == "process") < 2 && 
                        options.Count(n => n.name == "regex") == 1
                select WithSideeffect(
                    new XElement("token",
                        new XAttribute("name", name.Literal),
                        options.Where(n => n.name == "skippable").Select(n => new XAttribute("skippable", "true")).FirstOrDefault(),
                        options.Where(n => n.name == "process").Select(n => new XAttribute("process", n.val)).FirstOrDefault(),
                        options.Where(n => n.name == "regex").Select(n => new XAttribute("regex", n.val.Replace("\\\"", "\""))).First()),
                    x => DefinitionKinds[name.Literal] = "token"
                );

            // Options come before the name, for example "rule memoize errorbounds Expr ...". Each
            // option may appear at most once. Alternatives are separated by "|" and an optional
            // ";" ends the rule. The name is registered as a rule only after the body is parsed,
            // so a reference to the rule from its own body finds nothing yet and falls to the
            // matchrule default.
            RuleDefinition.Rule =
                from _1 in TokenGrammar.Token("rule")
                from options in TokenGrammar.Range(TokenGrammar.Choice(
                    from a in TokenGrammar.Token("errorbounds")
                        select new { name = "errorbounds", val = "" },
                    from a in TokenGrammar.Token("memoize")
                        select new { name = "memoize", val = "" }
                ))
                where options.Count(n => n.name == "errorbounds") < 2 && options.Count(n => n.name == "memoize") < 2
                from name in TokenGrammar.Token(IdentifierToken)
                from choices in TokenGrammar.Range(ProductionItem, TokenGrammar.Token("|"))
                from _ in TokenGrammar.Optional(TokenGrammar.Token(";"))
                select WithSideeffect(
                    new XElement("rule",
                        new XAttribute("name", name.Literal),
                        options.Where(n => n.name == "errorbounds").Select(n => new XAttribute("errorbounds", "true")).FirstOrDefault(),
                        options.Where(n => n.name == "memoize").Select(n => new XAttribute("memoize", "true")).FirstOrDefault(),
                        choices),
                    x => DefinitionKinds[name.Literal] = "rule"
                );
            // MatchSelect is tried first. When no "->" follows its items it fails, and a single
            // MatchItem is tried instead.
            ProductionItem.Rule =
                TokenGrammar.Choice(
                    MatchSelect,
                    MatchItem
                );

            // Example: 'a:x b -> x' yields a select element holding both matches and <output
            // bind-value="x"/>. The feedback message is attached to the missing arrow.
            MatchSelect.Rule =
                from matches in TokenGrammar.Range(MatchItem)
                from a in TokenGrammar.WithFeedback("Selection expected an output rule", TokenGrammar.Token("->"))
                from target in TokenGrammar.Choice(OutputMarkup, TokenGrammar.Token(IdentifierToken).Select(name => new XElement("output", new XAttribute("bind-value", name.Literal))))
                select new XElement("select", matches, target);

            // Markup is wrapped in an output element unless its root already is one, so select
            // targets always end in output.
            OutputMarkup.Rule = ReactGrammar.ReactDocument.Select(xml => xml.Name.LocalName == "output" ? xml : new XElement("output", xml));

            // Keyword forms come before MatchReference, so "range(" is read as a range construct.
            // A bare identifier that happens to equal a keyword fails its keyword rule for lack of
            // "(" and falls through to a reference. A trailing ":name" adds a bind attribute
            // directly onto the matched element.
            MatchItem.Rule =
                from match in TokenGrammar.Choice(
                    MatchOptional,
                    MatchRange,
                    MatchUnordered,
                    MatchLeftAssociativeRange,
                    MatchChoice,
                    MatchWildcardTerminal,
                    MatchTerminalAndChildren,
                    MatchTerminalAttribute,
                    MatchTerminalContent,
                    MatchEOF,
                    MatchReference
                )
                from binding in TokenGrammar.Optional(
                    from _ in TokenGrammar.Token(":")
                    from bindingName in TokenGrammar.Token(IdentifierToken) 
                    select bindingName
                )
                select binding == null ? match : WithChild(match, new XAttribute("bind", binding.Literal));

            // "*" yields a matchterminal with no value attribute, optionally followed by one
            // production item in braces.
            MatchWildcardTerminal.Rule = 
                from _1 in TokenGrammar.Token(WildcardToken)
                from inner in TokenGrammar.Optional(TokenGrammar.Between(TokenGrammar.Token("{"), ProductionItem, TokenGrammar.Token("}")))
                select new XElement("matchterminal", inner);


            // A quoted literal, optionally followed by a braced production item, becomes a
            // matchterminal carrying the literal as its value.
            MatchTerminalAndChildren.Rule = 
                from literal in TokenGrammar.Token(QuotedStringToken)
                from inner in TokenGrammar.Optional(TokenGrammar.Between(TokenGrammar.Token("{"), ProductionItem, TokenGrammar.Token("}")))
                select new XElement("matchterminal",
                    new XAttribute("value", literal.Literal),
                    inner);

            // Accepts attribute("n") or attribute("n", "v"). The value attribute is emitted only
            // in the second form.
            MatchTerminalAttribute.Rule = 
                from _1 in TokenGrammar.Token("attribute")
                from _2 in TokenGrammar.Token("(")
                from attrname in TokenGrammar.Token(QuotedStringToken)
                from attrval in TokenGrammar.Optional(
                    from _ in TokenGrammar.Token(",")
                    from name in TokenGrammar.Token(QuotedStringToken)
                    select name
                )
                from _4 in TokenGrammar.Token(")")
                select new XElement("matchterminalattribute",
                    new XAttribute("name", attrname.Literal),
                    attrval == null ? null : new XAttribute("value", attrval.Literal));

            // content() with no argument yields an element without a value attribute.
            MatchTerminalContent.Rule =
                from _1 in TokenGrammar.Token("content")
                from _2 in TokenGrammar.Token("(")
                from content in TokenGrammar.Optional(TokenGrammar.Token(QuotedStringToken))
                from _4 in TokenGrammar.Token(")")
                select new XElement("matchterminalcontent", content == null ? null : new XAttribute("value", content.Literal));

            // Placed before MatchReference in MatchItem, so "EOF" is read as end of input rather
            // than as a name.
            MatchEOF.Rule =
                from name in TokenGrammar.Token("EOF")
                select new XElement("eof");

            // The tag depends on the contents of DefinitionKinds at the moment this reference is
            // read. A name that is unknown, or that was registered as a rule, produces matchrule.
            MatchReference.Rule = 
                from name in TokenGrammar.Token(IdentifierToken)
                select new XElement((DefinitionKinds.ContainsKey(name.Literal) && DefinitionKinds[name.Literal] == "token") ? "matchterminal" : "matchrule", new XAttribute("name", name.Literal));

            // Takes one or two items separated by commas, then an optional [min-max] suffix.
            // Example: range(x)[1-3] gives <range min="1" max="3"> containing x. Without the
            // suffix, no min or max attributes are written.
            MatchRange.Rule =
                from _ in TokenGrammar.Token("range")
                from choices in TokenGrammar.Between(TokenGrammar.Token("("), 
                                                TokenGrammar.Range(
                                                    TokenGrammar.Choice(
                                                        MatchSelect,
                                                        MatchItem
                                                    ), TokenGrammar.Token(","), 1, 2), TokenGrammar.Token(")"))
                from range in TokenGrammar.Optional(
                    from _1 in TokenGrammar.Token("[")
                    from min in TokenGrammar.Token(NumberToken)
                    from _2 in TokenGrammar.Token("-")
                    from max in TokenGrammar.Token(NumberToken)
                    from _3 in TokenGrammar.Token("]")
                    select new { min = min, max = max }
                )
                select new XElement("range",
                    range == null ? null : new[] {
                        new XAttribute("min", range.min.Literal),
                        new XAttribute("max", range.max.Literal)
                    },
                    choices
                );

            // Needs at least one comma-separated item inside the parentheses.
            MatchUnordered.Rule = 
                from _ in TokenGrammar.Token("unordered")
                from inner in TokenGrammar.Between(TokenGrammar.Token("("), 
                    TokenGrammar.Range(
                        TokenGrammar.Choice(
                            MatchSelect,
                            MatchItem
                        ), TokenGrammar.Token(","), 1), TokenGrammar.Token(")"))
                select new XElement("unordered", inner);

            // Takes one or two comma-separated items, like range, but accepts no bounds suffix.
            MatchLeftAssociativeRange.Rule = 
                from _ in TokenGrammar.Token("leftassociativerange")
                from inner in TokenGrammar.Between(TokenGrammar.Token("("), 
                    TokenGrammar.Range(
                        TokenGrammar.Choice(
                            MatchSelect,
                            MatchItem
                        ), TokenGrammar.Token(","), 1, 2), TokenGrammar.Token(")"))
                select new XElement("leftassociativerange", inner);


            // Items are comma-separated and are emitted as children in their written order.
            MatchChoice.Rule = 
                from _ in TokenGrammar.Token("choice")
                from choices in TokenGrammar.Between(TokenGrammar.Token("("), 
                    TokenGrammar.Range(
                        TokenGrammar.Choice(
                            MatchSelect,
                            MatchItem
                        ), TokenGrammar.Token(",")), TokenGrammar.Token(")"))
                select new XElement("choice", choices);
            
            // Produces the same element as range(x)[0-1]. The inner Range has bounds 0 and 1 and
            // no separator, so "optional()" with nothing inside is also accepted.
            MatchOptional.Rule = 
                from _ in TokenGrammar.Token("optional")
                from choices in TokenGrammar.Between(TokenGrammar.Token("("), 
                    TokenGrammar.Range(
                        TokenGrammar.Choice(
                            MatchSelect,
                            MatchItem
                        ), 0, 1), TokenGrammar.Token(")"))
                select new XElement("range",
                    new XAttribute("min", "0"),
                    new XAttribute("max", "1"),
                    choices);

        }

        /// <summary>
        /// Path.GetFileNameWithoutExtension also drops any directory, so "dir/a.gs" is looked up as
        /// "a.gs". With no extension, XML forms are tried before source, and any other extension
        /// returns null. Loading blocks on the resolver's async calls.
        /// </summary>
        XElement LoadGrammar(string filename)
        {
            // A new default resolver is created on each call when FileResolver is null.
            var loader = FileResolver ?? new DefaultFileResolver();
            var ext = Path.GetExtension(filename);
            filename = Path.GetFileNameWithoutExtension(filename);
            if (ext == ".gsx" || string.IsNullOrEmpty(ext)) {
                // The .xml file is only requested when the .gsx load returns null.
                var xml = loader.LoadAsync(filename+".gsx").GetAwaiter().GetResult() ?? loader.LoadAsync(filename+".xml").GetAwaiter().GetResult();
                if (xml != null) {
                    // Malformed XML makes XElement.Parse throw, and the exception leaves this
                    // method. Line info is kept on the loaded elements.
                    var grammar = XElement.Parse(xml, LoadOptions.SetLineInfo);
                    // If the XML loads but its root is not "grammar", this returns null without
                    // trying a .gs file.
                    return grammar?.Name.LocalName == "grammar" ? grammar : null;
                }
            }
            if (ext == ".gs" || string.IsNullOrEmpty(ext)) {
                var input = loader.LoadAsync(filename+".gs").GetAwaiter().GetResult();
                if (input != null) {
                    // The .gs source is parsed with this same instance, so the nested parse shares
                    // DefinitionKinds with the outer one and clears the same memo tables.
                    var result = Parse(input);
                    // A failed parse of the imported source yields null, so the import element
                    // ends up with no children.
                    var grammar = result.Success ? result.Value : null;
                    return grammar?.Name.LocalName == "grammar" ? grammar : null;
                }
            }
            return null;
        }
        /// <summary>
        /// Parse uses its own token list, not the Tokenizer field. DefinitionKinds is not reset
        /// here, so names registered by earlier parses stay visible.
        /// </summary>
        public IResult<XElement,Token> Parse(string input)
        {
            // Clearing before the parse keeps results memoized for an earlier input from being
            // reused against this one.
            NamedRule<XElement,Token>.Memos.Clear();
            ReactGrammar.ClearMemos();
            var result = GrammarDefinition.Parse(new TextTokenCursor(input, new [] {
                WhiteSpace,
                WildcardToken,
                IdentifierToken,
                QuotedStringToken,
                NumberToken,
                SyntaxToken,
                Comment1,
                Comment2
            }, true));
            // Cleared again afterwards, so the next Parse, or an outer parse resuming after a
            // nested import, does not read memos from this input.
            NamedRule<XElement,Token>.Memos.Clear();
            ReactGrammar.ClearMemos();
            return result;
        }


        /// <summary>
        /// When null, LoadGrammar falls back to a DefaultFileResolver.
        /// </summary>
        public IFileResolver FileResolver { get; set; }

        /// <summary>
        /// Adds the items and returns the same element, so the call can be used inside an
        /// expression.
        /// </summary>
        static XElement WithChildren(XElement element, IEnumerable<XObject> items)
        {
            element.Add(items);
            return element;
        }
        static XElement WithChild(XElement element, XObject child)
        {
            // A null child is skipped, so optional attributes can be passed straight through.
            if (child != null)
                element.Add(child);

            return element;
        }

        /// <summary>
        /// Runs the action on the value and returns it unchanged, which lets a query's select
        /// register a definition name while building its element.
        /// </summary>
        static T WithSideeffect<T>(T value, Action<T> sideeffect)
        {
            sideeffect(value);
            return value;
        }
    }
}
