/*
 * Tests XML matching with XNodeGrammar combinators over an XNodeCursor, the grammar importer run
 * with XElement terminals, and the tree traversals. By default rules are strict, so children must
 * match in order with none between them; passing false lets a rule skip ahead or look deeper.
 * Traversals accept an element, a cursor or several roots, and can run bottom up.
 */
using System.Xml.Linq;
using Obledor.PEG.Importers;

namespace Obledor.PEG.Tests;

public class XmlTests
{
    /// <summary>
    /// Shared tree: a holds b (id 1, text t), c, and d, which contains e.
    /// </summary>
    static readonly XElement Tree = XElement.Parse("<a><b id='1'>t</b><c/><d><e/></d></a>");

    static XNodeCursor At(XElement element) => new(element);
    static string Names(IEnumerable<XElement> elements) => string.Join(",", elements.Select(e => e.Name.LocalName));
    static string Names(IEnumerable<ICursor<XElement>> cursors) => Names(cursors.Select(c => c.Current));

    [Fact]
    public void Job8_GrammarXmlToXmlTransformer()
    {
        // With XElement terminals, a matchterminal value names the element to match, and the
        // matches inside it run over that element's attributes and children.
        var importer = new XmlGrammarImporter<XElement>();
        importer.Import("""
            <grammar>
              <rule name="People"><matchterminal value="people">
                <range bind="people"><matchrule name="Person"/></range>
                <output><names><outputrange bind-items="people"/></names></output>
              </matchterminal></rule>
              <rule name="Person"><matchterminal value="person">
                <matchterminalattribute name="name" bind="name"/>
                <matchterminalcontent bind="text"/>
                <output><who bind-value="name/content()"><said bind-value="text/content()"/></who></output>
              </matchterminal></rule>
            </grammar>
            """);

        var result = importer.Parse("<people><person name='Ann'>hi</person><person name='Bob'>yo</person></people>");

        // Each person becomes a who holding the name text and a said element with the content;
        // Value is a document, hence Root.
        Assert.Equal("<names><who>Ann<said>hi</said></who><who>Bob<said>yo</said></who></names>",
            result.Value.Root.ToString(SaveOptions.DisableFormatting));
        // A person without a name attribute makes the whole parse fail.
        Assert.False(importer.Parse("<people><person>hi</person></people>").Success);
    }

    [Fact]
    public void Job9_MatchXmlWithCombinators()
    {
        // Element matches a and then runs its inner rule over a's children: b gives "1" + "t", c
        // adds its name, and Structure returns the matched d as the first item, giving "1tcd".
        var rule = XNodeGrammar.Element("a",
            from b in XNodeGrammar.Element("b", from id in XNodeGrammar.Attribute("id") from text in XNodeGrammar.Content("t") select id.Value + text)
            from c in XNodeGrammar.Element("c")
            from d in XNodeGrammar.Structure("<d><e/></d>")
            select b + c.Name + d[0].Name);

        Assert.Equal("1tcd", rule.Parse(At(Tree)).Value);
        // An attribute with the wrong value fails the element match.
        Assert.False(XNodeGrammar.Element("b", XNodeGrammar.Attribute("id", "2")).Parse(At(Tree.Element("b"))).Success);
    }

    [Fact]
    public void XmlRules_StrictNeedAdjacentChildrenAndNonStrictSearch()
    {
        var skipsC = new IRule<XElement, XElement>[] { XNodeGrammar.Element("b"), XNodeGrammar.Element("d") };

        // Strictly, b must be followed directly by d, but c sits between them; the non-strict
        // chain skips c.
        Assert.False(XNodeGrammar.Element("a", XNodeGrammar.Chain(skipsC)).Parse(At(Tree)).Success);
        Assert.True(XNodeGrammar.Element("a", XNodeGrammar.Chain(skipsC, false)).Parse(At(Tree)).Success);
        // Strictly, c cannot match because b is a's first child; with false the rule searches
        // ahead, and Element("e", false) even finds the grandchild e.
        Assert.False(XNodeGrammar.Element("a", XNodeGrammar.Element("c")).Parse(At(Tree)).Success);
        Assert.True(XNodeGrammar.Element("a", XNodeGrammar.Element("c"), false).Parse(At(Tree)).Success);
        Assert.Equal("e", XNodeGrammar.Element("e", false).Parse(At(Tree)).Value.Name);
        // The pattern needs d as a's first child, so the strict form fails and the non-strict form
        // succeeds.
        Assert.False(XNodeGrammar.Structure("<a><d><e/></d></a>").Parse(At(Tree)).Success);
        Assert.True(XNodeGrammar.Structure("<a><d><e/></d></a>", false).Parse(At(Tree)).Success);
    }

