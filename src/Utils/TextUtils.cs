/*
 * Holds quote characters and paired bracket strings, and provides an extension that wraps any
 * value's text in delimiters.
 */
namespace Obledor.PEG.Utils;

public static class TextUtils
{
    public const char DoubleQuote = '"';
    public const char SingleQuote = '\'';
    public const string Brackets = "[]";
    public const string Parentheses = "()";
    public const string Braces = "{}";
    public const string Chevrons = "<>";
    public const string Ceiling = "⌈⌉";
    public const string Floor = "⌊⌋";
    public const string TopCorners = "⌜⌝";
    public const string BottomCorners = "⌞⌟";
    public const string AngleBracket = "⟨⟩";
    public const string DoubleAngleBracket = "⟪⟫";
    public const string AngleBracketWithDot = "⦑⦒";
    public const string WigglyFence = "⧘⧙";
    public const string DoubleWigglyFence = "⧚⧛";
    public const string DoubleParentheses = "⸨⸩";

    public static string Quote(this object value, params char[] quoteChars)
    {
        return value.Quote(quoteChars.AsSpan());
    }

    /// <summary>
    /// Null stays null. With no delimiters, double quotes are used; a single character goes on both
    /// sides. With two or more, the first opens and the last closes, and any in between are
    /// ignored. Example: 5.Quote() gives "5", and "x".Quote(Brackets) gives [x].
    /// </summary>
    public static string Quote(this object value, ReadOnlySpan<char> quoteChars)
    {
        if (value == null)
            return null;

        var numChars = quoteChars.Length;
        var left = numChars > 0 ? quoteChars[0] : DoubleQuote;
        var right = numChars > 1 ? quoteChars[^1] : left;

        return $"{left}{value}{right}";
    }
}
