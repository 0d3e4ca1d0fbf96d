using System;
using System.Linq;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;

namespace Obledor.PEG
{
    /// <summary>
    /// Matches either by a literal Pattern or by a Regex; when Pattern is not null it takes
    /// priority.
    /// </summary>
    public class TokenType
    {
        public string Name;
        public string Pattern;

        // the Regex needs to cover the entire pattern
        // If the pattern is specified as a regular expression string, we just need to add the capture group around it

        // Additionally, we prepend the regex with \G (beginning-of-input anchor) so that it is anchored at the beginning of where ever we expect the Regex to match

        public Regex Regex;
        public bool Skippable = false;
        public bool IgnoreCase = false;
        [JsonIgnore]
        public Func<string, string> Processor;

        private TokenType() { }


        public static TokenType FromString(string pattern, string name = null, bool skippable = false,  bool ignoreCase = false, Func<string, string> processor = null)
        {
            // Without a name, the literal itself is used as the name.
            return new TokenType() { Name = name ?? pattern, Pattern = pattern, Skippable = skippable, Processor = processor, IgnoreCase=ignoreCase};
        }

        public static TokenType FromPattern([System.Diagnostics.CodeAnalysis.StringSyntax("Regex")]string pattern, string name = "", bool skippable = false,
                                            bool ignoreCase = false, bool multiline = true, Func<string, string> processor = null)
        {
            // IgnorePatternWhitespace is always set, so plain spaces in a pattern are ignored
            // unless escaped or in a class; RegexEncode escapes spaces for this reason.
            RegexOptions regexOptions = (multiline ? RegexOptions.Multiline : RegexOptions.None)|RegexOptions.IgnorePatternWhitespace;
            if (ignoreCase)
                regexOptions |= RegexOptions.IgnoreCase;

            return new TokenType()
            {
                Name = name, 
                Regex = new Regex($"\\G({pattern})", regexOptions), 
                Skippable = skippable, Processor = processor, IgnoreCase = ignoreCase
            };
        }

        public static TokenType FromRegex(Regex regex, string name = "", bool skippable = false, Func<string, string> processor = null)
        {
            return new TokenType() { Name = name, Regex = regex, Skippable = skippable, Processor = processor };
        }

        /// <summary>
        /// EndOfInput has neither Pattern nor Regex, so TryMatch never matches it; only the
        /// Tokenizer creates such tokens.
        /// </summary>
        public static readonly TokenType TokenEndOfInput = FromString(null, "EndOfInput", false);
        /// <summary>
        /// ".+" takes the rest of the line, since "." does not match '\n'.
        /// </summary>
        public static readonly TokenType TokenUnknown = FromPattern(".+", "Unknown", false, false, true);


        public bool TryMatch(string input, int offset, out Token token, out int consumedCharacters)
        {
            if (TryMatch(input, offset, Regex, Pattern, IgnoreCase, out string match, out consumedCharacters))
            {
                if (Processor != null)
                    match = Processor(match);

                token = new Token()
                {
                    TokenType = this,
                    Literal = match,
                    Offset = offset
                };
                return true;
            }
            token = null;
            return false;
        }
        /// <summary>
        /// Attempt to match a TokenType
        /// </summary>
        /// <param name="input">Input text to search on</param>
        /// <param name="offset">Position within the input to begin looking</param>
        /// <param name="regex">Regular Expression to be used to match the text (if pattern is null)</param>
        /// <param name="pattern">Literal pattern to be used to match the text (if not null)</param>
        /// <param name="result">The result of the match</param>
        /// <param name="consumedCharacters">The number of characters consumed by the match</param>
        /// <param name="ignoreCase">Whether to ignore case or not</param>
        /// <returns>true if the match was successful, otherwise false</returns>
        public static bool TryMatch(string input, int offset, Regex regex, string pattern, bool ignoreCase, out string result, out int consumedCharacters)
        {
            if (pattern != null)
                return TryMatch(input, offset, pattern, ignoreCase, out result, out consumedCharacters);
            else
                return TryMatch(input, offset, regex, out result, out consumedCharacters);
        }

        public static bool TryMatch(string input, int offset, Regex regex, out string result, out int consumedCharacters)
        {
            if (regex != null)
            {
                Match match = regex.Match(input, offset);
                if (match.Success)
                {
                    // If we used a named capture group, extract the match from the capture group
                    bool usedNamedCaptureGroups = regex.GetGroupNames().Contains("content");
                    result = usedNamedCaptureGroups ? match.Groups["content"].Value : match.Value;
                    consumedCharacters = match.Length;
                    return true;
                }
            }
            result = null;
            consumedCharacters = 0;
            return false;
        }

        public static bool TryMatch(string input, int offset, string pattern, bool ignoreCase, out string result, out int consumedCharacters)
        {
            // manual quick & dirty string compare
            // iterate over the characters while they match the input - faster than regex
            if (pattern != null && pattern.Length > 0 && (input.Length - offset - pattern.Length) >= 0)
            {
                for (int j = 0; j < pattern.Length; j++)
                {
                    if ((ignoreCase ? char.ToUpperInvariant(input[offset + j]) != char.ToUpperInvariant(pattern[j]) : input[offset + j] != pattern[j]))
                    {
                        result = null;
                        consumedCharacters = 0;
                        return false;
                    }
                }
                // With ignoreCase the input's own casing is returned, not the pattern's.
                result = ignoreCase ? input.Substring(offset, pattern.Length) : pattern;
                consumedCharacters = pattern.Length;
                return true;
            }
            result = null;
            consumedCharacters = 0;
            return false;
        }


    }
}
