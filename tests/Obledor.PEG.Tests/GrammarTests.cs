/*
 * Exercises the ready-made grammars and the XML grammar importer end to end, comparing each parse
 * result with expected XML flattened to one line by Flat. JsonGrammar and ReactGrammar turn JSON
 * tokens and template text into XML trees. SimpleMetaGrammar turns grammar text into grammar XML
 * and resolves imports through a file resolver pointed at a temporary folder. XmlGrammarImporter
 * builds rules from grammar XML and parses input with them. Imports into one importer accumulate,
 * so a later import can add a rule or extend an existing one, and the tests depend on that order.
 */
using System.Xml.Linq;
using Obledor.PEG.Grammars;
using Obledor.PEG.Importers;

namespace Obledor.PEG.Tests;

public class GrammarTests
{
    /// <summary>
    /// Serializes with no indentation or line breaks, so the expected strings can be whole one-line
    /// literals; formatting whitespace would make every comparison fail.
    /// </summary>
    static string Flat(XNode node) => node.ToString(SaveOptions.DisableFormatting);

    [Fact]
    public void Job4_JsonToXml()
    {
        var grammar = new JsonGrammar();
        // The JSON grammar carries its own tokenizer; the cursor wraps the produced token sequence
        // and TryParse reads from its start.
        var cursor = new TokenCursor(grammar.Tokenizer.Tokenize("""{"a": [1, true], "b": "x"}"""));

        Assert.True(grammar.TryParse(cursor, out var ast, out _));
        // Each value becomes an element named after its kind and each object member an element
        // named after its key, so "a": [1, true] yields <a><array><number>1</number><true
        // /></array></a>.
        Assert.Equal("<object><a><array><number>1</number><true /></array></a><b><string>x</string></b></object>", Flat(ast));
        Assert.True(grammar.TryParse(new TokenCursor(grammar.Tokenizer.Tokenize("""{"a b": -1}""")), out ast, out _));
        // A key that is not a valid XML name is encoded rather than rejected: the space in "a b"
        // comes out as _x0020_, and the sign of -1 stays in the number text.
        Assert.Equal("<object><a_x0020_b><number>-1</number></a_x0020_b></object>", Flat(ast));
    }

    [Fact]
    public void Json_FailsWithMessagesOnBadJson()
    {
        var grammar = new JsonGrammar();

        // The first text lacks a value after the colon; the second has a complete array followed
        // by a stray 2, so leftover tokens must also make the parse fail with messages.
        foreach (var text in new[] { """{"a": }""", "[1] 2" })
        {
            Assert.False(grammar.TryParse(new TokenCursor(grammar.Tokenizer.Tokenize(text)), out _, out var errors));
            Assert.NotEmpty(errors);
        }
    }

    [Fact]
    public void Job5_TemplateMarkupToXml()
    {
        // One input covers a plain attribute, an expression attribute, escaped text, an expression
        // in content and a self-closed element.
        var text = """<div class="a" title={{ n &lt; 1 }}><p>Hi &lt;b&gt;</p>{{ name }}<br/></div>""";

        // ReactGrammar reads characters through a TextTokenCursor whose only listed token type is
        // the grammar's WhiteSpace.
        Assert.True(new ReactGrammar().TryParse(new TextTokenCursor(text, new[] { ReactGrammar.WhiteSpace }), out var ast, out _));
        // A plain attribute stays an attribute, while an expression attribute becomes an attribute
        // element holding the raw expression text. Text runs become text elements with entities
        // still escaped, and content expressions become react elements; both of the latter live in
        // the grammar's own namespace.
        Assert.Equal("""<div class="a"><attribute name="title" xmlns="https://templates.example/react/2018"> n &lt; 1 </attribute>""" +
                     """<p><text>Hi &lt;b&gt;</text></p><react xmlns="https://templates.example/react/2018"> name </react><br /></div>""", Flat(ast));
        // A closing tag that does not match the open element fails the whole parse.
        Assert.False(new ReactGrammar().TryParse(new TextTokenCursor("<a><b></a>", new[] { ReactGrammar.WhiteSpace }), out _, out _));
        // Whitespace-only content is dropped, so <a> </a> comes out as an empty element.
        Assert.True(new ReactGrammar().TryParse(new TextTokenCursor("<a> </a>", new[] { ReactGrammar.WhiteSpace }), out ast, out _));
        Assert.Equal("<a />", Flat(ast));
    }

