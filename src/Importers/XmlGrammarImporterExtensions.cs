using System.Xml.Linq;
using Obledor.PEG.Parser;

namespace Obledor.PEG.Importers;

/// <summary>
/// Provides extension methods for parsing rules using an instance of <see cref="XmlGrammarImporter{Token}"/>.
/// </summary>
public static class XmlGrammarImporterExtensions
{
    /// <summary>
    /// Parses an input string using the given <paramref name="importer"/> and returns the result
    /// as an <see cref="IResult{T, TCursor}"/> containing an <see cref="XDocument"/>.
    /// </summary>
    /// <param name="importer">The <see cref="XmlGrammarImporter{T}"/> instance.</param>
    /// <param name="input">The input string to parse.</param>
    /// <returns>The parsing result as an <see cref="IResult{XDocument, Token}"/>.</returns>
    public static IResult<XDocument, Token> Parse(this XmlGrammarImporter<Token> importer, string input)
    {
        // Each call builds a fresh text cursor over the importer's token types with no parse
        // state, so nothing carries over between parses.
        return importer.Rule.Parse(new TextTokenCursor(input, importer.TokenTypes, state: null));
    }

    /// <summary>
    /// Parses an input string using the given <paramref name="importer"/> and returns the result
    /// as an <see cref="IResult{T, TCursor}"/> containing an <see cref="XDocument"/>.
    /// </summary>
    /// <param name="importer">The <see cref="XmlGrammarImporter{T}"/> instance.</param>
    /// <param name="xml">The Xml string to parse.</param>
    /// <returns>The parsing result as an <see cref="IResult{XDocument, XElement}"/>.</returns>
    public static IResult<XDocument, XElement> Parse(
        this XmlGrammarImporter<XElement> importer,
        [System.Diagnostics.CodeAnalysis.StringSyntax("Xml")] string xml)
    {
        // Line info is kept so that positions in the loaded XML stay available to anything reading
        // the document's nodes.
        var document = XDocument.Parse(xml, LoadOptions.SetLineInfo);
        // Hands the loaded document to the XDocument overload, so string and document input are
        // parsed the same way.
        return Parse(importer, document);
    }

    /// <summary>
    /// Parses an input <see cref="XDocument"/> using the given <paramref name="importer"/> and returns the result
    /// as an <see cref="IResult{T, TCursor}"/> containing an <see cref="XDocument"/>.
    /// </summary>
    /// <param name="importer">The <see cref="XmlGrammarImporter{T}"/> instance.</param>
    /// <param name="input">The <see cref="XDocument"/> to parse.</param>
    /// <returns>The parsing result as an <see cref="IResult{XDocument, XElement}"/>.</returns>
    public static IResult<XDocument, XElement> Parse(
        this XmlGrammarImporter<XElement> importer,
        XDocument input)
    {
        // Parsing starts at the root element; a document without a root passes null to the cursor.
        return importer.Rule.Parse(new XNodeCursor(input.Root, state: null));
    }
}
