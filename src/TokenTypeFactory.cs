/*
 * Builds ready-made TokenType definitions for common lexical classes: whitespace variants,
 * keywords, identifiers, numbers, quoted strings and comments. Each builder assembles a regex and
 * passes it to TokenType.FromPattern. That method wraps it in \G(...), so it matches only at the
 * current offset, and turns on IgnorePatternWhitespace and, by default, Multiline. Text supplied
 * by the caller (keywords, symbols, line joiners) goes through RegexEncode before it is spliced
 * into a pattern. Processor delegates reshape the matched text before it becomes a token literal.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace Obledor.PEG
{
    public static class TokenTypeFactory
    {
        /// <summary>
        /// Matches regex metacharacters plus space and '#'. Those two matter because
        /// IgnorePatternWhitespace drops unescaped spaces and treats an unescaped '#' as the start
        /// of a comment.
        /// </summary>
        private static Regex _encodeRegex = new Regex(@"\#|\'|\.|\\|\+|\*|\?|\[|\]|\^|\$|\(|\)|\{|\}|\=|\!|\<|\>|\||\:|\-| ", RegexOptions.Compiled);

        public static readonly Func<string, string> ProcessRemoveQuotes = s =>
        {
            // Drops the first and last character, so a match delimited by one-character quotes
            // loses them: "abc" gives abc.
            return s.Substring(1, s.Length - 2);
        };

        // Remove quotes and unescape \"
        public static readonly Func<string, string> ProcessRemoveQuotesAndUnescapeDoublequotes = s =>
        {
            // Example: the matched text "a\"b", quotes included, becomes a"b.
            return s.Substring(1, s.Length - 2).Replace(@"\""", @"""");
        };

        public static TokenType Indent(string name = "Indent", bool skippable=false)
        {
            // Neither a literal nor a regex is set, so TokenType.TryMatch returns false for every
            // input and Tokenizer never produces this type from text.
            return TokenType.FromString(null, name, skippable);
        }

        public static TokenType Outdent(string name = "Outdent", bool skippable=false)
        {
            return TokenType.FromString(null, name, skippable);
        }

        /// <summary>
        /// Any whitespace
        /// </summary>
        public static TokenType WhiteSpace(string name = "Whitespace", bool skippable = true, bool consumeNewline = true, string linejoin = null)
        {
            return TokenType.FromPattern(@"\s+", name, skippable, multiline: true);
        }

        public static TokenType WhiteSpaceToEndOfLine(string name = "WhiteSpaceEndOfLine", bool skippable = true, bool consumeNewline = true)
        {
            // In the consuming form, (?<!^) stops a match at a line start, and the lazy \s+? runs
            // only as far as a line end, then takes the break. The other form takes non-newline
            // whitespace right before $ and leaves the break in place.
            return TokenType.FromPattern(consumeNewline ? @"(?<!^)\s+?$\r?\n?" : @"[^\S\r\n]+?$", name, skippable);
        }

        public static TokenType WhiteSpaceFromStartOfLine(string name = "WhitespaceStartOfLine", bool skippable = false, bool consumeNewline = true)
        {
            // Multiline mode makes ^ match after every newline, so this captures indentation at
            // each line start; \s+ can also run on across blank lines.
            return TokenType.FromPattern(@"^\s+", name, skippable);
        }

        public static TokenType WhiteSpaceEmbedded(string name = "WhiteSpaceEmbedded", bool skippable = true, bool consumeNewline = true, string linejoin = null)
        {
            // Horizontal whitespace that is neither at a line start nor directly before a line
            // end: the gaps between tokens inside a line.
            string pattern = @"(?<!^)[^\S\r\n]+(?!($|\n|\r))";
            if (linejoin != null)
            {
                linejoin = RegexEncode(linejoin);
                // With a joiner such as a backslash, joiner plus line break also counts as
                // whitespace. So "a \" followed by a newline and " b" yields a single token
                // covering the space, the joiner, the break and the indent.
                pattern = $@"(?<!^)([^\S\r\n]|({linejoin}(\r?\n|\r)))+(?!($|\n|\r))";
            }
            return TokenType.FromPattern(pattern, name, skippable);
        }

        public static TokenType WhiteSpaceBlankLine(string name = "WhiteSpaceBlankLine", bool skippable = true, bool consumeNewline = true)
        {
            // In multiline mode ^ and $ bound lines, so this matches a line with nothing but
            // whitespace, plus its line break.
            return TokenType.FromPattern(@"^\s*$\r?\n?", name, skippable);
        }

        public static TokenType Newline(string name = "Newline", bool skippable = true)
        {
            return TokenType.FromPattern(@"\r\n", name, skippable);
        }

        public static TokenType Keyword(IEnumerable<string> keywords, string name = "Keyword",
                                        bool skippable = false, bool ignoreCase = false, bool wordBoundary = true)
        {
            if (!wordBoundary)
                return TokenType.FromPattern(string.Join('|', keywords.Select(RegexEncode)), name, skippable, ignoreCase);

            // The trailing \b stops a keyword matching the front of a longer word: with "if", the
            // input "iffy" fails. With "in" and "int", the input "int" first tries "in", fails \b,
            // then backtracks to "int".
            return TokenType.FromPattern($@"({string.Join('|', keywords.Select(RegexEncode))})\b", name, skippable, ignoreCase);
        }
        public static TokenType Identifier(IEnumerable<string> reservedWords = null, string name = "Identifier", bool ignoreCase = false)
        {
            var pattern = @"[a-zA-Z_][\w]*";

            if (reservedWords != null)
                pattern = $@"\b(?!(?>({string.Join('|', reservedWords.Select(RegexEncode))})\b))" + pattern;

            return TokenType.FromPattern(pattern, name, ignoreCase: ignoreCase);
        }

        public static TokenType FloatingPointNumber(string name = "Number", bool allowSigned = false)
        {
            // The lookahead allows a leading 0 only when no digit follows it, so "0", "0.5" and
            // "12e3" match while "012" does not match at all.
            return TokenType.FromPattern((allowSigned ? "-?" : string.Empty) + @"(?=0(?!\d)|[1-9])\d+(\.\d+)?([eE][+-]?\d+)?", name);
        }

        public static TokenType Integer(string name = "Integer", bool allowSigned = false)
        {
            return TokenType.FromPattern((allowSigned ? "-?" : string.Empty) + @"\d+", name);
        }

        public static TokenType QuotedString(string name = "QuotedString", string symbol = @"""", bool multiLine = true,
                                             bool removeQuotes = true, string linejoin = null)
        {
            Func<string, string> processor = removeQuotes ? ProcessRemoveQuotesAndUnescapeDoublequotes : null;
            if (linejoin != null)
            {
                var quoteProcessor = processor;
                // Removing the line joiner runs after quote processing and strips only a joiner
                // followed by CRLF.
                processor = s => (quoteProcessor != null ? quoteProcessor(s) : s).Replace(linejoin + "\r\n", string.Empty);
            }

            symbol = RegexEncode(symbol);
            // For a double quote symbol this builds "[^"\\]*(?:\\.[^"\\]*)*", so an escaped quote
            // does not end the string. Without multiLine, line breaks are excluded too.
            var excluded = symbol + @"\\" + (multiLine ? string.Empty : @"\r\n");
            return TokenType.FromPattern(symbol + @"[^" + excluded + @"]*(?:\\.[^" + excluded + @"]*)*" + symbol, name, processor: processor);
        }

        public static TokenType SingleLineComment(string symbol = "//", string name = "SingleLineComment", bool skippable = true,
                                                  bool consumeNewline = true)
        {
            return TokenType.FromPattern(RegexEncode(symbol) + (consumeNewline ? @".*\r?\n?" : @"[^\r\n]*"), name, skippable, processor:
                text =>
                {
                    // Strips the opening symbol, then surrounding whitespace, including a consumed
                    // line break, so "// note" plus a newline gives note.
                    return text.Substring(symbol.Length).Trim();
                });
        }

        public static TokenType MultiLineComment(string name = "MultiLineComment", string startSymbol = "/*", string endSymbol = "*/",
                                                 bool skippable = true)
        {
            // "(.|\n)*?" is lazy, so a match ends at the first end symbol after the start.
            return TokenType.FromPattern($"{RegexEncode(startSymbol)}(.|\\n)*?{RegexEncode(endSymbol)}", name, skippable);
        }

        public static string RegexEncode(string input)
        {
            // In the replacement, $0 puts each matched character back after a backslash: a.b
            // becomes a\.b.
            return _encodeRegex.Replace(input, @"\$0");
        }

    }
}