    [Fact]
    public void Job6_MetaGrammarTextToGrammarXml()
    {
        // The folder holds two importable grammars, one in meta-grammar text and one already
        // written as grammar XML, so both import paths are checked.
        var folder = Directory.CreateTempSubdirectory().FullName;
        File.WriteAllText(Path.Combine(folder, "numbers.gs"), "token Number regex=\"\\d+\"\ntoken Space regex=\"\\s+\" skippable");
        File.WriteAllText(Path.Combine(folder, "words.xml"), """<grammar><token name="Word" regex="[a-z]+" process="uppercase"/></grammar>""");
        // The resolver looks up import names in the folder: the expected XML holds the tokens of
        // numbers and words, and the unresolvable "missing" adds nothing and does not stop the
        // parse.
        var meta = new SimpleMetaGrammar { FileResolver = new DefaultFileResolver(folder) };

        var result = meta.Parse("""
            import numbers
            import "words"
            import missing
            // the list
            rule memoize List range(Item, ",")[1-3]:items EOF -> <list bind-value="items"/>;
            rule Item Number:n -> <num bind-value="n"/> | Word;
            """);
        Directory.Delete(folder, true);

        Assert.True(result.Success);
        // Imported tokens come first in import order, then the rules. The memoize flag becomes an
        // attribute, and range(Item, ",")[1-3]:items becomes a range with min 1, max 3 and bind
        // items, whose second child is the separator. Text after -> becomes an output element, the
        // // line leaves no trace, and the single-match alternative Word is written without a
        // select wrapper.
        Assert.Equal("""<grammar><token name="Number" regex="\d+" /><token name="Space" skippable="true" regex="\s+" />""" +
                     """<token name="Word" regex="[a-z]+" process="uppercase" /><rule name="List" memoize="true"><select>""" +
                     """<range min="1" max="3" bind="items"><matchrule name="Item" /><matchterminal value="," /></range><eof />""" +
                     """<output><list bind-value="items" /></output></select></rule><rule name="Item"><select>""" +
                     """<matchterminal name="Number" bind="n" /><output><num bind-value="n" /></output></select>""" +
                     """<matchterminal name="Word" /></rule></grammar>""", Flat(result.Value));
    }

    [Fact]
    public void MetaGrammar_WritesEachMatchForm()
    {
        // One grammar uses every match form: optional, unordered, leftassociativerange, choice, a
        // terminal with a braces block of attribute and content matches, and the wildcard *.
        var result = new SimpleMetaGrammar().Parse("""
            token Name pattern="[a-z]+" process="trim"
            rule errorbounds A optional("a") unordered("b", Name) leftassociativerange(B, "+") choice("c", "d") -> x;
            rule B "e" { attribute("id", "1") content():c -> c } | * | "f" { content("g") };
            """);

        // optional(...) is written as a range with min 0 and max 1, pattern= as regex, and an
        // output given as a bare name as bind-value on output. A braces block nests inside its
        // matchterminal, wrapped in select only where it has several items. The * alternative
        // becomes a matchterminal with no attributes.
        Assert.Equal("""<grammar><token name="Name" process="trim" regex="[a-z]+" /><rule name="A" errorbounds="true"><select>""" +
                     """<range min="0" max="1"><matchterminal value="a" /></range><unordered><matchterminal value="b" />""" +
                     """<matchterminal name="Name" /></unordered><leftassociativerange><matchrule name="B" />""" +
                     """<matchterminal value="+" /></leftassociativerange><choice><matchterminal value="c" />""" +
                     """<matchterminal value="d" /></choice><output bind-value="x" /></select></rule><rule name="B">""" +
                     """<matchterminal value="e"><select><matchterminalattribute name="id" value="1" /><matchterminalcontent bind="c" /><output bind-value="c" /></select>""" +
                     """</matchterminal><matchterminal /><matchterminal value="f"><matchterminalcontent value="g" /></matchterminal></rule></grammar>""",
            Flat(result.Value));
        // A token declaration with a flag but no pattern is rejected.
        Assert.False(new SimpleMetaGrammar().Parse("token Name skippable").Success);
    }