    [Fact]
    public void NonStrictRules_FailQuietlyPastTheLastSibling()
    {
        var rule = XNodeGrammar.Element("a", XNodeGrammar.Chain(new IRule<XElement, XElement>[]
        {
            XNodeGrammar.Element("b"), XNodeGrammar.Optional(XNodeGrammar.Element("c"), new XElement("none"), false),
        }));

        // After b there is no sibling left, and the non-strict Optional yields the default none
        // instead of failing.
        Assert.Equal("b,none", Names(rule.Parse(At(XElement.Parse("<a><b/></a>"))).Value));
    }

    [Fact]
    public void Structure_MatchesPatternAttributesAndText()
    {
        var element = XElement.Parse("<a><b attr='other'>t</b></a>");

        // Attributes in the pattern must have equal values, text in the pattern must be equal, and
        // anything the pattern leaves out matches whatever is there.
        Assert.False(XNodeGrammar.Structure("<a><b attr='value'/></a>").Parse(At(element)).Success);
        Assert.True(XNodeGrammar.Structure("<a><b attr='other'/></a>").Parse(At(element)).Success);
        Assert.True(XNodeGrammar.Structure("<a><b>t</b></a>").Parse(At(element)).Success);
        Assert.False(XNodeGrammar.Structure("<a><b>u</b></a>").Parse(At(element)).Success);
        Assert.True(XNodeGrammar.Structure("<a><b/></a>").Parse(At(element)).Success);
    }

    [Fact]
    public void Job10_WalkTrees()
    {
        var tree = XElement.Parse("<a><b><d/></b><c/></a>");
        var b = tree.Element("b");

        // Breadth-first visits by level (a,b,c,d), depth-first in pre-order (a,b,d,c), and
        // siblings from b gives b and the siblings after it; the cursor forms give the same
        // orders.
        Assert.Equal("a,b,c,d", Names(BreadthFirstTraversal.Instance.Traverse(tree)));
        Assert.Equal("a,b,d,c", Names(DepthFirstTraversal.Instance.Traverse(tree)));
        Assert.Equal("b,c", Names(SiblingsTraversal.Instance.Traverse(b)));
        Assert.Equal("a,b,c,d", Names(BreadthFirstTraversal.Instance.Traverse(At(tree))));
        Assert.Equal("a,b,d,c", Names(DepthFirstTraversal.Instance.Traverse(At(tree))));
        Assert.Equal("b,c", Names(SiblingsTraversal.Instance.Traverse(At(b))));
        // With true the walk also takes b's later siblings as roots, so it gives b, c, d and then
        // d's child e; the text t is not an element.
        Assert.Equal("b,c,d,e", Names(BreadthFirstTraversal.Instance.Traverse(At(Tree.Element("b")), true)));
    }

    [Fact]
    public void Traversals_BottomUpAndOverSeveralRoots()
    {
        var tree = XElement.Parse("<a><b><d/></b><c/></a>");

        // Bottom-up breadth-first reverses the level order. On an element, bottom-up depth-first
        // gives post-order d,b,c,a, while on a cursor it gives c,d,b,a, the pre-order reversed.
        Assert.Equal("d,c,b,a", Names(new BreadthFirstTraversal { BottomUp = true }.Traverse(tree)));
        Assert.Equal("d,b,c,a", Names(new DepthFirstTraversal { BottomUp = true }.Traverse(tree)));
        Assert.Equal("c,d,b,a", Names(new DepthFirstTraversal { BottomUp = true }.Traverse(At(tree))));
        // Several roots are visited first, and only then their descendants.
        Assert.Equal("b,c,d", Names(BreadthFirstTraversal.Instance.Traverse(tree.Elements())));
        Assert.Equal("b,d,c", Names(DepthFirstTraversal.Instance.Traverse(tree.Elements())));
        // From b's cursor with true, depth-first walks b's subtree and then the sibling c.
        Assert.Equal("b,d,c", Names(DepthFirstTraversal.Instance.Traverse(At(tree.Element("b")), true)));
    }
}