    /// <summary>
    /// A comma-separated list of key = value pairs; Id is uppercased and Str goes through string
    /// and trim processing. In Pair an optional "!" is bound to not, the output element takes its
    /// name from the key, and kind is read from the element name of the matched value. The if
    /// conditions pick on or off.
    /// </summary>
    const string KeyValueGrammar = """
        <grammar>
          <token name="Id" regex="[a-z]+" process="uppercase"/>
          <token name="Num" regex="\d+"/>
          <token name="Str" regex='"[^"]*"' process="string,trim"/>
          <token name="Ws" regex="\s+" skippable="true"/>
          <rule name="Doc">
            <select>
              <range bind="items"><matchrule name="Pair"/><matchterminal value=","/></range>
              <eof/>
              <output><doc><outputrange bind-items="items"><sep/></outputrange></doc></output>
            </select>
          </rule>
          <rule name="Pair" errorbounds="true">
            <select>
              <range min="0" max="1" bind="not"><matchterminal value="!"/></range>
              <matchterminal name="Id" bind="key"/>
              <matchterminal value="="/>
              <matchrule name="Value" bind="value"/>
              <output>
                <pair bind-name="key"><attribute name="kind" bind-value="value/name()"/><off if="not"/><on if="!not"/><v bind-value="value"/></pair>
              </output>
            </select>
          </rule>
          <rule name="Value">
            <select><matchterminal name="Num" bind="n"/><output><num bind-value="n"/></output></select>
            <select><matchterminal name="Str" bind="s"/><output><str bind-value="s"/></output></select>
          </rule>
        </grammar>
        """;

    [Fact]
    public void Job7_GrammarXmlToTextParser()
    {
        // As the doc root in the expected output shows, importer.Parse runs the Doc rule on the
        // text.
        var importer = new XmlGrammarImporter<Token>();
        importer.Import(KeyValueGrammar);

        var result = importer.Parse("""a = 1, !b = "  x " """);

        // a = 1 becomes A with kind num and on, since no "!" was matched. !b = "  x " becomes B
        // with kind str and off, its string stripped of quotes and surrounding spaces to x. The
        // outputrange puts its sep child between items.
        Assert.Equal("""<doc><A kind="num"><on /><v><num>1</num></v></A><sep /><B kind="str"><off /><v><str>x</str></v></B></doc>""",
            Flat(result.Value));
        // Running the Pair rule alone on a valid pair succeeds with ErrorMessages null rather than
        // an empty list.
        Assert.Null(importer.Rules["Pair"].Parse(new TextTokenCursor("a = 1", importer.TokenTypes)).ErrorMessages);
        // A trailing comma needs another Pair after it, so the input fails.
        Assert.False(importer.Parse("a = 1,").Success);
        // A second import adds a rule to the same importer; unordered accepts its three terminals
        // in any order, giving three collected items for z x y.
        importer.Import("""<grammar><rule name="Any"><unordered><matchterminal value="x"/><matchterminal value="y"/><matchterminal value="z"/></unordered></rule></grammar>""");
        Assert.Equal(3, importer.Rules["Any"].Parse(new TextTokenCursor("z x y", importer.TokenTypes)).Value.Collection.Count);
    }

    [Fact]
    public void XmlGrammarImporter_LaterImportExtendsARule()
    {
        var importer = new XmlGrammarImporter<Token>();
        importer.Import(KeyValueGrammar);
        // Importing Value again adds a parenthesised-list alternative instead of replacing the
        // rule, so Num and Str values still parse. The inner matchrule Value lets lists hold any
        // value, including other lists.
        importer.Import("""
            <grammar><rule name="Value"><select>
              <matchterminal value="("/><range bind="items"><matchrule name="Value"/></range><matchterminal value=")"/>
              <output><list><foreach item="item" bind-items="items"><li bind-value="item/content()"/></foreach></list></output>
            </select></rule></grammar>
            """);

        // (1 "q") takes the new alternative, so kind is list, and item/content() takes the text of
        // each item: the num 1 gives 1 and the str q gives q.
        Assert.Equal("""<doc><A kind="list"><on /><v><list><li>1</li><li>q</li></list></v></A><sep /><B kind="num"><on /><v><num>2</num></v></B></doc>""",
            Flat(importer.Parse("""a = (1 "q"), b = 2""").Value));
    }

    [Fact]
    public void XmlGrammarImporter_RefusesRulesItCannotBuild()
    {
        // An unknown element, a reference to an undefined rule and a select holding two eof
        // matches must each make Import throw. A fresh importer for each case keeps one failure
        // from affecting the next.
        foreach (var rule in new[] { "<bogus/>", "<matchrule name='Missing'/>", "<select><eof/><eof/></select>" })
            Assert.Throws<XmlGrammarImportException>(() => new XmlGrammarImporter<Token>().Import($"<grammar><rule name='A'>{rule}</rule></grammar>"));
    }
}
